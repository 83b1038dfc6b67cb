using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Zalrafen.Designer.Shared;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Tools;

namespace Zalrafen.Kernel.Gfx
{
	/// <summary>
	/// The clock all machines of a cluster share: frame number and time, at a rate of
	/// <see cref="FPS"/> (given as a fraction by <see cref="GetRate"/>).
	/// </summary>
	public sealed class ClusterClock
	{
		private int rateNum = 50, rateDen = 1;
		private ulong frame;
		private bool paused;
		private double pausedAt;
		private double offset;

		public ulong Frame { get { return frame; } }

		/// <summary>Frames per second.</summary>
		public float FPS { get { return (float)rateNum / rateDen; } }

		/// <summary>Seconds per frame.</summary>
		public double TimePerFrame { get { return (double)rateDen / rateNum; } }

		/// <summary>Cluster time in seconds: the frame number times the frame duration.</summary>
		public double Time { get { return paused ? pausedAt : frame * TimePerFrame - offset; } }

		public bool Interlaced { get; set; }
		public bool PlayoutMode { get; private set; }
		public ushort GroupID { get; set; }
		public ushort SystemID { get; set; }
		public bool IsClusterClockNetwork { get; set; }

		public void GetRate(out int num, out int den)
		{
			num = rateNum;
			den = rateDen;
		}

		public void SetRate(int num, int den)
		{
			if (num <= 0 || den <= 0) throw new ArgumentOutOfRangeException("num");
			rateNum = num;
			rateDen = den;
		}

		/// <summary>Counts one frame.</summary>
		public void Advance()
		{
			frame++;
		}

		public bool TimerIsPaused { get { return paused; } }

		public void TimerPause()
		{
			if (paused) return;
			pausedAt = Time;
			paused = true;
		}

		public void TimerContinue()
		{
			if (!paused) return;
			paused = false;
			offset = frame * TimePerFrame - pausedAt;
		}

		public void DeactivatePlayoutMode() { PlayoutMode = false; }
		public void ClearMsgTables() { }
		public ClusterClockMessage GetCurrentClockMessage() { return new ClusterClockMessage { Frame = frame, RateNum = rateNum, RateDen = rateDen }; }
	}

	/// <summary>
	/// The run time's renderer: one instance (<see cref="INSTANCE"/>) that owns the resource
	/// manager, the URI manager, the device and the clocks, and renders the frames of the render
	/// items attached to it. What it hands to Direct3D goes to the device.
	/// </summary>
	public class VRenderer : IDisposableEx
	{
		/// <summary>Names of the performance meter's sets.</summary>
		public const string PERFORM = "PERFORM", SysMem = "SysMem", GPUMem = "GPUMem";

		private static VRenderer instance;
		private static int mainThreadId = Thread.CurrentThread.ManagedThreadId;
		private static readonly Stopwatch upTime = Stopwatch.StartNew();

		/// <summary>The renderer of this process (the first one created).</summary>
		public static VRenderer INSTANCE { get { return instance; } }

		/// <summary>True in the designer, false in the player.</summary>
		public static bool DesignMode { get; set; }

		public static VSpecialFlags SpecialFlags { get; set; }

		/// <summary>Whether the caller runs on the thread that created the renderer.</summary>
		public static bool IsMainThread { get { return Thread.CurrentThread.ManagedThreadId == mainThreadId; } }

		/// <summary>Seconds since the process started the renderer.</summary>
		public static double RendererUpTime { get { return upTime.Elapsed.TotalSeconds; } }

		public static long LiveTimeInMS { get { return upTime.ElapsedMilliseconds; } }

		private readonly ClusterClock clusterClock = new ClusterClock();
		private VDevice device;
		private bool isDisposed;

		public VRenderer()
		{
			if (instance == null)
			{
				instance = this;
				mainThreadId = Thread.CurrentThread.ManagedThreadId;
			}
			ResourceManager = new VResourceManager(this);
			// The meter's sets, which its timers and values fill (BroadcastBoard's "R", DemoON): frame times against 1/60 s, memory in Mb.
			PerfMeter.AddSet(PERFORM, 16.6, 4, PerforMeter.PerfUnit.ms);
			PerfMeter.AddSet(SysMem, 2048, 2, PerforMeter.PerfUnit.Mb);
			PerfMeter.AddSet(GPUMem, 1024, 2, PerforMeter.PerfUnit.Mb);
		}

