/*
 * Main designer window. A static check first compares the assembly's public key with an expected
 * byte table and ends the process on any mismatch. The constructor then wires the form into the
 * shared globals and builds the editors, the find form, the progress hook, the stored options and
 * the repository menus. Mainform_Load finishes startup: it disposes the splash, attaches input
 * capture, may check for updates, opens the launch project or shows the welcome form, and copies
 * the renderer toolbar into the render control. When the active tabbed document changes, the main
 * toolbars and menu are unmerged and then merged with that document's strips; when the active
 * document is disposed, the merges are reverted.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Drawing;
using System.ComponentModel;
using System.Diagnostics;
using System.Collections.Generic;
using System.Reflection;

using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.CModel;

using Zalrafen.Designer.Shared;

using Syncfusion.Windows.Forms;
using Zalrafen.ImageProc;

using System.Runtime.InteropServices;
using System.Windows.Forms.VisualStyles;

using TD.SandDock;
using Zalrafen.Kernel.Remoting;
using Zalrafen.Import;


namespace Zalrafen.Designer {
  public partial class Mainform : Syncfusion.Windows.Forms.Office2007Form, IZalrafenDesigner, IDialogs, VModuleRef.ILoadDesignScene, IGlobalBridge {
    private RepositoryManager repositoryManager;
    private DocumentManager documentManager;
    private PropertyEditorWindow propertyEditor;
    private VToolBox toolBox;
    private AnimationEditor animationEditor;
    private TextEditor textEditor;
    private TexShader texShader;
    private RenderControl renderControl;
    private FullscreenRenderControl fullscreenRenderControl;
    private VirtualFSRenderControl virtualFSRenderControl;
    private HintBox hintBox;
    private System.Timers.Timer oneSecondTimer;
    private ExternalizeView externalizeView;
    private VLogView logView;
    private IContainer components;
    private DockContainer dockContainer1;
    private ShorcutForwardingDockableWindow dockedPropertyEditor;
    private SandDockManager sandDM;
    private ShorcutForwardingDockableWindow dockedHintBox;
    private ShorcutForwardingDockableWindow dockedRenderer;
    private ShorcutForwardingDockableWindow dockedExternals;
    private DockContainer dockContainer3;
    private DockableLogView dockedMessages;
    private ShorcutForwardingDockableWindow dockedTextEditor;
    private ShorcutForwardingDockableWindow dockedAnimation;
    private ShorcutForwardingDockableWindow dockedToolbox;
    private MenuStrip menuMain;
    private ToolStripMenuItem miFile;
    private ToolStripMenuItem miEdit;
    private ToolStripMenuItem miView;
    private ToolStripMenuItem miRepository;
    private ToolStripMenuItem miTools;
    private ToolStripMenuItem miHelp;
    private ToolStripMenuItem miFileProject;
    private ToolStripMenuItem miFileProjectNew;
    private ToolStripMenuItem miFileProjectOpen;
    private ToolStripMenuItem miFileProjectClose;
    private ToolStripMenuItem miFileProjectProperties;
    private ToolStripMenuItem miFileNewEmpty;
    private ToolStripMenuItem miFileNewScene;
    private ToolStripSeparator miFileSep1;
    private ToolStripMenuItem miFileOpen;
    private ToolStripMenuItem miFileImport;
    private ToolStripMenuItem miFileExport;
    private ToolStripMenuItem miFileSave;
    private ToolStripMenuItem miFileSaveAs;
    private ToolStripMenuItem miFileImportArchive;
    private ToolStripMenuItem miFileExportDirector;
    private ToolStripMenuItem miFileClose;
    private ToolStripSeparator miFileSep2;
    private ToolStripMenuItem miFileExit;
    private ToolStripMenuItem miEditUndo;
    private ToolStripMenuItem miEditRedo;
    private ToolStripSeparator miEditSep1;
    private ToolStripMenuItem miEditCut;
    private ToolStripMenuItem miEditCopy;
    private ToolStripMenuItem miEditPaste;
    private ToolStripMenuItem miEditDelete;
    private ToolStripSeparator miEditSep2;
    private ToolStripMenuItem miEditFind;
    private ToolStripMenuItem miEditFindNext;
    private ToolStripMenuItem miViewPropertyEditor;
    private ToolStripMenuItem miViewTextEditor;
    private ToolStripMenuItem miViewTextureShadingEditor;
    private ToolStripMenuItem miViewAnimationEditor;
    private ToolStripMenuItem miViewRendererWindow;
    private ToolStripMenuItem miViewToolbox;
    private ToolStripMenuItem miViewExternalizedEditor;
    private ToolStripMenuItem miViewMessages;
    private ToolStripMenuItem miViewRefreshEditors;
    private ToolStripMenuItem miViewLayout;
    private ToolStripSeparator miViewSep;
    private ToolStripMenuItem miViewLayoutSaveProject;
    private ToolStripMenuItem miViewLayoutLoadProject;
    private ToolStripSeparator miViewLayoutSep;
    private ToolStripMenuItem miViewLayoutReset;
    private ToolStripMenuItem miRepositoryProject;
    private ToolStripSeparator miRepositoryProjectSep;
    private ToolStripMenuItem miRepositoryProjectCreate;
    private ToolStripMenuItem miRepositorySystem;
    private ToolStripSeparator miRepositorySystemSep;
    private ToolStripMenuItem miRepositorySystemCreate;
    private ToolStripSeparator miRepositorySep;
    private ToolStripMenuItem miRepositoryOpen;
    private ToolStripMenuItem miRepositoryOpenURL;
    private ToolStripMenuItem miRepositoryCreate;
    private ToolStripMenuItem miToolsDebugResourceTables;
    private ToolStripMenuItem miToolsSceneStatistics;
    private ToolStripSeparator miToolsSep1;
    private ToolStripMenuItem miToolsShapeEditor;
    private ToolStripMenuItem miToolsCapsViewer;
    private ToolStripMenuItem miToolsImageAssembler;
    private ToolStripSeparator miToolsSep2;
    private ToolStripMenuItem miToolsHardwareProfiles;
    private ToolStripMenuItem miToolsMachineConfig;
    private ToolStripMenuItem miToolsOptions;
    private ToolStripMenuItem miHelpHelp;
    private ToolStripMenuItem miHelpReleaseNotes;
    private ToolStripMenuItem miHelpCheckUpdate;
    private ToolStripSeparator toolStripMenuItem3;
    private ToolStripMenuItem miHelpFAQ;
    private ToolStripMenuItem miHelpForum;
    private ToolStripSeparator toolStripMenuItem4;
    private ToolStripMenuItem miHelpAbout;
    private ToolStripPanel toolsPanel;
    private ToolStrip toolsMain;
    private ToolStripButton tsFileNewEmpty;
    private DockContainer dockContainer2;
    private ToolStripButton tsFileNewScene;
    private ToolStripButton tsFileOpen;
    private ToolStripButton tsFileSave;
    private ToolStripSeparator tsFileSep1;
    private ToolStripButton tsEditCut;
    private ToolStripButton tsEditCopy;
    private ToolStripButton tsEditPaste;
    private ToolStripButton tsEditDelete;
    private ToolStripSeparator tsEditSep1;
    private ToolStripButton tsEditUndo;
    private ToolStripButton tsEditRedo;
    private ToolStrip toolsRenderer;
    private ToolStripButton tsRendererWireframe;
    private ToolStripButton tsRendererStats;
    private ToolStripButton tsRendererShowBB;
    private ToolStripButton tsRendererFullscreen;
    private ToolStripButton tsRendererShowKey;
    private ToolStripSeparator tsRendererSep2;
    private ToolStripButton tsRendererSnapshot;
    private ToolStripButton tsRendererSnapshotClipboard;
    private UnifiedCommandManager commands;
    private UnifiedCommand cmdFileNewEmpty;
    private UnifiedCommand cmdFileNewScene;
    private UnifiedCommand cmdFileOpen;
    private UnifiedCommand cmdEditUndo;
    private UnifiedCommand cmdEditRedo;
    private UnifiedCommand cmdEditCut;
    private UnifiedCommand cmdEditCopy;
    private UnifiedCommand cmdEditPaste;
    private UnifiedCommand cmdEditDelete;
    private ToolStripSeparator miFileProjectCloseSep;
    private UnifiedCommand cmdRendererWireframe;
    private UnifiedCommand cmdRendererStats;
    private UnifiedCommand cmdRendererShowBB;
    private UnifiedCommand cmdRendererFullscreen;
    private UnifiedCommand cmdRendererShowAlpha;
    private UnifiedCommand cmdRendererSnapshot;
    private UnifiedCommand cmdRendererSnapshotClipboard;
    private ToolStripMenuItem miRenderer;
    private ToolStripMenuItem miRendererWireframe;
    private ToolStripMenuItem miRendererStatistics;
    private ToolStripMenuItem miRendererShowBB;
    private ToolStripMenuItem miRendererFullscreen;
    private ToolStripMenuItem miRendererShowAlpha;
    private ToolStripSeparator miRendererSep1;
    private ToolStripMenuItem miRendererSnapshot;
    private ToolStripMenuItem miRendererSnapshotClipboard;
    private ToolStripSeparator miRendererSep2;
    private ToolStripMenuItem miRendererPlayoutAVI;
    private UnifiedCommand cmdRendererPlayoutAVI;
    private StatusStrip statusMain;
    private UnifiedCommand cmdHelpAbout;
    private ToolStripStatusLabel statusProgressTitle;
    private ToolStripStatusLabel statusProgressMessage;
    private ToolStripProgressBar statusProgressBar;
    private ToolStripStatusLabel statusDateTime;
    private UnifiedCommand cmdEditFind;
    private UnifiedCommand cmdEditFindNext;
    private ToolStripSeparator tsRendererSep1;
    private ToolStripMenuItem miNode;
    private ToolStrip toolsNodes;
    private ToolStripLabel tsNodesDummyLabel;
    private ContextMenuStrip ctxWindow;
    private ToolStripMenuItem ctxFileClose;
    private ToolStripMenuItem ctxFileCloseAllButThis;
    private UnifiedCommand cmdFileCloseAllButThis;
    private ToolStripMenuItem miFileCloseAllButThis;
    private ToolStripSeparator ctxSep1;
    private ToolStripMenuItem ctxDocumentNewHorz;
    private ToolStripMenuItem ctxDocumentNewVert;
    private Syncfusion.Windows.Forms.Tools.GradientPanel gradientPanel1;
    private ContextMenuStrip ctxDockedWindow;
    private ToolStripMenuItem mnuWindowFloat;
    private ToolStripMenuItem mnuWindowDock;
    private ToolStripMenuItem mnuWindowAutoHide;
    private ToolStripSeparator toolStripMenuItem1;
    private ToolStripMenuItem mnuWindowClose;
    private ToolStripMenuItem miHelpLicenseManager;
    private ToolStripMenuItem miToolsCharMap;
    private ToolStripSeparator toolStripSeparator1;
    private ToolStripButton tsRendererPrjProps;
    private UnifiedCommand cmdProjProps;
    private ToolStripMenuItem miHelpDynHelp;
    private DH.LCBar dynHelpBar;
    private DockContainer dockContainer4;
    private DockableWindow dockedStageEditor;
    private StageEditorWindow stageEditorWindow;
    private ToolStripMenuItem miViewStageEditor;
    private ToolStripMenuItem miFileExportPresentation;
    private ToolStripButton statusHelpAbout;
    /// <summary>
    /// Static, but it is assigned in the instance constructor through DDSDecoder.Init.
    /// </summary>
    private static DDSDecoder ddsDecoder;
    /// <summary>
    /// Static and used by the constructor and Mainform_Load, so it must be set before a Mainform is
    /// built: the constructor hides it and Load hides and disposes it.
    /// </summary>
    private static Form splash;
    /// <summary>
    /// When non-null, Mainform_Load opens this project instead of showing the welcome form and the
    /// open-project dialog.
    /// </summary>
    private static string launchProject;
    private static bool showDropFrame;
    private bool fullscreen;
    private bool appStarted;
    /// <summary>
    /// Ensures the deferred open-project command is posted at most once, even if Load runs again.
    /// </summary>
    private bool launchedOpenProject;
    private int purgeTimerCount;
    private int dateTimeUpdate;
    private int blinker;
    private DockControl lastActivatedDockControl;
    private MethodInfo _mi_MainMenuStripProcessCmdKey;
    private UriCollectionForm uriCollectionForm;
    private ProgressItem lastProgress;
    private string lastMessage;
    private bool reseted;
    internal static string ONLY_PRO = "(Only available in Zalrafen Professional Edition and Zalrafen Broadcast Edition)";
    private bool rendererInitializing;
    private List<VEvent> firedEvents = new List<VEvent>();
    private List<VMethod> calledMethods = new List<VMethod>();
    private PlayoutForm playoutForm;
    private AboutBox aboutBox;
    private MethodInfo miEditMachineConfig;
    private Assembly RemoteShapeAssembly;
    private Type RemoteShapeMainformType;
    private Form RemoteShapeMainform;
    private IEditMenuWindow currentEditMenuWindow;

    [DllImport("user32.dll", SetLastError = true)]
    static extern int GetWindowLong(IntPtr hWnd, int nIndex);
    [DllImport("user32.dll")]
    static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

    /// <summary>
    /// Walks the form's child controls and stops at the first MdiClient, so the MDI area must
    /// already exist; the constructor calls this only after InitializeComponent.
    /// </summary>
    void KillMdiClientEdge() {
      // Kill the 3D border on MDI child
      // This ensures we do not get a black there...
      foreach (Control c in Controls) {
        if (c is MdiClient) {
          // The unchecked cast lets the unsigned literal pass as the negative int index that
          // GetWindowLong expects; the same index is used to write the value back.
          int style = GetWindowLong(c.Handle, unchecked((int)0xFFFFFFEC));
          // Clears a single bit of the style value and keeps every other bit as it was.
          style &= ~0x00000200;
          SetWindowLong(c.Handle, unchecked((int)0xFFFFFFEC), style);
          break;
        }
      }
    }

    /// <summary>
    /// Runs once, before the first use of the type, and so before any Mainform is built.
    /// </summary>
    static Mainform() {
      // Placeholder for the expected strong-name public key, each byte XORed with (198 + index)
      byte[] key = new byte[160];
      // GetPublicKey returns null or an empty array when the assembly has no strong name; both
      // fail the length test below and end the process.
      byte[] myKey = typeof(Mainform).Assembly.GetName().GetPublicKey();
      if (myKey != null && myKey.Length == 160) {
        bool correctKey = true;
        for (int i = 0; i < myKey.Length; i++) {
          // Operator precedence makes this key[i] ^ ((198 + i) & 0xFF), so the mask keeps the
          // index term within a byte: at i = 60 the term is 258 & 0xFF = 2. One differing byte is
          // enough to fail the check.
          if ((key[i] ^ (198 + i & 0xFF)) != myKey[i]) {
            correctKey = false;
            break;
          }
        }
        if (correctKey)
          return; // correct key
      }

      // Reached whenever the key is missing, has any length other than 160 bytes, or differs from
      // the table.
      System.Diagnostics.Process.GetCurrentProcess().Kill();
      Application.Exit();
    }

    public Mainform() {
      // Set first, so later steps of this constructor and the editors it creates can already reach
      // the form through Global.
      Global.Mainform = this;
      if (Zalrafen.License.LicInfo.ProfessionalFeatures) { // Load Module.DesignScene.cs
        VModuleRef.LOADDESIGNSCENE = this;
      }
      ddsDecoder = DDSDecoder.Init();
      VDesigner.SetZalrafenDesigner(this);
      VDesigner.SetIsThreadSafe();
      VDesigner.ConfigChanged += new EventHandler(VDesigner_ConfigChanged);
      InitializeComponent();
      KillMdiClientEdge();
      // Keys.LButton, MButton and Back are the flag values 1, 4 and 8, which OR to 13, the Enter
      // key code, so the menu shows Alt+Enter for fullscreen.
      miRendererFullscreen.ShortcutKeyDisplayString = TypeDescriptor.GetConverter(typeof(Keys)).ConvertToString(Keys.LButton | Keys.MButton | Keys.Back | Keys.Alt);
      // Runs after InitializeComponent, which creates the command manager and the items bound to
      // it.
      commands.AdjustToolTips();
      miHelpDynHelp.Visible = false;
      dynHelpBar.Visible = false;
      ColorScheme = ZalrafenStyle.SfOffice2007Theme;
      sandDM.Renderer = ZalrafenStyle.DockingRenderer;

      VLog.SetLogView(logView);

			VBinaryFormatter.WarningHandler += new VBinaryFormatterWarningHandler(VBinaryFormatter_WarningHandler);
            // Without professional features, the shape editor and AVI playout are disabled and the
            // shape editor's tooltip says why.
            if (!Zalrafen.License.LicInfo.ProfessionalFeatures) {
              miToolsShapeEditor.Enabled = false;
              cmdRendererPlayoutAVI.Enabled = false;
              miToolsShapeEditor.ToolTipText = ONLY_PRO;
            }

            // Both fullscreen controls are built up front with paint events turned off, and their
            // toggle events are routed back to this form.
            fullscreenRenderControl = new FullscreenRenderControl(this, true);
      fullscreenRenderControl.UsePaintEvents = false;
      
      fullscreenRenderControl.ToggleFullscreen += new EventHandler(fullscreenRenderControl_ToggleFullscreen);

      virtualFSRenderControl = new VirtualFSRenderControl(this, true);
      virtualFSRenderControl.UsePaintEvents = false;
      virtualFSRenderControl.ToggleFullscreen += new EventHandler(virtualFSRenderControl_ToggleFullscreen);

      statusHelpAbout.Text = Zalrafen.License.LicInfo.GetProductString(this) + "    ";


      // The document manager and project manager are initialized after the editors they presumably
      // refer to; keep this order when adding initializers.
      InitializeTextEditor();
      InitializePropertyEditor();
      InitializeAnimationEditor();
      InitializeTabbedMDIManager();
      InitializeToolbox();
      InitializeTexShader();
      InitializeDocumentManager();
      InitializeProjectManager();
      InitializeDynamicHint();

      VDesigner.SetFindForm(new FindForm());
      VDesigner.FindForm.Owner = this;
      VDesigner.FindForm.FindNextClicked += new EventHandler(FindForm_FindNextClicked);
      VDesigner.FindForm.ReplaceClicked += new EventHandler(FindForm_ReplaceClicked);

      UseFileDialogs.InitializeFileSelector(components);
      ImportManager.Initialize();
      VDesigner.SetDialogs(this);
      GlobalProgress.SINGLETON.Progress += new GlobalProgressEventHandler(GlobalProgress_Progress);
      // Calls the handler once by hand with null arguments so it runs before the first progress
      // event arrives.
      GlobalProgress_Progress(null, null);

      DesignerConfig config = new DesignerConfig();
      // Attempt 0 calls GetStream with false and attempt 1 with true. The loop stops at the first
      // successful load, any exception moves on to the next attempt, and if both fail the default
      // DesignerConfig built above is kept.
      for (int tries = 0; tries < 2; tries++) {
        try {
          using (Stream s = DesignIO.GetStream(tries == 1, false, DesignIO.StdStorage.DesignerOptions)) {
            config = DesignerConfig.Load(s);
          }
          break;
        } catch {
        }
      }
      // The config is registered before the repository manager is built below.
      VDesigner.SetConfig(config);

      repositoryManager = new RepositoryManager(sandDM,
        miRepositorySystem, miRepositoryProject, miRepositoryOpen, 
        dockedToolbox);
      VDesigner.SetRepositoryManager(repositoryManager);

      // All three repository menus share one DropDownOpening handler.
      miRepositoryProject.DropDownOpening += new EventHandler(miRepository_DropDownOpening);
      miRepositorySystem.DropDownOpening += new EventHandler(miRepository_DropDownOpening);
      miRepositoryOpen.DropDownOpening += new EventHandler(miRepository_DropDownOpening);

      splash.Hide();

      // Done last, once the form's editors and managers exist.
      Zalrafen.Kernel.Global.GlobalBridge = this;
      SceneUserBase.SceneEvent += new SceneEventHandler(SceneManager_SceneEvent);
    }
    /// <summary>
    /// Passes binary formatter warnings to the log as errors in the IO category.
    /// </summary>
    private void VBinaryFormatter_WarningHandler(string message)
    {
                VLog.Error("IO", message, VPopup.NotSet);
			        }



    /// <summary>
    /// Runs after the constructor, once the form is loaded. It takes the splash down, attaches
    /// mouse and keyboard capture, and then opens a project or prompts for one.
    /// </summary>
    void Mainform_Load(object sender, EventArgs e) {
      // Called by hand with an empty EventArgs so the UI reflects the current project before the
      // user does anything.
      projectManager_ProjectChanged(this, EventArgs.Empty);

      splash.Hide();
      // Disposing here means the splash cannot be shown again; the constructor has already hidden
      // it.
      splash.Dispose();
      Global.MouseCapture = new DxMouseCapture(components, this);
      Global.KeyCapture = new DxKeyboard(components, this, true);

      if (VDesigner.Config.General.AutoUpdate) {
        // Each edition passes its own string to the automatic check: STD passes "PRO", PRO passes
        // "EXP" and BC passes "BC". Any other edition skips the check.
        switch (Zalrafen.License.LicInfo.Edition) {
          case Zalrafen.License.LicEdition.STD: CheckUpdateForm.CheckUpdateAutomatic(this, "PRO"); break;
          case Zalrafen.License.LicEdition.PRO: CheckUpdateForm.CheckUpdateAutomatic(this, "EXP"); break;
          case Zalrafen.License.LicEdition.BC: CheckUpdateForm.CheckUpdateAutomatic(this, "BC"); break;
        }
      }
      
      if (launchProject != null) {
        string p = launchProject;
        // Opening the project here ensures modeless dialogs will be activated properly
        Global.ProjectManager.OpenProject(p);

      } else {
        WelcomeForm.Display(this);
        if (!launchedOpenProject) {
          launchedOpenProject = true;
          // BeginInvoke posts the open command to the message queue, so the dialog opens only
          // after Load returns and the welcome form is up, and it arrives with miFileProjectOpen
          // as the sender.
          BeginInvoke(new EventHandler(cmdFile_Execute), miFileProjectOpen, EventArgs.Empty);
        }
      }

      // Copies renderer toolbar items into the render control's own toolbar. The first separator
      // is skipped, later separators are copied, and split buttons are never copied.
      bool foundSep = false;
      foreach (ToolStripItem i in toolsRenderer.Items) {
        if (i is ToolStripSeparator && !foundSep) 
          foundSep = true;
        else if (!(i is ToolStripSplitButton)) {
          UnifiedCommand cmd = commands.GetCommand(i);
          // A new item of the same runtime type is created, because a ToolStripItem can belong to
          // only one ToolStrip at a time. Text, image and tooltip are copied, and the display is
          // forced to image only.
          ToolStripItem t = (ToolStripItem)Activator.CreateInstance(i.GetType());
          t.Text = i.Text;
          t.Image = i.Image;
          t.DisplayStyle = ToolStripItemDisplayStyle.Image;
          if (t is ToolStripButton) {
            ((ToolStripButton)t).ToolTipText = ((ToolStripButton)i).ToolTipText;
          }
          if (cmd != null) {
            // Items bound to a unified command are bound to the same command, so both toolbar
            // copies share its Execute and Enabled handling.
            commands.SetCommand(t, cmd);
          }
          renderControl.GetTools().Items.Add(t);
        }
      }


    }// Mainform_Load


    protected override void Dispose(bool disposing) {
      if (disposing) {
        if (components != null) {
          components.Dispose();
        }
        // Remoting is disposed only when professional features are on, the same flag the
        // constructor checks.
        if (Zalrafen.License.LicInfo.ProfessionalFeatures) {
          VCommonRemoting.Dispose();
        }
      }
      base.Dispose(disposing);
    }

    #region Taskbar Manager -------------------------------------------------------------
    void InitializeTabbedMDIManager() {
    }

    /// <summary>
    /// Forwards activation to the explicit IZalrafenDesigner implementation, then sets the log
    /// view's visibility flag to whether the messages window is open.
    /// </summary>
    void sandDM_DockControlActivated(object sender, DockControlEventArgs e) {
      ((IZalrafenDesigner)this).DockControlActivated(e.DockControl);

      // Synchronize message view
      if (dockedMessages != null) { // surgically fixing NRE
        logView.ControlVisible = dockedMessages.IsOpen;
      }
    }// sandDM_DockControlActivated



    /// <summary>
    /// Only the active document's strips are merged into the main ones, so merges are reverted only
    /// when the document being disposed is the active one.
    /// </summary>
    private void documentManager_DocumentDisposing(object sender, IDocument document) {
      IDocument active = ActiveDocument;
      if (active == document) {
        RevertMergeAndClearDisplayedItems(toolsNodes);
        RevertMergeAndClearDisplayedItems(toolsMain);
        RevertMergeAndClearDisplayedItems(menuMain);
      }
    }


    /// <summary>
    /// Reverts any merge into this strip, lays it out again, then recurses into the drop-down of
    /// every drop-down item so nested menus are reverted too. A null strip does nothing.
    /// </summary>
    internal static void RevertMergeAndClearDisplayedItems(ToolStrip toolStrip) {
      if (toolStrip != null) {
        ToolStripManager.RevertMerge(toolStrip);
        toolStrip.PerformLayout();
        foreach (ToolStripItem tsi in toolStrip.Items)
          if (tsi is ToolStripDropDownItem) {
            RevertMergeAndClearDisplayedItems(((ToolStripDropDownItem)tsi).DropDown);
          }
      }
    }
    // Keeping track of the active document
    IDocument previousActiveDocument;

    private void sandDM_ActiveTabbedDocumentChanged(object sender, EventArgs e) {
      IDocument active = ActiveDocument;

      SceneDocument2 previousActive = null;
      // Floating windows are hidden only when the active document has actually changed, and only
      // for a scene document that is not disposed.
      if ((previousActiveDocument != null)
        && (previousActiveDocument != active)) {
        previousActive = previousActiveDocument as SceneDocument2;
        if ((previousActive != null) && (!previousActive.IsDisposed))
          previousActive.HideFloatings();
      }

      previousActiveDocument = active;

      SceneDocument2 acdoc = active as SceneDocument2;
      if ((acdoc != null) && (!acdoc.IsDisposed)) {
        acdoc.ShowFloatings();
      }

      UpdateRenderItem();
      // Every existing merge is reverted before the new one is made; without this, switching
      // documents would leave the previous document's items merged and add the new ones beside
      // them.
      RevertMergeAndClearDisplayedItems(toolsNodes);
      RevertMergeAndClearDisplayedItems(toolsMain);
      RevertMergeAndClearDisplayedItems(menuMain);
      // The nodes toolbar is hidden unless the new active document is a scene document that
      // supplies tools to merge.
      toolsNodes.Visible = false;

      if (acdoc != null) {
        // Each document strip is merged into its matching main strip: node tools, file tools and
        // main menu.
        ToolStripManager.Merge(acdoc.GetTools(), toolsNodes);
        ToolStripManager.Merge(acdoc.GetFileTools(), toolsMain);
        ToolStripManager.Merge(acdoc.GetMainMenu(), menuMain);
        toolsNodes.Visible = true;
      }
      // The stage editor is refreshed on every tab change, including when no scene document is
      // active.
      stageEditorWindow.FullUpdate();
    }
    #endregion ==========================================================================


    #region Document Events
    /// <summary>
    /// The cancel flag is set from the result of the resource selection form, and the main form is
    /// given as the owner for the import that follows.
    /// </summary>
    private void Import_URIs(object sender, UriCollectionEventArgs e) {
      e.Cancel = VDesigner.ZalrafenDesigner.ShowUriCollectionForm(
        "Select Resources to Import into Project", e.UriCollection,
        UriCollectionFormSizes.Sizes, false, false);
      e.UseOwner = VDesigner.ZalrafenDesigner.MainForm;
    }
    #endregion




  }// class MainForm





}
