/*
 * Ties the designer's main window to the lifetime of the project and its renderer. When the
 * project changes, it enables or disables menu items, then either tears down the global renderer
 * and remoting or builds a new renderer, picks windowed or fullscreen mode and initializes the
 * device through InitOrReinitRenderer. Every device (re)initialization goes through that method:
 * on project load, on the fullscreen command and on render layout switches. The
 * rendererInitializing flag stops the layout-change handler from starting a nested reinit while
 * one is running. UpdateRenderItem and ChangeRenderItem pick the scene the renderer shows from the
 * active document. The remaining handlers record monitored method and event calls, run renderer
 * and help commands, and show or hide docked windows.
 */
#define ONLINEGALLERY_
#define ONLINECHATWINDOW_

using System;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Web;
using System.Web.UI;
using System.Windows.Forms;
using System.IO;

using SlimDX.Direct3D9;
using SlimDX.Direct3D9FX;

using Zalrafen;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;

using Zalrafen.Designer.Shared;

using Syncfusion.Windows.Forms;
using Syncfusion.Windows.Forms.Tools;

namespace Zalrafen.Designer
{
    public partial class Mainform : Syncfusion.Windows.Forms.Office2007Form, IZalrafenDesigner, IDialogs, Zalrafen.Kernel.Sys.VModuleRef.ILoadDesignScene, Zalrafen.Kernel.IGlobalBridge
    {
        #region EVENTS

