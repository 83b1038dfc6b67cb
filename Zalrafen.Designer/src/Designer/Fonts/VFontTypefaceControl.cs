/*
 * Provides a WinForms font picker that lists typefaces from the project's font pool and from the
 * installed system fonts in two tabs, draws a preview of the chosen one with editable sample text,
 * and can copy a system font file into the project. A host sets UriManager, which triggers a
 * rescan, and FontProperties, which selects the matching entry. Picking an entry in either list
 * copies it into the shared typeface object, which the host reads back. DialogOk, or a
 * double-click, offers to import system fonts that are not standard on XP, and the double-click
 * then raises EditDone. The installedFontsRefreshed flag limits the installed-font scan to one run
 * until Refresh or the simulated-styles box clears it.
 */
using System;
using System.Windows.Forms;
using System.Windows.Media;
using System.IO;
using Zalrafen.Fonts;
using sd = System.Drawing;
using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;
using Zalrafen.Designer.Shared;

namespace Zalrafen.Designer.Fonts
{
  /// <summary>
  /// FontProperties is an explicit interface member, so code inside the class must cast this to
  /// IFontPropertiesEditor to reach its setter.
  /// </summary>
  public class VFontTypefaceControl : UserControl, IFontPropertiesEditor
  {
    #region fields
    /// <summary>
    /// Source of project fonts and target of imports. While it is null the project tree is disabled
    /// and Import returns null.
    /// </summary>
    UriManager uriManager;
    /// <summary>
    /// The object being edited. Selection changes write into it in place, so it may be the host's
    /// own instance.
    /// </summary>
    VTypeface2 typeface;
    /// <summary>
    /// Set once the installed fonts have been scanned, so later refreshes skip that scan.
    /// </summary>
    bool installedFontsRefreshed;
    /// <summary>
    /// WPF typeface drawn in the preview. Null clears the preview image.
    /// </summary>
    System.Windows.Media.Typeface exampleTypeface;

    #endregion

    #region IFontPropertiesEditor Members

    UriManager IFontPropertiesEditor.UriManager
    {
      get
      {
        return uriManager;
      }
      set
      {
        // Assigning the same manager again does not rescan.
        if (uriManager != value)
        {
          uriManager = value;
          RefreshFonts();
        }
      }
    }

    Zalrafen.Fonts.VFontProperties IFontPropertiesEditor.FontProperties
    {
      get
      {
        return typeface;
      }
      set
      {
        // Any value that is not a VTypeface2 becomes null and leaves the tab and selection
        // unchanged.
        typeface = value as VTypeface2;
        if (typeface != null)
        {
          if (typeface.IsSystemSource)
          {
            tabControl1.SelectedTab = tabSystem;
            treeSystem.SelectTypeface(typeface);
          }
          else
          {
            tabControl1.SelectedTab = tabProject;
            treeProject.SelectTypeface(typeface);
          }
        }
      }
    }

    /// <summary>
    /// Backing delegate for EditDone. Only a double-click in either tree raises it.
    /// </summary>
    EventHandler editDone;
    public event EventHandler EditDone
    {
      add { editDone += value; }
      remove { editDone -= value; }
    }

    /// <summary>
    /// Returns true unless the user cancels the import question or the import fails. On a
    /// successful import it rewrites typeface in place.
    /// </summary>
    public bool DialogOk()
    {
      return ImportSystemFont();
    }
    #endregion

    #region ctor

    /// <summary>
    /// The settings below overwrite some designer values, for example GridLines true becomes false.
    /// At the closing RefreshFonts call uriManager is still null, so the project tree starts out
    /// disabled.
    /// </summary>
    public VFontTypefaceControl()
    {
      InitializeComponent();

      treeSystem.DoubleClick += new EventHandler(tree_DoubleClick);
      treeSystem.HideSelection = false;
      treeSystem.MultiSelect = false;
      treeSystem.Sorting = SortOrder.Ascending;
      treeSystem.HeaderStyle = ColumnHeaderStyle.None;
      treeSystem.GridLines = false;
      treeSystem.ShowFontGroups = false;

      treeProject.HideSelection = false;
      treeProject.MultiSelect = false;
      treeProject.Sorting = SortOrder.Ascending;
      treeProject.HeaderStyle = ColumnHeaderStyle.None;
      treeProject.GridLines = false;
      treeProject.ShowFontGroups = true;
      treeProject.DoubleClick += new EventHandler(tree_DoubleClick);

      // Overrides the designer setting, which leaves Browse disabled.
      bBrowse.Enabled = true;

      RefreshFonts();
    }

