/*
 * Builds and starts a DirectShow graph that sends a video input device's capture pin straight into
 * a VMR9 filter. The constructor creates the source filter and adds it and the VMR9 to the
 * inherited graph. It then attaches a capture graph builder to that graph, connects the source's
 * capture pin to the VMR9's first pin and runs the graph. Dispose releases the source, the VMR9
 * and the builder, and then lets the base class tear down the graph.
 */
using System;
using Zalrafen.Kernel;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace Zalrafen.Video
{
    public class CaptureGraphVMR9 : FilterGraph
    {
        private DShowInternal.ICaptureGraphBuilder2 capGB;
        private BaseFilter source;
        private VMR9 vmr9;

        private SlimDX.Direct3D9.Device device;
        public SlimDX.Direct3D9.Device Device
        {
            get { return device; }
            set
            {
                if (device != value)
                {
                    device = value;
                }
            }
        }

        public SlimDX.Direct3D9.Texture Texture
        {
            get { return null; }
        }

        public CaptureGraphVMR9(SlimDX.Direct3D9.Device device, VideoInputDevice inputDevice)
            : base()
        {
            source = inputDevice.CreateFilter();

            vmr9 = new VMR9(device);

            AddFilter(source, inputDevice.FriendlyName);
            AddFilter(vmr9, "Zalrafen VMR9");

            capGB = (DShowInternal.ICaptureGraphBuilder2)Activator.CreateInstance(DShowInternal.TYPE_CaptureGraphBuilder2);

            //Set CaptureGraph's filter graph to ours
            capGB.SetFiltergraph(graphBuilder);

            //Render from CaptureGraph -> VMR9 filter
            graphBuilder.Connect(source.Pins[PinCategory.Capture].IPin, vmr9.Pins[0].IPin);

            Run();
        }

        /// <summary>
        /// ReleaseComObject returns the remaining wrapper count, so looping until it reaches zero
        /// drops every runtime reference, and the final Release balances the reference that
        /// GetIUnknownForObject adds.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            int I = 0;
            if (source != null)
            {
                while ((I = Marshal.ReleaseComObject(source.IBaseFilter)) > 0)
                    ;
                I = Marshal.Release(Marshal.GetIUnknownForObject(source));
            }
            source = null;

            if (vmr9 != null)
            {
                // The VMR9 object is disposed before its COM wrapper is released.
                vmr9.Dispose();
                while ((I = Marshal.ReleaseComObject(vmr9.IBaseFilter)) > 0)
                    ;
                I = Marshal.Release(Marshal.GetIUnknownForObject(vmr9));
            }
            vmr9 = null;

            if (capGB != null)
            {
                while ((I = Marshal.ReleaseComObject(capGB)) > 0) ;
            }
            capGB = null;

            // The base graph is torn down only after its member filters have been released.
            base.Dispose(disposing);
        }
    }
}