        /// <summary>
        /// Handles both project load and project close, using Global.ProjectManager.ProjectLoaded
        /// to choose the branch; the renderer button states are refreshed at the end in both cases.
        /// </summary>
        private void projectManager_ProjectChanged(object sender, EventArgs e)
        {
            SetupMainForm();

            // Both branches leave the director export item visible; lacking professional features
            // only adds the ONLY_PRO tooltip.
            if (!Zalrafen.License.LicInfo.ProfessionalFeatures)
            {
                miFileExportDirector.Visible = true;
                miFileExportDirector.ToolTipText = ONLY_PRO;
            }
            else
            {
                miFileExportDirector.Visible = true;
            }
                        
            miToolsDebugResourceTables.Visible = false;

            if (Global.ProjectManager.ProjectLoaded)
            {
                miFileProjectClose.Enabled = true;
                miFileImport.Enabled = true;
                miFileExport.Enabled = true;
                miFileProjectProperties.Enabled = true;
                miFileOpen.Enabled = true;
                miFileNewEmpty.Enabled = true;
                miFileNewScene.Enabled = true;
                miFileSave.Enabled = true;
                miFileSaveAs.Enabled = true;
                miFileClose.Enabled = true;
                miFileSep2.Enabled = true;
                miToolsSceneStatistics.Enabled = true;
                miToolsSep1.Enabled = true;
            }
            else
            {                
                // Open repositories are closed before the file and tool items are disabled, so
                // nothing stays open with no project behind it.
                repositoryManager.CloseAll();
                miFileProjectClose.Enabled = false;
                miFileImport.Enabled = false;
                miFileExport.Enabled = false;
                miFileProjectProperties.Enabled = false;
                miFileExportDirector.Enabled = false;
                miFileExportPresentation.Enabled = false;
                miFileOpen.Enabled = false;
                miFileNewEmpty.Enabled = false;
                miFileNewScene.Enabled = false;
                miFileSave.Enabled = false;
                miFileSaveAs.Enabled = false;
                miFileClose.Enabled = false;
                miFileSep2.Enabled = false;
                miToolsSceneStatistics.Enabled = false;
                miToolsSep1.Enabled = false;
            }
                        
            if (!Global.ProjectManager.ProjectLoaded)
            {
                // Hiding 1. 
                // Must be done while rederer is still alive
                if (Global.Renderer != null)
                {
                    // The handler is detached before disposal because
                    // RenderLayoutManager_LayoutIndexChanged dereferences Global.Renderer and
                    // would otherwise run against a disposed renderer.
                    Global.Renderer.RenderLayoutManager.LayoutIndexChanged -= new EventHandler(RenderLayoutManager_LayoutIndexChanged);

                    stageEditorWindow.Renderer = null;
                    Global.Renderer.Dispose();
                    
                }

                // Cleared even when no renderer existed, so UpdateRendererButtons at the end sees
                // no renderer and disables every renderer command.
                Global.Renderer = null;

                // Hiding 2
                // Must be done after stageEditorWindow.Renderer isn't linked anymore
                ((IWindowedRenderControl)renderControl.RenderPane).Uninitialize();
                ((IWindowedRenderControl)fullscreenRenderControl).Uninitialize();

                // we need "Initialize" calls for CommonRemoting.

                if (Zalrafen.License.LicInfo.ProfessionalFeatures)
                {
                    // Remoting is reset with null only under professional features; otherwise
                    // these calls are skipped on close.
                    VCommonRemoting.Initialize(null);
                    VCommonRemoting.UriManager = null;
                    VCommonRemoting2.Initialize(null);
                }
            }
            else
            {
                // Both fullscreen render windows take the main form's icon, so they look like this
                // application when shown as separate windows.
                fullscreenRenderControl.Icon = this.Icon;
                virtualFSRenderControl.Icon = this.Icon;

                // The machine (mode Designer) runs the scenes and the renderer; started once.
                Zalrafen.Kernel.Sys.MachineManager.Initialize(Zalrafen.Remoting4.MachineMode.Designer);

                // Only constructs the renderer over the windowed pane, the fullscreen control and
                // the virtual fullscreen control; the device itself is created later by
                // InitOrReinitRenderer.
                Global.Renderer = new VRenderer(Global.ProjectManager.CurrentProjectFile, this, renderControl.RenderPane, fullscreenRenderControl, virtualFSRenderControl.GetRenderControl(), false);
                Global.Renderer.StatisticsMode = Zalrafen.Designer.Shared.VDesigner.Config.General.PerfStatsDisplayMode;

                // Subscribed before the first initialization; layout changes raised during that
                // initialization are ignored by the handler because rendererInitializing is set.
                Global.Renderer.RenderLayoutManager.LayoutIndexChanged += new EventHandler(RenderLayoutManager_LayoutIndexChanged);

                stageEditorWindow.Renderer = Global.Renderer;
                if (showDropFrame)
                {
                    // SpecialFlags is set through the type, so the drop-frame flag applies at the
                    // VRenderer level; it is only ever added here, never removed.
                    VRenderer.SpecialFlags |= VSpecialFlags.ShowDropFrames;
                }
                // we need reinit calls for CommonRemoting.

                VCommonRemoting.Initialize(Global.Renderer);
                VCommonRemoting.UriManager = Global.ProjectManager.CurrentProjectFile.UriManager;
                VCommonRemoting2.Initialize(Global.Renderer);


                // Fullscreen is only preselected when more than one adapter is present.
                int adapterCount = Zalrafen.Kernel.Gfx.Manager.Direct3D.Adapters.Count;

                // Broadcast Edition re-evaluates fullscreen on every project load, with no
                // appStarted check. The other editions preselect it only once: for example, with
                // PreferFullscreen set and 2 adapters, the first load sets appStarted and
                // fullscreen to true, and later loads keep whatever fullscreen currently holds.
                if (Zalrafen.License.LicInfo.Edition == Zalrafen.License.LicEdition.BC)
                {
                    // Fullscreen is enabled by default in Broadcast Edition
                    if (Zalrafen.Kernel.Sys.MachineConfig.CONFIG.VideoOut.IsDVI && Zalrafen.Designer.Shared.VDesigner.Config.Layout.PreferFullscreen && adapterCount > 1)
                    {
                        appStarted = true;
                        fullscreen = true;
                    }
                }
                else
                {
                    // Fullscreen is false by default in Corporate, and Basic Editions
                    if (Zalrafen.Designer.Shared.VDesigner.Config.Layout.PreferFullscreen && adapterCount > 1 && appStarted == false)
                    {
                        appStarted = true;
                        fullscreen = true;
                    }
                }
                // isNewProject is true and dueLayoutSwitch is false; a failure is logged inside
                // InitOrReinitRenderer and not acted on here.
                InitOrReinitRenderer(fullscreen, true, false);
                // The default item is not a VScene, so this clears DesignerActiveModule and
                // refreshes document titles until a document is activated.
                ChangeRenderItem(DefaultRenderItem.Singleton);
            }

            UpdateRendererButtons();
        }
        
