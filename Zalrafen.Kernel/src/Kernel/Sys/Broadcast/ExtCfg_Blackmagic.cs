/*
 * A WinForms control that edits the analog output flags of a Blackmagic_Configuration. The
 * constructor rejects any other configuration type, builds the controls, then loads the current
 * flags into them. Each radio or checkbox change rebuilds the whole flag value from the controls
 * and writes it straight back to the configuration.
 */
using System;
using System.Windows.Forms;

namespace Zalrafen.Kernel.Sys.Broadcast
{
    public class ExtCfg_Blackmagic : System.Windows.Forms.UserControl
    {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.GroupBox gbAnalogOutput;
        private System.Windows.Forms.CheckBox cbAnalogIs75;
        private System.Windows.Forms.RadioButton rbAnalogSVideo;
        private System.Windows.Forms.RadioButton rbAnalogComposite;
        private System.Windows.Forms.RadioButton rbAnalogComponent;
        private System.Windows.Forms.CheckBox cbAnalogSMPTE;
        private Blackmagic_Configuration cfg;

        /// <summary>
        /// Set only while UpdateAll loads the controls, so the change events it triggers do not
        /// write partial values back into the configuration.
        /// </summary>
        private bool noUpdate;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.gbAnalogOutput = new System.Windows.Forms.GroupBox();
            this.cbAnalogSMPTE = new System.Windows.Forms.CheckBox();
            this.cbAnalogIs75 = new System.Windows.Forms.CheckBox();
            this.rbAnalogSVideo = new System.Windows.Forms.RadioButton();
            this.rbAnalogComposite = new System.Windows.Forms.RadioButton();
            this.rbAnalogComponent = new System.Windows.Forms.RadioButton();
            this.gbAnalogOutput.SuspendLayout();
            this.SuspendLayout();
            // 
            // gbAnalogOutput
            // 
            this.gbAnalogOutput.Controls.Add(this.cbAnalogSMPTE);
            this.gbAnalogOutput.Controls.Add(this.cbAnalogIs75);
            this.gbAnalogOutput.Controls.Add(this.rbAnalogSVideo);
            this.gbAnalogOutput.Controls.Add(this.rbAnalogComposite);
            this.gbAnalogOutput.Controls.Add(this.rbAnalogComponent);
            this.gbAnalogOutput.Location = new System.Drawing.Point(5, 4);
            this.gbAnalogOutput.Name = "gbAnalogOutput";
            this.gbAnalogOutput.Size = new System.Drawing.Size(237, 83);
            this.gbAnalogOutput.TabIndex = 0;
            this.gbAnalogOutput.TabStop = false;
            this.gbAnalogOutput.Text = "Analog Output (if present)";
            // 
            // cbAnalogSMPTE
            // 
            this.cbAnalogSMPTE.AutoSize = true;
            this.cbAnalogSMPTE.Location = new System.Drawing.Point(130, 17);
            this.cbAnalogSMPTE.Name = "cbAnalogSMPTE";
            this.cbAnalogSMPTE.Size = new System.Drawing.Size(97, 17);
            this.cbAnalogSMPTE.TabIndex = 4;
            this.cbAnalogSMPTE.Text = "SMPTE Levels";
            this.cbAnalogSMPTE.UseVisualStyleBackColor = true;
            this.cbAnalogSMPTE.CheckedChanged += new System.EventHandler(this.analog_Changed);
            // 
            // cbAnalogIs75
            // 
            this.cbAnalogIs75.AutoSize = true;
            this.cbAnalogIs75.Location = new System.Drawing.Point(130, 40);
            this.cbAnalogIs75.Name = "cbAnalogIs75";
            this.cbAnalogIs75.Size = new System.Drawing.Size(62, 17);
            this.cbAnalogIs75.TabIndex = 3;
            this.cbAnalogIs75.Text = "7.5 IRE";
            this.cbAnalogIs75.UseVisualStyleBackColor = true;
            this.cbAnalogIs75.CheckedChanged += new System.EventHandler(this.analog_Changed);
            // 
            // rbAnalogSVideo
            // 
            this.rbAnalogSVideo.AutoSize = true;
            this.rbAnalogSVideo.Location = new System.Drawing.Point(16, 55);
            this.rbAnalogSVideo.Name = "rbAnalogSVideo";
            this.rbAnalogSVideo.Size = new System.Drawing.Size(62, 17);
            this.rbAnalogSVideo.TabIndex = 2;
            this.rbAnalogSVideo.TabStop = true;
            this.rbAnalogSVideo.Text = "S-Video";
            this.rbAnalogSVideo.UseVisualStyleBackColor = true;
            this.rbAnalogSVideo.CheckedChanged += new System.EventHandler(this.analog_Changed);
            // 
            // rbAnalogComposite
            // 
            this.rbAnalogComposite.AutoSize = true;
            this.rbAnalogComposite.Location = new System.Drawing.Point(16, 35);
            this.rbAnalogComposite.Name = "rbAnalogComposite";
            this.rbAnalogComposite.Size = new System.Drawing.Size(74, 17);
            this.rbAnalogComposite.TabIndex = 1;
            this.rbAnalogComposite.TabStop = true;
            this.rbAnalogComposite.Text = "Composite";
            this.rbAnalogComposite.UseVisualStyleBackColor = true;
            this.rbAnalogComposite.CheckedChanged += new System.EventHandler(this.analog_Changed);
            // 
            // rbAnalogComponent
            // 
            this.rbAnalogComponent.AutoSize = true;
            this.rbAnalogComponent.Location = new System.Drawing.Point(16, 16);
            this.rbAnalogComponent.Name = "rbAnalogComponent";
            this.rbAnalogComponent.Size = new System.Drawing.Size(79, 17);
            this.rbAnalogComponent.TabIndex = 0;
            this.rbAnalogComponent.TabStop = true;
            this.rbAnalogComponent.Text = "Component";
            this.rbAnalogComponent.UseVisualStyleBackColor = true;
            this.rbAnalogComponent.CheckedChanged += new System.EventHandler(this.analog_Changed);
            // 
            // ExtCfg_Blackmagic
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.gbAnalogOutput);
            this.Name = "ExtCfg_Blackmagic";
            this.Size = new System.Drawing.Size(248, 94);
            this.gbAnalogOutput.ResumeLayout(false);
            this.gbAnalogOutput.PerformLayout();
            this.ResumeLayout(false);
        }

        public ExtCfg_Blackmagic(BroadcastConfiguration cfg)
        {
            if (!(cfg is Blackmagic_Configuration)) {
                throw new ArgumentException("bad config type");
            }

            this.cfg = cfg as Blackmagic_Configuration;
            InitializeComponent();
            UpdateAll();
        }

        private void UpdateAll()
        {
            noUpdate = true;
            // Only the connector bits under Mask choose a radio button; if they match none of the
            // three cases, no button is set here.
            switch ((cfg.AnalogOutput & Blackmagic_AnalogOutput.Mask)) {
                case Blackmagic_AnalogOutput.Component:
                    rbAnalogComponent.Checked = true;
                    break;
                case Blackmagic_AnalogOutput.Composite:
                    rbAnalogComposite.Checked = true;
                    break;
                case Blackmagic_AnalogOutput.SVideo:
                    rbAnalogSVideo.Checked = true;
                    break;
            }
            cbAnalogIs75.Checked = (cfg.AnalogOutput & Blackmagic_AnalogOutput.Is75) != 0;
            cbAnalogSMPTE.Checked = (cfg.AnalogOutput & Blackmagic_AnalogOutput.SMPTE) != 0;
            noUpdate = false;
        }

        private void analog_Changed(object sender, EventArgs e)
        {
            if (noUpdate) {
                return;
            }

            // Component is the fallback when neither of the other radios is checked. The level
            // flags are OR'd onto the connector: for example, Composite with 7.5 IRE checked gives
            // Composite | Is75.
            Blackmagic_AnalogOutput ao = Blackmagic_AnalogOutput.Component;
            if (rbAnalogComposite.Checked) {
                ao = Blackmagic_AnalogOutput.Composite;
            }
            else if (rbAnalogSVideo.Checked) {
                ao = Blackmagic_AnalogOutput.SVideo;
            }
            if (cbAnalogIs75.Checked) {
                ao |= Blackmagic_AnalogOutput.Is75;
            }
            if (cbAnalogSMPTE.Checked) {
                ao |= Blackmagic_AnalogOutput.SMPTE;
            }
            cfg.AnalogOutput = ao;
        }
    }
}
