/*
 * Reads the World, View and Projection matrices seen at this node's place in the hierarchy and
 * republishes them as bindable source values. The nested ABS node forwards every matrix query and
 * apply call to the World, View and Projection it sees. When its Validate2 finds an inactive
 * world, view or projection group invalid, it raises the matching wc, vc or pc flag on the owner.
 * ValidateComponent2 later uses those flags: it fetches only the flagged matrices from the first
 * ABS node, stores them in the VMatrix fields and clears the flags. A change therefore reaches the
 * outputs only after Validate2 has flagged it.
 */
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using SlimDX;

namespace Zalrafen.Basics
{
    /// <summary>
    /// Exposes local World, View and Projection matrices.
    /// </summary>
    /// <TAGS>Basics</TAGS>
    /// <NAME>GetWorld</NAME>
    [MetaData]
    public class GetWorld : VSingleLinkable, IValueGenerator, IDoNotOptimize, IDoNotCount
    {
        /// <summary>
        /// ValidateComponent2 does its work only when Z is among the groups it is given.
        /// </summary>
        protected override BGroup InputGroups { get { return BGroup.A | BGroup.Z; } }

        public override bool CanCollapseContent { get { return true; } }

        /// <summary>
        /// The three outputs belong to group z, which ValidateComponent2 adds to its result
        /// whenever one of them actually changes.
        /// </summary>
        protected VMatrix _World = null;
        protected VMatrix _View = null;
        protected VMatrix _Projection = null;

        /// <summary>
        /// Constructor
        /// </summary>
        public GetWorld(VSite site, string name)
            : base(site, name)
        {
            // All three start as identity, which is what a binding reads before the first fetch.
            _World = new VMatrix(BGroup.z, this, MatrixEx.Identity);
            _View = new VMatrix(BGroup.z, this, MatrixEx.Identity);
            _Projection = new VMatrix(BGroup.z, this, MatrixEx.Identity);
        }


        /// <summary>
        /// World Matrix
        /// </summary>
        [VCategory("Matrices")]
        [VBindable(VBindableSupport.Source)]
        [Sort(1)]
        public Matrix World
        {
            get { return _World.Value; }
            set { _World.SetValue(value); }
        }

        /// <summary>
        /// View Matrix
        /// </summary>
        [VCategory("Matrices")]
        [VBindable(VBindableSupport.Source)]
        [Sort(2)]
        public Matrix View
        {
            get { return _View.Value; }
            set { _View.SetValue(value); }
        }

        /// <summary>
        /// Projection Matrix
        /// </summary>
        [VCategory("Matrices")]
        [VBindable(VBindableSupport.Source)]
        [Sort(3)]
        public Matrix Projection
        {
            get { return _Projection.Value; }
            set { _Projection.SetValue(value); }
        }


        // Serialization
        protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Serialize(serializer, context);

            // Version 1 and the field order World, View, Projection must match what Deserialize
            // reads.
            serializer.WriteVersion(1);

            serializer.Write(_World);
            serializer.Write(_View);
            serializer.Write(_Projection);
        }

        protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            deserializer.ReadVersion(1);

