/*
 * Builds a tree of Guid-tagged nodes, with child lists created only when the first child is added,
 * and searches it depth-first.
 */
using System;
using System.Collections.Generic;

namespace Zalrafen.Kernel.Sys
{
    public class SourceNode
    {
        protected static List<SourceNode> _empty = new List<SourceNode>();

        public Guid Guid;
        protected List<SourceNode> _children;
        /// <summary>
        /// Childless nodes return one shared static empty list, so only AddChild gives a node its
        /// own list.
        /// </summary>
        public List<SourceNode> Children { get { return _children ?? _empty; } }
        public NodeFlags Flags;

        public void AddChild(SourceNode child)
        {
            if (_children == null)
                _children = new List<SourceNode>();
            _children.Add(child);
        }

        /// <summary>
        /// Checks this node first, then each child subtree in order, and returns the first match or
        /// null.
        /// </summary>
        public SourceNode GetNode(Guid guid)
        { 
            SourceNode node=null;

            if (Guid==guid)
            {
                node = this;
            }else
            {
                foreach (var n in this.Children)
                {
                    node = n.GetNode(guid);
                    if (node != null)
                        break;
                }
            }
            return node;
        }
    }
}
