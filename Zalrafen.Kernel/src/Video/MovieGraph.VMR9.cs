/*
 * Plays a media file into a VMR9 filter, with an optional audio output filter. The constructor
 * adds those filters to the graph before RenderFile so that RenderFile can connect the file's
 * streams to them. It then checks that something reached the VMR9's first pin, seeks to the start
 * and runs the graph. OnMediaEvent rewinds to position zero on completion when Looping is set.
 * Texture returns null, and the device lost and reset handlers do nothing.
 */
using System;
using Zalrafen.Kernel;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace Zalrafen.Video
{
    public class MovieGraphVMR9 : FilterGraph
    {
        private VMR9 vmr9;
        private BaseFilter audioOutput;

        private SlimDX.Direct3D9.Device device;
        /// <summary>
        /// A changed device is passed on to the VMR9 filter as well.
        /// </summary>
        public SlimDX.Direct3D9.Device Device
        {
            get { return device; }
            set
            {
                if (device != value)
                {
                    device = value;
                    vmr9.Device = value;
                }
            }
        }

        public SlimDX.Direct3D9.Texture Texture
        {
            get { return null; }
        }

        public override bool UpdateFrame()
        {
            return base.UpdateFrame();
        }

        public void DeviceReset(SlimDX.Direct3D9.Device device)
        {
        }

        public void DeviceLost(SlimDX.Direct3D9.Device device)
        {
        }

        public MovieGraphVMR9(SlimDX.Direct3D9.Device device, AudioOutputDevice dev, string file)
            : base()
        {
            vmr9 = new VMR9(device);
            AddFilter(vmr9, "Zalrafen VMR9");

            // An audio output filter is created and added only when a device is given.
            if (dev != null)
            {
                audioOutput = dev.CreateFilter();
                AddFilter(audioOutput, "Audio Output");
            }

            graphBuilder.RenderFile(file, null);

            // ConnectedTo yields the upstream pin. A null result means RenderFile built no path
            // into the VMR9's first pin, for example when no decoder handles the file's video.
            DShowInternal.IPin pinTo;
            vmr9.Pins[0].IPin.ConnectedTo(out pinTo);
            if (pinTo == null)
            {
                // Releases the VMR9 and the base graph before the exception leaves the
                // constructor.
                Dispose();
                throw new Exception("Unable to movie render to TextureRenderer. Missing a codec?");
            }

            // The seek and Run happen only when mediaSeeking is available; otherwise the graph is
            // built but not started.
            if (mediaSeeking != null)
            {
                long start = 0;

                // The stop position uses NoPositioning, so only the current position moves to 0
                // and the stop position is left unchanged.
                mediaSeeking.SetPositions(ref start, DShowInternal.SeekingFlags.AbsolutePositioning,
                    ref start, DShowInternal.SeekingFlags.NoPositioning);

                Run();
            }
        }

        protected override void  Dispose(bool disposing)
        {
            int i = 0;
            if (vmr9 != null)
            {
                vmr9.Dispose();
                while ((i = Marshal.ReleaseComObject(vmr9.IBaseFilter)) > 0)
                    ;
                i = Marshal.Release(Marshal.GetIUnknownForObject(vmr9));
            }
            vmr9 = null;
            base.Dispose(disposing);

        }

        /// <summary>
        /// On EvCode.Complete with Looping set, playback is rewound to 0. Every event, including
        /// Complete, is still passed to the base handler afterwards.
        /// </summary>
        internal override void OnMediaEvent(DShowInternal.EvCode evCode, IntPtr p1, IntPtr p2)
        {
            if (evCode == DShowInternal.EvCode.Complete)
            {
                if (Looping)
                {
                    if (mediaSeeking != null)
                    {
                        long start = 0;

                        mediaSeeking.SetPositions(ref start, DShowInternal.SeekingFlags.AbsolutePositioning,
                            ref start, DShowInternal.SeekingFlags.NoPositioning);
                    }

                }
            }
            base.OnMediaEvent(evCode, p1, p2);
        }
    }
}
