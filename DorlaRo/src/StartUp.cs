/*
 * Starts a presentation runtime from the command line. Main sets up logging and parses the
 * arguments into one shared Options object. Under professional features it can close other running
 * copies of the same process, then opens the presentation package and picks a runner from the type
 * of manifest inside it. Runner holds the project, runtime options, renderer and windows; it
 * imports a scene data file, re-imports it whenever the file changes, and closes all its windows
 * together. Main must call Initialize1 before Run, and after Run it disposes the runner, tears
 * down remoting and the auto-imports, and calls Exit.
 */
namespace DorlaRo
{
	using System;
	using System.IO;
	using System.Linq;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Diagnostics;
	using System.Drawing;
	using System.Windows.Forms;
	using Zalrafen.Kernel;
	using Zalrafen.Kernel.IO;
	using Zalrafen.Kernel.Sys;
	using Zalrafen.Kernel.Gfx;
	using Zalrafen.Kernel.CModel;
	using Zalrafen.ImageProc;
	using Zalrafen.License;

	public sealed class StartUp
	{
		/// <summary>
		/// Private, so no code outside the class can create an instance; every member is static.
		/// </summary>
		private StartUp()
		{
		}

		/// <summary>
		/// Shared by ParseArgs and the runner; Main fills it before choosing a runner, and may add
		/// a DataFile found next to the presentation.
		/// </summary>
		private static Options options = new Options();
		/// <summary>
		/// Set only when the manifest type is recognised; if it is still null after that, Main
		/// throws and logs the error.
		/// </summary>
		private static Runner runner;

