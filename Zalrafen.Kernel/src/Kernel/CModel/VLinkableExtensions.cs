using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalrafen.Kernel.CModel
{
    public static class VLinkableExtensions
    {
        /// <summary>
        /// Returns all Nodes that are linked under the given node that have one of the given custom tags.       
        /// </summary>
        /// <param name="root"></param>
        /// <param name="tags"></param>
        /// <returns>A list of nodes with at least one custom tag (in the Tag list)</returns>
        public static List<VLinkable> GetTaggedVLinkables(this VLinkable root, IList<int> tags, List<VLinkable> fillMe = null)
        {
            // Passing fillMe lets the recursion share one result list instead of allocating and
            // merging lists per level.
            List<VLinkable> result = fillMe ?? new List<VLinkable>();

            if (root != null)
            {
                // For every link we visit all push linklist childs
                foreach (ILinkList list in root.LinkLists)
                {
                    foreach (VLink link in list)
                    {
                        var node = link.Target;

                        // We just need to tell if there is one specific custom tag
                        if (node.HasCustomTags)
                        {
                            bool found = false;

                            // With an empty tag list nothing is ever added, but the walk still
                            // visits every linked node.
                            foreach (int tag in tags)
                            {
                                found = ((ICustomTags)node)[tag] != null;
                                if (found)
                                    break;
                            }

                            if (found)
                            {
                                if (!result.Contains(node))                                   
                                    result.Add(node);
                            }
                        }

                        // Recursion continues into every target whether or not it matched, so
                        // tagged nodes below untagged ones are still found.
                        node.GetTaggedVLinkables(tags, result);
                    }
                }
            }

            return result;
        }

        
        /// <summary>
        /// Iterate through all Nodes that are linked under the given node that have a custom tag.             
        /// </summary>
        /// <param name="root"></param>
        /// <param name="action"></param>
        public static void ProcessTaggedVLinkables(this VLinkable root, Action<VLinkable> action)
        {
            if (root != null && action != null)
            {
                // For every link we visit all push linklist childs
                foreach (ILinkList list in root.LinkLists)
                {
                    foreach (VLink link in list)
                    {
                        var node = link.Target;                        
                        
                        if (node.HasCustomTags)
                        {                            
                            action(node);                            
                        }

                        node.ProcessTaggedVLinkables(action);
                    }
                }
            }
        }

        /// <summary>
        /// The target is added to the node's parent components before linking, so it lives in the
        /// same container as the node.
        /// </summary>
        public static T AddToOut<T>(this VSingleLinkable node, T toAdd)
            where T : CModel.VLinkable
        {            
            T target = toAdd;            
            
            node.Parent.Components.Add(target);

            node.Out.LinkTo(target);            

            return target;
        }


        public static T InsertToOut<T>(this VSingleLinkable node, T toInsert)
            where T : VSingleLinkable
        {            
            T inserted = toInsert;
            node.Parent.Components.Add(inserted);

            // We move all out links from the node to the inserted object (keeping their order)
            while (!node.Out.IsEmpty)
            {
                // Always takes the first link because disposing it removes it from Out, so the
                // loop moves links in their original order.
                var link = node.Out[0];
                inserted.Out.LinkTo(link.Target);
                link.Dispose();
            }

            // Linking the inserted node last leaves it as the only out link of the node, splicing
            // it between the node and its former targets.
            node.Out.LinkTo(inserted);

            return inserted;
        }

        
    }
    
}
