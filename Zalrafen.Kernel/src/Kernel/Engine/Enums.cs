// The engine's enums: the values the kernel's code puts into the renderer's parameter and state
// blocks (GfxState, IppState, GeometryPara, TexturePara, ...). Members are the ones the kernel names.
using System;

namespace Zalrafen.Kernel.Engine
{
    /// <summary>
    /// Not [Flags], yet AlphaReplicate (32) is ORed onto an argument. The arguments 0 to 4 all lie
    /// below 32, so Texture | AlphaReplicate is 33, and taking 32 away gives back Texture (1).
    /// Without [Flags], ToString of 33 prints "33" rather than member names.
    /// </summary>
    public enum LegacyTextureArg
    {
        None = 0,
        Texture = 1,
        Current = 2,
        Diffuse = 3,
        TFactor = 4,
        /// <summary>Modifier ORed onto an argument: its alpha goes to all channels.</summary>
        AlphaReplicate = 32,
    }

    /// <summary>
    /// A field left at its default holds None (0), which is neither Keep (1) nor Replace (2), so a
    /// switch over it needs a branch for 0.
    /// </summary>
    public enum StencilOp
    {
        None = 0,
        Keep = 1,
        Replace = 2,
    }

    /// <summary>
    /// One filter per field, 0 to 5, not bits. Each number is written out, so reordering the
    /// members leaves the numbers already stored in parameter blocks unchanged.
    /// </summary>
    public enum TexFilter
    {
        None = 0,
        Linear = 1,
        Nearest = 2,
        Anisotropic = 3,
        Point = 4,
        Smooth = 5,
    }

    /// <summary>
    /// Clamp (1) and ClampToEdge (8) are separate numbers, and so are Wrap (3) and Repeat (7). A
    /// comparison against one member of either pair does not match the other.
    /// </summary>
    public enum TexAddress
    {
        None = 0,
        Clamp = 1,
        Border = 2,
        Wrap = 3,
        ForceLong = 4,
        Mirror = 5,
        MirrorOnce = 6,
        Repeat = 7,
        ClampToEdge = 8,
    }

    /// <summary>
    /// An operation field holds exactly one of 0 to 7. There is no modifier bit here like
    /// LegacyTextureArg's AlphaReplicate.
    /// </summary>
    public enum LegacyTextureOp
    {
        None = 0,
        Modulate = 1,
        SelectArg1 = 2,
        Disable = 3,
        Multiply = 4,
        Add = 5,
        AddSmooth = 6,
        BlendTextureAlpha = 7,
    }

    /// <summary>
    /// Fifteen distinct values, 0 to 14. Spellings that read alike are different numbers: LessEqual
    /// is 1, LEqual 4 and Less_Equals 13, while Greater_Equals is 11 and GreaterEqual 14. A switch
    /// or an equality test matches only the exact number it names.
    /// </summary>
    public enum CompareFunc
    {
        None = 0,
        LessEqual = 1,
        NotEqual = 2,
        Greater = 3,
        LEqual = 4,
        Unchanged = 5,
        Inherit = 6,
        Always = 7,
        Never = 8,
        Other = 9,
        Equal = 10,
        Greater_Equals = 11,
        Less = 12,
        Less_Equals = 13,
        GreaterEqual = 14,
    }

    /// <summary>
    /// Sixty-eight names numbered 0 to 67, each its own number. Names that look alike, such as
    /// ARGB8888 (1), A8R8G8B8 (2) and D3DFMT_A8R8G8B8 (65), stay distinct values. An unset field
    /// reads as None (0), not as Invalid (24).
    /// </summary>
    public enum PixelFormat
    {
        None = 0,
        ARGB8888 = 1,
        A8R8G8B8 = 2,
        Pixel32bppBgra = 3,
        Pixel48bppBgr = 4,
        Pixel64bppBgra = 5,
        Pixel32bppCmyk = 6,
        Pixel24bppBgr = 7,
        Format64bppArgb = 8,
        Format64bppPArgb = 9,
        Format32bppArgb = 10,
        Format48bppRgb = 11,
        Format24bppRgb = 12,
        R8G8B8A8 = 13,
        HdrAlpha8 = 14,
        BGRA8 = 15,
        A = 16,
        R16F = 17,
        A8 = 18,
        A8L8 = 19,
        Format32bppPArgb = 20,
        R32G32B32F = 21,
        R8G8B8A8Uint = 22,
        SA8L8 = 23,
        Invalid = 24,
        ARGBF = 25,
        Bpp1010102 = 26,
        Bpp64 = 27,
        Bpp161616 = 28,
        Integer8 = 29,
        Srgb8 = 30,
        Integer10 = 31,
        Srgb10 = 32,
        Integer12 = 33,
        Srgb12 = 34,
        Integer16 = 35,
        Format16bppArgb1555 = 36,
        Alpha = 37,
        PAlpha = 38,
        RGBA128Float = 39,
        RGBA32 = 40,
        Pixel32bppBgr = 41,
        U10V10W10A2_Uint = 42,
        Short4_SNorm = 43,
        Short4_UNorm = 44,
        Alpha8 = 45,
        Color8 = 46,
        R32F = 47,
        G16R16F = 48,
        G32R32F = 49,
        A16B16G16R16F = 50,
        A32B32G32R32F = 51,
        D24X8 = 52,
        ARGB8 = 53,
        Argb8 = 54,
        Argb16 = 55,
        Argb32 = 56,
        R16G16B16A16F = 57,
        Pixel_32_BGRA = 58,
        Pixel_32_f_R11G11B10 = 59,
        Pixel_64_f_RGBA = 60,
        R10G10B10A2 = 61,
        A16B16G16R16_F = 62,
        A32B32G32R32_F = 63,
        Float32 = 64,
        D3DFMT_A8R8G8B8 = 65,
        D3DFMT_A16B16G16R16F = 66,
        D3DFMT_A32B32G32R32F = 67,
    }

    /// <summary>
    /// Values 0 to 23, each distinct. SetHint below returns only SRGB (4), Linear (6), ForceLinear
    /// (7) or Disable (2), or else passes the caller's value through. None (0) and none (12) differ
    /// only in case and are separate numbers, as are SRGB (4) and Srgb (11).
    /// </summary>
    public enum GammaEnum
    {
        None = 0,
        Default = 1,
        Disable = 2,
        Force = 3,
        SRGB = 4,
        Unknown = 5,
        Linear = 6,
        ForceLinear = 7,
        Normal = 8,
        Height = 9,
        Lin = 10,
        Srgb = 11,
        none = 12,
        Gamma2_2 = 13,
        Gamma1_0 = 14,
        Auto = 15,
        XXX_NO_GAMMA_XXX = 16,
        NextPass = 17,
        E_SRGB = 18,
        E_OFF = 19,
        Enabled = 20,
        GammaSRgbSlow = 21,
        GammaLinear = 22,
        Rec709 = 23,
    }

    /// <summary>
    /// Every member after None is a single bit, 1L &lt;&lt; 0 through 1L &lt;&lt; 45, so flags
    /// combine with | and are tested with &amp;. The long type and the 1L literal let bits 31 to 45
    /// exist, since an int shift count wraps at 32. Example: Cube | MipMap is 64 | 65536 = 65600.
    /// </summary>
    [Flags]
    public enum CreateTextureFlag : long
    {
        None = 0,
        Streaming = 1L << 0,
        Readable = 1L << 1,
        Visible = 1L << 2,
        TexClearHeap = 1L << 3,
        TexIsCubemap = 1L << 4,
        SkipVLogResMgr = 1L << 5,
        Cube = 1L << 6,
        Dynamic = 1L << 7,
        NoStreaming = 1L << 8,
        Cubemap = 1L << 9,
        Volume = 1L << 10,
        Texture2DArray = 1L << 11,
        RenderTargetColor = 1L << 12,
        AllowInterop = 1L << 13,
        ShaderResource = 1L << 14,
        RenderTargetDepthStencil = 1L << 15,
        MipMap = 1L << 16,
        RenderTarget = 1L << 17,
        RenderSys = 1L << 18,
        NeverDispose = 1L << 19,
        GenerateMipMap = 1L << 20,
        DepthStencil = 1L << 21,
        NoAutoMipmaps = 1L << 22,
        LikeCubemap = 1L << 23,
        E_RESOURCE = 1L << 24,
        E_WRITEABLE = 1L << 25,
        E_READABLE = 1L << 26,
        PoolDefault = 1L << 27,
        CreateRenderTarget = 1L << 28,
        UsageFixed = 1L << 29,
        Usage8Bit = 1L << 30,
        NoMipMaps = 1L << 31,
        RenderTargetMipMapping = 1L << 32,
        CubeTexture = 1L << 33,
        Label = 1L << 34,
        DynamicRenderTarget = 1L << 35,
        Autogenerate = 1L << 36,
        ClampU = 1L << 37,
        ClampV = 1L << 38,
        Relative = 1L << 39,
        GenerateMipMaps = 1L << 40,
        CPURead = 1L << 41,
        GPURenderTarget = 1L << 42,
        LinearSampling = 1L << 43,
        ClampX = 1L << 44,
        ClampY = 1L << 45,
    }

