using System;
using System.ComponentModel;
using System.IO;
using System.Windows.Forms;
using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using Zalrafen.Designer.Shared;
using Zalrafen.Designer.Wizards;

namespace Zalrafen.Designer
{
    /// <summary>
    /// The Designer's current project (.vzp) and the scenes opened from it: open, create, close and
    /// edit projects; new, load and save scenes through the designer scene user, shown as documents
    /// of the document manager; exports of scenes and projects.
    /// </summary>
    internal class ProjectManager
    {
        public class ProjectPropertiesEventArgs : EventArgs
        {
            /// <summary>
            /// True when the change needs the renderer to be set up again.
            /// </summary>
            public readonly bool ReinitRenderer;

            public ProjectPropertiesEventArgs(bool reinitRenderer)
            {
                this.ReinitRenderer = reinitRenderer;
            }
        }

        public delegate void ProjectPropertiesEventHandler(object sender, ProjectPropertiesEventArgs ppe);

        public event EventHandler ProjectChanged;
        public event CancelEventHandler ProjectClosing;
        public event ProjectPropertiesEventHandler ProjectPropertiesChanged;

        /// <summary>The layout that exports name: the renderer's own default layout.</summary>
        private const string DefaultLayout = "*DefaultLayout*";

        private readonly IWin32Window owner;
        private readonly DocumentManager documentManager;
        private readonly DesignerSceneUser designerSceneUser = new DesignerSceneUser();
        private ProjectFile currentProjectFile;
        private string currentProjectPath;
        private string lastProjectFolder;
        private int newSceneCount;
        private WizardManager wizardManager;

        public ProjectManager(IWin32Window owner, DocumentManager documentManager)
        {
            this.owner = owner;
            this.documentManager = documentManager;
        }

        public ProjectFile CurrentProjectFile { get { return this.currentProjectFile; } }

        public bool ProjectLoaded { get { return this.currentProjectFile != null; } }

        public DocumentManager DocumentManager { get { return this.documentManager; } }

        public DesignerSceneUser DesignerSceneUser { get { return this.designerSceneUser; } }

        /// <summary>
        /// The scene and project wizards of the Designer's assembly, found on first use.
        /// </summary>
        private WizardManager Wizards
        {
            get
            {
                if (this.wizardManager == null)
                {
                    this.wizardManager = new WizardManager();
                    this.wizardManager.AddAssembly(typeof(ProjectManager).Assembly);
                }
                return this.wizardManager;
            }
        }

        #region Project

        /// <summary>
        /// Closes the current project first; false when that is cancelled or the file can't be read.
        /// </summary>
        public bool OpenProject(string path)
        {
            if (!CloseCurrentProject()) return false;
            try
            {
                Version version;
                ProjectFile pf;
                using (FileStream fs = File.OpenRead(path))
                {
                    pf = ProjectFile.FromStream(fs, out version);
                }
                pf.Initialize(Path.GetDirectoryName(path));
                // The project's data pool folders, as the Presenter's runner makes them.
                ZalrafenProjectSchemeManager folders = pf.UriManager.SchemeManagers["zalrafen"] as ZalrafenProjectSchemeManager;
                if (folders != null) folders.CreateFolders();
                SetProject(pf, path);
                return true;
            }
            catch (Exception ex)
            {
                VLog.Error("Project", "Failed to open project " + path, ex);
                return false;
            }
        }

        /// <summary>
        /// Asks ProjectClosing listeners and closes all documents (asking to save); false when
        /// either cancels. True when no project is open.
        /// </summary>
        public bool CloseCurrentProject()
        {
            if (this.currentProjectFile == null) return true;
            CancelEventArgs e = new CancelEventArgs();
            if (this.ProjectClosing != null) this.ProjectClosing(this, e);
            if (e.Cancel) return false;
            if (!this.documentManager.CloseAllDocuments(true)) return false;
            this.currentProjectFile.Dispose();
            SetProject(null, null);
            return true;
        }

