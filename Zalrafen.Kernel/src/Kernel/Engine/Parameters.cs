// The engine's parameter blocks: what the kernel's code fills and hands to EngineApi, and what it reads back.
// Plain sequential structs, as the renderer takes them.
using System;
using System.Runtime.InteropServices;

namespace Zalrafen.Kernel.Engine
{
    [StructLayout(LayoutKind.Sequential)]
    public partial struct CreateTexturePara : IEquatable<CreateTexturePara>
    {
        public CreateTextureFlag Flags;
        public int SizeX, SizeY;
        public PixelFormat Format;
        public int Mipmaps;
        public GammaEnum Gamma;
        public UploadTextureFlag UploadFlags;
        public byte MsType, MsQuality;
        public uint SourcePitch;
        public PixelFormat DestFormat;
        public int DestMipmaps;
        public byte Unpremultiplied;
        /// <summary>Filled by the renderer: the device objects behind the texture (zero in the stand-in).</summary>
        public IntPtr ComSurface, ComTexture;

        public CreateTexturePara(CreateTextureFlag flags, int sizeX, int sizeY, PixelFormat format, int mipmaps = 1) : this()
        {
            Flags = flags; SizeX = sizeX; SizeY = sizeY; Format = format; Mipmaps = mipmaps;
        }

        public bool Equals(CreateTexturePara o)
        {
            return Flags == o.Flags && SizeX == o.SizeX && SizeY == o.SizeY && Format == o.Format && Mipmaps == o.Mipmaps
                && Gamma == o.Gamma && MsType == o.MsType && MsQuality == o.MsQuality;
        }

        public override bool Equals(object obj) { return obj is CreateTexturePara && Equals((CreateTexturePara)obj); }
        public override int GetHashCode() { return SizeX ^ (SizeY << 12) ^ ((int)Format << 24) ^ (int)Flags; }

        /// <summary>Bytes one pixel of a format takes (4 for the formats not named).</summary>
        public static int BytesPerPixel(PixelFormat f)
        {
            switch (f)
            {
                case PixelFormat.A: case PixelFormat.A8: case PixelFormat.Alpha: case PixelFormat.PAlpha: case PixelFormat.Alpha8:
                case PixelFormat.Color8: case PixelFormat.Integer8:
                    return 1;
                case PixelFormat.A8L8: case PixelFormat.SA8L8: case PixelFormat.R16F: case PixelFormat.Format16bppArgb1555:
                    return 2;
                case PixelFormat.Pixel24bppBgr: case PixelFormat.Format24bppRgb:
                    return 3;
                case PixelFormat.Pixel48bppBgr: case PixelFormat.Format48bppRgb: case PixelFormat.Bpp161616:
                    return 6;
                case PixelFormat.Pixel64bppBgra: case PixelFormat.Format64bppArgb: case PixelFormat.Format64bppPArgb: case PixelFormat.Bpp64:
                case PixelFormat.Integer16: case PixelFormat.Argb16: case PixelFormat.R16G16B16A16F: case PixelFormat.Pixel_64_f_RGBA:
                case PixelFormat.A16B16G16R16F: case PixelFormat.A16B16G16R16_F: case PixelFormat.D3DFMT_A16B16G16R16F:
                case PixelFormat.Short4_SNorm: case PixelFormat.Short4_UNorm: case PixelFormat.G32R32F:
                    return 8;
                case PixelFormat.R32G32B32F:
                    return 12;
                case PixelFormat.ARGBF: case PixelFormat.RGBA128Float: case PixelFormat.Argb32: case PixelFormat.A32B32G32R32F:
                case PixelFormat.A32B32G32R32_F: case PixelFormat.D3DFMT_A32B32G32R32F:
                    return 16;
                default:
                    return 4;
            }
        }

        /// <summary>Bytes of all mip levels (a full chain when Mipmaps is 0), times the multisamples.</summary>
        long MemoryUsage
        {
            get
            {
                long level = (long)Math.Max(1, SizeX) * Math.Max(1, SizeY) * BytesPerPixel(Format);
                long total = level;
                int levels = Mipmaps > 0 ? Mipmaps : int.MaxValue;
                for (int sx = SizeX, sy = SizeY, n = 1; n < levels && (sx > 1 || sy > 1); n++)
                {
                    sx = Math.Max(1, sx / 2); sy = Math.Max(1, sy / 2);
                    total += (long)sx * sy * BytesPerPixel(Format);
                }
                return total * Math.Max(1, (int)MsType);
            }
        }

