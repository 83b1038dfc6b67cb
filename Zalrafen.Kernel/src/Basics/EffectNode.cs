/*
 * Provides a scene node that renders into an offscreen mirror texture, runs an anti-aliasing and
 * post-processing chain over it, and composites the result with a chosen blend mode and gain.
 * EffectNode holds the user settings as V-properties in invalidation groups; ValidateComponent2
 * caches gain and blending and invalidates the recording of its abstract node when the render
 * settings change. The nested ABS node does the render work. Validate2 chooses the replay mode and
 * the resolution divider. Setup sizes the texture, builds the IPP chain, draws the background quad
 * and sets a per-node replay filter. Restore puts the filter state back and calls RecordReplay2,
 * so Setup and Restore must run as a pair.
 */
using System;
using System.Linq;
using System.ComponentModel;
using System.Runtime.Serialization;

using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Layers;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Input;
using DisplayNameAttribute = Zalrafen.Kernel.CModel.DisplayNameAttribute;


namespace Zalrafen.Basics
{
    /// <summary>
    /// Each public property wraps a protected V-property field that the constructor creates. The
    /// enum properties cast to and from the stored Int32, so an integer read from a file that
    /// matches no member comes back as an unnamed enum value instead of failing.
    /// </summary>
    [MetaData]
    public class EffectNode : VSingleLinkable
    {
        #region Enums
        /// <summary>
        /// ABS.Validate2 maps Full, Half and Quarter to a texture size divider of 1, 2 and 4.
        /// NoTexture switches to texture-only replay with no effects and a divider of 1.
        /// Browsable(false) hides NoTexture from the property grid.
        /// </summary>
        public enum ResolutionEnum
        {
            [Browsable(false)]
            NoTexture = 0,
            Full = 1,
            Half = 2,
            Quarter = 3,
        }

        /// <summary>
        /// The implicit values run from 0 to 4, and that integer is what _Blending stores and
        /// serializes. Reordering or inserting members therefore changes the meaning of saved
        /// files. RenderBackground turns each value into a blend state.
        /// </summary>
        public enum BlendMode
        {
            [DisplayName("Normal")]
            Normal = 0,
            [DisplayName("Linear Dodge (Add)")]
            LinearDodge,
            [DisplayName("Screen (Add Smooth)")]
            Screen,
            [DisplayName("Glow (Add Color, Keep Alpha)")]
            Glow,
            [DisplayName("Subtract Rendering from Background")]
            SubtractSource,
        }
        #endregion

        #region Properties
        #region Nonbindable

        /// <summary>
        /// The constructor creates this field in group A with a default of 1 (Full), which matches
        /// DefaultValue(1).
        /// </summary>
        protected VInt32 _Resolution;
        [VCategory   ("Rendertarget")]
        [Visual      (VisualFlag.RepaintAll)]
        [DefaultValue(1)]
        [Sort(21, 2)]
        public ResolutionEnum Resolution { get { return (ResolutionEnum)_Resolution.Value; } set { _Resolution.SetValue((Int32)value); } }

        /// <summary>
        /// The user picks one of PgNoaa, PgMsaa or PgFxaa. ABS.Validate2 drops it when IsEnabled is
        /// false, so disabled anti-aliasing adds nothing to NeedsIpp or ScanEffects.
        /// </summary>
        protected VGroupProperty<PgAntiAliasing> _AntiAliasing;
        [VBindable(VBindableSupport.None)]
        [PropertyGroupOption("AVConfig",
            typeof(PgNoaa    ), 
            typeof(PgMsaa    ), 
            typeof(PgFxaa    )
            )]
        [VCategory("Rendertarget")]
        [Sort(23, 2)]
        public PgAntiAliasing AntiAliasing { get { return _AntiAliasing.Value; } set { _AntiAliasing.SetValue(value); } }

        #endregion

        #region Bindable

        /// <summary>
        /// Holds the BlendMode as an Int32 in group B. ValidateComponent2 copies it into
        /// paraBlending only when group B is validated.
        /// </summary>
        protected VInt32 _Blending;
        [VCategory   ("General")]
        [VBindable   ()]
        [DefaultValue(BlendMode.Normal)]
        [Sort(31, 0)]
        public BlendMode Blending { get { return (BlendMode)_Blending.Value; } set { _Blending.SetValue((Int32)value); } }
        
        /// <summary>
        /// Gain is a percentage from 0 to 1000 in steps of 1, defaulting to 100. ValidateComponent2
        /// divides it by 100, so 100 becomes a multiplier of 1.0 and 250 becomes 2.5. ScanEffects
        /// applies that multiplier to all four channels, alpha included.
        /// </summary>
        protected VSingle _Gain;
        [VCategory   ("General")]
        [VBindable   ()]
        [MinMax      (0.0F, 1000.0F, 1.0F)]
        [DefaultValue(100.0F)]
        [Visual      (VisualFlag.RepaintAll)]
        [Percentage()]
        [Sort(32, 0)]
        public float Gain { get { return _Gain.Value; } set { _Gain.SetValue(value); } }