    /// <summary>
    /// Members are shifted bits on a long, combined with | to describe a vertex layout. For
    /// example, Position | Normal | TexCoord0 is 16 | 64 | 128 = 208.
    /// </summary>
    [Flags]
    public enum VertexFormat : long
    {
        None = 0,
        Custom0 = 1L << 0,
        Xyzrhw = 1L << 1,
        PositionNormalTexturedV1 = 1L << 2,
        BlendColorFactor = 1L << 3,
        Position = 1L << 4,
        _1TNF = 1L << 5,
        Normal = 1L << 6,
        TexCoord0 = 1L << 7,
        Color = 1L << 8,
        Wedge = 1L << 9,
        UserBlock0 = 1L << 10,
        InstanceColor = 1L << 11,
        InstanceTransform = 1L << 12,
        GPosNormTex1 = 1L << 13,
        PositionNormalTexture0 = 1L << 14,
        PositionNormalColorTexture0 = 1L << 15,
        InstMatrix = 1L << 16,
        InstColor = 1L << 17,
        InstUV = 1L << 18,
        VertexP3 = 1L << 19,
        InstColRGB = 1L << 20,
        InstX = 1L << 21,
        InstY = 1L << 22,
        InstZ = 1L << 23,
        XYZ_Diffuse = 1L << 24,
        PositionTextured = 1L << 25,
        PositionNormalTextured = 1L << 26,
        Vertex3D = 1L << 27,
        PositionNormal = 1L << 28,
        Auto = 1L << 29,
        JointIndexMask = 1L << 30,
        JointWeightMask = 1L << 31,
        XYZ = 1L << 32,
        IndexShort = 1L << 33,
        F33_VERTEX = 1L << 34,
        F31D_INDEXCOLOR = 1L << 35,
        PNT4 = 1L << 36,
        PT4 = 1L << 37,
        Texture1 = 1L << 38,
        Position2 = 1L << 39,
        TexcoordSet0 = 1L << 40,
        PT = 1L << 41,
        Minimum = 1L << 42,
        VertexPNBT = 1L << 43,
        PandN = 1L << 44,
        Unknown = 1L << 45,
        UInt32 = 1L << 46,
        Integer = 1L << 47,
        VertexPC = 1L << 48,
        PositionNormalColorTextured = 1L << 49,
        PNBT = 1L << 50,
        UVW_PosNor = 1L << 51,
        Tangent = 1L << 52,
        PNTB = 1L << 53,
        PrimaryUV = 1L << 54,
        Binormal = 1L << 55,
        PositionNormalBinormalTangent = 1L << 56,
        Texture0 = 1L << 57,
        Format_PT = 1L << 58,
        Pos3 = 1L << 59,
        Tex0 = 1L << 60,
        Diffuse = 1L << 61,
        TexCoord1 = 1L << 62,
        UVTangent = 1L << 63,
        Xyz = 1L << 64,
        Tex1 = 1L << 65,
    }

    /// <summary>
    /// Bits on a long, so a mask can carry several blend names at once: SrcAlpha | DstInvAlpha is 8
    /// | 16 = 24. Because these are separate bits rather than one value, a test needs &amp; with
    /// the bit, not ==.
    /// </summary>
    [Flags]
    public enum Blending : long
    {
        None = 0,
        Src1Add = 1L << 0,
        Dst1One = 1L << 1,
        Src1One = 1L << 2,
        SrcAlpha = 1L << 3,
        DstInvAlpha = 1L << 4,
        SourceAlphaInvSourceAlpha = 1L << 5,
        SourceAlphaOne = 1L << 6,
        Source = 1L << 7,
        OneInvSourceAlpha = 1L << 8,
        Replace = 1L << 9,
        Mode = 1L << 10,
        Copy = 1L << 11,
        Alpha = 1L << 12,
        Add = 1L << 13,
        AddSmooth = 1L << 14,
        SubtractDest = 1L << 15,
        SubtractSource = 1L << 16,
        MultiplyLight = 1L << 17,
        MultiplyDouble = 1L << 18,
        AddSmoothNoChange = 1L << 19,
        StraightAlpha = 1L << 20,
        Inherit = 1L << 21,
        Std = 1L << 22,
        AlphaMul = 1L << 23,
        One = 1L << 24,
        InvSrcAlpha = 1L << 25,
        InvDestAlpha = 1L << 26,
        Needs = 1L << 27,
        DestAlpha = 1L << 28,
        Collapsed = 1L << 29,
        Opacity = 1L << 30,
        M = 1L << 31,
        Source_SrcAlpha = 1L << 32,
        Dest_InvSrcAlpha = 1L << 33,
        Op_Add = 1L << 34,
        Source_One = 1L << 35,
        Alpha_Mtrl = 1L << 36,
        AlphaSrcA = 1L << 37,
        Add_Mtrl = 1L << 38,
        BlendOneInvSrcAlpha = 1L << 39,
        BlendSrcAlphaInvSrcAlpha = 1L << 40,
        AlphaBlend = 1L << 41,
        Additive = 1L << 42,
        Overwrite = 1L << 43,
    }

    /// <summary>
    /// One value, 0 to 17, not a mask. Diffuse (8), DiffuseAlpha (12) and Multiply_DiffuseAlpha (2)
    /// are three separate numbers, as are VertexColor (16) and VertexCol (17).
    /// </summary>
    public enum VertexColorMode
    {
        None = 0,
        Mix_Diffuse = 1,
        Multiply_DiffuseAlpha = 2,
        Default = 3,
        Emissive = 4,
        Pre = 5,
        D3DMCS_COLOR1 = 6,
        D3DMCS_MATERIAL = 7,
        Diffuse = 8,
        Off = 9,
        Modulate = 10,
        Disable = 11,
        DiffuseAlpha = 12,
        DiffuseInMaterialKa = 13,
        Add = 14,
        All = 15,
        VertexColor = 16,
        VertexCol = 17,
    }

    /// <summary>
    /// A single value, 0 to 17. Texture2D (4), Dim2D (5), TwoD (6) and _2D (16) are four different
    /// numbers. ForceLong is 8 here but TexAddress.ForceLong is 4, so values can't be passed
    /// between the two enums by number.
    /// </summary>
    public enum TexType
    {
        None = 0,
        DistanceField = 1,
        Off = 2,
        StandardAlpha = 3,
        Texture2D = 4,
        Dim2D = 5,
        TwoD = 6,
        FiveD = 7,
        ForceLong = 8,
        V5Normal = 9,
        Color = 10,
        UvTex2D = 11,
        Texture = 12,
        FromTexcoord = 13,
        Alpha = 14,
        Pass1 = 15,
        _2D = 16,
        Cube = 17,
    }

    /// <summary>
    /// One operation, 0 to 48. The upper-case names are separate numbers from their mixed-case
    /// look-alikes: Add is 3 but ADD is 34, and Multiply is 2 but MULTIPLY is 35. AlphaReplicate
    /// (47) is a whole value here, unlike the ORed modifier bit in LegacyTextureArg.
    /// </summary>
    public enum TexOperation
    {
        None = 0,
        Replace = 1,
        Multiply = 2,
        Add = 3,
        Modulate = 4,
        ModulateAdd = 5,
        Default = 6,
        Overwrite = 7,
        MultiplyWithAlpha = 8,
        LinearDodge = 9,
        Subtract = 10,
        RSubtract = 11,
        Dark = 12,
        Light = 13,
        Screen = 14,
        ColorBurn = 15,
        LinearBurn = 16,
        Difference = 17,
        Exclusion = 18,
        ColorDodge = 19,
        Overlay = 20,
        HardLight = 21,
        VividLight = 22,
        LinearLight = 23,
        PinLight = 24,
        Lighness = 25,
        Desaturate = 26,
        RSubtractWithAlpha = 27,
        Expand = 28,
        OpRep = 29,
        Decal = 30,
        Write = 31,
        CommitAlpha = 32,
        DISABLE = 33,
        ADD = 34,
        MULTIPLY = 35,
        SELECT_ARG1 = 36,
        SUBSTRACT = 37,
        Mul = 38,
        Set = 39,
        Color = 40,
        Alpha = 41,
        Mix = 42,
        From = 43,
        Mov = 44,
        Sel2 = 45,
        ColorSel = 46,
        AlphaReplicate = 47,
        MulAlpha = 48,
    }

    /// <summary>
    /// Five sources, numbered 1 to 5. The numbering is not shared with TexUvSource, where 1 is
    /// Channel, not SourcevxPosition.
    /// </summary>
    public enum LegacyTexUvSource
    {
        None = 0,
        SourcevxPosition = 1,
        SourceCameraspacenormal = 2,
        SourceCameraspaceposition = 3,
        SourceCameraspacereflectionvector = 4,
        SourceSphereMapping = 5,
    }

    /// <summary>
    /// One value, 0 to 54, from the full list. The narrower enums further down (TexUvSourceIbl,
    /// TexUvSource2D, TexUvSource3D and the rest) each restart at 1, so a name shared with one of
    /// them carries a different number there. For example, SphericalSimple is 30 here, 1 in
    /// TexUvSource3D and 6 in TexUvSourceNoTransform.
    /// </summary>
    public enum TexUvSource
    {
        None = 0,
        Channel = 1,
        UV0 = 2,
        Default = 3,
        Iblalteza = 4,
        Iblnormals = 5,
        IbllatLongOriginal = 6,
        Iblreflect = 7,
        IbllatLongReflect = 8,
        IbllatLongAlteza = 9,
        Iblnormals2 = 10,
        IbllatLongOriginal2 = 11,
        IblreflectSample = 12,
        IbllatLongReflectSample = 13,
        Uv0 = 14,
        UvDefined = 15,
        IblModelSpace = 16,
        TexCoords0 = 17,
        Projection = 18,
        EnvironmentSpecular3 = 19,
        EnvironmentSpecular = 20,
        EnvironmentLatLongSpecular = 21,
        EnvironmentSpecular2 = 22,
        EnvironmentLatLongSpecular2 = 23,
        EnvironmentLatLongSpecular3 = 24,
        EnvironmentSpecular4 = 25,
        EnvironmentLatLongSpecular4 = 26,
        EnvironmentSpecular5 = 27,
        EnvironmentLatLongSpecular5 = 28,
        Auto = 29,
        SphericalSimple = 30,
        CameraNegY = 31,
        ProjectedWorldSpace1 = 32,
        ProjectedModelSpaceTri1 = 33,
        ProjectedModelSpaceIbl1 = 34,
        Flat = 35,
        TexAanchorZscreenXY = 36,
        ModelUv2D = 37,
        Owned = 38,
        UV = 39,
        NormalRemap = 40,
        ViewPosition = 41,
        Pass1 = 42,
        CameraSpaceReflection = 43,
        Nop = 44,
        VitualCoordinatesTextureSize = 45,
        VitualCoordinatesTextureSizeFlip = 46,
        VitualCoordinatesTextureSizeRot0 = 47,
        VitualCoordinatesTextureSizeRot1 = 48,
        VitualCoordinatesTextureSizeRot2 = 49,
        VitualCoordinatesTextureSizeV5 = 50,
        VitualCoordinatesTextureSizeFlipV5 = 51,
        VitualCoordinatesTextureSizeRot0V5 = 52,
        VitualCoordinatesTextureSizeRot1V5 = 53,
        VitualCoordinatesTextureSizeRot2V5 = 54,
    }

