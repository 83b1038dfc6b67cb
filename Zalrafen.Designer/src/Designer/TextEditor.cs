/*
 * Hosts three text editors in one panel and shows only the one that fits the text type handed to
 * SelectText: a plain TextBox for single- and multi-line text, a syntax editor with an XML lexer,
 * and a syntax editor for C#. Edited text goes back to the caller through changedHandler. With
 * liveUpdate this happens on every text change; otherwise it happens once in EndEdit, which runs
 * when the active editor loses focus or before another text is selected. The noEvents flag mutes
 * the handler while SelectText loads text into the controls. Edit-menu commands dispatch on Mode
 * to the visible editor and then refresh the designer's edit menu.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;

using Zalrafen.Designer.Shared;

using System.Runtime.Serialization;

using QWhale.Common;
using QWhale.Syntax;
using QWhale.Syntax.Lexer;

using QWhale.Syntax.Parsers;

using QWhale.Editor;
using QWhale.Editor.TextSource;
using QWhale.Editor.UI.Dialogs;

namespace Zalrafen.Designer {
    public class TextEditor : UserControl, ITextEditor,
        IEditMenuWindowWithFind, IEditMenuWindow {

        /// <summary>
        /// Starts at a value other than VTextType.None, so the first SelectText(None, ...) call
        /// gets past the early return and runs the None branch that hides every editor.
        /// </summary>
        VTextType textType = (VTextType)(-1);
        /// <summary>
        /// When true, each TextChanged of the active editor raises changedHandler; when false, only
        /// EndEdit does.
        /// </summary>
        bool liveUpdate = false;

        /// <summary>
        /// Text loaded into whichever editor Enable* turns on; SelectText never leaves it null for
        /// a non-None type.
        /// </summary>
        string initialText = null;
        System.EventHandler changedHandler = null;
        object owner = null;

        public TextEditor() {
            InitializeComponent();
            // The editors are placed side by side in the designer layout, so each is docked to
            // fill the panel; only the visible one shows.
            this.tbMS.Dock = DockStyle.Fill;

            this.tbMS_panel.Dock = DockStyle.Fill;
            this.xmlEdit.Dock = DockStyle.Fill;
            this.csEdit.Dock = DockStyle.Fill;
            
            // Fonts are rebuilt whenever the designer configuration changes, so the TextBox
            // follows the configured font.
            VDesigner.ConfigChanged += new EventHandler(VDesigner_ConfigChanged);
            SetupFont();
        }

        void VDesigner_ConfigChanged(object sender, EventArgs e) {
            SetupFont();
        }
        /// <summary>
        /// The large font is the configured font at twice its size, e.g. 10pt becomes 20pt with the
        /// same family and style. When Config is null both fonts stay unset and SetFont is not
        /// called.
        /// </summary>
        private void SetupFont() {
            if (VDesigner.Config != null) {
                textFontSmall = VDesigner.Config.TextEdit.GetTextEditFont();
                textFontLarge = new Font(textFontSmall.FontFamily, textFontSmall.Size * 2, textFontSmall.Style);
                SetFont();
            }
        }
        /// <summary>
        /// Only tbMS gets the chosen font; the XML and C# editors keep their own, which is why
        /// their Enable methods disable the Large Font button.
        /// </summary>
        private void SetFont() {
            if (largeFont) {
                tbMS.Font = textFontLarge;
                tsLargeFont.Checked = true;
            } else {
                tbMS.Font = textFontSmall;
                tsLargeFont.Checked = false;
            }
        }

        protected override void OnLoad(EventArgs e) {
            base.OnLoad(e);
        }

        TMode tMode = TMode.None;
        /// <summary>
        /// Switching to None disables and unchecks both toolbar buttons; the other modes leave the
        /// buttons to EnableMS, EnableXML or EnableCS.
        /// </summary>
        private TMode Mode {
            get { return tMode; } set { tMode = value; if (tMode == TMode.None) { tsLargeFont.Enabled = false; tsLargeFont.Checked = false; tsWordWrap.Enabled = false; tsWordWrap.Checked = false; } }
        }

        protected override void Dispose(bool disposing) {
            base.Dispose(disposing);
        }

        #region Component Designer generated code
        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private System.Windows.Forms.TextBox tbMS;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Panel mainPanel;
        private QWhale.Editor.SyntaxEdit xmlEdit;
        private System.ComponentModel.IContainer components;
        QWhale.Syntax.XmlParser xmlParser;
        QWhale.Editor.SyntaxEdit csEdit;
        QWhale.Syntax.Parsers.CsParser csParser;
        private System.Windows.Forms.Panel tbMS_panel;
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TextEditor));
            this.tbMS = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.mainPanel = new System.Windows.Forms.Panel();
            this.csEdit = new QWhale.Editor.SyntaxEdit(this.components);
            this.csParser = new QWhale.Syntax.Parsers.CsParser();
            this.tbMS_panel = new System.Windows.Forms.Panel();
            this.xmlEdit = new QWhale.Editor.SyntaxEdit(this.components);
            this.xmlParser = new QWhale.Syntax.XmlParser();
            this.toolStrip1 = new System.Windows.Forms.ToolStrip();
            this.tsLargeFont = new System.Windows.Forms.ToolStripButton();
            this.tsWordWrap = new System.Windows.Forms.ToolStripButton();
            this.mainPanel.SuspendLayout();
            this.toolStrip1.SuspendLayout();
            this.SuspendLayout();
            // tbMS
            this.tbMS.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.tbMS.Font = new System.Drawing.Font("Courier New", 10F);
            this.tbMS.Location = new System.Drawing.Point(63, 12);
            this.tbMS.Multiline = true;
            this.tbMS.Name = "tbMS";
            this.tbMS.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.tbMS.Size = new System.Drawing.Size(247, 48);
            this.tbMS.TabIndex = 1;
            this.tbMS.Text = "editor (custom font)";
            this.tbMS.WordWrap = false;
            this.tbMS.TextChanged += new System.EventHandler(this.tbMS_TextChanged);
            this.tbMS.KeyDown += new System.Windows.Forms.KeyEventHandler(this.tbMS_KeyDown);
            this.tbMS.Leave += new System.EventHandler(this.tbMS_Leave);
            // label1
            this.label1.BackColor = System.Drawing.SystemColors.Control;
            this.label1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.label1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.label1.Location = new System.Drawing.Point(0, 0);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(957, 376);
            this.label1.TabIndex = 2;
            this.label1.Text = "No Text selected in Property Editor";
            this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // mainPanel
            this.mainPanel.Controls.Add(this.csEdit);
            this.mainPanel.Controls.Add(this.tbMS);
            this.mainPanel.Controls.Add(this.tbMS_panel);
            this.mainPanel.Controls.Add(this.xmlEdit);
            this.mainPanel.Controls.Add(this.label1);
            this.mainPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.mainPanel.Location = new System.Drawing.Point(24, 0);
            this.mainPanel.Name = "mainPanel";
            this.mainPanel.Size = new System.Drawing.Size(957, 376);
            this.mainPanel.TabIndex = 3;
            // csEdit
            this.csEdit.BackColor = System.Drawing.SystemColors.Window;
            this.csEdit.BorderStyle = QWhale.Common.EditBorderStyle.None;
            this.csEdit.Cursor = System.Windows.Forms.Cursors.IBeam;
            this.csEdit.Font = new System.Drawing.Font("Courier New", 10F);
            this.csEdit.Gutter.Visible = false;
            this.csEdit.Location = new System.Drawing.Point(578, 12);
            this.csEdit.Name = "csEdit";
            this.csEdit.Size = new System.Drawing.Size(256, 94);
            this.csEdit.SyntaxPaint.SyntaxErrorsHints = false;
            this.csEdit.TabIndex = 5;
            this.csEdit.Text = "C# Expressions (no Lexer)";
            this.csEdit.SelectionChanged += new System.EventHandler(this.csEdit_SelectionChanged);
            this.csEdit.Leave += new System.EventHandler(this.csEdit_Leave);
            this.csEdit.TextChanged += new System.EventHandler(this.csEdit_TextChanged);
            this.csParser.DefaultState = 0;
            this.csParser.Options = QWhale.Syntax.SyntaxOptions.LexerOptimizeBuffering;
            this.csParser.XmlScheme = "QWhale_CsParser";
            // tbMS_panel
            this.tbMS_panel.BackColor = System.Drawing.SystemColors.Window;
            this.tbMS_panel.Location = new System.Drawing.Point(63, 66);
            this.tbMS_panel.Name = "tbMS_panel";
            this.tbMS_panel.Size = new System.Drawing.Size(247, 40);
            this.tbMS_panel.TabIndex = 4;
            // xmlEdit
            this.xmlEdit.BackColor = System.Drawing.SystemColors.Window;
            this.xmlEdit.BorderStyle = QWhale.Common.EditBorderStyle.None;
            this.xmlEdit.Cursor = System.Windows.Forms.Cursors.IBeam;
            this.xmlEdit.Font = new System.Drawing.Font("Courier New", 10F);
            this.xmlEdit.Gutter.Visible = false;
            this.xmlEdit.Lexer = this.xmlParser;
            this.xmlEdit.Location = new System.Drawing.Point(316, 12);
            this.xmlEdit.Name = "xmlEdit";
            this.xmlEdit.Size = new System.Drawing.Size(256, 94);
            this.xmlEdit.SyntaxPaint.SyntaxErrorsHints = false;
            this.xmlEdit.TabIndex = 3;
            this.xmlEdit.Text = "XML (XmlParser)";
            this.xmlEdit.SelectionChanged += new System.EventHandler(this.xmlEdit_SelectionChanged);
            this.xmlEdit.Leave += new System.EventHandler(this.xmlEdit_Leave);
            this.xmlEdit.TextChanged += new System.EventHandler(this.xmlEdit_TextChanged);
            this.xmlParser.DefaultState = 0;
            this.xmlParser.Options = QWhale.Syntax.SyntaxOptions.HighlightErrors;
            this.xmlParser.XmlScheme = "QWhale_Xml";
            // toolStrip1
            this.toolStrip1.Dock = System.Windows.Forms.DockStyle.Left;
            this.toolStrip1.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this.toolStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsLargeFont,
            this.tsWordWrap});
            this.toolStrip1.LayoutStyle = System.Windows.Forms.ToolStripLayoutStyle.VerticalStackWithOverflow;
            this.toolStrip1.Location = new System.Drawing.Point(0, 0);
            this.toolStrip1.Name = "toolStrip1";
            this.toolStrip1.Size = new System.Drawing.Size(24, 376);
            this.toolStrip1.TabIndex = 4;
            this.toolStrip1.Text = "toolStrip1";
            // tsLargeFont
            this.tsLargeFont.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsLargeFont.Image = ((System.Drawing.Image)(resources.GetObject("tsLargeFont.Image")));
            this.tsLargeFont.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsLargeFont.Name = "tsLargeFont";
            this.tsLargeFont.Size = new System.Drawing.Size(21, 20);
            this.tsLargeFont.Text = "Large Font";
            this.tsLargeFont.Click += new System.EventHandler(this.tsLargeFont_Click);
            // tsWordWrap
            this.tsWordWrap.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsWordWrap.Image = ((System.Drawing.Image)(resources.GetObject("tsWordWrap.Image")));
            this.tsWordWrap.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsWordWrap.Name = "tsWordWrap";
            this.tsWordWrap.Size = new System.Drawing.Size(21, 20);
            this.tsWordWrap.Text = "Word Wrap";
            this.tsWordWrap.Click += new System.EventHandler(this.tsWordWrap_Click);
            // TextEditor
            this.Controls.Add(this.mainPanel);
            this.Controls.Add(this.toolStrip1);
            this.Name = "TextEditor";
            this.Size = new System.Drawing.Size(981, 376);
            this.mainPanel.ResumeLayout(false);
            this.mainPanel.PerformLayout();
            this.toolStrip1.ResumeLayout(false);
            this.toolStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

        class EditControlStatus : IVSerializable {
            void IVSerializable.Serialize(ISerializer serializer, StreamingContext context) {
                throw new InvalidOperationException();
            }

            void IVSerializable.Deserialize(IDeserializer deserializer, StreamingContext context) {
                deserializer.ReadVersion(1);
                // C# evaluates arguments left to right, so the first Int32 read is X and the
                // second is Y.
                Point cur = new Point(deserializer.ReadInt32(), deserializer.ReadInt32());

                int[] sel = (int[])(deserializer.ReadObject());
            }
        }

        #region TextEditor
        /// <summary>
        /// True when any of the three editors has focus, whichever one is visible.
        /// </summary>
        public bool IsFocused {
            get {
                if (tbMS != null && tbMS.Focused)
                    return true;
                if (xmlEdit != null && xmlEdit.Focused)
                    return true;
                if (csEdit != null && csEdit.Focused)
                    return true;
                return false;
            }
        }

        /// <summary>
        /// Which editor is active; MS covers the TextBox in both its single-line and multi-line
        /// forms.
        /// </summary>
        enum TMode { None, MS, XML, CS }

        /// <summary>
        /// The handler is cleared before SelectText, so the EndEdit inside it has no one to report
        /// to and a non-live edit is dropped instead of committed.
        /// </summary>
        public void Cancel() {
            changedHandler = null;

            SelectText(VTextType.None, null, null, false, null, null, rtl, false);
        }
        /// <summary>
        /// Unlike Cancel, the handler is kept, so the EndEdit inside SelectText still reports a
        /// pending non-live edit before the editor is cleared.
        /// </summary>
        public void UnselectText() {
            SelectText(VTextType.None, null, null, false, null, null, rtl, false);
      
        }
       

        /// <summary>
        /// Enabling loads initialText, applies the right-to-left flag and the configured IME mode,
        /// and shows the backing panel with the TextBox. The toolbar then reflects the current
        /// largeFont and wrap state. Disabling empties the text and resets right-to-left.
        /// </summary>
        private void EnableMS(bool enabled) {
            if (enabled) {
                tbMS.Enabled = true;
                tbMS.Text = initialText;
                tbMS.ScrollBars = ScrollBars.Both;
                tbMS.RightToLeft = rtl ? RightToLeft.Yes : RightToLeft.No;
                tbMS.Visible = true;
                tbMS_panel.Visible = true;
                tbMS.ImeMode = VDesigner.Config.TextEdit.TextEditImeMode;

                tsLargeFont.Enabled = true;
                tsLargeFont.Checked = largeFont;
                tsWordWrap.Enabled = true;
                tsWordWrap.Checked = tbMS.WordWrap;
            } else {
                tbMS.Enabled = false;
                tbMS.Text = "";
                tbMS.ScrollBars = ScrollBars.None;
                tbMS.RightToLeft = RightToLeft.No;
                tbMS.Visible = false;
                tbMS_panel.Visible = false;
            }
        }
        /// <summary>
        /// Large Font is disabled because SetFont only touches tbMS. The wrap button reads
        /// tbMS.WordWrap, which tsWordWrap_Click copies to all three editors.
        /// </summary>
        private void EnableXML(bool enabled) {
            if (enabled) {
                xmlEdit.Enabled = true;
                xmlEdit.Text = initialText;
                xmlEdit.RightToLeft = rtl ? RightToLeft.Yes : RightToLeft.No;

                xmlEdit.Visible = true;

                tsLargeFont.Enabled = false;
                tsLargeFont.Checked = false;
                tsWordWrap.Enabled = true;
                tsWordWrap.Checked = tbMS.WordWrap;

                
            } else {
                xmlEdit.Enabled = false;
                xmlEdit.Text = "";
                xmlEdit.RightToLeft = RightToLeft.No;
                xmlEdit.Visible = false;
            }
        }
        private void EnableCS(bool enabled) {
            if (enabled) {
                csEdit.Enabled = true;
                csEdit.Text = initialText;
                csEdit.RightToLeft = rtl ? RightToLeft.Yes : RightToLeft.No;

                csEdit.Visible = true;

                tsLargeFont.Enabled = false;
                tsLargeFont.Checked = false;
                tsWordWrap.Enabled = true;
                tsWordWrap.Checked = tbMS.WordWrap;
            } else {
                csEdit.Enabled = false;
                csEdit.Text = "";
                csEdit.RightToLeft = RightToLeft.No;
                csEdit.Visible = false;
            }
        }
        
        
        /// <summary>
        /// Entry point for switching the edited text. EndEdit runs first, while textType,
        /// liveUpdate and changedHandler still describe the previous text, so a pending non-live
        /// edit is reported to the old handler and not the new one.
        /// </summary>
        public void SelectText(VTextType textType, EventHandler changedHandler, string text, bool liveUpdate, object owner, Font font, bool rtl, bool setFocus) {
            EndEdit();

            this.rtl = rtl;
            this.owner = owner;

            // Nothing to tear down when going from None to None, but rtl and owner are still
            // updated above.
            if (textType == VTextType.None && this.textType == VTextType.None) return;

            // Setting Text inside the Enable methods raises TextChanged. Without this flag, a
            // live-update selection would call the new handler with the text it just supplied.
            noEvents = true;

            try {
                switch (textType) {
                    // Any unrecognized type is treated like None: state is cleared and all editors
                    // are hidden.
                    case VTextType.None:
                    default:
                        this.textType = VTextType.None;
                        this.initialText = "";
                        this.liveUpdate = false;
                        this.changedHandler = null;
                        Mode = TMode.None;
                        EnableMS(false);
                        EnableXML(false);
                        EnableCS(false);
                        break;
                    case VTextType.SingleLine:
                        this.textType = textType;
                        this.initialText = text == null ? "" : text;
                        this.liveUpdate = liveUpdate;
                        this.changedHandler = changedHandler;
                        Mode = TMode.MS;
                        EnableMS(true);
                        EnableXML(false);
                        EnableCS(false);
                        // SingleLine and MultiLine differ only in this Multiline flag on the
                        // shared TextBox.
                        tbMS.Multiline = false;

                        if (setFocus) {
                            tbMS.Focus();
                        }

                        break;
                    case VTextType.MultiLine:
                        this.textType = textType;
                        this.initialText = text == null ? "" : text;
                        this.liveUpdate = liveUpdate;
                        this.changedHandler = changedHandler;
                        Mode = TMode.MS;
                        EnableMS(true);
                        EnableXML(false);
                        EnableCS(false);
                        tbMS.Multiline = true;

                        if (setFocus) {
                            tbMS.Focus();
                        }

                        break;
                    case VTextType.Xml:
                        this.textType = textType;
                        this.initialText = text == null ? "" : text;
                        this.liveUpdate = liveUpdate;
                        this.changedHandler = changedHandler;
                        Mode = TMode.XML;
                        EnableMS(false);
                        EnableXML(true);
                        EnableCS(false);

                        if (setFocus) {
                            xmlEdit.Focus();
                        }

                        break;
                    case VTextType.CS:
                        this.textType = textType;
                        this.initialText = text == null ? "" : text;
                        this.liveUpdate = liveUpdate;
                        this.changedHandler = changedHandler;
                        Mode = TMode.CS;
                        EnableMS(false);
                        EnableXML(false);
                        EnableCS(true);

                        if (setFocus) {
                            csEdit.Focus();
                        }

                        break;
                }


            } finally {
                // Reset in finally, so an exception while loading text cannot leave the handler
                // muted for good.
                noEvents = false;
            }
        }

        /// <summary>
        /// Returns the visible editor's text, or null when nothing is selected. Handlers receive no
        /// text in their arguments, so they read it through this method.
        /// </summary>
        public string GetText() {
            if (textType != VTextType.None) {
                switch (Mode) {
                    case TMode.MS:
                        return tbMS.Text;
                    case TMode.XML:
                        return xmlEdit.Text;
                    case TMode.CS:
                        return csEdit.Text;
                }
            }
            return null;
        }
        /// <summary>
        /// Live edits were already reported on each change, so only non-live edits are reported
        /// here. This runs on each Leave and again at the next SelectText, so a non-live edit is
        /// reported each of those times. Search and go-to-line dialogs of both syntax editors are
        /// closed so they do not stay open past the current selection.
        /// </summary>
        private void EndEdit() {
            if (textType != VTextType.None && !liveUpdate) {
                OnChanged();
            }

            xmlEdit.SearchDialog.Close();
            xmlEdit.GotoLineDialog.Hide();
            csEdit.SearchDialog.Close();
            csEdit.GotoLineDialog.Hide();
        }

        /// <summary>
        /// The handler receives this control as sender and null event arguments.
        /// </summary>
        private void OnChanged() {
            if (noEvents) return;

            if (changedHandler != null) {
                changedHandler(this, null);
            }
        }
        #endregion

        private ToolStrip toolStrip1;
        private ToolStripButton tsLargeFont;
        private ToolStripButton tsWordWrap;
        /// <summary>
        /// Kept across selections, so returning to a TextBox text restores the last choice.
        /// </summary>
        bool largeFont = false;

        private Font textFontSmall;
        private Font textFontLarge;

        private void tsLargeFont_Click(object sender, EventArgs e) {
            largeFont = !largeFont;
            SetFont();
        }

        /// <summary>
        /// tbMS.WordWrap holds the single wrap state. It is copied to both syntax editors, so
        /// switching modes keeps the same setting.
        /// </summary>
        private void tsWordWrap_Click(object sender, EventArgs e) {
            tbMS.WordWrap = !tbMS.WordWrap;
            tsWordWrap.Checked = tbMS.WordWrap;
            xmlEdit.WordWrap = tbMS.WordWrap;
            csEdit.WordWrap = tbMS.WordWrap;
        }

        #region IEditMenuWindowWithFind Members

        /// <summary>
        /// Search exists only in the syntax editors; in MS mode Find, Replace and FindNext do
        /// nothing.
        /// </summary>
        void IEditMenuWindowWithFind.Find() {
            if (Mode == TMode.XML){
                xmlEdit.DisplaySearchDialog();
            }
            if (Mode == TMode.CS) {
                csEdit.DisplaySearchDialog();
            }
        }

        void IEditMenuWindowWithFind.Replace() {
            if (Mode == TMode.XML){
                xmlEdit.DisplayReplaceDialog();

            }
            if (Mode == TMode.CS) {
                csEdit.DisplayReplaceDialog();
            }           
        }

        void IEditMenuWindowWithFind.FindNext() {
            if (Mode == TMode.XML){
                xmlEdit.FindNext();
            }
            if (Mode == TMode.CS) {
                csEdit.FindNext();
            }
        }

        #endregion

        #region IEditMenuWindow Members

        bool IEditMenuWindow.CanUndo {
            get {
                if (Mode == TMode.XML) {
                    return xmlEdit.Source.CanUndo();
                }
                if (Mode == TMode.CS) {
                    return csEdit.Source.CanUndo();
                }
                if (Mode == TMode.MS) {
                    return tbMS.CanUndo;
                }
                return false;
            }
        }

        /// <summary>
        /// The edit menu is refreshed after each command so its Can* states are read again.
        /// </summary>
        void IEditMenuWindow.Undo() {
            if (Mode == TMode.XML){
                xmlEdit.Source.Undo();
            }
            if (Mode == TMode.CS) {
                csEdit.Source.Undo();
            }
            if (Mode == TMode.MS){
                tbMS.Undo();
            }
            VDesigner.ZalrafenDesigner.UpdateEditMenu(this);
        }

        /// <summary>
        /// TextBox offers a single undo level with no separate redo, so MS mode reports false.
        /// </summary>
        bool IEditMenuWindow.CanRedo {
            get {
                if (Mode == TMode.XML) {
                    return xmlEdit.Source.CanRedo();
                }
                if (Mode == TMode.CS) {
                    return csEdit.Source.CanRedo();
                }
                if (Mode == TMode.MS) {
                    return false;
                }
                return false;
            }
        }

        void IEditMenuWindow.Redo() {
            if (Mode == TMode.XML){
                xmlEdit.Source.Redo();
            }
            if (Mode == TMode.CS) {
                csEdit.Source.Redo();
            }
            VDesigner.ZalrafenDesigner.UpdateEditMenu(this);
        }
        /// <summary>
        /// MS mode reports true without checking for a selection; TextBox.Cut and Copy with nothing
        /// selected leave the clipboard alone.
        /// </summary>
        bool IEditMenuWindow.CanCut {
            get {
                if (Mode == TMode.XML) {
                    return xmlEdit.Selection.CanCut();
                }
                if (Mode == TMode.CS) {
                    return csEdit.Selection.CanCut();
                }
                if (Mode == TMode.MS) {
                    return true;
                }
                return false;
            }
        }

        bool IEditMenuWindow.CanCopy {
            get {
                if (Mode == TMode.XML) {
                    return xmlEdit.Selection.CanCopy();
                }
                if (Mode == TMode.CS) {
                    return csEdit.Selection.CanCopy();
                }
                if (Mode == TMode.MS) {
                    return true;
                }
                return false;
            }
        }

        bool IEditMenuWindow.CanPaste {
            get {
                if (Mode == TMode.XML) {
                    return xmlEdit.Selection.CanPaste();
                }
                if (Mode == TMode.CS) {
                    return csEdit.Selection.CanPaste();
                }
                if (Mode == TMode.MS) {
                    return true;
                }
                return false;
            }
        }

        bool IEditMenuWindow.CanDelete {
            get { 
                return false;
            }
        }

        void IEditMenuWindow.Cut() {
            if (Mode == TMode.XML){
                xmlEdit.Selection.Cut();
            }
            if (Mode == TMode.CS) {
                csEdit.Selection.Cut();
            } 
            if (Mode == TMode.MS){
                tbMS.Cut();
            }
            VDesigner.ZalrafenDesigner.UpdateEditMenu(this);
        }

        void IEditMenuWindow.Copy() {
            if (Mode == TMode.XML){
                xmlEdit.Selection.Copy();
            }
            if (Mode == TMode.CS) {
                csEdit.Selection.Copy();
            } 
            if (Mode == TMode.MS){
                tbMS.Copy();
            }
            VDesigner.ZalrafenDesigner.UpdateEditMenu(this);
        }

        void IEditMenuWindow.Paste() {
            if (Mode == TMode.XML){
                xmlEdit.Selection.Paste();
            }
            if (Mode == TMode.CS) {
                csEdit.Selection.Paste();
            } 
            if (Mode == TMode.MS){
                tbMS.Paste();
            }
            VDesigner.ZalrafenDesigner.UpdateEditMenu(this);
        }

        void IEditMenuWindow.Delete() {
        }

        #endregion

        /// <summary>
        /// Each editor's events act only while its own mode is active, so hidden editors cannot
        /// refresh the menu or commit edits.
        /// </summary>
        private void xmlEdit_SelectionChanged(object sender, EventArgs e) {
            if (Mode == TMode.XML){
                VDesigner.ZalrafenDesigner.UpdateEditMenu(this);
            }
        }
        private void xmlEdit_Leave(object sender, EventArgs e) {
            if (Mode == TMode.XML) {
                EndEdit();
            }
        }
        /// <summary>
        /// Also raised by SelectText loading text, where noEvents stops OnChanged.
        /// </summary>
        private void xmlEdit_TextChanged(object sender, EventArgs e) {
            if (Mode == TMode.XML) {
                if (liveUpdate) {
                    OnChanged();
                }
            }
        }

        /// <summary>
        /// TextBox raises no selection event here, so the edit menu is refreshed on each key press.
        /// </summary>
        private void tbMS_KeyDown(object sender, KeyEventArgs e) {
            if (Mode == TMode.MS) {
                VDesigner.ZalrafenDesigner.UpdateEditMenu(this);
            }
        }
        /// <summary>
        /// Leaving the TextBox commits a non-live edit through EndEdit.
        /// </summary>
        private void tbMS_Leave(object sender, EventArgs e) {
            if (Mode == TMode.MS) {
                EndEdit();
            }
        }
        private void tbMS_TextChanged(object sender, EventArgs e) {
            if (Mode == TMode.MS) {
                if (liveUpdate) {
                    OnChanged();
                }
            }
        }

        private void csEdit_SelectionChanged(object sender, EventArgs e) {
            if (Mode == TMode.CS) {
                VDesigner.ZalrafenDesigner.UpdateEditMenu(this);
            }
        }
        private void csEdit_Leave(object sender, EventArgs e) {
            if (Mode == TMode.CS) {
                EndEdit();
            }
        }
        private void csEdit_TextChanged(object sender, EventArgs e) {
            if (Mode == TMode.CS) {
                if (liveUpdate) {
                    OnChanged();
                }
            }
        }

        /// <summary>
        /// Set only for the duration of SelectText.
        /// </summary>
        bool noEvents = false;
        /// <summary>
        /// Right-to-left flag from the last SelectText, applied when an editor is enabled and
        /// reused by Cancel and UnselectText.
        /// </summary>
        bool rtl = false;


    }
}
