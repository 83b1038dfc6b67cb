using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using System.ComponentModel;
using Zalrafen.Kernel.Gfx;

namespace Zalrafen.Kernel.CModel
{
	/// <summary>
	/// Linkable container - HierarchyProcess
	/// </summary>
	[CustomVerbs("Zalrafen.Designer.Wizards.ContainerCV, Zalrafen.Designer", typeof(ICustomVerbs))]
	[JuicyObject(typeof(VLinkableContainer), "Nodes", "Hierarchy Containers")]
	[MetaData]
	public class VLinkableContainer : VLinkable, IVLinkableContainer, IDoNotCount, IDynamicIcon, IRepositoryReference, ISingleLinkable, IManagedCategories
	{
		#region Properties

		/// <summary>
		/// Backing field; Deserialize assigns it directly, without MakeInterface.
		/// </summary>
		private bool isInterfaceContainer;

		/// <summary>
		/// One shared array serves as both the sorted and the default-collapsed category list.
		/// </summary>
		private static string[] CATSORTSTATE = new string[] { "State" };

		/// <summary>Set by the Designer's seal command; kept while the scene is open.</summary>
		[System.ComponentModel.Browsable(false)]
		public Sealed Sealed { get; set; }

		public virtual bool CanChangeInterfaceState
		{
			get {
				return true; 
			}
		}

		public virtual bool IsInterfaceContainer
		{
			get { return isInterfaceContainer; }
			// Changes only when the value differs and CanChangeInterfaceState allows it;
			// VModuleMainContainer returns false there, so for it this setter changes nothing.
			set
			{
				if( ( isInterfaceContainer != value ) && CanChangeInterfaceState )
				{
					isInterfaceContainer = value;
					IsInterfaceContainerChanged();
				}
			}
		}

		protected virtual void IsInterfaceContainerChanged()
		{
			MakeInterface(IsInterfaceContainer);
		}

		/// <summary>
		/// Mirrors the content container's check but requires linkable content: a null decl,
		/// non-linkable content, a disposed container or a non-interface container each give false.
		/// </summary>
		public virtual bool CanDropContent(InterfaceDecl decl, bool isLinkable)
		{
			if( decl == null )
				return false;
			if( !isLinkable )
				return false;
			if (IsDisposed)
				return false;

			if( !isInterfaceContainer )
				return false;

			return true;
		}

		protected override BGroup InputGroups { get { return BGroup.I; } }

		public virtual bool CanHaveOutputProxies { get { return true; } }


		/// <summary>
		/// Set by the Inactive setter and cleared by ValidateComponent2; it carries the need for an
		/// abstract-tree rebuild into the next validation.
		/// </summary>
		bool forceAbsScan = false;
		[Browsable(false)]
		public override bool Inactive
		{
			get
			{
				return base.Inactive;
			}
			// Every assignment, even of the same value, sets forceAbsScan and invalidates
			// BGroup.I.
			set
			{
				base.Inactive = value;
				forceAbsScan = true;
				this.Invalidate(BGroup.I);
			}
		}

		[Localizable(false)]
		public override string Name
		{
			get
			{
				// A top-level container in a VScene with a SceneHandle reports the handle's
				// Identity; the setter still writes the base name, so reading back may not give
				// what was set.
				if (Parent == null && Site is VScene && ((VScene)Site).SceneHandle != null)
					return ((VScene)Site).SceneHandle.Identity;
				return base.Name;
			}
			set
			{
				base.Name = value;
			}
		}


		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		Substance IVContainer.Durability { get { return _substance; } }
		public void SetDurability( Substance s )
		{
			
			// Frame 1 is the caller; the change applies only if its declaring type lives in
			// IVContainer's assembly or the designer assembly, and only a real change sets
			// Site.NeedSave.
			System.Diagnostics.StackFrame frame = new System.Diagnostics.StackTrace().GetFrame(1);
			var dec_assembly = frame.GetMethod().DeclaringType.Assembly;




			var base_assembly = typeof(IVContainer).Assembly;

			if ( !dec_assembly.FullName.Equals( base_assembly.FullName) && !dec_assembly.FullName.Equals( System.Reflection.Assembly.ReflectionOnlyLoad("Zalrafen.Designer").FullName) )
				return;

			if( s != _substance )
			{
				_substance = s;
				Site.NeedSave = true;
			}
		}


		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		public string PWH { get; private set; }