        /// <summary>
        /// The project browser: opens the chosen project, or runs CreateProjectFromTemplate for "New".
        /// </summary>
        public bool SelectRecentProject(IWin32Window owner)
        {
            string path;
            switch (new ProjectBrowser().BrowseProject(owner, out path))
            {
                case ProjectBrowserResult.Open: return path != null && OpenProject(path);
                case ProjectBrowserResult.New: return CreateProjectFromTemplate(owner);
                default: return false;
            }
        }

        /// <summary>
        /// The project wizard browser: the project template chosen (a create project wizard) fills the
        /// new project, which is written where the browser names it.
        /// </summary>
        public bool CreateProjectFromTemplate(IWin32Window owner)
        {
            string path;
            ICreateProjectWizard wizard;
            ProjectFile pf;
            using (ProjectWizardBrowser browser = new ProjectWizardBrowser(this.Wizards.GetWizards(typeof(ICreateProjectWizard))))
            {
                pf = browser.CreateProjectFile(owner, "New Project", out path, out wizard);
            }
            if (pf == null || path == null || !CloseCurrentProject()) return false;
            pf.Initialize(Path.GetDirectoryName(path));
            if (wizard != null) wizard.CreateProject(pf);
            using (FileStream fs = File.Create(path))
            {
                pf.ToStream(fs);
            }
            return OpenProject(path);
        }

        /// <summary>
        /// The create project wizard; the project goes to a folder of its name under the chosen one.
        /// </summary>
        public bool CreateProject(IWin32Window owner)
        {
            ProjectFile pf = new ProjectFile("New Project");
            string folder = this.lastProjectFolder ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            ProjectConfig cfg = CreateProjectWizard.ShowDialog(owner, new string[0], pf.Config, ref folder);
            if (cfg == null || !CloseCurrentProject()) return false;
            pf.Config.CopyFrom(cfg);
            this.lastProjectFolder = folder;
            string dir = Path.Combine(folder, cfg.General.Name);
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, cfg.General.Name + ".vzp");
            using (FileStream fs = File.Create(path))
            {
                pf.ToStream(fs);
            }
            return OpenProject(path);
        }

        /// <summary>
        /// Edits the project's configuration; true when changed with OK (pf then holds the change).
        /// </summary>
        public bool EditProjectProperties(IWin32Window owner, ProjectFile pf)
        {
            IConfiguration modified;
            if (Zalrafen.Config.ConfigForm.EditConfig(owner, pf.Config, out modified, Global.Mainform, pf) != DialogResult.OK || modified == null)
                return false;
            pf.Config.CopyFrom(modified);
            return true;
        }

        public void EditCurrentProjectProperties()
        {
            if (this.currentProjectFile == null) return;
            if (!EditProjectProperties(this.owner, this.currentProjectFile)) return;
            SaveProjectFile();
            if (this.ProjectPropertiesChanged != null) this.ProjectPropertiesChanged(this, new ProjectPropertiesEventArgs(true));
        }

        /// <summary>
        /// Copies the project file aside, named with the version that wrote it, before it is overwritten.
        /// </summary>
        public static void BackupProjectFile(Version assemblyVersion, string path)
        {
            if (!File.Exists(path)) return;
            File.Copy(path, path + "." + (assemblyVersion != null ? assemblyVersion.ToString() : "old") + ".bak", true);
        }

        private void SaveProjectFile()
        {
            using (FileStream fs = File.Create(this.currentProjectPath))
            {
                this.currentProjectFile.ToStream(fs);
            }
        }

