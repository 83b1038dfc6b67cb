/*
 * Builds a shear matrix from an axis choice and an amount given in percent, publishes it as the
 * bindable World value, and folds it into the rendered world transform. The Axis and Amount
 * setters write into group A values. ValidateComponent2 reacts to group A by rebuilding the matrix
 * through the Data struct, caching it with an identity flag, invalidating the absolute node and
 * flagging group a. The nested ABS node multiplies the cached matrix onto its world matrix during
 * validation and installs the result around rendering. GetLocalMatrix hands out the same cached
 * matrix.
 */
using System;
using System.Linq;
using SD = SlimDX;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.IO;
using System.Runtime.Serialization;

using CM     = Zalrafen.Kernel.CModel;
using CModel = Zalrafen.Kernel.CModel;
using VGfx  = Zalrafen.Kernel.Gfx;
using VMath = Zalrafen.Kernel.Gfx.MatrixEx;

using VSingle = Zalrafen.Kernel.CModel.VSingle;
using VInt32  = Zalrafen.Kernel.CModel.VInt32;
using VMatrix = Zalrafen.Kernel.CModel.VMatrix;


namespace Zalrafen.Basics
{
    [MetaData]
    public class Shear : CM.VSingleLinkable, ILocalTransformation, Zalrafen.Kernel.CModel.IDoNotCount
    {
        #region Categories

        /// <summary>
        /// _Axis keeps the ShearAxis as an int, _Amount keeps the percentage as entered, and _World
        /// holds the computed shear matrix in group a.
        /// </summary>
        protected VMatrix _World;
        protected VInt32 _Axis;
        protected VSingle _Amount;

        #endregion

        #region Input Components and Properties

        /// <summary>
        /// Both inputs live in group A, so any change to either one reaches the rebuild branch of
        /// ValidateComponent2.
        /// </summary>
        protected override CModel.BGroup InputGroups
        {
            get { return CModel.BGroup.A; }
        }

        #endregion

        /// <summary>
        /// Create a new instance of this component.
        /// </summary>
        /// <param name="site">The associated site for this component.</param>
        /// <param name="name">The name for this component.</param>
        public Shear(CM.VSite site, string name)
            : base(site, name)
        {
            _Axis = new VInt32(CModel.BGroup.A, this, 0);
            _Amount = new VSingle(CModel.BGroup.A, this, 0f);
            // Starting _World at identity gives bound consumers a valid matrix before the first
            // validation.
            _World = new VMatrix(CModel.BGroup.a, this, VMath.Identity);

            _Axis.Favored = true;
            _Amount.Favored = true;
        }

        /// <summary>
        /// The resulting world transformation matrix to be used as input for the attached renderer.
        /// </summary>
        [CM.VCategory("World")]
        [CM.VBindable(CM.VBindableSupport.Source)]
        public SD.Matrix World { get { return _World.Value; } }
        
        /// <summary>
        /// The axis to which the input should be sheared
        /// </summary>
        [CM.VCategory("World")]
        [System.ComponentModel.DefaultValue(ShearAxis.XbyY)]
        [CM.Sort(1)]
        public ShearAxis Axis 
        { 
            // The int is cast without a range check; a value outside the six members matches no
            // case in GetResultingMatrix, which then returns identity with IsIdentity left false.
            get { return (ShearAxis)_Axis.Value; }
            set { _Axis.SetValue((int)value); }
        }

        /// <summary>
        /// The amount by which the axis should be skewed. Values range from -5.00 to +5.00. Negative values will skew towards -1, positive values will skew toward +1.
        /// </summary>
        [CM.VCategory("World")]
        [System.ComponentModel.DefaultValue(0f)]
        [CM.MinMax(-500.0f, 500.0f, 1.0f)]
        [CM.Percentage]
        [CM.Sort(2)]
        public float Amount { get { return _Amount.Value; } set { _Amount.SetValue(value); } }

        #region Serialization

        /// <summary>
        /// Deserialize reads the values back in exactly this order after the version, so the write
        /// order must not change.
        /// </summary>
        protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(1);
            serializer.Write(_Axis);
            serializer.Write(_Amount);
            serializer.Write(_World);
        }

