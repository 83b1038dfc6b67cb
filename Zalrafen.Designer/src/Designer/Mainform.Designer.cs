namespace Zalrafen.Designer {
    
    public partial class Mainform : Syncfusion.Windows.Forms.Office2007Form, Zalrafen.Designer.Shared.IZalrafenDesigner, Zalrafen.Designer.Shared.IDialogs, Zalrafen.Kernel.Sys.VModuleRef.ILoadDesignScene, Zalrafen.Kernel.IGlobalBridge {
        private void InitializeComponent() {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Mainform));
            this.oneSecondTimer = new System.Timers.Timer();
            this.sandDM = new TD.SandDock.SandDockManager();
            this.toolsPanel = new System.Windows.Forms.ToolStripPanel();
            this.toolsMain = new System.Windows.Forms.ToolStrip();
            this.tsFileNewEmpty = new System.Windows.Forms.ToolStripButton();
            this.tsFileNewScene = new System.Windows.Forms.ToolStripButton();
            this.tsFileOpen = new System.Windows.Forms.ToolStripButton();
            this.tsFileSave = new System.Windows.Forms.ToolStripButton();
            this.tsFileSep1 = new System.Windows.Forms.ToolStripSeparator();
            this.tsEditCut = new System.Windows.Forms.ToolStripButton();
            this.tsEditCopy = new System.Windows.Forms.ToolStripButton();
            this.tsEditPaste = new System.Windows.Forms.ToolStripButton();
            this.tsEditDelete = new System.Windows.Forms.ToolStripButton();
            this.tsEditSep1 = new System.Windows.Forms.ToolStripSeparator();
            this.tsEditUndo = new System.Windows.Forms.ToolStripButton();
            this.tsEditRedo = new System.Windows.Forms.ToolStripButton();
            this.toolsRenderer = new System.Windows.Forms.ToolStrip();
            this.tsRendererSep1 = new System.Windows.Forms.ToolStripSeparator();
            this.tsRendererWireframe = new System.Windows.Forms.ToolStripButton();
            this.tsRendererStats = new System.Windows.Forms.ToolStripButton();
            this.tsRendererShowBB = new System.Windows.Forms.ToolStripButton();
            this.tsRendererFullscreen = new System.Windows.Forms.ToolStripButton();
            this.tsRendererShowKey = new System.Windows.Forms.ToolStripButton();
            this.tsRendererSep2 = new System.Windows.Forms.ToolStripSeparator();
            this.tsRendererSnapshot = new System.Windows.Forms.ToolStripButton();
            this.tsRendererSnapshotClipboard = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.tsRendererPrjProps = new System.Windows.Forms.ToolStripButton();
            this.toolsNodes = new System.Windows.Forms.ToolStrip();
            this.tsNodesDummyLabel = new System.Windows.Forms.ToolStripLabel();
            this.menuMain = new System.Windows.Forms.MenuStrip();
            this.miFile = new System.Windows.Forms.ToolStripMenuItem();
            this.miFileProject = new System.Windows.Forms.ToolStripMenuItem();
            this.miFileProjectNew = new System.Windows.Forms.ToolStripMenuItem();
            this.miFileProjectOpen = new System.Windows.Forms.ToolStripMenuItem();
            this.miFileProjectClose = new System.Windows.Forms.ToolStripMenuItem();
            this.miFileProjectCloseSep = new System.Windows.Forms.ToolStripSeparator();
            this.miFileProjectProperties = new System.Windows.Forms.ToolStripMenuItem();
            this.miFileSep1 = new System.Windows.Forms.ToolStripSeparator();
            this.miFileNewEmpty = new System.Windows.Forms.ToolStripMenuItem();
            this.miFileNewScene = new System.Windows.Forms.ToolStripMenuItem();
            this.miFileOpen = new System.Windows.Forms.ToolStripMenuItem();
            this.miFileSave = new System.Windows.Forms.ToolStripMenuItem();
            this.miFileSaveAs = new System.Windows.Forms.ToolStripMenuItem();
            this.miFileImport = new System.Windows.Forms.ToolStripMenuItem();
            this.miFileImportArchive = new System.Windows.Forms.ToolStripMenuItem();
            this.miFileExport = new System.Windows.Forms.ToolStripMenuItem();
            this.miFileExportDirector = new System.Windows.Forms.ToolStripMenuItem();
            this.miFileClose = new System.Windows.Forms.ToolStripMenuItem();
            this.miFileCloseAllButThis = new System.Windows.Forms.ToolStripMenuItem();
            this.miFileSep2 = new System.Windows.Forms.ToolStripSeparator();
            this.miFileExit = new System.Windows.Forms.ToolStripMenuItem();
            this.miEdit = new System.Windows.Forms.ToolStripMenuItem();
            this.miEditUndo = new System.Windows.Forms.ToolStripMenuItem();
            this.miEditRedo = new System.Windows.Forms.ToolStripMenuItem();
            this.miEditSep1 = new System.Windows.Forms.ToolStripSeparator();
            this.miEditCut = new System.Windows.Forms.ToolStripMenuItem();
            this.miEditCopy = new System.Windows.Forms.ToolStripMenuItem();
            this.miEditPaste = new System.Windows.Forms.ToolStripMenuItem();
            this.miEditDelete = new System.Windows.Forms.ToolStripMenuItem();
            this.miEditSep2 = new System.Windows.Forms.ToolStripSeparator();
            this.miEditFind = new System.Windows.Forms.ToolStripMenuItem();
            this.miEditFindNext = new System.Windows.Forms.ToolStripMenuItem();
            this.miView = new System.Windows.Forms.ToolStripMenuItem();
            this.miViewPropertyEditor = new System.Windows.Forms.ToolStripMenuItem();
            this.miViewTextEditor = new System.Windows.Forms.ToolStripMenuItem();
            this.miViewTextureShadingEditor = new System.Windows.Forms.ToolStripMenuItem();
            this.miViewAnimationEditor = new System.Windows.Forms.ToolStripMenuItem();
            this.miViewRendererWindow = new System.Windows.Forms.ToolStripMenuItem();
            this.miViewToolbox = new System.Windows.Forms.ToolStripMenuItem();
            this.miViewExternalizedEditor = new System.Windows.Forms.ToolStripMenuItem();
            this.miViewMessages = new System.Windows.Forms.ToolStripMenuItem();
            this.miViewStageEditor = new System.Windows.Forms.ToolStripMenuItem();
            this.miViewSep = new System.Windows.Forms.ToolStripSeparator();
            this.miViewRefreshEditors = new System.Windows.Forms.ToolStripMenuItem();
            this.miViewLayout = new System.Windows.Forms.ToolStripMenuItem();
            this.miViewLayoutSaveProject = new System.Windows.Forms.ToolStripMenuItem();
            this.miViewLayoutLoadProject = new System.Windows.Forms.ToolStripMenuItem();
            this.miViewLayoutSep = new System.Windows.Forms.ToolStripSeparator();
            this.miViewLayoutReset = new System.Windows.Forms.ToolStripMenuItem();
            this.miRepository = new System.Windows.Forms.ToolStripMenuItem();
            this.miRepositoryProject = new System.Windows.Forms.ToolStripMenuItem();
            this.miRepositoryProjectSep = new System.Windows.Forms.ToolStripSeparator();
            this.miRepositoryProjectCreate = new System.Windows.Forms.ToolStripMenuItem();
            this.miRepositorySystem = new System.Windows.Forms.ToolStripMenuItem();
            this.miRepositorySystemSep = new System.Windows.Forms.ToolStripSeparator();
            this.miRepositorySystemCreate = new System.Windows.Forms.ToolStripMenuItem();
            this.miRepositorySep = new System.Windows.Forms.ToolStripSeparator();
            this.miRepositoryOpen = new System.Windows.Forms.ToolStripMenuItem();
            this.miRepositoryOpenURL = new System.Windows.Forms.ToolStripMenuItem();
            this.miRepositoryCreate = new System.Windows.Forms.ToolStripMenuItem();
            this.miNode = new System.Windows.Forms.ToolStripMenuItem();
            this.miRenderer = new System.Windows.Forms.ToolStripMenuItem();
            this.miRendererWireframe = new System.Windows.Forms.ToolStripMenuItem();
            this.miRendererStatistics = new System.Windows.Forms.ToolStripMenuItem();
            this.miRendererShowBB = new System.Windows.Forms.ToolStripMenuItem();
            this.miRendererFullscreen = new System.Windows.Forms.ToolStripMenuItem();
            this.miRendererShowAlpha = new System.Windows.Forms.ToolStripMenuItem();
            this.miRendererSep1 = new System.Windows.Forms.ToolStripSeparator();
            this.miRendererSnapshot = new System.Windows.Forms.ToolStripMenuItem();
            this.miRendererSnapshotClipboard = new System.Windows.Forms.ToolStripMenuItem();
            this.miRendererSep2 = new System.Windows.Forms.ToolStripSeparator();
            this.miRendererPlayoutAVI = new System.Windows.Forms.ToolStripMenuItem();
            this.miTools = new System.Windows.Forms.ToolStripMenuItem();
            this.miToolsDebugResourceTables = new System.Windows.Forms.ToolStripMenuItem();
            this.miToolsSceneStatistics = new System.Windows.Forms.ToolStripMenuItem();
            this.miToolsSep1 = new System.Windows.Forms.ToolStripSeparator();
            this.miToolsShapeEditor = new System.Windows.Forms.ToolStripMenuItem();
            this.miToolsCapsViewer = new System.Windows.Forms.ToolStripMenuItem();
            this.miToolsImageAssembler = new System.Windows.Forms.ToolStripMenuItem();
            this.miToolsCharMap = new System.Windows.Forms.ToolStripMenuItem();
            this.miToolsSep2 = new System.Windows.Forms.ToolStripSeparator();
            this.miToolsHardwareProfiles = new System.Windows.Forms.ToolStripMenuItem();
            this.miToolsMachineConfig = new System.Windows.Forms.ToolStripMenuItem();
            this.miToolsOptions = new System.Windows.Forms.ToolStripMenuItem();
            this.miHelp = new System.Windows.Forms.ToolStripMenuItem();
            this.miHelpHelp = new System.Windows.Forms.ToolStripMenuItem();
            this.miHelpDynHelp = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem3 = new System.Windows.Forms.ToolStripSeparator();
            this.miHelpFAQ = new System.Windows.Forms.ToolStripMenuItem();
            this.miHelpForum = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem4 = new System.Windows.Forms.ToolStripSeparator();
            this.miHelpReleaseNotes = new System.Windows.Forms.ToolStripMenuItem();
            this.miHelpCheckUpdate = new System.Windows.Forms.ToolStripMenuItem();
            this.miHelpLicenseManager = new System.Windows.Forms.ToolStripMenuItem();
            this.miHelpAbout = new System.Windows.Forms.ToolStripMenuItem();
            this.statusMain = new System.Windows.Forms.StatusStrip();
            this.statusHelpAbout = new System.Windows.Forms.ToolStripButton();
            this.statusProgressTitle = new System.Windows.Forms.ToolStripStatusLabel();
            this.statusProgressMessage = new System.Windows.Forms.ToolStripStatusLabel();
            this.statusProgressBar = new System.Windows.Forms.ToolStripProgressBar();
            this.statusDateTime = new System.Windows.Forms.ToolStripStatusLabel();
            this.ctxFileClose = new System.Windows.Forms.ToolStripMenuItem();
            this.ctxWindow = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.ctxFileCloseAllButThis = new System.Windows.Forms.ToolStripMenuItem();
            this.ctxSep1 = new System.Windows.Forms.ToolStripSeparator();
            this.ctxDocumentNewHorz = new System.Windows.Forms.ToolStripMenuItem();
            this.ctxDocumentNewVert = new System.Windows.Forms.ToolStripMenuItem();
            this.dockContainer2 = new TD.SandDock.DockContainer();
            this.dockedExternals = new ShorcutForwardingDockableWindow();
            this.externalizeView = new ExternalizeView();
            this.dockContainer1 = new TD.SandDock.DockContainer();
            this.dockedPropertyEditor = new ShorcutForwardingDockableWindow();
            this.propertyEditor = new PropertyEditorWindow();
            this.dockedHintBox = new ShorcutForwardingDockableWindow();
            this.hintBox = new HintBox();
            this.dockContainer3 = new TD.SandDock.DockContainer();
            this.dockedToolbox = new ShorcutForwardingDockableWindow();
            this.toolBox = new VToolBox();
            this.dockedAnimation = new ShorcutForwardingDockableWindow();
            this.animationEditor = new AnimationEditor();
            this.dockedTextEditor = new ShorcutForwardingDockableWindow();
            this.textEditor = new TextEditor();
            this.dockedMessages = new DockableLogView();
            this.logView = new Zalrafen.Kernel.VLogView();
            this.dockedRenderer = new ShorcutForwardingDockableWindow();
            this.renderControl = new RenderControl();
            this.commands = new Zalrafen.Designer.Shared.UnifiedCommandManager(this.components);
            this.cmdFileNewEmpty = new Zalrafen.Designer.Shared.UnifiedCommand(this.components);
            this.cmdFileNewScene = new Zalrafen.Designer.Shared.UnifiedCommand(this.components);
            this.cmdFileOpen = new Zalrafen.Designer.Shared.UnifiedCommand(this.components);
            this.cmdEditCut = new Zalrafen.Designer.Shared.UnifiedCommand(this.components);
            this.cmdEditCopy = new Zalrafen.Designer.Shared.UnifiedCommand(this.components);
            this.cmdEditPaste = new Zalrafen.Designer.Shared.UnifiedCommand(this.components);
            this.cmdEditDelete = new Zalrafen.Designer.Shared.UnifiedCommand(this.components);
            this.cmdEditUndo = new Zalrafen.Designer.Shared.UnifiedCommand(this.components);
            this.cmdEditRedo = new Zalrafen.Designer.Shared.UnifiedCommand(this.components);
            this.cmdRendererWireframe = new Zalrafen.Designer.Shared.UnifiedCommand(this.components);
            this.cmdRendererStats = new Zalrafen.Designer.Shared.UnifiedCommand(this.components);
            this.cmdRendererShowBB = new Zalrafen.Designer.Shared.UnifiedCommand(this.components);
            this.cmdRendererFullscreen = new Zalrafen.Designer.Shared.UnifiedCommand(this.components);
            this.cmdRendererShowAlpha = new Zalrafen.Designer.Shared.UnifiedCommand(this.components);
            this.cmdRendererSnapshot = new Zalrafen.Designer.Shared.UnifiedCommand(this.components);
            this.cmdRendererSnapshotClipboard = new Zalrafen.Designer.Shared.UnifiedCommand(this.components);
            this.cmdProjProps = new Zalrafen.Designer.Shared.UnifiedCommand(this.components);
            this.cmdFileCloseAllButThis = new Zalrafen.Designer.Shared.UnifiedCommand(this.components);
            this.cmdEditFind = new Zalrafen.Designer.Shared.UnifiedCommand(this.components);
            this.cmdEditFindNext = new Zalrafen.Designer.Shared.UnifiedCommand(this.components);
            this.cmdRendererPlayoutAVI = new Zalrafen.Designer.Shared.UnifiedCommand(this.components);
            this.cmdHelpAbout = new Zalrafen.Designer.Shared.UnifiedCommand(this.components);
            this.mnuWindowFloat = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuWindowDock = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuWindowAutoHide = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem1 = new System.Windows.Forms.ToolStripSeparator();
            this.mnuWindowClose = new System.Windows.Forms.ToolStripMenuItem();
            this.gradientPanel1 = new Syncfusion.Windows.Forms.Tools.GradientPanel();
            this.ctxDockedWindow = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.dynHelpBar = new Zalrafen.Designer.DH.LCBar();
            this.stageEditorWindow = new StageEditorWindow();
            this.dockedStageEditor = new TD.SandDock.DockableWindow();
            this.dockContainer4 = new TD.SandDock.DockContainer();
            this.miFileExportPresentation = new System.Windows.Forms.ToolStripMenuItem();
            ((System.ComponentModel.ISupportInitialize)(this.oneSecondTimer)).BeginInit();
            this.toolsPanel.SuspendLayout();
            this.toolsMain.SuspendLayout();
            this.toolsRenderer.SuspendLayout();
            this.toolsNodes.SuspendLayout();
            this.menuMain.SuspendLayout();
            this.statusMain.SuspendLayout();
            this.ctxWindow.SuspendLayout();
            this.dockContainer2.SuspendLayout();
            this.dockedExternals.SuspendLayout();
            this.dockContainer1.SuspendLayout();
            this.dockedPropertyEditor.SuspendLayout();
            this.dockedHintBox.SuspendLayout();
            this.dockContainer3.SuspendLayout();
            this.dockedToolbox.SuspendLayout();
            this.dockedAnimation.SuspendLayout();
            this.dockedTextEditor.SuspendLayout();
            this.dockedMessages.SuspendLayout();
            this.dockedRenderer.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.gradientPanel1)).BeginInit();
            this.ctxDockedWindow.SuspendLayout();
            this.dockedStageEditor.SuspendLayout();
            this.dockContainer4.SuspendLayout();
            this.SuspendLayout();
            // 
            // oneSecondTimer
            // 
            this.oneSecondTimer.Enabled = true;
            this.oneSecondTimer.SynchronizingObject = this;
            this.oneSecondTimer.Elapsed += new System.Timers.ElapsedEventHandler(this.oneSecondTimer_Elapsed);
            // 
            // sandDM
            // 
            this.sandDM.DockSystemContainer = this;
            this.sandDM.IntegralClose = true;
            this.sandDM.MaximumDockContainerSize = 2000;
            this.sandDM.OwnerForm = this;
            this.sandDM.SelectTabsOnDrag = true;
            this.sandDM.ShowControlContextMenu += new TD.SandDock.ShowControlContextMenuEventHandler(this.sandDM_ShowControlContextMenu);
            this.sandDM.DockControlActivated += new TD.SandDock.DockControlEventHandler(this.sandDM_DockControlActivated);
            this.sandDM.ActiveTabbedDocumentChanged += new System.EventHandler(this.sandDM_ActiveTabbedDocumentChanged);
            // 
            // toolsPanel
            // 
            this.toolsPanel.Controls.Add(this.toolsMain);
            this.toolsPanel.Controls.Add(this.toolsRenderer);
            this.toolsPanel.Controls.Add(this.toolsNodes);
            this.toolsPanel.Dock = System.Windows.Forms.DockStyle.Top;
            this.toolsPanel.Location = new System.Drawing.Point(0, 60);
            this.toolsPanel.Name = "toolsPanel";
            this.toolsPanel.Orientation = System.Windows.Forms.Orientation.Horizontal;
            this.toolsPanel.RowMargin = new System.Windows.Forms.Padding(0);
            this.toolsPanel.Size = new System.Drawing.Size(857, 25);
            // 
            // toolsMain
            // 
            this.toolsMain.Dock = System.Windows.Forms.DockStyle.None;
            this.toolsMain.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this.toolsMain.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsFileNewEmpty,
            this.tsFileNewScene,
            this.tsFileOpen,
            this.tsFileSave,
            this.tsFileSep1,
            this.tsEditCut,
            this.tsEditCopy,
            this.tsEditPaste,
            this.tsEditDelete,
            this.tsEditSep1,
            this.tsEditUndo,
            this.tsEditRedo});
            this.toolsMain.Location = new System.Drawing.Point(0, 0);
            this.toolsMain.Name = "toolsMain";
            this.toolsMain.Size = new System.Drawing.Size(245, 25);
            this.toolsMain.TabIndex = 0;
            // 
            // tsFileNewEmpty
            // 
            this.commands.SetCommand(this.tsFileNewEmpty, this.cmdFileNewEmpty);
            this.tsFileNewEmpty.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsFileNewEmpty.Image = global::Zalrafen.Designer.Properties.Resources._01;
            this.tsFileNewEmpty.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsFileNewEmpty.Name = "tsFileNewEmpty";
            this.tsFileNewEmpty.Size = new System.Drawing.Size(23, 22);
            this.tsFileNewEmpty.Text = "New Empty Scene";
            // 
            // tsFileNewScene
            // 
            this.commands.SetCommand(this.tsFileNewScene, this.cmdFileNewScene);
            this.tsFileNewScene.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsFileNewScene.Image = global::Zalrafen.Designer.Properties.Resources._02;
            this.tsFileNewScene.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsFileNewScene.Name = "tsFileNewScene";
            this.tsFileNewScene.Size = new System.Drawing.Size(23, 22);
            this.tsFileNewScene.Text = "New Scene";
            // 
            // tsFileOpen
            // 
            this.commands.SetCommand(this.tsFileOpen, this.cmdFileOpen);
            this.tsFileOpen.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsFileOpen.Image = global::Zalrafen.Designer.Properties.Resources._04;
            this.tsFileOpen.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsFileOpen.Name = "tsFileOpen";
            this.tsFileOpen.Size = new System.Drawing.Size(23, 22);
            this.tsFileOpen.Text = "Open Scene";
            // 
            // tsFileSave
            // 
            this.commands.SetCommand(this.tsFileSave, null);
            this.tsFileSave.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsFileSave.Enabled = false;
            this.tsFileSave.Image = global::Zalrafen.Designer.Properties.Resources._05;
            this.tsFileSave.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsFileSave.Name = "tsFileSave";
            this.tsFileSave.Size = new System.Drawing.Size(23, 22);
            this.tsFileSave.Text = "Save Scene";
            // 
            // tsFileSep1
            // 
            this.commands.SetCommand(this.tsFileSep1, null);
            this.tsFileSep1.Name = "tsFileSep1";
            this.tsFileSep1.Size = new System.Drawing.Size(6, 25);
            // 
            // tsEditCut
            // 
            this.commands.SetCommand(this.tsEditCut, this.cmdEditCut);
            this.tsEditCut.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsEditCut.Image = global::Zalrafen.Designer.Properties.Resources._06;
            this.tsEditCut.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsEditCut.Name = "tsEditCut";
            this.tsEditCut.Size = new System.Drawing.Size(23, 22);
            this.tsEditCut.Text = "Cut";
            // 
            // tsEditCopy
            // 
            this.commands.SetCommand(this.tsEditCopy, this.cmdEditCopy);
            this.tsEditCopy.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsEditCopy.Image = global::Zalrafen.Designer.Properties.Resources._07;
            this.tsEditCopy.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsEditCopy.Name = "tsEditCopy";
            this.tsEditCopy.Size = new System.Drawing.Size(23, 22);
            this.tsEditCopy.Text = "Copy";
            // 
            // tsEditPaste
            // 
            this.commands.SetCommand(this.tsEditPaste, this.cmdEditPaste);
            this.tsEditPaste.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsEditPaste.Image = global::Zalrafen.Designer.Properties.Resources._08;
            this.tsEditPaste.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsEditPaste.Name = "tsEditPaste";
            this.tsEditPaste.Size = new System.Drawing.Size(23, 22);
            this.tsEditPaste.Text = "Paste";
            // 
            // tsEditDelete
            // 
            this.commands.SetCommand(this.tsEditDelete, this.cmdEditDelete);
            this.tsEditDelete.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsEditDelete.Image = global::Zalrafen.Designer.Properties.Resources._09;
            this.tsEditDelete.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsEditDelete.Name = "tsEditDelete";
            this.tsEditDelete.Size = new System.Drawing.Size(23, 22);
            this.tsEditDelete.Text = "Delete";
            // 
            // tsEditSep1
            // 
            this.commands.SetCommand(this.tsEditSep1, null);
            this.tsEditSep1.Name = "tsEditSep1";
            this.tsEditSep1.Size = new System.Drawing.Size(6, 25);
            // 
            // tsEditUndo
            // 
            this.commands.SetCommand(this.tsEditUndo, this.cmdEditUndo);
            this.tsEditUndo.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsEditUndo.Image = global::Zalrafen.Designer.Properties.Resources._10;
            this.tsEditUndo.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsEditUndo.Name = "tsEditUndo";
            this.tsEditUndo.Size = new System.Drawing.Size(23, 22);
            this.tsEditUndo.Text = "Undo";
            // 
            // tsEditRedo
            // 
            this.commands.SetCommand(this.tsEditRedo, this.cmdEditRedo);
            this.tsEditRedo.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsEditRedo.Image = global::Zalrafen.Designer.Properties.Resources._11;
            this.tsEditRedo.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsEditRedo.Name = "tsEditRedo";
            this.tsEditRedo.Size = new System.Drawing.Size(23, 22);
            this.tsEditRedo.Text = "Redo";
            // 
            // toolsRenderer
            // 
            this.toolsRenderer.Dock = System.Windows.Forms.DockStyle.None;
            this.toolsRenderer.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this.toolsRenderer.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsRendererSep1,
            this.tsRendererWireframe,
            this.tsRendererStats,
            this.tsRendererShowBB,
            this.tsRendererFullscreen,
            this.tsRendererShowKey,
            this.tsRendererSep2,
            this.tsRendererSnapshot,
            this.tsRendererSnapshotClipboard,
            this.toolStripSeparator1,
            this.tsRendererPrjProps});
            this.toolsRenderer.Location = new System.Drawing.Point(245, 0);
            this.toolsRenderer.Name = "toolsRenderer";
            this.toolsRenderer.Size = new System.Drawing.Size(205, 25);
            this.toolsRenderer.TabIndex = 1;
            // 
            // tsRendererSep1
            // 
            this.commands.SetCommand(this.tsRendererSep1, null);
            this.tsRendererSep1.Name = "tsRendererSep1";
            this.tsRendererSep1.Size = new System.Drawing.Size(6, 25);
            // 
            // tsRendererWireframe
            // 
            this.commands.SetCommand(this.tsRendererWireframe, this.cmdRendererWireframe);
            this.tsRendererWireframe.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsRendererWireframe.Image = global::Zalrafen.Designer.Properties.Resources._26;
            this.tsRendererWireframe.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsRendererWireframe.Name = "tsRendererWireframe";
            this.tsRendererWireframe.Size = new System.Drawing.Size(23, 22);
            this.tsRendererWireframe.Text = "Wireframe";
            // 
            // tsRendererStats
            // 
            this.commands.SetCommand(this.tsRendererStats, this.cmdRendererStats);
            this.tsRendererStats.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsRendererStats.Image = global::Zalrafen.Designer.Properties.Resources._22;
            this.tsRendererStats.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsRendererStats.Name = "tsRendererStats";
            this.tsRendererStats.Size = new System.Drawing.Size(23, 22);
            this.tsRendererStats.Text = "Statistics";
            // 
            // tsRendererShowBB
            // 
            this.commands.SetCommand(this.tsRendererShowBB, this.cmdRendererShowBB);
            this.tsRendererShowBB.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsRendererShowBB.Image = global::Zalrafen.Designer.Properties.Resources._27;
            this.tsRendererShowBB.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsRendererShowBB.Name = "tsRendererShowBB";
            this.tsRendererShowBB.Size = new System.Drawing.Size(23, 22);
            this.tsRendererShowBB.Text = "Bounding Boxes";
            // 
            // tsRendererFullscreen
            // 
            this.commands.SetCommand(this.tsRendererFullscreen, this.cmdRendererFullscreen);
            this.tsRendererFullscreen.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsRendererFullscreen.Image = global::Zalrafen.Designer.Properties.Resources._21;
            this.tsRendererFullscreen.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsRendererFullscreen.Name = "tsRendererFullscreen";
            this.tsRendererFullscreen.Size = new System.Drawing.Size(23, 22);
            this.tsRendererFullscreen.Text = "Fullscreen";
            // 
            // tsRendererShowKey
            // 
            this.commands.SetCommand(this.tsRendererShowKey, this.cmdRendererShowAlpha);
            this.tsRendererShowKey.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsRendererShowKey.Image = global::Zalrafen.Designer.Properties.Resources._42;
            this.tsRendererShowKey.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsRendererShowKey.Name = "tsRendererShowKey";
            this.tsRendererShowKey.Size = new System.Drawing.Size(23, 22);
            this.tsRendererShowKey.Text = "Show Alpha / Key";
            // 
            // tsRendererSep2
            // 
            this.commands.SetCommand(this.tsRendererSep2, null);
            this.tsRendererSep2.Name = "tsRendererSep2";
            this.tsRendererSep2.Size = new System.Drawing.Size(6, 25);
            // 
            // tsRendererSnapshot
            // 
            this.commands.SetCommand(this.tsRendererSnapshot, this.cmdRendererSnapshot);
            this.tsRendererSnapshot.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsRendererSnapshot.Image = global::Zalrafen.Designer.Properties.Resources._25;
            this.tsRendererSnapshot.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsRendererSnapshot.Name = "tsRendererSnapshot";
            this.tsRendererSnapshot.Size = new System.Drawing.Size(23, 22);
            this.tsRendererSnapshot.Text = "Snapshot";
            // 
            // tsRendererSnapshotClipboard
            // 
            this.commands.SetCommand(this.tsRendererSnapshotClipboard, this.cmdRendererSnapshotClipboard);
            this.tsRendererSnapshotClipboard.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsRendererSnapshotClipboard.Image = global::Zalrafen.Designer.Properties.Resources._38;
            this.tsRendererSnapshotClipboard.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsRendererSnapshotClipboard.Name = "tsRendererSnapshotClipboard";
            this.tsRendererSnapshotClipboard.Size = new System.Drawing.Size(23, 22);
            this.tsRendererSnapshotClipboard.Text = "Snapshot to Clipboard";
            // 
            // toolStripSeparator1
            // 
            this.commands.SetCommand(this.toolStripSeparator1, null);
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(6, 25);
            // 
            // tsRendererPrjProps
            // 
            this.commands.SetCommand(this.tsRendererPrjProps, this.cmdProjProps);
            this.tsRendererPrjProps.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsRendererPrjProps.Image = global::Zalrafen.Designer.Properties.Resources.properties2;
            this.tsRendererPrjProps.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsRendererPrjProps.Name = "tsRendererPrjProps";
            this.tsRendererPrjProps.Size = new System.Drawing.Size(23, 22);
            this.tsRendererPrjProps.Text = "Project Properties";
            // 
            // toolsNodes
            // 
            this.toolsNodes.Dock = System.Windows.Forms.DockStyle.None;
            this.toolsNodes.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this.toolsNodes.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsNodesDummyLabel});
            this.toolsNodes.Location = new System.Drawing.Point(512, 0);
            this.toolsNodes.Name = "toolsNodes";
            this.toolsNodes.Size = new System.Drawing.Size(3, 25);
            this.toolsNodes.TabIndex = 2;
            // 
            // tsNodesDummyLabel
            // 
            this.commands.SetCommand(this.tsNodesDummyLabel, null);
            this.tsNodesDummyLabel.Name = "tsNodesDummyLabel";
            this.tsNodesDummyLabel.Size = new System.Drawing.Size(0, 22);
            // 
            // menuMain
            // 
            this.menuMain.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.miFile,
            this.miEdit,
            this.miView,
            this.miRepository,
            this.miNode,
            this.miRenderer,
            this.miTools,
            this.miHelp});
            this.menuMain.Location = new System.Drawing.Point(0, 36);
            this.menuMain.Name = "menuMain";
            this.menuMain.Size = new System.Drawing.Size(1061, 24);
            this.menuMain.TabIndex = 79;
            this.menuMain.Text = "menuMain";
            // 
            // miFile
            // 
            this.commands.SetCommand(this.miFile, null);
            this.miFile.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.miFileProject,
            this.miFileSep1,
            this.miFileNewEmpty,
            this.miFileNewScene,
            this.miFileOpen,
            this.miFileSave,
            this.miFileSaveAs,
            this.miFileImport,
            this.miFileExport,
            this.miFileClose,
            this.miFileCloseAllButThis,
            this.miFileSep2,
            this.miFileExit});
            this.miFile.Name = "miFile";
            this.miFile.Size = new System.Drawing.Size(35, 20);
            this.miFile.Text = "&File";
            this.miFile.DropDownOpening += new System.EventHandler(this.miFile_DropDownOpening);
            // 
            // miFileProject
            // 
            this.commands.SetCommand(this.miFileProject, null);
            this.miFileProject.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.miFileProjectNew,
            this.miFileProjectOpen,
            this.miFileProjectClose,
            this.miFileProjectCloseSep,
            this.miFileProjectProperties});
            this.miFileProject.Name = "miFileProject";
            this.miFileProject.Size = new System.Drawing.Size(211, 22);
            this.miFileProject.Text = "&Project";
            // 
            // miFileProjectNew
            // 
            this.commands.SetCommand(this.miFileProjectNew, null);
            this.miFileProjectNew.Name = "miFileProjectNew";
            this.miFileProjectNew.Size = new System.Drawing.Size(123, 22);
            this.miFileProjectNew.Text = "&New";
            this.miFileProjectNew.Click += new System.EventHandler(this.cmdFile_Execute);
            // 
            // miFileProjectOpen
            // 
            this.commands.SetCommand(this.miFileProjectOpen, null);
            this.miFileProjectOpen.Name = "miFileProjectOpen";
            this.miFileProjectOpen.Size = new System.Drawing.Size(123, 22);
            this.miFileProjectOpen.Text = "&Open";
            this.miFileProjectOpen.Click += new System.EventHandler(this.cmdFile_Execute);
            // 
            // miFileProjectClose
            // 
            this.commands.SetCommand(this.miFileProjectClose, null);
            this.miFileProjectClose.Name = "miFileProjectClose";
            this.miFileProjectClose.Size = new System.Drawing.Size(123, 22);
            this.miFileProjectClose.Text = "&Close";
            this.miFileProjectClose.Click += new System.EventHandler(this.cmdFile_Execute);
            // 
            // miFileProjectCloseSep
            // 
            this.commands.SetCommand(this.miFileProjectCloseSep, null);
            this.miFileProjectCloseSep.Name = "miFileProjectCloseSep";
            this.miFileProjectCloseSep.Size = new System.Drawing.Size(120, 6);
            // 
            // miFileProjectProperties
            // 
            this.commands.SetCommand(this.miFileProjectProperties, this.cmdProjProps);
            this.miFileProjectProperties.Image = global::Zalrafen.Designer.Properties.Resources.properties2;
            this.miFileProjectProperties.Name = "miFileProjectProperties";
            this.miFileProjectProperties.Size = new System.Drawing.Size(123, 22);
            this.miFileProjectProperties.Text = "&Properties";
            // 
            // miFileSep1
            // 
            this.commands.SetCommand(this.miFileSep1, null);
            this.miFileSep1.Name = "miFileSep1";
            this.miFileSep1.Size = new System.Drawing.Size(208, 6);
            // 
            // miFileNewEmpty
            // 
            this.commands.SetCommand(this.miFileNewEmpty, this.cmdFileNewEmpty);
            this.miFileNewEmpty.Image = global::Zalrafen.Designer.Properties.Resources._01;
            this.miFileNewEmpty.Name = "miFileNewEmpty";
            this.miFileNewEmpty.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.N)));
            this.miFileNewEmpty.Size = new System.Drawing.Size(211, 22);
            this.miFileNewEmpty.Text = "&New Empty Scene";
            // 
            // miFileNewScene
            // 
            this.commands.SetCommand(this.miFileNewScene, this.cmdFileNewScene);
            this.miFileNewScene.Image = global::Zalrafen.Designer.Properties.Resources._02;
            this.miFileNewScene.Name = "miFileNewScene";
            this.miFileNewScene.ShortcutKeys = ((System.Windows.Forms.Keys)(((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.Shift) 
            | System.Windows.Forms.Keys.N)));
            this.miFileNewScene.Size = new System.Drawing.Size(211, 22);
            this.miFileNewScene.Text = "New &Scene ...";
            // 
            // miFileOpen
            // 
            this.commands.SetCommand(this.miFileOpen, this.cmdFileOpen);
            this.miFileOpen.Image = global::Zalrafen.Designer.Properties.Resources._04;
            this.miFileOpen.Name = "miFileOpen";
            this.miFileOpen.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.O)));
            this.miFileOpen.Size = new System.Drawing.Size(211, 22);
            this.miFileOpen.Text = "&Open";
            // 
            // miFileSave
            // 
            this.commands.SetCommand(this.miFileSave, null);
            this.miFileSave.Enabled = false;
            this.miFileSave.Image = global::Zalrafen.Designer.Properties.Resources._05;
            this.miFileSave.Name = "miFileSave";
            this.miFileSave.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.S)));
            this.miFileSave.Size = new System.Drawing.Size(211, 22);
            this.miFileSave.Text = "&Save";
            // 
            // miFileSaveAs
            // 
            this.commands.SetCommand(this.miFileSaveAs, null);
            this.miFileSaveAs.Enabled = false;
            this.miFileSaveAs.Name = "miFileSaveAs";
            this.miFileSaveAs.ShortcutKeys = ((System.Windows.Forms.Keys)(((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.Shift) 
            | System.Windows.Forms.Keys.S)));
            this.miFileSaveAs.Size = new System.Drawing.Size(211, 22);
            this.miFileSaveAs.Text = "Save &As ...";
            // 
            // miFileImport
            // 
            this.commands.SetCommand(this.miFileImport, null);
            this.miFileImport.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.miFileImportArchive});
            this.miFileImport.Name = "miFileImport";
            this.miFileImport.Size = new System.Drawing.Size(211, 22);
            this.miFileImport.Text = "&Import";
            // 
            // miFileImportArchive
            // 
            this.commands.SetCommand(this.miFileImportArchive, null);
            this.miFileImportArchive.Image = global::Zalrafen.Designer.Properties.Resources.VZA;
            this.miFileImportArchive.Name = "miFileImportArchive";
            this.miFileImportArchive.Size = new System.Drawing.Size(138, 22);
            this.miFileImportArchive.Text = "&Archive (vza)";
            this.miFileImportArchive.Click += new System.EventHandler(this.cmdFile_Execute);
            // 
            // miFileExport
            // 
            this.commands.SetCommand(this.miFileExport, null);
            this.miFileExport.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.miFileExportPresentation,
            this.miFileExportDirector});
            this.miFileExport.Name = "miFileExport";
            this.miFileExport.Size = new System.Drawing.Size(211, 22);
            this.miFileExport.Text = "&Export";
            // 
            // miFileExportDirector
            // 
            this.commands.SetCommand(this.miFileExportDirector, null);
            this.miFileExportDirector.Image = global::Zalrafen.Designer.Properties.Resources.VPR;
            this.miFileExportDirector.Name = "miFileExportDirector";
            this.miFileExportDirector.Size = new System.Drawing.Size(162, 22);
            this.miFileExportDirector.Text = "&Director (vzd)";
            this.miFileExportDirector.Click += new System.EventHandler(this.cmdFile_Execute);
            // 
            // miFileClose
            // 
            this.commands.SetCommand(this.miFileClose, null);
            this.miFileClose.Enabled = false;
            this.miFileClose.Name = "miFileClose";
            this.miFileClose.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.F4)));
            this.miFileClose.Size = new System.Drawing.Size(211, 22);
            this.miFileClose.Text = "&Close";
            // 
            // miFileCloseAllButThis
            // 
            this.commands.SetCommand(this.miFileCloseAllButThis, this.cmdFileCloseAllButThis);
            this.miFileCloseAllButThis.Name = "miFileCloseAllButThis";
            this.miFileCloseAllButThis.Size = new System.Drawing.Size(211, 22);
            this.miFileCloseAllButThis.Text = "Close All &But This";
            // 
            // miFileSep2
            // 
            this.commands.SetCommand(this.miFileSep2, null);
            this.miFileSep2.Name = "miFileSep2";
            this.miFileSep2.Size = new System.Drawing.Size(208, 6);
            // 
            // miFileExit
            // 
            this.commands.SetCommand(this.miFileExit, null);
            this.miFileExit.Name = "miFileExit";
            this.miFileExit.Size = new System.Drawing.Size(211, 22);
            this.miFileExit.Text = "E&xit";
            this.miFileExit.Click += new System.EventHandler(this.cmdFile_Execute);
            // 
            // miEdit
            // 
            this.commands.SetCommand(this.miEdit, null);
            this.miEdit.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.miEditUndo,
            this.miEditRedo,
            this.miEditSep1,
            this.miEditCut,
            this.miEditCopy,
            this.miEditPaste,
            this.miEditDelete,
            this.miEditSep2,
            this.miEditFind,
            this.miEditFindNext});
            this.miEdit.Name = "miEdit";
            this.miEdit.Size = new System.Drawing.Size(37, 20);
            this.miEdit.Text = "&Edit";
            // 
            // miEditUndo
            // 
            this.commands.SetCommand(this.miEditUndo, this.cmdEditUndo);
            this.miEditUndo.Image = global::Zalrafen.Designer.Properties.Resources._10;
            this.miEditUndo.Name = "miEditUndo";
            this.miEditUndo.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.Z)));
            this.miEditUndo.Size = new System.Drawing.Size(147, 22);
            this.miEditUndo.Text = "&Undo";
            // 
            // miEditRedo
            // 
            this.commands.SetCommand(this.miEditRedo, this.cmdEditRedo);
            this.miEditRedo.Image = global::Zalrafen.Designer.Properties.Resources._11;
            this.miEditRedo.Name = "miEditRedo";
            this.miEditRedo.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.Y)));
            this.miEditRedo.Size = new System.Drawing.Size(147, 22);
            this.miEditRedo.Text = "&Redo";
            // 
            // miEditSep1
            // 
            this.commands.SetCommand(this.miEditSep1, null);
            this.miEditSep1.Name = "miEditSep1";
            this.miEditSep1.Size = new System.Drawing.Size(144, 6);
            // 
            // miEditCut
            // 
            this.commands.SetCommand(this.miEditCut, this.cmdEditCut);
            this.miEditCut.Image = global::Zalrafen.Designer.Properties.Resources._06;
            this.miEditCut.Name = "miEditCut";
            this.miEditCut.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.X)));
            this.miEditCut.Size = new System.Drawing.Size(147, 22);
            this.miEditCut.Text = "Cu&t";
            // 
            // miEditCopy
            // 
            this.commands.SetCommand(this.miEditCopy, this.cmdEditCopy);
            this.miEditCopy.Image = global::Zalrafen.Designer.Properties.Resources._07;
            this.miEditCopy.Name = "miEditCopy";
            this.miEditCopy.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.C)));
            this.miEditCopy.Size = new System.Drawing.Size(147, 22);
            this.miEditCopy.Text = "&Copy";
            // 
            // miEditPaste
            // 
            this.commands.SetCommand(this.miEditPaste, this.cmdEditPaste);
            this.miEditPaste.Image = global::Zalrafen.Designer.Properties.Resources._08;
            this.miEditPaste.Name = "miEditPaste";
            this.miEditPaste.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.V)));
            this.miEditPaste.Size = new System.Drawing.Size(147, 22);
            this.miEditPaste.Text = "&Paste";
            // 
            // miEditDelete
            // 
            this.commands.SetCommand(this.miEditDelete, this.cmdEditDelete);
            this.miEditDelete.Image = global::Zalrafen.Designer.Properties.Resources._09;
            this.miEditDelete.Name = "miEditDelete";
            this.miEditDelete.ShortcutKeys = System.Windows.Forms.Keys.Delete;
            this.miEditDelete.Size = new System.Drawing.Size(147, 22);
            this.miEditDelete.Text = "&Delete";
            // 
            // miEditSep2
            // 
            this.commands.SetCommand(this.miEditSep2, null);
            this.miEditSep2.Name = "miEditSep2";
            this.miEditSep2.Size = new System.Drawing.Size(144, 6);
            // 
            // miEditFind
            // 
            this.commands.SetCommand(this.miEditFind, this.cmdEditFind);
            this.miEditFind.Image = global::Zalrafen.Designer.Properties.Resources._46;
            this.miEditFind.Name = "miEditFind";
            this.miEditFind.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.F)));
            this.miEditFind.Size = new System.Drawing.Size(147, 22);
            this.miEditFind.Text = "&Find ...";
            // 
            // miEditFindNext
            // 
            this.commands.SetCommand(this.miEditFindNext, this.cmdEditFindNext);
            this.miEditFindNext.Name = "miEditFindNext";
            this.miEditFindNext.ShortcutKeys = System.Windows.Forms.Keys.F3;
            this.miEditFindNext.Size = new System.Drawing.Size(147, 22);
            this.miEditFindNext.Text = "Find &Next";
            // 
            // miView
            // 
            this.commands.SetCommand(this.miView, null);
            this.miView.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.miViewPropertyEditor,
            this.miViewTextEditor,
            this.miViewTextureShadingEditor,
            this.miViewAnimationEditor,
            this.miViewRendererWindow,
            this.miViewToolbox,
            this.miViewExternalizedEditor,
            this.miViewMessages,
            this.miViewStageEditor,
            this.miViewSep,
            this.miViewRefreshEditors,
            this.miViewLayout});
            this.miView.Name = "miView";
            this.miView.Size = new System.Drawing.Size(41, 20);
            this.miView.Text = "&View";
            this.miView.DropDownOpening += new System.EventHandler(this.miView_DropDownOpening);
            // 
            // miViewPropertyEditor
            // 
            this.commands.SetCommand(this.miViewPropertyEditor, null);
            this.miViewPropertyEditor.Name = "miViewPropertyEditor";
            this.miViewPropertyEditor.ShortcutKeys = System.Windows.Forms.Keys.F4;
            this.miViewPropertyEditor.Size = new System.Drawing.Size(203, 22);
            this.miViewPropertyEditor.Tag = Zalrafen.Designer.Shared.DesignerWindow.PropertyEditor;
            this.miViewPropertyEditor.Text = "&Property Editor";
            this.miViewPropertyEditor.Click += new System.EventHandler(this.miView_Click);
            // 
            // miViewTextEditor
            // 
            this.commands.SetCommand(this.miViewTextEditor, null);
            this.miViewTextEditor.Name = "miViewTextEditor";
            this.miViewTextEditor.ShortcutKeys = System.Windows.Forms.Keys.F6;
            this.miViewTextEditor.Size = new System.Drawing.Size(203, 22);
            this.miViewTextEditor.Tag = Zalrafen.Designer.Shared.DesignerWindow.TextEditor;
            this.miViewTextEditor.Text = "T&ext Editor";
            this.miViewTextEditor.Click += new System.EventHandler(this.miView_Click);
            // 
            // miViewTextureShadingEditor
            // 
            this.commands.SetCommand(this.miViewTextureShadingEditor, null);
            this.miViewTextureShadingEditor.Name = "miViewTextureShadingEditor";
            this.miViewTextureShadingEditor.ShortcutKeys = System.Windows.Forms.Keys.F7;
            this.miViewTextureShadingEditor.Size = new System.Drawing.Size(203, 22);
            this.miViewTextureShadingEditor.Tag = Zalrafen.Designer.Shared.DesignerWindow.TextureShaderEditor;
            this.miViewTextureShadingEditor.Text = "Texture &Shading Editor";
            this.miViewTextureShadingEditor.Click += new System.EventHandler(this.miView_Click);
            // 
            // miViewAnimationEditor
            // 
            this.commands.SetCommand(this.miViewAnimationEditor, null);
            this.miViewAnimationEditor.Name = "miViewAnimationEditor";
            this.miViewAnimationEditor.ShortcutKeys = System.Windows.Forms.Keys.F9;
            this.miViewAnimationEditor.Size = new System.Drawing.Size(203, 22);
            this.miViewAnimationEditor.Tag = Zalrafen.Designer.Shared.DesignerWindow.AnimationEditor;
            this.miViewAnimationEditor.Text = "&Animation Editor";
            this.miViewAnimationEditor.Click += new System.EventHandler(this.miView_Click);
            // 
            // miViewRendererWindow
            // 
            this.commands.SetCommand(this.miViewRendererWindow, null);
            this.miViewRendererWindow.Name = "miViewRendererWindow";
            this.miViewRendererWindow.ShortcutKeys = System.Windows.Forms.Keys.F10;
            this.miViewRendererWindow.Size = new System.Drawing.Size(203, 22);
            this.miViewRendererWindow.Tag = Zalrafen.Designer.Shared.DesignerWindow.Renderer;
            this.miViewRendererWindow.Text = "&Renderer Window";
            this.miViewRendererWindow.Click += new System.EventHandler(this.miView_Click);
            // 
            // miViewToolbox
            // 
            this.commands.SetCommand(this.miViewToolbox, null);
            this.miViewToolbox.Name = "miViewToolbox";
            this.miViewToolbox.ShortcutKeys = System.Windows.Forms.Keys.F8;
            this.miViewToolbox.Size = new System.Drawing.Size(203, 22);
            this.miViewToolbox.Tag = Zalrafen.Designer.Shared.DesignerWindow.ToolBox;
            this.miViewToolbox.Text = "&Toolbox";
            this.miViewToolbox.Click += new System.EventHandler(this.miView_Click);
            // 
            // miViewExternalizedEditor
            // 
            this.commands.SetCommand(this.miViewExternalizedEditor, null);
            this.miViewExternalizedEditor.Name = "miViewExternalizedEditor";
            this.miViewExternalizedEditor.ShortcutKeys = System.Windows.Forms.Keys.F12;
            this.miViewExternalizedEditor.Size = new System.Drawing.Size(203, 22);
            this.miViewExternalizedEditor.Tag = Zalrafen.Designer.Shared.DesignerWindow.Externalize;
            this.miViewExternalizedEditor.Text = "Externalized Editor";
            this.miViewExternalizedEditor.Click += new System.EventHandler(this.miView_Click);
            // 
            // miViewMessages
            // 
            this.commands.SetCommand(this.miViewMessages, null);
            this.miViewMessages.Name = "miViewMessages";
            this.miViewMessages.ShortcutKeys = System.Windows.Forms.Keys.F11;
            this.miViewMessages.Size = new System.Drawing.Size(203, 22);
            this.miViewMessages.Tag = Zalrafen.Designer.Shared.DesignerWindow.Messages;
            this.miViewMessages.Text = "&Message View";
            this.miViewMessages.Click += new System.EventHandler(this.miView_Click);
            // 
            // miViewStageEditor
            // 
            this.commands.SetCommand(this.miViewStageEditor, null);
            this.miViewStageEditor.Name = "miViewSceneTree";
            this.miViewStageEditor.ShortcutKeys = System.Windows.Forms.Keys.F12 | System.Windows.Forms.Keys.Control;
            this.miViewStageEditor.Size = new System.Drawing.Size(203, 22);
            this.miViewStageEditor.Tag = Zalrafen.Designer.Shared.DesignerWindow.StageEditor;
            this.miViewStageEditor.Text = "&Stage Editor";
            this.miViewStageEditor.Click += new System.EventHandler(this.miView_Click);
            // 
            // miViewSep
            // 
            this.commands.SetCommand(this.miViewSep, null);
            this.miViewSep.Name = "miViewSep";
            this.miViewSep.Size = new System.Drawing.Size(200, 6);
            // 
            // miViewRefreshEditors
            // 
            this.commands.SetCommand(this.miViewRefreshEditors, null);
            this.miViewRefreshEditors.Name = "miViewRefreshEditors";
            this.miViewRefreshEditors.ShortcutKeys = System.Windows.Forms.Keys.F5;
            this.miViewRefreshEditors.Size = new System.Drawing.Size(203, 22);
            this.miViewRefreshEditors.Text = "Re&fresh Editors";
            this.miViewRefreshEditors.Click += new System.EventHandler(this.miView_Click);
            // 
            // miViewLayout
            // 
            this.commands.SetCommand(this.miViewLayout, null);
            this.miViewLayout.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.miViewLayoutSaveProject,
            this.miViewLayoutLoadProject,
            this.miViewLayoutSep,
            this.miViewLayoutReset});
            this.miViewLayout.Name = "miViewLayout";
            this.miViewLayout.Size = new System.Drawing.Size(203, 22);
            this.miViewLayout.Text = "&Layout";
            // 
            // miViewLayoutSaveProject
            // 
            this.commands.SetCommand(this.miViewLayoutSaveProject, null);
            this.miViewLayoutSaveProject.Name = "miViewLayoutSaveProject";
            this.miViewLayoutSaveProject.Size = new System.Drawing.Size(171, 22);
            this.miViewLayoutSaveProject.Text = "&Save Project Layout";
            this.miViewLayoutSaveProject.Click += new System.EventHandler(this.miView_Click);
            // 
            // miViewLayoutLoadProject
            // 
            this.commands.SetCommand(this.miViewLayoutLoadProject, null);
            this.miViewLayoutLoadProject.Name = "miViewLayoutLoadProject";
            this.miViewLayoutLoadProject.Size = new System.Drawing.Size(171, 22);
            this.miViewLayoutLoadProject.Text = "&Load Project Layout";
            this.miViewLayoutLoadProject.Click += new System.EventHandler(this.miView_Click);
            // 
            // miViewLayoutSep
            // 
            this.commands.SetCommand(this.miViewLayoutSep, null);
            this.miViewLayoutSep.Name = "miViewLayoutSep";
            this.miViewLayoutSep.Size = new System.Drawing.Size(168, 6);
            // 
            // miViewLayoutReset
            // 
            this.commands.SetCommand(this.miViewLayoutReset, null);
            this.miViewLayoutReset.Name = "miViewLayoutReset";
            this.miViewLayoutReset.Size = new System.Drawing.Size(171, 22);
            this.miViewLayoutReset.Text = "&Reset Layout";
            this.miViewLayoutReset.Click += new System.EventHandler(this.miView_Click);
            // 
            // miRepository
            // 
            this.commands.SetCommand(this.miRepository, null);
            this.miRepository.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.miRepositoryProject,
            this.miRepositorySystem,
            this.miRepositorySep,
            this.miRepositoryOpen,
            this.miRepositoryOpenURL,
            this.miRepositoryCreate});
            this.miRepository.Name = "miRepository";
            this.miRepository.Size = new System.Drawing.Size(71, 20);
            this.miRepository.Text = "&Repository";
            // 
            // miRepositoryProject
            // 
            this.commands.SetCommand(this.miRepositoryProject, null);
            this.miRepositoryProject.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.miRepositoryProjectSep,
            this.miRepositoryProjectCreate});
            this.miRepositoryProject.Name = "miRepositoryProject";
            this.miRepositoryProject.Size = new System.Drawing.Size(137, 22);
            this.miRepositoryProject.Text = "&Project";
            // 
            // miRepositoryProjectSep
            // 
            this.commands.SetCommand(this.miRepositoryProjectSep, null);
            this.miRepositoryProjectSep.Name = "miRepositoryProjectSep";
            this.miRepositoryProjectSep.Size = new System.Drawing.Size(119, 6);
            // 
            // miRepositoryProjectCreate
            // 
            this.commands.SetCommand(this.miRepositoryProjectCreate, null);
            this.miRepositoryProjectCreate.Name = "miRepositoryProjectCreate";
            this.miRepositoryProjectCreate.Size = new System.Drawing.Size(122, 22);
            this.miRepositoryProjectCreate.Text = "&Create ...";
            this.miRepositoryProjectCreate.Click += new System.EventHandler(this.cmdRepository_Execute);
            // 
            // miRepositorySystem
            // 
            this.commands.SetCommand(this.miRepositorySystem, null);
            this.miRepositorySystem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.miRepositorySystemSep,
            this.miRepositorySystemCreate});
            this.miRepositorySystem.Name = "miRepositorySystem";
            this.miRepositorySystem.Size = new System.Drawing.Size(137, 22);
            this.miRepositorySystem.Text = "&System";
            // 
            // miRepositorySystemSep
            // 
            this.commands.SetCommand(this.miRepositorySystemSep, null);
            this.miRepositorySystemSep.Name = "miRepositorySystemSep";
            this.miRepositorySystemSep.Size = new System.Drawing.Size(119, 6);
            // 
            // miRepositorySystemCreate
            // 
            this.commands.SetCommand(this.miRepositorySystemCreate, null);
            this.miRepositorySystemCreate.Name = "miRepositorySystemCreate";
            this.miRepositorySystemCreate.Size = new System.Drawing.Size(122, 22);
            this.miRepositorySystemCreate.Text = "&Create ...";
            this.miRepositorySystemCreate.Click += new System.EventHandler(this.cmdRepository_Execute);
            // 
            // miRepositorySep
            // 
            this.commands.SetCommand(this.miRepositorySep, null);
            this.miRepositorySep.Name = "miRepositorySep";
            this.miRepositorySep.Size = new System.Drawing.Size(134, 6);
            // 
            // miRepositoryOpen
            // 
            this.commands.SetCommand(this.miRepositoryOpen, null);
            this.miRepositoryOpen.Name = "miRepositoryOpen";
            this.miRepositoryOpen.Size = new System.Drawing.Size(137, 22);
            this.miRepositoryOpen.Text = "&Open ...";
            this.miRepositoryOpen.Click += new System.EventHandler(this.cmdRepository_Execute);
            // 
            // miRepositoryOpenURL
            // 
            this.commands.SetCommand(this.miRepositoryOpenURL, null);
            this.miRepositoryOpenURL.Name = "miRepositoryOpenURL";
            this.miRepositoryOpenURL.Size = new System.Drawing.Size(137, 22);
            this.miRepositoryOpenURL.Text = "Open &URL ...";
            this.miRepositoryOpenURL.Visible = false;
            this.miRepositoryOpenURL.Click += new System.EventHandler(this.cmdRepository_Execute);
            // 
            // miRepositoryCreate
            // 
            this.commands.SetCommand(this.miRepositoryCreate, null);
            this.miRepositoryCreate.Name = "miRepositoryCreate";
            this.miRepositoryCreate.Size = new System.Drawing.Size(137, 22);
            this.miRepositoryCreate.Text = "&Create ...";
            this.miRepositoryCreate.Click += new System.EventHandler(this.cmdRepository_Execute);
            // 
            // miNode
            // 
            this.commands.SetCommand(this.miNode, null);
            this.miNode.Enabled = false;
            this.miNode.Name = "miNode";
            this.miNode.Size = new System.Drawing.Size(44, 20);
            this.miNode.Text = "&Node";
            this.miNode.Visible = false;
            // 
            // miRenderer
            // 
            this.commands.SetCommand(this.miRenderer, null);
            this.miRenderer.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.miRendererWireframe,
            this.miRendererStatistics,
            this.miRendererShowBB,
            this.miRendererFullscreen,
            this.miRendererShowAlpha,
            this.miRendererSep1,
            this.miRendererSnapshot,
            this.miRendererSnapshotClipboard,
            this.miRendererSep2,
            this.miRendererPlayoutAVI});
            this.miRenderer.Name = "miRenderer";
            this.miRenderer.Size = new System.Drawing.Size(64, 20);
            this.miRenderer.Text = "&Renderer";
            // 
            // miRendererWireframe
            // 
            this.commands.SetCommand(this.miRendererWireframe, this.cmdRendererWireframe);
            this.miRendererWireframe.Image = global::Zalrafen.Designer.Properties.Resources._26;
            this.miRendererWireframe.Name = "miRendererWireframe";
            this.miRendererWireframe.Size = new System.Drawing.Size(249, 22);
            this.miRendererWireframe.Text = "&Wireframe";
            // 
            // miRendererStatistics
            // 
            this.commands.SetCommand(this.miRendererStatistics, this.cmdRendererStats);
            this.miRendererStatistics.Image = global::Zalrafen.Designer.Properties.Resources._22;
            this.miRendererStatistics.Name = "miRendererStatistics";
            this.miRendererStatistics.Size = new System.Drawing.Size(249, 22);
            this.miRendererStatistics.Text = "&Statistics";
            // 
            // miRendererShowBB
            // 
            this.commands.SetCommand(this.miRendererShowBB, this.cmdRendererShowBB);
            this.miRendererShowBB.Image = global::Zalrafen.Designer.Properties.Resources._27;
            this.miRendererShowBB.Name = "miRendererShowBB";
            this.miRendererShowBB.Size = new System.Drawing.Size(249, 22);
            this.miRendererShowBB.Text = "&Bounding Boxes";
            // 
            // miRendererFullscreen
            // 
            this.commands.SetCommand(this.miRendererFullscreen, this.cmdRendererFullscreen);
            this.miRendererFullscreen.Image = global::Zalrafen.Designer.Properties.Resources._21;
            this.miRendererFullscreen.Name = "miRendererFullscreen";
            this.miRendererFullscreen.Size = new System.Drawing.Size(249, 22);
            this.miRendererFullscreen.Text = "&Fullscreen";
            // 
            // miRendererShowAlpha
            // 
            this.commands.SetCommand(this.miRendererShowAlpha, this.cmdRendererShowAlpha);
            this.miRendererShowAlpha.Image = global::Zalrafen.Designer.Properties.Resources._42;
            this.miRendererShowAlpha.Name = "miRendererShowAlpha";
            this.miRendererShowAlpha.Size = new System.Drawing.Size(249, 22);
            this.miRendererShowAlpha.Text = "Show Alpha / Key";
            // 
            // miRendererSep1
            // 
            this.commands.SetCommand(this.miRendererSep1, null);
            this.miRendererSep1.Name = "miRendererSep1";
            this.miRendererSep1.Size = new System.Drawing.Size(246, 6);
            // 
            // miRendererSnapshot
            // 
            this.commands.SetCommand(this.miRendererSnapshot, this.cmdRendererSnapshot);
            this.miRendererSnapshot.Image = global::Zalrafen.Designer.Properties.Resources._25;
            this.miRendererSnapshot.Name = "miRendererSnapshot";
            this.miRendererSnapshot.Size = new System.Drawing.Size(249, 22);
            this.miRendererSnapshot.Text = "S&napshot";
            // 
            // miRendererSnapshotClipboard
            // 
            this.commands.SetCommand(this.miRendererSnapshotClipboard, this.cmdRendererSnapshotClipboard);
            this.miRendererSnapshotClipboard.Image = global::Zalrafen.Designer.Properties.Resources._38;
            this.miRendererSnapshotClipboard.Name = "miRendererSnapshotClipboard";
            this.miRendererSnapshotClipboard.ShortcutKeys = ((System.Windows.Forms.Keys)(((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.Shift) 
            | System.Windows.Forms.Keys.C)));
            this.miRendererSnapshotClipboard.Size = new System.Drawing.Size(249, 22);
            this.miRendererSnapshotClipboard.Text = "Snapshot to &Clipboard";
            // 
            // miRendererSep2
            // 
            this.commands.SetCommand(this.miRendererSep2, null);
            this.miRendererSep2.Name = "miRendererSep2";
            this.miRendererSep2.Size = new System.Drawing.Size(246, 6);
            // 
            // miRendererPlayoutAVI
            // 
            this.commands.SetCommand(this.miRendererPlayoutAVI, this.cmdRendererPlayoutAVI);
            this.miRendererPlayoutAVI.Name = "miRendererPlayoutAVI";
            this.miRendererPlayoutAVI.Size = new System.Drawing.Size(249, 22);
            this.miRendererPlayoutAVI.Text = "&Playout to AVI ...";
            // 
            // miTools
            // 
            this.commands.SetCommand(this.miTools, null);
            this.miTools.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.miToolsDebugResourceTables,
            this.miToolsSceneStatistics,
            this.miToolsSep1,
            this.miToolsShapeEditor,
            this.miToolsCapsViewer,
            this.miToolsImageAssembler,
            this.miToolsCharMap,
            this.miToolsSep2,
            this.miToolsHardwareProfiles,
            this.miToolsMachineConfig,
            this.miToolsOptions});
            this.miTools.Name = "miTools";
            this.miTools.Size = new System.Drawing.Size(44, 20);
            this.miTools.Text = "&Tools";
            // 
            // miToolsDebugResourceTables
            // 
            this.commands.SetCommand(this.miToolsDebugResourceTables, null);
            this.miToolsDebugResourceTables.Name = "miToolsDebugResourceTables";
            this.miToolsDebugResourceTables.ShortcutKeys = ((System.Windows.Forms.Keys)(((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.Shift) 
            | System.Windows.Forms.Keys.T)));
            this.miToolsDebugResourceTables.Size = new System.Drawing.Size(270, 22);
            this.miToolsDebugResourceTables.Text = "Debug Resource Tables ...";
            this.miToolsDebugResourceTables.Click += new System.EventHandler(this.miTools_Click);
            // 
            // miToolsSceneStatistics
            // 
            this.commands.SetCommand(this.miToolsSceneStatistics, null);
            this.miToolsSceneStatistics.Name = "miToolsSceneStatistics";
            this.miToolsSceneStatistics.Size = new System.Drawing.Size(270, 22);
            this.miToolsSceneStatistics.Text = "&Scene Statistics ...";
            this.miToolsSceneStatistics.Click += new System.EventHandler(this.miTools_Click);
            // 
            // miToolsSep1
            // 
            this.commands.SetCommand(this.miToolsSep1, null);
            this.miToolsSep1.Name = "miToolsSep1";
            this.miToolsSep1.Size = new System.Drawing.Size(267, 6);
            // 
            // miToolsShapeEditor
            // 
            this.commands.SetCommand(this.miToolsShapeEditor, null);
            this.miToolsShapeEditor.Name = "miToolsShapeEditor";
            this.miToolsShapeEditor.Size = new System.Drawing.Size(270, 22);
            this.miToolsShapeEditor.Text = "Sha&pe Editor ...";
            this.miToolsShapeEditor.Click += new System.EventHandler(this.miTools_Click);
            // 
            // miToolsCapsViewer
            // 
            this.commands.SetCommand(this.miToolsCapsViewer, null);
            this.miToolsCapsViewer.Name = "miToolsCapsViewer";
            this.miToolsCapsViewer.Size = new System.Drawing.Size(270, 22);
            this.miToolsCapsViewer.Text = "&Caps Viewer ...";
            this.miToolsCapsViewer.Click += new System.EventHandler(this.miTools_Click);
            // 
            // miToolsImageAssembler
            // 
            this.commands.SetCommand(this.miToolsImageAssembler, null);
            this.miToolsImageAssembler.Name = "miToolsImageAssembler";
            this.miToolsImageAssembler.Size = new System.Drawing.Size(270, 22);
            this.miToolsImageAssembler.Text = "Image Assembler ...";
            this.miToolsImageAssembler.Visible = false;
            this.miToolsImageAssembler.Click += new System.EventHandler(this.miTools_Click);
            // 
            // miToolsCharMap
            // 
            this.commands.SetCommand(this.miToolsCharMap, null);
            this.miToolsCharMap.Name = "miToolsCharMap";
            this.miToolsCharMap.Size = new System.Drawing.Size(270, 22);
            this.miToolsCharMap.Text = "Character Map ...";
            this.miToolsCharMap.Click += new System.EventHandler(this.miTools_Click);
            // 
            // miToolsSep2
            // 
            this.commands.SetCommand(this.miToolsSep2, null);
            this.miToolsSep2.Name = "miToolsSep2";
            this.miToolsSep2.Size = new System.Drawing.Size(267, 6);
            // 
            // miToolsHardwareProfiles
            // 
            this.commands.SetCommand(this.miToolsHardwareProfiles, null);
            this.miToolsHardwareProfiles.Name = "miToolsHardwareProfiles";
            this.miToolsHardwareProfiles.Size = new System.Drawing.Size(270, 22);
            this.miToolsHardwareProfiles.Text = "&Hardware Profiles ...";
            this.miToolsHardwareProfiles.Click += new System.EventHandler(this.miTools_Click);
            // 
            // miToolsMachineConfig
            // 
            this.commands.SetCommand(this.miToolsMachineConfig, null);
            this.miToolsMachineConfig.Name = "miToolsMachineConfig";
            this.miToolsMachineConfig.Size = new System.Drawing.Size(270, 22);
            this.miToolsMachineConfig.Text = "&Machine Configuration ...";
            this.miToolsMachineConfig.Click += new System.EventHandler(this.miTools_Click);
            // 
            // miToolsOptions
            // 
            this.commands.SetCommand(this.miToolsOptions, null);
            this.miToolsOptions.Name = "miToolsOptions";
            this.miToolsOptions.Size = new System.Drawing.Size(270, 22);
            this.miToolsOptions.Text = "&Options ...";
            this.miToolsOptions.Click += new System.EventHandler(this.miTools_Click);
            // 
            // miHelp
            // 
            this.commands.SetCommand(this.miHelp, null);
            this.miHelp.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.miHelpHelp,
            this.miHelpDynHelp,
            this.toolStripMenuItem3,
            this.miHelpFAQ,
            this.miHelpForum,
            this.toolStripMenuItem4,
            this.miHelpReleaseNotes,
            this.miHelpCheckUpdate,
            this.miHelpLicenseManager,
            this.miHelpAbout});
            this.miHelp.Name = "miHelp";
            this.miHelp.Size = new System.Drawing.Size(40, 20);
            this.miHelp.Text = "&Help";
            // 
            // miHelpHelp
            // 
            this.commands.SetCommand(this.miHelpHelp, null);
            this.miHelpHelp.Image = global::Zalrafen.Designer.Properties.Resources.help2;
            this.miHelpHelp.Name = "miHelpHelp";
            this.miHelpHelp.ShortcutKeys = System.Windows.Forms.Keys.F1;
            this.miHelpHelp.Size = new System.Drawing.Size(187, 22);
            this.miHelpHelp.Text = "&Help";
            this.miHelpHelp.Click += new System.EventHandler(this.cmdHelp_Clicked);
            // 
            // miHelpDynHelp
            // 
            this.commands.SetCommand(this.miHelpDynHelp, null);
            this.miHelpDynHelp.Name = "miHelpDynHelp";
            this.miHelpDynHelp.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.F1 | System.Windows.Forms.Keys.Shift)));
            this.miHelpDynHelp.Size = new System.Drawing.Size(187, 22);
            this.miHelpDynHelp.Text = "&Dynamic Help";
            this.miHelpDynHelp.Click += new System.EventHandler(this.cmdHelp_Clicked);
            // 
            // toolStripMenuItem3
            // 
            this.commands.SetCommand(this.toolStripMenuItem3, null);
            this.toolStripMenuItem3.Name = "toolStripMenuItem3";
            this.toolStripMenuItem3.Size = new System.Drawing.Size(184, 6);
            // 
            // miHelpFAQ
            // 
            this.commands.SetCommand(this.miHelpFAQ, null);
            this.miHelpFAQ.Enabled = false;
            this.miHelpFAQ.Name = "miHelpFAQ";
            this.miHelpFAQ.Size = new System.Drawing.Size(187, 22);
            this.miHelpFAQ.Tag = "http://www.product.example/support/faq.aspx";
            this.miHelpFAQ.Text = "FA&Q (online)";
            this.miHelpFAQ.Visible = false;
            this.miHelpFAQ.Click += new System.EventHandler(this.cmdHelp_Clicked);
            // 
            // miHelpForum
            // 
            this.commands.SetCommand(this.miHelpForum, null);
            this.miHelpForum.Name = "miHelpForum";
            this.miHelpForum.Size = new System.Drawing.Size(187, 22);
            this.miHelpForum.Tag = "http://forum.product.example";
            this.miHelpForum.Text = "&Forum (online)";
            this.miHelpForum.Click += new System.EventHandler(this.cmdHelp_Clicked);
            // 
            // toolStripMenuItem4
            // 
            this.commands.SetCommand(this.toolStripMenuItem4, null);
            this.toolStripMenuItem4.Name = "toolStripMenuItem4";
            this.toolStripMenuItem4.Size = new System.Drawing.Size(184, 6);
            // 
            // miHelpReleaseNotes
            // 
            this.commands.SetCommand(this.miHelpReleaseNotes, null);
            this.miHelpReleaseNotes.Name = "miHelpReleaseNotes";
            this.miHelpReleaseNotes.Size = new System.Drawing.Size(187, 22);
            this.miHelpReleaseNotes.Text = "&Release Notes";
            this.miHelpReleaseNotes.Click += new System.EventHandler(this.cmdHelp_Clicked);
            // 
            // miHelpCheckUpdate
            // 
            this.commands.SetCommand(this.miHelpCheckUpdate, null);
            this.miHelpCheckUpdate.Image = global::Zalrafen.Designer.Properties.Resources._33;
            this.miHelpCheckUpdate.Name = "miHelpCheckUpdate";
            this.miHelpCheckUpdate.Size = new System.Drawing.Size(187, 22);
            this.miHelpCheckUpdate.Text = "&Check for Update";
            this.miHelpCheckUpdate.Click += new System.EventHandler(this.cmdHelp_Clicked);
            // 
            // miHelpLicenseManager
            // 
            this.commands.SetCommand(this.miHelpLicenseManager, null);
            this.miHelpLicenseManager.Name = "miHelpLicenseManager";
            this.miHelpLicenseManager.Size = new System.Drawing.Size(187, 22);
            this.miHelpLicenseManager.Text = "&License Manager";
            this.miHelpLicenseManager.Click += new System.EventHandler(this.cmdHelp_Clicked);
            // 
            // miHelpAbout
            // 
            this.commands.SetCommand(this.miHelpAbout, this.cmdHelpAbout);
            this.miHelpAbout.Name = "miHelpAbout";
            this.miHelpAbout.Size = new System.Drawing.Size(187, 22);
            this.miHelpAbout.Text = "&About Zalrafen";
            // 
            // statusMain
            // 
            this.statusMain.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.statusHelpAbout,
            this.statusProgressTitle,
            this.statusProgressMessage,
            this.statusProgressBar,
            this.statusDateTime});
            this.statusMain.Location = new System.Drawing.Point(0, 455);
            this.statusMain.Name = "statusMain";
            this.statusMain.RenderMode = System.Windows.Forms.ToolStripRenderMode.ManagerRenderMode;
            this.statusMain.Size = new System.Drawing.Size(1061, 26);
            this.statusMain.TabIndex = 85;
            this.statusMain.Text = "statusMain";
            // 
            // statusHelpAbout
            // 
            this.commands.SetCommand(this.statusHelpAbout, this.cmdHelpAbout);
            this.statusHelpAbout.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.statusHelpAbout.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.statusHelpAbout.Margin = new System.Windows.Forms.Padding(0, 4, 0, 2);
            this.statusHelpAbout.Name = "statusHelpAbout";
            this.statusHelpAbout.Size = new System.Drawing.Size(154, 20);
            this.statusHelpAbout.Text = "Zalrafen2008EditionDesigner    ";
            this.statusHelpAbout.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // statusProgressTitle
            // 
            this.statusProgressTitle.AutoSize = false;
            this.statusProgressTitle.BackColor = System.Drawing.Color.Transparent;
            this.commands.SetCommand(this.statusProgressTitle, null);
            this.statusProgressTitle.Name = "statusProgressTitle";
            this.statusProgressTitle.Size = new System.Drawing.Size(140, 21);
            this.statusProgressTitle.Text = "Progress Title";
            this.statusProgressTitle.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // statusProgressMessage
            // 
            this.statusProgressMessage.BackColor = System.Drawing.Color.Transparent;
            this.commands.SetCommand(this.statusProgressMessage, null);
            this.statusProgressMessage.Name = "statusProgressMessage";
            this.statusProgressMessage.Size = new System.Drawing.Size(530, 21);
            this.statusProgressMessage.Spring = true;
            this.statusProgressMessage.Text = "Message";
            this.statusProgressMessage.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // statusProgressBar
            // 
            this.commands.SetCommand(this.statusProgressBar, null);
            this.statusProgressBar.Name = "statusProgressBar";
            this.statusProgressBar.Size = new System.Drawing.Size(100, 20);
            // 
            // statusDateTime
            // 
            this.statusDateTime.AutoSize = false;
            this.statusDateTime.BackColor = System.Drawing.Color.Transparent;
            this.commands.SetCommand(this.statusDateTime, null);
            this.statusDateTime.Name = "statusDateTime";
            this.statusDateTime.Size = new System.Drawing.Size(120, 21);
            this.statusDateTime.Text = "Date Time";
            // 
            // ctxFileClose
            // 
            this.commands.SetCommand(this.ctxFileClose, null);
            this.ctxFileClose.Name = "ctxFileClose";
            this.ctxFileClose.Size = new System.Drawing.Size(199, 22);
            this.ctxFileClose.Text = "Close";
            this.ctxFileClose.Click += new System.EventHandler(this.cmdFile_Execute);
            // 
            // ctxWindow
            // 
            this.ctxWindow.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.ctxFileClose,
            this.ctxFileCloseAllButThis,
            this.ctxSep1,
            this.ctxDocumentNewHorz,
            this.ctxDocumentNewVert});
            this.ctxWindow.Name = "ctxWindow";
            this.ctxWindow.Size = new System.Drawing.Size(200, 98);
            this.ctxWindow.Opening += new System.ComponentModel.CancelEventHandler(this.miFileOpen_DropDownOpening);
            // 
            // ctxFileCloseAllButThis
            // 
            this.commands.SetCommand(this.ctxFileCloseAllButThis, this.cmdFileCloseAllButThis);
            this.ctxFileCloseAllButThis.Name = "ctxFileCloseAllButThis";
            this.ctxFileCloseAllButThis.Size = new System.Drawing.Size(199, 22);
            this.ctxFileCloseAllButThis.Text = "Close all but this";
            // 
            // ctxSep1
            // 
            this.commands.SetCommand(this.ctxSep1, null);
            this.ctxSep1.Name = "ctxSep1";
            this.ctxSep1.Size = new System.Drawing.Size(196, 6);
            // 
            // ctxDocumentNewHorz
            // 
            this.commands.SetCommand(this.ctxDocumentNewHorz, null);
            this.ctxDocumentNewHorz.Image = ((System.Drawing.Image)(resources.GetObject("ctxDocumentNewHorz.Image")));
            this.ctxDocumentNewHorz.Name = "ctxDocumentNewHorz";
            this.ctxDocumentNewHorz.Size = new System.Drawing.Size(199, 22);
            this.ctxDocumentNewHorz.Text = "New &Horizontal Tab Group";
            this.ctxDocumentNewHorz.Click += new System.EventHandler(this.cmdFile_Execute);
            // 
            // ctxDocumentNewVert
            // 
            this.commands.SetCommand(this.ctxDocumentNewVert, null);
            this.ctxDocumentNewVert.Image = ((System.Drawing.Image)(resources.GetObject("ctxDocumentNewVert.Image")));
            this.ctxDocumentNewVert.Name = "ctxDocumentNewVert";
            this.ctxDocumentNewVert.Size = new System.Drawing.Size(199, 22);
            this.ctxDocumentNewVert.Text = "New &Vertical Tab Group";
            this.ctxDocumentNewVert.Click += new System.EventHandler(this.cmdFile_Execute);
            // 
            // dockContainer2
            // 
            this.dockContainer2.AllowDrop = true;
            this.dockContainer2.ContentSize = 144;
            this.dockContainer2.Controls.Add(this.dockedExternals);
            this.dockContainer2.Dock = System.Windows.Forms.DockStyle.Left;
            this.dockContainer2.LayoutSystem = new TD.SandDock.SplitLayoutSystem(new System.Drawing.SizeF(250F, 400F), System.Windows.Forms.Orientation.Horizontal, new TD.SandDock.LayoutSystemBase[] {
            new TD.SandDock.ControlLayoutSystem(new System.Drawing.SizeF(250F, 400F), new TD.SandDock.DockControl[] {
                        this.dockedExternals}, this.dockedExternals)});
            this.dockContainer2.Location = new System.Drawing.Point(0, 85);
            this.dockContainer2.Manager = this.sandDM;
            this.dockContainer2.Name = "dockContainer2";
            this.dockContainer2.Size = new System.Drawing.Size(148, 140);
            this.dockContainer2.TabIndex = 82;
            // 
            // dockedExternals
            // 
            this.dockedExternals.BorderStyle = TD.SandDock.Rendering.BorderStyle.None;
            this.dockedExternals.Controls.Add(this.externalizeView);
            this.dockedExternals.Guid = new System.Guid("415b5833-0025-4ba0-81c7-9b139c670d86");
            this.dockedExternals.Location = new System.Drawing.Point(0, 18);
            this.dockedExternals.Name = "dockedExternals";
            this.dockedExternals.Size = new System.Drawing.Size(144, 98);
            this.dockedExternals.TabImage = global::Zalrafen.Designer.Properties.Resources.Std93;
            this.dockedExternals.TabIndex = 3;
            this.dockedExternals.Text = "Externals";
            this.dockedExternals.Visible = false;
            // 
            // externalizeView
            // 
            this.externalizeView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.externalizeView.Location = new System.Drawing.Point(1, 1);
            this.externalizeView.Name = "externalizeView";
            this.externalizeView.Size = new System.Drawing.Size(142, 96);
            this.externalizeView.TabIndex = 46;
            // 
            // dockContainer1
            // 
            this.dockContainer1.ContentSize = 200;
            this.dockContainer1.Controls.Add(this.dockedPropertyEditor);
            this.dockContainer1.Controls.Add(this.dockedHintBox);
            this.dockContainer1.Dock = System.Windows.Forms.DockStyle.Right;
            this.dockContainer1.LayoutSystem = new TD.SandDock.SplitLayoutSystem(new System.Drawing.SizeF(250F, 400F), System.Windows.Forms.Orientation.Horizontal, new TD.SandDock.LayoutSystemBase[] {
            new TD.SandDock.ControlLayoutSystem(new System.Drawing.SizeF(250F, 400F), new TD.SandDock.DockControl[] {
                        this.dockedPropertyEditor,
                        this.dockedHintBox}, this.dockedPropertyEditor)});
            this.dockContainer1.Location = new System.Drawing.Point(857, 60);
            this.dockContainer1.Manager = this.sandDM;
            this.dockContainer1.Name = "dockContainer1";
            this.dockContainer1.Size = new System.Drawing.Size(204, 165);
            this.dockContainer1.TabIndex = 75;
            // 
            // dockedPropertyEditor
            // 
            this.dockedPropertyEditor.BorderStyle = TD.SandDock.Rendering.BorderStyle.None;
            this.dockedPropertyEditor.Controls.Add(this.propertyEditor);
            this.dockedPropertyEditor.Guid = new System.Guid("89efe15f-7b44-46bc-89dd-60dfa192313d");
            this.dockedPropertyEditor.Location = new System.Drawing.Point(4, 18);
            this.dockedPropertyEditor.Name = "dockedPropertyEditor";
            this.dockedPropertyEditor.Size = new System.Drawing.Size(200, 123);
            this.dockedPropertyEditor.TabImage = global::Zalrafen.Designer.Properties.Resources.Std27;
            this.dockedPropertyEditor.TabIndex = 0;
            this.dockedPropertyEditor.Text = "Properties";
            this.dockedPropertyEditor.Visible = false;
            // 
            // propertyEditor
            // 
            this.propertyEditor.BackColor = System.Drawing.Color.FromArgb(222, 222, 222);
            this.propertyEditor.Dock = System.Windows.Forms.DockStyle.Fill;
            this.propertyEditor.Location = new System.Drawing.Point(1, 1);
            this.propertyEditor.Name = "propertyEditor";
            this.propertyEditor.Size = new System.Drawing.Size(198, 121);
            this.propertyEditor.TabIndex = 4;
            // 
            // dockedHintBox
            // 
            this.dockedHintBox.BorderStyle = TD.SandDock.Rendering.BorderStyle.None;
            this.dockedHintBox.Controls.Add(this.hintBox);
            this.dockedHintBox.Guid = new System.Guid("f0178891-5dcc-4343-96fc-ab0994760a8c");
            this.dockedHintBox.Location = new System.Drawing.Point(0, 0);
            this.dockedHintBox.Name = "dockedHintBox";
            this.dockedHintBox.Size = new System.Drawing.Size(200, 159);
            this.dockedHintBox.TabIndex = 1;
            this.dockedHintBox.Text = "Dynamic Hints";
            this.dockedHintBox.Visible = false;
            // 
            // hintBox
            // 
            this.hintBox.Active = false;
            this.hintBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.hintBox.Location = new System.Drawing.Point(1, 1);
            this.hintBox.Name = "hintBox";
            this.hintBox.Size = new System.Drawing.Size(198, 157);
            this.hintBox.TabIndex = 49;
            // 
            // dockContainer3
            // 
            this.dockContainer3.ContentSize = 226;
            this.dockContainer3.Controls.Add(this.dockedToolbox);
            this.dockContainer3.Controls.Add(this.dockedAnimation);
            this.dockContainer3.Controls.Add(this.dockedTextEditor);
            this.dockContainer3.Controls.Add(this.dockedMessages);
            this.dockContainer3.Controls.Add(this.dockedRenderer);
            this.dockContainer3.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.dockContainer3.LayoutSystem = new TD.SandDock.SplitLayoutSystem(new System.Drawing.SizeF(250F, 400F), System.Windows.Forms.Orientation.Vertical, new TD.SandDock.LayoutSystemBase[] {
            new TD.SandDock.ControlLayoutSystem(new System.Drawing.SizeF(250F, 400F), new TD.SandDock.DockControl[] {
                        this.dockedToolbox,
                        this.dockedAnimation,
                        this.dockedTextEditor,
                        this.dockedMessages}, this.dockedMessages),
            new TD.SandDock.ControlLayoutSystem(new System.Drawing.SizeF(250F, 400F), new TD.SandDock.DockControl[] {
                        this.dockedRenderer}, this.dockedRenderer)});
            this.dockContainer3.Location = new System.Drawing.Point(0, 225);
            this.dockContainer3.Manager = this.sandDM;
            this.dockContainer3.Name = "dockContainer3";
            this.dockContainer3.Size = new System.Drawing.Size(1061, 230);
            this.dockContainer3.TabIndex = 77;
            // 
            // dockedToolbox
            // 
            this.dockedToolbox.BorderStyle = TD.SandDock.Rendering.BorderStyle.None;
            this.dockedToolbox.Controls.Add(this.toolBox);
            this.dockedToolbox.Guid = new System.Guid("a65606f2-0fb8-47a2-8b7b-7851eeb97cab");
            this.dockedToolbox.Location = new System.Drawing.Point(0, 0);
            this.dockedToolbox.Name = "dockedToolbox";
            this.dockedToolbox.Size = new System.Drawing.Size(375, 218);
            this.dockedToolbox.TabImage = global::Zalrafen.Designer.Properties.Resources.Std33;
            this.dockedToolbox.TabIndex = 3;
            this.dockedToolbox.Text = "Toolbox";
            this.dockedToolbox.Visible = false;
            // 
            // toolBox
            // 
            this.toolBox.BackColor = System.Drawing.SystemColors.Window;
            this.toolBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.toolBox.ForeColor = System.Drawing.Color.FromArgb(122, 122, 122);
            this.toolBox.Location = new System.Drawing.Point(1, 1);
            this.toolBox.Name = "toolBox";
            this.toolBox.Size = new System.Drawing.Size(373, 216);
            this.toolBox.TabIndex = 7;
            // 
            // dockedAnimation
            // 
            this.dockedAnimation.BorderStyle = TD.SandDock.Rendering.BorderStyle.None;
            this.dockedAnimation.Controls.Add(this.animationEditor);
            this.dockedAnimation.Guid = new System.Guid("f4920519-25b2-4c47-8240-44ffd0b07fde");
            this.dockedAnimation.Location = new System.Drawing.Point(0, 0);
            this.dockedAnimation.Name = "dockedAnimation";
            this.dockedAnimation.Size = new System.Drawing.Size(375, 218);
            this.dockedAnimation.TabImage = global::Zalrafen.Designer.Properties.Resources._2;
            this.dockedAnimation.TabIndex = 3;
            this.dockedAnimation.Text = "Animation";
            this.dockedAnimation.Visible = false;
            // 
            // animationEditor
            // 
            this.animationEditor.AllowDrop = true;
            this.animationEditor.BackColor = System.Drawing.SystemColors.Window;
            this.animationEditor.CurrentAnimation = null;
            this.animationEditor.Dock = System.Windows.Forms.DockStyle.Fill;
            this.animationEditor.ForeColor = System.Drawing.Color.FromArgb(122, 122, 122);
            this.animationEditor.Location = new System.Drawing.Point(1, 1);
            this.animationEditor.Name = "animationEditor";
            this.animationEditor.Size = new System.Drawing.Size(373, 216);
            this.animationEditor.TabIndex = 22;
            this.animationEditor.SetTitle += new Zalrafen.Designer.AnimEditTitleHandler(this.animationEditor_SetTitle);
            this.animationEditor.RevertAction += new Zalrafen.Designer.PerformingActionHandler(this.animationEditor_RevertAction);
            this.animationEditor.PerformingAction += new Zalrafen.Designer.PerformingActionHandler(this.animationEditor_PerformingAction);
            // 
            // dockedTextEditor
            // 
            this.dockedTextEditor.BorderStyle = TD.SandDock.Rendering.BorderStyle.None;
            this.dockedTextEditor.Controls.Add(this.textEditor);
            this.dockedTextEditor.Guid = new System.Guid("25c011f5-36da-493a-9fe2-7960bf3fa8a3");
            this.dockedTextEditor.Location = new System.Drawing.Point(0, 0);
            this.dockedTextEditor.Name = "dockedTextEditor";
            this.dockedTextEditor.Size = new System.Drawing.Size(375, 218);
            this.dockedTextEditor.TabImage = global::Zalrafen.Designer.Properties.Resources._0;
            this.dockedTextEditor.TabIndex = 3;
            this.dockedTextEditor.Text = "Text Editor";
            this.dockedTextEditor.Visible = false;
            // 
            // textEditor
            // 
            this.textEditor.BackColor = System.Drawing.Color.FromArgb(202, 203, 210);
            this.textEditor.Dock = System.Windows.Forms.DockStyle.Fill;
            this.textEditor.Location = new System.Drawing.Point(1, 1);
            this.textEditor.Name = "textEditor";
            this.textEditor.Size = new System.Drawing.Size(373, 216);
            this.textEditor.TabIndex = 17;
            // 
            // dockedMessages
            // 
            this.dockedMessages.BorderStyle = TD.SandDock.Rendering.BorderStyle.None;
            this.dockedMessages.Controls.Add(this.logView);
            this.dockedMessages.Guid = new System.Guid("41aa9d0b-9928-4b2b-a612-576e1f2c0fb2");
            this.dockedMessages.Location = new System.Drawing.Point(0, 22);
            this.dockedMessages.Name = "dockedMessages";
            this.dockedMessages.Size = new System.Drawing.Size(528, 184);
            this.dockedMessages.TabImage = global::Zalrafen.Designer.Properties.Resources._4;
            this.dockedMessages.TabIndex = 3;
            this.dockedMessages.Text = "Messages";
            this.dockedMessages.Visible = false;
            // 
            // logView
            // 
            this.logView.AdjustVLog = true;
            this.logView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.logView.GridLines = false;
            this.logView.Level = Zalrafen.Kernel.VLevel.Info;
            this.logView.Location = new System.Drawing.Point(1, 1);
            this.logView.Name = "logView";
            this.logView.Size = new System.Drawing.Size(526, 182);
            this.logView.TabIndex = 49;
            this.logView.LogViewNavigate += new Zalrafen.Kernel.LogViewNavigateEventHandler(this.logView_LogViewNavigate);
            // 
            // dockedRenderer
            // 
            this.dockedRenderer.BorderStyle = TD.SandDock.Rendering.BorderStyle.None;
            this.dockedRenderer.Controls.Add(this.renderControl);
            this.dockedRenderer.Guid = new System.Guid("4f761e04-a8ae-4f01-926d-acbab217d727");
            this.dockedRenderer.Location = new System.Drawing.Point(532, 22);
            this.dockedRenderer.Name = "dockedRenderer";
            this.dockedRenderer.Size = new System.Drawing.Size(529, 184);
            this.dockedRenderer.TabImage = global::Zalrafen.Designer.Properties.Resources._1;
            this.dockedRenderer.TabIndex = 2;
            this.dockedRenderer.Text = "Renderer";
            this.dockedRenderer.Visible = false;
            // 
            // renderControl
            // 
            this.renderControl.AutoScroll = true;
            this.renderControl.BackColor = System.Drawing.Color.FromArgb(100, 100, 110);
            this.renderControl.Dock = System.Windows.Forms.DockStyle.Fill;
            this.renderControl.Location = new System.Drawing.Point(1, 1);
            this.renderControl.Name = "renderControl";
            this.renderControl.Size = new System.Drawing.Size(527, 182);
            this.renderControl.TabIndex = 22;
            // 
            // commands
            // 
            this.commands.Commands.AddRange(new Zalrafen.Designer.Shared.UnifiedCommand[] {
            this.cmdFileNewEmpty,
            this.cmdFileNewScene,
            this.cmdFileOpen,
            this.cmdEditUndo,
            this.cmdEditRedo,
            this.cmdEditCut,
            this.cmdEditCopy,
            this.cmdEditPaste,
            this.cmdEditDelete,
            this.cmdEditFind,
            this.cmdEditFindNext,
            this.cmdRendererWireframe,
            this.cmdRendererStats,
            this.cmdRendererShowBB,
            this.cmdRendererFullscreen,
            this.cmdRendererShowAlpha,
            this.cmdRendererSnapshot,
            this.cmdRendererSnapshotClipboard,
            this.cmdRendererPlayoutAVI,
            this.cmdHelpAbout,
            this.cmdFileCloseAllButThis,
            this.cmdProjProps});
            // 
            // cmdFileNewEmpty
            // 
            this.cmdFileNewEmpty.Checked = false;
            this.cmdFileNewEmpty.CommandDescription = null;
            this.cmdFileNewEmpty.CommandName = "FileNewEmpty";
            this.cmdFileNewEmpty.Execute += new System.EventHandler(this.cmdFile_Execute);
            // 
            // cmdFileNewScene
            // 
            this.cmdFileNewScene.Checked = false;
            this.cmdFileNewScene.CommandDescription = null;
            this.cmdFileNewScene.CommandName = "FileNewScene";
            this.cmdFileNewScene.Execute += new System.EventHandler(this.cmdFile_Execute);
            // 
            // cmdFileOpen
            // 
            this.cmdFileOpen.Checked = false;
            this.cmdFileOpen.CommandDescription = null;
            this.cmdFileOpen.CommandName = "FileOpen";
            this.cmdFileOpen.Execute += new System.EventHandler(this.cmdFile_Execute);
            // 
            // cmdEditCut
            // 
            this.cmdEditCut.Checked = false;
            this.cmdEditCut.CommandDescription = null;
            this.cmdEditCut.CommandName = "editCut";
            this.cmdEditCut.Execute += new System.EventHandler(this.cmdEdit_Execute);
            // 
            // cmdEditCopy
            // 
            this.cmdEditCopy.Checked = false;
            this.cmdEditCopy.CommandDescription = null;
            this.cmdEditCopy.CommandName = "EditCopy";
            this.cmdEditCopy.Execute += new System.EventHandler(this.cmdEdit_Execute);
            // 
            // cmdEditPaste
            // 
            this.cmdEditPaste.Checked = false;
            this.cmdEditPaste.CommandDescription = null;
            this.cmdEditPaste.CommandName = "EditPaste";
            this.cmdEditPaste.Execute += new System.EventHandler(this.cmdEdit_Execute);
            // 
            // cmdEditDelete
            // 
            this.cmdEditDelete.Checked = false;
            this.cmdEditDelete.CommandDescription = null;
            this.cmdEditDelete.CommandName = "EditDelete";
            this.cmdEditDelete.Execute += new System.EventHandler(this.cmdEdit_Execute);
            // 
            // cmdEditUndo
            // 
            this.cmdEditUndo.Checked = false;
            this.cmdEditUndo.CommandDescription = null;
            this.cmdEditUndo.CommandName = "EditUndo";
            this.cmdEditUndo.Execute += new System.EventHandler(this.cmdEdit_Execute);
            // 
            // cmdEditRedo
            // 
            this.cmdEditRedo.Checked = false;
            this.cmdEditRedo.CommandDescription = null;
            this.cmdEditRedo.CommandName = "EditRedo";
            this.cmdEditRedo.Execute += new System.EventHandler(this.cmdEdit_Execute);
            // 
            // cmdRendererWireframe
            // 
            this.cmdRendererWireframe.Checked = false;
            this.cmdRendererWireframe.CommandDescription = null;
            this.cmdRendererWireframe.CommandName = "RendererWireframe";
            this.cmdRendererWireframe.Execute += new System.EventHandler(this.cmdRenderer_Execute);
            // 
            // cmdRendererStats
            // 
            this.cmdRendererStats.Checked = false;
            this.cmdRendererStats.CommandDescription = null;
            this.cmdRendererStats.CommandName = "RendererStats";
            this.cmdRendererStats.Execute += new System.EventHandler(this.cmdRenderer_Execute);
            // 
            // cmdRendererShowBB
            // 
            this.cmdRendererShowBB.Checked = false;
            this.cmdRendererShowBB.CommandDescription = null;
            this.cmdRendererShowBB.CommandName = "RendererShowBB";
            this.cmdRendererShowBB.Execute += new System.EventHandler(this.cmdRenderer_Execute);
            // 
            // cmdRendererFullscreen
            // 
            this.cmdRendererFullscreen.Checked = false;
            this.cmdRendererFullscreen.CommandDescription = null;
            this.cmdRendererFullscreen.CommandName = "RendererFullscreen";
            this.cmdRendererFullscreen.Execute += new System.EventHandler(this.cmdRenderer_Execute);
            // 
            // cmdRendererShowAlpha
            // 
            this.cmdRendererShowAlpha.Checked = false;
            this.cmdRendererShowAlpha.CommandDescription = null;
            this.cmdRendererShowAlpha.CommandName = "RendererShowAlpha";
            this.cmdRendererShowAlpha.Execute += new System.EventHandler(this.cmdRenderer_Execute);
            // 
            // cmdRendererSnapshot
            // 
            this.cmdRendererSnapshot.Checked = false;
            this.cmdRendererSnapshot.CommandDescription = null;
            this.cmdRendererSnapshot.CommandName = "RendererSnapshot";
            this.cmdRendererSnapshot.Execute += new System.EventHandler(this.cmdRenderer_Execute);
            // 
            // cmdRendererSnapshotClipboard
            // 
            this.cmdRendererSnapshotClipboard.Checked = false;
            this.cmdRendererSnapshotClipboard.CommandDescription = null;
            this.cmdRendererSnapshotClipboard.CommandName = "RendererSnapshotClipboard";
            this.cmdRendererSnapshotClipboard.Execute += new System.EventHandler(this.cmdRenderer_Execute);
            // 
            // cmdProjProps
            // 
            this.cmdProjProps.Checked = false;
            this.cmdProjProps.CommandDescription = null;
            this.cmdProjProps.CommandName = "Project Properties";
            this.cmdProjProps.Execute += new System.EventHandler(this.cmdFile_Execute);
            // 
            // cmdFileCloseAllButThis
            // 
            this.cmdFileCloseAllButThis.Checked = false;
            this.cmdFileCloseAllButThis.CommandDescription = null;
            this.cmdFileCloseAllButThis.CommandName = "unifiedCommand1";
            this.cmdFileCloseAllButThis.Execute += new System.EventHandler(this.cmdFile_Execute);
            // 
            // cmdEditFind
            // 
            this.cmdEditFind.Checked = false;
            this.cmdEditFind.CommandDescription = null;
            this.cmdEditFind.CommandName = "EditFind";
            this.cmdEditFind.Execute += new System.EventHandler(this.cmdEdit_Execute);
            // 
            // cmdEditFindNext
            // 
            this.cmdEditFindNext.Checked = false;
            this.cmdEditFindNext.CommandDescription = null;
            this.cmdEditFindNext.CommandName = "EditFindNext";
            this.cmdEditFindNext.Execute += new System.EventHandler(this.cmdEdit_Execute);
            // 
            // cmdRendererPlayoutAVI
            // 
            this.cmdRendererPlayoutAVI.Checked = false;
            this.cmdRendererPlayoutAVI.CommandDescription = null;
            this.cmdRendererPlayoutAVI.CommandName = "RendererPlayoutAVI";
            this.cmdRendererPlayoutAVI.Execute += new System.EventHandler(this.cmdRenderer_Execute);
            // 
            // cmdHelpAbout
            // 
            this.cmdHelpAbout.Checked = false;
            this.cmdHelpAbout.CommandDescription = null;
            this.cmdHelpAbout.CommandName = "HelpAbout";
            this.cmdHelpAbout.Execute += new System.EventHandler(this.cmdHelp_Clicked);
            // 
            // mnuWindowFloat
            // 
            this.commands.SetCommand(this.mnuWindowFloat, null);
            this.mnuWindowFloat.Name = "mnuWindowFloat";
            this.mnuWindowFloat.Size = new System.Drawing.Size(121, 22);
            this.mnuWindowFloat.Text = "&Float";
            this.mnuWindowFloat.Click += new System.EventHandler(this.mnuWindowFloat_Click);
            // 
            // mnuWindowDock
            // 
            this.commands.SetCommand(this.mnuWindowDock, null);
            this.mnuWindowDock.Name = "mnuWindowDock";
            this.mnuWindowDock.Size = new System.Drawing.Size(121, 22);
            this.mnuWindowDock.Text = "&Dock";
            this.mnuWindowDock.Click += new System.EventHandler(this.mnuWindowDock_Click);
            // 
            // mnuWindowAutoHide
            // 
            this.commands.SetCommand(this.mnuWindowAutoHide, null);
            this.mnuWindowAutoHide.Name = "mnuWindowAutoHide";
            this.mnuWindowAutoHide.Size = new System.Drawing.Size(121, 22);
            this.mnuWindowAutoHide.Text = "&Auto Hide";
            this.mnuWindowAutoHide.Click += new System.EventHandler(this.mnuWindowAutoHide_Click);
            // 
            // toolStripMenuItem1
            // 
            this.commands.SetCommand(this.toolStripMenuItem1, null);
            this.toolStripMenuItem1.Name = "toolStripMenuItem1";
            this.toolStripMenuItem1.Size = new System.Drawing.Size(118, 6);
            // 
            // mnuWindowClose
            // 
            this.commands.SetCommand(this.mnuWindowClose, null);
            this.mnuWindowClose.Name = "mnuWindowClose";
            this.mnuWindowClose.Size = new System.Drawing.Size(121, 22);
            this.mnuWindowClose.Text = "&Close";
            this.mnuWindowClose.Click += new System.EventHandler(this.mnuWindowClose_Click);
            // 
            // gradientPanel1
            // 
            this.gradientPanel1.BackgroundColor = new Syncfusion.Drawing.BrushInfo(Syncfusion.Drawing.GradientStyle.BackwardDiagonal, System.Drawing.Color.FromArgb(122, 122, 130), System.Drawing.Color.FromArgb(44, 44, 50));
            this.gradientPanel1.BorderColor = System.Drawing.Color.Black;
            this.gradientPanel1.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.gradientPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gradientPanel1.Location = new System.Drawing.Point(148, 85);
            this.gradientPanel1.Name = "gradientPanel1";
            this.gradientPanel1.Size = new System.Drawing.Size(709, 140);
            this.gradientPanel1.TabIndex = 86;
            // 
            // ctxDockedWindow
            // 
            this.ctxDockedWindow.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mnuWindowFloat,
            this.mnuWindowDock,
            this.mnuWindowAutoHide,
            this.toolStripMenuItem1,
            this.mnuWindowClose});
            this.ctxDockedWindow.Name = "ctxWindow";
            this.ctxDockedWindow.Size = new System.Drawing.Size(122, 98);
            this.ctxDockedWindow.Opening += new System.ComponentModel.CancelEventHandler(this.ctxDockedWindow_Opening);
            // 
            // dynHelpBar
            // 
            this.dynHelpBar.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(255)))), ((int)(((byte)(192)))));
            this.dynHelpBar.Dock = System.Windows.Forms.DockStyle.Top;
            this.dynHelpBar.Location = new System.Drawing.Point(0, 0);
            this.dynHelpBar.Name = "dynHelpBar";
            this.dynHelpBar.Size = new System.Drawing.Size(1061, 36);
            this.dynHelpBar.TabIndex = 88;
            // 
            // stageEditorWindow
            // 
            this.stageEditorWindow.Dock = System.Windows.Forms.DockStyle.Fill;
            this.stageEditorWindow.Location = new System.Drawing.Point(1, 1);
            this.stageEditorWindow.Name = "sceneTreeWindow1";
            this.stageEditorWindow.Size = new System.Drawing.Size(198, 96);
            this.stageEditorWindow.TabIndex = 89;
            // 
            // dockedStageEditor
            // 
            this.dockedStageEditor.BorderStyle = TD.SandDock.Rendering.BorderStyle.None;
            this.dockedStageEditor.Controls.Add(this.stageEditorWindow);
            this.dockedStageEditor.Guid = new System.Guid("b0889ad7-89a9-44a0-9359-fcddf4cc0ac8");
            this.dockedStageEditor.Location = new System.Drawing.Point(0, 18);
            this.dockedStageEditor.Name = "dockedStageEditor";
            this.dockedStageEditor.Size = new System.Drawing.Size(200, 98);
            this.dockedStageEditor.TabIndex = 2;
            this.dockedStageEditor.Text = "Stage Editor";
            this.dockedStageEditor.Visible = false;
            // 
            // dockContainer4
            // 
            this.dockContainer4.AllowDrop = true;
            this.dockContainer4.ContentSize = 200;
            this.dockContainer4.Controls.Add(this.dockedStageEditor);
            this.dockContainer4.Dock = System.Windows.Forms.DockStyle.Left;
            this.dockContainer4.LayoutSystem = new TD.SandDock.SplitLayoutSystem(new System.Drawing.SizeF(250F, 400F), System.Windows.Forms.Orientation.Horizontal, new TD.SandDock.LayoutSystemBase[] {
            new TD.SandDock.ControlLayoutSystem(new System.Drawing.SizeF(250F, 400F), new TD.SandDock.DockControl[] {
                        this.dockedStageEditor}, this.dockedStageEditor)});
            this.dockContainer4.Location = new System.Drawing.Point(148, 85);
            this.dockContainer4.Manager = this.sandDM;
            this.dockContainer4.Name = "dockContainer4";
            this.dockContainer4.Size = new System.Drawing.Size(204, 140);
            this.dockContainer4.TabIndex = 89;
            // 
            // miFileExportPresentation
            // 
            this.commands.SetCommand(this.miFileExportPresentation, null);
            this.miFileExportPresentation.Image = global::Zalrafen.Designer.Properties.Resources.VPR;
            this.miFileExportPresentation.Name = "miFileExportPresentation";
            this.miFileExportPresentation.Size = new System.Drawing.Size(162, 22);
            this.miFileExportPresentation.Text = "&Presentation (vpr)";
            this.miFileExportPresentation.Click += new System.EventHandler(this.cmdFile_Execute);
            // 
            // Mainform
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.BackColor = System.Drawing.SystemColors.Window;
            this.ClientSize = new System.Drawing.Size(1061, 481);
            this.Controls.Add(this.dockContainer4);
            this.Controls.Add(this.gradientPanel1);
            this.Controls.Add(this.dockContainer2);
            this.Controls.Add(this.toolsPanel);
            this.Controls.Add(this.dockContainer1);
            this.Controls.Add(this.dockContainer3);
            this.Controls.Add(this.menuMain);
            this.Controls.Add(this.statusMain);
            this.Controls.Add(this.dynHelpBar);
            this.HelpButton = true;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.KeyPreview = true;
            this.MainMenuStrip = this.menuMain;
            this.Name = "Mainform";
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "Zalrafen";
            this.WindowState = System.Windows.Forms.FormWindowState.Maximized;
            this.Load += new System.EventHandler(this.Mainform_Load);
            ((System.ComponentModel.ISupportInitialize)(this.oneSecondTimer)).EndInit();
            this.toolsPanel.ResumeLayout(false);
            this.toolsPanel.PerformLayout();
            this.toolsMain.ResumeLayout(false);
            this.toolsMain.PerformLayout();
            this.toolsRenderer.ResumeLayout(false);
            this.toolsRenderer.PerformLayout();
            this.toolsNodes.ResumeLayout(false);
            this.toolsNodes.PerformLayout();
            this.menuMain.ResumeLayout(false);
            this.menuMain.PerformLayout();
            this.statusMain.ResumeLayout(false);
            this.statusMain.PerformLayout();
            this.ctxWindow.ResumeLayout(false);
            this.dockContainer2.ResumeLayout(false);
            this.dockedExternals.ResumeLayout(false);
            this.dockContainer1.ResumeLayout(false);
            this.dockedPropertyEditor.ResumeLayout(false);
            this.dockedHintBox.ResumeLayout(false);
            this.dockContainer3.ResumeLayout(false);
            this.dockedToolbox.ResumeLayout(false);
            this.dockedAnimation.ResumeLayout(false);
            this.dockedTextEditor.ResumeLayout(false);
            this.dockedMessages.ResumeLayout(false);
            this.dockedRenderer.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.gradientPanel1)).EndInit();
            this.ctxDockedWindow.ResumeLayout(false);
            this.dockedStageEditor.ResumeLayout(false);
            this.dockContainer4.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
