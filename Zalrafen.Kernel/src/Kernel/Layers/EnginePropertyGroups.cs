/*
 * Defines property groups that configure 3D rendering. They cover an HDR engine group with
 * exposure, dither, frustum culling and a selectable tone-mapping subgroup; a PBR engine group;
 * abstract bases for ambient occlusion and tone mapping; and a simple screen-space ambient
 * occlusion group. Each group builds its value members in CreateMembers, writes them after the
 * base data behind a version number in Serialize, and reads them back in the same order in
 * Deserialize, filling defaults for members that older versions lack. Render code asks a group for
 * its render requirements, then calls Add3dEffects, which appends head and tail passes to an
 * IppBuilder. PgEngineHDR caches an exposure factor in Validate that Add3dEffects reads, so
 * Validate has to run first.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Layers;
using Zalrafen.Kernel.Nodes.Material;
using DisplayNameAttribute = Zalrafen.Kernel.CModel.DisplayNameAttribute;

namespace Zalrafen.Kernel.Layers
{
    #region Engine Property Groups

    /// <summary>
    /// HDR engine settings: requests a 16-bit HDR target and appends an exposure tail whose factor
    /// comes from the Exposure property.
    /// </summary>
    [MetaData]
    public class PgEngineHDR : Pg3DEngine
    {
        #region Meta Data

        public override string StaticName
        {
            get { return DN; }
        }

        public override string DisplayName
        {
            get { return ""; }
        }

        #endregion

        #region Properties

        /// <summary>
        /// Exposure is in powers of two: Validate turns 0 into a factor of 1, 1 into 2 and -1 into
        /// 0.5.
        /// </summary>
        protected VSingle _Exposure;

        /// <summary>
        /// The range attribute spans the whole float range, so only the exponent in Validate bounds
        /// the effect.
        /// </summary>
        [Sort(10, 1)]
        [DefaultValue(0f)]
        [MinMax(float.MinValue, float.MaxValue, 2e-2f)]
        public float Exposure
        {
            get { return _Exposure.Value; }
            set { _Exposure.SetValue(value); }
        }

        protected VBoolean _Dither;

        [Sort(11, 1)]
        [DefaultValue(true)]
        public bool Dither
        {
            get { return _Dither.Value; }
            set { _Dither.SetValue(value); }
        }

        protected VBoolean _FrustumCulling;

        [Sort(12, 1)]
        [DefaultValue(false)]
        public bool FrustumCulling
        {
            get { return _FrustumCulling.Value; }
            set { _FrustumCulling.SetValue(value); }
        }

        /// <summary>
        /// Holds the selected tone-mapping subgroup; the option attribute below limits the choices
        /// to the Reinhard, linear and filmic groups.
        /// </summary>
        protected VGroupProperty<PgToneMapping> _ToneMapping;

        [VBindable(VBindableSupport.None)]
        [PropertyGroupOption(new Type[] { typeof(PgToneMappingReinhard), typeof(PgToneMappingLinear), typeof(PgToneMappingFilmic) })]
        [Sort(20, 1)]
        public PgToneMapping ToneMapping
        {
            get { return _ToneMapping.Value; }
            set { _ToneMapping.SetValue(value); }
        }

        /// <summary>
        /// Replaces the held tone-mapping property with the one passed in, keeping whatever
        /// MaterialV6.ExchangeVProperty returns; the result is always true.
        /// </summary>
        internal bool ImportToneMapping(VGroupProperty<PgToneMapping> toneMappingProperty)
        {
            _ToneMapping = MaterialV6.ExchangeVProperty<VGroupProperty<PgToneMapping>>(_ToneMapping, toneMappingProperty);
            return true;
        }

        #endregion

        #region Construction

        public PgEngineHDR(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset)
        {
        }

        #endregion

        #region Serialization

        protected override void CreateMembers()
        {
            base.CreateMembers();

            // These defaults must match the DefaultValue attributes on the properties, or the
            // editor's reset will disagree with a new group.
            _Exposure = new VSingle(BGroup.A, Component, 0.0f);
            _Dither = new VBoolean(BGroup.A, Component, true);
            _FrustumCulling = new VBoolean(BGroup.A, Component, false);

            _ToneMapping = new VGroupProperty<PgToneMapping>(this, BGroup.A);
            // A fresh group starts with the Reinhard preset; the pre-version-5 fallback in
            // Deserialize creates the property without selecting a preset.
            _ToneMapping.SelectPreset<PgToneMappingReinhard>(null);
        }

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            // Version 5 covers four members written in this order; Deserialize must read them in
            // exactly the same order.
            serializer.WriteVersion(5);
            serializer.Write(_Exposure);
            serializer.Write(_Dither);
            serializer.Write(_FrustumCulling);
            serializer.Write(_ToneMapping);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            // Each member was added in a later version, so older data falls back to the
            // CreateMembers defaults; for example, version 3 data reads Exposure and Dither, then
            // gets FrustumCulling false and a new tone-mapping property.
            var version = deserializer.ReadVersion(5);

            if (version >= 2)
                _Exposure = (VSingle) deserializer.ReadObject();
            else
                _Exposure = new VSingle(BGroup.A, Component, 0.0f);

            if (version >= 3)
                _Dither = (VBoolean) deserializer.ReadObject();
            else
                _Dither = new VBoolean(BGroup.A, Component, true);

            if (version >= 4)
                _FrustumCulling = (VBoolean) deserializer.ReadObject();
            else
                _FrustumCulling = new VBoolean(BGroup.A, Component, false);

            if (version >= 5)
                _ToneMapping = (VGroupProperty<PgToneMapping>) deserializer.ReadObject();
            else
                _ToneMapping = new VGroupProperty<PgToneMapping>(this, BGroup.A);
        }

        #endregion

        #region Write code below this line

        /// <summary>
        /// Cached 2^Exposure, refreshed only by Validate; it stays 0 until Validate has run with
        /// group A set.
        /// </summary>
        float exposureFactor;

        public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
        {
            // Recomputed only when group A is among the changed groups; Exposure 2 gives 4,
            // Exposure -2 gives 0.25.
            if (groups.HasFlag(BGroup.A))
                exposureFactor = Misc.Pow(2.0f, Exposure);
        }

        #endregion

        #region Post FX

        /// <summary>
        /// HDR16 and Alpha are always requested; frustum culling is added only when the user turns
        /// it on.
        /// </summary>
        public override RenderRequirements GetRenderRequirements()
        {
            var rq = RenderRequirements.HDR16 | RenderRequirements.Alpha;

            if (FrustumCulling)
                rq |= RenderRequirements.FrustumCull;

            return rq;
        }

        public override void Add3dEffects(IppBuilder bld, LayoutEngine layout, Action prepare)
        {
            // prepare runs before the tail is created, so earlier passes are in place when the
            // exposure tail is added.
            prepare();

            var tail = bld.NewTail(IppProcessType.HdrToneExposure);
            bld.Current.TailToneExposure(tail, exposureFactor);
        }

        /// <summary>
        /// Tells the caller whether to append a dither step, straight from the Dither toggle.
        /// </summary>
        public override bool AddDither()
        {
            return Dither;
        }

        #endregion

        /// <summary>
        /// No presets are offered for this group.
        /// </summary>
        internal static readonly System.Collections.Generic.IEnumerable<PropertyGroupPreset> PRESETS = new PropertyGroupPreset[] { };
    }

    /// <summary>
    /// PBR engine settings: no properties of its own, only a fixed set of render requirements.
    /// </summary>
    [MetaData]
    public class PgEnginePBR : Pg3DEngine
    {
        #region Meta Data

        public override string StaticName
        {
            get { return DN; }
        }

        public override string DisplayName
        {
            get { return ""; }
        }

        #endregion

        #region Construction

        public PgEnginePBR(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset)
        {
        }

        #endregion

        #region Serialization

        protected override void CreateMembers()
        {
            base.CreateMembers();
        }

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            serializer.WriteVersion(1);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            // Reading the version consumes the marker written by Serialize, keeping the stream in
            // step for any later reader.
            var version = deserializer.ReadVersion(1);
        }

        #endregion

        #region Post FX

        public override RenderRequirements GetRenderRequirements()
        {
            // Unlike the HDR group, frustum culling is always requested here.
            var rq = RenderRequirements.HDR16 | RenderRequirements.Alpha | RenderRequirements.FrustumCull;

            return rq;
        }

        #endregion

        internal static readonly System.Collections.Generic.IEnumerable<PropertyGroupPreset> PRESETS = new PropertyGroupPreset[] { };
    }

    /// <summary>
    /// Base for ambient occlusion groups: subclasses must report their render requirements and may
    /// override Add3dEffects; the base adds no passes.
    /// </summary>
    [MetaData]
    public abstract class PgAo : DeferrablePropertyGroup
    {
        #region Construction

        public PgAo(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset)
        {
        }

        #endregion

        #region Serialization

        protected override void CreateMembers()
        {
            base.CreateMembers();
        }

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            serializer.WriteVersion(1);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            var version = deserializer.ReadVersion(1);
        }

        #endregion

        #region Post FX

        /// <summary>
        /// The default adds nothing; cs2ss is passed by ref, and overrides pass it on by ref to the
        /// pass setup calls.
        /// </summary>
        public virtual void Add3dEffects(IppBuilder bld, LayoutEngine layout, Action prepare, ref Matrix44 cs2ss, IppState source)
        {
        }

        public abstract RenderRequirements RenderRequirements { get; }

        #endregion
    }

    [MetaData]
    public class PgSsaoSimple : PgAo
    {
        #region Meta Data

        public override string StaticName
        {
            get { return DN; }
        }

        public override string DisplayName
        {
            get { return ""; }
        }

        #endregion

        #region Properties

        /// <summary>
        /// Chooses what Add3dEffects outputs. Normals, Position and Depth add a single debug head
        /// and stop. AmbientOcclusion runs every pass but skips the final colour blend. Result runs
        /// everything.
        /// </summary>
        public enum PreviewMode
        {
            [DisplayName("Result")]
            Result,
            [DisplayName("Ambient Occlusion")]
            AmbientOcclusion,
            [DisplayName("Depth")]
            Depth,
            [DisplayName("Normals")]
            Normals,
            [DisplayName("Camera Space Position")]
            Position
        }

        /// <summary>
        /// Depth32Bit and HalfResolution are independent bits; the four dither values sit inside
        /// the 0xF00 mask named in GroupName.
        /// </summary>
        [GroupName(0xf00, "Dither")]
        [Flags]
        public enum FlagEnum
        {
            [Browsable(false)]
            None = 0,
            [GroupFlags(0x01, false, DisplayName = "32 bit depth")]
            Depth32Bit = 0x01,
            [GroupFlags(0x10, false, DisplayName = "half resolution")]
            HalfResolution = 0x10,
            [GroupFlags(0xF00, true, DisplayName = "off")]
            DitherOff = 0x100,
            [GroupFlags(0xF00, true, DisplayName = "2 by 2")]
            Dither2 = 0x200,
            [GroupFlags(0xF00, true, DisplayName = "4 by 4")]
            Dither4 = 0x400,
            [GroupFlags(0xF00, true, DisplayName = "random")]
            DitherRandom = 0x800
        }

        /// <summary>
        /// Percentage of occlusion applied: Add3dEffects divides by 100, so the default 100 becomes
        /// 1.0 and the maximum 400 becomes 4.0.
        /// </summary>
        protected VSingle _Amount;

        [Sort(10, 1)]
        [DefaultValue(100f)]
        [MinMax(0f, 400f, 0.1f)]
        [Percentage]
        public float Amount
        {
            get { return _Amount.Value; }
            set { _Amount.SetValue(value); }
        }

        protected VColor _Tint;

        [Sort(11, 1)]
        [DefaultValue(typeof (System.Drawing.Color), "Black")]
        public System.Drawing.Color Tint
        {
            get { return _Tint.Value; }
            set { _Tint.SetValue(value); }
        }

        /// <summary>
        /// Stored as an int and cast to PreviewMode both ways, so enum values must not be
        /// renumbered without handling saved data.
        /// </summary>
        protected VInt32 _Show;

        [Sort(20, 1)]
        [DefaultValue((int) PreviewMode.Result)]
        public PreviewMode Show
        {
            get { return (PreviewMode) _Show.Value; }
            set { _Show.SetValue((int) value); }
        }

        /// <summary>
        /// Filter width 1 to 5; Add3dEffects clamps again and subtracts one, so 3 reaches the
        /// filter as 2.
        /// </summary>
        protected VInt32 _FilterDiameter;

        [Sort(21, 1)]
        [DefaultValue(3)]
        [MinMax(1, 5)]
        public int FilterDiameter
        {
            get { return _FilterDiameter.Value; }
            set { _FilterDiameter.SetValue(value); }
        }

        /// <summary>
        /// Stored as an int; the default is Dither4 with neither 32-bit depth nor half resolution.
        /// </summary>
        protected VInt32 _Flags;

        [Sort(22, 1)]
        [DefaultValue((int) FlagEnum.Dither4)]
        public FlagEnum Flags
        {
            get { return (FlagEnum) _Flags.Value; }
            set { _Flags.SetValue((int) value); }
        }

        protected VSingle _Radius;

        [Sort(30, 1)]
        [DefaultValue(1.0f)]
        [MinMax(0.0f, float.MaxValue, 0.001f)]
        public float Radius
        {
            get { return _Radius.Value; }
            set { _Radius.SetValue(value); }
        }

        protected VSingle _MaxDepth;

        [Sort(31, 1)]
        [DefaultValue(100.0f)]
        [MinMax(0.0f, float.MaxValue, 1f)]
        public float MaxDepth
        {
            get { return _MaxDepth.Value; }
            set { _MaxDepth.SetValue(value); }
        }

        protected VSingle _Bias;

        [Sort(32, 1)]
        [DefaultValue(0.15f)]
        [MinMax(0.0f, 1.0f, 0.001f)]
        public float Bias
        {
            get { return _Bias.Value; }
            set { _Bias.SetValue(value); }
        }

        protected VSingle _BiasMinRadius;

        [Sort(33, 1)]
        [DefaultValue(0.2f)]
        [MinMax(0.0f, 1.0f, 0.001f)]
        public float BiasMinRadius
        {
            get { return _BiasMinRadius.Value; }
            set { _BiasMinRadius.SetValue(value); }
        }

        protected VInt32 _Samples;

        [Sort(40, 1)]
        [DefaultValue(7)]
        [MinMax(1, 64)]
        public int Samples
        {
            get { return _Samples.Value; }
            set { _Samples.SetValue(value); }
        }

        protected VInt32 _Steps;

        [Sort(41, 1)]
        [DefaultValue(4)]
        [MinMax(1, 16)]
        public int Steps
        {
            get { return _Steps.Value; }
            set { _Steps.SetValue(value); }
        }

        protected VInt32 _Refine;

        [Sort(42, 1)]
        [DefaultValue(4)]
        [MinMax(0, 16)]
        public int Refine
        {
            get { return _Refine.Value; }
            set { _Refine.SetValue(value); }
        }

        #endregion

        #region Construction

        public PgSsaoSimple(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset)
        {
        }

        #endregion

        #region Serialization

        /// <summary>
        /// Defaults mirror the DefaultValue attributes; the creation order need not match the
        /// serialization order.
        /// </summary>
        protected override void CreateMembers()
        {
            base.CreateMembers();

            _Amount = new VSingle(BGroup.A, Component, 100.0f);
            _Show = new VInt32(BGroup.A, Component, (int) PreviewMode.Result);
            _FilterDiameter = new VInt32(BGroup.A, Component, 3);
            _Flags = new VInt32(BGroup.A, Component, (int) FlagEnum.Dither4);
            _Radius = new VSingle(BGroup.A, Component, 1.0f);
            _MaxDepth = new VSingle(BGroup.A, Component, 100.0f);
            _Bias = new VSingle(BGroup.A, Component, 0.15f);
            _BiasMinRadius = new VSingle(BGroup.A, Component, 0.2f);
            _Samples = new VInt32(BGroup.A, Component, 7);
            _Steps = new VInt32(BGroup.A, Component, 4);
            _Refine = new VInt32(BGroup.A, Component, 4);
            _Tint = new VColor(BGroup.A, Component, System.Drawing.Color.Black);
        }

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            // Version 2 added Tint, which is written last so version 1 readers see the older
            // layout unchanged.
            serializer.WriteVersion(2);

            serializer.Write(_Amount);
            serializer.Write(_Show);
            serializer.Write(_FilterDiameter);
            serializer.Write(_Flags);
            serializer.Write(_Radius);
            serializer.Write(_MaxDepth);
            serializer.Write(_Bias);
            serializer.Write(_BiasMinRadius);
            serializer.Write(_Samples);
            serializer.Write(_Steps);
            serializer.Write(_Refine);
            serializer.Write(_Tint);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            var version = deserializer.ReadVersion(2);

            _Amount = (VSingle) deserializer.ReadObject();
            _Show = (VInt32) deserializer.ReadObject();
            _FilterDiameter = (VInt32) deserializer.ReadObject();
            _Flags = (VInt32) deserializer.ReadObject();
            _Radius = (VSingle) deserializer.ReadObject();
            _MaxDepth = (VSingle) deserializer.ReadObject();
            _Bias = (VSingle) deserializer.ReadObject();
            _BiasMinRadius = (VSingle) deserializer.ReadObject();
            _Samples = (VInt32) deserializer.ReadObject();
            _Steps = (VInt32) deserializer.ReadObject();
            _Refine = (VInt32) deserializer.ReadObject();

            // Every member except Tint is read unconditionally, so only Tint needs a version
            // check; version 1 data gets black, the same as a new group.
            if (version >= 2)
            {
                _Tint = (VColor) deserializer.ReadObject();
            }
            else
            {
                _Tint = new VColor(BGroup.A, Component, System.Drawing.Color.Black);
            }
        }

        #endregion

        #region Write code below this line

        /// <summary>
        /// A constant set that does not depend on any property, including Flags.
        /// </summary>
        public override RenderRequirements RenderRequirements
        {
            get
            {
                return RenderRequirements.HDR16 | RenderRequirements.Alpha | RenderRequirements.Depth16;
            }
        }

        #endregion

        #region Post FX

        public override void Add3dEffects(IppBuilder bld,
            LayoutEngine layout, Action prepare,
            ref Matrix44 cs2ss, IppState source)
        {
            // prepare runs first; the builder is then saved and sealed, since the source state
            // stops being valid after this point.
            prepare();

            // freeze everything since source is no longer valid
            IppBuilderState frozen;
            bld.SaveState(out frozen);
            bld.Seal();
            // Noise texture from the device resources, passed only to the sampling pass.
            var noise = bld.MakeTexture(EngineApi.GetDeviceTextureResource(DeviceTexResource.SSAO_NOISE_TEXTURE));

            // Depth is read from the Depth slot only for the two LdC G-buffer layouts; any other
            // layout reads it from Tertiary.
            var depth_index = source.GBuffer == IppGBufferSpec.Standard16_LdC ||
                        source.GBuffer == IppGBufferSpec.Standard32_LdC
                            ? TextureIndex.Depth
                            : TextureIndex.Tertiary;
            var color_tex = TextureIndex.Tertiary;

            // extract state and make the 3 passes

            var preview = Show;
            // Clamp guards against out-of-range stored values, then shifts to a zero-based index:
            // 7 clamps to 5 and becomes 4.
            var fd = Misc.Clamp(FilterDiameter, 1, 5) - 1;

            var flags = Flags;

            // The packed depth format follows the Depth32Bit bit; with no bit set it is 16-bit.
            var depth = (flags & FlagEnum.Depth32Bit) != 0
                            ? IppGBufferSpec.SsaoDepth32
                            : IppGBufferSpec.SsaoDepth16;
            // Later checks override earlier ones, so with Dither2 and DitherRandom both set dither
            // is 3; DitherOff or no dither bit leaves it 0.
            int dither = 0;
            if ((flags & FlagEnum.Dither2) != 0) dither = 1;
            if ((flags & FlagEnum.Dither4) != 0) dither = 2;
            if ((flags & FlagEnum.DitherRandom) != 0) dither = 3;


            var max_depth = MaxDepth;
            var rad = Radius;
            // Converts the percentage to a factor: 150 becomes 1.5.
            var amount = Amount / 100.0f;
            var bias = Bias;
            var bias_min = BiasMinRadius;
            var samples = Samples;
            var smallsteps = Steps;
            var refine = Refine;

            // visualize normals
            if (preview == PreviewMode.Normals)
            {
                // The debug previews keep only the channel bits of the source G-buffer and return
                // early, so no packing, sampling, blur or tint pass is built.
                bld.NewHead(IppSampleMode.SsaoDebugNormal, false, false);
                bld.Current.GBuffer = source.GBuffer & IppGBufferSpec.ChannelMask;
                bld.Current.HeadDebugNormal(source, color_tex);

                return;
            }

            if (preview == PreviewMode.Position)
            {
                bld.NewHead(IppSampleMode.SsaoDebugPos, false, false);
                bld.Current.GBuffer = source.GBuffer & IppGBufferSpec.ChannelMask;
                bld.Current.HeadDebugPos(source, depth_index, ref cs2ss, 1.0f);

                return;
            }

            if (preview == PreviewMode.Depth)
            {
                var debug_scale = 1.0f / max_depth;

                bld.NewHead(IppSampleMode.SsaoDebugDepth, false, false);
                bld.Current.GBuffer = source.GBuffer & IppGBufferSpec.ChannelMask;
                // Uses the same two matrix entries and max depth as the depth-pack pass, so the
                // preview shows the values sampling will work on.
                bld.Current.HeadDebugDepth(source, depth_index, cs2ss.k.z, cs2ss.l.z, max_depth);

                return;
            }

            // Main path: pack depth, sample occlusion, blur, optionally upsample, then blend into
            // the source colour.
            bld.NewHead(IppSampleMode.SsaoDepthPack, false, false);
            bld.Current.GBuffer = depth;

            if ((Flags & FlagEnum.HalfResolution) != 0) // Set output size scale to 0.5 if half-resolution flag is set
            {
                // With half resolution set, the packed depth and the passes after it run at half
                // width and half height, for example 960x540 for a 1920x1080 render.
                bld.Current.OutputSizeScaleHead(0.5f, 0.5f);
            }

            bld.Current.HeadSsaoDepthPack(source, depth_index, cs2ss.k.z, cs2ss.l.z, max_depth);

            // s0 keeps the depth-pack pass so the sampling pass can read its output after the
            // builder is sealed.
            var s0 = bld.Current;
            // Sealing here makes the sampling head take the packed depth pass as its input instead
            // of the source.
            bld.Seal(); // freeze now, so that next pass is relative to former one

            bld.NewHead(IppSampleMode.SsaoSample, false, false);
            bld.Current.GBuffer = depth;
            bld.Current.HeadSsaoSample(s0, source, color_tex, noise,
                                samples, smallsteps, refine,
                                dither,
                                rad, max_depth, bias, bias_min,
                                ref cs2ss);

            // The blur pass returns to the source channel layout and applies both the amount
            // factor and the filter index.
            bld.NewHead(IppSampleMode.SsaoBlurX, false, false);
            bld.Current.GBuffer = source.GBuffer & IppGBufferSpec.ChannelMask;
            bld.Current.HeadSsaoFilter(amount, fd);

            // After half-resolution work, an extra head scales the result back to the full layout
            // render size before blending.
            if ((Flags & FlagEnum.HalfResolution) != 0)
            {
                bld.NewHead(IppSampleMode.HeadSsaoUpsample, false, false);
                bld.Current.HeadUpsample(false); // fast upsample

                // use different resolution on upsample host
                bld.Current.OutputSizeAbs(layout.renderRect.SizeX, layout.renderRect.SizeY);
            }

            // In AmbientOcclusion preview the tail is skipped, leaving the blurred occlusion term
            // as the output.
            if (preview != PreviewMode.AmbientOcclusion)
            {
                var tail = bld.NewTail(IppProcessType.TailSsaoLerpColor);
                // Converts the 0–255 colour bytes to 0–1 floats with alpha forced to 1; black
                // gives (0,0,0,1) and a red of 128 gives about 0.502.
                var tint = new Vector4(Tint.R / 255.0f, Tint.G / 255.0f, Tint.B / 255.0f, 1.0f);
                bld.Current.TailSsaoLerpColor(tail, source, tint);
            }
        }

        #endregion
    }

    /// <summary>
    /// Base for the tone-mapping choices held by PgEngineHDR; it has no properties and adds no
    /// passes by default.
    /// </summary>
    [MetaData]
    public abstract class PgToneMapping : DeferrablePropertyGroup
    {

        #region Construction

        public PgToneMapping(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset)
        {
        }

        #endregion

        #region Serialization

        protected override void CreateMembers()
        {
            base.CreateMembers();
        }

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            serializer.WriteVersion(1);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            var version = deserializer.ReadVersion(1);
        }

        #endregion

        #region Post FX
        /// <summary>
        /// The default adds nothing; subclasses override it to append their own passes.
        /// </summary>
        public virtual void Add3dEffects(IppBuilder bld, LayoutEngine layout, Action prepare)
        {
        }

        #endregion
    }

    #endregion
}