    /// <summary>
    /// Int bits 0 to 18, ORed together. All of them lie below bit 31, so int is wide enough, unlike
    /// the long enums above. BilinearBorder (64) and BilinearBorder_0 (65536) are separate bits.
    /// </summary>
    [Flags]
    public enum IppSamplerType
    {
        None = 0,
        BilinearTransparent = 1 << 0,
        WRAP = 1 << 1,
        FILTER_LINEAR = 1 << 2,
        Alpha = 1 << 3,
        InterpolatedStencilMixed = 1 << 4,
        TextureLinearBorder = 1 << 5,
        BilinearBorder = 1 << 6,
        TILE = 1 << 7,
        Horz_Parchwork = 1 << 8,
        SampleMode_Wrap = 1 << 9,
        SampleMode_Border0 = 1 << 10,
        RgbMono = 1 << 11,
        Linear = 1 << 12,
        ZeroBorder = 1 << 13,
        ClampToEdge = 1 << 14,
        ippLanczos = 1 << 15,
        BilinearBorder_0 = 1 << 16,
        Blit = 1 << 17,
        Nearest = 1 << 18,
    }

    /// <summary>
    /// Long bit flags, 0 to 42. Related choices are separate bits, such as NoIndices (2) and
    /// Indexed (4), or UseIndex16 (16384) and IndexLonger (1L &lt;&lt; 35). Nothing in the enum
    /// ties such pairs together, so a value may hold both.
    /// </summary>
    [Flags]
    public enum GeometryParaFlags : long
    {
        None = 0,
        VertexArraySeparate = 1L << 0,
        NoIndices = 1L << 1,
        Indexed = 1L << 2,
        Interleaved = 1L << 3,
        Write = 1L << 4,
        InstanceData = 1L << 5,
        AdvancedFont = 1L << 6,
        CacheInVB = 1L << 7,
        DynamicVertexBuffer = 1L << 8,
        StaticIndexBuffer = 1L << 9,
        Initial = 1L << 10,
        FlipUVs = 1L << 11,
        NormalsGenerate = 1L << 12,
        SourceGenerate = 1L << 13,
        UseIndex16 = 1L << 14,
        VertexP = 1L << 15,
        Readable = 1L << 16,
        Vertices1 = 1L << 17,
        Subsets1 = 1L << 18,
        SkipStateUpdate = 1L << 19,
        CalculateBoundingBox = 1L << 20,
        CalculateBoundingSphere = 1L << 21,
        InlineData = 1L << 22,
        Position = 1L << 23,
        Normal = 1L << 24,
        Tangent = 1L << 25,
        TexCoordSet0 = 1L << 26,
        SubsetNames = 1L << 27,
        SubsetInclude = 1L << 28,
        GenerateBoundingBox = 1L << 29,
        UVFromPosXY = 1L << 30,
        BBCPrecalc = 1L << 31,
        ComputeBoundingVolume = 1L << 32,
        ComputeSubsetBoundingVolume = 1L << 33,
        CacheNoneShort = 1L << 34,
        IndexLonger = 1L << 35,
        VertexLegacy = 1L << 36,
        PositionLegacy = 1L << 37,
        ShouldCacheVertexOfMesh = 1L << 38,
        ShouldCacheIndexOfMesh = 1L << 39,
        UseNormals = 1L << 40,
        UseVertexColor = 1L << 41,
        UseTexture0 = 1L << 42,
    }

    /// <summary>
    /// Long bit flags, tested with &amp;. For example, Diffuse | Specular is 16 | 32 = 48.
    /// </summary>
    [Flags]
    public enum TexTarget : long
    {
        None = 0,
        Alpha = 1L << 0,
        AmbientDiffuse = 1L << 1,
        Roughness = 1L << 2,
        Metallic = 1L << 3,
        Diffuse = 1L << 4,
        Specular = 1L << 5,
        Emissive = 1L << 6,
        Texture = 1L << 7,
        Both = 1L << 8,
        RGB = 1L << 9,
        Current = 1L << 10,
        Off = 1L << 11,
        Base = 1L << 12,
        Emission = 1L << 13,
        Ambient = 1L << 14,
        Premultiplied = 1L << 15,
        Gloss = 1L << 16,
        Opacity = 1L << 17,
        Mask1 = 1L << 18,
        Mask2 = 1L << 19,
        DiffuseLight = 1L << 20,
        SpecularLight = 1L << 21,
        DistortionBias = 1L << 22,
        Distortion = 1L << 23,
        Bump = 1L << 24,
        Gray = 1L << 25,
        TargetColor = 1L << 26,
        TargetAlpha = 1L << 27,
        Zero = 1L << 28,
        PremulAlpha = 1L << 29,
        TextureAlpha = 1L << 30,
        IBL = 1L << 31,
        IBLBounce = 1L << 32,
        Emsv = 1L << 33,
        Spec = 1L << 34,
        Diff = 1L << 35,
        Amb = 1L << 36,
        PMAlpha = 1L << 37,
        Opac = 1L << 38,
        Mask0 = 1L << 39,
        Norm = 1L << 40,
        DifL = 1L << 41,
        SpcL = 1L << 42,
        Rghn = 1L << 43,
        DstB = 1L << 44,
        DstN = 1L << 45,
        ColorIrradiance = 1L << 46,
        Disabled = 1L << 47,
        ColorReflection = 1L << 48,
        NormalMap = 1L << 49,
        Color = 1L << 50,
        CPri = 1L << 51,
        Reset_APrep = 1L << 52,
        CSpc = 1L << 53,
        CSpcEdge = 1L << 54,
        CEdge = 1L << 55,
        Normal = 1L << 56,
        AFill = 1L << 57,
        DispPrep = 1L << 58,
        TextureColor = 1L << 59,
        Unknown = 1L << 60,
        ResultColor = 1L << 61,
        ResultAlpha = 1L << 62,
        Height = 1L << 63,
        Black = 1L << 64,
        AmbientOcclusion = 1L << 65,
        Disable = 1L << 66,
        First = 1L << 67,
        Next = 1L << 68,
        TexResult = 1L << 69,
        Modulate = 1L << 70,
        Single = 1L << 71,
        Single1 = 1L << 72,
        Single3 = 1L << 73,
        /// <summary>
        /// All lists by name every member from Alpha through Modulate; Single, Single1 and Single3
        /// are not listed.
        /// </summary>
        All = Alpha | AmbientDiffuse | Roughness | Metallic | Diffuse | Specular | Emissive | Texture | Both | RGB | Current | Off | Base | Emission | Ambient | Premultiplied | Gloss | Opacity | Mask1 | Mask2 | DiffuseLight | SpecularLight | DistortionBias | Distortion | Bump | Gray | TargetColor | TargetAlpha | Zero | PremulAlpha | TextureAlpha | IBL | IBLBounce | Emsv | Spec | Diff | Amb | PMAlpha | Opac | Mask0 | Norm | DifL | SpcL | Rghn | DstB | DstN | ColorIrradiance | Disabled | ColorReflection | NormalMap | Color | CPri | Reset_APrep | CSpc | CSpcEdge | CEdge | Normal | AFill | DispPrep | TextureColor | Unknown | ResultColor | ResultAlpha | Height | Black | AmbientOcclusion | Disable | First | Next | TexResult | Modulate,
    }

    /// <summary>
    /// One mode, 0 to 20, with no bit layout. Shader (1) and Custom (2) therefore cannot share one
    /// field.
    /// </summary>
    public enum SpecialShaderMode
    {
        None = 0,
        Shader = 1,
        Custom = 2,
        GSS_NOISE_SPEC = 3,
        GSS_NOISE_POINT = 4,
        GSS_NONE = 5,
        GSS_BITMAP_BITMAP = 6,
        VS1_TransformGenerateNormalsPS2_Velvet = 7,
        Reflect3D = 8,
        VS1_TransformTextureGenerateCoordinatesFromPositionPS2_Edge = 9,
        Tex0_copy = 10,
        VS1_TransformTextureGenerateCoordinatesFromPositionPS2_Halftone = 11,
        VertexNoise = 12,
        CheapShiny = 13,
        SpecularOnTop = 14,
        EffectSDS = 15,
        Show_Alpha = 16,
        SeedCheck = 17,
        SolidColorMultiply = 18,
        VioBase = 19,
        VioAlt = 20,
    }

    /// <summary>
    /// Not [Flags], yet packed like flags: bits 0–3 hold one premultiplication value, bits 4–7 one
    /// gamma value, and bits 8–15 independent flags. Example: Premultiplied | Linear | Alpha is 2 |
    /// 0x20 | 0x200 = 0x222. Then &amp; PremulMask gives 2 and &amp; GammaMask gives 0x20, and the
    /// helper below decodes hints with these same masks.
    /// </summary>
    public enum GammaAndPremul
    {
        None = 0,
        /// <summary>
        /// Default and GAMMAANDPREMUL_AUTO are other names for 0, as is UnknownGamma further down.
        /// A zero hint leaves both fields at zero, and SetHint answers it with the caller's image
        /// gamma.
        /// </summary>
        Default = 0,
        GAMMAANDPREMUL_AUTO = 0,

        // premultiplication (one value of PremulMask)
        NonPreMul = 1, Premultiplied = 2, LinearsRGB = 3, PremultipliedLinearInput = 4, v1_PremultiplyLinear = 5,
        /// <summary>
        /// The premultiplication values stop at 7, inside PremulMask's 0xF, so they never reach bit
        /// 4, where the gamma field begins.
        /// </summary>
        AutoPreMultiplySRGB = 6, Premul_Override = 7,
        /// <summary>
        /// Premul is another name for Premultiplied (2), not an extra value.
        /// </summary>
        Premul = Premultiplied,
        /// <summary>
        /// 0xF selects the low four bits, so 0x222 &amp; PremulMask is 2 (Premultiplied).
        /// </summary>
        PremulMask = 0xF,

