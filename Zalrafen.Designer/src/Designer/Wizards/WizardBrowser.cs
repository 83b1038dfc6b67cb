/*
 * Modal dialog for choosing one wizard from a list and entering a name and, optionally, a target
 * folder. Browse fills the list in title order and shows the folder controls only when path is not
 * null. It then runs ShowDialog. On OK with a selection, it writes the edited name and folder back
 * through the ref parameters and returns the chosen wizard. Any other outcome returns null and
 * leaves the ref values untouched. The Ok button is enabled only while an item is selected; this
 * is refreshed just before showing and on every selection change.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;

namespace Zalrafen.Designer.Wizards
{
  public class WizardBrowser : Form
  {
    private Panel panelBottom;
    private Button buttonOk;
    private Button buttonCancel;
    private Label lbName;
    private Button buttonBrowse;
    private Label lbFolder;
    private FolderBrowserDialog folderBrowser1;
    private TextBox tbName;
    private ComboBox cbFolder;
    private Zalrafen.Repository.VListView listView;
    
    public Zalrafen.Kernel.Sys.IWizard Browse(Zalrafen.Kernel.Sys.IWizard[] wizards, string wizardName, ref string nameTemplate, ref string path, string[] recentPaths)
    {
      string[] wts = new string[wizards.Length];
      for (int i = 0; i < wizards.Length; i++)
      {
        wts[i] = wizards[i].Title;
      }

      // Sorting the titles with wizards as the item array reorders both arrays together, so the
      // list shows wizards alphabetically by title.
      Array.Sort(wts, wizards);

      listView.Items.BeginUpdate();
      try
      {
        listView.Items.Clear();
        foreach (Zalrafen.Kernel.Sys.IWizard w in wizards)
          listView.Items.Add(new WizardItem(w));
      }
      finally { listView.Items.EndUpdate(); }

      // An empty wizard array returns null without ever showing the dialog.
      if (listView.Items.Count == 0) return null;
      
      tbName.Text = nameTemplate;
      this.Text = wizardName;
      
      // A null path means no folder is asked for, so the label, combo and browse button are
      // hidden.
      lbFolder.Visible = path != null;
      cbFolder.Visible = path != null;
      buttonBrowse.Visible = path != null;
      if (path != null)
      {
        cbFolder.Text = path;
        cbFolder.Items.Clear();
        if (recentPaths != null)
          cbFolder.Items.AddRange(recentPaths);
      } 
      
      if (ShowDialog() != DialogResult.OK) return null;

      // OK with nothing selected still yields null.
      WizardItem item = listView.SelectedItem as WizardItem;
      if (item == null) return null;

      nameTemplate = this.tbName.Text;
      path = this.cbFolder.Text;

      return item.Wizard;
    }
    
    public WizardBrowser()
    {
      InitializeComponent();
      listView.BackColor = Zalrafen.Kernel.ZalrafenStyle.DocumentBackground;
      this.ForeColor = Zalrafen.Kernel.ZalrafenStyle.DefaultForeColor;
      this.BackColor = Zalrafen.Kernel.ZalrafenStyle.ToolWindowBackground;
    }

    protected override void Dispose( bool disposing )
    {
      base.Dispose( disposing );
    }

    /// <summary>
    /// List entry that displays a wizard's Title and Symbol and keeps the wizard so Browse can
    /// return it.
    /// </summary>
    class WizardItem : Zalrafen.Repository.VListViewItem
    {
      Zalrafen.Kernel.Sys.IWizard wizard;
      public Zalrafen.Kernel.Sys.IWizard Wizard
      {
        get { return wizard; }
      }

      public WizardItem(Zalrafen.Kernel.Sys.IWizard wizard)
        : base(wizard.Title, wizard.Symbol)
      {
        this.wizard = wizard;
      }
    }
        #region Component Designer generated code
        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            this.panelBottom = new System.Windows.Forms.Panel();
            this.lbName = new System.Windows.Forms.Label();
            this.tbName = new System.Windows.Forms.TextBox();
            this.cbFolder = new System.Windows.Forms.ComboBox();
            this.buttonBrowse = new System.Windows.Forms.Button();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.buttonOk = new System.Windows.Forms.Button();
            this.lbFolder = new System.Windows.Forms.Label();
            this.listView = new Zalrafen.Repository.VListView();
            this.folderBrowser1 = new System.Windows.Forms.FolderBrowserDialog();
            this.panelBottom.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.listView)).BeginInit();
            this.SuspendLayout();
            // 
            // panelBottom
            // 
            this.panelBottom.BackColor = System.Drawing.SystemColors.Control;
            this.panelBottom.Controls.Add(this.lbName);
            this.panelBottom.Controls.Add(this.tbName);
            this.panelBottom.Controls.Add(this.cbFolder);
            this.panelBottom.Controls.Add(this.buttonBrowse);
            this.panelBottom.Controls.Add(this.buttonCancel);
            this.panelBottom.Controls.Add(this.buttonOk);
            this.panelBottom.Controls.Add(this.lbFolder);
            this.panelBottom.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panelBottom.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(122)))), ((int)(((byte)(122)))), ((int)(((byte)(122)))));
            this.panelBottom.Location = new System.Drawing.Point(0, 288);
            this.panelBottom.Name = "panelBottom";
            this.panelBottom.Size = new System.Drawing.Size(362, 96);
            this.panelBottom.TabIndex = 2;
            // 
            // lbName
            // 
            this.lbName.Location = new System.Drawing.Point(8, 32);
            this.lbName.Name = "lbName";
            this.lbName.Size = new System.Drawing.Size(56, 24);
            this.lbName.TabIndex = 5;
            this.lbName.Text = "Name";
            this.lbName.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // tbName
            // 
            this.tbName.Location = new System.Drawing.Point(64, 32);
            this.tbName.Name = "tbName";
            this.tbName.Size = new System.Drawing.Size(288, 20);
            this.tbName.TabIndex = 4;
            // 
            // cbFolder
            // 
            this.cbFolder.Location = new System.Drawing.Point(64, 8);
            this.cbFolder.Name = "cbFolder";
            this.cbFolder.Size = new System.Drawing.Size(265, 21);
            this.cbFolder.TabIndex = 0;
            // 
            // buttonBrowse
            // 
            this.buttonBrowse.Location = new System.Drawing.Point(331, 8);
            this.buttonBrowse.Name = "buttonBrowse";
            this.buttonBrowse.Size = new System.Drawing.Size(21, 21);
            this.buttonBrowse.TabIndex = 0;
            this.buttonBrowse.Text = "...";
            this.buttonBrowse.UseVisualStyleBackColor = true;
            this.buttonBrowse.Click += new System.EventHandler(this.buttonBrowse_Click);
            // 
            // buttonCancel
            // 
            this.buttonCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.buttonCancel.Location = new System.Drawing.Point(277, 61);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(75, 23);
            this.buttonCancel.TabIndex = 3;
            this.buttonCancel.Text = "Cancel";
            this.buttonCancel.UseVisualStyleBackColor = true;
            // 
            // buttonOk
            // 
            this.buttonOk.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonOk.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.buttonOk.Location = new System.Drawing.Point(197, 61);
            this.buttonOk.Name = "buttonOk";
            this.buttonOk.Size = new System.Drawing.Size(75, 23);
            this.buttonOk.TabIndex = 2;
            this.buttonOk.Text = "Ok";
            this.buttonOk.UseVisualStyleBackColor = true;
            // 
            // lbFolder
            // 
            this.lbFolder.Location = new System.Drawing.Point(8, 8);
            this.lbFolder.Name = "lbFolder";
            this.lbFolder.Size = new System.Drawing.Size(56, 24);
            this.lbFolder.TabIndex = 5;
            this.lbFolder.Text = "Folder";
            this.lbFolder.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // listView
            // 
            this.listView.BackColor = System.Drawing.SystemColors.Window;
            this.listView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.listView.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(122)))), ((int)(((byte)(122)))), ((int)(((byte)(122)))));
            this.listView.HighlightColor = System.Drawing.Color.Black;
            this.listView.ItemBgdAlphaHL = 48;
            this.listView.LargeImageSize = new System.Drawing.Size(32, 32);
            this.listView.Location = new System.Drawing.Point(0, 0);
            this.listView.Name = "listView";
            this.listView.SelectionColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(128)))), 0);
            this.listView.Size = new System.Drawing.Size(362, 288);
            this.listView.SmallImageSize = new System.Drawing.Size(16, 16);
            this.listView.TabIndex = 3;
            this.listView.ViewMode = Zalrafen.Repository.VListViewMode.LargeIconList;
            this.listView.SelectionChanged += new System.EventHandler(this.listView_SelectionChanged);
            this.listView.DoubleClick += new System.EventHandler(this.listView_DoubleClick);
            // 
            // folderBrowser1
            // 
            this.folderBrowser1.Description = "Select Folder";
            this.folderBrowser1.RootFolder = System.Environment.SpecialFolder.MyComputer;
            // 
            // WizardBrowser
            // 
            this.AcceptButton = this.buttonOk;
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.CancelButton = this.buttonCancel;
            this.ClientSize = new System.Drawing.Size(362, 384);
            this.Controls.Add(this.listView);
            this.Controls.Add(this.panelBottom);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Name = "WizardBrowser";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.panelBottom.ResumeLayout(false);
            this.panelBottom.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.listView)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion

    /// <summary>
    /// Double-clicking a selected item accepts the dialog just like pressing Ok.
    /// </summary>
    private void listView_DoubleClick(object sender, EventArgs e)
    {
      if (listView.SelectedItem != null)
      {
        this.DialogResult = System.Windows.Forms.DialogResult.OK;
        this.Close();
      }
    }

    /// <summary>
    /// This method hides Form.ShowDialog with new rather than overriding it, so the Ok-button
    /// refresh runs only when called through a WizardBrowser reference.
    /// </summary>
    public new DialogResult ShowDialog()
    {
      listView_SelectionChanged(this, null);
      return base.ShowDialog();
    }

    private void listView_SelectionChanged(object sender, EventArgs e)
    {
      this.buttonOk.Enabled = listView.SelectedItems.Length > 0;
    }

    /// <summary>
    /// A folder picked in the browser replaces the combo text, which Browse later returns through
    /// path.
    /// </summary>
    private void buttonBrowse_Click(object sender, EventArgs e)
    {
      if (folderBrowser1.ShowDialog() == DialogResult.OK)
        cbFolder.Text = folderBrowser1.SelectedPath;
    }
  }
}