		/// <summary>
		/// Set true only when broadcast features are on and video out is DVI; it then forces both
		/// manifest kinds to start fullscreen. While it is false under broadcast features,
		/// DirectorRunner.Run loops without calling Show or turning off paint events.
		/// </summary>
		internal static bool NoBroadcastLogWindow = false;

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main(string[] args)
		{
			// Visual styles and text rendering must be set before any window is created, including
			// the message box below.
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			Application.DoEvents();

			// Gets the raw arguments, before VLog takes out its own.
			LicInfo.InitializePresenter(args);

			AutoImport imp = null;
			bool killOthers = false;

			try
			{
				VLog.MaxLevel = VLevel.Debug;
				// The array returned here replaces the original for all later parsing, including
				// ParseArgs.
				args = VLog.ParseArgs(args);
				VLog.Design = false;
				VLog.ParentWindow = null;
				// The second argument is true only when -al is still among the arguments, which is
				// why ParseArgs accepts -al and does nothing with it.
				VLog.SetFileOutput(Path.Combine(Zalrafen.Kernel.IO.IOConstants.ZALRAFEN_APP_DATA_PATH, "presenter.log"), args != null && Array.IndexOf(args, "-al") >= 0);
				VLog.Info(string.Format("Launching {0} as {1}", LicInfo.GetProductString(typeof(StartUp)), LicInfo.OS));

				// ParseArgs throws on an unknown option or on a director file in Express; the
				// catch below logs the error and ends Main.
				killOthers = ParseArgs(args, options);

				if (LicInfo.ProfessionalFeatures)
				{
					// Each pass lists the other processes with the same name, with ".vshost"
					// removed so the debug host counts as this program. The loop ends when none
					// remain or the user declines.
					while (true)
					{
						string processName = Process.GetCurrentProcess().ProcessName;
						processName = processName.Replace(".vshost", "");
						List<Process> instances = new List<Process>();
						instances.AddRange(Process.GetProcessesByName(processName));
						int currentId = Process.GetCurrentProcess().Id;
						// Removes just the entry for this process, so Count is the number of other
						// instances.
						for (int i = 0; i < instances.Count; i++)
						{
							if (instances[i].Id == currentId)
							{
								instances.RemoveAt(i);
								break;
							}
						}

						if (instances.Count == 0) break;

						// Without -kill the user is asked; Cancel, the default button, leaves the
						// other instances running and still continues starting this one.
						if (!killOthers && DialogResult.OK != MessageBox.Show("Another instance of DorlaRo/Runtime is already running!\nDo you want to close it and continue to start this new instance?", "Zalrafen is already running", MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2))
							break;

						// Walks backwards so RemoveAt never shifts an entry not yet visited; an
						// instance whose Kill throws stays in the list.
						for (int i = instances.Count - 1; i >= 0; i--)
						{
							try
							{
								instances[i].Kill();
								instances.RemoveAt(i);
							}
							catch (Exception ex)
							{
								VLog.Error("Presenter", "Error closing DorlaRo/Runtime instance", ex);
							}
						}

						// With -kill, any instance that could not be killed ends this start.
						// Otherwise it waits a second and scans again, so the prompt can repeat
						// while instances survive.
						if (killOthers && instances.Count > 0) return;
						System.Threading.Thread.Sleep(1000);
					}
				}

				// Only a command-line argument ending in "vpr" or ".vzd" sets VprFile.
				if (options.VprFile == null)
				{
					throw new ArgumentException("No Presentation file specified");
				}

				// Checks xml, then xls, then xlsx next to the presentation, so the last one found
				// wins: with show.xml and show.xlsx both present, show.xlsx is used.
				if (options.DataFile == null)
				{
					string test;

					test = Path.ChangeExtension(options.VprFile, "xml");
					if (File.Exists(test)) options.DataFile = test;

					test = Path.ChangeExtension(options.VprFile, "xls");
					if (File.Exists(test)) options.DataFile = test;

					test = Path.ChangeExtension(options.VprFile, "xlsx");
					if (File.Exists(test)) options.DataFile = test;
				}

				if (LicInfo.BroadcastFeatures)
				{
					NoBroadcastLogWindow = false;
					if (MachineConfig.CONFIG.VideoOut.IsDVI)
					{
						NoBroadcastLogWindow = true;
					}
				}

				Stream fs;
				fs = File.OpenRead(options.VprFile);

				ZipCompression.ZFileRead zip;
				// The manifest's type decides the runner; the zip reader goes to the runner for
				// later reads, such as the profile entry.
				BaseManifest man = Zalrafen.Kernel.IO.Persistence.GetManifest(fs, out zip);

				if (man is SingleScenePresentationManifest)
				{
					if (LicInfo.BroadcastFeatures)
					{
						if (NoBroadcastLogWindow)
						{
							((SingleScenePresentationManifest)man).Options.Window.Startup = RuntimeOptions.CFG_Window.StartupMode.Fullscreen;
						}
					}
					runner = new SingleScenePresentationRunner(options.VprFile, (SingleScenePresentationManifest)man, zip, options);
				}

				// Director manifests are run only above Express; in Express such a package leaves
				// runner null and ends in the unknown-manifest exception.
				if (LicInfo.Edition != LicEdition.Express)
				{
					if (man is DirectorManifest)
					{
						if (LicInfo.BroadcastFeatures)
						{
							if (NoBroadcastLogWindow)
							{
								((DirectorManifest)man).Options.Window.Startup = RuntimeOptions.CFG_Window.StartupMode.Fullscreen;
							}
						}
						runner = new DirectorRunner(options.VprFile, (DirectorManifest)man, zip, options);
					}
				}

				if (runner == null)
				{
					throw new Exception(String.Format("Unable to run {0} - unknown Manifest", options.VprFile));
				}

				DDSDecoder.Init();
				// The first AutoImport, over the design path, is created and disposed at once. The
				// second, over the storage path, is kept in imp and disposed after Run.
				if (LicInfo.Edition != LicEdition.Express)
				{
					Zalrafen.Kernel.IO.UriManager uriMan1 = runner.UriManager;
					Zalrafen.Kernel.IO.ZalrafenProjectSchemeManager vsm;
					vsm = uriMan1.SchemeManagers["zalrafen"] as Zalrafen.Kernel.IO.ZalrafenProjectSchemeManager;
					if (vsm != null)
					{
						imp = new AutoImport(uriMan1, runner.ProjectFile.ProjectDesignPath, false);
						imp.Dispose();
						imp = new AutoImport(uriMan1, vsm.FullPath(DataPool.Storage), true);
					}
				}
				// Null means Initialize1 has already shown the error and asked the application to
				// exit.
				Form appForm = runner.Initialize1();
				if (appForm == null) return;
			}
			catch (Exception ex)
			{
				VLog.Error("Presenter", "error starting presentation", ex);
				return;
			}

			try
			{
				// Blocks in the runner's message-and-render loop until its window is gone.
				runner.Run();
			}
			catch (Exception ex)
			{
				VLog.Fatal("Presenter", "unhandled exception", ex);
			}

			runner.Dispose();

			if (LicInfo.Edition > LicEdition.Express)
			{
				VCommonRemoting.Dispose();
				if (imp != null) imp.Dispose();
				if (LicInfo.BroadcastFeatures)
				{
					Zalrafen.Kernel.Sys.Broadcast.BroadcastManager.CloseBoard();
				}
			}

			// Called last because with KillProcessOnExit it ends the process at once.
			runner.Exit();
		}

