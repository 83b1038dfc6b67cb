/*
 * Wraps one capture channel of a Matrox engine. The constructor gets the capture and IO-device
 * control interfaces from the engine's shared interface, then selects SDI as the source, applies
 * the engine's capture resolution if one is set, and reads the preroll. Capture passes a surface's
 * buffer to the capture control, and CancelAll cancels captures on that control. Each COMException
 * from these calls is rethrown as MvException.
 */
using System;
using System.Runtime.InteropServices;

namespace Zalrafen.Kernel.Sys.Matrox
{
    public class VideoCapture
    {
        internal Engine engine;
        string deviceName;
        int ioDeviceIndex;
        internal VideoIOChannel channel;
        internal MvInternal.IMvVideoCaptureControl videoCaptureControl;
        internal MvInternal.IMvIODeviceControl ioDeviceControl;
        ulong preroll;

        public VideoSignal VideoSource
        {
            get
            {
                try
                {
                    // Starts at Invalid and is passed by ref so the GetCurrent command can write
                    // the current source into it.
                    VideoSignal result = VideoSignal.Invalid;
                    ioDeviceControl.ControlVideoSource(MvInternal.EMvIOCommand.keIOCommandGetCurrent, ref result, IntPtr.Zero, channel);
                    return result;
                }
                catch (COMException ex)
                {
                    throw new MvException(ex);
                }
            }

            set
            {
                try
                {
                    VideoSignal signal = value;
                    ioDeviceControl.ControlVideoSource(MvInternal.EMvIOCommand.keIOCommandSetCurrent, ref signal, IntPtr.Zero, channel);
                }
                catch (COMException ex)
                {
                    throw new MvException(ex);
                }
            }
        }

        internal VideoCapture(Engine engine, string deviceName, int ioDeviceIndex, VideoIOChannel channel)
        {
            try
            {
                this.engine = engine;
                this.deviceName = deviceName;
                this.ioDeviceIndex = ioDeviceIndex;
                this.channel = channel;
                // Both interfaces must be fetched first, because the VideoSource setter below goes
                // through ioDeviceControl on this channel.
                this.engine.ioIndependent.GetVideoCaptureInterface(channel, out this.videoCaptureControl);
                this.engine.ioIndependent.GetIODeviceInterface(this.ioDeviceIndex, out this.ioDeviceControl);

                this.VideoSource = VideoSignal.SDI;
                // A frame rate of zero skips this call, so the channel keeps whatever resolution
                // it already has. The engine's resolution field is passed by ref.
                if (this.engine.resolution.eFrameRate != 0)
                {
                    this.engine.ioIndependent.ControlVideoCaptureResolution(MvInternal.EMvIOCommand.keIOCommandSetCurrent, ref this.engine.resolution, channel);
                }
                // The preroll is read only after the source and resolution are configured.
                this.videoCaptureControl.GetPreroll(out this.preroll);

            }
            catch (COMException ex)
            {
                throw new MvException(ex);
            }
        }

        public void Capture(SurfaceBase surface)
        {
            try
            {
                // Hands the wrapped surface's underlying object to the capture control.
                this.videoCaptureControl.CaptureBuffer(surface.surface);
            }
            catch (COMException ex)
            {
                throw new MvException(ex);
            }
        }

        public void CancelAll()
        {
            try
            {
                this.videoCaptureControl.CancelAll();
            }
            catch (COMException ex)
            {
                throw new MvException(ex);
            }
        }
    }
}
