/*
 * Runs a single-scene presentation behind a splash screen. The constructor reads the splash
 * package from an embedded resource and the presentation package from the given zip, Initialize1
 * builds the window and renderer, and Run shows the splash and drives the render loop. Run
 * validates the splash scene and advances its ANIM component, and ANIM's Presented handler starts
 * Initialize3 on a worker. Initialize3 queues load and validate commands and polls their progress
 * into the splash PROGRESS component. CB ends that call, waits out any minimum splash time and
 * advances ANIM again, and ANIM's EndReached handler hands the loaded scene handles to the layout
 * manager and disposes the splash. Load errors reported through IAsyncHandler.ASyncError are
 * shared with the polling loop under a lock on loadCommands.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Animation;
using Zalrafen.Basics;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO.ZipCompression;
using IxsaZa;
using Zalrafen.License;

namespace DorlaRo
{
    /// <summary>
    /// Implements IAsyncHandler so the load and validate commands queued in Initialize3 report back
    /// to this object.
    /// </summary>
    class SingleScenePresentationRunner : Runner, Zalrafen.Remoting2.IAsyncHandler
    {
        SingleScenePresentationManifest manifest;

        /// <summary>
        /// Presentation package; Initialize3 reads its RawScene entry when the manifest lists no
        /// URIs.
        /// </summary>
        ZFileRead sceneZip;
        /// <summary>
        /// Splash package, opened from an embedded resource that is chosen by license edition.
        /// </summary>
        ZFileRead splashZip;
        SingleScenePresentationManifest splashManifest;
        ProjectFile splashProjectFile;
        VScene splashScene;
        /// <summary>
        /// Splash components looked up by name in the constructor: ANIM's events drive loading and
        /// the final scene switch, and PROGRESS shows load progress as 0-100.
        /// </summary>
        Zalrafen.Kernel.Animation.IAnimation splashANIM;
        Zalrafen.ImageProc.ImageLoader splashIMAGE;
        Zalrafen.Basics.Clipping splashProgress;
        /// <summary>
        /// Set when ANIM reports Presented; CB measures load time from here to enforce the Standard
        /// edition's minimum splash time.
        /// </summary>
        DateTime loadStarted;

        /// <summary>
        /// Resolves through the presentation project, even while Run briefly points the renderer at
        /// the splash project's UriManager.
        /// </summary>
        public override Zalrafen.Kernel.IO.UriManager UriManager
        {
            get { return projectFile.UriManager; }
        }

        PresentationSceneUser presentationSceneUser;
        /// <summary>
        /// One handle per manifest URI (null for a null URI), or a single handle for the legacy
        /// RawScene entry.
        /// </summary>
        ISceneHandle[] sceneHandles;
        /// <summary>
        /// IDs of queued load commands. ASyncError records errors only for these IDs, and the list
        /// doubles as the lock object shared with the Initialize3 polling loop.
        /// </summary>
        List<UInt32> loadCommands = new List<UInt32>();

        public SingleScenePresentationRunner(String vprFilename,
            SingleScenePresentationManifest manifest, ZFileRead zip, Options options) : base(manifest.ProjectFile, manifest.Options, options)
        {
            try
            {
                // Made absolute so the ProfileSettings lookup and the project base directory below
                // work from the same path whatever the working directory is.
                if (vprFilename != null)
                {
                    vprFilename = System.IO.Path.GetFullPath(vprFilename);
                }

                this.manifest = manifest;
                this.sceneZip = zip;
                VBinaryFormatter bf = new VBinaryFormatter();

                // The Standard edition gets a different embedded splash package; GetManifest also
                // hands back the open zip through splashZip.
                if (LicInfo.Edition == LicEdition.Standard)
                    this.splashManifest = (SingleScenePresentationManifest)Persistence.GetManifest(typeof(StartUp).Assembly.GetManifestResourceStream("vsplash.vpr"), out this.splashZip);
                else
                    this.splashManifest = (SingleScenePresentationManifest)Persistence.GetManifest(typeof(StartUp).Assembly.GetManifestResourceStream("vsplash_pro.vpr"), out this.splashZip);

                var uris = (UriCollection)bf.Deserialize(splashZip.GetInputStream(splashZip.GetEntry("UriList")));
                this.splashProjectFile = this.splashManifest.ProjectFile;
                // Splash resources resolve relative to the application's startup folder.
                this.splashProjectFile.Initialize(Application.StartupPath, uris, splashZip);


                // The SPLASH context is seen only while the splash scene deserializes. It is reset
                // right after so the presentation's UriList and Profile deserialize with a default
                // context.
                bf.Context = new System.Runtime.Serialization.StreamingContext(System.Runtime.Serialization.StreamingContextStates.Persistence, "SPLASH");
                this.splashScene = (VScene)bf.Deserialize(splashZip.GetInputStream(splashZip.GetEntry("RawScene")));
                bf.Context = new System.Runtime.Serialization.StreamingContext();

                // The as casts yield null for a missing or mistyped component. ANIM is used
                // immediately, so the splash package must contain it.
                this.splashANIM = this.splashScene.Components["ANIM"] as Zalrafen.Kernel.Animation.IAnimation;
                this.splashANIM.Presented += new EventHandler(splashANIM_Presented);
                this.splashANIM.EndReached += new EventHandler(splashANIM_EndReached);

                this.splashIMAGE = this.splashScene.Components["IMAGE"] as Zalrafen.ImageProc.ImageLoader;
                this.splashProgress = this.splashScene.Components["PROGRESS"] as Zalrafen.Basics.Clipping;

                uris = (UriCollection)bf.Deserialize(zip.GetInputStream(zip.GetEntry("UriList")));

                // The embedded profile is optional: a missing or unreadable Profile entry leaves
                // vProfile null.
                VProfile vProfile = null;
                try
                {
                    vProfile = bf.Deserialize(zip.GetInputStream(zip.GetEntry("Profile"))) as VProfile;
                }
                catch { }

                // The stored setting for this file picks the profile. Guid.Empty clears the
                // project's profile ID. USE_INTERNAL, or any other stored ID, makes the embedded
                // profile (when there is one) the only entry in PROFILES and points the project at
                // it. Any failure here keeps the profile ID from the manifest.
                try
                {
                    var PSettings = ProfileSettings.Load();
                    var id = PSettings.GetID(vprFilename);
                    if (id != ProfileSettings.USE_INTERNAL)
                    {
                        if (id == Guid.Empty)
                            this.manifest.ProjectFile.Config.Profile.ProfileID = Guid.Empty;
                        else if (vProfile != null)
                        {
                            VProfile.PROFILES.Clear();
                            var sp = VProfile.PROFILES.Add(vProfile);
                            this.manifest.ProjectFile.Config.Profile.ProfileID = sp.ID;
                        }
                    }
                    else
                    {
                        if (vProfile != null)
                        {
                            VProfile.PROFILES.Clear();
                            var sp = VProfile.PROFILES.Add(vProfile);
                            this.manifest.ProjectFile.Config.Profile.ProfileID = sp.ID;
                        }
                    }
                }
                catch { };

                this.projectFile = this.manifest.ProjectFile;
                // Presentation URIs resolve relative to the folder that holds the .vpr file.
                this.projectFile.Initialize(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(vprFilename)), uris, zip);
                // Activates whichever profile ID the block above settled on.
                ActiveProfile.SetProfile(VProfile.PROFILES[this.projectFile.Config.Profile.ProfileID], true);

                // Remoting gets the presentation's UriManager and runtime mode only when
                // professional features are licensed.
                if (LicInfo.ProfessionalFeatures)
                {
                    VCommonRemoting.UriManager = this.projectFile.UriManager;
                    VCommonRemoting.Runtime = true;
                }
            }
            catch (Exception ex)
            {
                // Any setup failure is reported and the application is asked to exit.
                Error("Could not initialize Renderer: " + ex.ToString(), "Error", ex);
                Application.Exit();
            }
        }

        /// <summary>
        /// Builds or reuses the window for the current startup mode and binds the renderer to it.
        /// It runs once at start and again on each ToggleFullscreen, so it first detaches the
        /// handlers it attaches at the end to keep them from doubling. Removing them with new
        /// delegate instances works because delegates compare equal by target and method.
        /// </summary>
        public override Form Initialize1()
        {
            if (this.appForm != null)
            {
                this.appForm.KeyDown -= new KeyEventHandler(appForm_KeyDown);
                this.appForm.Closed -= new EventHandler(appForm_Closed);
                this.appForm.MouseMove -= new MouseEventHandler(appForm_MouseMove);
            }

            try
            {
                if (this.manifest.Options.Window.Startup == RuntimeOptions.CFG_Window.StartupMode.Fullscreen)
                {
                    // Virtual fullscreen is used only when the device config asks for it and the
                    // edition isn't Broadcast; otherwise the FullscreenRenderControl branch runs.
                    // Each control is created once and reused on later toggles.
                    if (projectFile.Config.DeviceConfig.FullscreenIsVirtual && LicInfo.Edition != LicEdition.Broadcast)
                    {
                        if (this.vfsCtrl == null)
                        {
                            this.vfsCtrl = new VirtualFSRenderControl(null, (false));
                            vfsCtrl.UsePaintEvents = true;
                            this.vfsCtrl.WindowState = FormWindowState.Minimized; // !!!!!!!!!! This is needed because Form has a bug if the Form is not visible !!!
                            this.vfsCtrl.WindowState = FormWindowState.Maximized;
                            this.vfsCtrl.Closed += new EventHandler(vfsCtrl_Closed);
                            if (this.manifest.Options.Window.AllowToggle) this.vfsCtrl.ToggleFullscreen += new EventHandler(vfsCtrl_ToggleFullscreen);
                            this.SetFormOptions(this.vfsCtrl);
                        }
                        this.appForm = this.vfsCtrl;
                        // Switching to Normal before setting Location, and maximizing afterwards,
                        // makes the maximized window land where GetStartUpLocation points.
                        this.appForm.WindowState = FormWindowState.Normal;
                        this.appForm.Location = this.GetStartUpLocation();
                        this.appForm.WindowState = FormWindowState.Maximized;
                        LicInfo.ApplicationForm = appForm;
                    }
                    else
                    {
                        if (this.fsCtrl == null)
                        {
                            this.fsCtrl = new FullscreenRenderControl(null, (false));
                            fsCtrl.UsePaintEvents = true;
                            this.fsCtrl.WindowState = FormWindowState.Minimized; // !!!!!!!!!! This is needed because Form has a bug if the Form is not visible !!!
                            this.fsCtrl.WindowState = FormWindowState.Maximized;
                            this.fsCtrl.Closed += new EventHandler(fsCtrl_Closed);
                            if (this.manifest.Options.Window.AllowToggle) this.fsCtrl.ToggleFullscreen += new EventHandler(fsCtrl_ToggleFullscreen);
                            this.SetFormOptions(this.fsCtrl);
                        }
                        this.appForm = this.fsCtrl;
                        this.appForm.WindowState = FormWindowState.Normal;
                        this.appForm.Location = this.GetStartUpLocation();
                        this.appForm.WindowState = FormWindowState.Maximized;
                        LicInfo.ApplicationForm = appForm;
                    }
                }
                else
                {
                    // Windowed mode. Only this branch assigns winRenderControl; the fullscreen
                    // branches leave it as it was.
                    if (this.pForm == null)
                    {
                        this.pForm = new PresenterForm();
                        pForm.winRenderControl.UsePaintEvents = true;
                        if (this.manifest.Options.Window.AllowToggle) this.pForm.ToggleFullscreen += new EventHandler(pForm_ToggleFullscreen);
                        this.SetFormOptions(this.pForm);
                    }
                    this.appForm = this.pForm;
                    LicInfo.ApplicationForm = appForm;
                    winRenderControl = this.pForm.WinRenderControl;
                }

                {
                    // Only a Bitmap icon is applied; any other image type leaves the form's
                    // default icon.
                    var img = this.projectFile.Config.General.Icon as System.Drawing.Bitmap;
                    if (img != null)
                    {
                        this.appForm.Icon = System.Drawing.Icon.FromHandle(img.GetHicon());
                        if (LicInfo.Edition == LicEdition.Broadcast &&
                            this.appForm is PresenterForm)
                            ((PresenterForm)this.appForm).ProjectImage = img;
                    }
                }

                // The renderer is created on the first call; later calls only swap the controls it
                // draws into.
                if (this.renderer == null)
                    this.renderer = new VRenderer(this.projectFile, this.appForm, this.winRenderControl, this.fsCtrl,
                        this.vfsCtrl == null ? null : this.vfsCtrl.GetRenderControl(), true);
                else
                    this.renderer.SetControls(this.appForm, this.winRenderControl, this.fsCtrl, this.vfsCtrl == null ? null : this.vfsCtrl.GetRenderControl());

                // The machine (mode VPR) starts the remoting layers with the renderer and its UriManager.
                MachineManager.Initialize(Zalrafen.Remoting4.MachineMode.VPR);
                // Set before InitializeRemotingPhase1 so that remoting starts with the project's
                // UriManager.
                this.renderer.UriManager = this.projectFile.UriManager;
                MachineManager.Local.InitializeRemotingPhase1(this.renderer);

                VRenderFlags Flags = VRenderFlags.None;
                if (this.options.Statistics) Flags |= VRenderFlags.ShowStats;

                // The fourth argument tells the renderer whether to start fullscreen, taken from
                // the startup mode that ToggleFullscreen may have flipped.
                this.renderer.Initialize(false,
                    this.projectFile.Config.DeviceConfig,
                    this.projectFile.Config.Layout.List.ToArray(),
                    (this.manifest.Options.Window.Startup == RuntimeOptions.CFG_Window.StartupMode.Fullscreen),
                    false, Flags, false, false);

                if (this.options.ShowDropFrame)
                {
                    VRenderer.SpecialFlags = VSpecialFlags.ShowDropFrames;
                }

                /////////////////////////////
                if (this.appForm != null)
                {
                    this.appForm.KeyDown += new KeyEventHandler(appForm_KeyDown);
                    this.appForm.Closed += new EventHandler(appForm_Closed);
                    this.appForm.MouseMove += new MouseEventHandler(appForm_MouseMove);

                    // KeyPreview lets the form see key presses before its child controls, so
                    // appForm_KeyDown fires even when a render control has focus.
                    this.appForm.KeyPreview = true;
                }

                return appForm;
            }
            catch (Exception ex)
            {
                // On failure the caller gets null instead of a form.
                Error("Could not initialize Renderer: " + ex.ToString(), "Error", ex);
                Application.Exit();
                return null;
            }
        }

        /// <summary>
        /// Runs on a worker started from splashANIM_Presented. It queues a load and then a validate
        /// command per scene and blocks until every handle reports done, feeding progress into the
        /// splash bar. An error recorded by ASyncError is rethrown here and reaches CB through
        /// EndInvoke.
        /// </summary>
        private void Initialize3()
        {
            // No URI list means a legacy package whose scene is stored as the RawScene zip entry.
            if (this.manifest.Uris == null)
            {
                this.sceneHandles = new ISceneHandle[1];
                this.sceneHandles[0] = this.presentationSceneUser.CreateSceneHandle("#legacy#vpr#rawscene#");
                this.loadCommands.Add(this.presentationSceneUser.InsertLoadCommand(
                    this.sceneHandles[0],
                    this.sceneZip.GetInputStream(this.sceneZip.GetEntry("RawScene")),
                    this));
                this.presentationSceneUser.InsertValidateCommand(this.sceneHandles[0], this);
            }
            else
            {
                var count = this.manifest.Uris.Length;
                this.sceneHandles = new ISceneHandle[count];
                for (var i = 0; i < count; i++)
                {
                    // Null URIs are skipped, which leaves a null handle that progress counting
                    // treats as finished.
                    if (this.manifest.Uris[i] != null)
                    {
                        this.sceneHandles[i] = this.presentationSceneUser.CreateSceneHandle(this.manifest.Uris[i]);
                        this.loadCommands.Add(this.presentationSceneUser.InsertLoadCommand(
                            this.sceneHandles[i],
                            this.projectFile.UriManager.GetReadStream(this.manifest.Uris[i]),
                            this));
                        this.presentationSceneUser.InsertValidateCommand(this.sceneHandles[i], this);
                    }
                }
            }

            float progress = 0;
            // Sleeps between polls; the lock pairs with ASyncError so the check sees an error
            // recorded on another thread.
            while (progress < 1)
            {
                lock (this.loadCommands)
                    if (this.asyncException != null) throw this.asyncException;
                System.Threading.Thread.Sleep(1);

                progress = GetLoadValidateProgress();
                this.splashProgress.Input = progress * 100;
            }
        }

        /// <summary>
        /// Sync points need no handling here; only errors are acted on.
        /// </summary>
        void Zalrafen.Remoting2.IAsyncHandler.SyncPoint(uint cmdID, ulong when, int tag)
        {
        }

        Exception asyncException = null;
        /// <summary>
        /// Keeps only the first error, and only for IDs in loadCommands; validate command IDs are
        /// not stored there.
        /// </summary>
        void Zalrafen.Remoting2.IAsyncHandler.ASyncError(uint cmdID, ulong time, Zalrafen.Remoting2.SolbeDoremotingException ex)
        {
            lock (this.loadCommands)
                if (this.asyncException == null && this.loadCommands.Contains(cmdID))
                {
                    this.asyncException = ex;
                }
        }

        /// <summary>
        /// Shows the splash scene and then renders until the form is destroyed.
        /// </summary>
        public override void Run()
        {
            try
            {
                // The splash scene resolves its resources through the splash project, so the
                // renderer's UriManager is switched for its validation and restored to the
                // presentation's right after.
                renderer.UriManager = this.splashProjectFile.UriManager;
                this.presentationSceneUser = new PresentationSceneUser();

                this.presentationSceneUser.IngestScene(this.splashScene, "*splash*", null);
                this.renderer.RenderLayoutManager.SetScene(this.splashScene.SceneHandle);

                // Starts ANIM in its Presented state with an empty bar. The Next call below
                // advances it, and its Presented and EndReached handlers carry out the loading and
                // the scene switch.
                this.splashANIM.JumpToStateType(StateType.Presented);
                this.splashProgress.Input = 0;
                this.splashScene.Phase_Validate(this.renderer, this.renderer.Device);

                renderer.UriManager = this.projectFile.UriManager;

                this.splashANIM.Next();

                // With broadcast features and the log window enabled, paint events stay on and the
                // form is not shown here. Otherwise paint events are switched off, leaving drawing
                // to the Render calls in the loop.
                if (LicInfo.BroadcastFeatures && !StartUp.NoBroadcastLogWindow)
                {
                    while (this.appForm.Created)
                    {
                        System.Windows.Forms.Application.DoEvents();
                        Render();
                    }
                }
                else
                {
                    if (this.vfsCtrl != null) this.vfsCtrl.UsePaintEvents = false;
                    if (this.fsCtrl != null) this.fsCtrl.UsePaintEvents = false;
                    if (this.appForm is PresenterForm) ((PresenterForm)this.appForm).winRenderControl.UsePaintEvents = false;

                    this.appForm.Show();
                    // Created turns false once the form's handle is destroyed, which ends the
                    // loop; DoEvents keeps input and window messages flowing between frames.
                    while (this.appForm.Created)
                    {
                        System.Windows.Forms.Application.DoEvents();
                        Render();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from setup or the loop is logged as fatal, and Run then returns.
                VLog.Fatal("Presenter", "unhandled exception", ex);
            }
        }

        private delegate void CallInit();
        /// <summary>
        /// Records when loading starts and runs Initialize3 on a thread-pool thread through
        /// delegate BeginInvoke, so the render loop keeps running; CB completes the call.
        /// </summary>
        private void splashANIM_Presented(object sender, EventArgs e)
        {
            this.loadStarted = DateTime.Now;
            var c = new CallInit(Initialize3);
            c.BeginInvoke(new AsyncCallback(CB), c);
        }

        /// <summary>
        /// Switches from splash to presentation. ImportData receives the loaded handles, each
        /// handle is placed in the layout and this user's reference to it is released, and then the
        /// splash scene is released and disposed.
        /// </summary>
        private void splashANIM_EndReached(object sender, EventArgs e)
        {
            ImportData(this.sceneHandles);
            // Set actual scene
            if (this.manifest.IsInternalLayout)
            {
                // Internal layouts put handle i into layout slot i.
                var count = this.sceneHandles.Length;
                for (var i = 0; i < count; i++)
                {
                    this.renderer.RenderLayoutManager.SetScene(this.sceneHandles[i], i, null);
                    this.presentationSceneUser.ReleaseScene(this.sceneHandles[i]);
                }
            }
            else
            {
                // Otherwise the layout is cleared and only the first scene is injected as the
                // default layout.
                this.renderer.RenderLayoutManager.SetScene(null);
                this.renderer.RenderLayoutManager.InjectSceneAsDefaultLayout(this.sceneHandles[0], 0);
                this.presentationSceneUser.ReleaseScene(this.sceneHandles[0]);
            }

            this.presentationSceneUser.ReleaseScene(this.splashScene.SceneHandle);
            this.splashScene.Dispose();
        }

        /// <summary>
        /// EndInvoke rethrows anything Initialize3 threw, including a load error caught by
        /// ASyncError; that error is logged and ends the application.
        /// </summary>
        private void CB(IAsyncResult ar)
        {
            CallInit c = (CallInit)ar.AsyncState;
            try
            {
                c.EndInvoke(ar);
            }
            catch (Exception ex)
            {
                VLog.Error("Presenter", "Couldn't start Presentation", ex);

                System.Windows.Forms.Application.Exit();
                return;
            }

            TimeSpan waitTime = DateTime.Now - this.loadStarted;

            // The Standard edition keeps the splash up for at least 3 seconds after loadStarted. A
            // 1.2 s load gives cDelay 1.8, so Delay sleeps 1800 ms on another worker before
            // CB_Delay advances ANIM. A 4 s load gives -1, and ANIM advances at once, as it always
            // does for other editions.
            double cDelay = 0;
            if (LicInfo.Edition == LicEdition.Standard)
                cDelay = 3 - waitTime.TotalSeconds;

            if (cDelay > 0)
            {
                var cd = new CallDelay(Delay);
                cd.BeginInvoke(cDelay, new AsyncCallback(CB_Delay), null);
            }
            else
                this.splashANIM.Next();
        }

        private void CB_Delay(IAsyncResult ar)
        {
            this.splashANIM.Next();
        }

        delegate void CallDelay(double delay);
        private void Delay(double delay)
        {
            // Truncates to whole milliseconds: 1.8 gives 1800 and 0.0005 gives 0.
            System.Threading.Thread.Sleep((int)(delay * 1000.0));
        }

        /// <summary>
        /// Averages the per-handle progress but returns exactly 1 once every handle is done, so the
        /// polling loop's progress &lt; 1 test ends. With no handles, doneCount equals count (0)
        /// and it returns 1 instead of dividing by zero. Two handles at 1.0 and 0.7 give 0.85,
        /// which shows as 85 on the splash bar.
        /// </summary>
        private float GetLoadValidateProgress()
        {
            var count = this.sceneHandles.Length;
            var progress = 0.0f;
            var doneCount = 0;
            for (var i = 0; i < count; i++)
            {
                var p = GetLoadValidateProgress(this.sceneHandles[i]);
                progress += p;
                if (p == 1.0f) doneCount++;
            }

            return doneCount == count ? 1.0f : progress / (float)count;
        }

        /// <summary>
        /// A null handle counts as done, and PIPELINE_DONE returns 1 directly. Otherwise the masked
        /// PIPELINE_PROGRESS value is divided by 510 and LOADED adds 0.5, so a masked value of 102
        /// gives 0.2, or 0.7 once LOADED is set.
        /// </summary>
        private float GetLoadValidateProgress(ISceneHandle sh)
        {
            if (sh == null) return 1.0f;
            var status = PresentationSceneUser.GetSceneStatus(sh);
            bool bDone = ((status & Zalrafen.Remoting2.SceneStatus.PIPELINE_DONE) == Zalrafen.Remoting2.SceneStatus.PIPELINE_DONE);
            if (bDone) return 1.0f;

            float _progress = (float)((uint)(status & Zalrafen.Remoting2.SceneStatus.PIPELINE_PROGRESS)) / (2.0f * 255.0f);
            if (!((status & Zalrafen.Remoting2.SceneStatus.LOADED) == 0)) _progress += 0.5f;

            return _progress;
        }

        /// <summary>
        /// Hides the current form and flips the startup mode between Fullscreen and Windowed,
        /// leaving any other mode unchanged. It then rebuilds and shows the window through
        /// Initialize1, with the layout manager's scene events disabled during the rebuild.
        /// </summary>
        protected override void ToggleFullscreen()
        {
            if (this.appForm != null)
                this.appForm.Hide();

            if (manifest.Options.Window.Startup == RuntimeOptions.CFG_Window.StartupMode.Fullscreen)
                manifest.Options.Window.Startup = RuntimeOptions.CFG_Window.StartupMode.Windowed;
            else if (manifest.Options.Window.Startup == RuntimeOptions.CFG_Window.StartupMode.Windowed)
                manifest.Options.Window.Startup = RuntimeOptions.CFG_Window.StartupMode.Fullscreen;


            // Normal toggleing doesn't work so we have to unregister and register again
            if (this.renderer != null)
                this.renderer.RenderLayoutManager.DisableSceneEvents();

            Initialize1().Show();

            if (this.renderer != null)
                this.renderer.RenderLayoutManager.EnableSceneEvents();
        }
    }
}
