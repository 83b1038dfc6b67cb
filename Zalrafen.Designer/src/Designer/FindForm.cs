/*
 * Provides a find/replace tool window that keeps its settings in a FindReplaceQuery and hands
 * searches to that query. Each edit goes through UpdateUI: FromUI copies the controls into the
 * query, then ToUI rewrites the controls from the query. The updatingUI flag stops the change
 * events raised by that rewrite from starting another round. Callers search through FindNext,
 * SelectionMatches and Replace, and learn of button presses through FindNextClicked and
 * ReplaceClicked. The two small tool buttons open either a data pool menu, whose chosen file fills
 * the find or replace text, or a wildcard menu that appends a token to the find text.
 */
namespace Zalrafen.Designer
{
	using System;
	using System.Drawing;
	using System.ComponentModel;
	using System.Windows.Forms;
	using Zalrafen.Kernel;
	using Zalrafen.Kernel.CModel;
	using Zalrafen.Kernel.IO;
	using Zalrafen.Designer.Shared;
	
	public class FindForm : System.Windows.Forms.Form
	{
		// Settings for the GUI
		private System.Windows.Forms.Label lbUse;
		/// <summary>
		/// Holds FindReplaceType values rather than strings, and FromUI casts SelectedItem back to
		/// that type.
		/// </summary>
		private System.Windows.Forms.ComboBox cbType;

		/// <summary>
		/// Editable combo box whose item list is the find history kept by SetText.
		/// </summary>
		private System.Windows.Forms.ComboBox tbFind;
		private System.Windows.Forms.Label lbFind;
		private System.Windows.Forms.GroupBox gbFilter;
		private System.Windows.Forms.Button btReplaceAll;
		private System.Windows.Forms.Button btClose;
		private System.Windows.Forms.Button btFindNext;
		private System.Windows.Forms.Button btReplace;
		private System.Windows.Forms.Label lbReplace;
		/// <summary>
		/// Editable combo box whose item list is the replace history kept by SetText.
		/// </summary>
		private System.Windows.Forms.ComboBox tbReplace;
		private System.Windows.Forms.Button btFindTool;
		private System.Windows.Forms.Button btReplaceTool;

		private System.Windows.Forms.CheckBox cbFilterCase;
		private System.Windows.Forms.CheckBox cbFilterWholeWord;

		private System.ComponentModel.Container components = null;
		private System.Windows.Forms.ComboBox cbSearchNodeCategory;
		private System.Windows.Forms.GroupBox gbSearch;
        private System.Windows.Forms.RadioButton rbSearchURLs;
		private System.Windows.Forms.RadioButton rbSearchStrings;
		private System.Windows.Forms.RadioButton rbSearchNodes;
        private System.Windows.Forms.CheckBox cbFilterLocalOnly;


		// API
		private FindReplaceQuery query = new FindReplaceQuery();		
		private System.Windows.Forms.ContextMenuStrip ctxdataPools;
		private System.Windows.Forms.ContextMenuStrip ctxWildcards;
		private System.Windows.Forms.ToolStripMenuItem tsCW1;
		private System.Windows.Forms.ToolStripMenuItem tsCW2;
		private System.Windows.Forms.ToolStripMenuItem tsCW3;
		private System.Windows.Forms.ToolStripMenuItem tsCW4;
		private System.Windows.Forms.ToolStripMenuItem tsCW5;
		private System.Windows.Forms.RadioButton rbSearchValues;

		/// <summary>
		/// Source of the data pool menu entries, added in this order.
		/// </summary>
		private DataPool[] pools = new DataPool[] 
			{
				DataPool.Textures, DataPool.Shaders, DataPool.Geometries, 
                DataPool.Movies, DataPool.Geometries, DataPool.Web,
                DataPool.Presets, DataPool.Text, DataPool.Sounds
			};

		/// <summary>
		/// Raised by the Find Next button with this form as sender; the click handler does not call
		/// FindNext itself.
		/// </summary>
		public event EventHandler FindNextClicked;
		public event EventHandler ReplaceClicked;

