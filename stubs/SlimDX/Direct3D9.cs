// Stand-in for SlimDX.Direct3D9 (the renderer): a plain stand-in that lets callers run. Direct3D reports one
// adapter; a Device accepts calls and keeps the state that callers read back; textures, surfaces and buffers
// hold their bytes in memory so that Lock/Unlock round-trips them; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;

namespace SlimDX.Direct3D9
{
    public class Direct3D : ComObject
    {
        readonly List<AdapterInformation> adapters = new List<AdapterInformation> { new AdapterInformation(0) };
        public Direct3D() { }
        public IList<AdapterInformation> Adapters => adapters;
        public int AdapterCount => adapters.Count;
        public Capabilities GetDeviceCaps(int adapter, DeviceType deviceType) => new Capabilities { AdapterOrdinal = adapter, DeviceType = deviceType };
        /// <summary>
        /// Always one mode, the current one, whatever the format; Direct3D counts every mode the
        /// adapter has in that format.
        /// </summary>
        public int GetAdapterModeCount(int adapter, Format format) => 1;
        public DisplayMode EnumerateAdapterModes(int adapter, Format format, int mode) => adapters[adapter].CurrentDisplayMode;
        public bool CheckDeviceMultisampleType(int adapter, DeviceType deviceType, Format surfaceFormat, bool windowed, MultisampleType multisampleType, out int qualityLevels)
        { qualityLevels = 1; return multisampleType == MultisampleType.None; }
    }

    public class AdapterInformation
    {
        internal AdapterInformation(int adapter) { Adapter = adapter; Details = new AdapterDetails(adapter); }
        public int Adapter { get; }
        public AdapterDetails Details { get; }
        public DisplayMode CurrentDisplayMode
        {
            get
            {
                // Every adapter reports the primary screen's size at a fixed 60 Hz with X8R8G8B8;
                // Direct3D reports each adapter's actual mode.
                Rectangle b = System.Windows.Forms.Screen.PrimaryScreen?.Bounds ?? new Rectangle(0, 0, 1920, 1080);
                return new DisplayMode { Width = b.Width, Height = b.Height, RefreshRate = 60, Format = Format.X8R8G8B8 };
            }
        }
    }

    public class AdapterDetails
    {
        internal AdapterDetails(int adapter) { DeviceName = @"\\.\DISPLAY" + (adapter + 1); }
        public string Description => "Stand-in display adapter";
        public string DriverName => "stand-in";
        public string DeviceName { get; }
        public Version DriverVersion => new Version(1, 0, 0, 0);
        public int VendorId => 0;
        public int DeviceId => 0;
        public int SubsystemId => 0;
        public int Revision => 0;
        public Guid DeviceIdentifier => Guid.Empty;
        public int WhqlLevel => 0;
    }

