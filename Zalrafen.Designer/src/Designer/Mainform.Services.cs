/*
 * Runs the designer's main window and the services it offers to editors. Launch reads the
 * command-line arguments, sets up logging, creates and shows the form, and may open a scene. It
 * then runs its own loop, pumping Windows messages and rendering a frame on each pass until the
 * form is no longer created. Each Render ages the monitored method and event highlights and
 * refreshes the property editor before drawing. The other members do find/replace, status-bar
 * progress, surface snapshots, an update check against a key=value text source, and docking-layout
 * persistence, keeping fields such as the last progress message and the blink counter between
 * calls.
 */
namespace Zalrafen.Designer {
    using System;
    using System.Data;
    using System.ComponentModel;
    using System.Windows.Forms;
    using System.Drawing;
    using System.Reflection;
    using System.Threading;
    using System.IO;
    using System.Net;

    using Zalrafen.Kernel;
    using Zalrafen.Kernel.Sys;
    using Zalrafen.Kernel.IO;
    using Syncfusion.Windows.Forms;
    using Zalrafen.Kernel.CModel;
    using Syncfusion.Windows.Forms.Tools;

    using Zalrafen.Kernel.Sys.Broadcast;
    using Zalrafen.Designer.Shared;
    using Zalrafen.Kernel.Remoting;
    using Zalrafen.License;

    using Atalasoft.Imaging;
    
    using TD.SandDock;
    using System.Runtime.InteropServices;

    public partial class Mainform : Syncfusion.Windows.Forms.Office2007Form, IZalrafenDesigner, IDialogs, VModuleRef.ILoadDesignScene, IGlobalBridge {

        #region Launch
        [STAThread]
        public static void Launch(string[] args, System.Windows.Forms.Form splash) {
            // The splash form is kept in a static field so that other members can reach it once
            // the main form exists.
            Mainform.splash = splash;

            // Any argument ending in .vzp, compared without regard to case, becomes the project to
            // open; if several are given, the last one that exists wins. An argument that names a
            // missing file resets the field to null.
            foreach (string arg in args) {

                if (Path.GetExtension(arg).ToLower() == ".vzp") {
                    launchProject = Path.GetFullPath(arg);
                    if (!File.Exists(launchProject))
                        launchProject = null;
                }
                if (arg .ToLower() == "-df")
                    showDropFrame = true;
            }

            // Logging is configured before the form is built so that its construction can already
            // write to designer.log in the application data folder. Whether -al appears among the
            // arguments is passed as the second setting of the file output.
            VLog.MaxLevel = VLevel.INFO2;
            VLog.Design = true;
            VLog.SetFileOutput(Path.Combine(IOConstants.ZALRAFEN_APP_DATA_PATH, "designer.log"),
                    args != null && Array.IndexOf<string>(args, "-al") >= 0);

            VLog.Info("Starting " + LicInfo.GetProductString(typeof(Mainform)) + " as " + LicInfo.OS);

            FileTypes.FindType("");

            Mainform projectform = null;

            try {
                // If the constructor or any later step throws, the exception is logged as fatal
                // and the method falls through to Dispose, ending the loop below.
                projectform = new Mainform();
                VLog.ParentWindow = projectform;
                projectform.Show();
                LicInfo.ApplicationForm = projectform;
                System.Windows.Forms.Application.DoEvents();

                // The pending project path is cleared here, after the form has been shown. An
                // open-scene dialog is tried first when configured, and a blank scene is created
                // only if no scene came from that step and the blank-scene option is on.
                if (launchProject != null) {
                    
                    launchProject = null;

                    bool sceneLoaded = false;
                    
                    if (VDesigner.Config.Layout.OpenSceneDialogAfterOpenProject)
                        sceneLoaded = (Global.ProjectManager.LoadScene(true) != null);
                    
                    if (!sceneLoaded && VDesigner.Config.Layout.BlankSceneAfterProjectOpened)
                        Global.ProjectManager.NewScene(true);
                }

                // This loop replaces Application.Run: each pass handles queued messages and then
                // renders one frame, so the viewport redraws continuously instead of waiting for
                // paint messages.
                while (projectform.Created) {
                    projectform.DoApplicationEvents();
                }
                    
            }
            catch (Exception e) {
                VLog.Fatal("Designer", "Unhandled exception", e);
            }

            if (projectform != null)
                projectform.Dispose();
        }
        #endregion