    /// <summary>
    /// Rescans fonts and refills the trees, keeping the current selection. It runs from the
    /// constructor, the UriManager setter, Refresh, Browse and the simulated-styles box.
    /// </summary>
    private void RefreshFonts()
    {
      // Skipped in the designer, where no font scan or progress window should run.
      if (!DesignMode)
      {
        // The progress form is disposed in the finally block even when a scan throws.
        ProgressForm pf = ProgressForm.Create();
        // Max starts at 1 and grows by both font counts before the trees are filled. For example,
        // 3 project fonts and 200 system fonts give 204.
        ProgressItem pi = new ProgressItem("Scanning Fonts", Zalrafen.Kernel.ProgressType.Absolute, 1, pf);
        try
        {
          // The selection is read before the trees are refilled, then re-applied at the end
          // through the FontProperties setter, which also switches to the matching tab.
          VTypeface2 prevSelection = (tabControl1.SelectedTab != tabSystem) ? treeProject.GetSelectedFont() : treeSystem.GetSelectedFont();

          VTypeface2[] systemFonts = null;
          // Installed fonts are scanned only once. Later calls leave systemFonts null and keep the
          // system tree as it is, until Refresh or the simulated-styles box clears the flag.
          if (!installedFontsRefreshed)
            systemFonts = VTypeface2.GetInstalledTypefaces(pi);
          // Reached only after the scan returns. If the scan throws, the flag stays false and the
          // next refresh scans again.
          installedFontsRefreshed = true;

          VTypeface2[] projectFonts = null;
          if (uriManager != null)
            projectFonts = VTypeface2.GetTypefaces(uriManager);

          // extend max progress value
          pi.Max += projectFonts == null ? 0 : projectFonts.Length;
          pi.Max += systemFonts == null ? 0 : systemFonts.Length;

          // now fill the trees
          treeProject.SetFonts(projectFonts, cbShowSimulatedStyles.Checked, pi);
          // Without a UriManager there are no project fonts, so the project tree is disabled.
          treeProject.Enabled = projectFonts != null;
          if (systemFonts != null)
            treeSystem.SetFonts(systemFonts, cbShowSimulatedStyles.Checked, pi);

          if (prevSelection != null)
          {
            // The setter is used here for its tab switch and tree selection.
            var fonts = ((IFontPropertiesEditor)this);
            VTypeface2 current = typeface;
            fonts.FontProperties = prevSelection;
            // Restores the field so the object the host passed in stays the edited one, not the
            // tree's item.
            typeface = current;
          }
        }
        finally
        {
          pf.Dispose();
        }

        // Both trees end up grouped after any refresh outside design mode, whatever the
        // constructor set.
        treeProject.ShowFontGroups = true;
        treeSystem.ShowFontGroups = true;
      }
    }
    #endregion

    #region event handler

    private void VFontTypefaceControl_Load(object sender, EventArgs e)
    {
    }

    /// <summary>
    /// Shared by both trees. It reads the visible tab's selection, so a change in a hidden tree
    /// still follows the visible tab.
    /// </summary>
    private void treeView_SelectedIndexChanged(object sender, EventArgs e)
    {
      try
      {
        VTypeface2 vt = tabControl1.SelectedTab != tabSystem ? treeProject.GetSelectedFont() : treeSystem.GetSelectedFont();
        if (vt != null)
          vt.TryGetTypeface(uriManager, out exampleTypeface);
        else
          exampleTypeface = null;

        UpdateExample();

        // Copies into the object passed in through FontProperties instead of replacing it, so the
        // caller's instance holds the choice; with none passed in, into a copy of its own, never
        // into the tree's item.
        if (vt != null)
        {
          if (typeface == null)
            typeface = (VTypeface2)vt.Clone();
          else
            typeface.CopyFrom(vt);
        }
      }
      catch (Exception exc)
      {
        // Errors only reach the console. The preview and typeface may be left half updated.
        Console.WriteLine(exc.Message);
      }
    }

    /// <summary>
    /// EditDone is raised whatever ImportSystemFont returns, Cancel included.
    /// </summary>
    private void tree_DoubleClick(object sender, EventArgs e)
    {
      ImportSystemFont();
      if (editDone != null)
        editDone(this, EventArgs.Empty);
    }

