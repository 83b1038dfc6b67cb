/*
 * Handles the designer main window's menu and command events and implements its IGlobalBridge
 * members, which other code calls to refresh editors, fetch icons, copy design tags and query the
 * active scene document. Each menu handler compares its sender against known items and forwards to
 * Global.ProjectManager, the document manager, the repository manager, or tools started as
 * processes or loaded by reflection, and most branches log failures through VLog rather than let
 * them escape. Edit commands go through currentEditMenuWindow, whose setter refreshes which edit
 * items are enabled. The File menu's recent-scene items are rebuilt each time it opens and tagged
 * with their Uri, so cmdFile_Execute can load them. LayoutExtras saves and restores renderer flags
 * and property editor widths.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Windows.Forms;
using Microsoft.VisualBasic;
using QwhaleEditor.Logiq_Editor;
using QWhale;
using QWhale.Common;
using QWhale.Editor;
using QWhale.Syntax;
using Syncfusion.Windows.Forms;
using Syncfusion.Windows.Forms.Tools;
using TD.SandDock;

using Zalrafen.Config;
using IxsaZa;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using System.Security.Cryptography.X509Certificates;
using Zalrafen.License;

using Zalrafen.Designer.Shared;

namespace Zalrafen.Designer
{
    public partial class Mainform : Office2007Form, IZalrafenDesigner, IDialogs, VModuleRef.ILoadDesignScene, IGlobalBridge
    {
        /// <summary>
        /// Holds renderer flags and property editor column widths as a small serializable record.
        /// It can be read from the live form, applied back to it, and saved or loaded through
        /// VBinaryFormatter; loading never throws and falls back to defaults.
        /// </summary>
        internal class LayoutExtras : IVSerializable
        {
            public VRenderFlags RenderFlags;

            public int PropEditLabelWidth;

            public int PropEditEditWidth;

            public LayoutExtras()
            {
                // Defaults used when no saved settings exist or loading fails: bounding boxes and
                // statistics on, wireframe off, label column 60 and edit column 120.
                RenderFlags = VRenderFlags.BB | VRenderFlags.Stats;
                PropEditLabelWidth = 60;
                PropEditEditWidth = 120;
            }

            public LayoutExtras(Mainform mainform)
            {
                // Only the three renderer flags backed by menu check states are captured; any
                // other flag bits are not carried over from the live renderer.
                VRenderFlags f = 0;

                if (mainform.cmdRendererShowBB.CheckState == CheckState.Checked)
                {
                    f |= VRenderFlags.BB;
                }
                if (mainform.cmdRendererStats.CheckState == CheckState.Checked)
                {
                    f |= VRenderFlags.Stats;
                }
                if (mainform.cmdRendererWireframe.CheckState == CheckState.Checked)
                {
                    f |= VRenderFlags.Wireframe;
                }

                RenderFlags = f;

                // Width values are copied as they are, with no range check, so whatever Apply
                // later writes back is exactly what was read here.
                PropEditLabelWidth = mainform.propertyEditor.LabelWidth;
                PropEditEditWidth = mainform.propertyEditor.EditWidth;
            }

            public void Apply(Mainform mainform)
            {
                // Each target is updated only if it exists, so Apply can run before the renderer
                // or property editor is created and just skips that part.
                if (Global.Renderer != null)
                {
                    Global.Renderer.RenderFlags = RenderFlags;
                }

                if (mainform != null && mainform.propertyEditor != null)
                {
                    mainform.propertyEditor.LabelWidth = PropEditLabelWidth;
                    mainform.propertyEditor.EditWidth = PropEditEditWidth;
                }
            }

            #region IVSerializable Members

            public void Serialize(ISerializer serializer, StreamingContext context)
            {
                // Deserialize must read the same version and then the same three Int32 values in
                // this order; adding a field means changing both methods and the version together.
                serializer.WriteVersion(1);
                serializer.Write((int)RenderFlags);

                serializer.Write(PropEditLabelWidth);
                serializer.Write(PropEditEditWidth);
            }

            public void Deserialize(IDeserializer deserializer, StreamingContext context)
            {
                deserializer.ReadVersion(1);

                // The stored integer is cast straight back to the flags enum, so bits written by
                // Serialize come back unchanged.
                RenderFlags = (VRenderFlags)deserializer.ReadInt32();

                PropEditLabelWidth = deserializer.ReadInt32();
                PropEditEditWidth = deserializer.ReadInt32();
            }

            #endregion

            public void Save(string path)
            {
                // File.Create replaces any existing file at the path.
                using (FileStream fs = File.Create(path))
                {
                    Save(fs);
                }
            }

            public void Save(Stream strm)
            {
                VBinaryFormatter formatter = new VBinaryFormatter();
                formatter.Serialize(strm, this);
            }

            public static LayoutExtras Load(string path)
            {
                // Any failure, including a missing file, yields a default instance instead of an
                // exception.
                try
                {
                    using (FileStream fs = File.OpenRead(path))
                    {
                        return Load(fs);
                    }
                }
                catch
                {
                    return new LayoutExtras();
                }
            }

            public static LayoutExtras Load(Stream strm)
            {
                try
                {
                    VBinaryFormatter formatter = new VBinaryFormatter();

                    var lo = formatter.Deserialize(strm) as LayoutExtras;
                    // A stream holding some other object type makes the cast give null; throwing
                    // here sends that case into the catch below so it also returns the defaults.
                    if (lo == null) throw new NullReferenceException();
                    return lo;
                }
                catch
                {
                    return new LayoutExtras();
                }
            }
        }

        /// <summary>
        /// Names which kind of layout is meant: the standard one, a project-specific one, or a
        /// reset.
        /// </summary>
        private enum LayoutType
        {
            StandardLayout,
            Project,
            Reset
        }

        #region MenuClick

        /// <summary>
        /// Shared click handler for the Tools menu; the sender decides which branch runs and the
        /// branches have no shared state.
        /// </summary>
        private void miTools_Click(object sender, EventArgs e)
        {
            if (sender == miToolsDebugResourceTables)
            {
                // The resource table viewer gets the renderer's resource manager and a callback
                // that runs work on the window thread.
                var rm = VRenderer.INSTANCE.ResourceManager;

                new DebugResourceTables(rm,Zalrafen.Kernel.VAppliactionHelper.OnWindowThread).Show(this);
            }
            else if (sender == miToolsSceneStatistics)
            {
                // Scene statistics need a loaded project for its UriManager, and they run only
                // when the active document's instance is a VModule; otherwise nothing happens.
                if (!Global.ProjectManager.ProjectLoaded)
                    return;
                try
                {
                    VModule module = ActiveDocument == null ? null : ActiveDocument.DocumentInstance as VModule;

                    if (module != null)
                        new SceneStatsForm(this.ActiveDocument, module, Global.Renderer.ResourceManager, Global.ProjectManager.CurrentProjectFile.UriManager).Show(this);
                }
                catch (Exception ex)
                {
                    VLog.Error("MAIN", "Scene Stats failed", ex);
                }
            }
            else if (sender == miToolsShapeEditor)
            {
                // The shape editor is a professional-edition feature; without it the click does
                // nothing.
                if (!LicInfo.ProfessionalFeatures)
                    return;

                // RemoteShape.exe beside the designer is loaded once and its form type is cached,
                // so later clicks skip the assembly load. If loading fails, the click logs and
                // returns, and the next click tries again.
                if (RemoteShapeAssembly == null)
                {
                    try
                    {
                        string rsa = Path.Combine(Application.StartupPath, "RemoteShape.exe");
                        RemoteShapeAssembly = Assembly.LoadFile(rsa);
                        RemoteShapeMainformType = RemoteShapeAssembly.GetType("Zalrafen.RemoteShape.Mainform", true);
                    }
                    catch (Exception ex)
                    {
                        VLog.Error("MAIN", "Unable to Launch Zalrafen Remote Shaping Tool", ex);
                        return;
                    }
                }

                // A new window is created when none exists or the old one was never created or is
                // gone; otherwise the open window is left as it is. The Closed handler clears the
                // reference so the next click builds a fresh instance.
                if (RemoteShapeMainform == null || !RemoteShapeMainform.Created)
                {
                    // Passing true lets Activator use a non-public parameterless constructor of
                    // the remote form type.
                    this.RemoteShapeMainform = (Form)Activator.CreateInstance(RemoteShapeMainformType, true);
                    this.RemoteShapeMainform.Owner = this;
                    this.RemoteShapeMainform.WindowState = FormWindowState.Normal;
                    this.RemoteShapeMainform.StartPosition = FormStartPosition.CenterParent;
                    this.RemoteShapeMainform.FormBorderStyle = FormBorderStyle.SizableToolWindow;
                    this.RemoteShapeMainform.Closed += new EventHandler(RemoteShapeMainform_Closed);
                    this.RemoteShapeMainform.Show();
                }
            }
            else if (sender == miToolsCapsViewer)
            {
                CapsViewerControl.ShowCapsViewer(this);
            }
            else if (sender == miToolsImageAssembler)
            {
                try
                {
                    System.Diagnostics.Process.Start(Path.Combine(Application.StartupPath, "ImageAssembler.exe"));
                }
                catch (Exception ex)
                {
                    VLog.Error("MAIN", "Launching ImageAssembler failed", ex);
                }
            }
            else if (sender == miToolsCharMap)
            {
                try
                {
                    string windir = Environment.GetEnvironmentVariable("SystemRoot");
                    if (windir != null)
                    {
                        // SystemRoot is an absolute path, so Path.Combine drops the startup folder
                        // and the path resolves to charmap.exe in the Windows system32 folder; if
                        // the variable is missing, nothing starts.
                        System.Diagnostics.Process.Start(Path.Combine(Application.StartupPath, Path.Combine(windir, @"system32\charmap.exe")));
                    }
                }
                catch (Exception ex)
                {
                    VLog.Error("MAIN", "Launching Character Map failed", ex);
                }
            }
            else if (sender == miToolsHardwareProfiles)
            {
                // Profiles are written to disk only when the edit dialog reports a change; a
                // failed save is logged and the edited list stays in memory.
                if (VProfileCollection.Edit(this, ref VProfile.PROFILES))
                {
                    try
                    {
                        VProfile.PROFILES.Save();
                    }
                    catch (Exception ex)
                    {
                        VLog.Error("MAIN", "Error saving Profiles", ex);
                    }
                }
            }
            else if (sender == miToolsMachineConfig)
            {
                // The MachineConfig editor is found by reflection on the IxsaZa assembly and the
                // MethodInfo is cached. If the type or method is not found, the field stays null
                // and the click returns without a message.
                if (this.miEditMachineConfig == null)
                {
                    try
                    {
                        Assembly asm = Assembly.Load("IxsaZa");
                        if (asm != null)
                        {
                            Type t = asm.GetType("IxsaZa.Edit.Launch", false);
                            if (t != null)
                            {
                                this.miEditMachineConfig = t.GetMethod("EditMachineConfig", BindingFlags.Public | BindingFlags.Static);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        VLog.Error("Main", "Can't edit Machine Config", ex);
                    }
                }

                if (this.miEditMachineConfig == null) return;

                // The method is static, so it is invoked with a null target and this form as its
                // only argument; its bool result says whether the configuration was changed and
                // saved.
                bool res = (bool)this.miEditMachineConfig.Invoke(null, new object[] { this });
                if (res)
                {
                    VLog.Info("Main", "Machine Configuration modified and saved");
                    VLog.Info("Main", "You have to restart Zalrafen before changes will take effect");
                }
            }
            else if (sender == miToolsOptions)
            {
                // The colour scheme is read before the dialog opens so a change can be detected by
                // comparing it with the new config afterwards.
                string oldColorScheme = ZalrafenStyle.GetColorScheme();

                IConfiguration new_config;
                if (ConfigForm.EditConfig(this, VDesigner.Config, out new_config, null) == DialogResult.OK)
                {
                    // Update
                    DesignerConfig new_dconfig = (DesignerConfig)new_config;

                    // The edited config is cast to DesignerConfig; the new scheme is read from it
                    // before it replaces the active config.
                    string newColorScheme = new_dconfig.Layout._ColorScheme;

                    VDesigner.SetConfig(new_dconfig);

                    VLog.Info("Designer", "Saving Designer Options");

                    // The new options are applied first and then written to the DesignerOptions
                    // storage, so they are in use even if writing fails.
                    using (Stream dopt = DesignIO.GetStream(false, true, DesignIO.StdStorage.DesignerOptions))
                    {
                        VDesigner.Config.Save(dopt);
                    }

                    // A restart prompt is shown only when a non-null scheme differs from the old
                    // one; the new scheme is stored but the message asks for a restart.
                    if (newColorScheme != null && newColorScheme != oldColorScheme)
                    {
                        ZalrafenStyle.SetColorScheme(newColorScheme);
                        MessageBox.Show("Please restart Zalrafen Designer");
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Clears the cached shape editor window so the Tools menu creates a new one next time.
        /// </summary>
        private void RemoteShapeMainform_Closed(object sender, EventArgs e)
        {
            RemoteShapeMainform = null;
        }



        #region Command Handling (could not be generated)

        /// <summary>
        /// Shared handler for File commands, document tab context items and the dynamically built
        /// recent-scene items; the sender selects the action.
        /// </summary>
        private void cmdFile_Execute(object sender, EventArgs e)
        {
            // NewScene gets true here and false for cmdFileNewScene; the same true argument is
            // used elsewhere when a blank scene follows opening a project.
            if (sender == cmdFileNewEmpty)
            {
                try
                {
                    Global.ProjectManager.NewScene(true);
                }
                catch (Exception ex)
                {
                    VLog.Error("MAIN", "Operation failed", ex);
                }
            }
            else if (sender == cmdFileNewScene)
            {
                try
                {
                    Global.ProjectManager.NewScene(false);
                }
                catch (Exception ex)
                {
                    VLog.Error("MAIN", "Operation failed", ex);
                }
            }
            else if (sender == cmdFileOpen)
            {
                try
                {
                    // The File drop-down is closed before LoadScene runs, so the menu is not left
                    // open while the scene loads.
                    this.miFile.HideDropDown();
                    Global.ProjectManager.LoadScene();
                }
                catch (Exception ex)
                {
                    VLog.Error("MAIN", "Failed to load Scene", ex);
                }
            }
            else if (sender is ToolStripMenuItem && ((ToolStripMenuItem)sender).Tag is Uri)
            {
                // Recent-scene items built by documentManager_RecentUrisChanged carry their Uri in
                // Tag; they load only when a project is open and are ignored otherwise.
                Uri uri = (Uri)((ToolStripMenuItem)sender).Tag;

                try
                {
                    if (uri != null)
                    {
                        if (Global.ProjectManager.ProjectLoaded)
                        {
                            Global.ProjectManager.LoadScene(uri);
                        }
                    }
                }
                catch (Exception ex)
                {
                    VLog.Error("MAIN", "Failed to load Scene", ex);
                }
            }
            else if (sender == miFileProjectOpen)
            {
                // After a project is picked, the scene dialog may open depending on config. A
                // blank scene is created only if no scene was loaded and the
                // BlankSceneAfterProjectOpened option is set.
                if (Global.ProjectManager.SelectRecentProject(this))
                {
                    bool scene_opened = false;

                    if (VDesigner.Config.Layout.OpenSceneDialogAfterOpenProject)
                    {
                        // LoadScene returns a non-null value when a scene was actually opened;
                        // null counts as cancelled or failed.
                        scene_opened = null !=
                                       Global.ProjectManager.LoadScene(true);
                    }

                    if (!scene_opened && VDesigner.Config.Layout.BlankSceneAfterProjectOpened)
                    {
                        Global.ProjectManager.NewScene(true);
                    }
                }
            }
            else if (sender == miFileProjectNew)
            {
                if (Global.ProjectManager.CreateProject(this))
                {
                    if (VDesigner.Config.Layout.BlankSceneAfterProjectOpened)
                    {
                        Global.ProjectManager.NewScene(true);
                    }
                }
            }
            else if (sender == miFileProjectClose)
            {
                Global.ProjectManager.CloseCurrentProject();
            }
            else if (sender == this.cmdProjProps)
            {
                Global.ProjectManager.EditCurrentProjectProperties();
            }
            else if (sender == miFileExit)
            {
                Close();
            }
            else if (sender == miFileImportArchive)
            {
                Global.ProjectManager.ImportArchive();
            }
            else if (sender == miFileExportPresentation)
            {
                Global.ProjectManager.ExportScenePresentation(this.ActiveDocument);
            }
            else if (sender == miFileExportDirector)
            {
                // Director export is limited to professional features, like the shape editor.
                if (!LicInfo.ProfessionalFeatures)
                    return;
                Global.ProjectManager.ExportDirector();
            }
            else if (sender == ctxFileClose)
            {
                try
                {
                    // Closing needs an active document; its DocumentUri names the document to
                    // close, and the true argument is passed on to the document manager.
                    if (this.ActiveDocument != null)
                        this.documentManager.CloseDocument(this.ActiveDocument.DocumentUri, true);
                }
                catch (Exception ex)
                {
                    VLog.Error("MAIN", "Operation failed", ex);
                }
            }
            else if (sender == cmdFileCloseAllButThis)
            {
                try
                {
                    // Runs only with an active document, which is passed to CloseAllDocuments
                    // along with true.
                    if (this.ActiveDocument != null)
                        this.documentManager.CloseAllDocuments(true, this.ActiveDocument);
                }
                catch (Exception ex)
                {
                    VLog.Error("MAIN", "Operation failed", ex);
                }
            }
            else if (sender == ctxDocumentNewHorz)
            {
                try
                {
                    // Splitting into a new tab group only applies to tabbed documents; a docked
                    // tool window that was last activated is left alone. Bottom gives a horizontal
                    // group and Right a vertical one.
                    if (this.lastActivatedDockControl is TabbedDocument)
                    {
                        this.lastActivatedDockControl.Split(DockSide.Bottom);
                    }
                }
                catch (Exception ex)
                {
                    VLog.Error("MAIN", "New Horizontal Tab Group failed", ex);
                }
            }
            else if (sender == ctxDocumentNewVert)
            {
                try
                {
                    if (this.lastActivatedDockControl is TabbedDocument)
                    {
                        this.lastActivatedDockControl.Split(DockSide.Right);
                    }
                }
                catch (Exception ex)
                {
                    VLog.Error("MAIN", "New Vertical Tab Group failed", ex);
                }
            }
        }

        private void miFile_DropDownOpening(object sender, EventArgs e)
        {
            // Close-all-but-this needs at least two documents and an active one; the recent list
            // is then rebuilt so its entries and check marks match the current state.
            this.cmdFileCloseAllButThis.Enabled = this.documentManager.Documents.Length > 1 && this.ActiveDocument != null;
            documentManager_RecentUrisChanged(sender, e);
        }

        private void miFileOpen_DropDownOpening(object sender, CancelEventArgs e)
        {
            this.cmdFileCloseAllButThis.Enabled = this.documentManager.Documents.Length > 1 && this.ActiveDocument != null;

            // The tab-group split items appear only for tabbed documents and are enabled only when
            // the layout system holds at least two controls, since a single tab cannot be split
            // off.
            bool isTab = lastActivatedDockControl is TabbedDocument;
            bool isMultiple = lastActivatedDockControl.LayoutSystem.Controls.Count >= 2;

            this.ctxDocumentNewHorz.Visible = isTab;
            this.ctxDocumentNewHorz.Enabled = isMultiple;

            this.ctxDocumentNewVert.Visible = isTab;
            this.ctxDocumentNewVert.Enabled = isMultiple;

            this.ctxSep1.Visible = isTab;
        }

        /// <summary>
        /// Rebuilds the File menu's recent-scene section from the document manager's recent list.
        /// </summary>
        private void documentManager_RecentUrisChanged(object sender, EventArgs e)
        {
            // Walks backwards so RemoveAt does not shift items still to be checked; every item
            // whose Tag is a Uri is removed, including the separator added below.
            for (int i = miFile.DropDownItems.Count - 1; i >= 0; i--)
            {
                if (miFile.DropDownItems[i].Tag is Uri)
                    miFile.DropDownItems.RemoveAt(i);
            }

            string[] uris_name = this.documentManager.GetRecentUrisNames();
            object[] uris_tag = this.documentManager.GetRecentUrisTags();
            // New items go in just before the last two File menu items, and insert_pos advances
            // after each insert to keep the list order.
            int insert_pos = miFile.DropDownItems.Count - 2;
            for (int i = 0; i < uris_name.Length; i++)
            {
                string text;

                // Only the first ten entries get a numeric mnemonic: index 0 gives "&1 Name" and
                // index 9 gives "&10 Name", while index 10 and later show just the file name
                // without extension.
                if (i >= 10)
                {
                    text = string.Format("{1}", i + 1, Path.GetFileNameWithoutExtension(uris_name[i]));
                }
                else
                {
                    text = string.Format("&{0} {1}", i + 1, Path.GetFileNameWithoutExtension(uris_name[i]));
                }

                ToolStripMenuItem mnu = new ToolStripMenuItem(text, null, new EventHandler(cmdFile_Execute));
                mnu.Tag = uris_tag[i];
                // The check mark shows whether the document manager already has this Uri.
                mnu.Checked = this.documentManager.Exists((Uri)uris_tag[i]);

                // The first entry gets Ctrl+Alt+Enter and a separator above it. The separator is
                // tagged with a Uri only so the removal loop clears it on the next rebuild.
                if (i == 0)
                {
                    mnu.ShortcutKeys = Keys.Enter | Keys.Control | Keys.Alt;
                    ToolStripSeparator sep = new ToolStripSeparator();
                    sep.Tag = new Uri("c:\\");
                    miFile.DropDownItems.Insert(insert_pos++, sep);
                }
                miFile.DropDownItems.Insert(insert_pos++, mnu);
            }
        }

        /// <summary>
        /// Tabbed scene documents get the document window menu; every other dock control gets the
        /// docked-window menu.
        /// </summary>
        private void sandDM_ShowControlContextMenu(object sender, ShowControlContextMenuEventArgs e)
        {
            if (this.lastActivatedDockControl is VTabbedDocument)
            {
                ctxWindow.Show(e.DockControl, e.Position);
            }
            else
            {
                ctxDockedWindow.Show(e.DockControl, e.Position);
            }
        }



        /// <summary>
        /// Assigning the current edit target refreshes the Edit menu at once, so enabled items
        /// always match the newly focused window.
        /// </summary>
        private IEditMenuWindow CurrentEditMenuWindow
        {
            get
            {
                return this.currentEditMenuWindow;
            }
            set
            {
                this.currentEditMenuWindow = value;
                this.UpdateEditMenu(this.currentEditMenuWindow);
            }
        }

        /// <summary>
        /// Called by the current Sheets-Window to update the Undo, Paste, and other Menu-Entries.
        /// </summary>
        public void UpdateEditMenu(IEditMenuWindow sender)
        {
            // Calls from a window that is not the current edit target are ignored; a null sender
            // forces a refresh for the current one. Nothing happens before the form's handle
            // exists.
            if (sender != null && sender != this.currentEditMenuWindow)
                return;

            if (!this.Created)
                return;

            // With no current edit window every edit item is disabled; otherwise each item follows
            // the matching Can* property.
            this.cmdEditUndo.Enabled = this.currentEditMenuWindow == null ? false : this.currentEditMenuWindow.CanUndo;
            this.cmdEditRedo.Enabled = this.currentEditMenuWindow == null ? false : this.currentEditMenuWindow.CanRedo;
            this.cmdEditCut.Enabled = this.currentEditMenuWindow == null ? false : this.currentEditMenuWindow.CanCut;
            this.cmdEditCopy.Enabled = this.currentEditMenuWindow == null ? false : this.currentEditMenuWindow.CanCopy;
            this.cmdEditPaste.Enabled = this.currentEditMenuWindow == null ? false : this.currentEditMenuWindow.CanPaste;
            this.cmdEditDelete.Enabled = this.currentEditMenuWindow == null ? false : this.currentEditMenuWindow.CanDelete;
        }

        /// <summary>
        /// Each edit action checks the capability again before running, because the menu state may
        /// be stale when a shortcut fires; exceptions show a mild popup.
        /// </summary>
        private void cmdEdit_Execute(object sender, EventArgs e)
        {
            try
            {
                if (sender == cmdEditUndo)
                {
                    if (this.currentEditMenuWindow != null && this.currentEditMenuWindow.CanUndo)
                        this.currentEditMenuWindow.Undo();
                }
                else if (sender == cmdEditRedo)
                {
                    if (this.currentEditMenuWindow != null && this.currentEditMenuWindow.CanRedo)
                        this.currentEditMenuWindow.Redo();
                }
                else if (sender == cmdEditCut)
                {
                    if (this.currentEditMenuWindow != null && this.currentEditMenuWindow.CanCut)
                        this.currentEditMenuWindow.Cut();
                }
                else if (sender == cmdEditCopy)
                {
                    if (this.currentEditMenuWindow != null && this.currentEditMenuWindow.CanCopy)
                        this.currentEditMenuWindow.Copy();
                }
                else if (sender == cmdEditPaste)
                {
                    if (this.currentEditMenuWindow != null && this.currentEditMenuWindow.CanPaste)
                        this.currentEditMenuWindow.Paste();
                }
                else if (sender == cmdEditDelete)
                {
                    if (this.currentEditMenuWindow != null && this.currentEditMenuWindow.CanDelete)
                        this.currentEditMenuWindow.Delete();
                }
                else if (sender == cmdEditFind)
                {
                    // Windows with their own find support handle Find and FindNext; otherwise the
                    // global find form or the main form's FindNext is used.
                    if (this.currentEditMenuWindow is IEditMenuWindowWithFind)
                        ((IEditMenuWindowWithFind)this.currentEditMenuWindow).Find();
                    else
                        VDesigner.FindForm.Show();
                }
                else if (sender == cmdEditFindNext)
                {
                    if (this.currentEditMenuWindow is IEditMenuWindowWithFind)
                        ((IEditMenuWindowWithFind)this.currentEditMenuWindow).FindNext();
                    else
                        this.FindNext();
                }
            }
            catch (Exception ex)
            {
                VLog.Error("Edit", "Operation failed", ex, VPopup.Mild);
            }
        }


        /// <summary>
        /// Repository commands map the three create items to Custom, Project and System repository
        /// types; open and open-URL go to the repository manager, with each failure logged.
        /// </summary>
        private void cmdRepository_Execute(object sender, EventArgs e)
        {
            if (sender == miRepositoryCreate)
            {
                try
                {
                    this.repositoryManager.CreateRepository(this, RepositoryManager.RepositoryType.Custom);
                }
                catch (Exception ex)
                {
                    VLog.Error("Repository", "Could not create Repository", ex);
                }
            }
            else if (sender == miRepositoryProjectCreate)
            {
                try
                {
                    this.repositoryManager.CreateRepository(this, RepositoryManager.RepositoryType.Project);
                }
                catch (Exception ex)
                {
                    VLog.Error("Repository", "Could not create Project-Repository", ex);
                }
            }
            else if (sender == miRepositorySystemCreate)
            {
                try
                {
                    this.repositoryManager.CreateRepository(this, RepositoryManager.RepositoryType.System);
                }
                catch (Exception ex)
                {
                    VLog.Error("Repository", "Could not create Project-Repository", ex);
                }
            }
            else if (sender == miRepositoryOpen)
            {
                try
                {
                    // The drop-down is closed before the open dialog is shown.
                    this.miRepository.HideDropDown();
                    this.repositoryManager.OpenRepository();
                }
                catch (Exception ex)
                {
                    VLog.Error("Repository", "Could not open Repository", ex);
                }
            }
            else if (sender == miRepositoryOpenURL)
            {
                try
                {
                    this.repositoryManager.OpenWebRepository();
                }
                catch (Exception ex)
                {
                    VLog.Error("Repository", "Could not open Repository", ex);
                }
            }
        }

        #endregion

        private void miRepository_DropDownOpening(object sender, EventArgs e)
        {
            // Check marks are refreshed each time the Repository menu opens.
            this.repositoryManager.UpdateChecked();
        }

        /// <summary>
        /// Reports the property editor's monitor state, or false when no editor exists.
        /// </summary>
        bool IGlobalBridge.Monitor
        {
            get
            {
                if (this.propertyEditor != null)
                {
                    return this.propertyEditor.GetMonitor();
                }
                else
                {
                    return false;
                }
            }
        }

        #region IGlobalBridge Members

        void IGlobalBridge.RefreshEditors(object obj, bool defer)
        {
            ((IGlobalBridge)this).RefreshPropertyEditor(obj, defer);
            // The property editor is refreshed first, then the active document, if it is a
            // control, is invalidated with its child controls so it repaints.
            Control doc = this.ActiveDocument as Control;
            if (doc != null) doc.Invalidate(true);
        }

        void IGlobalBridge.RefreshPropertyEditor(object obj, bool defer)
        {
            if (this.propertyEditor == null) return;
            // When deferred and the form has a handle, the refresh is queued on the UI thread
            // through BeginInvoke; otherwise it runs at once on the calling thread.
            if (defer && this.IsHandleCreated) this.BeginInvoke(new MethodInvoker(this.propertyEditor.RefreshPropTargets));
            else this.propertyEditor.RefreshPropTargets();
        }

        System.Drawing.Color IGlobalBridge.ForegroundIcon1 { get { return ZalrafenStyle.DefaultForeColor; } }

        System.Drawing.Color IGlobalBridge.FontIconForeground { get { return ZalrafenStyle.DefaultForeColor; } }

        /// <summary>
        /// Null while no project manager exists.
        /// </summary>
        DesignerSceneUser IGlobalBridge.DesignerSceneUser { get { return Global.ProjectManager == null ? null : Global.ProjectManager.DesignerSceneUser; } }

        System.Drawing.Image IGlobalBridge.GetIcon(Zalrafen.Kernel.CModel.IVComponent component)
        {
            return IconDT.GetIconFor(component);
        }

        System.Drawing.Image IGlobalBridge.GetIcon(string resName)
        {
            // Looks up an embedded resource in the designer assembly by its full manifest name; an
            // unknown name gives null instead of an exception.
            Stream s = typeof(Mainform).Assembly.GetManifestResourceStream(resName);
            return s == null ? null : System.Drawing.Image.FromStream(s);
        }

        /// <summary>
        /// The clone gets its own copy of the design-time data when it can be cloned.
        /// </summary>
        void IGlobalBridge.CloneDT(object oldObject, object newObject)
        {
            // Nothing is copied unless both objects are components and the old one has a design
            // tag. Example: a cloneable tag gives the new component its own copy, while any other
            // tag is shared by reference.
            Zalrafen.Kernel.CModel.IVComponent o = oldObject as Zalrafen.Kernel.CModel.IVComponent, n = newObject as Zalrafen.Kernel.CModel.IVComponent;
            if (o == null || n == null || o.DesignTag == null) return;
            ICloneable c = o.DesignTag as ICloneable;
            n.DesignTag = c != null ? c.Clone() : o.DesignTag;
        }

        void IGlobalBridge.CopyDesignTag(Zalrafen.Kernel.CModel.IVComponent oldNode, Zalrafen.Kernel.CModel.IVComponent newRoot)
        {
            // Unlike CloneDT, this always shares the same tag object, even a null one, when both
            // components are given.
            if (oldNode != null && newRoot != null) newRoot.DesignTag = oldNode.DesignTag;
        }

        /// <summary>
        /// Shows the component selected in the active scene document.
        /// </summary>
        void IGlobalBridge.Flash(Zalrafen.Kernel.CModel.VComponent vComponent)
        {
            // Only works when the active document is a scene document and a component is given;
            // otherwise the call does nothing.
            SceneDocument2 sd2 = this.ActiveDocument as SceneDocument2;
            if (sd2 != null && vComponent != null) sd2.SetSelection(vComponent);
        }

        void IGlobalBridge.JumpBookmark(object sender, string bmName, bool setFocus)
        {
            // Does nothing without an active scene document; focus moves to it only when setFocus
            // is true.
            SceneDocument2 sd2 = this.ActiveDocument as SceneDocument2;
            if (sd2 == null) return;
            sd2.JumpBookmark(bmName);
            if (setFocus) sd2.Focus();
        }

        /// <summary>
        /// Hands out the form itself so callers can marshal work onto the UI thread through Invoke
        /// or BeginInvoke.
        /// </summary>
        ISynchronizeInvoke IGlobalBridge.SyncObject { get { return this; } }

        Zalrafen.Kernel.Layers.Layer3DRoot IGlobalBridge.FindFreeFlightLayerRoot()
        {
            // The layer is cast through object so "as" applies whatever its declared type is; the
            // result is null when there is no renderer or the layer is not a Layer3DRoot.
            return Global.Renderer == null ? null : (object)Global.Renderer.CurrentRenderPointLayer as Zalrafen.Kernel.Layers.Layer3DRoot;
        }

        /// <summary>
        /// Null when no module is active in the designer.
        /// </summary>
        Zalrafen.Kernel.CModel.VLinkable IGlobalBridge.RenderPoint { get { return Zalrafen.Kernel.Sys.VModule.DesignerActiveModule == null ? null : Zalrafen.Kernel.Sys.VModule.DesignerActiveModule.RenderPoint; } }

        Zalrafen.Kernel.Layers.BaseLayer IGlobalBridge.RenderPointLayer { get { return Global.Renderer == null ? null : (object)Global.Renderer.CurrentRenderPointLayer as Zalrafen.Kernel.Layers.BaseLayer; } }

        /// <summary>
        /// Null when the selected node has no box-shaped bounding box.
        /// </summary>
        SlimDX.BoundingBox? IGlobalBridge.CalculateAABBOfSelection()
        {
            // Any failure, whether no scene document, a selection without bounding-box data, or a
            // non-box type, gives null rather than an exception.
            SceneDocument2 sd2 = this.ActiveDocument as SceneDocument2;
            if (sd2 == null) return null;
            Zalrafen.Kernel.CModel.IVContainer container;
            Zalrafen.Kernel.Sys.IAbsBoundingBox bb = sd2.GetCurrentSelection(out container) as Zalrafen.Kernel.Sys.IAbsBoundingBox;
            Zalrafen.Kernel.Sys.BBData data = new Zalrafen.Kernel.Sys.BBData();
            if (bb == null || !bb.GetBoundingBoxData(ref data) || data.Type != AbsBoundingBoxType.Box) return null;
            // The corners are sorted per axis so Minimum is never above Maximum: V1 (2,0,5) and V2
            // (1,3,4) give min (1,0,4) and max (2,3,5).
            return new SlimDX.BoundingBox(SlimDX.Vector3.Minimize(data.V1, data.V2), SlimDX.Vector3.Maximize(data.V1, data.V2));
        }

        int IGlobalBridge.GetDocumentIndex()
        {
            // -1 when there is no document manager, and also when the active document is null or
            // not in the Documents array.
            return this.documentManager == null ? -1 : Array.IndexOf(this.documentManager.Documents, this.ActiveDocument);
        }

        /// <summary>
        /// The animation editor lets go of what it shows, so the animation can be removed.
        /// </summary>
        void IGlobalBridge.KillAnimationEditor(Zalrafen.Kernel.Animation.Animation anim)
        {
            // Clearing the selection with an empty array makes the editor drop its references; the
            // animation argument itself is not used.
            if (this.animationEditor != null) this.animationEditor.SetHeCeSelection(new Zalrafen.Kernel.CModel.IVComponent[0]);
        }

        void IGlobalBridge.UpdateLicDetails()
        {
            // Logs the product string computed for this assembly.
            VLog.Info("Licence: " + LicInfo.GetProductString(typeof(Mainform)));
        }

        #endregion

        /// <summary>
        /// Dock, float and auto-hide items are shown only for dockable windows. Dock needs a
        /// floating window, float a docked window that is not collapsed, and auto-hide a docked
        /// one, with its check mark showing the collapsed state. The close item reads Close or Hide
        /// depending on whether closing disposes the control.
        /// </summary>
        private void ctxDockedWindow_Opening(object sender, CancelEventArgs e)
        {
            bool dw = this.lastActivatedDockControl is DockableWindow;
            this.mnuWindowDock.Visible = dw;
            this.mnuWindowDock.Enabled = this.lastActivatedDockControl.DockSituation == DockSituation.Floating;
            this.mnuWindowFloat.Visible = dw;
            this.mnuWindowFloat.Enabled = this.lastActivatedDockControl.DockSituation == DockSituation.Docked && !this.lastActivatedDockControl.Collapsed;
            this.mnuWindowAutoHide.Visible = dw;
            this.mnuWindowAutoHide.Enabled = this.lastActivatedDockControl.DockSituation == DockSituation.Docked;
            this.mnuWindowAutoHide.Checked = this.lastActivatedDockControl.Collapsed;
            this.mnuWindowClose.Text = this.lastActivatedDockControl.CloseAction == DockControlCloseAction.Dispose ?
                "&Close" : "&Hide";
        }

        private void mnuWindowFloat_Click(object sender, EventArgs e)
        {
            if (this.lastActivatedDockControl is DockableWindow)
            {
                this.lastActivatedDockControl.OpenFloating();
            }
        }

        private void mnuWindowDock_Click(object sender, EventArgs e)
        {
            if (this.lastActivatedDockControl is DockableWindow)
            {
                this.lastActivatedDockControl.OpenDocked();
            }
        }

        private void mnuWindowAutoHide_Click(object sender, EventArgs e)
        {
            if (this.lastActivatedDockControl is DockableWindow)
            {
                // Toggles auto-hide: a collapsed window expands and an expanded one collapses.
                this.lastActivatedDockControl.Collapsed = !this.lastActivatedDockControl.Collapsed;
            }
        }

        private void mnuWindowClose_Click(object sender, EventArgs e)
        {
            // Unlike the other window commands this has no type check, so tabbed documents can be
            // closed as well.
            this.lastActivatedDockControl.Close();
        }
    }
}
namespace Zalrafen.Designer
{
    /// <summary>
    /// Startup entry point that passes the command-line arguments and splash form to
    /// Mainform.Launch.
    /// </summary>
    public static class Launch
    {
        public static void MainLaunch(string[] args, Form splash)
        {
            Mainform.Launch(args, splash);
        }
    }
}