		/// <summary>
		/// The renderer of a program (the Designer, the Presenter): its project and the controls it shows its
		/// frames in (<see cref="SetControls"/>); <paramref name="player"/> for the Presenter.
		/// </summary>
		public VRenderer(ProjectFile projectFile, Form appForm, Control windowedRenderControl, Form fullscreenRenderControl, Control virtualFullscreenRenderControl, bool player)
			: this()
		{
			ProjectFile = projectFile;
			// The Designer's renderer resolves its nodes' files in its project (the Presenter sets its own).
			UriManager = projectFile?.UriManager;
			IsPlayer = player;
			SetControls(appForm, windowedRenderControl, fullscreenRenderControl, virtualFullscreenRenderControl);
			// The Designer starts its machine first and hooks the layout events (Mainform, the stage editor) before Initialize.
			if (MachineManager.LocalInternal != null) RenderLayoutManager = new RenderLayoutManager(this);
		}

		static Cursor nullCursor;

		/// <summary>An invisible cursor (hides the pointer over a fullscreen render control).</summary>
		public static Cursor NULL_CURSOR
		{
			get
			{
				if (nullCursor == null)
					using (var bmp = new System.Drawing.Bitmap(16, 16))
						nullCursor = new Cursor(bmp.GetHicon());
				return nullCursor;
			}
		}

		/// <summary>The Presenter's renderer (not the Designer's).</summary>
		public bool IsPlayer { get; private set; }

		/// <summary>The application's main window and the three controls the frames can be shown in.</summary>
		public Form AppForm { get; private set; }
		public Control WindowedRenderControl { get; private set; }
		public Form FullscreenRenderControl { get; private set; }
		public Control VirtualFullscreenRenderControl { get; private set; }

		public void SetControls(Form appForm, Control windowedRenderControl, Form fullscreenRenderControl, Control virtualFullscreenRenderControl)
		{
			// Controls that ask for frames on their paint messages get one rendered each time.
			foreach (object c in new object[] { WindowedRenderControl, FullscreenRenderControl, VirtualFullscreenRenderControl })
				if (c is IWindowedRenderControl w) w.RenderFrame -= OnRenderFrame;
			foreach (object c in new object[] { windowedRenderControl, fullscreenRenderControl, virtualFullscreenRenderControl })
				if (c is IWindowedRenderControl w) w.RenderFrame += OnRenderFrame;
			AppForm = appForm;
			WindowedRenderControl = windowedRenderControl;
			FullscreenRenderControl = fullscreenRenderControl;
			VirtualFullscreenRenderControl = virtualFullscreenRenderControl;
			CurrentRenderControl = windowedRenderControl;
		}

		void OnRenderFrame(object sender, EventArgs e)
		{
			if (Initialized && sender == CurrentRenderControl) Render();
		}

		/// <summary>
		/// Starts rendering a project: the layouts (scenes per channel), the render flags and the control shown
		/// in (the fullscreen one with <paramref name="fullScreen"/>, else the window); then the device is made
		/// (see the other Initialize). A new project or a layout switch lets go of the scenes shown.
		/// </summary>
		public void Initialize(bool designMode, DevCfg deviceConfig, LayoutSceneMetaData[] layouts, bool fullScreen, bool exclusive, VRenderFlags renderFlags, bool isNewProject, bool dueLayoutSwitch)
		{
			// The machine renders with this renderer and its device from now on (its layouts, clips and pipes ask them).
			MachineManager.LocalInternal.Renderer = this;
			RenderFlags = renderFlags;
			Control target = fullScreen && FullscreenRenderControl != null ? FullscreenRenderControl : WindowedRenderControl;
			if (target != null) CurrentRenderControl = target;
			if (!Initialize(designMode, deviceConfig, fullScreen, Initialized, exclusive, !isNewProject && !dueLayoutSwitch))
				throw new InvalidOperationException("The render device could not be made.");
			MachineManager.LocalInternal.Device = device;
			if (RenderLayoutManager == null) RenderLayoutManager = new RenderLayoutManager(this);
			RenderLayoutManager.Initialize(layouts, designMode);

			// Input (keyboard, mouse, touch, devices) comes from the control shown in.
			if (InputManager == null)
			{
				InputManager = new VInputManager();
				// What each running pass polls goes to the item rendered, which hands it on to its nodes.
				InputManager.InputEvent += atom => (CurrentRenderItem as IInputEventReceiver)?.OnInputEvent(this, device, atom);
			}
			if (CurrentRenderControl != null) InputManager.RegisterRenderOutputControl(CurrentRenderControl, AppForm, designMode);
			if (ProjectFile != null && ProjectFile.Config != null) InputManager.UpdateToProjectConfiguration(ProjectFile.Config, AppForm);
		}