		/// <summary>Reads the command line's options into options, the files under the names given; true for -kill.</summary>
		internal static bool ParseArgs(string[] args, Options options)
		{
			bool killOthers = false;
			// args must not be null. Each argument is lower-cased only for matching; values are
			// taken from the original string with its casing.
			for (int i = 0; i < args.Length; i++)
			{
				string arg = args[i].ToLower();
				switch (arg)
				{
					// Read by Main for the log file setting; accepted here so it does not count as
					// an unknown option.
					case "-al":
						break;

					case "-n":
						options.AutoUpdateData = false;
						break;

					case "-stats":
						options.Statistics = true;
						break;

					case "-kill":
						killOthers = true;
						break;

					case "-df":
						options.ShowDropFrame = true;
						break;

					// Edition switches are accepted and have no effect on options.
					case "-express":
					case "-professional":
					case "-ple":
					case "-trial":
					case "-broadcast":
						break;

					default:
						// "-default:" is nine characters, so a value must follow. For example
						// "-default:Main/Intro" gives "/Main/Intro". In Express the option falls
						// through to the unknown-option exception.
						if ((arg.StartsWith("-default:") && arg.Length > 9) && LicInfo.Edition > LicEdition.Express)
						{
							options.DirectorDefault = args[i].Substring(9);
							if (!options.DirectorDefault.StartsWith("/")) options.DirectorDefault = "/" + options.DirectorDefault;
							break;
						}
						else if (arg.StartsWith("-"))
						{
							throw new ArgumentException(string.Format("unknown option {0}", arg));
						}
						else
						{
							// Matches "vpr" without a dot, so any name ending in those letters
							// counts. ".vzd" is allowed only above Express, and a later file
							// argument replaces an earlier one.
							if (arg.EndsWith("vpr"))
							{
								options.VprFile = args[i];
								break;
							}
							if (arg.EndsWith(".vzd"))
							{
								if (LicInfo.Edition > LicEdition.Express)
								{
									options.VprFile = args[i];
									break;
								}
								else
								{
									throw new ArgumentException("Express Edition doesn't support Director mode!");
								}
							}
							// Only .xml and .xls are taken here; .xlsx and any other non-option
							// argument are ignored without error.
							if (arg.EndsWith(".xml"))
							{
								options.DataFile = args[i];
								break;
							}
							if (arg.EndsWith(".xls"))
							{
								options.DataFile = args[i];
								break;
							}
							break;
						}
				}
			}
			return killOthers;
		}
	}

	/// <summary>
	/// Base for the runners: it owns the renderer and the possible windows, and its IWatchNotify
	/// side re-imports the data file when it changes.
	/// </summary>
	abstract class Runner : Component, IWatchNotify
	{
		protected ProjectFile projectFile;
		protected RuntimeOptions runtimeOptions;
		protected VRenderer renderer = null;
		protected Options options;

		protected Form appForm = null;
		protected Control winRenderControl = null;
		protected PresenterForm pForm = null;
		protected Zalrafen.Kernel.Gfx.FullscreenRenderControl fsCtrl = null;
		protected Zalrafen.Kernel.Gfx.VirtualFSRenderControl vfsCtrl = null;

		public ProjectFile ProjectFile { get { return projectFile; } }
		public abstract Zalrafen.Kernel.IO.UriManager UriManager { get; }

