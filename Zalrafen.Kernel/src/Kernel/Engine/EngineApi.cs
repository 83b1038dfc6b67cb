// EngineApi: the kernel's entry points into its native renderer. The parameter blocks and handles are the
// kernel's own types; each call hands primitives and pointers on to the renderer, which is the stand-in
// Zalrafen.Kernel.Native.NativeRenderer (stubs/Zalrafen.Kernel.Native): it keeps what it is given and draws nothing.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Zalrafen.Kernel.Native;

namespace Zalrafen.Kernel.Engine
{
    public static unsafe partial class EngineApi
    {
        /// <summary>The kinds of renderer objects behind the handles.</summary>
        public enum ObjectKind
        {
            Texture = 1,
            Geometry,
            Shadow,
            Recording,
            AnimationRig,
            WebMap,
            NdiReceiver,
            SpoutReceiver,
        }

        public enum ConfigKey
        {
            CacheDir,
            CacheDirDX11,
        }

        public const VertexFormat VERTEXFORMAT_POSITIONNORMALTEXTURED = VertexFormat.PositionNormalTextured;
        public const VertexFormat VERTEXFORMAT_BLENDINSTANCEDATA = VertexFormat.InstanceTransform | VertexFormat.InstanceColor;

        /// <summary>An NDI source to receive.</summary>
        public struct NDIReceiverPara
        {
            public string SourceName;
            public int LowBandwidth, LowLatency, Mipmaps, HighColorDepth;
        }

        /// <summary>A Spout sender to receive. Gamma is the node's own gamma enum.</summary>
        public struct SpoutReceiverPara
        {
            public string SenderName;
            public Enum Gamma;
            public int Premultiply, Mipmaps, HardSync;
        }

        static readonly Dictionary<DeviceTexResource, TextureHandle> deviceTextures = new Dictionary<DeviceTexResource, TextureHandle>();
        static readonly List<TextureHandle> delayedRecycle = new List<TextureHandle>();
        static int mainThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
        static ulong clusterClock;
        static int recordingPause;
        static BeginRecordingPara currentRecording;
        static uint colorFillTarget;

        // ---- runlevels, device and settings ----

        /// <summary>Starts the renderer's runlevel; nonzero on success.</summary>
        public static int OnInitRunlevel(int level)
        {
            if (level == 0) mainThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
            return 1;
        }

        public static void OnExitRunlevel(int level) { }

        public static int IsMainThread() { return System.Threading.Thread.CurrentThread.ManagedThreadId == mainThreadId ? 1 : 0; }

        public static bool DeviceReady() { return true; }
        public static int TestDevice() { return 1; }
        public static bool WaitingForEndScene() { return false; }

        public static void SetConfigValue(ConfigKey key, string value) { NativeRenderer.SetConfig((int)key, value); }

        public static string GetConfigValue(ConfigKey key) { return NativeRenderer.GetConfig((int)key); }

        public static void ShaderCoverage(string file) { }

        public static void SetClusterClock(ulong clock) { clusterClock = clock; }

        public static void SetReplayPerfSetting(ReplayPerfLevel level, ReplayPerfFlags flags) { }

        public static void FlushStateCache(FlushFlags flags) { }

        public static int GetAdapterCount() { return NativeRenderer.AdapterCount; }

        /// <summary>Fills the adapter's name and desktop area; nonzero when there is such an adapter.</summary>
        public static int GetAdapterInfo(int adapter, ref AdapterInfo info)
        {
            string name;
            if (!NativeRenderer.GetAdapter(adapter, out name, out info.Left, out info.Top, out info.Right, out info.Bottom)) return 0;
            info.Name = name;
            info.Monitor = adapter;
            return 1;
        }

        public static void GetDeviceCaps(ref DeviceCaps caps)
        {
            caps.MaxTextureSize = NativeRenderer.MaxTextureSize;
            caps.MaxVertexIndex = 0xFFFFFF;
            caps.MaxAnisotropy = 16;
            caps.Api = RenderApi.D3D9;
            caps.TextureFormats = ulong.MaxValue;
            caps.PixelShaderVersion = new Version(3, 0);
            caps.VertexShaderVersion = new Version(3, 0);
        }