		public VResourceManager ResourceManager { get; set; }
		public UriManager UriManager { get; set; }
		public ProjectFile ProjectFile { get; set; }

		/// <summary>The render context of the current frame.</summary>
		public VDevice Device
		{
			get { return device; }
			set { device = value; }
		}

		/// <summary>The layouts (render setups) the frames are rendered into.</summary>
		public RenderLayoutManager RenderLayoutManager { get; set; }

		private IRenderItem currentRenderItem;

		/// <summary>The render item (scene) shown now.</summary>
		public IRenderItem CurrentRenderItem
		{
			get { return currentRenderItem; }
			private set
			{
				if (currentRenderItem == value) return;
				currentRenderItem = value;
				CurrentItemChanged?.Invoke(this, EventArgs.Empty);
			}
		}

		/// <summary>Raised when another render item (scene) is shown.</summary>
		public event EventHandler CurrentItemChanged;

		/// <summary>Shows the alpha channel instead of the colours.</summary>
		public bool ShowAlpha { get; set; }

		/// <summary>The progress of the current load or validation, if any.</summary>
		public ProgressItem Progress { get; set; }

		public ClusterClock ClusterClock { get { return clusterClock; } }

		/// <summary>Frames rendered since the start.</summary>
		public ulong ClusterFrameCounter { get { return clusterClock.Frame; } }

		/// <summary>
		/// The cluster frame <paramref name="framesAhead"/> frames from now, and the ID of the
		/// machine the clock is taken from (this machine's SystemID while it runs its own clock).
		/// </summary>
		public ulong GetClusterClock(int framesAhead, out ushort takenFromID)
		{
			takenFromID = clusterClock.SystemID;
			return clusterClock.Frame + (ulong)framesAhead;
		}

		/// <summary>The ID of the machine the cluster clock is taken from (see <see cref="GetClusterClock"/>).</summary>
		public ushort ClusterClockTakenFromID
		{
			get
			{
				ushort takenFromID;
				GetClusterClock(0, out takenFromID);
				return takenFromID;
			}
		}

		/// <summary>Counts the frames the renderer went round; nodes compare it to run once a frame.</summary>
		public uint RoundTrip { get; private set; }

		public VRenderFlags RenderFlags { get; set; }
		public VRendererEditModeFlags InRendererEditModeFlags { get; set; }

		/// <summary>Loads run synchronously (rendering to disk, tests).</summary>
		public bool ForceSyncValidation { get; set; }

		public bool Initialized { get; private set; }
		public bool FrameValid { get; private set; }

		public event EventHandler DeviceLost;
		public event EventHandler DeviceReset;

		public void Initialize(VDevice device)
		{
			this.device = device;
			Initialized = true;
		}

		/// <summary>The device configuration the renderer was initialized with.</summary>
		public DevCfg DeviceConfig { get; private set; }

		/// <summary>The device configuration of the last initialization that succeeded; null before one did.</summary>
		public DevCfg LastInitializedDevCfg { get; private set; }

