/*
 * Implements a layer that owns a list of child components headed by one root component of type
 * ROOT. The root is either created by reflection or supplied by the caller after deserialization.
 * Handlers on the list keep each item's Parent pointing at this container, and they clear the root
 * and icon exposer references when those items leave the list. To pick the container's image, the
 * code tries the icon exposer, then the root through the global bridge, then the class icon. The
 * interface flag controls content drops and repository referencing. Durability and PWH change only
 * through setters that check the calling assembly, and Serialize and Deserialize write and read
 * all this state in one fixed order.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.Serialization;

using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Kernel.Layers
{
    /// <summary>
    /// ROOT must derive from VLinkable and implement IVContainerRoot; the first constructor also
    /// needs ROOT to have an instance constructor, public or not, that takes a single VSite.
    /// </summary>
    [MetaData]
    [CustomVerbs("Zalrafen.Designer.Wizards.ContainerCV, Zalrafen.Designer", typeof(ICustomVerbs))]
    public abstract class BaseLayerContainer<ROOT> : BaseLayer, IVLinkableContainer, IDynamicIcon, IDynamicEdit, IVContainer, IRepositoryReference
        where ROOT : VLinkable, IVContainerRoot
    {
        /// <summary>
        /// Holds every child component, including the root, and is disposed when the container is
        /// disposed.
        /// </summary>
        private VComponentList components;
        protected ROOT root;

        //constructor (of container)
        public BaseLayerContainer(VSite site, string name)
            : base(site, name)
        {
            // InitComponents has to run before the root is added, so that the ItemAdded handler
            // can set the root's Parent to this container.
            InitComponents();

            // Create root component
            root = (ROOT)Activator.CreateInstance(typeof(ROOT), System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, new object[] { site }, null);
            // Adding the root through the list fires ItemAdded, and that handler sets the root's
            // Parent.
            components.Add(root);
        }

        //constructor after deserialization
        public BaseLayerContainer(VSite site, string name, ROOT root)
            : base(site, name)
        {
            InitComponents();
            // The root is taken as given instead of created, but it is still added to the list so
            // its Parent gets set.
            this.root = root;
            this.components.Add(this.root);
        }

        //build abstree for cut scene
        protected override bool AbsScanDown(AbsTree tree, AbsScanContext context, int depth)
        {
            // Scanning goes to the root one level deeper, and this override always reports true.
            root.AbsScan(tree, context, depth + 1);
            return true;
        }

        //get visibility of scene properties (Scene Script tab)
        public virtual bool ShowHE { get { return true; } }

        /// <summary>Set by the Designer's seal command; kept while the scene is open.</summary>
        [System.ComponentModel.Browsable(false)]
        public Sealed Sealed { get; set; }

        //Decides if the interface state of the container can be changed by user
        public virtual bool CanChangeInterfaceState
        {
            get
            {
                return true;
            }
        }
        private bool isInterfaceContainer = false;
        //container is interface
        public virtual bool IsInterfaceContainer
        {
            get
            {
                return isInterfaceContainer;
            }
            set
            {
                // An assignment that keeps the same value, or that arrives while
                // CanChangeInterfaceState is false, is ignored without notice, so
                // IsInterfaceContainerChanged runs only on a real change.
                if ((isInterfaceContainer != value) && this.CanChangeInterfaceState)
                {
                    isInterfaceContainer = value;
                    IsInterfaceContainerChanged();
                }
            }
        }

        //InterfaceChanged
        protected virtual void IsInterfaceContainerChanged()
        {
            // An override that does not call this base method skips MakeInterface.
            this.MakeInterface(this.IsInterfaceContainer);
        }

        /// <summary>
        /// A drop is allowed only when a declaration is given, it is linkable, the container is not
        /// disposed and the interface flag is set; the flag is read from the field, so an override
        /// of IsInterfaceContainer does not change this check.
        /// </summary>
        public virtual bool CanDropContent(InterfaceDecl decl, bool isLinkable)
        {
            if (decl == null || !isLinkable)
                return false;
            if (this.IsDisposed)
                return false;
            if (!isInterfaceContainer)
                return false;
            return true;
        }

        //get components
        [Browsable(false)]
        public VComponentList Components
        {
            get
            {
                return components;
            }
        }

        //init components
        private void InitComponents()
        {
            // A list is created only if none exists yet, so a list set by Deserialize is kept and
            // only the handlers are attached to it.
            if (components == null)
                components = new VComponentList(true);

            components.ItemAdded +=new VComponentListEventHandler(delegate(VComponentList compList, VComponent item)
            {
                item.Parent = this;
            });
            // A removed item loses its parent; removing the root or the icon exposer also clears
            // that reference, so Root and RootNode can become null.
            components.ItemRemoved += new VComponentListEventHandler(delegate(VComponentList compList, VComponent item)
            {
                item.Parent = null;

                if (item == root)
                    root = null;
                if (item == iconExposer)
                    IconExposer = null;
            });
        }

        #region ROOT
        ///<summary>get root component</summary>
        //root container
        [Browsable(false)]
        public IVContainerRoot Root
        {
            get
            {
                return root;
            }
        }

        ///<summary>get root component</summary>
        //root container
        [Browsable(false)]
        public ROOT RootNode
        {
            get { return root; }
        }

        /// <summary>
        /// The cast is unchecked, so a root of another type throws InvalidCastException; unlike the
        /// constructors, this does not add the root to Components or set its Parent.
        /// </summary>
        public void _SetRoot(IVContainerRoot root)
        {
            this.root = (ROOT)root;
        }
        #endregion

        private IVComponent iconExposer;
        /// <summary>
        /// Define what to return when a Container is referenced with a call to getIcon.
        /// </summary>
        public IVComponent IconExposer
        {
            get { return iconExposer; }
            // Only null or a component already parented to this container is accepted, and any
            // other value is dropped without an error.
            set { if (value == null || value.Parent == this) iconExposer = value; }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [Browsable(false)]
        [VCategory("Data")]
        [VBindable(VBindableSupport.None)]
        [System.ComponentModel.DefaultValue(false)]
        public Substance Durability { get; private set; }

        public void SetDurability(Substance s)
        {
            // Frame 1 is the direct caller; the value changes only when that caller's assembly
            // matches the kernel or the Zalrafen.Designer assembly by full name, and any other
            // caller is ignored without an error.
            StackFrame frame = new StackTrace().GetFrame(1);
            Assembly sourceAssembly = frame.GetMethod().DeclaringType.Assembly;
            Assembly kernelAssem = typeof(IVContainer).Assembly;
            // Because && short-circuits, ReflectionOnlyLoad is called only when the caller is
            // outside the assembly that declares IVContainer.
            if (!sourceAssembly.FullName.Equals(kernelAssem.FullName) && !sourceAssembly.FullName.Equals(Assembly.ReflectionOnlyLoad("Zalrafen.Designer").FullName))
                return;

            // Only a different value marks the site as needing a save.
            if (s != this.Durability)
            {
                this.Durability = s;
                this.Site.NeedSave = true;
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public string PWH { get; private set; }
        /// <summary>
        /// Applies the same caller-assembly check as SetDurability, but it does not mark the site
        /// as needing a save.
        /// </summary>
        public void SetPWH(string h)
        {
            StackFrame frame = new StackTrace().GetFrame(1);
            Assembly sourceAssembly = frame.GetMethod().DeclaringType.Assembly;
            Assembly kernelAssem = typeof(IVContainer).Assembly;
            if (!sourceAssembly.FullName.Equals(kernelAssem.FullName) && !sourceAssembly.FullName.Equals(Assembly.ReflectionOnlyLoad("Zalrafen.Designer").FullName))
                return;

            this.PWH = h;
        }

        public bool ContainerAbsBlocked
        {
            get
            {
                // Before any scan has produced nodes, the container counts as not blocked.
                if (absNodes == null)
                    return false;
                return absNodes.AllBlocked;
            }
        }

        //get image (of container)
        public virtual Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
        {
            // The exposer's icon is used first; a null icon, or an exposer that is not a
            // VComponent, falls through to the next choice.
            IVComponent iconExposer = this.iconExposer;
            if (iconExposer != null)
            {

                VComponent exposer = iconExposer as VComponent;
                if (exposer != null)
                {
                    Image img = exposer.Icon;
                    if (img != null)
                        return img;
                }
            }

            if (root != null)
            {
                // When there is a root and the bridge is set, the bridge's answer is returned even
                // if it is null, and the class icon is not consulted.
                if (Global.GLOBALBRIDGE != null)
                {
                    return Global.GLOBALBRIDGE.GetIcon(root);
                }
            }
            return classIconProvider.GetClassIcon(GetType());
        }

        //get edit member (of container)
        public virtual IMember DefaultEditMember
        {
            get
            {
                // Returns the Exposing member of the root's default edit member, but only when
                // that member is a VProperty; any other member, or a root without IDynamicEdit,
                // gives null.
                IDynamicEdit dynEdit = root as IDynamicEdit;
                IMember dynMember = dynEdit == null ? null : dynEdit.DefaultEditMember;
                if (!(dynMember is VProperty))
                    return null;

                //alias
                return ((VProperty)dynMember).Exposing;
            }
        }

        #region IRepositoryReference Members

        public bool CanReference
        {
            get { return IsInterfaceContainer; }
        }

        private string repositoryReference = null;
        public string RepositoryReference
        {
            get { return this.repositoryReference; }
            set { this.repositoryReference = value; }
        }

        public bool HasReference
        {
            // Only null means there is no reference.
            get { return this.repositoryReference != null; }
        }

        #endregion

        //serialization
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            // Writes format version 3, and Deserialize reads the fields that follow in exactly
            // this order.
            serializer.WriteVersion(3, Zalrafen6.V6_02, "Layer Container");
            serializer.Write(components);
            serializer.Write(root);
            serializer.Write(iconExposer);
            // Durability is stored as a single byte.
            serializer.Write((byte)Durability);
            serializer.Write(isInterfaceContainer);
            serializer.Write(this.repositoryReference);
            serializer.Write(this.PWH);
        }

        //deserialization
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            
            byte version = deserializer.ReadVersion(3);
            // The version is also registered as late data under this key.
            deserializer.AddLateData(this, "BaseLayerContainerVersion", version);

            components = (VComponentList)deserializer.ReadObject();
            root = (ROOT)deserializer.ReadObject();
            iconExposer = (IVComponent)deserializer.ReadObject();
            Durability = (Substance)deserializer.ReadByte();
            isInterfaceContainer = deserializer.ReadBoolean();
            this.repositoryReference = deserializer.ReadString();
            // Streams older than version 3 carry no PWH, so it stays null; the value goes through
            // SetPWH, so the caller-assembly check applies here too.
            if (version >= 3)
                this.SetPWH(deserializer.ReadString());
        }

        protected override void OnDeserialization(object sender)
        {
            base.OnDeserialization(sender);
            // Attaches the parent-tracking handlers to the deserialized list.
            InitComponents();
        }

        //dispose container
        protected override void Dispose(bool disposing)
        {
            lock (this)
            {
                // Children are disposed only on an explicit dispose of a container not yet
                // disposed; base.Dispose runs after the lock is released.
                if (disposing && !IsDisposed)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }
    }
}