        /// <summary>Multisampling the renderer uses for a G-buffer spec: samples from its AA bits, quality 0.</summary>
        public static void GetMultisampling(IppGBufferSpec spec, PixelFormat format, out int samples, out int quality)
        {
            IppGBufferSpec aa = spec & IppGBufferSpec.AASampleMask;
            samples = aa == IppGBufferSpec.DepthMS8 ? 8 : aa == IppGBufferSpec.DepthMS4 ? 4 : aa == IppGBufferSpec.DepthMS2 ? 2 : 1;
            quality = 0;
        }

        // ---- textures ----

        public static TextureHandle CreateTexture(ref CreateTexturePara para, IntPtr data, long bytes)
        {
            uint h = NativeRenderer.CreateTexture((int)ObjectKind.Texture, para.SizeX, para.SizeY, (int)para.Format, para.Mipmaps, (int)para.Flags, data, bytes);
            return new TextureHandle(h);
        }

        public static TextureHandle CreateTexture(ref CreateTexturePara para, void* data, long bytes) { return CreateTexture(ref para, (IntPtr)data, bytes); }

        public static TextureHandle CreateTextureEx(ref CreateTextureExPara para, IntPtr data, long bytes)
        {
            PixelFormat format = para.DestFormat != PixelFormat.None ? para.DestFormat : para.Format;
            int mipmaps = para.DestMipmaps != 0 ? para.DestMipmaps : para.Mipmaps;
            uint h = NativeRenderer.CreateTexture((int)ObjectKind.Texture, (int)para.SizeX, (int)para.SizeY, (int)format, mipmaps, (int)para.Flags, data, bytes);
            return new TextureHandle(h);
        }

        public static TextureHandle CreateTextureEx(ref CreateTextureExPara para, void* data, long bytes) { return CreateTextureEx(ref para, (IntPtr)data, bytes); }

        /// <summary>Cuts a strip of images into an animation; the stand-in keeps the strip as it is. Nonzero on success.</summary>
        public static int TextureStripToAnim(ref CreateTextureExPara para, ref IntPtr data, ref long bytes, int countX, int countY, int reduce)
        {
            return data != IntPtr.Zero && countX > 0 && countY > 0 ? 1 : 0;
        }

        public static void CreateHatchTexture(ref HatchGenPara para, IntPtr strokeImage) { }

        public static void GetTextureInfo(TextureHandle texture, ref CreateTexturePara para)
        {
            int sx, sy, format, mipmaps, flags;
            if (!NativeRenderer.GetTexture(texture.Handle, out sx, out sy, out format, out mipmaps, out flags)) return;
            para.SizeX = sx; para.SizeY = sy; para.Format = (PixelFormat)format; para.Mipmaps = mipmaps; para.Flags = (CreateTextureFlag)flags;
        }

        /// <summary>Colour channels of a pixel format: 1 for alpha or luminance only, 2 for luminance and alpha, else 4.</summary>
        public static int GetTextureChannels(PixelFormat format)
        {
            switch (format)
            {
                case PixelFormat.A8: case PixelFormat.A: case PixelFormat.Alpha: case PixelFormat.R16F: return 1;
                case PixelFormat.A8L8: case PixelFormat.SA8L8: return 2;
                default: return 4;
            }
        }

        /// <summary>The gamma a texture of this format gets when the caller doesn't say: linear for float formats, sRGB otherwise.</summary>
        public static GammaEnum GuessGamma(PixelFormat format)
        {
            switch (format)
            {
                case PixelFormat.R16F: case PixelFormat.R32G32B32F: case PixelFormat.ARGBF: case PixelFormat.RGBA128Float: case PixelFormat.HdrAlpha8:
                    return GammaEnum.Linear;
                default:
                    return GammaEnum.SRGB;
            }
        }

