// GfxState: the engine's render state block. The kernel's nodes fill one (transforms, material, blending,
// depth and stencil, texture stages, lights, special shader parameters), save and restore parts of it
// around their draws, and Set() hands it to the renderer for the next draws.
using System;
using System.Runtime.InteropServices;
using Slim = SlimDX;

namespace Zalrafen.Kernel.Engine
{
    public unsafe partial class GfxState
    {
        /// <summary>
        /// MaxStages sizes every per-stage array below, and Ok() checks stage indices against it. A
        /// setter given a stage outside 0..7 does nothing, GetTexture returns TextureHandle.Null,
        /// and GetSampler leaves its argument unchanged.
        /// </summary>
        public const int MaxStages = 8;
        public const int MaxLights = 8;
        /// <summary>
        /// Each clip plane index 0..5 owns one bit of the byte ClipPlaneMask, so six planes fit in
        /// it with room to spare.
        /// </summary>
        public const int MaxClipPlanes = 6;

        /// <summary>The fog a ground fog node gives the state.</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct GroundFogPara
        {
            public uint color;
            public float height, falloff, density, start, end;
        }

        // transforms: model to world, world to camera, camera to screen; per eye for stereo
        public Matrix44A MtxMs2Ws = Matrix44A.Identity;
        /// <summary>
        /// The 0 and 1 matrices are the two eyes. SetWs2Cs and SetCs2Ss write all three at once, so
        /// both eyes match the mono matrix until a caller sets them apart.
        /// </summary>
        public Matrix44A MtxWs2Cs = Matrix44A.Identity, MtxWs2Cs0 = Matrix44A.Identity, MtxWs2Cs1 = Matrix44A.Identity;
        public Matrix44 MtxCs2Ss = Matrix44.Identity, MtxCs2Ss0 = Matrix44.Identity, MtxCs2Ss1 = Matrix44.Identity;
        public Matrix33ST Margin = Matrix33ST.Identity;
        public MatrixFlags MatrixFlags;
        public bool ModifiedMatrix;

        // material
        public Vector3 MtrlBase = Vector3.One3, MtrlDiffuse = Vector3.One3, MtrlEmissive, MtrlSpecular, MtrlAmbient;
        public float MtrlAlpha = 1, MtrlOpacity = 1, MtrlGloss, MtrlRoughness;
        public float MtrlShadowDiffuse, MtrlShadowSpecular, MtrlShadowAmbient;
        public float MtrlShadowAlpha;
        public LightingModel LightingModel;
        public byte LightingModelFlags;
        public TextureHandle LightingModelTex0, LightingModelTex1;
        public bool TwoSidedLighting, LightEnable, SpecularEnable, NormalizeNormals, Dx9Attenuation;
        public uint AmbientColor;
        public VertexColorMode VertexColorMode;
        public ShadeMode ShadeMode = ShadeMode.Gouraud;

        // rasterizer, depth, blending
        public CullMode CullMode = CullMode.CCW;
        public FillMode FillMode = FillMode.Solid;
        public bool MultisampleEnable = true, DitherEnable, LineLastPixel, LineAntialiasing, RasterDX9, FrustumCullEnable = true;
        public bool DepthTestEnable = true, DepthWriteEnable = true;
        public CompareFunc DepthTestFunc = CompareFunc.LessEqual;
        public float DepthBias, DepthSlopeScaleBias, DepthBiasClamp;
        public bool Dx11StyleDepthBias;
        public bool AlphaTestEnable;
        public CompareFunc AlphaTestFunc = CompareFunc.Always;
        public byte AlphaTestRef;
        public bool BlendEnable, BlendSeparate;
        public Blending BlendColor, BlendAlpha;
        /// <summary>
        /// All four bytes set, so the constant blend factor starts as full white with full alpha.
        /// </summary>
        public uint BlendFactor = 0xFFFFFFFF;
        /// <summary>
        /// One bit per colour channel; 0xF writes all four channels.
        /// </summary>
        public byte ColorWriteEnable = 0xF;
        public bool HdrEnable, WriteNormals = true;
        public int GBufferRender;

