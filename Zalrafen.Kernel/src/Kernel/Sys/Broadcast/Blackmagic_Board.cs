/*
 * Drives a Blackmagic Decklink card as a broadcast output through a DirectShow filter graph. The
 * constructor builds the graph once: a frame source filter, created with the configured buffer
 * count, is connected to the device's video output filter, and the graph is started. The media
 * type is RGB32 when keying and packed 4:2:2 YUV otherwise. For each rendered frame, FrameDone
 * waits for a free buffer from that source through the handle in addr, copies the render target
 * into it and hands it back. The input methods are empty, so the board only outputs.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using System.Runtime.InteropServices;

using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;

using SlimDX.Direct3D9;
using Zalrafen.Kernel.Sys.Broadcast.Blackmagic;

namespace Zalrafen.Kernel.Sys.Broadcast
{
    class Blackmagic_Board : BroadcastBoard
    {
        [ComImport, Guid("BC13BB43-B681-451b-82C8-8B66A9FF3848"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IDecklinkFrameSource
        {
            [PreserveSig] int GetFrameBuffer(out IntPtr ppBuffer, out int size);
            [PreserveSig] int Deliver(IntPtr pBuffer);
        }

        Blackmagic_Configuration config;

        int deviceIndex;

        BMDUtil.IGraphBuilder graphBuilder;
        BMDUtil.IBaseFilter frameSource;
        BMDUtil.IBaseFilter videoOutput;

        BMDUtil.IMediaControl mediaControl;

        BMDUtil.IDecklinkIOControl decklinkIOControl;
        BMDUtil.IDecklinkKeyer decklinkKeyer;
        IDecklinkFrameSource decklinkFrameSource;

        BMDUtil.IPin videoOutputPin;
        BMDUtil.IPin frameSourcePin;
        /// <summary>
        /// Native handle filled in by CreateDecklinkFrameSource; FrameDone passes it to
        /// GetFrameBuffer and Deliver on every frame.
        /// </summary>
        IntPtr addr;

        protected override bool AlphaFullRange
        {
            get { return false; }
        }

        /// <summary>
        /// With a key the frame is sent as 32-bit RGB at the full frame width; otherwise the width
        /// comes from the base class.
        /// </summary>
        protected override int GetOutputWidth()
        {
            if (WithKey) return frameSize.Width;
            return base.GetOutputWidth();
        }

        public Blackmagic_Board(BoardDescriptor bd, Blackmagic_Configuration config, int deviceIndex)
            : base(bd, config)
        {
            this.config = config;
            this.deviceIndex = deviceIndex;

            // The graph is created by its CLSID and registered in the running object table under
            // this instance's hash code before any filter is added.
            graphBuilder = (BMDUtil.IGraphBuilder)Zalrafen.Utilities.ComActivation.CreateInstance(Type.GetTypeFromCLSID(new Guid("e436ebb3-524f-11ce-9f53-0020af0ba770")));
            mediaControl = (BMDUtil.IMediaControl)graphBuilder;

            Video.DShowInternal.AddToROT(graphBuilder, "FilterGraph", GetHashCode());

            // create frame srouce, this makes sure that there IS a frame available to be played.... 
            frameSource = (BMDUtil.IBaseFilter)Video.Native.CreateDecklinkFrameSource(config.BufferSize, out addr);

            // get decklink device hardwar interface filter
            videoOutput = BMDUtil.GetInstance(deviceIndex, typeof(BMDUtil.IBaseFilter).GUID) as BMDUtil.IBaseFilter;
            // A missing device index stops construction with ArgumentException before any device
            // setting is changed.
            if (videoOutput == null)
                throw new ArgumentException(String.Format("Decklink device #{0} not found", deviceIndex), "deviceIndex");

            decklinkKeyer = videoOutput as BMDUtil.IDecklinkKeyer;
            decklinkIOControl = videoOutput as BMDUtil.IDecklinkIOControl;

            // Configure io control interface
            decklinkIOControl.SetDualLinkOutput(false);
            decklinkIOControl.SetGenlockTiming(config.GenlockH);
            // The low four bits of AnalogOutput select the analog output, while the Is75 and SMPTE
            // flag bits are passed on as two separate booleans.
            decklinkIOControl.SetAnalogueOutput2((int)config.AnalogOutput & 0x0f, (config.AnalogOutput & Blackmagic_AnalogOutput.Is75) != 0, (config.AnalogOutput & Blackmagic_AnalogOutput.SMPTE) != 0);
            decklinkIOControl.SetVideoOutputDownconversionMode2(0 /*Disabled*/, 0 /*None*/);
            decklinkIOControl.SetHDTVPulldownOnOutput(false);
            decklinkIOControl.SetSingleFieldOutputForSynchronousFrames(true);

            videoOutput.FindPin("In", out videoOutputPin);

            BMDUtil.IEnumPins e;
            frameSource.EnumPins(out e);
            int fetched;
            // The first pin the frame source enumerates is taken as its output pin, and the format
            // built below is applied to it.
            e.Next(1, out frameSourcePin, out fetched);

            BMDUtil.IAMStreamConfig src = (BMDUtil.IAMStreamConfig)frameSourcePin;

            BMDUtil.AM_MEDIA_TYPE mt = new BMDUtil.AM_MEDIA_TYPE();
            mt.majorType = new Guid("73646976-0000-0010-8000-00AA00389B71"); // MEDIATYPE_Video;
            mt.formatType = new Guid("05589f80-c356-11ce-bf01-00aa0055595a"); // FORMAT_VideoInfo;
            mt.fixedSizeSamples = true;
            mt.formatSize = Marshal.SizeOf(typeof(BMDUtil.VIDEOINFOHEADER));

            BMDUtil.VIDEOINFOHEADER vh = new BMDUtil.VIDEOINFOHEADER();
            // DirectShow frame times are in 100 ns units, so a FullFrameDuration of 0.04 gives
            // 400000.
            vh.AvgTimePerFrame = (long)(config.VideoFormat.FullFrameDuration * 10000000);

            vh.BmiHeader.Width = frameSize.Width;
            // A negative height marks the bitmap as top-down.
            vh.BmiHeader.Height = -frameSize.Height;
            vh.BmiHeader.Size = Marshal.SizeOf(typeof(BMDUtil.BITMAPINFOHEADER));

            if (WithKey)
            {
                mt.subType = new Guid("e436eb7e-524f-11ce-9f53-0020af0ba770"); // MEDIASUBTYPE_RGB32;

                vh.BmiHeader.Planes = 1;
                vh.BmiHeader.BitCount = 32;
                vh.BmiHeader.Compression = 0; // No Compression/BI_RGB;	
                // Four bytes per pixel, so a 1920x1080 frame gives 8294400 bytes.
                vh.BmiHeader.ImageSize = frameSize.Width * frameSize.Height * 4;

                // Internal keying uses keyer mode 0 and external keying uses mode 1; both set the
                // alpha level to 255 and turn the alpha ramp on.
                if (InternalKey)
                {
                    decklinkKeyer.set_AlphaBlendModeOn(0); //bmdKeyerModeInternal
                    decklinkKeyer.set_AlphaLevel(255);
                    decklinkKeyer.do_AlphaRampOn(1);
                }
                else
                {
                    decklinkKeyer.set_AlphaBlendModeOn(1); // bmdKeyerModeExternal
                    decklinkKeyer.set_AlphaLevel(255);
                    decklinkKeyer.do_AlphaRampOn(1);
                }
            }
            else
            {
                // Without a key the alpha ramp is turned off and the frame is sent as packed 4:2:2
                // YUV, with the subtype chosen by isHD.
                decklinkKeyer.do_AlphaRampOff(1);

                if (isHD)
                    mt.subType = new Guid("43594448-0000-0010-8000-00aa00389b71"); // MEDIASUBTYPE_HDYC;
                else
                    mt.subType = new Guid("59565955-0000-0010-8000-00AA00389B71"); // MEDIASUBTYPE_UYVY


                vh.BmiHeader.Planes = 1;
                vh.BmiHeader.BitCount = 16;
                vh.BmiHeader.Compression = unchecked(0x59565955); // mmioFOURCC('U', 'Y', 'V', 'Y');
                // Two bytes per pixel, so a 720x576 frame gives 829440 bytes.
                vh.BmiHeader.ImageSize = frameSize.Width * frameSize.Height * 2;
            }

            // The header is copied into COM task memory so that SetFormat can read it through
            // formatPtr.
            mt.formatPtr = Marshal.AllocCoTaskMem(mt.formatSize);
            Marshal.StructureToPtr(vh, mt.formatPtr, false);
            // The format is set on the pin before the filters are added and connected.
            src.SetFormat(mt);

            decklinkFrameSource = (IDecklinkFrameSource)frameSourcePin;

            graphBuilder.AddFilter(frameSource, "Still Source");
            graphBuilder.AddFilter(videoOutput, "Video Out");
            graphBuilder.Connect(frameSourcePin, videoOutputPin);

            // The graph is run, stopped and run again, and it is left running when the constructor
            // returns.
            mediaControl.Run();
            mediaControl.Stop();
            mediaControl.Run();
        }

        /// <summary>
        /// Polls every millisecond until the frame source hands out a free buffer. It then reads
        /// the finished surface back into sysMemFrame and copies totalBytes from it into that
        /// buffer. The copy length comes from the frame source and not from the locked rectangle,
        /// so both must match the format set in the constructor.
        /// </summary>
        protected override void FrameDone(Surface yuvkSurface)
        {
            IntPtr pBuffer = IntPtr.Zero;
            int totalBytes = 0;
            // A nonzero result means no buffer is free yet, and the loop has no timeout.
            while (Video.Native.GetFrameBuffer(addr, ref pBuffer, ref totalBytes) != 0)
            {
                System.Threading.Thread.Sleep(1);
            }
            try
            {
                vDevice.Device.GetRenderTargetData(yuvkSurface, sysMemFrame);
                SlimDX.DataRectangle rect = sysMemFrame.LockRectangle(LockFlags.ReadOnly);
                try
                {
                    CopyMemory(pBuffer, rect.Data.DataPointer, totalBytes);
                }
                finally
                {
                    sysMemFrame.UnlockRectangle();
                }
            }
            finally
            {
                // Deliver runs in the finally block, so the buffer is passed back even when the
                // readback or the copy throws.
                Video.Native.Deliver(addr, pBuffer);
            }
        }

        /// <summary>
        /// The keyed and the unkeyed paths each use their own pair of shaders, and the progressive
        /// flag does not change the choice.
        /// </summary>
        protected override void GetShaderResourceNames(bool progressive, bool withKey, out string srcOutput, out string srcAlphaPreview)
        {
            if (withKey)
            {
                srcOutput = "Broadcast.Blackmagic.CSC_AC408ips.fx";
                srcAlphaPreview = "Broadcast.Blackmagic.CSC_AC408ips_A.fx";
            }
            else
            {
                srcOutput = "Broadcast.Blackmagic.CSC_V208ips.fx";
                srcAlphaPreview = "Broadcast.Blackmagic.CSC_V208ips_A.fx";
            }
        }

        /// <summary>
        /// The board handles no inputs, so input setup, upload and receive do nothing.
        /// </summary>
        public override void InitializeInputs()
        {
        }

        protected override void UploadInputs()
        {
        }

        protected override void ReceiveInputs()
        {
        }
    }
}
