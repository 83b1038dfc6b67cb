/*
 * Captures frames from one receive channel of a Deltacast board and exposes each frame as an RGB
 * Direct3D 9 texture with a per-field texture transform. On each DoFrame call, OpenStream lazily
 * creates and starts the board stream, senses the input format and checks receiver status, tearing
 * everything down when the format changes. InitD3D then rebuilds surfaces, shaders and field
 * matrices whenever the sensed format differs from the one the GPU resources were built for. A
 * frame is copied from a locked board slot into a system-memory surface and uploaded to the GPU;
 * except for DVI AC408 packing, a pixel shader drawn over a full-target quad converts it from YUV
 * to RGB. The sensed* fields describe the input and the d3d* fields describe the built resources;
 * CloseStream and CloseD3D reset them so the next frame rebuilds.
 */
using System;
using System.Collections.Generic;
using Zalrafen.Kernel.Sys.DELTACAST;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Security;
using Zalrafen.Kernel.Gfx;
using SlimDX.Direct3D9;
using SlimDX;
using System.Windows.Forms;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Animation;
using Zalrafen.Kernel.Sys.Broadcast;
using VideoStandard = Zalrafen.Kernel.Sys.DELTACAST.VideoStandard;
using Manager = Zalrafen.Kernel.Sys.DELTACAST.Manager;

namespace Zalrafen.Video
{
    internal class NativeDeltacast : NativeVideoDevice
    {

        /// <summary>
        /// Maps the input number parsed from the device name to a receive stream type: 1 to 3 give
        /// RX1 to RX3, 0 gives the enum's zero value, and any larger number makes the constructor
        /// throw IndexOutOfRangeException.
        /// </summary>
        private static readonly StreamType[] STREAMTYPES = new StreamType[] {
            0, StreamType.RX1, StreamType.RX2, StreamType.RX3
        };


        private Board board;
        private bool dvi;
        private int input;
        private StreamType streamType;

        private Stream stream;
        private VideoStandard sensedStandard;

        /// <summary>
        /// The format the current GPU resources were built for; InitD3D compares it with the sensed
        /// format to decide whether to rebuild.
        /// </summary>
        private VideoStandard d3dStandard;
        private DviFormat d3dDviFormat;
        private Size d3dSize;

        private VSamplerState samplerState;
        /// <summary>
        /// Timestamp of the last slot copied by DoFrame_normal, used to decide whether the second
        /// field of an interlaced frame may be shown instead of fetching a new frame.
        /// </summary>
        private ulong lastFrameDelivered;
        /// <summary>
        /// field alternates between the two fields of an interlaced frame and selects f1 over f0 in
        /// TransformMatrix; progressive and fieldDominance come from the sensed format in InitD3D.
        /// </summary>
        private bool field, progressive, fieldDominance;
        private double timePerFrame;

        /// <summary>
        /// running is the requested capture state set by Pause and Continue, streamStarted says
        /// whether Start succeeded on the current stream object, and signal says whether the last
        /// DoFrame call delivered a frame.
        /// </summary>
        private bool running;
        private bool streamStarted;
        private bool signal;

        private NativeDeltacastConfig config;

        /// <summary>
        /// Number of upcoming DoFrame_normal calls to skip, set after a slow slot lock.
        /// </summary>
        private int forceDrop;

        /// <summary>
        /// Texture transforms for the first and second field; both are identity for progressive
        /// input.
        /// </summary>
        private Matrix f0, f1;

        /// <summary>
        /// Only the YUV surface and texture are skipped for DVI AC408 packing, along with the
        /// shaders, vertex buffer and constants; all the others are created by InitD3D and released
        /// by CloseD3D.
        /// </summary>
        private Surface sfMemYUV;
        private Texture txGpuYUV;
        private Surface sfGpuYUV;
        private Texture txGpuRGB;
        private Surface sfGpuRGB;
        private VertexShader vs;
        private PixelShader ps;
        private VertexBuffer vb;
        private float[] psConstants;

        [DllImport("kernel32.dll", EntryPoint = "CopyMemory"), SuppressUnmanagedCodeSecurity]
        private static extern void CopyMemory(IntPtr dst, IntPtr src, int length);

        /// <summary>
        /// Adds one descriptor per receive channel of each board. The description
        /// "DELTACAST,board,channel" carries the board index and zero-based channel that the
        /// constructor splits again, e.g. board 1, first channel gives "DELTACAST,1,0". Display
        /// names count from 1 and include the board number only when more than one board is
        /// present.
        /// </summary>
        public static void FillDeviceList(List<NativeVideoDeviceDescriptor> list)
        {
            foreach (var b in Manager.Boards)
            {
                for (int k = 0; k < b.CountRX; k++)
                {
                    string name;

                    if (Manager.Boards.Count > 1)
                        name = string.Format("Deltacast {0}({1}) Input {2}", b.BoardType, b.Index + 1, k + 1);
                    else
                        name = string.Format("Deltacast {0} Input {1}", b.BoardType, k + 1);

                    string desc = string.Format("DELTACAST,{0},{1}", b.Index, k);

                    list.Add(new NativeVideoDeviceDescriptor(name, desc));
                }
            }
        }

        /// <summary>
        /// Read from the registry in the constructor; 0 selects DoFrame_normal and any other value
        /// DoFrame_sync_env.
        /// </summary>
        private int synced_env = 0;