        // stencil
        public bool StencilEnable, StencilTwoSidedEnable;
        public byte StencilRef, StencilMask = 0xFF, StencilWriteMask = 0xFF;
        public StencilOp StencilPass, StencilFail, StencilZFail, StencilCcwPass, StencilCcwFail, StencilCcwZFail;
        public CompareFunc StencilFunc = CompareFunc.Always, StencilCcwFunc = CompareFunc.Always;

        // shaders
        public ShaderControlMode ShaderControl;
        public SpecialShaderMode SpecialShader;
        public uint EffectMode, PatchConst;
        public bool SimpleShadowCasterShader, VertexSkinning;
        public InstanceMatrixMode InstanceMatrix;
        public bool InstanceColor;
        public ReplayFilter ReplayFilterMask, ReplayFilterValue;
        public uint StageFactor;

        // clipping and shadows
        public byte ClipPlaneMask;
        public byte ClipPlaneCount;
        public bool ReceiveShadows, GlobalShadowFade;
        public FogPara Fog;
        public GroundFogPara GroundFog;

        // points, sprites, thick lines
        public float PointSize = 1, PointSizeMin, PointSizeMax = 64, PointScaleA = 1, PointScaleB, PointScaleC;
        public bool PointScaleEnable, PointSpriteEnable;
        public PointSpriteFlags PointSpriteFlags;
        public PointSpriteFlags2 PointSpriteFlags2;
        public PointSpriteBillboard PointSpriteBillboard;
        public PointSpriteAlign PointSpriteAlign;
        public float PointSpriteScale = 1, PointSpriteAspect = 1, PointSpriteOffsetX, PointSpriteOffsetY, PointSpriteZNearFadeout, PointSpriteRotation;
        public ThickLineFlags ThickLineFlags;
        public ThickLineFlags2 ThickLineFlags2;
        /// <summary>
        /// This field is private and is read and written whole through GetThickLinePara and
        /// SetThickLinePara.
        /// </summary>
        ThickLinePara thickLine;

        // vertex effects, hatching, cel shading, displacement
        public VertexPerlinEnum VertexPerlin;
        public float VertexPerlinAnimate, VertexPerlinAmount, VertexPerlinBias, VertexPerlinFalloff, VertexPerlinScaleUv;
        public VertexCosineEnum VertexCosine;
        public Vector3 VertexCosineFreq, VertexCosineAmount;
        public float VertexCosineScale, VertexCosineAnimate;
        public HatchFlagEnum HatchFlags;
        public TextureHandle HatchTex0, HatchTex1;
        public Vector4 HatchPara0, HatchPara1;
        public int HatchSteps;
        public float HatchTriplanarPower, HatchMipmapBias;
        public CelFlagEnum CelFlags;
        public TextureHandle CelTex;
        public float DisplacementAmount, DisplacementBias;
        public Vector2 TileSize, MapSize;

        // fonts
        public AdvancedFontMode FontMode;
        public bool FontDisableTextures, FontTexInstance;
        public float FontShaderSub, FontShaderMul, FontShaderWidth, FontShaderPower = 1, FontShaderSteepness;
        public float FontTexScale = 1, FontTexOriginX, FontTexOriginY;

        // texture stages, lights, clip planes, extra shader constants
        readonly TextureHandle[] textures = new TextureHandle[MaxStages];
        readonly SamplerPara[] samplers = new SamplerPara[MaxStages];
        readonly TexturePara[] stages = new TexturePara[MaxStages];
        readonly LegacyTexturePara[] legacyStages = new LegacyTexturePara[MaxStages];
        readonly Matrix44[] texMatrices = new Matrix44[MaxStages];
        readonly Vector4[] stageColors = new Vector4[MaxStages];
        /// <summary>
        /// Seven floats per stage, indexed by the SetStage* setters: 0 opacity, 1 triplanar power,
        /// 2 max roughness, 3 roughness scale, 4 shader mipmap LOD bias, 5 flipbook speed, 6
        /// flipbook offset.
        /// </summary>
        readonly float[,] stageValues = new float[MaxStages, 7];
        readonly LightPara[] lights = new LightPara[MaxLights];
        readonly bool[] lightOn = new bool[MaxLights];
        readonly Vector4[] clipPlanes = new Vector4[MaxClipPlanes];
        StencilPara stencil;
        MaterialPara material;
        ExtraShaderPara extra;
        /// <summary>
        /// Raw bytes of the extra shader constants, 16 bytes per constant. It is null until the
        /// first SetExtraPara, grows there and can only shrink in RestoreExtra.
        /// </summary>
        byte[] extraData;
        Matrix44A? designEyepoint;
        /// <summary>
        /// GetPrivateIntPtr allocates this lazily and Destroy frees it. UpdateFrom never copies it,
        /// so each state keeps its own handle.
        /// </summary>
        GCHandle self;