		/// <summary>A copy of the last frame in a system-memory surface (A8R8G8B8); null without a device.</summary>
		public SlimDX.Direct3D9.Surface Snapshot()
		{
			if (device == null) return null;
			int width, height;
			byte[] pixels = device.SnapshotPixels(out width, out height);
			var surface = SlimDX.Direct3D9.Surface.CreateOffscreenPlain(device.Device, width, height, SlimDX.Direct3D9.Format.A8R8G8B8, SlimDX.Direct3D9.Pool.SystemMemory);
			SlimDX.DataRectangle rect = surface.LockRectangle(SlimDX.Direct3D9.LockFlags.None);
			rect.Data.WriteRange(pixels);
			surface.UnlockRectangle();
			return surface;
		}

		/// <summary>How the statistics are shown (full each frame, full each second, minimal, off).</summary>
		public StatisticsDisplayMode StatisticsMode { get; set; }

		/// <summary>
		/// (Re)initializes the renderer: design or player mode, the device configuration (null keeps the one
		/// there is), fullscreen; with <paramref name="resetDevice"/> the device is reset, without
		/// <paramref name="keepLayoutScene"/> the scenes shown are let go. False when the device could not be made.
		/// </summary>
		public bool Initialize(bool designMode, DevCfg deviceConfig, bool fullScreen, bool resetDevice, bool exclusive, bool keepLayoutScene)
		{
			try
			{
				DesignMode = designMode;
				if (deviceConfig != null) DeviceConfig = deviceConfig;
				FullScreen = fullScreen;
				bool made = device == null;
				// The Direct3D device draws into the render control, on the configuration's adapter (-1: the first).
				var present = new SlimDX.Direct3D9.PresentParameters { BackBufferWidth = CurrentRenderControl?.ClientSize.Width ?? 0, BackBufferHeight = CurrentRenderControl?.ClientSize.Height ?? 0,
					DeviceWindowHandle = CurrentRenderControl?.Handle ?? IntPtr.Zero, EnableAutoDepthStencil = true, AutoDepthStencilFormat = SlimDX.Direct3D9.Format.D24S8 };
				if (made)
				{
					device = new VDevice(this, new SlimDX.Direct3D9.Device(Manager.Direct3D, Math.Max(0, DeviceConfig?.Adapter ?? 0), SlimDX.Direct3D9.DeviceType.Hardware,
						present.DeviceWindowHandle, SlimDX.Direct3D9.CreateFlags.HardwareVertexProcessing, present));
					device.CreateParams.AdapterOrdinal = device.Device.CreationParameters.AdapterOrdinal;
				}
				else if (resetDevice)
				{
					device.OnDeviceLost();
					OnDeviceLost();
					device.Device?.Reset(present);
					device.OnDeviceReset();
					OnDeviceReset();
				}
				device.CreateParams.Fullscreen = fullScreen;
				device.CreateParams.ExclusiveFullscreen = fullScreen && exclusive;
				if (CurrentRenderControl != null) device.RenderWindowSize = CurrentRenderControl.ClientSize;
				// A new device starts with its render states at their defaults (the window's surfaces).
				if (made) device.VRS.Reset(true);
				if (!keepLayoutScene) SetCurrentRenderItems(null);
				Initialized = true;
				LastInitializedDevCfg = DeviceConfig;
				return true;
			}
			catch (Exception e)
			{
				VLog.Error("Renderer", "The renderer could not be initialized.", e, VPopup.Always);
				Initialized = false;
				return false;
			}
		}

