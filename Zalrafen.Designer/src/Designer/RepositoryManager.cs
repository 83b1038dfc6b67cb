using System;
using System.Collections;

using System.Collections.Specialized;
using System.IO;
using System.Diagnostics;
using System.Drawing.Design;
using System.Windows.Forms;

using System.ComponentModel;

using System.Runtime.Serialization;

using TD.SandDock;


using Microsoft.VisualBasic;

using Zalrafen.Kernel;
using Zalrafen.Repository;

using Zalrafen.Kernel.IO;

using Zalrafen.Designer.Shared;

namespace Zalrafen.Designer
{
    using Repository = Zalrafen.Repository.Repository;

    /// <summary>
    /// The class responsible to manage Repositories (open, create, close,...)
    /// </summary>
    internal class RepositoryManager
    {
        /// <summary>
        /// Type of a Repository
        /// </summary>
        internal enum RepositoryType
        {
            /// <summary>Undefined Repository</summary>
            None = 0,
            /// <summary>System wide Repository</summary>
            System = 1,
            /// <summary>Project local Repository</summary>
            Project = 2,
            /// <summary>Other Repository</summary>
            Custom = 3
        };

        /// <summary>
        /// Open panels keyed by RepositoryBookmark. Lookups use RepositoryBookmark.Equals, so a
        /// bookmark rebuilt from its Tag string finds the same entry as the original.
        /// </summary>
        private System.Collections.Hashtable reps = new System.Collections.Hashtable();
        /// <summary>
        /// Most recently opened custom repositories, newest first, at most 10 entries. Stored per
        /// project.
        /// </summary>
        private RepositoryBookmarkCollection recent = new RepositoryBookmarkCollection();

        private TD.SandDock.SandDockManager dockingManager = null;
        private ToolStripMenuItem miSystem = null;
        private ToolStripMenuItem miProject = null;
        private ToolStripMenuItem miRecent = null;
        private DockControl dockedToolbox = null;

        internal RepositoryManager(
            TD.SandDock.SandDockManager dockingManager,
            ToolStripMenuItem miSystem,
            ToolStripMenuItem miProject,
            ToolStripMenuItem miRecent,
            TD.SandDock.DockControl dockedToolbox)
        {
            this.dockedToolbox = dockedToolbox;

            this.dockingManager = dockingManager;
            this.dockingManager.ResolveDockControl += new TD.SandDock.ResolveDockControlEventHandler(dockingManager_ResolveDockControl);
            this.dockingManager.DockControlRemoved += new TD.SandDock.DockControlEventHandler(dockingManager_DockControlRemoved);
            this.dockingManager.DockControlClosing += new TD.SandDock.DockControlClosingEventHandler(dockingManager_DockControlClosing);

            this.miSystem = miSystem;
            this.miSystem.DropDownItemClicked += new ToolStripItemClickedEventHandler(mi_DropDownItemClicked);
            this.miProject = miProject;
            this.miProject.DropDownItemClicked += new ToolStripItemClickedEventHandler(mi_DropDownItemClicked);
            this.miRecent = miRecent;
            this.miRecent.DropDownItemClicked += new ToolStripItemClickedEventHandler(mi_DropDownItemClicked);
        }