        // gamma (one value of GammaMask; 0 is unknown)
        UnknownGamma = 0,
        /// <summary>
        /// The gamma values are 1 to 4 shifted left by four: 0x10, 0x20, 0x30 and 0x40. SetHint
        /// compares the masked hint against exactly these four and treats any other gamma bits,
        /// 0x50 to 0xF0 included, as unknown.
        /// </summary>
        Gamma = 1 << 4, Linear = 2 << 4, ForceLinear = 3 << 4, NoGamma = 4 << 4,
        /// <summary>
        /// sRGB, SRGB and UseGamma all equal Gamma (0x10), and LinearGamma equals Linear (0x20).
        /// SetHint gives GammaEnum.SRGB for the first group whichever name the caller used.
        /// </summary>
        sRGB = Gamma, SRGB = Gamma, UseGamma = Gamma, LinearGamma = Linear,
        /// <summary>
        /// 0xF &lt;&lt; 4 is 0xF0, the gamma field. ANDing a hint with it discards the
        /// premultiplication value and the flags.
        /// </summary>
        GammaMask = 0xF << 4,

        // flags
        UseOwnFlags = 1 << 8, Alpha = 1 << 9, CreateNormalmap = 1 << 10, GlodDownSoftColorLinear = 1 << 11,
        /// <summary>
        /// The flags take bits 8 to 15, one bit each, above both masks. GetHint drops them: 0x222
        /// loses Alpha (0x200) and becomes 0x22.
        /// </summary>
        GlodDownSharpColorLinear = 1 << 12, Client = 1 << 13, Graphics = 1 << 14, Color = 1 << 15,
        /// <summary>
        /// NormalMap is CreateNormalmap's bit (0x400) under a second name.
        /// </summary>
        NormalMap = CreateNormalmap,
    }

    /// <summary>Turns a GammaAndPremul hint into the engine's gamma for texture creation.</summary>
    public static class GammaAndPremulHelper
    {
        /// <summary>The gamma and premultiplication part of a hint, without its flags.</summary>
        public static GammaAndPremul GetHint(GammaAndPremul hint)
        {
            // The mask is 0xF0 | 0xF = 0xFF, so both fields are kept and bits 8 and up are
            // dropped. Example: 0x222 (Premultiplied, Linear, Alpha) returns 0x22; a hint of 0
            // returns 0.
            return hint & (GammaAndPremul.GammaMask | GammaAndPremul.PremulMask);
        }

        /// <summary>The engine gamma the hint asks for; an unknown gamma gives imageGamma.</summary>
        public static GammaEnum SetHint(GammaAndPremul hint, GammaEnum imageGamma)
        {
            // Only the gamma field decides the result. The premultiplication value and flags are
            // masked off first, so a hint of 0x232 (Premultiplied | ForceLinear | Alpha) switches
            // on 0x30.
            switch (hint & GammaAndPremul.GammaMask) {
                // Gamma (0x10), and with it its aliases sRGB, SRGB and UseGamma, gives
                // GammaEnum.SRGB (4).
                case GammaAndPremul.Gamma: return GammaEnum.SRGB;
                case GammaAndPremul.Linear: return GammaEnum.Linear;
                case GammaAndPremul.ForceLinear: return GammaEnum.ForceLinear;
                // NoGamma (0x40) maps to Disable (2). The CreateTextureExPara overload applies
                // Disable even when the image's gamma is otherwise kept.
                case GammaAndPremul.NoGamma: return GammaEnum.Disable;
                // UnknownGamma (0) and any unnamed gamma such as 0x50 fall back to imageGamma
                // unchanged, so a zero hint never replaces what the image says.
                default: return imageGamma;
            }
        }

        /// <summary>
        /// Always overwrites para.Gamma with SetHint's result, which is imageGamma itself when the
        /// hint names no gamma. Only the hint's gamma field is read here; premultiplication and
        /// flags have no effect.
        /// </summary>
        public static void SetFlags(ref CreateTexturePara para, GammaAndPremul hint, GammaEnum imageGamma)
        {
            para.Gamma = SetHint(hint, imageGamma);
        }

        /// <summary>overrideImageGamma false: the image's own gamma stays unless the hint forces linear or none.</summary>
        public static void SetFlags(ref CreateTextureExPara para, GammaAndPremul hint, GammaEnum imageGamma, bool overrideImageGamma)
        {
            // g is the hint's gamma, or imageGamma when the hint names none.
            var g = SetHint(hint, imageGamma);
            // Example: hint Gamma (0x10), imageGamma Linear and overrideImageGamma false give g =
            // SRGB. SRGB is neither ForceLinear nor Disable, so para.Gamma stays Linear; with
            // override true it becomes SRGB. An unknown hint gamma yields imageGamma on both
            // branches.
            para.Gamma = overrideImageGamma || g == GammaEnum.ForceLinear || g == GammaEnum.Disable ? g : imageGamma;
        }
    }

    /// <summary>
    /// Long bit flags, 0 to 39; bits 32 and up need the long type. RankMask1, RankMask2, RankMask4
    /// and RankMask8 sit on consecutive bits 27 to 30, so together they span 0x78000000. The digits
    /// in their names are not their bit values.
    /// </summary>
    [Flags]
    public enum ReplayFilter : long
    {
        None = 0,
        UseWireframe = 1L << 0,
        Editor = 1L << 1,
        HighlightHint = 1L << 2,
        OtherModelB = 1L << 3,
        TagsAbsRankFilter = 1L << 4,
        TagRankDefault = 1L << 5,
        TagRankForeground = 1L << 6,
        TagRankGarbageMatte = 1L << 7,
        Not0 = 1L << 8,
        IsCachedParent = 1L << 9,
        UseCache = 1L << 10,
        CustomNode1 = 1L << 11,
        OnlyForeground = 1L << 12,
        OnlyCover = 1L << 13,
        Only2DStuff = 1L << 14,
        OnlyPassThru = 1L << 15,
        FrustumCulling = 1L << 16,
        DrawBase = 1L << 17,
        EffectMask = 1L << 18,
        CastShadow = 1L << 19,
        ShadowA = 1L << 20,
        ShadowB = 1L << 21,
        DelayClear = 1L << 22,
        DelayGarbageClear = 1L << 23,
        ShadowMap = 1L << 24,
        ShadowMapMask = 1L << 25,
        Color = 1L << 26,
        RankMask1 = 1L << 27,
        RankMask2 = 1L << 28,
        RankMask4 = 1L << 29,
        RankMask8 = 1L << 30,
        GroupMaskMirror = 1L << 31,
        AlwaysLoad = 1L << 32,
        Mask0 = 1L << 33,
        ContentA = 1L << 34,
        ContentB = 1L << 35,
        CubemapA = 1L << 36,
        CameraMatrix = 1L << 37,
        EyeParameters = 1L << 38,
        ViewportSize2 = 1L << 39,
    }

    /// <summary>
    /// Int bits 0 to 10, and All ORs all eleven to 0x7FF (2047). Default is bit 0 (1) here, not 0,
    /// so a zero mask is None and differs from Default.
    /// </summary>
    [Flags]
    public enum TexMask
    {
        None = 0,
        Default = 1 << 0,
        Rgb = 1 << 1,
        Off = 1 << 2,
        Alpha = 1 << 3,
        Mask1 = 1 << 4,
        Mask2 = 1 << 5,
        TextureAlpha = 1 << 6,
        Mask12 = 1 << 7,
        ComponentsRGB = 1 << 8,
        Disabled = 1 << 9,
        Red = 1 << 10,
        All = Default | Rgb | Off | Alpha | Mask1 | Mask2 | TextureAlpha | Mask12 | ComponentsRGB | Disabled | Red,
    }

    /// <summary>
    /// Bits 0 to 18. Off (512), Disable (65536) and None (0) are three different values. With
    /// [Flags], ToString of a combination lists each set name: Auto | Shader (18) prints "Auto,
    /// Shader".
    /// </summary>
    [Flags]
    public enum ShaderControlMode
    {
        None = 0,
        FixedIncludeXY = 1 << 0,
        Auto = 1 << 1,
        GSC_COMPILED = 1 << 2,
        GSC_MERGED = 1 << 3,
        Shader = 1 << 4,
        UseCurrent = 1 << 5,
        Full = 1 << 6,
        Enabled = 1 << 7,
        Simple1PPass = 1 << 8,
        Off = 1 << 9,
        AutonomousVertex = 1 << 10,
        Special = 1 << 11,
        Fixed = 1 << 12,
        Lighting = 1 << 13,
        Automatic = 1 << 14,
        VertexAndPixelShader = 1 << 15,
        Disable = 1 << 16,
        Legacy = 1 << 17,
        Texture = 1 << 18,
    }

    /// <summary>
    /// One value, 0 to 10, not flags. Off (2) and NoInstancing (5) are distinct, so a test for one
    /// does not catch the other.
    /// </summary>
    public enum InstanceMatrixMode
    {
        None = 0,
        Simple = 1,
        Off = 2,
        Ellipsoid = 3,
        Instance3x3 = 4,
        NoInstancing = 5,
        Multiply = 6,
        Replace = 7,
        InstanceMatrix = 8,
        Transform2 = 9,
        Transform1 = 10,
    }

    /// <summary>
    /// Int bits 0 to 11, freely combined. Normal (128) here has no numeric link to the Normal
    /// member of any other enum, since each enum numbers its own members.
    /// </summary>
    [Flags]
    public enum TexExtra
    {
        None = 0,
        TEXTURE_TEXTURE_1 = 1 << 0,
        OpacityDynamic = 1 << 1,
        TriplanarDynamic = 1 << 2,
        Amount = 1 << 3,
        LimitDynamicRange = 1 << 4,
        SampleChannel0AsIntensity = 1 << 5,
        CordRemap = 1 << 6,
        Normal = 1 << 7,
        ReciprocalW = 1 << 8,
        Additive = 1 << 9,
        DynIbl = 1 << 10,
        TriCube = 1 << 11,
    }

    /// <summary>
    /// RG (1) is the only named flag; every other bit has no name.
    /// </summary>
    [Flags]
    public enum TailUvBumpFlags
    {
        None = 0,
        RG = 1 << 0,
    }