        /// <summary>Sets a stage's sRGB sampling and colour preparation from the texture's gamma.</summary>
        public static void SetTextureGamma(ref CreateTexturePara texture, ref bool srgb, ref TexPreparation prep)
        {
            GammaEnum g = texture.Gamma != GammaEnum.None ? texture.Gamma : GuessGamma(texture.Format);
            srgb = g == GammaEnum.SRGB || g == GammaEnum.Srgb || g == GammaEnum.Force;
        }

        public static void SetTextureGamma(ref CreateTexturePara texture, ref byte srgb, ref TexPreparation prep)
        {
            bool s = srgb != 0;
            SetTextureGamma(ref texture, ref s, ref prep);
            srgb = (byte)(s ? 1 : 0);
        }

        public static void SetTextureJitter(TextureHandle texture, int enable, float scale, float move)
        {
            NativeRenderer.SetValue(texture.Handle, "jitter", enable);
            NativeRenderer.SetValue(texture.Handle, "jitterScale", BitConverter.DoubleToInt64Bits(scale));
            NativeRenderer.SetValue(texture.Handle, "jitterMove", BitConverter.DoubleToInt64Bits(move));
        }

        /// <summary>Reads back a texture's jitter; nonzero when it has one.</summary>
        public static int GetTextureJitter(TextureHandle texture, ref float scale, ref float move)
        {
            if (NativeRenderer.GetValue(texture.Handle, "jitter", 0) == 0) return 0;
            scale = (float)BitConverter.Int64BitsToDouble(NativeRenderer.GetValue(texture.Handle, "jitterScale", 0));
            move = (float)BitConverter.Int64BitsToDouble(NativeRenderer.GetValue(texture.Handle, "jitterMove", 0));
            return 1;
        }

        /// <summary>Uploads the whole texture from pixels of the given size in bytes.</summary>
        public static void WriteTexture(TextureHandle texture, IntPtr data, int bytesPerPixel)
        {
            int sx, sy, format, mipmaps, flags;
            if (NativeRenderer.GetTexture(texture.Handle, out sx, out sy, out format, out mipmaps, out flags))
                NativeRenderer.WriteTexture(texture.Handle, data, (long)sx * sy * bytesPerPixel);
        }

        public static void UpdateTextureFromCpu(TextureHandle cpu, TextureHandle gpu) { NativeRenderer.CopyTexture(cpu.Handle, gpu.Handle); }

        public static void ReadTextureUnorm8(TextureHandle texture, IntPtr dst, int pitch, int sizeX, int sizeY) { NativeRenderer.ReadTexture(texture.Handle, dst, pitch, sizeX * 4, sizeY); }

        public static void ReadTextureRgbe8(TextureHandle texture, IntPtr dst, int pitch, int sizeX, int sizeY) { NativeRenderer.ReadTexture(texture.Handle, dst, pitch, sizeX * 4, sizeY); }

        public static void GenerateMipmapsDX11(uint texture, int flags) { }

        public static void DestroyTexture(TextureHandle texture) { NativeRenderer.Destroy(texture.Handle); }

        public static void RecycleTexture(TextureHandle texture) { NativeRenderer.Destroy(texture.Handle); }

        /// <summary>Frees the texture once the frames that may still use it are done (here: at the next recycle).</summary>
        public static void RecycleTextureDelayed(TextureHandle texture)
        {
            lock (delayedRecycle)
            {
                foreach (TextureHandle t in delayedRecycle) NativeRenderer.Destroy(t.Handle);
                delayedRecycle.Clear();
                delayedRecycle.Add(texture);
            }
        }