        /// <summary>
        /// Clear builds a defaults instance through the private constructor, which does not call
        /// Clear again, so construction does not recurse.
        /// </summary>
        public GfxState() { Clear(GfxStatePreset.Reset); }

        /// <summary>The vertex format this state's shaders need; None lets each geometry's own format stand.</summary>
        public VertexFormat RequiredVertexFormat { get { return VertexFormat.None; } }

        /// <summary>The state the renderer last took through Set().</summary>
        public static GfxState Current { get; private set; }

        /// <summary>Hands the state to the renderer for the next draws.</summary>
        public void Set() { Current = this; }

        /// <summary>Resets the state to a preset: Reset/Standard for 3D drawing, Blit for 2D copies (no depth, no culling).</summary>
        public void Clear(GfxStatePreset preset = GfxStatePreset.Reset)
        {
            // The private constructor runs only the field initializers, so d holds the declared
            // defaults. With preset None, d is null and the scalar settings stay as they are,
            // while the stage arrays and light flags below are still reset.
            GfxState d = preset == GfxStatePreset.None ? null : new GfxState(true);
            // UpdateFrom skips readonly fields, which is why the stage arrays are reset by this
            // loop instead. It also overwrites stencil, material, extra, thickLine and
            // designEyepoint, and extraData becomes null.
            if (d != null) UpdateFrom(d);
            for (int i = 0; i < MaxStages; i++)
            {
                textures[i] = TextureHandle.Null;
                samplers[i].Init();
                stages[i] = default(TexturePara);
                legacyStages[i] = default(LegacyTexturePara);
                texMatrices[i] = Matrix44.Identity;
                stageColors[i] = default(Vector4);
                for (int k = 0; k < 7; k++) stageValues[i, k] = 0;
            }
            for (int i = 0; i < MaxLights; i++) lightOn[i] = false;
            // The Blit changes are applied after the defaults. Every preset other than None and
            // Blit ends with the plain defaults.
            if (preset == GfxStatePreset.Blit)
            {
                DepthTestEnable = DepthWriteEnable = false;
                CullMode = CullMode.None;
                LightEnable = false;
            }
        }

        /// <summary>
        /// Leaves every field at its initializer value. Arrays are allocated, but samplers are not
        /// Init()ed and no preset is applied.
        /// </summary>
        GfxState(bool defaults) { }