        #region Render
        private void Render() {

            // Monitor highlights are only aged while the property editor exists and has monitoring
            // switched on; otherwise the counters keep their values.
            if (propertyEditor != null && propertyEditor.Created && propertyEditor.GetMonitor()) {
                try {
                    if (calledMethods.Count > 0) {
                        // Each call in the loop lowers an entry's MonitorTag by one, and the entry
                        // leaves the list once the tag reaches zero. An entry tagged 3 therefore
                        // stays highlighted for three frames. The loop runs backwards so that
                        // RemoveAt does not shift entries that are still to be visited.
                        for (int i = calledMethods.Count - 1; i >= 0; i--) {
                            VMethod m = calledMethods[i];
                            m.MonitorTag--;
                            if (calledMethods[i].MonitorTag <= 0) {
                                calledMethods[i].MonitorTag = 0;
                                calledMethods.RemoveAt(i);
                            }
                        }
                    }
                    if (firedEvents.Count > 0) {
                        for (int i = firedEvents.Count - 1; i >= 0; i--) {
                            VEvent m = firedEvents[i];
                            m.MonitorTag--;
                            if (firedEvents[i].MonitorTag <= 0) {
                                firedEvents[i].MonitorTag = 0;
                                firedEvents.RemoveAt(i);
                            }
                        }
                    }

                    // Errors from the monitor lists or the property refresh are swallowed so that
                    // a bad target cannot stop the render loop.
                    propertyEditor.RefreshPropTargets();
                }
                catch {
                }
            }

            // When there is nothing to draw, the short sleep keeps the loop in Launch from
            // spinning a CPU core at full load.
            if (Created && Global.Renderer != null)
                Global.Renderer.Render();
            else
                System.Threading.Thread.Sleep(1);
        }

        protected override void OnKeyDown(System.Windows.Forms.KeyEventArgs e) {
            // When Modifiers equals Keys.Menu, the key is marked handled and is not passed to the
            // base class.
            if (e.Modifiers == System.Windows.Forms.Keys.Menu) {
                e.Handled = true;
            }
            else if (e.Modifiers == System.Windows.Forms.Keys.Alt && e.KeyCode == System.Windows.Forms.Keys.Enter) {
                // Alt+Enter goes through the same command handler as the fullscreen menu entry,
                // but only after the renderer has finished initializing. Failures are ignored so
                // that a key press cannot crash the window.
                e.Handled = true;
                if (Global.Renderer != null && Global.Renderer.Initialized) {
                    try {
                        this.cmdRenderer_Execute(this.cmdRendererFullscreen, null);
                    }
                    catch {
                    }
                }
            }
            else
                base.OnKeyDown(e);
        }

        private void virtualFSRenderControl_ToggleFullscreen(object sender, System.EventArgs e) {
            if (Global.Renderer != null && Global.Renderer.Initialized)
                this.cmdRenderer_Execute(this.cmdRendererFullscreen, null);
        }

        private void fullscreenRenderControl_ToggleFullscreen(object sender, System.EventArgs e) {
            if (Global.Renderer != null && Global.Renderer.Initialized)
                this.cmdRenderer_Execute(this.cmdRendererFullscreen, null);
        }

        internal void RestoreRenderer() {
            // Reinitializes the renderer with the current fullscreen flag and both other options
            // false, the same call used when project properties ask for a renderer reinit.
            this.InitOrReinitRenderer(this.fullscreen, false, false);
        }
        #endregion