    public struct DisplayMode
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public int RefreshRate { get; set; }
        public Format Format { get; set; }
        public float AspectRatio => Height == 0 ? 0 : (float)Width / Height;
        public override string ToString() => $"{Width}x{Height} {RefreshRate}Hz {Format}";
    }

    /// <summary>What the stand-in device offers: the usual limits of a Direct3D 9 (shader model 3) card.</summary>
    public class Capabilities
    {
        public int AdapterOrdinal { get; set; }
        public DeviceType DeviceType { get; set; }
        public int MaxAnisotropy { get; set; } = 16;
    }

    public class PresentParameters
    {
        public int BackBufferWidth { get; set; }
        public int BackBufferHeight { get; set; }
        public Format BackBufferFormat { get; set; }
        public IntPtr DeviceWindowHandle { get; set; }
        public bool EnableAutoDepthStencil { get; set; }
        public Format AutoDepthStencilFormat { get; set; }
        public PresentParameters Clone() => (PresentParameters)MemberwiseClone();
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Viewport
    {
        public Viewport(int x, int y, int width, int height) { X = x; Y = y; Width = width; Height = height; MinZ = 0; MaxZ = 1; }
        public Viewport(int x, int y, int width, int height, float minZ, float maxZ) { X = x; Y = y; Width = width; Height = height; MinZ = minZ; MaxZ = maxZ; }
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public float MinZ { get; set; }
        public float MaxZ { get; set; }
        public override string ToString() => $"X:{X} Y:{Y} Width:{Width} Height:{Height} MinZ:{MinZ} MaxZ:{MaxZ}";
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Material : IEquatable<Material>
    {
        public Color4 Diffuse { get; set; }
        public Color4 Ambient { get; set; }
        public Color4 Specular { get; set; }
        public Color4 Emissive { get; set; }
        public float Power { get; set; }
        public static bool operator ==(Material a, Material b) => a.Equals(b);
        public static bool operator !=(Material a, Material b) => !a.Equals(b);
        public bool Equals(Material o) => Diffuse == o.Diffuse && Ambient == o.Ambient && Specular == o.Specular && Emissive == o.Emissive && Power == o.Power;
        public override bool Equals(object obj) => obj is Material m && Equals(m);
        public override int GetHashCode() => Diffuse.GetHashCode() ^ Ambient.GetHashCode() ^ Specular.GetHashCode() ^ Emissive.GetHashCode() ^ Power.GetHashCode();
    }

    public struct ExtendedMaterial : IEquatable<ExtendedMaterial>
    {
        public Material MaterialD3D { get; set; }
        public string TextureFileName { get; set; }
        public bool Equals(ExtendedMaterial o) => MaterialD3D == o.MaterialD3D && TextureFileName == o.TextureFileName;
        public override bool Equals(object obj) => obj is ExtendedMaterial m && Equals(m);
        public override int GetHashCode() => MaterialD3D.GetHashCode() ^ (TextureFileName?.GetHashCode() ?? 0);
    }

    public struct Light
    {
        public LightType Type { get; set; }
        public Color4 Diffuse { get; set; }
        public Vector3 Position { get; set; }
        public float Range { get; set; }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct VertexElement
    {
        public static readonly VertexElement VertexDeclarationEnd = new VertexElement(255, 0, DeclarationType.Unused, DeclarationMethod.Default, DeclarationUsage.Position, 0);
        public VertexElement(short stream, short offset, DeclarationType type, DeclarationMethod method, DeclarationUsage usage, byte usageIndex)
        { Stream = stream; Offset = offset; Type = type; Method = method; Usage = usage; UsageIndex = usageIndex; }
        public short Stream;
        public short Offset;
        public DeclarationType Type;
        public DeclarationMethod Method;
        public DeclarationUsage Usage;
        public byte UsageIndex;
    }

    public struct SurfaceDescription
    {
        public Format Format { get; set; }
        public ResourceType Type { get; set; }
        public Usage Usage { get; set; }
        public Pool Pool { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
    }

    public struct ImageInformation
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public int Depth { get; set; }
        public Format Format { get; set; }
    }

    static class Formats
    {
        /// <summary>Bytes per pixel of the uncompressed formats (block formats count per 4x4 block row below).</summary>
        public static int BytesPerPixel(Format f)
        {
            switch (f)
            {
                case Format.A8: case Format.L8: case Format.P8: case Format.R3G3B2: case Format.A4L4: return 1;
                case Format.R5G6B5: case Format.X1R5G5B5: case Format.A1R5G5B5: case Format.A4R4G4B4: case Format.A8R3G3B2: case Format.X4R4G4B4:
                case Format.A8L8: case Format.A8P8: case Format.V8U8: case Format.L6V5U5: case Format.D16: case Format.D16Lockable: case Format.D15S1: case Format.L16:
                case Format.R16F: case Format.Index16: case Format.R8G8_B8G8: case Format.G8R8_G8B8: case Format.UYVY: case Format.Yuy2: return 2;
                case Format.R8G8B8: return 3;
                case Format.A16B16G16R16: case Format.Q16W16V16U16: case Format.A16B16G16R16F: case Format.G32R32F: return 8;
                case Format.A32B32G32R32F: return 16;
                default: return 4;
            }
        }
        public static int Pitch(Format f, int width)
        {
            if (f == Format.Dxt1) return Math.Max(1, (width + 3) / 4) * 8;
            if (f == Format.Dxt2 || f == Format.Dxt3 || f == Format.Dxt4 || f == Format.Dxt5) return Math.Max(1, (width + 3) / 4) * 16;
            return width * BytesPerPixel(f);
        }
        public static int Rows(Format f, int height) => f >= Format.Dxt1 && (f == Format.Dxt1 || f == Format.Dxt2 || f == Format.Dxt3 || f == Format.Dxt4 || f == Format.Dxt5) ? Math.Max(1, (height + 3) / 4) : height;
        public static ImageFileFormat FileFormat(string name)
        {
            switch (System.IO.Path.GetExtension(name ?? "").ToLowerInvariant())
            {
                case ".jpg": case ".jpeg": return ImageFileFormat.Jpg;
                case ".png": return ImageFileFormat.Png;
                case ".tga": return ImageFileFormat.Tga;
                case ".dds": return ImageFileFormat.Dds;
                default: return ImageFileFormat.Bmp;
            }
        }
        public static int VertexSize(VertexFormat fvf)
        {
            int size = 0;
            switch (fvf & VertexFormat.PositionMask)
            {
                case VertexFormat.Position: size += 12; break;
                case VertexFormat.PositionRhw: case VertexFormat.PositionW: size += 16; break;
                case VertexFormat.PositionBlend1: size += 16; break;
                case VertexFormat.PositionBlend2: size += 20; break;
                case VertexFormat.PositionBlend3: size += 24; break;
                case VertexFormat.PositionBlend4: size += 28; break;
                case VertexFormat.PositionBlend5: size += 32; break;
            }
            if ((fvf & VertexFormat.Normal) != 0) size += 12;
            if ((fvf & VertexFormat.PointSize) != 0) size += 4;
            if ((fvf & VertexFormat.Diffuse) != 0) size += 4;
            if ((fvf & VertexFormat.Specular) != 0) size += 4;
            int tex = ((int)fvf >> 8) & 0xf;
            for (int i = 0; i < tex; i++)
            {
                int bits = ((int)fvf >> (16 + i * 2)) & 3; // 0: 2D, 1: 3D, 2: 4D, 3: 1D
                size += bits == 0 ? 8 : bits == 1 ? 12 : bits == 2 ? 16 : 4;
            }
            return size;
        }
        public static int DeclTypeSize(DeclarationType t)
        {
            switch (t)
            {
                case DeclarationType.Float1: case DeclarationType.Color: case DeclarationType.Ubyte4: case DeclarationType.Short2: case DeclarationType.UByte4N:
                case DeclarationType.Short2N: case DeclarationType.UShort2N: case DeclarationType.UDec3: case DeclarationType.Dec3N: case DeclarationType.HalfTwo: return 4;
                case DeclarationType.Float2: case DeclarationType.Short4: case DeclarationType.Short4N: case DeclarationType.UShort4N: case DeclarationType.HalfFour: return 8;
                case DeclarationType.Float3: return 12;
                case DeclarationType.Float4: return 16;
                default: return 0;
            }
        }
    }
}