        /// <summary>
        /// Returns false only when Global.Renderer.Initialize throws. The error is logged with a
        /// popup. With no renderer it does nothing except refresh the buttons, and it returns true.
        /// </summary>
        private bool InitOrReinitRenderer(bool initFullscreen, bool isNewProject, bool dueLayoutSwitch)
        {
            if (Global.Renderer != null)
            {
                try
                {
                    // In fullscreen the docked renderer window is hidden and its View menu item is
                    // disabled, so the user cannot reopen an empty pane.
                    SetWindowVisibility(DesignerWindow.Renderer, !initFullscreen);
                    miViewRendererWindow.Enabled = !initFullscreen;

                    // LayoutExtras supplies the render flags passed to Initialize, built from this
                    // form's state.
                    var le = new LayoutExtras(this);

                    // Guards against reentry: LayoutIndexChanged fired while the device is being
                    // set up must not start a second InitOrReinitRenderer. The inner finally
                    // clears the flag even when Initialize throws.
                    rendererInitializing = true;
                    try
                    {
                        Global.Renderer.Initialize(true, Global.ProjectManager.CurrentProjectFile.Config.DeviceConfig, Global.ProjectManager.CurrentProjectFile.Config.Layout.List.ToArray(), initFullscreen, false, le.RenderFlags, isNewProject, dueLayoutSwitch);
                    }
                    finally
                    {
                        rendererInitializing = false;
                    }
                }
                catch (Exception ex)
                {
                    Zalrafen.Kernel.VLog.Error("Renderer", "Couldn't initialize renderer", ex, VPopup.Yes);
                    return false;
                }
            }

            UpdateRendererButtons();

            return true;
        }

        /// <summary>
        /// Catches the window close message before WinForms processes it. If OnEarlyClosing sets
        /// Cancel, the message is dropped and the window stays open; otherwise normal closing
        /// continues through base.WndProc.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            // get rid of late close event cause we need to block the WinForms.Close()
            if (m.Msg == (int)NativeMethods.WindowMessage.Close)
            {
                // dirty workaround for calling syncronous
                CancelEventArgs e = new CancelEventArgs(false);

                // Invoke runs OnEarlyClosing and waits for it, so e.Cancel is already set when it
                // is tested on the next line.
                this.Invoke(new CancelEventHandler(OnEarlyClosing), new object[] { this, e } );
                if (e.Cancel == true)
                    return;
            }

            base.WndProc(ref m);
        }

        /// <summary>
        /// The window closes only when the user answers Yes and the project closes successfully.
        /// Any other dialog result, or a failed project close, cancels the close.
        /// </summary>
        private void OnEarlyClosing(object sender, CancelEventArgs e)
        {
            using (ExitQueryForm eqf = new ExitQueryForm())
                if (eqf.ShowDialog(this) == DialogResult.Yes)
                {
                    if (!Global.ProjectManager.CloseCurrentProject())
                        e.Cancel = true;
                    else
                        e.Cancel = false;
                }
                else
                    e.Cancel = true;
        }

        /// <summary>
        /// Reinitializes the device only when no device config has been initialized yet, or the new
        /// layout's device config differs from the last one. Switching between layouts with equal
        /// configs only updates the render item.
        /// </summary>
        private void RenderLayoutManager_LayoutIndexChanged(object sender, EventArgs e)
        {
            if (!this.rendererInitializing)
            {
                if (Global.Renderer.LastInitializedDevCfg == null || !Global.Renderer.LastInitializedDevCfg.Equals(Global.Renderer.RenderLayoutManager.GetCurrentLayoutDevCfg(Global.ProjectManager.CurrentProjectFile.Config.DeviceConfig)))
                {
                    InitOrReinitRenderer(fullscreen, false, true);
                }
            }

            // Runs even while rendererInitializing is set, so the shown scene follows the new
            // layout index without a device reset.
            UpdateRenderItem();
        }

        /// <summary>
        /// Null when the dock manager does not exist yet or the active tab is not a
        /// VTabbedDocument.
        /// </summary>
        public IDocument ActiveDocument
        {
            get
            {
                return
                    (sandDM != null && (sandDM.ActiveTabbedDocument is VTabbedDocument) ?
                        ((VTabbedDocument)sandDM.ActiveTabbedDocument).Document
                        : null);
            }
        }

	    #endregion