        /// <summary>
        /// ScanEffects walks this list in order and lets each non-null item add its stages.
        /// Reordering the entries therefore reorders the processing chain. The
        /// PropertyGroupOptionBreak entries only sit between option types in the picker and add no
        /// effect.
        /// </summary>
        protected VGroupPropertyList<PgIppEffect> _FX;
        [VBindable(VBindableSupport.None)]
        [PropertyGroupOption(
                    typeof(PropertyGroupOptionBreak    ), 
                    typeof(PgIppMaskedGroup), 
                    typeof(PgIppMask), 
                    typeof(PgIppMaskVignette), 
                    typeof(PgIppMaskBorder), 
                        typeof(PropertyGroupOptionBreak),
                    typeof(PgIppGray), 
                    typeof(PgIppLiftGain), 
                    typeof(PgIppHSV), 
                    typeof(PgIppGain), 
                        typeof(PropertyGroupOptionBreak),
                    typeof(PgIppDropshadow),
                    typeof(PgIppMosaic2),
                    typeof(PgIppBlur),
                    typeof(PgIppGlare),
                    typeof(PgIppCrashZoom),
                    typeof(PgIppRgbNoise),
                    typeof(PgIppFeedback),
                    typeof(PgIppDelay),
                    typeof(PgIppPosterizeRGB),
                    typeof(PgIppPosterizeHSV),
                    typeof(PgIppEdgeDetect),
                    typeof(PpIppColorDiffKey),
                        typeof(PropertyGroupOptionBreak    ), 
                    typeof(PgIppUvLens),
                    typeof(PgIppUvRationalLens),
                    typeof(PgIppUvDistort),
                    typeof(PgIppUvChroma),
                    typeof(PgIppUvBump),
                    typeof(PgIppUvNoise),
                    typeof(PgIppUvPolar),
                    typeof(PgIppUvKaleidoscope)
                , Label="Effect", Breaks = "Group/Masks;Color;+Effects;+Distortion", TableLayout = System.Windows.Forms.ToolStripItemDisplayStyle.Text

            )]
        [VCategory("Postprocessing")]
        [Sort(99, 2)]
        public IGroupPropertyList<PgIppEffect> FX { get { return _FX.Value; } }

        #endregion
        #region Readonly

        /// <summary>
        /// A read-only output that exposes the mirror texture to bindings as a source. It changes
        /// only through UpdateTexture.
        /// </summary>
        protected VResourceProperty _Texture;
        [VCategory  ("Texture")]
        [VBindable  (VBindableSupport.Source)]
        [Sort(1, 0)]
        public VResTexture Texture { get { return (VResTexture)_Texture.Value; } }

        /// <summary>
        /// Width of the mirror texture in pixels, or 0 when there is no texture. It is set together
        /// with _Texture in UpdateTexture.
        /// </summary>
        protected VInt32 _TextureWidth;
        [VCategory  ("Texture")]
        [VBindable  (VBindableSupport.Source)]
        [Sort(2, 0)]
        public int TextureWidth { get { return _TextureWidth.Value; } set { _TextureWidth.SetValue(value); } }

        /// <summary>
        /// Height of the mirror texture in pixels, or 0 when there is no texture. It is set
        /// together with _Texture in UpdateTexture.
        /// </summary>
        protected VInt32 _TextureHeight;
        [VCategory  ("Texture")]
        [VBindable  (VBindableSupport.Source)]
        [Sort(3, 0)]
        public int TextureHeight { get { return _TextureHeight.Value; } set { _TextureHeight.SetValue(value); } }


        #endregion
        #endregion
        #region Data

        /// <summary>
        /// Snapshots taken in ValidateComponent2 when group B is validated and read by ABS.Setup.
        /// Until that first validation they keep the C# defaults of 0 and Normal.
        /// </summary>
        private float paraGain;
        private BlendMode paraBlending;

        #endregion
        #region Init

        /// <summary>
        /// Writes the texture and its size, and invalidates group C, only when something differs
        /// from the current values. A reload that resolves to the same texture at the same size
        /// therefore triggers nothing. A null texture gives 0 by 0. Invalidating C leads
        /// ValidateComponent2 to add BGroup.a to the validated groups.
        /// </summary>
        protected void UpdateTexture(VResTexture tex)
        {
            int w = 0;
            int h = 0;

            if (tex != null)
            {
                w = tex.Texture.Info.SizeX;
                h = tex.Texture.Info.SizeY;
            }

            if (Texture != tex || TextureWidth != w || TextureHeight != h)
            {
                _Texture.Value = tex;
                TextureWidth = w;
                TextureHeight = h;

                Invalidate(BGroup.C);
            }
        }

        /// <summary>
        /// BGroup.a is not listed here. It is reached only when ValidateComponent2 ORs it in after
        /// group C.
        /// </summary>
        protected override BGroup InputGroups { get { return BGroup.A | BGroup.B | BGroup.C | BGroup.PG; } }

