using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Video;

namespace Zalrafen.Kernel.Sys
{
	/// <summary>
	/// The video frame of the machine (Begin/End around each rendered frame, the locked field and
	/// the frame sync), the raw modules remote clients address, and the state the machine reports.
	/// </summary>
	internal sealed partial class MachineManagerInternal
	{
		readonly object frameSync = new object();
		/// <summary>The thread that began the last frame (the render thread); null before the first frame.</summary>
		Thread frameThread;

		#region Frame

		/// <summary>Field (0 or 1) of the current frame in interlaced timing; 0 when progressive.</summary>
		public int LockedField => lockedField;

		/// <summary>Starts a video frame: takes the field and hands the frame start to the raw modules.</summary>
		public void Begin()
		{
			using (BeginVideoToken?.MeasureCpu)
			{
				frameThread = Thread.CurrentThread;
				var clock = renderer?.ClusterClock;
				lockedField = clock != null && clock.Interlaced ? (int)(clock.Frame & 1) : 0;

				foreach (var m in rawModulesList)
				{
					try { m.OnBeginFrame(renderer, clock != null ? (long?)clock.Frame : null); }
					catch (Exception ex) { VLog.Error(MODULE, "Raw module " + m.Name + " failed", ex, VPopup.Never); }
				}
			}
		}

		/// <summary>Ends a video frame and releases who waits for it.</summary>
		public void End()
		{
			using (EndVideoToken?.MeasureCpu)
			{
				lock (frameSync)
				{
					VirtualFrameCounter++;
					Monitor.PulseAll(frameSync);
				}
			}
		}

		/// <summary>
		/// Waits until the current frame has ended, so the render thread has seen what was set
		/// before; returns after one second when no frame is rendered. Before the first frame, and
		/// on the render thread itself (whose frame goes on only once it returns), there is nothing
		/// to wait for.
		/// </summary>
		internal void WaitForSync()
		{
			if (frameThread == null || frameThread == Thread.CurrentThread) return;
			lock (frameSync)
			{
				var frame = VirtualFrameCounter;
				var until = DateTime.UtcNow.AddSeconds(1);
				while (frame == VirtualFrameCounter && DateTime.UtcNow < until)
					Monitor.Wait(frameSync, 50);
			}
		}

		#endregion

		#region Raw modules

		private void InitializeRawModules()
		{
			InitializeCinema4dManager();
			AddRawModule(Cinema4dManager.CreateRawModule());
		}

		private void AddRawModule(IRawModule module)
		{
			rawModules[module.Name] = module;
			rawModulesList.Add(module);
		}

		public override object GetRawModule(string moduleName)
		{
			IRawModule m;
			return moduleName != null && rawModules.TryGetValue(moduleName, out m) ? m : null;
		}

		/// <summary>Hands raw bytes to the named module and returns its answer.</summary>
		internal byte[] ExecuteRaw(string moduleName, byte[] data, VRenderer renderer)
		{
			IRawModule m;
			if (moduleName == null || !rawModules.TryGetValue(moduleName, out m))
				throw new ArgumentException("Unknown raw module " + moduleName);
			return m.Execute(data, renderer);
		}

		#endregion

		#region State

		public override IOptions Options => _options;

		public override VRenderSetupMode RenderSetupMode => PipeCount > 0 ? this[0].RenderSetupMode : VRenderSetupMode.Null;

		internal override VRenderSetup RenderSetup => PipeCount > 0 ? this[0].RenderSetup : null;

		public override bool Preview => Mode == Zalrafen.Remoting4.MachineMode.Preview;

		public override AltonaLite.GpuVendorEnum GPUVendor => gpuVendor;

		/// <summary>Null without pipes; else whether pipe 0 puts out through DirectX.</summary>
		public override bool? IsDXOutput => PipeCount > 0 ? pipes[0].GetVideoOut()?.IsOutputDirectX : null;

		/// <summary>Null unless pipe 0 puts out through DirectX; else its virtual fullscreen setting.</summary>
		public override bool? VirtualFullscreen => IsDXOutput == true ? pipes[0].GetVideoOut()?.DirectX_VirtualFullscreen : null;

		public bool TimingEnableClusterClock => mcf?.Timing?.EnableClusterClock ?? false;

		/// <summary>The machine's time code format (PAL without a machine config).</summary>
		public Zalrafen.Config.MachineConfigFile.CTiming.CTimecodeFormat TimeCodeType => mcf?.Timing?.TimecodeFormat ?? Zalrafen.Config.MachineConfigFile.CTiming.CTimecodeFormat.PAL;

		/// <summary>Speakers of the machine's audio output (stereo without an audio board).</summary>
		public int AudioSpeakers => videoPipe?.AudioSpeakers ?? 2;

		/// <summary>The live video output device of the machine; null when it has none.</summary>
		public string LiveVideoName => videoPipe?.LiveVideoDevice;
		public int LiveVideoOutput => videoPipe?.LiveVideoOutput ?? 0;

		public bool RenderToDiskIsRunning => r2dStream != null && VideoPipe.IsR2DRunning(r2dStream.Handle);
		public bool RenderToDiskIsStopped => r2dStream == null || !VideoPipe.IsR2DRunning(r2dStream.Handle);

		/// <summary>Video settings changed: pipes report their new state.</summary>
		private void videoPipe_SettingChanged(object sender, EventArgs e)
		{
			Notify_IID_Info();
		}

		#endregion
	}
}