	    /// <summary>
	    /// DesignerActiveModule is set to the scene before the early returns, so it is updated even
	    /// when the renderer keeps its current content. Those returns also skip the document title
	    /// update.
	    /// </summary>
	    private void ChangeRenderItem(IRenderItem renderItem)
	    {
            if (renderItem is Zalrafen.Kernel.Sys.VScene)
            {
                Zalrafen.Kernel.Sys.ISceneHandle scene = ((Zalrafen.Kernel.Sys.VScene)renderItem).SceneHandle;
                Zalrafen.Kernel.Sys.SceneUserType st = scene.UsedBy;

                Zalrafen.Kernel.Sys.VModule.DesignerActiveModule = (Zalrafen.Kernel.Sys.VScene)renderItem;

                // Scenes used as a port, or already bound to a port, are not pushed to the
                // renderer from here.
                if ((st & Zalrafen.Kernel.Sys.SceneUserType.Port) != 0)
                    return;
                if (scene.Port != null) // Don't do anything if the scene HardwareProfiles are bound somewhere
                    return;

                // A non-negative PortOrdinal means the scene fills a port slot of the scene named
                // by PortSceneID. A negative value means it is shown on its own.
                if (scene.PortOrdinal >= 0)
                {
                    // For a layout scene, the port is selected first and the scene set second, so
                    // SetScene targets the port just chosen.
                    if (Global.Renderer.RenderLayoutManager.IsLayoutScene(scene.PortSceneID))
                    {
                        Global.Renderer.RenderLayoutManager.SetCurrentPort(scene.PortOrdinal, scene.PortSceneID, false);
                        Global.Renderer.RenderLayoutManager.SetScene(scene);
                    }
                    else
                    {
                        int usage;
                        // usage is an out argument that is not used afterwards; only the found
                        // scene matters.
                        var csc = Zalrafen.Kernel.Sys.SceneUserBase.FindScene(scene.PortSceneID, out usage);
                        // Any exception from this lookup and port switch is discarded, and the
                        // method goes on to refresh document titles.
                        try
                        {
                            if (csc == null)
                                Global.Renderer.RenderLayoutManager.SetScene(scene, scene.PortOrdinal, null);
                            else
                            {
                                var p = csc[scene.PortOrdinal];
                                // Only switches and activates the port when it shows a different
                                // scene, so reselecting the same document does not reactivate it.
                                if (scene != p.GetCurrentScene())
                                {
                                    p.SetCurrentScene(Global.Renderer, scene);
                                    p.Activate(Global.Renderer);
                                }
                            }
                        }
                        catch
                        { }
                    }
                }
                else
                {
                    // Set before SetScene so that validating the standalone scene reports
                    // progress.
                    Global.Renderer.NeedProgressOnValidation = true;
                    Global.Renderer.RenderLayoutManager.SetScene(scene);
                }
		        documentManager.UpdateDocumentTitles();
            }
            else
            {
                // Any non-scene item, including DefaultRenderItem, clears the active module.
                Zalrafen.Kernel.Sys.VModule.DesignerActiveModule = null;
                documentManager.UpdateDocumentTitles();
            }
	    }

        // SceneManager Events - Need for Debugging
        private void SceneManager_SceneEvent(Zalrafen.Kernel.Sys.SceneEventType eventType, Zalrafen.Kernel.Sys.ISceneHandle scene, Zalrafen.Kernel.Sys.ISceneUser user, object data, object data2)
        {
            // Only MethodCall and EventCall are handled; every other event type passes through
            // without effect.
            switch (eventType)
            {
                case Zalrafen.Kernel.Sys.SceneEventType.MethodCall:
                case Zalrafen.Kernel.Sys.SceneEventType.EventCall:
                    // While monitoring is on, each called method or fired event gets tag MONITOR_CYCLES and is
                    // recorded once; duplicates are skipped. When monitoring is off, the first
                    // such event clears both lists.
                    if (((IGlobalBridge)this).Monitor)
                    {
                        // The payload is only used when its type matches the event kind; a
                        // MethodCall whose data is not a VMethod is ignored.
                        if (eventType == Zalrafen.Kernel.Sys.SceneEventType.MethodCall && data is Zalrafen.Kernel.CModel.VMethod)
                        {
                            Zalrafen.Kernel.CModel.VMethod method = (Zalrafen.Kernel.CModel.VMethod)data;
                            // The tag is overwritten with the same constant on every call, so it
                            // marks the method as seen rather than counting calls.
                            method.MonitorTag = PropertyEditor.MONITOR_CYCLES;
                            if (!this.calledMethods.Contains(method))
                            {
                                this.calledMethods.Add(method);
                            }
                        }
                        else if (eventType == Zalrafen.Kernel.Sys.SceneEventType.EventCall && data is Zalrafen.Kernel.CModel.VEvent)
                        {
                            Zalrafen.Kernel.CModel.VEvent method = (Zalrafen.Kernel.CModel.VEvent)data;
                            method.MonitorTag = PropertyEditor.MONITOR_CYCLES;
                            if (!this.firedEvents.Contains(method))
                            {
                                this.firedEvents.Add(method);
                            }
                        }
                    }
                    else
                    {
                        this.firedEvents.Clear();
                        this.calledMethods.Clear();
                    }
                    break;
            }
        }
        #region IZalrafenDesigner Members

        /// <summary>
        /// Returns 0 for null or unrecorded methods, otherwise the tag set by
        /// SceneManager_SceneEvent. The lists are only cleared when a call arrives after monitoring
        /// is switched off, so recorded methods keep returning their tag until then.
        /// </summary>
        int IZalrafenDesigner.GetMonitorCounter(Zalrafen.Kernel.CModel.VMethod vMethod)
        {
            if (vMethod == null || !this.calledMethods.Contains(vMethod))
            {
               return 0;
            }
            else
            {
                return vMethod.MonitorTag;
            }
        }