        #region Application Events
        private void oneSecondTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e) {
            // Every tenth tick, about every ten seconds, the project manager's watcher is purged;
            // the counter starts again from zero each time.
            if (++purgeTimerCount >= 10) {
                purgeTimerCount = 0;
                if (Global.ProjectManager != null)
                    Global.ProjectManager.PurgeWatcher();
            }
            
            if (documentManager != null) {
                this.documentManager.OneSecondTimerElapsed();
            }

            // The status-bar clock is left unchanged for the first nine ticks after start-up and
            // is written from the tenth tick on.
            if (++dateTimeUpdate >= 10) {
                statusDateTime.Text = DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToShortTimeString();
            }
            
            if (logView != null) {
                // While the log has a new error, the tab icon shows one image for about five ticks
                // and the other for five. The counter wraps after 9, giving a ten-tick cycle.
                if (logView.HasNewMessage) {
                    blinker++;
                    dockedMessages.TabImage = blinker <= 5 ? Zalrafen.Designer.Properties.Resources._4 : Zalrafen.Designer.Properties.Resources._5;
                    if (blinker > 9)
                        blinker = 0;
                }
                else {
                    dockedMessages.TabImage = Zalrafen.Designer.Properties.Resources._4;
                    blinker = 0;
                }
            }
        }

        /// <summary>
        /// An empty Guid means the log entry has no source object, so there is nothing to navigate
        /// to.
        /// </summary>
        private void logView_LogViewNavigate(object sender, System.Guid source) {
            if (source != Guid.Empty)
                documentManager.Navigate(source);
        }

        private void pbiRep_BeforePopup(object sender, System.ComponentModel.CancelEventArgs e) {
            repositoryManager.UpdateChecked();
        }

        private void animationEditor_PerformingAction(object sender, string action) {
            // Animation edits are forwarded only when the animation being edited belongs to the
            // active scene document's instance, so that undo steps are not recorded in an
            // unrelated document.
            SceneDocument2 sd2 = ActiveDocument as SceneDocument2;
            if (sd2 != null) {
                if (animationEditor.CurrentAnimation != null && animationEditor.CurrentAnimation.Site == sd2.DocumentInstance) {
                    sd2.PerformingAction(action);
                }
            }
        }

        private void animationEditor_RevertAction(object sender, string action) {
            SceneDocument2 sd2 = ActiveDocument as SceneDocument2;
            if (sd2 != null) {
                if (animationEditor.CurrentAnimation != null && animationEditor.CurrentAnimation.Site == sd2.DocumentInstance) {
                    sd2.RevertAction();
                }
            }
        }

        /// <summary>
        /// Close the broadcast board on close
        /// </summary>
        protected override void OnClosed(EventArgs e) {
            if (LicInfo.BroadcastFeatures)
                BroadcastManager.CloseBoard();
            base.OnClosed(e);
        }
        #endregion

        #region Find/Replace
        /// <summary>
        /// Searches forward from the current selection in the active scene document and selects the
        /// match. If nothing is found after a selection, the search restarts from the beginning, so
        /// for example a match that lies before the selection is still reached. Returns the match
        /// or null; errors are logged and give null.
        /// </summary>
        private object FindNext() {
            SceneDocument2 sd2 = ActiveDocument as SceneDocument2;
            if (sd2 != null) {
                IVContainer container;
                object selection;
                object nextMatch;

                try {
                    selection = sd2.GetCurrentSelection(out container);
                    nextMatch = Zalrafen.Designer.Shared.VDesigner.FindForm.FindNext(container, selection);
                    if (nextMatch == null && selection != null) // Not found but we have a seletion -> wrap around
                        nextMatch = Zalrafen.Designer.Shared.VDesigner.FindForm.FindNext(container, null);

                    if (nextMatch != null)
                        sd2.SetSelection(nextMatch);

                    return nextMatch;
                }
                catch (Exception ex) {
                    VLog.Error("Find", "Couldn't execute find", ex);
                }
            }

            return null;
        }

        private void FindForm_FindNextClicked(object sender, EventArgs e) {
            FindNext();
        }