        /// <summary>
        /// An opened project goes to the top of the project browser's recent projects.
        /// </summary>
        private void SetProject(ProjectFile pf, string path)
        {
            this.currentProjectFile = pf;
            this.currentProjectPath = path;
            if (path != null)
            {
                this.lastProjectFolder = Path.GetDirectoryName(Path.GetDirectoryName(path));
                MRUProjects recent = MRUProjects.Load();
                recent.Add(path);
                recent.Save();
            }
            if (this.ProjectChanged != null) this.ProjectChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Hands the changes of the files the open project's nodes watch to them (none when no project is open).
        /// </summary>
        public void PurgeWatcher()
        {
            this.currentProjectFile?.UriManager.SchemeManagers.PurgeWatches();
        }

        #endregion

        #region Scenes

        /// <summary>
        /// Opens a scene chosen in a file dialog; null when cancelled.
        /// </summary>
        public IDocument LoadScene()
        {
            return LoadScene(false);
        }

        /// <summary>
        /// The scene dialog in the project's scene folder, whose scenes get the project's zalrafen Uris;
        /// afterProjectOpen makes no difference.
        /// </summary>
        public IDocument LoadScene(bool afterProjectOpen)
        {
            if (this.currentProjectFile == null) return null;
            FileSelectionType selection;
            Uri uri = UseFileDialogs.SelectFileToOpen(DataPool.Scenes, this.currentProjectFile.UriManager, null, out selection);
            return uri == null ? null : LoadScene(uri);
        }

        /// <summary>
        /// A scene already open in a document is brought to front instead of loaded again.
        /// </summary>
        public IDocument LoadScene(Uri uri)
        {
            IDocument doc = this.documentManager.GetDocument(uri);
            if (doc != null)
            {
                ((Control)doc).Focus();
                return doc;
            }
            ISceneHandle sh = this.designerSceneUser.LoadScene(uri, this.currentProjectFile.UriManager, null);
            return sh == null ? null : this.documentManager.OpenDocument(sh.Scene, uri);
        }

        public IDocument LoadScene(ISceneHandle sceneHandle)
        {
            IDocument doc = this.documentManager.GetDocument(sceneHandle);
            if (doc != null) return doc;
            this.designerSceneUser.UseScene(sceneHandle);
            return this.documentManager.OpenDocument(sceneHandle.Scene, sceneHandle.Uri);
        }

        /// <summary>
        /// A new scene in memory ("New1.vzs", ...), opened as a document; it gets a file on Save As.
        /// Null when cancelled.
        /// </summary>
        public IDocument NewScene(bool empty)
        {
            Uri uri;
            VScene scene = MakeScene(empty, out uri);
            return scene == null ? null : this.documentManager.OpenDocument(scene, uri);
        }

        /// <summary>
        /// empty is the "New Empty" command, which makes the scene with the default scene wizard (an
        /// empty scene); "New Scene" offers the scene wizards (and the open repositories' scenes) and
        /// names the scene as the wizard browser says. The scene is taken in by the designer scene user
        /// under its memory Uri; null when cancelled.
        /// </summary>
        internal VScene MakeScene(bool empty, out Uri uri)
        {
            uri = null;
            if (this.currentProjectFile == null) return null;
            string name = "New" + (this.newSceneCount + 1);
            string path = null;
            ICreateSceneWizard wizard = this.Wizards.BrowseWizards(typeof(ICreateSceneWizard), ref name, ref path, null, empty) as ICreateSceneWizard;
            VScene scene = wizard == null ? null : wizard.CreateScene(this.owner, name);
            if (scene == null) return null;
            this.newSceneCount++;
            uri = this.documentManager.GetMemoryUri(name + ".vzs");
            this.designerSceneUser.IngestScene(scene, uri);
            return scene;
        }

        public bool SaveScene(Uri documentUri)
        {
            IDocument doc;
            ISceneHandle sh = this.documentManager.GetScene(documentUri, out doc);
            return sh != null && SaveScene(sh, documentUri, false);
        }

        /// <summary>
        /// Memory scenes have no file yet, so they are saved with Save As.
        /// </summary>
        public bool SaveScene(ISceneHandle sceneHandle, Uri uri, bool autoSave)
        {
            if (UriEx.IsUnsaved(uri) && !autoSave) return SaveSceneAs(uri);
            try
            {
                this.designerSceneUser.SaveDesignerScene(sceneHandle, uri, this.currentProjectFile.UriManager, null, null);
                sceneHandle.NeedSave = false;
                return true;
            }
            catch (Exception ex)
            {
                VLog.Error("Scene", "Failed to save scene " + uri, ex);
                return false;
            }
        }

        public bool SaveSceneAs(Uri documentUri)
        {
            IDocument doc;
            ISceneHandle sh = this.documentManager.GetScene(documentUri, out doc);
            if (sh == null) return false;
            Uri newUri = UseFileDialogs.SelectFileForSave(DataPool.Scenes, this.currentProjectFile.UriManager, documentUri);
            if (newUri == null || !SaveScene(sh, newUri, false)) return false;
            this.designerSceneUser.RenameScene(sh, newUri);
            this.documentManager.RenameDocument(documentUri, newUri);
            return true;
        }

        /// <summary>
        /// Writes a changed scene next to its file as "name.vzs.autosave"; memory scenes are skipped.
        /// </summary>
        public void AutoSaveScene(Uri documentUri)
        {
            IDocument doc;
            ISceneHandle sh = this.documentManager.GetScene(documentUri, out doc);
            if (sh == null || !sh.NeedSave || UriEx.IsUnsaved(documentUri)) return;
            this.designerSceneUser.SaveDesignerScene(sh, new Uri(documentUri.AbsoluteUri + ".autosave"), this.currentProjectFile.UriManager, null, null);
        }

        public void UnuseScene(VScene scene)
        {
            if (scene != null && scene.SceneHandle != null) this.designerSceneUser.ReleaseScene(scene.SceneHandle);
        }

        #endregion

        #region Import / Export

        /// <summary>
        /// File, Import, Archive: the scene of a scene archive (.vza), read into the project by ReadArchive, opens as a
        /// document. Null when cancelled.
        /// </summary>
        public IDocument ImportArchive()
        {
            Uri scene = ReadArchive();
            return scene == null ? null : LoadScene(scene);
        }

        /// <summary>
        /// The archive dialog, then the archive, as File, Export, Scene Archive writes it, read into the project with
        /// the resources confirmed in the resources form. The archive names the scene's place in the project: the
        /// scene is written there (a scene already there stays) and its Uri returned; null when cancelled.
        /// </summary>
        internal Uri ReadArchive()
        {
            if (this.currentProjectFile == null) return null;
            FileSelectionType selection;
            Uri uri = UseFileDialogs.SelectFileToOpen(DataPool.Archive, this.currentProjectFile.UriManager, null, out selection);
            if (uri == null) return null;
            return Persistence.ReadArchive(uri, this.currentProjectFile.UriManager, true, ConfirmResources("Select Resources to Import into Project", false), null) as Uri;
        }

        /// <summary>
        /// File, Export Scene Archive of a scene document: the scene and the resources chosen in the
        /// resources form, as a scene archive (.vza).
        /// </summary>
        public void ExportSceneArchive(ISceneHandle sceneHandle)
        {
            Uri uri = AskExport(DataPool.Archive, sceneHandle, "vza");
            if (uri != null) ExportSceneArchive(sceneHandle, uri, ConfirmResources("Select Resources to Export", true));
        }

        public bool ExportSceneArchive(ISceneHandle sceneHandle, Uri uri, UriCollectionEventHandler resources)
        {
            PublishContext context = this.currentProjectFile.CreatePublishContext(PublishOptions.None, SignSceneWhen.ExportedToVZA, null);
            return Persistence.ExportArchive(uri, this.currentProjectFile.UriManager, sceneHandle, resources, null, null, false, context);
        }

        /// <summary>
        /// The runtime archive (.vza) of a scene document: the scene in runtime form and the scenes and
        /// resources it uses.
        /// </summary>
        public void ExportRuntimeArchive(ISceneHandle sceneHandle)
        {
            Uri uri = AskExport(DataPool.Archive, sceneHandle, "vza");
            if (uri != null) ExportRuntimeArchive(sceneHandle, uri, ConfirmResources("Select Resources to Export", true));
        }

        public bool ExportRuntimeArchive(ISceneHandle sceneHandle, Uri uri, UriCollectionEventHandler resources)
        {
            using (Stream stream = this.currentProjectFile.UriManager.GetWriteStream(uri))
            {
                return RuntimeArchiveManifest.Write(stream, this.currentProjectFile.UriManager, sceneHandle, resources, null, null, this.currentProjectFile.GetProjectLicense(), PublishOptions.None);
            }
        }

        /// <summary>
        /// File, Export, Presentation: the active document's scene as a presentation (.vpr) that the
        /// Presenter plays with the project's settings, on the default layout.
        /// </summary>
        public void ExportScenePresentation(IDocument document)
        {
            VScene scene = document == null ? null : document.DocumentInstance as VScene;
            if (scene == null || scene.SceneHandle == null) return;
            Uri uri = AskExport(DataPool.PresentationFile, scene.SceneHandle, "vpr");
            if (uri != null) ExportScenePresentation(scene.SceneHandle, uri, ConfirmResources("Select Resources to Export", true));
        }

        public void ExportScenePresentation(ISceneHandle sceneHandle, Uri uri, UriCollectionEventHandler resources)
        {
            PublishContext context = this.currentProjectFile.CreatePublishContext(PublishOptions.None, SignSceneWhen.ExportedToVPR, null);
            Persistence.Publish(uri, this.currentProjectFile, DefaultLayout, new[] { sceneHandle }, resources, null, context);
        }

        /// <summary>
        /// File, Export, Director: the runtime options (its Window and Process pages, starting from the
        /// project's settings), then the project with them and the project's profile as a director (.vzd).
        /// </summary>
        public void ExportDirector()
        {
            if (this.currentProjectFile == null) return;
            IConfiguration options;
            if (Zalrafen.Config.ConfigForm.EditConfig(this.owner, new RuntimeOptions(this.currentProjectFile.Config), out options, Global.Mainform, this.currentProjectFile) != DialogResult.OK || options == null)
                return;
            Uri uri = UseFileDialogs.SelectFileForSave(DataPool.Director, this.currentProjectFile.UriManager, ZalrafenUri.FromDataPool(DataPool.Director, this.currentProjectFile.Config.General.Name + ".vzd"));
            if (uri != null) ExportDirector(uri, (RuntimeOptions)options);
        }

        public void ExportDirector(Uri uri, RuntimeOptions options)
        {
            object profile = IxsaZa.VProfile.PROFILES[this.currentProjectFile.Config.Profile.ProfileID];
            DirectorManifest.Write(uri, this.currentProjectFile, profile, DefaultLayout, options, this.currentProjectFile.GetProjectLicense());
        }

        /// <summary>
        /// The export's file, named after the scene, in the data pool that the export writes.
        /// </summary>
        private Uri AskExport(DataPool pool, ISceneHandle sceneHandle, string extension)
        {
            if (this.currentProjectFile == null || sceneHandle == null) return null;
            string name = sceneHandle.Uri == null ? "Scene" : Path.GetFileNameWithoutExtension(sceneHandle.Uri.AbsolutePath);
            return UseFileDialogs.SelectFileForSave(pool, this.currentProjectFile.UriManager, ZalrafenUri.FromDataPool(pool, name + "." + extension));
        }

        /// <summary>
        /// The resources form, where the user chooses what an export takes along or an import takes in.
        /// </summary>
        private static UriCollectionEventHandler ConfirmResources(string title, bool exporting)
        {
            return delegate(object sender, UriCollectionEventArgs e)
            {
                e.Cancel = VDesigner.ZalrafenDesigner.ShowUriCollectionForm(title, e.UriCollection, UriCollectionFormSizes.Sizes, false, exporting);
                e.UseOwner = VDesigner.ZalrafenDesigner.MainForm;
            };
        }

        #endregion
    }
}
