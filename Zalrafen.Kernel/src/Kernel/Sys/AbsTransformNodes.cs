/*
 * Bundles the world, view, projection and viewport nodes that together describe a render
 * transformation. They can be built from explicit nodes, from a scan context or from a
 * scan-context state, and each constructor throws ArgumentNullException if any of the four ends up
 * null. AbsTransformNodesList collects such bundles in a doubling array with a separate count.
 */
using System;
using System.ComponentModel;

namespace Zalrafen.Kernel.Sys
{
    /// <summary>
    /// AbsTransFormState Struct to hold World, View, Projection and Viewport AbsNodes
    /// Used for Render World Transformation Manipulations.
    /// <see cref="VDevice"/>
    /// </summary>

    [Localizable(false)]// To have less Resx files used
    public struct AbsTransformNodes
    {
        public AbsNode AbsWorld;
        public AbsNode AbsView;
        public AbsNode AbsProjection;
        public AbsNode AbsViewPort;
        /// <summary>
        /// The null message says a bounding box cannot be calculated, which points at bounding-box
        /// computation as the use of these nodes.
        /// </summary>
        public AbsTransformNodes(AbsNode absWorld, AbsNode absView, AbsNode absProjection, 
            AbsNode absViewPort)
        {
            if (absWorld == null || absView == null || absProjection == null || absViewPort == null)
                throw new ArgumentNullException("AbsWorld,  AbsView, AbsProjection, AbsViewPort", 
                    "Can not calculate Bounding Box!");

            AbsWorld = absWorld;
            AbsView = absView;
            AbsProjection = absProjection;
            AbsViewPort = absViewPort;
        }


        /// <summary>
        /// The context is checked first, and then the current world, view, projection and viewport
        /// nodes are read from it.
        /// </summary>
        public AbsTransformNodes(AbsScanContext context)
        {
            if (context == null)
                throw new ArgumentNullException("context", 
                    "AbsScanContext is Null!");

            AbsWorld = context.PeekWorld();
            AbsView = context.PeekView();
            AbsProjection = context.PeekProjection();
            AbsViewPort = context.PeekViewPort();

            // The null check comes after assignment, since any of the four peeks can yield null.
            if (AbsWorld == null || AbsView == null || AbsProjection == null || AbsViewPort == null)
                throw new ArgumentNullException("AbsWorld,  AbsView, AbsProjection, AbsViewPort", 
                    "Can not calculate Bounding Box!");
        }

        /// <summary>
        /// Takes the nodes held by a single scan-context state rather than by the whole context.
        /// </summary>
        public AbsTransformNodes(AbsScanContext.State state)
        {
            if (state == null)
                throw new ArgumentNullException("state", "AbsScanContext State is Null!");

            AbsWorld = state.World;
            AbsView = state.View;
            AbsProjection = state.Projection;
            AbsViewPort = state.Viewport;

            if (AbsWorld == null || AbsView == null || AbsProjection == null || AbsViewPort == null)
                throw new ArgumentNullException("AbsWorld,  AbsView, AbsProjection, AbsViewPort", 
                    "Can not calculate Bounding Box!");
        }

    }

    /// <summary>
    /// AbsTransFormStateList to hold multiple AbsTransformNodes.
    /// </summary>
    public class AbsTransformNodesList
    {
        /// <summary>
        /// Stays null until the first Add; only the first Count entries are valid, and the array
        /// may be longer.
        /// </summary>
        public AbsTransformNodes[] Nodes;
        public int Count = 0;

        public AbsTransformNodesList()
        {
        }

        /// <summary>
        /// Capacity starts at 1 and doubles when full, giving lengths 1, 2, 4, 8 and so on. For
        /// example, with Count 2 and length 2, a new array of 4 is made, two entries are copied,
        /// the node goes to index 2 and Count becomes 3.
        /// </summary>
        public void Add(AbsTransformNodes node)
        {
            if (this.Nodes == null)
            {
                this.Nodes = new AbsTransformNodes[1];
            }
            else if (this.Count == this.Nodes.Length)
            {
                AbsTransformNodes[] nodes = new AbsTransformNodes[this.Count * 2];
                // The single-element case and the loop copy the same entries and give identical
                // results.
                switch (this.Count)
                {
                    case 1:
                        nodes[0] = this.Nodes[0];
                        break;
                    default:
                        for (int i = 0; i < this.Count; i++)
                        {
                            nodes[i] = this.Nodes[i];
                        }
                        break;
                }
                this.Nodes = nodes;
            }
            this.Nodes[this.Count++] = node;
        }

        /// <summary>
        /// The array and its old entries are kept, and later Adds overwrite them from index 0.
        /// </summary>
        public void Clear()
        {
            this.Count = 0;
        }

    }
}