    /// <summary>
    /// Solid is 1, Wireframe 3 and Points 4. Unspecified (2) and None (0) are both named values,
    /// and a default-initialized field holds None.
    /// </summary>
    public enum FillMode
    {
        None = 0,
        Solid = 1,
        Unspecified = 2,
        Wireframe = 3,
        Points = 4,
    }

    /// <summary>
    /// One value, 0 to 10. Count2 is 9 here, while SlimDxTextureTransform.Count2 is the bit 4, so
    /// the two are not interchangeable by number.
    /// </summary>
    public enum TexUvTransform
    {
        None = 0,
        Managed = 1,
        Matrix = 2,
        Yes = 3,
        No = 4,
        Direct = 5,
        Transform = 6,
        Identity = 7,
        Normal = 8,
        Count2 = 9,
        Inside = 10,
    }

    /// <summary>
    /// One process per value, 0 to 50, with no gaps. Mul (8), ColorMul (37) and SRC_mul (42) are
    /// separate processes, as are Add (28) and ColorAdd (36).
    /// </summary>
    public enum IppProcessType
    {
        None = 0,
        Mask = 1,
        UV_MAPPING_RADIAL = 2,
        UvDistort = 3,
        Merge_Unspecified = 4,
        UvNoise = 5,
        Normal = 6,
        Clamp = 7,
        Mul = 8,
        RedToLuma = 9,
        TransBorder = 10,
        UvPolar = 11,
        ColorDiffKey = 12,
        PosterizeRgb = 13,
        PosterizeHsv = 14,
        UV_MAPPING_FIXED = 15,
        SimpleColorPass = 16,
        Region1to1 = 17,
        ColorManipulation = 18,
        ToneReinhard = 19,
        ToneLinear = 20,
        ToneHejl = 21,
        BlendMask = 22,
        HdrToneExposure = 23,
        TailSsaoLerpColor = 24,
        TLiftGain = 25,
        THsv = 26,
        Blend = 27,
        Add = 28,
        DrawOffAir = 29,
        DrawOffAir2 = 30,
        Project2d = 31,
        FirstUnload = 32,
        Color = 33,
        DST_Blend = 34,
        SRC_test = 35,
        ColorAdd = 36,
        ColorMul = 37,
        TailGray = 38,
        UvBump = 39,
        TailInvert = 40,
        UvKaleidoscope = 41,
        SRC_mul = 42,
        RgbNoise = 43,
        Post = 44,
        DBG = 45,
        Compose = 46,
        PrColorDiffKey = 47,
        Fill = 48,
        AlphaFill = 49,
        ColorArithmetic = 50,
    }

    /// <summary>
    /// Names that differ only in spelling are separate numbers: Index16Bit is 5, _16Bit 7, _16bit
    /// 10 and Index16 12. Null (13) is a named value of its own and not the same as None (0).
    /// </summary>
    public enum IndexFormat
    {
        None = 0,
        UInt32 = 1,
        U16 = 2,
        I16 = 3,
        I32 = 4,
        Index16Bit = 5,
        Index32Bit = 6,
        _16Bit = 7,
        _32Bit = 8,
        Short = 9,
        _16bit = 10,
        _16BitIndices = 11,
        Index16 = 12,
        Null = 13,
        Triangle32 = 14,
        Int32 = 15,
        ui32 = 16,
        I32Bit = 17,
        SixteenBit = 18,
        _16 = 19,
        Int16 = 20,
        Triangle = 21,
        Bit16 = 22,
    }

    /// <summary>
    /// One value, 0 to 20. Static (1), StaticWriteonly (11) and Dynamic_StaticDraw (7) are three
    /// separate choices, not a base with modifiers, since the type has neither [Flags] nor masks.
    /// </summary>
    public enum BufferUpdatePattern
    {
        None = 0,
        Static = 1,
        Dynamic = 2,
        Volatile = 3,
        DiscardBuffer = 4,
        CpuDWrite = 5,
        Circular = 6,
        Dynamic_StaticDraw = 7,
        Never = 8,
        CpuToGpu = 9,
        Once = 10,
        StaticWriteonly = 11,
        Disable = 12,
        WriteNoOverwrite = 13,
        Index = 14,
        Locked = 15,
        WriteOnlyOnce = 16,
        DynamicFrequently = 17,
        WriteOnly = 18,
        WriteDirectOccasionally = 19,
        PerResource = 20,
    }

    /// <summary>
    /// TriangelList (2), TriangleList (3) and Trianglelist (7) are three values; an equality test
    /// against TriangleList matches 3 only.
    /// </summary>
    public enum Topology
    {
        None = 0,
        TriangleStrip = 1,
        TriangelList = 2,
        TriangleList = 3,
        LineList = 4,
        PointList = 5,
        SingleTriangle = 6,
        Trianglelist = 7,
    }

    /// <summary>
    /// Int bits 0 to 14. Invert (1), Inv (8) and MaskInvert (128) are separate bits, as are Premul
    /// (4), pma (16), PreMultipliedAlpha (256) and Premultiply (512). A test with &amp; sees only
    /// the bit it names.
    /// </summary>
    [Flags]
    public enum TexPreparation
    {
        None = 0,
        Invert = 1 << 0,
        OneMinusMetallic = 1 << 1,
        Premul = 1 << 2,
        Inv = 1 << 3,
        pma = 1 << 4,
        InvMask = 1 << 5,
        wa = 1 << 6,
        MaskInvert = 1 << 7,
        PreMultipliedAlpha = 1 << 8,
        Premultiply = 1 << 9,
        ColorRgb = 1 << 10,
        Normal = 1 << 11,
        Alpha = 1 << 12,
        Disabled = 1 << 13,
        Opaque = 1 << 14,
    }

    /// <summary>
    /// One mode, 0 to 7. Linear is 1 here but 6 in GammaEnum and 2 in LegacyFogEnable; names repeat
    /// across enums with unrelated numbers.
    /// </summary>
    public enum TexRoughness
    {
        None = 0,
        Linear = 1,
        Power = 2,
        PowerView = 3,
        PowerLod = 4,
        FilamentView = 5,
        FilamentLod = 6,
        RoughnessControl = 7,
    }

    /// <summary>
    /// Projected is 1, Disable 2 and Count2 4, so Projected | Count2 is 5.
    /// </summary>
    [Flags]
    public enum SlimDxTextureTransform
    {
        None = 0,
        Projected = 1 << 0,
        Disable = 1 << 1,
        Count2 = 1 << 2,
    }

    /// <summary>
    /// Picks one of ten named resources by number, 1 to 10; None (0) names no resource.
    /// </summary>
    public enum DeviceTexResource
    {
        None = 0,
        PINK = 1,
        SSAO_NOISE_TEXTURE = 2,
        DefaultWhiteTexture = 3,
        DefaultBlackTexture = 4,
        ErrorNoInput = 5,
        DummyGreen = 6,
        PgTextureLoader = 7,
        Snapshot = 8,
        DefaultEmptyMovieTexture = 9,
        BlackRGBACube = 10,
    }

    /// <summary>The three transforms of the draw calls; the kernel names each of them in several ways.</summary>
    public enum TransformState
    {
        None = 0,
        Ms2Ws = 1,
        Ws2Cs = 2,
        Cs2Ss = 3,
        /// <summary>
        /// Each row of names is a set of aliases for 1, 2 or 3: World, WORLD and SlimDxWorld all
        /// equal Ms2Ws, and so on, so all names in a row compare equal. Enum.GetName for such a
        /// value can return any of its names, so code should compare values, not strings.
        /// </summary>
        World = Ms2Ws,
        View = Ws2Cs,
        Projection = Cs2Ss,
        WORLD = Ms2Ws,
        VIEW = Ws2Cs,
        PROJECTION = Cs2Ss,
        SlimDxWorld = Ms2Ws,
        SlimDxView = Ws2Cs,
        SlimDxProjection = Cs2Ss,
    }

    /// <summary>
    /// Six int bits; All ORs them to 0x3F (63).
    /// </summary>
    [Flags]
    public enum TexFlipbookFlags
    {
        None = 0,
        Array = 1 << 0,
        Local = 1 << 1,
        Offset = 1 << 2,
        Looped = 1 << 3,
        CacheOnCpuForGpu = 1 << 4,
        RunNow = 1 << 5,
        All = Array | Local | Offset | Looped | CacheOnCpuForGpu | RunNow,
    }

    /// <summary>
    /// Ten int bits; All ORs them to 0x3FF (1023). Color | ZBuffer | Stencil is 7.
    /// </summary>
    [Flags]
    public enum TargetFlag
    {
        None = 0,
        Color = 1 << 0,
        ZBuffer = 1 << 1,
        Stencil = 1 << 2,
        Depth = 1 << 3,
        Render = 1 << 4,
        LightState = 1 << 5,
        ProjTransform = 1 << 6,
        ViewTransform = 1 << 7,
        Target = 1 << 8,
        Clear = 1 << 9,
        All = Color | ZBuffer | Stencil | Depth | Render | LightState | ProjTransform | ViewTransform | Target | Clear,
    }

    /// <summary>
    /// NONE (4) is a value of its own and differs from None (0).
    /// </summary>
    public enum SlimDxTextureCoordIndex
    {
        None = 0,
        PassThru = 1,
        CameraSpaceNormal = 2,
        SphereMap = 3,
        NONE = 4,
        Pass0 = 5,
    }

    /// <summary>
    /// D3D9 (1), kRenderApi_D3D9 (2) and DX9 (4) are three separate numbers.
    /// </summary>
    public enum RenderApi
    {
        None = 0,
        D3D9 = 1,
        kRenderApi_D3D9 = 2,
        kRenderApi_GLcore = 3,
        DX9 = 4,
        Direct3D8 = 5,
    }

    /// <summary>
    /// Area shares Directional's 2 and Omni shares Point's 4, but Direction is 7, a value of its
    /// own. SLT_POINT (1) and Point (4) also differ, and 5 and 6 have no name.
    /// </summary>
    public enum LightType
    {
        None = 0,
        SLT_POINT = 1,
        Directional = 2,
        Spot = 3,
        Point = 4,
        /// <summary>The light gizmo's names: a directional light draws parallel arrows, a point light its range's circles.</summary>
        Area = Directional,
        Omni = Point,
        Direction = 7,
    }