		/// <summary>
		/// Renders one frame of <paramref name="item"/>: reset, generate values, validate, render;
		/// then the clocks advance. The machine's video frame begins and ends with it.
		/// </summary>
		public void Render(IRenderItem item, VRenderContext context)
		{
			var machine = MachineManager.LocalInternal;
			machine?.Begin();
			// The meter measures each frame anew; its "R" timer runs from the frame's start to where the statistics are drawn.
			PerfMeter.Reset();
			PerfMeter.StartTimer(PERFORM, "R");
			if (item != CurrentRenderItem)
			{
				CurrentRenderItem?.Deactivated(this);
				CurrentRenderItem = item;
				item?.Activated(this);
			}
			lastContext = context;
			if (device != null)
			{
				device.renderContext = context;
				// The window may have been resized since the last frame.
				if (CurrentRenderControl != null && !CurrentRenderControl.IsDisposed) device.RenderWindowSize = CurrentRenderControl.ClientSize;
			}
			RunBeforeFrame();
			// The changes of the files the nodes watch reach them on this thread, before they validate.
			UriManager?.SchemeManagers.PurgeWatches();
			// The commands scheduled for this frame (remote clients' sets, loads, ports; the project data's; OSC and CLI remoting's).
			SceneUserBase.ProcessAllScheduledCommands(ClusterFrameCounter);
			ProjectFile?.ProjectData?.Process(ClusterFrameCounter);
			VCommonRemoting.Purge(RoundTrip);
			FrameValid = false;
			if (item != null && (!commandRecording || updateDuringCommandRecording))
			{
				InputManager?.ProcessInput(this, item, context != null ? context.PipeIndex : 0);
				item.Phase_Reset(this, device);
				item.Phase_GenerateValues(this, device);
				// The machine's DMX drivers take in what they received before the validation and send what it wrote after.
				var dmx = machine?.DMXDriver;
				dmx?.OnPreValidate();
				item.Phase_Validate(this, device);
				dmx?.OnPostValidate();
				item.Phase_Render(this, device, context);
			}
			RoundTrip++;
			clusterClock.Advance();
			FrameValid = true;
			machine?.End();
		}

		/// <summary>Renders one more frame of the render item shown now, in the context of the last frame.</summary>
		public void Render()
		{
			Render(CurrentRenderItem, lastContext ?? new VRenderContext());
		}

		/// <summary>The scenes the channels (pipes) show, by pipe index; the first is the render item rendered.</summary>
		public IRenderItem[] CurrentRenderItems { get; private set; } = new IRenderItem[0];

		public void SetCurrentRenderItems(IRenderItem[] items)
		{
			CurrentRenderItems = items ?? new IRenderItem[0];
			IRenderItem first = CurrentRenderItems.Length > 0 ? CurrentRenderItems[0] : null;
			if (first != CurrentRenderItem)
			{
				CurrentRenderItem?.Deactivated(this);
				CurrentRenderItem = first;
				first?.Activated(this);
			}
		}

		#region Render state of the nodes

		/// <summary>Takes keyboard, mouse, touch and other devices' input, records and plays it back.</summary>
		public VInputManager InputManager { get; set; }

		/// <summary>The control the frames are shown in.</summary>
		public Control CurrentRenderControl { get; set; }

		/// <summary>Renders fullscreen.</summary>
		public bool FullScreen { get; set; }

		/// <summary>The application's window is minimized (nothing is shown).</summary>
		public bool ApplicationMinimized { get; set; }

		/// <summary>Asks the loaders to report progress while the scene validates.</summary>
		public bool NeedProgressOnValidation { get; set; }

		/// <summary>What the scenes' performance log records (set from the start options; Valid when given).</summary>
		public struct PerfLogParameters
		{
			public bool Valid;
			public int FramesToLog;
		}

		public static PerfLogParameters PerfLogParams { get; set; }

		/// <summary>Leaves out the warnings of frames that stall.</summary>
		public static bool NoStallWarnings { get; set; }

		/// <summary>The thumbnail (scene template) whose area the render setup shades.</summary>
		public IThumbnail ThumbnailObject { get; set; }

		/// <summary>The root of the 3D layer rendered now.</summary>
		public Zalrafen.Kernel.Layers.Layer3DRoot Layer3DRoot { get; set; }

		/// <summary>The hatch texture the hatch shaders below a hatch texture node use.</summary>
		internal Zalrafen.Kernel.Nodes.Material.HatchTexture.HatchTextureRES CurrentHatchTexture { get; set; }

		/// <summary>Low level nodes counted in the frame (licence limit).</summary>
		public int Flow_LLNCount { get; set; }

		/// <summary>The node the editor renders a view of (render point); null when none.</summary>
		public AbsNodeBase CurrentRenderPoint { get; set; }

		/// <summary>The layer node of the render point.</summary>
		public AbsNodeBase CurrentRenderPointLayer { get; set; }

		/// <summary>The bounds of the render point in the world.</summary>
		public SlimDX.BoundingBox? CurrentRenderPointBBox { get; set; }

