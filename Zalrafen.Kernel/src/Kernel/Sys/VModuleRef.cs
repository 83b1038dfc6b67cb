/*
 * Represents a component that refers to another scene by URI, plus an optional XML data URI with
 * an auto-update flag, exposed as bindable properties in the Scene and Data categories. Its
 * render, device, input and designer interface members are empty or return fixed values, so it
 * does no drawing and handles no input itself. In the designer it offers a single Open verb, which
 * passes the referenced scene to the static LOADDESIGNSCENE hook when one has been set.
 */
using System;

using System.ComponentModel;
using System.Drawing.Design;
using System.Runtime.Serialization;

using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Input;
using Zalrafen.Kernel.CModel;

namespace Zalrafen.Kernel.Sys
{
	#region VModuleRef

	[MetaData]
	public class VModuleRef : VLinkable, IRenderItem, IInputEventReceiver, IUriLoader, ICustomVerbs, IManagedCategories
	{
		public interface ILoadDesignScene
		{
			void Load(Uri uri);
		}
		/// <summary>
		/// Host hook used by InvokeVerb to open a scene; while it is null the Open verb does
		/// nothing.
		/// </summary>
		public static ILoadDesignScene LOADDESIGNSCENE;

		#region Props


		protected VUri _Scene;
		protected VUri _XML;

		protected VBoolean _AutoUpdateXML;


		[VBindable, VCategory("Scene"), SortAttribute(0, 0)]
		[Editor("Zalrafen.Designer.UriUITypeEditor, Zalrafen.Designer", typeof(UITypeEditor))]
		[DataPool(DataPoolEx.Scenes)]
		[DefaultValue(null)]
		public Uri Scene
		{
			get { return _Scene.Value; }
			set { _Scene.SetValue(value); }
		}
		[VBindable, VCategory("Data")]
		[Editor("Zalrafen.Designer.UriUITypeEditor, Zalrafen.Designer", typeof(UITypeEditor))]
		[DataPool(DataPoolEx.XMLFILE2)]
		[DefaultValue(null)]
		public Uri XML
		{
			get { return _XML.Value; }
			set { _XML.SetValue(value); }
		}

		[VBindable, VCategory("Data")]
		[DefaultValue(false)]
		public bool AutoUpdateXML
		{
			get { return _AutoUpdateXML.Value; }
			set { _AutoUpdateXML.SetValue(value); }
		}

		/// <summary>
		/// Created in the constructor in group B, under the name of the Reload handler.
		/// </summary>
		VStaticMethod _Reload;

		[VCategory("Scene")]
		protected void Reload(object sender, EventArgs e)
		{

		}


		#endregion // Props

		#region Minis

		protected override BGroup InputGroups
		{
			get { return BGroup.A | BGroup.B | BGroup.C; }
		}

		#endregion // Minis

		#region Constructor

		public VModuleRef(VSite site, string name)
			: base(site, name)
		{
			// The scene URI belongs to all three input groups, while the data properties belong
			// only to group C, matching InputGroups.
			_Scene = new VUri(BGroup.A | BGroup.B | BGroup.C, this);
			_XML = new VUri(BGroup.C, this);
			_AutoUpdateXML = new VBoolean(BGroup.C, this, false);

			_Scene.Favored = true;

			// scene
			_Reload = new VStaticMethod(BGroup.B, this, "Reload", "Reload", true);
		}

		#endregion // Constructor

		#region Dispose
		/// <summary>
		/// Clean up all resources and remove all internal references to enable the garbage collectors to collect this object
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
		}
		#endregion Dispose