    /// <summary>
    /// Int bits 0 to 10, numbered apart from CreateTextureFlag: CubeMap is 1 here, while
    /// CreateTextureFlag.Cube is 1L &lt;&lt; 6. A flag therefore has to come from the enum that the
    /// receiving parameter uses.
    /// </summary>
    [Flags]
    public enum CreateTextureExFlags
    {
        None = 0,
        CubeMap = 1 << 0,
        IsHdrImage = 1 << 1,
        SourceComponents3UInt32 = 1 << 2,
        SourceIsGray = 1 << 3,
        IsHDR = 1 << 4,
        LikeCube = 1 << 5,
        NoAutoMip = 1 << 6,
        Ycube = 1 << 7,
        FORCE_SIZE = 1 << 8,
        CHECK_DATA_SIZE = 1 << 9,
        CHECK_SIZE = 1 << 10,
    }

    /// <summary>
    /// Six int bits. NoGenMipmaps (1), AutoGenMipmaps (4) and GenerateMipmaps (32) are separate
    /// bits, so a value may carry more than one of them.
    /// </summary>
    [Flags]
    public enum UploadTextureFlag
    {
        None = 0,
        NoGenMipmaps = 1 << 0,
        SkipVLogResMgr = 1 << 1,
        AutoGenMipmaps = 1 << 2,
        HasAllMipmaps = 1 << 3,
        DiscardMipmaps = 1 << 4,
        GenerateMipmaps = 1 << 5,
    }

    /// <summary>
    /// Phong is 1, Gouraud 3, Flat 4 and Smooth 5; Unspecified (2) and Inherit (6) are values too.
    /// </summary>
    public enum ShadeMode
    {
        None = 0,
        Phong = 1,
        Unspecified = 2,
        Gouraud = 3,
        Flat = 4,
        Smooth = 5,
        Inherit = 6,
    }

    /// <summary>
    /// [Flags] over three kinds of content: an antialiasing value (1 to 5) in the low bits, a
    /// supersampling value in bits 4 and 5, and single-bit flags from bit 8. Example: Fxaa |
    /// SupersampleX4 | HdrBuffer is 5 | 0x20 | 0x400 = 0x425, and &amp; SupersampleMask gives back
    /// 0x20 (SupersampleX4).
    /// </summary>
    [Flags]
    public enum RenderRequirements
    {
        None = 0,

        // antialiasing of the layer (one value of the low bits)
        Noaa = 1, NoaaX2 = 2, NoaaX4 = 3, NoaaX8 = 4, Fxaa = 5,

        // supersampling (one value of SupersampleMask)
        SupersampleOff = 0, SupersampleX2 = 1 << 4, SupersampleX4 = 2 << 4, SupersampleX8 = 3 << 4,
        /// <summary>
        /// SupersampleMask is 0x30, the same number as SupersampleX8. SupersampleOff is 0, the same
        /// as None, so a value with neither bit set reads as off.
        /// </summary>
        SupersampleMask = 3 << 4,

        /// <summary>
        /// The flags start at bit 8, above the antialiasing values (three bits at most) and the
        /// 0x30 supersampling field, so setting a flag never changes either field.
        /// </summary>
        NormalBufferMask = 1 << 8, Image = 1 << 9, HdrBuffer = 1 << 10, HighDeferredDepthComponentView = 1 << 11,
        HighDeferredDepthBuffer = 1 << 12, CustomResolve = 1 << 13, HdrLighting = 1 << 14, HDR16 = 1 << 15, Alpha = 1 << 16,
        FrustumCull = 1 << 17, Depth16 = 1 << 18, Clipping = 1 << 19, HDR = 1 << 20, DisableSrgb = 1 << 21, RequireHdr = 1 << 22,
    }

    /// <summary>
    /// Only None (0) is named. Any other number cast to this type stays unnamed, and ToString
    /// prints it as a number.
    /// </summary>
    [Flags]
    public enum LegacyTexTransformFlags
    {
        None = 0,
    }

    /// <summary>
    /// Linear is 1 here but 2 in LegacyFogEnable.
    /// </summary>
    public enum LegacyFogMode
    {
        None = 0,
        Linear = 1,
    }

    /// <summary>
    /// One value, 0 to 4, not bits, so Range (1) and Linear (2) cannot be held together.
    /// </summary>
    public enum LegacyFogEnable
    {
        None = 0,
        Range = 1,
        Linear = 2,
        Custom = 3,
        Enable = 4,
    }

    /// <summary>
    /// Three presets, 1 to 3, plus None.
    /// </summary>
    public enum GfxStatePreset
    {
        None = 0,
        Blit = 1,
        Reset = 2,
        Standard = 3,
    }

    /// <summary>
    /// None (0), Off (6) and Unspecified (4) are distinct values. CCW (1), CounterClockwise (3),
    /// CounterClockwiseOnly (7) and CullCCW (8) are four separate numbers.
    /// </summary>
    public enum CullMode
    {
        None = 0,
        CCW = 1,
        Front = 2,
        CounterClockwise = 3,
        Unspecified = 4,
        CW = 5,
        Off = 6,
        CounterClockwiseOnly = 7,
        CullCCW = 8,
    }

    /// <summary>
    /// Upper-case names take 1 to 7, with None at 0.
    /// </summary>
    public enum ColorType
    {
        None = 0,
        DIFFUSE = 1,
        EMISSIVE = 2,
        SPECULAR = 3,
        SPECULAR_MASK = 4,
        NORMAL = 5,
        DISPLACEMENT = 6,
        TRANSPARENCY = 7,
    }

    /// <summary>
    /// Inherit is 1, so a zero field is None rather than Inherit. Add is 2, Subtract 3 and
    /// ReverseSubtract 4.
    /// </summary>
    public enum BlendOperation
    {
        None = 0,
        Inherit = 1,
        Add = 2,
        Subtract = 3,
        ReverseSubtract = 4,
    }

    /// <summary>
    /// Off is 3, not 0, so a field at its default holds None, which differs from Off.
    /// </summary>
    public enum AdvancedFontMode
    {
        None = 0,
        ExteriorExtrusion = 1,
        Extrusion = 2,
        Off = 3,
        Advanced = 4,
        Outline = 5,
        Halo = 6,
    }

    /// <summary>
    /// Fourteen arguments after None. ColorSource (2) and SrcColor (8) are distinct numbers, as are
    /// ColorInvSource (3) and InvSrcColor (10), and ColorInvDest (7) and InvDestColor (13).
    /// </summary>
    public enum BlendArgument
    {
        None = 0,
        Inherit = 1,
        ColorSource = 2,
        ColorInvSource = 3,
        DestColor = 4,
        Zero = 5,
        SourceRepColor = 6,
        ColorInvDest = 7,
        SrcColor = 8,
        SrcAlpha = 9,
        InvSrcColor = 10,
        InvSrcAlpha = 11,
        DestAlpha = 12,
        InvDestColor = 13,
        InvDestAlpha = 14,
    }

    /// <summary>
    /// One mode, 0 to 57. Default is 19, not 0. Nearest (51) and Linear (52) are separate from
    /// Point (20) and Bilinear (21).
    /// </summary>
    public enum IppSampleMode
    {
        None = 0,
        Interpolated = 1,
        LinearClamp = 2,
        Split = 3,
        DoFSplitDownsample4 = 4,
        DoFSplitBlurBleedCoc = 5,
        DoFSplitMergeBlur = 6,
        ClusterClamp = 7,
        RenderTargetRepeat = 8,
        ClusterRepeat = 9,
        EdgeDetect33 = 10,
        S = 11,
        SsaoDebugNormal = 12,
        SsaoDebugPos = 13,
        SsaoDebugDepth = 14,
        SsaoDepthPack = 15,
        SsaoSample = 16,
        SsaoBlurX = 17,
        HeadSsaoUpsample = 18,
        Default = 19,
        Point = 20,
        Bilinear = 21,
        Catmull = 22,
        SharpBilinear = 23,
        BilinearClamp2 = 24,
        BilinearOutside = 25,
        Blur = 26,
        BlurVertical = 27,
        BlurExtended = 28,
        BlurExtendedVertical = 29,
        BlurTable = 30,
        BlurExtendedTable = 31,
        ChromaticAberation = 32,
        ChromaticAberDistribution = 33,
        Effect4 = 34,
        BlurTranslateMirrorTable = 35,
        Distort = 36,
        DistortDiscont = 37,
        DistortDiscontClamp = 38,
        DistortClamp = 39,
        Downsample2 = 40,
        Downsample4 = 41,
        DownsampleBox = 42,
        Footprint1 = 43,
        RgbScale = 44,
        RgbScaleGaussExtended = 45,
        DistortClampSimple = 46,
        DistortSimple = 47,
        MSAAResolve = 48,
        US_Bilinear = 49,
        US_Add = 50,
        Nearest = 51,
        Linear = 52,
        US_CrashZoomAdd = 53,
        Black = 54,
        Normal = 55,
        Single = 56,
        Monobuffer = 57,
    }

    /// <summary>
    /// One mode, 0 to 35. Saturate is 1 and Normal 2, so None (0) is the only value below both.
    /// </summary>
    public enum IppBlendMode
    {
        None = 0,
        Saturate = 1,
        Normal = 2,
        AlphaMode_Replace = 3,
        BlendMode_Add = 4,
        Source = 5,
        Darken = 6,
        Multiply = 7,
        ColorBurn = 8,
        LinearBurn = 9,
        DarkerColor = 10,
        Lighten = 11,
        Screen = 12,
        ColorDodge = 13,
        LinearDodgeAdd = 14,
        LighterColor = 15,
        Overlay = 16,
        SoftLight = 17,
        HardLight = 18,
        VividLight = 19,
        PinLight = 20,
        HardMix = 21,
        Difference = 22,
        Exclusion = 23,
        Subtract = 24,
        Divide = 25,
        HSLHue = 26,
        HSLSaturation = 27,
        HSLColor = 28,
        HSLLuminosity = 29,
        LinearLight = 30,
        PassThrough = 31,
        FullB = 32,
        Over = 33,
        PreMultiplied = 34,
        BackgroundAlpha = 35,
    }

