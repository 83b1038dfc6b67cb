/*
 * Presents the board family reached through Matrox.Engine to the broadcast layer. Matrox_Vendor
 * probes hardware profiles once, at construction, and records a board descriptor, video formats,
 * capture inputs and genlock sources for each one that qualifies. Matrox_Configuration clamps and
 * coerces the settings. Matrox_Board opens an engine for one profile and builds surface chains.
 * Each frame, FrameDone copies the rendered GPU frame into system memory, moves it to board
 * memory, composites it and plays it out, while each input captures into board surfaces, copies
 * into a locked Direct3D surface and uploads that to the GPU. With ThreadedDMA set, engine setup
 * and input receive and upload move from the constructor and base hooks into FrameDone.
 */
namespace Zalrafen.Kernel.Sys.Broadcast {
	internal class Matrox_Vendor : IBoardVendor {
		/// <summary>
		/// Matrox_Board.Initialize casts these numeric values straight to Matrox.GenlockSource, so
		/// each must equal that enum's value for the same source.
		/// </summary>
		public static readonly GenlockSource GenlockSourceBackBurst = new GenlockSource("BlackBurst", 2);
		public static readonly GenlockSource GenlockSourceSDIVideoA = new GenlockSource("SDI Video A", 4);


		// ********************************************************************
		private System.Version apiVersion;
		public bool ApiAvailable {
			get {
				return this.apiVersion != null;
			}
		}
		public System.Version ApiVersion {
			get {
				return this.apiVersion;
			}
		}



		// ********************************************************************
		public string Name {
			get {
				return "Matrox";
			}
		}


		// ********************************************************************
		private System.Collections.Generic.List<BoardDescriptor> boards = new System.Collections.Generic.List<BoardDescriptor>();
		/// <summary>
		/// Returns a new array, so callers cannot change the vendor's own list.
		/// </summary>
		public BoardDescriptor[] Boards {
			get {
				return this.boards.ToArray();
			}
		}


		// ********************************************************************
		public System.Type ConfigurationClass {
			get { return typeof(Matrox_Configuration); }
		}


		// ********************************************************************
		public BroadcastBoard InitializeBoard(BoardDescriptor bd, BroadcastConfiguration config, object tag) {
			// Needs both a Matrox_Configuration and an int tag; the tag becomes the board index
			// used to pick the entry from Engine.HardwareProfiles. Any other combination throws.
			if (config is Matrox_Configuration && tag is int) {
				var b = new Matrox_Board(bd, (Matrox_Configuration)config, (int)tag);

				// Inputs are built after the board exists; with ThreadedDMA this call does nothing
				// and the inputs are created on the first FrameDone.
				b.InitializeInputs();

				return b;
			}

			throw new System.ArgumentException("invalid parameters for initialisation");
		}


		// ********************************************************************
		private GenlockSource[] genlockSources;
		/// <summary>
		/// Filled from the first qualifying profile only, so the field is still null if the probe
		/// found no board.
		/// </summary>
		public GenlockSource[] GenlockSources {
			get {
				return (GenlockSource[])this.genlockSources.Clone();
			}
		}


		public bool IsDVI {
			get {
				return false;
			}
		}


		// ********************************************************************
		public bool CanPreview {
			get {
				return true;
			}
		}


		public bool CanThreadedDMA {
			get {
				return false;
			}
		}


		public bool CanChangeBufferSize {
			get {
				return true;
			}
		}


		/// <summary>
		/// In internal-key modes, the input tagged 0 is left out because Matrox_Board captures the
		/// keyed background on channel 0 and never creates input 0. Example: four channels in an
		/// internal-key mode give tags 1, 2 and 3.
		/// </summary>
		public BoardInputDescriptor[] GetUsableInputs(BoardDescriptor bd, BroadcastConfiguration config) {
			var ret = new System.Collections.Generic.List<BoardInputDescriptor>();
			foreach (var i in bd.Inputs) {
				if ((config.OperationMode & BoardOperationModes.InternalKeyMask) != 0 && i.Tag is int && (int)i.Tag == 0)
					continue;

				ret.Add(i);
			}

			return ret.ToArray();
		}


		public bool ShouldExcludeDirectShowDevice(string displayName) {
			return false;
		}


