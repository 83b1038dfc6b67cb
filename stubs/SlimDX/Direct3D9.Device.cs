// Stand-in for SlimDX.Direct3D9.Device (the renderer): accepts calls and keeps the state that callers read back
// (render, sampler and texture-stage states, transforms, bound resources, shader constants); draws nothing.
using System;
using System.Collections.Generic;
using System.Drawing;

namespace SlimDX.Direct3D9
{
    public struct CreationParameters
    {
        public int AdapterOrdinal { get; set; }
        public DeviceType DeviceType { get; set; }
        public IntPtr Window { get; set; }
        public CreateFlags BehaviorFlags { get; set; }
    }

    public class Device : ComObject
    {
        readonly Dictionary<RenderState, int> renderStates = new Dictionary<RenderState, int>();
        readonly Dictionary<(int, SamplerState), int> samplerStates = new Dictionary<(int, SamplerState), int>();
        readonly Dictionary<(int, TextureStage), int> stageStates = new Dictionary<(int, TextureStage), int>();
        readonly Dictionary<TransformState, Matrix> transforms = new Dictionary<TransformState, Matrix>();
        readonly Dictionary<int, BaseTexture> textures = new Dictionary<int, BaseTexture>();
        readonly Dictionary<int, Surface> renderTargets = new Dictionary<int, Surface>();
        readonly Dictionary<int, Light> lights = new Dictionary<int, Light>();
        readonly Dictionary<int, bool> lightEnabled = new Dictionary<int, bool>();
        readonly Dictionary<int, Plane> clipPlanes = new Dictionary<int, Plane>();
        readonly float[] vsConstantsF = new float[256 * 4], psConstantsF = new float[224 * 4];
        readonly (VertexBuffer, int, int)[] streams = new (VertexBuffer, int, int)[16];
        PresentParameters presentParameters;
        Surface backBuffer;

        public Device(Direct3D direct3D, int adapter, DeviceType deviceType, IntPtr controlHandle, CreateFlags createFlags, params PresentParameters[] presentParameters)
        {
            Direct3D = direct3D;
            CreationParameters = new CreationParameters { AdapterOrdinal = adapter, DeviceType = deviceType, Window = controlHandle, BehaviorFlags = createFlags };
            Reset(presentParameters);
        }

        public Direct3D Direct3D { get; }
        public CreationParameters CreationParameters { get; }
        public Capabilities Capabilities => new Capabilities { AdapterOrdinal = CreationParameters.AdapterOrdinal, DeviceType = CreationParameters.DeviceType };
        public long AvailableTextureMemory => 512L * 1024 * 1024;
        public Viewport Viewport { get; set; }
        public Material Material { get; set; }
        public Rectangle ScissorRect { get; set; }
        public VertexFormat VertexFormat { get; set; }
        public VertexDeclaration VertexDeclaration { get; set; }
        public VertexShader VertexShader { get; set; }
        public PixelShader PixelShader { get; set; }
        public IndexBuffer Indices { get; set; }
        public Surface DepthStencilSurface { get; set; }
        public bool SoftwareVertexProcessing { get; set; }
        public float NPatchMode { get; set; }
        public int PaletteNumber { get; set; }

        public Result Reset(params PresentParameters[] presentParameters)
        {
            PresentParameters pp = presentParameters != null && presentParameters.Length > 0 && presentParameters[0] != null ? presentParameters[0] : new PresentParameters();
            this.presentParameters = pp.Clone();
            int w = pp.BackBufferWidth, h = pp.BackBufferHeight;
            if ((w <= 0 || h <= 0) && pp.DeviceWindowHandle == IntPtr.Zero && CreationParameters.Window != IntPtr.Zero)
            {
                try { var c = System.Windows.Forms.Control.FromHandle(CreationParameters.Window); if (c != null) { w = c.ClientSize.Width; h = c.ClientSize.Height; } } catch { }
            }
            w = Math.Max(1, w); h = Math.Max(1, h);
            Format f = pp.BackBufferFormat == Format.Unknown ? Format.X8R8G8B8 : pp.BackBufferFormat;
            backBuffer = new Surface(this, w, h, f, Usage.RenderTarget, Pool.Default);
            renderTargets.Clear();
            renderTargets[0] = backBuffer;
            DepthStencilSurface = pp.EnableAutoDepthStencil ? new Surface(this, w, h, pp.AutoDepthStencilFormat, Usage.DepthStencil, Pool.Default) : null;
            Viewport = new Viewport(0, 0, w, h, 0, 1);
            return Result.Ok;
        }
        public Result TestCooperativeLevel() => Result.Ok;
        public Result CheckDeviceState(IntPtr hwnd) => Result.Ok;
        public PresentParameters PresentParameters => presentParameters.Clone();

