/*
 * Adjusts an input color in HSL space by hue, saturation, lightness and alpha offsets, and exposes
 * the result as the read-only bindable ColorOut. The settable ColorIn, H, S, L and A write into
 * fields created with BGroup.A, while _ColorOut is created with BGroup.a. When ValidateComponent2
 * runs with BGroup.A in its groups, it clamps the offsets, scales them to fractions, applies them
 * through ColorHSL.Transform and stores ColorHSL.Color in _ColorOut. The class attribute names
 * ColorIn and ColorOut as the input and output of a binding transformer for System.Drawing.Color
 * values.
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
    [PropertyBindingTransformer(typeof(System.Drawing.Color), typeof(VColor), "ColorIn", "ColorOut")]
    [MetaData]
    public class ColorTransformer : VComponent
    {
        #region Inputs

        VColor _ColorIn;
        /// <summary>
        /// Offsets start at 0. H spans -180 to 180 and S, L and A span -100 to 100, the ranges
        /// named in the MinMax attributes and applied by clamping in ValidateComponent2.
        /// </summary>
        protected VSingle _H, _S, _L, _A;
        #endregion

        #region Outputs
        VColor _ColorOut;
        #endregion

        protected override BGroup InputGroups { get { return BGroup.A; } }
        public ColorTransformer (Zalrafen.Kernel.CModel.VSite site, string name)
            : base(site, name)
        {
            _ColorIn = new VColor(BGroup.A, this, System.Drawing.Color.White);
            
            _H = new VSingle(BGroup.A, this, 0f);
            _S = new VSingle(BGroup.A, this, 0f);
            _L = new VSingle(BGroup.A, this, 0f);
            _A = new VSingle(BGroup.A, this, 0f);

            _ColorOut = new VColor(BGroup.a, this, System.Drawing.Color.White);
        }


        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            // Version 1 and this write order must match Deserialize exactly, including _ColorOut,
            // which is stored even though ValidateComponent2 recomputes it.
            serializer.WriteVersion(1);
            serializer.Write(_ColorIn);
            serializer.Write(_H);
            serializer.Write(_S);
            serializer.Write(_L);
            serializer.Write(_A);
            serializer.Write(_ColorOut);
        }


        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
            // Reads back in Serialize's order; a cast throws if the stream's order differs.
            _ColorIn = (VColor)deserializer.ReadObject();

            _H = (VSingle)deserializer.ReadObject();
            _S = (VSingle)deserializer.ReadObject();
            _L = (VSingle)deserializer.ReadObject();
            _A = (VSingle)deserializer.ReadObject();

            _ColorOut = (VColor)deserializer.ReadObject();
        }

        #region Properties

        [VCategory("Color")]
        [WithAlpha(true)]
        [DefaultValue(typeof(System.Drawing.Color), "White")]
        [Sort(0, 0)]
        public System.Drawing.Color ColorIn
        {
            get { return _ColorIn.Value; }
            set { _ColorIn.SetValue(value); }
        }

        [VCategory("Transform")]
        [DefaultValue(0f)]
        [MinMax(-180f, 180f, 1f)]
        [Sort(0, 0)]
        public float H
        {
            get { return _H.Value; }
            set { _H.SetValue(value); }
        }

        [VCategory("Transform")]
        [DefaultValue(0f)]
        [MinMax(-100f, 100f, 1f)]
        [Sort(1, 0)]
        public float S
        {
            get { return _S.Value; }
            set { _S.SetValue(value); }
        }

        [VCategory("Transform")]
        [DefaultValue(0f)]
        [MinMax(-100f, 100f, 1f)]
        [Sort(2, 0)]
        public float L
        {
            get { return _L.Value; }
            set { _L.SetValue(value); }
        }

        [VCategory("Transform")]
        [DefaultValue(0f)]
        [MinMax(-100f, 100f, 1f)]
        [Sort(3, 0)]
        public float A
        {
            get { return _A.Value; }
            set { _A.SetValue(value); }
        }


        [VBindable(VBindableSupport.Source)]
        [VCategory("Color")]
        [WithAlpha(true)]
        [Sort(0, 0)]
        public System.Drawing.Color ColorOut
        {
            get { return _ColorOut.Value; }
        }

        #endregion

        #region Validate

        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.A) != 0)
            {
                // Built fresh from the current input on every pass, so the offsets are applied to
                // ColorIn and never stack on an earlier result.
                ColorHSL colorHSL = new ColorHSL(_ColorIn.Value);

                float h = _H.Value;
                float s = _S.Value;
                float l = _L.Value;
                float a = _A.Value;


                // Clamping bounds out-of-range values: for example, H = 200 becomes 180 and S =
                // -150 becomes -100.
                if (h < -180)
                    h = -180;
                else if (h > 180)
                    h = 180;

                if (s < -100)
                    s = -100;
                else if (s > 100)
                    s = 100;

                if (l < -100)
                    l = -100;
                else if (l > 100)
                    l = 100;

                if (a < -100)
                    a = -100;
                else if (a > 100)
                    a = 100;
                                
                // Scales to fractions. Hue is divided by 360, giving -0.5 to 0.5 (H = 90 gives
                // 0.25), and the other three by 100, giving -1 to 1 (S = 50 gives 0.5).
                colorHSL.Transform
                    (h / 360.0f,
                     s / 100.0f,
                     l / 100.0f, 
                     a / 100.0f);

                // BGroup.a is added only when SetValue on the output returns true; otherwise the
                // groups are returned as received.
                if (_ColorOut.SetValue(colorHSL.Color))
                    groups |= BGroup.a;
            }
            return groups;
        }
        #endregion
    }
}
