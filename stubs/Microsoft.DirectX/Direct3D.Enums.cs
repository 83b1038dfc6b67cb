// Stand-in for managed DirectX's Direct3D enumerations (values as in Direct3D 9, names as in managed DirectX).
using System;

namespace Microsoft.DirectX.Direct3D
{
    public enum DeviceType { Hardware = 1, Reference = 2, Software = 3, NullReference = 4 }
    [Flags] public enum CreateFlags { None = 0, FpuPreserve = 2, Multithreaded = 4, PureDevice = 0x10, SoftwareVertexProcessing = 0x20, HardwareVertexProcessing = 0x40, MixedVertexProcessing = 0x80, DisableDriverManagement = 0x100, AdapterGroupDevice = 0x200, DisableExtendedDriverManagement = 0x400, NoWindowChanges = 0x800 }
    public enum Format
    {
        Unknown = 0, R8G8B8 = 20, A8R8G8B8 = 21, X8R8G8B8 = 22, R5G6B5 = 23, X1R5G5B5 = 24, A1R5G5B5 = 25, A4R4G4B4 = 26, R3G3B2 = 27, A8 = 28,
        A8R3G3B2 = 29, X4R4G4B4 = 30, A2B10G10R10 = 31, A8B8G8R8 = 32, X8B8G8R8 = 33, G16R16 = 34, A2R10G10B10 = 35, A16B16G16R16 = 36,
        A8P8 = 40, P8 = 41, L8 = 50, A8L8 = 51, A4L4 = 52, V8U8 = 60, L6V5U5 = 61, X8L8V8U8 = 62, Q8W8V8U8 = 63, V16U16 = 64, A2W10V10U10 = 67,
        D16Lockable = 70, D32 = 71, D15S1 = 73, D24S8 = 75, D24X8 = 77, D24X4S4 = 79, D16 = 80, L16 = 81, D32SingleLockable = 82, D24SingleS8 = 83,
        VertexData = 100, Index16 = 101, Index32 = 102, Q16W16V16U16 = 110, R16F = 111, G16R16F = 112, A16B16G16R16F = 113, R32F = 114, G32R32F = 115, A32B32G32R32F = 116,
        CxV8U8 = 117, A1 = 118,
        Dxt1 = 0x31545844, Dxt2 = 0x32545844, Dxt3 = 0x33545844, Dxt4 = 0x34545844, Dxt5 = 0x35545844,
        R8G8_B8G8 = 0x47424752, G8R8_G8B8 = 0x42475247, UYVY = 0x59565955, Yuy2 = 0x32595559, Multi2Argb8 = 0x3154454d
    }
    public enum Pool { Default = 0, Managed = 1, SystemMemory = 2, Scratch = 3 }
    [Flags] public enum Usage { None = 0, RenderTarget = 1, DepthStencil = 2, WriteOnly = 8, SoftwareProcessing = 0x10, DoNotClip = 0x20, Points = 0x40, RTPatches = 0x80, NPatches = 0x100, Dynamic = 0x200, AutoGenerateMipMap = 0x400, DisplacementMap = 0x4000 }
    [Flags] public enum LockFlags { None = 0, ReadOnly = 0x10, NoSystemLock = 0x800, NoOverwrite = 0x1000, Discard = 0x2000, DoNotWait = 0x4000, NoDirtyUpdate = 0x8000 }
    [Flags]
    public enum VertexFormats
    {
        None = 0, Position = 2, PositionRhw = 4, PositionBlend1 = 6, PositionBlend2 = 8, PositionBlend3 = 0xa, PositionBlend4 = 0xc, PositionBlend5 = 0xe, PositionW = 0x4002,
        PositionMask = 0x400e, Normal = 0x10, PointSize = 0x20, Diffuse = 0x40, Specular = 0x80,
        Texture0 = 0, Texture1 = 0x100, Texture2 = 0x200, Texture3 = 0x300, Texture4 = 0x400, Texture5 = 0x500, Texture6 = 0x600, Texture7 = 0x700, Texture8 = 0x800, PositionNormal = 0x12, PositionTextured = 0x102, PositionNormalTextured = 0x112, PositionColored = 0x42, PositionColoredTextured = 0x142, Transformed = 4, TransformedColored = 0x44, TransformedTextured = 0x104,
        TextureCountMask = 0xf00, TextureCountShift = 8, LastBetaUByte4 = 0x1000, LastBetaD3DColor = 0x8000
    }
    public enum PrimitiveType { PointList = 1, LineList = 2, LineStrip = 3, TriangleList = 4, TriangleStrip = 5, TriangleFan = 6 }
    [Flags] public enum ClearFlags { None = 0, Target = 1, ZBuffer = 2, Stencil = 4, All = 7 }
    public enum TransformState { View = 2, Projection = 3, Texture0 = 16, Texture1 = 17, Texture2 = 18, Texture3 = 19, Texture4 = 20, Texture5 = 21, Texture6 = 22, Texture7 = 23, World = 256, World1 = 257, World2 = 258, World3 = 259 }
    public enum Blend { Zero = 1, One = 2, SourceColor = 3, InvSourceColor = 4, SourceAlpha = 5, InvSourceAlpha = 6, DestinationAlpha = 7, InvDestinationAlpha = 8, DestinationColor = 9, InvDestinationColor = 10, SourceAlphaSat = 11, BothSourceAlpha = 12, BothInvSourceAlpha = 13, BlendFactor = 14, InvBlendFactor = 15 }
    public enum BlendOperation { Add = 1, Subtract = 2, ReverseSubtract = 3, Minimum = 4, Maximum = 5 }
    public enum Compare { Never = 1, Less = 2, Equal = 3, LessEqual = 4, Greater = 5, NotEqual = 6, GreaterEqual = 7, Always = 8 }
    public enum Cull { None = 1, Clockwise = 2, CounterClockwise = 3 }
    public enum FillMode { Point = 1, WireFrame = 2, Solid = 3 }
    public enum ShadeMode { Flat = 1, Gouraud = 2, Phong = 3 }
    public enum StencilOperation { Keep = 1, Zero = 2, Replace = 3, IncrementSaturate = 4, DecrementSaturate = 5, Invert = 6, Increment = 7, Decrement = 8 }
    public enum ColorSource { Material = 0, Color1 = 1, Color2 = 2 }
    public enum TextureFilter { None = 0, Point = 1, Linear = 2, Anisotropic = 3, PyramidalQuad = 6, GaussianQuad = 7 }
    [Flags] public enum ColorWriteEnable { Red = 1, Green = 2, Blue = 4, Alpha = 8, All = 15 }
    public enum LightType { None = 0, Point = 1, Spot = 2, Directional = 3 }
    [Flags] public enum TextureArgument { Diffuse = 0, Current = 1, TextureColor = 2, TFactor = 3, Specular = 4, Temp = 5, Constant = 6, SelectMask = 15, Complement = 16, AlphaReplicate = 32 }
    public enum TextureTransform { Disable = 0, Count1 = 1, Count2 = 2, Count3 = 3, Count4 = 4, Projected = 256 }
    public enum SamplerState { AddressU = 1, AddressV = 2, AddressW = 3, BorderColor = 4, MagFilter = 5, MinFilter = 6, MipFilter = 7, MipMapLodBias = 8, MaxMipLevel = 9, MaxAnisotropy = 10, SrgbTexture = 11, ElementIndex = 12, DMapOffset = 13 }
    public enum DeclarationType { Float1 = 0, Float2 = 1, Float3 = 2, Float4 = 3, Color = 4, Ubyte4 = 5, Short2 = 6, Short4 = 7, UByte4N = 8, Short2N = 9, Short4N = 10, UShort2N = 11, UShort4N = 12, UDec3 = 13, Dec3N = 14, HalfTwo = 15, HalfFour = 16, Unused = 17 }
    public enum DeclarationMethod { Default = 0, PartialU = 1, PartialV = 2, CrossUV = 3, UV = 4, Lookup = 5, LookupPresampled = 6 }
    public enum DeclarationUsage { Position = 0, BlendWeight = 1, BlendIndices = 2, Normal = 3, PointSize = 4, TextureCoordinate = 5, Tangent = 6, BiNormal = 7, TessellateFactor = 8, PositionTransformed = 9, Color = 10, Fog = 11, Depth = 12, Sample = 13 }
    [Flags]
    public enum MeshFlags
    {
        None = 0, Use32Bit = 1, DoNotClip = 2, Points = 4, RTPatches = 8, NPatches = 0x4000, VertexBufferSystemMemory = 0x10, VertexBufferManaged = 0x20, VertexBufferWriteOnly = 0x40,
        VertexBufferDynamic = 0x80, VertexBufferSoftware = 0x8000, IndexBufferSystemMemory = 0x100, IndexBufferManaged = 0x200, IndexBufferWriteOnly = 0x400, IndexBufferDynamic = 0x800,
        IndexBufferSoftware = 0x10000, VertexBufferShare = 0x1000, UseHardwareOnly = 0x2000, SystemMemory = 0x110, Managed = 0x220, WriteOnly = 0x440, Dynamic = 0x880, Software = 0x18000
    }
    [Flags] public enum ShaderFlags { None = 0, Debug = 1, SkipValidation = 2, SkipOptimization = 4, PackMatrixRowMajor = 8, PackMatrixColumnMajor = 0x10, PartialPrecision = 0x20, AvoidFlowControl = 0x200, PreferFlowControl = 0x400, OptimizationLevel3 = 0x8000 }
    [Flags] public enum Filter { Default = -1, None = 1, Point = 2, Linear = 3, Triangle = 4, Box = 5, MirrorU = 0x10000, MirrorV = 0x20000, MirrorW = 0x40000, Mirror = 0x70000, Dither = 0x80000, DitherDiffusion = 0x100000, SrgbIn = 0x200000, SrgbOut = 0x400000, Srgb = 0x600000 }
    public enum ResourceType { Surface = 1, Volume = 2, Texture = 3, VolumeTexture = 4, CubeTexture = 5, VertexBuffer = 6, IndexBuffer = 7 }
}
