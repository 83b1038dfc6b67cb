/*
 * Converts four integer channel inputs into a System.Drawing colour and a separate alpha
 * percentage. The R, G, B and A setters store values in group A; when ValidateComponent2 later
 * runs with group A set, it clamps the channels, builds both outputs and adds group a to the
 * returned groups if either output changed. Color and Alpha are read-only, so until a validation
 * runs they return the constructor defaults, White and 100. Serialize and Deserialize write and
 * read the six value objects in one fixed order under version 2.
 */
namespace Zalrafen.Basics
{
    using System.ComponentModel;
    using System.Drawing;
    using System.Runtime.Serialization;
    using Zalrafen.Kernel;
    using Zalrafen.Kernel.CModel;
    using Zalrafen.Kernel.Gfx;
    using Zalrafen.Kernel.IO;

    /// <summary>
    /// Turns 0..255 R, G, B and A inputs into a colour carrying A and an alpha percentage, exposed as
    /// bindable outputs.
    /// </summary>
    [MetaData]
    public class RGBA2Color : VComponent
    {
        #region Fields

        /// <summary>
        /// Output values that only ValidateComponent2 writes, because the matching properties have
        /// no setters.
        /// </summary>
        private VColor _Color;
        private VSingle _Alpha;

        /// <summary>
        /// Every channel defaults to 255, so a fresh node computes opaque white, which matches the
        /// output defaults.
        /// </summary>
        protected VInt32 _R;
        protected VInt32 _G;
        protected VInt32 _B;
        protected VInt32 _A;

        #endregion


        #region Constructor

        /// <summary>
        /// Declares A, the group that all four channel inputs are constructed in.
        /// </summary>
        protected override BGroup InputGroups
        {
            get
            {
                return BGroup.A;
            }
        }

        public RGBA2Color(VSite site, string name)
            : base(site, name)
        {
            _R = new VInt32(BGroup.A, this, 255);
            _G = new VInt32(BGroup.A, this, 255);
            _B = new VInt32(BGroup.A, this, 255);
            _A = new VInt32(BGroup.A, this, 255);
            // Outputs live in group a, which ValidateComponent2 raises when their values change,
            // keeping them apart from the inputs in A.
            _Color = new VColor(BGroup.a, this, Color.White);
            _Alpha = new VSingle(BGroup.a, this, 100);
        }
        #endregion

        #region Public Properties
     
        /// <summary>
        /// The output properties are bindable but have no setter, so their values can only be read.
        /// </summary>
        [VBindable(VBindableSupport.Source)]
        [VCategory("Color")]
        [WithAlpha(true)]
        [Sort(0)]
        public Color Color
        {
            get { return _Color.Value; }
        }
        [VBindable(VBindableSupport.Source)]
        [VCategory("Color")]
        [Percentage]
               [Sort(1)]
        public float Alpha
        {
            get { return _Alpha.Value; }
        }

        // ******************** RGBA ********************

        [VCategory("RGBA")]
        [DefaultValue(255)]
        [MinMax(0, 255, 1)]
        [Sort(0)]
        public int R
        {
            get { return _R.Value; }
            // The setter does not clamp, so R can read back 300 while Color is built with 255.
            set { _R.SetValue(value); }
        }

        [VCategory("RGBA")]
        [DefaultValue(255)]
        [MinMax(0, 255, 1)]
        [Sort(1)]
        public int G
        {
            get { return _G.Value; }
            set { _G.SetValue(value); }
        }

        [VCategory("RGBA")]
        [DefaultValue(255)]
        [MinMax(0, 255, 1)]
        [Sort(2)]
        public int B
        {
            get { return _B.Value; }
            set { _B.SetValue(value); }
        }

        [VCategory("RGBA")]
        [DefaultValue(255)]
        [MinMax(0, 255, 1)]
        [Sort(3)]
        public int A
        {
            get { return _A.Value; }
            set { _A.SetValue(value); }
        }
        #endregion

        #region Serialization

        /// <summary>
        /// Version 2 format; field order must match Deserialize.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            // This version number must equal the one Deserialize passes to ReadVersion.
            serializer.WriteVersion((byte)2);
            serializer.Write(_R);
            serializer.Write(_G);
            serializer.Write(_B);
            serializer.Write(_A);
            serializer.Write(_Color);
            serializer.Write(_Alpha);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            deserializer.ReadVersion((byte)2);
            // Deserialize replaces the value objects themselves and reads them back in Serialize's
            // order; reading them out of order would cast an object to the wrong type and throw.
            _R = (VInt32)deserializer.ReadObject();
            _G = (VInt32)deserializer.ReadObject();
            _B = (VInt32)deserializer.ReadObject();
            _A = (VInt32)deserializer.ReadObject();
            _Color = (VColor)deserializer.ReadObject();
            _Alpha = (VSingle)deserializer.ReadObject();
        }
        #endregion

        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            // Only a change in group A causes a recompute; any other groups are returned
            // unchanged.
            if ((groups & BGroup.A) != 0)
            {
                int r = _R.Value;
                int g = _G.Value;
                int b = _B.Value;
                int a = _A.Value;

                // Input is clamped to 0..255 since Color.FromArgb throws outside that range and
                // MinMax only bounds the editor.
                if (r < 0) r = 0;
                else if (r > 255) r = 255;

                if (g < 0) g = 0;
                else if (g > 255) g = 255;

                if (b < 0) b = 0;
                else if (b > 255) b = 255;

                if (a < 0) a = 0;
                else if (a > 255) a = 255;


                // Color carries A; alpha also goes out separately as a percentage.
                if (_Color.SetValue(System.Drawing.Color.FromArgb(a, r, g, b)))
                    groups |= BGroup.a;

                // Maps 0..255 onto 0..100: 128 gives about 50.2, 255 gives 100.
                if (_Alpha.SetValue(((a * 100f) / 255f)))
                    groups |= BGroup.a;

            }

            // The result is the incoming groups plus a when an output changed, for example A
            // becomes A|a after R moves from 255 to 128.
            return groups;
        }


    }
}