    /// <summary>
    /// Long flags packed into fields: colour format in bits 0–7, bits per channel in 8–11, depth in
    /// 12–17, multisampling in 20–21, render channels in 24–31, and two flags at 32 and 33.
    /// Example: Fp16 | Bpc16_Float | D32 | DepthMS4 | Pos is 9 | 0x200 | 0x3000 | 0x200000 |
    /// 0x1000000 = 0x1203209. Each mask below gives its own part back.
    /// </summary>
    [Flags]
    public enum IppGBufferSpec : long
    {
        None = 0,
        Undefined = 0,

        // colour format of the buffer (one value of ColorMask)
        Color8 = 1, Color10 = 2, Color12 = 3, Color16 = 4, Mono8 = 5, Mono12 = 6, Mono16 = 7, NotUsed = 8,
        Fp16 = 9, Fp32 = 10, A2B10G10R10 = 11, R11G11B10F = 12, Color = 13, Color64 = 14, Color128 = 15,
        Colors8 = 16, Colors11 = 17, Colors16 = 18, _3x16Bit = 19, _3x32Bit = 20, _1 = 21,
        /// <summary>
        /// ColorMask, Colors and RGB_Mask are one value, 0xFF. The colour format is a number from 1
        /// to 21, read with &amp; ColorMask, not a set of bits, so Color8 | Color10 (1 | 2) reads
        /// as Color12 (3).
        /// </summary>
        ColorMask = 0xFF,
        Colors = ColorMask,
        RGB_Mask = ColorMask,

        // bits per channel (one value of BpcMask)
        Bpc10 = 1 << 8, Bpc16_Float = 2 << 8, Bpc32_Float = 3 << 8,
        /// <summary>
        /// BpcMask is 0xF00; the three bits-per-channel values 0x100, 0x200 and 0x300 fit inside
        /// it.
        /// </summary>
        BpcMask = 0xF << 8,

        // depth format (one value, with the sRGB and float flags, of DepthMask)
        Z = 1 << 12, PosZ = 2 << 12, D32 = 3 << 12, DepthView = 4 << 12, Depth20 = 5 << 12,
        /// <summary>
        /// The depth values 1 to 9 sit in bits 12–15, from 0x1000 to 0x9000.
        /// </summary>
        SsaoDepth32 = 6 << 12, SsaoDepth16 = 7 << 12, Standard16_LdC = 8 << 12, Standard32_LdC = 9 << 12,
        /// <summary>
        /// DepthSRGB (0x10000) and DepthFloat (0x20000) are single bits above the depth value but
        /// still inside DepthMask. So &amp; DepthMask returns them together with the depth: D32 |
        /// DepthFloat gives 0x23000.
        /// </summary>
        DepthSRGB = 1 << 16, DepthFloat = 1 << 17,
        DepthMask = 0x3F << 12,
        Depth = DepthMask,
        /// <summary>
        /// ChannelMask is 0xFF | 0x3F000 = 0x3F0FF: colour and depth, without the bits-per-channel
        /// field, multisampling or render channels.
        /// </summary>
        ChannelMask = ColorMask | DepthMask,

        // multisampling (one value of AASampleMask)
        NoAA = 0, DepthMS2 = 1 << 20, DepthMS4 = 2 << 20, DepthMS8 = 3 << 20,
        /// <summary>
        /// AASampleMask is 0x300000, the same number as DepthMS8. NoAA is 0, so a value with
        /// neither bit set has no multisampling. Low, Medium and Best are aliases of the three
        /// levels.
        /// </summary>
        AASampleMask = 3 << 20,
        Low = DepthMS2, Medium = DepthMS4, Best = DepthMS8,

        // extra render channels (RenderMask)
        Pos = 1 << 24, ImageCoord = 1 << 25, Coc = 1 << 26, Nabla = 1 << 27, PointZ = 1 << 28, Map1 = 1 << 29, Map2 = 1 << 30,
        /// <summary>
        /// The 1L keeps bit 31 alone. An int 1 &lt;&lt; 31 is negative and would set bits 32 to 63
        /// as well when widened to the long type.
        /// </summary>
        NablaMap = 1L << 31,
        /// <summary>
        /// 0xFFL &lt;&lt; 24 is 0xFF000000, bits 24–31, covering Pos through NablaMap. An int 0xFF
        /// &lt;&lt; 24 would be negative and, once widened, would also take in usePostTransform and
        /// useAutoTonemap.
        /// </summary>
        RenderMask = 0xFFL << 24,

        /// <summary>
        /// These two bits lie above the render channels and need the long type; neither falls
        /// inside any mask.
        /// </summary>
        usePostTransform = 1L << 32,
        useAutoTonemap = 1L << 33,
    }

    /// <summary>
    /// Four channel bits, with All = 15; Red | Alpha is 9.
    /// </summary>
    [Flags]
    public enum ColorWriteEnable
    {
        None = 0,
        Red = 1 << 0,
        Green = 1 << 1,
        Blue = 1 << 2,
        Alpha = 1 << 3,
        All = Red | Green | Blue | Alpha,
    }

    /// <summary>
    /// Ten independent int bits, 0 to 9. CullFront (8), CullRim (16) and CullBack (32) are separate
    /// bits, so a value may hold any mix of them.
    /// </summary>
    [Flags]
    public enum ThickLineFlags
    {
        None = 0,
        Enable = 1 << 0,
        Stretched = 1 << 1,
        PlanarLines = 1 << 2,
        CullFront = 1 << 3,
        CullRim = 1 << 4,
        CullBack = 1 << 5,
        NoCaps = 1 << 6,
        AntiAlias = 1 << 7,
        IsSpline = 1 << 8,
        SkipAABBValidation = 1 << 9,
    }

    [Flags]
    public enum ThickLineFlags2
    {
        None = 0,
        PERel = 1 << 0, PEAbs = 1 << 1, SERel = 1 << 2, SEAbs = 1 << 3, UVAbs0 = 1 << 4, UVAbs1 = 1 << 5,

        // how lines scale with distance (one value of PerspectiveMask)
        PerspectiveLines = 1 << 6, UnscaledPerspectiveLines = 2 << 6, UnperspectiveLines = 3 << 6,
        /// <summary>
        /// Example: UVAbs1 | UnscaledPerspectiveLines is 0x20 | 0x80 = 0xA0, and &amp;
        /// PerspectiveMask gives back 0x80. PerspectiveUnscaled and UnPerspective compare equal to
        /// 0x80 and 0xC0.
        /// </summary>
        PerspectiveUnscaled = UnscaledPerspectiveLines, UnPerspective = UnperspectiveLines,
        /// <summary>
        /// PerspectiveMask is 0xC0, the same number as UnperspectiveLines; the field holds one of
        /// 0x40, 0x80 or 0xC0.
        /// </summary>
        PerspectiveMask = 3 << 6,
    }

    /// <summary>
    /// Seven int bits, 0 to 6, freely combined.
    /// </summary>
    [Flags]
    public enum PointSpriteFlags
    {
        None = 0,
        Universal = 1 << 0,
        ZNearFadeout = 1 << 1,
        ScaleSize = 1 << 2,
        UseRotation = 1 << 3,
        BillboardInvert = 1 << 4,
        BillboardUpdateNormal = 1 << 5,
        Anchor = 1 << 6,
    }

    /// <summary>
    /// UseUV0 (1) and UseUV1 (2) are separate bits, so both may be set at once (3).
    /// </summary>
    [Flags]
    public enum PointSpriteFlags2
    {
        None = 0,
        UseUV0 = 1 << 0,
        UseUV1 = 1 << 1,
    }

    /// <summary>
    /// None (0) is the only named alignment.
    /// </summary>
    public enum PointSpriteAlign
    {
        None = 0,
    }

    /// <summary>
    /// Not [Flags], but packed: the billboard type sits in the low byte and two flags sit above it.
    /// Example: TowardAxis | Invert is 8 | 0x200 = 0x208, and &amp; TypeMask gives back 8.
    /// </summary>
    public enum PointSpriteBillboard
    {
        None = 0,

        // billboard type (one value of TypeMask)
        Camera = 1, CameraFull = 2, Matrix = 3, MatrixFull = 4, Line = 5, TowardCamera = 6, TowardPosition = 7,
        TowardAxis = 8, AlongDirection = 9, NormalsTowardAxis = 10, NormalsTowardPosition = 11,
        /// <summary>
        /// 0xFF isolates the type, 1 to 11. SetNormal (0x100) and Invert (0x200) lie above the mask
        /// and survive when only the type changes.
        /// </summary>
        TypeMask = 0xFF,

        SetNormal = 1 << 8,
        Invert = 1 << 9,
    }

    /// <summary>
    /// Ten int bits. AddOnly (16) is separate from Add (8), and ReplayExcludeNormal (64) is
    /// separate from ReplayNormal (32).
    /// </summary>
    [Flags]
    public enum ReplayFilterChange
    {
        None = 0,
        DoNotSend = 1 << 0,
        SetEverything = 1 << 1,
        Remove = 1 << 2,
        Add = 1 << 3,
        AddOnly = 1 << 4,
        ReplayNormal = 1 << 5,
        ReplayExcludeNormal = 1 << 6,
        ReplayExcludeShadow = 1 << 7,
        NormalClears = 1 << 8,
        GarbageClear = 1 << 9,
    }

    /// <summary>
    /// PreserveFromSource (1) and Preserve (3) are distinct values, with Clear (2) between them.
    /// </summary>
    public enum TonemapAlpha
    {
        None = 0,
        PreserveFromSource = 1,
        Clear = 2,
        Preserve = 3,
    }

    public enum FxaaQuality
    {
        None = 0,
        Q_16 = 1,
    }

    /// <summary>
    /// NoFlip is 3, not 0, so a default field holds None instead.
    /// </summary>
    public enum HatchGenFlipPattern
    {
        None = 0,
        FlipX = 1,
        FlipXY = 2,
        NoFlip = 3,
        Rotate90 = 4,
    }

