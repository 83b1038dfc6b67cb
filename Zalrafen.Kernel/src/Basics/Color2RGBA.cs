/*
 * Splits a color into integer R, G, B and A channels plus an alpha percentage, all exposed as
 * read-only bindable source properties. The settable Color property writes into _Color. When
 * ValidateComponent2 is called with groups that include BGroup.A, it copies the color's channels
 * into the output fields. It adds BGroup.a to the returned groups if any of those SetValue calls
 * returned true.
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
    public class Color2RGBA : VComponent
    {
        #region Fields

        VColor _Color;
        /// <summary>
        /// Output channels, each holding a byte value from 0 to 255 once validated; protected so
        /// derived components can read them directly.
        /// </summary>
        protected VInt32 _R, _G, _B, _A;
        VSingle _AlphaValue;

        #endregion

        /// <summary>
        /// Only BGroup.A is reported as an input group, the same group given to _Color, which is
        /// the one field this component reads.
        /// </summary>
        protected override BGroup InputGroups { get { return BGroup.A; } }
        public Color2RGBA(Zalrafen.Kernel.CModel.VSite site, string name)
            : base(site, name)
        {
            // Outputs start at 255 and AlphaValue at 100, which are White's channel values, so
            // they agree with _Color before the first validation.
            _R = new VInt32(BGroup.a, this, 255);
            _G = new VInt32(BGroup.a, this, 255);
            _B = new VInt32(BGroup.a, this, 255);
            _A = new VInt32(BGroup.a, this, 255);
            _AlphaValue = new VSingle(BGroup.a, this, 100);
            _Color = new VColor(BGroup.A, this, System.Drawing.Color.White);
        }


        #region Properties

        [VBindable]
        [VCategory("Color")]
        [WithAlpha(true)]
        [DefaultValue(typeof(System.Drawing.Color), "White")]
        public System.Drawing.Color Color
        {
            get { return _Color.Value; }
            set { _Color.SetValue(value); }
        }
        
        [VBindable(VBindableSupport.Source)]
        [VCategory("RGBA")]
        [Sort(1, 0)]
        public int R
        {
            get { return _R.Value; }
        }

        [VBindable(VBindableSupport.Source)]
        [VCategory("RGBA")]
        [Sort(2, 0)]
        public int G
        {
            get { return _G.Value; }
        }

        [VBindable(VBindableSupport.Source)]
        [VCategory("RGBA")]
        [Sort(3, 0)]
        public int B
        {
            get { return _B.Value; }
        }

        [VBindable(VBindableSupport.Source)]
        [VCategory("RGBA")]
        [Sort(4, 0)]
        public int A
        {
            get { return _A.Value; }
        }

        [VBindable(VBindableSupport.Source)]
        [VCategory("Alpha")]
        [Percentage]
        [Sort(1, 0)]
        public float AlphaValue
        {
            get { return _AlphaValue.Value; }
        }

        #endregion

        #region Service Members

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            // Version 2 must match the ReadVersion call in Deserialize, and the write order below
            // is the order Deserialize reads back.
            serializer.WriteVersion(2);

            serializer.Write(_R);
            serializer.Write(_G);
            serializer.Write(_B);
            serializer.Write(_A);

            serializer.Write(_Color);
            serializer.Write(_AlphaValue);
        }


        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(2);

            // Replaces the field objects with the ones read, in exactly the order Serialize wrote
            // them; a different order on either side would cast the wrong object and throw.
            _R = (VInt32)deserializer.ReadObject();
            _G = (VInt32)deserializer.ReadObject();
            _B = (VInt32)deserializer.ReadObject();
            _A = (VInt32)deserializer.ReadObject();

            _Color = (VColor)deserializer.ReadObject();
            _AlphaValue = (VSingle)deserializer.ReadObject();
        }
        #endregion

        #region Validate

        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.A) != 0)
            {
                System.Drawing.Color c = _Color.Value;
                int items = 0;

                // Each SetValue call that returns true adds one; all five calls are made even
                // after the first true, so no output is skipped.
                items += _R.SetValue(c.R) ? 1 : 0;
                items += _G.SetValue(c.G) ? 1 : 0;
                items += _B.SetValue(c.B) ? 1 : 0;
                items += _A.SetValue(c.A) ? 1 : 0;

                // Alpha as a percentage of 255: A = 255 gives 100, A = 128 gives about 50.2, and A
                // = 0 gives 0.
                float AV = ((float)c.A / 255.0f) * 100.0f;
                items += _AlphaValue.SetValue(AV) ? 1 : 0;

                // BGroup.a is added only when at least one output reported true; otherwise the
                // incoming groups pass through unchanged.
                if (items > 0)
                    groups |= BGroup.a;
            }
            return groups;
        }
        #endregion
    }
}
