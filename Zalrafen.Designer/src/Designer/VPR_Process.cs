/*
 * Edits a CFG_Process through the IConfigEditor calls. Activate keeps the object, lets it adjust
 * itself with ValidateForEdition and copies it into the controls through UpdateAll. Reset restores
 * the object and reloads the controls, and Deactivate copies the controls back onto that same
 * object and returns it. The process field is the state these calls share, so Activate has to come
 * first. Priority travels through ProcessPriority entries matched by value, and affinity travels
 * as a bit mask over the eight CPU items.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using static Zalrafen.Kernel.IO.RuntimeOptions;
using System.Diagnostics;

namespace Zalrafen.Designer
{
    /// <summary>
    /// Settings page that edits a CFG_Process: priority, CPU affinity and exit behaviour.
    /// </summary>
    [Description("Advanced Settings for the Windows Process hosting the Zalrafen Presenter/Runtime")]
    public class VPR_Process : UserControl, Zalrafen.Kernel.IConfigEditor
    {
        /// <summary>
        /// InitializeComponent has to run before the items are added, because it creates
        /// cbPriority. The entries run from highest to lowest priority, and that order affects only
        /// the list display.
        /// </summary>
        public VPR_Process()
        {
            InitializeComponent();

            // UpdateAll selects the entry by priority value alone, so the labels here can change
            // freely.
            cbPriority.Items.Add(new ProcessPriority(ProcessPriorityClass.RealTime, "Realtime (not recommended)"));
            cbPriority.Items.Add(new ProcessPriority(ProcessPriorityClass.High, "High"));
            cbPriority.Items.Add(new ProcessPriority(ProcessPriorityClass.AboveNormal, "Above Normal"));
            cbPriority.Items.Add(new ProcessPriority(ProcessPriorityClass.Normal, "Normal"));
            cbPriority.Items.Add(new ProcessPriority(ProcessPriorityClass.BelowNormal, "Below Normal"));
            cbPriority.Items.Add(new ProcessPriority(ProcessPriorityClass.Idle, "Low / Idle"));
        }

        /// <summary>
        /// Null until the first Activate. Reset checks for that, while UpdateAll and Deactivate
        /// read it unchecked.
        /// </summary>
        private CFG_Process process;
        #region IConfigEditor Members

        /// <summary>
        /// Throws ArgumentException for null or any type other than CFG_Process.
        /// </summary>
        public void Activate(object data)
        {
            if (!(data is CFG_Process))
                throw new ArgumentException("No Config Data");
            process = (CFG_Process)data;
            // ValidateForEdition runs before UpdateAll so the controls show values already
            // adjusted for the current edition.
            process.ValidateForEdition();

            UpdateAll();
        }

        public void Reset()
        {
            if (process != null)
            {
                // The object resets itself and UpdateAll then reloads the controls. Without that
                // reload, a later Deactivate would write the old control states back over the
                // reset values.
                process.Reset();
                UpdateAll();
            }
        }

        /// <summary>
        /// Activate must have run first, and the combo box must have an item selected.
        /// </summary>
        public object Deactivate()
        {
            process.Priority = ((ProcessPriority)cbPriority.SelectedItem).Priotity;

            // Checked item i sets bit i. For example, CPU0 and CPU2 checked gives 1 | 4 = 5, and
            // nothing checked gives 0. Eight items fit in a byte.
            int a = 0;
            for (int i = 0; i < 8; i++) if (lbAffinity.GetItemChecked(i)) a |= (1 << i);
            // The mask never exceeds 255, so the byte cast loses nothing.
            process.Affinity = (byte)a;

            process.ExitOnEscapeKey = cbExitEscape.Checked;
            process.ExitOnAnyKey = cbExitAnyKey.Checked;
            process.ExitOnMouseMove = cbExitMouseMove.Checked;
            process.KillProcessOnExit = cbKillOnExit.Checked;

            // This is the instance handed to Activate, now modified in place.
            return process;
        }

        /// <summary>
        /// Combo box entry pairing a priority with its display text. Equality and hash use only the
        /// priority, so a lookup instance with any text matches the listed entry.
        /// </summary>
        private class ProcessPriority
        {
            public ProcessPriorityClass Priotity;
            public string Text;

            public ProcessPriority(ProcessPriorityClass Priotity, string Text)
            {
                this.Priotity = Priotity;
                this.Text = Text;
            }

            /// <summary>
            /// With no DisplayMember set, the ComboBox shows each item's ToString, so this text is
            /// the visible label.
            /// </summary>
            public override string ToString()
            {
                return Text;
            }

            public override int GetHashCode()
            {
                return Priotity.GetHashCode();
            }

            /// <summary>
            /// The as cast turns null and any other type into null, so those compare unequal.
            /// </summary>
            public override bool Equals(object obj)
            {
                ProcessPriority pp = obj as ProcessPriority;
                if (pp != null)
                    return (pp.Priotity == Priotity);
                else
                    return false;
            }
        }

        #endregion
        /// <summary>
        /// On Prime the exit options are disabled but still show the loaded values, which
        /// Deactivate then writes back unchanged.
        /// </summary>
        private void UpdateAll()
        {
            // Prime-Reduction
            if (License.LicInfo.Edition == License.LicEdition.Prime)
            {
                cbExitEscape.Enabled = false;
                cbExitAnyKey.Enabled = false;
                cbExitMouseMove.Enabled = false;
            }
            else
            {
                cbExitEscape.Enabled = true;
                cbExitAnyKey.Enabled = true;
                cbExitMouseMove.Enabled = true;
            }

            // This fresh instance matches the listed entry through Equals, because the text is
            // ignored.
            cbPriority.SelectedItem = new ProcessPriority(process.Priority, "");


            // Suspends repainting while the eight check states are set.
            lbAffinity.BeginUpdate();
            // Reverses the loop in Deactivate: item i is checked when bit i is set, so an Affinity
            // of 6 checks CPU1 and CPU2 and clears the other six.
            for (int i = 0; i < 8; i++) lbAffinity.SetItemChecked(i, ((process.Affinity & (1 << i)) != 0));
            lbAffinity.EndUpdate();

            cbExitEscape.Checked = process.ExitOnEscapeKey;
            cbExitAnyKey.Checked = process.ExitOnAnyKey;
            cbExitMouseMove.Checked = process.ExitOnMouseMove;

            cbKillOnExit.Checked = process.KillProcessOnExit;
        }

        #region Component Designer generated code

        /// <summary>
        /// Owns toolTip1, so disposing this container releases it.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private GroupBox gbProcess;
        private GroupBox gbProcessExit;
        private CheckBox cbExitMouseMove;
        private CheckBox cbExitAnyKey;
        private Label lAffinity;
        private Label lPriority;
        private ComboBox cbPriority;
        private CheckedListBox lbAffinity;
        private CheckBox cbKillOnExit;
        private CheckBox cbExitEscape;
        private ToolTip toolTip1;

        /// <summary>
        /// The container is released only on explicit disposal, and base.Dispose then handles the
        /// child controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the two group boxes with layout suspended. lbAffinity gets exactly eight items,
        /// CPU0 to CPU7, which UpdateAll and Deactivate address by index 0 to 7. cbPriority uses
        /// DropDownList, so its selection is always one of the added entries or none.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(VPR_Process));
            this.gbProcess = new GroupBox();
            this.lbAffinity = new CheckedListBox();
            this.cbPriority = new ComboBox();
            this.lAffinity = new Label();
            this.lPriority = new Label();
            this.gbProcessExit = new GroupBox();
            this.cbKillOnExit = new CheckBox();
            this.cbExitMouseMove = new CheckBox();
            this.cbExitAnyKey = new CheckBox();
            this.cbExitEscape = new CheckBox();
            this.toolTip1 = new ToolTip(this.components);
            this.gbProcess.SuspendLayout();
            this.gbProcessExit.SuspendLayout();
            this.SuspendLayout();
            // 
            // gbProcess
            // 
            this.gbProcess.Controls.Add(this.lbAffinity);
            this.gbProcess.Controls.Add(this.cbPriority);
            this.gbProcess.Controls.Add(this.lAffinity);
            this.gbProcess.Controls.Add(this.lPriority);
            this.gbProcess.Location = new Point(3, 3);
            this.gbProcess.Name = "gbProcess";
            this.gbProcess.Size = new Size(266, 128);
            this.gbProcess.TabIndex = 0;
            this.gbProcess.TabStop = false;
            this.gbProcess.Text = "Process Options";
            // 
            // lbAffinity
            // 
            this.lbAffinity.CheckOnClick = true;
            this.lbAffinity.ColumnWidth = 60;
            this.lbAffinity.Items.AddRange(new object[] {
            "CPU0",
            "CPU1",
            "CPU2",
            "CPU3",
            "CPU4",
            "CPU5",
            "CPU6",
            "CPU7"});
            this.lbAffinity.Location = new Point(105, 49);
            this.lbAffinity.MultiColumn = true;
            this.lbAffinity.Name = "lbAffinity";
            this.lbAffinity.Size = new Size(134, 64);
            this.lbAffinity.TabIndex = 3;
            this.toolTip1.SetToolTip(this.lbAffinity, "the CPU affinity defines which CPUs (cores) the Zalrafen Presenter/Runtime should use.\r\nThis option can help to distribute certain application on dedicated CPUs to anhance performance.");
            // 
            // cbPriority
            // 
            this.cbPriority.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cbPriority.DropDownWidth = 180;
            this.cbPriority.FormattingEnabled = true;
            this.cbPriority.Location = new Point(105, 20);
            this.cbPriority.MaxDropDownItems = 10;
            this.cbPriority.Name = "cbPriority";
            this.cbPriority.Size = new Size(133, 21);
            this.cbPriority.TabIndex = 2;
            this.toolTip1.SetToolTip(this.cbPriority, "select the process priority of the Zalrafen Presenter/Runtime.\r\nSetting this to \"Realtime\" could block/stop the entire system, so be careful by setting the priority to a higher level than normal.");
            // 
            // lAffinity
            // 
            this.lAffinity.AutoSize = true;
            this.lAffinity.Location = new Point(8, 49);
            this.lAffinity.Name = "lAffinity";
            this.lAffinity.Size = new Size(63, 13);
            this.lAffinity.TabIndex = 1;
            this.lAffinity.Text = "CPU Affinity";
            // 
            // lPriority
            // 
            this.lPriority.AutoSize = true;
            this.lPriority.Location = new Point(8, 20);
            this.lPriority.Name = "lPriority";
            this.lPriority.Size = new Size(38, 13);
            this.lPriority.TabIndex = 0;
            this.lPriority.Text = "Priority";
            // 
            // gbProcessExit
            // 
            this.gbProcessExit.Controls.Add(this.cbKillOnExit);
            this.gbProcessExit.Controls.Add(this.cbExitMouseMove);
            this.gbProcessExit.Controls.Add(this.cbExitAnyKey);
            this.gbProcessExit.Controls.Add(this.cbExitEscape);
            this.gbProcessExit.Location = new Point(3, 137);
            this.gbProcessExit.Name = "gbProcessExit";
            this.gbProcessExit.Size = new Size(263, 108);
            this.gbProcessExit.TabIndex = 0;
            this.gbProcessExit.TabStop = false;
            this.gbProcessExit.Text = "Process Exit";
            // 
            // cbKillOnExit
            // 
            this.cbKillOnExit.AutoSize = true;
            this.cbKillOnExit.Location = new Point(142, 25);
            this.cbKillOnExit.Name = "cbKillOnExit";
            this.cbKillOnExit.Size = new Size(115, 17);
            this.cbKillOnExit.TabIndex = 2;
            this.cbKillOnExit.Text = "Kill Process on Exit";
            this.toolTip1.SetToolTip(this.cbKillOnExit, "Killing the process on exit drastically speeds up the shutdown of Zalrafen Presenter/Runtime,\r\nbut it also lacks to close utilized hardware handles properly!\r\nSo, please use this option carefully.");
            this.cbKillOnExit.UseVisualStyleBackColor = true;
            // 
            // cbExitMouseMove
            // 
            this.cbExitMouseMove.AutoSize = true;
            this.cbExitMouseMove.Location = new Point(11, 71);
            this.cbExitMouseMove.Name = "cbExitMouseMove";
            this.cbExitMouseMove.Size = new Size(123, 17);
            this.cbExitMouseMove.TabIndex = 2;
            this.cbExitMouseMove.Text = "Exit on Mouse Move";
            this.toolTip1.SetToolTip(this.cbExitMouseMove, resources.GetString("cbExitMouseMove.ToolTip"));
            this.cbExitMouseMove.UseVisualStyleBackColor = true;
            // 
            // cbExitAnyKey
            // 
            this.cbExitAnyKey.AutoSize = true;
            this.cbExitAnyKey.Location = new Point(11, 48);
            this.cbExitAnyKey.Name = "cbExitAnyKey";
            this.cbExitAnyKey.Size = new Size(99, 17);
            this.cbExitAnyKey.TabIndex = 1;
            this.cbExitAnyKey.Text = "Exit on any Key";
            this.toolTip1.SetToolTip(this.cbExitAnyKey, "enable this to exit the Zalrafen Presenter/Runtime when pressing any key.\r\nIn Zalrafen Broadcast Editor this option has not effect if video broards are present.");
            this.cbExitAnyKey.UseVisualStyleBackColor = true;
            // 
            // cbExitEscape
            // 
            this.cbExitEscape.AutoSize = true;
            this.cbExitEscape.Location = new Point(11, 25);
            this.cbExitEscape.Name = "cbExitEscape";
            this.cbExitEscape.Size = new Size(103, 17);
            this.cbExitEscape.TabIndex = 0;
            this.cbExitEscape.Text = "Exit on ESC Key";
            this.toolTip1.SetToolTip(this.cbExitEscape, "enable this to exit the Zalrafen Presenter/Runtime when pressing the ESC key.\r\nIn Zalrafen Broadcast Editor this option has not effect if video broards are present.");
            this.cbExitEscape.UseVisualStyleBackColor = true;
            // 
            // VPR_Process
            // 
            this.Controls.Add(this.gbProcess);
            this.Controls.Add(this.gbProcessExit);
            this.Name = "VPR_Process";
            this.Size = new Size(272, 248);
            this.gbProcess.ResumeLayout(false);
            this.gbProcess.PerformLayout();
            this.gbProcessExit.ResumeLayout(false);
            this.gbProcessExit.PerformLayout();
            this.ResumeLayout(false);
        }

        #endregion
    }
}
