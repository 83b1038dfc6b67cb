/*
 * Keeps an animation's channels in two forms at once: a flat list held by the base class, and two
 * name trees, one for ordinary animation channels and one for data channels. AddChannel files a
 * channel into the matching tree by its path and then appends it to the list, RemoveChannel undoes
 * both, and MergeTo rebuilds each channel's path so it can be moved into another collection.
 * Before saving, FixupSerialisation decides for each channel whether it is written, then hands the
 * selection on to both trees. Name changes anywhere in either tree are reported through
 * OnChannelMoved.
 */
using System;
using System.Collections;
using System.Runtime.Serialization;
using System.Diagnostics;

using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.CModel;

namespace Zalrafen.Kernel.Animation
{
    using Zalrafen.Kernel.IO;

    public class ChannelCollection : ChannelCollectionBase, IVSerializable, IDeserializationCallback
    {
        public const string ROOT_TREENODENAME = "Animation";

        public const string ROOT_DATATREENODENAME = "Data";

        /// <summary>
        /// Root of the tree for non-data channels, named ROOT_TREENODENAME; FindChannel searches
        /// only this tree.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private ChannelTreeNode rootNode;
        /// <summary>
        /// Root of the tree for data channels, flagged dataTree; CreateDataModel is built from it
        /// alone.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private ChannelTreeNode rootNodeData;


        /// <summary>
        /// Cleans up not-selected/referenced members just before saving.
        /// </summary>
        internal void FixupSerialisation(VAdvancedSelection selection)
        {
            // sets all channels' serialisation need to false.
            // only selected/referenced channels/anims set it back to true
            // REASONING: newly added channels/anims have need=true set in 
            // reference/selection manager

            var atts = default(VBinding[]);
            // Both arrays are filled on the first referenced-mode channel and then shared by every
            // later channel in the loop, so an entry cleared for one channel stays cleared for the
            // rest.
            var sources = default(VBinding[]);

            foreach (ChannelBase c in this)
            {
                // Without a selection every channel is saved.
                if (null == selection)
                {
                    c.needSerialisation = true;
                    continue;
                }

                // Direct means the animation itself is selected; any other mode falls to the
                // default branch, which saves only channels reached through the animation's own
                // bindings.
                switch (selection.IsSelected(this.Animation))
                {
                    // Anim selected or browsed -> select all its channels
                    case SelectionMode.Direct:
                        // A controller channel is saved only when it controls nothing or the
                        // animation or graph it controls is itself directly selected; any other
                        // channel is always saved here.
                        if (c is AnimationControllerChannel)
                            c.needSerialisation = ((AnimationControllerChannel)c).ControlledAnimation == null || SelectionMode.Direct == selection.IsSelected((VComponent)((AnimationControllerChannel)c).ControlledAnimation);
                        else if (c is GraphControllerChannel)
                            c.needSerialisation = ((GraphControllerChannel)c).ControlledGraph == null || SelectionMode.Direct == selection.IsSelected((VComponent)((GraphControllerChannel)c).ControlledGraph);
                        else
                            c.needSerialisation = true;
                        break;

                    // Anim referenced -> select all channels used
                    default:
                        {
                            if (null == atts)
                            {
                                atts = new VBinding[this.Animation.Targets.Count];
                                this.Animation.Targets.CopyTo(atts, 0);

                                sources = new VBinding[this.Animation.Sources.Count];
                                this.Animation.Sources.CopyTo(sources, 0);
                            }

                            // Starts false and becomes true only if an attached target or source
                            // binding, or its component, is part of the selection.
                            c.needSerialisation = false;
                            for (int i = 0; i < atts.Length; i++)
                            {
                                var att = atts[i];
                                if (null == att)
                                    continue;

                                if (c.IsBindingAttached(att))
                                {
                                    // Clearing the entry means a binding is matched to the first
                                    // channel attached to it and never looked at again for later
                                    // channels.
                                    atts[i] = null;

                                    // if CHANNEL or ATTACHMENT is IN SELECTION -> select this channel
                                    if (SelectionMode.None != selection.IsSelected(att.TargetC)
                                    || SelectionMode.None != selection.IsSelected(att))
                                    {
                                        c.needSerialisation = true;
                                        break;
                                    }
                                }
                            }

                            // A target match is enough, so the sources are not scanned.
                            if (c.needSerialisation)
                                break;

                            for (int i = 0; i < sources.Length; i++)
                            {
                                var src = sources[i];
                                if (null == src)
                                    continue;

                                if (c.IsBindingAttached(src))
                                {
                                    sources[i] = null;

                                    if (SelectionMode.None != selection.IsSelected(src.SourceC)
                                    || SelectionMode.None != selection.IsSelected(src))
                                    {
                                        c.needSerialisation = true;
                                        break;
                                    }

                                    // For a non-extern source the first attached one ends the
                                    // search even when it is not selected; extern sources let the
                                    // scan go on to further sources.
                                    if (!src.IsExtern)
                                        break;
                                }
                            }
                        }
                        break;

                }
            }


            // The channels' own flags are set first, then each tree applies the same selection to
            // its nodes.
            rootNode.FixupSerialisation(selection);
            rootNodeData.FixupSerialisation(selection);
        }

