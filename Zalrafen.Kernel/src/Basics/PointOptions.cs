/*
 * A render-option component for point rendering: point size, a sprite flag, and distance scaling
 * given by constant, linear and quadric coefficients with a minimum and maximum. All inputs live
 * in group A. When group A validates, ValidateComponent2 copies them into the s_ fields and
 * sanitizes them. SetupAbs passes only those snapshot fields to the device's point state, and
 * RestoreAbs undoes that. Until the first validation of group A, the snapshot fields keep their
 * field defaults of zero and false, and SetupAbs would send those.
 */
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;

using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Sys;

using Zalrafen.Kernel.Engine;
using System.ComponentModel;
using System.Resources;
using System.Runtime.Serialization;

namespace Zalrafen.Basics
{
    [MetaData]
    public class PointOptions : RenderOptionsBase
    {
        /// <summary>
        /// Upper bound used in the MinMax attributes of Size, ScaleMin and ScaleMax, and as the
        /// initial ScaleMax; it must be a const because attribute arguments are compile-time
        /// constants.
        /// </summary>
        const float MAX_POINT_SIZE = 64;

        #region Properties (PG.General)

        protected VSingle _Size;
        protected VBoolean _Sprites;


        protected VBoolean _ScaleEnable;
        protected VSingle _ScaleConst;
        protected VSingle _ScaleLinear;
        protected VSingle _ScaleQuadric;
        protected VSingle _ScaleMin;
        protected VSingle _ScaleMax;



        #endregion

        public PointOptions(VSite site, string name)
            : base(site, name)
        {
            _Size = new VSingle(BGroup.A, this, 1);
            _Sprites = new VBoolean(BGroup.A, this, false);

            _ScaleEnable = new VBoolean(BGroup.A, this, false);
            _ScaleConst = new VSingle(BGroup.A, this, 1);
            _ScaleLinear = new VSingle(BGroup.A, this, 0);
            _ScaleQuadric = new VSingle(BGroup.A, this, 0);
            _ScaleMin = new VSingle(BGroup.A, this, 0);
            _ScaleMax = new VSingle(BGroup.A, this, MAX_POINT_SIZE);

            // Only size, sprites, scale enable, constant, min and max are marked Favored; the
            // linear and quadric coefficients are not.
            _Size.Favored = true;
            _Sprites.Favored = true;

            _ScaleEnable.Favored = true;
            _ScaleConst.Favored = true;

            _ScaleMin.Favored = true;
            _ScaleMax.Favored = true;

        }

        #region Properties (Input)

        /// <summary>
        /// The MinMax range is declared only as an attribute; ValidateComponent2 raises negative
        /// values to 0 itself but does not cap them at 64.
        /// </summary>
        [VBindable]
        [VCategory("Points")]
        [DefaultValue(4.0f)]
        [MinMax(0f, MAX_POINT_SIZE)]
        [Unit("px")]
        public float Size
        {
            get { return _Size.Value; }
            set { _Size.SetValue(value); }
        }

        [VBindable]
        [VCategory("Points")]
        [DefaultValue(false)]
        public bool Sprites
        {
            get { return _Sprites.Value; }
            set { _Sprites.SetValue(value); }
        }

        [VBindable]
        [VCategory("Scale")]
        [DefaultValue(false)]

        [Sort(1)]
        public bool ScaleEnable
        {
            get { return _ScaleEnable.Value; }
            set { _ScaleEnable.SetValue(value); }
        }

        [VBindable]
        [VCategory("Scale")]
        [DefaultValue(1.0f)]
        [MinMax(0f)]

        [Sort(4)]
        public float ScaleConst
        {
            get { return _ScaleConst.Value; }
            set { _ScaleConst.SetValue(value); }
        }

        [VBindable]
        [VCategory("Scale")]
        [DefaultValue(0.0f)]
        [MinMax(0f)]

        [Sort(5)]
        public float ScaleLinear
        {
            get { return _ScaleLinear.Value; }
            set { _ScaleLinear.SetValue(value); }
        }

        [VBindable]
        [VCategory("Scale")]
        [DefaultValue(0.0f)]
        [MinMax(0f)]

        [Sort(6)]
        public float ScaleQuadric
        {
            get { return _ScaleQuadric.Value; }
            set { _ScaleQuadric.SetValue(value); }
        }

