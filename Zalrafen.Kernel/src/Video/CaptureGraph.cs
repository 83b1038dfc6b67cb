/*
 * Builds and runs a capture graph that turns a video input device's frames into a Direct3D9
 * texture, using one of two sinks. When the source filter exposes
 * CaptureGraph.__IDecklinkIOControl, grabber mode routes the capture pin through a
 * SampleTextureGrabber into a NullRenderer and takes the texture from the grabber. Otherwise the
 * capture pin feeds a TextureRenderer directly. Texture, transform, frame update and device
 * lost/reset calls are forwarded to whichever sink exists. In the Basic edition a static counter
 * under a lock limits the process to one live instance: the constructor increments it and Dispose
 * decrements it. SetVideoInputConfig applies the configured format and flip flags before the pins
 * are connected.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.ComponentModel;
using Zalrafen.Kernel;
using System.Runtime.CompilerServices;
using Zalrafen.License;
using Zalrafen.Kernel.Gfx;

namespace Zalrafen.Video
{
    public partial class CaptureGraph : FilterGraph
    {
        /// <summary>
        /// Counts live instances for the Basic edition limit; it is read and changed only under
        /// lock(typeof(CaptureGraph)).
        /// </summary>
        private static int CaptureGraphCount = 0;

        private DShowInternal.ICaptureGraphBuilder2 capGB;
        private BaseFilter source;
        private TextureRenderer renderer;
        private IProfile_VideoInputConfig config;
        private SampleTextureGrabber sampleTextureGrabber;
        private BaseFilter nullRenderer;
        /// <summary>
        /// True only after this instance has incremented CaptureGraphCount, so Dispose decrements
        /// once and only for an instance that was counted. A constructor that throws before the
        /// increment therefore never lowers the count.
        /// </summary>
        private bool countedForLicense;

        private SlimDX.Direct3D9.Device device;
        /// <summary>
        /// Only the renderer receives the new device; in grabber mode the SampleTextureGrabber
        /// keeps the device it was constructed with.
        /// </summary>
        public SlimDX.Direct3D9.Device Device
        {
            get { return device; }
            set
            {
                if (device != value)
                {
                    device = value;
                    if (renderer != null)
                        renderer.Device = value;
                }
            }
        }

        /// <summary>
        /// Set once in the constructor; it decides which of renderer or sampleTextureGrabber is
        /// created and used by the forwarding members below.
        /// </summary>
        private bool grabberMode;

        public SlimDX.Direct3D9.Texture Texture
        {
            get 
            {
                if (grabberMode)
                    return sampleTextureGrabber.Texture;
                else
                    return renderer.Texture;
            }
        }

        /// <summary>
        /// Reports false when the active sink is null, for example after Dispose has cleared it.
        /// </summary>
        public override bool TransformApply
        {
            get 
            {
                if (grabberMode)
                    return sampleTextureGrabber != null && sampleTextureGrabber.TransformApply;
                else
                    return renderer != null && renderer.TransformApply;
            }
        }

        /// <summary>
        /// Falls back to the identity matrix when the active sink is null.
        /// </summary>
        public override SlimDX.Matrix TransformMatrix
        {
            get 
            {
                if (grabberMode)
                    return sampleTextureGrabber == null ? MatrixEx.Identity : sampleTextureGrabber.TransformMatrix;
                else
                    return renderer == null ? MatrixEx.Identity : renderer.TransformMatrix;
            }
        }

        /// <summary>
        /// The active sink pulls its new frame before base.UpdateFrame runs. In renderer mode the
        /// method returns false without calling the base when no renderer exists.
        /// </summary>
        public override bool UpdateFrame()
        {
            if (grabberMode)
            {
                sampleTextureGrabber.UpdateFrame();
                return base.UpdateFrame();
            }
            else
            {
                if (renderer == null)
                    return false;

                renderer.UpdateFrame();
                return base.UpdateFrame();
            }
        }

        /// <summary>
        /// Either sink may be null depending on the mode, so each one is checked separately.
        /// </summary>
        public void DeviceReset(SlimDX.Direct3D9.Device device)
        {
            if (sampleTextureGrabber != null)
                sampleTextureGrabber.DeviceReset(device);
            if (renderer != null)
                renderer.DeviceReset(device);
        }

        public void DeviceLost(SlimDX.Direct3D9.Device device)
        {
            if (sampleTextureGrabber != null)
                sampleTextureGrabber.DeviceLost(device);
            if (renderer != null)
                renderer.DeviceLost(device);
        }


        public CaptureGraph(SlimDX.Direct3D9.Device device, VideoInputDevice inputDevice, IProfile_VideoInputConfig config)
            : base()
        {
            try
            {
                // The check and the increment happen inside one lock, so two constructors running
                // at once cannot both see a count of zero.
                if (Zalrafen.License.LicInfo.Edition == LicEdition.Basic)
                {
                    lock (typeof(CaptureGraph))
                    {
                        if (CaptureGraphCount > 0)
                            throw new InvalidOperationException("Only one Video Capture Stream allowed in Basic Edition");
                        CaptureGraphCount++;
                        countedForLicense = true;
                    }
                }
  
                //Set up sources and renderer
                source = inputDevice.CreateFilter();
                AddFilter(source, inputDevice.FriendlyName);

                // The mode is chosen by an interface test on the source's COM object, and it must
                // be known before the renderer is created.
                grabberMode = (source.IBaseFilter is CaptureGraph.__IDecklinkIOControl);

                if (!grabberMode)
                {
                    renderer = new TextureRenderer(device, config, false, InterlaceMode.None);
                    AddFilter(renderer, "Zalrafen Texture Renderer");
                }
                else
                    VLog.Info("Video", "Running grabber mode for Decklink device", VPopup.Never);

                this.config = config;

                //Add FilterGraph
                capGB = (DShowInternal.ICaptureGraphBuilder2)Activator.CreateInstance(DShowInternal.TYPE_CaptureGraphBuilder2);

                //Set CaptureGraph's filter graph to ours
                capGB.SetFiltergraph(graphBuilder);

                // Stays 0 when SetVideoInputConfig throws or returns false early, so the renderer
                // then gets an AvgTimePerField of 0.
                long avgtimepriframe = 0;

                try
                {
                    // A failure here is only logged; the graph is still built and connected using
                    // the device's current format.
                    SetVideoInputConfig(capGB, source, config, out avgtimepriframe);
                }
                catch (Exception ex)
                {
                    VLog.Warning("Video", "Could not set input stream configuration", ex, VPopup.Never);
                }

                // AvgTimePerFrame is in 100 ns units, and a field lasts half a frame. For example,
                // 25 fps gives 400000 per frame and 200000 per field.
                if (renderer != null)
                    renderer.AvgTimePerField = (ulong)avgtimepriframe / 2;

                if (grabberMode)
                {
                    // Created only after the input format is set, and connected below as capture
                    // pin → grabber → null renderer.
                    sampleTextureGrabber = new SampleTextureGrabber(this, device, config, false, InterlaceMode.None);

                    //null renderer
                    nullRenderer = new BaseFilter((DShowInternal.IBaseFilter)Activator.CreateInstance(DShowInternal.TYPE_NullRenderer), "NullRenderer");
                    AddFilter(sampleTextureGrabber, "SampleGrabber");
                    AddFilter(nullRenderer, "NullRenderer");

                    // Pins[PinDirection.Input] selects the first input pin of the grabber.
                    graphBuilder.Connect(source.Pins[PinCategory.Capture].IPin, sampleTextureGrabber.Pins[PinDirection.Input].IPin);
                    graphBuilder.Connect(sampleTextureGrabber.Pins[PinDirection.Output].IPin, nullRenderer.Pins[PinDirection.Input].IPin);
                    
                    sampleTextureGrabber.Initialize();

                }
                else
                {
                    //Render from CaptureGraph -> Renderer filter
                    graphBuilder.Connect(source.Pins[PinCategory.Capture].IPin, renderer.Pins[0].IPin);
                }

                Run();

            }
            catch
            {
                // Releases whatever was created so far, including the license count through
                // countedForLicense, and then rethrows the original exception.
                Dispose();
                throw;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (Zalrafen.License.LicInfo.Edition == LicEdition.Basic)
            {
                lock (typeof(CaptureGraph))
                {
                    if (countedForLicense)
                    {
                        CaptureGraphCount--;
                        countedForLicense = false;
                    }
                    // Clamps the shared count so that it never goes below zero.
                    if (CaptureGraphCount < 0)
                        CaptureGraphCount = 0;
                }
            }

         
            // Each release loop calls ReleaseComObject until the count is zero, and the following
            // Release balances the reference added by GetIUnknownForObject. The renderer and
            // grabber are disposed only after their COM references are dropped.
            int I = 0;
            if (source != null)
            {
                while ((I = Marshal.ReleaseComObject(source.IBaseFilter)) > 0)
                    ;
                I = Marshal.Release(Marshal.GetIUnknownForObject(source));
            }
            source = null;

            if (renderer != null)
            {
                while ((I = Marshal.ReleaseComObject(renderer.IBaseFilter)) > 0)
                    ;
                I = Marshal.Release(Marshal.GetIUnknownForObject(renderer));
                renderer.Dispose();
            }
            renderer = null;

            if (nullRenderer != null)
            {
                while ((I = Marshal.ReleaseComObject(nullRenderer.IBaseFilter)) > 0)
                    ;
                I = Marshal.Release(Marshal.GetIUnknownForObject(nullRenderer));
            }
            nullRenderer = null;

            if (sampleTextureGrabber != null)
            {
                while ((I = Marshal.ReleaseComObject(sampleTextureGrabber.IBaseFilter)) > 0)
                    ;
                I = Marshal.Release(Marshal.GetIUnknownForObject(sampleTextureGrabber));
                sampleTextureGrabber.Dispose();
            }
            sampleTextureGrabber = null;

            if (capGB != null)
            {
                while ((I = Marshal.ReleaseComObject(capGB)) > 0);
            }
            capGB = null;

            base.Dispose(disposing);
        }

        /// <summary>
        /// Returns false when graph or filter is null, or when the capture video pin offers no
        /// IAMStreamConfig_X. AvgTimePerFrame returns the device's frame interval read before
        /// config is applied, not the configured value. When config is non-null, the subtype,
        /// width, height and frame interval are overwritten inside the current format block and
        /// sent back with SetFormat.
        /// </summary>
        internal static bool SetVideoInputConfig(DShowInternal.ICaptureGraphBuilder2 graph, BaseFilter filter, IProfile_VideoInputConfig config, out long AvgTimePerFrame)
        {
            AvgTimePerFrame = 0;

            if (graph == null || filter == null)
                return false;

            //find the stream configuration interface
            Object o;
            
            // Searches the filter's capture-category video pin for IAMStreamConfig_X; o stays null
            // when there is none, which leads to the false return below.
            graph.FindInterface(DShowInternal.PIN_CATEGORY_CAPTURE, DShowInternal.MEDIATYPE_Video,
                filter.IBaseFilter, typeof(DShowInternal.IAMStreamConfig_X).GUID, out o);

            DShowInternal.IAMVideoControl ctrl = filter.IBaseFilter as DShowInternal.IAMVideoControl;
            DShowInternal.IAMStreamConfig_X config2 = o as DShowInternal.IAMStreamConfig_X;

            if (config2 == null)
                return false;

            DShowInternal.AM_MEDIA_TYPE_X format;
            DShowInternal.VIDEOINFOHEADER_X vhi;
            Pin c;
            DShowInternal.VideoControlFlags flags;

            config2.GetFormat(out format);

            try
            {
                vhi = new DShowInternal.VIDEOINFOHEADER_X();
                // Fills the existing vhi instance from the format block that format.formatPtr
                // points to.
                Marshal.PtrToStructure(format.formatPtr, vhi);
                AvgTimePerFrame = vhi.AvgTimePerFrame;

                if (config != null)
                {
                    format.subType = DShowInternal.VEnum.GetID(config.MediaSubType);
                    vhi.BmiHeader.Width = config.OutputSize.Width;
                    vhi.BmiHeader.Height = config.OutputSize.Height;
                    vhi.AvgTimePerFrame = config.AvgTimePerFrame;
                    // Writes the edited header back into the same format block; false means the
                    // old contents are not freed first.
                    Marshal.StructureToPtr(vhi, format.formatPtr, false);
                    config2.SetFormat(format);
                }
            }
            finally
            {
                // Frees the media type returned by GetFormat, whether or not SetFormat threw.
                DShowInternal.AM_MEDIA_TYPE_X.FreeAMMediaType(format);
                format = null;
            }

            // Flip flags are applied only when a config is given, the filter implements
            // IAMVideoControl and a capture pin exists. Orientation FlipHorizontal|FlipVertical
            // sets both flags, while an orientation with neither bit passes 0.
            if (config != null && ctrl != null)
            {
                c = filter.Pins[PinCategory.Capture];
                if (c != null)
                {
                    flags = 0;
                    if ((config.Orientation & VideoOrientation.FlipHorizontal) != 0)
                        flags |= DShowInternal.VideoControlFlags.FlipHorizontal;
                    if ((config.Orientation & VideoOrientation.FlipVertical) != 0)
                        flags |= DShowInternal.VideoControlFlags.FlipVertical;
                    ctrl.SetMode(c.IPin, flags);
                }
            }

            return true;
        }

        /// <summary>
        /// In grabber mode there is no renderer, so the base class's load is returned.
        /// </summary>
        public override ResourceMemoryLoad GetResourceMemoryLoad()
        {
            if (renderer != null)
                return renderer.GetResourceMemoryLoad();
            else
                return base.GetResourceMemoryLoad();
        }
    }
}