            // Replaces the VMatrix objects built in the constructor with the stored ones, read
            // back in the order Serialize wrote them.
            _World = (VMatrix)deserializer.ReadObject();
            _View = (VMatrix)deserializer.ReadObject();
            _Projection = (VMatrix)deserializer.ReadObject();
        }


        /// <summary>
        /// Raised by ABS.Validate2 when the world, view or projection seen by this node was
        /// invalidated; each tells ValidateComponent2 which matrix to fetch next.
        /// </summary>
        bool wc = false;
        bool vc = false;
        bool pc = false;

        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            // While inactive this is skipped, and the flags stay raised until a later active pass
            // with Z consumes them.
            if ((groups & BGroup.Z) != 0 && !__inactive)
            {
                Matrix w = Matrix.Identity;
                Matrix v = Matrix.Identity;
                Matrix p = Matrix.Identity;

                // Identity defaults mean a flagged matrix with no connected ABS node resets its
                // output, e.g. wc set while disconnected writes identity to World.
                if (absNodes != null && absNodes.Count > 0)
                {
                    var abs = absNodes.Nodes[0];

                    if (abs.IsConnected())
                    {
                        // Each matrix is fetched only when its flag is set, so a world-only change
                        // never calls GetProjectionMatrix.
                        if (wc) w = ((IAbsWorld)abs).WorldMatrix;
                        if (vc) v = ((IAbsView)abs).ViewMatrix;
                        // The projection is requested with the view camera's setup and no explicit
                        // viewport.
                        if (pc) p = ((IAbsProjection)abs).GetProjectionMatrix(device
                            , RenderSetupManipulator.ViewCamera, null);
                    }
                }

                // The flag check keeps an unflagged output from being overwritten with identity;
                // SetValue's result decides whether z is reported.
                if (wc && _World.SetValue(w))
                    groups |= BGroup.z;

                if (vc && _View.SetValue(v))
                    groups |= BGroup.z;

                if (pc && _Projection.SetValue(p))
                    groups |= BGroup.z;

                // Cleared only after the values are stored, so one invalidation leads to one
                // fetch.
                wc = vc = pc = false;
            }

            return groups;
        }

        protected override AbsNodeBase CreateAbsNode()
        {
            return new ABS(this);
        }

        #region ABS-Nodes

        /// <summary>
        /// Forwards every world, view and projection request unchanged, and reports invalidations
        /// back to its owning GetWorld through the flags.
        /// </summary>
        class ABS : AbsNode, IAbsWorld, IAbsView, IAbsProjection
        {
            private GetWorld getWorld = null;

            public ABS(GetWorld getWorld) : base(getWorld)
            {
                this.getWorld = getWorld;
            }

            Matrix IAbsWorld.WorldMatrix { get { return World.WorldMatrix; } }

            public GeoSystem GetGeoSystem
            {
                get
                {
                    return World.GetGeoSystem;
                }
            }

            void IAbsWorld.ApplyWorld(VDevice device) { World.ApplyWorld(device); }

            public Matrix ViewMatrix { get { return View.ViewMatrix; } }
            public Vector3 ViewDirection { get { return View.ViewDirection; } }
            public Vector3 ViewPosition { get { return View.ViewPosition; } }
            public Matrix ViewOrigin { get { return View.ViewOrigin; } }
            void IAbsView.ApplyView(VDevice device, RenderSetupManipulator allowedSetup) { View.ApplyView(device, allowedSetup); }

            public Matrix GetProjectionMatrix(
                VDevice device, RenderSetupManipulator allowedSetup, Zalrafen.Kernel.Engine.Viewport? viewport)
            {
                return Projection.GetProjectionMatrix(device, allowedSetup, viewport);
            }

            void IAbsProjection.ApplyProjection(VDevice device, RenderSetupManipulator allowedSetup)
            {
                Projection.ApplyProjection(device, allowedSetup);
            }

            /// <summary>
            /// Unless manually blocked, each invalid inactive group is passed on with the matching
            /// Invalidate call and raises the owner's flag, which ABS can set directly because it
            /// is nested in GetWorld.
            /// </summary>
            protected override void Validate2(VRenderer renderer, VDevice device, bool manualBlocked)
            {
                if (!manualBlocked)
                {
                    if ((InvalidGroups & AbsGroup.InactiveWorld) != 0)
                    {
                        InvalidateWorld();
                        getWorld.wc = true;
                    }

                    if ((InvalidGroups & AbsGroup.InactiveProjection) != 0)
                    {
                        InvalidateProjection();
                        getWorld.pc = true;
                    }

                    if ((InvalidGroups & AbsGroup.InactiveView) != 0)
                    {
                        InvalidateView();
                        getWorld.vc = true;
                    }
                }
            }
        }

        #endregion

        #region IDoNotOptimize Members

        /// <summary>
        /// Hierarchy logic is given as the reason this node must not be optimized away, since its
        /// outputs come from where its ABS node sits.
        /// </summary>
        public OptimzationBanReason GetReason() { return OptimzationBanReason.HierarchyLogic; }

        #endregion
    }
}
