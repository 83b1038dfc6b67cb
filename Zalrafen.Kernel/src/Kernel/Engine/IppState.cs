// IppState and IppEngine: the image post-processing passes the kernel's IppBuilder puts together. A pass
// has a mode (blit, render, texture, colour), a head (how the input is sampled), up to 8 tails (per-pixel
// steps) and an output (size, scissor, final target). The kernel reads back the pass's own bookkeeping
// (mode, buffer spec, counts, flags, textures); the head, tail and mask steps with their parameters are
// kept in order as the pass's program, which the renderer runs. IppEngine takes the passes of a frame and
// hands them out for execution.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Zalrafen.Kernel.Engine
{
    public partial class IppState
    {
        /// <summary>The chroma/difference keyer's parameters.</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct TailColorDiffKeyPara
        {
            public float KeyPreGamma, KeyPostGamma, KeyBalanceB, KeyBalanceR, Key0, Key1;
            public float DSScale, DS0, DS1, DSBalance, DSShift;
            public float CropX0, CropY0, CropX1, CropY1;
            public Vector3 mati, matj, matk, DSColor;
            public float ChromaThreshold, ChromaSustain;

            /// <summary>The balance (0..100) between the blue and the red key weight: 50 weighs both 1.</summary>
            public void SetKeyBalance(float balance)
            {
                // Maps the balance to two weights, each capped at 1 and not clamped below: 50
                // gives B = min(1, 1) = 1 and R = min(1, 2*0.5) = 1; 25 gives B = 0.5 and R = 1;
                // 100 gives B = 1 and R = 0; a value above 100 makes R negative.
                KeyBalanceB = Math.Min(1, 2 * balance / 100.0f);
                KeyBalanceR = Math.Min(1, 2 * (1 - balance / 100.0f));
            }

            /// <summary>
            /// The colour matrix of the key: RGB to YUV, turned by <paramref name="hue"/> (radians) about the luma
            /// axis, back to RGB, its rows ordered by the screen colour (0 green, 1 blue, 2 red); the despill colour
            /// takes 1 off the screen's channel. Also the despill balance and the chroma threshold and sustain.
            /// </summary>
            public void SetHue(float hue, int screenColor, float balance, float chroma, float chromaSustain)
            {
                Matrix33 rgb2yuv = default(Matrix33), rot = default(Matrix33), yuv2rgb = default(Matrix33);
                rgb2yuv.i = new Vector3(0.615f, 0.2126f, -0.09991f);
                rgb2yuv.j = new Vector3(-0.55861f, 0.7152f, -0.33609f);
                rgb2yuv.k = new Vector3(-0.05639f, 0.0722f, 0.436f);
                // The rotation keeps its j row as (0, 1, 0), so the component in that slot passes
                // unchanged while the other two are turned by hue; at hue 0 the rotation is the
                // identity and m is just the product of the two conversion matrices.
                float sin = (float)Math.Sin(hue), cos = (float)Math.Cos(hue);
                rot.i = new Vector3(cos, 0, -sin);
                rot.j = new Vector3(0, 1, 0);
                rot.k = new Vector3(sin, 0, cos);
                yuv2rgb.i = new Vector3(1.28033f, -0.38059f, 0);
                yuv2rgb.j = new Vector3(1.00f, 1.00f, 1.00f);
                yuv2rgb.k = new Vector3(0, -0.21482f, 2.12798f);
                // The product is taken in this order, conversion then rotation, then back. Matrix
                // products do not commute, so swapping either call changes the key matrix.
                Matrix33 m = Matrix33.Mul(ref rgb2yuv, ref rot);
                m = Matrix33.Mul(ref m, ref yuv2rgb);
                // The rows of m are rotated so the screen's row comes first. Screen 2, for
                // example, gives mati = m.k, matj = m.i, matk = m.j and a despill colour of (-1,
                // 0, 0). Any value other than 1 or 2, including out-of-range ones, falls to the
                // green layout.
                switch (screenColor)
                {
                    case 1: mati = m.j; matj = m.k; matk = m.i; DSColor = new Vector3(0, 0, -1); break;
                    case 2: mati = m.k; matj = m.i; matk = m.j; DSColor = new Vector3(-1, 0, 0); break;
                    default: mati = m.i; matj = m.j; matk = m.k; DSColor = new Vector3(0, -1, 0); break;
                }
                // Stored as given, unlike SetKeyBalance, which maps its 0..100 input. SetHue
                // leaves KeyBalanceB and KeyBalanceR as they were.
                DSBalance = balance;
                ChromaThreshold = chroma;
                ChromaSustain = chromaSustain;
            }
        }

        /// <summary>
        /// Clear sets this block to FullOutputLayer with scale 1 by 1. That is exactly the case
        /// GetOutputSizeEqualsHead reports as true.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct GlobalParaBlock
        {
            public IppGBufferSpec GBufferSpec;
            public IppOutputSizeMode OutputSizeMode;
            public float OutputSizeX, OutputSizeY;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct GlobalStateBlock
        {
            /// <summary>
            /// Written by the mode methods and read by IsBlit, IsRender and GetMode. ModeColor and
            /// ModeRender both store None here.
            /// </summary>
            public IppMode Mode;
        }

        /// <summary>One head, tail, mask or output step with the arguments it was given.</summary>
        public struct Step
        {
            public string Name;
            /// <summary>
            /// When a caller hands its own object[] to a params method here, that array itself
            /// becomes Args. Later changes the caller makes to it then show in the step.
            /// </summary>
            public object[] Args;
            /// <summary>
            /// string.Join uses each argument's ToString. A nested array argument prints as its
            /// type name, not its items.
            /// </summary>
            public override string ToString() { return Name + "(" + string.Join(", ", Args) + ")"; }
        }

        public IppGBufferSpec GBuffer;
        /// <summary>
        /// Within this class only Clear changes these counts, setting both to 0.
        /// </summary>
        public int UsedTails, UsedTextures;
        public bool DoNotMerge, SuggestDither, ForcePremultiplication;
        public IntPtr AdditionalRef;
        public ReplayFilter ModeRenderFilter;
        public GlobalParaBlock GlobalPara;
        public GlobalStateBlock GlobalState;

        /// <summary>
        /// Every step method appends here through Add, so the order of calls is the order of the
        /// program. Clear is the only way to empty it.
        /// </summary>
        readonly List<Step> steps = new List<Step>();
        /// <summary>
        /// Kept without repeats; null is skipped on the way in.
        /// </summary>
        readonly List<IppState> requiredTargets = new List<IppState>();
        /// <summary>
        /// One slot per tail index, 0 to 7. The bool array marks which slots hold a margin, since a
        /// zeroed margin is also a valid value.
        /// </summary>
        readonly Matrix33ST[] uvClusterAdjust = new Matrix33ST[8];
        readonly bool[] hasUvClusterAdjust = new bool[8];
        /// <summary>
        /// Starts empty, so GetTexture returns TextureHandle.Null until a texture mode replaces the
        /// array.
        /// </summary>
        TextureHandle[] textures = new TextureHandle[0];
        bool sealedPass, monochrome, defaultHead;
        /// <summary>
        /// A weak handle to this pass, allocated on first read of Private. Being weak, it does not
        /// keep the pass alive.
        /// </summary>
        GCHandle self;

        /// <summary>The steps of the pass in the order they were set.</summary>
        public IList<Step> Steps { get { return steps.AsReadOnly(); } }

        /// <summary>A handle the renderer keeps for this pass.</summary>
        public IntPtr Private
        {
            get
            {
                // Allocated once; every later read returns the same IntPtr. GCHandle.FromIntPtr on
                // it gives back this pass, or a null Target once the pass has been collected.
                if (!self.IsAllocated) self = GCHandle.Alloc(this, GCHandleType.Weak);
                return GCHandle.ToIntPtr(self);
            }
        }

        public void Clear()
        {
            steps.Clear();
            requiredTargets.Clear();
            // Only the flags are cleared. The old margins stay in the array, but
            // TailIsUvClusterAdjust checks the flag first, so they no longer match.
            Array.Clear(hasUvClusterAdjust, 0, hasUvClusterAdjust.Length);
            textures = new TextureHandle[0];
            GBuffer = IppGBufferSpec.None;
            UsedTails = UsedTextures = 0;
            DoNotMerge = SuggestDither = ForcePremultiplication = false;
            AdditionalRef = IntPtr.Zero;
            ModeRenderFilter = ReplayFilter.None;
            // The default output size equals the head, as FullOutputLayer with scale 1 by 1.
            GlobalPara = new GlobalParaBlock { OutputSizeMode = IppOutputSizeMode.FullOutputLayer, OutputSizeX = 1, OutputSizeY = 1 };
            GlobalState = new GlobalStateBlock { Mode = IppMode.None };
            sealedPass = monochrome = defaultHead = false;
        }

        /// <summary>
        /// The single path into the step list. Each named method passes its own name, which is what
        /// IsRender searches for.
        /// </summary>
        void Add(string name, params object[] args) { steps.Add(new Step { Name = name, Args = args }); }

        // ---- what the builder reads back ----

        public bool Sealed { get { return sealedPass; } set { sealedPass = value; } }
        public bool IsBlit { get { return GlobalState.Mode == IppMode.Copy; } }
        /// <summary>
        /// ModeRender and ModeColor both set mode None, so the step search tells them apart.
        /// ModeRender followed by ModeBlit reads false because the mode is Copy. ModeRender
        /// followed by ModeColor still reads true because the step remains.
        /// </summary>
        public bool IsRender { get { return GlobalState.Mode == IppMode.None && steps.Exists(s => s.Name == "ModeRender"); } }
        /// <summary>
        /// defaultHead is set by HeadDefault and cleared by HeadDistort and every Head helper call.
        /// HeadInput and HeadConvertToMonochrome leave it alone, so ModeBlit, HeadDefault,
        /// HeadBlack reads false.
        /// </summary>
        public bool IsBlitDefault { get { return IsBlit && defaultHead; } }
        public bool GetMonochrome { get { return monochrome; } }
        public IppOutputSizeMode GetOutputSizeMode { get { return GlobalPara.OutputSizeMode; } }
        public bool GetOutputSizeEqualsHead
        {
            // OutputSizeScaleHead(1, 1) makes this true; OutputSizeAbs(1, 1) does not, because it
            // sets mode None.
            get { return GlobalPara.OutputSizeMode == IppOutputSizeMode.FullOutputLayer && GlobalPara.OutputSizeX == 1 && GlobalPara.OutputSizeY == 1; }
        }

        public IppMode GetMode() { return GlobalState.Mode; }
        /// <summary>
        /// For a per-eye texture mode this is the first entry of the cloned array.
        /// </summary>
        public TextureHandle GetTexture() { return textures.Length > 0 ? textures[0] : TextureHandle.Null; }
        public TextureHandle GetColor0() { return GetTexture(); }

        /// <summary>
        /// Nothing in this class reads the list back; Clear empties it.
        /// </summary>
        public void AddRequiredRenderTarget(IppState other) { if (other != null && !requiredTargets.Contains(other)) requiredTargets.Add(other); }

        // ---- mode ----

        public void ModeBlit() { GlobalState.Mode = IppMode.Copy; Add("ModeBlit"); }

        public void ModeTexture(TextureHandle texture)
        {
            GlobalState.Mode = IppMode.Texture;
            // A fresh one-element array replaces whatever an earlier texture mode stored.
            textures = new[] { texture };
            Add("ModeTexture", texture);
        }

        public void ModeTexturePerEye(TextureHandle[] perEye)
        {
            GlobalState.Mode = IppMode.Texture;
            // The clone keeps GetTexture stable if the caller later changes its array. The step
            // argument is the caller's array itself, so it is not covered by this. A null array
            // throws here before any step is added.
            textures = (TextureHandle[])perEye.Clone();
            Add("ModeTexturePerEye", perEye);
        }

        /// <summary>
        /// Sets the same mode as ModeRender. IsRender separates the two by the recorded step name.
        /// </summary>
        public void ModeColor(Vector4 color) { GlobalState.Mode = IppMode.None; Add("ModeColor", color); }

        /// <summary>
        /// Because args is already an object[], it becomes the step's Args as-is rather than one
        /// nested element.
        /// </summary>
        public void ModeRender(params object[] args) { GlobalState.Mode = IppMode.None; Add("ModeRender", args); }

        /// <summary>
        /// Only sets the flag that GetMonochrome reads and records no step. HeadConvertToMonochrome
        /// does the opposite.
        /// </summary>
        public void Monochrome(bool on) { monochrome = on; }

        /// <summary>
        /// These record an argument-less step and touch no bookkeeping fields.
        /// </summary>
        public void PauseProcessing() { Add("PauseProcessing"); }
        public void DisableResolve() { Add("DisableResolve"); }
        public void SetDepthPassThrough() { Add("SetDepthPassThrough"); }
        public void SetRenderPassThrough() { Add("SetRenderPassThrough"); }

        // ---- output ----

        public void OutputSizeAbs(int sizeX, int sizeY)
        {
            // Absolute size in pixels, stored as floats, so 1920 by 1080 becomes 1920f and 1080f.
            GlobalPara.OutputSizeMode = IppOutputSizeMode.None;
            GlobalPara.OutputSizeX = sizeX; GlobalPara.OutputSizeY = sizeY;
        }

        /// <summary>
        /// Scales relative to the head: 0.5, 0.5 asks for half the head size on each axis. Only 1,
        /// 1 counts as equal to the head.
        /// </summary>
        public void OutputSizeScaleHead(float scaleX, float scaleY)
        {
            GlobalPara.OutputSizeMode = IppOutputSizeMode.FullOutputLayer;
            GlobalPara.OutputSizeX = scaleX; GlobalPara.OutputSizeY = scaleY;
        }

        public void OutputSizeScaleViewport(float scaleX, float scaleY)
        {
            GlobalPara.OutputSizeMode = IppOutputSizeMode.Viewport;
            GlobalPara.OutputSizeX = scaleX; GlobalPara.OutputSizeY = scaleY;
        }

        /// <summary>
        /// The output steps live only in the step list; none of them changes GlobalPara.
        /// </summary>
        public void OutputScissor(object scissor) { Add("OutputScissor", scissor); }
        public void OutputBranding() { Add("OutputBranding"); }
        public void OutputFinal(TextureHandle target) { Add("OutputFinal", target); }
        public void OutputFinal(TextureHandle[] perEye) { Add("OutputFinal", perEye); }

        public void MoveProcess(int from, int to) { Add("MoveProcess", from, to); }

        // ---- heads ----

        public void HeadDefault() { defaultHead = true; Add("HeadDefault"); }
        /// <summary>
        /// Unlike the Head helper, this does not clear defaultHead.
        /// </summary>
        public void HeadInput(IppState input) { Add("HeadInput", input); }

        /// <summary>
        /// Clears defaultHead itself rather than through Head. The arguments are recorded in
        /// parameter order.
        /// </summary>
        public void HeadDistort(IppSamplerType sampler, bool discontinuity, bool partial, Vector2 scale, Vector2 offset)
        {
            defaultHead = false;
            Add("HeadDistort", sampler, discontinuity, partial, scale, offset);
        }

        public void HeadConvertToMonochrome(bool on) { Add("HeadConvertToMonochrome", on); }
        public void HeadBlack() { Head("HeadBlack"); }
        public void HeadDownsample2() { Head("HeadDownsample2"); }
        public void HeadDownsample4() { Head("HeadDownsample4"); }
        public void HeadDownsampleBox() { Head("HeadDownsampleBox"); }
        public void HeadResolveMSAA() { Head("HeadResolveMSAA"); }
        /// <summary>
        /// The caller's params array is passed on unchanged, so it becomes the step's Args.
        /// </summary>
        public void HeadUpsample(params object[] a) { Head("HeadUpsample", a); }
        public void HeadBlurGauss(params object[] a) { Head("HeadBlurGauss", a); }
        public void HeadBlurGaussTable(params object[] a) { Head("HeadBlurGaussTable", a); }
        public void HeadChromaDistort(params object[] a) { Head("HeadChromaDistort", a); }
        public void HeadCrashZoom(params object[] a) { Head("HeadCrashZoom", a); }
        public void HeadDebugDepth(params object[] a) { Head("HeadDebugDepth", a); }
        public void HeadDebugNormal(params object[] a) { Head("HeadDebugNormal", a); }
        public void HeadDofScatterSplit(params object[] a) { Head("HeadDofScatterSplit", a); }
        public void HeadDofSepBlurCoc(params object[] a) { Head("HeadDofSepBlurCoc", a); }
        public void HeadDofSepDownsample4(params object[] a) { Head("HeadDofSepDownsample4", a); }
        public void HeadDofSepMergeBlur(params object[] a) { Head("HeadDofSepMergeBlur", a); }
        public void HeadFxaa(params object[] a) { Head("HeadFxaa", a); }
        public void HeadSsaoDepthPack(params object[] a) { Head("HeadSsaoDepthPack", a); }
        public void HeadSsaoFilter(params object[] a) { Head("HeadSsaoFilter", a); }

        // Steps that take a block by reference keep a copy of it with their other arguments.

        public void HeadDebugPos<T>(object source, object depthIndex, ref T cs2ss, params object[] more) { Head("HeadDebugPos", source, depthIndex, cs2ss, more); }

        /// <summary>
        /// Taking cs2ss by ref does not keep a reference. Passing it as an object boxes a copy when
        /// T is a value type, so later changes to the caller's variable do not reach the step.
        /// </summary>
        public void HeadSsaoSample<T>(object s0, object source, object colorTex, object noise, object samples, object steps, object refine, object dither,
            object radius, object maxDepth, object bias, object biasMin, ref T cs2ss)
        {
            // The 13 arguments go into Args flat, in parameter order.
            Head("HeadSsaoSample", s0, source, colorTex, noise, samples, steps, refine, dither, radius, maxDepth, bias, biasMin, cs2ss);
        }

        public void HeadMatrix33<T>(object foreground, object background, object mix, object tint, object pw, object ph, ref T matrix)
        {
            Head("HeadMatrix33", foreground, background, mix, tint, pw, ph, matrix);
        }

        public void HeadMosaic<T>(ref T para) { Head("HeadMosaic", para); }

        /// <summary>
        /// Every head routed here drops the default-head mark before recording, so IsBlitDefault
        /// turns false.
        /// </summary>
        void Head(string name, params object[] args) { defaultHead = false; Add(name, args); }

        // ---- tails (the first argument is the tail's index from IppBuilder.NewTail) ----

        public void TailUvClusterAdjust(int tail, Matrix33ST margin)
        {
            // Tail indexes outside 0..7 are ignored silently: nothing is stored and no step is
            // recorded.
            if (tail < 0 || tail >= uvClusterAdjust.Length) return;
            uvClusterAdjust[tail] = margin;
            hasUvClusterAdjust[tail] = true;
        }

        /// <summary>Whether the tail already adjusts uv for the cluster with this margin.</summary>
        public bool TailIsUvClusterAdjust(int tail, Matrix33ST margin)
        {
            // Compares the four components of s and t exactly. A stored margin of s = (1, 1), t =
            // (0, 0) matches only those same floats, and a NaN component never matches.
            return tail >= 0 && tail < uvClusterAdjust.Length && hasUvClusterAdjust[tail]
                && uvClusterAdjust[tail].s.x == margin.s.x && uvClusterAdjust[tail].s.y == margin.s.y
                && uvClusterAdjust[tail].t.x == margin.t.x && uvClusterAdjust[tail].t.y == margin.t.y;
        }

        public void TailColorMul(int tail, Vector4 color) { Add("TailColorMul", tail, color); }
        public void TailColorAdd(int tail, Vector4 color) { Add("TailColorAdd", tail, color); }
        public void TailRedToLuma(int tail) { Add("TailRedToLuma", tail); }
        public void TailDeMultiply(int tail) { Add("TailDeMultiply", tail); }
        public void TailRecoverAlpha(int tail) { Add("TailRecoverAlpha", tail); }
        public void TailDisable(int tail, bool disable) { Add("TailDisable", tail, disable); }
        /// <summary>
        /// In these params forms the tail index is whatever the caller put first; it is not
        /// checked.
        /// </summary>
        public void TailBlend(params object[] a) { Add("TailBlend", a); }
        public void TailGray(params object[] a) { Add("TailGray", a); }
        public void TailInvert(params object[] a) { Add("TailInvert", a); }
        public void TailHsv(params object[] a) { Add("TailHsv", a); }
        public void TailPosterizeRgb(params object[] a) { Add("TailPosterizeRgb", a); }
        public void TailPosterizeHsv(params object[] a) { Add("TailPosterizeHsv", a); }
        public void TailToneExposure(params object[] a) { Add("TailToneExposure", a); }
        public void TailToneJimHejl(params object[] a) { Add("TailToneJimHejl", a); }
        public void TailToneLinear(params object[] a) { Add("TailToneLinear", a); }
        public void TailToneReinhard(params object[] a) { Add("TailToneReinhard", a); }
        public void TailRgbNoise(params object[] a) { Add("TailRgbNoise", a); }
        public void TailReplaceAlpha(params object[] a) { Add("TailReplaceAlpha", a); }
        public void TailSetAlpha(params object[] a) { Add("TailSetAlpha", a); }
        public void TailSsaoLerpColor(params object[] a) { Add("TailSsaoLerpColor", a); }
        public void TailUvBump(params object[] a) { Add("TailUvBump", a); }
        public void TailUvDistort(params object[] a) { Add("TailUvDistort", a); }
        public void TailUvKaleidoscope(params object[] a) { Add("TailUvKaleidoscope", a); }
        public void TailUvNoise(params object[] a) { Add("TailUvNoise", a); }
        public void TailUvPolar(params object[] a) { Add("TailUvPolar", a); }

        public void TailUvMatrix<T>(object tail, ref T matrix) { Add("TailUvMatrix", tail, matrix); }

        /// <summary>
        /// The keyer block is boxed as a copy, so calling SetHue on the caller's struct afterwards
        /// leaves the recorded step unchanged.
        /// </summary>
        public void TailColorDiffKey(object tail, ref TailColorDiffKeyPara para, object mode) { Add("TailColorDiffKey", tail, para, mode); }

        public void TailDropshadowCorrection<T>(object tail, object gamma, ref T target) { Add("TailDropshadowCorrection", tail, gamma, target); }

        /// <summary>
        /// The trailing params array is stored as one nested element, not spread among the other
        /// arguments.
        /// </summary>
        public void TailLiftGain<A, B, C, D>(object tail, ref A gamma, ref B offset, ref C lift, ref D gain, params object[] more)
        {
            Add("TailLiftGain", tail, gamma, offset, lift, gain, more);
        }

        public void TailBlendTransBorder<T>(object tail, object source, object mode, object opacity, ref T matrix, params object[] more)
        {
            Add("TailBlendTransBorder", tail, source, mode, opacity, matrix, more);
        }

        public void TailBlendShaderBorder<T>(object tail, object source, object mode, object opacity, ref T matrix, params object[] more)
        {
            Add("TailBlendShaderBorder", tail, source, mode, opacity, matrix, more);
        }

        // ---- masks ----

        public void MaskInvert(params object[] a) { Add("MaskInvert", a); }
        public void MaskVignette(params object[] a) { Add("MaskVignette", a); }

        /// <summary>
        /// matrix is boxed as a copy at call time; more is stored as one nested element.
        /// </summary>
        public void MaskTexture<T>(object tail, object groupHead, object texture, ref T matrix, params object[] more)
        {
            Add("MaskTexture", tail, groupHead, texture, matrix, more);
        }
    }

    /// <summary>Runs the post-processing passes of a frame: the builder registers them, Execute hands out
    /// the replays the passes need, in order. The stand-in renderer needs no replays, so Execute ends at once.</summary>
    public partial class IppEngine
    {
        /// <summary>
        /// Held by value in the override list. Its position in that list is the index
        /// ApplyCamOverride takes.
        /// </summary>
        struct CamOverride
        {
            public Matrix44A Ws2Cs;
            public Matrix44 Cs2Ss;
            public Matrix33ST Margin;
        }

        /// <summary>
        /// Static, so every IppEngine appends to the same buffer. Each access locks the builder.
        /// </summary>
        static readonly System.Text.StringBuilder log = new System.Text.StringBuilder();
        readonly List<IppState> states = new List<IppState>();
        readonly List<CamOverride> cams = new List<CamOverride>();
        int sizeX, sizeY;
        ulong clock;

        public IList<IppState> States { get { return states.AsReadOnly(); } }

        uint engineHandle;

        /// <summary>The engine object replays of the post processing refer to (made on first use).</summary>
        public IntPtr Engine
        {
            get
            {
                // If the renderer no longer knows the handle, a new object is made. The returned
                // value can therefore change between reads.
                if (engineHandle == 0 || !Zalrafen.Kernel.Native.NativeRenderer.IsAlive(engineHandle))
                    engineHandle = Zalrafen.Kernel.Native.NativeRenderer.Create((int)EngineApi.ObjectKind.Recording);
                // The IntPtr carries the handle number, not an address.
                return (IntPtr)engineHandle;
            }
        }

        /// <summary>
        /// Empties the pass and override lists but keeps the engine handle; Destroy also releases
        /// it.
        /// </summary>
        public void Reset()
        {
            states.Clear();
            cams.Clear();
        }

        /// <summary>
        /// Null is skipped. Unlike AddRequiredRenderTarget, the same pass can be registered twice
        /// and will then appear twice.
        /// </summary>
        public void Register(IppState state) { if (state != null) states.Add(state); }

        public void AddCamOverride(ref Matrix44A ws2cs, ref Matrix44 cs2ss, ref Matrix33ST margin)
        {
            // The three values are copied in. After Reset the first override added gets index 0.
            cams.Add(new CamOverride { Ws2Cs = ws2cs, Cs2Ss = cs2ss, Margin = margin });
        }

        public void PrepareExecute(int sizeX, int sizeY, bool measure, ulong clock)
        {
            this.sizeX = sizeX; this.sizeY = sizeY; this.clock = clock;
            // With clock 42, three passes and 1920 by 1080, the line reads "42: 3 passes at
            // 1920x1080".
            if (measure)
                lock (log) log.AppendLine(string.Format("{0}: {1} passes at {2}x{3}", clock, states.Count, sizeX, sizeY));
        }

        public void RepeatExecute() { }

        /// <summary>Gives the next replay a pass needs (index, camera override, target, filter); false when there is none.</summary>
        public bool Execute(int eye, ref int index, ref int camIndex, ref TargetPara target, ref ReplayFilter filter) { return false; }

        /// <summary>Puts the camera override's view and projection into the replay's extra data.</summary>
        public void ApplyCamOverride(int index, ref RecordingReplayExtra extra)
        {
            // An index outside the list leaves extra as it was. The stored margin is not applied
            // here.
            if (index < 0 || index >= cams.Count) return;
            extra.OverrideWs2Cs = cams[index].Ws2Cs;
            extra.OverrideCs2Ss = cams[index].Cs2Ss;
        }

        public void Destroy()
        {
            // Clears the lists first. The handle is destroyed only when one was made, and zeroing
            // it lets Engine create a fresh one if read again.
            Reset();
            if (engineHandle != 0) Zalrafen.Kernel.Native.NativeRenderer.Destroy(engineHandle);
            engineHandle = 0;
        }

        public static string GetLog()
        {
            lock (log)
            {
                // Reading and clearing under one lock means two callers never receive the same
                // lines, and no line appended between the two steps is lost.
                string s = log.ToString();
                log.Clear();
                return s;
            }
        }
    }
}