        /// <summary>Takes over every value of another state (not its texture stages).</summary>
        public void UpdateFrom(GfxState o)
        {
            // The handle is saved before the copy and put back afterwards, so this object never
            // picks up the other state's GCHandle. Sharing one would let one state's Destroy free
            // the other's handle.
            GCHandle keep = self;
            foreach (var f in typeof(GfxState).GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
            {
                // Every readonly field is skipped. Besides the texture stages, that covers the
                // light parameters, the light on flags and the clip plane equations, which all
                // stay this object's own. Static fields such as Current are not touched, because
                // only instance fields are enumerated.
                if (f.IsInitOnly || f.Name == "self") continue;
                object v = f.GetValue(o);
                // Struct fields come back from GetValue as boxed copies, so they are copied by
                // value. The byte[] is cloned, so the two states do not share and resize one
                // constant buffer.
                f.SetValue(this, v is byte[] ? ((byte[])v).Clone() : v);
            }
            self = keep;
        }

        public void Destroy()
        {
            // Freeing the handle makes pointers from earlier GetPrivateIntPtr calls stale. Current
            // is cleared so it no longer points to a destroyed state.
            if (self.IsAllocated) self.Free();
            if (Current == this) Current = null;
        }

        /// <summary>A handle the renderer (and effects) can hold for this state.</summary>
        public IntPtr GetPrivateIntPtr()
        {
            // The handle is allocated on the first call only, so repeated calls return the same
            // pointer. It is a normal handle, not a pinned one, and it keeps this object alive
            // until Destroy.
            if (!self.IsAllocated) self = GCHandle.Alloc(this);
            return GCHandle.ToIntPtr(self);
        }

        public bool IsCustomShader() { return SpecialShader == SpecialShaderMode.Custom || SpecialShader == SpecialShaderMode.Shader; }

        // ---- transforms ----

        public void SetMs2Ws(Slim.Matrix m) { SetMs2Ws(ref m); }
        public void SetMs2Ws(ref Slim.Matrix m) { MtxMs2Ws = Matrix44A.FromSlim(ref m); }
        public void SetMs2Ws(ref Matrix44A m) { MtxMs2Ws = m; }
        public void SetWs2Cs(ref Slim.Matrix m) { MtxWs2Cs = MtxWs2Cs0 = MtxWs2Cs1 = Matrix44A.FromSlim(ref m); }
        public void SetWs2Cs(ref Matrix44A m) { MtxWs2Cs = MtxWs2Cs0 = MtxWs2Cs1 = m; }
        public void SetCs2Ss(ref Slim.Matrix m) { MtxCs2Ss = MtxCs2Ss0 = MtxCs2Ss1 = Matrix44.FromSlim(ref m); }
        public void SetCs2Ss(ref Matrix44 m) { MtxCs2Ss = MtxCs2Ss0 = MtxCs2Ss1 = m; }

        /// <summary>The transform from the left eye's camera space to the right eye's.</summary>
        public Matrix44A GetLeft2RightEyeMatrix()
        {
            // Inverting the left eye's world-to-camera transform gives a way back from left camera
            // space to world space. Combining that with the right eye's matrix then takes the
            // result into right camera space.
            Matrix44A inv = MtxWs2Cs0.Invert();
            return Matrix44A.Mul(ref inv, ref MtxWs2Cs1);
        }

        public void SetDesignEyepoint(Matrix44A? eyepoint) { designEyepoint = eyepoint; }

        // ---- material, lights, stencil, clip planes ----

        public void SetMtrl(ref MaterialPara m)
        {
            material = m;
            // Only these fields mirror the material. Power becomes MtrlGloss. MtrlOpacity,
            // MtrlRoughness and the shadow material values keep their old values.
            MtrlDiffuse = m.Diffuse; MtrlSpecular = m.Specular; MtrlAmbient = m.Ambient; MtrlEmissive = m.Emissive; MtrlBase = m.Base;
            MtrlGloss = m.Power; MtrlAlpha = m.Alpha;
        }

        public void SetLight(int index, ref LightPara light)
        {
            // An index outside 0..7 is ignored. Setting a light also switches it on.
            if (index < 0 || index >= MaxLights) return;
            lights[index] = light;
            lightOn[index] = true;
        }

        public void DisableLight(int index)
        {
            // Only the on flag is cleared. The light's parameters stay stored, so a later SetLight
            // replaces them.
            if (index >= 0 && index < MaxLights) lightOn[index] = false;
        }

        public void SetStencil(ref StencilPara p)
        {
            stencil = p;
            // Any nonzero Enable or TwoSidedEnable byte counts as on. The struct is kept whole,
            // and its values are also spread into the public stencil fields.
            StencilEnable = p.Enable != 0; StencilTwoSidedEnable = p.TwoSidedEnable != 0;
            StencilRef = p.Ref; StencilMask = p.Mask; StencilWriteMask = p.WriteMask;
            StencilFail = p.Fail; StencilZFail = p.ZFail; StencilPass = p.Pass; StencilFunc = p.Func;
            StencilCcwFail = p.CcwFail; StencilCcwZFail = p.CcwZFail; StencilCcwPass = p.CcwPass; StencilCcwFunc = p.CcwFunc;
        }

        /// <summary>Sets clip plane index (as a plane equation) and enables it.</summary>
        public void SetClipPlane(int index, ref Vector4 plane)
        {
            if (index < 0 || index >= MaxClipPlanes) return;
            clipPlanes[index] = plane;
            // For example, SetClipPlane(3) sets bit 0x08 and raises ClipPlaneCount to 4 if it was
            // lower. The count follows the highest index set and never drops here; only Clear with
            // a preset resets the mask and count.
            ClipPlaneMask |= (byte)(1 << index);
            if (ClipPlaneCount <= index) ClipPlaneCount = (byte)(index + 1);
        }

        public void GetThickLinePara(ref ThickLinePara p) { p = thickLine; }
        public void SetThickLinePara(ref ThickLinePara p) { thickLine = p; }

        // ---- replay filter ----

        /// <summary>Changes the replay filter: Add/AddOnly set bits in mask and value, Remove clears them from the
        /// value, SetEverything makes the bits the whole value and mask.</summary>
        public void ChangeReplayFilter(ReplayFilter bits, ReplayFilterChange change)
        {
            // The checks run in this order, so SetEverything wins over Remove, and Remove wins
            // over Add. For example, with mask and value both 0b0001, Remove 0b0011 gives mask
            // 0b0011 and value 0: the removed bits stay in the mask as bits that must be clear.
            if ((change & ReplayFilterChange.SetEverything) != 0) { ReplayFilterMask = ReplayFilterValue = bits; return; }
            if ((change & ReplayFilterChange.Remove) != 0) { ReplayFilterMask |= bits; ReplayFilterValue &= ~bits; return; }
            if ((change & (ReplayFilterChange.Add | ReplayFilterChange.AddOnly)) != 0) { ReplayFilterMask |= bits; ReplayFilterValue |= bits; }
        }

        public void CopyReplayFilter(GfxState o)
        {
            ReplayFilterMask = o.ReplayFilterMask;
            ReplayFilterValue = o.ReplayFilterValue;
        }

        // ---- texture stages ----

        public void SetTexture(int stage, TextureHandle texture) { if (Ok(stage)) textures[stage] = texture; }
        /// <summary>
        /// Out-of-range stages read as TextureHandle.Null instead of throwing.
        /// </summary>
        public TextureHandle GetTexture(int stage) { return Ok(stage) ? textures[stage] : TextureHandle.Null; }
        public void SetSampler(int stage, ref SamplerPara p) { if (Ok(stage)) samplers[stage] = p; }
        public void GetSampler(int stage, ref SamplerPara p) { if (Ok(stage)) p = samplers[stage]; }
        public void SetSamMinFilter(int stage, TexFilter f) { if (Ok(stage)) samplers[stage].MinFilter = f; }
        public void SetSamMaxFilter(int stage, TexFilter f) { if (Ok(stage)) samplers[stage].MaxFilter = f; }
        public void SetSamMipFilter(int stage, TexFilter f) { if (Ok(stage)) samplers[stage].MipFilter = f; }
        /// <summary>
        /// The sampler keeps sRGB as a byte, 1 or 0.
        /// </summary>
        public void SetSamSrgb(int stage, bool srgb) { if (Ok(stage)) samplers[stage].Srgb = (byte)(srgb ? 1 : 0); }
        public void SetTextureStages(int stage, ref TexturePara p) { if (Ok(stage)) stages[stage] = p; }
        public void SetLegacyStages(int stage, ref LegacyTexturePara p) { if (Ok(stage)) legacyStages[stage] = p; }
        public void SetStageAlphaOp(int stage, LegacyTextureOp op) { if (Ok(stage)) legacyStages[stage].AlphaOp = op; }
        public void SetTexMatrix(int stage, ref Matrix44 m) { if (Ok(stage)) texMatrices[stage] = m; }
        public void SetStageColor(int stage, uint argb)
        {
            // The colour is unpacked as 0xAARRGGBB into 0..1 floats: red, green and blue in the
            // first three components, alpha last. For example, 0x80FF0000 gives (1, 0, 0, about
            // 0.502).
            if (Ok(stage)) stageColors[stage] = new Vector4(((argb >> 16) & 0xFF) / 255f, ((argb >> 8) & 0xFF) / 255f, (argb & 0xFF) / 255f, (argb >> 24) / 255f);
        }
        /// <summary>
        /// Only the colour is replaced; the stage's existing alpha (w) is carried over.
        /// </summary>
        public void SetStageColorF(int stage, Vector3 c) { if (Ok(stage)) stageColors[stage] = new Vector4(ref c, stageColors[stage].w); }
        public void SetStageOpacity(int stage, float v) { SetStageValue(stage, 0, v); }
        public void SetStageTriplanarPower(int stage, float v) { SetStageValue(stage, 1, v); }
        public void SetStageMaxRoughness(int stage, float v) { SetStageValue(stage, 2, v); }
        public void SetStageScaleRoughness(int stage, float v) { SetStageValue(stage, 3, v); }
        public void SetStageShaderMipmapLodBias(int stage, float v) { SetStageValue(stage, 4, v); }
        public void SetStageFlipbookSpeed(int stage, float v) { SetStageValue(stage, 5, v); }
        public void SetStageFlipbookOffset(int stage, float v) { SetStageValue(stage, 6, v); }

        /// <summary>
        /// which picks a column of stageValues. It is not range-checked; the setters above only
        /// pass 0 to 6.
        /// </summary>
        void SetStageValue(int stage, int which, float v) { if (Ok(stage)) stageValues[stage, which] = v; }

        static bool Ok(int stage) { return stage >= 0 && stage < MaxStages; }

        // ---- extra shader constants ----

        /// <summary>Copies count 16-byte constants into the extra constants, starting at constant first.</summary>
        public void SetExtraPara(void* data, int first, int count)
        {
            // first and count are measured in 16-byte constants. For example, first 2 and count 3
            // grow the buffer to at least 80 bytes and copy 48 bytes at offset 32. Array.Resize
            // zero-fills any gap, and the buffer never shrinks here.
            if (count <= 0 || first < 0) return;
            int end = (first + count) * 16;
            if (extraData == null || extraData.Length < end) Array.Resize(ref extraData, end);
            Marshal.Copy((IntPtr)data, extraData, first * 16, count * 16);
        }

        public void SetExtraPara<T>(T[] data, int first, int count) where T : unmanaged
        {
            // The unmanaged constraint is what allows fixed and sizeof(T). An empty array gives
            // zero bytes and returns before any copy.
            if (data == null) return;
            fixed (T* p = data)
            {
                // The copy is clamped to the array's real size. For example, a float[6] with count
                // 2 gives min(32, 24) = 24 bytes, so the last constant is written only in part.
                int bytes = Math.Min(count * 16, data.Length * sizeof(T));
                if (bytes <= 0 || first < 0) return;
                int end = first * 16 + bytes;
                if (extraData == null || extraData.Length < end) Array.Resize(ref extraData, end);
                Marshal.Copy((IntPtr)p, extraData, first * 16, bytes);
            }
        }

        /// <summary>
        /// Count is derived from the buffer length in whole constants. It overwrites whatever count
        /// the saved struct held.
        /// </summary>
        public void SaveExtra(ref ExtraShaderPara p) { p = extra; p.Count = extraData != null ? extraData.Length / 16 : 0; }
        public void RestoreExtra(ref ExtraShaderPara p)
        {
            extra = p;
            // Restoring only truncates to the saved count; it never grows the buffer. For example,
            // after a save at 4 constants (64 bytes), later writes up to 6 constants are cut back
            // to 64 bytes.
            if (extraData != null && p.Count * 16 < extraData.Length) Array.Resize(ref extraData, p.Count * 16);
        }

        // ---- VR controllers (the stand-in renderer has no VR runtime, so no controller models) ----

        public static int OpenVrControllerBeginRender(uint fourCC, int index, uint flags, uint mask) { return 0; }
        public static void OpenVrControllerEndRender() { }
        /// <summary>
        /// BeginRender always returns 0. End and RenderSubset do nothing, so no controller geometry
        /// is ever drawn.
        /// </summary>
        public void OpenVrControllerRenderSubset(int subset, uint flags) { }
    }
}