    /// <summary>
    /// Only system-sourced selections are checked. Project fonts and a null typeface return true at
    /// once.
    /// </summary>
    private bool ImportSystemFont()
    {
      if (typeface != null && typeface.IsSystemSource)
      {
        // Fonts that are standard on XP leave the result at No, so they are kept as system fonts
        // without asking. The Vista check comes first, so a Vista-only font gets that message.
        var dlgResult = DialogResult.No;
        if (typeface.WindowsVista)
          dlgResult = ImportQuery("is available on Windows Vista only!", typeface);
        else if (!typeface.WindowsXP)
          dlgResult = ImportQuery("is no Windows standard font!", typeface);

        // Cancel makes DialogOk return false. A failed import at 207 does the same.
        if (dlgResult == DialogResult.Cancel)
          return false;

        if (dlgResult == DialogResult.Yes)
        {
          // On success the project copy replaces the system entry in typeface, so the object
          // afterwards points into the project's font pool.
          VTypeface2 importedTypeface = Import(typeface, uriManager);
          if (importedTypeface == null)
            return false;
          typeface.CopyFrom(importedTypeface);
        }
      }

      return true;
    }

    /// <summary>
    /// Copies the font file behind a system typeface into the project's Fonts pool and returns the
    /// matching project typeface. It returns null if any step fails or nothing matches.
    /// </summary>
    private VTypeface2 Import(VTypeface2 from, UriManager uriManager)
    {
      if (from == null || uriManager == null || !from.IsSystemSource)
        return null;

      Typeface tf;
      GlyphTypeface gtf;
      ZalrafenUri vu; long pos, len;
      ZalrafenProjectSchemeManager vpsm;

      // Each step depends on the one before it: the glyph typeface gives the font file URI, the
      // file is copied into the Fonts pool, and the project scheme manager gives the target
      // folder. The first failure ends the chain and the method returns null.
      if (from.TryGetTypeface(uriManager, out tf) && tf.TryGetGlyphTypeface(out gtf) && (vu = ImportFile.Import(uriManager, DataPool.Fonts, ZalrafenUri.FromAbsoluteUri(gtf.FontUri.AbsoluteUri))) != null &&
        (vpsm = uriManager.SchemeManagers["zalrafen"] as ZalrafenProjectSchemeManager) != null)
      {
        // The pool folder's full path becomes the base URI for each typeface built from the copied
        // file.
        string full = vpsm.FullPath(DataPool.Fonts);
        Uri duri = new Uri(full);

        // now find typeface reference
        foreach (Typeface t in System.Windows.Media.Fonts.GetTypefaces(uriManager.GetLocalFSPath(vu, out pos, out len)))
        {
          VTypeface2 vt = new VTypeface2(t, duri);
          // A font file can hold several typefaces. The imported one is matched by the tail of its
          // source, ignoring case, and by the same style as the system font.
          if (vt.Source.EndsWith(from.Source, StringComparison.OrdinalIgnoreCase) && vt.EqualsInStyle(from))
            return vt;
        }
      }

      return null;
    }

