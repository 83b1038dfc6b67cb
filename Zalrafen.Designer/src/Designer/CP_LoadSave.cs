/*
 * Edits the scene load and save settings through a WinForms options panel: auto-save interval,
 * saving the runtime scene, and an optional downwards-compatibility version. Activate takes a
 * CFG_LoadSave object and copies its values into the controls through UpdateAll. The checkbox
 * handlers then show, hide or prefill the related inputs as the user clicks. Deactivate writes the
 * control values back into the same object and returns it, so Activate must run before Deactivate.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using Zalrafen.Designer.Shared;

namespace Zalrafen.Designer
{
  /// <summary>
  /// Configuration Editor for Scene Load Save
  /// </summary>
  [Description("Load and Save options for Scenes")]
  public class CP_LoadSave : System.Windows.Forms.UserControl, Zalrafen.Kernel.IConfigEditor
  {
    /// <summary>
    /// minimal Version that can be checked for downwards compatibility
    /// </summary>
    private static Version R5_12 = new Version(2,5,12);

    #region Constructor
    public CP_LoadSave()
    {
      InitializeComponent();

      // Without professional features the runtime-scene option is hidden and unchecked, and
      // Deactivate also forces that setting to false.
      if (!Zalrafen.License.LicInfo.ProfessionalFeatures)
      {
        cbSaveRTScene.Visible = false;
        cbSaveRTScene.Checked = false;
      }
    }
    #endregion


    #region Designer 

    private System.ComponentModel.IContainer components;
    private System.Windows.Forms.CheckBox cbAutoSave;
    private System.Windows.Forms.NumericUpDown numAutoSave;
    private System.Windows.Forms.Label lbAutoSave;
    private System.Windows.Forms.CheckBox cbSaveRTScene;
    private System.Windows.Forms.CheckBox cbComp;
    private System.Windows.Forms.NumericUpDown numCompMajor;
    private System.Windows.Forms.NumericUpDown numCompMinor;
    private System.Windows.Forms.Label lComp;
    private System.Windows.Forms.ToolTip toolTip1;

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (disposing && components != null)
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    #region Component Designer generated code
    /// <summary>
    /// Required method for Designer support - do not modify 
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      this.components = new System.ComponentModel.Container();
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(CP_LoadSave));
      this.cbAutoSave = new System.Windows.Forms.CheckBox();
      this.numAutoSave = new System.Windows.Forms.NumericUpDown();
      this.lbAutoSave = new System.Windows.Forms.Label();
      this.cbSaveRTScene = new System.Windows.Forms.CheckBox();
      this.cbComp = new System.Windows.Forms.CheckBox();
      this.numCompMajor = new System.Windows.Forms.NumericUpDown();
      this.numCompMinor = new System.Windows.Forms.NumericUpDown();
      this.lComp = new System.Windows.Forms.Label();
      this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
      ((System.ComponentModel.ISupportInitialize)(this.numAutoSave)).BeginInit();
      ((System.ComponentModel.ISupportInitialize)(this.numCompMajor)).BeginInit();
      ((System.ComponentModel.ISupportInitialize)(this.numCompMinor)).BeginInit();
      this.SuspendLayout();
      // 
      // cbAutoSave
      // 
      this.cbAutoSave.Location = new System.Drawing.Point(0, 1);
      this.cbAutoSave.Name = "cbAutoSave";
      this.cbAutoSave.Size = new System.Drawing.Size(110, 24);
      this.cbAutoSave.TabIndex = 2;
      this.cbAutoSave.Text = "AutoSave every";
      this.toolTip1.SetToolTip(this.cbAutoSave, "Enable auto save for periodically save all open scenes in backup files.");
      this.cbAutoSave.CheckStateChanged += new System.EventHandler(this.cbAutoSave_CheckedChanged);
      // 
      // numAutoSave
      // 
      this.numAutoSave.Location = new System.Drawing.Point(108, 3);
      this.numAutoSave.Maximum = new decimal(new int[] {
            100000,
            0,
            0,
            0});
      this.numAutoSave.Name = "numAutoSave";
      this.numAutoSave.Size = new System.Drawing.Size(56, 20);
      this.numAutoSave.TabIndex = 3;
      this.numAutoSave.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
      this.toolTip1.SetToolTip(this.numAutoSave, "time interval for auto saving scenes");
      // 
      // lbAutoSave
      // 
      this.lbAutoSave.Location = new System.Drawing.Point(168, 1);
      this.lbAutoSave.Name = "lbAutoSave";
      this.lbAutoSave.Size = new System.Drawing.Size(72, 23);
      this.lbAutoSave.TabIndex = 4;
      this.lbAutoSave.Text = "seconds";
      this.lbAutoSave.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
      // 
      // cbSaveRTScene
      // 
      this.cbSaveRTScene.Location = new System.Drawing.Point(0, 25);
      this.cbSaveRTScene.Name = "cbSaveRTScene";
      this.cbSaveRTScene.Size = new System.Drawing.Size(264, 24);
      this.cbSaveRTScene.TabIndex = 5;
      this.cbSaveRTScene.Text = "Save Director Runtime Scene on Save/Save as";
      this.toolTip1.SetToolTip(this.cbSaveRTScene, ((string)(resources.GetObject("cbSaveRTScene.ToolTip"))));
      // 
      // cbComp
      // 
      this.cbComp.Location = new System.Drawing.Point(0, 49);
      this.cbComp.Name = "cbComp";
      this.cbComp.Size = new System.Drawing.Size(264, 24);
      this.cbComp.TabIndex = 6;
      this.cbComp.Text = "Check downwards compatibility to";
      this.toolTip1.SetToolTip(this.cbComp, ((string)(resources.GetObject("cbComp.ToolTip"))));
      this.cbComp.CheckedChanged += new System.EventHandler(this.cbComp_CheckedChanged);
      // 
      // numCompMajor
      // 
      this.numCompMajor.Location = new System.Drawing.Point(198, 51);
      this.numCompMajor.Maximum = new decimal(new int[] {
            99,
            0,
            0,
            0});
      this.numCompMajor.Minimum = new decimal(new int[] {
            5,
            0,
            0,
            0});
      this.numCompMajor.Name = "numCompMajor";
      this.numCompMajor.Size = new System.Drawing.Size(32, 20);
      this.numCompMajor.TabIndex = 7;
      this.numCompMajor.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
      this.numCompMajor.UpDownAlign = System.Windows.Forms.LeftRightAlignment.Left;
      this.numCompMajor.Value = new decimal(new int[] {
            5,
            0,
            0,
            0});
      // 
      // numCompMinor
      // 
      this.numCompMinor.Location = new System.Drawing.Point(229, 51);
      this.numCompMinor.Maximum = new decimal(new int[] {
            99,
            0,
            0,
            0});
      this.numCompMinor.Name = "numCompMinor";
      this.numCompMinor.Size = new System.Drawing.Size(40, 20);
      this.numCompMinor.TabIndex = 8;
      this.numCompMinor.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
      this.numCompMinor.Value = new decimal(new int[] {
            12,
            0,
            0,
            0});
      // 
      // lComp
      // 
      this.lComp.AutoSize = true;
      this.lComp.Location = new System.Drawing.Point(185, 53);
      this.lComp.Name = "lComp";
      this.lComp.Size = new System.Drawing.Size(15, 13);
      this.lComp.TabIndex = 9;
      this.lComp.Text = "R";
      // 
      // CP_LoadSave
      // 
      this.Controls.Add(this.numCompMinor);
      this.Controls.Add(this.numCompMajor);
      this.Controls.Add(this.lComp);
      this.Controls.Add(this.cbComp);
      this.Controls.Add(this.cbSaveRTScene);
      this.Controls.Add(this.lbAutoSave);
      this.Controls.Add(this.numAutoSave);
      this.Controls.Add(this.cbAutoSave);
      this.Name = "CP_LoadSave";
      this.Size = new System.Drawing.Size(272, 248);
      ((System.ComponentModel.ISupportInitialize)(this.numAutoSave)).EndInit();
      ((System.ComponentModel.ISupportInitialize)(this.numCompMajor)).EndInit();
      ((System.ComponentModel.ISupportInitialize)(this.numCompMinor)).EndInit();
      this.ResumeLayout(false);
      this.PerformLayout();
    }
    #endregion
    #endregion


    /// <summary>
    /// Set while UpdateAll copies stored settings into the controls, so the CheckedChanged handlers
    /// ignore those programmatic changes instead of applying their own defaults.
    /// </summary>
    private bool itsMe = false;
    /// <summary>
    /// Settings object received in Activate; Reset and Deactivate both read and modify this same
    /// instance.
    /// </summary>
    private Zalrafen.Designer.Shared.CFG_LoadSave loadSave;

    #region IConfigEditor Members
    /// <summary>
    /// Interface Implementation for <see cref="Zalrafen.Kernel.IConfigEditor"/>
    /// </summary>
    public void Activate(object data)
    {
      // Any other object, including null, is rejected.
      if (!(data is Zalrafen.Designer.Shared.CFG_LoadSave))
        throw new ArgumentException("No Config Data");

      loadSave = (CFG_LoadSave)data;
      UpdateAll();
    }

    /// <summary>
    /// Interface Implementation for <see cref="Zalrafen.Kernel.IConfigEditor"/>
    /// </summary>
    public void Reset()
    {
      if (loadSave != null)
      {
        loadSave.Reset();
        UpdateAll();
      }
    }

    /// <summary>
    /// Interface Implementation for <see cref="Zalrafen.Kernel.IConfigEditor"/>
    /// </summary>
    public object Deactivate()
    {
      // An AutoSave value of 0 means disabled, so an unchecked box stores 0 whatever number is
      // shown.
      loadSave.AutoSave = (cbAutoSave.Checked ? (int)numAutoSave.Value : 0);

      if (Zalrafen.License.LicInfo.ProfessionalFeatures)
        loadSave.SaveRunTimeScene = cbSaveRTScene.Checked;
      else
        loadSave.SaveRunTimeScene = false;

      if (cbComp.Checked)
      {
        // Only the last two parts can be edited and the first is fixed at 2. For example, 5 and 3
        // give 2.5.3, which is below 2.5.12, so a warning is logged and 2.5.12 is stored.
        Version v = new Version(2, (int)numCompMajor.Value, (int)numCompMinor.Value);
        if (v < R5_12)
        {
          Kernel.VLog.Warning(Strings.CP_CompatibilityCheck.POP, Strings.CP_CompatibilityCheck.POP_MINVERSION);
          v = R5_12;
        }
        loadSave.CompatibilityCheck = v;
      }
      else
        loadSave.CompatibilityCheck = null;

      return loadSave;
    }


    #endregion

  
    private void UpdateAll()
    {
      itsMe = true;

      cbAutoSave.Checked = (loadSave.AutoSave > 0);
      numAutoSave.Enabled = (loadSave.AutoSave > 0);
      // Negative stored values are shown as 0, which matches the unchecked box.
      numAutoSave.Value = loadSave.AutoSave <= 0 ? 0 : loadSave.AutoSave;

      cbSaveRTScene.Checked = loadSave.SaveRunTimeScene;

      if (loadSave.CompatibilityCheck != null)
      {
        cbComp.Checked = true;
        // Minor and Build map back to the two boxes, mirroring how Deactivate builds the version.
        numCompMajor.Value = loadSave.CompatibilityCheck.Minor;
        numCompMinor.Value = loadSave.CompatibilityCheck.Build;

        numCompMajor.Visible = true;
        numCompMinor.Visible = true;
        lComp.Visible = true;
      }
      else
      {
        cbComp.Checked = false;
        numCompMajor.Visible = false;
        numCompMinor.Visible = false;
        lComp.Visible = false;
      }

      itsMe = false;
    }

    private void cbAutoSave_CheckedChanged(object sender, System.EventArgs e)
    {
      if (itsMe) return;

      if (cbAutoSave.Checked)
      {
        // When the interval is zero, enabling preselects 300 seconds; otherwise Deactivate would
        // store 0 and read it as disabled.
        if ((int)numAutoSave.Value == 0)
          numAutoSave.Value = 300;
        numAutoSave.Enabled = true;
      }
      else
        numAutoSave.Enabled = false;
    }

    private void cbComp_CheckedChanged(object sender, System.EventArgs e)
    {
      if (itsMe) return;

      if (cbComp.Checked)
      {
        // The boxes are prefilled with the Minor and Build parts of the version reported for this
        // control.
        Version v = Zalrafen.License.LicInfo.GetVersion(this);

        cbComp.Checked = true;
        numCompMajor.Value = v.Minor;
        numCompMinor.Value = v.Build;

        numCompMajor.Visible = true;
        numCompMinor.Visible = true;
        lComp.Visible = true;
      }
      else
      {
        numCompMajor.Visible = false;
        numCompMinor.Visible = false;
        lComp.Visible = false;
      }
    }

  }
}
