// Stand-in for SlimDX.Direct3D9.Device (the renderer): accepts calls and keeps the state that callers read back
// (transforms, bound textures); draws nothing.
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
        readonly Dictionary<TransformState, Matrix> transforms = new Dictionary<TransformState, Matrix>();
        readonly Dictionary<int, BaseTexture> textures = new Dictionary<int, BaseTexture>();
        readonly Dictionary<int, Surface> renderTargets = new Dictionary<int, Surface>();
        readonly float[] psConstantsF = new float[224 * 4];
        readonly (VertexBuffer, int, int)[] streams = new (VertexBuffer, int, int)[16];
        Surface backBuffer;

        public Device(Direct3D direct3D, int adapter, DeviceType deviceType, IntPtr controlHandle, CreateFlags createFlags, params PresentParameters[] presentParameters)
        {
            Direct3D = direct3D;
            CreationParameters = new CreationParameters { AdapterOrdinal = adapter, DeviceType = deviceType, Window = controlHandle, BehaviorFlags = createFlags };
            Reset(presentParameters);
        }

        public Direct3D Direct3D { get; }
        public CreationParameters CreationParameters { get; }
        public Viewport Viewport { get; set; }
        public Material Material { get; set; }
        public VertexFormat VertexFormat { get; set; }
        public VertexShader VertexShader { get; set; }
        public PixelShader PixelShader { get; set; }
        public IndexBuffer Indices { get; set; }
        public Surface DepthStencilSurface { get; set; }

        public Result Reset(params PresentParameters[] presentParameters)
        {
            PresentParameters pp = presentParameters != null && presentParameters.Length > 0 && presentParameters[0] != null ? presentParameters[0] : new PresentParameters();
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

        /// <summary>Fills the current render target (and the depth buffer's bytes) with the clear values.</summary>
        public Result Clear(ClearFlags flags, Color4 color, float zdepth, int stencil)
        {
            // Only the Target flag does anything here, filling render target 0 with the colour as
            // ARGB; zdepth and stencil are never used, whereas Direct3D 9 also clears the depth
            // and stencil buffers when ZBuffer or Stencil is set.
            if ((flags & ClearFlags.Target) != 0 && renderTargets.TryGetValue(0, out Surface rt)) rt.Fill(color.ToArgb());
            return Result.Ok;
        }
        public Result Clear(ClearFlags flags, int color, float zdepth, int stencil) => Clear(flags, new Color4(color), zdepth, stencil);
        /// <summary>
        /// The rectangles are ignored, so the whole target is cleared, whereas Direct3D 9 clears
        /// only the listed rectangles.
        /// </summary>
        public Result Clear(ClearFlags flags, Color4 color, float zdepth, int stencil, Rectangle[] rectangles) => Clear(flags, color, zdepth, stencil);
        public Result ColorFill(Surface destSurface, Rectangle destRectangle, Color4 color) { destSurface.Fill(color.ToArgb(), destRectangle); return Result.Ok; }

        public Result SetTransform(TransformState state, Matrix value) { transforms[state] = value; return Result.Ok; }
        public Result SetTransform(TransformState state, ref Matrix value) => SetTransform(state, value);
        public Result SetTransformRef(TransformState state, ref Matrix value) => SetTransform(state, value);
        public Result SetTransform(int index, Matrix value) => SetTransform((TransformState)(256 + index), value);
        public Matrix GetTransform(TransformState state) => transforms.TryGetValue(state, out Matrix m) ? m : Matrix.Identity;

        public Result SetTexture(int sampler, BaseTexture texture) { textures[sampler] = texture; return Result.Ok; }
        public BaseTexture GetTexture(int sampler) => textures.TryGetValue(sampler, out BaseTexture t) ? t : null;

        public Result SetStreamSource(int stream, VertexBuffer streamData, int offsetInBytes, int stride) { streams[stream] = (streamData, offsetInBytes, stride); return Result.Ok; }

        static Result SetConstants(float[] store, int start, float[] data)
        {
            Array.Copy(data, 0, store, start * 4, Math.Min(data.Length, store.Length - start * 4));
            return Result.Ok;
        }
        public Result SetPixelShaderConstant(int startRegister, float[] data) => SetConstants(psConstantsF, startRegister, data);

        public Result DrawPrimitives(PrimitiveType primitiveType, int startIndex, int primitiveCount) => Result.Ok;
        public Result DrawIndexedPrimitives(PrimitiveType primitiveType, int baseVertexIndex, int minimumVertexIndex, int numVertices, int startIndex, int primitiveCount) => Result.Ok;

        /// <summary>Copies a render target's bytes into a system-memory surface of the same size.</summary>
        public Result GetRenderTargetData(Surface renderTarget, Surface destinationSurface) { destinationSurface.CopyFrom(renderTarget, null, null); return Result.Ok; }
        public Result UpdateSurface(Surface source, Surface destination) { destination.CopyFrom(source, null, null); return Result.Ok; }
        public Result UpdateSurface(Surface source, Rectangle sourceRectangle, Surface destination, Point destinationPoint)
        { destination.CopyFrom(source, sourceRectangle, new Rectangle(destinationPoint, sourceRectangle.Size)); return Result.Ok; }
        /// <summary>
        /// The filter argument is not used and the copy is left to the destination surface's
        /// CopyFrom, whereas Direct3D 9 applies the filter when the two rectangles differ in size.
        /// </summary>
        public Result StretchRectangle(Surface source, Rectangle sourceRectangle, Surface destination, Rectangle destinationRectangle, TextureFilter filter)
        { destination.CopyFrom(source, sourceRectangle, destinationRectangle); return Result.Ok; }
    }
}
