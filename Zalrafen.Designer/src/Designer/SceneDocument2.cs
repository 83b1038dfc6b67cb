/*
 * Hosts one scene as a docked Windows Forms document that pairs a hierarchy editor and a content
 * editor with menus, toolbars, shortcut and bookmark strips, and popups for a container list and a
 * fast property editor. The constructor builds the controls, trims the main toolbar, wires the
 * container popup by hand and applies ZalrafenStyle colours. It then creates the undo buffer,
 * hooks both editors' perform and revert events to this form, and subscribes to the static
 * VDesigner.EditorService event. That static subscription and the scene's events are the shared
 * state that Dispose releases, in order, before it hands the scene back to Global.ProjectManager.
 */
namespace Zalrafen.Designer {
    using System;
    using System.Collections;
    using System.Drawing;
    using System.ComponentModel;
    using System.Windows.Forms;

    using Atalasoft.Imaging;

    using Zalrafen.Kernel;
    using Zalrafen.Kernel.Sys;
    using Zalrafen.Kernel.CModel;
    using Zalrafen.Kernel.IO;
    using Zalrafen.Kernel.Remoting;
    using Zalrafen.Designer.Shared;

    using Syncfusion.Windows.Forms.Tools;
    using Syncfusion.Tools.Windows;
    using Syncfusion.Windows.Forms;

    using TD.SandDock;    

    public partial class SceneDocument2 : System.Windows.Forms.Form, IDocument, IEditMenuWindow {
        /// <summary>
        /// Returns the form's own toolbar instance, so any change a caller makes to it shows on
        /// this document's strip; GetFileTools and GetMainMenu below follow the same pattern.
        /// </summary>
        internal ToolStrip GetTools() => this.tools;
        
        
        internal ToolStrip GetFileTools() => this.toolsFile;
        
        
        internal MenuStrip GetMainMenu() => this.menuMain;

        /// <summary>
        /// Receives the actions performed by both editors; it is created in the constructor, then
        /// cleared and set to null in Dispose.
        /// </summary>
        UndoBuffer                  undoBuffer;
        /// <summary>
        /// The scene being edited. Dispose detaches its NeedSaveChanged and collection-modified
        /// handlers and passes it to Global.ProjectManager.UnuseScene before dropping the
        /// reference.
        /// </summary>
        VScene                          scene;
        SceneDT                         sceneDT;
        /// <summary>
        /// The hierarchy editor. Its Container is compared by reference against incoming
        /// EditorService notifications, and its perform, revert and fast-property requests are
        /// routed into this form.
        /// </summary>
        HieraryEditor                       treeEdit;
        private ContentEditor       contentEdit;
        Zalrafen.Repository.VTreeView shortCutTree;