		public abstract Form Initialize1();

		protected abstract void ToggleFullscreen();

		/// <summary>
		/// Process options are applied as soon as a runner is built, before any window exists.
		/// </summary>
		protected Runner(ProjectFile projectFile, RuntimeOptions runtimeOptions, Options options)
		{
			this.projectFile = projectFile;
			this.runtimeOptions = runtimeOptions;
			this.runtimeOptions.Process.Apply();
			this.options = options;
		}

		/// <summary>
		/// Kills the current process outright when KillProcessOnExit is set; otherwise asks the
		/// message loop to end.
		/// </summary>
		public virtual void Exit()
		{
			if (runtimeOptions.Process.KillProcessOnExit)
				Process.GetCurrentProcess().Kill();
			else
				Application.Exit();
		}

		/// <summary>
		/// The title is the custom title, else the project name, else an edition-based default;
		/// Express adds the product name in front of the first two.
		/// </summary>
		protected virtual void SetFormOptions(Form form)
		{
			form.ShowInTaskbar = runtimeOptions.Window.ShowInTaskBar;
			form.TopMost = runtimeOptions.Window.TopMost;
			form.ControlBox = runtimeOptions.Window.ControlBox;
			if (runtimeOptions.Window.Startup == RuntimeOptions.CFG_Window.StartupMode.Minimized)
				form.WindowState = FormWindowState.Minimized;
			if (runtimeOptions.Window.CustomTitle)
			{
				if (LicInfo.Edition == LicEdition.Express) form.Text = "DorlaRo - " + runtimeOptions.Window.CustomTitleText;
				else form.Text = runtimeOptions.Window.CustomTitleText;
			}
			else if (projectFile.Config.General.Name != null)
			{
				if (LicInfo.Edition == LicEdition.Express) form.Text = "DorlaRo - " + projectFile.Config.General.Name;
				else form.Text = projectFile.Config.General.Name;
			}
			else
			{
				if (LicInfo.Edition == LicEdition.Broadcast) form.Text = "Zalrafen Broadcast Runtime";
				else form.Text = "DorlaRo";
			}
		}

		/// <summary>
		/// Uses the presenter form's location if there is one. Otherwise it briefly shows a 1×1
		/// borderless form to read where Windows places a new window. Any exception leaves
		/// Point.Empty.
		/// </summary>
		protected Point GetStartUpLocation()
		{
			Point FirstLocation = Point.Empty;
			try
			{
				if (pForm != null)
				{
					FirstLocation = pForm.Location;
				}
				else
				{
					Form f = new Form();
					f.Size = new Size(1, 1);
					f.FormBorderStyle = FormBorderStyle.None;
					f.Show();
					FirstLocation = f.Location;
					f.Hide();
					f.Close();
				}
			}
			catch { }
			return FirstLocation;
		}

		public virtual void Run()
		{
		}
		public virtual void Render()
		{
			if (renderer != null) renderer.Render();
		}

		/// <summary>
		/// Kept so the watch callback can import again into the same scenes; watchedData is
		/// non-null only while a watch exists, which is what Dispose checks.
		/// </summary>
		private ISceneHandle[] dataScenes;
		private Uri watchedData;

		/// <summary>
		/// Reads the data file into the externals of the scenes, as the Designer's File > Import Scene Data does;
		/// while AutoUpdateData holds, again each time the file changes (its UriManager's watch, which the renderer drains each frame).
		/// </summary>
		protected void ImportData(ISceneHandle[] scenes)
		{
			// Without a data file nothing is imported or watched.
			if (options.DataFile == null) return;
			dataScenes = scenes;
			ImportData();
			if (!options.AutoUpdateData) return;
			watchedData = new Uri(Path.GetFullPath(options.DataFile));
			UriManager.Watch(watchedData, this, null);
		}

