/*
 * Decides, for a parent and its child links, whether a copy step still has to act on that parent.
 * With SelectionType.WithSources it unlinks the children and answers true. Otherwise it records
 * each child's target in a set kept across calls, and answers false once the parent has appeared
 * as a target.
 */
namespace Zalrafen.Kernel.CModel
{
    using System.Collections.Generic;

    public class CopyHelper
    {
        private SelectionType selectionType;

        /// <summary>
        /// Created on the first call that needs it and never cleared, so targets from every call on
        /// this instance add up here.
        /// </summary>
        private HashSet<VLinkable> alreadyCopied;

        public CopyHelper(SelectionType selectionType)
        {
            this.selectionType = selectionType;
        }

        public bool NeedAction(VLinkable parent, List<VLink> children)
        {
            // A null parent or null children list skips all work and returns true.
            if (parent != null && children != null)
            {
                if (this.selectionType == SelectionType.WithSources)
                {
                    VLinkManager.Unlink(children.ToArray(), true);
                }
                else
                {
                    if (this.alreadyCopied == null)
                    {
                        this.alreadyCopied = new HashSet<VLinkable>();
                    }

                    foreach (var item in children)
                    {
                        if (!this.alreadyCopied.Contains(item.Target))
                        {
                            this.alreadyCopied.Add(item.Target);
                        }
                    }

                    if (this.alreadyCopied.Contains(parent))
                    {
                        return false;
                    }
                }
            }

            return true;
        }
    }
}
