/*
 * A Windows Forms dialog that edits one repository folder's name, hint, documentation, sort
 * ordinal, keywords, toolbox category, icon and snapshot. Most values live in the controls
 * themselves: callers set the properties before showing the form and read them back after it
 * closes. The toolbox category is the exception; it waits in a field until the Load handler
 * selects it in the combo. Images pass through the static LoadIcon and MakeIcon helpers, which use
 * Atalasoft AtalaImage to convert to 32bpp BGRA, scale down and pad to a square, and which log and
 * return null on failure. Keywords are kept as one ';'-joined string in a text box, and the button
 * beside it opens a keyword picker seeded from the repository when one is set.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using System.Resources;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
using TD.SandDock;
using TD.SandDock.Rendering;
using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Tools;
using Zalrafen.Designer.Shared.Properties;

namespace Zalrafen.Repository
{
	/// <summary>
	/// Dialog for editing the properties of a repository folder.
	/// </summary>	
	public class FolderEdit : Form
	{
        #region Fields

        private ImageList toolImages;

        private Button btCancel;
        private Button btKeyWords;
        private Button btOk;
        /// <summary>
        /// A DropDownList combo filled in the constructor with the boxed RepToolboxCategory values
        /// except NotAvailable, so SelectedItem is either null or one of those values.
        /// </summary>
        private ComboBox cbCategory;
        private IContainer components;
        private Label lbCategory;
        private Label lbDoc;
        private Label lbHint;
        private Label lbImage;
        private Label lbKeyWords;
        private Label lbName;
        private Label lbSort;
        /// <summary>
        /// Maximum is set to 9999999 in InitializeComponent and the minimum stays at the control's
        /// default of 0; FolderSort clamps incoming values to this range.
        /// </summary>
        private NumericUpDown numSort;
        /// <summary>
        /// Backing store of FolderImage: a 32 × 32 box with StretchImage. pictureBox2 is the 128 ×
        /// 128 backing store of SnapshotImage.
        /// </summary>
        private PictureBox pictureBox1;
        private PictureBox pictureBox2;
        /// <summary>
        /// The three pages of tabs; Load selects pageMain, and the constructor gives all three the
        /// style's page background.
        /// </summary>
        private TD.SandDock.TabPage pageInfo, pageMain, pageSnapshot;
        private Panel panel1;
        private Panel panel2;
        private TD.SandDock.TabControl tabs;
        private TextBox tbDoc;
        private TextBox tbHint;
        private TextBox tbKeyWords;
        private TextBox tbName;

        private Label label1;
        /// <summary>
        /// Holds the category set before Load. The combo is only filled from it in FolderEdit_Load.
        /// </summary>
        private RepToolboxCategory preLoadToolboxCategory;
        private ToolStrip toolsIcon;
        private ToolStripButton miIconOpen;
        private ToolStripButton miIconRemove;
        private ToolStripButton miIconCopy;
        private ToolStripButton miIconPaste;
        private ToolStrip toolStrip1;
        private ToolStripButton miSnapshotOpen;
        private ToolStripButton miSnapshotRemove;
        private ToolStripButton miSnapshotCopy;
        private ToolStripButton miSnapshotPaste;
        #endregion Fields 

        #region Constructors

		/// <summary>
		/// InitializeComponent must run first, because the style assignments below touch controls
		/// it creates; the tab renderer assigned here replaces the WhidbeyRenderer set there.
		/// </summary>
		public FolderEdit()
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();

            this.BackColor = ZalrafenStyle.ToolWindowBackground;
            this.ForeColor = ZalrafenStyle.DefaultForeColor;
            this.tabs.Renderer = ZalrafenStyle.TabRenderer;
            this.tabs.BackColor = ZalrafenStyle.TabContainerBackground;
            this.pageInfo.BackColor = ZalrafenStyle.TabPageBackground;
            this.pageMain.BackColor = ZalrafenStyle.TabPageBackground;
            this.pageSnapshot.BackColor = ZalrafenStyle.TabPageBackground;

            // Boxed enum values go into the list, so the getter's type test matches them.
            // NotAvailable is left out so the user cannot pick it.
            foreach (object value in Enum.GetValues(typeof(RepToolboxCategory)))
                if (Enum.IsDefined(typeof(RepToolboxCategory), value))
                    if ((RepToolboxCategory)value != RepToolboxCategory.NotAvailable)
                        cbCategory.Items.Add(value);
		}

        #endregion Constructors 

        #region Properties

        /// <summary>
        /// The getter reads the combo, not the stored value. Before Load, or when nothing is
        /// selected, it returns NotAvailable.
        /// </summary>
        public RepToolboxCategory ToolboxCategory
        {
            get 
            {
                object o = cbCategory.SelectedItem;
                if (o is RepToolboxCategory)
                    return (RepToolboxCategory)o;
                return RepToolboxCategory.NotAvailable;
            }
            set 
            {
                // After the form has loaded, this only updates the field; the combo keeps its
                // selection and the getter keeps reading the combo.
                preLoadToolboxCategory = value;
            }
        }

        /// <summary>
        /// FolderName, FolderHint and FolderDoc read and write their text boxes directly, so a
        /// value set before showing appears in the box and edits are visible after the dialog
        /// closes.
        /// </summary>
        public string FolderName
        {
            get { return tbName.Text; }
            set { tbName.Text = value; }
        }

        public string FolderHint
        {
            get { return tbHint.Text; }
            set { tbHint.Text = value; }
        }

        public string FolderDoc
        {
            get { return tbDoc.Text; }
            set { tbDoc.Text = value; }
        }

        public int FolderSort
        {
            // The control's range is 0..9999999, so the decimal always fits in an int.
            get { return (int)numSort.Value; }
            // The value is clamped into 0..Maximum, because NumericUpDown throws outside its
            // range. For example, -5 becomes 0 and 20000000 becomes 9999999.
            set { numSort.Value = (value > 0) ? (value > numSort.Maximum) ? (int)numSort.Maximum : value : 0; }
        }

        public string[] KeyWords
        {
            get
            {
                ArrayList result = new ArrayList();
                // Text is split on ';', each entry is trimmed and blank entries are dropped.
                // Case-insensitive duplicates are then removed, keeping the first. For example, "
                // a; B ;;b;A" gives { "a", "B" }.
                string[] a = this.tbKeyWords.Text.Split(';');
                for (int i = 0; i < a.Length; ++i)
                {
                    a[i] = a[i].Trim();
                    if (a[i] != "")
                        result.Add(a[i]);
                }

                // Each later entry that equals result[i] ignoring case is removed, so the spelling
                // that survives is the first one typed and the order of first appearance is kept.
                for (int i = 0; i < result.Count - 1; ++i)
                    for (int j = i + 1; j < result.Count; ++j)
                        if (String.Compare((string)result[i], (string)result[j], true) == 0)
                        {
                            result.RemoveAt(j);
                            // Steps back so the item that shifted into slot j is compared too.
                            --j;
                        }

                // Empty or all-blank text gives an empty array, not null.
                return (string[])result.ToArray(typeof(string));
            }
            set
            {
                // Entries are joined with ';' and null entries are skipped. A null array gives
                // empty text.
                string n = "";
                if (value != null)
                    for (int i = 0; i < value.Length; ++i)
                        if (value[i] != null)
                        {
                            if (n != "")
                                n = n + ";";
                            // Entries are not trimmed or checked here; an entry that contains ';'
                            // turns into several keywords on the next read, so "x;y" comes back as
                            // { "x", "y" }.
                            n = n + value[i];
                        }

                this.tbKeyWords.Text = n;
            }
        }

        /// <summary>
        /// The StringCollection form of KeyWords, used to exchange the list with the keyword
        /// dialog.
        /// </summary>
        public System.Collections.Specialized.StringCollection KeyWordStrings
        {
            get
            {
                System.Collections.Specialized.StringCollection s = new System.Collections.Specialized.StringCollection();
                // Goes through KeyWords, so the collection is trimmed and de-duplicated the same
                // way.
                s.AddRange(KeyWords);
                return s;
            }
            // Builds the same ';'-joined text as the KeyWords setter, skipping null entries; a
            // null collection clears the box.
            set
            {
                string n = "";
                if (value != null)
                    for (int i = 0; i < value.Count; ++i)
                        if (value[i] != null)
                        {
                            if (n != "")
                                n = n + ";";
                            n = n + value[i];
                        }

                this.tbKeyWords.Text = n;
            }
        }

        /// <summary>
        /// The getter returns the resized copy held by pictureBox1, not the image that was last
        /// assigned.
        /// </summary>
        public Image FolderImage
        {
            get { return pictureBox1.Image; }
            set 
            { 
                // Only Bitmaps are kept, shrunk or padded to 32 × 32. Anything else, or a failed
                // resize, clears the icon. The Remove button follows whether an icon is present.
                pictureBox1.Image = (value is Bitmap) ? Zalrafen.Repository.FolderEdit.MakeIcon((Bitmap)value, 32) : null;
                miIconRemove.Enabled = (pictureBox1.Image != null);
            }
        }

        public Image SnapshotImage
        {
            get { return pictureBox2.Image; }
            set 
            { 
                // Stored as given, without resizing. The browse and paste handlers size it to 128
                // before assigning.
                pictureBox2.Image = value;
                miSnapshotRemove.Enabled = (pictureBox2.Image != null);
            }
        }

        /// <summary>
        /// Optional. Only btKeyWords_Click reads it, to seed the keyword dialog with the
        /// repository's name and the keywords already used in it.
        /// </summary>
        public Repository Repository
        {
            get { return repository; }
            set { repository = value; }
        }

        private Repository repository;
        #endregion Properties 

        #region methods

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
		{
			// The components container owns toolImages, which InitializeComponent creates with it.
			if (disposing && components != null )
			{
				components.Dispose();
			}
			base.Dispose( disposing );
		}

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Zalrafen.Repository.FolderEdit));
            this.tabs = new TD.SandDock.TabControl();
            this.pageMain = new TD.SandDock.TabPage();
            this.toolsIcon = new System.Windows.Forms.ToolStrip();
            this.miIconOpen = new System.Windows.Forms.ToolStripButton();
            this.miIconRemove = new System.Windows.Forms.ToolStripButton();
            this.miIconCopy = new System.Windows.Forms.ToolStripButton();
            this.miIconPaste = new System.Windows.Forms.ToolStripButton();
            this.cbCategory = new System.Windows.Forms.ComboBox();
            this.lbCategory = new System.Windows.Forms.Label();
            this.lbSort = new System.Windows.Forms.Label();
            this.numSort = new System.Windows.Forms.NumericUpDown();
            this.panel1 = new System.Windows.Forms.Panel();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.tbName = new System.Windows.Forms.TextBox();
            this.lbName = new System.Windows.Forms.Label();
            this.lbImage = new System.Windows.Forms.Label();
            this.lbKeyWords = new System.Windows.Forms.Label();
            this.tbKeyWords = new System.Windows.Forms.TextBox();
            this.btKeyWords = new System.Windows.Forms.Button();
            this.pageInfo = new TD.SandDock.TabPage();
            this.lbDoc = new System.Windows.Forms.Label();
            this.tbDoc = new System.Windows.Forms.TextBox();
            this.lbHint = new System.Windows.Forms.Label();
            this.tbHint = new System.Windows.Forms.TextBox();
            this.pageSnapshot = new TD.SandDock.TabPage();
            this.toolStrip1 = new System.Windows.Forms.ToolStrip();
            this.miSnapshotOpen = new System.Windows.Forms.ToolStripButton();
            this.miSnapshotRemove = new System.Windows.Forms.ToolStripButton();
            this.miSnapshotCopy = new System.Windows.Forms.ToolStripButton();
            this.miSnapshotPaste = new System.Windows.Forms.ToolStripButton();
            this.label1 = new System.Windows.Forms.Label();
            this.panel2 = new System.Windows.Forms.Panel();
            this.pictureBox2 = new System.Windows.Forms.PictureBox();
            this.toolImages = new System.Windows.Forms.ImageList(this.components);
            this.btCancel = new System.Windows.Forms.Button();
            this.btOk = new System.Windows.Forms.Button();
            this.tabs.SuspendLayout();
            this.pageMain.SuspendLayout();
            this.toolsIcon.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numSort)).BeginInit();
            this.panel1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.pageInfo.SuspendLayout();
            this.pageSnapshot.SuspendLayout();
            this.toolStrip1.SuspendLayout();
            this.panel2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).BeginInit();
            this.SuspendLayout();
            // 
            // tabs
            // 
            this.tabs.Controls.Add(this.pageMain);
            this.tabs.Controls.Add(this.pageInfo);
            this.tabs.Controls.Add(this.pageSnapshot);
            this.tabs.Dock = System.Windows.Forms.DockStyle.Top;
            this.tabs.Location = new System.Drawing.Point(0, 0);
            this.tabs.Name = "tabs";
            this.tabs.Renderer = new TD.SandDock.Rendering.WhidbeyRenderer();
            this.tabs.Size = new System.Drawing.Size(302, 312);
            this.tabs.TabIndex = 3;
            this.tabs.TabLayout = TD.SandDock.TabLayout.FitChampion;
            // 
            // pageMain
            // 
            this.pageMain.Controls.Add(this.toolsIcon);
            this.pageMain.Controls.Add(this.cbCategory);
            this.pageMain.Controls.Add(this.lbCategory);
            this.pageMain.Controls.Add(this.lbSort);
            this.pageMain.Controls.Add(this.numSort);
            this.pageMain.Controls.Add(this.panel1);
            this.pageMain.Controls.Add(this.tbName);
            this.pageMain.Controls.Add(this.lbName);
            this.pageMain.Controls.Add(this.lbImage);
            this.pageMain.Controls.Add(this.lbKeyWords);
            this.pageMain.Controls.Add(this.tbKeyWords);
            this.pageMain.Controls.Add(this.btKeyWords);
            this.pageMain.Location = new System.Drawing.Point(4, 24);
            this.pageMain.Name = "pageMain";
            this.pageMain.Size = new System.Drawing.Size(294, 284);
            this.pageMain.TabIndex = 0;
            this.pageMain.Text = "General";
            // 
            // toolsIcon
            // 
            this.toolsIcon.Dock = System.Windows.Forms.DockStyle.None;
            this.toolsIcon.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this.toolsIcon.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.miIconOpen,
            this.miIconRemove,
            this.miIconCopy,
            this.miIconPaste});
            this.toolsIcon.Location = new System.Drawing.Point(170, 64);
            this.toolsIcon.Name = "toolsIcon";
            this.toolsIcon.Size = new System.Drawing.Size(95, 25);
            this.toolsIcon.TabIndex = 14;
            this.toolsIcon.Text = "toolStrip1";
            // 
            // miIconOpen
            // 
            this.miIconOpen.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.miIconOpen.Image = global::Zalrafen.Designer.Shared.Properties.Resources._04;
            this.miIconOpen.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.miIconOpen.Name = "miIconOpen";
            this.miIconOpen.Size = new System.Drawing.Size(23, 22);
            this.miIconOpen.Text = "Browse";
            this.miIconOpen.Click += new System.EventHandler(this.biIconBrowse_Click);
            // 
            // miIconRemove
            // 
            this.miIconRemove.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.miIconRemove.Image = global::Zalrafen.Designer.Shared.Properties.Resources._09;
            this.miIconRemove.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.miIconRemove.Name = "miIconRemove";
            this.miIconRemove.Size = new System.Drawing.Size(23, 22);
            this.miIconRemove.Text = "Remove";
            this.miIconRemove.Click += new System.EventHandler(this.biIconRemove_Click);
            // 
            // miIconCopy
            // 
            this.miIconCopy.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.miIconCopy.Image = global::Zalrafen.Designer.Shared.Properties.Resources._07;
            this.miIconCopy.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.miIconCopy.Name = "miIconCopy";
            this.miIconCopy.Size = new System.Drawing.Size(23, 22);
            this.miIconCopy.Text = "Copy";
            this.miIconCopy.Click += new System.EventHandler(this.biIconCopy_Click);
            // 
            // miIconPaste
            // 
            this.miIconPaste.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.miIconPaste.Image = global::Zalrafen.Designer.Shared.Properties.Resources._08;
            this.miIconPaste.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.miIconPaste.Name = "miIconPaste";
            this.miIconPaste.Size = new System.Drawing.Size(23, 22);
            this.miIconPaste.Text = "Paste";
            this.miIconPaste.Click += new System.EventHandler(this.biIconPaste_Click);
            // 
            // cbCategory
            // 
            this.cbCategory.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbCategory.Location = new System.Drawing.Point(128, 128);
            this.cbCategory.Name = "cbCategory";
            this.cbCategory.Size = new System.Drawing.Size(128, 21);
            this.cbCategory.TabIndex = 13;
            // 
            // lbCategory
            // 
            this.lbCategory.BackColor = System.Drawing.Color.Transparent;
            this.lbCategory.Location = new System.Drawing.Point(8, 128);
            this.lbCategory.Name = "lbCategory";
            this.lbCategory.Size = new System.Drawing.Size(100, 23);
            this.lbCategory.TabIndex = 12;
            this.lbCategory.Text = "Toolbox Category";
            this.lbCategory.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lbSort
            // 
            this.lbSort.BackColor = System.Drawing.Color.Transparent;
            this.lbSort.Location = new System.Drawing.Point(8, 160);
            this.lbSort.Name = "lbSort";
            this.lbSort.Size = new System.Drawing.Size(100, 23);
            this.lbSort.TabIndex = 9;
            this.lbSort.Text = "Sort Ordinal";
            this.lbSort.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // numSort
            // 
            this.numSort.Location = new System.Drawing.Point(128, 160);
            this.numSort.Maximum = new decimal(new int[] {
            9999999,
            0,
            0,
            0});
            this.numSort.Name = "numSort";
            this.numSort.Size = new System.Drawing.Size(88, 20);
            this.numSort.TabIndex = 8;
            this.numSort.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            // 
            // panel1
            // 
            this.panel1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.panel1.Controls.Add(this.pictureBox1);
            this.panel1.Location = new System.Drawing.Point(128, 64);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(34, 34);
            this.panel1.TabIndex = 7;
            // 
            // pictureBox1
            // 
            this.pictureBox1.BackColor = System.Drawing.Color.Transparent;
            this.pictureBox1.Location = new System.Drawing.Point(0, 0);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(32, 32);
            this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.pictureBox1.TabIndex = 3;
            this.pictureBox1.TabStop = false;
            // 
            // tbName
            // 
            this.tbName.Location = new System.Drawing.Point(8, 32);
            this.tbName.Name = "tbName";
            this.tbName.Size = new System.Drawing.Size(280, 20);
            this.tbName.TabIndex = 4;
            // 
            // lbName
            // 
            this.lbName.BackColor = System.Drawing.Color.Transparent;
            this.lbName.Location = new System.Drawing.Point(8, 16);
            this.lbName.Name = "lbName";
            this.lbName.Size = new System.Drawing.Size(100, 16);
            this.lbName.TabIndex = 0;
            this.lbName.Text = "Name";
            // 
            // lbImage
            // 
            this.lbImage.BackColor = System.Drawing.Color.Transparent;
            this.lbImage.Location = new System.Drawing.Point(8, 72);
            this.lbImage.Name = "lbImage";
            this.lbImage.Size = new System.Drawing.Size(64, 16);
            this.lbImage.TabIndex = 2;
            this.lbImage.Text = "Icon";
            // 
            // lbKeyWords
            // 
            this.lbKeyWords.BackColor = System.Drawing.Color.Transparent;
            this.lbKeyWords.Location = new System.Drawing.Point(8, 216);
            this.lbKeyWords.Name = "lbKeyWords";
            this.lbKeyWords.Size = new System.Drawing.Size(100, 23);
            this.lbKeyWords.TabIndex = 9;
            this.lbKeyWords.Text = "Key Words:";
            this.lbKeyWords.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // tbKeyWords
            // 
            this.tbKeyWords.Location = new System.Drawing.Point(8, 240);
            this.tbKeyWords.Name = "tbKeyWords";
            this.tbKeyWords.Size = new System.Drawing.Size(240, 20);
            this.tbKeyWords.TabIndex = 4;
            // 
            // btKeyWords
            // 
            this.btKeyWords.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.btKeyWords.Location = new System.Drawing.Point(256, 238);
            this.btKeyWords.Name = "btKeyWords";
            this.btKeyWords.Size = new System.Drawing.Size(24, 23);
            this.btKeyWords.TabIndex = 6;
            this.btKeyWords.Text = "...";
            this.btKeyWords.UseVisualStyleBackColor = true;
            this.btKeyWords.Click += new System.EventHandler(this.btKeyWords_Click);
            // 
            // pageInfo
            // 
            this.pageInfo.Controls.Add(this.lbDoc);
            this.pageInfo.Controls.Add(this.tbDoc);
            this.pageInfo.Controls.Add(this.lbHint);
            this.pageInfo.Controls.Add(this.tbHint);
            this.pageInfo.Location = new System.Drawing.Point(4, 24);
            this.pageInfo.Name = "pageInfo";
            this.pageInfo.Size = new System.Drawing.Size(294, 284);
            this.pageInfo.TabIndex = 1;
            this.pageInfo.Text = "Info";
            // 
            // lbDoc
            // 
            this.lbDoc.BackColor = System.Drawing.Color.Transparent;
            this.lbDoc.Location = new System.Drawing.Point(8, 104);
            this.lbDoc.Name = "lbDoc";
            this.lbDoc.Size = new System.Drawing.Size(100, 16);
            this.lbDoc.TabIndex = 6;
            this.lbDoc.Text = "Documentation";
            // 
            // tbDoc
            // 
            this.tbDoc.AcceptsReturn = true;
            this.tbDoc.Location = new System.Drawing.Point(8, 120);
            this.tbDoc.Multiline = true;
            this.tbDoc.Name = "tbDoc";
            this.tbDoc.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.tbDoc.Size = new System.Drawing.Size(280, 144);
            this.tbDoc.TabIndex = 8;
            this.tbDoc.WordWrap = false;
            // 
            // lbHint
            // 
            this.lbHint.BackColor = System.Drawing.Color.Transparent;
            this.lbHint.Location = new System.Drawing.Point(8, 16);
            this.lbHint.Name = "lbHint";
            this.lbHint.Size = new System.Drawing.Size(100, 16);
            this.lbHint.TabIndex = 4;
            this.lbHint.Text = "Hint";
            // 
            // tbHint
            // 
            this.tbHint.AcceptsReturn = true;
            this.tbHint.Location = new System.Drawing.Point(8, 32);
            this.tbHint.Multiline = true;
            this.tbHint.Name = "tbHint";
            this.tbHint.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.tbHint.Size = new System.Drawing.Size(280, 64);
            this.tbHint.TabIndex = 7;
            this.tbHint.WordWrap = false;
            // 
            // pageSnapshot
            // 
            this.pageSnapshot.Controls.Add(this.toolStrip1);
            this.pageSnapshot.Controls.Add(this.label1);
            this.pageSnapshot.Controls.Add(this.panel2);
            this.pageSnapshot.Location = new System.Drawing.Point(4, 24);
            this.pageSnapshot.Name = "pageSnapshot";
            this.pageSnapshot.Size = new System.Drawing.Size(294, 284);
            this.pageSnapshot.TabIndex = 2;
            this.pageSnapshot.Text = "Snapshot";
            // 
            // toolStrip1
            // 
            this.toolStrip1.Dock = System.Windows.Forms.DockStyle.None;
            this.toolStrip1.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this.toolStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.miSnapshotOpen,
            this.miSnapshotRemove,
            this.miSnapshotCopy,
            this.miSnapshotPaste});
            this.toolStrip1.Location = new System.Drawing.Point(184, 64);
            this.toolStrip1.Name = "toolStrip1";
            this.toolStrip1.Size = new System.Drawing.Size(95, 25);
            this.toolStrip1.TabIndex = 15;
            this.toolStrip1.Text = "toolsSnapshot";
            // 
            // miSnapshotOpen
            // 
            this.miSnapshotOpen.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.miSnapshotOpen.Image = global::Zalrafen.Designer.Shared.Properties.Resources._04;
            this.miSnapshotOpen.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.miSnapshotOpen.Name = "miSnapshotOpen";
            this.miSnapshotOpen.Size = new System.Drawing.Size(23, 22);
            this.miSnapshotOpen.Text = "Browse";
            this.miSnapshotOpen.Click += new System.EventHandler(this.biSnapBrowse_Click);
            // 
            // miSnapshotRemove
            // 
            this.miSnapshotRemove.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.miSnapshotRemove.Image = global::Zalrafen.Designer.Shared.Properties.Resources._09;
            this.miSnapshotRemove.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.miSnapshotRemove.Name = "miSnapshotRemove";
            this.miSnapshotRemove.Size = new System.Drawing.Size(23, 22);
            this.miSnapshotRemove.Text = "Remove";
            this.miSnapshotRemove.Click += new System.EventHandler(this.biSnapRemove_Click);
            // 
            // miSnapshotCopy
            // 
            this.miSnapshotCopy.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.miSnapshotCopy.Image = global::Zalrafen.Designer.Shared.Properties.Resources._07;
            this.miSnapshotCopy.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.miSnapshotCopy.Name = "miSnapshotCopy";
            this.miSnapshotCopy.Size = new System.Drawing.Size(23, 22);
            this.miSnapshotCopy.Text = "Copy";
            this.miSnapshotCopy.Click += new System.EventHandler(this.biSnapCopy_Click);
            // 
            // miSnapshotPaste
            // 
            this.miSnapshotPaste.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.miSnapshotPaste.Image = global::Zalrafen.Designer.Shared.Properties.Resources._08;
            this.miSnapshotPaste.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.miSnapshotPaste.Name = "miSnapshotPaste";
            this.miSnapshotPaste.Size = new System.Drawing.Size(23, 22);
            this.miSnapshotPaste.Text = "Paste";
            this.miSnapshotPaste.Click += new System.EventHandler(this.biSnapPaste_Click);
            // 
            // label1
            // 
            this.label1.BackColor = System.Drawing.Color.Transparent;
            this.label1.Location = new System.Drawing.Point(40, 48);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(64, 16);
            this.label1.TabIndex = 14;
            this.label1.Text = "Snapshot";
            // 
            // panel2
            // 
            this.panel2.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.panel2.Controls.Add(this.pictureBox2);
            this.panel2.Location = new System.Drawing.Point(40, 64);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(130, 130);
            this.panel2.TabIndex = 12;
            // 
            // pictureBox2
            // 
            this.pictureBox2.BackColor = System.Drawing.Color.Transparent;
            this.pictureBox2.Location = new System.Drawing.Point(0, 0);
            this.pictureBox2.Name = "pictureBox2";
            this.pictureBox2.Size = new System.Drawing.Size(128, 128);
            this.pictureBox2.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.pictureBox2.TabIndex = 3;
            this.pictureBox2.TabStop = false;
            // 
            // toolImages
            // 
            this.toolImages.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("toolImages.ImageStream")));
            this.toolImages.TransparentColor = System.Drawing.Color.Transparent;
            this.toolImages.Images.SetKeyName(0, "");
            this.toolImages.Images.SetKeyName(1, "");
            this.toolImages.Images.SetKeyName(2, "");
            this.toolImages.Images.SetKeyName(3, "");
            // 
            // btCancel
            // 
            this.btCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btCancel.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.btCancel.Location = new System.Drawing.Point(223, 318);
            this.btCancel.Name = "btCancel";
            this.btCancel.Size = new System.Drawing.Size(75, 23);
            this.btCancel.TabIndex = 2;
            this.btCancel.Text = "Cancel";
            this.btCancel.UseVisualStyleBackColor = true;
            // 
            // btOk
            // 
            this.btOk.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btOk.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.btOk.Location = new System.Drawing.Point(145, 318);
            this.btOk.Name = "btOk";
            this.btOk.Size = new System.Drawing.Size(75, 23);
            this.btOk.TabIndex = 1;
            this.btOk.Text = "Ok";
            this.btOk.UseVisualStyleBackColor = true;
            // 
            // FolderEdit
            // 
            this.AcceptButton = this.btOk;
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.CancelButton = this.btCancel;
            this.ClientSize = new System.Drawing.Size(302, 346);
            this.Controls.Add(this.btCancel);
            this.Controls.Add(this.tabs);
            this.Controls.Add(this.btOk);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            // After the border style: under Mono a border change made without a control box takes the
            // caption's height off the client area, and the buttons at its bottom are cut off.
            this.ControlBox = false;
            this.Name = "FolderEdit";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Folder";
            this.Load += new System.EventHandler(this.FolderEdit_Load);
            this.tabs.ResumeLayout(false);
            this.pageMain.ResumeLayout(false);
            this.pageMain.PerformLayout();
            this.toolsIcon.ResumeLayout(false);
            this.toolsIcon.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numSort)).EndInit();
            this.panel1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.pageInfo.ResumeLayout(false);
            this.pageInfo.PerformLayout();
            this.pageSnapshot.ResumeLayout(false);
            this.pageSnapshot.PerformLayout();
            this.toolStrip1.ResumeLayout(false);
            this.toolStrip1.PerformLayout();
            this.panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).EndInit();
            this.ResumeLayout(false);

        }
        #endregion

        /// <summary>
        /// Runs once when the form is first shown, after the caller has had the chance to set the
        /// properties.
        /// </summary>
        private void FolderEdit_Load(object sender, EventArgs e)
		{
            // The dialog always opens on the General page.
            tabs.SelectedPage = pageMain;

            // The category given through ToolboxCategory only reaches the combo here, so it must
            // be set before the form loads. NotAvailable is never in the list, so that value hides
            // the combo and its label, and the getter then reports NotAvailable.
            cbCategory.SelectedItem = preLoadToolboxCategory;
            bool visible = (preLoadToolboxCategory != RepToolboxCategory.NotAvailable);
            cbCategory.Visible = visible;
            lbCategory.Visible = visible;
        }

        /// <summary>
        /// SelectImage returns null when no file is chosen, and then nothing changes.
        /// </summary>
        private void biSnapBrowse_Click(object sender, EventArgs e)
        {
            string filename = Zalrafen.Designer.Shared.UseFileDialogs.SelectImage();
            if (filename != null)
            {
                // LoadIcon returns null on failure, which leaves the snapshot unchanged.
                Atalasoft.Imaging.AtalaImage image = FolderEdit.LoadIcon(filename, 128);
                if (image != null)
                {
                    Image snap = image.ToBitmap();
                    if (snap != null)
                        SnapshotImage = snap;
                }
            }
        }

        private void biSnapRemove_Click(object sender, EventArgs e)
        {
            SnapshotImage = null;
        }

        private void biSnapCopy_Click(object sender, EventArgs e)
        {
            if (SnapshotImage != null)
            {
                try
                {
                    // Only a Bitmap is copied; any other Image type is skipped silently.
                    Bitmap bm = SnapshotImage as Bitmap;
                    if (bm != null)
                    {
                        // The clipboard calls take the designer main form's window handle rather
                        // than this dialog's.
                        Atalasoft.Imaging.AtalaImage image = Atalasoft.Imaging.AtalaImage.FromBitmap(bm);
                        // Clipboard errors are swallowed, so a failed copy does nothing visible.
                        image.CopyToClipboard(Zalrafen.Designer.Shared.VDesigner.ZalrafenDesigner.MainForm.Handle);
                        image.Dispose();
                    }
                }
                catch
                {
                }
            }
        }

        private void biSnapPaste_Click(object sender, EventArgs e)
        {
            try
            {
                // Any failure, including a null result from MakeIcon, is swallowed, so the current
                // snapshot stays.
                Atalasoft.Imaging.AtalaImage image = FolderEdit.MakeIcon(Atalasoft.Imaging.AtalaImage.ImageFromClipboard(Zalrafen.Designer.Shared.VDesigner.ZalrafenDesigner.MainForm.Handle), 128);
                // When MakeIcon returns null, this call throws and the catch leaves the snapshot
                // as it was.
                SnapshotImage = image.ToBitmap();
                image.Dispose();
            }
            catch
            {
            }
        }


        /// <summary>
        /// Mirrors the snapshot browse at 32 pixels. The result is already 32 × 32, so the second
        /// MakeIcon pass in the FolderImage setter neither resamples nor pads it.
        /// </summary>
        private void biIconBrowse_Click(object sender, EventArgs e)
        {
            string filename = Zalrafen.Designer.Shared.UseFileDialogs.SelectImage();
            if (filename != null)
            {
                // LoadIcon returns null on failure, which leaves the icon unchanged.
                Atalasoft.Imaging.AtalaImage image = FolderEdit.LoadIcon(filename, 32);
                if (image != null)
                {
                    Image icon = image.ToBitmap();
                    if (icon != null)
                        FolderImage = icon;
                }
            }
        }

        /// <summary>
        /// Clearing through the property also disables the Remove button.
        /// </summary>
        private void biIconRemove_Click(object sender, EventArgs e)
        {
            FolderImage = null;
        }

        /// <summary>
        /// Returns null, after logging, when the file cannot be read or resized.
        /// </summary>
        public static Atalasoft.Imaging.AtalaImage LoadIcon(string filename, int size)
        {
            try
            {
                return FolderEdit.MakeIcon(new Atalasoft.Imaging.AtalaImage(filename), size);
            }
            catch (Exception ex)
            {
                VLog.Error("REP", "Couldn't load Image", ex);
            }
            return null;
        }

        /// <summary>
        /// Bridges Bitmap to the AtalaImage overload, which returns a padded square that is
        /// converted back for use in a PictureBox.
        /// </summary>
        public static Bitmap MakeIcon(Bitmap bm, int size)
        {
            try
            {
                if (bm == null) return null;
                // A null bitmap gives null. The intermediate AtalaImage is converted back to a
                // Bitmap for PictureBox use.
                return FolderEdit.MakeIcon(Atalasoft.Imaging.AtalaImage.FromBitmap(bm), size).ToBitmap();
            }
            catch (Exception ex)
            {
                VLog.Error("REP", "Couldn't resize Image", ex);
            }
            return null;
        }

        /// <summary>
        /// Returns an image no wider or taller than size before padding, centred on a size × size
        /// canvas. Returns null on failure, including a null image, and logs the error.
        /// </summary>
        public static Atalasoft.Imaging.AtalaImage MakeIcon(Atalasoft.Imaging.AtalaImage image, int size)
        {
            try
            {
                // The image is converted to 32bpp BGRA before anything else, so the transparent
                // padding below has an alpha channel to land in.
                if (image.PixelFormat != Atalasoft.Imaging.PixelFormat.Pixel32bppBgra)
                    image = Zalrafen.Kernel.Tools.AtalaImageProcessing.ApplyImageCommand(
                        image,
                        new Atalasoft.Imaging.ImageProcessing.ChangePixelFormatCommand(
                            Atalasoft.Imaging.PixelFormat.Pixel32bppBgra), true);

                // Larger images are resampled down to size. This runs after the pixel-format step,
                // so the result stays 32bpp BGRA.
                if (image.Width > size || image.Height > size)
                    image = Zalrafen.Kernel.Tools.AtalaImageProcessing.ApplyImageCommand(
                        image,
                        new Atalasoft.Imaging.ImageProcessing.ResampleCommand(size, Atalasoft.Imaging.ImageProcessing.ResampleMethod.Bicubic), true);

                // The image is padded to size × size, centred, with transparent fill. The offset
                // uses integer division, so any odd pixel goes right or bottom: a 25×32 image in a
                // 32 canvas lands at (3, 0), leaving 4 columns on the right.
                if (image.Width < size || image.Height < size)
                    image = Zalrafen.Kernel.Tools.AtalaImageProcessing.ApplyImageCommand(
                        image,
                        new Atalasoft.Imaging.ImageProcessing.Transforms.ResizeCanvasCommand(
                            new Size(size, size),
                            new Point((size - image.Width) / 2, (size - image.Height) / 2),
                            Color.Transparent), true);

                // Worked case: a 20 × 10 image with size 32 skips resampling and is padded at
                // ((32−20)/2, (32−10)/2) = (6, 11), which gives 32 × 32.
                return image;
            }
            catch (Exception ex)
            {
                // A null image lands here too, because reading PixelFormat on it throws.
                VLog.Error("REP", "Couldn't resize Image", ex);
            }
            return null;
        }

        /// <summary>
        /// Mirrors biSnapCopy_Click for the 32-pixel icon.
        /// </summary>
        private void biIconCopy_Click(object sender, EventArgs e)
        {
            if (FolderImage != null)
            {
                try
                {
                    Bitmap bm = FolderImage as Bitmap;
                    if (bm != null)
                    {
                        Atalasoft.Imaging.AtalaImage image = Atalasoft.Imaging.AtalaImage.FromBitmap(bm);
                        // Clipboard errors are swallowed, so a failed copy does nothing visible.
                        image.CopyToClipboard(Zalrafen.Designer.Shared.VDesigner.ZalrafenDesigner.MainForm.Handle);
                        image.Dispose();
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Mirrors the snapshot paste at 32 pixels; the FolderImage setter then runs MakeIcon again
        /// on the resulting bitmap.
        /// </summary>
        private void biIconPaste_Click(object sender, EventArgs e)
        {
            try
            {
                // Any failure, including a null result from MakeIcon, is swallowed, so the current
                // icon stays.
                Atalasoft.Imaging.AtalaImage image = FolderEdit.MakeIcon(Atalasoft.Imaging.AtalaImage.ImageFromClipboard(Zalrafen.Designer.Shared.VDesigner.ZalrafenDesigner.MainForm.Handle), 32);
                FolderImage = image.ToBitmap();
                image.Dispose();
            }
            catch
            {
            }
        }

        /// <summary>
        /// The current keywords are passed already trimmed and de-duplicated, because they are read
        /// through the KeyWordStrings getter.
        /// </summary>
        private void btKeyWords_Click(object sender, EventArgs e)
        {
            System.Collections.Specialized.StringCollection keywords = this.KeyWordStrings;
            if (repository != null)
            {
                System.Collections.Specialized.StringCollection preload = new System.Collections.Specialized.StringCollection();
                // The three arrays passed below run in parallel, one element per source: the
                // repository's name, the repository itself and its used keywords.
                preload.AddRange(repository.GetAllUsedKeywords());
                // With a repository, the dialog also offers every keyword already used in it.
                keywords = Zalrafen.Designer.KeywordsForm.ShowDialog(this, keywords, new string[] { repository.Name }, new object[] { repository }, new System.Collections.Specialized.StringCollection[] { preload });
            }
            else
                keywords = Zalrafen.Designer.KeywordsForm.ShowDialog(this, keywords, null, null, null);

            // A null result leaves the current keywords as they are.
            if (keywords != null)
                this.KeyWordStrings = keywords;
        }

		#endregion methods
    }
}
