/*
 * Groups scene components in a container that cannot be linked. Children added to its Components
 * list get this container as Parent through list events. Removing a child clears its Parent and
 * clears the icon exposer if that child was it. The container can become an interface container,
 * which is the only state where CanDropContent accepts non-linkable content and CanReference
 * reports true. Durability and PWH change only through setters that check the calling assembly,
 * and OnDeserialization reattaches the list handlers because Deserialize replaces the list without
 * subscribing.
 */
using System.Runtime.Serialization;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Gfx;

namespace Zalrafen.Kernel.CModel
{
	#region VComponentContainer

	/// <summary>
	/// A simple container to group objects that is non-linkable and only serves for cleanliness of the scene.
	/// </summary>
	[CustomVerbs("Zalrafen.Designer.Wizards.ContainerCV, Zalrafen.Designer", typeof(ICustomVerbs))]
	[JuicyObject(typeof(VComponentContainer), "Nodes", "Content Containers")]
	[MetaData]
	public class VComponentContainer : VComponent, IVContainer, IDoNotCount, IDynamicIcon, IRepositoryReference
	{
		#region Properties

		/// <summary>
		/// Backing field for IsInterfaceContainer; Deserialize assigns it directly, so loading
		/// bypasses CanChangeInterfaceState and MakeInterface.
		/// </summary>
		private bool isInterfaceContainer;

		/// <summary>Set by the Designer's seal command; kept while the scene is open.</summary>
		[System.ComponentModel.Browsable(false)]
		public Sealed Sealed { get; set; }

		/// <summary>
		/// Gate checked by the IsInterfaceContainer setter; an override returning false freezes the
		/// current state.
		/// </summary>
		public virtual bool CanChangeInterfaceState
		{
			get
			{
				return true;
			}
		}

		public virtual bool IsInterfaceContainer
		{
			get { return isInterfaceContainer; }
			// Acts only when the value differs and CanChangeInterfaceState allows it; assigning
			// the current value, or assigning while frozen, does nothing and never reaches
			// MakeInterface.
			set
			{
				if ((isInterfaceContainer != value) && CanChangeInterfaceState)
				{
					isInterfaceContainer = value;
					IsInterfaceContainerChanged();
				}
			}
		}

		/// <summary>
		/// Runs after each accepted change and passes the new state to MakeInterface, so an
		/// override that skips the base call also skips that step.
		/// </summary>
		protected virtual void IsInterfaceContainerChanged()
		{
			MakeInterface(IsInterfaceContainer);
		}

		protected override BGroup InputGroups { get { return BGroup.None; } }

		/// <summary>
		/// Accepts content only if decl is non-null, the content is not linkable, the container is
		/// not disposed and it is an interface container; any failed check gives false.
		/// </summary>
		public virtual bool CanDropContent(InterfaceDecl decl, bool isLinkable)
		{
			if (decl == null)
				return false;
			if (isLinkable)
				return false;
			if (IsDisposed)
				return false;

			if (!isInterfaceContainer)
				return false;


			return true;
		}

		public bool ContainerAbsBlocked
		{
			// Has no blocking state of its own: it reports the parent's value, or false with no
			// parent.
			get { return (Parent == null) ? false : Parent.ContainerAbsBlocked; }
		}

		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		Substance IVContainer.Durability { get { return _substance; } }
		public void SetDurability( Substance s )
		{

			// Frame 0 is SetDurability itself, so frame 1 is its caller, and the caller's
			// declaring assembly decides whether the change applies.
			System.Diagnostics.StackFrame frame = new System.Diagnostics.StackTrace().GetFrame(1);
			var dec_assembly = frame.GetMethod().DeclaringType.Assembly;


			var base_assembly = typeof(IVContainer).Assembly;

			// Calls from any other assembly return silently with nothing changed and no error. The
			// designer assembly is only looked up when the caller is not the kernel assembly
			// itself; that lookup throws if the designer assembly cannot be found.
			if (!dec_assembly.FullName.Equals(base_assembly.FullName) && !dec_assembly.FullName.Equals(System.Reflection.Assembly.ReflectionOnlyLoad("Zalrafen.Designer").FullName))
				return;

			// Only a real change sets Site.NeedSave, so repeating the current value does not mark
			// the scene dirty.
			if (s != _substance)
			{
				_substance = s;
				Site.NeedSave = true;
			}
		}


		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		public string PWH { get; private set; }

		/// <summary>
		/// Same caller check as SetDurability, but the value is stored without comparing and
		/// Site.NeedSave is not touched.
		/// </summary>
		public void SetPWH(string h)
		{
			System.Diagnostics.StackFrame frame = new System.Diagnostics.StackTrace().GetFrame(1);
			var dec_assembly = frame.GetMethod().DeclaringType.Assembly;


			var base_assembly = typeof(IVContainer).Assembly;

			if (!dec_assembly.FullName.Equals(base_assembly.FullName) && !dec_assembly.FullName.Equals(System.Reflection.Assembly.ReflectionOnlyLoad("Zalrafen.Designer").FullName))
				return;

			PWH = h;
		}

		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		private Substance _substance;

		#endregion

		#region Childs

		/// <summary>
		/// Child list; its ItemAdded and ItemRemoved handlers keep each child's Parent in step with
		/// membership.
		/// </summary>
		private VComponentList components;