        /// <summary>
        /// Maps a dock panel Guid to the bookmark Tag string in HKCU so the panel can be rebuilt
        /// when a saved layout is loaded. Registry errors are ignored, so a panel that cannot be
        /// recorded just won't be restored.
        /// </summary>
        private static void SaveTag(Guid guid, string tag)
        {
            try
            {
                Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Zalrafen Technology Group\Zalrafen 2008\Repositories").SetValue(guid.ToString("B"), tag);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns null on any failure, including a missing key (OpenSubKey returns null and
        /// GetValue then throws). Callers treat null as "not a repository panel".
        /// </summary>
        private static string LoadTag(Guid guid)
        {
            try
            {
                return Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Zalrafen Technology Group\Zalrafen 2008\Repositories", false).GetValue(guid.ToString("B")) as string;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Initializes the Repository Manager
        /// </summary>
        public void Initialize()
        {
            // The system and project menus must be filled before any bookmark is opened.
            // GetRepositoryType classifies an open bookmark by looking for it in these menus.
            CreateMenu(miSystem, FindSystemRepositories());
            CreateMenu(miProject, FindProjectRepositories());
            LoadRecent();
            CreateMenu(miRecent, recent);
        }

        /// <summary>
        /// Uninitializes the Repository Manager (incl. closing all open Repositories)
        /// </summary>
        public void Uninitialize()
        {
            CloseAll();
        }

        /// <summary>
        /// Tries two streams of the Recent_Reps storage in turn. The first argument is false on the
        /// first pass and true on the second, and the loop stops at the first one that loads. If
        /// both fail, or Load returns null, the result is an empty collection, never null.
        /// </summary>
        private void LoadRecent()
        {
            // Needs a loaded project, because the storage is keyed by the current project file ID.
            // Any exception from that lookup is swallowed by the loop.
            recent = null;

            for (int i = 0; i < 2; i++)
            try
            {
                using (System.IO.Stream s = DesignIO.GetStream(i == 1, false, DesignIO.StdStorage.Recent_Reps, Global.ProjectManager.CurrentProjectFile.ID))
                {
                    recent = RepositoryBookmarkCollection.Load(s);
                }
                break;
            }
            catch
            {
            }

            if (recent == null)
            {
                recent = new RepositoryBookmarkCollection();
            }
        }

        /// <summary>
        /// Write failures are ignored, so the recent list may then only last for this session.
        /// </summary>
        private void SaveRecent()
        {
            try
            {
                using (System.IO.Stream s = DesignIO.GetStream(false, true, DesignIO.StdStorage.Recent_Reps, Global.ProjectManager.CurrentProjectFile.ID))
                {
                    recent.Save(s);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// A bookmark already in the list keeps its position and is not moved to the front. Only
        /// new ones go in at index 0. Past 10 entries the oldest, at the end, are dropped, then the
        /// menu is rebuilt and saved.
        /// </summary>
        private void AddRecent(RepositoryBookmark bm)
        {
            if (!recent.Contains(bm)) recent.Insert(0,bm);
            while (recent.Count > 10) recent.RemoveAt(recent.Count - 1);
            CreateMenu(miRecent,recent);
            SaveRecent();
        }

        /// <summary>
        /// Returns an array with all open Repositories
        /// </summary>
        public Repository[] GetOpenRepositories()
        {
            // Order follows the Hashtable's enumeration, not the order the repositories were
            // opened.
            Repository[] r = new Repository[reps.Count];
            int index = 0;
            foreach (DockedRepository rep in reps.Values)
            {
                r[index++] = rep.RepositoryControl.Repository;
            }
            return r;
        }

        /// <summary>
        /// Toggles a repository open/closed
        /// </summary>
        /// <param name="bm">Repository to toggel</param>
        public void ToggleRepository(RepositoryBookmark bm)
        {
            if (IsOpen(bm))
            {
                CloseRepository(bm);
            }
            else
            {
                OpenRepository(bm);
            }
        }

        /// <summary>
        /// Opens a user specified Repository
        /// </summary>
        public void OpenRepository()
        {
            // Only local files are accepted. A cancelled dialog (null) or a non-file URI returns
            // without doing anything.
            Uri uri = UseFileDialogs.OpenRepository();
            if (uri == null || !uri.IsFile) return;
             
            OpenRepository(RepositoryBookmark.FromPath(uri.LocalPath));
        }

        /// <summary>
        /// Opens a remote Repository by its URL (tcp://server:port/path?name=Repository)
        /// </summary>
        public void OpenWebRepository()
        {
            string url = Interaction.InputBox("URL of the Repository (tcp://server:port/path?name=Repository)", "Open Repository", "tcp://", -1, -1).Trim();
            if (url == "" || url == "tcp://") return;
            OpenRepository(RepositoryBookmark.FromUri(new Uri(url)));
        }

        /// <summary>
        /// Opens all Project specific Repositories (system and project)
        /// </summary>
        /// <param name="all">if false only the first Repository of a group gets opened</param>
        public void OpenProjectRepositories(bool all)
        {
            // With all == false, only the first bookmark-tagged item of each menu is opened.
            // Untagged static menu items are skipped.
            foreach (ToolStripItem mi in miSystem.DropDownItems)
            {
                RepositoryBookmark bm = mi.Tag as RepositoryBookmark;
                if (bm != null)
                {
                    OpenRepository(bm);
                    if (!all) break;
                }
            }
            foreach (ToolStripItem mi in miProject.DropDownItems)
            {
                RepositoryBookmark bm = mi.Tag as RepositoryBookmark;
                if (bm != null)
                {
                    OpenRepository(bm);
                    if (!all) break;
                }
            }
        }

        /// <summary>
        /// Opens a specified Repository.
        /// </summary>
        /// <param name="bm">Repository to open</param>
        public void OpenRepository(RepositoryBookmark bm)
        {
            OpenRepository(bm, Guid.Empty);
        }

        /// <summary>
        /// guid == Guid.Empty means a user-initiated open. The new panel is placed next to an
        /// existing repository tab, or else with the toolbox, and is then opened. Its Tag is
        /// recorded under its Guid, and custom repositories go into the recent list. A non-empty
        /// guid means a layout restore: the docking manager places the panel itself, so placement,
        /// SaveTag and AddRecent are all skipped. Returns null when no project is loaded.
        /// </summary>
        private DockedRepository OpenRepository(RepositoryBookmark bm, Guid guid)
        {
            try
            {
                if (Global.ProjectManager.ProjectLoaded)
                {
                    UriManager ua = Global.ProjectManager.CurrentProjectFile.UriManager;

                    // Already open: the existing panel is returned and no second panel is created.
                    DockedRepository rep = (DockedRepository)reps[bm];
                    if (rep == null)
                    {
                        Repository repEngine = null;
                        // "tcp" URIs open a remote store. Everything else is resolved to a local
                        // path, and the store is opened on the directory that contains the file.
                        if (bm.Uri.Scheme.ToLower() == "tcp")
                        {
                            repEngine = RemoteRepFileStorage.Open(bm.Uri);
                        }
                        else
                        {
                            long start, end;
                            repEngine = RepFileStorage.Open(Path.GetDirectoryName(ua.GetLocalFSPath(bm.Uri, out start, out end)));
                        }
                        RepositoryControl repCtrl = new RepositoryControl();
                        rep = new DockedRepository(dockingManager, repCtrl);
                        rep.TabImage = Properties.Resources.Std33;
                        if (guid != Guid.Empty)
                        {
                            rep.Guid = guid;
                        }
                        else
                        {
                            bool opened = false;
                            // The first other open repository panel found is the one the new panel
                            // is tabbed with. If docking to it fails, the toolbox is not tried
                            // unless opened is still false, which it is.
                            foreach (DockControl dc in dockingManager.GetDockControls())
                            {
                                if (dc is DockedRepository && !rep.Equals(dc) && dc.IsOpen)
                                {
                                    try
                                    {
                                        rep.OpenWith(dc);
                                        opened = true;
                                        break;
                                    }
                                    catch (Exception ex)
                                    {
                                        string msg = string.Format("Could not dock new Repository to existing Repository Tab: {0}", ex.Message);
                                        VLog.Debug("Repository Manager", msg);
                                        break;
                                    }
                                }
                            }
                            if (!opened && dockedToolbox != null)
                            {
                                try
                                {
                                    rep.OpenWith(dockedToolbox);
                                    opened = true;
                                }
                                catch (Exception ex2)
                                {
                                    string msg2 = string.Format("Could not dock new Repository to Toolbox: {0}", ex2.Message);
                                    VLog.Debug("Repository Manager", msg2);
                                }
                            }

                            // Opened even when both docking attempts failed, so the panel still
                            // appears wherever the docking manager places it.
                            rep.Open();
                            SaveTag(rep.Guid, bm.Tag);
                        }
                        // Avoids titles like "Foo Repository Repository". The check ignores case.
                        if (bm.Name.ToLower().Contains("repository"))
                        {
                            rep.Text = bm.Name;
                        }
                        else
                        {
                            rep.Text = bm.Name + " Repository";
                        }
                        // The control's Name holds the full Tag. The close handlers rebuild the
                        // bookmark from it to find this entry in reps, so it must stay equal to
                        // bm.Tag.
                        repCtrl.Name = bm.Tag;
                        repCtrl.Repository = repEngine;
                        // Must come before GetRepositoryType, which returns None for bookmarks not
                        // yet in reps.
                        reps[bm] = rep;

                        if (guid == Guid.Empty)
                        {
                            // Only bookmarks found in neither the system nor the project menu are
                            // Custom and go into the recent list.
                            RepositoryType type = this.GetRepositoryType(bm);
                            if (type == RepositoryType.Custom)
                            {
                                AddRecent(bm);
                            }
                        }
                    }
                    else if (guid != Guid.Empty)
                    {
                        rep.Guid = guid;
                    }
                    return rep;
                }
            }
            catch (Exception ex)
            {
                // The message names the repository and its URI for the user.
                throw new Exception(string.Format("Error opening Repository: {0}\nat {1}\n\n{2}", bm.Name, bm.Uri, ex.Message), ex.InnerException);
            }
            return null;
        }

        /// <summary>
        /// Closes all open Repositories
        /// </summary>
        public void CloseAll()
        {
            // The keys are copied first because CloseRepository removes entries from reps while
            // the loop runs. A failure on one repository does not stop the others from closing.
            RepositoryBookmark[] bms = new RepositoryBookmark[reps.Keys.Count];
            reps.Keys.CopyTo(bms, 0);
            for (int i = 0; i < bms.Length; i++)
            {
                try
                {
                    CloseRepository(bms[i]);
                }
                catch
                {
                }
            }
        }
        
        /// <summary>
        /// Closes a specified Repository.
        /// </summary>
        /// <param name="bm">Repository to close</param>
        public void CloseRepository(RepositoryBookmark bm)
        {
            DockedRepository rep = (DockedRepository)reps[bm];
            if (rep != null)
            {
                // Removed before Close so that the DockControlClosing and DockControlRemoved
                // handlers, which call back into CloseRepository, find nothing and do not close or
                // dispose twice.
                reps.Remove(bm);
                rep.Close();
                rep.RepositoryControl.Dispose();
                rep.Dispose();
            }
        }

        /// <summary>
        /// Returns whether a given Repository is open
        /// </summary>
        /// <param name="bm">Repository</param>
        /// <returns>true if open</returns>
        public bool IsOpen(RepositoryBookmark bm)
        {
            return reps.ContainsKey(bm);
        }

        /// <summary>
        /// Returns None for null or for bookmarks that are not open. Menu items are compared
        /// through bm.Equals, so both the URI and the name must match.
        /// </summary>
        private RepositoryType GetRepositoryType(RepositoryBookmark bm)
        {
            if (bm != null && reps.ContainsKey(bm))
            {
                foreach (ToolStripItem mi in miSystem.DropDownItems)
                {
                    if (bm.Equals(mi.Tag))
                    {
                        return RepositoryType.System;
                    }
                }

                foreach (ToolStripItem mi in miProject.DropDownItems)
                {
                    if (bm.Equals(mi.Tag))
                    {
                        return RepositoryType.Project;
                    }
                }

                return RepositoryType.Custom;
            }
            return RepositoryType.None;
        }

        internal void CreateRepository(IWin32Window parent, RepositoryType repType)
        {
            try
            {

                string path, name, description, details;
                bool autoopen;

                ZalrafenProjectSchemeManager projManager = null;

                switch (repType)
                {
                    case RepositoryType.System:
                        path = GetSystemRepositoriesFolder();
                        break;
                    case RepositoryType.Project:
                        // Requires a loaded project with a "zalrafen" scheme manager. If either is
                        // missing, the exception is caught below and logged.
                        UriManager ua = Global.ProjectManager.CurrentProjectFile.UriManager;
                        projManager = ua.SchemeManagers["zalrafen"] as ZalrafenProjectSchemeManager;
                        path = projManager.GetRepositoryPath();
                        break;
                    case RepositoryType.Custom:
                        // Custom starts with an empty path, which the dialog fills in. The last
                        // argument is true only for system and project repositories.
                        path = @"";
                        break;
                    default:
                        return;
                }

                if (RepositoryEdit.CreateNew(
                    parent,
                    ref path,
                    out name,
                    out description,
                    out autoopen,
                    out details,
                    (repType != RepositoryType.Custom)) == DialogResult.OK)
                {
                    string filename;
                    RepFileStorage.Create(path, name, description, details, out filename);
                    if (autoopen)
                    {
                        if (repType == RepositoryType.Project)
                        {
                            // Project repositories are bookmarked with a zalrafen URI, the same
                            // form FindProjectRepositories builds, so the menu item and the open
                            // panel compare as equal.
                            OpenRepository(new RepositoryBookmark(ZalrafenUri.FromAbsPath(projManager, DataPool.Repository, filename), name));
                        }
                        else
                        {
                            OpenRepository(RepositoryBookmark.FromPath(filename));
                        }
                    }
                    // Only the system and project menus are rebuilt from disk. A new custom
                    // repository reaches the recent menu only through AddRecent when it is opened.
                    if (repType == RepositoryType.Project)
                    {
                        CreateMenu(miProject, FindProjectRepositories());
                    }
                    else if (repType == RepositoryType.System)
                    {
                        CreateMenu(miSystem, FindSystemRepositories());
                    }
                }
            }
            catch (Exception ex)
            {
                VLog.Error("REP", "Creation of Repository failed", ex);
            }
        }

        /// <summary>
        /// Replaces only the items that carry a Tag, so fixed untagged entries such as commands and
        /// separators stay. The bookmarks are inserted at positions 0..n-1, above those entries, in
        /// collection order.
        /// </summary>
        private void CreateMenu(ToolStripMenuItem mi, RepositoryBookmarkCollection rbc)
        {
            for (int i = mi.DropDownItems.Count - 1; i >= 0; i --)
            {
                if (mi.DropDownItems[i].Tag != null) mi.DropDownItems.RemoveAt(i);
            }

            for (int i = 0; i < rbc.Count; i++)
            {
                RepositoryBookmark bm = rbc[i];
                string name = bm.Name;
                ToolStripMenuItem tsmi = new ToolStripMenuItem(name);
                tsmi.Tag = bm;
                // Remote repositories show their host. Local ones show the folder above the
                // repository's own folder, for example C:\Reps\Lib\lib.vzr gives C:\Reps.
                tsmi.ToolTipText = (!bm.Uri.IsZalrafen && !bm.Uri.IsFile) ? bm.Uri.Host : Path.GetDirectoryName(Path.GetDirectoryName(bm.Uri.LocalPath));
                mi.DropDownItems.Insert(i, tsmi);
            }

            if (mi != miRecent) mi.Visible = (mi.DropDownItems.Count >= 0);
        }

        /// <summary>
        /// Uses the OpenState of each ToolStirpButton of the Repository popup menu
        /// to update the checked state of these buttons.
        /// </summary>
        public void UpdateChecked()
        {
            UpdateChecked(miSystem);
            UpdateChecked(miProject);
            UpdateChecked(miRecent);
        }

        /// <summary>
        /// Only items tagged with a bookmark are touched.
        /// </summary>
        private void UpdateChecked(ToolStripMenuItem mi)
        {
            foreach (ToolStripItem si in mi.DropDownItems)
            {
                if (si is ToolStripMenuItem && si.Tag is RepositoryBookmark)
                {
                    ((ToolStripMenuItem)si).Checked = IsOpen((RepositoryBookmark)si.Tag);
                }
            }
        }
        
        /// <summary>
        /// Returns a RepositoryBookmarkCollection of all available according to the currently open project
        /// (those of a "..\Repositories\" relative to the zalrafen URI are "project" and "system" Repositories otherwise)
        /// </summary>
        public static RepositoryBookmarkCollection FindProjectRepositories()
        {
            RepositoryBookmarkCollection reps = new RepositoryBookmarkCollection();
            try
            {
                if (Global.ProjectManager.ProjectLoaded)
                {
                    UriManager ua = Global.ProjectManager.CurrentProjectFile.UriManager;
                    ZalrafenProjectSchemeManager projManager = ua.SchemeManagers["zalrafen"] as ZalrafenProjectSchemeManager;
                    if (projManager != null)
                    {
                        // Each *.vzr anywhere below the project's repository path becomes one
                        // bookmark, named after the folder that contains it. A missing folder or
                        // any other error gives an empty collection.
                        foreach (string path in GetFiles(projManager.GetRepositoryPath(), "*.vzr", true))
                        {
                            string name = Path.GetFileName(Path.GetDirectoryName(path));
                            ZalrafenUri uri = ZalrafenUri.FromAbsPath(projManager, DataPool.Repository, path);
                            reps.Add(new RepositoryBookmark(uri, name));
                        }
                    }
                }
            }
            catch
            {
            }
            return reps;
        }
        
        /// <summary>
        /// Returns a RepositoryBookmarkCollection of all System Repositories
        /// </summary>
        /// <returns>RepositoryBookmarkCollection</returns>
        public static RepositoryBookmarkCollection FindSystemRepositories()
        {
            return FindRepositories(GetSystemRepositoriesFolder());
        }
        
        private static string GetSystemRepositoriesFolder()
        {
            return System.IO.Path.Combine(IOConstants.ZALRAFEN_APP_DATA_PATH, "Repositories");
        }

        /// <summary>
        /// Returns a RepositoryBookmarkCollection of all Repositories below a given folder
        /// (go down the root so that each *.vzr file gets enlisted)
        /// </summary>
        /// <param name="path">Root path</param>
        /// <returns>RepositoryBookmarkCollection</returns>
        public static RepositoryBookmarkCollection FindRepositories(String path)
        {
            RepositoryBookmarkCollection reps = new RepositoryBookmarkCollection();
            try
            {
                // A missing or unreadable folder makes GetFiles throw. The error is swallowed and
                // an empty collection is returned.
                foreach (string file in GetFiles(path, "*.vzr", true))
                {
                    ZalrafenUri uri = ZalrafenUri.FromPath(file);
                    string name = Path.GetFileName(Path.GetDirectoryName(uri.DisplayPathLocal));
                    reps.Add(new RepositoryBookmark(uri, name));
                }
            }
            catch
            {
            }
            return reps;
        }
        
        /// <summary>
        /// Returns a string collection of all files with the given pattern
        /// </summary>
        /// <param name="path">Path</param>
        /// <param name="pattern">Search pattern</param>
        /// <param name="recursive">Recursive search</param>
        /// <returns>Collection of all found files</returns>
        public static StringCollection GetFiles(string path, string pattern, bool recursive)
        {
            StringCollection sc = new StringCollection();
            GetFiles(path, pattern, recursive, sc);
            return sc;
        }
        
        /// <summary>
        /// Depth first: files of a folder are added before those of its subfolders. Throws if the
        /// path does not exist.
        /// </summary>
        private static void GetFiles(string path, string pattern, bool recursive, StringCollection files)
        {
            files.AddRange(Directory.GetFiles(path, pattern));
            if (recursive)
            {
                string[] subdirs = Directory.GetDirectories(path);
                if (subdirs != null)
                {
                    for (int i = 0; i < subdirs.Length; i++)
                    {
                        GetFiles(subdirs[i], pattern, recursive, files);
                    }
                }
            }
        }

        /// <summary>
        /// Called by SandDock for each panel Guid in a loaded layout. A null DockControl tells it
        /// the Guid is not ours. Only Guids recorded by SaveTag are turned back into repositories,
        /// and any failure leaves the panel unresolved.
        /// </summary>
        private void dockingManager_ResolveDockControl(object sender, ResolveDockControlEventArgs e)
        {
            e.DockControl = null;

         
            if (e.Guid == Guid.Empty) return;
            try
            {
                string tag = LoadTag(e.Guid);
                if (tag != null)
                {
                    RepositoryBookmark rb = new RepositoryBookmark(tag);
                    e.DockControl = this.OpenRepository(rb, e.Guid);
                    return;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The bookmark is rebuilt from the Tag stored in the control's Name (see OpenRepository),
        /// which equals the key in reps.
        /// </summary>
        private void dockingManager_DockControlClosing(object sender, DockControlClosingEventArgs e)
        {
            try
            {
                if (e.DockControl is DockedRepository)
                {
                    this.CloseRepository(new RepositoryBookmark(((DockedRepository)e.DockControl).RepositoryControl.Name));
                }
            }
            catch (Exception ex)
            {
                Zalrafen.Kernel.VLog.Error("REP", "unable to Close repository", ex);
            }
        }

        /// <summary>
        /// Removal of a panel that is still open, for example when it is redocked, must not close
        /// the repository. Only removal of a closed panel does.
        /// </summary>
        private void dockingManager_DockControlRemoved(object sender, DockControlEventArgs e)
        {
            try
            {
                if (e.DockControl is DockedRepository)
                {
                    DockedRepository w = e.DockControl as DockedRepository;

                    if (w != null && ! w.IsOpen)
                    {
                        this.CloseRepository(new RepositoryBookmark(w.RepositoryControl.Name));
                    }
                }
            }
            catch (Exception ex)
            {
                Zalrafen.Kernel.VLog.Error("REP", "unable to Close repository", ex); 
            }
        }

        private void mi_DropDownItemClicked(object sender, ToolStripItemClickedEventArgs e)
        {
            // Static items without a bookmark Tag are ignored. Errors are logged rather than
            // shown, so a failed open leaves the menu usable.
            RepositoryBookmark bm = (e.ClickedItem as ToolStripMenuItem)?.Tag as RepositoryBookmark;
            if (bm == null) return;

            try
            {
                ToggleRepository(bm);    
            }
            catch (Exception ex)
            {
                Zalrafen.Kernel.VLog.Error("REP", "Error opening Repository", ex);
            }
        }
    }

    /// <summary>
    /// Serializable representation of a Repository (mostly a file)
    /// put in a Repository id to the collection
    /// </summary>
    [Serializable]
    public class RepositoryBookmark : IVSerializable
    {
        /// <summary>
        /// Tag format: "REPOSITORY!" + name + "!" + absolute URI. The name must not contain '!', or
        /// parsing would split it at the wrong place.
        /// </summary>
        private const string TAG_MARK = "REPOSITORY!";

        private Zalrafen.Kernel.IO.ZalrafenUri uri;
        private string name;

        /// <summary>
        /// Zalrafen URI of the Repository
        /// </summary>
        public ZalrafenUri Uri
        {
            get { return uri; }
        }
        
        /// <summary>
        /// Name of the Repository
        /// </summary>
        public string Name
        {
            get { return name; }
        }

        /// <summary>
        /// Create a RepositoryBookmark from an URI - the URI must contain a name
        /// </summary>
        /// <param name="uri">Uri (i.e. file:///C:/temp/test.vzr?name=test)</param>
        /// <returns>RepositoryBookmark</returns>
        public static RepositoryBookmark FromUri(Uri uri)
        {
            // The trailing "&" lets the last parameter end the same way as the others. For
            // "?name=test", query is "?name=test&", start = 1, end = 10, and the name is
            // Substring(6, 4) = "test". The name comes out lowercased. Without "name=" it becomes
            // "NONAME".
            string query = uri.Query.ToLower() + "&";
            int start = query.IndexOf("name=");
            int end = (start >= 0 ? query.IndexOf("&", start) : -1);
            query = ((start > 0 && end > 0) ? query.Substring(start + 5, end - start - 5) : "NONAME");
            return new RepositoryBookmark(ZalrafenUri.FromString(uri.ToString()), query);
        }

        /// <summary>
        /// Create a RepositoryBookmark from a filename
        /// </summary>
        /// <param name="path">Filename (i.e c:\temp\test.vzr)</param>
        /// <returns>RepositoryBookmark</returns>
        public static RepositoryBookmark FromPath(string path)
        {
            // The name is the folder holding the file: c:\temp\lib\test.vzr gives "lib".
            string name = Path.GetFileName(Path.GetDirectoryName(path));
            return new RepositoryBookmark(ZalrafenUri.FromString(path), name);
        }

        /// <summary>
        /// Initializes a new instance of RepositoryBookmark from a string made through Tag
        /// </summary>
        /// <param name="tag"></param>
        public RepositoryBookmark(string tag)
        {
            if (!IsTag(tag)) throw new ArgumentException("bad tag");
            tag = tag.Substring(TAG_MARK.Length);
            // pos <= 0 rejects tags whose name part is empty. The URI is everything after the
            // first '!' following the mark.
            int pos = tag.IndexOf('!');
            if (pos <= 0) throw new ArgumentException("bad tag, name not found");
            this.name = tag.Substring(0, pos);
            this.uri = ZalrafenUri.FromAbsoluteUri(tag.Substring(pos + 1));
        }

        /// <summary>
        /// Initializes a new instance of RepositoryBookmark
        /// </summary>
        /// <param name="uri">Uri of the Repository</param>
        /// <param name="name">Name of the Repository</param>
        public RepositoryBookmark(ZalrafenUri uri, string name)
        {
            this.uri = uri;
            this.name = name;
        }

        /// <summary>
        /// Test for equality with another Object
        /// </summary>
        /// <param name="obj">Object</param>
        /// <returns>true if they equal otherwise false</returns>
        public override bool  Equals(object obj)
        {
 	         RepositoryBookmark other = obj as RepositoryBookmark;
             // Equal only when both the absolute URI and the name match. The same file under two
             // names counts as two bookmarks.
             if (other != null && other.uri.AbsoluteUri == this.uri.AbsoluteUri)
             {
                 return other.name == this.name;
             }
 	        return false;
        }

        /// <summary>
        /// Serves as a hash function for RepositoryBookmark
        /// </summary>
        /// <returns>The hash code for this instance</returns>
        public override int GetHashCode()
        {
            // Uses only the URI, so bookmarks that differ only by name fall into the same bucket
            // and Equals separates them.
            return this.uri != null ? this.uri.GetHashCode() : 0;
        }

        /// <summary>
        /// Returns a string that represents the current RepositoryBookmark
        /// </summary>
        /// <returns>String of the form "Name (Uri)"</returns>
        public override string ToString()
        {
            return string.Format("{0} ({1})", name, uri);
        }

        /// <summary>
        /// Returns true if the given tag is a RepositoryBookmark tag.
        /// </summary>
        /// <param name="tag">Tag that should be checked</param>
        /// <returns>true if a RepositoryBookmark tag</returns>
        public static bool IsTag(string tag)
        {
            if (tag != null)
                return tag.StartsWith(TAG_MARK);
            else
                return false;
        }

        /// <summary>
        /// Returns a string that contains all information about the RepositoryBookmark.
        /// This string can be helt inside a control tag and used to create a RepositoryBookmark with the constuctor RepositoryBookmark(string tag).
        /// Always check if the string is a RepositoryMark tag with IsTag before creating the object.
        /// </summary>
        /// <returns>The tag string</returns>
        public string Tag
        {
            get
            {
                return string.Format("{0}{1}!{2}", TAG_MARK, name, uri.AbsoluteUri);
            }
        }

        #region IVSerializable Members

        public void Serialize(ISerializer serializer, StreamingContext context)
        {
            serializer.WriteVersion(1);
            serializer.Write(this.uri);
            serializer.Write(this.name);
        }

        public void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            deserializer.ReadVersion(1);
            // Must read in the same order Serialize writes: version, uri, name.
            this.uri = (ZalrafenUri)deserializer.ReadObject();
            this.name = deserializer.ReadString();
        }

        #endregion
    }

    /// <summary>
    /// A collection of RepositoryBookmark that can be data bound in the designer
    /// and is serializable
    /// </summary>
    [ListBindable(true)]
    [TypeConverter(typeof(RepositoryBookmarkCollectionTypeConverter))]
    [Editor(typeof(RepositoryBookmarkCollectionTypeEditor), typeof(UITypeEditor))] 
    public class RepositoryBookmarkCollection : IList, IVSerializable, IDeserializationCallback
    {
        /// <summary>
        /// Holds the deserialized array until OnDeserialization copies it into bookmarks. Until
        /// then the collection looks empty.
        /// </summary>
        [NonSerialized]
        private RepositoryBookmark[] _deser;

        private ArrayList bookmarks = new ArrayList();

        /// <summary>
        /// Initializes a new instance of RepositoryBookmarkCollection
        /// </summary>
        public RepositoryBookmarkCollection()
        {
        }

        #region List Functions

        /// <summary>
        /// Implementation for the IList Interface
        /// </summary>
        public bool IsReadOnly
        {
            get
            {
                return false;
            }
        }

        object IList.this[int index]
        {
            get
            {
                return this[index];
            }
            set
            {
                this[index] = (RepositoryBookmark)value;
            }
        }

        /// <summary>
        /// Get or sets a RepositoryBookmark of the collection
        /// </summary>
        public RepositoryBookmark this[int index]
        {
            get
            {
                return (RepositoryBookmark)(bookmarks[index]);
            }
            set
            {
                bookmarks[index] = value;
            }
        }

        /// <summary>
        /// Removes the item at the given index
        /// </summary>
        public void RemoveAt(int index)
        {
            bookmarks.RemoveAt(index);
        }

        void IList.Insert(int index, object value)
        {
            Insert(index, (RepositoryBookmark)value);
        }

        /// <summary>
        /// Inserts a RepositoryBookmark
        /// </summary>
        public void Insert(int index, RepositoryBookmark value)
        {
            bookmarks.Insert(index, value);
        }

        void IList.Remove(object value)
        {
            Remove((RepositoryBookmark)value);
        }

        /// <summary>
        /// Removes a RepositoryBookmark
        /// </summary>
        public void Remove(RepositoryBookmark value)
        {
            bookmarks.Remove(value);
        }

        bool IList.Contains(object value)
        {
            return Contains((RepositoryBookmark)value);
        }

        /// <summary>
        /// Checks whether the collection contains a RepositoryBookmark
        /// </summary>
        public bool Contains(RepositoryBookmark value)
        {
            return bookmarks.Contains(value);
        }

        /// <summary>
        /// Clears all RepositoryBookmarks of the collection
        /// </summary>
        public void Clear()
        {
            bookmarks.Clear();
        }
        
        int IList.IndexOf(object value)
        {
            return IndexOf((RepositoryBookmark)value);
        }

        /// <summary>
        /// Gets the index of a RepositoryBookmark, otherwise -1
        /// </summary>
        public int IndexOf(RepositoryBookmark value)
        {
            return bookmarks.IndexOf(value);
        }
        
        int IList.Add(object value)
        {
            return Add((RepositoryBookmark)value);
        }

        /// <summary>
        /// Adds a RepositoryBookmark
        /// </summary>
        public int Add(RepositoryBookmark value)
        {
            return bookmarks.Add(value);
        }

        /// <summary>
        /// Adds a range of RepositoryBookmarks
        /// </summary>
        public void AddRange(RepositoryBookmarkCollection range)
        {
            foreach (RepositoryBookmark rb in range)
            {
                Add(rb);
            }
        }

        /// <summary>
        /// Implementation for the IList Interface
        /// </summary>
        public bool IsFixedSize
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Implementation for the ICollection Interface
        /// </summary>
        public bool IsSynchronized
        {
            get
            {
                return false;
            }
        }
        
        /// <summary>
        /// Gets the number of items of the collection
        /// </summary>
        public int Count
        {
            get
            {
                return bookmarks.Count;
            }
        }

        /// <summary>
        /// Copywise Copies the content of the collection to an array starting at a given index
        /// </summary>
        public void CopyTo(Array array, int index)
        {
            bookmarks.CopyTo(array, index);
        }

        /// <summary>
        /// Implementation for the ICollection Interface
        /// </summary>
        public object SyncRoot
        {
            get
            {
                return this;
            }
        }

        /// <summary>
        /// Returns the enumerator of this collection
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            return bookmarks.GetEnumerator();
        }

        #endregion
        
        #region IVSerializable Members

        /// <summary>
        /// Method that is called by a formatter to serialize this object.
        /// </summary>
        public void Serialize(ISerializer serializer, StreamingContext context)
        {
            serializer.WriteVersion(1);
            serializer.Write((RepositoryBookmark[])bookmarks.ToArray(typeof(RepositoryBookmark)));
        }

        /// <summary>
        /// Method that is called by a formatter to deserialize this object.
        /// </summary>
        public void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            deserializer.ReadVersion(1);
            _deser = (RepositoryBookmark[])deserializer.ReadObject();
        }

        #endregion
        #region IDeserializationCallback Members
        /// <summary>
        /// Called when the object is completly deserialized
        /// </summary>
        public void OnDeserialization(object sender)
        {
            // Runs after the whole object graph is read, so the bookmarks in _deser are complete
            // by then.
            bookmarks = new ArrayList(_deser);
            _deser = null;
        }
        #endregion

        /// <summary>
        /// Loads a RepositoryBookmarkCollection from a given stream, or null if failed
        /// </summary>
        /// <param name="stream">Open stream to load the collection from</param>
        /// <returns>RepositoryBookmarkCollection or null if failed</returns>
        public static RepositoryBookmarkCollection Load(System.IO.Stream stream)
        {
            VBinaryFormatter bf = new VBinaryFormatter();
            // The "as" cast gives null when the stream holds a different type. Format errors from
            // the formatter still throw.
            return bf.Deserialize(stream) as RepositoryBookmarkCollection;
        }

        /// <summary>
        /// Saves this RepositoryBookmarkCollection to a given stream
        /// </summary>
        /// <param name="stream">Open stream to save this collection to</param>
        public void Save(System.IO.Stream stream)
        {
            VBinaryFormatter bf = new VBinaryFormatter();
            bf.Serialize(stream, this);

        }        
    }    

    /// <summary>
    /// Window that holds a Zalrafen Repository Control
    /// </summary>
    public class DockedRepository : ShorcutForwardingDockableWindow
    {
        private Zalrafen.Repository.RepositoryControl repControl;

        /// <summary>
        /// Gets the repository control of this docking window
        /// </summary>
        public Zalrafen.Repository.RepositoryControl RepositoryControl
        {
            get { return repControl; }
        }

        /// <summary>
        /// Initializes a new instance of DockedRepository
        /// </summary>
        /// <param name="dockingmanager">DockingManager this window uses</param>
        /// <param name="repControl">RepositoryControl that is the content of this window</param>
        public DockedRepository(TD.SandDock.SandDockManager dockingmanager, Zalrafen.Repository.RepositoryControl repControl)
            : base(dockingmanager, repControl, "REP")
        {
            this.repControl = repControl;
            this.BorderStyle = TD.SandDock.Rendering.BorderStyle.Flat;
        }
    }
}
