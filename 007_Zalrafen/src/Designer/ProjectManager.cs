using System;
using System.ComponentModel;
using System.IO;
using System.Windows.Forms;
using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using Zalrafen.Designer.Shared;

namespace Zalrafen.Designer
{
    /// <summary>
    /// The Designer's current project (.vzp) and the scenes opened from it: open, create, close and
    /// edit projects; new, load and save scenes through the designer scene user, shown as documents
    /// of the document manager.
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

        private const string SceneFilter = "Zalrafen Scene (*.vzs)|*.vzs|All Files (*.*)|*.*";
        private const string ProjectFilter = "Zalrafen Project (*.vzp)|*.vzp";
        private const string ArchiveFilter = "Zalrafen Archive (*.zip)|*.zip";

        private readonly IWin32Window owner;
        private readonly DocumentManager documentManager;
        private readonly DesignerSceneUser designerSceneUser = new DesignerSceneUser();
        private ProjectFile currentProjectFile;
        private string currentProjectPath;
        private string lastProjectFolder;
        private int newSceneCount;

        public ProjectManager(IWin32Window owner, DocumentManager documentManager)
        {
            this.owner = owner;
            this.documentManager = documentManager;
        }

        public ProjectFile CurrentProjectFile { get { return this.currentProjectFile; } }

        public bool ProjectLoaded { get { return this.currentProjectFile != null; } }

        public DocumentManager DocumentManager { get { return this.documentManager; } }

        public DesignerSceneUser DesignerSceneUser { get { return this.designerSceneUser; } }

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
        /// The project browser: opens the chosen project, or runs CreateProject for "New".
        /// </summary>
        public bool SelectRecentProject(IWin32Window owner)
        {
            string path;
            switch (new ProjectBrowser().BrowseProject(owner, out path))
            {
                case ProjectBrowserResult.Open: return path != null && OpenProject(path);
                case ProjectBrowserResult.New: return CreateProject(owner);
                default: return false;
            }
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

        private void SetProject(ProjectFile pf, string path)
        {
            this.currentProjectFile = pf;
            this.currentProjectPath = path;
            if (path != null) this.lastProjectFolder = Path.GetDirectoryName(Path.GetDirectoryName(path));
            if (this.ProjectChanged != null) this.ProjectChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Releases the scenes no document and no renderer uses any more.
        /// </summary>
        public void PurgeWatcher()
        {
            GC.Collect();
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
        /// The scene dialog, started in the project's folder; afterProjectOpen only changes its title.
        /// </summary>
        public IDocument LoadScene(bool afterProjectOpen)
        {
            if (this.currentProjectFile == null) return null;
            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                dlg.Title = afterProjectOpen ? "Open a scene of the project" : "Open Scene";
                dlg.Filter = SceneFilter;
                dlg.InitialDirectory = this.currentProjectFile.ProjectDesignPath;
                if (dlg.ShowDialog(this.owner) != DialogResult.OK) return null;
                return LoadScene(new Uri(dlg.FileName));
            }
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
        /// empty is the "New Empty" command, the other one "New Scene"; both start with an empty scene.
        /// </summary>
        public IDocument NewScene(bool empty)
        {
            if (this.currentProjectFile == null) return null;
            VScene scene = new VScene();
            Uri uri = this.documentManager.GetMemoryUri("New" + (++this.newSceneCount) + ".vzs");
            this.designerSceneUser.IngestScene(scene, uri);
            return this.documentManager.OpenDocument(scene, uri);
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
            if (!uri.IsFile && !autoSave) return SaveSceneAs(uri);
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
            using (SaveFileDialog dlg = new SaveFileDialog())
            {
                dlg.Filter = SceneFilter;
                dlg.InitialDirectory = this.currentProjectFile.ProjectDesignPath;
                dlg.FileName = Path.GetFileName(documentUri.LocalPath);
                if (dlg.ShowDialog(this.owner) != DialogResult.OK) return false;
                Uri newUri = new Uri(dlg.FileName);
                if (!SaveScene(sh, newUri, false)) return false;
                this.designerSceneUser.RenameScene(sh, newUri);
                this.documentManager.RenameDocument(documentUri, newUri);
                return true;
            }
        }

        /// <summary>
        /// Writes a changed scene next to its file as "name.vzs.autosave"; memory scenes are skipped.
        /// </summary>
        public void AutoSaveScene(Uri documentUri)
        {
            IDocument doc;
            ISceneHandle sh = this.documentManager.GetScene(documentUri, out doc);
            if (sh == null || !sh.NeedSave || !documentUri.IsFile) return;
            this.designerSceneUser.SaveDesignerScene(sh, new Uri(documentUri.LocalPath + ".autosave"), this.currentProjectFile.UriManager, null, null);
        }

        public void UnuseScene(VScene scene)
        {
            if (scene != null && scene.SceneHandle != null) this.designerSceneUser.ReleaseScene(scene.SceneHandle);
        }

        #endregion

        #region Import / Export

        /// <summary>
        /// Extracts a project archive into a chosen folder and opens the project found in it.
        /// </summary>
        public void ImportArchive()
        {
            string archive = AskFile(new OpenFileDialog(), "Import Archive", ArchiveFilter, null);
            if (archive == null) return;
            using (FolderBrowserDialog fb = new FolderBrowserDialog())
            {
                if (fb.ShowDialog(this.owner) != DialogResult.OK) return;
                string project = ProjectManagement.Extract(archive, fb.SelectedPath, false, null);
                if (project != null) OpenProject(project);
            }
        }

        /// <summary>
        /// Writes the whole project (design files) into one archive.
        /// </summary>
        public void ExportSceneArchive(ISceneHandle sceneHandle)
        {
            ExportProject("Export Scene Archive");
        }

        public void ExportRuntimeArchive(ISceneHandle sceneHandle)
        {
            ExportProject("Export Runtime Archive");
        }

        public void ExportScenePresentation(IDocument document)
        {
            ExportProject("Export Presentation");
        }

        public void ExportDirector()
        {
            ExportProject("Export Director");
        }

        private void ExportProject(string title)
        {
            if (this.currentProjectFile == null) return;
            string target = AskFile(new SaveFileDialog(), title, ArchiveFilter, this.currentProjectFile.Config.General.Name + ".zip");
            if (target == null) return;
            using (FileStream fs = File.Create(target))
            {
                ProjectManagement.Archive(this.currentProjectFile, fs, null, this.owner);
            }
        }

        private string AskFile(FileDialog dlg, string title, string filter, string fileName)
        {
            using (dlg)
            {
                dlg.Title = title;
                dlg.Filter = filter;
                if (fileName != null) dlg.FileName = fileName;
                return dlg.ShowDialog(this.owner) == DialogResult.OK ? dlg.FileName : null;
            }
        }

        #endregion
    }
}