        private System.ComponentModel.IContainer components;
        private Syncfusion.Windows.Forms.PopupControlContainer pccToolbox;
        private Syncfusion.Windows.Forms.PopupControlContainer pccToolbox2;
        private System.Windows.Forms.Panel treeEditPanel;
        private TD.SandDock.DockContainer dockContainer1;
        private ShorcutForwardingTabbedDocument dockedTree;
        private ShorcutForwardingTabbedDocument dockedContent;
        private SandDockManager sandDM;
        private ToolStrip smToolStrip;
        private ToolStripButton smToolReset;
        private ToolStripButton smToolPrev;
        private ToolStripButton smToolBack;
        private ToolStripButton smToolNext;
        private ToolStripButton smToolNextSlide;
        private ToolStripSeparator smToolStripSep1;
        private ToolStripButton smToolBegin;
        private ToolStripButton smToolPresent;
        private ToolStripButton smToolEnd;
        private ToolStripSeparator smToolStripSep2;
        private ToolStripButton smToolAdd;
        private ToolStripButton smToolRemove;
        private ToolStripSeparator smToolStripSep3;
        private ToolStripLabel smToolName;
        private MenuStrip menuMain;
        private ToolStripMenuItem miFile;
        private ToolStripMenuItem miFileSave;
        private ToolStripMenuItem miFileSaveAs;
        private ToolStripMenuItem miFileImport;
        private ToolStripMenuItem miFileExport;
        private ToolStripMenuItem miFileImportGeometry;
        private ToolStripSeparator miFileImportSep;
        private ToolStripMenuItem miFileImportSceneData;
        private ToolStripMenuItem miFileExportArchive;
        private ToolStripMenuItem miFileExportRuntimeArchive;
        private ToolStripSeparator miFileExportSep;
        private ToolStripMenuItem miFileExportExcel;
        private ToolStripMenuItem miFileExportXmlSchema;
        private ToolStripMenuItem miFileClose;
        private ToolStripMenuItem miEdit;
        private ToolStripMenuItem miEditUnlink;
        private ToolStripMenuItem miEditSelectSibling;
        private ToolStripMenuItem miNode;
        private ToolStripMenuItem miNodeSetRenderPoint;
        private ToolStripMenuItem miNodeLevelUp;
        private ToolStripMenuItem miNodeLevelDown;
        private ToolStripMenuItem miNodeBlocked;
        private ToolStripMenuItem miNodeInactive;
        private ToolStripMenuItem miNodeCollapsed;
        private ToolStripMenuItem miNodeMerge;
        private ToolStripMenuItem miNodeSmall;
        private ToolStripMenuItem miNodeRename;
        private ToolStripMenuItem miNodeExternalize;
        private ToolStripMenuItem miNodeSealed;
        private ToolStripMenuItem miNodeEditAnnotation;
        private ToolStripMenuItem miNodeIconExpose;
        private ToolStripMenuItem exposeToolStripMenuItem;
        private ToolStripSeparator miNodeIconSep;
        private ToolStripMenuItem miNodeIconOpen;
        private ToolStripMenuItem miNodeIconFromClipboard;
        private ToolStripMenuItem miNodeIconReset;
        private ToolStripSeparator miNodeSep1;
        private ToolStripSeparator miNodeSep2;
        private ToolStripSeparator miNodeSep3;
        private Zalrafen.Designer.Shared.UnifiedCommandManager commands;
        private Zalrafen.Designer.Shared.UnifiedCommand cmdSetRenderPoint;
        private Zalrafen.Designer.Shared.UnifiedCommand cmdViewAnnotations;
        private Zalrafen.Designer.Shared.UnifiedCommand cmdMerge;
        private Zalrafen.Designer.Shared.UnifiedCommand cmdLevelUp;
        private Zalrafen.Designer.Shared.UnifiedCommand cmdLevelDown;
        private Zalrafen.Designer.Shared.UnifiedCommand cmdBlocked;
        private Zalrafen.Designer.Shared.UnifiedCommand cmdInactive;
        private Zalrafen.Designer.Shared.UnifiedCommand cmdCollapse;
        private Zalrafen.Designer.Shared.UnifiedCommand cmdSmall;
        private ToolStrip tools;
        private ToolStripButton tsSetRenderPoint;
        private ToolStripButton tsViewAnnotation;
        private ToolStripSeparator tsSep1;
        private ToolStripButton tsMerge;
        private ToolStripButton tsLevelUp;
        private ToolStripButton tsLevelDown;
        private ToolStripSeparator tsSep2;
        private ToolStripButton tsBlocked;
        private ToolStripButton tsInactive;
        private ToolStripButton tsCollapsed;
        private ToolStripButton tsSmall;
        private ToolStripSeparator tsSep0;
        private ToolStrip shortcuts;
        private ContextMenuStrip ctxShortcuts;
        private ToolStripMenuItem removeToolStripMenuItem;
        private ToolStripButton tsSealed;
        private ToolStripButton tsExternalize;
        private Zalrafen.Designer.Shared.UnifiedCommand cmdSealed;
        private Zalrafen.Designer.Shared.UnifiedCommand cmdExternalized;
        private Zalrafen.Designer.Shared.UnifiedCommand cmdEditAnnotation;
        private Zalrafen.Designer.Shared.UnifiedCommand cmdRename;
        private Zalrafen.Designer.Shared.UnifiedCommand cmdIconExpose;
        private Zalrafen.Designer.Shared.UnifiedCommand cmdIconOpen;
        private Zalrafen.Designer.Shared.UnifiedCommand cmdIconFromClipboard;
        private Zalrafen.Designer.Shared.UnifiedCommand cmdIconReset;
        private Zalrafen.Designer.Shared.UnifiedCommand cmdEditKeywords;
        private ToolStripButton tsEditKeywords;
        private ToolStripMenuItem miNodeEditKeywords;
        private ContextMenuStrip ctxNode;
        private ToolStripMenuItem ctxNodeSetRenderPoint;
        private ToolStripSeparator ctxNodeSep1;
        private ToolStripMenuItem ctxNodeMerge;
        private ToolStripMenuItem ctxNodeSealed;
        private ToolStripMenuItem externalizeToolStripMenuItem;
        private ToolStripMenuItem ctxEditKeywords;
        private ToolStripMenuItem ctxExposeIcon;
        private Zalrafen.Designer.Shared.UnifiedCommand cmdFileSave;
        private ToolStrip toolsFile;
        private ToolStripButton tsFileSave;
        private ToolStripMenuItem ctxNodeEditAnnotation;
        private ToolStripTextBox renameSelBM;
        private ToolStrip bookmarks;
        private ToolStripButton tsAddBookmark;
        private Zalrafen.Designer.Shared.UnifiedCommand cmdCreateFamily;
        private ToolStripMenuItem miNodeCreateFamily;
        private ToolStripMenuItem ctxCreateFamily;
        private ToolStripButton tsCreateFamily;
        private Syncfusion.Windows.Forms.PopupControlContainer pccFastPropEdit;
        private PropertyEditor propertyEditor1;
        private Syncfusion.Windows.Forms.Tools.SizablePopupControlContainer sizablePccContainers;
        private Zalrafen.Repository.VTreeView containerTree;
        private ToolStripMenuItem miEditPasteConatinerContent;
        private Syncfusion.Windows.Forms.PopupControlContainer shortCutPopup2;
        
