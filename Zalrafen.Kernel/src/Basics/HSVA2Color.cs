/*
 * Builds a color from hue, saturation, lightness and alpha values and exposes it as the read-only
 * bindable Color property. H, S, L and A are settable and stored in fields created with BGroup.A,
 * while the output _Color is created with BGroup.a. When ValidateComponent2 sees BGroup.A in its
 * groups, it clamps the four values, scales them to fractions and passes them to ColorHSL.ToColor,
 * storing the result.
 */
using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using System.Runtime.Serialization;
using System.ComponentModel;
using System.Windows;

namespace Zalrafen.Basics
{
    [MetaData]
    public class HSVA2Color : VComponent
    {
        #region Fields

        VColor _Color;
        /// <summary>
        /// Defaults are H = 0, S = 100, L = 50 and A = 100, matching the DefaultValue attributes
        /// below; _Color still holds White until the first validation computes a color from them.
        /// </summary>
        protected VSingle _H, _S, _L, _A;
        #endregion

        protected override BGroup InputGroups { get { return BGroup.A; } }
        public HSVA2Color(Zalrafen.Kernel.CModel.VSite site, string name)
            : base(site, name)
        {
            _H = new VSingle(BGroup.A, this, 0);
            _S = new VSingle(BGroup.A, this, 100);
            _L = new VSingle(BGroup.A, this, 50);
            _A = new VSingle(BGroup.A, this, 100);

            _Color = new VColor(BGroup.a, this, System.Drawing.Color.White);
        }

        #region Properties

        [VBindable(VBindableSupport.Source)]
        [VCategory("Color")]
        [WithAlpha(true)]
        [Sort(0, 0)]
        public System.Drawing.Color Color
        {
            get { return _Color.Value; }
        }
        
        [VCategory("HSLA")]
        [DefaultValue(0f)]
        [MinMax(0f, 360f, 1f)]
        [Sort(0, 0)]
        public float H
        {
            get { return _H.Value; }
            set { _H.SetValue(value); }
        }

        [VCategory("HSLA")]
        [DefaultValue(100f)]
        [MinMax(0f, 100f, 1f)]
        [Sort(1, 0)]
        public float S
        {
            get { return _S.Value; }
            set { _S.SetValue(value); }
        }

        [VCategory("HSLA")]
        [DefaultValue(50f)]
        [MinMax(0f, 100f, 1f)]
        [Sort(2, 0)]
        public float L
        {
            get { return _L.Value; }
            set { _L.SetValue(value); }
        }

        [VCategory("HSLA")]
        [DefaultValue(100f)]
        [MinMax(0f, 100f, 1f)]
        [Sort(3, 0)]
        public float A
        {
            get { return _A.Value; }
            set { _A.SetValue(value); }
        }

        #endregion

        #region Service Members

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            // Version 1 and the order H, S, L, A, then _Color must match the reads in Deserialize
            // exactly.
            serializer.WriteVersion(1);

            serializer.Write(_H);
            serializer.Write(_S);
            serializer.Write(_L);
            serializer.Write(_A);

            serializer.Write(_Color);
        }


        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);

            // Each cast assumes the object at the same position Serialize wrote; a mismatch throws
            // when casting.
            _H = (VSingle)deserializer.ReadObject();
            _S = (VSingle)deserializer.ReadObject();
            _L = (VSingle)deserializer.ReadObject();
            _A = (VSingle)deserializer.ReadObject();

            _Color = (VColor)deserializer.ReadObject();
        }
        #endregion

        #region Validate

        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.A) != 0)
            {
                float h = _H.Value;
                float s = _S.Value;
                float l = _L.Value;
                float a = _A.Value;

                // Clamps to the ranges in the MinMax attributes: H to 0 to 360 and the others to 0
                // to 100. For example, L = 120 becomes 100 and H = -10 becomes 0.
                if (h < 0)
                    h = 0;
                else if (h > 360)
                    h = 360;

                if (s < 0)
                    s = 0;
                else if (s > 100)
                    s = 100;

                if (l < 0)
                    l = 0;
                else if (l > 100)
                    l = 100;

                if (a < 0)
                    a = 0;
                else if (a > 100)
                    a = 100;

                // Every input is scaled to the 0 to 1 range before ToColor: the defaults give (0,
                // 1, 0.5, 1), and H = 180 gives 0.5. BGroup.a is added only when SetValue returns
                // true.
                if (_Color.SetValue(ColorHSL.ToColor
                    (h / 360.0f, s / 100.0f, l / 100.0f, a / 100.0f)))
                    groups |= BGroup.a;
            }
            return groups;
        }
        #endregion
    }
}