		/// <summary>Moves the render point's bounds to the origin and into the free flight camera's model.</summary>
		public SlimDX.Matrix CurrentRenderPointWorldMatrix = SlimDX.Matrix.Identity;

		/// <summary>The render point's bounds were found this frame for the first time.</summary>
		public bool CurrentRenderPointChanged { get; set; }

		public bool RenderPointActive { get { return CurrentRenderPoint != null; } }

		/// <summary>The editor's free flight camera, and whether its horizon grid shows.</summary>
		public FreeFlightCamera FreeFlightCamera { get; } = new FreeFlightCamera();

		/// <summary>The performance meter; its sets are named by <see cref="PERFORM"/>, <see cref="SysMem"/> and <see cref="GPUMem"/>.</summary>
		public PerforMeter PerfMeter { get; } = new PerforMeter(3);

		public bool ShowHorizonGrid { get; set; }

		/// <summary>Moves the free flight camera by the frame's input; a new render point is flown to.</summary>
		public void UpdateFreeFlightCamera()
		{
			FreeFlightCamera.OnFrame(this, CurrentRenderPointChanged ? CurrentRenderPointBBox : null);
		}

		/// <summary>An exception nothing handled: it is logged.</summary>
		public static void UnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			Exception ex = e.ExceptionObject as Exception;
			VLog.Error("Renderer", ex != null ? ex.Message : Convert.ToString(e.ExceptionObject), ex, VPopup.Always);
		}

		#endregion

		#region Render to disk

		private VRenderContext lastContext;
		private int savedRateNum, savedRateDen;
		private bool commandRecording, updateDuringCommandRecording = true, schedulerPlayback;
		private ulong commandRecordingStart, playbackStart;
		private readonly List<KeyValuePair<ulong, Action>> recordedCommands = new List<KeyValuePair<ulong, Action>>();
		private readonly Queue<Action> mainThreadActions = new Queue<Action>();

		/// <summary>What render to disk does now: recording, playback, remote render to disk.</summary>
		public VRender2DiskState RenderToDiskState { get; private set; }

		/// <summary>Starts recording the user's input (when <paramref name="captureUserInteraction"/>); gives the frame it starts at.</summary>
		public ulong StartRenderToDiskInputRecording(bool captureUserInteraction)
		{
			if (captureUserInteraction && InputManager != null) InputManager.StartInputRecording(this);
			RenderToDiskState |= VRender2DiskState.Recording;
			return ClusterFrameCounter;
		}

		/// <summary>Stops recording the input; gives the frame it stops at.</summary>
		public ulong StopRenderToDiskInputRecording()
		{
			if ((RenderToDiskState & VRender2DiskState.Recording) != 0 && InputManager != null) InputManager.StopInputRecording();
			RenderToDiskState &= ~VRender2DiskState.Recording;
			return ClusterFrameCounter;
		}

		public bool SaveInputRecords(Uri uri) { return InputManager != null && InputManager.SaveInputRecordings(UriManager, uri); }
		public bool SaveInputRecords(Stream stream) { return InputManager != null && InputManager.SaveInputRecordings(stream); }
		public bool LoadInputRecords(Uri uri) { return InputManager != null && InputManager.LoadInputRecordings(UriManager, uri) != null; }
		public bool LoadInputRecords(Stream stream) { return InputManager != null && InputManager.LoadInputRecordings(stream) != null; }

		/// <summary>
		/// Prepares playback to disk: the clock runs at rateNum/rateDen frames per second from now on, the recorded
		/// commands play from <paramref name="prepareStart"/>.
		/// </summary>
		public bool InitRendererForPlayback(ulong prepareStart, int rateNum, int rateDen, bool timelineR2D)
		{
			if ((RenderToDiskState & VRender2DiskState.Playback) != 0) return false;
			clusterClock.GetRate(out savedRateNum, out savedRateDen);
			clusterClock.SetRate(rateNum, rateDen);
			playbackStart = prepareStart;
			RenderToDiskState |= VRender2DiskState.Playback | (timelineR2D ? VRender2DiskState.TimelineR2D : 0);
			return true;
		}

