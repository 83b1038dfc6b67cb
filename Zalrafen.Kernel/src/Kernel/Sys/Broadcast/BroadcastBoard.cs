/*
 * Base class for a video output board that draws a scene into Direct3D 9 targets, packs each
 * finished frame into a YUV surface with a pixel shader, and passes that surface to subclasses
 * through FrameDone. The constructor fixes every size and flag from the configuration, and
 * CreateD3D must run before the per-frame BeforeChildren/AfterChildren pair, which writes even and
 * odd frames into two alternating target sets. Interlaced formats send output only after field 1,
 * once both fields exist, and progressive formats send every frame. With threaded DMA, two worker
 * threads run FrameDone and ReceiveInputs, and they share yuvkSurface with the render thread under
 * two pairs of ManualResetEvents. The nested Input class uploads incoming YUV frames and converts
 * them to RGB textures, using the board's shaders and vertex buffer.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;

using SlimDX;
using SlimDX.Direct3D9;

using Device = SlimDX.Direct3D9.Device;

using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Sys.Broadcast;
using Viewport = SlimDX.Direct3D9.Viewport;

namespace Zalrafen.Kernel.Sys.Broadcast
{
    public abstract class BroadcastBoard : IDisposable
    {
        private BroadcastConfiguration config;

        public BroadcastConfiguration Config
        {
            get { return config; }
        }

        /// <summary>
        /// Declared for subclasses; no code here calls it.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "CopyMemory")]
        [SuppressUnmanagedCodeSecurity]
        protected static extern void CopyMemory(IntPtr dst, IntPtr src, int length);

        /// <summary>
        /// Board descriptor, already checked by config.Validate in the constructor before it is
        /// stored.
        /// </summary>
        protected BoardDescriptor bd;
        protected bool isHD;
        protected bool progressive;
        /// <summary>
        /// 1 only for InterlacedOdd and 0 for any other frame format, progressive included; it
        /// picks which render target is the first field sent out.
        /// </summary>
        private int fieldDominance;
        protected bool FullScreen;
        protected bool WithKey;
        protected bool ExternalKey;
        protected bool InternalKey;
        protected bool AdditiveKey;
        protected bool Preview;
        protected Size frameSize;
        private Size previewSize;
        private float pixelAspect;
        private float frameAspect;
        protected Rectangle FrameRect;
        protected Viewport Viewport;
        protected Viewport ViewportYUV;
        /// <summary>
        /// renderTargetMS, renderTargetTexture and renderTargetSurface each hold two entries,
        /// indexed by field (frame counter parity); the multisampled surface is drawn into and then
        /// resolved into the texture's level-0 surface.
        /// </summary>
        protected Surface[] renderTargetMS;
        protected Surface renderTargetMSDepth;
        protected Texture[] renderTargetTexture;
        protected Surface[] renderTargetSurface;
        protected Surface sysMemFrame;
        protected Surface yuvkSurface;
        /// <summary>
        /// Points at whichever renderTargetSurface entry was resolved last; it owns nothing and is
        /// only cleared, never disposed, in DestroyD3D.
        /// </summary>
        protected Surface lastFieldRendered;

        public bool IsHD { get { return isHD; } }
        public bool Progressive { get { return progressive; } }
        public int FieldDominance { get { return fieldDominance; } }

        public Size FrameSize { get { return frameSize; } }
        public Size PreviewSize { get { return previewSize; } }
        public float FrameAspect { get { return frameAspect; } }

        protected VertexBuffer vb;
        protected VertexShader vsBypass;
        protected VertexShader vsBypass30;
        protected PixelShader psRGB2YUV;
        protected PixelShader psRGB2YUV_A;
        protected PixelShader psYUV2RGB;
        protected PixelShader psYUV2RGB10;
        protected MultisampleType multisampleType;
        protected int multisampleQuality;
        protected MultisamplingMode usedMode;

        private PreviewRenderer preview;

        /// <summary>
        /// Sampler state for every shader pass in this class, including the YUV to RGB pass in
        /// Input.ConvertYUV2RGB.
        /// </summary>
        protected VSamplerState samplerState = new VSamplerState(VStructUsage.Custom);

        /// <summary>
        /// Width of the packed YUV output in texels: three quarters of the frame width when keying,
        /// half otherwise, so a 1920-wide frame gives 1440 with key and 960 without. The YUV
        /// viewport, yuvkSurface, sysMemFrame and the shader constants all take this width.
        /// </summary>
        protected virtual int GetOutputWidth()
        {
            return WithKey ? frameSize.Width * 3 / 4 : frameSize.Width / 2;
        }

        public abstract void InitializeInputs();

        #region Input status

        /// <summary>
        /// Returns NotAvailable for a null input array, an index outside it, or an empty slot, so
        /// callers can probe any index without checks.
        /// </summary>
        public NoneDirectShowVideoInputStatus GetInputStatus(int index)
        {
            Input[] ii = Inputs;
            if (ii == null || index < 0 || index >= ii.Length || ii[index] == null)
            {
                return NoneDirectShowVideoInputStatus.NotAvailable;
            }
            
            return ii[index].Status;
        }

        /// <summary>
        /// The default is an empty array, which gives a board with no inputs; subclasses override
        /// it to expose theirs.
        /// </summary>
        protected virtual Input[] Inputs { get { return new Input[0]; } }

        /// <summary>
        /// Linear search that returns the first non-null input whose UniqueID equals the argument,
        /// or null when none matches.
        /// </summary>
        public virtual INoneDirectShowVideoInput GetInput(string uniqueID)
        {
            Input[] ii = Inputs;
            if (ii == null)
            {
                return null;
            }

            for (int i = 0; i < ii.Length; ++i)
            {
                if (ii[i] != null && ii[i].UniqueID == uniqueID)
                {
                    return ii[i];
                }
            }

            return null;
        }

        #endregion

        #region Output size/field/downconvert handling (virtuals)

        protected virtual bool AlwaysProgressiveDisplay { get { return false; } }

        #endregion

        #region GetDeviceConfig

        /// <summary>
        /// The fullscreen argument is not read; the result is always a valid configuration on
        /// adapter 0 with a 1x1 size, the preview size, an 800x600 60 Hz fullscreen mode, no
        /// multisampling and no pointer.
        /// </summary>
        public virtual Zalrafen.Kernel.Gfx.DevCfg GetDeviceConfig(bool fullscreen)
        {
            Zalrafen.Kernel.Gfx.DevCfg d = new Zalrafen.Kernel.Gfx.DevCfg();

            d.Valid = true;

            d.Adapter = 0;

            d.SizeWidth = 1;
            d.SizeHeight = 1;
            d.PreviewWidth = PreviewSize.Width;
            d.PreviewHeight = PreviewSize.Height;
            d.SizeModeWindowed = DevCfgSizeModes.Shrinkable | DevCfgSizeModes.KeepAspect;
            d.SizeModeFullscreen = DevCfgSizeModes.None;
            d.Placement = DevCfgPlacement.MiddleCenter;

            d.FullscreenWidth = 800;
            d.FullscreenHeight = 600;
            d.FullscreenConstraints = DevCfgConstraints.None;
            d.FullscreenRate = 60;
            d.FullscreenRateConstraints = DevCfgConstraints.None;
            d.FullscreenIsVirtual = false;
            d.PlacementFS = DevCfgPlacement.MiddleCenter;

            d.Multisampling = 0;
            d.MultisamplingConstraints = DevCfgConstraints.None;

            d.ShowPointer = false;

            return d;
        }

        #endregion

        /// <summary>
        /// Read once from the configuration; when true, the constructor starts the two DMA worker
        /// threads.
        /// </summary>
        private bool threadedDMA;
        protected bool ThreadedDMA { get { return threadedDMA; } }
        private Thread dmaThread;
        /// <summary>
        /// Each direction has a start event that wakes its worker and a wait event that is set
        /// while no transfer is in flight. Both wait events start set so the first frame does not
        /// block.
        /// </summary>
        private ManualResetEvent outputDmaStart;
        private ManualResetEvent outputDmaWait;
        private Thread inputDmaThread;
        private ManualResetEvent inputDmaStart;
        private ManualResetEvent inputDmaWait;

        public BroadcastBoard(BoardDescriptor bd, BroadcastConfiguration config)
        {
            // Validation runs before any field is set, so an invalid configuration throws before
            // the board attaches itself or starts threads.
            config.Validate(bd);

            this.bd = bd;
            this.config = config;
            this.config.AttachBoard(this);

            this.threadedDMA = config.ThreadedDMA;

            this.frameSize = config.VideoFormat.Standard.FrameSize;
            this.isHD = config.VideoFormat.Standard.Category == VideoCategory.HD;
            this.progressive = config.VideoFormat.Standard.FrameFormat == VideoFrameFormat.Progressive;
            this.fieldDominance = config.VideoFormat.Standard.FrameFormat == VideoFrameFormat.InterlacedOdd ? 1 : 0;

            // FullScreen is true only when OperationMode equals Fullscreen exactly, and WithKey is
            // always its inverse; the three key flags test separate mask bits.
            this.FullScreen = config.OperationMode == BoardOperationModes.Fullscreen;
            this.WithKey = !this.FullScreen;
            this.ExternalKey = (config.OperationMode & BoardOperationModes.ExternalKeyMask) != 0;
            this.InternalKey = (config.OperationMode & BoardOperationModes.InternalKeyMask) != 0;
            this.AdditiveKey = (config.OperationMode & BoardOperationModes.KeyAdditiveMask) != 0;
            this.Preview = config.Preview;

            this.FrameRect = new Rectangle(Point.Empty, config.VideoFormat.Standard.FrameSize);

            this.Viewport = new Viewport();
            this.Viewport.X = 0;
            this.Viewport.Y = 0;
            this.Viewport.Width = frameSize.Width;
            this.Viewport.Height = frameSize.Height;
            this.Viewport.MinZ = 0.0f;
            this.Viewport.MaxZ = 1.0f;

            // ViewportYUV keeps the frame viewport's origin and depth range but takes the packed
            // output width; DrawScreenAlignedRect sets it on fullscreen devices.
            this.ViewportYUV = this.Viewport;
            this.ViewportYUV.Width = GetOutputWidth();

            // Preview width is the frame width scaled by the pixel aspect and rounded, with the
            // height unchanged. With a 720x576 frame and an aspect of 1.0667, the preview is
            // 768x576 and frameAspect is 768/576 ≈ 1.333.
            this.pixelAspect = this.config.VideoFormat.PixelAspect.Aspect;
            this.previewSize = new Size(
                (int)Math.Round(this.pixelAspect * this.frameSize.Width),
                this.frameSize.Height);
            this.frameAspect = this.previewSize.Width / (float)this.previewSize.Height;

            // A virtual call from the constructor: overrides of InitializePsConstants and
            // AlphaFullRange run before any derived constructor body, so they must not rely on
            // state that body sets.
            InitializePsConstants();

            if (this.config.Preview)
            {
                this.preview = new PreviewRenderer();
            }

            // The workers start here and loop until disposed is set, so a board built with
            // ThreadedDMA must be disposed to stop them.
            if (this.ThreadedDMA)
            {
                this.outputDmaStart = new ManualResetEvent(false);
                this.outputDmaWait = new ManualResetEvent(true);
                this.dmaThread = new Thread(OutputDMA);
                this.dmaThread.Start();

                this.inputDmaStart = new ManualResetEvent(false);
                this.inputDmaWait = new ManualResetEvent(true);
                this.inputDmaThread = new Thread(InputDMA);
                this.inputDmaThread.Start();
            }
        }

        #region Initialize frame buffers and other one time setup

        /// <summary>
        /// Rows of four floats uploaded from register 0 by DrawScreenAlignedRect; ps601 serves SD
        /// and ps709 HD. Rows 0 and 1 and elements 20 and 21 are overwritten per board in
        /// InitializePsConstants.
        /// </summary>
        private static float[] ps601 = new float[] {
            1f/540/2, 1f/576/2,	540,576,
            1f/720/2, 1f/576/2, 720, 576,
            .257f, .504f, .098f, 0.0625f,
            -.148f, -.291f, .439f, 0.5f,
            .439f, -.368f, -.071f, 0.5f,
            0.0625f, 0.9375f, 0.000f, 0.000f
        };

        private static float[] ps709 = new float[] {
            1f/540/2, 1f/576/2, 540, 576,
            1f/720/2, 1f/576/2, 720, 576,
            .183f, .614f, .062f, 0.0625f,
            -.101f, -.338f, .439f, 0.5f,
            .439f, -.399f, -.04f, 0.5f,
            0.0625f, 0.9375f, 0.000f, 0.000f
        };
        protected float[] psConstants;

        protected abstract bool AlphaFullRange { get; }

        /// <summary>
        /// Clones the static table so each board can overwrite its copy without changing the shared
        /// one.
        /// </summary>
        protected virtual void InitializePsConstants()
        {
            this.psConstants = (float[])(this.isHD ? ps709.Clone() : ps601.Clone());

            int w = this.frameSize.Width;
            int h = this.frameSize.Height;

            int wa = GetOutputWidth();
            int ha = h;

            // Row 0 describes the packed output and row 1 the full frame. For a keyless 1920x1080
            // board, wa is 960, so row 0 is 1/7680, 1/2160, 960, 1080 and row 1 is 1/1920, 1/1080,
            // 1920, 1080.
            psConstants[0 + 4 * 0] = 1.0f / wa / 8.0f;
            psConstants[1 + 4 * 0] = 1.0f / ha / 2.0f;
            psConstants[2 + 4 * 0] = wa;
            psConstants[3 + 4 * 0] = ha;

            psConstants[0 + 4 * 1] = 1.0f / w;
            psConstants[1 + 4 * 1] = 1.0f / h;
            psConstants[2 + 4 * 1] = w;
            psConstants[3 + 4 * 1] = h;

            // Elements 20 and 21 are the lower and upper alpha bounds: 0 and 1 for full range,
            // 0.0625 and 0.9375 otherwise.
            if (this.AlphaFullRange)
            {
                this.psConstants[20] = 0;
                this.psConstants[21] = 1;
            }
            else
            {
                this.psConstants[20] = 0.0625f;
                this.psConstants[21] = 0.9375f;
            }
        }

        #endregion

        #region Output Viewport handling and D3D

        /// <summary>
        /// Returns a pseudo viewport for the board
        /// </summary>
        public virtual Viewport ViewportD3D
        {
            get { return this.Viewport; }
        }

        /// <summary>
        /// Allows the board to change the viewport (e.g. for YUV output widths)
        /// </summary>
        public virtual Viewport GetViewport(VDevice device)
        {
            return this.Viewport;
        }

        protected bool rtApplied;
        protected bool cleared;
        /// <summary>
        /// Only acts between BeforeChildren and AfterChildren, while the board's target is bound;
        /// the clear runs at most once per frame because BeforeChildren resets the cleared flag.
        /// </summary>
        public virtual void ApplyViewport(VDevice device)
        {
            if (this.rtApplied)
            {
                device.Device.Viewport = this.Viewport;

                if (!this.cleared)
                {
                    device.Device.Clear(ClearFlags.Target | ClearFlags.ZBuffer | ClearFlags.Stencil,
                        0, 1.0f, 0);
                    this.cleared = true;
                }
            }
        }

        public virtual bool IsRenderTargetRoot
        {
            get { return true; }
        }

        public virtual bool Cleared
        {
            get { return this.cleared; }
            set { this.cleared = value; }
        }

        /// <summary>
        /// Uses vDevice, so it needs a prior CreateD3D; the surface is frame-sized, lockable and
        /// not multisampled.
        /// </summary>
        public virtual Surface CreateDefaultPoolFinalSizeSurface()
        {
            return Surface.CreateRenderTarget(
                vDevice.Device, frameSize.Width, frameSize.Height, Format.A8R8G8B8, 
                MultisampleType.None, 0, true);
        }

        /// <summary>
        /// Copies the last resolved field into the destination without filtering; it does nothing
        /// before the first frame, without a device, or with a null destination.
        /// </summary>
        public virtual void Snapshot(Surface destination)
        {
            if (this.lastFieldRendered != null
                && this.vDevice != null
                && destination != null)
            {
                this.vDevice.Device.StretchRectangle(
                    this.lastFieldRendered, this.FrameRect,
                    destination, this.FrameRect,
                    TextureFilter.None);
            }
        }

        #endregion

        #region CreateD3D

        /// <summary>
        /// 0 or 1, the parity of the cluster frame counter, set each frame in BeforeChildren; it
        /// picks the target pair and, for inputs, the field transform.
        /// </summary>
        protected int field;
        public int Field { get { return this.field; } }

        protected VDevice vDevice;
        /// <summary>
        /// Throws when either shader model is below 3.0. Any earlier resources are released first
        /// through DestroyD3D, so calling this again with a new device replaces them.
        /// </summary>
        public void CreateD3D(VDevice vDevice)
        {
            if(vDevice == null || vDevice.Device.Disposed)
                throw new ArgumentException("invalid D3D device");

            if (vDevice.Caps.PixelShaderVersion < new Version(3, 0) || vDevice.Caps.VertexShaderVersion < new Version(3, 0))
                throw new Exception("Shader Version 3.0 required for Zalrafen Broadcast");

            DestroyD3D();
            this.vDevice = vDevice;

            DeviceSelector.GetMultisampleTypeAndQuality(this.vDevice.CreateParams.AdapterOrdinal, false,
                Format.A8R8G8B8, this.Config.Multisampling, DevCfgConstraints.None,
                out multisampleType, out multisampleQuality, out usedMode);

            // Only builds the log label: -3, -2, -1 and 0 map to names and any other value is
            // logged as its number.
            string multiDesc = "";
            switch (this.config.Multisampling)
            {
                case -3: multiDesc = "Low"; break;
                case -2: multiDesc = "Best"; break;
                case -1: multiDesc = "Medium"; break;
                case 0: multiDesc = "None"; break;
                default: multiDesc = config.Multisampling.ToString(); break;
            }

            VLog.Info("Device", string.Format("Multisampling {0}: {1}", multiDesc, usedMode.Name));

            BeforeCreateD3D(this.vDevice);

            this.renderTargetTexture = new Texture[2];
            this.renderTargetSurface = new Surface[2];
            this.renderTargetMS = new Surface[2];

            // Two full sets of targets, one per field parity; the multisampled one takes the mode
            // chosen above, while the texture stays single-sampled so StretchRectangle can resolve
            // into it.
            for (int i = 0; i < 2; ++i)
            {
                this.renderTargetTexture[i] = new Texture(vDevice.Device, frameSize.Width, frameSize.Height, 1, Usage.RenderTarget, Format.A8R8G8B8, Pool.Default);
                this.renderTargetSurface[i] = this.renderTargetTexture[i].GetSurfaceLevel(0);
                this.renderTargetMS[i] = Surface.CreateRenderTarget(vDevice.Device, frameSize.Width, frameSize.Height, Format.A8R8G8B8, multisampleType, multisampleQuality, false);
            }

            // yuvkSurface and sysMemFrame use the packed output width, not the frame width; the
            // depth buffer is shared by both multisampled targets.
            this.yuvkSurface = Surface.CreateRenderTarget(vDevice.Device, GetOutputWidth(), frameSize.Height, Format.A8R8G8B8, MultisampleType.None, 0, false);

            this.renderTargetMSDepth = Surface.CreateDepthStencil(vDevice.Device, frameSize.Width, frameSize.Height, SlimDX.Direct3D9.Format.D24S8, multisampleType, multisampleQuality, true);

            this.sysMemFrame = Surface.CreateOffscreenPlain(vDevice.Device, GetOutputWidth(), frameSize.Height, Format.A8R8G8B8, Pool.SystemMemory);

            string srcOutput = null, srcAlphaPreview = null;
            string srcBypass = "Broadcast.Shaders.BYPASS.fx";
            string srcCscYUV2RGB = "Broadcast.Shaders.CSC_YUV_RGB.fx";
            string srcCscYUV2RGB10Bit = "Broadcast.Shaders.CSC_YUV_RGB_10.fx";
            // 1280x720 frames use a separate 10-bit conversion shader; every other size uses the
            // generic one.
            if (this.frameSize.Width == 1280 && this.frameSize.Height == 720)
                srcCscYUV2RGB10Bit = "Broadcast.Shaders.CSC_YUV_RGB_10_720p.fx";

            GetShaderResourceNames(this.progressive, this.WithKey,
                out srcOutput, out srcAlphaPreview);

            this.psRGB2YUV = CreatePixelShader(vDevice.Device, srcOutput, "main", "ps_2_0", ShaderFlags.None);
            this.psRGB2YUV_A = CreatePixelShader(vDevice.Device, srcAlphaPreview, "main", "ps_2_0", ShaderFlags.None);
            this.psYUV2RGB = CreatePixelShader(vDevice.Device, srcCscYUV2RGB, "main", "ps_2_0", ShaderFlags.None);
            // The 10-bit shader is compiled for ps_3_0, so Input pairs it with vsBypass30, because
            // Direct3D 9 needs a vs_3_0 shader alongside a ps_3_0 one.
            this.psYUV2RGB10 = CreatePixelShader(vDevice.Device, srcCscYUV2RGB10Bit, "main", "ps_3_0", ShaderFlags.None);

            this.vsBypass = CreateVertexShader(vDevice.Device, srcBypass, "main", "vs_1_1", ShaderFlags.None);
            this.vsBypass30 = CreateVertexShader(vDevice.Device, srcBypass, "main", "vs_3_0", ShaderFlags.None);

            // A full-target quad in clip space, stored in strip order top-left, bottom-left,
            // top-right, bottom-right, with v = 0 at the top; two triangles of this strip cover
            // the target in every shader pass here and in Input.
            this.vb = new VertexBuffer(vDevice.Device, CustomVertex.PositionTextured.StrideSize * 4, Usage.None, CustomVertex.PositionTextured.Format, Pool.Managed);

            CustomVertex.PositionTextured[] vertices = new CustomVertex.PositionTextured[4];
            vertices[0].X = -1.0f;
            vertices[0].Y = 1.0f;
            vertices[0].Z = 0.0f;
            vertices[0].Tu = 0.0f;
            vertices[0].Tv = 0.0f;

            vertices[1].X = -1.0f;
            vertices[1].Y = -1.0f;
            vertices[1].Z = 0.0f;
            vertices[1].Tu = 0.0f;
            vertices[1].Tv = 1.0f;

            vertices[2].X = 1.0f;
            vertices[2].Y = 1.0f;
            vertices[2].Z = 0.0f;
            vertices[2].Tu = 1.0f;
            vertices[2].Tv = 0.0f;

            vertices[3].X = 1.0f;
            vertices[3].Y = -1.0f;
            vertices[3].Z = 0.0f;
            vertices[3].Tu = 1.0f;
            vertices[3].Tv = 1.0f;

            CustomVertex.SetData(vb, vertices, LockFlags.None);

            if (this.preview != null)
            {
                this.preview.UpdateDeviceParameters(vDevice);
                this.preview.CreateResources(vDevice);
            }

            // Inputs get their device after the board's shaders and vertex buffer exist, since
            // their conversion pass draws with those.
            if (this.Inputs != null)
            {
                foreach (Input i in this.Inputs)
                {
                    if (i != null)
                    {
                        i.CreateD3D(this.vDevice);
                    }
                }
            }

            AfterCreateD3D();
        }

        /// <summary>
        /// Reads the shader source from an embedded resource of this assembly by name, then
        /// compiles the given entry point for the given profile; a compile error surfaces as an
        /// exception from CreateD3D.
        /// </summary>
        protected static PixelShader CreatePixelShader(Device device, string srcResource, string function, string profile, ShaderFlags flags)
        {
            var s = new System.IO.StreamReader(typeof(BroadcastBoard).Assembly.GetManifestResourceStream(srcResource)).ReadToEnd();
            var bytecode = ShaderBytecode.Compile(s, function, profile, flags);
            return new PixelShader(device, bytecode);
        }

        protected static VertexShader CreateVertexShader(Device device, string srcResource, string function, string profile, ShaderFlags flags)
        {
            var s = new System.IO.StreamReader(typeof(BroadcastBoard).Assembly.GetManifestResourceStream(srcResource)).ReadToEnd();
            var bytecode = ShaderBytecode.Compile(s, function, profile, flags);
            return new VertexShader(device, bytecode);
        }

        protected virtual void BeforeCreateD3D(VDevice vDevice){ }
        protected virtual void AfterCreateD3D() { }
        protected abstract void GetShaderResourceNames(
            bool progressive, bool withKey,
            out string srcOutput, out string srcAlphaPreview);

        #endregion

        #region DestroyD3D

        /// <summary>
        /// Returns at once when no device is held, so repeated calls and the call at the start of
        /// CreateD3D are harmless. Otherwise it waits for both DMA directions to finish before
        /// disposing the surfaces they read.
        /// </summary>
        public void DestroyD3D()
        {
            if (this.vDevice == null)
            {
                return;
            }

            if (this.ThreadedDMA && this.outputDmaWait != null)
            {
                this.outputDmaWait.WaitOne();
            }

            if (this.ThreadedDMA && this.inputDmaWait != null)
            {
                this.inputDmaWait.WaitOne();
            }

            BeforeDestroyD3D();

            // Both the texture and the surface taken from its level 0 are disposed, for each of
            // the two field slots.
            for (int i = 0; i < 2; ++i)
            {
                if (this.renderTargetTexture != null && this.renderTargetTexture[i] != null)
                {
                    this.renderTargetTexture[i].Dispose();
                }

                if (this.renderTargetSurface != null && this.renderTargetSurface[i] != null)
                {
                    this.renderTargetSurface[i].Dispose();
                }

                if (this.renderTargetMS != null && this.renderTargetMS[i] != null)
                {
                    this.renderTargetMS[i].Dispose();
                }
            }

            this.renderTargetTexture = null;
            this.renderTargetSurface = null;
            this.renderTargetMS = null;

            if (this.renderTargetMSDepth != null)
            {
                this.renderTargetMSDepth.Dispose();
            }

            this.renderTargetMSDepth = null;

            if (this.yuvkSurface != null)
            {
                this.yuvkSurface.Dispose();
            }
            this.yuvkSurface = null;

            if(this.sysMemFrame != null)
            {
                this.sysMemFrame.Dispose();
            }

            this.sysMemFrame = null;
            
            // Only cleared, not disposed: it aliases a renderTargetSurface entry already released
            // above.
            this.lastFieldRendered = null;

            if (this.psRGB2YUV != null)
            {
                this.psRGB2YUV.Dispose();
            }

            this.psRGB2YUV = null;

            if (this.psRGB2YUV_A != null)
            {
                this.psRGB2YUV_A.Dispose();
            }

            this.psRGB2YUV_A = null;

            if (this.psYUV2RGB != null)
            {
                this.psYUV2RGB.Dispose();
            }

            this.psYUV2RGB = null;

            if (this.psYUV2RGB10 != null)
            {
                this.psYUV2RGB10.Dispose();
            }

            this.psYUV2RGB10 = null;

            if (this.vsBypass != null)
            {
                this.vsBypass.Dispose();
            }

            this.vsBypass = null;

            if (this.vsBypass30 != null)
            {
                this.vsBypass30.Dispose();
            }

            this.vsBypass30 = null;

            if (this.vb != null)
            {
                this.vb.Dispose();
            }

            this.vb = null;

            if (this.preview != null)
            {
                this.preview.DisposeResources(this.vDevice);
            }

            if (this.Inputs != null)
            {
                foreach (Input i in this.Inputs)
                {
                    if (i != null)
                    {
                        i.DestroyD3D();
                    }
                }
            }

            AfterDestroyD3D();

            // Cleared last so the early-return guard holds on the next call.
            this.vDevice = null;
        }

        protected virtual void BeforeDestroyD3D() { }
        protected virtual void AfterDestroyD3D() { }

        #endregion

        #region Render

        /// <summary>
        /// Lets a subclass replace the two field textures or do the YUV packing itself; returning
        /// true skips the default shader pass into yuvkSurface.
        /// </summary>
        protected virtual bool BeforeRGB2YUV(VRenderer renderer, ref Texture f0, ref Texture f1) { return false; }

        protected virtual void RenderStats(VRenderer renderer, VDevice device, VRenderContext renderContext)
        {
            renderer.PerfMeter.StopTimer(VRenderer.PERFORM, "R", System.Drawing.Color.Yellow);

            renderContext.RenderStats(renderer);
            renderContext.RenderProjectBranding(renderer);
        }

        /// <summary>
        /// Binds the multisampled target for this frame's parity together with the shared depth
        /// buffer, so everything drawn by the children lands in it. Does nothing before CreateD3D.
        /// </summary>
        public virtual void BeforeChildren(VRenderer renderer, VDevice device, VRenderContext context)
        {
            if (this.vDevice == null)
            {
                return;
            }

            this.cleared = false;
            this.field = (int)(renderer.ClusterFrameCounter & 1);

            this.vDevice.VRS.RenderTarget.Setup(
                this.renderTargetMS[this.field],
                this.renderTargetMSDepth);
            this.vDevice.VRS.RenderTarget.Apply(false);
            this.rtApplied = true;
        }

        /// <summary>
        /// Ends the frame: stats are drawn into the bound target, the previous target is restored,
        /// and the multisampled image is resolved into the texture for this parity. The packed
        /// output is then built and sent.
        /// </summary>
        public void AfterChildren(VRenderer renderer, VDevice device, VRenderContext context)
        {
            if (this.vDevice == null)
            {
                return;
            }

            this.rtApplied = true;
            if (!this.cleared)
            {
                this.vDevice.VRS.Viewport.Apply(false);
            }

            this.vDevice.VRS.Viewport.Apply(false);

            RenderStats(renderer, device, context);

            this.vDevice.VRS.RenderTarget.Restore();
            this.vDevice.VRS.RenderTarget.Apply(false);
            this.rtApplied = false;

            this.vDevice.Device.StretchRectangle(
                this.renderTargetMS[this.field], this.FrameRect,
                this.renderTargetSurface[this.field], this.FrameRect, TextureFilter.None);
            this.lastFieldRendered = this.renderTargetSurface[this.field];

            // Progressive output, or a subclass forcing it, sends every frame from one texture.
            // Interlaced output waits for field 1 and then pairs both textures.
            bool doAll = this.progressive || this.AlwaysProgressiveDisplay;

            if (this.preview != null && !BroadcastManager.DisablePreview)
            {
                this.preview.Render(renderer, device, context, this.renderTargetTexture[this.field]);
            }

            if (doAll || this.field == 1)
            {
                Texture f0, f1;
                if (doAll)
                {
                    f0 = this.renderTargetTexture[this.field];
                    f1 = this.renderTargetTexture[this.field];
                }
                else
                {
                    // f0 is always the dominant field: with fieldDominance 1, f0 is texture 1 and
                    // f1 is texture 0.
                    f0 = this.renderTargetTexture[this.fieldDominance == 0 ? 0 : 1];
                    f1 = this.renderTargetTexture[this.fieldDominance == 0 ? 1 : 0];
                }

                // Wait for previous DMA write to finish
                if (this.ThreadedDMA)
                {
                    // Reset right after the wait, so the event stays unset until OutputDMA
                    // finishes this frame's FrameDone, because the pass below writes yuvkSurface,
                    // which that thread reads.
                    outputDmaWait.WaitOne();
                    outputDmaWait.Reset();
                }

                // Prepare yuv surface
                if (!BeforeRGB2YUV(renderer, ref f0, ref f1))
                {
                    var outS = this.yuvkSurface;

                    DrawScreenAlignedRect(renderer, outS, f0, f1, true);
                }

                // Wait for the previous yuv surface download to finish
                if (this.ThreadedDMA)
                {
                    // Always wait until Input DMA is done to be able to mix inputs and outputs with similar pools
                    inputDmaWait.WaitOne();
                    // UploadInputs runs only after the input thread's last ReceiveInputs has
                    // finished, and only then is the next output transfer released.
                    inputDmaWait.Reset();

                    UploadInputs();

                    // Start next DMA write
                    outputDmaStart.Set();
                }
                else
                {
                    // Transfer YUV surface to board and upload inputs
                    try
                    {
                        // Without threads the transfer, input receive and upload run in that order
                        // on the render thread, and any exception is logged instead of ending the
                        // frame.
                        this.FrameDone(yuvkSurface);
                        this.ReceiveInputs();
                        this.UploadInputs();
                    }
                    catch (Exception ex)
                    {
                        VLog.Error(BroadcastManager.MODULE, "Error transferring output frame", ex, VPopup.Never);
                    }
                }
            }

            ushort sc;
            renderer.GetClusterClock(1, out sc);
        }

        protected abstract void FrameDone(Surface yuvkSurface);

        protected abstract void ReceiveInputs();
        protected abstract void UploadInputs();

        /// <summary>
        /// Draws the shared quad into rt with f0 and f1 on consecutive texture stages, packing RGB
        /// into YUV with psConstants. With rt null it draws into whatever target is bound.
        /// </summary>
        protected void DrawScreenAlignedRect(VRenderer renderer, Surface rt, BaseTexture f0, BaseTexture f1,
            bool useShader)
        {
            // VRS Setup
            this.vDevice.VRS.ZFunction.Setup(YesNo.No, YesNo.No);
            this.vDevice.VRS.AlphaFunction.Setup(YesNo.No);
            this.vDevice.VRS.AlphaBlending.Setup(YesNo.No);

            this.vDevice.VRS.Texture.Setup(VTextureStage.Next, f0, this.samplerState);
            this.vDevice.VRS.Texture.Setup(VTextureStage.Next, f1, this.samplerState);

            this.vDevice.VRS.RenderOptions.Setup(FillMode.Solid);
            this.vDevice.VRS.RenderOptions.Setup(Cull.None);

            // Render surface
            if (rt != null)
            {
                vDevice.VRS.RenderTarget.Setup(rt, null);
                vDevice.VRS.RenderTarget.Apply(false);
            }

            // VRS Apply
            this.vDevice.VRS.Apply();

            // The YUV viewport is set only on fullscreen devices; elsewhere the viewport from the
            // state apply above stays in effect.
            if(this.vDevice.CreateParams.Fullscreen)
                this.vDevice.Device.Viewport = this.ViewportYUV;
            this.vDevice.Device.VertexShader = this.vsBypass;
            // While the renderer shows alpha, the alpha-preview shader runs instead of the normal
            // output shader.
            this.vDevice.Device.PixelShader = (renderer.ShowAlpha ? this.psRGB2YUV_A : this.psRGB2YUV);

            this.vDevice.Device.SetPixelShaderConstant(0, psConstants);

            this.vDevice.Device.VertexFormat = CustomVertex.PositionTextured.Format;
            this.vDevice.Device.SetStreamSource(0, this.vb, 0, CustomVertex.PositionTextured.StrideSize);

            this.vDevice.Device.DrawPrimitives(PrimitiveType.TriangleStrip, 0, 2);

            this.vDevice.Device.VertexShader = null;
            this.vDevice.Device.PixelShader = null;

            if (rt != null)
            {
                vDevice.VRS.RenderTarget.Restore();
                vDevice.VRS.RenderTarget.Apply(false);
            }

            // VRS Reset
            this.vDevice.VRS.RenderOptions.Restore();
            this.vDevice.VRS.RenderOptions.Restore();

            this.vDevice.VRS.Texture.Restore();
            this.vDevice.VRS.Texture.Restore();

            this.vDevice.VRS.AlphaBlending.Restore();
            this.vDevice.VRS.AlphaFunction.Restore();
            this.vDevice.VRS.ZFunction.Restore();
        }

        /// <summary>
        /// Polls its start event every 100 ms so it sees disposed even with no frames arriving. It
        /// releases the input thread before running FrameDone so receive and send overlap. Even
        /// after an exception it sets outputDmaWait, so the render thread is not left blocked.
        /// </summary>
        private void OutputDMA()
        {
            while (!disposed)
            {
                if (this.outputDmaStart.WaitOne(100, false))
                {
                    this.outputDmaStart.Reset();
                    try
                    {
                        this.inputDmaStart.Set();

                        this.FrameDone(this.yuvkSurface);
                    }
                    catch { }
                    this.outputDmaWait.Set();
                }
            }
        }

        /// <summary>
        /// Mirrors OutputDMA for the input side: it runs ReceiveInputs once per start signal and
        /// always sets inputDmaWait afterwards, even if the call throws.
        /// </summary>
        private void InputDMA()
        {
            while (!disposed)
            {
                if (this.inputDmaStart.WaitOne(100, false))
                {
                    this.inputDmaStart.Reset();
                    try
                    {
                        this.ReceiveInputs();
                    }
                    catch { }
                    this.inputDmaWait.Set();
                }
            }
        }
        #endregion

        #region IDisposable

        ~BroadcastBoard()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Setting disposed first makes both worker loops stop within one 100 ms poll; DestroyD3D
        /// then waits for any transfer still running before releasing resources.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            this.disposed = true;
            this.DestroyD3D();
        }

        protected bool disposed = false;

        #endregion
        
        #region Input
        /// <summary>
        /// One incoming video stream: frames land in a system-memory YUV surface, go to a dynamic
        /// GPU texture, and are converted to an RGB render-target texture with the board's shaders.
        /// V210 selects a 10-bit A2R10G10B10 layout instead of 8-bit A8R8G8B8.
        /// </summary>
        protected abstract class Input : IDisposable, INoneDirectShowVideoInputEx
        {
            private BroadcastBoard board;
            protected bool V210;
            protected Size frameSize;
            protected Size textureSize;
            protected Matrix f0, f1;
            protected float[] psConstants;
            protected Surface sfMemYUV;
            protected Texture txGpuYUV;
            protected Surface sfGpuYUV;
            protected Texture txGpuRGB;
            protected Surface sfGpuRGB;

            /// <summary>
            /// Same register layout as the board tables; row 0 is overwritten per input with the
            /// texture size, and the remaining rows are uploaded unchanged.
            /// </summary>
            protected static float[] ps601 = new float[] {
            1f/720/2, 1f/576/2, 720, 576,
            1.596f,		1.164f,		0.0f,		0.0f,
            -0.813f,		1.164f,		-0.392f,		0.0f,
            0.000f,		1.164f,		2.017f,		0.0f,
            0.000f,		0.000f,		0.000f,		0.000f,
            1.596f,		0.0f,		0.000f,		1.164f,
            -0.813f,	0.0f,		-0.392f,	1.164f,
            0.0f,		2.017f,		1.164f,		0.0f,
            0.000f,		0.000f,		0.000f,		0.000f,
            0.501960754f, 0.0627450943f, 0.501960754f, 0.0627450943f };

            protected static float[] ps709 = new float[] {
            1f/720/2, 1f/576/2, 720, 576,
            1.793f,		1.164f,		0.0f,		0.0f,
            -0.534f,		1.164f,		-0.213f,	0.0f,
            0.000f,		1.164f,		2.115f,		0.0f,
            0.000f,		0.000f,		0.000f,		0.000f,
            1.793f,		0.0f,		0.000f,		1.164f,
            -0.534f,	0.0f,		-0.213f,	1.164f,
            0.0f,		2.115f,		1.164f,		0.0f,
            0.000f,		0.000f,		0.000f,		0.000f,
            0.501960754f, 0.0627450943f, 0.501960754f, 0.0627450943f };
            
            public Input(BroadcastBoard board) : this(board, false) { }
            /// <summary>
            /// psConstants must be filled before InitializeMatrices, which reads its element 1.
            /// Both take the texture size, not the frame size.
            /// </summary>
            public Input(BroadcastBoard board, bool V210)
            {
                this.board = board;
                this.V210 = V210;
                this.frameSize = this.board.FrameSize;

                int w = this.frameSize.Width;
                int h = this.frameSize.Height;
                GetActualTextureSize(ref w, ref h);
                this.textureSize = new Size(w, h);

                InitializePsConstants(board);
                InitializeMatrices(board);
            }

            protected virtual void InitializePsConstants(BroadcastBoard board)
            {
                this.psConstants = (float[])(this.board.IsHD ? ps709.Clone() : ps601.Clone());

                psConstants[0 + 4 * 0] = 1.0f / textureSize.Width / 8.0f;
                psConstants[1 + 4 * 0] = 1.0f / textureSize.Height / 2.0f;
                psConstants[2 + 4 * 0] = textureSize.Width;
                psConstants[3 + 4 * 0] = textureSize.Height;
            }

            protected virtual void InitializeMatrices(BroadcastBoard board)
            {
                // Progressive boards use the identity for both fields. Interlaced boards use M11 =
                // 0.5 with M31 set to 0 or 0.5, so the two matrices address the left or right half
                // of the doubled-width texture.
                if (this.board.Progressive)
                {
                    this.f0 = MatrixEx.Identity;
                    this.f1 = MatrixEx.Identity;
                }
                else
                {
                    this.f0 = MatrixEx.Identity;
                    this.f1 = f0;

                    f0.M11 = 0.5f;
                    f1.M11 = 0.5f;
                    f0.M31 = 0.0f;
                    f1.M31 = 0.5f;

                    // The vertical offsets are multiples of psConstants[1], which is 1/(2 ×
                    // texture height); for a 540-high texture, dominance 0 gives f0 +1/2160 and f1
                    // -1/2160.
                    if (board.fieldDominance == 0)
                    {
                        f0.M32 = 0.5f * psConstants[1];
                        f1.M32 = -0.5f * psConstants[1];
                    }
                    else
                    {
                        f0.M32 = 1.5f * psConstants[1];
                        f1.M32 = 0.5f * psConstants[1];
                    }
                }
            }

            protected VDevice vDevice;
            public void CreateD3D(VDevice vDevice)
            {
                if(vDevice == null || vDevice.Device.Disposed)
                    throw new ArgumentException("invalid D3D device");

                DestroyD3D();
                this.vDevice = vDevice;

                BeforeCreateD3D(this.vDevice);

                int w = this.textureSize.Width;
                int h = this.textureSize.Height;

                // V210 packs texture widths at two thirds, so 3840 gives 2560, while the 8-bit
                // path halves them, so 3840 gives 1920. The RGB target is full texture size,
                // except in the V210 path for 1280-wide frames, which always get 1280x720.
                if (V210)
                {
                    this.sfMemYUV = Surface.CreateOffscreenPlain(this.vDevice.Device, w * 2 / 3, h, Format.A2R10G10B10, Pool.SystemMemory);
                    this.txGpuYUV = new Texture(this.vDevice.Device, w * 2 / 3, h, 1, Usage.Dynamic, Format.A2R10G10B10, Pool.Default);
                    this.sfGpuYUV = this.txGpuYUV.GetSurfaceLevel(0);

                    if (this.frameSize.Width == 1280)
                    {
                        this.txGpuRGB = new Texture(this.vDevice.Device, 1280, 720, 1, Usage.RenderTarget, Format.A2R10G10B10, Pool.Default);
                        this.sfGpuRGB = this.txGpuRGB.GetSurfaceLevel(0);
                    }
                    else
                    {
                        this.txGpuRGB = new Texture(this.vDevice.Device, w, h, 1, Usage.RenderTarget, Format.A2R10G10B10, Pool.Default);
                        this.sfGpuRGB = this.txGpuRGB.GetSurfaceLevel(0);
                    }
                }
                else
                {
                    this.sfMemYUV = Surface.CreateOffscreenPlain(this.vDevice.Device, w / 2, h, Format.A8R8G8B8, Pool.SystemMemory);
                    this.txGpuYUV = new Texture(this.vDevice.Device, w / 2, h, 1, Usage.Dynamic, Format.A8R8G8B8, Pool.Default);
                    this.sfGpuYUV = this.txGpuYUV.GetSurfaceLevel(0);

                    this.txGpuRGB = new Texture(this.vDevice.Device, w, h, 1, Usage.RenderTarget, Format.X8R8G8B8, Pool.Default);
                    this.sfGpuRGB = this.txGpuRGB.GetSurfaceLevel(0);
                }

                AfterCreateD3D();
            }

            /// <summary>
            /// Interlaced boards store both fields side by side: width doubles and height halves,
            /// so 1920x1080 becomes 3840x540. Progressive sizes pass through unchanged.
            /// </summary>
            protected virtual void GetActualTextureSize(ref int w, ref int h)
            {
                if (!this.board.progressive)
                {
                    w *= 2;
                    h /= 2;
                }
            }

            protected virtual void BeforeCreateD3D(VDevice vDevice) { }
            protected virtual void AfterCreateD3D() { }

            /// <summary>
            /// Like the board's DestroyD3D, it does nothing without a device and clears vDevice
            /// last, so repeated calls are harmless.
            /// </summary>
            public void DestroyD3D()
            {
                if (this.vDevice == null)
                {
                    return;
                }

                BeforeDestroyD3D();

                if(this.sfMemYUV != null)
                {
                    this.sfMemYUV.Dispose();
                }

                this.sfMemYUV = null;

                if(this.txGpuYUV != null)
                {
                    this.txGpuYUV.Dispose();
                }

                this.txGpuYUV = null;

                if(this.sfGpuYUV != null)
                {
                    this.sfGpuYUV.Dispose();
                }

                this.sfGpuYUV = null;

                if(this.txGpuRGB != null)
                {
                    this.txGpuRGB.Dispose();
                }

                this.txGpuRGB = null;
                
                if(this.sfGpuRGB != null)
                {
                    this.sfGpuRGB.Dispose();
                }

                this.sfGpuRGB = null;

                AfterDestroyD3D();

                this.vDevice = null;
            }

            protected virtual void BeforeDestroyD3D() { }
            protected virtual void AfterDestroyD3D() { }

            ~Input()
            {
                Dispose(false);
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            protected virtual void Dispose(bool disposing)
            {
                this.disposed = true;
                this.DestroyD3D();
            }

            #region INoneDirectShowVideoInput Members

            public abstract string UniqueID { get; }
            public abstract NoneDirectShowVideoInputStatus Status { get; }

            #region INoneDirectShowVideoInputEx Members

            public virtual bool ShouldDisposeByVResource { get { return false; } }
            public virtual void DisposeByVResource() { }

            public virtual Texture Texture { get { return this.txGpuRGB; } }

            public virtual bool TransformApply { get { return true; } }

            /// <summary>
            /// Progressive boards always return f0. Interlaced boards choose by the board's current
            /// field and dominance: dominance 0 maps field 1 to f1, and dominance 1 maps field 1 to
            /// f0.
            /// </summary>
            public virtual Matrix TransformMatrix
            {
                get
                {
                    if (this.board.Progressive)
                    {
                        return f0;
                    }
                    else if(board.fieldDominance == 0)
                    {
                        return (this.board.Field == 0 ? f0 : f1);
                    }
                    else
                    {
                        return (this.board.Field == 0 ? f1 : f0);
                    }
                }
            }
            #endregion

            /// <summary>
            /// Returns false and draws nothing without a device or while the input is not Running.
            /// Otherwise it draws the board's quad from txGpuYUV into sfGpuRGB, which needs the
            /// board's shaders and vertex buffer to be alive.
            /// </summary>
            public virtual bool ConvertYUV2RGB()
            {
                if (this.vDevice == null)
                {
                    return false;
                }

                if (this.Status != NoneDirectShowVideoInputStatus.Running)
                {
                    return false;
                }

                // VRS Setup
                this.vDevice.VRS.AlphaBlending.Setup(YesNo.No);
                this.vDevice.VRS.AlphaFunction.Setup(YesNo.No);
                this.vDevice.VRS.ZFunction.Setup(YesNo.No, YesNo.No);
                this.vDevice.VRS.RenderOptions.Setup(Cull.None);
                this.vDevice.VRS.RenderOptions.Setup(FillMode.Solid);

                // VRS Apply
                this.vDevice.VRS.Texture.Setup(VTextureStage.Next, this.txGpuYUV, board.samplerState);
                vDevice.VRS.RenderTarget.Setup(sfGpuRGB, null);
                vDevice.VRS.RenderTarget.Apply(false);
                vDevice.VRS.Apply();

                // The V210 path pairs the ps_3_0 10-bit shader with the vs_3_0 bypass shader, and
                // the 8-bit path pairs the ps_2_0 shader with the vs_1_1 bypass shader.
                this.vDevice.Device.PixelShader = (V210 ? this.board.psYUV2RGB10 : this.board.psYUV2RGB);
                this.vDevice.Device.VertexShader = (V210 ? this.board.vsBypass30 : this.board.vsBypass);

                this.vDevice.Device.SetPixelShaderConstant(0, this.psConstants);

                this.vDevice.Device.VertexFormat = CustomVertex.PositionTextured.Format;
                this.vDevice.Device.SetStreamSource(0, this.board.vb, 0, CustomVertex.PositionTextured.StrideSize);

                this.vDevice.Device.DrawPrimitives(SlimDX.Direct3D9.PrimitiveType.TriangleStrip, 0, 2);

                this.vDevice.Device.PixelShader = null;
                this.vDevice.Device.VertexShader = null;

                vDevice.VRS.RenderTarget.Restore();
                vDevice.VRS.RenderTarget.Apply(false);

                // VRS Reset
                this.vDevice.VRS.Texture.Restore();

                // VRS Reset
                this.vDevice.VRS.RenderOptions.Restore();
                this.vDevice.VRS.RenderOptions.Restore();
                this.vDevice.VRS.ZFunction.Restore();
                this.vDevice.VRS.AlphaFunction.Restore();
                this.vDevice.VRS.AlphaBlending.Restore();

                return true;
            }
            #endregion

            protected bool disposed = false;

            public abstract void Pause();
            public abstract void Continue();
            public abstract bool ReceiveFrame();

        }
        #endregion
    }
}
