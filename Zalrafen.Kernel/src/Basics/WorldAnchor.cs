/*
 * Provides a pass-through node that exposes the world matrices of its scene nodes as anchor data
 * and can chain to another anchor. The component publishes itself through OutAnchor so other
 * components can link to it. Enumerating AnchorData yields the component's own abs nodes first,
 * then everything reported by the anchor linked in Anchor.
 */
using System.Collections.Generic;
using SlimDX;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine.App;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Tools;

namespace Zalrafen.Basics
{
    /// <summary>
    /// The node adds no transform of its own; its world is the inherited world.
    /// </summary>
    [MetaData]
    public class WorldAnchor : VSingleLinkable, IWorldAnchor, ISwitchableControllerInterface, IDoNotOptimize
    {
        [OrdinaryProperty(BGroup = BGroup.A, Category = "Anchor", Favored = true)]
        protected VController<IWorldAnchor> Anchor;

        [OrdinaryProperty(BGroup = BGroup.a, Category = "Out")]
        protected VController<IWorldAnchor> OutAnchor;

        protected override BGroup InputGroups
        {
            get { return BGroup.A; }
        }

        internal VController<IWorldAnchor> AnchorProperty
        {
            get { return Anchor; }
        }

        internal VController<IWorldAnchor> OutAnchorProperty
        {
            get { return OutAnchor; }
        }

        public WorldAnchor(VSite site, string name) : base(site, name)
        {
            // The output controller refers to this instance, so linking to OutAnchor links to this
            // anchor.
            this.OutAnchor.SetValue(this);

            __RefreshProperties();
        }

        protected override void OnDeserialization(object sender)
        {
            // Set before base deserialization, so the self-reference is in place when that runs.
            this.OutAnchor.SetValue(this);
            base.OnDeserialization(sender);

            __RefreshProperties();
        }

        /// <summary>
        /// Any change to the input anchor is reported as a change of the output group a.
        /// </summary>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.A) != 0)
            {
                groups |= BGroup.a;
            }

            return groups;
        }

        #region Implementation of IWorldAnchor

        IEnumerable<IAnchorData> IWorldAnchor.AnchorData
        {
            get
            {
                // Every abs node created here is an ABS, so the cast to IAnchorData holds for each
                // of them.
                int count = AbsNodeCount;
                if (count > 0)
                {
                    var nodes = absNodes.Nodes;
                    for (int i = 0; i < count; i++)
                        yield return (IAnchorData)nodes[i];
                }

                // Entries from the linked anchor follow this anchor's own nodes, so the order runs
                // from this anchor outward.
                IWorldAnchor w = Anchor.Value;

                if (w != null)
                {
                    foreach (IAnchorData c in w.AnchorData)
                        yield return c;
                }
            }
        }

        #endregion

        #region Scene Tree Mechanism
        protected override AbsNodeBase CreateAbsNode()
        {
            return new ABS(this);
        }
        #endregion

        /// <summary>
        /// Reports the inherited world unchanged, both as its IAbsWorld matrix and as its anchor
        /// matrix.
        /// </summary>
        class ABS : AbsNode, IAbsWorld, IAnchorData
        {
            public ABS(WorldAnchor worldAnchor) : base(worldAnchor)
            {
            }

            protected override void Validate2(VRenderer renderer, VDevice device, bool manualBlocked)
            {
                if (!manualBlocked && (this.InvalidGroups & AbsGroup.InactiveWorld) != 0)
                {
                    this.InvalidateWorld();
                }
            }

            #region Implementation of IAbsWorld

            Matrix IAbsWorld.WorldMatrix
            {
                get { return this.World.WorldMatrix; }
            }

            GeoSystem IAbsWorld.GetGeoSystem
            {
                get { return null; }
            }

            void IAbsWorld.ApplyWorld(VDevice device)
            {
                World.ApplyWorld(device);
            }

            #endregion

            #region Implementation of IAnchorData

            IWorldAnchor IAnchorData.WorldAnchor
            {
                get { return (IWorldAnchor)Linkable; }
            }

            bool IAnchorData.Blocked
            {
                // Only the manual block flag counts here.
                get { return (blockFlags & AbsBlocked.Manual) != 0; }
            }

            bool IAnchorData.Inactive
            {
                get { return this.Inactive; }
            }

            Matrix IAnchorData.Matrix
            {
                get { return this.World.WorldMatrix; }
            }

            #endregion
        }

        /// <summary>
        /// Tells the optimizer that this node must be kept because the hierarchy depends on it.
        /// </summary>
        public Zalrafen.Kernel.CModel.OptimzationBanReason GetReason()
        {
            return Zalrafen.Kernel.CModel.OptimzationBanReason.HierarchyLogic;
        }
    }
}