        /// <summary>
        /// Same rule as the method overload, checked against the fired events list.
        /// </summary>
        int IZalrafenDesigner.GetMonitorCounter(Zalrafen.Kernel.CModel.VEvent vEvent)
        {
            if (vEvent == null || !this.firedEvents.Contains(vEvent))
            {
                return 0;
            }
            else
            {
                return vEvent.MonitorTag;
            }
        }
        #endregion
        /// <summary>
        /// Called from the layout-change handler, among others. UpdateEditors runs before the
        /// render item is changed, so the editors are in step with the document being shown.
        /// </summary>
        internal void UpdateRenderItem()
        {
            IDocument doc = this.ActiveDocument;
            if (doc == null)
            {
                // With no active document, the animation editor's container and the externalize
                // view are cleared as well.
                this.ChangeRenderItem(DefaultRenderItem.Singleton);
                Zalrafen.Designer.Shared.VDesigner.AnimationEditor.AnimationContainer = null;
                this.externalizeView.Instance = null;
                this.externalizeView.Document = null;
            }
            else
            {
                doc.UpdateEditors();
                if (doc.DocumentInstance is IRenderItem)
                {
                    ChangeRenderItem((IRenderItem)doc.DocumentInstance);
                    this.externalizeView.Instance = doc.DocumentInstance;
                    this.externalizeView.Document = doc;
                }
                else
                {
                    // A document whose instance cannot be rendered shows the default item but
                    // leaves the externalize view pointing at its earlier target.
                    ChangeRenderItem(DefaultRenderItem.Singleton);
                }
            }
            
        }

	    #region RENDERER

        /// <summary>
        /// Dispatches on the sender's identity and does nothing without a loaded project. Each
        /// toggle flips the check state and then copies it into one RenderFlags bit. For example,
        /// Wireframe going from Unchecked to Checked ORs VRenderFlags.Wireframe in, and the next
        /// click masks it out again.
        /// </summary>
        private void cmdRenderer_Execute(object sender, EventArgs e)
        {
            if (!Global.ProjectManager.ProjectLoaded)
                return;

            if (sender == this.cmdRendererWireframe)
            {
                this.cmdRendererWireframe.CheckState = this.cmdRendererWireframe.CheckState == CheckState.Checked ? CheckState.Unchecked : CheckState.Checked;
                if (this.cmdRendererWireframe.CheckState == CheckState.Checked)
                    Global.Renderer.RenderFlags |= VRenderFlags.Wireframe;
                else
                    Global.Renderer.RenderFlags &= ~VRenderFlags.Wireframe;

            }
            else if (sender == this.cmdRendererStats)
            {
                this.cmdRendererStats.CheckState = this.cmdRendererStats.CheckState == CheckState.Checked ? CheckState.Unchecked : CheckState.Checked;
                if (this.cmdRendererStats.CheckState == CheckState.Checked)
                    Global.Renderer.RenderFlags |= VRenderFlags.DisplayPerf;
                else
                    Global.Renderer.RenderFlags &= ~VRenderFlags.DisplayPerf;
            }
            else if (sender == this.cmdRendererShowBB)
            {
                this.cmdRendererShowBB.CheckState = this.cmdRendererShowBB.CheckState == CheckState.Checked ? CheckState.Unchecked : CheckState.Checked;
                if (this.cmdRendererShowBB.CheckState == CheckState.Checked)
                    Global.Renderer.RenderFlags |= VRenderFlags.ShowBoundingBoxes;
                else
                    Global.Renderer.RenderFlags &= ~VRenderFlags.ShowBoundingBoxes;
            }
            else if (sender == this.cmdRendererFullscreen)
            {

                // Scene events are suspended while the device switches mode and resumed
                // afterwards, whichever branch ran.
                Global.Renderer.RenderLayoutManager.DisableSceneEvents();
                // With broadcast features, fullscreen can only be toggled when the video output is
                // DVI; otherwise the command has no effect.
                if (Zalrafen.License.LicInfo.BroadcastFeatures == true)
                {
                    if (Zalrafen.Kernel.Sys.MachineConfig.CONFIG.VideoOut.IsDVI == true)
                    {
                        // The mode is flipped only when a device exists. An uninitialized renderer
                        // is first initialized in the mode the field already holds.
                        if (Global.Renderer.Initialized)
                            fullscreen = !fullscreen;
                        // If the new mode fails, the field is flipped back and the old mode is
                        // reinitialized; the result of that second attempt is not checked.
                        if (InitOrReinitRenderer(fullscreen, false, false) == false)
                        {
                            fullscreen = !fullscreen;
                            InitOrReinitRenderer(fullscreen, false, false);
                        }
                    }
                }
                else
                {
                    if (Global.Renderer.Initialized)
                        fullscreen = !fullscreen;
                    if (InitOrReinitRenderer(fullscreen, false, false) == false)
                    {
                        fullscreen = !fullscreen;
                        InitOrReinitRenderer(fullscreen, false, false);
                    }
                }
                Global.Renderer.RenderLayoutManager.EnableSceneEvents();
            }
            else if (sender == this.cmdRendererShowAlpha && Zalrafen.License.LicInfo.BroadcastFeatures == true)
            {
                // Only reachable with broadcast features; the check box is set from the renderer's
                // value after the toggle, not flipped on its own.
                if (Global.Renderer != null)
                {
                    Global.Renderer.ShowAlpha = !Global.Renderer.ShowAlpha;
                    this.cmdRendererShowAlpha.CheckState = Global.Renderer.ShowAlpha ? CheckState.Checked : CheckState.Unchecked;
                }
            }
            else if (sender == this.cmdRendererSnapshot || sender == this.cmdRendererSnapshotClipboard)
            {
                if (Global.Renderer != null)
                {
                    try
                    {
                        // The snapshot surface is disposed by the using block after it has been
                        // written to a file or the clipboard. Failures in either path are logged
                        // with a popup.
                        using (Surface surface = Global.Renderer.Snapshot())
                        {
                            if (sender == this.cmdRendererSnapshot)
                                SaveSurfaceToFile(surface);
                            else if (sender == this.cmdRendererSnapshotClipboard)
                                SaveSurfaceToClipboard(surface);

                        }
                    }
                    catch (Exception ex)
                    {
                        Zalrafen.Kernel.VLog.Error("MAIN", "Error taking Snapshot", ex, VPopup.Yes);
                    }
                }
            }
            else if (sender == this.cmdRendererPlayoutAVI)
            {
                if (!Zalrafen.License.LicInfo.ProfessionalFeatures)
                    return;

                // A closed form is no longer Created, so a fresh PlayoutForm is built; an open one
                // is reused.
                if (playoutForm == null || playoutForm.Created == false)
                {
                    playoutForm = new PlayoutForm();
                    playoutForm.Owner = this;
                }
                playoutForm.Show();
            } 
        }