        /// <summary>
        /// Replace only acts when the current selection is itself a match. After replacing it
        /// reselects the original object and then moves on to the next match; when the selection
        /// does not match, it just finds the next one.
        /// </summary>
        private void FindForm_ReplaceClicked(object sender, EventArgs e) {
            SceneDocument2 sd2 = ActiveDocument as SceneDocument2;
            if (sd2 != null) {
                try {
                    IVContainer container;
                    object selection = sd2.GetCurrentSelection(out container);
                    object m;
                    if (Zalrafen.Designer.Shared.VDesigner.FindForm.SelectionMatches(container, selection, out m)) {
                        if (Zalrafen.Designer.Shared.VDesigner.FindForm.Replace(m))
                            sd2.SetSelection(selection);
                        this.FindNext();
                    }
                    else {
                        this.FindNext();
                    }
                }
                catch (Exception ex) {
                    VLog.Error("Find", "Couldn't execute find", ex);
                }
            }
        }
        #endregion

        #region IZalrafenDesigner Members
        void Zalrafen.Designer.Shared.IZalrafenDesigner.DockControlActivated(TD.SandDock.DockControl dockControl) {
            // The edit-menu target is taken from the dock control itself or, failing that, from
            // its first child control. When neither implements IEditMenuWindow it becomes null,
            // which disables edit commands for that window.
            this.lastActivatedDockControl = dockControl;
            if (dockControl is IEditMenuWindow)
                this.CurrentEditMenuWindow = (IEditMenuWindow)dockControl;
            else if (dockControl != null && dockControl.Controls.Count > 0)
                this.CurrentEditMenuWindow = dockControl.Controls[0] as IEditMenuWindow;
            else
                this.CurrentEditMenuWindow = null;
        }

        bool Zalrafen.Designer.Shared.IZalrafenDesigner.ProcessCmdKey(ref System.Windows.Forms.Message msg, Keys keyData) {
            if (this.MainMenuStrip != null) {
                // The menu strip's non-public ProcessCmdKey is looked up once by reflection and
                // cached. Its shortcuts are checked first, and only when the menu does not handle
                // the key does the form's own ProcessCmdKey run.
                if (_mi_MainMenuStripProcessCmdKey == null)
                    _mi_MainMenuStripProcessCmdKey = MainMenuStrip.GetType().GetMethod("ProcessCmdKey", BindingFlags.NonPublic | BindingFlags.Instance);
                if (_mi_MainMenuStripProcessCmdKey != null) {
                    bool found = (bool)_mi_MainMenuStripProcessCmdKey.Invoke(MainMenuStrip, new object[] { msg, keyData });
                    if (found)
                        return true;
                }
            }

            return ProcessCmdKey(ref msg, keyData);
        }


        public TD.SandDock.SandDockManager DockingManager {
            get {
                return sandDM;
            }
        }

        public Kernel.IO.UriManager UriManager {
            get {
                // Without a loaded project there is no project file, so callers get null and must
                // check for it.
                if (!Global.ProjectManager.ProjectLoaded)
                    return null;
                return Global.ProjectManager.CurrentProjectFile.UriManager;
            }
        }

        public bool ShowUriCollectionForm(string title, UriCollection uriColl, UriCollectionFormSizes showSizes, bool zalrafenOnly, bool exporting) {
            // A null or empty collection returns false without showing any dialog. Otherwise the
            // dialog is created on first use and reused, and the method returns true whenever it
            // closes with anything other than OK.
            if (uriColl == null || uriColl.Count == 0)
                return false;

            if (uriCollectionForm == null)
                uriCollectionForm = new Zalrafen.Designer.Shared.UriCollectionForm();

            return uriCollectionForm.ShowDialog(Global.Mainform, title, uriColl, (Global.ProjectManager.ProjectLoaded ? Global.ProjectManager.CurrentProjectFile.UriManager : null),
                UriCollectionFormSizes.Sizes, true, exporting) != DialogResult.OK;
        }

        public IDocumentManager DocumentManager {
            get {
                return documentManager;
            }
        }