        public ChannelCollection(Animation animation)
            :
            base(animation)
        {
            // Both roots have no parent and carry the animation; both report renames through the
            // same handler.
            rootNode = new ChannelTreeNode(ROOT_TREENODENAME, null) { animation = animation };
            rootNode.AnyChildNameChanged += rootNode_AnyChildNameChanged;

            rootNodeData = new ChannelTreeNode(ROOT_DATATREENODENAME, null) { animation = animation, dataTree = true };
            rootNodeData.AnyChildNameChanged += rootNode_AnyChildNameChanged;
        }

        /// <summary>
        /// Strips a leading root name, with its dot when present. Example: "Data.Pos.X" becomes
        /// "Pos.X", "Animation" becomes "", null is returned as is. The dotted forms are tested
        /// first so the separator goes too.
        /// </summary>
        public static string RemoveRootFromFullName(string p)
        {
            if (p != null)
            {
                if (p.StartsWith(ROOT_DATATREENODENAME + "."))
                    return p.Substring(ROOT_DATATREENODENAME.Length + 1);
                if (p.StartsWith(ROOT_DATATREENODENAME))
                    return p.Substring(ROOT_DATATREENODENAME.Length);
                if (p.StartsWith(ROOT_TREENODENAME + "."))
                    return p.Substring(ROOT_TREENODENAME.Length + 1);
                if (p.StartsWith(ROOT_TREENODENAME))
                    return p.Substring(ROOT_TREENODENAME.Length);
            }
            return p;
        }

        public override void Serialize(ISerializer serializer, StreamingContext context)
        {
            // The order version, animation tree, base list, data tree must match Deserialize
            // exactly.
            serializer.WriteVersion(2);
            serializer.Write(rootNode);
            base.Serialize(serializer, context);
            serializer.Write(rootNodeData);
        }

        public override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            // The data tree is read last and may come back null; its animation and dataTree flag
            // are only restored when it exists, and OnDeserialization creates an empty one
            // otherwise.
            deserializer.ReadVersion(2);
            this.rootNode = (ChannelTreeNode)deserializer.ReadObject();
            base.Deserialize(deserializer, context);
            this.rootNodeData = (ChannelTreeNode)deserializer.ReadObject();
            if (this.rootNodeData != null)
            {
                this.rootNodeData.animation = this.Animation;
                this.rootNodeData.dataTree = true;
            }
            this.rootNode.animation = this.Animation;
        }

        public override void OnDeserialization(object sender)
        {
            // Deserialize does not subscribe to rename events, so both roots are hooked here
            // before the base class finishes.
            this.rootNode.AnyChildNameChanged += rootNode_AnyChildNameChanged;
            if (rootNodeData == null)
            {
                rootNodeData = new ChannelTreeNode(ROOT_DATATREENODENAME, null);
                rootNodeData.animation = this.Animation;
                rootNodeData.dataTree = true;
            }
            rootNodeData.AnyChildNameChanged += rootNode_AnyChildNameChanged;

            base.OnDeserialization(sender);
        }

