/*
 * Wraps one video output channel. The constructor gets the channel's playback control and the
 * device's IO control from the engine's ioIndependent object, then reads the channel's video IO
 * info once. The Supports properties test bits of that stored info, and SetWatchdog sets the
 * output watchdog through the IO control. The remaining members forward to the playback control.
 * COM failures from the constructor and the playback calls are rethrown as MvException.
 */
using Zalrafen.Kernel.IO;

namespace Zalrafen.Kernel.Sys.Matrox
{
    public class VideoPlayback
    {
        internal Engine engine;
        private string deviceName;
        private int ioDeviceIndex;
        internal MvInternal.IMvVideoPlaybackControl videoPlaybackControl;
        internal MvInternal.IMvIODeviceControl ioDeviceControl;
        private VideoIOChannel channel;
        private MvInternal.SMvVideoPlaybackNotifications notifications;
        private MvInternal.SMvVideoIOInfo videoInfo;

        /// <summary>
        /// Both struct size fields are set from Engine.SizeOf before videoInfo is passed by
        /// reference to GetVideoIOInfo. A COMException from any step is rethrown wrapped in
        /// MvException, so no object is created.
        /// </summary>
        internal VideoPlayback(Engine engine, string deviceName, int ioDeviceIndex, VideoIOChannel channel)
        {
            try
            {
                this.engine = engine;
                this.deviceName = deviceName;
                this.ioDeviceIndex = ioDeviceIndex;
                this.channel = channel;
                this.engine.ioIndependent.GetVideoPlaybackInterface(channel, out this.videoPlaybackControl);
                this.engine.ioIndependent.GetIODeviceInterface(this.ioDeviceIndex, out this.ioDeviceControl);
                this.notifications.size = Engine.SizeOf(this.notifications);
                this.videoInfo.size = Engine.SizeOf(this.videoInfo);
                this.ioDeviceControl.GetVideoIOInfo(channel, ref this.videoInfo);
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                throw new MvException(ex);
            }
        }

        /// <summary>
        /// Each Supports property masks the supported-output flags read in the constructor, so
        /// changes after construction are not reflected.
        /// </summary>
        public  bool SupportsComposite
        {
            get {
                return (videoInfo.eSupportedVideoSignalOutputs & VideoSignal.Composite) != 0;
            }
        }

        public  bool SupportsComponent
        {
            get {
                return (videoInfo.eSupportedVideoSignalOutputs & VideoSignal.Component) != 0;
			}
		}

        public bool SupportsSVideo
        {
            get {
                return (videoInfo.eSupportedVideoSignalOutputs & VideoSignal.SVideo) != 0;
			}
		}

        public bool SupportsSDI
        {
            get {
                return (videoInfo.eSupportedVideoSignalOutputs & VideoSignal.SDI) != 0;
			}
		}

        public bool SupportsSDTI
        {
            get {
                return (videoInfo.eSupportedVideoSignalOutputs & VideoSignal.SDTI) != 0;
			}
		}

        /// <summary>
        /// The enabled flag, as 0 or 1, and the timeout are each passed as a 4-byte int and written
        /// to both the current and the default settings. The channel argument is
        /// VideoIOChannel.Invalid rather than this object's channel.
        /// </summary>
        public  void SetWatchdog(bool enabled, int timeout)
        {
            int i;
            if (!enabled)
            {
                i = 0;
			}
            else
            {
                i = 1;
			}
            int enabledOnOff = i;
            // These calls have no try block, so a COMException reaches the caller unwrapped rather
            // than as MvException.
            ioDeviceControl.ControlVideoOutput(MvInternal.EMvIOCommand.keIOCommandSetCurrent,
                MvInternal.EMvVideoOutputParameter.keVideoOutputWatchdogEnable, ref enabledOnOff, 4,
                VideoIOChannel.Invalid);
            ioDeviceControl.ControlVideoOutput(MvInternal.EMvIOCommand.keIOCommandSetDefault,
                MvInternal.EMvVideoOutputParameter.keVideoOutputWatchdogEnable, ref enabledOnOff, 4,
                VideoIOChannel.Invalid);
            ioDeviceControl.ControlVideoOutput(MvInternal.EMvIOCommand.keIOCommandSetCurrent,
                MvInternal.EMvVideoOutputParameter.keVideoOutputWatchdogTimeOut, ref timeout, 4,
                VideoIOChannel.Invalid);
            ioDeviceControl.ControlVideoOutput(MvInternal.EMvIOCommand.keIOCommandSetDefault,
                MvInternal.EMvVideoOutputParameter.keVideoOutputWatchdogTimeOut, ref timeout, 4,
                VideoIOChannel.Invalid);
		}

        /// <summary>
        /// Queried from the playback control on every read; the value is not cached.
        /// </summary>
        public ulong Preroll
        {
            get {
                ulong preroll;
                try
                {
                    videoPlaybackControl.GetPreroll(out preroll);

                    return preroll;
				}
                catch (System.Runtime.InteropServices.COMException e)
                {
                    throw new MvException(e);
				}
			}
		}

        public void CancelAll()
        {
            try
            {
                videoPlaybackControl.CancelAll();
			}
            catch (System.Runtime.InteropServices.COMException e)
            {
                throw new MvException(e);
			}
		}

        /// <summary>
        /// The time value is forwarded unchanged to the playback control.
        /// </summary>
        public void CancelFrom(ulong time)
        {
            try
            {
                videoPlaybackControl.CancelFrom(time);
			}
            catch (System.Runtime.InteropServices.COMException e)
            {
                throw new MvException(e);
			}
		}

        public void SetStillMode(StillMode mode, ulong time)
        {
            try
            {
                videoPlaybackControl.SetStillMode(mode, time);
			}
            catch (System.Runtime.InteropServices.COMException e)
            {
                throw new MvException(e);
			}
		}

        /// <summary>
        /// The surface's inner surface field is passed, not the wrapper. A null surface throws
        /// NullReferenceException before the call, and that exception is not wrapped.
        /// </summary>
        public void PlayBuffer(SurfaceBase surface)
        {
            try
            {
                videoPlaybackControl.PlayBuffer(surface.surface);
			}
            catch (System.Runtime.InteropServices.COMException e)
            {
                throw new MvException(e);
			}
		}
	}
}
