/*
 * Holds the settings of a tiled texture-coordinate mapping and turns them into a UV_MAPPING_FIXED
 * tail described by one matrix. Its eight settings live in VSingle and VBoolean wrappers.
 * CreateMembers creates them with defaults, Serialize writes them after the base data, and
 * Deserialize reads them back in the same order. CreateMappingIPP builds a rotation, aspect and
 * scale matrix and applies shear where it is set. It then sets the translation from the center and
 * passes the matrix to TailUvMatrix, with a sampler chosen by Mirror.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;

using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Kernel.Layers
{
    [MetaData]
    public class PgSolidMappingTiles : PgSolidMappingBase
    {
        /// <summary>
        /// Each property forwards to its wrapper's Value and SetValue. Each DefaultValue attribute
        /// matches the value given in CreateMembers.
        /// </summary>
        protected VSingle _CenterX;
        [Sort(21, 1)]
        [DefaultValue(0f)]
        [MinMax(float.MinValue, float.MaxValue, 0.1f)]
        [Percentage]
        public float CenterX
        {
            get { return _CenterX.Value; }
            set {_CenterX.SetValue(value);}
        }

        protected VSingle _CenterY;
        [Sort(22, 1)]
        [DefaultValue(0f)]
        [MinMax(float.MinValue, float.MaxValue, 0.1f)]
        [Percentage]
        public float CenterY
        {
            get { return _CenterY.Value; }
            set {_CenterY.SetValue(value);}
        }

        protected VSingle _Rotate;
        [Sort(24, 1)]
        [DefaultValue(0f)]
        [MinMax(float.MinValue, float.MaxValue, 0.1f)]
        public float Rotate
        {
            get { return _Rotate.Value; }
            set {_Rotate.SetValue(value);}
        }

        protected VSingle _ScaleAll;
        [Sort(23, 1)]
        [DefaultValue(100f)]
        [MinMax(float.MinValue, float.MaxValue, 0.1f)]
        [Percentage]
        public float ScaleAll
        {
            get { return _ScaleAll.Value; }
            set {_ScaleAll.SetValue(value);}
        }

        protected VSingle _Aspect;
        [Sort(24, 1)]
        [DefaultValue(0f)]
        [MinMax(float.MinValue, float.MaxValue, 0.001f)]
        public float Aspect
        {
            get { return _Aspect.Value; }
            set {_Aspect.SetValue(value);}
        }

        protected VSingle _ShearX;
        [Sort(25, 1)]
        [DefaultValue(0f)]
        [MinMax(float.MinValue, float.MaxValue, 0.1f)]
        [Percentage]
        public float ShearX
        {
            get { return _ShearX.Value; }
            set {_ShearX.SetValue(value);}
        }

        protected VSingle _ShearY;
        [Sort(26, 1)]
        [DefaultValue(0f)]
        [MinMax(float.MinValue, float.MaxValue, 0.1f)]
        [Percentage]
        public float ShearY
        {
            get { return _ShearY.Value; }
            set {_ShearY.SetValue(value);}
        }

        protected VBoolean _Mirror;
        [Sort(27, 1)]
        [DefaultValue(false)]
        public bool Mirror
        {
            get { return _Mirror.Value; }
            set {_Mirror.SetValue(value);}
        }

        public override string StaticName { get { return DN; } }
        public override string DisplayName { get { return ""; } }


        #region Con/De-Structors

        /// <summary>
        /// Only forwards to the base constructor.
        /// </summary>
        public PgSolidMappingTiles(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset){}

        #endregion
        #region Member Creation

        /// <summary>
        /// Builds the eight wrappers in BGroup.A on this Component, after the base members.
        /// </summary>
        protected override void CreateMembers()
        {
            base.CreateMembers();

            _CenterX = new VSingle(BGroup.A, Component, 0f);
            _CenterY = new VSingle(BGroup.A, Component, 0f);
            _Rotate = new VSingle(BGroup.A, Component, 0f);
            _ScaleAll = new VSingle(BGroup.A, Component, 100f);
            _Aspect = new VSingle(BGroup.A, Component, 0f);
            _ShearX = new VSingle(BGroup.A, Component, 0f);
            _ShearY = new VSingle(BGroup.A, Component, 0f);
            _Mirror = new VBoolean(BGroup.A, Component, false);
        }
        #endregion

        #region Serialization



        #region -- Documentation --

        /// <summary>
        /// Serialize version 1
        /// 
        /// byte     Version      = 1
        /// </summary>
        #endregion

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            // The field order here is the stream layout that Deserialize reads back, so both must
            // change together.
            base.Serialize(serializer, context);
            serializer.WriteVersion(1);
            serializer.Write(_CenterX); 
            serializer.Write(_CenterY); 
            serializer.Write(_Rotate); 
            serializer.Write(_ScaleAll); 
            serializer.Write(_Aspect); 
            serializer.Write(_ShearX); 
            serializer.Write(_ShearY); 
            serializer.Write(_Mirror); 
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
            // Each read replaces the wrapper from CreateMembers and is cast to the type written at
            // the same position.
            _CenterX = (VSingle) deserializer.ReadObject();
            _CenterY = (VSingle) deserializer.ReadObject();
            _Rotate = (VSingle) deserializer.ReadObject();
            _ScaleAll = (VSingle) deserializer.ReadObject();
            _Aspect = (VSingle) deserializer.ReadObject();
            _ShearX = (VSingle) deserializer.ReadObject();
            _ShearY = (VSingle) deserializer.ReadObject();
            _Mirror = (VBoolean) deserializer.ReadObject();
        }
        #endregion
        #region IPP

        /// <summary>
        /// Builds a 2D transform in a Matrix44A, with the linear part in the i and j vectors and
        /// the offset in l, and registers it as a fixed UV mapping on bld.
        /// </summary>
        internal override void CreateMappingIPP(IppBuilder bld, LayoutEngine layout)
        {
            // Rotate is in degrees: dividing by 360 and multiplying by 2π gives radians, so Rotate
            // 90 yields s = 1 and c = 0.
            float s = Engine.Misc.Sin(Rotate / 360.0f * (float) Math.PI * 2.0f);
            float c = Engine.Misc.Cos(Rotate / 360.0f * (float) Math.PI * 2.0f);
            // a is sqrt(2) to the power Aspect and h is the square root of the display aspect. i.x
            // carries a·h while j.y carries 1/(a·h), so aspect stretches one axis exactly as much
            // as it shrinks the other.
            float a = Engine.Misc.Pow((float)System.Math.Sqrt(2.0), Aspect);
            float h = Engine.Misc.Sqrt(layout.displayAspectWithPixel);

            float shearX = ShearX / 100;
            float shearY = ShearY / 100;

            // ScaleAll is a percentage and is inverted: 100 gives 1, 200 gives 0.5 and 50 gives 2.
            float scale = 100.0f / ScaleAll;
            float cpx = CenterX / 100;
            float cpy = CenterY / 100;

            Engine.Matrix44A mt = Engine.Matrix44A.Identity;

            // With Rotate 0, Aspect 0, display aspect 1 and ScaleAll 100, these four entries form
            // the identity. Rotate 90 with the same values gives i = (0, 1) and j = (-1, 0).
            mt.i.x = c * a * h * scale;
            mt.i.y = s / a * h * scale;
            mt.j.x = -s * a / h * scale;
            mt.j.y = c / a / h * scale;

            // Each shear is skipped at zero; otherwise a shear matrix is multiplied with the
            // current one. ShearX goes before ShearY, and since the products do not commute this
            // order matters when both are set.
            if (shearX != 0)
            {
                Engine.Matrix44A mshX = Engine.Matrix44A.Identity;
                mshX.j.x = shearX;

                mt = Engine.Matrix44A.Mul(ref mshX, ref mt);
            }

            if (shearY != 0)
            {
                Engine.Matrix44A mshY = Engine.Matrix44A.Identity;
                mshY.i.y = shearY;

                mt = Engine.Matrix44A.Mul(ref mshY, ref mt);
            }
            
            // Computed after the shears so that it uses the final i and j: it adds the center
            // fraction and 0.5, then subtracts half of i plus j. In the identity case it reduces
            // to CenterX / 100.
            mt.l.x = cpx + .5f - (mt.i.x + mt.j.x) * 0.5f;
            mt.l.y = cpy + .5f - (mt.i.y + mt.j.y) * 0.5f;

            // Mirror picks TILE instead of WRAP for how the sampler repeats the texture; linear
            // filtering is kept either way.
            var flags = (Mirror ? Engine.IppSamplerType.TILE : Engine.IppSamplerType.WRAP)
                | Engine.IppSamplerType.FILTER_LINEAR;

            // The returned index p names the new tail and is what TailUvMatrix receives on
            // bld.Current.
            int p = bld.NewUvTail(
                Engine.IppProcessType.UV_MAPPING_FIXED
                , layout.renderRect.SizeX, layout.renderRect.SizeY
                , layout.margin
                , false
                , flags
                , true, true, false
                );

            bld.Current.TailUvMatrix(p, ref mt);
        }

        #endregion
    }
}