        /// <summary>Bytes the texture takes on the graphics card (none for a texture the CPU reads).</summary>
        public uint GpuMemoryUsage { get { return (Flags & CreateTextureFlag.CPURead) != 0 ? 0 : (uint)Math.Min(uint.MaxValue, MemoryUsage); } }

        /// <summary>Bytes of the copy the CPU keeps (managed and CPU-readable textures).</summary>
        public uint CpuMemoryUsage { get { return (uint)Math.Min(uint.MaxValue, MemoryUsage); } }
    }

    [StructLayout(LayoutKind.Sequential)]
    public partial struct CreateTextureExPara
    {
        public CreateTextureExFlags Flags;
        public uint SizeX, SizeY;
        public uint SourcePitch;
        public PixelFormat Format;
        public PixelFormat DestFormat;
        public int Mipmaps, DestMipmaps;
        public GammaEnum Gamma;
        public UploadTextureFlag UploadFlags;
        public byte MsType, MsQuality;
        public float HeightmapAmount;
    }

    [StructLayout(LayoutKind.Sequential)]
    public partial struct GeometryPara
    {
        public GeometryParaFlags Flags;
        public BufferUpdatePattern UpdatePattern;
        public Topology Topology;
        public VertexFormat VertexFormat;
        public IndexFormat IndexFormat;
        public int VertexCount, IndexCount, SubsetCount;
        public int SubsetIndexCount, SubsetVertexCount;
    }

    [StructLayout(LayoutKind.Sequential)]
    public partial struct GeometrySubset
    {
        public int IndexFirst, IndexCount, VertexFirst, VertexCount;
    }

    [StructLayout(LayoutKind.Sequential)]
    public partial struct SamplerPara
    {
        public TexAddress AddressU, AddressV, AddressW;
        public TexFilter MinFilter, MaxFilter, MipFilter;
        public byte MaxAnisotropy, MaxMipLevel, Srgb;
        public uint BorderColor;
        public float MipmapLodBias;

        /// <summary>Wrap addressing, linear filters, no mipmaps.</summary>
        public void Init()
        {
            this = default(SamplerPara);
            AddressU = AddressV = AddressW = TexAddress.Wrap;
            MinFilter = MaxFilter = TexFilter.Linear;
            MipFilter = TexFilter.None;
            MaxAnisotropy = 1;
        }
    }

    /// <summary>One stage of the fixed-function (legacy) texture pipeline: sampler and combiner.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public partial struct LegacyTexturePara
    {
        public TexAddress AddressU, AddressV, AddressW;
        public TexFilter MinFilter, MaxFilter, MipFilter;
        public byte MaxAnisotropy, MaxMipLevel, Srgb;
        public uint BorderColor;
        public float MipmapLodBias;
        public LegacyTextureOp ColorOp, AlphaOp;
        public LegacyTextureArg ColorArg1, ColorArg2, ColorArgX, AlphaArg1, AlphaArg2, AlphaArgX, ResultArg;
        public LegacyTexUvSource CoordIndex;
        public LegacyTexTransformFlags Transform;
    }

    /// <summary>One stage of the texture pipeline: where its coordinates come from and how each channel combines.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public partial struct TexturePara
    {
        public TexType Type;
        public TexUvSource UvSource;
        public TexUvTransform UvTransform;
        public TexRimMode RimMode;
        public TexExtra Extra;
        public byte JitterEnable;
        public TexFlipbookFlags Flipbook;
        public TexRoughness Roughness;
        public TexPreparation ColorPrep, GreenPrep, BluePrep, AlphaPrep;
        public TexOperation ColorOp, GreenOp, BlueOp, AlphaOp;
        public TexTarget ColorTarget, GreenTarget, BlueTarget, AlphaTarget;
        public TexMask ColorMask, GreenMask, BlueMask, AlphaMask;
    }