		public FindForm()
		{
			// Setting cbType.SelectedItem raises TextChanged. The flag keeps UI_Modified from
			// reading the controls before setup finishes.
			updatingUI = true;

			this.InitializeComponent();

			this.BackColor = ZalrafenStyle.ToolWindowBackground;
			this.ForeColor = ZalrafenStyle.DefaultForeColor;

			cbType.Items.Clear();
			cbType.Items.Add (FindReplaceType.Normal);
			cbType.Items.Add (FindReplaceType.Wildcards);
			cbType.SelectedItem = FindReplaceType.Normal;

			updatingUI = false;

			foreach (DataPool p in pools)
			{
				// Presets never get a menu entry, and tsDataPool_Click also skips them.
				if (p == DataPool.Presets) continue;
				// The pool is stored in Tag so tsDataPool_Click can read it back from the sender.
				var tsItem = new ToolStripMenuItem (p.ToString(), null, tsDataPool_Click);
				tsItem.Tag = p;
				ctxdataPools.Items.Add (tsItem);
				
			}

			// Writes the default query into the controls without recording history, so the radio
			// buttons and enabled states match the query from the start.
			ToUI (false);
		}

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FindForm));
            this.tbFind = new System.Windows.Forms.ComboBox();
            this.cbFilterCase = new System.Windows.Forms.CheckBox();
            this.cbFilterWholeWord = new System.Windows.Forms.CheckBox();
            this.lbFind = new System.Windows.Forms.Label();
            this.cbSearchNodeCategory = new System.Windows.Forms.ComboBox();
            this.gbSearch = new System.Windows.Forms.GroupBox();
            this.rbSearchValues = new System.Windows.Forms.RadioButton();
            this.rbSearchURLs = new System.Windows.Forms.RadioButton();
            this.rbSearchStrings = new System.Windows.Forms.RadioButton();
            this.rbSearchNodes = new System.Windows.Forms.RadioButton();
            this.gbFilter = new System.Windows.Forms.GroupBox();
            this.cbFilterLocalOnly = new System.Windows.Forms.CheckBox();
            this.btReplaceAll = new System.Windows.Forms.Button();
            this.btClose = new System.Windows.Forms.Button();
            this.btFindNext = new System.Windows.Forms.Button();
            this.btReplace = new System.Windows.Forms.Button();
            this.cbType = new System.Windows.Forms.ComboBox();
            this.lbReplace = new System.Windows.Forms.Label();
            this.tbReplace = new System.Windows.Forms.ComboBox();
            this.btFindTool = new System.Windows.Forms.Button();
            this.btReplaceTool = new System.Windows.Forms.Button();
            this.lbUse = new System.Windows.Forms.Label();
            this.ctxdataPools = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.ctxWildcards = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.tsCW1 = new System.Windows.Forms.ToolStripMenuItem();
            this.tsCW2 = new System.Windows.Forms.ToolStripMenuItem();
            this.tsCW3 = new System.Windows.Forms.ToolStripMenuItem();
            this.tsCW4 = new System.Windows.Forms.ToolStripMenuItem();
            this.tsCW5 = new System.Windows.Forms.ToolStripMenuItem();
            this.gbSearch.SuspendLayout();
            this.gbFilter.SuspendLayout();
            this.ctxWildcards.SuspendLayout();
            this.SuspendLayout();
            // 
            // tbFind
            // 
            this.tbFind.Location = new System.Drawing.Point(96, 8);
            this.tbFind.MaxDropDownItems = 16;
            this.tbFind.Name = "tbFind";
            this.tbFind.Size = new System.Drawing.Size(240, 21);
            this.tbFind.TabIndex = 0;
            // 
            // cbFilterCase
            // 
            this.cbFilterCase.BackColor = System.Drawing.Color.Transparent;
            this.cbFilterCase.Checked = true;
            this.cbFilterCase.CheckState = System.Windows.Forms.CheckState.Checked;
            this.cbFilterCase.Location = new System.Drawing.Point(16, 16);
            this.cbFilterCase.Name = "cbFilterCase";
            this.cbFilterCase.Size = new System.Drawing.Size(152, 21);
            this.cbFilterCase.TabIndex = 10;
            this.cbFilterCase.Text = "Match case";
            this.cbFilterCase.UseVisualStyleBackColor = false;
            this.cbFilterCase.CheckStateChanged += new System.EventHandler(this.UI_Modified);
            // 
            // cbFilterWholeWord
            // 
            this.cbFilterWholeWord.BackColor = System.Drawing.Color.Transparent;
            this.cbFilterWholeWord.Location = new System.Drawing.Point(16, 40);
            this.cbFilterWholeWord.Name = "cbFilterWholeWord";
            this.cbFilterWholeWord.Size = new System.Drawing.Size(152, 21);
            this.cbFilterWholeWord.TabIndex = 11;
            this.cbFilterWholeWord.Text = "Match whole word";
            this.cbFilterWholeWord.UseVisualStyleBackColor = false;
            this.cbFilterWholeWord.CheckStateChanged += new System.EventHandler(this.UI_Modified);
            // 
            // lbFind
            // 
            this.lbFind.Location = new System.Drawing.Point(8, 8);
            this.lbFind.Name = "lbFind";
            this.lbFind.Size = new System.Drawing.Size(80, 23);
            this.lbFind.TabIndex = 0;
            this.lbFind.Text = "Find what:";
            this.lbFind.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // cbSearchNodeCategory
            // 
            this.cbSearchNodeCategory.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbSearchNodeCategory.Items.AddRange(new object[] {
            "All",
            "Animation",
            "Color",
            "Data",
            "Geometry",
            "I/O",
            "Light",
            "Logic",
            "Render Options",
            "Shader",
            "Slides",
            "Sound",
            "Text",
            "Texture",
            "World"});
            this.cbSearchNodeCategory.Location = new System.Drawing.Point(80, 13);
            this.cbSearchNodeCategory.MaxDropDownItems = 20;
            this.cbSearchNodeCategory.Name = "cbSearchNodeCategory";
            this.cbSearchNodeCategory.Size = new System.Drawing.Size(88, 21);
            this.cbSearchNodeCategory.Sorted = true;
            this.cbSearchNodeCategory.TabIndex = 31;
            this.cbSearchNodeCategory.TextChanged += new System.EventHandler(this.UI_Modified);
            // 
            // gbSearch
            // 
            this.gbSearch.Controls.Add(this.rbSearchValues);
            this.gbSearch.Controls.Add(this.cbSearchNodeCategory);
            this.gbSearch.Controls.Add(this.rbSearchURLs);
            this.gbSearch.Controls.Add(this.rbSearchStrings);
            this.gbSearch.Controls.Add(this.rbSearchNodes);
            this.gbSearch.Location = new System.Drawing.Point(192, 80);
            this.gbSearch.Name = "gbSearch";
            this.gbSearch.Size = new System.Drawing.Size(176, 96);
            this.gbSearch.TabIndex = 6;
            this.gbSearch.TabStop = false;
            this.gbSearch.Text = "Search";
            // 
            // rbSearchValues
            // 
            this.rbSearchValues.BackColor = System.Drawing.Color.Transparent;
            this.rbSearchValues.Location = new System.Drawing.Point(16, 73);
            this.rbSearchValues.Name = "rbSearchValues";
            this.rbSearchValues.Size = new System.Drawing.Size(120, 24);
            this.rbSearchValues.TabIndex = 34;
            this.rbSearchValues.Text = "Values";
            this.rbSearchValues.UseVisualStyleBackColor = false;
            this.rbSearchValues.Click += new System.EventHandler(this.UI_Modified);
            // 
            // rbSearchURLs
            // 
            this.rbSearchURLs.BackColor = System.Drawing.Color.Transparent;
            this.rbSearchURLs.Location = new System.Drawing.Point(16, 53);
            this.rbSearchURLs.Name = "rbSearchURLs";
            this.rbSearchURLs.Size = new System.Drawing.Size(120, 24);
            this.rbSearchURLs.TabIndex = 33;
            this.rbSearchURLs.Text = "Resources / URLs";
            this.rbSearchURLs.UseVisualStyleBackColor = false;
            this.rbSearchURLs.Click += new System.EventHandler(this.UI_Modified);
            // 
            // rbSearchStrings
            // 
            this.rbSearchStrings.BackColor = System.Drawing.Color.Transparent;
            this.rbSearchStrings.Location = new System.Drawing.Point(16, 33);
            this.rbSearchStrings.Name = "rbSearchStrings";
            this.rbSearchStrings.Size = new System.Drawing.Size(104, 24);
            this.rbSearchStrings.TabIndex = 32;
            this.rbSearchStrings.Text = "Strings";
            this.rbSearchStrings.UseVisualStyleBackColor = false;
            this.rbSearchStrings.Click += new System.EventHandler(this.UI_Modified);
            // 
            // rbSearchNodes
            // 
            this.rbSearchNodes.BackColor = System.Drawing.Color.Transparent;
            this.rbSearchNodes.Location = new System.Drawing.Point(16, 13);
            this.rbSearchNodes.Name = "rbSearchNodes";
            this.rbSearchNodes.Size = new System.Drawing.Size(104, 24);
            this.rbSearchNodes.TabIndex = 30;
            this.rbSearchNodes.Text = "Nodes";
            this.rbSearchNodes.UseVisualStyleBackColor = false;
            this.rbSearchNodes.Click += new System.EventHandler(this.UI_Modified);
            // 
            // gbFilter
            // 
            this.gbFilter.Controls.Add(this.cbFilterWholeWord);
            this.gbFilter.Controls.Add(this.cbFilterCase);
            this.gbFilter.Controls.Add(this.cbFilterLocalOnly);
            this.gbFilter.Location = new System.Drawing.Point(8, 80);
            this.gbFilter.Name = "gbFilter";
            this.gbFilter.Size = new System.Drawing.Size(176, 96);
            this.gbFilter.TabIndex = 4;
            this.gbFilter.TabStop = false;
            this.gbFilter.Text = "Filter";
            // 
            // cbFilterLocalOnly
            // 
            this.cbFilterLocalOnly.BackColor = System.Drawing.Color.Transparent;
            this.cbFilterLocalOnly.Location = new System.Drawing.Point(16, 64);
            this.cbFilterLocalOnly.Name = "cbFilterLocalOnly";
            this.cbFilterLocalOnly.Size = new System.Drawing.Size(152, 21);
            this.cbFilterLocalOnly.TabIndex = 11;
            this.cbFilterLocalOnly.Text = "Current container only";
            this.cbFilterLocalOnly.UseVisualStyleBackColor = false;
            // 
            // btReplaceAll
            // 
            this.btReplaceAll.Enabled = false;
            this.btReplaceAll.Location = new System.Drawing.Point(192, 184);
            this.btReplaceAll.Name = "btReplaceAll";
            this.btReplaceAll.Size = new System.Drawing.Size(80, 24);
            this.btReplaceAll.TabIndex = 102;
            this.btReplaceAll.Text = "Replace &All";
            this.btReplaceAll.UseVisualStyleBackColor = true;
            this.btReplaceAll.Click += new System.EventHandler(this.btReplaceAll_Click);
            // 
            // btClose
            // 
            this.btClose.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btClose.Location = new System.Drawing.Point(288, 184);
            this.btClose.Name = "btClose";
            this.btClose.Size = new System.Drawing.Size(80, 24);
            this.btClose.TabIndex = 103;
            this.btClose.Text = "&Close";
            this.btClose.UseVisualStyleBackColor = true;
            this.btClose.Click += new System.EventHandler(this.btClose_Click);
            // 
            // btFindNext
            // 
            this.btFindNext.Location = new System.Drawing.Point(8, 184);
            this.btFindNext.Name = "btFindNext";
            this.btFindNext.Size = new System.Drawing.Size(80, 24);
            this.btFindNext.TabIndex = 100;
            this.btFindNext.Text = "&Find Next";
            this.btFindNext.UseVisualStyleBackColor = true;
            this.btFindNext.Click += new System.EventHandler(this.btFindNext_Click);
            // 
            // btReplace
            // 
            this.btReplace.Location = new System.Drawing.Point(104, 184);
            this.btReplace.Name = "btReplace";
            this.btReplace.Size = new System.Drawing.Size(80, 24);
            this.btReplace.TabIndex = 101;
            this.btReplace.Text = "&Replace";
            this.btReplace.UseVisualStyleBackColor = true;
            this.btReplace.Click += new System.EventHandler(this.btReplace_Click);
            // 
            // cbType
            // 
            this.cbType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbType.Location = new System.Drawing.Point(96, 56);
            this.cbType.Name = "cbType";
            this.cbType.Size = new System.Drawing.Size(88, 21);
            this.cbType.TabIndex = 14;
            this.cbType.TextChanged += new System.EventHandler(this.UI_Modified);
            // 
            // lbReplace
            // 
            this.lbReplace.Location = new System.Drawing.Point(8, 32);
            this.lbReplace.Name = "lbReplace";
            this.lbReplace.Size = new System.Drawing.Size(80, 23);
            this.lbReplace.TabIndex = 0;
            this.lbReplace.Text = "Replace with:";
            this.lbReplace.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // tbReplace
            // 
            this.tbReplace.Location = new System.Drawing.Point(96, 32);
            this.tbReplace.MaxDropDownItems = 16;
            this.tbReplace.Name = "tbReplace";
            this.tbReplace.Size = new System.Drawing.Size(240, 21);
            this.tbReplace.TabIndex = 1;
            // 
            // btFindTool
            // 
            this.btFindTool.Image = ((System.Drawing.Image)(resources.GetObject("btFindTool.Image")));
            this.btFindTool.Location = new System.Drawing.Point(344, 8);
            this.btFindTool.Name = "btFindTool";
            this.btFindTool.Size = new System.Drawing.Size(18, 21);
            this.btFindTool.TabIndex = 2;
            this.btFindTool.Click += new System.EventHandler(this.btFindTool_Click);
            // 
            // btReplaceTool
            // 
            this.btReplaceTool.Image = ((System.Drawing.Image)(resources.GetObject("btReplaceTool.Image")));
            this.btReplaceTool.Location = new System.Drawing.Point(344, 32);
            this.btReplaceTool.Name = "btReplaceTool";
            this.btReplaceTool.Size = new System.Drawing.Size(18, 21);
            this.btReplaceTool.TabIndex = 3;
            this.btReplaceTool.Click += new System.EventHandler(this.btReplaceTool_Click);
            // 
            // lbUse
            // 
            this.lbUse.Location = new System.Drawing.Point(8, 56);
            this.lbUse.Name = "lbUse";
            this.lbUse.Size = new System.Drawing.Size(72, 23);
            this.lbUse.TabIndex = 0;
            this.lbUse.Text = "Search Type:";
            this.lbUse.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // ctxdataPools
            // 
            this.ctxdataPools.Name = "ctxdataPools";
            this.ctxdataPools.Size = new System.Drawing.Size(61, 4);
            // 
            // ctxWildcards
            // 
            this.ctxWildcards.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsCW1,
            this.tsCW2,
            this.tsCW3,
            this.tsCW4,
            this.tsCW5});
            this.ctxWildcards.Name = "ctxdataPools";
            this.ctxWildcards.Size = new System.Drawing.Size(271, 114);
            // 
            // tsCW1
            // 
            this.tsCW1.Name = "tsCW1";
            this.tsCW1.Size = new System.Drawing.Size(270, 22);
            this.tsCW1.Tag = "*";
            this.tsCW1.Text = "* Zero or more of any character";
            this.tsCW1.Click += new System.EventHandler(this.tsWCx_Click);
            // 
            // tsCW2
            // 
            this.tsCW2.Name = "tsCW2";
            this.tsCW2.Size = new System.Drawing.Size(270, 22);
            this.tsCW2.Tag = "?";
            this.tsCW2.Text = "? Any single character";
            this.tsCW2.Click += new System.EventHandler(this.tsWCx_Click);
            // 
            // tsCW3
            // 
            this.tsCW3.Name = "tsCW3";
            this.tsCW3.Size = new System.Drawing.Size(270, 22);
            this.tsCW3.Tag = "#";
            this.tsCW3.Text = "# Any single digit";
            this.tsCW3.Click += new System.EventHandler(this.tsWCx_Click);
            // 
            // tsCW4
            // 
            this.tsCW4.Name = "tsCW4";
            this.tsCW4.Size = new System.Drawing.Size(270, 22);
            this.tsCW4.Tag = "[]";
            this.tsCW4.Text = "[a-f] Any one character in the set";
            this.tsCW4.Click += new System.EventHandler(this.tsWCx_Click);
            // 
            // tsCW5
            // 
            this.tsCW5.Name = "tsCW5";
            this.tsCW5.Size = new System.Drawing.Size(270, 22);
            this.tsCW5.Tag = "[!]";
            this.tsCW5.Text = "[!a-f] Any one character not in the set";
            this.tsCW5.Click += new System.EventHandler(this.tsWCx_Click);
            // 
            // FindForm
            // 
            this.AcceptButton = this.btFindNext;
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.CancelButton = this.btClose;
            this.ClientSize = new System.Drawing.Size(376, 216);
            this.Controls.Add(this.btFindTool);
            this.Controls.Add(this.btReplaceAll);
            this.Controls.Add(this.gbFilter);
            this.Controls.Add(this.gbSearch);
            this.Controls.Add(this.lbFind);
            this.Controls.Add(this.tbFind);
            this.Controls.Add(this.btClose);
            this.Controls.Add(this.btFindNext);
            this.Controls.Add(this.btReplace);
            this.Controls.Add(this.lbReplace);
            this.Controls.Add(this.tbReplace);
            this.Controls.Add(this.btReplaceTool);
            this.Controls.Add(this.cbType);
            this.Controls.Add(this.lbUse);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            // After the border style: under Mono a border change made without a control box takes the
            // caption's height off the client area, and the buttons at its bottom are cut off.
            this.ControlBox = false;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FindForm";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.Text = "Find / Replace";
            this.Closing += new System.ComponentModel.CancelEventHandler(this.FindForm_Closing);
            this.gbSearch.ResumeLayout(false);
            this.gbFilter.ResumeLayout(false);
            this.ctxWildcards.ResumeLayout(false);
            this.ResumeLayout(false);

		}
		#endregion

		[STAThread]
		static void Main() 
		{
			Application.Run(new FindForm());
		}

		/// <summary>
		/// True while code writes to the controls; UpdateUI returns at once while it is set.
		/// </summary>
		private bool updatingUI;
		
		/// <summary>
		/// Upper bound on the item count of each history combo box.
		/// </summary>
		private const int MAX_HISTORY = 25;
		
		/// <summary>
		/// Copies the control state into the query. Any check state other than Unchecked sets the
		/// filter bit, so an indeterminate box counts as on.
		/// </summary>
		private void FromUI ()
		{
			query.FindString = tbFind.Text;
			query.ReplaceString = tbReplace.Text;

			FindReplaceFilter f = FindReplaceFilter.None;
			if (cbFilterCase.CheckState != CheckState.Unchecked) f |= (FindReplaceFilter.MatchCase);
			if (cbFilterWholeWord.CheckState != CheckState.Unchecked) f |= (FindReplaceFilter.MatchWholeWord);
			if (cbFilterLocalOnly.CheckState != CheckState.Unchecked) f |= (FindReplaceFilter.LocalOnly);
			query.Filter = f;

			// Unboxes the selected enum value, so cbType must hold FindReplaceType items and have
			// a selection.
			query.Type = (FindReplaceType)cbType.SelectedItem;
			// The category list is sorted, and "All" sorts first, so index 0 always means no
			// category filter and is stored as null.
			query.NodeCategory = (cbSearchNodeCategory.SelectedIndex == 0) ? null : cbSearchNodeCategory.SelectedItem as string;

			// If no radio button is checked, Items keeps its previous value.
			if (rbSearchNodes.Checked) query.Items = (FindReplaceItems.Nodes);
			else if (rbSearchStrings.Checked) query.Items = (FindReplaceItems.Strings);
			else if (rbSearchURLs.Checked) query.Items = FindReplaceItems.Resources;
			else if (rbSearchValues.Checked) query.Items = FindReplaceItems.Values;
		}

		/// <summary>
		/// Pushes the query back into the controls. The updatingUI flag stays set throughout so the
		/// change events this raises return early instead of running FromUI on half-updated
		/// controls.
		/// </summary>
		private void ToUI (bool withHistory)
		{
			updatingUI = true;
			SetText (tbFind, query.FindString, withHistory);
			SetText (tbReplace, query.ReplaceString, withHistory);

			
			// Each filter bit maps back to a two-state box, so an indeterminate box read by FromUI
			// comes back as Checked.
			cbFilterCase.CheckState = ((query.Filter & FindReplaceFilter.MatchCase) != 0) ? CheckState.Checked : CheckState.Unchecked;
			cbFilterWholeWord.CheckState = ((query.Filter & FindReplaceFilter.MatchWholeWord) != 0) ? CheckState.Checked : CheckState.Unchecked;
			cbFilterLocalOnly.CheckState = ((query.Filter & FindReplaceFilter.LocalOnly) != 0) ? CheckState.Checked : CheckState.Unchecked;

			cbType.SelectedItem = query.Type;

			// A null or unknown category falls back to index 0 ("All").
			var idx = (query.NodeCategory == null) ? -1 : cbSearchNodeCategory.Items.IndexOf (query.NodeCategory);
			cbSearchNodeCategory.SelectedIndex = (idx < 0) ? 0 : idx;
			// The category applies only to node searches, so the box is disabled for the other
			// item kinds, but its selection is kept.
			cbSearchNodeCategory.Enabled = (query.Items == FindReplaceItems.Nodes);
			
			rbSearchNodes.Checked = (query.Items == FindReplaceItems.Nodes);
			rbSearchStrings.Checked = (query.Items == FindReplaceItems.Strings);
			rbSearchURLs.Checked = (query.Items == FindReplaceItems.Resources);
			rbSearchValues.Checked = (query.Items == FindReplaceItems.Values);

			// The find tool opens the pool menu for resource searches or the wildcard menu for
			// wildcard searches, and is disabled when neither applies.
			btFindTool.Enabled = (query.Items == FindReplaceItems.Resources) || (query.Type == FindReplaceType.Wildcards);
			// Only resource searches have a replace tool menu.
			btReplaceTool.Enabled = (query.Items == FindReplaceItems.Resources);

			updatingUI = false;
		}

        /// <summary>
        /// A null text keeps whatever the combo box already shows. With history on, a non-empty
        /// text moves to the top with no duplicate; with history off, the list is only trimmed.
        /// </summary>
        private void SetText(ComboBox cb, string text, bool withHistory)
        {
            if (text == null)
                text = cb.Text;

            // Empty texts never enter the history. Example: items [b, a] with text a: a is
            // removed, then inserted at the top, giving [a, b].
            if (withHistory && text != "")
            {
                int idx = cb.Items.IndexOf(text);
                if (idx >= 0)
                    cb.Items.RemoveAt(idx);

                cb.Items.Insert(0, text);
            }

            // Keeps at most MAX_HISTORY entries by dropping the oldest; for example, 26 entries
            // become 25.
            while (cb.Items.Count > MAX_HISTORY)
                cb.Items.RemoveAt(cb.Items.Count - 1);
            
            // Set after the list edits so the shown text is the given one.
            cb.Text = text;
        }

		/// <summary>
		/// Refreshes the query from the controls and then normalises the controls from the query.
		/// Calls are ignored while ToUI or the constructor is setting controls.
		/// </summary>
		private void UpdateUI (bool storeHistory)
		{
			if (updatingUI) return;
			FromUI();
			// Rewrites the controls even when nothing changed; for example, clicking Strings then
			// disables the category box.
			ToUI(storeHistory);
		}

		#region GUI events
		private void UI_Modified(object sender, System.EventArgs e)
		{
			// Shared handler for the wired check boxes, radio buttons and combo boxes; it never
			// records history, which only the calls passing true do.
			UpdateUI (false);
		}

		private void btFindNext_Click(object sender, System.EventArgs e)
		{
			if (FindNextClicked != null) FindNextClicked(this, EventArgs.Empty);
		}

		private void btReplace_Click(object sender, System.EventArgs e)
		{
			if (ReplaceClicked != null) ReplaceClicked(this, EventArgs.Empty);
		}

		private void btReplaceAll_Click (object sender, EventArgs e)
		{
			// Records the current find and replace texts in their histories through
			// UpdateUI(true).
			UpdateUI (true);
		}

		private void btClose_Click(object sender, System.EventArgs e)
		{
			// Hides the window rather than closing it, as FindForm_Closing does.
			this.Hide();
		}

        /// <summary>
        /// Refreshes the query and records history before searching; matchingObject stays null when
        /// the selection is null, and otherwise receives what query.Find reports.
        /// </summary>
        public bool SelectionMatches (IVContainer container, object selection, out object matchingObject)
		{
			matchingObject = null;
			UpdateUI (true);
			// A match requires Find to return the same reference as the selection. A null
			// selection never matches.
			return (selection == null) ? false : (selection == query.Find (container, selection, out matchingObject, false));
		}

        /// <summary>
        /// Does not read the controls, so it uses the settings from the last UpdateUI, for example
        /// the one run by SelectionMatches.
        /// </summary>
        public bool Replace (object matchingObject)
		{
			return query.Replace (matchingObject);
		}

        /// <summary>
        /// Returns what query.Find gives for the current settings, passing true as its last
        /// argument where SelectionMatches passes false; the matching object Find reports is
        /// discarded.
        /// </summary>
        public object FindNext (IVContainer container, object selection)
		{
			UpdateUI (true);
			object matchingObject;
			return query.Find (container, selection, out matchingObject, true);
		}
		#endregion

		#region Form
        /// <summary>
        /// Cancelling the close and hiding the window keeps this instance alive, so it can be shown
        /// again with its query and history.
        /// </summary>
        private void FindForm_Closing (object sender, CancelEventArgs e)
        {
            e.Cancel = true;
            this.Hide();
        }

		/// <summary>
		/// Forces the normal state, so the window cannot stay minimized or maximized.
		/// </summary>
		protected override void OnResize(EventArgs e)
		{
			// Set before the base call, so Resize handlers already see the normal state.
			WindowState = FormWindowState.Normal;
			base.OnResize(e);
		}
		#endregion

        private void btFindTool_Click(object sender, EventArgs e)
        {
            // Reads the current radio button and type first, since the menu to show depends on the
            // query.
            UpdateUI(false);
            if (query.Items == FindReplaceItems.Resources)
            {
                // One menu serves both tool buttons. The Tag tells tsDataPool_Click which string
                // gets the chosen address: false means find, true means replace.
                ctxdataPools.Tag = false;
                // Shows the menu at the mouse position converted into the button's coordinates.
                ctxdataPools.Show(btFindTool, btFindTool.PointToClient(System.Windows.Forms.Control.MousePosition));
            }
            else if (query.Type == FindReplaceType.Wildcards)
            {
				ctxWildcards.Show(btFindTool, btFindTool.PointToClient(System.Windows.Forms.Control.MousePosition));
            }
        }

        private void tsWCx_Click(object sender, EventArgs e)
        {
			// Captures any text typed so far before appending the wildcard token, so the typed
			// text is not lost.
			UpdateUI(false);
			// The Tag holds the token text; for example, tsCW4 turns find text ab into ab[].
			query.FindString += (string) ((ToolStripMenuItem) sender).Tag;
            // Writes the longer find string back without adding it to the history.
            ToUI(false);
        }

        private void btReplaceTool_Click(object sender, EventArgs e)
        {
            // Reads the current item kind first, since the pool menu is offered only for resource
            // searches.
            UpdateUI(false);
            if (query.Items == FindReplaceItems.Resources)
            {
                ctxdataPools.Tag = true;
                ctxdataPools.Show(btReplaceTool, btReplaceTool.PointToClient(System.Windows.Forms.Control.MousePosition));
            }
        }

        private void tsDataPool_Click(object sender, EventArgs e)
        {
			// Without a URI manager, no file can be selected, so picking a pool does nothing.
			if (VDesigner.ZalrafenDesigner.UriManager == null) return;

            // Reads the pool stored by the constructor.
            DataPool p = (DataPool)((ToolStripMenuItem)sender).Tag;

			FileSelectionType t;
            ZalrafenUri uri = null;
            if (p != DataPool.Presets)
                uri = UseFileDialogs.SelectFileToOpen (p, VDesigner.ZalrafenDesigner.UriManager, null, out t);
            // A null uri leaves the query and the controls unchanged.
            if (uri != null)
            {
                // The Tag must be a bool; otherwise neither string changes and only the history is
                // refreshed.
                if (ctxdataPools.Tag is bool)
                {
                    if ((bool)ctxdataPools.Tag)
                        query.ReplaceString = uri.AbsoluteUri;
                    else
                        query.FindString = uri.AbsoluteUri;
                }
                // Records the new text in the history and refreshes the controls.
                ToUI(true);
            }
        }
    }
}
