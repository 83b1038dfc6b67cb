/*
 * A user control that shows a StageEditorCtrl below a toolbar holding a layout picker and a
 * machine-ID override menu. Setting Renderer moves the layout-name and layout-index subscriptions
 * from the old renderer's layout manager to the new one. A layout-name change rebuilds the picker
 * and then runs the index handler, which checks the active entry. Picking a layout writes
 * CurrentLayoutIndex, and the index handler then refreshes the picker's checks. The ID menu passes
 * a chosen ID to MachineConfig and relabels its button.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Sys;
using Zalrafen.Designer.Shared;
using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Designer
{
  public class StageEditorWindow : UserControl
  {
    private System.ComponentModel.IContainer components;
    private System.Windows.Forms.ToolStrip toolsTop;
    private System.Windows.Forms.ToolStripDropDownButton tbLayout;
    private System.Windows.Forms.ToolStripButton tsLayoutSelect;
    private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
    private StageEditorCtrl tree;
    private System.Windows.Forms.ToolStripSplitButton tsRendererMachineID;

    /// <summary>
    /// Checks the entry whose int Tag matches CurrentLayoutIndex and copies its text and image onto
    /// the button. Entries without an int Tag, such as the separator and the trailing open-scene
    /// item, are skipped.
    /// </summary>
    private void RenderLayoutManager_LayoutIndexChanged(object sender, EventArgs e)
    {
      // Update DropDown Checkboxes
      tbLayout.DisplayStyle = ToolStripItemDisplayStyle.ImageAndText;
      for (int i = 0;i < tbLayout.DropDown.Items.Count;i++)
      {
        var mi = tbLayout.DropDown.Items[i] as ToolStripMenuItem;
        if (mi != null && mi.Tag is int)
        {
          if ((int)mi.Tag == Global.Renderer.RenderLayoutManager.CurrentLayoutIndex)
          {
            mi.Checked = true;
            tbLayout.Text = mi.Text;
            tbLayout.Image = mi.Image;
          }
          else
          {
            mi.Checked = false;
          }
        }
      }

      // Update Edit Button
      var edit = tbLayout.DropDown.Items[(tbLayout.DropDown.Items.Count - 1)];
      // The last drop-down entry is taken to be the open-scene item that the names handler
      // appends. It is enabled only when a current layout scene exists and is not internal.
      edit.Enabled = Global.Renderer.RenderLayoutManager.CurrentLayoutScene != null && !Global.Renderer.RenderLayoutManager.CurrentLayoutScene.IsInternalScene;
    }

    public StageEditorWindow()
    {
      InitializeComponent();

      // Replaces the background colour set in InitializeComponent with the shared tool-window
      // colour.
      tree.BackColor = Zalrafen.Kernel.ZalrafenStyle.ToolWindowBackground;
      tsRendererMachineID.DisplayStyle = ToolStripItemDisplayStyle.Text;
      tsRendererMachineID.ToolTipText = "Override MachineID for testing purposes";
      UpdateRendererMachineID();

      // hide machine ID.
      if (Zalrafen.License.LicInfo.Edition == Zalrafen.License.LicEdition.VE)
      {
        // For the VE edition the ID button is both hidden and disabled, so its menu cannot be
        // opened.
        tsRendererMachineID.Visible = false;
        tsRendererMachineID.Enabled = false;
      }

      // Adds nine entries: Tag 0 shows the configured ID and is followed by a separator, then test
      // IDs 1 to 8. Each gets Ctrl+Alt+Shift plus its digit, so i = 3 gives Keys.D3.
      for (int i = 0;i <= 8;i++)
      {
        var mi = new ToolStripMenuItem();
        if (i == 0)
          mi.Text = string.Format("As Machine Config ({0})", Zalrafen.Kernel.Sys.MachineConfig.CONFIG.General.ID);
        else
          mi.Text = string.Format("Test ID {0}", i);
        mi.Tag = i;
        mi.ShortcutKeys = Keys.Control | Keys.Alt | Keys.Shift | (Keys)((int)Keys.D0 + i);

        tsRendererMachineID.DropDown.Items.Add(mi);
        if (i == 0)
          tsRendererMachineID.DropDown.Items.Add(new ToolStripSeparator());

      }

    }

    private void tsRendererMachineID_ButtonClick(object sender, EventArgs e)
    {
      tsRendererMachineID.ShowDropDown();
    }

    private void tsRendererMachineID_DropDownOpening(object sender, EventArgs e)
    {
      for (int i = 0;i < tsRendererMachineID.DropDown.Items.Count;i++)
      {
        // Checks the entry whose Tag equals the current override ID, so an override of 0 checks
        // the machine-config entry.
        if (tsRendererMachineID.DropDown.Items[i] is ToolStripMenuItem)
          ((ToolStripMenuItem)tsRendererMachineID.DropDown.Items[i]).Checked = (int)tsRendererMachineID.DropDown.Items[i].Tag == Zalrafen.Kernel.Sys.MachineConfig.GetOverrideID();
      }
    }

    private void tsRendererMachineID_DropDownItemClicked(object sender, ToolStripItemClickedEventArgs e)
    {
      var mi = e.ClickedItem as ToolStripMenuItem;
      if (mi == null || !(mi.Tag is int))
        return;
      // The entry's Tag is passed as the new ID, and the button label is refreshed straight after.
      MachineConfig.SetID((int)mi.Tag);
      UpdateRendererMachineID();
    }

    private void UpdateRendererMachineID()
    {
      // An override of 0 falls back to the configured ID, so the label always shows the ID in
      // effect, e.g. an override of 5 shows "ID 5".
      int t = MachineConfig.GetOverrideID();
      if (t == 0)
        t = MachineConfig.GetID();
      tsRendererMachineID.Text = string.Format("ID {0}", t);
    
    }

    public void FullUpdate()
    {
      tree.FullUpdate();
    }

    internal ToolStripDropDownButton GetLayoutDropDown()
    {
      return this.tbLayout;
    }

    internal ToolStripButton GetLayoutSelectButton()
    {
      return this.tsLayoutSelect;
    }

    void RenderLayoutManager_LayoutNamesChanged(object sender, EventArgs e)
    {
      this.tbLayout.DropDown.Items.Clear();

      string[] layouts = Global.Renderer.RenderLayoutManager.LayoutNames;
      for (int i = 0;i < layouts.Length;i++)
      {
        var mi = new ToolStripMenuItem(layouts[i], null, Layout_Clicked);
        // Tags are shifted down by one, so the first name gets -1 and name i matches config entry
        // i - 1. For example, i = 2 gets Tag 2 - 1 = 1 and reads List[1]. Only the first ten names
        // (i = 0 to 9) get a Ctrl+Shift+digit shortcut.
        mi.Tag = i - 1;
        mi.Image = Properties.Resources.Layout;

        if (i < 10)
          mi.ShortcutKeys = Keys.Control | Keys.Shift | (Keys.D0 + i);
        
        // Try Get Tool Tip and Image from Config
        if (i > 0)
        {
          // Any failure while reading the project config is swallowed, leaving the item with the
          // default image and no tooltip.
          try
          {
            string tt = Global.ProjectManager.CurrentProjectFile.Config.Layout.List[i - 1].Description;
            if (tt == null)
              tt = mi.Text;
            mi.ToolTipText = tt;

            Image ip = Global.ProjectManager.CurrentProjectFile.Config.Layout.List[i - 1].Image;
            if (ip != null)
              mi.Image = ip;
          }
          catch { }
        }

        
        this.tbLayout.DropDown.Items.Add(mi);
      }
      // The separator and open-scene item must stay last, because the index handler enables the
      // final item.
      this.tbLayout.DropDown.Items.Add(new ToolStripSeparator());

      this.tbLayout.DropDown.Items.Add(new ToolStripMenuItem("Open Current Layout Scene", Properties.Resources._04, OpenCurrentLayoutScene));

      // Re-applies the check marks and the open-scene item's enabled state to the newly built
      // items.
      RenderLayoutManager_LayoutIndexChanged(this, null);
    }

    private void Layout_Clicked(object sender, EventArgs e)
    {
      try
      {
        int i = (int)((ToolStripMenuItem)sender).Tag;

        // The new index is written between DisableSceneEvents and EnableSceneEvents.
        Global.Renderer.RenderLayoutManager.DisableSceneEvents();
        Global.Renderer.RenderLayoutManager.CurrentLayoutIndex = i;
        Global.Renderer.RenderLayoutManager.EnableSceneEvents();


      }
      catch (Exception exc)
      {
        VLog.Error( "MAIN", "Changing Layout failed", exc, VPopup.REPORT );
      }
    }

    private void OpenCurrentLayoutScene(object sender, EventArgs e)
    {
      try
      {
        ISceneHandle p = Global.Renderer.RenderLayoutManager.CurrentLayoutScene;
        // Only scenes that are neither internal nor runtime are loaded into the editor.
        if (p != null && !p.IsInternalScene && !p.IsRuntimeScene)
          Global.ProjectManager.LoadScene(p);
      }
      catch (Exception exc)
      {
        VLog.Error("MAIN", "Error opening Layout Scene", exc, VPopup.REPORT);
      }    
    }


    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public VRenderer Renderer
    {
      get
      {
        return tree.Renderer;
      }
      set
      {
        // The check compares object references, so assigning the same renderer again does nothing.
        // The cleared picker is rebuilt only when the new manager raises LayoutNamesChanged.
        if ((object)tree.Renderer != (object)value)
        {
          this.tbLayout.DropDown.Items.Clear();

          if (tree.Renderer != null)
          {
            tree.Renderer.RenderLayoutManager.LayoutNamesChanged -= new EventHandler(RenderLayoutManager_LayoutNamesChanged);
            tree.Renderer.RenderLayoutManager.LayoutIndexChanged -= new EventHandler(RenderLayoutManager_LayoutIndexChanged);

          }

          tree.Renderer = value;

          if (tree.Renderer != null)
          {
            tree.Renderer.RenderLayoutManager.LayoutNamesChanged += new EventHandler(RenderLayoutManager_LayoutNamesChanged);
            tree.Renderer.RenderLayoutManager.LayoutIndexChanged += new EventHandler(RenderLayoutManager_LayoutIndexChanged);
          }

        }
      }
    }

    private void tsLayoutSelect_Click(object sender, EventArgs e)
    {
      // Try Get Layout Scene
      try
      {
        Zalrafen.Kernel.Sys.ISceneHandle handle = Global.Renderer.RenderLayoutManager.GetCurrentLayoutScene();

        if (handle != null)
        {
          // The scene is cast to VModule and its MainContainer is shown in the property editor.
          // Any exception here, including a failed cast, is ignored.
          VDesigner.PropertyEditor.SetSelectedObjects(new object[] { ((Zalrafen.Kernel.Sys.VModule)handle.Scene).MainContainer }, true);
        }
      }
      catch (Exception)
      {
      }
    }

    private void tbLayout_DoubleClick(object sender, EventArgs e)
    {
      OpenCurrentLayoutScene(this, null);
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(StageEditorWindow));
      this.toolsTop = new System.Windows.Forms.ToolStrip();
      this.tsLayoutSelect = new System.Windows.Forms.ToolStripButton();
      this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
      this.tbLayout = new System.Windows.Forms.ToolStripDropDownButton();
      this.tsRendererMachineID = new System.Windows.Forms.ToolStripSplitButton();
      this.tree = new StageEditorCtrl();
      this.toolsTop.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize)(this.tree)).BeginInit();
      this.SuspendLayout();
      // 
      // toolsTop
      // 
      this.toolsTop.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
      this.toolsTop.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
      this.tsRendererMachineID,
      this.tsLayoutSelect,
      this.toolStripSeparator1,
      this.tbLayout});
      this.toolsTop.LayoutStyle = System.Windows.Forms.ToolStripLayoutStyle.Flow;
      this.toolsTop.Location = new System.Drawing.Point(0, 0);
      this.toolsTop.Name = "toolsTop";
      this.toolsTop.Size = new System.Drawing.Size(699, 23);
      this.toolsTop.TabIndex = 1;
      this.toolsTop.Text = "tools";
      // 
      // tsLayoutSelect
      // 
      this.tsLayoutSelect.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
      this.tsLayoutSelect.Image = Properties.Resources.LayoutSel;
      this.tsLayoutSelect.ImageTransparentColor = System.Drawing.Color.Magenta;
      this.tsLayoutSelect.Name = "tsLayoutSelect";
      this.tsLayoutSelect.Size = new System.Drawing.Size(23, 20);
      this.tsLayoutSelect.Text = "Select Current Layout In Property Editor";
      this.tsLayoutSelect.Click += new System.EventHandler(this.tsLayoutSelect_Click);
      // 
      // toolStripSeparator1
      // 
      this.toolStripSeparator1.Name = "toolStripSeparator1";
      this.toolStripSeparator1.Size = new System.Drawing.Size(6, 23);
      // 
      // tbLayout
      // 
      this.tbLayout.DoubleClickEnabled = true;
      this.tbLayout.Image = Properties.Resources.Layout;
      this.tbLayout.ImageTransparentColor = System.Drawing.Color.Magenta;
      this.tbLayout.Name = "tbLayout";
      this.tbLayout.Size = new System.Drawing.Size(42, 20);
      this.tbLayout.Text = "  ";
      this.tbLayout.ToolTipText = "Select Current Layout";
      this.tbLayout.DoubleClick += new System.EventHandler(this.tbLayout_DoubleClick);
      // 
      // tsRendererMachineID
      // 
      this.tsRendererMachineID.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
      this.tsRendererMachineID.Image = ((System.Drawing.Image)(resources.GetObject("tsRendererMachineID.Image")));
      this.tsRendererMachineID.ImageTransparentColor = System.Drawing.Color.Magenta;
      this.tsRendererMachineID.Name = "tsRendererMachineID";
      this.tsRendererMachineID.Size = new System.Drawing.Size(43, 17);
      this.tsRendererMachineID.Text = "ID 0";
      this.tsRendererMachineID.ButtonClick += new System.EventHandler(this.tsRendererMachineID_ButtonClick);
      this.tsRendererMachineID.DropDownOpening += new System.EventHandler(this.tsRendererMachineID_DropDownOpening);
      this.tsRendererMachineID.DropDownItemClicked += new System.Windows.Forms.ToolStripItemClickedEventHandler(this.tsRendererMachineID_DropDownItemClicked);
      // 
      // tree
      // 
      this.tree.AllowDrop = true;
      this.tree.BackColor = System.Drawing.Color.FromArgb(202, 204, 208);
      this.tree.Dock = System.Windows.Forms.DockStyle.Fill;
      this.tree.ForeColor = System.Drawing.Color.FromArgb(122, 124, 129);
      this.tree.Location = new System.Drawing.Point(0, 23);
      this.tree.Name = "tree";
      this.tree.ScrollArrow = 10;
      this.tree.ScrollPadding = 10;
      this.tree.ScrollPage = 40;
      this.tree.Size = new System.Drawing.Size(699, 298);
      this.tree.TabIndex = 2;
      // 
      // StageEditorWindow
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.Controls.Add(this.tree);
      this.Controls.Add(this.toolsTop);
      this.Name = "SceneTreeWindow";
      this.Size = new System.Drawing.Size(699, 321);
      this.toolsTop.ResumeLayout(false);
      this.toolsTop.PerformLayout();
      ((System.ComponentModel.ISupportInitialize)(this.tree)).EndInit();
      this.ResumeLayout(false);
      this.PerformLayout();

    }
  }
}