    /// <summary>
    /// Nine int bits. MSTriplanar (32), WSTriplanar (64) and CSTriplanar (128) are separate bits
    /// with no mask joining them.
    /// </summary>
    [Flags]
    public enum HatchFlagEnum
    {
        None = 0,
        Enable = 1 << 0,
        Invert = 1 << 1,
        Specular = 1 << 2,
        UV0 = 1 << 3,
        UV1 = 1 << 4,
        MSTriplanar = 1 << 5,
        WSTriplanar = 1 << 6,
        CSTriplanar = 1 << 7,
        GridDistCheck = 1 << 8,
    }

    /// <summary>
    /// CelOn | CelSpecular is 3.
    /// </summary>
    [Flags]
    public enum CelFlagEnum
    {
        None = 0,
        CelOn = 1 << 0,
        CelSpecular = 1 << 1,
    }

    /// <summary>
    /// Greater is 1 here but 3 in CompareFunc, so a cast between the two by number turns
    /// CompareFunc32.Greater into CompareFunc.LessEqual.
    /// </summary>
    public enum CompareFunc32
    {
        None = 0,
        Greater = 1,
    }

    /// <summary>
    /// None (0) and Inherit (1) carry the same numbers as in BlendOperation, so a cast between the
    /// two keeps Inherit.
    /// </summary>
    public enum BlendOperation5
    {
        None = 0,
        Inherit = 1,
    }

    /// <summary>
    /// Same numbers as BlendArgument's first two members, so Inherit (1) survives a cast either
    /// way.
    /// </summary>
    public enum BlendArgument5
    {
        None = 0,
        Inherit = 1,
    }

    /// <summary>
    /// NoLighting (2) and Unlit (5) are separate values.
    /// </summary>
    public enum LightingModel
    {
        None = 0,
        SelectPreset = 1,
        NoLighting = 2,
        BlinnPhongStretched = 3,
        Incidence = 4,
        Unlit = 5,
    }

    /// <summary>
    /// Enabled | ApproximateNormals is 3.
    /// </summary>
    [Flags]
    public enum VertexPerlinEnum
    {
        None = 0,
        Enabled = 1 << 0,
        ApproximateNormals = 1 << 1,
    }

    /// <summary>
    /// Same layout as VertexPerlinEnum: Enable is 1, Approx 2, and both together 3.
    /// </summary>
    [Flags]
    public enum VertexCosineEnum
    {
        None = 0,
        Enable = 1 << 0,
        Approx = 1 << 1,
    }

    /// <summary>
    /// Only None is named, so any other number cast to this type has no name.
    /// </summary>
    public enum ReplayPerfLevel
    {
        None = 0,
    }

    [Flags]
    public enum ReplayPerfFlags
    {
        None = 0,
    }

    /// <summary>
    /// Values 0 to 14, numbered on their own. ProjectedWorldSpace is 10 here but 4 in
    /// TexUvSource3D.
    /// </summary>
    public enum TexUvSourceIbl
    {
        None = 0,
        NormalReflect = 1,
        ModelSpace = 2,
        WorldSpace = 3,
        CameraSpace = 4,
        WorldSpaceRefl = 5,
        CameraSpaceRefl = 6,
        PreProjected2dToEquirectangular = 7,
        PreProjected2dToSkyBox = 8,
        ProjectedModelSpace = 9,
        ProjectedWorldSpace = 10,
        ProjectedWorldSpaceCam = 11,
        ProjectedWorldSpaceReflect = 12,
        ProjectedWorldSpaceReflectCam = 13,
        VitualCoordinatesTextureSize = 14,
    }

    /// <summary>
    /// UV4_Distortion is 7 here but 2 in TexUvSource2D.
    /// </summary>
    public enum TexUvSourceNoTransform
    {
        None = 0,
        Uv1 = 1,
        VPos = 2,
        WsReflection = 3,
        CsReflection = 4,
        Spherical = 5,
        SphericalSimple = 6,
        UV4_Distortion = 7,
    }

    public enum TexUvSource2D
    {
        None = 0,
        Screen = 1,
        UV4_Distortion = 2,
    }

    public enum TexUvSource3D
    {
        None = 0,
        SphericalSimple = 1,
        Spherical = 2,
        ProjectedModelSpace = 3,
        ProjectedWorldSpace = 4,
        ProjectedWorldSpaceReflect = 5,
        ProjectedWorldSpaceReflectCam = 6,
    }

    /// <summary>
    /// ProjectedModelSpaceTri is 1 here, while TexUvSource.ProjectedModelSpaceTri1 is 33.
    /// </summary>
    public enum TexUvSourceTriplanar
    {
        None = 0,
        ProjectedModelSpaceTri = 1,
        ProjectedWorldSpaceTri = 2,
    }

    /// <summary>
    /// Uv0 is 1 here but 14 in TexUvSource.
    /// </summary>
    public enum TexUvSourceStrip
    {
        None = 0,
        Uv0 = 1,
    }

    /// <summary>
    /// Cache (1) is the only named bit.
    /// </summary>
    [Flags]
    public enum WebMapFlags
    {
        None = 0,
        Cache = 1 << 0,
    }

    public enum WebMapSource
    {
        None = 0,
        Service = 1,
    }

    public enum WebMapUploadBehavior
    {
        None = 0,
        Progressive = 1,
    }

    /// <summary>
    /// One value, 0 to 7. The Camera, Static and World variants of RimNormal and RimReflection are
    /// six separate numbers.
    /// </summary>
    public enum TexRimMode
    {
        None = 0,
        Rim = 1,
        RimNormalCamera = 2,
        RimNormalStatic = 3,
        RimReflectionCamera = 4,
        RimReflectionStatic = 5,
        RimNormalWorld = 6,
        RimReflectionWorld = 7,
    }

    /// <summary>
    /// One mode, 0 to 8. RenderShadow (4) and RenderShadowSpot (5) are separate values, as are
    /// RenderToTexture (2) and RenderTarget (8).
    /// </summary>
    public enum RecordingReplayMode
    {
        None = 0,
        ForceLightState = 1,
        RenderToTexture = 2,
        TextureOnly = 3,
        RenderShadow = 4,
        RenderShadowSpot = 5,
        Custom = 6,
        ApplyEffects = 7,
        RenderTarget = 8,
    }

    /// <summary>
    /// Five int bits; All ORs them to 31.
    /// </summary>
    [Flags]
    public enum FlushFlags
    {
        None = 0,
        Textures = 1 << 0,
        RenderStates = 1 << 1,
        State = 1 << 2,
        Constants = 1 << 3,
        PixelProperties = 1 << 4,
        All = Textures | RenderStates | State | Constants | PixelProperties,
    }

    /// <summary>
    /// SegmentOrcs is 1 and WorldToPixelCoords 2, so both together are 3.
    /// </summary>
    [Flags]
    public enum MatrixFlags
    {
        None = 0,
        SegmentOrcs = 1 << 0,
        WorldToPixelCoords = 1 << 1,
    }

    public enum IppMode
    {
        None = 0,
        Copy = 1,
        Texture = 2,
    }

    public enum IppOutputSizeMode
    {
        None = 0,
        FullOutputLayer = 1,
        Viewport = 2,
    }

    public enum WebMapRenderResult
    {
        None = 0,
        Incomplete = 1,
    }

    public enum HatchGenStretchMode
    {
        None = 0,
        LocalStretch = 1,
        NoStretch = 2,
    }
}

// The render setup's manipulator flags are the Gfx namespace's (callers name them Gfx.RenderSetupManipulator).
namespace Zalrafen.Kernel.Gfx
{
    /// <summary>
    /// Long bit flags, 0 to 49; bits 32 and up, from InProvidedRenderSetup onward, need the long
    /// type. NULL is bit 36 (0x1000000000), not 0; the zero value is None.
    /// </summary>
    [Flags]
    public enum RenderSetupManipulator : long
    {
        None = 0,
        Ignore = 1L << 0,
        AllOff = 1L << 1,
        Transformation = 1L << 2,
        ZFunction = 1L << 3,
        Texture = 1L << 4,
        AlwaysUnmanipulated = 1L << 5,
        Valid = 1L << 6,
        Scene = 1L << 7,
        BaseProjection = 1L << 8,
        ProjectionMach = 1L << 9,
        BaseView = 1L << 10,
        ProjectionModifiers = 1L << 11,
        Layout = 1L << 12,
        Viewport = 1L << 13,
        Managed = 1L << 14,
        InViewportCluster = 1L << 15,
        ApplyVirtualColor = 1L << 16,
        FrustumCulling = 1L << 17,
        Projection = 1L << 18,
        View = 1L << 19,
        CommitOnlySetup = 1L << 20,
        DoNotCommit = 1L << 21,
        FirstPass = 1L << 22,
        ProjectionMatrix = 1L << 23,
        ViewMatrix = 1L << 24,
        ViewCamera = 1L << 25,
        Use = 1L << 26,
        UseInRenderGuiViewport = 1L << 27,
        ForceRenderSetup = 1L << 28,
        UseNothing = 1L << 29,
        UseOwnRenderSetup = 1L << 30,
        InProvidedFullscreenRenderSetup = 1L << 31,
        InProvidedRenderSetup = 1L << 32,
        Default = 1L << 33,
        Ortho = 1L << 34,
        AllowProjection = 1L << 35,
        NULL = 1L << 36,
        Rotate = 1L << 37,
        PipeMode = 1L << 38,
        SubViewport = 1L << 39,
        ExceptPipeMode = 1L << 40,
        ExcludeSetup = 1L << 41,
        PrimaryProjection = 1L << 42,
        INTERN = 1L << 43,
        RenderSetupForced = 1L << 44,
        UseCache = 1L << 45,
        WithoutAll = 1L << 46,
        UseSceneProjection = 1L << 47,
        Fake = 1L << 48,
        NoRenderSetup = 1L << 49,
    }

    /// <summary>The kinds of root object of the engine's documents that the kernel names: Resources holds an animation rig.</summary>
    public enum VObjectTypes
    {
        /// <summary>
        /// The only named value is 6. A default-initialized field holds 0, which has no name, and
        /// any other number cast to the type stays unnamed.
        /// </summary>
        Resources = 6,
    }
}