		/// <summary>
		/// Same caller check; the value is stored without comparing and without marking the site
		/// for save.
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


		public bool ContainerAbsBlocked
		{
			get {
				// With no absNodes the container counts as not blocked; otherwise it is blocked
				// only when absNodes reports all blocked.
				if (absNodes == null)
					return false;
				return absNodes.AllBlocked;
			}
		}

		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		private Substance _substance;

		#endregion

		#region Childs

		private VComponentList components;

		/// <summary>
		/// The container root; it is also an entry of components, and ItemRemoved clears this field
		/// when it leaves the list.
		/// </summary>
		private IVContainerRoot root;

		private IVComponent iconExposer;

		[Browsable(false)]
		public VComponentList Components { get { return components; } }

		void components_ItemAdded(VComponentList list, VComponent item)
		{
			item.Parent = this;
		}

		void components_ItemRemoved(VComponentList list, VComponent item)
		{
			item.Parent = null;

			// Clearing root and exposer keeps neither field pointing at a detached child.
			if( item == root )
				root = null;

			if (item == iconExposer)
				IconExposer = null;
		}

		[Browsable(false)]
		public virtual bool ShowHE { get { return true; } }

		[Browsable(false)]
		public IVContainerRoot Root { get { return root; } }

		/// <summary>
		/// A root that is not a VLinkable turns into null through the as-casts, so passing one
		/// clears the root; the root is not added to components here.
		/// </summary>
		public void _SetRoot(IVContainerRoot root)
		{
			this.root = (root as VLinkable) as IVContainerRoot;
		}

		public IVComponent IconExposer
		{
			get { return iconExposer; }
			set {
				// Null clears; any other value is accepted only if its Parent is this container.
				if (value != null)
				{
					if (value.Parent != this)
						return;
				}

				iconExposer = value;
			}
		}

		#endregion

		/// <summary>
		/// Counts children that are not VLinkable: a list of one VLinkable and two other components
		/// gives 2, a null or empty list gives 0.
		/// </summary>
		internal int NumberOfContentNodes()
		{
			var src = Components;
			if (src == null || src.Count == 0)
				return 0;
			int cnt = 0;

			foreach (var s in src)
				{
					if (!(s is VLinkable))
						cnt++;
				}

			return cnt;
		}

		#region public VLinkableContainer(VSite site, string name)

		public VLinkableContainer(VSite site, string name)
			: base(site, name)
		{
			components = new VComponentList(true);
			components.ItemAdded += new VComponentListEventHandler(components_ItemAdded);
			components.ItemRemoved += new VComponentListEventHandler(components_ItemRemoved);

			// The handlers are already attached, so adding the new root sets its Parent through
			// ItemAdded.
			root = new VContainerRoot(site);
			components.Add(root as VContainerRoot);
		}
		public VLinkableContainer(VSite site, string name, IVContainerRoot root)
			: base(site, name)
		{
			// AbsScanDown casts the root to VLinkable, so a null or non-VLinkable root is rejected
			// with ArgumentException.
			if (root == null || !(root is VLinkable))
				throw new System.ArgumentException("invalid container root");

			components = new VComponentList(true);
			components.ItemAdded += new VComponentListEventHandler(components_ItemAdded);
			components.ItemRemoved += new VComponentListEventHandler(components_ItemRemoved);

			this.root = root;
			components.Add(root as VLinkable);
		}
		#endregion

		#region protected override void Dispose(bool disposing)

		protected override void Dispose(bool disposing)
		{
			lock (this) // Make sure that Serialize and Dispose is not... erm ... disposing together :-)
			{
				if( disposing )
				{
					if( !this.IsDisposed )
					{
						// Children are disposed only on an explicit dispose of a live container;
						// base.Dispose runs outside the lock.
						components.Dispose();
					}
				}
			}
			base.Dispose(disposing);
		}
		#endregion

		#region Serialize

		protected override void Serialize( ISerializer serializer, StreamingContext context )
		{
			base.Serialize( serializer, context );
			// Version 7 layout: the root is written after the list it also belongs to, and PWH
			// comes last.
			serializer.WriteVersion(7, Zalrafen6.V6_02, "Hierarchy Container", false);
			serializer.Write(components);
			serializer.Write(root);
			serializer.Write(iconExposer);
			serializer.Write(false); // Pinned State
			serializer.Write((byte)_substance);
			serializer.Write(isInterfaceContainer);
			serializer.Write(repositoryReference);
			serializer.Write(PWH);
		}