        VTabbedDocument tabbedDocument;
        public VTabbedDocument TabbedDocument {
            get => this.tabbedDocument;
            set => this.tabbedDocument = value;
        }

        /// <summary>
        /// Set once at the start of Dispose. Dispose checks it so a second call returns at once,
        /// and the static EditorService handler checks it so it does nothing after teardown has
        /// begun.
        /// </summary>
        bool            disposed;
        System.Uri      documentUri;

        bool            firstAutoSaveQuery;
        System.DateTime lastAutoSaveQuery;
        /// <summary>
        /// Created in the constructor, so it is not null while the form lives.
        /// </summary>
        Hashtable       allBarItems;
        bool            doNotSaveBookmarks;
        
        ShortCutNode                selectedShortCutNode; //shortCutTree
        IMyBarItem                  selectedBarItem;      //shortcutBar


        IVContainer                 currentContainer;
        /// <summary>
        /// Created in the constructor and cleared in Dispose.
        /// </summary>
        Hashtable                   savedSelections;

        Editor                      editor;
        /// <summary>
        /// Decides which editor's selection is restored when a FastAnimateSpecial notification
        /// arrives for the tree editor's container.
        /// </summary>
        Editor                      prevEditor;
        IEditMenuWindow             editMenu;
        
        IVComponent[]   currentSelection;
        VLink[]         currentSelectedLinks;
        bool            ignoreSelectionEvents;

        Size            savePopupSize;
        bool            popupSizeEventReg;
        TBPopup         tbPopup;
        bool            containerTreeDontClose;

