/*
 * Two image post-processing effects that turn their animatable settings into steps on an
 * IppBuilder. PgIppCrashZoom keeps thirteen values and saves them in a versioned layout. Its
 * CreateIPPInternal derives a per-sample scale, offset and weight from them and emits one or two
 * CrashZoom sampling heads. When the step count falls to one or less, it instead emits a colour
 * multiply, and only if gain differs from 1. PgIppRgbNoise keeps a texture source plus an amount
 * and a scale, and appends an RgbNoise tail whose texture coordinates are fitted to the layout's
 * cluster size and margin. In both classes CreateMembers builds the value holders that Serialize
 * writes and Deserialize replaces, in one fixed order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Kernel.Layers
{
    [MetaDataAttribute()]
    public class PgIppCrashZoom : PgIppEffect
    {
        /// <summary>
        /// Every backing value sits in BGroup.A. Each property reads .Value and writes through
        /// SetValue.
        /// </summary>
        protected VSingle _Amount;
        protected VSingle _Size;
        protected VSingle _Aspect;
        protected VSingle _OffsetX;
        protected VSingle _OffsetY;
        protected VSingle _CenterX;
        protected VSingle _CenterY;
        protected VSingle _Gain;
        protected VSingle _Falloff;
        protected VInt32 _Steps;
        protected VBoolean _AutoSteps;
        protected VSingle _AutoStepsQuality;
        protected VInt32 _PreFilterSteps;


        public override string StaticName { get { return DN; } }
        public override string DisplayName { get { return ""; } }
        public override PgIppEffect.EffectFlag EffectFlags { get { return PgIppEffect.EffectFlag.NeedMargin | PgIppEffect.EffectFlag.NoCluster; } }

        [Sort(10, 5)]
        [DefaultValue(100.0f)]
        [MinMax(0.0f, 100.0f, 0.1f)]
        [Percentage()]
        public float Amount { get { return _Amount.Value; } set { _Amount.SetValue(value); } }

        /// <summary>
        /// Zoom strength: positive values pull the per-sample scale sizeX/sizeY below 1, and
        /// negative values push it above 1.
        /// </summary>
        [Sort(11, 1)]
        [DefaultValue(0.0f)]
        [MinMax(-1.0f, 1.0f, 0.001f)]
        public float Size { get { return _Size.Value; } set { _Size.SetValue(value); } }

        /// <summary>
        /// Used as a power of two. The square root of the resulting ratio multiplies the X scale
        /// and divides the Y scale.
        /// </summary>
        [Sort(12, 1)]
        [DefaultValue(0.0f)]
        [MinMax(-16.0f, 16.0f, 0.001f)]
        public float Aspect { get { return _Aspect.Value; } set { _Aspect.SetValue(value); } }

        [Sort(13, 1)]
        [DefaultValue(0.0f)]
        [MinMax(-3.4028235e+38f, 3.4028235e+38f, 0.01f)]
        [Percentage()]
        public float OffsetX { get { return _OffsetX.Value; } set { _OffsetX.SetValue(value); } }

        [Sort(14, 1)]
        [DefaultValue(0.0f)]
        [MinMax(-3.4028235e+38f, 3.4028235e+38f, 0.01f)]
        [Percentage()]
        public float OffsetY { get { return _OffsetY.Value; } set { _OffsetY.SetValue(value); } }

        /// <summary>
        /// A percent offset from the middle: 0 maps to 0.5 and 50 maps to 1.0 in CreateIPPInternal.
        /// </summary>
        [Sort(15, 1)]
        [DefaultValue(0.0f)]
        [MinMax(-3.4028235e+38f, 3.4028235e+38f, 0.1f)]
        [Percentage()]
        public float CenterX { get { return _CenterX.Value; } set { _CenterX.SetValue(value); } }

        [Sort(16, 1)]
        [DefaultValue(0.0f)]
        [MinMax(-3.4028235e+38f, 3.4028235e+38f, 0.1f)]
        [Percentage()]
        public float CenterY { get { return _CenterY.Value; } set { _CenterY.SetValue(value); } }

        [Sort(21, 1)]
        [DefaultValue(1.0f)]
        [MinMax(0.0f, 3.4028235e+38f, 0.001f)]
        public float Gain { get { return _Gain.Value; } set { _Gain.SetValue(value); } }

        [Sort(22, 1)]
        [DefaultValue(0.0f)]
        [MinMax(0.0f, 1.0f, 0.001f)]
        public float Falloff { get { return _Falloff.Value; } set { _Falloff.SetValue(value); } }

        /// <summary>
        /// Read only when AutoSteps is false; otherwise CreateIPPInternal derives the count from
        /// the zoom extent.
        /// </summary>
        [Sort(31, 2)]
        [DefaultValue(16)]
        [MinMax(2, 256, 1)]
        public int Steps { get { return _Steps.Value; } set { _Steps.SetValue(value); } }

        [Sort(32, 2)]
        [DefaultValue(true)]
        public bool AutoSteps { get { return _AutoSteps.Value; } set { _AutoSteps.SetValue(value); } }

        [Sort(33, 2)]
        [DefaultValue(0.125f)]
        [MinMax(0.0f, 2.0f, 0.001f)]
        public float AutoStepsQuality { get { return _AutoStepsQuality.Value; } set { _AutoStepsQuality.SetValue(value); } }

        /// <summary>
        /// A value above 1 adds a finer pre-filter head before the main one. CreateIPPInternal
        /// raises anything below 1 to 1.
        /// </summary>
        [Sort(36, 2)]
        [DefaultValue(4)]
        [MinMax(1, 256, 1)]
        public int PreFilterSteps { get { return _PreFilterSteps.Value; } set { _PreFilterSteps.SetValue(value); } }

        public PgIppCrashZoom(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset)
        {
        }

        /// <summary>
        /// The defaults here match the DefaultValue attributes on the properties.
        /// </summary>
        protected override void CreateMembers()
        {
            base.CreateMembers();

            _Amount = new VSingle(BGroup.A, Component, 100.0f);
            _Size = new VSingle(BGroup.A, Component, 0.0f);
            _Aspect = new VSingle(BGroup.A, Component, 0.0f);
            _OffsetX = new VSingle(BGroup.A, Component, 0.0f);
            _OffsetY = new VSingle(BGroup.A, Component, 0.0f);
            _CenterX = new VSingle(BGroup.A, Component, 0.0f);
            _CenterY = new VSingle(BGroup.A, Component, 0.0f);
            _Gain = new VSingle(BGroup.A, Component, 1.0f);
            _Falloff = new VSingle(BGroup.A, Component, 0.0f);
            _Steps = new VInt32(BGroup.A, Component, 16);
            _AutoSteps = new VBoolean(BGroup.A, Component, true);
            _AutoStepsQuality = new VSingle(BGroup.A, Component, 0.125f);
            _PreFilterSteps = new VInt32(BGroup.A, Component, 4);
        }

        /// <summary>
        /// Version 2 appended OffsetX and OffsetY after the version-1 fields. Deserialize reads in
        /// exactly this order, so a new field has to go at the end with a higher version.
        /// </summary>
        protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            serializer.WriteVersion(2);
            serializer.Write(_Amount);
            serializer.Write(_Size);
            serializer.Write(_Aspect);
            serializer.Write(_CenterX);
            serializer.Write(_CenterY);
            serializer.Write(_Gain);
            serializer.Write(_Falloff);
            serializer.Write(_Steps);
            serializer.Write(_AutoSteps);
            serializer.Write(_AutoStepsQuality);
            serializer.Write(_PreFilterSteps);
            serializer.Write(_OffsetX);
            serializer.Write(_OffsetY);
        }
        protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            int ver = deserializer.ReadVersion(2);

            _Amount = (VSingle)deserializer.ReadObject();
            _Size = (VSingle)deserializer.ReadObject();
            _Aspect = (VSingle)deserializer.ReadObject();
            _CenterX = (VSingle)deserializer.ReadObject();
            _CenterY = (VSingle)deserializer.ReadObject();
            _Gain = (VSingle)deserializer.ReadObject();
            _Falloff = (VSingle)deserializer.ReadObject();
            _Steps = (VInt32)deserializer.ReadObject();
            _AutoSteps = (VBoolean)deserializer.ReadObject();
            _AutoStepsQuality = (VSingle)deserializer.ReadObject();
            _PreFilterSteps = (VInt32)deserializer.ReadObject();

            // Version-1 streams end after PreFilterSteps, so the offsets are rebuilt at zero
            // rather than read.
            if (ver >= 2)
            {
                _OffsetX = (VSingle)deserializer.ReadObject();
                _OffsetY = (VSingle)deserializer.ReadObject();
            }
            else
            {
                _OffsetX = new VSingle(BGroup.A, Component, 0.0f);
                _OffsetY = new VSingle(BGroup.A, Component, 0.0f);
            }
        }


        /// <summary>
        /// At 0% the effect adds nothing to the builder.
        /// </summary>
        protected override bool WantCreateIPP { get { return Amount > 0.0f; } }

        protected override void CreateIPPInternal(IppBuilder bld, LayoutEngine layout, Action prepare)
        {
            // Amount pulls every parameter toward identity: at 0, sizeX and sizeY become 1, the
            // offsets 0 and gain 1.
            float amount = Misc.Clamp(Amount / 100.0f, 0.0f, 1.0f);
            float size = Misc.Clamp(Size, -1.0f, 1.0f);
            // Example: Size 0.2 and Aspect 1 give aspect 2 and a square root of about 1.414, so
            // sizeX = 1 - 0.283 = 0.717 and sizeY = 1 - 0.141 = 0.859. Min keeps both from
            // dropping below 0.
            float aspect = Misc.Pow(2.0f, Misc.Clamp(Aspect, -16.0f, 16.0f));
            float aspectSqrt = Misc.Sqrt(aspect);
            float aspectSqrti = 1.0f / aspectSqrt;
            float sizeX = 1.0f - Math.Min(size * aspectSqrt * amount, 1.0f);
            float sizeY = 1.0f - Math.Min(size * aspectSqrti * amount, 1.0f);
            float x0 = CenterX / 100.0f + 0.5f;
            float y0 = CenterY / 100.0f + 0.5f;
            // Offsets are negated and scaled by amount before use.
            float offX = -OffsetX / 100.0f * amount;
            float offY = -OffsetY / 100.0f * amount;

            int pregrabSteps = Math.Max(1, PreFilterSteps);

            // Blends from 1 toward Gain: Gain 3 at amount 0.5 gives 2.
            float gain = (Gain - 1.0f) * amount + 1.0f;

            // calculate Pass count
            int steps = Steps;
            if (AutoSteps)
            {
                // Example: size 0.2 with clusterSizeX 1920 gives 384. With 4 pre-filter steps that
                // becomes 96, and quality 0.125 then gives 12 steps. The division applies only
                // above 2 pre-filter steps, and the result never drops below 2.
                float osize = Math.Max(Math.Abs(size), Math.Max(Math.Abs(offX), Math.Abs(offY))) * layout.clusterSizeX;
                if (pregrabSteps > 2)
                    osize /= pregrabSteps;
                osize *= AutoStepsQuality;
                steps = Math.Max(2, (int)Math.Ceiling(osize));
            }

            // Center and offsets move from image space into the margin's space by removing the
            // translation t and dividing by the scale s.
            x0 = (x0 - layout.margin.t.x) / layout.margin.s.x;
            y0 = (y0 - layout.margin.t.y) / layout.margin.s.y;
            offX /= layout.margin.s.x;
            offY /= layout.margin.s.y;

            // AutoSteps always yields at least 2, so the else branch is reached only through a
            // manual Steps of 1 or less.
            if (steps > 1)
            {
                float stepInc = 1.0f / steps;
                // Example: 16 steps with 4 pre-filter steps gives 1 / (15 + 0.75) = 1/15.75.
                float texheadInc = 1.0f / (float)((steps - 1) + (pregrabSteps - 1) / (float)(pregrabSteps));
                float texInc = 1.0f / (steps - 1);
                // sizeStep raised to (steps - 1/pregrab) gives back sizeX. For instance, sizeX 0.8
                // over 15.75 gives about 0.9859 per step.
                float sizeStep = (float)Math.Pow((double)sizeX, 1.0f / (float)(steps - 1.0f / pregrabSteps));
                float sizeiStep = (float)Math.Pow((double)sizeY, 1.0f / (float)(steps - 1.0f / pregrabSteps));


                if (pregrabSteps > 1)
                {
                    float stepIncSub = 1.0f / pregrabSteps;
                    bld.NewHead(IppSampleMode.US_CrashZoomAdd);
                    // Taking the pregrabSteps-th root means that many sub-steps compound to one
                    // main step: 0.9859 gives about 0.9965 for 4 sub-steps. Each sub-sample is
                    // weighted 1/pregrabSteps.
                    float sizeStepSub = (float)Math.Pow((double)sizeStep, 1.0f / pregrabSteps);
                    float sizeiStepSub = (float)Math.Pow((double)sizeiStep, 1.0f / pregrabSteps);
                    bld.Current.HeadCrashZoom(pregrabSteps, x0, y0, offX * texheadInc * stepIncSub, offY * texheadInc * stepIncSub, sizeStepSub, sizeiStepSub, stepIncSub, 0.0f);
                }

                bld.NewHead(IppSampleMode.US_CrashZoomAdd);

                // dx and dy sit Falloff/2 above and below gain, both divided by steps. Example:
                // gain 1, Falloff 0.5 and 16 steps give 0.078 and 0.047, and the last argument is
                // (0.047 - 0.078) / 15.75 ≈ -0.002. With Falloff 0 the two are equal.
                float dx = (gain + Falloff * 0.5f) * stepInc;
                float dy = (gain - Falloff * 0.5f) * stepInc;

                bld.Current.HeadCrashZoom(steps, x0, y0, offX * texheadInc, offY * texheadInc, sizeStep, sizeiStep, dx, (dy - dx) * texheadInc);
            }
            else
            {
                // bypass if all is identity
                if (gain != 1.0f)           // rgb gain
                {
                    // With no sampling, the remaining effect is a uniform multiply of all four
                    // channels by gain.
                    int cp = bld.NewTail(IppProcessType.SRC_mul);
                    bld.Current.TailColorMul(cp, new Vector4(gain, gain, gain, gain));
                }
            }
        }


        internal static readonly IEnumerable<PropertyGroupPreset> PRESETS = new PropertyGroupPreset[]
        {
        };
    }

    /// <summary>
    /// Overlays a tiled texture as RGB noise on the image, at Amount percent strength.
    /// </summary>
    [MetaDataAttribute()]
    public class PgIppRgbNoise : PgIppEffect
    {
        protected VGroupProperty<Nodes.Material.PgTextureSource> _Texture;
        protected VSingle _Amount;
        protected VSingle _Scale;


        public override string StaticName { get { return DN; } }
        public override string DisplayName { get { return ""; } }
        public override PgIppEffect.EffectFlag EffectFlags { get { return PgIppEffect.EffectFlag.None; } }

        /// <summary>
        /// Restricted to the listed texture-source types and not bindable.
        /// </summary>
        [VBindable(VBindableSupport.None)]
        [Sort(11, 0)]
        [PropertyGroupOption(new Type[] {
            typeof(Nodes.Material.PgTextureLoader),
            typeof(Nodes.Material.PgTextureProperty),
            typeof(Nodes.Material.PgGradient1D),
            typeof(Nodes.Material.PgSvgFileLoaderWS),
            typeof(Nodes.Material.PgSvgTextLoaderWS), })]
        public Nodes.Material.PgTextureSource Texture { get { return _Texture.Value; } set { _Texture.SetValue(value); } }

        [Sort(15, 0)]
        [DefaultValue(10.0f)]
        [MinMax(0.0f, 100.0f, 0.1f)]
        [Percentage()]
        public float Amount { get { return _Amount.Value; } set { _Amount.SetValue(value); } }

        /// <summary>
        /// Divides the tiling rate, so larger values give fewer repeats and coarser grain.
        /// </summary>
        [Sort(16, 0)]
        [DefaultValue(1.0f)]
        [MinMax(-3.4028235e+38f, 3.4028235e+38f, 0.01f)]
        public float Scale { get { return _Scale.Value; } set { _Scale.SetValue(value); } }

        public PgIppRgbNoise(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset)
        {
        }

        protected override void CreateMembers()
        {
            base.CreateMembers();

            _Texture = new VGroupProperty<Nodes.Material.PgTextureSource>(this, BGroup.A);
            _Amount = new VSingle(BGroup.A, Component, 10.0f);
            _Scale = new VSingle(BGroup.A, Component, 1.0f);

            // A new instance starts with the loader's noise preset as its texture.
            _Texture.SelectPreset<Nodes.Material.PgTextureLoader>(Nodes.Material.PgTextureLoader.PRESET_Noise);
        }

        /// <summary>
        /// Deserialize must read these three in the same order.
        /// </summary>
        protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            serializer.WriteVersion(1);
            serializer.Write(_Texture);
            serializer.Write(_Amount);
            serializer.Write(_Scale);
        }
        protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            deserializer.ReadVersion(1);

            _Texture = (VGroupProperty<Nodes.Material.PgTextureSource>)deserializer.ReadObject();
            _Amount = (VSingle)deserializer.ReadObject();
            _Scale = (VSingle)deserializer.ReadObject();
        }

        protected override void CreateIPPInternal(IppBuilder bld, LayoutEngine layout, Action prepare)
        {
            // Without a texture source, or with a missing or invalid texture, no tail is added.
            if (Texture != null)
            {
                var texture = Texture.GetTexture();
                if (texture != null && texture.IsValid)
                {
                    var info = texture.Handle.GetInfo();
                    var size = Scale;
                    // Example: a cluster 1920 wide, a 256-pixel texture and Scale 1 give 7.5
                    // repeats across.
                    float sx = layout.clusterSizeX / (float)info.SizeX / size;
                    // Dividing by pixelAspect keeps the noise texels square on non-square pixels.
                    float sy = layout.clusterSizeY / (float)info.SizeY / size / layout.pixelAspect;

                    var state = bld.MakeTexture(texture.Handle);

                    // adjust to margin
                    sx *= layout.margin.s.x;
                    sy *= layout.margin.s.y;
                    // The translation is scaled by the same factor, so the noise stays fixed to
                    // the image inside the margin.
                    float tx = layout.margin.t.x * sx;
                    float ty = layout.margin.t.y * sy;

                    var cp = bld.NewTail(IppProcessType.RgbNoise);
                    // Amount is converted from percent to a 0–1 factor.
                    bld.Current.TailRgbNoise(cp, state, Amount / 100.0f, sx, sy, tx, ty, true);
                }
            }
        }


        internal static readonly IEnumerable<PropertyGroupPreset> PRESETS = new PropertyGroupPreset[]
        {
        };

    }
}