        /// <summary>
        /// The deserialized value objects replace the ones the constructor created.
        /// </summary>
        protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
            _Axis = (VInt32)deserializer.ReadObject();
            _Amount = (VSingle)deserializer.ReadObject();
            _World = (VMatrix)deserializer.ReadObject();
        }

        #endregion

        #region Gfx

        protected override CModel.BGroup ValidateComponent2(VGfx.VRenderer renderer, VGfx.VDevice device, CModel.BGroup groups)
        {
            // When group A is not flagged, the cached matrix is kept and groups is returned
            // unchanged.
            if ((groups & CModel.BGroup.A) != 0)
            {
                current.Axis = (ShearAxis)_Axis.Value;
                // The percentage becomes a factor, e.g. Amount 25 gives 0.25 and Amount -500 gives
                // -5.
                current.Amount = _Amount.Value/100.0f;

                // GetResultingMatrix sets current.IsIdentity as a side effect on the field, so the
                // flag must be read after this call.
                useMatrix = current.GetResultingMatrix();
                useMatrixIsIdentity = current.IsIdentity;

                // Copying to a local makes the null check and the two calls use the same node
                // reference.
                var a2 = absNodes;
                if (a2 != null) 
                {
                    // Tells the absolute node and the nodes that depend on it that the world
                    // changed, so they recompute against the new useMatrix.
                    a2.Invalidate(AbsGroup.World);
                    a2.InvalidateRevNodes();
                }

                _World.SetValue(useMatrix);
                // Adding group a marks the World output as changed for its consumers.
                groups |= CModel.BGroup.a;
            }

            return groups;

        }

        protected override AbsNodeBase CreateAbsNode()
        {
            return new ABS(this);
        }

        public struct Data
        {
            public ShearAxis Axis;
            public float Amount;

            public bool IsIdentity;

            public SlimDX.Matrix GetResultingMatrix()
            {
                SD.Matrix m = VMath.Identity;

                // Zero shear yields identity and sets the flag, which lets ABS skip the multiply.
                if (this.Amount == 0.0f)
                {
                    this.IsIdentity = true;
                    return m;
                }

                this.IsIdentity = false;
                
                // SlimDX multiplies row vectors as v*M, so each case adds Amount times one
                // coordinate to another. For XbyY with Amount 0.5, M21 makes the point (0,2,0)
                // become (1,2,0).
                switch (this.Axis)
                {
                    case ShearAxis.XbyY:
                        m.M21 = Amount;
                        break;

                    case ShearAxis.XbyZ:
                        m.M31 = Amount;
                        break;

                    case ShearAxis.YbyX:
                        m.M12 = Amount;
                        break;

                    case ShearAxis.YbyZ:
                        m.M32 = Amount;
                        break;

                    case ShearAxis.ZbyX:
                        m.M13 = Amount;
                        break;

                    case ShearAxis.ZbyY:
                        m.M23 = Amount;
                        break;
                }

                return m;
            }
        }

        class ABS : AbsNode, IAbsWorld
        {
            /// <summary>
            /// Despite its name, this field holds the owning Shear component.
            /// </summary>
            Shear axis;
            SD.Matrix world;

            public ABS(Shear axis)
                : base(axis)
            {
                this.axis = axis;
            }

            #region IAbsWorld Members
            SlimDX.Matrix IAbsWorld.WorldMatrix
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
            /// Installs the combined matrix on the device as the model-to-world transform.
            /// </summary>
            void IAbsWorld.ApplyWorld(VGfx.VDevice device)
            {
                device.GfxState.SetMs2Ws(ref world);
            }
            #endregion

            protected override void Validate2(VGfx.VRenderer renderer, VGfx.VDevice device, bool manualBlocked)
            {
                if (!manualBlocked)
                {
                    if ((InvalidGroups & AbsGroup.InactiveWorld) != 0)
                    {
                        // While the component is inactive or the shear is identity, the incoming
                        // world matrix passes through unchanged.
                        if (axis.__inactive || axis.useMatrixIsIdentity) {
                            world = this.World.WorldMatrix;
                        } else {
                            SlimDX.Matrix tmp = this.World.WorldMatrix;
                            // useMatrix comes first in the product, so the shear acts in local
                            // space before the incoming world transform.
                            SlimDX.Matrix.Multiply(ref axis.useMatrix, ref tmp, out world);
                        }
                        InvalidateWorld();
                    }
                }
            }

            /// <summary>
            /// Setup and Restore are paired, so the device world state is reverted after this
            /// node's subtree.
            /// </summary>
            protected override bool Setup(VGfx.VRenderer renderer, VGfx.VDevice device, VGfx.VRenderContext context)
            {
                device.VRS.World.Setup(this);
                return true;
            }

            protected override void Restore(VGfx.VRenderer renderer, VGfx.VDevice device, VGfx.VRenderContext context)
            {
                device.VRS.World.Restore();
            }

        }

        /// <summary>
        /// Reused across validations; only Axis and Amount are overwritten before each rebuild.
        /// </summary>
        protected Data current;



        /// <summary>
        /// Starts as identity so GetLocalMatrix returns a usable matrix before the first
        /// validation.
        /// </summary>
        protected SlimDX.Matrix  useMatrix = Zalrafen.Kernel.Gfx.MatrixEx.Identity;
        private bool useMatrixIsIdentity;
        #endregion

        /// <summary>
        /// An inactive component reports identity with the flag set, whatever matrix is cached.
        /// </summary>
        public SlimDX.Matrix GetLocalMatrix(out bool isIdentity)
        {
            if (__inactive) {
                isIdentity = true;
                return SlimDX.Matrix.Identity;
            }
            isIdentity = useMatrixIsIdentity;
            return this.useMatrix;
        }

        
        /// <summary>
        /// The first letter names the coordinate that changes, the second the coordinate it is
        /// offset by, matching the matrix element chosen in GetResultingMatrix.
        /// </summary>
        public enum ShearAxis
        {
            [CM.DisplayName("X by Y")]
            XbyY,
            [CM.DisplayName("X by Z")]
            XbyZ,
            [CM.DisplayName("Y by X")]
            YbyX,
            [CM.DisplayName("Y by Z")]
            YbyZ,
            [CM.DisplayName("Z by X")]
            ZbyX,
            [CM.DisplayName("Z by Y")]
            ZbyY,
        }
    }
}