        /// <summary>
        /// Initialises the hashtables, the auto-save flag and the popup size before building
        /// controls, then adjusts the UI, creates the undo buffer and wires events. The order
        /// matters because UpdateUndo runs against the undo buffer right after it is created, and
        /// the static subscription is made last.
        /// </summary>
        public SceneDocument2() {
            this.firstAutoSaveQuery     = true;
            this.allBarItems            = new Hashtable();
            this.savedSelections        = new System.Collections.Hashtable();
            this.savePopupSize = Size.Empty;

            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();
            // The command manager is created by InitializeComponent, so its tooltips can only be
            // adjusted after that call.
            this.commands.AdjustToolTips();

            // Eight designer-created items leave the main toolbar here. The fields still hold
            // them, and these lines do not touch the menu and context-menu entries for the same
            // actions.
            this.tools.Items.Remove(this.tsSep0);
            this.tools.Items.Remove(this.tsSetRenderPoint);
            this.tools.Items.Remove(this.tsSep1);
            this.tools.Items.Remove(this.tsMerge);
            this.tools.Items.Remove(this.tsExternalize);
            this.tools.Items.Remove(this.tsSealed);
            this.tools.Items.Remove(this.tsEditKeywords);
            this.tools.Items.Remove(this.tsCreateFamily);

            //Program and setup a popup of container list
            this.sizablePccContainers                 = new Syncfusion.Windows.Forms.Tools.SizablePopupControlContainer(this.containerTree);
            // The container-list popup is built in code around containerTree. The tree and the
            // popup share a 200 by 300 size, and FitToChildControlSize keeps the popup sized to
            // the tree. The popup starts hidden with no close button, and its four events go to
            // the pccContainers handlers.
            this.sizablePccContainers.Location  = new System.Drawing.Point(486, 91);
            this.sizablePccContainers.Name      = "sizablePccContainers";
            this.sizablePccContainers.Size      = new System.Drawing.Size(200, 300);
            this.containerTree.Size             = new System.Drawing.Size(200, 300);
            this.sizablePccContainers.TabIndex  = 12;
            this.sizablePccContainers.Visible   = false;
            this.sizablePccContainers.ShowCloseButton     = false;
            this.sizablePccContainers.FitToChildControlSize = true;
            this.sizablePccContainers.BeforeCloseUp += new System.ComponentModel.CancelEventHandler(pccContainers_BeforeCloseUp);
            this.sizablePccContainers.Popup         += new System.EventHandler(pccContainers_Popup);            
            this.sizablePccContainers.BeforePopup   += new CancelEventHandler(pccContainers_BeforePopup);
            this.sizablePccContainers.CloseUp       += new PopupClosedEventHandler(pccContainers_CloseUp);
            this.sizablePccContainers.Controls.Add(this.containerTree);


            // Set Style
            this.sandDM.Renderer                = ZalrafenStyle.DockingRenderer;
            // The document background and shared colours come from ZalrafenStyle. The tree
            // editor's fast-property request handler is also attached here.
            this.BackColor                      = ZalrafenStyle.DocumentBackground;

            this.treeEdit.BackColor             = ZalrafenStyle.DocumentBackground;
            this.treeEdit.FastPropertyEditorOpenRequest += new ComponentContextEventHandler(this.treeEdit_FastPropertyEditorOpenRequest);
            this.contentEdit.BackColor          = ZalrafenStyle.DocumentBackground;

            this.pccToolbox.BackColor           = ZalrafenStyle.ToolboxBackground;
            this.pccToolbox2.BackColor          = ZalrafenStyle.ToolboxBackground;

            this.shortCutTree.BackColor         = ZalrafenStyle.ToolboxBackground;            
            this.shortCutTree.ForeColor         = ZalrafenStyle.DefaultForeColor;
            this.treeEdit.ForeColor             = ZalrafenStyle.DefaultForeColor;
            this.contentEdit.ForeColor          = ZalrafenStyle.DefaultForeColor;

            // Without professional features, the runtime-archive export stays visible but
            // disabled, with the ONLY_PRO text as its tooltip.
            if (!Zalrafen.License.LicInfo.ProfessionalFeatures) {
                this.miFileExportRuntimeArchive.Visible      = true;
                this.miFileExportRuntimeArchive.Enabled      = false;
                this.miFileExportRuntimeArchive.ToolTipText  = Mainform.ONLY_PRO;
            }


            // Create the Undo Buffer
            this.undoBuffer = new UndoBuffer(10);

            // Each editor reports performed and reverted actions through its own handler pair.
            // UpdateUndo then brings the undo controls in line with the newly created buffer.
            this.treeEdit.PerformingAction    += new PerformingActionHandler(this.treeEdit_PerformingAction);
            this.treeEdit.RevertAction        += new PerformingActionHandler(this.treeEdit_RevertAction);
            this.contentEdit.PerformingAction += new PerformingActionHandler(this.contentEdit_PerformingAction);
            this.contentEdit.RevertAction     += new PerformingActionHandler(this.contentEdit_RevertAction);
            this.UpdateUndo();
            
            // This is a static event, so it keeps a reference to this form until Dispose removes
            // the handler; Dispose does that before any other teardown.
            VDesigner.EditorService += new EditorServiceHandler(this.VDesigner_EditorService);
        }