		/// <summary>
		/// Null scenes are skipped. The importer is chosen by extension, ignoring case: .xml uses
		/// the XML importer, anything else the Excel one. Failures are logged and not rethrown, so
		/// a bad file neither stops the presentation nor ends the watch.
		/// </summary>
		private void ImportData()
		{
			try
			{
				foreach (ISceneHandle scene in dataScenes)
				{
					if (scene == null) continue;
					if (options.DataFile.ToLower().EndsWith(".xml"))
						new VSimpleExternalXmlImporter(scene.Scene.CollectExternals()).ImportXml(File.OpenRead(options.DataFile));
					else
					{
						// Passed by reference to the Excel importer; its value is not used
						// afterwards.
						long size = 0;
						new VSimpleExcelImporter(scene.Scene.CollectExternals()).ImportExcel(UriManager, ZalrafenUri.FromPath(Path.GetFullPath(options.DataFile)), ref size);
					}
				}
			}
			catch (Exception ex)
			{
				VLog.Error("Presenter", "Import of the data file " + options.DataFile + " failed", ex);
			}
		}

		/// <summary>
		/// Ignores the change type and re-reads the whole file into the stored scenes.
		/// </summary>
		void IWatchNotify.Notify(object sender, WatcherNotificationType type, object stateObject, Uri changedUri, Uri oldUri)
		{
			ImportData();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && watchedData != null) UriManager.Unwatch(watchedData, this, null);
			base.Dispose(disposing);
		}
		/// <summary>
		/// Shows a modal error box, appending the exception's message when there is one.
		/// </summary>
		public static DialogResult Error(string message, string caption, Exception ex)
		{
			if (ex != null)
			{
				message = String.Format("{0}: {1}", message, ex.Message);
			}
			return MessageBox.Show(message, caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
		}
		protected void vfsCtrl_ToggleFullscreen(object sender, EventArgs e)
		{
			ToggleFullscreen();
		}
		protected void fsCtrl_ToggleFullscreen(object sender, EventArgs e)
		{
			ToggleFullscreen();
		}
		protected void pForm_ToggleFullscreen(object sender, EventArgs e)
		{
			ToggleFullscreen();
		}
		protected void fsCtrl_Closed(object sender, EventArgs e)
		{
			CloseAllWindows();
		}
		protected void vfsCtrl_Closed(object sender, EventArgs e)
		{
			CloseAllWindows();
		}

		protected void appForm_MouseMove(object sender, MouseEventArgs e)
		{
			if (runtimeOptions.Process.ExitOnMouseMove)
			{
				CloseAllWindows();
			}
		}

		protected void appForm_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.KeyCode == Keys.Escape && runtimeOptions.Process.ExitOnEscapeKey)
			{
				CloseAllWindows();
			}
			if (runtimeOptions.Process.ExitOnAnyKey)
			{
				CloseAllWindows();
			}
		}
		/// <summary>
		/// Closing a form raises its Closed event, which calls back here. While the flag is set
		/// those nested calls return after disposing the renderer, and it is cleared at the end so
		/// later calls work.
		/// </summary>
		private bool closedByMe = false;
		protected void CloseAllWindows()
		{
			// With KillProcessOnExit the process ends here, before any window is closed.
			if (runtimeOptions.Process.KillProcessOnExit)
				Exit();

			if (renderer != null) renderer.Dispose();

			if (closedByMe) return;
			closedByMe = true;
			// Each window is closed only if it exists, has a handle and is visible.
			if (appForm != null && appForm.Created && appForm.Visible)
				appForm.Close();

			if (fsCtrl != null && fsCtrl.Created && fsCtrl.Visible)
				fsCtrl.Close();

			if (vfsCtrl != null && vfsCtrl.Created && vfsCtrl.Visible)
				vfsCtrl.Close();

			if (pForm != null && pForm.Created && pForm.Visible)
				pForm.Close();

			closedByMe = false;
		}

		protected void appForm_Closed(object sender, EventArgs e)
		{
			CloseAllWindows();
		}
	}

	/// <summary>
	/// Runs a director manifest: loads the default scene given by -default: into port 0 and renders
	/// it in a loop.
	/// </summary>
	class DirectorRunner : Runner
	{
		private Zalrafen.Kernel.IO.DirectorManifest manifest;
		private Zalrafen.Kernel.IO.ZipCompression.ZFileRead zip;

		public override Zalrafen.Kernel.IO.UriManager UriManager { get { return projectFile.UriManager; } }

		public DirectorRunner(string vprFilename, Zalrafen.Kernel.IO.DirectorManifest manifest, Zalrafen.Kernel.IO.ZipCompression.ZFileRead zip, Options options)
			: base(manifest.ProjectFile, manifest.Options, options)
		{
			if (vprFilename != null) vprFilename = Path.GetFullPath(vprFilename);

			this.manifest = manifest;
			this.zip = zip;

			// load profile
			Zalrafen.Kernel.IO.VBinaryFormatter fZalrafenFormatter = new Zalrafen.Kernel.IO.VBinaryFormatter();
			// The packaged profile entry; any failure to read it leaves prof null.
			IxsaZa.VProfile prof = null;
			try
			{
				prof = fZalrafenFormatter.Deserialize(zip.GetInputStream(zip.GetEntry("Profile"))) as IxsaZa.VProfile;
			}
			catch
			{
			}
			try
			{
				// With a stored ID of Guid.Empty the project's profile is cleared. Any other ID,
				// including USE_INTERNAL, replaces the profile list with the packaged profile when
				// one was read. Exceptions are ignored, keeping the manifest's profile ID.
				IxsaZa.ProfileSettings Settings = IxsaZa.ProfileSettings.Load();
				Guid g = Settings.GetID(vprFilename);
				if (g != IxsaZa.ProfileSettings.USE_INTERNAL)
				{
					if (g == Guid.Empty)
					{
						manifest.ProjectFile.Config.Profile.ProfileID = Guid.Empty;
					}
					else
					{
						if (prof != null)
						{
							IxsaZa.VProfile.PROFILES.Clear();
							IxsaZa.VProfile p = IxsaZa.VProfile.PROFILES.Add(prof);
							manifest.ProjectFile.Config.Profile.ProfileID = p.ID;
						}
					}
				}
				else
				{
					if (prof != null)
					{
						IxsaZa.VProfile.PROFILES.Clear();
						IxsaZa.VProfile p = IxsaZa.VProfile.PROFILES.Add(prof);
						manifest.ProjectFile.Config.Profile.ProfileID = p.ID;
					}
				}
			}
			catch
			{
			}

			projectFile = manifest.ProjectFile;
			// The project resolves against the package's folder; the project scheme manager then
			// creates its folders.
			projectFile.Initialize(Path.GetDirectoryName(Path.GetFullPath(vprFilename)));
			Zalrafen.Kernel.IO.ZalrafenProjectSchemeManager vsm;
			vsm = projectFile.UriManager.SchemeManagers["zalrafen"] as Zalrafen.Kernel.IO.ZalrafenProjectSchemeManager;
			if (vsm != null)
				vsm.CreateFolders();

			// Points the shared remoting state at this project's UriManager.
			VCommonRemoting.UriManager = projectFile.UriManager;
			VCommonRemoting.Runtime = true;

			// Must follow the profile list changes above, because the profile is looked up by the
			// ID they set.
			ActiveProfile.SetProfile(IxsaZa.VProfile.PROFILES[projectFile.Config.Profile.ProfileID], true);
		}

		protected override void Dispose(bool disposing)
		{
			base.Dispose (disposing);
		}

		/// <summary>
		/// Called from Main and again from ToggleFullscreen. It detaches the form handlers first so
		/// they are not attached twice, and reuses controls already created.
		/// </summary>
		public override Form Initialize1()
		{
			if (appForm != null)
			{
				appForm.KeyDown -= new KeyEventHandler(this.appForm_KeyDown);
				appForm.Closed -= new System.EventHandler(this.appForm_Closed);
				appForm.MouseMove -= new MouseEventHandler(appForm_MouseMove);
			}
			try
			{
				if (manifest.Options.Window.Startup == RuntimeOptions.CFG_Window.StartupMode.Fullscreen)
				{
					if (projectFile.Config.DeviceConfig.FullscreenIsVirtual)
					{
						if (vfsCtrl == null)
						{
							vfsCtrl = new Zalrafen.Kernel.Gfx.VirtualFSRenderControl(null, false);
							vfsCtrl.UsePaintEvents = true;
							vfsCtrl.WindowState = FormWindowState.Minimized;
							vfsCtrl.WindowState = FormWindowState.Maximized;
							if (manifest.Options.Window.AllowToggle) vfsCtrl.ToggleFullscreen += new EventHandler(vfsCtrl_ToggleFullscreen);
							SetFormOptions(vfsCtrl);
						}
						appForm = vfsCtrl;
						// Set to Normal, moved to the start-up location, then maximized, so it
						// maximizes on the monitor that holds that point.
						appForm.WindowState = FormWindowState.Normal;
						//Assign fixed starting location
						appForm.Location = GetStartUpLocation();
						appForm.WindowState = FormWindowState.Maximized;
						LicInfo.ApplicationForm = appForm;
					}
					else
					{
						if (fsCtrl == null)
						{
							fsCtrl = new Zalrafen.Kernel.Gfx.FullscreenRenderControl(null, false);
							fsCtrl.UsePaintEvents = true;
							fsCtrl.WindowState = FormWindowState.Minimized;
							fsCtrl.WindowState = FormWindowState.Maximized;
							if (manifest.Options.Window.AllowToggle) fsCtrl.ToggleFullscreen += new EventHandler(fsCtrl_ToggleFullscreen);
							SetFormOptions(fsCtrl);
						}
						appForm = fsCtrl;
						appForm.WindowState = FormWindowState.Normal;
						//Assign fixed starting location
						appForm.Location = GetStartUpLocation();
						appForm.WindowState = FormWindowState.Maximized;
						LicInfo.ApplicationForm = appForm;
					}
				}
				else
				{
					// Windowed mode uses the presenter form and renders into its inner control.
					if (pForm == null)
					{
						pForm = new PresenterForm();
						if (manifest.Options.Window.AllowToggle) pForm.ToggleFullscreen += new EventHandler(pForm_ToggleFullscreen);
						SetFormOptions(pForm);
					}
					appForm = pForm;
					LicInfo.ApplicationForm = appForm;
					winRenderControl = pForm.WinRenderControl;
				}

				System.Drawing.Bitmap b = projectFile.Config.General.Icon as System.Drawing.Bitmap;
				if (b != null)
				{
					appForm.Icon = System.Drawing.Icon.FromHandle(b.GetHicon());

					if (LicInfo.BroadcastFeatures)
					{
						if (appForm is PresenterForm)
						{
							((PresenterForm)appForm).ProjectImage = b;

							// With broadcast features, a minimized start also minimizes the
							// presenter form.
							if (runtimeOptions.Window.Startup == RuntimeOptions.CFG_Window.StartupMode.Minimized)
								((PresenterForm)appForm).WindowState = FormWindowState.Minimized;
						}
					}
				}

				// The renderer and machine manager are created only on the first call; later calls
				// only hand the new controls to the renderer.
				if (renderer == null)
				{
					renderer = new VRenderer(projectFile, appForm, winRenderControl, fsCtrl, vfsCtrl == null ? null : vfsCtrl.GetRenderControl(), true);
					// The machine (mode Player) starts the remoting layers with the renderer and its UriManager.
					MachineManager.Initialize(Zalrafen.Remoting4.MachineMode.Player);
					renderer.UriManager = projectFile.UriManager;
					MachineManager.Local.InitializeRemotingPhase1(renderer);
				}
				else
					renderer.SetControls(appForm, winRenderControl, fsCtrl, vfsCtrl == null ? null : vfsCtrl.GetRenderControl());

				VRenderFlags m_RenFlags = 0;
				if (options.Statistics) m_RenFlags |= VRenderFlags.ShowStats;

				// Broadcast features always render on adapter 0.
				if (LicInfo.BroadcastFeatures) projectFile.Config.DeviceConfig.Adapter = 0; // the primary display

				renderer.Initialize(
					false,
					projectFile.Config.DeviceConfig,
					projectFile.Config.Layout.List.ToArray(),
					manifest.Options.Window.Startup == RuntimeOptions.CFG_Window.StartupMode.Fullscreen, false,
					m_RenFlags, false, false
					);
				if (options.ShowDropFrame) VRenderer.SpecialFlags = VSpecialFlags.ShowDropFrames;

				if (appForm != null)
				{
					appForm.KeyDown += new KeyEventHandler(this.appForm_KeyDown);
					appForm.Closed += new System.EventHandler(this.appForm_Closed);
					appForm.MouseMove += new MouseEventHandler(appForm_MouseMove);
					appForm.KeyPreview = true;
				}

				// An external layout is loaded by its identity and injected as the default layout.
				// On failure it shows the error and asks the app to exit, but still returns the
				// form.
				if (!manifest.IsInternalLayout)
				{
					if (manifest.LayoutIdentity != null)
					{
						try
						{
							Zalrafen.Remoting2.IRemoteScene ls;
							VCommonRemoting2.IRemoteScene.LoadScene(null, manifest.LayoutIdentity, false, out ls, null);
							renderer.RenderLayoutManager.InjectSceneAsDefaultLayout(ls as Zalrafen.Kernel.Sys.ISceneHandle, 0);
						}
						catch (Exception ex)
						{
							Runner.Error("Could not initialize Layout: " + manifest.LayoutIdentity, "Error", ex);
							Application.Exit();
						}
					}
				}
				return appForm;
			}
			catch (Exception ex)
			{
				Runner.Error("Could not initialize Renderer", "Error", ex);
				Application.Exit();
				return null;
			}
		}

		/// <summary>
		/// A failed default-scene load is logged without a popup, and the render loop still runs.
		/// </summary>
		public override void Run()
		{
			try
			{
				try
				{
					VLog.Info("Director", string.Format("Loading Default Scene: {0}", options.DirectorDefault), VPopup.Never);
					Zalrafen.Remoting2.IRemoteScene s;
					VCommonRemoting2.IRemoteScene.LoadScene(null, options.DirectorDefault, false, out s, null);
					VCommonRemoting2.IRemoteScene.SetScene(null, 0, s, 0, null);
					VCommonRemoting2.IRemoteScene.SetPortActive(null, 0, true, 0, null);
					ImportData(new[] { s as ISceneHandle });
				}
				catch (Exception ex)
				{
					VLog.Error("Director", string.Format("Loading Default Scene {0} failed", options.DirectorDefault), ex, VPopup.Never);
				}
				// Broadcast with the log window: loops without calling Show or turning off paint
				// events.
				if (LicInfo.BroadcastFeatures && !StartUp.NoBroadcastLogWindow)
				{
					while (appForm.Created)
					{
						System.Windows.Forms.Application.DoEvents();
						Render();
					}
				}
				else
				{
					// As the presentation runner: the loop renders, so the render controls stop asking for frames on paint.
					if (vfsCtrl != null) vfsCtrl.UsePaintEvents = false;
					if (fsCtrl != null) fsCtrl.UsePaintEvents = false;
					if (pForm != null) pForm.winRenderControl.UsePaintEvents = false;
					appForm.Show();
					// Each pass pumps window messages and draws one frame, until the form's handle
					// is destroyed.
					while (appForm.Created)
					{
						System.Windows.Forms.Application.DoEvents();
						Render();
					}
				}
			}
			catch (Exception ex)
			{
				VLog.Fatal("Director", "unhandled exception", ex);
			}
		}

		/// <summary>
		/// Flips fullscreen and windowed (a minimized start is left unchanged), then rebuilds the
		/// window through Initialize1. Scene events are held off while it does so.
		/// </summary>
		protected override void ToggleFullscreen()
		{
			if (appForm != null) appForm.Hide();
			if (manifest.Options.Window.Startup == RuntimeOptions.CFG_Window.StartupMode.Fullscreen)
			{
				manifest.Options.Window.Startup = RuntimeOptions.CFG_Window.StartupMode.Windowed;
			}
			else if (manifest.Options.Window.Startup == RuntimeOptions.CFG_Window.StartupMode.Windowed)
			{
				manifest.Options.Window.Startup = RuntimeOptions.CFG_Window.StartupMode.Fullscreen;
			}


			if (renderer != null) renderer.RenderLayoutManager.DisableSceneEvents();
			Initialize1().Show();
			if (renderer != null) renderer.RenderLayoutManager.EnableSceneEvents();
		}
	}
}