        /// <summary>
        /// Reads check states back from RenderFlags, Device.CreateParams.Fullscreen and ShowAlpha,
        /// so the buttons show the device's real state rather than the fullscreen field. Without a
        /// device, every renderer command is disabled and unchecked.
        /// </summary>
        private void UpdateRendererButtons()
        {
            if (Global.Renderer != null && Global.Renderer.Device != null)
            {
                this.cmdRendererFullscreen.Enabled = true;
                this.cmdRendererSnapshot.Enabled = true;
                this.cmdRendererSnapshotClipboard.Enabled = true;
                this.cmdRendererShowBB.Enabled = true;
                this.cmdRendererWireframe.Enabled = true;
                this.cmdRendererStats.Enabled = true;

                if (Zalrafen.License.LicInfo.ProfessionalFeatures)
                {
                    this.cmdRendererPlayoutAVI.Enabled = true;
                }
                else
                {
                    this.cmdRendererPlayoutAVI.Enabled = false;
                    // The ONLY_PRO tooltip goes on the menu item miRendererPlayoutAVI, while the
                    // disabled state is set on the command.
                    this.miRendererPlayoutAVI.ToolTipText = ONLY_PRO;
                }
                
                this.cmdRendererShowBB.CheckState = (Global.Renderer.RenderFlags & VRenderFlags.ShowBoundingBoxes) == 0 ? CheckState.Unchecked : CheckState.Checked;
                this.cmdRendererStats.CheckState = (Global.Renderer.RenderFlags & VRenderFlags.DisplayPerf) == 0 ? CheckState.Unchecked : CheckState.Checked;
                this.cmdRendererWireframe.CheckState = (Global.Renderer.RenderFlags & VRenderFlags.Wireframe) == 0 ? CheckState.Unchecked : CheckState.Checked;
                this.cmdRendererFullscreen.CheckState = !Global.Renderer.Device.CreateParams.Fullscreen ? CheckState.Unchecked : CheckState.Checked;

                if (Zalrafen.License.LicInfo.BroadcastFeatures == true)
                {
                    this.cmdRendererShowAlpha.Enabled = true;
                    this.cmdRendererShowAlpha.CheckState = !Global.Renderer.ShowAlpha ? CheckState.Unchecked : CheckState.Checked;
                }
                else
                {
                    this.cmdRendererShowAlpha.Enabled = false;
                    this.cmdRendererShowAlpha.CheckState = CheckState.Unchecked;
                }
            }
            else
            {
                this.cmdRendererFullscreen.Enabled = false;
                this.cmdRendererSnapshot.Enabled = false;
                this.cmdRendererSnapshotClipboard.Enabled = false;
                this.cmdRendererShowBB.Enabled = false;
                this.cmdRendererWireframe.Enabled = false;
                this.cmdRendererStats.Enabled = false;
                this.cmdRendererShowAlpha.Enabled = false;
                this.cmdRendererPlayoutAVI.Enabled = false;

                this.cmdRendererFullscreen.CheckState = CheckState.Unchecked;
                this.cmdRendererShowBB.CheckState = CheckState.Unchecked;
                this.cmdRendererStats.CheckState = CheckState.Unchecked;
                this.cmdRendererWireframe.CheckState = CheckState.Unchecked;
                this.cmdRendererShowAlpha.CheckState = CheckState.Unchecked;
            }
        }