        /// <summary>One of the renderer's own textures (placeholders, noise); made once, 1x1.</summary>
        public static TextureHandle GetTexResource(DeviceTexResource resource)
        {
            lock (deviceTextures)
            {
                TextureHandle t;
                if (!deviceTextures.TryGetValue(resource, out t) || !t.IsValid)
                {
                    CreateTexturePara p = new CreateTexturePara(CreateTextureFlag.None, 1, 1, PixelFormat.A8R8G8B8);
                    t = CreateTexture(ref p, IntPtr.Zero, 0);
                    NativeRenderer.FillTexture(t.Handle, resource == DeviceTexResource.DefaultBlackTexture ? 0xFF000000u : resource == DeviceTexResource.PINK ? 0xFFFF00FFu : 0xFFFFFFFFu);
                    deviceTextures[resource] = t;
                }
                return t;
            }
        }

        public static TextureHandle GetDeviceTextureResource(DeviceTexResource resource) { return GetTexResource(resource); }

        public static int BeginAsync() { return 0; }
        public static void EndAsync(long cookie) { }

        // ---- geometry ----

        public static GeometryHandle CreateGeometry() { return new GeometryHandle(NativeRenderer.Create((int)ObjectKind.Geometry)); }

        public static void DestroyGeometry(GeometryHandle geometry) { NativeRenderer.Destroy(geometry.Handle); }

        public static void RecycleGeometry(GeometryHandle geometry) { NativeRenderer.Destroy(geometry.Handle); }

        /// <summary>Bytes of one vertex of a format: the engine's layouts by name, else position, normal, tangent and uv.</summary>
        public static int GetVertexStride(VertexFormat format)
        {
            switch (format)
            {
                case VertexFormat.VertexP3: case VertexFormat.Position: case VertexFormat.XYZ: return sizeof(VertexP);
                case VertexFormat.PositionTextured: return sizeof(VertexPT);
                case VertexFormat.XYZ_Diffuse: return sizeof(VertexPC);
                case VertexFormat.PositionNormal: return sizeof(VertexPN);
                case VertexFormat.PositionNormalTextured: case VertexFormat.PositionNormalTexture0: return sizeof(VertexPNT);
                case VertexFormat.PositionNormalColorTexture0: return sizeof(VertexPNBCT);
                default:
                    if ((format & VertexFormat.Position) != 0 && (format & ~ComposedParts) == 0) return GetComposedVertexStride(format);
                    return sizeof(VertexPNBT);
            }
        }

        const VertexFormat ComposedParts = VertexFormat.Position | VertexFormat.Normal | VertexFormat.Color | VertexFormat.TexCoord0 | VertexFormat.TexCoord1
            | VertexFormat.Tangent | VertexFormat.JointIndexMask | VertexFormat.JointWeightMask | VertexFormat.UInt32 | VertexFormat.Integer
            | VertexFormat.Diffuse | VertexFormat.UVTangent;

        /// <summary>
        /// A layout put together from these parts alone (as an import writes it): position, then normal, colour
        /// (Color or Diffuse, 4 bytes), two texture coordinate sets, tangent (Tangent or UVTangent, 4 floats), joints (4 bytes with UInt32,
        /// else 4 shorts) and weights (4 floats with Integer, else 4 bytes), each when its flag is set.
        /// </summary>
        static int GetComposedVertexStride(VertexFormat f)
        {
            int stride = 12;
            if ((f & VertexFormat.Normal) != 0) stride += 12;
            if ((f & (VertexFormat.Color | VertexFormat.Diffuse)) != 0) stride += 4;
            if ((f & VertexFormat.TexCoord0) != 0) stride += 8;
            if ((f & VertexFormat.TexCoord1) != 0) stride += 8;
            if ((f & (VertexFormat.Tangent | VertexFormat.UVTangent)) != 0) stride += 16;
            if ((f & VertexFormat.JointIndexMask) != 0) stride += (f & VertexFormat.UInt32) != 0 ? 4 : 8;
            if ((f & VertexFormat.JointWeightMask) != 0) stride += (f & VertexFormat.Integer) != 0 ? 16 : 4;
            return stride;
        }

        /// <summary>Whether the format's indices take 32 bits (under any of the names the callers use).</summary>
        static bool Is32Bit(IndexFormat f)
        {
            switch (f)
            {
                case IndexFormat.UInt32: case IndexFormat.I32: case IndexFormat.Index32Bit: case IndexFormat._32Bit: case IndexFormat.Triangle32:
                case IndexFormat.Int32: case IndexFormat.ui32: case IndexFormat.I32Bit: return true;
                default: return false;
            }
        }