		private IVComponent iconExposer;

		[System.ComponentModel.Browsable(false)]
		public VComponentList Components { get { return components; } }

		void components_ItemAdded(VComponentList list, VComponent item)
		{
			// Setting Parent here is also what makes a new child eligible as IconExposer.
			item.Parent = this;
		}

		void components_ItemRemoved(VComponentList list, VComponent item)
		{
			item.Parent = null;

			// Dropping a removed exposer makes GetImage fall back to the class icon.
			if (item == iconExposer)
				IconExposer = null;
		}

		public IVComponent IconExposer
		{
			get { return iconExposer; }
			set
			{
				// Null clears the exposer; a non-null value whose Parent is not this container is
				// ignored silently, so the exposer is always one of the own children.
				if (value != null)
				{
					if (value.Parent != this)
						return;
				}

				iconExposer = value;
			}
		}

		#endregion

		#region public VComponentContainer(VSite site, string name)

		public VComponentContainer(VSite site, string name)
			: base(site, name)
		{
			// Handlers are attached right after the list is built, before any item can be added.
			components = new VComponentList(true);
			components.ItemAdded += new VComponentListEventHandler(components_ItemAdded);
			components.ItemRemoved += new VComponentListEventHandler(components_ItemRemoved);
		}

		#endregion

		#region protected override void Dispose(bool disposing)

		protected override void Dispose(bool disposing)
		{
			lock (this) // Make sure that Serialize and Dispose is not... erm ... disposing together :-)
			{
				if (disposing)
				{
					if (!this.IsDisposed)
					{
						// Children are disposed only on an explicit dispose of a live container;
						// base.Dispose runs outside the lock in every case.
						components.Dispose();
					}
				}
			}
			base.Dispose(disposing);
		}
		#endregion

		#region Serialize

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			// Field order below is what Deserialize reads back; version 6 carries PWH as the last
			// field.
			serializer.WriteVersion(6, Zalrafen6.V6_02, "Content Container", false);
			serializer.Write(components);
			serializer.Write(iconExposer);
			serializer.Write(false); // Pinned State
			serializer.Write((byte)_substance);
			serializer.Write(isInterfaceContainer);
			serializer.Write(repositoryReference);
			serializer.Write(PWH);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			// Reads fields in exactly the order Serialize writes them; SetPWH is called from this
			// class, so its caller check judges this class's own assembly.
			base.Deserialize(deserializer, context);

			byte version = deserializer.ReadVersion(6);
			components = (VComponentList)deserializer.ReadObject();
			iconExposer = (IVComponent)deserializer.ReadObject();
			bool pinned = deserializer.ReadBoolean();
			_substance = (Substance)deserializer.ReadByte();
			isInterfaceContainer = deserializer.ReadBoolean();
			this.repositoryReference = deserializer.ReadString();

			// Streams older than version 6 have no PWH field, so nothing is read for it.
			if (version >= 6)
			{ 
				SetPWH( deserializer.ReadString() );
			}
		}

		protected override void OnDeserialization(object sender)
		{
			base.OnDeserialization(sender);
			// Deserialize replaced the list without subscribing; without this, later adds and
			// removes would not set Parent or clear the icon exposer.
			components.ItemAdded += new VComponentListEventHandler(components_ItemAdded);
			components.ItemRemoved += new VComponentListEventHandler(components_ItemRemoved);
		}

		#endregion

		#region To Tooltip

		public override string GetToolTip()
		{
			string tt = base.GetToolTip();
			// Example: base tooltip "Box" becomes "Box (" + Container_Tooltip + ")", while an
			// empty one becomes Container_Tooltip alone.
			tt = string.IsNullOrEmpty(tt) ? global::SR.Container_Tooltip : tt + " (" + global::SR.Container_Tooltip + ")";
			if (HasReference)
			{
				string description = GetHumanReadableItemReference(repositoryReference);
				if (description != null)
					tt += "\n" + string.Format(global::SR.Container_Tooltip_ref_item, description);
			}
			// The action hint is added only for Substance.Zero or Substance.Level5.
			if (_substance == Substance.Zero || _substance == Substance.Level5)
				tt += "\n" + global::SR.Container_Tooltip_action_hint;
			return tt;
		}

		public Image GetImage(IClassIconProvider classIconProvider, Zalrafen.Kernel.Gfx.VRenderer renderer)
		{
			// The exposer's icon is used only if it is a VComponent with a non-null Icon;
			// otherwise the runtime type's class icon.
			if (iconExposer != null)
			{
				var component = iconExposer as VComponent;
				if (component != null)
				{
					var img = component.Icon;
					if (img != null)
						return img;
				}
			}
			return classIconProvider.GetClassIcon(GetType());
		}
		#endregion

		#region IRepositoryReference Members

		public bool CanReference
		{
			// Referencing is offered only while the container is an interface container.
			get { return this.IsInterfaceContainer; }
		}

		private string repositoryReference;

		public string RepositoryReference
		{
			get { return this.repositoryReference; }
			set { this.repositoryReference = value; }
		}

		public bool HasReference
		{
			// Any non-null reference counts; GetToolTip uses this to decide whether to look up a
			// description.
			get { return this.repositoryReference != null; }
		}

		#endregion
	}
	#endregion
}