    /// <summary>
    /// The typeface is formatted through its ToString in front of the message. The Yes button is
    /// the default.
    /// </summary>
    private DialogResult ImportQuery(string message, VTypeface2 tf)
    {
      message = string.Format("{0} {1}\nIt is highly recommended to import that font to your\nZalrafen Project folder to ensure its availablity on\nthe target system!\n\nDo you want to copy the font?", tf, message);
      return MessageBox.Show(message, "Import Font?", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
    }

    private void tbExample_TextChanged(object sender, EventArgs e)
    {
      UpdateExample();
    }

    private void cbRTL_CheckedChanged(object sender, EventArgs e)
    {
      tbExample.RightToLeft = cbRTL.Checked ? RightToLeft.Yes : RightToLeft.No;
      UpdateExample();
    }

    /// <summary>
    /// Clearing the flag forces the installed fonts to be rescanned, not just the project fonts.
    /// </summary>
    private void bRefresh_Click(object sender, EventArgs e)
    {
      // reset refreshed flag to refresh installed fonts
      installedFontsRefreshed = false;

      RefreshFonts();
    }

    /// <summary>
    /// If the dialog returns null, only the refresh runs. A file outside the project is first
    /// copied into the Fonts pool.
    /// </summary>
    private void bBrowse_Click(object sender, EventArgs e)
    {
      FileSelectionType type;
      ZalrafenUri fontUri = UseFileDialogs.SelectFileToOpen(DataPool.Fonts, this.uriManager, null, out type);

      if (fontUri != null && !fontUri.IsZalrafen)
        fontUri = ImportFile.Import(uriManager, DataPool.Fonts, fontUri);  // convert to zalrafen format first

      // The installed-fonts flag is not reset here, so only project fonts are rescanned.
      RefreshFonts();
    }

    private void cbShowSimulatedStyles_CheckedChanged(object sender, EventArgs e)
    {
      // The system tree is only refilled on a rescan, so the new checkbox state needs the flag
      // cleared to reach that tree.
      installedFontsRefreshed = false;
      RefreshFonts();
    }
    #endregion

    /// <summary>
    /// Redraws so the bitmap matches the new panel size.
    /// </summary>
    private void panelExample_SizeChanged(object sender, EventArgs e)
    {
      UpdateExample();
    }

    /// <summary>
    /// Called for text, RTL, size and selection changes. The current image is passed back into
    /// DrawTextOnBitmap together with the panel's width and height.
    /// </summary>
    private void UpdateExample()
    {
      try
      {
        // If drawing throws, the assignment is skipped and the panel keeps its previous image.
        if (exampleTypeface != null)
          panelExample.Image = VTypeface2.DrawTextOnBitmap(panelExample.Image as sd.Bitmap, exampleTypeface, tbExample.Text, 0, panelExample.Width, panelExample.Height, cbRTL.Checked, null);
        else
          panelExample.Image = null;
      }
      catch
      {
      }
    }

    #region Component Designer generated code

    /// <summary>
    /// Disposed in Dispose only when not null.
    /// </summary>
    private System.ComponentModel.IContainer components = null;

    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    /// <summary>
    /// tabControl1 is added before the three bottom-docked panels, so with Fill docking it takes
    /// whatever space they leave. The Project tab comes first and is selected at start. The
    /// constructor later overrides bBrowse.Enabled, GridLines and ShowFontGroups.
    /// </summary>
    private void InitializeComponent()
    {
      this.tabControl1 = new System.Windows.Forms.TabControl();
      this.tabProject = new System.Windows.Forms.TabPage();
      this.treeProject = new VFontTreeView();
      this.tabSystem = new System.Windows.Forms.TabPage();
      this.treeSystem = new VFontTreeView();
      this.panelExample = new System.Windows.Forms.PictureBox();
      this.tbExample = new System.Windows.Forms.TextBox();
      this.cbRTL = new System.Windows.Forms.CheckBox();
      this.pExample = new System.Windows.Forms.Panel();
      this.pTextInput = new System.Windows.Forms.Panel();
      this.pButtons = new System.Windows.Forms.Panel();
      this.cbShowSimulatedStyles = new System.Windows.Forms.CheckBox();
      this.bBrowse = new System.Windows.Forms.Button();
      this.bRefresh = new System.Windows.Forms.Button();
      this.tabControl1.SuspendLayout();
      this.tabProject.SuspendLayout();
      this.tabSystem.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize)(this.panelExample)).BeginInit();
      this.pExample.SuspendLayout();
      this.pTextInput.SuspendLayout();
      this.pButtons.SuspendLayout();
      this.SuspendLayout();
      // 
      // tabControl1
      // 
      this.tabControl1.Controls.Add(this.tabProject);
      this.tabControl1.Controls.Add(this.tabSystem);
      this.tabControl1.Dock = System.Windows.Forms.DockStyle.Fill;
      this.tabControl1.Location = new System.Drawing.Point(0, 0);
      this.tabControl1.Name = "tabControl1";
      this.tabControl1.SelectedIndex = 0;
      this.tabControl1.Size = new System.Drawing.Size(300, 250);
      this.tabControl1.TabIndex = 0;
      // 
      // tabProject
      // 
      this.tabProject.Controls.Add(this.treeProject);
      this.tabProject.Location = new System.Drawing.Point(4, 22);
      this.tabProject.Name = "tabProject";
      this.tabProject.Padding = new System.Windows.Forms.Padding(3);
      this.tabProject.Size = new System.Drawing.Size(292, 224);
      this.tabProject.TabIndex = 0;
      this.tabProject.Text = "Project";
      this.tabProject.UseVisualStyleBackColor = true;
      // 
      // treeProject
      // 
      this.treeProject.Dock = System.Windows.Forms.DockStyle.Fill;
      this.treeProject.FullRowSelect = true;
      this.treeProject.GridLines = true;
      this.treeProject.HideSelection = false;
      this.treeProject.Location = new System.Drawing.Point(3, 3);
      this.treeProject.MultiSelect = false;
      this.treeProject.Name = "treeProject";
      this.treeProject.ShowFontGroups = false;
      this.treeProject.ShowItemToolTips = true;
      this.treeProject.Size = new System.Drawing.Size(286, 218);
      this.treeProject.Sorting = System.Windows.Forms.SortOrder.Ascending;
      this.treeProject.TabIndex = 1;
      this.treeProject.UseCompatibleStateImageBehavior = false;
      this.treeProject.View = System.Windows.Forms.View.SmallIcon;
      this.treeProject.SelectedIndexChanged += new System.EventHandler(this.treeView_SelectedIndexChanged);
      // 
      // tabSystem
      // 
      this.tabSystem.Controls.Add(this.treeSystem);
      this.tabSystem.Location = new System.Drawing.Point(4, 22);
      this.tabSystem.Name = "tabSystem";
      this.tabSystem.Padding = new System.Windows.Forms.Padding(3);
      this.tabSystem.Size = new System.Drawing.Size(342, 230);
      this.tabSystem.TabIndex = 1;
      this.tabSystem.Text = "System";
      this.tabSystem.UseVisualStyleBackColor = true;
      // 
      // treeSystem
      // 
      this.treeSystem.Dock = System.Windows.Forms.DockStyle.Fill;
      this.treeSystem.FullRowSelect = true;
      this.treeSystem.GridLines = true;
      this.treeSystem.HideSelection = false;
      this.treeSystem.Location = new System.Drawing.Point(3, 3);
      this.treeSystem.MultiSelect = false;
      this.treeSystem.Name = "treeSystem";
      this.treeSystem.ShowFontGroups = false;
      this.treeSystem.ShowItemToolTips = true;
      this.treeSystem.Size = new System.Drawing.Size(336, 224);
      this.treeSystem.Sorting = System.Windows.Forms.SortOrder.Ascending;
      this.treeSystem.TabIndex = 0;
      this.treeSystem.UseCompatibleStateImageBehavior = false;
      this.treeSystem.View = System.Windows.Forms.View.SmallIcon;
      this.treeSystem.SelectedIndexChanged += new System.EventHandler(this.treeView_SelectedIndexChanged);
      // 
      // panelExample
      // 
      this.panelExample.BackColor = System.Drawing.Color.Black;
      this.panelExample.Dock = System.Windows.Forms.DockStyle.Fill;
      this.panelExample.Location = new System.Drawing.Point(5, 5);
      this.panelExample.Name = "panelExample";
      this.panelExample.Size = new System.Drawing.Size(290, 50);
      this.panelExample.TabIndex = 1;
      this.panelExample.TabStop = false;
      this.panelExample.SizeChanged += new System.EventHandler(this.panelExample_SizeChanged);
      // 
      // tbExample
      // 
      this.tbExample.Dock = System.Windows.Forms.DockStyle.Fill;
      this.tbExample.Location = new System.Drawing.Point(5, 5);
      this.tbExample.Name = "tbExample";
      this.tbExample.Size = new System.Drawing.Size(242, 20);
      this.tbExample.TabIndex = 2;
      this.tbExample.Text = "ABC abc 123";
      this.tbExample.TextChanged += new System.EventHandler(this.tbExample_TextChanged);
      // 
      // cbRTL
      // 
      this.cbRTL.CheckAlign = System.Drawing.ContentAlignment.MiddleRight;
      this.cbRTL.Dock = System.Windows.Forms.DockStyle.Right;
      this.cbRTL.Location = new System.Drawing.Point(247, 5);
      this.cbRTL.Name = "cbRTL";
      this.cbRTL.Size = new System.Drawing.Size(48, 22);
      this.cbRTL.TabIndex = 3;
      this.cbRTL.Text = "RTL";
      this.cbRTL.UseVisualStyleBackColor = true;
      this.cbRTL.CheckedChanged += new System.EventHandler(this.cbRTL_CheckedChanged);
      // 
      // pExample
      // 
      this.pExample.Controls.Add(this.panelExample);
      this.pExample.Dock = System.Windows.Forms.DockStyle.Bottom;
      this.pExample.Location = new System.Drawing.Point(0, 277);
      this.pExample.Name = "pExample";
      this.pExample.Padding = new System.Windows.Forms.Padding(5);
      this.pExample.Size = new System.Drawing.Size(300, 60);
      this.pExample.TabIndex = 4;
      // 
      // pTextInput
      // 
      this.pTextInput.Controls.Add(this.tbExample);
      this.pTextInput.Controls.Add(this.cbRTL);
      this.pTextInput.Dock = System.Windows.Forms.DockStyle.Bottom;
      this.pTextInput.Location = new System.Drawing.Point(0, 337);
      this.pTextInput.Name = "pTextInput";
      this.pTextInput.Padding = new System.Windows.Forms.Padding(5);
      this.pTextInput.Size = new System.Drawing.Size(300, 32);
      this.pTextInput.TabIndex = 5;
      // 
      // pButtons
      // 
      this.pButtons.Controls.Add(this.cbShowSimulatedStyles);
      this.pButtons.Controls.Add(this.bBrowse);
      this.pButtons.Controls.Add(this.bRefresh);
      this.pButtons.Dock = System.Windows.Forms.DockStyle.Bottom;
      this.pButtons.Location = new System.Drawing.Point(0, 250);
      this.pButtons.Name = "pButtons";
      this.pButtons.Size = new System.Drawing.Size(300, 27);
      this.pButtons.TabIndex = 6;
      // 
      // cbShowSimulatedStyles
      // 
      this.cbShowSimulatedStyles.AutoSize = true;
      this.cbShowSimulatedStyles.Location = new System.Drawing.Point(169, 6);
      this.cbShowSimulatedStyles.Name = "cbShowSimulatedStyles";
      this.cbShowSimulatedStyles.Size = new System.Drawing.Size(129, 17);
      this.cbShowSimulatedStyles.TabIndex = 1;
      this.cbShowSimulatedStyles.Text = "Show simulated styles";
      this.cbShowSimulatedStyles.UseVisualStyleBackColor = true;
      this.cbShowSimulatedStyles.CheckedChanged += new System.EventHandler(this.cbShowSimulatedStyles_CheckedChanged);
      // 
      // bBrowse
      // 
      this.bBrowse.Enabled = false;
      this.bBrowse.Location = new System.Drawing.Point(88, 3);
      this.bBrowse.Name = "bBrowse";
      this.bBrowse.Size = new System.Drawing.Size(75, 23);
      this.bBrowse.TabIndex = 0;
      this.bBrowse.Text = "Browse";
      this.bBrowse.UseVisualStyleBackColor = true;
      this.bBrowse.Click += new System.EventHandler(this.bBrowse_Click);
      // 
      // bRefresh
      // 
      this.bRefresh.Location = new System.Drawing.Point(7, 3);
      this.bRefresh.Name = "bRefresh";
      this.bRefresh.Size = new System.Drawing.Size(75, 23);
      this.bRefresh.TabIndex = 0;
      this.bRefresh.Text = "Refresh";
      this.bRefresh.UseVisualStyleBackColor = true;
      this.bRefresh.Click += new System.EventHandler(this.bRefresh_Click);
      // 
      // VFontTypefaceControl
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.Controls.Add(this.tabControl1);
      this.Controls.Add(this.pButtons);
      this.Controls.Add(this.pExample);
      this.Controls.Add(this.pTextInput);
      this.Name = "VFontTypefaceControl";
      this.Size = new System.Drawing.Size(300, 369);
      this.Load += new System.EventHandler(this.VFontTypefaceControl_Load);
      this.tabControl1.ResumeLayout(false);
      this.tabProject.ResumeLayout(false);
      this.tabSystem.ResumeLayout(false);
      ((System.ComponentModel.ISupportInitialize)(this.panelExample)).EndInit();
      this.pExample.ResumeLayout(false);
      this.pTextInput.ResumeLayout(false);
      this.pTextInput.PerformLayout();
      this.pButtons.ResumeLayout(false);
      this.pButtons.PerformLayout();
      this.ResumeLayout(false);
    }

    private System.Windows.Forms.TabControl tabControl1;
    private System.Windows.Forms.TabPage tabProject;
    private System.Windows.Forms.TabPage tabSystem;
    private System.Windows.Forms.PictureBox panelExample;
    private System.Windows.Forms.TextBox tbExample;
    private System.Windows.Forms.CheckBox cbRTL;
    private System.Windows.Forms.Panel pExample;
    private System.Windows.Forms.Panel pTextInput;
    /// <summary>
    /// Both lists supply SetFonts, GetSelectedFont and SelectTypeface, which RefreshFonts, the
    /// selection handler and the FontProperties setter use.
    /// </summary>
    private VFontTreeView treeSystem;
    private VFontTreeView treeProject;
    private System.Windows.Forms.Panel pButtons;
    private System.Windows.Forms.Button bBrowse;
    private System.Windows.Forms.Button bRefresh;
    private System.Windows.Forms.CheckBox cbShowSimulatedStyles;

    #endregion
  }
}