        public Result BeginScene() => Result.Ok;
        public Result EndScene() => Result.Ok;
        public Result Present() => Result.Ok;
        public Result Present(Rectangle sourceRectangle, Rectangle destinationRectangle) => Result.Ok;
        public Result Present(Rectangle sourceRectangle, Rectangle destinationRectangle, IntPtr windowOverride) => Result.Ok;
        public Result EvictManagedResources() => Result.Ok;

        /// <summary>Fills the current render target (and the depth buffer's bytes) with the clear values.</summary>
        public Result Clear(ClearFlags flags, Color4 color, float zdepth, int stencil)
        {
            if ((flags & ClearFlags.Target) != 0 && renderTargets.TryGetValue(0, out Surface rt)) rt.Fill(color.ToArgb());
            return Result.Ok;
        }
        public Result Clear(ClearFlags flags, int color, float zdepth, int stencil) => Clear(flags, new Color4(color), zdepth, stencil);
        public Result Clear(ClearFlags flags, Color4 color, float zdepth, int stencil, Rectangle[] rectangles) => Clear(flags, color, zdepth, stencil);
        public Result ColorFill(Surface destSurface, Color4 color) { destSurface.Fill(color.ToArgb()); return Result.Ok; }
        public Result ColorFill(Surface destSurface, Rectangle destRectangle, Color4 color) { destSurface.Fill(color.ToArgb(), destRectangle); return Result.Ok; }

        public Result SetRenderState(RenderState state, int value) { renderStates[state] = value; return Result.Ok; }
        public Result SetRenderState(RenderState state, bool value) => SetRenderState(state, value ? 1 : 0);
        public Result SetRenderState(RenderState state, float value) => SetRenderState(state, BitConverter.ToInt32(BitConverter.GetBytes(value), 0));
        public Result SetRenderState<T>(RenderState state, T value) where T : struct, IConvertible => SetRenderState(state, Convert.ToInt32(value));
        public int GetRenderState(RenderState state) => renderStates.TryGetValue(state, out int v) ? v : 0;
        public T GetRenderState<T>(RenderState state) where T : struct
        {
            int v = GetRenderState(state);
            if (typeof(T) == typeof(bool)) return (T)(object)(v != 0);
            if (typeof(T) == typeof(float)) return (T)(object)BitConverter.ToSingle(BitConverter.GetBytes(v), 0);
            if (typeof(T).IsEnum) return (T)Enum.ToObject(typeof(T), v);
            return (T)Convert.ChangeType(v, typeof(T));
        }

        public Result SetSamplerState(int sampler, SamplerState type, int value) { samplerStates[(sampler, type)] = value; return Result.Ok; }
        public Result SetSamplerState(int sampler, SamplerState type, float value) => SetSamplerState(sampler, type, BitConverter.ToInt32(BitConverter.GetBytes(value), 0));
        public Result SetSamplerState(int sampler, SamplerState type, TextureFilter value) => SetSamplerState(sampler, type, (int)value);
        public Result SetSamplerState(int sampler, SamplerState type, TextureAddress value) => SetSamplerState(sampler, type, (int)value);
        public int GetSamplerState(int sampler, SamplerState type) => samplerStates.TryGetValue((sampler, type), out int v) ? v : 0;
        public T GetSamplerState<T>(int sampler, SamplerState type) where T : struct => (T)Enum.ToObject(typeof(T), GetSamplerState(sampler, type));

        public Result SetTextureStageState(int stage, TextureStage type, int value) { stageStates[(stage, type)] = value; return Result.Ok; }
        public Result SetTextureStageState(int stage, TextureStage type, TextureOperation value) => SetTextureStageState(stage, type, (int)value);
        public Result SetTextureStageState(int stage, TextureStage type, TextureArgument value) => SetTextureStageState(stage, type, (int)value);
        public Result SetTextureStageState(int stage, TextureStage type, TextureTransform value) => SetTextureStageState(stage, type, (int)value);
        public Result SetTextureStageState(int stage, TextureStage type, float value) => SetTextureStageState(stage, type, BitConverter.ToInt32(BitConverter.GetBytes(value), 0));
        public int GetTextureStageState(int stage, TextureStage type) => stageStates.TryGetValue((stage, type), out int v) ? v : 0;
        public T GetTextureStageState<T>(int stage, TextureStage type) where T : struct => (T)Enum.ToObject(typeof(T), GetTextureStageState(stage, type));