        #endregion


	    #region HELP

        /// <summary>
        /// Dispatches on the clicked item. The help file and the license manager are started from
        /// the application's startup folder through the shell. Launch failures are logged without a
        /// popup.
        /// </summary>
        private void cmdHelp_Clicked(object sender, EventArgs e)
        {
            if (sender == miHelpHelp)
            {
                try
                {
                    System.Diagnostics.Process.Start(Path.Combine(Application.StartupPath, "ZalrafenHelp.chm"));
                }
                catch (Exception ex)
                {
                    Zalrafen.Kernel.VLog.Error("MAIN", "Help", ex, VPopup.No);
                }
            }
            else if (sender == miHelpDynHelp)
            {
                VDynamicHelp.Toggle();
            }
            else if (sender == miHelpReleaseNotes)
            {
                try
                {
                    using (var relNotes = new ReleaseNotesForm())
                        relNotes.ShowDialog(this);
                }
                catch (Exception ex)
                {
                    Zalrafen.Kernel.VLog.Error("MAIN", "Showing ReleaseNotes failed", ex, VPopup.Yes);
                }
            }
            else if (sender == miHelpCheckUpdate)
            {
                // Each listed edition passes its own code to the update check; an edition not
                // listed here makes this item do nothing.
                switch (Zalrafen.License.LicInfo.Edition)
                {
                    case Zalrafen.License.LicEdition.Basic:
                        CheckUpdateForm.CheckUpdate(this, "BAS");
                        break;
                    case Zalrafen.License.LicEdition.Professional:
                        CheckUpdateForm.CheckUpdate(this, "PRO");
                        break;
                    case Zalrafen.License.LicEdition.BC:
                        CheckUpdateForm.CheckUpdate(this, "BC");
                        break;
                }
            }
            else if (sender == miHelpFAQ)
            {
            }
            else if (sender == miHelpForum)
            {
                try
                {
                    // The forum address is read from the menu item's Tag, so this cast expects a
                    // string there.
                    System.Diagnostics.Process.Start((string)miHelpForum.Tag);
                }
                catch (Exception ex)
                {
                    Zalrafen.Kernel.VLog.Error("MAIN", "Couldn't open Forum", ex, VPopup.No);
                }
            }
            else if (sender == miHelpLicenseManager)
            {
                try
                {
                    System.Diagnostics.Process.Start(Path.Combine(Application.StartupPath, "LicenseManager.exe"));
                }
                catch (Exception ex)
                {
                    Zalrafen.Kernel.VLog.Error("MAIN", "Couldn't start License Manager", ex, VPopup.No);
                }
            }
            else if (sender == cmdHelpAbout)
            {
                // The about box is created once and reused on every later click.
                if (this.aboutBox == null)
                    this.aboutBox = new AboutBox();
                this.aboutBox.ShowDialog(this);
            }
        }

	    #endregion


        #region VIEW

        /// <summary>
        /// Items whose Tag is a DesignerWindow toggle that window and then refresh the menu check
        /// marks; the other items are matched by identity.
        /// </summary>
        private void miView_Click(object sender, EventArgs e)
        {
            if (sender is ToolStripMenuItem &&
                ((ToolStripMenuItem)sender).Tag is DesignerWindow)
            {
                DesignerWindow window = (DesignerWindow)((ToolStripMenuItem)sender).Tag;

                this.ToggleWindowVisibility(window);
                this.UpdateViewMenu();
            }
            else if (sender == miViewRefreshEditors)
                Zalrafen.Designer.Shared.VDesigner.NotifyEditors(this, EditorServiceType.Refresh, null);
            else if (sender == miViewLayoutSaveProject)
                PersistLayout(Mainform.LayoutType.Project, true);
            else if (sender == miViewLayoutLoadProject)
                PersistLayout(Mainform.LayoutType.Project, false);
            else if (sender == miViewLayoutReset)
                PersistLayout(Mainform.LayoutType.Reset, false);
        }