		#region Serialization

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			// The version is written after the base data, and Deserialize reads the same number at
			// the same point, so both sides must change together.
			serializer.WriteVersion(5);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(5);
		}

		#endregion

		#region IHasBBDependent Members

		public bool BBDependantExists
		{
			// Fixed answers: no dependant exists, and the validation type is None.
			get { return false; }
		}

		public AbsBBValidationType BBDependantType
		{
			get { return AbsBBValidationType.None; }
		}

		#endregion

		#region IRenderItem Members
		/// <summary>
		/// Allows IRenderItems to request Rendering Frames
		/// </summary>
		public event MethodCalledEventHandler MethodCalled;

		/// <summary>
		/// Allows IRenderItems to launch External Events
		/// </summary>
		public event EventFiredEventHandler EventFired;


		protected virtual bool AllAbsBlocked
		{
			// True when there are no absNodes at all, or when absNodes reports that all are
			// blocked.
			get { return absNodes == null || absNodes.AllBlocked; }
		}

		public void RendererAttached(VRenderer renderer)
		{
		}

		public void RendererDetached(VRenderer renderer)
		{
		}

		public void Activated(VRenderer renderer)
		{
		}

		public void Activated(VRenderer renderer, int delay)
		{

		}

		public void Deactivated(VRenderer renderer)
		{
		}

		bool activated;
		/// <summary>
		/// Return true if this RenderItem has just been activated
		/// This means, it has been deactivated before and will not be deactivated
		/// before the next Phase_Validate or Phase_Render call.
		/// </summary>
		public bool IsActivated { get { return activated; } }

		public void DeviceCreated(VRenderer renderer, VDevice device)
		{
		}

		public void DeviceDestroying(VRenderer renderer, VDevice device)
		{
		}

		public void DeviceLost(VRenderer renderer, VDevice device)
		{
		}

		public void DeviceReset(VRenderer renderer, VDevice device)
		{
		}

		#endregion

		#region IRenderHost Members

		public void EnqueueCall(VMethod method, object sender, EventArgs e, int delay)
		{
		}

		public void EnqueueFire(VEvent vEvent, EventArgs e, int delay)
		{
		}
		#endregion

		#region IRenderContextClient Members

		public void Phase_Reset(VRenderer renderer, VDevice device)
		{

		}

		public void Phase_GenerateValues(VRenderer renderer, VDevice device)
		{
		}

		public void Phase_Validate(VRenderer renderer, VDevice device)
		{
		}

		public void Phase_Render(VRenderer renderer, VDevice device, VRenderContext context)
		{
		}

		#endregion

		#region IDesigner Stuff

		public void SetSelectedComponents(IVComponent[] components)
		{
		}

		public VLink[] DirectSelectedLinks
		{
			set
			{
			}
		}

		public void PipeIndexChanged(int? newPipeIndex)
		{
		}


		public void Connected()
		{
		}

		public void Disconnected()
		{
		}

		#endregion

		#region IInputEventReceiver Members

		public bool OnInputEvent(VRenderer renderer, VDevice device, EventAtom atom)
		{
			// Returns false for every event, so no input is consumed here.
			return false;
		}

		/// <summary>
		/// No URIs are reported to the URI manager, and SetNewUri rejects every replacement,
		/// including test calls.
		/// </summary>
		Uri[] IUriLoader.GetURIs(UriManager uriManager, object context)
		{
			return null;
		}

		public bool SetNewUri(Uri newUri, Uri oldUri, bool test)
		{
			return false;
		}

		/// <summary>
		/// InvokeVerb reads the referenced scene from this object, not from the component's own
		/// _Scene.
		/// </summary>
		public object Instance
		{
			get
			{
				return instance;
			}
			set
			{
				instance = value;
			}
		}
		object instance;

		#endregion

		#region ICustomVerbs Members

		[Localizable(false)]
		public CustomVerb[] GetVerbs()
		{
			// There is only one verb, so InvokeVerb does not look at the index it receives.
			return new CustomVerb[]{ new CustomVerb("Open", "Open referenced Scene", null) };
		}

		public int DefaultToolboxVerb
		{
			get { return -1; }
		}

		public void InvokeVerb(int index)
		{
			// Acts only when Instance holds a VModuleRef and LOADDESIGNSCENE is set; a null scene
			// URI opens nothing.
			if (this.Instance is VModuleRef && LOADDESIGNSCENE != null)
			{
				VModuleRef mod = (VModuleRef) Instance;
				Uri scene = mod._Scene.Value;

				if (scene != null)
					LOADDESIGNSCENE.Load(scene);
			}
		}

		#endregion

		#region IManagedCategories Members

		public bool CanSort
		{
			get { return true; }
		}

		[Localizable(false)]
		public virtual string[] GetSortedCats()
		{
			// Category order for the property grid: Scene, then Data, then State; the method is
			// virtual so derived types can change it.
			return new string[] {
                "Scene",
                "Data",
                "State"
            };
		}

		public string[] GetDefaultCollapsed()
		{
			return null;
		}

		#endregion
	}
	#endregion
}
