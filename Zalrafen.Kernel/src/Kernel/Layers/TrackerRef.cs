/*
 * Holds a reference to a tracked ABS node as a VLinkable plus an index among its ABS nodes,
 * together with a value of type V, and resolves it lazily. Set records the target and flags a
 * resolve. Tracker, TrackerValue and ValidatePathToTracker run Resolve, which looks up the node by
 * index. The reference counts as resolved only when a non-empty path from that node to the owner's
 * first ABS node is found. NotifyAbsTreeChanged drops the node and path but keeps the target and
 * value, forcing a fresh lookup.
 */
using System;
using System.Collections.Generic;
using SlimDX;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using System.Drawing.Design;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Kernel.Layers
{
    internal class TrackerRef<V>
    {
        VLinkable owner;

        VLinkable trackedNode;
        int absIndex;
        bool resolveRequired;

        bool resolved;

        ITrackedWorld resolvedTracker;
        List<AbsNodeBase> pathToTracker;

        V trackerValue;

        /// <summary>
        /// Validates every node on the path from the tracker to the owner, in list order; does
        /// nothing while unresolved.
        /// </summary>
        public void ValidatePathToTracker(VRenderer renderer, VDevice device)
        {
            Resolve();
            if (pathToTracker != null)
            {
                foreach (var abs in pathToTracker)
                {
                    abs.Validate(renderer, device);
                }
            }
        }

        /// <summary>
        /// Does not trigger Resolve, so it reflects the last lookup only.
        /// </summary>
        public bool IsResolved
        {
            get
            {
                return resolved;
            }
        }

        public ITrackedWorld Tracker
        {
            get
            {
                Resolve();
                if (!resolved)
                {
                    return null;
                }

                return resolvedTracker;
            }
        }

        public V TrackerValue
        {
            get
            {
                Resolve();
                if (!resolved)
                {
                    return default(V);
                }

                return trackerValue;
            }
        }

        /// <summary>
        /// Also skips Resolve: returns identity until some other accessor has resolved the tracker.
        /// </summary>
        public Matrix TrackerWorld
        {
            get
            {
                if (!resolved)
                {
                    return Matrix.Identity;
                }

                return resolvedTracker.WorldMatrix;
            }
        }

        public TrackerRef(VLinkable owner)
        {
            this.owner = owner;
            Clear();
        }

        public void NotifyAbsTreeChanged()
        {
            this.pathToTracker = null;
            this.resolvedTracker = null;
            this.resolved = false;
            this.resolveRequired = true;
        }

        public void Clear()
        {
            trackedNode = null;
            absIndex = -1;
            resolveRequired = false;
            resolvedTracker = null;
            pathToTracker = null;
            resolved = false;

            trackerValue = default(V);
        }

        /// <summary>
        /// Tracking by linkable always uses its first ABS node, index 0.
        /// </summary>
        public void Set(VLinkable trackedNode, V value)
        {
            Clear();
            this.trackedNode = trackedNode;
            absIndex = 0;
            trackerValue = value;
            resolveRequired = true;
        }

        /// <summary>
        /// Records the linkable and the index of the given ABS node. If the node is not an
        /// AbsNodeBase or belongs to another site than the owner, Clear leaves everything empty,
        /// including trackerValue.
        /// </summary>
        public void Set(ITrackedWorld absWorldTracker, V value)
        {
            Clear();
            AbsNodeBase absNode = absWorldTracker as AbsNodeBase;
            trackedNode = absNode?.Linkable;
            if (trackedNode?.AbsNodeCount > 0)
            {
                absIndex = trackedNode.AbsNodes.IndexOf(absNode);
            }

            if (trackedNode?.Site != owner.Site)
            {
                // cross-root addressing: just forget tracked and remember value
                Clear();
                return;
            }

            trackerValue = value;
            resolveRequired = true;
        }

        /// <summary>
        /// Runs once per Set or NotifyAbsTreeChanged, and resolved starts false on each run. A
        /// disposed target clears the whole reference. An index at or past the node count is reset
        /// to 0; if the linkable has no ABS nodes, nothing is found.
        /// </summary>
        private void Resolve()
        {
            if (!resolveRequired)
            {
                return;
            }

            resolveRequired = false;

            // look it up

            ITrackedWorld newStuff = null;
            resolved = false;

            if (trackedNode?.IsDisposed ?? false)
            {
                Clear();
                return;
            }

            if (trackedNode != null
                    && absIndex >= 0)
            {
                // An index at or past the count falls back to 0.
                if (absIndex >= trackedNode.AbsNodeCount)
                {
                    absIndex = 0;
                }
                if (absIndex < trackedNode.AbsNodeCount)
                {
                    newStuff = trackedNode.AbsNodes.Nodes[absIndex] as ITrackedWorld;
                }
            }

            // The path is recomputed only when the looked-up node differs from the previous one;
            // Clear and NotifyAbsTreeChanged null the previous node, so a fresh Set or tree change
            // does recompute it.
            if (newStuff != resolvedTracker)
            {
                resolvedTracker = newStuff;
                pathToTracker = null;
                if (resolvedTracker != null)
                {
                    AbsNodeBase ownerNode = owner.FirstAbsNode;
                    List<AbsNodeBase> newPathToTracker = new List<AbsNodeBase>();
                    // Without an owner ABS node no path can be built, so the tracker stays
                    // unresolved even though resolvedTracker is set.
                    if (ownerNode != null)
                    {
                        try
                        {
                            (resolvedTracker as AbsNodeBase)?.GetPathTo(ownerNode, newPathToTracker);
                            if (newPathToTracker.Count > 0)
                            {
                                pathToTracker = newPathToTracker;
                                resolved = true;
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
        }
    }
}
