/*
 * Combines a local World matrix with the world its ABS node inherits, in a chosen order. When
 * group A changes, ValidateComponent2 copies the bound World and Order into cached fields and
 * invalidates the world of the ABS nodes. Each ABS node's Validate2 then builds its own matrix
 * from that cached pair and the inherited world, and ApplyWorld sends it to the device. Setup and
 * Restore bracket rendering through device.VRS.World, while GetLocalMatrix exposes the cached
 * local matrix outside the ABS path.
 */
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.IO;
using SlimDX;


namespace Zalrafen.Basics
{
    /// <summary>
    ///  Provides World state input.
    /// </summary>
    /// <TAGS>Basics</TAGS>
    /// <NAME>SetWorld</NAME>
    [MetaData]
    public class SetWorld : VSingleLinkable , ILocalTransformation, IManagedCategories, IDoNotCount
    {
        protected override BGroup InputGroups { get { return BGroup.A; } }

        public override bool CanCollapseContent { get { return true; } }


        /// <summary>
        /// Both inputs are in group A, so a change to either triggers the caching step in
        /// ValidateComponent2.
        /// </summary>
        private VInt32 _Order = null;
        private VMatrix _World = null;

        /// <summary>
        /// Constructor
        /// </summary>
        public SetWorld(VSite site, string name)
            : base(site, name)
        {
            _Order = new VInt32(BGroup.A, this, 0);
            _World = new VMatrix(BGroup.A, this, MatrixEx.Identity);

            _Order.Favored = true;
            _World.Favored = true;
        }


        /// <summary>
        /// Concatenation order
        /// </summary>
        [VBindable]
        [VCategory("World")]
        [System.ComponentModel.DefaultValue(MatrixOrder.Append)]
        [MinMax(0, 255)]
        public MatrixOrder Order
        {
            // Stored as an int; a value that is neither Append nor Prepend makes the ABS node use
            // the local matrix alone.
            get { return (MatrixOrder)_Order.Value; }
            set { _Order.SetValue((int)value); }
        }

        /// <summary>
        /// SetWorld
        /// </summary>
        [VCategory("World")]
        [VBindable(Substitutable = true)]
        public Matrix World
        {
            get { return _World.Value; }
            set { _World.SetValue(value); }
        }

        /// <summary>
        /// Setting the input back to identity also resets the cached matrix on the next validation,
        /// via group A.
        /// </summary>
        private void ResetWorld() { World = MatrixEx.Identity; }


        // Serialization
        protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Serialize(serializer, context);

            // Version 2 and the Order-then-World field order must match what Deserialize reads.
            serializer.WriteVersion(2);

            serializer.Write(_Order);
            serializer.Write(_World);
        }

        protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            deserializer.ReadVersion(2);

            _Order = (VInt32)deserializer.ReadObject();
            _World = (VMatrix)deserializer.ReadObject();
        }



        /// <summary>
        /// Snapshots of the inputs taken in ValidateComponent2; ABS nodes and GetLocalMatrix read
        /// these, so input edits take effect only after validation.
        /// </summary>
        private Matrix useMatrix = MatrixEx.Identity;
        private MatrixOrder order;

        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.A) != 0)
            {
                var matrix = _World.Value;
                var order = (MatrixOrder)_Order.Value;

                this.useMatrix = matrix;
                this.order = order;

                // Invalidating the ABS nodes' world and calling InvalidateRevNodes is what makes
                // ABS.Validate2 recompute the combined matrix.
                if (absNodes != null)
                {
                    absNodes.Invalidate(AbsGroup.World);
                    absNodes.InvalidateRevNodes();
                }
            }

            return groups;
        }


        protected override AbsNodeBase CreateAbsNode()
        {
            return new ABS(this);
        }


        #region ILocalTransformation Members

        /// <summary>
        /// isIdentity lets callers skip a multiply; before the first validation this returns the
        /// initial MatrixEx.Identity.
        /// </summary>
        public Matrix GetLocalMatrix(out bool isIdentity)
        {
            isIdentity = useMatrix.IsIdentity;
            return useMatrix;
        }

        #endregion

        #region IManagedCategories Members

        public bool CanSort { get { return true;  } }

        [System.ComponentModel.Localizable(false)]
        static string[] SORTED = new string[] { "World", "State" };

        public string[] GetDefaultCollapsed() { return null; } // No Defaults
        public string[] GetSortedCats() { return SORTED; }

        #endregion

        #region ABS-Nodes

        class ABS : AbsNode, IAbsWorld
        {
            private SetWorld setWorld = null;

            public ABS(SetWorld setWorld):base(setWorld)
            {
                this.setWorld = setWorld;
            }

            Matrix IAbsWorld.WorldMatrix
            {
                get { return this.world; }
            }

            public GeoSystem GetGeoSystem
            {
                get
                {
                    return World.GetGeoSystem;
                }
            }

            /// <summary>
            /// The combined matrix, recomputed in Validate2 and handed out by WorldMatrix and
            /// ApplyWorld.
            /// </summary>
            Matrix world;

            void IAbsWorld.ApplyWorld(VDevice device)
            {
                device.GfxState.SetMs2Ws(ref world);
            }

            protected override void Validate2(VRenderer renderer, VDevice device, bool manualBlocked)
            {
                if (!manualBlocked && (InvalidGroups & AbsGroup.InactiveWorld) != 0)
                {
                    // An inactive node passes the inherited world through and ignores the local
                    // matrix.
                    if (Inactive)
                        world = (this.World.WorldMatrix);
                    else
                    {
                        switch (setWorld.order)
                        {
                            // With SlimDX's row vectors the local matrix acts first: local scale 2
                            // and inherited translation (0,5,0) map (1,0,0) to (2,5,0), while
                            // Prepend gives (2,10,0).
                            case MatrixOrder.Append:
                                world = Matrix.Multiply(setWorld.useMatrix, (this.World.WorldMatrix));
                                break;

                            case MatrixOrder.Prepend:
                                world = Matrix.Multiply((this.World.WorldMatrix), setWorld.useMatrix);
                                break;

                            // Any other order value replaces the inherited world with the local
                            // matrix alone.
                            default:
                                world = setWorld.useMatrix;
                                break;
                        }
                    }

                    // Called after the new matrix is stored, so whatever it invalidates reads the
                    // updated value.
                    InvalidateWorld();
                }
            }

            protected override bool Setup(VRenderer renderer, VDevice device, VRenderContext context)
            {
                // Registers this node with device.VRS.World for the render pass; Restore below
                // calls the matching Restore afterwards.
                device.VRS.World.Setup(this);
                return true;
            }

            protected override void Restore(VRenderer renderer, VDevice device, VRenderContext context)
            {
                device.VRS.World.Restore();
            }
        }

        #endregion
    }
}