		protected override void Deserialize( IDeserializer deserializer, StreamingContext context )
		{
			// Reads in the order Serialize writes; PWH is read only from version 7 streams.
			base.Deserialize( deserializer, context );

			byte version = deserializer.ReadVersion( 7 );
			components = (VComponentList)deserializer.ReadObject(); 
			root = (IVContainerRoot)deserializer.ReadObject();
			iconExposer = (IVComponent)deserializer.ReadObject();
			bool pinned = deserializer.ReadBoolean();

			
			_substance = (Substance)deserializer.ReadByte();
			isInterfaceContainer = deserializer.ReadBoolean();
			repositoryReference = deserializer.ReadString();

			if (version >= 7)
			{
				SetPWH(deserializer.ReadString());
			}
		}

		protected override void OnDeserialization(object sender)
		{
			base.OnDeserialization(sender);
			// Deserialize replaced the list without subscribing, so Parent tracking and root or
			// exposer clearing resume only from here.
			components.ItemAdded += new VComponentListEventHandler(components_ItemAdded);
			components.ItemRemoved += new VComponentListEventHandler(components_ItemRemoved);
		}
		#endregion

		#region Validate

		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			// Fires once per Inactive change: the flag is cleared as soon as a validation pass
			// includes BGroup.I; Site must be a VModule here or the cast throws.
			if (((groups & BGroup.I) != 0) && forceAbsScan)
			{
				forceAbsScan = false;
				((VModule)Site).RebuildAbsTreeDueValidation = true;
			}

			return base.ValidateComponent2(renderer, device, groups);
		}
		#endregion


		#region AbsTree

		protected override bool AbsScanDown(AbsTree tree, AbsScanContext context, int depth)
		{
			// No root means nothing to scan and false is returned.
			if (root == null)
				return false;

			bool shouldBeActive = true;

			// In inactive containers we do not scan the root, but the OutProxies attached to them
			if (Inactive)
			{
				List<VLinkable> activeOutProxys = new List<VLinkable>();

				foreach (VComponent comp in Components)
				{
					if (comp is VOutputProxy)
						activeOutProxys.Add(((VLinkable)comp));
				}
				if (activeOutProxys.Count > 0)
				{
					foreach (VLinkable ap in activeOutProxys)
					{
						ap.AbsScan(tree, context, depth + 1);
					}
					return true;
				}
				else
				{
					shouldBeActive = false;
				}
			}
			else
			{
				((VLinkable)root).AbsScan(tree, context, depth + 1);
			}
			return shouldBeActive;
		}
		#endregion

		#region To Tooltip

		public override string GetToolTip()
		{

			string tt = base.GetToolTip();
			// Same composition as the content container's tooltip but based on ContainerH_Tooltip.
			tt = string.IsNullOrEmpty(tt) ? global::SR.ContainerH_Tooltip : tt + " (" + global::SR.ContainerH_Tooltip + ")";
			
			if (HasReference)
			{
				string description = GetHumanReadableItemReference(repositoryReference);
				if (description != null)
					tt += "\n" + string.Format(global::SR.Container_Tooltip_ref_item, description);
			}

			if (_substance == Substance.Zero || _substance == Substance.Level5)
				tt += "\n" + global::SR.Container_Tooltip_action_hint;

			return tt;
		}

		/// <summary>
		/// Virtual so VModuleMainContainer can pick another icon; here the exposer's non-null icon
		/// wins, else the class icon.
		/// </summary>
		public virtual Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
		{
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

		#region IManagedCategories Members

		string[] IManagedCategories.GetSortedCats()
		{
			return CATSORTSTATE;
		}

		string[] IManagedCategories.GetDefaultCollapsed()
		{
			return CATSORTSTATE;
		}

		bool IManagedCategories.CanSort
		{
			get { return true; }
		}

		#endregion
		#region IRepositoryReference Members

		public bool CanReference
		{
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
			get { return this.repositoryReference != null; }
		}

		#endregion
		#region ISingleLinkable Members

		ILinkList ISingleLinkable.Out
		{
			get
			{
				// The first link list serves as the single outgoing list; with no lists the result
				// is null.
				if (this.LinkLists.Count > 0) return this.LinkLists[0]; else return null;
			}
		}

		#endregion
	}
}