        /// <summary>
        /// Groups follow from use. Resolution, anti-aliasing and FX are in group A, so changing
        /// them invalidates the abstract node's recording. Blending and gain are in group B and are
        /// only re-cached. The texture outputs are in group a.
        /// </summary>
        public EffectNode(VSite site, string name)
            : base(site, name)
        {
            _Resolution = new VInt32(BGroup.A, this, 1) { Favored = true };

            _AntiAliasing= new VGroupProperty    <PgAntiAliasing>(this, BGroup.A);

            _FX          = new VGroupPropertyList<PgIppEffect    >(this, BGroup.A);

            _Blending    = new VInt32  (BGroup.B, this, 0);
            _Gain        = new VSingle (BGroup.B, this, 100.0f);

            _Texture     = new VResourceProperty(BGroup.a, this, typeof(VResTexture));
            _TextureWidth  = new VInt32(BGroup.a, this, 0);
            _TextureHeight = new VInt32(BGroup.a, this, 0);
        }
        #endregion
        #region Serialize/Deserialize

        /// <summary>
        /// Writes version 2. The order of the writes must match Deserialize exactly, because the
        /// reader pulls the objects back by position.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(2);
            serializer.Write(_Resolution);

            serializer.Write(_AntiAliasing);
            serializer.Write(_FX);

            serializer.Write(_Blending);
            serializer.Write(_Gain);

            serializer.Write(_Texture);
            serializer.Write(_TextureWidth);
            serializer.Write(_TextureHeight);
        }
        /// <summary>
        /// Reads the fields in the same order Serialize wrote them. Streams older than version 2
        /// carry two extra objects between _Gain and _Texture.
        /// </summary>
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            Int32 version = deserializer.ReadVersion(2);
            _Resolution = (VInt32)deserializer.ReadObject();

            _AntiAliasing = (VGroupProperty    <PgAntiAliasing>)deserializer.ReadObject();
            _FX           = (VGroupPropertyList<PgIppEffect    >)deserializer.ReadObject();

            _Blending = (VInt32  )deserializer.ReadObject();
            _Gain     = (VSingle )deserializer.ReadObject();

            // The two legacy objects are read only to keep the stream position in step with the
            // fields that follow. They are disposed in a callback of rank Finish instead of being
            // kept.
            if(version < 2)
            {
                var _Filter = (VString)deserializer.ReadObject();
                var _ShareDepthBuffer = (VBoolean)deserializer.ReadObject();

                deserializer.AddDeserializationCallback(DeserializationCallbackRank.Finish, delegate(object o) { _Filter.Dispose(); _ShareDepthBuffer.Dispose();  }, null );

            }