        /// <summary>
        /// Sort numbers list the Scale category as enable, min, max, constant, linear, quadric,
        /// which differs from declaration order.
        /// </summary>
        [VBindable]
        [VCategory("Scale")]
        [DefaultValue(0.0f)]
        [MinMax(0f, MAX_POINT_SIZE)]

        [Sort(2)]
        public float ScaleMin
        {
            get { return _ScaleMin.Value; }
            set { _ScaleMin.SetValue(value); }
        }

        [VBindable]
        [VCategory("Scale")]
        [DefaultValue(MAX_POINT_SIZE)]
        [MinMax(0f, MAX_POINT_SIZE)]

        [Sort(3)]
        public float ScaleMax
        {
            get { return _ScaleMax.Value; }
            set { _ScaleMax.SetValue(value); }
        }
        #endregion

        /// <summary>
        /// Writes the base data, version 1, then the eight values; Deserialize must read them in
        /// this exact order and count.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            serializer.WriteVersion(1);
            serializer.Write(_Size);
            serializer.Write(_Sprites);

            serializer.Write(_ScaleEnable);
            serializer.Write(_ScaleConst);
            serializer.Write(_ScaleLinear);
            serializer.Write(_ScaleQuadric);
            serializer.Write(_ScaleMin);
            serializer.Write(_ScaleMax);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            deserializer.ReadVersion(1);
            // Each read replaces the instance created in the constructor with the stored one.
            _Size = (VSingle)deserializer.ReadObject();
            _Sprites = (VBoolean)deserializer.ReadObject();

            _ScaleEnable = (VBoolean)deserializer.ReadObject();
            _ScaleConst = (VSingle)deserializer.ReadObject();
            _ScaleLinear = (VSingle)deserializer.ReadObject();
            _ScaleQuadric = (VSingle)deserializer.ReadObject();
            _ScaleMin = (VSingle)deserializer.ReadObject();
            _ScaleMax = (VSingle)deserializer.ReadObject();
        }

        /// <summary>
        /// Snapshot of the inputs, written only by ValidateComponent2 and read only by SetupAbs.
        /// </summary>
        float s_size;
        bool s_sprites;

        bool s_scale;
        /// <summary>
        /// A, B and C hold the constant, linear and quadric coefficients.
        /// </summary>
        float s_scaleA, s_scaleB, s_scaleC, s_scaleMin, s_scaleMax;

        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.A) != 0)
            {
                s_size = _Size.Value;
                s_sprites = _Sprites.Value;

                s_scale = _ScaleEnable.Value;
                s_scaleA = _ScaleConst.Value;
                s_scaleB = _ScaleLinear.Value;
                s_scaleC = _ScaleQuadric.Value;
                s_scaleMin = _ScaleMin.Value;
                s_scaleMax = _ScaleMax.Value;

                // Size, constant, linear and minimum are raised to 0 when negative; the quadric
                // coefficient is left as is.
                if (s_size < 0) s_size = 0;
                if (s_scaleA < 0) s_scaleA = 0;
                if (s_scaleB < 0) s_scaleB = 0;
                if (s_scaleMin < 0) s_scaleMin = 0;
                // Runs after the minimum is clamped, so maximum is never below minimum: min 10
                // with max 5 gives max 10, and min -3 with max -1 gives min 0, max 0.
                if (s_scaleMax < s_scaleMin) s_scaleMax = s_scaleMin;
            }

            return groups;
        }

        public override bool SetupAbs(Zalrafen.Kernel.Sys.AbsNodeBase absNode, Zalrafen.Kernel.Gfx.VRenderer renderer, Zalrafen.Kernel.Gfx.VDevice device, Zalrafen.Kernel.Gfx.VRenderContext context)
        {
            // The argument order differs from field order: size, min, max, the enable flag,
            // sprites, then the three coefficients.
            device.VRS.Points.Setup(s_size, s_scaleMin, s_scaleMax, s_scale, s_sprites, s_scaleA, s_scaleB, s_scaleC);
            return true;
        }

        public override void RestoreAbs(Zalrafen.Kernel.Sys.AbsNodeBase absNode, Zalrafen.Kernel.Gfx.VRenderer renderer, Zalrafen.Kernel.Gfx.VDevice device, Zalrafen.Kernel.Gfx.VRenderContext context)
        {
            device.VRS.Points.Restore();
        }
    }
}