        /// <summary>Sizes the geometry's buffers and hands them out to fill; nonzero on success.</summary>
        public static int BeginLoadGeometry(GeometryHandle geometry, ref GeometryPara para, void** vertices, void** indices, GeometrySubset** subsets)
        {
            if (!geometry.IsValid) return 0;
            int indexStride = Is32Bit(para.IndexFormat) ? 4 : 2;
            IntPtr v, i, s;
            NativeRenderer.LoadGeometry(geometry.Handle, para.VertexCount, GetVertexStride(para.VertexFormat), para.IndexCount, indexStride,
                para.SubsetCount, sizeof(GeometrySubset), out v, out i, out s);
            if (vertices != null) *vertices = (void*)v;
            if (indices != null) *indices = (void*)i;
            if (subsets != null) *subsets = (GeometrySubset*)s;
            return 1;
        }

        public static void EndLoadGeometry(GeometryHandle geometry) { }

        public static void Draw(GeometryHandle geometry, VertexFormat format) { NativeRenderer.Draw(geometry.Handle); }

        public static void DrawInstanced(GeometryHandle geometry, VertexFormat format, uint instances, int firstInstance, int instanceCount, int subset, float para)
        {
            NativeRenderer.Draw(geometry.Handle);
        }

        public static unsafe void DrawMulti(ref MultiDrawPara para, MultiDrawBatch* batches, int* subsets)
        {
            for (int n = 0; batches != null && n < para.BatchCount; n++) NativeRenderer.Draw(batches[n].GeometryHandle);
        }

        /// <summary>A blend mode from source and destination factors and the operation.</summary>
        public static Blending CreateBlending(Blending source, Blending dest, Blending operation) { return source | dest | operation; }

        // ---- targets and viewport ----

        public static void SetViewport(ref Rect rect) { NativeRenderer.SetViewport(rect.x0, rect.y0, rect.x1, rect.y1); }

        public static void GetViewport(ref Rect rect) { NativeRenderer.GetViewport(out rect.x0, out rect.y0, out rect.x1, out rect.y1); }

        public static void SetTarget(TextureHandle color, TextureHandle depth) { NativeRenderer.SetTarget(color.Handle, depth.Handle); }

        public static void BeginTarget(ref TargetPara para)
        {
            NativeRenderer.BeginTarget(para.ColorBuffer0.Handle, para.DepthBuffer.Handle, para.Viewport.x0, para.Viewport.y0, para.Viewport.x1, para.Viewport.y1);
        }

        public static void EndTarget() { NativeRenderer.EndTarget(); }

        public static void CopyTarget(TextureHandle dst) { NativeRenderer.CopyTexture(NativeRenderer.ColorTarget, dst.Handle); }

        /// <summary>Clears the current viewport's colour (0xAARRGGBB), depth and stencil as flags say.</summary>
        public static void ClearViewport(TargetFlag flags, uint color, float depth, uint stencil)
        {
            if ((flags & TargetFlag.Color) != 0) NativeRenderer.FillTexture(NativeRenderer.ColorTarget, color);
        }

        /// <summary>Copies a rectangle of one texture onto a rectangle of another, scaling with the filter.</summary>
        public static void StretchRect(TextureHandle src, Rect srcRect, TextureHandle dst, Rect dstRect, int filter = 1)
        {
            NativeRenderer.CopyTexture(src.Handle, dst.Handle);
        }

        public static void StretchRect(TextureHandle src, Rect srcRect, TextureHandle dst, Rect dstRect, Enum filter)
        {
            StretchRect(src, srcRect, dst, dstRect, Convert.ToInt32(filter));
        }

        /// <summary>Copies the whole of one texture onto the whole of another.</summary>
        public static void StretchRect(TextureHandle src, TextureHandle dst, int filter = 1, int flags = 0)
        {
            NativeRenderer.CopyTexture(src.Handle, dst.Handle);
        }