        public Result SetTransform(TransformState state, Matrix value) { transforms[state] = value; return Result.Ok; }
        public Result SetTransform(TransformState state, ref Matrix value) => SetTransform(state, value);
        public Result SetTransformRef(TransformState state, ref Matrix value) => SetTransform(state, value);
        public Result SetTransform(int index, Matrix value) => SetTransform((TransformState)(256 + index), value);
        public Matrix GetTransform(TransformState state) => transforms.TryGetValue(state, out Matrix m) ? m : Matrix.Identity;
        public Result MultiplyTransform(TransformState state, Matrix value) => SetTransform(state, Matrix.Multiply(value, GetTransform(state)));

        public Result SetTexture(int sampler, BaseTexture texture) { textures[sampler] = texture; return Result.Ok; }
        public BaseTexture GetTexture(int sampler) => textures.TryGetValue(sampler, out BaseTexture t) ? t : null;
        public Result SetRenderTarget(int index, Surface target) { if (target == null) renderTargets.Remove(index); else renderTargets[index] = target; return Result.Ok; }
        public Surface GetRenderTarget(int index) => renderTargets.TryGetValue(index, out Surface s) ? s : null;
        public Surface GetBackBuffer(int swapChain, int backBuffer) => this.backBuffer;
        public Surface GetDepthStencilSurface() => DepthStencilSurface;

        public Result SetLight(int index, Light light) { lights[index] = light; return Result.Ok; }
        public Result SetLight(int index, ref Light light) => SetLight(index, light);
        public Light GetLight(int index) => lights.TryGetValue(index, out Light l) ? l : default(Light);
        public Result EnableLight(int index, bool enable) { lightEnabled[index] = enable; return Result.Ok; }
        public bool IsLightEnabled(int index) => lightEnabled.TryGetValue(index, out bool b) && b;
        public Result SetClipPlane(int index, Plane plane) { clipPlanes[index] = plane; return Result.Ok; }
        public Plane GetClipPlane(int index) => clipPlanes.TryGetValue(index, out Plane p) ? p : default(Plane);

        public Result SetStreamSource(int stream, VertexBuffer streamData, int offsetInBytes, int stride) { streams[stream] = (streamData, offsetInBytes, stride); return Result.Ok; }
        public Result SetStreamSourceFrequency(int stream, int frequency) => Result.Ok;
        public Result SetStreamSourceFrequency(int stream, int frequency, StreamSource source) => Result.Ok;
        public Result GetStreamSource(int stream, out VertexBuffer streamData, out int offsetInBytes, out int stride)
        { (streamData, offsetInBytes, stride) = streams[stream]; return Result.Ok; }

        static Result SetConstants(float[] store, int start, float[] data)
        {
            Array.Copy(data, 0, store, start * 4, Math.Min(data.Length, store.Length - start * 4));
            return Result.Ok;
        }
        static float[] Floats(Matrix m) => m.ToArray();
        static float[] Floats(Vector4 v) => new[] { v.X, v.Y, v.Z, v.W };
        public Result SetVertexShaderConstant(int startRegister, float[] data) => SetConstants(vsConstantsF, startRegister, data);
        public Result SetVertexShaderConstant(int startRegister, Matrix data) => SetConstants(vsConstantsF, startRegister, Floats(data));
        public Result SetVertexShaderConstant(int startRegister, Vector4 data) => SetConstants(vsConstantsF, startRegister, Floats(data));
        public Result SetVertexShaderConstant(int startRegister, Vector4[] data) { for (int i = 0; i < data.Length; i++) SetVertexShaderConstant(startRegister + i, data[i]); return Result.Ok; }
        public Result SetVertexShaderConstant(int startRegister, Matrix[] data) { for (int i = 0; i < data.Length; i++) SetVertexShaderConstant(startRegister + i * 4, data[i]); return Result.Ok; }
        public Result SetVertexShaderConstant(int startRegister, int[] data) => Result.Ok;
        public Result SetVertexShaderConstant(int startRegister, bool[] data) => Result.Ok;
        public Result SetPixelShaderConstant(int startRegister, float[] data) => SetConstants(psConstantsF, startRegister, data);
        public Result SetPixelShaderConstant(int startRegister, Matrix data) => SetConstants(psConstantsF, startRegister, Floats(data));
        public Result SetPixelShaderConstant(int startRegister, Vector4 data) => SetConstants(psConstantsF, startRegister, Floats(data));
        public Result SetPixelShaderConstant(int startRegister, Vector4[] data) { for (int i = 0; i < data.Length; i++) SetPixelShaderConstant(startRegister + i, data[i]); return Result.Ok; }
        public Result SetPixelShaderConstant(int startRegister, Color4 data) => SetPixelShaderConstant(startRegister, data.ToVector4());
        public Result SetPixelShaderConstant(int startRegister, int[] data) => Result.Ok;
        public Result SetPixelShaderConstant(int startRegister, bool[] data) => Result.Ok;
        public float[] GetVertexShaderFloatConstant(int startRegister, int count) { var r = new float[count * 4]; Array.Copy(vsConstantsF, startRegister * 4, r, 0, r.Length); return r; }
        public float[] GetPixelShaderFloatConstant(int startRegister, int count) { var r = new float[count * 4]; Array.Copy(psConstantsF, startRegister * 4, r, 0, r.Length); return r; }

