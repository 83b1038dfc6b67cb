/*
 * Editing panel that writes each control change straight into the Deltacast_Configuration it was
 * given. UpdateAll copies the configuration into the controls while noUpdate is set, so the change
 * handlers neither write back nor recurse, and then it reapplies the background delay rule. The
 * watchdog handlers call UpdateAll after writing, which keeps the checkbox, the millisecond field
 * and its label in step with the stored timer.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using Zalrafen.Kernel.Gfx;


namespace Zalrafen.Kernel.Sys.Broadcast
{
  public class ExtCfg_Deltacast : UserControl
  {
    private System.ComponentModel.IContainer components = null;
    private System.Windows.Forms.GroupBox gbOptions;
    private System.Windows.Forms.CheckBox cbSDonHD;
    private System.Windows.Forms.Label lms;
    private System.Windows.Forms.NumericUpDown numWatchdog;
    private System.Windows.Forms.CheckBox cbWatchdog;
    private System.Windows.Forms.ToolTip toolTip1;
    private System.Windows.Forms.Label lDelayNote;
    private System.Windows.Forms.CheckBox cbBgdDelay;

    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    /// <summary>
    /// The watchdog ValueChanged handler is attached after the default value of 1000 is set, so
    /// building the controls does not write to the configuration.
    /// </summary>
    private void InitializeComponent()
    {
      this.components = new System.ComponentModel.Container();
      this.gbOptions = new System.Windows.Forms.GroupBox();
      this.lDelayNote = new System.Windows.Forms.Label();
      this.lms = new System.Windows.Forms.Label();
      this.numWatchdog = new System.Windows.Forms.NumericUpDown();
      this.cbWatchdog = new System.Windows.Forms.CheckBox();
      this.cbSDonHD = new System.Windows.Forms.CheckBox();
      this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
      this.cbBgdDelay = new System.Windows.Forms.CheckBox();
      this.gbOptions.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize)(this.numWatchdog)).BeginInit();
      this.SuspendLayout();
      // 
      // gbOptions
      // 
      this.gbOptions.Controls.Add(this.cbBgdDelay);
      this.gbOptions.Controls.Add(this.lDelayNote);
      this.gbOptions.Controls.Add(this.lms);
      this.gbOptions.Controls.Add(this.numWatchdog);
      this.gbOptions.Controls.Add(this.cbWatchdog);
      this.gbOptions.Controls.Add(this.cbSDonHD);
      this.gbOptions.Dock = System.Windows.Forms.DockStyle.Fill;
      this.gbOptions.Location = new System.Drawing.Point(0, 0);
      this.gbOptions.Name = "gbOptions";
      this.gbOptions.Size = new System.Drawing.Size(248, 123);
      this.gbOptions.TabIndex = 0;
      this.gbOptions.TabStop = false;
      this.gbOptions.Text = "Deltacast Options";
      // 
      // lDelayNote
      // 
      this.lDelayNote.AutoSize = true;
      this.lDelayNote.ForeColor = System.Drawing.Color.Red;
      this.lDelayNote.Location = new System.Drawing.Point(13, 97);
      this.lDelayNote.Name = "lDelayNote";
      this.lDelayNote.Size = new System.Drawing.Size(226, 13);
      this.lDelayNote.TabIndex = 5;
      this.lDelayNote.Text = "Please use Input2 for BGD and Genlock input!";
      // 
      // lms
      // 
      this.lms.AutoSize = true;
      this.lms.Location = new System.Drawing.Point(168, 53);
      this.lms.Name = "lms";
      this.lms.Size = new System.Drawing.Size(20, 13);
      this.lms.TabIndex = 2;
      this.lms.Text = "ms";
      // 
      // numWatchdog
      // 
      this.numWatchdog.Increment = new decimal(new int[] { 100, 0, 0, 0 });
      this.numWatchdog.Location = new System.Drawing.Point(90, 51);
      this.numWatchdog.Maximum = new decimal(new int[] { 60000, 0, 0, 0 });
      this.numWatchdog.Name = "numWatchdog";
      this.numWatchdog.Size = new System.Drawing.Size(74, 20);
      this.numWatchdog.TabIndex = 1;
      this.numWatchdog.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
      this.numWatchdog.ThousandsSeparator = true;
      this.numWatchdog.Value = new decimal(new int[] { 1000, 0, 0, 0 });
      this.numWatchdog.ValueChanged += new System.EventHandler(this.numWatchdog_ValueChanged);
      // 
      // cbWatchdog
      // 
      this.cbWatchdog.AutoSize = true;
      this.cbWatchdog.Location = new System.Drawing.Point(16, 52);
      this.cbWatchdog.Name = "cbWatchdog";
      this.cbWatchdog.Size = new System.Drawing.Size(76, 17);
      this.cbWatchdog.TabIndex = 0;
      this.cbWatchdog.Text = "Watchdog";
      this.toolTip1.SetToolTip(this.cbWatchdog, "If the watchdog is enabled, the inputs 1 and 2 are bypassed via hardware relays to the outputs 1 and 2 in the case of software failure.");
      this.cbWatchdog.UseVisualStyleBackColor = true;
      this.cbWatchdog.CheckedChanged += new System.EventHandler(this.cbWatchdog_CheckedChanged);
      // 
      // cbSDonHD
      // 
      this.cbSDonHD.AutoSize = true;
      this.cbSDonHD.Location = new System.Drawing.Point(16, 28);
      this.cbSDonHD.Name = "cbSDonHD";
      this.cbSDonHD.Size = new System.Drawing.Size(134, 17);
      this.cbSDonHD.TabIndex = 0;
      this.cbSDonHD.Text = "SD input on HD output";
      this.toolTip1.SetToolTip(this.cbSDonHD, "Check this to setup all inputs to SD formats if the board is configured to output HD. The incoming video frame rate must match the output HD frame rate");
      this.cbSDonHD.UseVisualStyleBackColor = true;
      this.cbSDonHD.CheckedChanged += new System.EventHandler(this.cbSDonHD_CheckedChanged);
      // 
      // cbBgdDelay
      // 
      this.cbBgdDelay.AutoSize = true;
      this.cbBgdDelay.Location = new System.Drawing.Point(16, 77);
      this.cbBgdDelay.Name = "cbBgdDelay";
      this.cbBgdDelay.Size = new System.Drawing.Size(214, 17);
      this.cbBgdDelay.TabIndex = 6;
      this.cbBgdDelay.Text = "Background Delay in Internal Key Mode";
      this.cbBgdDelay.UseVisualStyleBackColor = true;
      this.cbBgdDelay.CheckedChanged += new System.EventHandler(this.cbBgdDelay_CheckedChanged);
      // 
      // ExtCfg_Deltacast
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.Controls.Add(this.gbOptions);
      this.Name = "ExtCfg_Deltacast";
      this.Size = new System.Drawing.Size(248, 123);
      this.gbOptions.ResumeLayout(false);
      this.gbOptions.PerformLayout();
      ((System.ComponentModel.ISupportInitialize)(this.numWatchdog)).EndInit();
      this.ResumeLayout(false);
    }

    public ExtCfg_Deltacast(BroadcastConfiguration cfg)
    {
        // Only a Deltacast_Configuration is accepted, and the controls are built before UpdateAll
        // fills them from it.
        if (!(cfg is Deltacast_Configuration))
            throw new ArgumentException("bad config type");
        this.cfg = cfg as Deltacast_Configuration;
      InitializeComponent();
      UpdateAll();
    }

    void UpdateAll()
    {
      noUpdate = true;
      cbSDonHD.Checked = cfg.SD_Input_on_HD_Output;

      cbWatchdog.Checked = cfg.WatchdogTimer > 0;
      numWatchdog.Visible = cbWatchdog.Checked;
      numWatchdog.Value = cfg.WatchdogTimer;
      lms.Visible = cbWatchdog.Checked;
      cbBgdDelay.Checked = cfg.InternalKeyBackgroundDelay > 0;
      noUpdate = false;
      cbBgdDelay_CheckedChanged(this, null);
    }

    private void cbSDonHD_CheckedChanged(object sender, EventArgs e)
    {
      if (noUpdate)
        return;
      cfg.SD_Input_on_HD_Output = cbSDonHD.Checked;
    }

    /// <summary>
    /// valid config object
    /// </summary>
    Deltacast_Configuration cfg;
    /// <summary>
    /// true, if the controls should not update the config object (to prevent loops)
    /// </summary>
    bool noUpdate = false;

    private void cbWatchdog_CheckedChanged(object sender, EventArgs e)
    {
      if (noUpdate)
        return;
      // Checking the box starts the watchdog at 1000 ms; unchecking it stores 0, which UpdateAll
      // treats as disabled.
      if (cbWatchdog.Checked)
        cfg.WatchdogTimer = 1000;
      else
        cfg.WatchdogTimer = 0;
      UpdateAll();
    }

    private void numWatchdog_ValueChanged(object sender, EventArgs e)
    {
      if (noUpdate)
        return;
      // Entering 0 stores 0, after which UpdateAll unchecks the watchdog and hides the field.
      cfg.WatchdogTimer = (int)numWatchdog.Value;
      UpdateAll();
    }

    private void cbBgdDelay_CheckedChanged(object sender, EventArgs e)
    {
      if (noUpdate)
        return;
      cfg.InternalKeyBackgroundDelay = cbBgdDelay.Checked ? 1 : 0;
      lDelayNote.Visible = cfg.InternalKeyBackgroundDelay > 0;

      // An active background delay forces SD input on HD output off and locks that checkbox.
      // Clearing the checkbox here also runs cbSDonHD_CheckedChanged, which stores false a second
      // time.
      if (cfg.InternalKeyBackgroundDelay > 0)
      {
          cfg.SD_Input_on_HD_Output = false;
          cbSDonHD.Checked = false;
          cbSDonHD.Enabled = false;
      }
      else
      {
          cbSDonHD.Enabled = true;
      }
    }


  }
}