            _Texture       = (VResourceProperty)deserializer.ReadObject();
            _TextureWidth  = (VInt32)deserializer.ReadObject();
            _TextureHeight = (VInt32)deserializer.ReadObject();
        }
        #endregion
        #region IDeserializationListener

        /// <summary>
        /// Adds nothing beyond the base behaviour.
        /// </summary>
        protected override void OnDeserialization(object sender)
        {
            base.OnDeserialization(sender);
        }
        #endregion
        #region VComponent Implementation

        /// <summary>
        /// Returns the incoming groups, plus BGroup.a when C is present, so the caller validates
        /// the dependent outputs as well.
        /// </summary>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            // absNodes can be null while no abstract node exists yet, which is why it is checked
            // first.
            if ((groups & (BGroup.A | BGroup.PG)) != 0)
            {
                if(absNodes != null)
                    absNodes.Invalidate(AbsGroup.Recording);
            }

            if ((groups & BGroup.B) != 0)
            {
                // Turns the percentage into a factor, for example 50 becomes 0.5. ABS.Setup passes
                // that factor to ScanEffects.
                paraGain = Gain / 100;
                paraBlending = this.Blending;
            }

            if ((groups & BGroup.C) != 0)
            {
                groups |= BGroup.a;
            }

            return groups;
        }
        #endregion
        #region CreateAbsNode

        protected override AbsNodeBase CreateAbsNode()
        {
            // Each abstract node gets an ABS that keeps a reference back to this EffectNode to
            // read its cached parameters.
            return new ABS(this);
        }
        #endregion
        #region ABS  (Abstract Representation)

        /// <summary>
        /// The render-side node. The IAbsViewport members forward to the base Viewport.
        /// ILayoutEngine lets ScanEffects pass this object to ScaledLayout.Layout, which calls back
        /// into LayoutCallback.
        /// </summary>
        class ABS : AbsNode, IAbsViewport, ILayoutEngine
        {
            EffectNode effectNode;
            public ABS(EffectNode effect)
                : base(effect)
            {
                effectNode = effect;
            }

            #region IAbsViewport

            public Viewport RootViewport { get { return Viewport.RootViewport; } }
            public Viewport ViewportD3D { get { return Viewport.ViewportD3D; } }
            public Viewport GetViewport(VDevice device, bool inClusterSpace = false) { return Viewport.GetViewport(device, inClusterSpace); }
            public void ApplyViewport(VDevice device) { Viewport.ApplyViewport(device); }
            public bool Cleared { get { return Viewport.Cleared; } set { Viewport.Cleared = value; } }
            public LayoutEngine Layoutengine { get { return Viewport.Layoutengine; } }

            #endregion
            #region Data

            /// <summary>
            /// Starts as true so the first Setup resolves MirrorTex. Validate2 sets it again, and
            /// so does Setup when the viewport size no longer matches the texture.
            /// </summary>
            bool ReloadTexture = true;
            RecordingReplay RecReplay;
            /// <summary>
            /// Set by Validate2 to 1, 2 or 4. Setup, LayoutCallback and RenderBackground use it to
            /// shrink the texture and layout sizes.
            /// </summary>
            int TextureSizeDivider = 1;

            /// <summary>
            /// 99 matches no BlendMode value, so the first RenderBackground call always runs the
            /// blend switch.
            /// </summary>
            EffectNode.BlendMode oldBlending = (BlendMode)(99);

            /// <summary>
            /// Copies of the node's FX list and anti-aliasing taken in Validate2. Both are null in
            /// NoTexture mode, and AA is also null when it is disabled.
            /// </summary>
            IGroupPropertyList<PgIppEffect> FX;
            PgAntiAliasing AA;
            VResTexture MirrorTex;
            GfxState localState = null;
            LayoutEngine ScaledLayout;

            /// <summary>
            /// Static, so every ABS instance shares one quad. It is built on the first
            /// RenderBackground call: corners at ±1 with UVs from 0 to 1, and indices forming two
            /// triangles.
            /// </summary>
            static VertexPT[] vb = null;
            static int[] ib = null;

            /// <summary>
            /// Set per instance. Until it is true, localState is null, so only RenderBackground may
            /// touch localState.
            /// </summary>
            private bool backgroundInitialized = false;
            #endregion
            #region ILayoutEngine

            /// <summary>
            /// Shrinks the layout by TextureSizeDivider. For example, with a divider of 2 and a
            /// display rect from x0 100 with width 1920, clusterSizeX becomes 960, x0 becomes 50
            /// and x1 becomes 1010. Math.Max keeps every size at least 1 pixel.
            /// </summary>
            public PgIppEffect.EffectFlag LayoutCallback(LayoutEngine layer)
            {
                int clusterSizeX = Math.Max(1, (int)layer.displayRect.SizeX / TextureSizeDivider);
                int clusterSizeY = Math.Max(1, (int)layer.displayRect.SizeY / TextureSizeDivider);
                float scale = 1f / TextureSizeDivider;

                layer.clusterSizeX = Math.Max(1, layer.clusterSizeX / TextureSizeDivider);
                layer.clusterSizeY = Math.Max(1, layer.clusterSizeY / TextureSizeDivider);

                layer.displayRect.x0 = layer.displayRect.x0 * scale;
                layer.displayRect.y0 = layer.displayRect.y0 * scale;

                layer.displayRect.x1 = layer.displayRect.x0 + clusterSizeX;
                layer.displayRect.y1 = layer.displayRect.y0 + clusterSizeY;

                layer.machineRect.x0 = layer.machineRect.x0 / TextureSizeDivider;
                layer.machineRect.y0 = layer.machineRect.y0 / TextureSizeDivider;
                // The right and bottom edges stay at least one unit past the left and top, so a
                // very small rect never collapses to zero width.
                layer.machineRect.x1 = Math.Max(layer.machineRect.x0 + 1, layer.machineRect.x1 / TextureSizeDivider);
                layer.machineRect.y1 = Math.Max(layer.machineRect.y0 + 1, layer.machineRect.y1 / TextureSizeDivider);


                layer.fitRect = layer.displayRect;
                ScaledLayout.layoutIsOffscreen = true;

                return PgIppEffect.EffectFlag.None;
            }

            public void NotifyLayout(LayoutEngine layout)
            {
            }
            #endregion    
            #region Validation

            protected override void Validate2(VRenderer renderer, VDevice device, bool manualBlocked)
            {
                // Leaves the previous RecReplay settings and divider unchanged when the node is
                // inactive or blocked.
                if (Inactive || manualBlocked)
                    return;

                bool runFx;
                ResolutionEnum resolution;
                // NoTexture renders without effects but uses a divider of 1 so the sizes stay
                // valid.
                if (effectNode.Resolution == ResolutionEnum.NoTexture)
                {
                    FX = null;
                    AA = null;
                    runFx = false;
                    resolution = ResolutionEnum.Full;
                }
                else
                {
                    FX = effectNode.FX;
                    AA = effectNode.AntiAliasing;

                    if (AA != null && !AA.IsEnabled)
                        AA = null;

                    runFx = true;
                    resolution = effectNode.Resolution;
                }


                // TextureOnly mode goes with Setup's branch that disposes MirrorTex, because Setup
                // creates a texture only in RenderToTexture mode.
                RecReplay.Mode = runFx ? RecordingReplayMode.RenderToTexture : RecordingReplayMode.TextureOnly;

                // Resets the extras and the matrix each validation so no value from an earlier
                // state carries over.
                RecReplay.Extra.Shader = ShaderVariant.Unmodified;
                RecReplay.Extra.State = StateVariant.Unmodified;
                RecReplay.Extra.MirrorMatrix = Matrix44A.Identity;
                RecReplay.Extra.Flags = ExtraFlags.None;
                RecReplay.Matrix = Matrix44A.Identity;

                // Cleared here. Setup sets it again only when NeedsIpp finds work to do.
                RecReplay.IppEngine = IntPtr.Zero;

                switch(resolution)
                {
                    case ResolutionEnum.Full   : TextureSizeDivider = 1; break;
                    case ResolutionEnum.Half   : TextureSizeDivider = 2; break;
                    case ResolutionEnum.Quarter: TextureSizeDivider = 4; break;
                    default                    : TextureSizeDivider = 1; break;
                }
                // Forces the next Setup to resolve the texture again even if the size is
                // unchanged, because the mode or divider may have changed.
                ReloadTexture = true;
            }
            #endregion
            #region SetupIpp

            /// <summary>
            /// Returns true when anti-aliasing needs HDR, or when the G-buffer spec for the
            /// anti-aliasing requirements needs Nabla or PointZ, or when any FX item is enabled.
            /// Without anti-aliasing, the spec for requirements 0 is still checked, so the context
            /// alone can make the engine necessary.
            /// </summary>
            bool NeedsIpp(VRenderContext context)
            {
                if (AA != null)
                {
                    var req = AA.RenderRequirements;
                    if ((req & RenderRequirements.HDR) != 0)
                        return true;
                    bool dummy;
                    var spec = Layer3DRoot.SpecFromReq(AA.RenderRequirements, context, out dummy);
                    if ((spec & (IppGBufferSpec.Nabla | IppGBufferSpec.PointZ)) != 0)
                        return true;
                }
                else
                {
                    bool dummy;
                    var spec = Layer3DRoot.SpecFromReq(0, context, out dummy);
                    if ((spec & (IppGBufferSpec.Nabla | IppGBufferSpec.PointZ)) != 0)
                        return true;
                }
                if (FX != null && FX.Count > 0)
                {
                    foreach (var effect in FX.Items)
                    {
                        if (effect.IsEnabled)
                            return true;
                    }
                }
                return false;
            }

            /// <summary>
            /// Created lazily in Setup. Setup destroys Engine when NeedsIpp is false but keeps
            /// Builder for reuse.
            /// </summary>
            IppBuilder Builder;
            IppEngine Engine;

            /// <summary>
            /// Rebuilds the whole IPP chain each time it is called. Setup ignores the returned
            /// engine pointer because RecReplay already holds Engine.Engine.
            /// </summary>
            IntPtr ScanEffects(TextureHandle outputtex, int sizex, int sizey, VRenderContext context, float? gain)
            {
                var begin = new BeginRecordingPara();
                EngineApi.GetCurrentRecordingPara(ref begin);

                LayoutEngine layout = Layoutengine;
                // Only a divided resolution needs ScaledLayout. It is built from the viewport's
                // layout and scaled by LayoutCallback.
                if (TextureSizeDivider != 1)
                {
                    if (ScaledLayout == null)
                        ScaledLayout = new LayoutEngine();
                    ScaledLayout.Layout(layout, this);
                    layout = ScaledLayout;
                }

                // Keeps only the G-buffer parts of the current recording that the chain can use.
                // It then adds the Nabla and PointZ needs of the anti-aliasing, or of requirements
                // 0 when there is none.
                var gb = begin.GBuffer & (IppGBufferSpec.PointZ | IppGBufferSpec.Map1 | IppGBufferSpec.Map2 | IppGBufferSpec.NablaMap);
                {
                    bool dummy;
                    if(AA != null)
                        gb |= Layer3DRoot.SpecFromReq(AA.RenderRequirements, context, out dummy) & (IppGBufferSpec.Nabla | IppGBufferSpec.PointZ);
                    else
                        gb |= Layer3DRoot.SpecFromReq(0, context, out dummy)                     & (IppGBufferSpec.Nabla | IppGBufferSpec.PointZ);
                }


                // HDR is taken from the current recording parameters, not from the anti-aliasing
                // settings.
                Builder.IsHdr = (begin.Requirements & RenderRequirements.HDR) != 0;
                Builder.Begin();
                Builder.NewState();

                Builder.Current.ModeRender(0, gb);

                Builder.Current.OutputSizeAbs(sizex, sizey);

                // PointZ data needs a custom resolve step before the head.
                if ((gb & IppGBufferSpec.PointZ) != 0)
                    Builder.CustomResolve();

                Builder.NewHead(IppSampleMode.Normal);
                Builder.Current.HeadDefault();

                // Anti-aliasing stages are added before the FX items, so every effect works on the
                // anti-aliased image.
                if (AA != null)
                    AA.Add3dEffects(Builder, layout, delegate() { });

                if (FX != null)
                {
                    foreach (var fx in FX.Items)
                    {
                        if (fx != null)
                            fx.CreateIPP(Builder, layout, delegate() { });
                    }
                }

                // Setup always passes paraGain, which is a float, so this tail is added on every
                // call. A gain of 1.0 still adds a multiply stage.
                if (gain != null)
                {
                    var fGain = (float)gain;

                    int p = Builder.NewTail(IppProcessType.ColorArithmetic);
                    Builder.Current.TailColorMul(p, new Vector4(fGain, fGain, fGain, fGain));
                }

                Builder.End(Engine);
                // The final output is bound only when there is a valid target texture.
                if (outputtex.IsValid)
                    Builder.FinalOutput(outputtex);

                return Engine.Engine;
            }
            #endregion
            #region RenderFinalBackground

            /// <summary>
            /// Draws the mirror texture as a quad that covers the whole viewport, using the blend
            /// state for the given mode. The geometry is created, filled, drawn and recycled on
            /// every call.
            /// </summary>
            unsafe void RenderBackground(VDevice device, VTexture tex, ReplayFilter filterValue, ReplayFilter filterMask, BlendMode blending)
            {
                GeometryPara gp;
                GeometryHandle gh;

                if (!backgroundInitialized)
                {   
                    backgroundInitialized = true;

                    var texpara = new TexturePara();
                    var sampara = new SamplerPara();

                    texpara.Type          = TexType.UvTex2D;
                    texpara.UvSource      = TexUvSource.ModelUv2D;
                    texpara.UvTransform   = 0;
                    texpara.Extra         = 0;
                    texpara.ColorPrep     = TexPreparation.None;
                    texpara.ColorOp       = TexOperation.Color;
                    texpara.ColorTarget   = TexTarget.ResultColor;
                    texpara.ColorMask     = 0;
                    texpara.AlphaPrep     = TexPreparation.None;
                    texpara.AlphaOp       = TexOperation.Alpha;
                    texpara.AlphaTarget   = TexTarget.ResultAlpha;
                    texpara.AlphaMask     = 0;

                    sampara.Init();
                    sampara.MipFilter        = TexFilter.Linear;
                    sampara.MinFilter        = TexFilter.Linear;
                    sampara.MaxFilter        = TexFilter.Linear;
                    sampara.AddressU         = TexAddress.Clamp;
                    sampara.AddressV         = TexAddress.Clamp;
                    sampara.AddressW         = TexAddress.Clamp;

                    localState = new GfxState();
                    localState.SetTextureStages(0, ref texpara);
                    localState.SetSampler      (0, ref sampara);

                    localState.CullMode              = CullMode.CounterClockwiseOnly;
                    localState.DepthWriteEnable          = false;
                    localState.DepthTestEnable           = false;
                    localState.AlphaTestEnable           = false;
                    localState.BlendEnable               = true;
                    localState.BlendSeparate             = true;
                    // The same values as the Normal case in the switch below.
                    localState.BlendColor                = (global::Zalrafen.Kernel.Engine.Blending) 0x60042;
                    localState.BlendAlpha                = (global::Zalrafen.Kernel.Engine.Blending) 0x20042;
                    localState.MultisampleEnable         = false;

                    localState.MtrlDiffuse               = Vector3.One3;
                    localState.MtrlBase                  = Vector3.One3;
                    localState.MtrlAmbient               = Vector3.Zero3;
                    localState.MtrlSpecular              = Vector3.Zero3;
                    localState.MtrlEmissive              = Vector3.Zero3;
                    localState.MtrlGloss                 = 30;
                    localState.MtrlAlpha                 = 1;

                    localState.LightEnable               = false;
                    localState.SpecularEnable            = false;
                    localState.NormalizeNormals          = false;
                    localState.MtrlOpacity               = 1;

                    localState.ShaderControl             = ShaderControlMode.Disable;
                    localState.LightingModel             = LightingModel.None;
                    
                    localState.MatrixFlags               = MatrixFlags.SegmentOrcs;

                    if (vb == null)
                    {
                        vb = new VertexPT[4]
                        {
                            new VertexPT(1,  1, 0, 1, 0),
                            new VertexPT(1, -1, 0, 1, 1),
                            new VertexPT(-1,-1, 0, 0, 1),
                            new VertexPT(-1, 1, 0, 0, 0),                        
                        };
                    }

                    if (ib == null)
                    {
                        ib = new int[] { 0, 1, 2, 0, 2, 3 };
                    }
                }

                // Changes the blend state only when the mode differs from the last call, because
                // localState keeps its blend settings between calls.
                if (oldBlending != blending)
                {
                    oldBlending = blending;

                    switch (blending)
                    {
                        case BlendMode.Normal:
                            // default values
                            localState.BlendEnable = true;
                            localState.BlendColor = (global::Zalrafen.Kernel.Engine.Blending)0x60042;  // I * A + D * (1-I) :  Add
                            localState.BlendAlpha = (global::Zalrafen.Kernel.Engine.Blending)0x20042;  // I * 1 + D * 0 :  Add
                            break;
                        case BlendMode.LinearDodge:                     // Add Blending RGBA (Alpha gets Overridden to 0)
                            localState.BlendEnable = true;
                            localState.BlendColor = (global::Zalrafen.Kernel.Engine.Blending)0x20102;  // I * 1 + D * 1 :  Add
                            localState.BlendAlpha = (global::Zalrafen.Kernel.Engine.Blending)0x20042;  // I * 1 + D * 0 :  Add
                            break;
                        case BlendMode.Screen:                          // Add Blending RGB
                            localState.BlendEnable = true;
                            localState.BlendColor = (global::Zalrafen.Kernel.Engine.Blending)0x20108;  // ADD Smooth
                            localState.BlendAlpha = (global::Zalrafen.Kernel.Engine.Blending)0x20042;  // I * 1 + D * 0 :  Add
                            break;
                        case BlendMode.SubtractSource:
                            localState.BlendEnable = true;
                            localState.BlendColor = (global::Zalrafen.Kernel.Engine.Blending)0x20202;  // Subtract: I * 1 + D * 1 = Add, but from Background subtract source
                            localState.BlendAlpha = (global::Zalrafen.Kernel.Engine.Blending)0x20042;  // I * 1 + D * 0 :  Add
                            break;
                        case BlendMode.Glow:
                            localState.BlendEnable = true;
                            localState.BlendColor = (global::Zalrafen.Kernel.Engine.Blending)0x20102;  // I * 1 + D * 1 :  Add
                            localState.BlendAlpha = (global::Zalrafen.Kernel.Engine.Blending)0x30080;  // Max (I, D)
                            break;
                        default:
                            localState.BlendEnable = true;
                            localState.BlendColor = (global::Zalrafen.Kernel.Engine.Blending)0x60042;  // I * A + D * (1-I) :  Add
                            localState.BlendAlpha = (global::Zalrafen.Kernel.Engine.Blending)0x20040;  // I * 1 + D * 0 :  Add
                            break;
                    }
                }


                device.VRS.Apply();

                // Copied from the device on every call, so the quad follows the device's current
                // HDR and attenuation settings.
                localState.Dx9Attenuation = device.GfxState.Dx9Attenuation;
                localState.HdrEnable = device.GfxState.HdrEnable;
                // Identity transforms, so the ±1 quad corners are used as they stand.
                localState.MtxCs2Ss = Matrix44.Identity;
                localState.MtxMs2Ws = Matrix44.Identity;

                // Smooth filtering at full resolution. Linear when the texture is scaled up from
                // half or quarter size.
                localState.SetSamMaxFilter(0, TextureSizeDivider == 1 ? TexFilter.Smooth : TexFilter.Linear);
                localState.SetTexture(0, tex.Handle);
                localState.ReplayFilterValue = filterValue;
                // DrawBase is always added to the mask on top of the caller's mask.
                localState.ReplayFilterMask = filterMask | ReplayFilter.DrawBase;

                gp = new GeometryPara();
                gp.UpdatePattern = BufferUpdatePattern.Dynamic;
                gp.Flags = GeometryParaFlags.VertexP;
                gp.Topology = Topology.TriangleList;
                gp.VertexCount = vb.Length;
                gp.VertexFormat = VertexFormat.PT;
                gp.IndexCount = ib.Length;
                gp.IndexFormat = IndexFormat.ui32;

                gh = EngineApi.CreateGeometry();

                VertexPT* vptr;
                int* iptr;

                gh.BeginLoad(ref gp, (void**)&vptr, (void**)&iptr, null);

                for (int i = 0; i < gp.VertexCount; i++)
                {
                    vptr[i] = vb[i];
                }
                
                for (int i = 0; i < gp.IndexCount; i++)
                {
                    iptr[i] = ib[i];
                }
                
                gh.EndLoad(-1, -1, -1);                
                
                // Binds localState for the draw, then draws the quad.
                SetCached(localState, -1);
                gh.Draw(VertexFormat.Minimum, 0, 0.0f);

                EngineApi.RecycleGeometry(gh);
            }
            #endregion
            #region Setup/Restore
            /// <summary>
            /// Each Setup takes the next value of the device's EffectFilter counter. The filter
            /// keeps only 8 bits of it, so an index above 255 is logged as an error.
            /// </summary>
            protected override bool Setup(VRenderer renderer, VDevice device, VRenderContext context)
            {
                renderer.Device.GfxStateTracker.EffectFilter++;
                effectFilterIndex = (uint)device.GfxStateTracker.EffectFilter;
                bool overflow = effectFilterIndex > 255;

                if (overflow && !effectOverflowReported)
                    VLog.Error(Linkable.ID, "EffectNode", "too many Effect Nodes used" );

                // The error is logged once. It is logged again only after a Setup that did not
                // overflow.
                effectOverflowReported = overflow;

                var replayPara = new BeginRecordingPara();
                EngineApi.GetCurrentRecordingPara(ref replayPara);

                var vp = new Rect();
                EngineApi.GetViewport(ref vp);
                // For example, a 1920 by 1080 viewport at Half gives a 960 by 540 texture.
                // Math.Max keeps each side at least 1.
                var clusterSizeX = Math.Max(1, vp.SizeX / TextureSizeDivider);
                var clusterSizeY = Math.Max(1, vp.SizeY / TextureSizeDivider);

                if (MirrorTex != null)
                {
                    if (MirrorTex.Texture.SizeX != clusterSizeX ||
                        MirrorTex.Texture.SizeY != clusterSizeY)
                    {
                        ReloadTexture = true;
                    }

                }

                if (ReloadTexture)
                {
                    // Linkable is cast back to EffectNode to resolve and publish the texture.
                    var fx = Linkable as EffectNode;

                    if (RecReplay.Mode == RecordingReplayMode.RenderToTexture && fx != null)
                    {
                        CreateTexturePara ctp = new CreateTexturePara();
                        ctp.Flags = CreateTextureFlag.CreateRenderTarget | CreateTextureFlag.UsageFixed | CreateTextureFlag.Usage8Bit | CreateTextureFlag.NoMipMaps;
                        ctp.SizeX = clusterSizeX;
                        ctp.SizeY = clusterSizeY;
                        // The pixel format follows the colour depth of the G-buffer, falling back
                        // to Argb8.
                        switch (replayPara.GBuffer & IppGBufferSpec.Color)
                        {
                            case IppGBufferSpec.Color: ctp.Format = PixelFormat.Argb8; break;
                            case IppGBufferSpec.Color64: ctp.Format = PixelFormat.Argb16; break;
                            case IppGBufferSpec.Color128: ctp.Format = PixelFormat.Argb32; break;
                            default: ctp.Format = PixelFormat.Argb8; break;
                        }
                        ctp.Mipmaps = 1;
                        // The texture is stored linear under HDR and sRGB otherwise.
                        ctp.Gamma = (replayPara.Requirements & RenderRequirements.HDR) != 0
                            ? GammaEnum.Linear
                            : GammaEnum.Srgb;

                        // Passing the old MirrorTex lets the resource manager replace it when the
                        // parameters change.
                        MirrorTex = (VResTexture)renderer.ResourceManager.GetResource(fx, MirrorTex, CreateTextureRG.Singleton, new CreateTexturePS(ctp, fx.ID), device);
                    }
                    else
                    {
                        if (MirrorTex != null)
                        {
                            MirrorTex.Dispose();
                            MirrorTex = null;
                        }
                    }

                    // Publishes the new texture or null, which sets TextureWidth and TextureHeight
                    // on the node.
                    fx.UpdateTexture(MirrorTex);

                    ReloadTexture = false;
                }

                // The engine exists only while there is work for it. When it is not needed, it is
                // destroyed and RecReplay's engine pointer is cleared.
                if (NeedsIpp(context))
                {
                    if (Engine == null)
                        Engine = new IppEngine();
                    if (Builder == null)
                        Builder = new IppBuilder();
                    RecReplay.IppEngine = Engine.Engine;
                }
                else
                {
                    if (Engine != null)
                    {
                        Engine.Destroy();
                        Engine = null;
                    }
                    RecReplay.IppEngine = IntPtr.Zero;
                }

                // Moves the index into bits 12 to 19. Index 3 gives 0x3000. Index 256 gives
                // 0x100000, which the mask reduces to 0.
                ReplayFilter filter = (ReplayFilter)((((ulong)effectFilterIndex << 12) & 0xff000));

                RecReplay.ClusterClock = renderer.ClusterFrameCounter;
                // The handle is null when there is no texture, for example in TextureOnly mode.
                RecReplay.Texture = MirrorTex != null ? MirrorTex.Texture.Handle : TextureHandle.Null;
                RecReplay.Filter = filter;

                if (Engine != null)
                {
                    ScanEffects(RecReplay.Texture, clusterSizeX, clusterSizeY, context, effectNode.paraGain);
                }

                // Saved so that Restore can put the filter back after this node's rendering.
                OldFilterMask  = device.GfxState.ReplayFilterMask;
                OldFilterValue = device.GfxState.ReplayFilterValue;

                // The background is drawn with the filter value from before this node's effect
                // bits are applied.
                if (MirrorTex != null)
                    RenderBackground(device, MirrorTex.Texture, device.GfxState.ReplayFilterValue, device.GfxState.ReplayFilterMask, effectNode.paraBlending);

                // Replaces only the effect bits of the filter value. A zero filter, which an
                // overflowing index produces, leaves the value unchanged.
                if (filter != 0)
                    device.GfxState.ReplayFilterValue = (device.GfxState.ReplayFilterValue & ~ReplayFilter.EffectMask) | filter;

                return true;
            }

            /// <summary>
            /// Restores the filter state saved by Setup, then replays with the RecReplay that
            /// Validate2 and Setup configured. Debug overlays are drawn afterwards, depending on
            /// renderer flags.
            /// </summary>
            protected override void Restore(VRenderer renderer, VDevice device, VRenderContext context)
            {
                device.GfxState.ReplayFilterMask  = OldFilterMask;
                device.GfxState.ReplayFilterValue = OldFilterValue;

                EngineApi.RecordReplay2(ref RecReplay);

                if ((renderer.RenderFlags & VRenderFlags.ShowBoundingBoxes) != 0)
                    device.RenderAbsBoundingBoxes(device, this);

                if((renderer.InRendererEditModeFlags & VRendererEditModeFlags.EditModeActive) != 0)
                    device.RenderSceneEditingOverlay(this);
            }
            /// <summary>
            /// Written by Setup and read by Restore. They are meaningful only between a matched
            /// Setup and Restore.
            /// </summary>
            ReplayFilter OldFilterMask;
            ReplayFilter OldFilterValue;

            /// <summary>
            /// The per-node index taken from the device counter in Setup.
            /// </summary>
            private uint  effectFilterIndex;
            private bool  effectOverflowReported;
            #endregion
        }
        #endregion
    }
}