		/// <summary>Ends playback to disk: the clock's rate is put back.</summary>
		public void RestoreRendererFromPlayback()
		{
			if ((RenderToDiskState & VRender2DiskState.Playback) == 0) return;
			clusterClock.SetRate(savedRateNum, savedRateDen);
			RenderToDiskState &= ~(VRender2DiskState.Playback | VRender2DiskState.TimelineR2D);
		}

		public bool StartInputManagerPlayback(VProgressEventHandler progressHandler)
		{
			return InputManager != null && InputManager.StartPlaybackInputRecords(progressHandler);
		}

		public void StopInputManagerPlayback() { InputManager?.StopPlaybackInputRecords(); }

		/// <summary>Plays the recorded commands back, each at its frame after the playback's start.</summary>
		public void StartSchedulerPlayback() { schedulerPlayback = true; }

		public void StopSchedulerPlayback() { schedulerPlayback = false; }

		/// <summary>Remote render to disk: a remote client drives recording and playout.</summary>
		public void InitRemoteRenderToDisk() { RenderToDiskState |= VRender2DiskState.RemoteRenderToDisk; }

		public void DeinitRemoteRenderToDisk()
		{
			StopRenderToDiskCommandRecording();
			RenderToDiskState &= ~VRender2DiskState.RemoteRenderToDisk;
		}

		/// <summary>Records the commands (<see cref="RecordCommand"/>) from frame <paramref name="when"/> on.</summary>
		public void StartRenderToDiskCommandRecording(ulong when)
		{
			recordedCommands.Clear();
			commandRecordingStart = when;
			commandRecording = true;
		}

		public void StopRenderToDiskCommandRecording() { commandRecording = false; }

		public void ClearRecordedCommands() { recordedCommands.Clear(); }

		/// <summary>Whether the scene keeps rendering while commands are recorded.</summary>
		public void RendererDuringCommandRecording(bool enableUpdate) { updateDuringCommandRecording = enableUpdate; }

		/// <summary>Runs a command on the scene now and, while commands are recorded, keeps it for playback.</summary>
		public void RecordCommand(Action command)
		{
			if (command == null) return;
			if (commandRecording && ClusterFrameCounter >= commandRecordingStart)
				lock (recordedCommands) recordedCommands.Add(new KeyValuePair<ulong, Action>(ClusterFrameCounter - commandRecordingStart, command));
			command();
		}

		/// <summary>Renders the playout to disk on the renderer's thread, before its next frame.</summary>
		public void ScheduleRenderToDiskPlayout(PlayoutConfig2 config)
		{
			lock (mainThreadActions) mainThreadActions.Enqueue(() => RenderToDisk.GetSingletonForTimelineR2D().RenderRecordingToDisk(null, config));
		}

		/// <summary>Runs <paramref name="action"/> on the renderer's thread once the frame being made has rendered.</summary>
		public void AddCallbackAfterNextRender(Action action)
		{
			lock (mainThreadActions) mainThreadActions.Enqueue(action);
		}

		void RunBeforeFrame()
		{
			while (true)
			{
				Action a;
				lock (mainThreadActions)
				{
					if (mainThreadActions.Count == 0) break;
					a = mainThreadActions.Dequeue();
				}
				a();
			}
			if (schedulerPlayback && ClusterFrameCounter >= playbackStart)
			{
				ulong frame = ClusterFrameCounter - playbackStart;
				lock (recordedCommands)
					foreach (var c in recordedCommands)
						if (c.Key == frame) c.Value();
			}
		}

		#endregion

		protected void OnDeviceLost() { DeviceLost?.Invoke(this, EventArgs.Empty); }
		protected void OnDeviceReset() { DeviceReset?.Invoke(this, EventArgs.Empty); }

		public bool IsDisposed { get { return isDisposed; } }
		public event EventHandler Disposed;

		public void Dispose()
		{
			if (isDisposed) return;
			isDisposed = true;
			InputManager?.Dispose();
			device?.Dispose();
			if (instance == this) instance = null;
			Disposed?.Invoke(this, EventArgs.Empty);
		}
	}
}