        public void DoApplicationEvents() {
            // Handles pending messages first so that input is processed before the next frame is
            // drawn. Long-running operations can call this to keep the window responsive.
            Application.DoEvents();
            Render();
        }

        public Form MainForm {
            get {
                return this;
            }
        }
        #endregion

        #region IDialogs methods
        /// <summary>
        /// Show Model Data in PropEditor
        /// </summary>
        public System.Windows.Forms.DialogResult EditDataViaPropertyEditor(string caption, object data) {
            return PropEditDialog.ShowDialog(this, caption, data);
        }
        #endregion

        #region ILoadDesignScene Members
        void Zalrafen.Kernel.Sys.VModuleRef.ILoadDesignScene.Load(Uri uri) {
            // Scene loading by URI needs professional features and an open project; otherwise the
            // request is silently ignored.
            if (LicInfo.ProfessionalFeatures) {
                if (Global.ProjectManager.ProjectLoaded) {
                    try {
                        Global.ProjectManager.LoadScene(uri);
                    }
                    catch (Exception e) {
                        VLog.Error("Scene", "Operation failed", e);
                    }
                }
            }
        }
        #endregion

        private void GlobalProgress_Progress(ProgressItem progress, string message) {
            // Progress updates are dropped when the designer reports it is not thread safe, so
            // that status-bar controls are not touched then.
            if (!Zalrafen.Designer.Shared.VDesigner.IsThreadSafe)
                return;

            if (message != null) {
                // Updates with Count above Max are skipped, because assigning a ProgressBar Value
                // larger than its Maximum throws.
                if (progress.Count > progress.Max)
                    return;
                // A repeat of the same item and message is skipped to avoid needless redraws. The
                // message "*" means keep the previous text but still apply the new counts: with
                // item A at 3 of 10 and message "Loading", a later "*" at 4 of 10 shows "Loading"
                // with the bar at 4.
                if (progress == lastProgress && message == lastMessage && message != "*")
                    return;

                if (message == "*")
                    message = lastMessage;

                lastProgress = progress;
                lastMessage = message;
                // Maximum is set before Value so that a higher count is not rejected under the old
                // maximum.
                statusProgressBar.Maximum = progress.Max;
                statusProgressBar.Value = progress.Count;
                statusProgressBar.Visible = true;
                statusProgressTitle.Text = progress.Name;
                statusProgressMessage.Text = message;
                reseted = false;
                // Pumping messages here lets the status bar repaint even when the caller is busy
                // on the UI thread.
                Application.DoEvents();
            }
            else if (!reseted) {
                // A null message clears the bar once; the reseted flag makes later null messages
                // do nothing until a real message arrives.
                statusProgressBar.Value = 0;
                statusProgressBar.Maximum = 1;
                statusProgressTitle.Text = "";
                statusProgressMessage.Text = "";
                statusProgressBar.Visible = false;

                lastProgress = null;
                lastMessage = "";
                reseted = true;
            }
        }

        #region Snapshot Helpers
        private void SaveSurfaceToClipboard(SlimDX.Direct3D9.Surface sf) {
            if (sf == null)
                return;
            // The bitmap wraps the locked surface memory rather than owning a copy, so it is saved
            // to PNG and disposed before the surface is unlocked.
            Bitmap bmpCopy = SurfaceToBitmap(sf);

            MemoryStream ms = new MemoryStream();
            bmpCopy.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
            bmpCopy.Dispose();
            sf.UnlockRectangle();

            ms.Position = 0;
            // The PNG stream is decoded into an AtalaImage, which places the picture on the
            // clipboard for this window's handle.
            AtalaImage img = new AtalaImage(ms);
            img.CopyToClipboard(this.Handle);
            img.Dispose();
        }

        /// <summary>
        /// Leaves the surface locked and returns an image over the locked pixels as 32-bit BGRA;
        /// the caller must unlock the surface once the image is no longer used.
        /// </summary>
        internal AtalaImage SurfaceToAtalaimage(SlimDX.Direct3D9.Surface sf) {
            if (sf == null)
                return null;
            int w = sf.Description.Width;   // No DX11 here
            int h = sf.Description.Height;  // No DX11 here
            // Lock the screen surface
            SlimDX.DataRectangle lockedRect = sf.LockRectangle(SlimDX.Direct3D9.LockFlags.ReadOnly);
            return new AtalaImage(lockedRect.Data.DataPointer, w, h, Atalasoft.Imaging.PixelFormat.Pixel32bppBgra);
        }