        /// <summary>
        /// Shows a compact property editor for a single IVComponent in a popup at the mouse
        /// pointer; any other item is ignored. The popup is sized from Measure plus twice
        /// ScrollPadding and two pixels on each axis, with 20 more pixels of height. For example, a
        /// 300 by 200 measure with ScrollPadding 5 gives a 312 by 232 popup.
        /// </summary>
        private void treeEdit_FastPropertyEditorOpenRequest(object sender, object item) {            
            if (!(item is Zalrafen.Kernel.CModel.IVComponent)) {
                return;
            }
            
            this.propertyEditor1.WithLabels = false;
            this.propertyEditor1.WithCategories = true;
            this.propertyEditor1.SetSelectedObjects(new object[] { item }, true);

            Rectangle max = this.propertyEditor1.Measure();
            Size tmpSz = max.Size;
            tmpSz.Width  += (2 * this.propertyEditor1.ScrollPadding) + 2;
            tmpSz.Height += (2 * this.propertyEditor1.ScrollPadding) + 2 + 20;
            this.propertyEditor1.BackColor = Zalrafen.Kernel.ZalrafenStyle.ToolWindowBackground;
            // PanPosition is reset so the editor opens at its origin even if a previous popup was
            // panned.
            this.propertyEditor1.PanPosition = Point.Empty;
            this.pccFastPropEdit.Size = tmpSz;
            this.pccFastPropEdit.BorderStyle = BorderStyle.FixedSingle;
            this.pccFastPropEdit.ShowPopup(Control.MousePosition);
        }
        
        /// <summary>
        /// Reacts only to FastAnimateSpecial for the exact container shown in the tree editor,
        /// compared by reference. It then re-syncs whichever editor was last in use; any other
        /// Editor value does nothing. It returns at once after disposal has begun, because the
        /// editors are being torn down.
        /// </summary>
        private void VDesigner_EditorService(object sender, EditorServiceType type, object obj) {
            if (disposed) {
                return;
            }
            if (obj != null && obj == this.treeEdit.Container &&
                type == EditorServiceType.FastAnimateSpecial) {
                switch (this.prevEditor) {
                    case Editor.Tree:
                        this.SelectTreeSelection();
                        break;
                    case Editor.Content:
                        this.contentEdit.UpdateFromSourceSelection();
                        break;
                }
            }
        }

        /// <summary>
        /// The flag is set before any teardown, so a repeated or re-entrant call returns
        /// immediately and base.Dispose is reached only once.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (this.disposed) { return; }
            this.disposed = true;

            if (disposing) {
                // A new delegate for the same target and method removes the existing subscription,
                // because delegate removal matches on target and method.
                VDesigner.EditorService -= new EditorServiceHandler(this.VDesigner_EditorService);

                // ToolStripItem.Dispose removes the item from its owner's Items, so the item at
                // index 0 changes on each pass and the loop ends when the strip is empty.
                while (this.shortcuts.Items.Count > 0) {
                    this.shortcuts.Items[0].Dispose();
                }
                this.shortcuts.Items.Clear();

                // Expects scene to be assigned, since these handlers were attached to it.
                // Detaching them stops the scene from calling back into a form that is going away.
                scene.NeedSaveChanged -= new EventHandler(this.scene_NeedSaveChanged);
                scene.Components.CollectionModified -= new EventHandler(this.Components_CollectionModified);

                // The containers are detached before the editors are disposed, so neither editor
                // holds the scene's containers during its own teardown.
                this.treeEdit.Container    = null;
                this.contentEdit.Container = null;

                this.treeEdit.Dispose();
                this.contentEdit.Dispose();

                savedSelections.Clear();

                // The scene is returned to the project manager while the reference is still set.
                // Nulling it first would pass null instead.
                Global.ProjectManager.UnuseScene(scene);

                scene    = null;
                sceneDT  = null;

                undoBuffer.Clear();
                undoBuffer = null;

                // The selection, container and link references are dropped so the form no longer
                // holds objects from the released scene.
                currentSelection      = null;
                currentContainer      = null;
                currentSelectedLinks  = null;

                this.shortCutTree.Nodes.Clear();
                
                this.selectedShortCutNode = null;
                
                // An exception from disposing the designer components is shown in a message box
                // rather than rethrown, so base.Dispose below still runs.
                if (components != null) { 
                    try {
                        components.Dispose();
                    }
                    catch (Exception ex) {
                        MessageBox.Show(ex.ToString());
                    }
                }
            }
            base.Dispose(disposing);
        }
    }
}