        public Result DrawPrimitives(PrimitiveType primitiveType, int startIndex, int primitiveCount) => Result.Ok;
        public Result DrawIndexedPrimitives(PrimitiveType primitiveType, int baseVertexIndex, int minimumVertexIndex, int numVertices, int startIndex, int primitiveCount) => Result.Ok;
        public Result DrawUserPrimitives<T>(PrimitiveType primitiveType, int primitiveCount, T[] data) where T : struct => Result.Ok;
        public Result DrawUserPrimitives<T>(PrimitiveType primitiveType, int startIndex, int primitiveCount, T[] data) where T : struct => Result.Ok;
        public Result DrawIndexedUserPrimitives<S, T>(PrimitiveType primitiveType, int minimumVertexIndex, int numVertices, int primitiveCount, S[] indexData, Format indexDataFormat, T[] vertexData, int vertexStride) where S : struct where T : struct => Result.Ok;
        public Result DrawIndexedUserPrimitives<S, T>(PrimitiveType primitiveType, int startIndex, int startVertex, int minimumVertexIndex, int numVertices, int primitiveCount, S[] indexData, Format indexDataFormat, T[] vertexData, int vertexStride) where S : struct where T : struct => Result.Ok;

        /// <summary>Copies a render target's bytes into a system-memory surface of the same size.</summary>
        public Result GetRenderTargetData(Surface renderTarget, Surface destinationSurface) { destinationSurface.CopyFrom(renderTarget, null, null); return Result.Ok; }
        public Result GetFrontBufferData(int swapChain, Surface destinationSurface) { destinationSurface.CopyFrom(backBuffer, null, null); return Result.Ok; }
        public Result UpdateSurface(Surface source, Surface destination) { destination.CopyFrom(source, null, null); return Result.Ok; }
        public Result UpdateSurface(Surface source, Rectangle sourceRectangle, Surface destination, Point destinationPoint)
        { destination.CopyFrom(source, sourceRectangle, new Rectangle(destinationPoint, sourceRectangle.Size)); return Result.Ok; }
        public Result UpdateTexture(BaseTexture source, BaseTexture destination) => Result.Ok;
        public Result StretchRectangle(Surface source, Surface destination, TextureFilter filter) { destination.CopyFrom(source, null, null); return Result.Ok; }
        public Result StretchRectangle(Surface source, Rectangle sourceRectangle, Surface destination, Rectangle destinationRectangle, TextureFilter filter)
        { destination.CopyFrom(source, sourceRectangle, destinationRectangle); return Result.Ok; }

        public void SetCursorPosition(int x, int y, bool immediateUpdate) { }
        public void SetCursorPosition(Point position, bool immediateUpdate) { }
        public Result SetCursorProperties(int hotspotX, int hotspotY, Surface cursorBitmap) => Result.Ok;
        public bool ShowCursor { get; set; }
        public Result SetGammaRamp(int swapChain, GammaRamp ramp, bool calibrate) { gammaRamp = ramp; return Result.Ok; }
        public GammaRamp GetGammaRamp(int swapChain) => gammaRamp ?? new GammaRamp();
        GammaRamp gammaRamp;
        public Result SetDialogBoxMode(bool enableDialogs) => Result.Ok;
        public DisplayMode GetDisplayMode(int swapChain) => new DisplayMode { Width = backBuffer.Description.Width, Height = backBuffer.Description.Height, RefreshRate = 60, Format = backBuffer.Description.Format };
    }

    public enum StreamSource { IndexedData = 0x40000000, InstanceData = unchecked((int)0x80000000) }

    public class GammaRamp
    {
        public short[] Red { get; } = Ramp();
        public short[] Green { get; } = Ramp();
        public short[] Blue { get; } = Ramp();
        static short[] Ramp() { var r = new short[256]; for (int i = 0; i < 256; i++) r[i] = unchecked((short)(i * 257)); return r; }
    }

    public class StateBlock : ComObject
    {
        public StateBlock(Device device, StateBlockType type) { Device = device; }
        public Device Device { get; }
        public Result Apply() => Result.Ok;
        public Result Capture() => Result.Ok;
    }

    public class Query : ComObject
    {
        public Query(Device device, QueryType type) { Device = device; Type = type; }
        public Device Device { get; }
        public QueryType Type { get; }
        public Result Issue(Issue flags) => Result.Ok;
        public bool CheckStatus(bool flush) => true;
        public T GetData<T>(bool flush) where T : struct => default(T);
    }
}