        /// <summary>
        /// Returns a Bitmap that points straight at the locked surface data, using the lock's Pitch
        /// as stride and treating the pixels as 32-bit ARGB. The surface stays locked, so the
        /// caller must unlock it after the bitmap is finished with.
        /// </summary>
        internal Bitmap SurfaceToBitmap(SlimDX.Direct3D9.Surface sf) {
            if (sf == null)
                return null;
            int w = sf.Description.Width;   // No DX11 here
            int h = sf.Description.Height;  // No DX11 here
            var pxFormat = sf.Description.Format;

            // Lock the screen surface
            SlimDX.DataRectangle lockedRect = sf.LockRectangle(SlimDX.Direct3D9.LockFlags.ReadOnly);

            return new Bitmap(w, h, lockedRect.Pitch, System.Drawing.Imaging.PixelFormat.Format32bppArgb, lockedRect.Data.DataPointer);
        }
        private void SaveSurfaceToFile(SlimDX.Direct3D9.Surface sf) {
            if (sf == null)
                return;

            if (Global.ProjectManager.ProjectLoaded) {
                // The target is picked by a save dialog in the project's preview pool; a cancelled
                // dialog gives null and nothing is written.
                ZalrafenUri uri = UseFileDialogs.SelectFileForSave(DataPool.Preview, Global.ProjectManager.CurrentProjectFile.UriManager, null, DataPoolFlags.Default);
                if (uri != null) {
                    Stream file = Global.ProjectManager.CurrentProjectFile.UriManager.GetWriteStream(uri);

                    try {
                        Bitmap bmpCopy = SurfaceToBitmap(sf);

                        // The format follows the file extension, compared without regard to case.
                        // For example, shot.JPG is saved as JPEG, while an unknown extension such
                        // as .gif falls back to TIFF.
                        switch (Path.GetExtension(uri.LocalPath).ToLower()) {
                            case ".jpg":
                            case ".jpeg":
                                bmpCopy.Save(file, System.Drawing.Imaging.ImageFormat.Jpeg);
                                break;
                            case ".bmp":
                                bmpCopy.Save(file, System.Drawing.Imaging.ImageFormat.Bmp);
                                break;
                            case ".png":
                                bmpCopy.Save(file, System.Drawing.Imaging.ImageFormat.Png);
                                break;
                            case ".tiff":
                            case ".tif":
                                bmpCopy.Save(file, System.Drawing.Imaging.ImageFormat.Tiff);
                                break;
                            default:
                                bmpCopy.Save(file, System.Drawing.Imaging.ImageFormat.Tiff);
                                break;
                        }
                        bmpCopy.Dispose();
                    }
                    finally {
                        // The write stream is disposed in finally, so it is closed even if
                        // conversion or encoding throws.
                        if (file != null)
                            file.Dispose();
                    }
                }
            }
        }
        #endregion Snapshot

