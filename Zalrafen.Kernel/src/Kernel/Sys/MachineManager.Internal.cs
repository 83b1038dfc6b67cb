/*
 * Switches pipe 0 between its normal video output and a render-to-disk stream, and back again.
 * While render-to-disk is active, the pipe's audio is routed to that stream and the states of
 * other created streams are saved and put into error state; uninitializing restores those states,
 * pipe 0 and the audio link. These steps share the fields r2dStream, originalPipe0Stream,
 * savedStreamStates, r2dAudio and r2dCodec. The same code also maps mouse positions to normalized
 * blit coordinates, drives GPIO devices built from a config file, and wraps each pipe's output
 * stream and render setup. License checks compile expression calls into CheckDetail, which
 * measures current usage from pipes and created streams.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Reflection;
using System.Drawing;
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;

using System.Linq.Expressions;

using Zalrafen.Config;
using Zalrafen.Config.Shaping;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.GPIO;
using Zalrafen.Remoting4;
using Zalrafen.Video;
using Zalrafen.License.Flow;
using Zalrafen.Basics;
using Atalasoft.Shared;
using System.Linq;
using System.IO;
using L = Zalrafen.License.Flow.LicDetail;

namespace Zalrafen.Kernel.Sys
{
	internal sealed partial class MachineManagerInternal : MachineManager
						, IRunlevel, Zalrafen.License.Flow.IInfo
    {
		#region VideoPipe

		/// <summary>
		/// Runs on the dispatcher thread and needs exactly one pipe. An existing r2d stream is
		/// reused when it matches every requested parameter; otherwise it is rebuilt. Pipe 0 is
		/// switched and the audio connected only while it does not already output the r2d stream.
		/// Returns the handle of the r2d stream, whether it was reused or rebuilt.
		/// </summary>
		internal int InitializeR2DStream(int width, int height, int rateNum, int rateDen, bool interlaced,
										Zalrafen.Video.VideoPipe.RgbBufferFormat rgbFmt,
										PlayoutImageFormat fileFormat,
										Zalrafen.Video.VideoPipe.StreamInfo.AlphaOutputEnum alphaOutput, bool desginerLocal)
		{
			// Check thread
			if (!CheckAccess())
				return Dispatcher.Invoke(() => this.InitializeR2DStream(width, height, rateNum, rateDen, interlaced, rgbFmt, fileFormat, alphaOutput, desginerLocal));

			// Render to disk is only possible in single-pipe mode
			if (PipeCount != 1)
				throw new System.InvalidOperationException("Render-to-Disk not possible in multi-pipe mode!");

			// Set when the stream was rebuilt or pipe 0 was switched; only then is SetRSOverride
			// called again at the end.
			bool needsUpdate = false;

			// Get original video output stream
			var videoOut = this[0].GetVideoOut();

			// Check if we are reusing or have to recreate r2d stream
			if (!IsValidR2DStream(r2dStream, width, height, rateNum, rateDen, interlaced, rgbFmt, alphaOutput))
			{
				// Create or recreate r2d stream
				CreateR2DStream(videoOut, width, height, rateNum, rateDen, interlaced,
							rgbFmt, alphaOutput, desginerLocal);
				needsUpdate = true;
			}

			// Check if we still have to switch to render to disk
			if (r2dStream != videoOut)
			{
				// Create audio delay stream
				var ad = videoPipe.CreateAudioDelayInfo();
				// First throws if no Zalrafen audio-only stream exists. In that case the switch
				// stops before pipe 0 has been changed.
				var audioIn = videoPipe.Streams.First(s => s.Master.Vendor == VideoPipe.VendorIdEnum.ZALRAFEN && s.IsAudioOnly);

				// connect audio
				ad.FromStream = audioIn;
				ad.ToStream = r2dStream;

				if (VLog.IsDebugLevel)
					VLog.Debug(SR.R2D_Module, $"Audio connection for Render-2-Disk: {ad.FromStream}.{ad.FromStereoPair} -> R2D.{ad.ToStereoPair}");

				// Kept so UninitializeR2DStream can dispose the audio connection when leaving
				// render-to-disk.
				r2dAudio = ad;

				// Set private backup members
				originalPipe0Stream = videoOut;

				// Set r2d ouptut stream
				videoPipe.VideoOutputStreams[0] = r2dStream;
				// ReInit makes the MachinePipe fetch the new output for index 0 and move its
				// VideoBufferChanged handler onto it.
				this[0].ReInit();
				needsUpdate = true;
			}

			// If everything is initialized correctly, we can now go and suspend all other
			// output streams.

			if (savedStreamStates == null)
				savedStreamStates = new Dictionary<VideoPipe.StreamInfo, VideoPipe.StreamState>();

			// The ContainsKey check matters on repeated calls: a stream already suspended keeps
			// its first saved state. Without it, the error state set here would be saved and later
			// "restored".
			foreach (var str in videoPipe.Streams)
			{
				// The R2D stream, streams that were never created, and Zalrafen-vendor streams
				// such as the audio source stay running. Every other stream is put into error
				// state.
				if ((str != r2dStream) && (str.Created) && (str.Master.Vendor != VideoPipe.VendorIdEnum.ZALRAFEN)
					&& !savedStreamStates.ContainsKey(str))
				{
					// Refreshes the stream info so the saved State is current, not stale.
					str.UpdateStreamInfo();
					savedStreamStates[str] = str.State;
					str.SetErrorState();
				}
			}

			// Make sure we reset and also set the codec just to be 100% sure it is stored
			r2dCodec = (VideoPipe.RenderToDiskFileFormat)fileFormat;

			if (needsUpdate)
				SetRSOverride(RSOverride);

			// The same handle comes back when the stream was reused, because IsValidR2DStream
			// accepted it.
			return r2dStream.Handle;
		}



		/// <summary>
		/// Undoes InitializeR2DStream on the dispatcher thread. Saved stream states are restored
		/// even if the pipe switch never happened. Pipe 0, the audio link and the r2d stream are
		/// torn down only while originalPipe0Stream is set.
		/// </summary>
		internal void UninitializeR2DStream()
		{
			// Check thread
			if (!CheckAccess())
			{
				Dispatcher.Invoke(() => this.UninitializeR2DStream());
				return;
			}

			r2dCodec = VideoPipe.RenderToDiskFileFormat.NONE;

			// Reset all stream states

			if (savedStreamStates != null)
			{
				// Each suspended stream gets back the state it had before it was put into error
				// state. Clearing the dictionary lets the next initialization save fresh states.
				foreach (var kp in savedStreamStates)
				{
					kp.Key.SetStreamState(kp.Value);
				}
				savedStreamStates = null;
			}

			// Are we in Render-to-Disk mode at all?
			// Only check whether we are in backup mode, so that after a failure to switch to R2D
			// this function is not executed repeatedly.

			if (originalPipe0Stream != null)
			{
				// Reset pipe config
				videoPipe.VideoOutputStreams[0] = originalPipe0Stream;
				// Rebinds the pipe's output stream and buffer-change handler to the restored
				// output.
				this[0].ReInit();

				// reset audio connection
				if (r2dAudio != null)
					r2dAudio.Dispose();
				r2dAudio = null;

				// cleanup stream
				videoPipe.SuspendCreateAutomaticCrossPoints();
				// The finally block resumes automatic cross-point creation even if DeleteStream
				// throws.
				try
				{
					r2dStream.DeleteStream();
				}
				finally
				{
					videoPipe.ResumeCreateAutomaticCrossPoints();
				}

				// reset backup members
				originalPipe0Stream = null;

				// Applies the override again now that pipe 0 has its normal output back.
				SetRSOverride(RSOverride);
			}
		}

		/// <summary>
		/// Rebuilds r2dStream with the requested geometry, rate, field mode and RGB format, then
		/// copies the options of baseStream. Any existing stream is deleted first, so the new
		/// format settings take effect when NewStream runs.
		/// </summary>
		internal void CreateR2DStream(Zalrafen.Video.VideoPipe.StreamInfo baseStream, 
											int width, int height, int rateNum, int rateDen, bool interlaced, 
											Zalrafen.Video.VideoPipe.RgbBufferFormat rgbFmt, 
											Zalrafen.Video.VideoPipe.StreamInfo.AlphaOutputEnum alphaOutput,
											bool localDesigner)
		{
			// Automatic cross-point creation is suspended for the whole delete and create sequence
			// and resumed in finally on every path.
			videoPipe.SuspendCreateAutomaticCrossPoints();
			try
			{
				if (r2dStream.Created)
					r2dStream.DeleteStream();

				r2dStream.PcFormat.SizeX = width;
				r2dStream.PcFormat.SizeY = height;
				r2dStream.PcRate.Rate = new VideoPipe.Rate(rateNum, rateDen);
				r2dStream.PcFields.Interlaced = interlaced;
				r2dStream._RgbFormat.Value = new VideoPipe.EnumValue((int) rgbFmt, rgbFmt.ToString());
				r2dStream.LocalDesignerR2d = localDesigner;
			
				r2dStream.NewStream();
				r2dStream.CopyOptions(baseStream);
				// Set after CopyOptions, so any value copied from the base stream for this option
				// is replaced by the requested alpha mode.
				r2dStream.SetOption(Zalrafen.Video.VideoPipe.StreamOption.OUTPUT_ALPHA, (int)alphaOutput);
			}
			finally
			{
				videoPipe.ResumeCreateAutomaticCrossPoints();
			}
		}

		/// <summary>
		/// True only if every condition holds: REALTIME_PC vendor, same rate, size, field mode, RGB
		/// format and alpha option, and the stream is created. Numerator and denominator are
		/// compared separately, so a stream at 100/2 does not match a request for 50/1. A stream
		/// with no PcFields never matches.
		/// </summary>
		internal bool IsValidR2DStream(Zalrafen.Video.VideoPipe.StreamInfo strmInfo, 
										int width, int height, int rateNum, int rateDen, bool interlaced, 
										Zalrafen.Video.VideoPipe.RgbBufferFormat rgbFmt,
										Zalrafen.Video.VideoPipe.StreamInfo.AlphaOutputEnum alphaOutput)
		{
            VideoPipe.VideoFormat pcFmt;
			var rate = strmInfo.GetRate(out pcFmt);
			var prgs = strmInfo.PcFields;

			return (
					(strmInfo.Master.Vendor == VideoPipe.VendorIdEnum.REALTIME_PC) &&

					(rate.Num == rateNum) &&
					(rate.Den == rateDen) &&
					(strmInfo.Width == width) && 
					(strmInfo.Height == height) &&
					((prgs != null) && (prgs.Interlaced == interlaced)) &&
					(strmInfo.RgbFormat == rgbFmt) && 
					(strmInfo.Created) &&
					(strmInfo.GetOption(VideoPipe.StreamOption.OUTPUT_ALPHA) == (int) alphaOutput)
				);
		}

        #endregion

        #region Cinema4D

        /// <summary>
        /// Captures the stack trace when the exception is constructed and returns it from
        /// StackTrace. An instance that is never thrown, as in abi, therefore still reports where
        /// it was made.
        /// </summary>
        public class AltonaException : System.Exception
        {
            /// <summary>
            /// The field initializer runs for every constructor, including the serialization one,
            /// so the trace is always the construction point.
            /// </summary>
            private string stackTraceString = new StackTrace().ToString();
            
            public AltonaException()
                : base()
            {
            }

            public AltonaException(string message)
                : base(message)
            {
            }

            public AltonaException(string message, System.Exception innerException)
                : base(message, innerException)
            {
            }

            protected AltonaException(
                System.Runtime.Serialization.SerializationInfo info,
                System.Runtime.Serialization.StreamingContext context) 
                    : base(info, context)
            {
            }

            public override string StackTrace
            {
                get { return stackTraceString; }
            }
        }

		private class ValidationException : System.Exception
		{
			public ValidationException(string msg)
				: base(msg)
			{
			}
		}

        private void InitializeCinema4dManager()
        {
            cinema4dManager = new Cinema4dManager();
        }

        public override Cinema4dManager Cinema4dManager
        {
            get
            {
                return this.cinema4dManager;
            }
        }

		#endregion

		#region MapMouseToBlitArea

		/// <summary>
		/// Returns the mouse position as 0..1 fractions of the screen viewport, clamped at the
		/// edges, or null when there is no renderer or device. pixelScale is viewport size over
		/// setup size: a 1920x1080 viewport on a 3840x2160 setup gives 0.5 and 0.5.
		/// </summary>
		internal PointF? MapMouseToBlitArea( Point relPos, out SizeF pixelSize, out PointF pixelScale )
		{
			// The out values must be assigned before the early null returns; callers then see
			// empty sizes.
			pixelSize = Size.Empty;
			pixelScale = PointF.Empty;

			if (renderer == null)
				return null;

			var dev = renderer.Device;
			if (dev == null)
				return null;

			var cp = dev.CreateParams;
			var setup = dev.RenderSetupBaseViewport;
			var vp = dev.ScreenViewport;

			pixelSize = new SizeF(vp.Width, vp.Height);
			pixelScale = new PointF(vp.Width / (float)setup.Width, vp.Height / (float)setup.Height);

			// Only in exclusive fullscreen is the viewport offset removed. Example: relPos.X 1060,
			// vp.X 100, width 1920 gives (1060-100)/1920 = 0.5. The other two branches divide the
			// raw position.
			if (cp.ExclusiveFullscreen)
			{
				var x = Misc.Clamp((relPos.X - vp.X) / pixelSize.Width, 0, 1);
				var y = Misc.Clamp((relPos.Y - vp.Y) / pixelSize.Height, 0, 1);
				return new PointF(x, y);
			}
			else if (cp.VirtualFS)
			{
				var x = Misc.Clamp(relPos.X / pixelSize.Width, 0, 1);
				var y = Misc.Clamp(relPos.Y / pixelSize.Height, 0, 1);
				return new PointF(x, y);
			}
			else
			{
				var x = Misc.Clamp(relPos.X / pixelSize.Width, 0, 1);
				var y = Misc.Clamp(relPos.Y / pixelSize.Height, 0, 1);
				return new PointF(x, y);
			}
		}

		#endregion


		#region GPIO

		/// <summary>
		/// Loads the "gpio" config, builds each device by reflection from its class name with its
		/// port as the constructor argument, and starts the manager. If loading throws,
		/// gpioDeviceManager stays null and the GPIO accessors do nothing.
		/// </summary>
		private void InitializeGPIO()
		{
			try
			{
				// may throw if no gpio.cfg file is present
				var cfg = Zalrafen.Config.ConfigIO<GpioConfigFile>.Load("gpio");
				gpioDeviceManager = new DeviceManager();
				
				if (cfg.Devices != null)
				{
					foreach (var d in cfg.Devices)
					{
						try
						{
							// If the class name cannot be resolved, Type.GetType returns null and
							// CreateInstance throws. The catch below logs that error and skips
							// only this device.
							var device = (Device)Activator.CreateInstance(Type.GetType(d.Class), new object[] { d.Port });
							device.LogLevel = d.LogLevel;
							device.LogMessage += GpioDevice_LogMessage;

							// Assigns only as many channel types as both sides have. With 8
							// configured types on a 4-channel device, the first 4 are used; a
							// missing Channels array assigns none.
							var len = Math.Min(d.Channels?.Length ?? 0, device.Count);
							for (int i = 0; i < len; i++)
								device[i].Type = d.Channels[i];
							
							gpioDeviceManager.AddDevice(device);
						}
						catch (Exception ex) { VLog.Error(MODULE, "Failed to init GPIO device", ex, VPopup.Never); }
					}
				}

				// Runs even when no device was added.
				gpioDeviceManager.Start();
			}
			catch (System.IO.FileNotFoundException) { VLog.Info(MODULE, "No GPIO boards configured", VPopup.Never); }
			catch (System.IO.DirectoryNotFoundException) { VLog.Info(MODULE, "No GPIO boards configured", VPopup.Never); }
			catch (Exception ex) { VLog.Error(MODULE, "Failed to load GPIO config", ex, VPopup.Never); }
		}

		/// <summary>
		/// Forwards device log events to VLog by severity; a severity without a case here is
		/// dropped.
		/// </summary>
		private void GpioDevice_LogMessage(object sender, LogEventArgs e)
		{
			switch(e.Severity)
			{
				case LogSeverity.Debug : VLog.Debug(e.Source, e.Message); break;
				case LogSeverity.Error : VLog.Error(e.Source, e.Message, VPopup.Never); break;
				case LogSeverity.Warning : VLog.Warning(e.Source, e.Message, VPopup.Never); break;
				case LogSeverity.Information : VLog.Info(e.Source, e.Message, VPopup.Never); break;
			}
		}

		/// <summary>
		/// An index outside 0..OuputCount-1 is ignored without logging; exceptions from the device
		/// manager are logged, not rethrown.
		/// </summary>
		private void SetGpioOutput(int index, object value) 
		{
			if (gpioDeviceManager != null)
			{
				try {
					if (index >= 0 && index < gpioDeviceManager.OuputCount)
						gpioDeviceManager[index] = value;
				}
				catch (Exception ex) { VLog.Error(MODULE, "Failed to set GPO", ex, VPopup.Never); }
			}
		}

		/// <summary>
		/// Returns null when there is no device manager, when the index is out of range, or when
		/// reading throws.
		/// </summary>
		private object GetGpioInput(int index)
		{
			if (gpioDeviceManager != null)
			{
				try {
					if (index >= 0 && index < gpioDeviceManager.InputCount)
						return gpioDeviceManager[index];
				}
				catch (Exception ex) { VLog.Error(MODULE, "Failed to get GPI", ex, VPopup.Never); }
			}

			return null;
		}

		#endregion


		#region Pipes

		internal partial class MachinePipe
		{
			private MachineManagerInternal mm;
			private int index;

			/// <summary>
			/// Current video output of this pipe's index; replaced by ReInit.
			/// </summary>
			private VideoPipe.StreamInfo outputStream;

			public VrTouchManager vrTouchManager;

			private float aspectCorrection;

		    /// <summary>
		    /// Checks run in order, so a stream that is both a shared surface and DirectX reports
		    /// SHARED_SURFACE. A stream matching none of the three reports DIRECT_X_SHARED, and a
		    /// missing stream reports NONE.
		    /// </summary>
		    public PipeMode PipeMode
		    {
		        get
		        {
                    if (outputStream == null)
                        return PipeMode.NONE;

		            if (outputStream.IsOutputSharedSurface)
		                return PipeMode.SHARED_SURFACE;

		            if (outputStream.IsOutputDirectX)
		                return PipeMode.DIRECT_X;

		            if (outputStream.IsOutputR2D)
		                return PipeMode.RENDER_TO_DISK;

                    return PipeMode.DIRECT_X_SHARED;
		        }
		    }

            public bool IsChromaKey
            {
                get
                {
                    return outputStream.IsChromaKey;
                }
            }

            public bool IsSoftwareChromaKey
            {
                get
                {
                    return outputStream.IsSoftwareChromaKey;
                }
            }

            public bool IsExternalChromaKeySimple
            {
                get
                {
                    return outputStream.IsExternalChromaKeySimple;
                }
            }

            public bool IsExternalChromaKey
            {
                get
                {
                    return outputStream.IsExternalChromaKey;
                }
            }
            
            /// <summary>
            /// ReInit runs before the VR touch manager is built, because that manager's VR flag is
            /// read from the output stream's IsHmd.
            /// </summary>
            public MachinePipe( MachineManagerInternal mm, int index )
			{
				this.mm = mm;
				this.index = index;

				RenderSetupMode = VRenderSetupMode.SCREEN;
					
				ReInit();
				RenderSetup = new VRenderSetup(index);

				bool isVrDevice = false;
				if (outputStream != null)
				{
					if (outputStream.IsHmd)
						isVrDevice = true;
				}

				vrTouchManager = new VrTouchManager(index, isVrDevice);
			}

			/// <summary>
			/// Unsubscribes from the previous stream first, so buffer changes on a stream this pipe
			/// no longer uses stop calling Notify_IID_Info.
			/// </summary>
			internal void ReInit()
			{
				if (outputStream != null)
					outputStream.VideoBufferChanged -= new EventHandler(outputStream_VideoBufferChanged);

				outputStream = mm.videoPipe.GetVideoOutput(index);
				outputStream.VideoBufferChanged += new EventHandler(outputStream_VideoBufferChanged);
			}

			void outputStream_VideoBufferChanged(object sender, EventArgs e)
			{
				mm.Notify_IID_Info();
			}

			/// <summary>
			/// Refreshes the output buffer and hands the machine's device to the render setup. The
			/// setup is initialized once, when none exists yet and a device is present.
			/// </summary>
			internal void NotifyDeviceUpdated()
			{
				outputStream.UpdateVideoBuffer();

				RenderSetup.UpdateDevice(mm.Device, mm.shapingDevice);

				// The pipe renders through a render setup (its viewports lay out the layers): the machine's own,
				// else an auto setup of one screen of the output's size, as a playout setup is made.
				if (RenderSetupFile == null && mm.Device != null)
				{
					var rsf = mm.customRSF;
					if (rsf == null)
					{
						var cluster = new VRenderClusterSetup();
						cluster.Add(VRenderMachineSetup.CreateSingleMachineSetup(outputStream.Width, outputStream.Height));
						cluster.Validate();
						rsf = new RenderSetupFile { Setup = cluster, IsAutoSetup = true };
					}
					InitializeRenderSetup(new DevCreateParams.RenderSetupParams { RenderSetupFile = rsf, RenderSetupXml = mm.customRSXML });
				}
			}

			/// <summary>
			/// Maps the requested level to a buffer spec; Default takes the stream's configured
			/// multisampling. A level or config value without a case stays Undefined. The local mm
			/// here holds the buffer spec, not the manager field of the same name.
			/// </summary>
			public void GetMultisampleTypeAndQuality(int adapter, PixelFormat format, Zalrafen.Basics.VRenderTargetMultisampling msLevel, out int msSamples, out int msQuality)
			{
				var mm = IppGBufferSpec.Undefined;
				switch (msLevel)
				{
					case Zalrafen.Basics.VRenderTargetMultisampling.Low: mm = IppGBufferSpec.Low; break;
					case Zalrafen.Basics.VRenderTargetMultisampling.Medium: mm = IppGBufferSpec.Medium; break;
					case Zalrafen.Basics.VRenderTargetMultisampling.Best: mm = IppGBufferSpec.Best; break;

					case Zalrafen.Basics.VRenderTargetMultisampling.Default:
						switch (outputStream.Multisampling)
						{
							case AVConfigFile.CMultisampling.Low: mm = IppGBufferSpec.Low; break;
							case AVConfigFile.CMultisampling.Medium: mm = IppGBufferSpec.Medium; break;
							case AVConfigFile.CMultisampling.Best: mm = IppGBufferSpec.Best; break;
						}
						break;
				}

				EngineApi.GetMultisampling(mm, format, out msSamples, out msQuality);
			}

		}

		#endregion

		#region BlitInfo

		/// <summary>
		/// Equality and hash use only Rect, so two infos with the same rectangle but different
		/// textures or UI scale count as equal in sets and dictionaries.
		/// </summary>
		internal class BlitInfo
		{
			public VTexture Texture {get;set;}
			public VTexture[] MultiTexture;
			public Rectangle Rect {get;set;}
			public float UIScale = 1.0f;

			public override bool Equals(object obj)
			{
				var bi = obj as BlitInfo;
				return (
							(bi != null) && 
							(bi.Rect == this.Rect)
						);
			}

			public override int GetHashCode()
			{
				return this.Rect.GetHashCode();
			}
		}

		#endregion


		#region IInfo Members

		/// <summary>
		/// Every detail listed here has a case in CheckDetail; a detail added here without one
		/// would reach its default branch and throw.
		/// </summary>
		public IEnumerable<LicDetail> ResponsibleFor()
		{
			return new Zalrafen.License.Flow.LicDetail[]{ L.Size, L.GroupId, L.SystemHmdOut, L.SystemShaping,
														L.SystemPipe0, L.SystemPipe1, L.SystemPipe2, L.SystemPipe3,
														L.DopeSpeed, L.Monitoring, L.SystemHOut, L.VgOut, L.NtiOut,
														L.SystemSdiOut, L.SystemSdi3GOnly, L.SystemNdiOut, L.SystemDirectXSharedSurface, L.SystemNullDevice,
														L.TransferSpeed, L.VioOut, L.SystemEncStream, L.SystemHighendIp, L.InstanceCount, L.VioIn,
														L.LicNestSlave, L.LicNestMaster
											          };
		}

		/// <summary>
		/// With no incoming expression, builds a call to the private CheckDetail on thisExp with
		/// the detail as a constant; otherwise returns null. The method is looked up by name, so
		/// renaming CheckDetail makes GetMethod return null and Expression.Call throw.
		/// </summary>
		public Expression Cat( Expression inExp, Expression thisExp, LicDetail detail)
		{
			if (inExp == null)
			{
				return Expression.Call(thisExp, this.GetType().GetMethod("CheckDetail", BindingFlags.NonPublic | BindingFlags.Instance), Expression.Constant(detail));
			}
			else
			{
				return null;
			}
		}

		/// <summary>
		/// Returns the current usage measured for one license detail. Pipe lists are copied with
		/// ToArray before iterating, and a missing pipe list, video pipe or counter leaves the
		/// result at 0.
		/// </summary>
		int CheckDetail(LicDetail detail)
		{
			int cur = 0;

			switch (detail)
			{
				case L.Size:
				{
					var sizePipes = pipes?.ToArray();
					if (sizePipes != null)
					{
						foreach (var pipe in sizePipes)
						{
							// Size is the largest pixel count of any pipe's render setup, not the
							// sum.
							cur = Math.Max(cur, pipe.RenderSetup?.PixelCount ?? 0);
						}
					}
					break;
				}
				case L.GroupId:
				{
					cur = GroupID > 0 ? 1 : 0;
					break;
				}

				case L.VioOut:
				case L.VioIn:
				case L.SystemPipe0:
				case L.SystemPipe1:
				case L.SystemPipe2:
				case L.SystemPipe3:
				case L.SystemSdiOut:
				case L.SystemSdi3GOnly:
				case L.SystemNdiOut:
				case L.SystemDirectXSharedSurface:
				case L.SystemNullDevice:
				case L.TransferSpeed:
				case L.SystemEncStream:
				case L.SystemHighendIp:
				case L.Monitoring:
				case L.InstanceCount:
				case L.DopeSpeed:
				case L.SystemHOut:
				case L.VgOut:
				case L.NtiOut:
				{
					var cty = videoPipe?.GetCounterForCreatedStreams();

					if (cty != null)
					{
						var info = cty.Value;
						switch (detail)
						{
							// Flag details yield 1 when any created stream contributed that flag
							// to the accumulated flags, else 0.
							case L.SystemPipe0: cur = info.AccumulatedFlags.HasFlag(VideoPipe.StreamLicenseInfo.CHANNEL_IO_ONE) ? 1 : 0; break;
							case L.SystemPipe1: cur = info.AccumulatedFlags.HasFlag(VideoPipe.StreamLicenseInfo.CHANNEL_IO_TWO) ? 1 : 0; break;
							case L.SystemPipe2: cur = info.AccumulatedFlags.HasFlag(VideoPipe.StreamLicenseInfo.CHANNEL_IO_THREE) ? 1 : 0; break;
							case L.SystemPipe3: cur = info.AccumulatedFlags.HasFlag(VideoPipe.StreamLicenseInfo.CHANNEL_IO_FOUR) ? 1 : 0; break;
							case L.DopeSpeed: cur = info.AccumulatedFlags.HasFlag(VideoPipe.StreamLicenseInfo.HOUT_DOPESHEET) ? 1 : 0; break;
							case L.Monitoring: cur = info.AccumulatedFlags.HasFlag(VideoPipe.StreamLicenseInfo.MONITOR_FEED) ? 1 : 0; break;
							case L.SystemHOut: cur = info.AccumulatedFlags.HasFlag(VideoPipe.StreamLicenseInfo.SYSTEM_HOUT_IPHIGH) ? 1 : 0; break;
							case L.VgOut: cur = info.AccumulatedFlags.HasFlag(VideoPipe.StreamLicenseInfo.VG_INTERFACE) ? 1 : 0; break;
							case L.NtiOut: cur = info.AccumulatedFlags.HasFlag(VideoPipe.StreamLicenseInfo.NTI_INTERFACE) ? 1 : 0; break;

							case L.SystemSdiOut: cur = info.OutSdi; break;
							case L.SystemSdi3GOnly: cur = info.OutSdi3GOnly; break;
							case L.SystemNdiOut: cur = info.OutNdi; break;
							case L.SystemDirectXSharedSurface: cur = info.OutSharedSurface; break;
							case L.SystemNullDevice: cur = info.OutNullDevice; break;
							case L.VioOut: cur = info.OutVio; break;
							case L.SystemEncStream: cur = info.OutEncStream; break;
							case L.SystemHighendIp: cur = info.OutHighendIp; break;
							case L.VioIn: cur = info.InVio; break;

							case L.InstanceCount:
							{
								// In Render mode the instance count is always 1; otherwise it is
								// the second value from Summarize.
								if (Mode == MachineMode.Render)
								{
									cur = 1;
								}
								else
								{
									int s1 = 0, s2 = 0;
									info.Summarize(out s1, out s2);
									cur = s2;
								}
								break;
							}
							case L.TransferSpeed:
							{
								int s1 = 0, s2 = 0;
								// The out arguments are swapped here, so TransferSpeed takes the
								// first value Summarize returns.
								info.Summarize(out s2, out s1);
								cur = s2;
								break;
							}
						}
					}
					break;
				}
				case L.SystemHmdOut:
				case L.SystemShaping:
				{
					MachinePipe[] rspipes;
					rspipes = pipes?.ToArray();

					if (rspipes != null)
					{

						foreach (var pipe in rspipes)
						{
							var sc = pipe.RenderSetup?.ShapingConfig;
							if ( sc != null)
							{
								// Counts a pipe only if some shaping feature is on. With pipes of
								// 3 and 2 enabled outputs, Shaping is 3 and HmdOut is capped to 1.
								if (sc.WarpEnable || sc.MaskEnable || sc.EdgeEnable || sc.TestPattern.Enable)
								{
									cur = Math.Max(cur, sc.Outputs.Count);
								}
							}
						}
					}
					if (detail == L.SystemHmdOut && cur > 1)
					{
						cur = 1;
					}

					break;
				}

				case L.LicNestSlave:
				case L.LicNestMaster:
				{
					// The value TryGetValue writes into cur is overwritten by the ternary: the
					// result is 1 if the detail is present, else 0. A null dictionary yields null,
					// which is not true, so 0.
					cur = tempLicensedNodes?.TryGetValue(detail, out cur) == true ? 1 : 0;
					break;
				}

				default:
					throw new System.Exception(string.Format("Can not create info for {0}.", detail));
			}
			return cur;
		}
		#endregion
	
		/// <summary>
		/// Builds an unthrown AltonaException, whose StackTrace is the trace stored at
		/// construction, and reports it as terminating before killing the process.
		/// </summary>
		private void abi(string assertMsg)
		{
			var exception = new AltonaException("AltonaLite.Assertion : " + assertMsg);

			// The assert may be raised during initialization, when there is no working VLog yet.
			// It is therefore reported as an unhandled exception and the process is terminated.
			// This function will not return!

			Zalrafen.Kernel.Gfx.VRenderer.UnhandledException(this, new UnhandledExceptionEventArgs(exception, true));

			Process.GetCurrentProcess().Kill();
		}
		
	} // MachineManagerInternal class
}
