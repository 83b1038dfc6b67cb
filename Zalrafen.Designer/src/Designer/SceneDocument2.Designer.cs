using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Zalrafen.Designer.Shared;

namespace Zalrafen.Designer {
	public partial class SceneDocument2 : Form, IDocument, IEditMenuWindow {

		#region Designer generated code
		/// <summary>
		/// Designer-generated layout; regenerate through the form designer, not by hand.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SceneDocument2));
			TD.SandDock.DockingRules dockingRules1 = new TD.SandDock.DockingRules();
			TD.SandDock.DockingRules dockingRules2 = new TD.SandDock.DockingRules();
			this.shortCutPopup2 = new Syncfusion.Windows.Forms.PopupControlContainer(this.components);
			this.shortCutTree = new Zalrafen.Repository.VTreeView();
			this.pccToolbox = new Syncfusion.Windows.Forms.PopupControlContainer();
			this.pccToolbox2 = new Syncfusion.Windows.Forms.PopupControlContainer();
			this.sandDM = new TD.SandDock.SandDockManager();
			this.menuMain = new System.Windows.Forms.MenuStrip();
			this.miFile = new System.Windows.Forms.ToolStripMenuItem();
			this.miFileSave = new System.Windows.Forms.ToolStripMenuItem();
			this.miFileSaveAs = new System.Windows.Forms.ToolStripMenuItem();
			this.miFileImport = new System.Windows.Forms.ToolStripMenuItem();
			this.miFileImportGeometry = new System.Windows.Forms.ToolStripMenuItem();
			this.miFileImportSep = new System.Windows.Forms.ToolStripSeparator();
			this.miFileImportSceneData = new System.Windows.Forms.ToolStripMenuItem();
			this.miFileExport = new System.Windows.Forms.ToolStripMenuItem();
			this.miFileExportArchive = new System.Windows.Forms.ToolStripMenuItem();
			this.miFileExportRuntimeArchive = new System.Windows.Forms.ToolStripMenuItem();
			this.miFileExportSep = new System.Windows.Forms.ToolStripSeparator();
			this.miFileExportExcel = new System.Windows.Forms.ToolStripMenuItem();
			this.miFileExportXmlSchema = new System.Windows.Forms.ToolStripMenuItem();
			this.miFileClose = new System.Windows.Forms.ToolStripMenuItem();
			this.miEdit = new System.Windows.Forms.ToolStripMenuItem();
			this.miEditPasteConatinerContent = new System.Windows.Forms.ToolStripMenuItem();
			this.miEditUnlink = new System.Windows.Forms.ToolStripMenuItem();
			this.miEditSelectSibling = new System.Windows.Forms.ToolStripMenuItem();
			this.miNode = new System.Windows.Forms.ToolStripMenuItem();
			this.miNodeSetRenderPoint = new System.Windows.Forms.ToolStripMenuItem();
			this.miNodeSep1 = new System.Windows.Forms.ToolStripSeparator();
			this.miNodeLevelUp = new System.Windows.Forms.ToolStripMenuItem();
			this.miNodeLevelDown = new System.Windows.Forms.ToolStripMenuItem();
			this.miNodeSep2 = new System.Windows.Forms.ToolStripSeparator();
			this.miNodeBlocked = new System.Windows.Forms.ToolStripMenuItem();
			this.miNodeInactive = new System.Windows.Forms.ToolStripMenuItem();
			this.miNodeCollapsed = new System.Windows.Forms.ToolStripMenuItem();
			this.miNodeMerge = new System.Windows.Forms.ToolStripMenuItem();
			this.miNodeSmall = new System.Windows.Forms.ToolStripMenuItem();
			this.miNodeSealed = new System.Windows.Forms.ToolStripMenuItem();
			this.miNodeExternalize = new System.Windows.Forms.ToolStripMenuItem();
			this.miNodeEditKeywords = new System.Windows.Forms.ToolStripMenuItem();
			this.miNodeCreateFamily = new System.Windows.Forms.ToolStripMenuItem();
			this.miNodeEditAnnotation = new System.Windows.Forms.ToolStripMenuItem();
			this.miNodeRename = new System.Windows.Forms.ToolStripMenuItem();
			this.miNodeIconExpose = new System.Windows.Forms.ToolStripMenuItem();
			this.exposeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.miNodeIconSep = new System.Windows.Forms.ToolStripSeparator();
			this.miNodeIconOpen = new System.Windows.Forms.ToolStripMenuItem();
			this.miNodeIconFromClipboard = new System.Windows.Forms.ToolStripMenuItem();
			this.miNodeIconReset = new System.Windows.Forms.ToolStripMenuItem();
			this.miNodeSep3 = new System.Windows.Forms.ToolStripSeparator();
			this.tsSep1 = new System.Windows.Forms.ToolStripSeparator();
			this.tsSep2 = new System.Windows.Forms.ToolStripSeparator();
			this.tools = new System.Windows.Forms.ToolStrip();
			this.tsSep0 = new System.Windows.Forms.ToolStripSeparator();
			this.tsSetRenderPoint = new System.Windows.Forms.ToolStripButton();
			this.tsViewAnnotation = new System.Windows.Forms.ToolStripButton();
			this.tsMerge = new System.Windows.Forms.ToolStripButton();
			this.tsLevelUp = new System.Windows.Forms.ToolStripButton();
			this.tsLevelDown = new System.Windows.Forms.ToolStripButton();
			this.tsBlocked = new System.Windows.Forms.ToolStripButton();
			this.tsInactive = new System.Windows.Forms.ToolStripButton();
			this.tsCollapsed = new System.Windows.Forms.ToolStripButton();
			this.tsSmall = new System.Windows.Forms.ToolStripButton();
			this.tsExternalize = new System.Windows.Forms.ToolStripButton();
			this.tsSealed = new System.Windows.Forms.ToolStripButton();
			this.tsEditKeywords = new System.Windows.Forms.ToolStripButton();
			this.tsCreateFamily = new System.Windows.Forms.ToolStripButton();
			this.shortcuts = new System.Windows.Forms.ToolStrip();
			this.ctxShortcuts = new System.Windows.Forms.ContextMenuStrip(this.components);
			this.renameSelBM = new System.Windows.Forms.ToolStripTextBox();
			this.removeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.ctxNodeSep1 = new System.Windows.Forms.ToolStripSeparator();
			this.ctxNode = new System.Windows.Forms.ContextMenuStrip(this.components);
			this.ctxNodeSetRenderPoint = new System.Windows.Forms.ToolStripMenuItem();
			this.ctxNodeEditAnnotation = new System.Windows.Forms.ToolStripMenuItem();
			this.ctxNodeMerge = new System.Windows.Forms.ToolStripMenuItem();
			this.ctxNodeSealed = new System.Windows.Forms.ToolStripMenuItem();
			this.externalizeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.ctxEditKeywords = new System.Windows.Forms.ToolStripMenuItem();
			this.ctxCreateFamily = new System.Windows.Forms.ToolStripMenuItem();
			this.ctxExposeIcon = new System.Windows.Forms.ToolStripMenuItem();
			this.toolsFile = new System.Windows.Forms.ToolStrip();
			this.tsFileSave = new System.Windows.Forms.ToolStripButton();
			this.commands = new Zalrafen.Designer.Shared.UnifiedCommandManager(this.components);
			this.cmdFileSave = new Zalrafen.Designer.Shared.UnifiedCommand(this.components);
			this.cmdSetRenderPoint = new Zalrafen.Designer.Shared.UnifiedCommand(this.components);
			this.cmdLevelUp = new Zalrafen.Designer.Shared.UnifiedCommand(this.components);
			this.cmdLevelDown = new Zalrafen.Designer.Shared.UnifiedCommand(this.components);
			this.cmdBlocked = new Zalrafen.Designer.Shared.UnifiedCommand(this.components);
			this.cmdInactive = new Zalrafen.Designer.Shared.UnifiedCommand(this.components);
			this.cmdCollapse = new Zalrafen.Designer.Shared.UnifiedCommand(this.components);
			this.cmdMerge = new Zalrafen.Designer.Shared.UnifiedCommand(this.components);
			this.cmdSmall = new Zalrafen.Designer.Shared.UnifiedCommand(this.components);
			this.cmdSealed = new Zalrafen.Designer.Shared.UnifiedCommand(this.components);
			this.cmdExternalized = new Zalrafen.Designer.Shared.UnifiedCommand(this.components);
			this.cmdEditKeywords = new Zalrafen.Designer.Shared.UnifiedCommand(this.components);
			this.cmdCreateFamily = new Zalrafen.Designer.Shared.UnifiedCommand(this.components);
			this.cmdEditAnnotation = new Zalrafen.Designer.Shared.UnifiedCommand(this.components);
			this.cmdRename = new Zalrafen.Designer.Shared.UnifiedCommand(this.components);
			this.cmdIconExpose = new Zalrafen.Designer.Shared.UnifiedCommand(this.components);
			this.cmdIconOpen = new Zalrafen.Designer.Shared.UnifiedCommand(this.components);
			this.cmdIconFromClipboard = new Zalrafen.Designer.Shared.UnifiedCommand(this.components);
			this.cmdIconReset = new Zalrafen.Designer.Shared.UnifiedCommand(this.components);
			this.cmdViewAnnotations = new Zalrafen.Designer.Shared.UnifiedCommand(this.components);
			this.tsAddBookmark = new System.Windows.Forms.ToolStripButton();
			this.smToolReset = new System.Windows.Forms.ToolStripButton();
			this.smToolPrev = new System.Windows.Forms.ToolStripButton();
			this.smToolBack = new System.Windows.Forms.ToolStripButton();
			this.smToolNext = new System.Windows.Forms.ToolStripButton();
			this.smToolNextSlide = new System.Windows.Forms.ToolStripButton();
			this.smToolStripSep1 = new System.Windows.Forms.ToolStripSeparator();
			this.smToolBegin = new System.Windows.Forms.ToolStripButton();
			this.smToolPresent = new System.Windows.Forms.ToolStripButton();
			this.smToolEnd = new System.Windows.Forms.ToolStripButton();
			this.smToolStripSep2 = new System.Windows.Forms.ToolStripSeparator();
			this.smToolAdd = new System.Windows.Forms.ToolStripButton();
			this.smToolRemove = new System.Windows.Forms.ToolStripButton();
			this.smToolStripSep3 = new System.Windows.Forms.ToolStripSeparator();
			this.smToolName = new System.Windows.Forms.ToolStripLabel();
			this.bookmarks = new System.Windows.Forms.ToolStrip();
			this.dockContainer1 = new TD.SandDock.DockContainer();
			this.dockedTree = new ShorcutForwardingTabbedDocument();
			this.treeEditPanel = new System.Windows.Forms.Panel();
			this.treeEdit = new HieraryEditor();
			this.smToolStrip = new System.Windows.Forms.ToolStrip();
			this.dockedContent = new ShorcutForwardingTabbedDocument();
			this.contentEdit = new ContentEditor();
			this.pccFastPropEdit = new Syncfusion.Windows.Forms.PopupControlContainer();
			this.propertyEditor1 = new PropertyEditor();
			this.containerTree = new Zalrafen.Repository.VTreeView();
			this.shortCutPopup2.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.shortCutTree)).BeginInit();
			this.menuMain.SuspendLayout();
			this.tools.SuspendLayout();
			this.ctxShortcuts.SuspendLayout();
			this.ctxNode.SuspendLayout();
			this.toolsFile.SuspendLayout();
			this.bookmarks.SuspendLayout();
			this.dockContainer1.SuspendLayout();
			this.dockedTree.SuspendLayout();
			this.treeEditPanel.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.treeEdit)).BeginInit();
			this.smToolStrip.SuspendLayout();
			this.dockedContent.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.contentEdit)).BeginInit();
			this.pccFastPropEdit.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.propertyEditor1)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.containerTree)).BeginInit();
			this.SuspendLayout();
			// 
			// shortCutPopup2
			// 
			this.shortCutPopup2.Controls.Add(this.shortCutTree);
			this.shortCutPopup2.Location = new System.Drawing.Point(384, 91);
			this.shortCutPopup2.Name = "shortCutPopup2";
			this.shortCutPopup2.Size = new System.Drawing.Size(96, 208);
			this.shortCutPopup2.TabIndex = 11;
			this.shortCutPopup2.Visible = false;
			this.shortCutPopup2.Popup += new System.EventHandler(this.shortCutPopup2_Popup);
			this.shortCutPopup2.BeforePopup += new System.ComponentModel.CancelEventHandler(this.shortCutPopup2_BeforePopup);
			// 
			// shortCutTree
			// 
			this.shortCutTree.BoxHPadding = 10;
			this.shortCutTree.Dock = System.Windows.Forms.DockStyle.Fill;
			this.shortCutTree.DrawRootLines = false;
			this.shortCutTree.ForeColor = System.Drawing.Color.FromArgb(122, 122, 122);
			this.shortCutTree.Location = new System.Drawing.Point(0, 0);
			this.shortCutTree.Name = "shortCutTree";
			this.shortCutTree.RowDistance = 4;
			this.shortCutTree.Size = new System.Drawing.Size(96, 208);
			this.shortCutTree.TabIndex = 0;
			this.shortCutTree.WithResize = false;
			this.shortCutTree.NodeClick += new Zalrafen.Repository.VTreeViewHandler(this.shortCutTree_NodeClick);
			// 
			// pccToolbox
			// 
			this.pccToolbox.Location = new System.Drawing.Point(12, 122);
			this.pccToolbox.Name = "pccToolbox";
			this.pccToolbox.Size = new System.Drawing.Size(207, 64);
			this.pccToolbox.TabIndex = 15;
			this.pccToolbox.TabStop = true;
			this.pccToolbox.Visible = false;
			this.pccToolbox.Popup += new System.EventHandler(this.pccToolbox_Popup);
			this.pccToolbox.BeforePopup += new System.ComponentModel.CancelEventHandler(this.pccToolbox_BeforePopup);
			this.pccToolbox.CloseUp += new Syncfusion.Windows.Forms.PopupClosedEventHandler(this.pccToolbox_CloseUp);
			// 
			// pccToolbox2
			// 
			this.pccToolbox2.Location = new System.Drawing.Point(12, 192);
			this.pccToolbox2.Name = "pccToolbox2";
			this.pccToolbox2.Size = new System.Drawing.Size(207, 64);
			this.pccToolbox2.TabIndex = 15;
			this.pccToolbox2.TabStop = true;
			this.pccToolbox2.Visible = false;
			this.pccToolbox2.Popup += new System.EventHandler(this.pccToolbox2_Popup);
			this.pccToolbox2.BeforePopup += new System.ComponentModel.CancelEventHandler(this.pccToolbox2_BeforePopup);
			this.pccToolbox2.CloseUp += new Syncfusion.Windows.Forms.PopupClosedEventHandler(this.pccToolbox2_CloseUp);
			// 
			// sandDM
			// 
			this.sandDM.AllowKeyboardNavigation = false;
			this.sandDM.AllowMiddleButtonClosure = false;
			this.sandDM.DockSystemContainer = this;
			this.sandDM.DocumentOverflow = TD.SandDock.DocumentOverflowMode.None;
			this.sandDM.EnableEmptyEnvironment = true;
			this.sandDM.MaximumDockContainerSize = 2000;
			this.sandDM.OwnerForm = this;
			this.sandDM.SelectTabsOnDrag = true;
			this.sandDM.DockControlActivated += new TD.SandDock.DockControlEventHandler(this.sandDM_DockControlActivated);
			// 
			// menuMain
			// 
			this.menuMain.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
				this.miFile,
				this.miEdit,
				this.miNode});
			this.menuMain.Location = new System.Drawing.Point(24, 0);
			this.menuMain.Name = "menuMain";
			this.menuMain.Size = new System.Drawing.Size(638, 24);
			this.menuMain.TabIndex = 28;
			// 
			// miFile
			// 
			this.commands.SetCommand(this.miFile, null);
			this.miFile.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
				this.miFileSave,
				this.miFileSaveAs,
				this.miFileImport,
				this.miFileExport,
				this.miFileClose});
			this.miFile.MergeAction = System.Windows.Forms.MergeAction.MatchOnly;
			this.miFile.MergeIndex = 100;
			this.miFile.Name = "miFile";
			this.miFile.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.F4)));
			this.miFile.Size = new System.Drawing.Size(37, 20);
			this.miFile.Text = "&File";
			// 
			// miFileSave
			// 
			this.commands.SetCommand(this.miFileSave, this.cmdFileSave);
			this.miFileSave.MergeAction = System.Windows.Forms.MergeAction.Replace;
			this.miFileSave.MergeIndex = 140;
			this.miFileSave.Name = "miFileSave";
			this.miFileSave.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.S)));
			this.miFileSave.Size = new System.Drawing.Size(198, 22);
			this.miFileSave.Text = "&Save";
			// 
			// miFileSaveAs
			// 
			this.commands.SetCommand(this.miFileSaveAs, null);
			this.miFileSaveAs.MergeAction = System.Windows.Forms.MergeAction.Replace;
			this.miFileSaveAs.MergeIndex = 141;
			this.miFileSaveAs.Name = "miFileSaveAs";
			this.miFileSaveAs.ShortcutKeys = ((System.Windows.Forms.Keys)(((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.Shift) | System.Windows.Forms.Keys.S)));
			this.miFileSaveAs.Size = new System.Drawing.Size(198, 22);
			this.miFileSaveAs.Text = "Save &As ...";
			this.miFileSaveAs.Click += new System.EventHandler(this.biFile_Click);
			// 
			// miFileImport
			// 
			this.commands.SetCommand(this.miFileImport, null);
			this.miFileImport.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
				this.miFileImportGeometry,
				this.miFileImportSep,
				this.miFileImportSceneData});
			this.miFileImport.MergeAction = System.Windows.Forms.MergeAction.MatchOnly;
			this.miFileImport.MergeIndex = 150;
			this.miFileImport.Name = "miFileImport";
			this.miFileImport.Size = new System.Drawing.Size(198, 22);
			this.miFileImport.Text = "&Import";
			// 
			// miFileImportGeometry
			// 
			this.commands.SetCommand(this.miFileImportGeometry, null);
			this.miFileImportGeometry.MergeIndex = 20;
			this.miFileImportGeometry.Name = "miFileImportGeometry";
			this.miFileImportGeometry.Size = new System.Drawing.Size(132, 22);
			this.miFileImportGeometry.Text = "&Geometry";
			this.miFileImportGeometry.Click += new System.EventHandler(this.biFile_Click);
			// 
			// miFileImportSep
			// 
			this.commands.SetCommand(this.miFileImportSep, null);
			this.miFileImportSep.MergeIndex = 80;
			this.miFileImportSep.Name = "miFileImportSep";
			this.miFileImportSep.Size = new System.Drawing.Size(129, 6);
			// 
			// miFileImportSceneData
			// 
			this.commands.SetCommand(this.miFileImportSceneData, null);
			this.miFileImportSceneData.MergeIndex = 90;
			this.miFileImportSceneData.Name = "miFileImportSceneData";
			this.miFileImportSceneData.Size = new System.Drawing.Size(132, 22);
			this.miFileImportSceneData.Text = "&Scene Data";
			this.miFileImportSceneData.Click += new System.EventHandler(this.biFile_Click);
			// 
			// miFileExport
			// 
			this.commands.SetCommand(this.miFileExport, null);
			this.miFileExport.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
				this.miFileExportArchive,
				this.miFileExportRuntimeArchive,
				this.miFileExportSep,
				this.miFileExportExcel,
				this.miFileExportXmlSchema});
			this.miFileExport.MergeAction = System.Windows.Forms.MergeAction.MatchOnly;
			this.miFileExport.MergeIndex = 151;
			this.miFileExport.Name = "miFileExport";
			this.miFileExport.Size = new System.Drawing.Size(198, 22);
			this.miFileExport.Text = "&Export";
			// 
			// miFileExportArchive
			// 
			this.commands.SetCommand(this.miFileExportArchive, null);
			this.miFileExportArchive.Image = global::Zalrafen.Designer.Properties.Resources.VZA;
			this.miFileExportArchive.MergeAction = System.Windows.Forms.MergeAction.Insert;
			this.miFileExportArchive.MergeIndex = 10;
			this.miFileExportArchive.Name = "miFileExportArchive";
			this.miFileExportArchive.Size = new System.Drawing.Size(189, 22);
			this.miFileExportArchive.Text = "&Archive (vza)";
			this.miFileExportArchive.Click += new System.EventHandler(this.biFile_Click);
			// 
			// miFileExportRuntimeArchive
			// 
			this.commands.SetCommand(this.miFileExportRuntimeArchive, null);
			this.miFileExportRuntimeArchive.Image = global::Zalrafen.Designer.Properties.Resources.VRA;
			this.miFileExportRuntimeArchive.MergeAction = System.Windows.Forms.MergeAction.Insert;
			this.miFileExportRuntimeArchive.MergeIndex = 20;
			this.miFileExportRuntimeArchive.Name = "miFileExportRuntimeArchive";
			this.miFileExportRuntimeArchive.Size = new System.Drawing.Size(189, 22);
			this.miFileExportRuntimeArchive.Text = "&Runtime Archive (vra)";
			this.miFileExportRuntimeArchive.Click += new System.EventHandler(this.biFile_Click);
			// 
			// miFileExportSep
			// 
			this.commands.SetCommand(this.miFileExportSep, null);
			this.miFileExportSep.MergeAction = System.Windows.Forms.MergeAction.Insert;
			this.miFileExportSep.MergeIndex = 90;
			this.miFileExportSep.Name = "miFileExportSep";
			this.miFileExportSep.Size = new System.Drawing.Size(186, 6);
			// 
			// miFileExportExcel
			// 
			this.commands.SetCommand(this.miFileExportExcel, null);
			this.miFileExportExcel.MergeAction = System.Windows.Forms.MergeAction.Insert;
			this.miFileExportExcel.MergeIndex = 91;
			this.miFileExportExcel.Name = "miFileExportExcel";
			this.miFileExportExcel.Size = new System.Drawing.Size(189, 22);
			this.miFileExportExcel.Text = "&Excel Template (xls)";
			this.miFileExportExcel.Click += new System.EventHandler(this.biFile_Click);
			// 
			// miFileExportXmlSchema
			// 
			this.commands.SetCommand(this.miFileExportXmlSchema, null);
			this.miFileExportXmlSchema.MergeAction = System.Windows.Forms.MergeAction.Insert;
			this.miFileExportXmlSchema.MergeIndex = 92;
			this.miFileExportXmlSchema.Name = "miFileExportXmlSchema";
			this.miFileExportXmlSchema.Size = new System.Drawing.Size(189, 22);
			this.miFileExportXmlSchema.Text = "&XML Schema (xsd)";
			this.miFileExportXmlSchema.Click += new System.EventHandler(this.biFile_Click);
			// 
			// miFileClose
			// 
			this.commands.SetCommand(this.miFileClose, null);
			this.miFileClose.MergeAction = System.Windows.Forms.MergeAction.Replace;
			this.miFileClose.MergeIndex = 160;
			this.miFileClose.Name = "miFileClose";
			this.miFileClose.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.F4)));
			this.miFileClose.Size = new System.Drawing.Size(198, 22);
			this.miFileClose.Text = "&Close";
			this.miFileClose.Click += new System.EventHandler(this.biFile_Click);
			// 
			// miEdit
			// 
			this.commands.SetCommand(this.miEdit, null);
			this.miEdit.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
				this.miEditPasteConatinerContent,
				this.miEditUnlink,
				this.miEditSelectSibling});
			this.miEdit.MergeAction = System.Windows.Forms.MergeAction.MatchOnly;
			this.miEdit.MergeIndex = 200;
			this.miEdit.Name = "miEdit";
			this.miEdit.Size = new System.Drawing.Size(39, 20);
			this.miEdit.Text = "&Edit";
			// 
			// miEditPasteConatinerContent
			// 
			this.commands.SetCommand(this.miEditPasteConatinerContent, null);
			this.miEditPasteConatinerContent.Image = global::Zalrafen.Designer.Properties.Resources.pasteC;
			this.miEditPasteConatinerContent.MergeAction = System.Windows.Forms.MergeAction.Insert;
			this.miEditPasteConatinerContent.MergeIndex = 6;
			this.miEditPasteConatinerContent.Name = "miEditPasteConatinerContent";
			this.miEditPasteConatinerContent.ShortcutKeys = ((System.Windows.Forms.Keys)(((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.Shift) | System.Windows.Forms.Keys.V)));
			this.miEditPasteConatinerContent.Size = new System.Drawing.Size(276, 22);
			this.miEditPasteConatinerContent.Text = "Paste Container C&ontent";
			this.miEditPasteConatinerContent.Click += new System.EventHandler(this.miEdit_Click);
			// 
			// miEditUnlink
			// 
			this.commands.SetCommand(this.miEditUnlink, null);
			this.miEditUnlink.MergeAction = System.Windows.Forms.MergeAction.Insert;
			this.miEditUnlink.MergeIndex = 7;
			this.miEditUnlink.Name = "miEditUnlink";
			this.miEditUnlink.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Shift | System.Windows.Forms.Keys.Delete)));
			this.miEditUnlink.Size = new System.Drawing.Size(276, 22);
			this.miEditUnlink.Text = "Un&link";
			this.miEditUnlink.Click += new System.EventHandler(this.miEdit_Click);
			// 
			// miEditSelectSibling
			// 
			this.commands.SetCommand(this.miEditSelectSibling, null);
			this.miEditSelectSibling.MergeAction = System.Windows.Forms.MergeAction.Insert;
			this.miEditSelectSibling.MergeIndex = 8;
			this.miEditSelectSibling.Name = "miEditSelectSibling";
			this.miEditSelectSibling.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.Q)));
			this.miEditSelectSibling.Size = new System.Drawing.Size(276, 22);
			this.miEditSelectSibling.Text = "&Select Sibling";
			this.miEditSelectSibling.Click += new System.EventHandler(this.miEdit_Click);
			// 
			// miNode
			// 
			this.commands.SetCommand(this.miNode, null);
			this.miNode.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
				this.miNodeSetRenderPoint,
				this.miNodeSep1,
				this.miNodeLevelUp,
				this.miNodeLevelDown,
				this.miNodeSep2,
				this.miNodeBlocked,
				this.miNodeInactive,
				this.miNodeCollapsed,
				this.miNodeMerge,
				this.miNodeSmall,
				this.miNodeSealed,
				this.miNodeExternalize,
				this.miNodeEditKeywords,
				this.miNodeCreateFamily,
				this.miNodeEditAnnotation,
				this.miNodeRename,
				this.miNodeIconExpose,
				this.miNodeSep3});
			this.miNode.MergeAction = System.Windows.Forms.MergeAction.Replace;
			this.miNode.Name = "miNode";
			this.miNode.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.U)));
			this.miNode.Size = new System.Drawing.Size(48, 20);
			this.miNode.Text = "&Node";
			// 
			// miNodeSetRenderPoint
			// 
			this.commands.SetCommand(this.miNodeSetRenderPoint, this.cmdSetRenderPoint);
			this.miNodeSetRenderPoint.Image = global::Zalrafen.Designer.Properties.Resources.Nodes25;
			this.miNodeSetRenderPoint.Name = "miNodeSetRenderPoint";
			this.miNodeSetRenderPoint.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.R)));
			this.miNodeSetRenderPoint.Size = new System.Drawing.Size(234, 22);
			this.miNodeSetRenderPoint.Text = "Set &Render Point";
			// 
			// miNodeSep1
			// 
			this.commands.SetCommand(this.miNodeSep1, null);
			this.miNodeSep1.Name = "miNodeSep1";
			this.miNodeSep1.Size = new System.Drawing.Size(231, 6);
			// 
			// miNodeLevelUp
			// 
			this.commands.SetCommand(this.miNodeLevelUp, this.cmdLevelUp);
			this.miNodeLevelUp.Image = global::Zalrafen.Designer.Properties.Resources.Nodes17;
			this.miNodeLevelUp.Name = "miNodeLevelUp";
			this.miNodeLevelUp.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.U)));
			this.miNodeLevelUp.Size = new System.Drawing.Size(234, 22);
			this.miNodeLevelUp.Text = "Level &Up";
			// 
			// miNodeLevelDown
			// 
			this.commands.SetCommand(this.miNodeLevelDown, this.cmdLevelDown);
			this.miNodeLevelDown.Image = global::Zalrafen.Designer.Properties.Resources.Nodes18;
			this.miNodeLevelDown.Name = "miNodeLevelDown";
			this.miNodeLevelDown.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.D)));
			this.miNodeLevelDown.Size = new System.Drawing.Size(234, 22);
			this.miNodeLevelDown.Text = "Level &Down";
			// 
			// miNodeSep2
			// 
			this.commands.SetCommand(this.miNodeSep2, null);
			this.miNodeSep2.Name = "miNodeSep2";
			this.miNodeSep2.Size = new System.Drawing.Size(231, 6);
			// 
			// miNodeBlocked
			// 
			this.commands.SetCommand(this.miNodeBlocked, this.cmdBlocked);
			this.miNodeBlocked.Image = global::Zalrafen.Designer.Properties.Resources.Nodes11;
			this.miNodeBlocked.Name = "miNodeBlocked";
			this.miNodeBlocked.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.B)));
			this.miNodeBlocked.Size = new System.Drawing.Size(234, 22);
			this.miNodeBlocked.Text = "&Blocked";
			// 
			// miNodeInactive
			// 
			this.commands.SetCommand(this.miNodeInactive, this.cmdInactive);
			this.miNodeInactive.Image = global::Zalrafen.Designer.Properties.Resources.Nodes13;
			this.miNodeInactive.Name = "miNodeInactive";
			this.miNodeInactive.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.A)));
			this.miNodeInactive.Size = new System.Drawing.Size(234, 22);
			this.miNodeInactive.Text = "&Inactive";
			// 
			// miNodeCollapsed
			// 
			this.commands.SetCommand(this.miNodeCollapsed, this.cmdCollapse);
			this.miNodeCollapsed.Image = global::Zalrafen.Designer.Properties.Resources.Nodes12;
			this.miNodeCollapsed.Name = "miNodeCollapsed";
			this.miNodeCollapsed.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.L)));
			this.miNodeCollapsed.Size = new System.Drawing.Size(234, 22);
			this.miNodeCollapsed.Text = "&Collapsed";
			// 
			// miNodeMerge
			// 
			this.commands.SetCommand(this.miNodeMerge, this.cmdMerge);
			this.miNodeMerge.Image = global::Zalrafen.Designer.Properties.Resources.Nodes26;
			this.miNodeMerge.Name = "miNodeMerge";
			this.miNodeMerge.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.M)));
			this.miNodeMerge.Size = new System.Drawing.Size(234, 22);
			this.miNodeMerge.Text = "&Merge to Container";
			// 
			// miNodeSmall
			// 
			this.commands.SetCommand(this.miNodeSmall, this.cmdSmall);
			this.miNodeSmall.Image = global::Zalrafen.Designer.Properties.Resources.Nodes30;
			this.miNodeSmall.Name = "miNodeSmall";
			this.miNodeSmall.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.T)));
			this.miNodeSmall.Size = new System.Drawing.Size(234, 22);
			this.miNodeSmall.Text = "&Small";
			// 
			// miNodeSealed
			// 
			this.commands.SetCommand(this.miNodeSealed, this.cmdSealed);
			this.miNodeSealed.Image = global::Zalrafen.Designer.Properties.Resources._lock;
			this.miNodeSealed.Name = "miNodeSealed";
			this.miNodeSealed.ShortcutKeys = ((System.Windows.Forms.Keys)(((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.Shift) | System.Windows.Forms.Keys.L)));
			this.miNodeSealed.Size = new System.Drawing.Size(234, 22);
			this.miNodeSealed.Text = "Sea&l Container ...";
			// 
			// miNodeExternalize
			// 
			this.commands.SetCommand(this.miNodeExternalize, this.cmdExternalized);
			this.miNodeExternalize.Image = global::Zalrafen.Designer.Properties.Resources.externalized;
			this.miNodeExternalize.Name = "miNodeExternalize";
			this.miNodeExternalize.ShortcutKeys = ((System.Windows.Forms.Keys)(((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.Shift) | System.Windows.Forms.Keys.E)));
			this.miNodeExternalize.Size = new System.Drawing.Size(234, 22);
			this.miNodeExternalize.Text = "E&xternalize";
			// 
			// miNodeEditKeywords
			// 
			this.commands.SetCommand(this.miNodeEditKeywords, this.cmdEditKeywords);
			this.miNodeEditKeywords.Image = global::Zalrafen.Designer.Properties.Resources.keywords;
			this.miNodeEditKeywords.Name = "miNodeEditKeywords";
			this.miNodeEditKeywords.ShortcutKeys = ((System.Windows.Forms.Keys)(((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.Shift) | System.Windows.Forms.Keys.K)));
			this.miNodeEditKeywords.Size = new System.Drawing.Size(234, 22);
			this.miNodeEditKeywords.Text = "Edit &Keywords";
			// 
			// miNodeCreateFamily
			// 
			this.commands.SetCommand(this.miNodeCreateFamily, this.cmdCreateFamily);
			this.miNodeCreateFamily.Image = global::Zalrafen.Designer.Properties.Resources.CreateFamily;
			this.miNodeCreateFamily.Name = "miNodeCreateFamily";
			this.miNodeCreateFamily.ShortcutKeys = ((System.Windows.Forms.Keys)(((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.Shift) | System.Windows.Forms.Keys.F)));
			this.miNodeCreateFamily.Size = new System.Drawing.Size(234, 22);
			this.miNodeCreateFamily.Text = "Create Family";
			// 
			// miNodeEditAnnotation
			// 
			this.commands.SetCommand(this.miNodeEditAnnotation, this.cmdEditAnnotation);
			this.miNodeEditAnnotation.Image = global::Zalrafen.Designer.Properties.Resources.EditAnno;
			this.miNodeEditAnnotation.Name = "miNodeEditAnnotation";
			this.miNodeEditAnnotation.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.E)));
			this.miNodeEditAnnotation.Size = new System.Drawing.Size(234, 22);
			this.miNodeEditAnnotation.Text = "Edit &Annotation";
			// 
			// miNodeRename
			// 
			this.commands.SetCommand(this.miNodeRename, this.cmdRename);
			this.miNodeRename.Name = "miNodeRename";
			this.miNodeRename.ShortcutKeys = System.Windows.Forms.Keys.F2;
			this.miNodeRename.Size = new System.Drawing.Size(234, 22);
			this.miNodeRename.Text = "Re&name";
			// 
			// miNodeIconExpose
			// 
			this.commands.SetCommand(this.miNodeIconExpose, null);
			this.miNodeIconExpose.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
				this.exposeToolStripMenuItem,
				this.miNodeIconSep,
				this.miNodeIconOpen,
				this.miNodeIconFromClipboard,
				this.miNodeIconReset});
			this.miNodeIconExpose.Name = "miNodeIconExpose";
			this.miNodeIconExpose.Size = new System.Drawing.Size(234, 22);
			this.miNodeIconExpose.Text = "&Icon";
			// 
			// exposeToolStripMenuItem
			// 
			this.commands.SetCommand(this.exposeToolStripMenuItem, this.cmdIconExpose);
			this.exposeToolStripMenuItem.Name = "exposeToolStripMenuItem";
			this.exposeToolStripMenuItem.ShortcutKeys = ((System.Windows.Forms.Keys)(((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.Shift) | System.Windows.Forms.Keys.X)));
			this.exposeToolStripMenuItem.Size = new System.Drawing.Size(183, 22);
			this.exposeToolStripMenuItem.Text = "E&xpose";
			// 
			// miNodeIconSep
			// 
			this.commands.SetCommand(this.miNodeIconSep, null);
			this.miNodeIconSep.Name = "miNodeIconSep";
			this.miNodeIconSep.Size = new System.Drawing.Size(180, 6);
			// 
			// miNodeIconOpen
			// 
			this.commands.SetCommand(this.miNodeIconOpen, this.cmdIconOpen);
			this.miNodeIconOpen.Name = "miNodeIconOpen";
			this.miNodeIconOpen.Size = new System.Drawing.Size(183, 22);
			this.miNodeIconOpen.Text = "&Open ...";
			// 
			// miNodeIconFromClipboard
			// 
			this.commands.SetCommand(this.miNodeIconFromClipboard, this.cmdIconFromClipboard);
			this.miNodeIconFromClipboard.Name = "miNodeIconFromClipboard";
			this.miNodeIconFromClipboard.Size = new System.Drawing.Size(183, 22);
			this.miNodeIconFromClipboard.Text = "From &Clipboard";
			// 
			// miNodeIconReset
			// 
			this.commands.SetCommand(this.miNodeIconReset, this.cmdIconReset);
			this.miNodeIconReset.Name = "miNodeIconReset";
			this.miNodeIconReset.Size = new System.Drawing.Size(183, 22);
			this.miNodeIconReset.Text = "&Reset";
			// 
			// miNodeSep3
			// 
			this.commands.SetCommand(this.miNodeSep3, null);
			this.miNodeSep3.Name = "miNodeSep3";
			this.miNodeSep3.Size = new System.Drawing.Size(231, 6);
			// 
			// tsSep1
			// 
			this.commands.SetCommand(this.tsSep1, null);
			this.tsSep1.Name = "tsSep1";
			this.tsSep1.Size = new System.Drawing.Size(6, 25);
			this.tsSep1.Click += new System.EventHandler(this.biComponent_Click);
			// 
			// tsSep2
			// 
			this.commands.SetCommand(this.tsSep2, null);
			this.tsSep2.Name = "tsSep2";
			this.tsSep2.Size = new System.Drawing.Size(6, 25);
			this.tsSep2.Click += new System.EventHandler(this.biComponent_Click);
			// 
			// tools
			// 
			this.tools.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
			this.tools.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
				this.tsSep0,
				this.tsSetRenderPoint,
				this.tsViewAnnotation,
				this.tsSep1,
				this.tsMerge,
				this.tsLevelUp,
				this.tsLevelDown,
				this.tsSep2,
				this.tsBlocked,
				this.tsInactive,
				this.tsCollapsed,
				this.tsSmall,
				this.tsExternalize,
				this.tsSealed,
				this.tsEditKeywords,
				this.tsCreateFamily});
			this.tools.Location = new System.Drawing.Point(24, 24);
			this.tools.Name = "tools";
			this.tools.Size = new System.Drawing.Size(638, 25);
			this.tools.TabIndex = 33;
			this.tools.Tag = "MDI";
			// 
			// tsSep0
			// 
			this.commands.SetCommand(this.tsSep0, null);
			this.tsSep0.Name = "tsSep0";
			this.tsSep0.Size = new System.Drawing.Size(6, 25);
			// 
			// tsSetRenderPoint
			// 
			this.commands.SetCommand(this.tsSetRenderPoint, this.cmdSetRenderPoint);
			this.tsSetRenderPoint.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.tsSetRenderPoint.Image = global::Zalrafen.Designer.Properties.Resources.Nodes25;
			this.tsSetRenderPoint.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.tsSetRenderPoint.Name = "tsSetRenderPoint";
			this.tsSetRenderPoint.Size = new System.Drawing.Size(23, 22);
			this.tsSetRenderPoint.Text = "Set Render Point";
			// 
			// tsViewAnnotation
			// 
			this.commands.SetCommand(this.tsViewAnnotation, this.cmdViewAnnotations);
			this.tsViewAnnotation.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.tsViewAnnotation.Image = global::Zalrafen.Designer.Properties.Resources.Nodes24;
			this.tsViewAnnotation.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.tsViewAnnotation.Name = "tsViewAnnotation";
			this.tsViewAnnotation.Size = new System.Drawing.Size(23, 22);
			this.tsViewAnnotation.Text = "View Annotations";
			// 
			// tsMerge
			// 
			this.commands.SetCommand(this.tsMerge, this.cmdMerge);
			this.tsMerge.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.tsMerge.Image = global::Zalrafen.Designer.Properties.Resources.Nodes26;
			this.tsMerge.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.tsMerge.Name = "tsMerge";
			this.tsMerge.Size = new System.Drawing.Size(23, 22);
			this.tsMerge.Text = "Merge to Container";
			// 
			// tsLevelUp
			// 
			this.commands.SetCommand(this.tsLevelUp, this.cmdLevelUp);
			this.tsLevelUp.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.tsLevelUp.Image = global::Zalrafen.Designer.Properties.Resources.Nodes17;
			this.tsLevelUp.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.tsLevelUp.Name = "tsLevelUp";
			this.tsLevelUp.Size = new System.Drawing.Size(23, 22);
			this.tsLevelUp.Text = "Level Up";
			// 
			// tsLevelDown
			// 
			this.commands.SetCommand(this.tsLevelDown, this.cmdLevelDown);
			this.tsLevelDown.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.tsLevelDown.Image = global::Zalrafen.Designer.Properties.Resources.Nodes18;
			this.tsLevelDown.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.tsLevelDown.Name = "tsLevelDown";
			this.tsLevelDown.Size = new System.Drawing.Size(23, 22);
			this.tsLevelDown.Text = "Level Down";
			// 
			// tsBlocked
			// 
			this.commands.SetCommand(this.tsBlocked, this.cmdBlocked);
			this.tsBlocked.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.tsBlocked.Image = global::Zalrafen.Designer.Properties.Resources.Nodes11;
			this.tsBlocked.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.tsBlocked.Name = "tsBlocked";
			this.tsBlocked.Size = new System.Drawing.Size(23, 22);
			this.tsBlocked.Text = "Blocked";
			// 
			// tsInactive
			// 
			this.commands.SetCommand(this.tsInactive, this.cmdInactive);
			this.tsInactive.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.tsInactive.Image = global::Zalrafen.Designer.Properties.Resources.Nodes13;
			this.tsInactive.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.tsInactive.Name = "tsInactive";
			this.tsInactive.Size = new System.Drawing.Size(23, 22);
			this.tsInactive.Text = "Inactive";
			// 
			// tsCollapsed
			// 
			this.commands.SetCommand(this.tsCollapsed, this.cmdCollapse);
			this.tsCollapsed.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.tsCollapsed.Image = global::Zalrafen.Designer.Properties.Resources.Nodes12;
			this.tsCollapsed.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.tsCollapsed.Name = "tsCollapsed";
			this.tsCollapsed.Size = new System.Drawing.Size(23, 22);
			this.tsCollapsed.Text = "Collapsed";
			// 
			// tsSmall
			// 
			this.commands.SetCommand(this.tsSmall, this.cmdSmall);
			this.tsSmall.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.tsSmall.Image = global::Zalrafen.Designer.Properties.Resources.Nodes30;
			this.tsSmall.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.tsSmall.Name = "tsSmall";
			this.tsSmall.Size = new System.Drawing.Size(23, 22);
			this.tsSmall.Text = "Small";
			// 
			// tsExternalize
			// 
			this.commands.SetCommand(this.tsExternalize, this.cmdExternalized);
			this.tsExternalize.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.tsExternalize.Image = global::Zalrafen.Designer.Properties.Resources.externalized;
			this.tsExternalize.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.tsExternalize.Name = "tsExternalize";
			this.tsExternalize.Size = new System.Drawing.Size(23, 22);
			this.tsExternalize.Text = "Externalize Container";
			// 
			// tsSealed
			// 
			this.commands.SetCommand(this.tsSealed, this.cmdSealed);
			this.tsSealed.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.tsSealed.Image = global::Zalrafen.Designer.Properties.Resources._lock;
			this.tsSealed.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.tsSealed.Name = "tsSealed";
			this.tsSealed.Size = new System.Drawing.Size(23, 22);
			this.tsSealed.Text = "Seal Container ...";
			// 
			// tsEditKeywords
			// 
			this.commands.SetCommand(this.tsEditKeywords, this.cmdEditKeywords);
			this.tsEditKeywords.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.tsEditKeywords.Image = global::Zalrafen.Designer.Properties.Resources.keywords;
			this.tsEditKeywords.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.tsEditKeywords.Name = "tsEditKeywords";
			this.tsEditKeywords.Size = new System.Drawing.Size(23, 22);
			this.tsEditKeywords.Text = "Edit Keywords";
			// 
			// tsCreateFamily
			// 
			this.commands.SetCommand(this.tsCreateFamily, this.cmdCreateFamily);
			this.tsCreateFamily.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.tsCreateFamily.Image = global::Zalrafen.Designer.Properties.Resources.CreateFamily;
			this.tsCreateFamily.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.tsCreateFamily.Name = "tsCreateFamily";
			this.tsCreateFamily.Size = new System.Drawing.Size(23, 22);
			this.tsCreateFamily.Text = "Create Family";
			// 
			// shortcuts
			// 
			this.shortcuts.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.shortcuts.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
			this.shortcuts.Location = new System.Drawing.Point(24, 348);
			this.shortcuts.Name = "shortcuts";
			this.shortcuts.Size = new System.Drawing.Size(638, 25);
			this.shortcuts.TabIndex = 38;
			this.shortcuts.Text = "toolStrip1";
			// 
			// ctxShortcuts
			// 
			this.ctxShortcuts.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
				this.renameSelBM,
				this.removeToolStripMenuItem});
			this.ctxShortcuts.Name = "ctxShortcuts";
			this.ctxShortcuts.Size = new System.Drawing.Size(161, 49);
			this.ctxShortcuts.Opening += new System.ComponentModel.CancelEventHandler(this.ctxShortcuts_Opening);
			// 
			// renameSelBM
			// 
			this.commands.SetCommand(this.renameSelBM, null);
			this.renameSelBM.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold);
			this.renameSelBM.Name = "renameSelBM";
			this.renameSelBM.Size = new System.Drawing.Size(100, 21);
			this.renameSelBM.Text = "BOOKMARK";
			this.renameSelBM.ToolTipText = "Rename Bookmark";
			this.renameSelBM.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.renameSelBM_KeyPress);
			// 
			// removeToolStripMenuItem
			// 
			this.commands.SetCommand(this.removeToolStripMenuItem, null);
			this.removeToolStripMenuItem.Image = global::Zalrafen.Designer.Properties.Resources._09;
			this.removeToolStripMenuItem.Name = "removeToolStripMenuItem";
			this.removeToolStripMenuItem.Size = new System.Drawing.Size(160, 22);
			this.removeToolStripMenuItem.Text = "&Remove";
			this.removeToolStripMenuItem.Click += new System.EventHandler(this.removeToolStripMenuItem_Click);
			// 
			// ctxNodeSep1
			// 
			this.commands.SetCommand(this.ctxNodeSep1, null);
			this.ctxNodeSep1.Name = "ctxNodeSep1";
			this.ctxNodeSep1.Size = new System.Drawing.Size(219, 6);
			// 
			// ctxNode
			// 
			this.ctxNode.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
				this.ctxNodeSep1,
				this.ctxNodeSetRenderPoint,
				this.ctxNodeEditAnnotation,
				this.ctxNodeMerge,
				this.ctxNodeSealed,
				this.externalizeToolStripMenuItem,
				this.ctxEditKeywords,
				this.ctxCreateFamily,
				this.ctxExposeIcon});
			this.ctxNode.Name = "ctxNode";
			this.ctxNode.Closed += new System.Windows.Forms.ToolStripDropDownClosedEventHandler(this.ctxNode_Closed);
			this.ctxNode.Size = new System.Drawing.Size(223, 186);
			// 
			// ctxNodeSetRenderPoint
			// 
			this.commands.SetCommand(this.ctxNodeSetRenderPoint, this.cmdSetRenderPoint);
			this.ctxNodeSetRenderPoint.Image = global::Zalrafen.Designer.Properties.Resources.Nodes25;
			this.ctxNodeSetRenderPoint.Name = "ctxNodeSetRenderPoint";
			this.ctxNodeSetRenderPoint.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.R)));
			this.ctxNodeSetRenderPoint.Size = new System.Drawing.Size(222, 22);
			this.ctxNodeSetRenderPoint.Text = "Set &Render Point";
			// 
			// ctxNodeEditAnnotation
			// 
			this.commands.SetCommand(this.ctxNodeEditAnnotation, this.cmdEditAnnotation);
			this.ctxNodeEditAnnotation.Image = global::Zalrafen.Designer.Properties.Resources.EditAnno;
			this.ctxNodeEditAnnotation.Name = "ctxNodeEditAnnotation";
			this.ctxNodeEditAnnotation.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.E)));
			this.ctxNodeEditAnnotation.Size = new System.Drawing.Size(222, 22);
			this.ctxNodeEditAnnotation.Text = "Edit &Annotation";
			// 
			// ctxNodeMerge
			// 
			this.commands.SetCommand(this.ctxNodeMerge, this.cmdMerge);
			this.ctxNodeMerge.Image = global::Zalrafen.Designer.Properties.Resources.Nodes26;
			this.ctxNodeMerge.Name = "ctxNodeMerge";
			this.ctxNodeMerge.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.M)));
			this.ctxNodeMerge.Size = new System.Drawing.Size(222, 22);
			this.ctxNodeMerge.Text = "&Merge to Container";
			// 
			// ctxNodeSealed
			// 
			this.commands.SetCommand(this.ctxNodeSealed, this.cmdSealed);
			this.ctxNodeSealed.Image = global::Zalrafen.Designer.Properties.Resources._lock;
			this.ctxNodeSealed.Name = "ctxNodeSealed";
			this.ctxNodeSealed.ShortcutKeys = ((System.Windows.Forms.Keys)(((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.Shift) | System.Windows.Forms.Keys.L)));
			this.ctxNodeSealed.Size = new System.Drawing.Size(222, 22);
			this.ctxNodeSealed.Text = "Sea&led";
			// 
			// externalizeToolStripMenuItem
			// 
			this.commands.SetCommand(this.externalizeToolStripMenuItem, this.cmdExternalized);
			this.externalizeToolStripMenuItem.Image = global::Zalrafen.Designer.Properties.Resources.Std93;
			this.externalizeToolStripMenuItem.Name = "externalizeToolStripMenuItem";
			this.externalizeToolStripMenuItem.ShortcutKeys = ((System.Windows.Forms.Keys)(((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.Shift) | System.Windows.Forms.Keys.E)));
			this.externalizeToolStripMenuItem.Size = new System.Drawing.Size(222, 22);
			this.externalizeToolStripMenuItem.Text = "E&xternalize";
			// 
			// ctxEditKeywords
			// 
			this.commands.SetCommand(this.ctxEditKeywords, this.cmdEditKeywords);
			this.ctxEditKeywords.Image = global::Zalrafen.Designer.Properties.Resources.EditAnno;
			this.ctxEditKeywords.Name = "ctxEditKeywords";
			this.ctxEditKeywords.ShortcutKeys = ((System.Windows.Forms.Keys)(((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.Shift) | System.Windows.Forms.Keys.K)));
			this.ctxEditKeywords.Size = new System.Drawing.Size(222, 22);
			this.ctxEditKeywords.Text = "Edit &Keywords";
			// 
			// ctxCreateFamily
			// 
			this.commands.SetCommand(this.ctxCreateFamily, this.cmdCreateFamily);
			this.ctxCreateFamily.Image = global::Zalrafen.Designer.Properties.Resources.CreateFamily;
			this.ctxCreateFamily.Name = "ctxCreateFamily";
			this.ctxCreateFamily.ShortcutKeys = ((System.Windows.Forms.Keys)(((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.Shift) | System.Windows.Forms.Keys.F)));
			this.ctxCreateFamily.Size = new System.Drawing.Size(222, 22);
			this.ctxCreateFamily.Text = "Create &Family";
			// 
			// ctxExposeIcon
			// 
			this.commands.SetCommand(this.ctxExposeIcon, this.cmdIconExpose);
			this.ctxExposeIcon.Name = "ctxExposeIcon";
			this.ctxExposeIcon.ShortcutKeys = ((System.Windows.Forms.Keys)(((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.Shift) | System.Windows.Forms.Keys.X)));
			this.ctxExposeIcon.Size = new System.Drawing.Size(222, 22);
			this.ctxExposeIcon.Text = "Expose &Icon";
			// 
			// toolsFile
			// 
			this.toolsFile.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
			this.toolsFile.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
				this.tsFileSave});
			this.toolsFile.Location = new System.Drawing.Point(24, 49);
			this.toolsFile.Name = "toolsFile";
			this.toolsFile.Size = new System.Drawing.Size(638, 25);
			this.toolsFile.TabIndex = 39;
			// 
			// tsFileSave
			// 
			this.commands.SetCommand(this.tsFileSave, this.cmdFileSave);
			this.tsFileSave.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.tsFileSave.Image = global::Zalrafen.Designer.Properties.Resources._05;
			this.tsFileSave.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.tsFileSave.MergeAction = System.Windows.Forms.MergeAction.Replace;
			this.tsFileSave.Name = "tsFileSave";
			this.tsFileSave.Size = new System.Drawing.Size(23, 22);
			this.tsFileSave.Text = "Save Scene";
			// 
			// commands
			// 
			this.commands.Commands.AddRange(new Zalrafen.Designer.Shared.UnifiedCommand[] {
				this.cmdSetRenderPoint,
				this.cmdViewAnnotations,
				this.cmdMerge,
				this.cmdLevelUp,
				this.cmdLevelDown,
				this.cmdBlocked,
				this.cmdInactive,
				this.cmdCollapse,
				this.cmdSmall,
				this.cmdSealed,
				this.cmdExternalized,
				this.cmdEditAnnotation,
				this.cmdRename,
				this.cmdIconExpose,
				this.cmdIconOpen,
				this.cmdIconFromClipboard,
				this.cmdIconReset,
				this.cmdEditKeywords,
				this.cmdFileSave,
				this.cmdCreateFamily});
			// 
			// cmdFileSave
			// 
			this.cmdFileSave.Checked = false;
			this.cmdFileSave.CommandDescription = null;
			this.cmdFileSave.CommandName = "FileSave";
			this.cmdFileSave.Execute += new System.EventHandler(this.biFile_Click);
			// 
			// cmdSetRenderPoint
			// 
			this.cmdSetRenderPoint.Checked = false;
			this.cmdSetRenderPoint.CommandDescription = null;
			this.cmdSetRenderPoint.CommandName = "SetRenderPoint";
			this.cmdSetRenderPoint.Execute += new System.EventHandler(this.biComponent_Click);
			// 
			// cmdLevelUp
			// 
			this.cmdLevelUp.Checked = false;
			this.cmdLevelUp.CommandDescription = null;
			this.cmdLevelUp.CommandName = "LevelUp";
			this.cmdLevelUp.Execute += new System.EventHandler(this.biComponent_Click);
			// 
			// cmdLevelDown
			// 
			this.cmdLevelDown.Checked = false;
			this.cmdLevelDown.CommandDescription = null;
			this.cmdLevelDown.CommandName = "LevelDown";
			this.cmdLevelDown.Execute += new System.EventHandler(this.biComponent_Click);
			// 
			// cmdBlocked
			// 
			this.cmdBlocked.Checked = false;
			this.cmdBlocked.CommandDescription = null;
			this.cmdBlocked.CommandName = "Blocked";
			this.cmdBlocked.Execute += new System.EventHandler(this.biComponent_Click);
			// 
			// cmdInactive
			// 
			this.cmdInactive.Checked = false;
			this.cmdInactive.CommandDescription = null;
			this.cmdInactive.CommandName = "Inactive";
			this.cmdInactive.Execute += new System.EventHandler(this.biComponent_Click);
			// 
			// cmdCollapse
			// 
			this.cmdCollapse.Checked = false;
			this.cmdCollapse.CommandDescription = null;
			this.cmdCollapse.CommandName = "Collapse";
			this.cmdCollapse.Execute += new System.EventHandler(this.biComponent_Click);
			// 
			// cmdMerge
			// 
			this.cmdMerge.Checked = false;
			this.cmdMerge.CommandDescription = null;
			this.cmdMerge.CommandName = "Merge";
			this.cmdMerge.Execute += new System.EventHandler(this.biComponent_Click);
			// 
			// cmdSmall
			// 
			this.cmdSmall.Checked = false;
			this.cmdSmall.CommandDescription = null;
			this.cmdSmall.CommandName = "Small";
			this.cmdSmall.Execute += new System.EventHandler(this.biComponent_Click);
			// 
			// cmdSealed
			// 
			this.cmdSealed.Checked = false;
			this.cmdSealed.CommandDescription = null;
			this.cmdSealed.CommandName = "Sealed";
			this.cmdSealed.Execute += new System.EventHandler(this.biComponent_Click);
			// 
			// cmdExternalized
			// 
			this.cmdExternalized.Checked = false;
			this.cmdExternalized.CommandDescription = null;
			this.cmdExternalized.CommandName = "Externalized";
			this.cmdExternalized.Execute += new System.EventHandler(this.biComponent_Click);
			// 
			// cmdEditKeywords
			// 
			this.cmdEditKeywords.Checked = false;
			this.cmdEditKeywords.CommandDescription = null;
			this.cmdEditKeywords.CommandName = "EditKeywords";
			this.cmdEditKeywords.Execute += new System.EventHandler(this.biComponent_Click);
			// 
			// cmdCreateFamily
			// 
			this.cmdCreateFamily.Checked = false;
			this.cmdCreateFamily.CommandDescription = null;
			this.cmdCreateFamily.CommandName = "Create Family";
			this.cmdCreateFamily.Execute += new System.EventHandler(this.biComponent_Click);
			// 
			// cmdEditAnnotation
			// 
			this.cmdEditAnnotation.Checked = false;
			this.cmdEditAnnotation.CommandDescription = null;
			this.cmdEditAnnotation.CommandName = "EditAnnotation";
			this.cmdEditAnnotation.Execute += new System.EventHandler(this.biComponent_Click);
			// 
			// cmdRename
			// 
			this.cmdRename.Checked = false;
			this.cmdRename.CommandDescription = null;
			this.cmdRename.CommandName = "Rename";
			this.cmdRename.Execute += new System.EventHandler(this.biComponent_Click);
			// 
			// cmdIconExpose
			// 
			this.cmdIconExpose.Checked = false;
			this.cmdIconExpose.CommandDescription = null;
			this.cmdIconExpose.CommandName = "IconExpose";
			this.cmdIconExpose.Execute += new System.EventHandler(this.biComponent_Click);
			// 
			// cmdIconOpen
			// 
			this.cmdIconOpen.Checked = false;
			this.cmdIconOpen.CommandDescription = null;
			this.cmdIconOpen.CommandName = "IconOpen";
			this.cmdIconOpen.Execute += new System.EventHandler(this.biComponent_Click);
			// 
			// cmdIconFromClipboard
			// 
			this.cmdIconFromClipboard.Checked = false;
			this.cmdIconFromClipboard.CommandDescription = null;
			this.cmdIconFromClipboard.CommandName = "IconFromClipboard";
			this.cmdIconFromClipboard.Execute += new System.EventHandler(this.biComponent_Click);
			// 
			// cmdIconReset
			// 
			this.cmdIconReset.Checked = false;
			this.cmdIconReset.CommandDescription = null;
			this.cmdIconReset.CommandName = "IconReset";
			this.cmdIconReset.Execute += new System.EventHandler(this.biComponent_Click);
			// 
			// cmdViewAnnotations
			// 
			this.cmdViewAnnotations.Checked = false;
			this.cmdViewAnnotations.CommandDescription = null;
			this.cmdViewAnnotations.CommandName = "ViewAnnotations";
			this.cmdViewAnnotations.Execute += new System.EventHandler(this.biComponent_Click);
			// 
			// tsAddBookmark
			// 
			this.commands.SetCommand(this.tsAddBookmark, null);
			this.tsAddBookmark.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.tsAddBookmark.Image = global::Zalrafen.Designer.Properties.Resources.Add;
			this.tsAddBookmark.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
			this.tsAddBookmark.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.tsAddBookmark.Name = "tsAddBookmark";
			this.tsAddBookmark.Size = new System.Drawing.Size(21, 20);
			this.tsAddBookmark.Text = "Add Selection Bookmark";
			this.tsAddBookmark.Click += new System.EventHandler(this.tsAddBookmark_Click);
			// 
			// smToolReset
			// 
			this.commands.SetCommand(this.smToolReset, null);
			this.smToolReset.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.smToolReset.Image = ((System.Drawing.Image)(resources.GetObject("smToolReset.Image")));
			this.smToolReset.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.smToolReset.Name = "smToolReset";
			this.smToolReset.Size = new System.Drawing.Size(23, 22);
			this.smToolReset.Text = "Reset";
			this.smToolReset.Click += new System.EventHandler(this.smToolbarItem_Click);
			// 
			// smToolPrev
			// 
			this.commands.SetCommand(this.smToolPrev, null);
			this.smToolPrev.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.smToolPrev.Image = ((System.Drawing.Image)(resources.GetObject("smToolPrev.Image")));
			this.smToolPrev.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.smToolPrev.Name = "smToolPrev";
			this.smToolPrev.Size = new System.Drawing.Size(23, 22);
			this.smToolPrev.Text = "Previous";
			this.smToolPrev.Click += new System.EventHandler(this.smToolbarItem_Click);
			// 
			// smToolBack
			// 
			this.commands.SetCommand(this.smToolBack, null);
			this.smToolBack.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.smToolBack.Image = ((System.Drawing.Image)(resources.GetObject("smToolBack.Image")));
			this.smToolBack.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.smToolBack.Name = "smToolBack";
			this.smToolBack.Size = new System.Drawing.Size(23, 22);
			this.smToolBack.Text = "Back";
			this.smToolBack.Click += new System.EventHandler(this.smToolbarItem_Click);
			// 
			// smToolNext
			// 
			this.commands.SetCommand(this.smToolNext, null);
			this.smToolNext.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.smToolNext.Image = ((System.Drawing.Image)(resources.GetObject("smToolNext.Image")));
			this.smToolNext.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.smToolNext.Name = "smToolNext";
			this.smToolNext.Size = new System.Drawing.Size(23, 22);
			this.smToolNext.Text = "Next";
			this.smToolNext.Click += new System.EventHandler(this.smToolbarItem_Click);
			// 
			// smToolNextSlide
			// 
			this.commands.SetCommand(this.smToolNextSlide, null);
			this.smToolNextSlide.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.smToolNextSlide.Image = ((System.Drawing.Image)(resources.GetObject("smToolNextSlide.Image")));
			this.smToolNextSlide.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.smToolNextSlide.Name = "smToolNextSlide";
			this.smToolNextSlide.Size = new System.Drawing.Size(23, 22);
			this.smToolNextSlide.Text = "Next Slide";
			this.smToolNextSlide.Click += new System.EventHandler(this.smToolbarItem_Click);
			// 
			// smToolStripSep1
			// 
			this.commands.SetCommand(this.smToolStripSep1, null);
			this.smToolStripSep1.Name = "smToolStripSep1";
			this.smToolStripSep1.Size = new System.Drawing.Size(6, 25);
			this.smToolStripSep1.Click += new System.EventHandler(this.smToolbarItem_Click);
			// 
			// smToolBegin
			// 
			this.commands.SetCommand(this.smToolBegin, null);
			this.smToolBegin.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.smToolBegin.Image = ((System.Drawing.Image)(resources.GetObject("smToolBegin.Image")));
			this.smToolBegin.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.smToolBegin.Name = "smToolBegin";
			this.smToolBegin.Size = new System.Drawing.Size(23, 22);
			this.smToolBegin.Text = "Begin";
			this.smToolBegin.Click += new System.EventHandler(this.smToolbarItem_Click);
			// 
			// smToolPresent
			// 
			this.commands.SetCommand(this.smToolPresent, null);
			this.smToolPresent.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.smToolPresent.Image = ((System.Drawing.Image)(resources.GetObject("smToolPresent.Image")));
			this.smToolPresent.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.smToolPresent.Name = "smToolPresent";
			this.smToolPresent.Size = new System.Drawing.Size(23, 22);
			this.smToolPresent.Text = "Present";
			this.smToolPresent.Click += new System.EventHandler(this.smToolbarItem_Click);
			// 
			// smToolEnd
			// 
			this.commands.SetCommand(this.smToolEnd, null);
			this.smToolEnd.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.smToolEnd.Image = ((System.Drawing.Image)(resources.GetObject("smToolEnd.Image")));
			this.smToolEnd.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.smToolEnd.Name = "smToolEnd";
			this.smToolEnd.Size = new System.Drawing.Size(23, 22);
			this.smToolEnd.Text = "End";
			this.smToolEnd.Click += new System.EventHandler(this.smToolbarItem_Click);
			// 
			// smToolStripSep2
			// 
			this.commands.SetCommand(this.smToolStripSep2, null);
			this.smToolStripSep2.Name = "smToolStripSep2";
			this.smToolStripSep2.Size = new System.Drawing.Size(6, 25);
			this.smToolStripSep2.Click += new System.EventHandler(this.smToolbarItem_Click);
			// 
			// smToolAdd
			// 
			this.commands.SetCommand(this.smToolAdd, null);
			this.smToolAdd.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.smToolAdd.Image = ((System.Drawing.Image)(resources.GetObject("smToolAdd.Image")));
			this.smToolAdd.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.smToolAdd.Name = "smToolAdd";
			this.smToolAdd.Size = new System.Drawing.Size(23, 22);
			this.smToolAdd.Text = "Add Slide";
			this.smToolAdd.Click += new System.EventHandler(this.smToolbarItem_Click);
			// 
			// smToolRemove
			// 
			this.commands.SetCommand(this.smToolRemove, null);
			this.smToolRemove.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.smToolRemove.Image = ((System.Drawing.Image)(resources.GetObject("smToolRemove.Image")));
			this.smToolRemove.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.smToolRemove.Name = "smToolRemove";
			this.smToolRemove.Size = new System.Drawing.Size(23, 22);
			this.smToolRemove.Text = "Remove Slide";
			this.smToolRemove.Click += new System.EventHandler(this.smToolbarItem_Click);
			// 
			// smToolStripSep3
			// 
			this.commands.SetCommand(this.smToolStripSep3, null);
			this.smToolStripSep3.Name = "smToolStripSep3";
			this.smToolStripSep3.Size = new System.Drawing.Size(6, 25);
			// 
			// smToolName
			// 
			this.commands.SetCommand(this.smToolName, null);
			this.smToolName.Name = "smToolName";
			this.smToolName.Size = new System.Drawing.Size(58, 22);
			this.smToolName.Text = "sm_name";
			// 
			// bookmarks
			// 
			this.bookmarks.Dock = System.Windows.Forms.DockStyle.Left;
			this.bookmarks.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
			this.bookmarks.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
				this.tsAddBookmark});
			this.bookmarks.Location = new System.Drawing.Point(0, 0);
			this.bookmarks.Name = "bookmarks";
			this.bookmarks.Size = new System.Drawing.Size(24, 373);
			this.bookmarks.TabIndex = 40;
			// 
			// dockContainer1
			// 
			this.dockContainer1.ContentSize = 200;
			this.dockContainer1.Controls.Add(this.dockedTree);
			this.dockContainer1.Controls.Add(this.dockedContent);
			this.dockContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.dockContainer1.LayoutSystem = new TD.SandDock.SplitLayoutSystem(new System.Drawing.SizeF(250F, 400F), System.Windows.Forms.Orientation.Horizontal, new TD.SandDock.LayoutSystemBase[] {
				((TD.SandDock.LayoutSystemBase)(new TD.SandDock.SplitLayoutSystem(new System.Drawing.SizeF(550F, 400F), System.Windows.Forms.Orientation.Vertical, new TD.SandDock.LayoutSystemBase[] {
					((TD.SandDock.LayoutSystemBase)(new TD.SandDock.ControlLayoutSystem(new System.Drawing.SizeF(550F, 400F), new TD.SandDock.DockControl[] {
						this.dockedTree}, this.dockedTree))),
					((TD.SandDock.LayoutSystemBase)(new TD.SandDock.ControlLayoutSystem(new System.Drawing.SizeF(550F, 400F), new TD.SandDock.DockControl[] {
						this.dockedContent}, this.dockedContent)))})))});
			this.dockContainer1.Location = new System.Drawing.Point(24, 49);
			this.dockContainer1.Manager = this.sandDM;
			this.dockContainer1.Name = "dockContainer1";
			this.dockContainer1.Size = new System.Drawing.Size(638, 299);
			this.dockContainer1.TabIndex = 23;
			// 
			// dockedTree
			// 
			this.dockedTree.AllowClose = false;
			this.dockedTree.AllowCollapse = false;
			this.dockedTree.BorderStyle = TD.SandDock.Rendering.BorderStyle.Flat;
			this.dockedTree.CloseAction = TD.SandDock.DockControlCloseAction.HideOnly;
			this.dockedTree.Controls.Add(this.treeEditPanel);
			dockingRules1.AllowDockBottom = false;
			dockingRules1.AllowDockLeft = false;
			dockingRules1.AllowDockRight = false;
			dockingRules1.AllowDockTop = false;
			dockingRules1.AllowFloat = true;
			dockingRules1.AllowTab = true;
			this.dockedTree.DockingRules = dockingRules1;
			this.dockedTree.FloatingSize = new System.Drawing.Size(550, 400);
			this.dockedTree.Guid = new System.Guid("bbeabb10-0803-4f47-865f-3d65ed5fc6a2");
			this.dockedTree.Location = new System.Drawing.Point(0, 18);
			this.dockedTree.Name = "dockedTree";
			this.dockedTree.ShowOptions = false;
			this.dockedTree.Size = new System.Drawing.Size(317, 257);
			this.dockedTree.TabIndex = 0;
			this.dockedTree.Text = "Hierarchy";
			this.dockedTree.DockSituationChanged += new System.EventHandler(this.docked_DockSituationChanged);
			// 
			// treeEditPanel
			// 
			this.treeEditPanel.Controls.Add(this.treeEdit);
			this.treeEditPanel.Controls.Add(this.smToolStrip);
			this.treeEditPanel.Dock = System.Windows.Forms.DockStyle.Fill;
			this.treeEditPanel.Location = new System.Drawing.Point(1, 1);
			this.treeEditPanel.Name = "treeEditPanel";
			this.treeEditPanel.Size = new System.Drawing.Size(315, 255);
			this.treeEditPanel.TabIndex = 16;
			// 
			// treeEdit
			// 
			this.treeEdit.AllowDrop = true;
			this.treeEdit.BackColor = System.Drawing.SystemColors.Window;
			this.treeEdit.Dock = System.Windows.Forms.DockStyle.Fill;
			this.treeEdit.Location = new System.Drawing.Point(0, 25);
			this.treeEdit.Name = "treeEdit";
			this.treeEdit.ScrollArrow = 10;
			this.treeEdit.ScrollPadding = 10;
			this.treeEdit.ScrollPage = 40;
			this.treeEdit.ShowAnnotations = false;
			this.treeEdit.Size = new System.Drawing.Size(315, 230);
			this.treeEdit.TabIndex = 0;
			this.treeEdit.UnlinkedBarCollapsed = false;
			this.treeEdit.ContextMenuOnHierarchy += new System.EventHandler(this.treeEdit_ContextMenuOnHierarchy);
			this.treeEdit.BindingsModified += new System.EventHandler(this.treeEdit_BindingsModified);
			this.treeEdit.ContainerChanged += new System.EventHandler(this.treeEdit_ContainerChanged);
			this.treeEdit.ComponentContext += new ComponentContextEventHandler(this.treeEdit_ComponentContext);
			this.treeEdit.WantUp += new System.EventHandler(this.treeEdit_WantUp);
			this.treeEdit.SelectedChanged += new SelectedChangedHandler(this.treeEdit_SelectedChanged);
			this.treeEdit.PanPositionChanged += new System.EventHandler(this.treeEdit_PanPositionChanged);
			this.treeEdit.WantDown += new System.EventHandler(this.treeEdit_WantDown);
			this.treeEdit.KeyDown += new System.Windows.Forms.KeyEventHandler(this.treeEdit_KeyDown);
			this.treeEdit.MouseOverChanged += new System.EventHandler(this.treeEdit_MouseOverChanged);
			// 
			// smToolStrip
			// 
			this.smToolStrip.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
			this.smToolStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
				this.smToolReset,
				this.smToolPrev,
				this.smToolBack,
				this.smToolNext,
				this.smToolNextSlide,
				this.smToolStripSep1,
				this.smToolBegin,
				this.smToolPresent,
				this.smToolEnd,
				this.smToolStripSep2,
				this.smToolAdd,
				this.smToolRemove,
				this.smToolStripSep3,
				this.smToolName});
			this.smToolStrip.Location = new System.Drawing.Point(0, 0);
			this.smToolStrip.Name = "smToolStrip";
			this.smToolStrip.Size = new System.Drawing.Size(315, 25);
			this.smToolStrip.TabIndex = 2;
			// 
			// dockedContent
			// 
			this.dockedContent.AllowClose = false;
			this.dockedContent.AllowCollapse = false;
			this.dockedContent.BorderStyle = TD.SandDock.Rendering.BorderStyle.Flat;
			this.dockedContent.CloseAction = TD.SandDock.DockControlCloseAction.HideOnly;
			this.dockedContent.Controls.Add(this.contentEdit);
			dockingRules2.AllowDockBottom = false;
			dockingRules2.AllowDockLeft = false;
			dockingRules2.AllowDockRight = false;
			dockingRules2.AllowDockTop = false;
			dockingRules2.AllowFloat = true;
			dockingRules2.AllowTab = true;
			this.dockedContent.DockingRules = dockingRules2;
			this.dockedContent.FloatingSize = new System.Drawing.Size(550, 400);
			this.dockedContent.Guid = new System.Guid("1ab2a790-c8f2-4d14-b580-e34f550c5292");
			this.dockedContent.Location = new System.Drawing.Point(321, 18);
			this.dockedContent.Name = "dockedContent";
			this.dockedContent.ShowOptions = false;
			this.dockedContent.Size = new System.Drawing.Size(317, 257);
			this.dockedContent.TabIndex = 1;
			this.dockedContent.Text = "Content";
			this.dockedContent.DockSituationChanged += new System.EventHandler(this.docked_DockSituationChanged);
			// 
			// contentEdit
			// 
			this.contentEdit.AllowDrop = true;
			this.contentEdit.BackColor = System.Drawing.SystemColors.Window;
			this.contentEdit.Dock = System.Windows.Forms.DockStyle.Fill;
			this.contentEdit.Location = new System.Drawing.Point(1, 1);
			this.contentEdit.Name = "contentEdit";
			this.contentEdit.ScrollArrow = 10;
			this.contentEdit.ScrollPadding = 10;
			this.contentEdit.ScrollPage = 40;
			this.contentEdit.ShowAnnotations = false;
			this.contentEdit.Size = new System.Drawing.Size(315, 255);
			this.contentEdit.TabIndex = 1;
			this.contentEdit.SelectionChanged += new System.EventHandler(this.contentEdit_SelectionChanged);
			this.contentEdit.WantUp += new System.EventHandler(this.contentEdit_WantUp);
			this.contentEdit.ContextMenuOnContent += new System.Windows.Forms.MouseEventHandler(this.contentEdit_ContextMenuOnContent);
			this.contentEdit.WantDown += new System.EventHandler(this.contentEdit_WantDown);
			this.contentEdit.KeyDown += new System.Windows.Forms.KeyEventHandler(this.contentEdit_KeyDown);
			this.contentEdit.MouseOverChanged += new System.EventHandler(this.contentEdit_MouseOverChanged);
			// 
			// pccFastPropEdit
			// 
			this.pccFastPropEdit.Controls.Add(this.propertyEditor1);
			this.pccFastPropEdit.Location = new System.Drawing.Point(162, 162);
			this.pccFastPropEdit.Name = "pccFastPropEdit";
			this.pccFastPropEdit.Size = new System.Drawing.Size(200, 166);
			this.pccFastPropEdit.TabIndex = 41;
			this.pccFastPropEdit.Visible = false;
			// 
			// propertyEditor1
			// 
			this.propertyEditor1.AllowDrop = true;
			this.propertyEditor1.BackColor = System.Drawing.SystemColors.HotTrack;
			this.propertyEditor1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.propertyEditor1.FavoredOnly = true;
			this.propertyEditor1.FixedOutputEditor = false;
			this.propertyEditor1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.propertyEditor1.Location = new System.Drawing.Point(0, 0);
			this.propertyEditor1.Name = "propertyEditor1";
			this.propertyEditor1.ScrollArrow = 10;
			this.propertyEditor1.ScrollPadding = 2;
			this.propertyEditor1.ScrollPage = 40;
			this.propertyEditor1.SelectedObject = null;
			this.propertyEditor1.SelectedObjects = new object[0];
			this.propertyEditor1.Size = new System.Drawing.Size(200, 166);
			this.propertyEditor1.TabIndex = 0;
			this.propertyEditor1.TabStop = false;
			this.propertyEditor1.Text = "propertyEditor1";
			// 
			// containerTree
			// 
			this.containerTree.BackColor = System.Drawing.Color.Red;
			this.containerTree.BoxHPadding = 10;
			this.containerTree.DrawRootLines = false;
			this.containerTree.ForeColor = System.Drawing.Color.FromArgb(122, 122, 122);
			this.containerTree.Location = new System.Drawing.Point(0, 24);
			this.containerTree.Name = "containerTree";
			this.containerTree.RowDistance = 4;
			this.containerTree.Size = new System.Drawing.Size(97, 208);
			this.containerTree.TabIndex = 0;
			this.containerTree.WithResize = false;
			this.containerTree.NodeClick += new Zalrafen.Repository.VTreeViewHandler(this.containerTree_NodeClick);
			// 
			// SceneDocument2
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.BackColor = System.Drawing.SystemColors.Window;
			this.ClientSize = new System.Drawing.Size(662, 373);
			this.Controls.Add(this.pccFastPropEdit);
			this.Controls.Add(this.toolsFile);
			this.Controls.Add(this.pccToolbox2);
			this.Controls.Add(this.pccToolbox);
			this.Controls.Add(this.shortCutPopup2);
			this.Controls.Add(this.containerTree);
			this.Controls.Add(this.dockContainer1);
			this.Controls.Add(this.tools);
			this.Controls.Add(this.menuMain);
			this.Controls.Add(this.shortcuts);
			this.Controls.Add(this.bookmarks);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MainMenuStrip = this.menuMain;
			this.Name = "SceneDocument2";
			this.Load += new System.EventHandler(this.SceneDocument2_Load);
			this.VisibleChanged += new System.EventHandler(this.SceneDocument2_VisibleChanged);
			this.shortCutPopup2.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.shortCutTree)).EndInit();
			this.menuMain.ResumeLayout(false);
			this.menuMain.PerformLayout();
			this.tools.ResumeLayout(false);
			this.tools.PerformLayout();
			this.ctxShortcuts.ResumeLayout(false);
			this.ctxShortcuts.PerformLayout();
			this.ctxNode.ResumeLayout(false);
			this.toolsFile.ResumeLayout(false);
			this.toolsFile.PerformLayout();
			this.bookmarks.ResumeLayout(false);
			this.bookmarks.PerformLayout();
			this.dockContainer1.ResumeLayout(false);
			this.dockedTree.ResumeLayout(false);
			this.treeEditPanel.ResumeLayout(false);
			this.treeEditPanel.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.treeEdit)).EndInit();
			this.smToolStrip.ResumeLayout(false);
			this.smToolStrip.PerformLayout();
			this.dockedContent.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.contentEdit)).EndInit();
			this.pccFastPropEdit.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.propertyEditor1)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.containerTree)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion
	}
}
