/*
 * Boots and runs one render machine. The constructor creates a hidden control on the calling
 * thread and prepares the shader cache. It installs the native engine's log and assertion
 * callbacks, then loads the main, machine and AV configs, falling back to defaults where loading
 * fails. It then builds the video pipe, a license-limited array of MachinePipe objects and the DMX
 * drivers; any failure that reaches its outer handler kills the process. Render setup loading, the
 * file watcher and the reload flag all reapply RSOverride. The Renderer property swaps the active
 * renderer, raises change events and mirrors the project into a video pipe option.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Zalrafen.Basics.Rime;
using Zalrafen.Config;
using Zalrafen.Config.Shaping;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CEF;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.DMX;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Tools;
using Zalrafen.License.Flow;
using Zalrafen.RenderSetup;
using Zalrafen.Text;
using Zalrafen.Utilities;
using Zalrafen.Video;
using HO = Zalrafen.License.Flow.LicDetail;
using Rem = Zalrafen.Remoting4.MachineMode;

namespace Zalrafen.Kernel.Sys
{
	// MM-Internal

	internal sealed partial class MachineManagerInternal : MachineManager, IRunlevel, IInfo
	{
		#region Declarations

		#region Internals

		/// <summary>
		/// Module tag passed to every VLog call in this class.
		/// </summary>
		private static string MODULE = SR.Machine_Module;

		/// <summary>
		/// Created and given a handle on the constructing thread, then passed to the render setup
		/// watcher together with its event handler.
		/// </summary>
		Control syncObject;

		#region Init-Constants

		private ZalrafenConfigFile vcf;
		private AVConfigFile avc;

		/// <summary>
		/// After a successful constructor this is never null: a failed or skipped load is replaced
		/// by MachineConfigFile.CreateDefault().
		/// </summary>
		private MachineConfigFile mcf;
		
		/// <summary>
		/// Set only when LoadRenderSetup returns true, which includes the case of no render setup
		/// name, where it stays null.
		/// </summary>
		private RenderSetupFile customRSF;
		private VRenderSetupXml customRSXML;

		#endregion

		#region Watchers

		private FileSystemWatcher rsfWatcher;

		#endregion

		#region Hardware, AltonaLite and Video

		private AltonaLite altonaLite;

		private MachineHardware hw;
		private VDevice vDevice;

		private wDevice shapingDevice;

		private ClipEngine clipEngine;

		private VideoPipe videoPipe;
		private VideoPipe.StreamInfo r2dStream;
		private VideoPipe.RenderToDiskFileFormat r2dCodec = VideoPipe.RenderToDiskFileFormat.PNG;

		#endregion

		#region Chromium

		private WebCore3 webCore3;

		#endregion

		#region ArtNet

		private IDMXDriver dmxDriver;


		#endregion

		#region project data

		private IDMXInputUniverse projDataUniverse;
		private byte[] projDataLastDMXValues;

		#endregion
		#endregion

		#region Standard

		private IRuntimeRunner rtRunner;

		#endregion

		#region State

		/// <summary>
		/// Managed thread id of whichever thread ran the constructor.
		/// </summary>
		public static int mainThreadId;

		/// <summary>
		/// Non-null only while UpdateLicensedNodes runs; it holds the snapshot that method compares
		/// against after syncing.
		/// </summary>
		private ConcurrentDictionary<HO, int> tempLicensedNodes;

		public bool RequireRenderSetupReload;

		private VRenderer renderer;

		private bool? measuring;
		private long measureStart;
		private ulong measureStartPC;

		public Action<long> OnTick;

		private bool rsProgVisRunning;

		private static Color[] ProgressColors;

		private ulong lastFrameCounter = ulong.MaxValue;
		private int cachedConfID = int.MinValue;

		private int? _IDOverride;
		private string rsOverride;

		private float pixelAspectTemp = 1f;

		/// <summary>
		/// Length is fixed in the constructor from the active pipe count, the license limit and the
		/// mode.
		/// </summary>
		private MachinePipe[] pipes;

		public const string OscMulticastAddress = "225.225.225.1";
		public const int OscMulticastPort = 19299;

		/// <summary>The machine's announcement (VCommonRemoting2.Initialize starts it); stopped with the machine.</summary>
		internal MulticastMachineID machineID;

		private AltonaLite.GpuVendorEnum gpuVendor;

		private bool preview = true;

		private object rendererFlagLock = new object();
		private int reinitRenderer;
		private int reinitRenderSetup;
		private int lockedField;

		private static PerfMon.Token BeginVideoToken;
		private static PerfMon.Token EndVideoToken;

		private int VirtualFrameCounter;

		private OptionManager _options;

		private Dictionary<string, IRawModule> rawModules = new Dictionary<string, IRawModule>();
		private List<IRawModule> rawModulesList = new List<IRawModule>();

		private VideoPipe.StreamInfo originalPipe0Stream;
		private VideoPipe.AudioDelayInfo r2dAudio;
		private Dictionary<VideoPipe.StreamInfo, VideoPipe.StreamState> savedStreamStates;

		private Cinema4dManager cinema4dManager;

		private Zalrafen.Kernel.GPIO.DeviceManager gpioDeviceManager;

		#endregion

		#endregion

		#region P/Invoke

		/// <summary>
		/// Used together with FreeLibrary by CheckDlls to probe whether a native library can be
		/// loaded.
		/// </summary>
		[DllImport("kernel32")]
		public static extern System.IntPtr LoadLibrary(string librayName);

		[DllImport("kernel32")]
		public static extern bool FreeLibrary(System.IntPtr hmodule);

		#endregion

		#region API

		internal VideoPipe VideoPipe => videoPipe;

		internal IDMXDriver DMXDriver => dmxDriver;

		internal void SetRunner(IRuntimeRunner rtRunner)
		{
			this.rtRunner = rtRunner;
		}

		internal void SwitchProject(string filenameOrGuid)
		{
			// SetRunner must have been called first; otherwise this throws instead of switching.
			if (rtRunner == null) throw new InvalidOperationException(SR.E20078);
			this.rtRunner.SwitchProject(filenameOrGuid);
		}		

		#endregion

		#region Constructor

		#region Static Ctor

		/// <summary>
		/// Runs once per process: fills the progress colour table, creates the two PerfMon tokens
		/// and routes every VBinaryFormatter upgrade through VBINUpgrade.Upgrade.
		/// </summary>
		static MachineManagerInternal()
		{
			ProgressColors = new Color[]
			{
				Color.FromArgb(255, 173, 91),
				Color.FromArgb(63, 63, 63),
				Color.FromArgb(139, 73, 28),
				Color.FromArgb(255, 0, 0),
				Color.FromArgb(255, 128, 0),
				Color.FromArgb(255, 255, 0),
				Color.FromArgb(0, 128, 0),
				Color.FromArgb(0, 0, 255),
				Color.FromArgb(255, 0, 255),
				Color.FromArgb(128, 128, 128),
				Color.FromArgb(255, 255, 255)
			};

			BeginVideoToken = new PerfMon.Token("!BeginVideo", 0xff4040c0);
			EndVideoToken = new PerfMon.Token("!EndVideo", 0xff4040c0);

			VBinaryFormatter.UpgradeHandler = (info, strm) => VBINUpgrade.Upgrade(info, strm);
		}

		#endregion

		#region Live/Design

		internal MachineManagerInternal(Rem mode)
			: base(mode)
		{
			// Both registrations happen before the try block, so they stay in place even if
			// initialisation later kills the process.
			IInfoExtensions.RegisterMe<MachineManagerInternal>(this);

			Runlevels.Register(this);

			try
			{
				// Create syncObject to make UI-Invokes sane
				syncObject = new Control();
				// Forcing handle creation here binds the control to this thread, so invokes
				// through it run on the constructing thread.
				syncObject.CreateControl();

				mainThreadId = Thread.CurrentThread.ManagedThreadId;

				ConfigValidationIssue issue;

				try
				{
					// With this constant false the delete branch never runs; an existing shader
					// cache is kept and only a missing directory is created.
					const bool inc = false;

					var shaderCache = IOConstants.SHADERS;
					if (inc && Directory.Exists(shaderCache)) Directory.Delete(shaderCache, true);
					if (!Directory.Exists(shaderCache)) Directory.CreateDirectory(shaderCache);
					EngineApi.SetConfigValue(EngineApi.ConfigKey.CacheDir, Path.Combine(shaderCache, "shaders.db"));
					EngineApi.SetConfigValue(EngineApi.ConfigKey.CacheDirDX11, Path.Combine(shaderCache, "shaders_dx11.db"));
				}
				catch { }

				// Create Default - Exceptions are fine here
				altonaLite = new AltonaLite(x =>
				{
					// Log, do not throw!

					var split = x.Split('\t');
					// Native log lines are tab-separated: field 0 is a Guid, field 1 a severity
					// letter, field 2 the source and field 4 the text; a source starting with
					// "ffmpeg" in any case sets this flag.
					var ffmpeg = (split[2] != null) && (split[2].Length > 0) && split[2].ToLower().StartsWith("ffmpeg");
					try
					{
						// d, i and w map to debug, info and warning, with ffmpeg lines diverted to
						// DebugFFmpeg; e logs an error without a popup and p with one. An unknown
						// letter throws into the empty catch, so that line is dropped.
						switch (split[1][0])
						{
							case 'd':
								if (ffmpeg) VLog.DebugFFmpeg(new Guid(split[0]), split[2], split[4]);
								else VLog.Debug(new Guid(split[0]), split[2], split[4]);
								break;

							case 'i':
								if (ffmpeg) VLog.DebugFFmpeg(new Guid(split[0]), "ffmpeg_info", split[4]);
								else VLog.Info(new Guid(split[0]), split[2], split[4], VPopup.Never);
								break;

							case 'w':
								if (ffmpeg) VLog.DebugFFmpeg(new Guid(split[0]), "ffmpeg_warning", split[4]);
								else VLog.Warning(new Guid(split[0]), split[2], split[4], VPopup.Never);
								break;

							case 'e':
								VLog.Error(new Guid(split[0]), split[2], split[4], VPopup.Never);
								break;

							case 'p':
								VLog.Error(new Guid(split[0]), split[2], split[4], VPopup.Always);
								break;

							default:
								throw new ArgumentException("unknown severity");
						}
					}
					catch { }

				}, x =>
				{
					// A native assertion is reported as a terminating unhandled exception and then
					// the process is killed.
					VRenderer.UnhandledException(this, new UnhandledExceptionEventArgs(new AltonaException("AltonaLite.Assertion : " + x), true));
					System.Diagnostics.Process.GetCurrentProcess().Kill();
				});

				AltonaLite.SetZalrafenMode((int)mode);

				// Initialize Perfmon
				PerfMon.Init();

				clipEngine = new ClipEngine();
				// Every OnTick invocation now also advances the clip engine.
				OnTick += clipEngine.Tick;

				// Configure video settings
				videoPipe = new VideoPipe(false, (mode == Rem.Design), null);
				hw = MachineHardware.GetLocalHardware(false, false);

				vcf = ZalrafenConfigFile.LoadPersistent;

				// A non-null issue is fatal: the ValidationException reaches the outer handler,
				// which kills the process without the fatal log.
				issue = LogConfigValidationIssues(vcf.Validate(Mode, hw, videoPipe));
				if (issue != null) throw new ValidationException(issue.Message);

				// Setting Net-Config
				NetworkConfigFile.LoadAndSetConfig(ConfigUris.NetCfg);

				// Machinecfg
				try
				{
					// The name stored in the main config is loaded first; in testing mode a
					// full-path file replaces it. Any failure in either step is logged, leaves mcf
					// null and falls through to the default.
					if (!string.IsNullOrWhiteSpace(vcf.MachineConfig))
						mcf = MachineConfigFile.Load(vcf.MachineConfig);

					if (UserStartupOptions.Testing && !string.IsNullOrWhiteSpace(UserStartupOptions.FIT_MachineConfigFile))
					{
						try
						{
							mcf = MachineConfigFile.LoadFromFullPath(UserStartupOptions.FIT_MachineConfigFile);
						}
						catch (Exception ex)
						{
							throw new Exception(string.Format("Could not load MachineConfig file specified for Intergration Testing: {0}", UserStartupOptions.FIT_MachineConfigFile), ex);
						}
					}
				}
				catch (Exception ex)
				{
					VLog.Error(MODULE, "Failed to load active Machine Config", ex, VPopup.Never);
					mcf = null;
				}

				if (mcf == null)
				{
					VLog.Warning(MODULE, "Creating default Machine Config", VPopup.Never);

					mcf = MachineConfigFile.CreateDefault();
				}

				// AVCfg
				try
				{
					// Same pattern as the machine config, except that falling back to the default
					// is not logged.
					if (vcf.AVConfig != null)
						avc = AVConfigFile.Load(vcf.AVConfig);

					if (UserStartupOptions.Testing && !string.IsNullOrWhiteSpace(UserStartupOptions.FIT_AVConfigFile))
					{
						try
						{
							avc = AVConfigFile.LoadFromFullPath(UserStartupOptions.FIT_AVConfigFile);
						}
						catch (Exception ex)
						{
							throw new Exception(string.Format("Could not load AVConfig file specified for Intergration Testing: {0}", UserStartupOptions.FIT_AVConfigFile), ex);
						}
					}
				}
				catch (Exception ex)
				{
					VLog.Error(MODULE, "Failed to load active AV Config", ex, VPopup.Never);
					avc = null;
				}

				if (avc == null)
				{
					avc = AVConfigFile.CreateDefault();
				}

				// RenderSetup
				rsfWatcher = RenderSetupFile.CreateWatcher(syncObject, rsf_watcher_event);

				// Load Render-Setup
				if (LoadRenderSetup(out var rsf, out var rsXml, false))
				{
					customRSF = rsf;
					customRSXML = rsXml;
				}

				// The pipe is initialised before the machine config is validated, because that
				// validation receives the pipe.
				videoPipe.Initialize(hw);

				issue = LogConfigValidationIssues(mcf.Validate(Mode, hw, videoPipe));
				if (issue != null) throw new ValidationException(issue.Message);

				#region Port Limiting

				// A licensed value of 0 becomes 1 and any negative value becomes 4; for example -1
				// gives a limit of 4, while 3 stays 3.
				var licPortLimit = HO.PipeLimit.GetLicValues().Licensed;
				if (licPortLimit == 0) licPortLimit = 1;
				else if (licPortLimit < 0) licPortLimit = 4;

				#endregion

				try
				{
					// The AV XML must yield at least one non-null output, and design mode rejects
					// a render-to-disk first output; either exception sends control to the default
					// fallback below.
					if (avc.XML != null)
					{
						var vidIss = videoPipe.FromXML(avc.XML);

						// Check
						if (videoPipe.VideoOutputStreams.Count(s => !s.IsOutputNull) == 0)
						{
							throw new InvalidOperationException(SR.E20081);
						}

						if ((mode == Rem.Design) && (videoPipe.VideoOutputStreams.Count > 1))
							VLog.Info(MODULE, SR.E20082, VPopup.DesignOnly);

						if ((mode == Rem.Design) && videoPipe.VideoOutputStreams[0].IsOutputR2D)
						{
							throw new InvalidOperationException(SR.R20083);
						}

						issue = LogConfigValidationIssues(vidIss);
					}
					else
					{
						// Without AV XML the default depends on the startup option: NRCS gets a
						// shared surface with 1, Director one with 2, otherwise DirectX.
						IList<ConfigValidationIssue> issues;
						if (UserStartupOptions.ForNRCS)
						{
							VLog.Info(MODULE, SR.E20083);
							issues = videoPipe.CreateDefaultSharedSurface(1);
						}
						else if (UserStartupOptions.ForDirector)
						{
							VLog.Info(MODULE, SR.E20084);
							issues = videoPipe.CreateDefaultSharedSurface(2);
						}
						else
						{
							VLog.Info(MODULE, SR.E20085);
							issues = videoPipe.CreateDefaultDirectX();
						}
						issue = LogConfigValidationIssues(issues);
					}
				}
				catch (Exception ex)
				{
					// Any exception from the XML path discards the pipe and builds a fresh one,
					// this time constructed with the hardware, with the same defaults.
					VLog.Error(MODULE, ex.Message, ex, VPopup.Always);

					// Re-Initialize
					videoPipe.Dispose();
					videoPipe = new VideoPipe(false, (mode == Rem.Design), hw);

					// Do Default - allow crashes here, things are getting bad.
					IList<ConfigValidationIssue> issues;
					if (UserStartupOptions.ForNRCS)
					{
						VLog.Info(MODULE, "Using default NRCS Shared Surface AV Config");
						issues = videoPipe.CreateDefaultSharedSurface(1);
					}
					else if (UserStartupOptions.ForDirector)
					{
						VLog.Info(MODULE, "Using default Shared Surface AV Config");
						issues = videoPipe.CreateDefaultSharedSurface(2);
					}
					else
					{
						VLog.Info(MODULE, "Using default DirectX AV Config");
						issues = videoPipe.CreateDefaultDirectX();
					}
					issue = LogConfigValidationIssues(issues);
				}

				// Whichever branch ran, its first reported issue aborts startup here.
				if (issue != null) throw new ValidationException(issue.Message);

				videoPipe.FindTrackingStream();
				videoPipe.DisableUnusedAudio();
				videoPipe.SettingChanged += videoPipe_SettingChanged;

				// using iteration - it's used so rarely
				foreach (var vs in videoPipe.Streams)
				{
					if (vs.Master.Vendor == VideoPipe.VendorIdEnum.VirtualDeviceR2D)
					{
						r2dStream = vs;
						break;
					}
				}

				// Use only some of all pipes - Port Limit from License...

				var pipeCount = videoPipe.ActivePipes;

				// Port-Limit
				if (HO.PipeLimit.ShouldStopWorking(pipeCount))
					pipeCount = System.Math.Min(videoPipe.ActivePipes, licPortLimit);

				// Design Mode uses a single pipe
				if (mode == Rem.Design) pipeCount = 1;

				// Init
				var pipes = new MachinePipe[pipeCount];
				// Each MachinePipe gets its index and has its video output fetched once at
				// creation.
				for (int i = 0; i < pipes.Length; i++)
				{
					pipes[i] = new MachinePipe(this, i);
					pipes[i].GetVideoOut();
				}
				this.pipes = pipes;

				// Frame-Lock-Check
				if (GroupID > 0)
				{
					if (!this.UpdateIsWorking(HO.Cluster))
					{
						VLog.Warning(MODULE, "Cluster Clock synchronization disabled - missing Cluster License", VPopup.Never);
						if (pipes[0].GetVideoOut().DirectX_FrameLock)
						{
							VLog.Error(MODULE, "Swap Sync disabled - missing Cluster License", VPopup.Never);
						}
					}
				}

				/******************************************************************************/
				// LibRime Init
				LIBRIME.Initialize();

				// LibOpenCC Init
				LibOpenCC.Initialize();
				/******************************************************************************/

				UpdateRenderSetupMode();

				// Director -> default Nullrenderer-Setup
				if ((Mode == Rem.Design) && (customRSF != null) && (ID != 0))
				{
					IDOverride = 0;
				}

				#region Option-Set

				#region Special-Options

				_options = new OptionManager(this);

				// Each board setting with option code 26 gets an observable collection stored
				// under "<KeyCode>_SourceList" and a polling loop that keeps it in sync.
				foreach (var b in videoPipe.Boards.Values)
				{
					foreach (var s in b.Settings)
					{
						var o = (VideoPipe.Option)(object)s;
						switch (o.Opt)
						{
							case 26: // source list
								{
									var obslist =
										new System.Collections.ObjectModel.ObservableCollection<string>();
									_options.Special[b.KeyCode + "_SourceList"] = obslist;

									// Every 3 seconds until disposal, reads the string option and,
									// when it differs from the last seen value, splits it on
									// newlines, sorts it and merges it into the collection.
									async Task hold_direct_orbit_delete()
									{
										var opt = o as VideoPipe.OptionString;
										string lastvalue = null;
										while (!disposed)
										{
											try
											{
												var val = opt.Value;
												if (val != lastvalue)
												{
													var list = (string.IsNullOrEmpty(val) ? new string[0] : val.Split('\n'));
													Array.Sort(list);

													int ilist = 0, iobslist = 0;
													// Two-pointer merge over sorted sequences: a smaller
													// new item is inserted, a smaller existing item is
													// removed, and equal items are kept. For example,
													// existing [A,C] and new [A,B] keep A, insert B
													// before C, then remove the leftover C, giving
													// [A,B].
													while (ilist < list.Length || iobslist < obslist.Count)
													{
														bool add = false, remove = false;
														if (ilist == list.Length) remove = true;
														else if (iobslist == obslist.Count) add = true;
														else
														{
															var cmp = String.Compare(list[ilist], obslist[iobslist]);
															if (cmp < 0) add = true;
															else if (cmp > 0) remove = true;
														}

														if (remove) obslist.RemoveAt(iobslist);
														else
														{
															if (add) obslist.Insert(iobslist, list[ilist]);
															ilist++;
															iobslist++;
														}
													}

													lastvalue = val;
												}
											}
											catch { }

											// Errors during a poll are swallowed, so the loop
											// keeps running until disposal.
											await Task.Delay(3000);
										}
									}
									// The task is not awaited; the first poll runs synchronously
									// inside the constructor, and later polls resume after each
									// delay.
									hold_direct_orbit_delete().ConfigureAwait(true);
								}
								break;
						}
					}
				}

				#endregion

				#endregion

				#region CIO (Cinema4dManager)
				// The Cinema 4D manager is only created in design mode.
				if (Mode == Rem.Design)
				{
					InitializeCinema4dManager();
				}
				#endregion

				#region RAW modules
				InitializeRawModules();
				#endregion

				#region GPIO

				InitializeGPIO();

				#endregion

				#region DMX

				{
					// dmxDriver is always the aggregator, even when no driver is added; each
					// driver is added only if its Init succeeds and is disposed otherwise.
					var agg = new DMXAggregator();
					dmxDriver = agg;

					// add ArtNet if configured
					if (mcf?.DMX?.ArtNet?.Enabled ?? false)
					{
						var artNet = new ArtNetDriver();
						if (artNet.Init(mcf.DMX.ArtNet))
							agg.Add(artNet);
						else artNet.Dispose();
					}

					// add sACN if configured
					if (mcf?.DMX?.sACN?.Enabled ?? false)
					{
						var sACN = new sACNDriver();
						if (sACN.Init(mcf.DMX.sACN))
							agg.Add(sACN);
						else
							sACN.Dispose();
					}

					// set up the project data universe
					if (mcf.DMX?.General?.ReceiveProjectData ?? false)
					{
						var n = dmxDriver.GetInputUniverseCount();
						if ((mcf.DMX.General.ProjectDataUniverse >= 0) && (mcf.DMX.General.ProjectDataUniverse < n))
						{
							projDataUniverse = dmxDriver.GetInputUniverse(mcf.DMX.General.ProjectDataUniverse);
							VLog.Info(MODULE, $"Receiving project data from DMX universe \"{projDataUniverse}\"");
						}
					}
				}

				#endregion
			}
			catch (ValidationException)
			{
				// Validation failures kill the process without the fatal log written for other
				// exceptions.
				System.Diagnostics.Process.GetCurrentProcess().Kill();
			}
			catch (Exception ex)
			{
				VLog.Fatal(MODULE, "Failed to initialize Machine. Zalrafen must exit.", ex, VPopup.Always);
				System.Diagnostics.Process.GetCurrentProcess().Kill();
			}
		}

		/// <summary>
		/// Stores the node snapshot, updates the not-exceeded state of both network node licenses
		/// and waits for sync. The process is killed if the field was replaced by another
		/// dictionary in the meantime.
		/// </summary>
		internal void UpdateLicensedNodes()
		{
			var n = SceneUserBase.MMCallback(this);
			tempLicensedNodes = n;

			foreach (var d in new[] { HO.NetNodePrj, HO.NetNodeShd })
				this.UpdateIsNotExceeded(d);

			this.WaitForSync();

			//intentionally recheck after Sync.
			if (n != tempLicensedNodes) Process.GetCurrentProcess().Kill();
			tempLicensedNodes = null;
		}

		/// <summary>
		/// Creates the Chromium core only on the first call; later calls keep the existing
		/// instance.
		/// </summary>
		public override void InitChromium()
		{
			if (webCore3 == null)
			{
				webCore3 = new WebCore3();
			}
		}

		#endregion

		#endregion

		#region Infrastructure

		#region messaging
		/// <summary>
		/// Matches the changed file name, and on a rename the old name too, against RS without
		/// extension and case-insensitively, then reapplies the current override so the file is
		/// reloaded.
		/// </summary>
		private void rsf_watcher_event(object s, FileSystemEventArgs e)
		{
			var name = System.IO.Path.GetFileNameWithoutExtension(e.Name);

			var name2 = e is RenamedEventArgs ? System.IO.Path.GetFileNameWithoutExtension(((RenamedEventArgs)e).OldName) : null;
			// If this rsf was loaded : Do simple Override
			if (string.Equals(name, RS, StringComparison.InvariantCultureIgnoreCase) || string.Equals(name2, RS, StringComparison.InvariantCultureIgnoreCase))
			{
				SetRSOverride(RSOverride, false, false);
			}
		}

		/// <summary>
		/// The flag is cleared only after SetRSOverride returns, so an exception leaves the reload
		/// pending for the next call.
		/// </summary>
		public void ReloadRenderSetupIfRequired()
		{
			if (RequireRenderSetupReload)
			{
				SetRSOverride(RSOverride, false, false);
				RequireRenderSetupReload = false;
			}
		}

		#endregion

		#region Load Render Setup

		/// <summary>
		/// Returns true when no name is set (rsf null) or when the setup has content. It returns
		/// false for an empty setup or any load exception, which also resets RSOverride to an empty
		/// string. The XML companion is optional: its errors are ignored, it is skipped on the
		/// full-path branch, and full paths are used only in testing mode.
		/// </summary>
		private bool LoadRenderSetup(out RenderSetupFile rsf, out VRenderSetupXml rsXml, bool fullPath = false)
		{
			rsXml = null;

			try
			{
				if (!UserStartupOptions.Testing || !fullPath)
				{
					if (!string.IsNullOrWhiteSpace(RS))
					{
						rsf = RenderSetupFile.Load(RS);
						try
						{
							var rsPath = ConfigIO<RenderSetupFile>.Fullpath(RS);
							rsXml = VRenderSetupXml.ReadRenderSetup(rsPath);
							rsXml?.Setup?.FullValidation();
						}
						catch (Exception)
						{
							// Ignore
						}
					}
					else rsf = null;
				}
				else rsf = !string.IsNullOrWhiteSpace(RS) ? RenderSetupFile.LoadFromFullPath(RS) : null;

				// After this line a returned setup always has a non-null Shaping document.
				if (rsf != null && rsf.Shaping == null) rsf.Shaping = new wDocument();

				if (rsf == null || rsf.Setup != null) return true;

				VLog.Error(MODULE, string.Format("RenderSetup {0} is empty and cannot be loaded", RS), VPopup.DesignOnly);
				rsf = null;
				return false;
			}
			catch (Exception e)
			{
				VLog.Error(MODULE, "Failed to load RenderSetup", e, VPopup.DesignOnly);

				RSOverride = ""; // Set FileName of RenderSetup to empty when loading fails
				rsf = null;
				return false;
			}
		}

		/// <summary>
		/// For every pipe, ID 0 gives Null. Otherwise a positive IDOverride gives Custom, a zero or
		/// negative IDOverride gives Designer, and no override gives Custom; for example, the
		/// IDOverride of 0 set in design mode selects Designer.
		/// </summary>
		private void UpdateRenderSetupMode()
		{
			for (int i = 0; i < PipeCount; i++)
			{
				if (ID == 0)
					this[i].RenderSetupMode = VRenderSetupMode.Null;
				else if (IDOverride.HasValue)
				{
					var ro = IDOverride.Value;
					if (ro > 0)
						this[i].RenderSetupMode = VRenderSetupMode.Custom;
					else
						this[i].RenderSetupMode = VRenderSetupMode.Designer;
				}
				else
					this[i].RenderSetupMode = VRenderSetupMode.Custom;
			}
		}

		/// <summary>
		/// Reads whitespace-separated tokens from dllfiles.txt. The markers "both:", "x86:" and
		/// "x64:" select which process bitness the following names apply to, and pointer size 8
		/// means x64. Each matching name is loaded and freed again; the first failure logs a fatal
		/// message and stops the scan.
		/// </summary>
		public void CheckDlls()
		{
			string currentDir = Directory.GetCurrentDirectory();
			string missingDll = "";

			if (!File.Exists("dllfiles.txt"))
			{
				VLog.Fatal(MODULE, "file 'dllfiles.txt' is missing", VPopup.Always);
				return;
			}

			var dlls = File.ReadAllText("dllfiles.txt");
			char[] splitChars = new char[] { ' ', '\t', '\n', '\r' };
			string[] listDlls = dlls.Split(splitChars);

			bool test_x64 = true;
			bool test_x86 = true;

			var hdl = System.Runtime.InteropServices.Marshal.SizeOf(IntPtr.Zero);

			foreach (string dll in listDlls)
			{
				if (dll == "both:")
				{
					test_x64 = true;
					test_x86 = true;
				}
				else
				{
					if (dll == "x86:")
					{
						test_x64 = false;
						test_x86 = true;
					}
					else
					{
						if (dll == "x64:")
						{
							test_x64 = true;
							test_x86 = false;
						}
						else
						{
							// Empty tokens from consecutive separators, such as a CR LF pair, are
							// skipped.
							if (dll.Length > 0)
							{
								// For example, in a 64-bit process, names after "x86:" are skipped
								// until a "both:" or "x64:" marker appears.
								if ((hdl == 8 & test_x64) || (hdl == 4 & test_x86))
								{
									VLog.Info(MODULE, string.Format("testing for dynamic link library '{0}'", dll));
									IntPtr library = (IntPtr)0;
									library = LoadLibrary(dll);
									if (library == (IntPtr)0)
									{
										missingDll = dll;
										VLog.Fatal(MODULE, string.Format("dynamic link library '{0}' is missing", dll), VPopup.Always);
										return;
									}
									else FreeLibrary(library);
								}
							}
						}
					}
				}
			}
		}

		#endregion

		#region Renderer

		/// <summary>
		/// Assigning the same reference does nothing. Otherwise the old Disposed handler is
		/// removed, RendererChanging is raised, the new renderer is stored and hooked, the
		/// ProjectName option is updated and RendererChanged is raised; exceptions from either
		/// event are swallowed.
		/// </summary>
		public VRenderer Renderer
		{
			get => renderer;
			set
			{
				if (!ReferenceEquals(renderer, value))
				{
					if (renderer != null) renderer.Disposed -= renderer_Disposed;

					try
					{
						RendererChanging?.Invoke(this, EventArgs.Empty);
					}
					catch (Exception) { }

					renderer = value;

					if (renderer != null) renderer.Disposed += renderer_Disposed;

					VideoPipe.OptionString projectName = null;
					if (videoPipe != null && videoPipe.SettingsByName.ContainsKey("ProjectName"))
						projectName = videoPipe.SettingsByName["ProjectName"] as VideoPipe.OptionString;

					if (projectName != null)
						projectName.Value = Renderer?.ProjectFile?.ProjectDesignPath ?? Renderer?.ProjectFile?.ID.ToString() ?? "<None>";

					try
					{
						RendererChanged?.Invoke(this, EventArgs.Empty);
					}
					catch (Exception) { }
				}
			}
		}

		public event EventHandler RendererChanging;
		public event EventHandler RendererChanged;

		/// <summary>
		/// Returns null for a null resource, a missing or disposed renderer, or any exception from
		/// GetIcon.
		/// </summary>
		public override Image GetIcon(VResource resource)
		{
			try
			{
				if (resource != null && renderer != null && !renderer.IsDisposed)
					return resource.GetIcon(renderer);
			}
			catch (Exception) { }

			return null;
		}

		/// <summary>
		/// Going through the property means a disposed renderer unhooks itself and both change
		/// events still fire.
		/// </summary>
		private void renderer_Disposed(object sender, EventArgs e)
		{
			Renderer = null;
		}

		#endregion

		#endregion
	}
}