        #region Check Version
        /// <summary>
        /// Returns the result of comparing the remote version with the version of compareType's
        /// assembly: positive means newer, zero means equal or no usable version, negative means
        /// older. version, download and readme are filled for the caller.
        /// </summary>
        private int CheckVersion(Type compareType, string url, string user, string password, out Version version, out string download, out string readme) {
            readme = null;
            version = new Version();

            WebClient client = new WebClient();
            if (user != null && password != null) {
                client.Credentials = new NetworkCredential(user, password, "");
            }

            System.Collections.Specialized.NameValueCollection vars = new System.Collections.Specialized.NameValueCollection();

            try {

                // Each line of the response is read as key=value. Lines that have no '=' or more
                // than one are ignored, and keys and values are trimmed.
                using (StreamReader sr = new StreamReader(client.OpenRead(url))) {
                    string line;
                    while ((line = sr.ReadLine()) != null) {
                        string[] a = line.Split('=');
                        if (a.Length == 2)
                            vars.Add(a[0].Trim(), a[1].Trim());
                    }
                }

                string v = vars["Version"];
                if (v != null) {

                    try {
                        Version newVersion = new Version(v);
                        Version currVersion = compareType.Assembly.GetName().Version;

                        if (newVersion.Build < 0)
                            currVersion = new Version(currVersion.Major, currVersion.Minor);
                        else if (newVersion.Revision < 0)
                            currVersion = new Version(currVersion.Major, currVersion.Minor, currVersion.Build);

                        int c = newVersion.CompareTo(currVersion);

                        if (c > 0) {
                            download = vars["Install"];
                            if (download != null && !download.StartsWith("http"))
                                download = "http://" + download;

                            string r = vars["ReadMe"];
                            if (r != null) {
                                if (!r.StartsWith("http"))
                                    r = "http://" + r;

                                try {
                                    using (StreamReader sr = new StreamReader(client.OpenRead(r))) {
                                        readme = sr.ReadToEnd();
                                    }
                                }
                                catch (WebException) {
                                }
                            }
                        }
                        else
                            download = null;

                        version = newVersion;
                        return c;
                    }
                    catch (FormatException) {
                        // A Version value that cannot be parsed is treated like no update: the
                        // result is 0 and there is no download link.
                        download = null;
                        return 0;
                    }
                }

                else {
                    download = null;
                    return 0;
                }
            }
            catch (WebException e) {
                throw e;
            }
        }
        #endregion

        #region Layout Persistance
        private void PersistLayout(LayoutType layoutType, bool save) {
            bool usedSystemDefault;
            PersistLayout(layoutType, save, out usedSystemDefault);
        }