		// ********************************************************************
		public Matrox_Vendor() {
			try {
				// Only profiles that are available, of one of the listed DSXmio series and of
				// profile type DSXmio become boards.
				foreach (Matrox.HardwareProfileInfo profile in Matrox.Engine.HardwareProfiles) { 
					if (!profile.Available) continue;
					if (profile.HardwareSerie != Matrox.HardwareSerie.DSXmio5000
						&& profile.HardwareSerie != Matrox.HardwareSerie.DSXmio6000
						&& profile.HardwareSerie != Matrox.HardwareSerie.DSXmio7000
						&& profile.HardwareSerie != Matrox.HardwareSerie.DSXmio8000
						&& profile.HardwareSerie != Matrox.HardwareSerie.DSXmio9000
						&& profile.HardwareSerie != Matrox.HardwareSerie.DSXmio2_5000
						&& profile.HardwareSerie != Matrox.HardwareSerie.DSXmio2_6000
						&& profile.HardwareSerie != Matrox.HardwareSerie.DSXmio2_8000
					) continue;
					if( profile.Type != Matrox.HardwareProfile.DSXmio) continue;

					// This engine is used only to read the channel count, channel names and
					// genlock capabilities for the descriptor.
					Matrox.Engine mve = new Matrox.Engine(profile);

					// Every probed board advertises only the external-key mode mask here.
					var mvops = BoardOperationModes.ExternalKeyMask;

					var vf = new System.Collections.Generic.List<VideoFormat>();

					vf.AddRange(VideoFormat.SD);
					vf.Add(VideoFormat.HD720p_59_94);
					vf.Add(VideoFormat.HD720p_60_00);
					vf.AddRange(VideoFormat.HD1080i);

					var inputs = new System.Collections.Generic.List<BoardInputDescriptor>();
					for (int i = 0; i < mve.NumberOfVideoCaptureChannels; ++i) {
						// The ID "MATROX,<profile index>,<channel>" must match the one
						// Matrox_Input builds from boardIndex; the tag is the channel number that
						// GetUsableInputs compares with 0.
						inputs.Add(new BoardInputDescriptor(string.Format("{0} (#{1}) {2}", profile.Type, profile.Index, mve.VideoCapture[i].channel), string.Format("MATROX,{0},{1}", profile.Index, i), i));
					}

					// Genlock sources come from the first board probed and are shared by all
					// boards of this vendor.
					if (this.genlockSources == null) {
						var gss = new System.Collections.Generic.List<GenlockSource>();

						var sgs = mve.Genlock.SupportedGenlockSources;
						// Internal sync is offered as the framework's NONE source; Initialize maps
						// a value of 0 back to 1 before handing it to the engine.
						if ((sgs & Matrox.GenlockSource.Internal) != 0)
							gss.Add(Zalrafen.Kernel.Sys.Broadcast.GenlockSource.NONE);

						if ((sgs & Matrox.GenlockSource.BlackBurst) != 0)
							gss.Add(GenlockSourceBackBurst);

						if ((sgs & Matrox.GenlockSource.SDIVideoA) != 0)
							gss.Add(GenlockSourceSDIVideoA);

						this.genlockSources = gss.ToArray();
					}

					this.boards.Add(new BoardDescriptor(this, string.Format("Matrox {0} #{1}", profile.HardwareSerie, profile.Index), mvops, vf.ToArray(), string.Format("MATROX,{0}", profile.Index), inputs.ToArray(), profile.Index));
				}

				this.apiVersion = new System.Version(1, 0);
			} catch (System.Exception) {
				// Ignore any error, leave API version null
			}
		}
	}


	internal class Matrox_Configuration : BroadcastConfiguration {
		public Matrox_Configuration() {

		}

		public override BroadcastConfiguration Clone() {
			Matrox_Configuration ret = new Matrox_Configuration();

			ret.CopyFrom(this);

			return ret;
		}


		/// <summary>
		/// BufferSize is clamped to 3..10 (2 becomes 3, 12 becomes 10); it sets how many surfaces
		/// each chain in Initialize gets. The base Validate runs last, so it sees the coerced
		/// values.
		/// </summary>
		public override void Validate(BoardDescriptor bd) {
			if (BufferSize < 3)
				BufferSize = 3;
			else if (BufferSize > 10)
				BufferSize = 10;

			if (OperationMode == BoardOperationModes.Fullscreen)
				OperationMode = BoardOperationModes.ExternalKeyMultiplicative;

			// Internal-key modes always genlock to SDI Video A, whatever was chosen before.
			if ((OperationMode & BoardOperationModes.InternalKeyMask) != 0)
				GenlockSource = Matrox_Vendor.GenlockSourceSDIVideoA;

			// Forced off, in line with the vendor's CanThreadedDMA returning false.
			ThreadedDMA = false;


			base.Validate(bd);
		}

		protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, System.Runtime.Serialization.StreamingContext context) {
			base.Serialize(serializer, context);
			// Writes version 0 after the base data; Deserialize must read in the same order and
			// expect the same version.
			serializer.WriteVersion(0);
		}

		protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context) {
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(0);
		}
	}


	internal class Matrox_Board : BroadcastBoard {
		#region Input

		private class Matrox_Input : BroadcastBoard.Input {
			private Matrox_Board board;
			private int index;


			// ********************************************************************
			private Matrox.SurfaceChain chainInputIO;
			/// <summary>
			/// The IO chain holds board-memory surfaces the capture writes into, and the HST chain
			/// holds host user buffers that wrap locked Direct3D memory; each gets three surfaces
			/// in the constructor.
			/// </summary>
			private Matrox.SurfaceChain chainInputHST;

			private bool running;
			private bool signal;


			// ********************************************************************
			private string uniqueID;
			public override string UniqueID {
				get { return this.uniqueID; }
			}


			// ********************************************************************
			public override SlimDX.Matrix TransformMatrix {
				// Progressive boards always use f0; interlaced boards pick f1 when board.field is
				// nonzero and f0 otherwise.
				get {
					if (board.progressive)
						return f0;
					if (board.field != 0)
						return f1;

					return f0;
				}
			}


			// ********************************************************************
			public Matrox_Input(Matrox_Board board, int index)
				: base(board) {
				this.board = board;
				this.index = index;

				// Same format as the input ID built in Matrox_Vendor, so the descriptor and the
				// live input can be matched.
				this.uniqueID = string.Format("MATROX,{0},{1}", board.boardIndex, index);

				this.chainInputIO = new Matrox.SurfaceChain();
				this.chainInputIO.Add(board.engine.CreateSurface(Matrox.MemoryLocation.IOBoard, Matrox.SurfaceFormat.YUYV422, false, false, 8));
				this.chainInputIO.Add(board.engine.CreateSurface(Matrox.MemoryLocation.IOBoard, Matrox.SurfaceFormat.YUYV422, false, false, 8));
				this.chainInputIO.Add(board.engine.CreateSurface(Matrox.MemoryLocation.IOBoard, Matrox.SurfaceFormat.YUYV422, false, false, 8));

				this.chainInputHST = new Matrox.SurfaceChain();

				// Host buffers follow the board's scan mode; interlaced formats use
				// first-field-top.
				Matrox.ScanMode s = board.progressive ? Matrox.ScanMode.Progressive : Matrox.ScanMode.FirstFieldTop;

				this.chainInputHST.Add(board.engine.CreateUserBufferSurface(s, Matrox.SurfaceFormat.YUYV422, false, false, 8));
				this.chainInputHST.Add(board.engine.CreateUserBufferSurface(s, Matrox.SurfaceFormat.YUYV422, false, false, 8));
				this.chainInputHST.Add(board.engine.CreateUserBufferSurface(s, Matrox.SurfaceFormat.YUYV422, false, false, 8));

				// A new input starts in the running state.
				Continue();
			}


			// ********************************************************************
			protected override void GetActualTextureSize(ref int w, ref int h) {
				// For some reason Matrox Video Capture is able to handle
				// a texture width of 768 - well at least Dual DXT-2, probably
				// the new DSX Device doesn't support it.
				if (w == 720) w = 768;

				base.GetActualTextureSize(ref w, ref h);
			}


			/// <summary>
			/// Starting at index 4, nine groups of four floats (indices 4..39) are reversed within
			/// each group, e.g. the values at 4,5,6,7 are written to 7,6,5,4. Reading from orig
			/// means no swap sees an already swapped value. A width of 720 is widened to 768 as in
			/// GetActualTextureSize, so copy[2] = 1536 and copy[0] = 1/1536/8.
			/// </summary>
			protected override void InitializePsConstants(BroadcastBoard board) {
				base.InitializePsConstants(board);

				float[] orig = this.psConstants;
				float[] copy = (float[])orig.Clone();

				for(int i = 0; i < 9; ++i) {
					var idx = 4 + i * 4;
					copy[idx + 0] = orig[idx + 3];
					copy[idx + 1] = orig[idx + 2];
					copy[idx + 2] = orig[idx + 1];
					copy[idx + 3] = orig[idx + 0];
				}

				int w = this.frameSize.Width;
				if (w == 720) w = 768;

				copy[0] = 1.0f/(w*2) / 8;
				copy[2] = w*2;

				this.psConstants = copy;
			}

			protected override void InitializeMatrices(BroadcastBoard board) {
				base.InitializeMatrices(board);

				// The M11 scale is changed only for 720-wide frames, matching the 768-wide texture
				// used for them.
				if (this.frameSize.Width == 720) {
					this.f0.M11 = 0.46875f;
					this.f1.M11 = 0.46875f;
				}
			}


			// ********************************************************************
			public override void Pause() {
				this.running = false;
			}


			public override void Continue() {
				this.running = true;
			}


			// ********************************************************************
			public override NoneDirectShowVideoInputStatus Status {
				get {
					// Stopped takes precedence over NoSignal, and Running needs both the running
					// flag and a frame received.
					if (!this.running) return NoneDirectShowVideoInputStatus.Stopped;
					if (!this.signal) return NoneDirectShowVideoInputStatus.NoSignal;
					return NoneDirectShowVideoInputStatus.Running;
				}
			}

			// ********************************************************************
			public override bool ReceiveFrame() {
				// A paused input returns false without touching the board.
				if (!this.running) return false;

				try {
					// Cleared first, so any failure below leaves Status at NoSignal.
					this.signal = false;

					// Each Get(0) takes the next surface from its chain, and the finally block
					// always puts it back, even on error.
					var chrIO = (Matrox.Surface2D)this.chainInputIO.Get(0);
					var chrHST = (Matrox.SurfaceUserBuffer)this.chainInputHST.Get(0);

					try {
						chrIO.IncrementWriteCount();
						chrIO.IncrementReadCount();
						chrHST.IncrementWriteCount();
						chrHST.IncrementReadCount();

						bool lockDone = false;

						// The board copies straight into the locked system-memory surface. The
						// lock is released before UpdateSurface uploads it to the GPU surface.
						var d3dRect = sfMemYUV.LockRectangle(SlimDX.Direct3D9.LockFlags.None);
						try {
							// Interlaced frames use the full pitch as well, so the board's user
							// buffer walks the locked full-frame surface with its real row stride.
							if (board.progressive)
								chrHST.Assign(d3dRect.Data.DataPointer, (int)d3dRect.Data.Length, d3dRect.Pitch);
							else
								chrHST.Assign(d3dRect.Data.DataPointer, (int)d3dRect.Data.Length, d3dRect.Pitch);

							// The channel captures into board memory first, then CopySurface moves
							// the frame into the host buffer that wraps the locked memory.
							board.engine.VideoCapture[index].Capture(chrIO);
							board.engine.CopySurface(chrIO, chrHST);

							lockDone = true;
						}
						finally {
							sfMemYUV.UnlockRectangle();
						}

						// The GPU upload happens only if capture and copy completed while the
						// surface was locked.
						if (lockDone) {
							chrHST.SignalReadCompletion();
							this.vDevice.Device.UpdateSurface(this.sfMemYUV, this.sfGpuYUV);
						}

						this.signal = true;

						return true;
					}
					catch {
						throw;
					}
					finally {
						this.chainInputIO.Put(chrIO);
						this.chainInputHST.Put(chrHST);
					}
				} catch (System.Exception ex) {
					// Errors are logged without a popup, and the method returns false with signal
					// left false.
					VLog.Warning(MODULE, "error receiving input frame", ex, VPopup.Never);
				}

				return false;
			}
		}

		#endregion

		internal const string MODULE = "Matrox";
		private Matrox_Configuration config;
		private int boardIndex;

		private Zalrafen.Kernel.Sys.Matrox.Engine engine;
		protected Zalrafen.Kernel.Sys.Matrox.SurfaceChain chainGraphicsHST;
		protected Zalrafen.Kernel.Sys.Matrox.SurfaceChain chainGraphicsIO;
		protected Zalrafen.Kernel.Sys.Matrox.SurfaceChain chainOutput;
		protected Zalrafen.Kernel.Sys.Matrox.SurfaceChain chainBackground;
		protected Zalrafen.Kernel.Sys.Matrox.SurfaceChain chainBackgroundAlias;

		protected Zalrafen.Kernel.Sys.Matrox.SimpleOutputClock outClock;

		private Matrox_Input[] inputs;

		/// <summary>
		/// Tracks whether sysMemFrame is still locked, so FrameDone can release a lock left from an
		/// earlier frame before reading the new one.
		/// </summary>
		private bool sysMemLocked = false;
		private Zalrafen.Kernel.Sys.Matrox.SurfaceUserBuffer lastGraphicsBufferHST;


		// ********************************************************************
		protected override bool AlphaFullRange {
			get { return false; }
		}


		/// <summary>
		/// With ThreadedDMA, opening the engine is deferred to the first FrameDone.
		/// </summary>
		public Matrox_Board(BoardDescriptor bd, Matrox_Configuration config, int boardIndex)
			: base(bd, config) {
			this.config = config;
			this.boardIndex = boardIndex;

			if (!ThreadedDMA)
				Initialize();
		}


		private void Initialize() {
			// Makes Initialize a no-op after the first run, since FrameDone calls it every frame
			// in threaded mode.
			if(engine != null) return;

			// boardIndex selects the hardware profile; the resolution comes from the configured
			// video format.
			this.engine = new Zalrafen.Kernel.Sys.Matrox.Engine(Zalrafen.Kernel.Sys.Matrox.Engine.HardwareProfiles[boardIndex], TranslateResolution());

			foreach (Zalrafen.Kernel.Sys.Matrox.VideoPlayback vp in this.engine.VideoPlayback) {
				try {
					// The watchdog is turned off on each playback channel; a failure is logged and
					// does not stop initialisation.
					vp.SetWatchdog(false, 0);
				}
				catch (System.Exception ex) {
					VLog.Error(MODULE, "Couldn't configure Watchdog", ex, VPopup.Never);
				}
			}

			try {
				// The framework's source value is passed as the engine enum: 0 becomes 1, while 2
				// or 4 pass through unchanged.
				int gss = this.config.GenlockSource.Value;

				// Map None to Internal
				if (gss == 0) gss = 1;

				this.engine.Genlock.GenlockSource = (Zalrafen.Kernel.Sys.Matrox.GenlockSource)gss;
				this.engine.Genlock.HorizontalDelay = this.config.GenlockH;
				this.engine.Genlock.VerticalDelay = this.config.GenlockV;
			}
			catch (System.Exception ex) {
				VLog.Error(MODULE, "Couldn't configure Genlock", ex, VPopup.Never);
			}


			// True only in InternalKeyAdditive; it is passed as the fourth flag of the graphics
			// user buffers.
			bool pm_un = (this.config.OperationMode == BoardOperationModes.InternalKeyAdditive);

			this.chainGraphicsHST = new Zalrafen.Kernel.Sys.Matrox.SurfaceChain();
			this.chainGraphicsIO = new Zalrafen.Kernel.Sys.Matrox.SurfaceChain();
			this.chainOutput = new Zalrafen.Kernel.Sys.Matrox.SurfaceChain();
			// Each of the three chains gets BufferSize surfaces, e.g. 3 gives nine surfaces in
			// all.
			for (int i = 0; i < this.config.BufferSize; ++i) {
				this.chainGraphicsHST.Add(this.engine.CreateUserBufferSurface(Zalrafen.Kernel.Sys.Matrox.ScanMode.FirstFieldTop, Zalrafen.Kernel.Sys.Matrox.SurfaceFormat.ARGBGraphic, true, pm_un, 8));
				this.chainGraphicsIO.Add(this.engine.CreateSurface(Zalrafen.Kernel.Sys.Matrox.MemoryLocation.IOBoard, Zalrafen.Kernel.Sys.Matrox.SurfaceFormat.ARGBGraphic, true, false, 8));

				this.chainOutput.Add(this.engine.CreateSurface(Zalrafen.Kernel.Sys.Matrox.MemoryLocation.IOBoard, Zalrafen.Kernel.Sys.Matrox.SurfaceFormat.YUAYVA4224, true, false, 10));
			}
			// Two background surfaces and two aliases exist only in internal-key mode; FrameDone
			// uses them only then.
			if (this.InternalKey) {
				this.chainBackground = new Zalrafen.Kernel.Sys.Matrox.SurfaceChain();
				this.chainBackgroundAlias = new Zalrafen.Kernel.Sys.Matrox.SurfaceChain();
				for (int i = 0; i < 2; ++i) {
					this.chainBackground.Add(this.engine.CreateSurface(Zalrafen.Kernel.Sys.Matrox.MemoryLocation.IOBoard, Zalrafen.Kernel.Sys.Matrox.SurfaceFormat.YUYV422, false, false, 10));
					this.chainBackgroundAlias.Add(this.engine.CreateSurfaceAlias());
				}
			}

			// The output clock follows playback channel 0's preroll and the board's scan mode.
			this.outClock = new Zalrafen.Kernel.Sys.Matrox.SimpleOutputClock(this.engine, this.engine.VideoPlayback[0].Preroll, progressive ? Zalrafen.Kernel.Sys.Matrox.ScanMode.Progressive : Zalrafen.Kernel.Sys.Matrox.ScanMode.FirstFieldTop);

			if (ThreadedDMA)
				this.InitializeInputs2();
		}



		private Zalrafen.Kernel.Sys.Matrox.MvInternal.SMvResolutionInfo TranslateResolution() {
			var ret = default(Zalrafen.Kernel.Sys.Matrox.MvInternal.SMvResolutionInfo);
			ret.size = (uint)Zalrafen.Kernel.Sys.Matrox.Engine.SizeOf(ret);


			// The rate is divided by 1000 and halved for non-progressive standards, e.g. 60000 on
			// an interlaced standard gives 30, and Clock1001 then picks 29.97 or 30. A rate
			// matching no case leaves eFrameRate at its default.
			int rate = config.VideoFormat.Rate.Rate / 1000;
			var clock1001 = config.VideoFormat.Rate.Clock1001;

			if (config.VideoFormat.Standard.FrameFormat != VideoFrameFormat.Progressive)
				rate /= 2;
				
			switch(rate) {
				case 24:
					ret.eFrameRate = clock1001 ? Zalrafen.Kernel.Sys.Matrox.MvInternal.EMvFrameRate.keMvFrameRate24_2997 : Zalrafen.Kernel.Sys.Matrox.MvInternal.EMvFrameRate.keMvFrameRate24;
					break;
				case 25:
					ret.eFrameRate = Zalrafen.Kernel.Sys.Matrox.MvInternal.EMvFrameRate.keMvFrameRate25;
					break;
				case 30:
					ret.eFrameRate = clock1001 ? Zalrafen.Kernel.Sys.Matrox.MvInternal.EMvFrameRate.keMvFrameRate29_97 : Zalrafen.Kernel.Sys.Matrox.MvInternal.EMvFrameRate.keMvFrameRate30;
					break;
				case 50:
					ret.eFrameRate = Zalrafen.Kernel.Sys.Matrox.MvInternal.EMvFrameRate.keMvFrameRate50;
					break;
				case 60:
					ret.eFrameRate = clock1001 ? Zalrafen.Kernel.Sys.Matrox.MvInternal.EMvFrameRate.keMvFrameRate59_94 : Zalrafen.Kernel.Sys.Matrox.MvInternal.EMvFrameRate.keMvFrameRate60;
					break;
			}

			// Only square-pixel SD formats get 4:3; every other format is sent as 16:9.
			if (config.VideoFormat.Standard.Category == VideoCategory.SD && config.VideoFormat.PixelAspect == PixelAspect.SQUARE)
				ret.eAspectRatio = Zalrafen.Kernel.Sys.Matrox.MvInternal.EMvAspectRatio.keMvAspectRatio_4_3;
			else
				ret.eAspectRatio = Zalrafen.Kernel.Sys.Matrox.MvInternal.EMvAspectRatio.keMvAspectRatio_16_9;

			ret.ulWidth = (uint)config.VideoFormat.Standard.FrameSize.Width;
			ret.ulHeight = (uint)config.VideoFormat.Standard.FrameSize.Height;

			// A frame format other than these three leaves eScanMode at its default.
			switch(config.VideoFormat.Standard.FrameFormat) {
				case VideoFrameFormat.Progressive:
					ret.eScanMode = Zalrafen.Kernel.Sys.Matrox.ScanMode.Progressive;
					break;

				case VideoFrameFormat.InterlacedEven:
					ret.eScanMode = Zalrafen.Kernel.Sys.Matrox.ScanMode.FirstFieldTop;
					break;

				case VideoFrameFormat.InterlacedOdd:
					ret.eScanMode = Zalrafen.Kernel.Sys.Matrox.ScanMode.SecondFieldTop;
					break;
			}

			ret.ulComponentBitCount = 8;

			return ret;
		}


		protected override BroadcastBoard.Input[] Inputs {
			get { return this.inputs; }
		}


		public override void InitializeInputs() {
			if (!ThreadedDMA)
				InitializeInputs2();
		}

		/// <summary>
		/// The array has one slot per capture channel. Slot 0 stays null in internal-key mode, as
		/// does any slot whose input failed to build; ReceiveInputs2 and UploadInputs2 skip null
		/// slots.
		/// </summary>
		private void InitializeInputs2() {
			int count = this.engine.NumberOfVideoCaptureChannels;
			this.inputs = new Matrox_Input[count];

			for (int i = 0; i < count; ++i) {
				try {
					if (i == 0 && InternalKey) continue;
					this.inputs[i] = new Matrox_Input(this, i);
					if (ThreadedDMA)
						this.inputs[i].CreateD3D(this.vDevice);
				} catch (System.Exception ex) {
					VLog.Error(MODULE, "Error initialising video input", ex, VPopup.DesignOnly);
				}
			}
		}


		protected override void ReceiveInputs() {
			if (!ThreadedDMA)
				ReceiveInputs2();
		}

		private void ReceiveInputs2() {
			for (int i = 0; i < this.inputs.Length; ++i) {
				try {
					if (this.inputs[i] != null)
						this.inputs[i].ReceiveFrame();
				} catch (System.Exception ex) {
					VLog.Error(MODULE, "error receiving input frame", ex, VPopup.Never);
				}
			}
		}

		protected override void UploadInputs() {
			if (!ThreadedDMA)
				UploadInputs2();
		}

		private void UploadInputs2() {
			for (int i = 0; i < this.inputs.Length; ++i) {
				try {
					if (this.inputs[i] != null)
						this.inputs[i].ConvertYUV2RGB();
				} catch (System.Exception ex) {
					VLog.Error(MODULE, "error receiving input frame", ex, VPopup.Never);
				}
			}
		}


		protected override int GetOutputWidth() {
			return this.frameSize.Width;
		}


		protected override void GetShaderResourceNames(bool progressive, bool withKey, out string srcOutput, out string srcAlphaPreview) {
			// Both shaders are the same whatever the progressive and key arguments are.
			srcOutput = "Broadcast.Matrox.CSC_AC408ips.fx";
			srcAlphaPreview = "Broadcast.Matrox.CSC_AC408ips_A.fx";
		}


		// ********************************************************************
		protected override void FrameDone(SlimDX.Direct3D9.Surface yuvkSurface) {
			// Do not do anything on error, just "keep" the surface
			try { 
				// In threaded mode, engine setup and input capture run here before the output, and
				// the upload runs after playback.
				if (ThreadedDMA) {
					Initialize();
					ReceiveInputs2();
				}

				this.lastFieldRendered = null;

				// Releases a lock still held from an earlier frame, because GetRenderTargetData
				// below writes into sysMemFrame.
				if (this.sysMemLocked) this.sysMemFrame.UnlockRectangle();
				this.sysMemLocked = false;

				// One surface is taken from each chain and returned in the outer finally, whether
				// the frame succeeds or fails.
				var sfGraphicHST = (Zalrafen.Kernel.Sys.Matrox.SurfaceUserBuffer)this.chainGraphicsHST.Get(0);
				var sfGraphicIO = this.chainGraphicsIO.Get(0);

				var sfOutput = this.chainOutput.Get(0);

				var sfBackground = !this.InternalKey ? null : this.chainBackground.Get(0);
				var sfBackgroundAlias = !this.InternalKey ? null : this.chainBackgroundAlias.Get(0);
				// The alias is rebound to the current background surface each frame before it is
				// used in compositing.
				if (this.InternalKey) sfBackgroundAlias.AssignSurface(sfBackground, Zalrafen.Kernel.Sys.Matrox.ScanMode.FirstFieldTop, true);

				try {

					sfGraphicHST.IncrementWriteCount();
					sfGraphicHST.IncrementReadCount();
					sfGraphicIO.IncrementWriteCount();
					sfGraphicIO.IncrementReadCount();
					sfOutput.IncrementWriteCount();
					sfOutput.IncrementReadCount();


					// The rendered YUVK target is copied to system memory, locked and wrapped by
					// the host buffer, with a size of pitch times height; e.g. a pitch of 7680 and
					// a height of 1080 give 8294400 bytes.
					this.vDevice.Device.GetRenderTargetData(yuvkSurface, this.sysMemFrame);

					var d3dRect = this.sysMemFrame.LockRectangle(SlimDX.Direct3D9.LockFlags.None);

					this.sysMemLocked = true;

					try {
						sfGraphicHST.Assign(d3dRect.Data.DataPointer, d3dRect.Pitch * this.frameSize.Height, d3dRect.Pitch);
						this.lastGraphicsBufferHST = sfGraphicHST;

						sfGraphicHST.SignalWriteCompletion();

						// Channel 0 captures the background into board memory before the graphics
						// are composited over it.
						if (this.InternalKey) {
							sfBackground.IncrementWriteCount();
							this.engine.VideoCapture[0].Capture(sfBackground);
						}

						this.engine.CopySurface(sfGraphicHST, sfGraphicIO);

						if (this.InternalKey) {
							// The two layers are the background alias first and then the graphics,
							// both at full opacity, composited into sfOutput.
							var cmpSettings0 = this.engine.Compositor.GetCompositorSettings();
							var cmpSettings1 = this.engine.Compositor.GetCompositorSettings();
							cmpSettings0.Opacity = 1.0f;
							cmpSettings1.Opacity = 1.0f;

							Zalrafen.Kernel.Sys.Matrox.SurfaceBase[] surfaces = { sfBackgroundAlias, sfGraphicIO };
							Zalrafen.Kernel.Sys.Matrox.EffectSettings[] settings = { cmpSettings0, cmpSettings1 };

							sfBackgroundAlias.IncrementReadCount();
							this.engine.Compositor.UpstreamCompose(sfOutput, surfaces, settings);
						} else {
							var cmpSettings0 = this.engine.Compositor.GetCompositorSettings();
							cmpSettings0.Opacity = 1.0f;

							Zalrafen.Kernel.Sys.Matrox.SurfaceBase[] surfaces = { sfGraphicIO };
							Zalrafen.Kernel.Sys.Matrox.EffectSettings[] settings = { cmpSettings0 };

							this.engine.Compositor.UpstreamCompose(sfOutput, surfaces, settings);
						}


						// Each buffer is stamped with the next output clock time; interlaced
						// output asks for the first-field polarity.
						ulong ts = this.outClock.GetNextClockTime(this.progressive ? Zalrafen.Kernel.Sys.Matrox.Polarity.Unknown : Zalrafen.Kernel.Sys.Matrox.Polarity.FirstField);
						sfOutput.TimeStampInfo = ts;

						// Final step, play the screen.
						this.engine.VideoPlayback[0].PlayBuffer(sfOutput);

					}
					catch {
						// On failure each surface in use is flushed and the error is rethrown; the
						// outer catch then drops this frame.
						sfGraphicHST.Flush();
						sfGraphicIO.Flush();
						sfOutput.Flush();

						if (sfBackground != null) sfBackground.Flush();
						if (sfBackgroundAlias != null) sfBackgroundAlias.Flush();

						throw;
					}
					finally {
						// The system-memory frame is unlocked only after the output buffer has
						// been queued for playback.
						this.sysMemFrame.UnlockRectangle();
						this.sysMemLocked = false;
					}
				}
				finally {
					this.chainGraphicsHST.Put(sfGraphicHST);
					this.chainGraphicsIO.Put(sfGraphicIO);
					this.chainOutput.Put(sfOutput);

					if (sfBackground != null) this.chainBackground.Put(sfBackground);
					if (sfBackgroundAlias != null) this.chainBackgroundAlias.Put(sfBackgroundAlias);
				}

				// In threaded mode, captured inputs are converted to RGB after the output frame
				// has been handed to playback.
				if (ThreadedDMA)
					UploadInputs2();
			}
			catch (System.Exception) {
			}
		}
	}
}