        public ChannelTreeNode Root
        {
            get
            {
                return this.rootNode;
            }
        }

        public ChannelTreeNode RootData
        {
            get
            {
                return this.rootNodeData;
            }
        }

        /// <summary>
        /// A null path leaves the channel out of both trees and only adds it to the flat list. An
        /// empty path, or any element that is null or neither a string nor an INameObject, throws
        /// before anything is changed. Adding a data channel also invalidates the animation's
        /// model. Returns the list index.
        /// </summary>
        public int AddChannel(ChannelBase channel, object[] path)
        {
            if (path != null)
            {
                if (path.Length == 0)
                    throw new AnimationException("bad path");
                foreach (object o in path)
                    if (o == null || (!(o is string) && !(o is INameObject)))
                        throw new AnimationException("bad path");
                if (channel.IsDataChannel)
                {
                    this.rootNodeData.Add(channel, path);
                    if (this.Animation != null)
                        this.Animation.InvalidateModel();

                }
                else
                {
                    this.rootNode.Add(channel, path);
                }
            }
            return ((IList)this).Add(channel);
        }

        /// <summary>
        /// The tree node is read before the channel leaves the list, then removed; withPath is
        /// passed on to RemoveSelf.
        /// </summary>
        public void RemoveChannel(ChannelBase channel, bool withPath)
        {
            ChannelTreeNode node = channel.TreeNode;

            ((IList)this).Remove(channel);

            if (node != null)
                node.RemoveSelf(withPath);
        }


        /// <summary>
        /// Walks the animation tree one path element at a time and returns null as soon as a step
        /// is missing; an empty path returns the root node's channel. path must not be null.
        /// </summary>
        public ChannelBase FindChannel(object[] path)
        {
            int i = 0;
            ChannelTreeNode node = this.rootNode;
            while (i < path.Length && node != null)
                node = node[path[i++]];
            return (node == null) ? null : node.Channel;
        }


        /// <summary>
        /// Collect all DataChannels on rootNodeData and build a DataModel
        /// based on that.
        /// </summary>
        /// <returns></returns>
        public Zalrafen.Remoting4.SceneModel.DataModel CreateDataModel(State state)
        {
            // Only channels under the data tree take part; null is passed as the starting parent.
            return this.rootNodeData.CreateDataModel(state, null);
        }

        [Conditional("DEBUG")]
        public void PrintChTree()
        {
        }

        /// <summary>
        /// A rename in either tree is reported as a channel move with no specific channel.
        /// </summary>
        private void rootNode_AnyChildNameChanged(object sender, EventArgs e)
        {
            OnChannelMoved(null);            
        }

        /// <summary>
        /// For each channel, the names from its node up to, but excluding, either root are
        /// collected front-first, so Root → "A" → "B" gives ["A", "B"]. The channel then goes into
        /// the target's data or animation tree, or only into its list when it has no node.
        /// </summary>
        internal void MergeTo(ChannelCollection target)
        {
            for (int i = 0; i < Count; i++)
            {
                ChannelBase c = this[i];
                var path = new ArrayList();

                for (ChannelTreeNode n = c.TreeNode; n != null && n != rootNode && n != rootNodeData; n = n.ParentNode)
                    path.Insert(0, n.NameObject);

                if (c.TreeNode != null && c.IsDataChannel)
                    target.rootNodeData.Add(c, path.ToArray());
                else if (c.TreeNode != null)
                    target.rootNode.Add(c, path.ToArray());

                ((IList)target).Add(c);


                // Event hookup
                this.UnhookEvents(c);
                // Event handlers move from this collection to the target before the channel's own
                // MergeTo, which is called last.
                target.HookEvents(c);

                // Last thing to do for the channel: call its MergeTo() so it can
                // track anything it might be have to hook up to the animation.
                c.MergeTo(target.Animation);
            }
        }

        /// <summary>
        /// Releases all name objects in ChannelTreenodes in Animation & Data.
        /// </summary>
        internal void ReleaseAllNameObjects()
        {
            // Both trees are released, the animation tree first.
            rootNode.ReleaseAllNameObjects();
            rootNodeData.ReleaseAllNameObjects();
        }
    }
}
