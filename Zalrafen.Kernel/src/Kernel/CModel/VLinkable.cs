/*
 * Makes a component a node in a directed link graph and builds its per-scan abstract and reverse
 * nodes from that graph. `links` holds the incoming links, whose Source is a parent, and
 * `linkLists` holds named output lists, whose Targets are children. AbsScan walks from a node down
 * through every output link, adding one abstract node per visit and keeping those nodes in
 * `absNodes` until a scan of a newer tree generation starts a fresh list. Blocked and Inactive are
 * VBoolean values whose current state PreValidateComponent2 caches into `__blocked` and
 * `__inactive`. Serialization writes and reads the fields in one fixed order, and
 * OnDeserialization reattaches the change handlers to the lists that were read.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Runtime.Serialization;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Kernel.CModel
{
    [JuicyObject(typeof(VComponent), "Nodes", "Hierarchy Nodes")]
    [MetaData]
    public abstract class VLinkable : VComponent
    {
        #region CModel

        /// <summary>
        /// Tree that the current `absNodes` came from; AbsScan starts a new list when it is null.
        /// </summary>
        protected Sys.AbsTree absTree;
        /// <summary>
        /// Generation of the tree at the end of the last AbsScan; a different generation on the
        /// next scan makes AbsScan drop the old node list.
        /// </summary>
        protected int treeGeneration;
        /// <summary>
        /// One abstract node per path by which scans of the current generation reached this object,
        /// so a node linked from two parents ends up with two entries.
        /// </summary>
        protected Sys.AbsNodeList absNodes;

        /// <summary>
        /// Incoming links; each link's Source is a parent. AddReferer and RemoveReferer keep it up
        /// to date, and the parent and tree queries below walk it.
        /// </summary>
        private VLinkList links;
        /// <summary>
        /// Named output lists; each link's Target is a child, and AbsScanDown and RemoveCustomTag
        /// recurse through them.
        /// </summary>
        private VLinkListCollection linkLists;

        /// <summary>
        /// Written as a single byte and read back with a cast, so its values must fit in a byte.
        /// </summary>
        internal VLinkState LinkTag;

        #region ScanBack

        /// <summary>
        /// Only forwards to the incoming link list; VContainerRoot overrides this to carry on into
        /// its Parent.
        /// </summary>
        internal virtual void ScanBack(ScanBackHandler scanBack, ScanBackMode mode, object stateObject)
        {
            if (links != null)
                links.ScanBack(scanBack, mode, stateObject);
        }

        #endregion

        public virtual string HeDisplayName
        {
            get { return Name; }
        }

        /// <summary>The node's name in the toolbox (its metadata's toolbox entry), else its type's name.</summary>
        public string ToolboxName
        {
            get
            {
                Kernel.MetaData.MetaDataItem md;
                // A missing metadata item, missing toolbox entry or empty toolbox name all fall
                // back to the type name.
                if (Kernel.MetaData.MetaDataManager.TryGetMetaData(this, out md) && md.Toolbox != null && !string.IsNullOrEmpty(md.Toolbox.Name))
                    return md.Toolbox.Name;
                return GetType().Name;
            }
        }

        /// <summary>Bindings take values from this node.</summary>
        public bool HasAnyTargetBindings
        {
            get { return Targets != null && Targets.Count > 0; }
        }

        /// <summary>A property of this node is exposed up to the scene's interface.</summary>
        public bool HasAnyOutputsExposedToSceneLevel
        {
            get
            {
                // Descriptors that are not VPropertyDescriptor are skipped; a property counts only
                // when it is both exposed and exposed to scene level.
                foreach (System.ComponentModel.PropertyDescriptor pd in Properties)
                {
                    VProperty vp = (pd as VPropertyDescriptor)?.VProperty;
                    if (vp != null && vp.IsExposed && vp.IsExposedToSceneLevel) return true;
                }
                return false;
            }
        }

        #region Blocking

        /// <summary>
        /// use to read the current state of the object. fast because it doesn't do any ref checking
        /// </summary>
        public bool __blocked;

        [VCategory("State")]
        [VBindable]
        [System.ComponentModel.DefaultValue(false)]
        public virtual bool Blocked
        {
            get
            {
                return _Blocked.Value;
            }
            set
            {
                // While the component has no Parent the write is dropped and the stored value
                // stays as it was.
                if (Parent != null)
                    _Blocked.SetValue(value);
            }
        }

        internal protected VBoolean _Blocked;

        #endregion

        #region Inactive

        /// <summary>
        /// use to read the current inactive state of the object.
        /// fast because it doesn't do any ref checking.
        /// </summary>
        public bool __inactive;

        [VCategory("State")]
        [VBindable]
        [System.ComponentModel.DefaultValue(false)]
        public virtual bool Inactive
        {
            get
            {
                return _Inactive.Value;
            }
            set
            {
                if (Parent != null)
                    _Inactive.SetValue(value);
            }
        }

        internal protected VBoolean _Inactive;

        #endregion

        #region Output Double Clicked event handling

        public virtual bool OutputDoubleClicked(ILinkList output)
        {
            return false;
        }

        #endregion

        #region Setup

        /// <summary>
        /// Acts only when the BLOCKED group is being validated. It refreshes both cached flags
        /// first, even without abs nodes, so later comparisons use the current state. Only changed
        /// flags are sent, e.g. blocked false to true with inactive unchanged gives Blocking alone.
        /// The groups value is returned unchanged.
        /// </summary>
        protected override BGroup PreValidateComponent2(Gfx.VRenderer renderer, ref BGroup groups)
        {
            if ((groups & BGroup.BLOCKED) != 0)
            {
                bool old = __blocked;
                bool oldI = __inactive;
                Sys.AbsGroup flags = Sys.AbsGroup.None;

                __blocked = _Blocked.Value;
                __inactive = _Inactive.Value;

                if (absNodes != null)
                {
                    if (old != __blocked)
                        flags |= Sys.AbsGroup.Blocking;

                    if (oldI != __inactive)
                        flags |= Sys.AbsGroup.Inactive;

                    if (flags != Sys.AbsGroup.None)
                    {
                        absNodes.Invalidate(flags);
                        absNodes.InvalidateRevNodes();
                    }
                }
            }

            return groups;
        }

        #endregion

        #region Abs & Rev nodes handling

        public Sys.AbsNodeBase FirstAbsNode
        {
            // Null both before any scan and when the list is empty.
            get { return absNodes?.Count > 0 ? absNodes.Nodes[0] : null; }
        }

        public Sys.AbsNodeList AbsNodes
        {
            get { return absNodes; }
        }

        public int AbsNodeCount
        {
            get { return absNodes == null ? 0 : absNodes.Count; }
        }

        /// <summary>
        /// Only connected abs nodes contribute. Before any scan the result is null rather than an
        /// empty array.
        /// </summary>
        public Sys.RevNode[] GetRevNodes()
        {
            if (absNodes != null)
            {
                int c = absNodes.Count;
                List<Sys.RevNode> l = new List<Sys.RevNode>(c);
                for (int i = 0; i < c; i++)
                {
                    if (absNodes.Nodes[i].IsConnected())
                        l.Add(absNodes.Nodes[i].RevNode);
                }

                return l.ToArray();
            }
            else
                return null;
        }

        /// <summary>
        /// Takes the first abs node's reverse node whether or not it is connected; that is null
        /// when the tree was scanned without bounding-box validation.
        /// </summary>
        internal Sys.RevNode GetMasterRevNode()
        {
            if (absNodes != null && absNodes.Count > 0)
                return absNodes.Nodes[0].RevNode;

            return null;
        }

        internal Sys.RevNode GetFirstConnectedRevNode()
        {
            if (absNodes != null && absNodes.Count > 0)
            {
                for (int c = absNodes.Count, i = 0; i < c; i++)
                    if (absNodes.Nodes[i].IsConnected())
                        return absNodes.Nodes[i].RevNode;
            }

            return null;
        }

        /// <summary>
        /// True as soon as any of this object's abs nodes lies on a relevant tree path.
        /// </summary>
        internal bool IsPartOfRelevantTree()
        {
            if (absNodes != null && absNodes.Count > 0)
            {
                for (int i = 0; i < absNodes.Count; i++)
                    if (absNodes.Nodes[i].IsPartOfRelevantTreePath())
                        return true;
            }

            return false;
        }

        internal bool IsPartOfFunctionalTree()
        {
            if (absNodes != null && absNodes.Count > 0)
            {
                for (int i = 0; i < absNodes.Count; i++)
                    if (absNodes.Nodes[i].IsPartOfFunctionalTree())
                        return true;
            }

            return false;
        }

        /// <summary>
        /// Reports whether blocking can be driven by logic at or above this node. It recurses
        /// through every parent link, or through the container Parent when there are none, so a
        /// node anywhere below a switcher, slide manager, layer switch or controlled Arrange also
        /// returns true.
        /// </summary>
        internal bool IsParentBlockedByLogic()
        {
            // A 3D layer root takes the blocked binding of the layer that owns it.
            if (this is Zalrafen.Kernel.Layers.Layer3DRoot)
            {
                Zalrafen.Kernel.Layers.BaseLayer layer = Parent as Zalrafen.Kernel.Layers.BaseLayer;
                if (layer != null && layer.IsBlockedBound)
                    return true;
            }

            List<VLink> pl = GetParentLinks();
            if (pl?.Count > 0)
            {
                foreach (var p in pl)
                {
                    // A parent counts when its Blocked is bound and currently true, or when it is
                    // exposed to scene level whatever its value.
                    if ((p.Source._Blocked.Value && p.Source._Blocked.IsBound) || p.Source._Blocked.IsExposedToSceneLevel)
                        return true;
                    if (Zalrafen.Kernel.Nodes.Material.MaterialV6.IsAlphaZeroBound(this) == true)
                        return true;
                    if (p.Source.IsParentBlockedByLogic())
                        return true;
                }
            }
            else if (Parent is VLinkable parent)
            {
                // Only containers other than a module main container have their own Blocked
                // considered, but the walk continues upward for any parent.
                if (parent is VLinkableContainer && !(parent is VModuleMainContainer))
                {
                    if ((parent._Blocked.Value && parent._Blocked.IsBound) || parent._Blocked.IsExposedToSceneLevel)
                        return true;
                }

                if (parent.IsParentBlockedByLogic())
                    return true;
            }

            if (this is Zalrafen.Basics.SwitcherBase || this is Sys.SlideManager || this is Zalrafen.Kernel.Layers.LayerSwitch)
                return true;

            if (this is Zalrafen.Basics.Arrange arrange && arrange.Control != null)
                return true;

            return false;
        }

        #region Abs Tree Generation

        /// <summary>
        /// Order matters. The node is pushed before the reverse node is built so that it can find
        /// its parent on the context, and it is popped only after the children are scanned.
        /// `treeGeneration` is set last. When a second parent reaches this object in the same
        /// generation, the list is kept and the new node is appended.
        /// </summary>
        internal Sys.AbsNodeBase AbsScan(Sys.AbsTree tree, Sys.AbsScanContext context, int depth)
        {
            // Create the Abs Node
            Sys.AbsNodeBase node = CreateAbsNode();
            tree.AddAbsNode(node);

            // Check if this is the first time this abs tree is being built, so we can clean up the old ones
            if (absTree == null || tree.Generation != treeGeneration || absNodes == null)
            {
                absNodes = new Sys.AbsNodeList(1);
                absNodes.BBValidationLayer = tree.BBValidationType;
                absTree = tree;
            }

            // Add New Node to the Object's list
            absNodes.Add(node);

            // Add the Node to Abs Tree Scanning stack so our Rev node get its parent
            context.Push(node);

            // Create Rev Node
            if (node.RevNode == null && tree.BBValidationType != Sys.AbsBBValidationType.None)
            {
                // A reverse node is built once per abs node and only when the tree validates
                // bounding boxes.
                node.RevNode = new Sys.RevNode(this, depth, context, node);
                tree.AddRevNode(node.RevNode);
            }

            // Scan Down Children
            AbsScanDown(tree, context, depth);

            // Recording nodes are told about the tree only after their whole subtree has been
            // scanned.
            Sys.IRecordingAbsNode iran = node as Sys.IRecordingAbsNode;
            if (iran != null)
                iran.AdviseAbsTree(tree);

            context.Pop(node);

            treeGeneration = tree.Generation;
            return node;
        }

        protected virtual Sys.AbsNodeBase CreateAbsNode()
        {
            return new Sys.AbsNodeBase(this);
        }

        /// <summary>
        /// Visits every link of every output list in order at depth plus one, and returns true when
        /// at least one child was scanned.
        /// </summary>
        protected virtual bool AbsScanDown(Sys.AbsTree tree, Sys.AbsScanContext context, int depth)
        {
            bool r = false;
            int t = linkLists.Count;

            if (t > 0)
            {
                for (int i = 0; i < t; i++)
                {
                    ILinkList l = linkLists[i];
                    int n = l.Count;
                    if (n > 0)
                    {
                        for (int c = 0; c < n; c++)
                        {
                            r = true;
                            l[c].Target.AbsScan(tree, context, depth + 1);
                        }
                    }
                }
            }
            return r;
        }

        #endregion

        #endregion

        #region Link handling

        [System.ComponentModel.Browsable(false)]
        public ILinkList Links
        {
            get { return links; }
        }

        internal virtual void AddReferer(VLink link)
        {
            links.Add(link);
        }

        internal virtual void RemoveReferer(VLink link)
        {
            links.Remove(link);
        }

        /// <summary>
        /// Returns a new list, so callers can change it without touching the link lists.
        /// </summary>
        internal List<VLink> GetChildLinks()
        {
            List<VLink> r = new List<VLink>();
            foreach (VLinkList vl in linkLists)
                foreach (VLink l in vl)
                    r.Add(l);
            return r;
        }

        internal List<VLink> GetParentLinks()
        {
            List<VLink> r = new List<VLink>();
            for (int c = links.Count, i = 0; i < c; i++)
                r.Add(links[i]);
            return r;
        }

        /// <summary>
        /// Compares exact runtime types, so a parent of a derived type does not match.
        /// </summary>
        internal bool HasLinkToParentOfType(Type parentType)
        {
            for (int c = links.Count, i = 0; i < c; i++)
                if (links[i].Source.GetType() == parentType) return true;
            return false;
        }

        /// <summary>
        /// Container, layer and layer-container roots defer to their Parent, and a module main
        /// container is the anchor, connected when its first abs node is. Any other node is
        /// connected when some chain of incoming links reaches such an anchor; with no incoming
        /// links it is not. A root whose Parent is null falls through to the link check.
        /// </summary>
        internal bool IsInConnectedTree()
        {
            if (this is VContainerRoot)
            {
                VContainerRoot root = this as VContainerRoot;
                if (root.Parent != null)
                    return ((VLinkable)root.Parent).IsInConnectedTree();
            }
            else if (this is Layers.Layer3DRoot)
            {
                Layers.Layer3DRoot root = this as Layers.Layer3DRoot;
                if (root.Parent != null)
                    return ((VLinkable)root.Parent).IsInConnectedTree();
            }
            else if (this is Layers.LayerContainerRoot)
            {
                Layers.LayerContainerRoot root = this as Layers.LayerContainerRoot;
                if (root.Parent != null)
                    return ((VLinkable)root.Parent).IsInConnectedTree();
            }
            else if (this is VModuleMainContainer)
            {
                return absNodes != null && absNodes.Nodes[0].IsConnected();
            }

            int c = links.Count;
            if (c == 0) return false;
            for (int i = 0; i < c; i++)
                if (links[i].Source.IsInConnectedTree())
                    return true;
            return false;
        }

        /// <summary>
        /// True when this node or any ancestor reached through the incoming links has more than one
        /// incoming link; for example a node with two parents returns true at once.
        /// </summary>
        internal bool IsPartOfLinkedTree()
        {
            if (this is VContainerRoot)
            {
                VContainerRoot root = this as VContainerRoot;
                if (root != null && root.Parent != null)
                    return ((VLinkable)root.Parent).IsPartOfLinkedTree();
            }

            int c = links.Count;
            if (c > 1)
                return true;

            for (int i = 0; i < c; i++)
                if (links[i].Source.IsPartOfLinkedTree())
                    return true;
            return false;
        }


        [System.ComponentModel.Browsable(false)]
        public ILinkListCollection LinkLists
        {
            get { return linkLists; }
        }

        #endregion

        #region Construction

        /// <summary>
        /// Either link collection changing marks the site as modified. Blocked and Inactive both
        /// start false in the BLOCKED group, which is the group PreValidateComponent2 reacts to.
        /// </summary>
        public VLinkable(VSite site, string name)
            : base(site, name)
        {
            links = new VLinkList(this);
            links.CollectionModified += links_CollectionModified;

            linkLists = new VLinkListCollection(this);
            linkLists.CollectionModified += linkLists_CollectionModified;

            _Blocked = new VBoolean(BGroup.BLOCKED, this, false);
            _Inactive = new VBoolean(BGroup.BLOCKED, this, false);
        }

        /// <summary>
        /// Runs under a lock on the object and only while it is not yet disposed, so the lists are
        /// disposed at most once.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            lock (this)
            {
                if (disposing && !IsDisposed)
                {
                    absTree = null;
                    absNodes = null;
                    links.Dispose();
                    linkLists.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #endregion

        #region Serialization

        /// <summary>
        /// The write order must match Deserialize exactly. The trailing null is read back and
        /// discarded there.
        /// </summary>
        protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(2);
            serializer.Write(links);
            serializer.Write(linkLists);
            serializer.Write(_Blocked);
            serializer.Write(_Inactive);
            serializer.Write((byte)LinkTag);
            serializer.WriteNull();
        }

        protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(2);
            links = (VLinkList)deserializer.ReadObject();
            linkLists = (VLinkListCollection)deserializer.ReadObject();
            _Blocked = (VBoolean)deserializer.ReadObject();
            _Inactive = (VBoolean)deserializer.ReadObject();
            LinkTag = (VLinkState)deserializer.ReadByte();
            deserializer.ReadObject();
        }

        /// <summary>
        /// The lists read by Deserialize replace the constructor's ones, so their change handlers
        /// and the BLOCKED group of the two flags are set again here.
        /// </summary>
        protected override void OnDeserialization(object sender)
        {
            base.OnDeserialization(sender);
            links.CollectionModified += links_CollectionModified;
            linkLists.CollectionModified += linkLists_CollectionModified;

            _Blocked.SetBGroup(BGroup.BLOCKED);
            _Inactive.SetBGroup(BGroup.BLOCKED);
        }

        private void linkLists_CollectionModified(object sender, EventArgs e)
        {
            if (Site != null)
                Site.Modified(this);
        }

        private void links_CollectionModified(object sender, EventArgs e)
        {
            if (Site != null)
                Site.Modified(this);
        }

        #endregion

        #region Abs/Rev node setup

        public virtual bool SetupAbs(Sys.AbsNodeBase absNode, Gfx.VRenderer renderer, Gfx.VDevice device, Gfx.VRenderContext context)
        {
            // do nothing so far
            return true;
        }

        public virtual void RestoreAbs(Sys.AbsNodeBase absNode, Gfx.VRenderer renderer, Gfx.VDevice device, Gfx.VRenderContext context)
        {
            // Nothing By Default
        }

        #endregion

        /// <summary>
        /// With 3 incoming links the base text gets a newline, when it is not blank, and then the
        /// linked text filled with 3. With 1 link the base text is returned unchanged, and with 0
        /// links the unlinked text is appended with no newline.
        /// </summary>
        public override string GetToolTip()
        {
            string tt = base.GetToolTip();

            int cnt = links.Count;
            if (cnt > 1)
            {
                if (!string.IsNullOrWhiteSpace(tt))
                    tt += "\n";

                tt += string.Format(global::SR.HE_Tooltip_linked, cnt);
            }
            else if (cnt == 0)
            {
                tt += global::SR.HE_Tooltip_unlinked;
            }
            return tt;
        }

        /// <summary>
        /// Remove a CustomTag from this object and its property groups, optionally also from all children.
        /// </summary>
        public void RemoveCustomTag(int tagID, bool withChildren)
        {
            ((ICustomTags)this)[tagID] = null;
            // The tag is cleared on each property group that supports custom tags; other groups
            // are skipped.
            if (propertyGroups != null)
            {
                foreach (IGroupProperty g in propertyGroups)
                {
                    ICustomTags gt = g as ICustomTags;
                    if (gt != null)
                        gt[tagID] = null;
                }
            }

            // Recursion follows every output link, so a child reached through several parents is
            // cleared once for each path.
            if (withChildren)
            {
                foreach (ILinkList l in LinkLists)
                {
                    foreach (VLink link in l)
                    {
                        link.target.RemoveCustomTag(tagID, withChildren);
                    }
                }
            }
        }
        #endregion
    }
}