        private void PersistLayout(LayoutType layoutType, bool save, out bool usedSystemDefault) {
            usedSystemDefault = false;
            
            if (Global.ProjectManager != null && Global.ProjectManager.ProjectLoaded) {

                // Saving makes one attempt. Loading makes up to two, passing i == 1 as the first
                // argument to DesignIO on the second pass, and that pass only runs if the first
                // throws before reaching the break.
                for (int i = 0; i < ((save) ? 1 : 2); i++) {

                    try {
                        string layoutPath;
                        string extrasPath;


                        if (layoutType == LayoutType.StandardLayout) {
                            layoutPath = DesignIO.GetPath(i == 1, save, DesignIO.StdStorage.Layout_Default);
                            extrasPath = DesignIO.GetPath(i == 1, save, DesignIO.StdStorage.LayoutExtras_Default);
                        }
                        else if (layoutType == LayoutType.Project) {
                            layoutPath = DesignIO.GetPath(i == 1, save, DesignIO.StdStorage.Layout_Project, Global.ProjectManager.CurrentProjectFile.ID);
                            extrasPath = DesignIO.GetPath(i == 1, save, DesignIO.StdStorage.LayoutExtras_Project, Global.ProjectManager.CurrentProjectFile.ID);
                        }
                        else { // LayoutType.Mode
                            // Mode layouts have no stored files: a save returns at once, and a
                            // load falls through to the built-in layout and default extras.
                            layoutPath = null;
                            extrasPath = null;
                            if (save)
                                return;
                        }

                        if (save) {
                            using (StreamWriter sts = new StreamWriter(layoutPath, false, System.Text.Encoding.UTF8))
                                sts.WriteLine(this.sandDM.GetLayout());
                            Mainform.LayoutExtras extra = new Mainform.LayoutExtras(this);
                            extra.Save(extrasPath);
                        }
                        else { // Load
                            // The texture shader editor is hidden before any layout is applied, so
                            // it stays hidden unless the layout just loaded shows it again.
                            SetWindowVisibility(DesignerWindow.TextureShaderEditor, false);

                            bool foundLayout = false;
                            if (layoutPath != null) {
                                try {
                                    using (StreamReader sts = new StreamReader(layoutPath, System.Text.Encoding.UTF8))
                                        this.sandDM.SetLayout(sts.ReadToEnd());
                                    foundLayout = true;
                                }
                                catch (FileNotFoundException) {
                                }
                                catch (Exception e) {
                                    if (VLog.IsDebugLevel)
                                        VLog.Warning("MAIN", "couldn't load docking layout", e);
                                }
                            }

                            // When no stored layout could be read, the layout.xml resource
                            // embedded in the assembly is used and usedSystemDefault is set to
                            // true, even if applying that resource also fails.
                            if (!foundLayout) {
                                try {
                                    using (StreamReader sts = new StreamReader(typeof(Mainform).Assembly.GetManifestResourceStream("layout.xml"), System.Text.Encoding.UTF8))
                                        this.sandDM.SetLayout(sts.ReadToEnd());
                                }
                                catch (Exception e) {
                                    VLog.Warning("MAIN", "couldn't load default docking layout", e);
                                }

                                usedSystemDefault = true;
                            }

                            // The stage editor is hidden again after loading whenever professional
                            // features are off, overriding any saved layout.
                            if (!LicInfo.ProfessionalFeatures)
                                SetWindowVisibility(DesignerWindow.StageEditor, false);

                            if (extrasPath != null) {
                                LayoutExtras e = LayoutExtras.Load(extrasPath);
                                e.Apply(this);
                            }
                            else {
                                LayoutExtras e = new LayoutExtras();
                                e.Apply(this);
                            }
                        }


                        // Toolbox state uses its own stream, which is closed in finally. Any error
                        // here is swallowed so it cannot cancel the docking layout that already
                        // succeeded or trigger a second attempt.
                        try { //drop states
                            Stream tbox;
                            if (layoutType == LayoutType.StandardLayout)
                                tbox = DesignIO.GetStream(i == 1, save, DesignIO.StdStorage.Toolbox_Default);
                            else if (layoutType == LayoutType.Project)
                                tbox = DesignIO.GetStream(i == 1, save, DesignIO.StdStorage.Toolbox_Project, Global.ProjectManager.CurrentProjectFile.ID);
                            else
                                tbox = null;

                            if (tbox != null) {
                                try {
                                    if (save)
                                        this.toolBox.Save(tbox);
                                    else
                                        this.toolBox.Load(tbox);
                                }
                                finally {
                                    tbox.Close();
                                }
                            }
                        }
                        catch {
                        }

                        break; // Succeded with work
                    }
                    catch (Exception e) {
                        VLog.Error("MAIN", "Layout Operation failed", e);
                    }
                }
            }
        }

        #endregion

        #region Project Manager Events
        private void projectManager_ProjectPropetiesChanged(object sender, ProjectManager.ProjectPropertiesEventArgs ppe) {
            if (Global.ProjectManager.ProjectLoaded) {
                // The window title shows the project name from its general configuration, or just
                // "Zalrafen" when no project is loaded.
                this.Text = String.Format("Zalrafen - {0}", Global.ProjectManager.CurrentProjectFile.Config.General.Name);

                // The renderer is rebuilt only when it is already initialized and the event asks
                // for a reinit, which keeps the current fullscreen state.
                if (Global.Renderer != null && Global.Renderer.Initialized && ppe.ReinitRenderer)
                    this.InitOrReinitRenderer(this.fullscreen, false, false);
            }
            else {
                this.Text = "Zalrafen";
            }


            // Editors are told to refresh whether or not a project is loaded, so they also react
            // when a project is closed.
            VDesigner.NotifyEditors(this, EditorServiceType.Refresh, null);
        }

        private void ProjectManager_ProjectClosing(object sender, System.ComponentModel.CancelEventArgs e) {
            // The project layout is saved while the project is still loaded, because PersistLayout
            // does nothing once no project is loaded.
            if (VDesigner.Config.Layout.Autosave)
                PersistLayout(LayoutType.Project, true);
        }
        #endregion Project Manager
    }


}
