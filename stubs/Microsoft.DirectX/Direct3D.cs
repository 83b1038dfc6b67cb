// Stand-in for managed DirectX's Direct3D (the renderer): a plain stand-in that lets callers run. Manager reports
// one adapter; a Device accepts calls and keeps the state that callers read back; textures, surfaces and buffers
// hold their bytes in memory so that Lock/Unlock and SetData round-trip them; nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Microsoft.DirectX.Direct3D
{
    public class GraphicsException : DirectXException
    {
        public GraphicsException() { }
        public GraphicsException(string message) : base(message) { }
    }
    public class DeviceLostException : GraphicsException { }
    public class DeviceNotResetException : GraphicsException { }
    public class NotAvailableException : GraphicsException { }

    /// <summary>A colour as four floats.</summary>
    [Serializable]
    public struct ColorValue
    {
        public float Red, Green, Blue, Alpha;
        public ColorValue(float red, float green, float blue) { Red = red; Green = green; Blue = blue; Alpha = 1; }
        public ColorValue(float red, float green, float blue, float alpha) { Red = red; Green = green; Blue = blue; Alpha = alpha; }
        public ColorValue(int red, int green, int blue) : this(red / 255f, green / 255f, blue / 255f) { }
        public ColorValue(int red, int green, int blue, int alpha) : this(red / 255f, green / 255f, blue / 255f, alpha / 255f) { }
        public static ColorValue FromColor(Color c) => new ColorValue(c.R / 255f, c.G / 255f, c.B / 255f, c.A / 255f);
        public static ColorValue FromArgb(int argb) => FromColor(Color.FromArgb(argb));
        static int B(float f) => f <= 0 ? 0 : f >= 1 ? 255 : (int)(f * 255 + 0.5f);
        public int ToArgb() => (B(Alpha) << 24) | (B(Red) << 16) | (B(Green) << 8) | B(Blue);
        public Color ToColor() => Color.FromArgb(ToArgb());
        public override string ToString() => $"R:{Red} G:{Green} B:{Blue} A:{Alpha}";
    }

    public struct Viewport
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public float MinZ { get; set; }
        public float MaxZ { get; set; }
        public override string ToString() => $"X:{X} Y:{Y} Width:{Width} Height:{Height} MinZ:{MinZ} MaxZ:{MaxZ}";
    }

    public struct Material
    {
        public ColorValue DiffuseColor { get; set; }
        public ColorValue AmbientColor { get; set; }
        public ColorValue SpecularColor { get; set; }
        public Color Diffuse { get => DiffuseColor.ToColor(); set => DiffuseColor = ColorValue.FromColor(value); }
        public Color Ambient { get => AmbientColor.ToColor(); set => AmbientColor = ColorValue.FromColor(value); }
        public Color Specular { get => SpecularColor.ToColor(); set => SpecularColor = ColorValue.FromColor(value); }
    }

    public struct ExtendedMaterial
    {
    }

    /// <summary>A light slot of the device; Update stores the parameters, Enabled switches it.</summary>
    public class Light
    {
        public LightType Type { get; set; }
        public Color Diffuse { get; set; }
        public Color Specular { get; set; }
        public Color Ambient { get; set; }
        public ColorValue DiffuseColor { get => ColorValue.FromColor(Diffuse); set => Diffuse = value.ToColor(); }
        public ColorValue SpecularColor { get => ColorValue.FromColor(Specular); set => Specular = value.ToColor(); }
        public ColorValue AmbientColor { get => ColorValue.FromColor(Ambient); set => Ambient = value.ToColor(); }
        public Vector3 Position { get; set; }
        public Vector3 Direction { get; set; }
        public float Range { get; set; }
        public float Falloff { get; set; }
        public float Attenuation0 { get; set; }
        public float Attenuation1 { get; set; }
        public float Attenuation2 { get; set; }
        public float InnerConeAngle { get; set; }
        public float OuterConeAngle { get; set; }
        public bool Enabled { get; set; }
        public void Update() { }
    }

    public class LightsCollection
    {
        readonly Dictionary<int, Light> lights = new Dictionary<int, Light>();
        public Light this[int index] { get { if (!lights.TryGetValue(index, out var l)) lights[index] = l = new Light(); return l; } }
        public int Count => 8;
    }

    public struct Caps
    {
        public int MaxTextureWidth => 8192;
        public int MaxTextureHeight => 8192;
        public int MaxVertexIndex => 0xFFFFFF;
        public int MaxAnisotropy => 16;
        public Version VertexShaderVersion => new Version(3, 0);
        public Version PixelShaderVersion => new Version(3, 0);
        public DeviceType DeviceType { get; set; }
        public int AdapterOrdinal { get; set; }
        public DriverCaps DriverCaps => new DriverCaps();
        public TextureCaps TextureCaps => new TextureCaps();
    }

    public struct DriverCaps
    {
        public bool CanAutoGenerateMipMap => true;
        public bool SupportsDynamicTextures => true;
    }

    public struct TextureCaps
    {
        public bool SupportsSquareOnly => false;
    }

    public struct DisplayMode
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public int RefreshRate { get; set; }
        public Format Format { get; set; }
    }

    public class AdapterDetails
    {
        public string Description => "Stand-in display adapter";
        public string DriverName => "stand-in";
        public string DeviceName => @"\\.\DISPLAY1";
        public Version DriverVersion => new Version(1, 0, 0, 0);
        public int VendorId => 0;
        public int DeviceId => 0;
        public int SubSystemId => 0;
        public int Revision => 0;
        public Guid DeviceIdentifier => Guid.Empty;
        public int WhqlLevel => 0;
    }

    public class AdapterInformation
    {
        internal AdapterInformation(int adapter) { Adapter = adapter; }
        public int Adapter { get; }
        public AdapterDetails Information { get; } = new AdapterDetails();
        public DisplayMode CurrentDisplayMode
        {
            get
            {
                Rectangle b = Screen.PrimaryScreen?.Bounds ?? new Rectangle(0, 0, 1920, 1080);
                return new DisplayMode { Width = b.Width, Height = b.Height, RefreshRate = 60, Format = Format.X8R8G8B8 };
            }
        }
    }

    public class AdapterListCollection : IEnumerable<AdapterInformation>
    {
        readonly List<AdapterInformation> list = new List<AdapterInformation> { new AdapterInformation(0) };
        public int Count => list.Count;
        public AdapterInformation this[int index] => list[index];
        public AdapterInformation Default => list[0];
        public IEnumerator<AdapterInformation> GetEnumerator() => list.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => list.GetEnumerator();
    }

    /// <summary>Adapter enumeration and capability checks: one adapter that supports what is asked.</summary>
    public static class Manager
    {
        public static AdapterListCollection Adapters { get; } = new AdapterListCollection();
        public static Caps GetDeviceCaps(int adapter, DeviceType deviceType) => new Caps { AdapterOrdinal = adapter, DeviceType = deviceType };
    }

    public class PresentParameters
    {
        public int BackBufferWidth { get; set; }
        public int BackBufferHeight { get; set; }
        public Format BackBufferFormat { get; set; }
        public int BackBufferCount { get; set; } = 1;
        public SwapEffect SwapEffect { get; set; } = SwapEffect.Discard;
        public IntPtr DeviceWindowHandle { get; set; }
        public Control DeviceWindow { get; set; }
        public bool Windowed { get; set; } = true;
        public bool EnableAutoDepthStencil { get; set; }
        public DepthFormat AutoDepthStencilFormat { get; set; }
        public PresentFlag PresentFlag { get; set; }
        public PresentInterval PresentationInterval { get; set; }
        public PresentParameters Clone() => (PresentParameters)MemberwiseClone();
    }

    /// <summary>Render states as properties; each keeps the value last set.</summary>
    public class RenderStateManager
    {
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>();
        T Get<T>(string name, T def) => Values.TryGetValue(name, out var v) ? (T)v : def;
        void Set(string name, object value) => Values[name] = value;
        public FillMode FillMode { get => Get(nameof(FillMode), FillMode.Solid); set => Set(nameof(FillMode), value); }
        public ShadeMode ShadeMode { get => Get(nameof(ShadeMode), ShadeMode.Gouraud); set => Set(nameof(ShadeMode), value); }
        public Cull CullMode { get => Get(nameof(CullMode), Cull.CounterClockwise); set => Set(nameof(CullMode), value); }
        public bool Lighting { get => Get(nameof(Lighting), true); set => Set(nameof(Lighting), value); }
        public bool SpecularEnable { get => Get(nameof(SpecularEnable), false); set => Set(nameof(SpecularEnable), value); }
        public bool NormalizeNormals { get => Get(nameof(NormalizeNormals), false); set => Set(nameof(NormalizeNormals), value); }
        public int Ambient { get => Get(nameof(Ambient), 0); set => Set(nameof(Ambient), value); }
        public Color AmbientColor { get => Color.FromArgb(Ambient); set => Ambient = value.ToArgb(); }
        public BlendOperation BlendOperation { get => Get(nameof(BlendOperation), BlendOperation.Add); set => Set(nameof(BlendOperation), value); }
        public bool AlphaTestEnable { get => Get(nameof(AlphaTestEnable), false); set => Set(nameof(AlphaTestEnable), value); }
        public Compare AlphaFunction { get => Get(nameof(AlphaFunction), Compare.Always); set => Set(nameof(AlphaFunction), value); }
        public bool StencilEnable { get => Get(nameof(StencilEnable), false); set => Set(nameof(StencilEnable), value); }
        public StencilOperation StencilPass { get => Get(nameof(StencilPass), StencilOperation.Keep); set => Set(nameof(StencilPass), value); }
        public StencilOperation StencilFail { get => Get(nameof(StencilFail), StencilOperation.Keep); set => Set(nameof(StencilFail), value); }
        public int StencilMask { get => Get(nameof(StencilMask), -1); set => Set(nameof(StencilMask), value); }
        public int StencilWriteMask { get => Get(nameof(StencilWriteMask), -1); set => Set(nameof(StencilWriteMask), value); }
        public ColorWriteEnable ColorWriteEnable { get => Get(nameof(ColorWriteEnable), ColorWriteEnable.All); set => Set(nameof(ColorWriteEnable), value); }
        public bool FogEnable { get => Get(nameof(FogEnable), false); set => Set(nameof(FogEnable), value); }
        public Color FogColor { get => Get(nameof(FogColor), Color.Black); set => Set(nameof(FogColor), value); }
        public float FogStart { get => Get(nameof(FogStart), 0f); set => Set(nameof(FogStart), value); }
        public float FogEnd { get => Get(nameof(FogEnd), 1f); set => Set(nameof(FogEnd), value); }
        public float FogDensity { get => Get(nameof(FogDensity), 1f); set => Set(nameof(FogDensity), value); }
        public FogMode FogTableMode { get => Get(nameof(FogTableMode), FogMode.None); set => Set(nameof(FogTableMode), value); }
        public FogMode FogVertexMode { get => Get(nameof(FogVertexMode), FogMode.None); set => Set(nameof(FogVertexMode), value); }
        public bool RangeFogEnable { get => Get(nameof(RangeFogEnable), false); set => Set(nameof(RangeFogEnable), value); }
        public bool PointSpriteEnable { get => Get(nameof(PointSpriteEnable), false); set => Set(nameof(PointSpriteEnable), value); }
        public bool PointScaleEnable { get => Get(nameof(PointScaleEnable), false); set => Set(nameof(PointScaleEnable), value); }
        public float PointSize { get => Get(nameof(PointSize), 1f); set => Set(nameof(PointSize), value); }
        public bool DitherEnable { get => Get(nameof(DitherEnable), false); set => Set(nameof(DitherEnable), value); }
        public float DepthBias { get => Get(nameof(DepthBias), 0f); set => Set(nameof(DepthBias), value); }
        public bool Clipping { get => Get(nameof(Clipping), true); set => Set(nameof(Clipping), value); }
    }

    /// <summary>Sampler states of one sampler, kept as set.</summary>
    public class Sampler
    {
        public TextureAddress AddressU { get; set; } = TextureAddress.Wrap;
        public TextureAddress AddressV { get; set; } = TextureAddress.Wrap;
        public TextureAddress AddressW { get; set; } = TextureAddress.Wrap;
        public TextureFilter MinFilter { get; set; } = TextureFilter.Point;
        public TextureFilter MagFilter { get; set; } = TextureFilter.Point;
        public TextureFilter MipFilter { get; set; } = TextureFilter.None;
        public Color BorderColor { get; set; }
        public int MaxAnisotropy { get; set; } = 1;
        public int MaxMipLevel { get; set; }
    }

    /// <summary>Texture-stage states of one stage, kept as set.</summary>
    public class TextureState
    {
        public TextureOperation ColorOperation { get; set; } = TextureOperation.Disable;
        public TextureOperation AlphaOperation { get; set; } = TextureOperation.Disable;
        public int TextureCoordinateIndex { get; set; }
        public TextureTransform TextureTransform { get; set; } = TextureTransform.Disable;
        public int ConstantColor { get; set; }
    }

    public class StateCollection<T> where T : new()
    {
        readonly Dictionary<int, T> items = new Dictionary<int, T>();
        public T this[int index] { get { if (!items.TryGetValue(index, out var s)) items[index] = s = new T(); return s; } }
    }

    /// <summary>The fixed-function transforms, kept as set.</summary>
    public class Transforms
    {
        readonly Dictionary<int, Matrix> m = new Dictionary<int, Matrix>();
        Matrix Get(int i) => m.TryGetValue(i, out var v) ? v : Matrix.Identity;
        public Matrix World { get => Get(256); set => m[256] = value; }
        public Matrix View { get => Get(2); set => m[2] = value; }
        public Matrix Projection { get => Get(3); set => m[3] = value; }
        public Matrix Texture0 { get => Get(16); set => m[16] = value; }
        public Matrix Texture1 { get => Get(17); set => m[17] = value; }
        public Matrix Texture2 { get => Get(18); set => m[18] = value; }
    }

    public class Device : IDisposable
    {
        readonly Dictionary<int, BaseTexture> textures = new Dictionary<int, BaseTexture>();
        readonly Dictionary<int, Surface> renderTargets = new Dictionary<int, Surface>();
        readonly float[] vsConstants = new float[256 * 4], psConstants = new float[224 * 4];
        Surface backBuffer;

        public Device(int adapter, DeviceType deviceType, Control renderWindow, CreateFlags behaviorFlags, params PresentParameters[] presentationParameters)
            : this(adapter, deviceType, renderWindow?.Handle ?? IntPtr.Zero, behaviorFlags, presentationParameters) { }
        public Device(int adapter, DeviceType deviceType, IntPtr renderWindowHandle, CreateFlags behaviorFlags, params PresentParameters[] presentationParameters)
        {
            DeviceCaps = Manager.GetDeviceCaps(adapter, deviceType);
            Reset(presentationParameters);
        }

        public Caps DeviceCaps { get; }
        public PresentParameters PresentationParameters { get; private set; }
        public RenderStateManager RenderState { get; } = new RenderStateManager();
        public StateCollection<Sampler> SamplerState { get; } = new StateCollection<Sampler>();
        public StateCollection<TextureState> TextureState { get; } = new StateCollection<TextureState>();
        public Transforms Transform { get; } = new Transforms();
        public LightsCollection Lights { get; } = new LightsCollection();
        public Material Material { get; set; }
        public Viewport Viewport { get; set; }
        public VertexFormats VertexFormat { get; set; }
        public VertexDeclaration VertexDeclaration { get; set; }
        public VertexShader VertexShader { get; set; }
        public PixelShader PixelShader { get; set; }
        public IndexBuffer Indices { get; set; }
        public bool SoftwareVertexProcessing { get; set; }
        public bool Disposed { get; private set; }

        public event EventHandler DeviceLost;
        public event EventHandler DeviceReset;
        public event EventHandler Disposing;

        public void Reset(params PresentParameters[] presentationParameters)
        {
            var pp = presentationParameters != null && presentationParameters.Length > 0 && presentationParameters[0] != null ? presentationParameters[0] : new PresentParameters();
            PresentationParameters = pp.Clone();
            int w = Math.Max(1, pp.BackBufferWidth), h = Math.Max(1, pp.BackBufferHeight);
            backBuffer = new Surface(this, w, h, pp.BackBufferFormat == Format.Unknown ? Format.X8R8G8B8 : pp.BackBufferFormat, Usage.RenderTarget, Pool.Default);
            renderTargets.Clear(); renderTargets[0] = backBuffer;
            Viewport = new Viewport { Width = w, Height = h, MaxZ = 1 };
            DeviceReset?.Invoke(this, EventArgs.Empty);
        }
        public void TestCooperativeLevel() { }
        public void Present() { }
        public void Present(Control overrideWindow) { }
        public void Present(Rectangle sourceRectangle, Rectangle destRectangle, Control overrideWindow) { }

        public void Clear(ClearFlags flags, Color color, float zdepth, int stencil) => Clear(flags, color.ToArgb(), zdepth, stencil);
        public void Clear(ClearFlags flags, int color, float zdepth, int stencil)
        {
            if ((flags & ClearFlags.Target) != 0 && renderTargets.TryGetValue(0, out var rt)) rt.Fill(color);
        }
        public void Clear(ClearFlags flags, Color color, float zdepth, int stencil, Rectangle[] regions) => Clear(flags, color, zdepth, stencil);
        public void ColorFill(Surface surface, Rectangle rect, Color color) => surface.Fill(color.ToArgb());

        public void SetTexture(int stage, BaseTexture texture) { textures[stage] = texture; }
        public BaseTexture GetTexture(int stage) => textures.TryGetValue(stage, out var t) ? t : null;
        public Surface GetRenderTarget(int index) => renderTargets.TryGetValue(index, out var s) ? s : null;
        public Surface CreateOffscreenPlainSurface(int width, int height, Format format, Pool pool) => new Surface(this, width, height, format, Usage.None, pool);
        public Surface CreateRenderTarget(int width, int height, Format format, MultiSampleType multiSample, int quality, bool lockable) => new Surface(this, width, height, format, Usage.RenderTarget, Pool.Default);
        public Surface CreateDepthStencilSurface(int width, int height, DepthFormat format, MultiSampleType multiSample, int quality, bool discard) => new Surface(this, width, height, Format.D24S8, Usage.DepthStencil, Pool.Default);
        public void GetRenderTargetData(Surface renderTarget, Surface destSurface) => destSurface.CopyFrom(renderTarget, null, null);
        public void UpdateSurface(Surface sourceSurface, Surface destinationSurface) => destinationSurface.CopyFrom(sourceSurface, null, null);
        public void UpdateSurface(Surface sourceSurface, Rectangle sourceRect, Surface destinationSurface, Point destPoint) => destinationSurface.CopyFrom(sourceSurface, sourceRect, new Rectangle(destPoint, sourceRect.Size));
        public void StretchRectangle(Surface sourceSurface, Rectangle sourceRectangle, Surface destSurface, Rectangle destRectangle, TextureFilter filter) => destSurface.CopyFrom(sourceSurface, sourceRectangle, destRectangle);

        public void SetStreamSource(int streamNumber, VertexBuffer streamData, int offsetInBytes) { }
        public void SetStreamSource(int streamNumber, VertexBuffer streamData, int offsetInBytes, int stride) { }
        public void DrawPrimitives(PrimitiveType primitiveType, int startVertex, int primitiveCount) { }
        public void DrawIndexedPrimitives(PrimitiveType primitiveType, int baseVertex, int minVertexIndex, int numVertices, int startIndex, int primCount) { }

        static void Store(float[] store, int start, float[] data) => Array.Copy(data, 0, store, start * 4, Math.Min(data.Length, store.Length - start * 4));
        public void SetVertexShaderConstant(int startRegister, float[] constantData) => Store(vsConstants, startRegister, constantData);
        public void SetVertexShaderConstant(int startRegister, Matrix constantData) => Store(vsConstants, startRegister, constantData.ToArray());
        public void SetVertexShaderConstant(int startRegister, Vector4 constantData) => Store(vsConstants, startRegister, new[] { constantData.X, constantData.Y, constantData.Z, constantData.W });
        public void SetVertexShaderConstant(int startRegister, Vector4[] constantData) { for (int i = 0; i < constantData.Length; i++) SetVertexShaderConstant(startRegister + i, constantData[i]); }
        public void SetPixelShaderConstant(int startRegister, float[] constantData) => Store(psConstants, startRegister, constantData);
        public void SetPixelShaderConstant(int startRegister, Matrix constantData) => Store(psConstants, startRegister, constantData.ToArray());
        public void SetPixelShaderConstant(int startRegister, Vector4 constantData) => Store(psConstants, startRegister, new[] { constantData.X, constantData.Y, constantData.Z, constantData.W });
        public void SetPixelShaderConstant(int startRegister, Vector4[] constantData) { for (int i = 0; i < constantData.Length; i++) SetPixelShaderConstant(startRegister + i, constantData[i]); }


        public void Dispose()
        {
            if (Disposed) return;
            Disposing?.Invoke(this, EventArgs.Empty);
            Disposed = true;
        }
    }


    public struct SurfaceDescription
    {
        public Format Format { get; set; }
        public ResourceType Type { get; set; }
        public Usage Usage { get; set; }
        public Pool Pool { get; set; }
        public MultiSampleType MultiSampleType { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
    }

    public struct ImageInformation
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public int Depth { get; set; }
        public int MipLevels { get; set; }
        public Format Format { get; set; }
        public ResourceType ResourceType { get; set; }
        public ImageFileFormat ImageFileFormat { get; set; }
    }
}
