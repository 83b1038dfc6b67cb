using System;
using Zalrafen.Kernel.IO;
using Syncfusion.Windows.Forms;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using System.Drawing.Design;
namespace Zalrafen.Designer {
    public class FontSelector : System.Windows.Forms.UserControl {
        private System.Windows.Forms.Panel previewPanel;
        private System.Windows.Forms.GroupBox gbStyle;
        private System.Windows.Forms.RadioButton rbRegular;
        private System.Windows.Forms.RadioButton rbBold;
        private System.Windows.Forms.RadioButton rbItalic;
        private System.Windows.Forms.RadioButton rbBoldItalic;
        private System.Windows.Forms.Button btBrowse;
        private System.Windows.Forms.Button btCancel;
        private System.Windows.Forms.Button btOk;
        private FontListBox lbFonts;
        private bool updatingRB;
        private FontListBoxItem currentItem;
        private Font previewFont;
        private FontStyle previewStyle;
        private StringFormat previewFormat;
        private DialogResult dialogResult = DialogResult.None;
        private ZalrafenUri uriResult = null;
        private System.ComponentModel.Container components = null;
        public FontSelector() : this(null) {
        }
        public FontSelector(ZalrafenUri template) {
            InitializeComponent();
            if (template != null)
                SelectFromTemplate(template);
        }
        public DialogResult DialogResult {
            get {
                return dialogResult;
            }
        }
        public ZalrafenUri UriResult {
            get {
                return uriResult;
            }
        }
        public void UpdateProjectFonts() {
            lbFonts.UpdateProjectFonts();
        }
        public void NoProjectFonts() {
            lbFonts.RemoveProjectFonts();
        }
        public void SelectFromTemplate(ZalrafenUri template) {
            dialogResult = DialogResult.None;
            uriResult = null;
            if (template != null) {
                FontStyle style;
                foreach (FontListBoxItem item in lbFonts.Items)
                    if (item.Match(template, out style)) {
                        updatingRB = true;
                        rbRegular.Checked = style == FontStyle.Regular;
                        rbBold.Checked = style == FontStyle.Bold;
                        rbItalic.Checked = style == FontStyle.Italic;
                        rbBoldItalic.Checked = style == (FontStyle.Bold | FontStyle.Italic);
                        updatingRB = false;
                        lbFonts.SelectedItem = item;
                        return;
                    }
            }
            updatingRB = true;
            rbRegular.Checked = false;
            rbBold.Checked = false;
            rbItalic.Checked = false;
            rbBoldItalic.Checked = false;
            updatingRB = false;
            lbFonts.SelectedItem = null;
        }
        /// <summary>
        /// Die verwendeten Ressourcen bereinigen.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing && components != null) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        private EventHandler fontSelectorClosed;
        public event EventHandler FontSelectorClosed {
            add {
                lock(this) {
                    fontSelectorClosed = (EventHandler)System.Delegate.Combine(fontSelectorClosed, value);
                }
            }
            remove {
                lock(this) {
                    fontSelectorClosed = (EventHandler)System.Delegate.Remove(fontSelectorClosed, value);
                }
            }
        }
        /// <summary>
        /// Erforderliche Methode für die Designerunterstützung.
        /// Der Inhalt der Methode darf nicht mit dem Code-Editor geändert werden.
        /// </summary>
        private void InitializeComponent() {
            this.lbFonts = new FontListBox();
            this.previewPanel = new System.Windows.Forms.Panel();
            this.gbStyle = new System.Windows.Forms.GroupBox();
            this.rbBoldItalic = new System.Windows.Forms.RadioButton();
            this.rbItalic = new System.Windows.Forms.RadioButton();
            this.rbBold = new System.Windows.Forms.RadioButton();
            this.rbRegular = new System.Windows.Forms.RadioButton();
            this.btBrowse = new System.Windows.Forms.Button();
            this.btCancel = new System.Windows.Forms.Button();
            this.btOk = new System.Windows.Forms.Button();
            this.gbStyle.SuspendLayout();
            this.SuspendLayout();
            // 
            // lbFonts
            // 
            this.lbFonts.Location = new System.Drawing.Point(0, 0);
            this.lbFonts.Name = "lbFonts";
            this.lbFonts.Size = new System.Drawing.Size(216, 134);
            this.lbFonts.TabIndex = 1;
            this.lbFonts.SelectedIndexChanged += new System.EventHandler(this.lbFonts_SelectedIndexChanged);
            this.lbFonts.DoubleClick += new System.EventHandler(this.lbFonts_DoubleClick);
            // 
            // previewPanel
            // 
            this.previewPanel.BackColor = System.Drawing.Color.Black;
            this.previewPanel.ForeColor = System.Drawing.Color.White;
            this.previewPanel.Location = new System.Drawing.Point(0, 144);
            this.previewPanel.Name = "previewPanel";
            this.previewPanel.Size = new System.Drawing.Size(320, 48);
            this.previewPanel.TabIndex = 3;
            this.previewPanel.Paint += new System.Windows.Forms.PaintEventHandler(this.previewPanel_Paint);
            // 
            // gbStyle
            // 
            this.gbStyle.Controls.Add(this.rbBoldItalic);
            this.gbStyle.Controls.Add(this.rbItalic);
            this.gbStyle.Controls.Add(this.rbBold);
            this.gbStyle.Controls.Add(this.rbRegular);
            this.gbStyle.Location = new System.Drawing.Point(224, 8);
            this.gbStyle.Name = "gbStyle";
            this.gbStyle.Size = new System.Drawing.Size(96, 128);
            this.gbStyle.TabIndex = 2;
            this.gbStyle.TabStop = false;
            this.gbStyle.Text = "Style";
            // 
            // rbBoldItalic
            // 
            this.rbBoldItalic.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.rbBoldItalic.Location = new System.Drawing.Point(16, 96);
            this.rbBoldItalic.Name = "rbBoldItalic";
            this.rbBoldItalic.Size = new System.Drawing.Size(72, 24);
            this.rbBoldItalic.TabIndex = 3;
            this.rbBoldItalic.Text = "Bold Italic";
            this.rbBoldItalic.Click += new System.EventHandler(this.rbStyle_Click);
            // 
            // rbItalic
            // 
            this.rbItalic.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.rbItalic.Location = new System.Drawing.Point(16, 72);
            this.rbItalic.Name = "rbItalic";
            this.rbItalic.Size = new System.Drawing.Size(72, 24);
            this.rbItalic.TabIndex = 2;
            this.rbItalic.Text = "Italic";
            this.rbItalic.Click += new System.EventHandler(this.rbStyle_Click);
            // 
            // rbBold
            // 
            this.rbBold.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.rbBold.Location = new System.Drawing.Point(16, 48);
            this.rbBold.Name = "rbBold";
            this.rbBold.Size = new System.Drawing.Size(72, 24);
            this.rbBold.TabIndex = 1;
            this.rbBold.Text = "Bold";
            this.rbBold.Click += new System.EventHandler(this.rbStyle_Click);
            // 
            // rbRegular
            // 
            this.rbRegular.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.rbRegular.Location = new System.Drawing.Point(16, 24);
            this.rbRegular.Name = "rbRegular";
            this.rbRegular.Size = new System.Drawing.Size(72, 24);
            this.rbRegular.TabIndex = 0;
            this.rbRegular.Text = "Regular";
            this.rbRegular.Click += new System.EventHandler(this.rbStyle_Click);
            // 
            // btBrowse
            // 
            this.btBrowse.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btBrowse.Location = new System.Drawing.Point(240, 200);
            this.btBrowse.Name = "btBrowse";
            this.btBrowse.Size = new System.Drawing.Size(80, 23);
            this.btBrowse.TabIndex = 4;
            this.btBrowse.Text = "Browse";
            this.btBrowse.Click += new System.EventHandler(this.btBrowse_Click);
            // 
            // btCancel
            // 
            this.btCancel.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btCancel.Location = new System.Drawing.Point(152, 200);
            this.btCancel.Name = "btCancel";
            this.btCancel.Size = new System.Drawing.Size(80, 23);
            this.btCancel.TabIndex = 4;
            this.btCancel.Text = "Cancel";
            this.btCancel.Click += new System.EventHandler(this.btCancel_Click);
            // 
            // btOk
            // 
            this.btOk.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btOk.Location = new System.Drawing.Point(64, 200);
            this.btOk.Name = "btOk";
            this.btOk.Size = new System.Drawing.Size(80, 23);
            this.btOk.TabIndex = 4;
            this.btOk.Text = "Ok";
            this.btOk.Click += new System.EventHandler(this.btOk_Click);
            // 
            // FontSelector
            // 
            this.BackColor = System.Drawing.SystemColors.Window;
            this.Controls.Add(this.btBrowse);
            this.Controls.Add(this.gbStyle);
            this.Controls.Add(this.previewPanel);
            this.Controls.Add(this.lbFonts);
            this.Controls.Add(this.btCancel);
            this.Controls.Add(this.btOk);
            this.Name = "FontSelector";
            this.Size = new System.Drawing.Size(328, 232);
            this.gbStyle.ResumeLayout(false);
            this.ResumeLayout(false);
        }
        private void lbFonts_SelectedIndexChanged(object sender, System.EventArgs e) {
            FontListBoxItem item = lbFonts.SelectedItem as FontListBoxItem;
            if (item != null && item.Type != FontListBoxItemType.None) {
                switch (item.Type) {
                case FontListBoxItemType.System:
                    currentItem = item;
                    updatingRB = true;
                    rbRegular.Enabled = item.Regular;
                    rbBold.Enabled = item.Bold;
                    rbItalic.Enabled = item.Italic;
                    rbBoldItalic.Enabled = item.BoldItalic;
                    if (!rbRegular.Enabled && rbRegular.Checked)
                        FindFirstPossible(rbRegular);
                    if (!rbBold.Enabled && rbBold.Checked)
                        FindFirstPossible(rbBold);
                    if (!rbItalic.Enabled && rbItalic.Checked)
                        FindFirstPossible(rbItalic);
                    if (!rbBoldItalic.Enabled && rbBoldItalic.Checked)
                        FindFirstPossible(rbBoldItalic);
                    UpdateFont();
                    if (previewFont == null)
                        FindFirstPossible(null);
                    UpdateFont();
                    updatingRB = false;
                    break;
                case FontListBoxItemType.Project:
                    currentItem = item;
                    updatingRB = true;
                    rbRegular.Enabled = false;
                    rbBold.Enabled = false;
                    rbItalic.Enabled = false;
                    rbBoldItalic.Enabled = false;
                    UpdateFont();
                    updatingRB = false;
                    break;
                }
                return;
            }
            currentItem = null;
            UpdateFont();
            updatingRB = true;
            rbRegular.Enabled = false;
            rbBold.Enabled = false;
            rbItalic.Enabled = false;
            rbBoldItalic.Enabled = false;
            updatingRB = false;
        }
        private void UpdateFont() {
            FontStyle style = (FontStyle)255;
            if (currentItem != null) {
                switch (currentItem.Type) {
                case FontListBoxItemType.System:
                    if (rbRegular.Checked)
                        style = FontStyle.Regular;
                    else if (rbBold.Checked)
                        style = FontStyle.Bold;
                    else if (rbItalic.Checked)
                        style = FontStyle.Italic;
                    else if (rbBoldItalic.Checked)
                        style = FontStyle.Bold | FontStyle.Italic;
                    if (style == ((FontStyle)255)) {
                        previewFont = null;
                        previewStyle = FontStyle.Regular;
                    }
                    else {
                        previewFont = new Font(currentItem.Family, 24f, style, GraphicsUnit.Pixel);
                        previewStyle = style;
                    }
                    break;
                case FontListBoxItemType.Project:
                    ZalrafenUri uri = Global.ProjectManager.CurrentProjectFile.Config.Fonts.GetFont(currentItem.ProjectFontName);
                    if (uri != null && uri.IsSystemFont) {
                        string tag = uri.SystemFontFamilyName;
                        FontStyle tstyle = uri.SystemFontStyle;
                        previewFont = new Font(tag, 24f, tstyle, GraphicsUnit.Pixel);
                        previewStyle = tstyle;
                        rbRegular.Checked = tstyle == FontStyle.Regular;
                        rbBold.Checked = tstyle == FontStyle.Bold;
                        rbItalic.Checked = tstyle == FontStyle.Italic;
                        rbBoldItalic.Checked = tstyle == (FontStyle.Bold | FontStyle.Italic);
                    }
                    else
                        previewFont = null;
                    break;
                }
                previewPanel.Invalidate();
                btOk.Enabled = previewFont != null;
                return;
            }
            btOk.Enabled = false;
            previewStyle = FontStyle.Regular;
        }
        private void FindFirstPossible(RadioButton rb) {
            if (rb != null)
                rb.Checked = false;
            if (rbRegular.Enabled) {
                rbRegular.Checked = true;
                return;
            }
            if (rbBold.Enabled) {
                rbBold.Checked = true;
                return;
            }
            if (rbItalic.Enabled) {
                rbItalic.Checked = true;
                return;
            }
            if (rbBoldItalic.Enabled) {
                rbBoldItalic.Checked = true;
                return;
            }
        }
        private void previewPanel_Paint(object sender, System.Windows.Forms.PaintEventArgs e) {
            if (previewFormat == null) {
                previewFormat = new StringFormat(StringFormat.GenericTypographic);
                previewFormat.Alignment = StringAlignment.Center;
                previewFormat.LineAlignment = StringAlignment.Center;
            }
            if (previewFont != null) {
                e.Graphics.DrawString("ABC abc 0123", previewFont, new SolidBrush(previewPanel.ForeColor), previewPanel.ClientRectangle, previewFormat);
            }
        }
        private void rbStyle_Click(object sender, System.EventArgs e) {
            if (!updatingRB)
                UpdateFont();
        }
        private void lbFonts_DoubleClick(object sender, System.EventArgs e) {
            MakeUri(lbFonts.SelectedItem as FontListBoxItem);
        }
        private void btOk_Click(object sender, System.EventArgs e) {
            MakeUri(lbFonts.SelectedItem as FontListBoxItem);
        }
        private void MakeUri(FontListBoxItem item) {
            if (item != null) {
                if (item.Type == FontListBoxItemType.System) {
                    uriResult = ZalrafenUri.MakeSystemFont(previewFont.FontFamily, previewStyle);
                    dialogResult = DialogResult.OK;
                    if (Parent is PopupControlContainer)
                        ((PopupControlContainer)Parent).HidePopup();
                    if (fontSelectorClosed != null)
                        fontSelectorClosed(this, null);
                } else if (item.Type == FontListBoxItemType.Project) {
                    uriResult = ZalrafenUri.MakeProjectFont(item.ProjectFontName);
                    dialogResult = DialogResult.OK;
                    if (Parent is PopupControlContainer)
                        ((PopupControlContainer)Parent).HidePopup();
                    if (fontSelectorClosed != null)
                        fontSelectorClosed(this, null);
                }
            }
        }
        private void btCancel_Click(object sender, System.EventArgs e) {
            uriResult = null;
            dialogResult = DialogResult.Cancel;
            if (Parent is PopupControlContainer)
                ((PopupControlContainer)Parent).HidePopup();
            if (fontSelectorClosed != null)
                fontSelectorClosed(this, null);
        }
        private void btBrowse_Click(object sender, System.EventArgs e) {
            uriResult = null;
            dialogResult = DialogResult.Retry;
            if (Parent is PopupControlContainer)
                ((PopupControlContainer)Parent).HidePopup();
            if (fontSelectorClosed != null)
                fontSelectorClosed(this, null);
        }
    }
    public class FontListBox : ListBox {
        public FontListBox() {
            Sorted = false;
            Fill();
        }
        public void Fill() {
            BeginUpdate();
            try {
                Items.Clear();
                foreach (FontFamily fam in FontFamily.Families)
                    Items.Add(new FontListBoxItem(FontListBoxItemType.System, fam));
            }
            finally {
                EndUpdate();
            }
            UpdateProjectFonts();
        }
        public void RemoveProjectFonts() {
            BeginUpdate();
            try {
                for (int i = Items.Count - 1; i >= 0; i--)
                    if (((FontListBoxItem)Items[i]).Type != FontListBoxItemType.System)
                        Items.RemoveAt(i);
            }
            finally {
                EndUpdate();
            }
        }
        public void UpdateProjectFonts() {
            RemoveProjectFonts();
            if (Global.ProjectManager != null && Global.ProjectManager.ProjectLoaded) {
                BeginUpdate();
                try {
                    Zalrafen.Kernel.Sys.ProjectConfig.CFG_Fonts Fonts = Global.ProjectManager.CurrentProjectFile.Config.Fonts;
                    for (int i = 0; i < Fonts.FontEntries.Length; i++)
                        Items.Insert(i, new FontListBoxItem(FontListBoxItemType.Project, Fonts.FontEntries[i].ToString(), Fonts.FontEntries[i].Name));
                    Items.Insert(Fonts.FontEntries.Length, new FontListBoxItem(FontListBoxItemType.None, "------------------------", null));
                }
                finally {
                    EndUpdate();
                }
            }
        }
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public new ObjectCollection Items {
            get {
                return base.Items;
            }
        }
    }
    public class FontListBoxItem {
        private FontListBoxItemType type;
        private FontFamily family;
        private bool regular;
        private bool bold;
        private bool italic;
        private bool bold_italic;
        private string name;
        private string prjFontName;
        public FontListBoxItemType Type {
            get {
                return type;
            }
        }
        public FontFamily Family {
            get {
                if (name != null)
                    return FontFamily.GenericSansSerif;
                else
                    return family;
            }
        }
        public bool Regular {
            get {
                if (name != null)
                    return false;
                else
                    return regular;
            }
        }
        public bool Bold {
            get {
                if (name != null)
                    return false;
                else
                    return bold;
            }
        }
        public bool Italic {
            get {
                if (name != null)
                    return false;
                else
                    return italic;
            }
        }
        public bool BoldItalic {
            get {
                if (name != null)
                    return false;
                else
                    return bold_italic;
            }
        }
        public string Name {
            get {
                return name;
            }
        }
        public string ProjectFontName {
            get {
                return prjFontName;
            }
        }
        public FontListBoxItem(FontListBoxItemType type, FontFamily family) {
            this.type = type;
            this.family = family;
            regular = family.IsStyleAvailable(FontStyle.Regular);
            bold = family.IsStyleAvailable(FontStyle.Bold);
            italic = family.IsStyleAvailable(FontStyle.Italic);
            bold_italic = family.IsStyleAvailable(FontStyle.Bold | FontStyle.Italic);
        }
        public FontListBoxItem(FontListBoxItemType type, string name, string prjFontName) {
            this.type = type;
            this.name = name;
            this.prjFontName = prjFontName;
        }
        override public string ToString() {
            if (name != null)
                return name;
            else
                return family.Name;
        }
        public bool Match(ZalrafenUri uri, out FontStyle style) {
            style = FontStyle.Regular;
            if (uri.IsSystemFont && type == FontListBoxItemType.System && uri.SystemFontFamilyName == family.Name) {
                style = uri.SystemFontStyle;
                return true;
            } else if (uri.IsProjectFont && type == FontListBoxItemType.Project && String.Compare(uri.ProjectFontName, prjFontName, false) == 0)
                return true;
            return false;
        }
    }
    public class FontSelectorUITypeEditor : UITypeEditor {
        static FontSelector fontSelector = null;
        public FontSelectorUITypeEditor() {
        }
        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context) {
            return UITypeEditorEditStyle.DropDown;
        }
        internal static FontSelector GetFontSelector() {
            if (fontSelector == null)
                fontSelector = new FontSelector();
            fontSelector.UpdateProjectFonts();
            return fontSelector;
        }
        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value) {
            ZalrafenUri uri = value as ZalrafenUri;
            #region Get Editor Service.
            if (provider != null) {
                IWindowsFormsEditorService Service = provider.GetService(typeof(IWindowsFormsEditorService)) as IWindowsFormsEditorService;
                #region Got Editor-Service.
                if (Service != null) {
                    if (fontSelector == null)
                        fontSelector = new FontSelector();
                    GetFontSelector();
                    fontSelector.SelectFromTemplate(uri);
                    Service.DropDownControl(fontSelector);
                    if (fontSelector.DialogResult == DialogResult.OK)
                        return fontSelector.UriResult;
                    else if (fontSelector.DialogResult == DialogResult.Retry)
                        return BrowseForFile(context, provider, value);
                    // If the user cancelled, return the original UriString.
                }
                #endregion
            }
            #endregion
            // If something went wrong, return the original UriString.
            return value;
        }
        private object BrowseForFile(ITypeDescriptorContext context, IServiceProvider provider, object value) {
            if (Global.ProjectManager.ProjectLoaded) {
                PropertyDescriptor Prop = context != null ? context.PropertyDescriptor : null;
                if (Prop != null) {
                    DataPoolAttribute Attr = (DataPoolAttribute)Prop.Attributes[typeof(DataPoolAttribute)];
                    if (Attr != null) {
                        UriManager uriMan = Global.ProjectManager.CurrentProjectFile.UriManager;
                        DataPool pool = Attr.DataPool;
                        Zalrafen.Designer.Shared.FileSelectionType Type;
                        ZalrafenUri uri = Shared.UseFileDialogs.SelectFileToOpen(pool, uriMan, value as ZalrafenUri, out Type);
                        if (uri != null) {
                            if (Type == Shared.FileSelectionType.Reference) {
                                return uri;
                            }
                            ZalrafenUri u = Shared.ImportFile.Import(uriMan, pool, uri);
                            if (u != null) {
                                return u;
                            }
                        }
                    }
                }
            }
            return value;
        }
    }
}
