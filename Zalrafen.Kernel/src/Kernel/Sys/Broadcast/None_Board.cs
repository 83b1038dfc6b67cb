/*
 * Shows frames on a graphics card display instead of on a broadcast board. It supplies device
 * settings that keep the frame's aspect ratio and center it. When a fullscreen viewport differs in
 * size from the frame, it clears the surrounding area before drawing. Frames are drawn in
 * BeforeRGB2YUV, and FrameDone does nothing.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;

using SlimDX.Direct3D9;

namespace Zalrafen.Kernel.Sys.Broadcast
{
    class None_Board : BroadcastBoard
    {
        NoneBoard_Configuration config;

        protected override bool AlphaFullRange
        {
            get { return true; }
        }

        protected override int GetOutputWidth()
        {
            return frameSize.Width;
        }

        protected override bool AlwaysProgressiveDisplay
        {
            get { return true; }
        }

        protected override void UploadInputs()
        {
        }

        protected override void ReceiveInputs()
        {
        }

        public override void InitializeInputs()
        {
        }

        /// <summary>
        /// The same shader pair is used whatever the progressive and key flags are.
        /// </summary>
        protected override void GetShaderResourceNames(bool progressive, bool withKey, out string srcOutput, out string srcAlphaPreview)
        {
            srcOutput = "Broadcast.None.CSC_AC408ips.fx";
            srcAlphaPreview = "Broadcast.None.CSC_AC408ips_A.fx";
        }

        public None_Board(BoardDescriptor bd, NoneBoard_Configuration config)
            : base(bd, config)
        {
            this.config = config;
        }

        bool haveBorder = false;
        protected override void AfterCreateD3D()
        {
            base.AfterCreateD3D();

            Viewport vp = vDevice.FullViewport;
            // A border exists only in fullscreen when the viewport size differs from the frame,
            // for example a 1280x720 frame on a 1920x1080 viewport.
            haveBorder = vDevice.CreateParams.Fullscreen
                      && !frameSize.Equals(new System.Drawing.Size(vp.Width,vp.Height));
        }

        bool warningDone = false;

        public override DevCfg GetDeviceConfig(bool fullscreen)
        {
            DevCfg cfg = new DevCfg();
            cfg.Valid = true;
            // The device size follows the frame. Windowed output may shrink and keeps its aspect
            // ratio, and fullscreen output keeps its aspect ratio and is centered.
            cfg.Adapter = -1;
            cfg.SizeWidth = this.frameSize.Width;
            cfg.SizeHeight = this.frameSize.Height;
            cfg.PreviewWidth = 0;
            cfg.PreviewHeight = 0;
            cfg.SizeModeWindowed = DevCfgSizeModes.Shrinkable | DevCfgSizeModes.KeepAspect;
            cfg.SizeModeFullscreen = DevCfgSizeModes.KeepAspect;
            cfg.Placement = DevCfgPlacement.MiddleCenter;
            cfg.FullscreenWidth = 0;
            cfg.FullscreenHeight = 0;
            cfg.FullscreenConstraints = DevCfgConstraints.None;
            cfg.FullscreenRate = 0;
            cfg.FullscreenRateConstraints = DevCfgConstraints.None;
            cfg.FullscreenIsVirtual = false;
            cfg.PlacementFS = DevCfgPlacement.MiddleCenter;
            cfg.Multisampling = 0;
            cfg.MultisamplingConstraints = DevCfgConstraints.None;
            cfg.ShowPointer = true;


            // The frame rate warning is logged once per board instance, on the first device
            // configuration request.
            if (!warningDone)
            {
                warningDone = true;
                VLog.Warning("Broadcast",
                    string.Format("Please note that the configured frame rate ({0:0.00}fps) may differ from the actual display rate of your graphics card output. "+
                    "This may result in unexpected timing behavior!",
                    config.VideoFormat.Rate.FPS), VPopup.DesignOnly);
            }

            return cfg;
        }

        protected override bool BeforeRGB2YUV(VRenderer renderer, ref Texture f0, ref Texture f1)
        {
            // The border area is cleared to dark gray before f0 and f1 are drawn as a
            // screen-aligned rectangle.
            if (haveBorder)
            {
                renderer.Device.Device.Clear(ClearFlags.Target,
                                     0x202020, 0.0f, 0);
            }
            DrawScreenAlignedRect(renderer, null, f0, f1, true);
            return true; // done
        }

        protected override void FrameDone(Surface yuvkSurface)
        {
        }
    }
}