        public static void ColorFill(TextureHandle texture, uint argb) { NativeRenderer.FillTexture(texture.Handle, argb); }

        public static void BeginColorFill(TextureHandle texture) { colorFillTarget = texture.Handle; }

        public static void DoColorFill(Rect rect, uint argb) { NativeRenderer.Draw(colorFillTarget); }

        /// <summary>Draws a line of text at a pixel position of the current colour target.</summary>
        public static void DrawText(string text, int x, int y, uint argb) { NativeRenderer.Draw(NativeRenderer.ColorTarget); }

        public static void EndColorFill() { colorFillTarget = 0; }

        // ---- recordings, replays, shadows ----

        public static uint CreateRecording() { return NativeRenderer.Create((int)ObjectKind.Recording); }

        internal static void BeginRecording(uint recording, ref BeginRecordingPara para) { currentRecording = para; }

        internal static void EndRecording(uint recording) { currentRecording = default(BeginRecordingPara); }

        public static void GetCurrentRecordingPara(ref BeginRecordingPara para) { para = currentRecording; }

        public static void BeginRecordingItGroup() { }
        public static void EndRecordingItGroup() { }
        public static void PauseRecording() { recordingPause++; }
        public static void ResumeRecording() { if (recordingPause > 0) recordingPause--; }

        /// <summary>Replays the recorded scene into the replay's target (mirrors, shadow maps, effect layers).</summary>
        public static void RecordReplay2(ref RecordingReplay replay) { NativeRenderer.Draw(replay.Target.ColorBuffer0.Handle); }

        public static void RecordShadow2(ShadowHandle shadow) { }

        // ---- animation rigs ----

        public static IntPtr CreateAnimationRig() { return (IntPtr)NativeRenderer.Create((int)ObjectKind.AnimationRig); }

        public static void DestroyAnimationRig(IntPtr rig) { NativeRenderer.Destroy((uint)rig); }

        public static void EvalAnimationRig(IntPtr rig, IntPtr para, int count, IntPtr skins, IntPtr worlds) { }

        // ---- web maps, NDI and Spout receivers ----

        public static IntPtr CreateWebMap(string cacheDir) { return (IntPtr)NativeRenderer.Create((int)ObjectKind.WebMap); }

        public static void DestroyWebMap(IntPtr map) { NativeRenderer.Destroy((uint)map); }

        /// <summary>Draws the map; the stand-in has no tiles, so every draw is complete and empty.</summary>
        public static WebMapRenderResult RenderWebMap(IntPtr map, ref WebMapPara para) { return WebMapRenderResult.None; }

        public static string GetWebMapInfoString(IntPtr map) { return string.Empty; }

        public static IntPtr CreateNDIReceiver(in NDIReceiverPara para) { return (IntPtr)NativeRenderer.Create((int)ObjectKind.NdiReceiver); }

        public static void DestroyNDIReceiver(IntPtr receiver) { NativeRenderer.Destroy((uint)receiver); }

        /// <summary>The current frame's texture, 0 while none has arrived (always, with no network source).</summary>
        public static uint RenderNDIReceiver(IntPtr receiver, ulong clock, int audio, int audioChannels) { return 0; }

        public static void SetNDIReceiverAudio(IntPtr receiver, IntPtr channels, int count) { }

        public static ReceiverStats GetNDIReceiverStats(IntPtr receiver) { return new ReceiverStats(); }

        public static string GetNDISourcesString() { return string.Empty; }

        public static IntPtr CreateSpoutReceiver(in SpoutReceiverPara para) { return (IntPtr)NativeRenderer.Create((int)ObjectKind.SpoutReceiver); }

        public static void DestroySpoutReceiver(IntPtr receiver) { NativeRenderer.Destroy((uint)receiver); }

        public static uint RenderSpoutReceiver(IntPtr receiver) { return 0; }

        public static string GetSpoutSendersString() { return string.Empty; }
    }
}