    /// <summary>A render target: colour and depth textures and the viewport on them.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public partial struct TargetPara
    {
        public TextureHandle ColorBuffer0, ColorBuffer1, ColorBuffer2, ColorBuffer3;
        public TextureHandle DepthBuffer;
        public Rect Viewport;
        public TargetFlag Flags;

        /// <summary>A target of one colour buffer (and a depth buffer), its viewport sizeX x sizeY from (x, y).</summary>
        public TargetPara(int sizeX, int sizeY, int x, int y, TextureHandle color, TextureHandle depth) : this()
        {
            ColorBuffer0 = color;
            DepthBuffer = depth;
            Viewport = new Rect(x, y, x + sizeX, y + sizeY);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public partial struct StencilPara
    {
        public byte Enable, TwoSidedEnable, Ref, Mask, WriteMask;
        public StencilOp Fail, ZFail, Pass;
        public CompareFunc Func;
        public StencilOp CcwFail, CcwZFail, CcwPass;
        public CompareFunc CcwFunc;
    }

    [StructLayout(LayoutKind.Sequential)]
    public partial struct MaterialPara
    {
        public Vector3 Diffuse, Specular, Ambient, Emissive, Base;
        public float Power, Alpha;
    }

    [StructLayout(LayoutKind.Sequential)]
    public partial struct LightPara
    {
        public LightType Type;
        public float Intensity;
        public Vector4 Ambient, Diffuse, Specular;
        public Vector3 Position, Direction;
        public float Range, Falloff, Attn0, Attn1, Attn2, Theta, Phi;
        public ShadowHandle ShadowObject;
        /// <summary>The light's shadow map: flags and size (0: none).</summary>
        public int ShadowFlags, ShadowSize;
    }

    [StructLayout(LayoutKind.Sequential)]
    public partial struct FogPara
    {
        public LegacyFogEnable enable;
        public LegacyFogMode legacyMode;
        public uint color;
        public float near, far, density, thickness;
    }

    [StructLayout(LayoutKind.Sequential)]
    public partial struct ThickLinePara
    {
        public float Width, MinWidth, MaxWidth, UvScale0, UvScale1, UvOffset0, UvOffset1;
        /// <summary>Dash length: absolute, relative to the line, and in line widths; the length of the caps.</summary>
        public float LengthAbs, LengthRel, LengthFromWidth, CapLength;
        /// <summary>Scale of the two texture coordinates along the line.</summary>
        public float Uv0Scale, Uv1Scale;
    }

    /// <summary>Shader constants the kernel's code hands to a custom shader.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public partial struct CustomShaderPara
    {
        public IntPtr VShader;
        public int VFloatCount, VIntCount, VBoolCount;
        public uint VBoolData;
        public IntPtr PShader;
        public int PFloatCount, PIntCount, PBoolCount;
        public uint PBoolData;
    }

    /// <summary>Extra shader constants kept beside a GfxState (saved and restored around a draw).</summary>
    [StructLayout(LayoutKind.Sequential)]
    public partial struct ExtraShaderPara
    {
        public IntPtr Data;
        public int First, Count;
    }

    [StructLayout(LayoutKind.Sequential)]
    public partial struct MultiDrawBatch
    {
        /// <summary>The geometry's engine handle (GeometryHandle.Handle).</summary>
        public uint GeometryHandle;
        public int FirstSubset, FirstInstance, Count;
        /// <summary>The texture's engine handle (TextureHandle.Handle), 0 for none.</summary>
        public uint Texture;
    }

    /// <summary>Many draws of instanced geometry in one call.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public partial struct MultiDrawPara
    {
        public int BatchCount;
        public uint InstanceGeometry;
        public int TextureSlot;
        public VertexFormat Format;

        /// <summary>Draws BatchCount batches; subsets (one per batch) may be null.</summary>
        public unsafe void DrawMulti(MultiDrawBatch* batches, int* subsets = null)
        {
            EngineApi.DrawMulti(ref this, batches, subsets);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public partial struct AnimRigEvalPara
    {
        public int Slice;
        public float Time, Amount;
    }

    [StructLayout(LayoutKind.Sequential)]
    public partial struct sAnimRigSlice
    {
        public float minT, maxT;
        /// <summary>The animation the slice is cut from.</summary>
        public string Name;
    }

    /// <summary>How an animation rig's channel goes from one key to the next.</summary>
    public enum sAnimRigInterpolation : byte
    {
        Const,
        Linear,
        Bezier,
    }

    /// <summary>One key of a rig channel: its time and value (a translation or scale in x, y, z; a rotation as a quaternion).</summary>
    [StructLayout(LayoutKind.Sequential)]
    public partial struct sAnimRigKeyframe
    {
        public float Time, X, Y, Z, W;
    }

    /// <summary>The in and out tangents of a key of a Bezier channel.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public partial struct sAnimRigTangents
    {
        public float InX, InY, InZ, InW, OutX, OutY, OutZ, OutW;
    }

    /// <summary>One animated value of a rig node: its keys (and tangents, -1 without) in the rig's key list.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public partial struct sAnimRigChannel
    {
        public sAnimRigInterpolation Interpolation;
        /// <summary>1: the value is a rotation, normalized after interpolation.</summary>
        public byte Normalize;
        public int KeyIndex, TangentIndex, KeyCount;
    }

    /// <summary>A node of a rig's tree (-1: a root) with its translation, rotation and scale channels.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public partial struct sAnimRigNode
    {
        public int ParentNode;
        public uint TranslateChannel, RotateChannel, ScaleChannel;
    }

    /// <summary>A joint of a rig's skin: the node it follows and its inverse bind matrix.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public partial struct sAnimRigJoint
    {
        public int Node;
        public float M00, M01, M02, M03, M10, M11, M12, M13, M20, M21, M22, M23, M30, M31, M32, M33;
    }

    [StructLayout(LayoutKind.Sequential)]
    public partial struct DeviceCaps
    {
        /// <summary>The shader models the device runs (the broadcast boards' colour conversion needs 3.0).</summary>
        public Version PixelShaderVersion, VertexShaderVersion;
        public uint MaxVertexIndex;
        public int MaxTextureSize;
        public int MaxAnisotropy;
        public RenderApi Api;
        /// <summary>Bit n set: PixelFormat n can be used as a texture.</summary>
        public ulong TextureFormats;

        public bool CanTexture(PixelFormat format)
        {
            return (int)format < 64 && (TextureFormats & (1UL << (int)format)) != 0;
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public partial struct AdapterInfo
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string Name;
        public int Left, Top, Right, Bottom;
        public int Monitor;
        /// <summary>The adapter's desktop area.</summary>
        public Rect Position { get { return new Rect(Left, Top, Right, Bottom); } }
        /// <summary>The adapter that heads the card this one is on: every adapter is a card of its own here.</summary>
        public int MasterAdapter { get { return Monitor; } }
    }

    /// <summary>What a recording of draws (an effect layer's content) renders into.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public partial struct BeginRecordingPara
    {
        public ulong OldColorTarget, OldDepthTarget, NewColorTarget, NewDepthTarget;
        public ReplayFilter Filter;
        public int Flags;
        /// <summary>The G-buffer channels the recording renders and what it requires (HDR, ...).</summary>
        public IppGBufferSpec GBuffer;
        public RenderRequirements Requirements;
    }

    /// <summary>Extra camera data of a replay: mirrors, overridden view and projection.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public partial struct RecordingReplayExtra
    {
        public Matrix44A MirrorMatrix;
        public Matrix44A OverrideWs2Cs;
        public Matrix44 OverrideCs2Ss;
    }

    /// <summary>A replay of the recorded scene into a target (mirrors, cubemaps, shadows, effect layers), handed to the engine by reference.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public partial struct RecordingReplay
    {
        public RecordingReplayMode Mode;
        public ReplayFilter Filter;
        public TargetPara Target;
        public RecordingReplayExtra Extra;
        public Matrix44A Matrix;
        public IntPtr IppEngine;
        public ulong ClusterClock;
        public TextureHandle Texture;
        public int TargetSize;
    }

    [StructLayout(LayoutKind.Sequential)]
    public partial struct ShadowPara
    {
        public int Size;
        public float Bias, SlopeBias, Softness, Range;
        public Matrix44 Ws2Ls;
        public Matrix44 Ls2Ss;
        public int Flags;
        /// <summary>The light the shadow belongs to, which of the scene's replays it takes, and its map: size as a power of two, texture.</summary>
        public LightType LightType;
        public ReplayFilter Filter;
        public int TextureSize;
        public TextureHandle Texture;
        /// <summary>World to light space of the light's direction (for the cube map of point lights).</summary>
        public Matrix44 Ws2LsDir;
        /// <summary>Render the map once (not every frame), automatically when it is new, and the trigger of the next render.</summary>
        public int RenderOnce, RenderOnceAuto, RenderOnceTrigger;
    }

    /// <summary>A web map draw: the world window (map units) shown in the node's window, and how tiles load.</summary>
    public partial struct WebMapPara
    {
        public DRect World, Window;
        public WebMapSource Source;
        public WebMapFlags Flags;
        public float Detail, FadeRange;
        public int FadeFrames;
        public WebMapUploadBehavior Upload;
        public float GuardBand, GuardBandZ;
        public string StyleSheet, BingKey;
        public bool Flush;
        public int TextureSlot;
        public VertexFormat Format;
    }

    /// <summary>How a hatch texture is generated from a stroke image.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public partial struct HatchGenPara
    {
        public int Steps, SizeXY, InputStrokes, Mipmaps, InvertInput, InvertOutput;
        public HatchGenFlipPattern FlipPattern;
        public float MaxFill;
        public uint RandomSeed;
        public float WidthAvg, WidthRnd, HeightAvg, HeightRnd;
        public HatchGenStretchMode StretchMode;
        public int StrokeImageSizeXY, StrokeImageBytesPerPixel;
        /// <summary>Filled by the generator: the two hatch textures (engine handles).</summary>
        public uint ResultTexture0, ResultTexture1;
    }

    /// <summary>What an NDI or Spout receiver reports: connection, metadata (UTF-8 strings) and memory.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public partial struct ReceiverStats
    {
        public int Connected, OnProgram, OnPreview;
        public IntPtr ConnMetaData, FrameMetaData, WebControlURL;
        public long CPUMemory, GPUMemory;
    }

    // Vertex layouts the kernel fills: P position, N normal, T texture coordinates, B tangent (with its sign
    // in w), C colour 0xAARRGGBB.
    [StructLayout(LayoutKind.Sequential)]
    public partial struct VertexP
    {
        public float x, y, z;
        public VertexP(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public void Set(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    [StructLayout(LayoutKind.Sequential)]
    public partial struct VertexPT
    {
        public float x, y, z, u, v;
        public VertexPT(float x, float y, float z, float u, float v) { this.x = x; this.y = y; this.z = z; this.u = u; this.v = v; }
        public void Set(float x, float y, float z, float u, float v) { this.x = x; this.y = y; this.z = z; this.u = u; this.v = v; }
    }

    [StructLayout(LayoutKind.Sequential)]
    public partial struct VertexPC
    {
        public float x, y, z;
        public uint c;
        public void Set(float x, float y, float z, uint c) { this.x = x; this.y = y; this.z = z; this.c = c; }
    }

    [StructLayout(LayoutKind.Sequential)]
    public partial struct VertexPN
    {
        public float x, y, z, nx, ny, nz;
        public void Set(float x, float y, float z, float nx, float ny, float nz) { this.x = x; this.y = y; this.z = z; this.nx = nx; this.ny = ny; this.nz = nz; }
    }

    [StructLayout(LayoutKind.Sequential)]
    public partial struct VertexPNT
    {
        public float x, y, z, nx, ny, nz, u, v;
        public void Set(float x, float y, float z, float nx, float ny, float nz, float u, float v)
        {
            this.x = x; this.y = y; this.z = z; this.nx = nx; this.ny = ny; this.nz = nz; this.u = u; this.v = v;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public partial struct VertexPNBT
    {
        public float x, y, z, nx, ny, nz, u, v, bx, by, bz, bw;
        public void Set(float x, float y, float z, float nx, float ny, float nz, float u, float v, float bx, float by, float bz, float bw)
        {
            this.x = x; this.y = y; this.z = z; this.nx = nx; this.ny = ny; this.nz = nz; this.u = u; this.v = v;
            this.bx = bx; this.by = by; this.bz = bz; this.bw = bw;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public partial struct VertexPNBCT
    {
        /// <summary>Position, normal, colour, texture coordinate, tangent and the sign of the binormal.</summary>
        public float px, py, pz, nx, ny, nz;
        public uint c0;
        public float u0, v0;
        public float tx, ty, tz, bs;

        public void Set(float px, float py, float pz, float nx, float ny, float nz, uint c0, float u0, float v0, float tx, float ty, float tz, float bs)
        {
            this.px = px; this.py = py; this.pz = pz; this.nx = nx; this.ny = ny; this.nz = nz; this.c0 = c0;
            this.u0 = u0; this.v0 = v0; this.tx = tx; this.ty = ty; this.tz = tz; this.bs = bs;
        }
    }
}