        /// <summary>
        /// The GPU resources belong to the current device, so they are released before it changes;
        /// InitD3D recreates them on the next frame because CloseD3D resets the d3d* fields.
        /// </summary>
        protected override void OnVDeviceChanging()
        {
            CloseD3D();
            base.OnVDeviceChanging();
        }

        public NativeDeltacast(string deviceName, VDevice vDevice, NativeDeltacastConfig config)
            : base(deviceName, vDevice)
        {
            // deviceName must have the "DELTACAST,board,input" form built by FillDeviceList; only
            // args[1] and args[2] are read, and a shorter or non-numeric name throws.
            string[] args = deviceName.Split(',');
            // A null config falls back to DEFAULT, which is used directly; a supplied config is
            // replaced by the result of its Clone().
            this.config = config ?? NativeDeltacastConfig.DEFAULT;
            if (config != null)
                this.config = (NativeDeltacastConfig)this.config.Clone();
            board = new Board(int.Parse(args[1]));
            dvi = board.BoardInfo.BoardType == BoardType.DVI;

            try
            {
                if (this.dvi == false)
                {
                    // On SDI boards, if either bypass relay is active both are switched off, and
                    // only then does the thread sleep 500 ms. Any failure here is logged and
                    // construction continues.
                    if (this.board.BypassRelay0 || this.board.BypassRelay1)
                    {
                        this.board.BypassRelay0 = false;
                        this.board.BypassRelay1 = false;
                        System.Threading.Thread.Sleep(500);
                    }
                }
            }
            catch (Exception ex)
            {
                VLog.Error("Deltacast", "Error setting up Bypass Relais", ex, VPopup.Never);
            }

            input = int.Parse(args[2]);
            streamType = STREAMTYPES[input];

            // Before any sensing the resources match no format; OpenStream returns false until a
            // format is known, so InitD3D is not reached earlier.
            d3dStandard = VideoStandard.Unknown;
            d3dDviFormat = new DviFormat();
            samplerState = new VSamplerState(VStructUsage.Custom);

            // Starting with running set makes the first OpenStream call start the stream through
            // Continue.
            running = true;

            try
            {
                // A missing key makes OpenSubKey return null and a non-integer value fails the
                // cast; either exception is swallowed, leaving 0 and the normal frame path.
                synced_env = ((int)Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Zalrafen Technology\Zalrafen 2008").GetValue("SyncedEnvironment", 0));
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Shows the configuration dialog. On OK the edited config is returned; any other result is
        /// reported as Cancel with currentConfig passed back. A currentConfig that is not a
        /// NativeDeltacastConfig reaches SetConfig as null.
        /// </summary>
        public static DialogResult EditNoneDirectShowConfig(IWin32Window parent, object currentConfig, out object newConfig)
        {
            nv_Deltacast_Config editor = new nv_Deltacast_Config();
            editor.SetConfig(currentConfig as NativeDeltacastConfig);

            DialogResult res = editor.ShowDialog(parent);
            if (res == DialogResult.OK)
            {
                newConfig = editor.GetConfig();
                return DialogResult.OK;
            }
            else
            {
                newConfig = currentConfig;
                return DialogResult.Cancel;
            }
        }

        public override bool ShouldDisposeByVResource
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Hands disposal over to NativeVideo.Destroy, keyed by this device's name.
        /// </summary>
        public override void DisposeByVResource()
        {
            NativeVideo.Destroy(DeviceName);
        }

        /// <summary>
        /// Releases GPU resources first, then the stream, then the board; exceptions from the
        /// board's Dispose are ignored so base disposal still runs.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            CloseD3D();
            CloseStream();
            if (board != null)
            {
                try
                {
                    board.Dispose();
                }
                catch
                {
                }
            }
            base.Dispose(disposing);
        }
        
        /// <summary>
        /// Null until InitD3D has built resources, and again after any CloseD3D.
        /// </summary>
        public override Texture Texture
        {
            get
            {
                return txGpuRGB;
            }
        }

        /// <summary>
        /// Acts only with a stream that is running. If Stop throws, the error is logged and running
        /// stays true.
        /// </summary>
        public override void Pause()
        {
            if (stream != null && running)
            {
                try
                {
                    stream.Stop();
                    running = false;
                    streamStarted = false;
                }
                catch (Exception ex)
                {
                    VLog.Error("Deltacast", string.Format("Couldn't pause video stream {0}", DeviceName), ex, VPopup.Never);
                }
            }
        }

        /// <summary>
        /// Starting needs a sensed format (a non-empty DVI format or a known SDI standard) and a
        /// stopped state. If Start throws, running and streamStarted stay false; a
        /// not-enough-resource error adds a second log line.
        /// </summary>
        public override void Continue()
        {
            bool ok = dvi ? !sensedDviFormat.IsEmpty : sensedStandard != VideoStandard.Unknown;
            if (stream != null && ok && !running)
            {
                try
                {
                    stream.Start();
                    running = true;
                    streamStarted = true;
                }
                catch (Exception ex)
                {
                    VLog.Error("Deltacast", string.Format("Couldn't start video stream {0}", DeviceName), ex, VPopup.Never);
                    if (ex is DeltacastException && ((DeltacastException)ex).ErrorCode == ErrorCode.NOTENOUGHRESOURCE)
                    {
                        VLog.Error("Deltacast", "Please reboot system", VPopup.Never);
                    }
                }
            }
        }

        /// <summary>
        /// Stopped takes priority over NoSignal, so a paused input reports Stopped whatever its
        /// signal.
        /// </summary>
        public override NoneDirectShowVideoInputStatus Status
        {
            get
            {
                if (!running)
                    return NoneDirectShowVideoInputStatus.Stopped;
                if (!signal)
                    return NoneDirectShowVideoInputStatus.NoSignal;
                return NoneDirectShowVideoInputStatus.Running;
            }
        }

        public override bool TransformApply
        {
            get
            {
                return true;
            }
        }


        /// <summary>
        /// field is set to true by DoFrame when it returns early to show the second field from the
        /// texture already uploaded.
        /// </summary>
        public override Matrix TransformMatrix
        {
            get
            {
                if (this.field) return f1;
                return f0;
            }
        }


        /// <summary>
        /// Any non-zero registry value selects the synced path, which differs in timing and
        /// buffering.
        /// </summary>
        public override void DoFrame(VRenderer renderer)
        {
            switch (synced_env)
            {
                case 0:
                    DoFrame_normal(renderer);
                    break;

                default:
                    DoFrame_sync_env(renderer);
                    break;
            }
        }

        /// <summary>
        /// Skips calls while forceDrop counts down, makes sure the stream and GPU resources are
        /// ready, and then either shows the second field of the previous interlaced frame or copies
        /// the newest buffered slot to the GPU.
        /// </summary>
        private void DoFrame_normal(VRenderer renderer)
        {
            if (disposed)
                return;

            if (forceDrop > 0)
            {
                forceDrop--;
                return;
            }

            // InitD3D runs only when OpenStream returns true, which needs a sensed format and an
            // Ok or Overrun receiver status.
            if (OpenStream() && InitD3D())
            {
                // signal is cleared on every call and set again only after a slot has been copied,
                // so calls that return early, including second-field calls, leave it false.
                signal = false;

                if (!running)
                    return;

                IntPtr pSl;
                ErrorCode e;

                double elapsed = PerformanceTimerHard.GetElapsed(lastFrameDelivered);

                // For interlaced input, after a frame shown with field false, the next call shows
                // the second field without fetching data, but only if no slot is buffered and less
                // than 1.25 frame times have passed. For PAL, timePerFrame is 0.04 s, so the limit
                // is 0.05 s.
                if (!progressive && !field && stream.BufferFilling == 0 && elapsed < (timePerFrame * 1.25))
                {
                    this.field = true;
                    return;
                }

                this.field = false;

                try
                {
                    // Discards older slots until at most one remains, so the newest frame is
                    // shown; a failed lock abandons this call.
                    while (stream.BufferFilling > 1)
                    {
                        if (stream.LockSlot(out pSl, out e))
                            stream.UnlockSlot(pSl);
                        else
                            return;
                    }

                    // Nothing buffered: return with field false so the next call tries again.
                    if (stream.BufferFilling == 0)
                        return;

                    ulong t = PerformanceTimerHard.Now;

                    if (stream.LockSlot(out pSl, out e))
                    {
                        // GetElapsed is in seconds here (timePerFrame is also seconds), so d is in
                        // milliseconds. A lock taking more than 5 ms makes the next 4
                        // DoFrame_normal calls return immediately.
                        double d = PerformanceTimerHard.GetElapsed(t) * 1000.0;
                        if (d > 5.00)
                        {
                            this.forceDrop = 4;
                        }

                        lastFrameDelivered = PerformanceTimerHard.Now;

                        DataRectangle data = sfMemYUV.LockRectangle(0);
                        IntPtr pVideo; int len;
                        if (stream.GetSlotBuffer(pSl, out pVideo, out len))
                        {
                            // Copies at most the smaller of the slot length and the surface's
                            // pitch times height, so neither buffer is overrun. In the YUV case
                            // each 32-bit texel holds two pixels, so a 1920-pixel row needs 960
                            // texels, or at least 3840 bytes of pitch.
                            CopyMemory(data.Data.DataPointer, pVideo, Math.Min(len, data.Pitch * d3dSize.Height));
                        }
                        // The board slot is released before the surface is unlocked and uploaded.
                        stream.UnlockSlot(pSl);
                        sfMemYUV.UnlockRectangle();


                        // DVI AC408 data goes straight into the RGB render target; every other
                        // packing goes into the half-width YUV texture and is converted by the
                        // shader.
                        if (this.dvi && this.config.VideoPacking == VideoPacking.AC408)
                        {
                            vDevice.Device.UpdateSurface(sfMemYUV, sfGpuRGB);
                        }
                        else
                        {
                            vDevice.Device.UpdateSurface(sfMemYUV, sfGpuYUV);
                            ConvertYUV2RGB();
                        }
                        signal = true;
                    }
                }
                catch (Exception ex)
                {
                    VLog.Error("Deltacast", string.Format("Transfer video frame failed: {0}", DeviceName), ex, VPopup.Never);
                }
            }
        }

        /// <summary>
        /// Same transfer as DoFrame_normal but without forceDrop, without discarding older slots,
        /// and without the timing check: interlaced input always alternates fetching a frame and
        /// showing its second field.
        /// </summary>
        private void DoFrame_sync_env(VRenderer renderer)
        {
            if (disposed)
                return;

            if (OpenStream() && InitD3D())
            {
                signal = false;

                if (!running)
                    return;

                if (!progressive && !field)
                {
                    this.field = true;
                    return;
                }

                this.field = false;

                try
                {
                    ErrorCode e;
                    IntPtr pSl;
                    // Locks whichever slot LockSlot returns; with BufferFilling unchecked, what
                    // happens when none is buffered depends on LockSlot.
                    if (stream.LockSlot(out pSl, out e))
                    {
                        IntPtr pVideo; int len;
                        if (stream.GetSlotBuffer(pSl, out pVideo, out len))
                        {
                            DataRectangle data = sfMemYUV.LockRectangle(0);
                            CopyMemory(data.Data.DataPointer, pVideo, Math.Min(len, data.Pitch * d3dSize.Height));
                        }
                        stream.UnlockSlot(pSl);
                        sfMemYUV.UnlockRectangle();


                        if (this.dvi && this.config.VideoPacking == VideoPacking.AC408)
                        {
                            vDevice.Device.UpdateSurface(sfMemYUV, sfGpuRGB);
                        }
                        else
                        {
                            vDevice.Device.UpdateSurface(sfMemYUV, sfGpuYUV);
                            ConvertYUV2RGB();
                        }
                        signal = true;
                    }
                }
                catch (Exception ex)
                {
                    VLog.Error("Deltacast", string.Format("Transfer video frame failed: {0}", DeviceName), ex, VPopup.Never);
                }
            }
        }

        /// <summary>
        /// Draws the quad with the YUV texture into the RGB surface using ps and psConstants.
        /// Blending, alpha test, depth and culling are turned off so every target pixel is written.
        /// Each Setup is matched by a Restore in reverse order, which is why RenderOptions is
        /// restored twice.
        /// </summary>
        private void ConvertYUV2RGB()
        {
            vDevice.VRS.AlphaBlending.Setup(YesNo.No);
            vDevice.VRS.AlphaFunction.Setup(YesNo.No);
            vDevice.VRS.ZFunction.Setup(YesNo.No, YesNo.No);
            vDevice.VRS.RenderOptions.Setup(Cull.None);
            vDevice.VRS.RenderOptions.Setup(FillMode.Solid);
            vDevice.VRS.Texture.Setup(VTextureStage.Next, txGpuYUV, samplerState);
            vDevice.VRS.RenderTarget.Setup(sfGpuRGB, null);
            vDevice.VRS.RenderTarget.Apply(false);
            vDevice.VRS.Apply();
            vDevice.Device.PixelShader = ps;
            vDevice.Device.VertexShader = vs;
            vDevice.Device.SetPixelShaderConstant(0, psConstants);
            vDevice.Device.VertexFormat = CustomVertex.PositionTextured.Format;
            vDevice.Device.SetStreamSource(0, vb, 0, CustomVertex.PositionTextured.StrideSize);
            // The four vertices drawn as a triangle strip give two triangles covering the whole
            // target.
            vDevice.Device.DrawPrimitives(PrimitiveType.TriangleStrip, 0, 2);
            vDevice.Device.PixelShader = null;
            vDevice.Device.VertexShader = null;
            vDevice.VRS.RenderTarget.Restore();
            vDevice.VRS.RenderTarget.Apply(false);
            vDevice.VRS.Texture.Restore();
            vDevice.VRS.RenderOptions.Restore();
            vDevice.VRS.RenderOptions.Restore();
            vDevice.VRS.ZFunction.Restore();
            vDevice.VRS.AlphaFunction.Restore();
            vDevice.VRS.AlphaBlending.Restore();
        }

        /// <summary>
        /// Rebuilds only when the sensed format differs from the built one and the new size is
        /// non-empty and different from d3dSize. With the same size, only d3dStandard and
        /// d3dDviFormat are updated, and the matrices and timing stay as they were. Returns false
        /// only when no device is available.
        /// </summary>
        bool InitD3D()
        {
            if ((dvi && !sensedDviFormat.Equals(d3dDviFormat)) ||
                (!dvi && sensedStandard != d3dStandard))
            {
                // For SDI, GetSize throws ArgumentException for unlisted standards; this is
                // outside DoFrame's try, so the exception reaches DoFrame's caller.
                Size size = dvi ?
                    new Size(sensedDviFormat.Width, sensedDviFormat.Height) :
                    GetSize(sensedStandard);
                if (d3dSize != size && !size.IsEmpty)
                {
                    CloseD3D();

                    // Without a device, the d3d* fields stay reset, so the next call tries again.
                    if (vDevice == null || vDevice.Device == null)
                        return false;

                    if (this.dvi && this.config.VideoPacking == VideoPacking.AC408)
                    {
                        // AC408 DVI data is uploaded as full-width X8R8G8B8 with no conversion
                        // stage.
                        sfMemYUV = Surface.CreateOffscreenPlain(vDevice.Device, size.Width, size.Height, Format.X8R8G8B8, Pool.SystemMemory);
                    }
                    else
                    {
                        // Other packings are uploaded at half width, two pixels per 32-bit texel,
                        // and expanded to full width by the shader.
                        sfMemYUV = Surface.CreateOffscreenPlain(vDevice.Device, size.Width / 2, size.Height, Format.A8R8G8B8, Pool.SystemMemory);

                        txGpuYUV = new Texture(vDevice.Device, size.Width / 2, size.Height, 1, Usage.Dynamic, Format.A8R8G8B8, Pool.Default);
                        sfGpuYUV = txGpuYUV.GetSurfaceLevel(0);
                    }

                    // Default-pool render target, which is why DeviceLost and DeviceReset release
                    // it.
                    txGpuRGB = new Texture(vDevice.Device, size.Width, size.Height, 1, Usage.RenderTarget, Format.X8R8G8B8, Pool.Default);
                    sfGpuRGB = txGpuRGB.GetSurfaceLevel(0);

                    if (!dvi || this.config.VideoPacking != VideoPacking.AC408)
                    {
                        string shaderSource;

                        // Both shaders are compiled at run time from resources embedded in this
                        // assembly each time resources are rebuilt.
                        shaderSource = new System.IO.StreamReader(GetType().Assembly.GetManifestResourceStream("Broadcast.Shaders.BYPASS.fx")).ReadToEnd();
                        vs = new VertexShader(vDevice.Device, ShaderBytecode.Compile(shaderSource, "main", "vs_1_1", ShaderFlags.None));

                        shaderSource = new System.IO.StreamReader(GetType().Assembly.GetManifestResourceStream("Broadcast.Shaders.CSC_YUV_RGB.fx")).ReadToEnd();
                        ps = new PixelShader(vDevice.Device, ShaderBytecode.Compile(shaderSource, "main", "ps_2_0", ShaderFlags.None));

                        vb = new VertexBuffer(vDevice.Device,
                            CustomVertex.PositionTextured.StrideSize * 4, Usage.None,
                            CustomVertex.PositionTextured.Format, Pool.Managed);

                        // The quad spans clip space with the top-left corner (-1,+1) mapped to
                        // texture (0,0) and the bottom-right corner (+1,-1) mapped to (1,1), in
                        // strip order.
                        CustomVertex.PositionTextured[] verts = new CustomVertex.PositionTextured[4];
                        verts[0].X = -1f; verts[0].Y = +1f; verts[0].Z = 0f; verts[0].Tu = 0; verts[0].Tv = 0;
                        verts[1].X = -1f; verts[1].Y = -1f; verts[1].Z = 0f; verts[1].Tu = 0; verts[1].Tv = 1;
                        verts[2].X = +1f; verts[2].Y = +1f; verts[2].Z = 0f; verts[2].Tu = 1; verts[2].Tv = 0;
                        verts[3].X = +1f; verts[3].Y = -1f; verts[3].Z = 0f; verts[3].Tu = 1; verts[3].Tv = 1;
                        CustomVertex.SetData(vb, verts, LockFlags.None);

                        // DVI always uses ps709; SDI uses ps709 when GetHD says HD and ps601
                        // otherwise. The table is cloned so that overwriting the first four
                        // constants leaves the static tables unchanged.
                        if (dvi)
                            this.psConstants = (float[])ps709.Clone();
                        else
                            this.psConstants = (float[])(this.GetHD(this.sensedStandard) ? ps709 : ps601).Clone();
                        // For 1920x1080 this gives 0.5/1920 ≈ 0.00026, 0.5/1080 ≈ 0.00046, 1920
                        // and 1080.
                        this. psConstants[0] = 0.5f / size.Width; // pixel size
                        this.psConstants[1] = 0.5f / size.Height;
                        this.psConstants[2] = size.Width;   // width
                        this.psConstants[3] = size.Height;  // height
                    }

                    // DVI input is treated as interlaced only when its format says so, always with
                    // fieldDominance false, and its frame time is 1/RefreshRate.
                    progressive = dvi ? !sensedDviFormat.Interlaced : GetProgressive(sensedStandard);
                    fieldDominance = dvi ? false : GetFieldDominance(sensedStandard);
                    timePerFrame = dvi ? (1.0f / sensedDviFormat.RefreshRate) : GetTimePerFrame(sensedStandard, false);

                    if (progressive)
                    {
                        f0 = MatrixEx.Identity;
                        f1 = MatrixEx.Identity;
                    }
                    else
                    {
                        // Each field matrix halves the v coordinate and shifts it. For 576 lines
                        // with dominance false, u = -0.25/576 ≈ -0.00043, so f0 shifts by about
                        // -0.00043 and f1 by 0.5 - 0.0013 ≈ 0.4987. NTSC uses a positive u.
                        float u = 0.25f / size.Height;
                        if (!fieldDominance)
                            u = -u;

                        f0 = MatrixEx.Identity;
                        f0.M22 = 0.5f;
                        f0.M32 = u;

                        // Matrix is a struct, so f1 starts as a copy of f0 and only its shift
                        // differs.
                        f1 = f0;
                        f1.M32 = 0.5f + 3f * u;
                    }

                    d3dSize = size;
                }

                d3dStandard = sensedStandard;
                d3dDviFormat = sensedDviFormat;
            }
            return true;
        }

        /// <summary>
        /// Releases every GPU resource and resets d3dSize and the d3d* format, so the next InitD3D
        /// sees a mismatch and rebuilds. Safe to call repeatedly.
        /// </summary>
        private void CloseD3D()
        {

            if (sfMemYUV != null) sfMemYUV.Dispose();
            sfMemYUV = null;
            if (txGpuYUV != null) txGpuYUV.Dispose();
            txGpuYUV = null;
            if (sfGpuYUV != null) sfGpuYUV.Dispose();
            sfGpuYUV = null;
            if (txGpuRGB != null) txGpuRGB.Dispose();
            txGpuRGB = null;
            if (sfGpuRGB != null) sfGpuRGB.Dispose();
            sfGpuRGB = null;
            if (vs != null) vs.Dispose();
            vs = null;
            if (ps != null) ps.Dispose();
            ps = null;
            if (vb != null) vb.Dispose();
            vb = null;
            d3dSize = Size.Empty;
            d3dStandard = VideoStandard.Unknown;
            d3dDviFormat = new DviFormat();
        }

        /// <summary>
        /// Returns seconds per frame from the nominal rate. With timing1001 the rate is multiplied
        /// by 999/1000: 30 gives 1/29.97 ≈ 0.03337 s instead of 0.03333 s. It is called here only
        /// with false. Unlisted standards throw ArgumentException.
        /// </summary>
        private double GetTimePerFrame(VideoStandard std, bool timing1001)
        {
            double f = 0;
            switch (std)
            {
                case VideoStandard.S274M_1080p_25Hz:
                case VideoStandard.S274M_1080i_50Hz:
                case VideoStandard.S259M_PAL:
                    f = 25;
                    break;
                case VideoStandard.S274M_1080p_30Hz:
                case VideoStandard.S274M_1080i_60Hz:
                case VideoStandard.S259M_NTSC:
                    f = 30;
                    break;
                case VideoStandard.S296M_720p_50Hz:
                    f = 50;
                    break;
                case VideoStandard.S296M_720p_60Hz:
                    f = 60;
                    break;
                default:
                    throw new ArgumentException();
            }

            return timing1001 ? (1.0 / (f / (1000.0 / 999.0))) : (1.0 / f);
        }

        /// <summary>
        /// True only for NTSC; it flips the sign of the field offset in InitD3D.
        /// </summary>
        private bool GetFieldDominance(VideoStandard std)
        {
            switch (std)
            {
                case VideoStandard.S274M_1080p_25Hz:
                case VideoStandard.S274M_1080p_30Hz:
                case VideoStandard.S296M_720p_50Hz:
                case VideoStandard.S296M_720p_60Hz:
                    return false;
                case VideoStandard.S274M_1080i_50Hz:
                case VideoStandard.S274M_1080i_60Hz:
                case VideoStandard.S259M_PAL:
                    return false;
                case VideoStandard.S259M_NTSC:
                    return true;
                default:
                    throw new ArgumentException();
            }
        }

        /// <summary>
        /// The 1080i, PAL and NTSC standards are interlaced and the 1080p and 720p ones are
        /// progressive; others throw.
        /// </summary>
        private bool GetProgressive(VideoStandard std)
        {
            switch (std)
            {
                case VideoStandard.S274M_1080p_25Hz:
                case VideoStandard.S274M_1080p_30Hz:
                case VideoStandard.S296M_720p_50Hz:
                case VideoStandard.S296M_720p_60Hz:
                    return true;
                case VideoStandard.S274M_1080i_50Hz:
                case VideoStandard.S274M_1080i_60Hz:
                case VideoStandard.S259M_PAL:
                case VideoStandard.S259M_NTSC:
                    return false;
                default:
                    throw new ArgumentException();
            }
        }

        /// <summary>
        /// Selects ps709 over ps601 for SDI input.
        /// </summary>
        private bool GetHD(VideoStandard std)
        {
            switch (std)
            {
                case VideoStandard.S274M_1080p_25Hz:
                case VideoStandard.S274M_1080p_30Hz:
                case VideoStandard.S274M_1080i_50Hz:
                case VideoStandard.S274M_1080i_60Hz:
                case VideoStandard.S296M_720p_50Hz:
                case VideoStandard.S296M_720p_60Hz:
                    return true;
                case VideoStandard.S259M_PAL:
                case VideoStandard.S259M_NTSC:
                    return false;
                default:
                    throw new ArgumentException();
            }
        }

        /// <summary>
        /// Full frame sizes in pixels; an interlaced frame covers both fields.
        /// </summary>
        private Size GetSize(VideoStandard std)
        {
            switch (std)
            {
                case VideoStandard.S274M_1080p_25Hz:
                case VideoStandard.S274M_1080p_30Hz:
                case VideoStandard.S274M_1080i_50Hz:
                case VideoStandard.S274M_1080i_60Hz:
                    return new Size(1920, 1080);
                case VideoStandard.S296M_720p_50Hz:
                case VideoStandard.S296M_720p_60Hz:
                    return new Size(1280, 720);
                case VideoStandard.S259M_PAL:
                    return new Size(720, 576);
                case VideoStandard.S259M_NTSC:
                    return new Size(720, 486);
                default:
                    throw new ArgumentException();
            }
        }

        /// <summary>
        /// Releases GPU resources; they are rebuilt lazily by InitD3D on the next DoFrame.
        /// </summary>
        protected override void DeviceLost()
        {
            CloseD3D();
        }

        protected override void DeviceReset()
        {
            CloseD3D();
        }

        protected override void DeviceDestroyed()
        {
            CloseD3D();
        }

        /// <summary>
        /// Four floats per shader constant register. The first row is overwritten by InitD3D; as
        /// written it equals 0.5/720, 0.5/576, 720 and 576, the values the formula gives for a
        /// 720x576 input.
        /// </summary>
        static float[] ps601 = new float[]
        {
			0.00069444446f, 0.00086805556f, 720f, 576f, // c0 (pixel size etc)
			1.596f, 1.164f, 0f, 0f,						// c1
			-0.813f, 1.164f,  -0.392f,	0f,				// c2
			0.000f, 1.164f, 2.017f, 0f,					// c3
			0,	    0,	    0,	    0,					// c4
            1.596f, 0f, 0f, 1.164f,                    // M1
            -0.813f, 0f, -0.392f, 1.164f,              // M2
            0f, 0f, 2.017f, 1.164f,                    // M3
            0f, 0f, 0f, 0f,                            // M4
            0.501960750f,  0.062745094f, 0.501960750f,  0.062745094f // ofs, gain

        };

        static float[] ps709 = new float[]
        {
			0.00069444446f, 0.00086805556f, 720f, 576f, // c0 (pixel size etc)
			1.793f, 1.164f, 0f, 0f,						// c1
			-0.534f, 1.164f,  -0.213f,	0f,				// c2
			0.000f, 1.164f, 2.115f, 0f,					// c3
			0,	    0,	    0,	    0,					// c4
            1.793f, 0f, 0f, 1.164f,                    // M1
            -0.534f, 0f, -0.213f, 1.164f,              // M2
            0f, 0f, 2.115f, 1.164f,                    // M3
            0f, 0f, 0f, 0f,                            // M4
            0.501960750f,  0.062745094f, 0.501960750f,  0.062745094f // ofs, gain

        };

        /// <summary>
        /// Returns true only when a stream exists, a format has been sensed and the receiver status
        /// is Ok or Overrun with no format change. When the stream is missing, it is created,
        /// configured with two buffer slots and sensed once. A format change or bad standard closes
        /// the stream and GPU resources while keeping running, so the next call starts over.
        /// </summary>
        private bool OpenStream()
        {
            if (stream == null)
            {
                try
                {
                    streamStarted = false;
                    stream = new Stream(board, streamType, false, SdiStreamProcMode.DisjoinedVideo);
                    if (dvi)
                    {
                        stream.DviMode = config.DviMode;
                    }
                    sensedStandard = VideoStandard.Unknown;
                    stream.TransferScheme = TransferScheme.Unconstrained;
                    if (dvi)
                        stream.VideoPacking = config.VideoPacking;
                    else
                        stream.VideoPacking = VideoPacking.V208;
                    // Two slots are enough for DoFrame_normal to drop older frames and keep the
                    // newest.
                    stream.BufferDepth = 2;
                    try
                    {
                        if (dvi)
                        {
                            sensedDviFormat = stream.DviFormat;
                            if (!sensedDviFormat.IsEmpty)
                            {
                                VLog.Info("Deltacast", "sensed DVI format after re-init: " + sensedDviFormat.ToString(), VPopup.Never);
                                stream.DviFormat = sensedDviFormat;
                                this.dviSensingFailed = 0;
                            }
                            else
                            {
                                // dviSensingFailed limits warnings. From 0, a failure drops it to
                                // -1, logs and sets it to 100; the next 100 failures count down to
                                // 0, so one warning is logged per 101 failures.
                                if (--this.dviSensingFailed < 0)
                                {
                                    VLog.Warning("Deltacast", "input sensing failed: " + sensedDviFormat.ToString(), VPopup.Never);
                                    this.dviSensingFailed = 100;
                                }
                            }
                        }
                        else
                        {
                            sensedStandard = stream.VideoStandard;
                            // The sensed standard is written back so the stream captures in the
                            // detected format.
                            stream.VideoStandard = sensedStandard;
                            VLog.Info("Deltacast", "sensed input format after re-init: " + sensedStandard.ToString(), VPopup.Never);
                        }
                    }
                    catch (Exception ex)
                    {
                        // This shares the DVI warning counter, so SDI sensing exceptions are
                        // limited in the same way.
                        if (--this.dviSensingFailed < 0)
                        {
                            VLog.Warning("Deltacast", "input sensing failed", ex, VPopup.Never);
                            this.dviSensingFailed = 100;
                        }
                    }
                }
                catch (Exception ex)
                {
                    VLog.Error("Deltacast", string.Format("Unable to initialize video stream {0}", DeviceName), ex, VPopup.Never);
                }
            }

            if (stream != null)
            {
                // Continue acts only when running is false, so running is cleared for the call and
                // then set again whatever the outcome. If Start fails or no format is sensed yet,
                // streamStarted stays false and this retries on the next call.
                if (running && !streamStarted)
                {
                    running = false;
                    Continue();
                    running = true;
                }

                if (dvi)
                {
                    // Until the DVI format is non-empty, each call retries sensing and returns
                    // false, so no frame is processed.
                    if (sensedDviFormat.IsEmpty)
                    {
                        // Still sensing, try again
                        try
                        {
                            sensedDviFormat = stream.DviFormat;
                            if (!sensedDviFormat.IsEmpty)
                            {
                                VLog.Info("Deltacast", "sensed DVI input format: " + sensedDviFormat.ToString(), VPopup.Never);
                                stream.DviFormat = sensedDviFormat;
                                this.dviSensingFailed = 0;
                            }
                            else
                            {
                                if (--this.dviSensingFailed < 0)
                                {
                                    VLog.Warning("Deltacast", "input sensing failed: " + sensedDviFormat.ToString(), VPopup.Never);
                                    this.dviSensingFailed = 100;
                                }
                            }
                        }
                        catch
                        {
                        }
                        return false;
                    }
                }
                else
                {
                    // SDI sensing retries the same way until a standard other than Unknown is
                    // read.
                    if (sensedStandard == VideoStandard.Unknown)
                    {
                        // Still sensing, try again
                        try
                        {
                            sensedStandard = stream.VideoStandard;
                            stream.VideoStandard = sensedStandard;
                        }
                        catch
                        {
                        }
                        return false;
                    }
                }

                RxStatus rxs = RxStatus.Ok;
                // DVI skips the receiver-status query and is handled as Ok; if the SDI query
                // fails, the method falls through to return false.
                if (dvi || board.TryGetVideoStatusRX(input, out rxs))
                {
                    try
                    {
                        switch (rxs)
                        {
                            // Everything ok
                            case RxStatus.Ok:
                                if (dvi)
                                {
                                    DviFormat fmt = stream.DviFormat;
                                    // DVI formats are compared by size only; a size change closes
                                    // everything, the break leads to return false, and the next
                                    // call recreates the stream.
                                    if (!fmt.IsEmpty && !sensedDviFormat.SizeEquals(fmt))
                                    {
                                        if (VLog.IsDebugLevel)
                                            VLog.Debug("Deltacast", "Format changed");
                                        bool restart = this.running;
                                        CloseStream();
                                        CloseD3D();
                                        this.running = restart;
                                        break;
                                    }
                                }
                                else
                                {
                                    if (sensedStandard != stream.VideoStandard)
                                    {
                                        bool restart = this.running;
                                        CloseStream();
                                        CloseD3D();
                                        this.running = restart;
                                        break;
                                    }
                                    else
                                        return true;
                                }
                                return true;

                            // An overrun still delivers usable frames, so it is reported as ready.
                            case RxStatus.Overrun:
                                return true;

                            case RxStatus.Unlocked:
                                // Each status is logged only when it differs from the previous
                                // one, so a persistent condition does not log every frame.
                                if (lastStatus != rxs)
                                {
                                    VLog.Warning("Deltacast",
                                                 string.Format("Unlocked video {0}", DeviceName), VPopup.Never);
                                }
                                break;

                            case RxStatus.BadVideoStandard:
                                if (lastStatus != rxs)
                                {
                                    VLog.Warning("Deltacast",
                                                 string.Format("Bad video standard on video {0}", DeviceName), VPopup.Never);
                                }
                                {
                                    // A bad standard resets the stream and GPU resources like a
                                    // format change, so the next call senses again.
                                    bool restart = this.running;
                                    CloseStream();
                                    CloseD3D();
                                    this.running = restart;
                                }
                                break;

                            case RxStatus.BadData:
                                if (lastStatus != rxs)
                                {
                                    VLog.Warning("Deltacast",
                                                 string.Format("Bad data on video {0}", DeviceName), VPopup.Never);
                                }
                                break;

                            case RxStatus.Misaligned:
                                if (lastStatus != rxs)
                                {
                                    VLog.Warning("Deltacast",
                                                 string.Format("Misaligned clock on video {0}", DeviceName), VPopup.Never);
                                }
                                break;

                            default:
                                if (lastStatus != rxs)
                                {
                                    VLog.Warning("Deltacast",
                                                 string.Format("Bad video stream status {0}: {1}", DeviceName, rxs), VPopup.Never);
                                }
                                break;
                        }
                    }
                    finally
                    {
                        // Every status except Unlocked increments the repeat counter, Ok included.
                        // Once it exceeds 50, lastStatus is forced back to Ok so a persisting
                        // condition is logged again. The counter is not reset on status changes,
                        // so the gap between repeated warnings depends on earlier calls; a lasting
                        // Unlocked status is logged only once.
                        lastStatus = rxs;
                        if (lastStatus != RxStatus.Unlocked)
                            this.lastStatusRepeat++;

                        if (this.lastStatusRepeat > 50)
                        {
                            this.lastStatusRepeat = 0;
                            this.lastStatus = RxStatus.Ok;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Status from the previous OpenStream call and the counter that periodically clears it so
        /// warnings repeat.
        /// </summary>
        RxStatus lastStatus;
        int lastStatusRepeat;

        /// <summary>
        /// The stream reference is dropped even if Dispose throws, and sensedStandard and
        /// lastStatus are reset, so OpenStream recreates and senses again. streamStarted is reset
        /// by OpenStream when it creates the new stream.
        /// </summary>
        private void CloseStream()
        {
            try
            {
                if (stream != null) stream.Dispose();
            }
            catch (Exception ex)
            {
                VLog.Error("Deltacast", string.Format("Error while closing video stream {0}", DeviceName), ex, VPopup.Never);
            }
            stream = null;
            lastStatus = RxStatus.Ok;
            sensedStandard = VideoStandard.Unknown;
        }

        /// <summary>
        /// sensedDviFormat is the format read from a DVI stream; it stays empty until sensing
        /// succeeds and is read again whenever the stream is recreated. dviSensingFailed counts
        /// down failed sensing attempts between warnings.
        /// </summary>
        private DviFormat sensedDviFormat;
        int dviSensingFailed = 0;
    }
}