        /// <summary>
        /// Returns null for any window value not listed. SetWindowVisibility then does nothing, and
        /// GetWindowVisibility reports hidden.
        /// </summary>
        private System.Windows.Forms.Control GetDockControl(DesignerWindow window)
        {
            switch (window)
            {
                case DesignerWindow.PropertyEditor:
                    return dockedPropertyEditor;
                case DesignerWindow.AnimationEditor:
                    return dockedAnimation;
                case DesignerWindow.ToolBox:
                    return dockedToolbox;
                case DesignerWindow.Renderer:
                    return dockedRenderer;
                case DesignerWindow.TextureShaderEditor:
                    return texShader;
                case DesignerWindow.TextEditor:
                    return dockedTextEditor;
                case DesignerWindow.HintBox:
                    return dockedHintBox;
                case DesignerWindow.Externalize:
                    return dockedExternals;
                case DesignerWindow.Messages:
                    return dockedMessages;
                case DesignerWindow.StageEditor:
                    return dockedStageEditor;
            }

            return null;
        }

        private void miView_DropDownOpening(object sender, EventArgs e)
        {
            this.UpdateViewMenu();
        }

        /// <summary>
        /// Each check mark is read from the window's actual state; this runs on drop-down opening,
        /// so the marks are current whenever the menu is seen.
        /// </summary>
        private void UpdateViewMenu()
        {
            miViewToolbox.Checked = GetWindowVisibility(DesignerWindow.ToolBox);
            miViewPropertyEditor.Checked = GetWindowVisibility(DesignerWindow.PropertyEditor);
            miViewAnimationEditor.Checked = GetWindowVisibility(DesignerWindow.AnimationEditor);
            miViewTextEditor.Checked = GetWindowVisibility(DesignerWindow.TextEditor);
            miViewRendererWindow.Checked = GetWindowVisibility(DesignerWindow.Renderer);
            miViewTextureShadingEditor.Checked = GetWindowVisibility(DesignerWindow.TextureShaderEditor);
            miViewExternalizedEditor.Checked = GetWindowVisibility(DesignerWindow.Externalize);
            miViewMessages.Checked = GetWindowVisibility(DesignerWindow.Messages);
            miViewStageEditor.Checked = GetWindowVisibility(DesignerWindow.StageEditor);
        }

        /// <summary>
        /// Handles two kinds of window: SandDock dock controls are opened or closed, and plain
        /// forms are shown owned by this form or hidden, only when their state actually changes.
        /// </summary>
        public void SetWindowVisibility(DesignerWindow window, bool visible)
        {
            var c = GetDockControl(window);
            if (c is TD.SandDock.DockControl)
            {
                // Stage Editor is not available in Basic
                if (Zalrafen.License.LicInfo.Edition == Zalrafen.License.LicEdition.Basic
                    && c == dockedStageEditor)
                {
                    // In Basic edition the stage editor is forced closed, whatever value the
                    // caller passed.
                    visible = false;
                }

                if (visible)
                    ((TD.SandDock.DockControl)c).Open();
                else
                    ((TD.SandDock.DockControl)c).Close();
            }
            else if (c is Form)
            {
                if (visible)
                {
                    if (!((Form)c).Visible)
                        ((Form)c).Show(this);
                }
                else
                {
                    if (((Form)c).Visible)
                        ((Form)c).Hide();
                }
            }
        }

        /// <summary>
        /// A null or unknown control counts as not visible.
        /// </summary>
        public bool GetWindowVisibility(DesignerWindow window)
        {
            var c = GetDockControl(window);

            if (c is TD.SandDock.DockControl)
            {
                return ((TD.SandDock.DockControl)c).IsOpen;
            }
            else if (c is Form)
            {
                return ((Form)c).Visible;
            }

            return false;
        }

        /// <summary>
        /// Visibility is read again after setting it, so the result reflects what actually
        /// happened; for example, toggling the stage editor in Basic edition returns false.
        /// </summary>
        public bool ToggleWindowVisibility(DesignerWindow window)
        {
            this.SetWindowVisibility(window, !this.GetWindowVisibility(window));
            return this.GetWindowVisibility(window);
        }

        #endregion
    }
}
