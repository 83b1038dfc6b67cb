/*
 * Shows a small modal window for replicating items: the user picks Link or Copy, optionally keeps
 * the same source nodes and clones animation channels, and sets an instance count.
 * any_CheckedChanged keeps the two checkboxes consistent with the chosen mode whenever any option
 * changes. Ok and Cancel close the window with DialogResult OK or Cancel, and the read-only
 * properties then report the choices.
 */
namespace Zalrafen.Designer
{
	using System;
	using System.Drawing;
	using System.ComponentModel;
	using System.Windows.Forms;

	/// <summary>
	/// Zusammenfassung für AdvCopyDialog.
	/// </summary>
	public class AdvCopyDialog : System.Windows.Forms.Form
	{
		/// <summary>
		/// Erforderliche Designervariable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;
		private System.Windows.Forms.GroupBox gbReplicate;
		private System.Windows.Forms.CheckBox cbCloneChannels;
		private System.Windows.Forms.Label lInstances;
		private System.Windows.Forms.NumericUpDown numInstances;
		private System.Windows.Forms.RadioButton rbCopy;
		private System.Windows.Forms.RadioButton rbLink;
		private System.Windows.Forms.Button btCancel;
		private System.Windows.Forms.Button btOk;
		private System.Windows.Forms.CheckBox cbKeepSources;

		/// <summary>
		/// Copy and Link are the only radio buttons in the group, so false here means Link was
		/// chosen.
		/// </summary>
		public bool Copy { get { return rbCopy.Checked; } }
		/// <summary>
		/// Reflects the keep-sources checkbox, which is always false while Link is chosen.
		/// </summary>
		public bool CopyRef { get { return cbKeepSources.Checked; } }
		/// <summary>
		/// True only if Copy was chosen and keep sources was ticked, because the handler clears
		/// this box in every other case.
		/// </summary>
		public bool CloneChannels { get { return cbCloneChannels.Checked; } }

		/// <summary>
		/// Always 1 to 1000, the limits set on numInstances.
		/// </summary>
		public int Count { get { return (int)numInstances.Value; } }
	
		public AdvCopyDialog()
		{
			//
			// Erforderlich für die Windows Form-Designerunterstützung
			//
			InitializeComponent();
		}

		/// <summary>
		/// Wired to all four option controls. Link clears and disables both checkboxes. Cloning
		/// channels is offered only when copying with source nodes kept, which matches its disabled
		/// state at start.
		/// </summary>
		private void any_CheckedChanged(object sender, System.EventArgs e)
		{
			if (rbLink.Checked)
			{
				// Clearing Checked raises CheckedChanged and re-enters this handler; that pass
				// finds nothing left to change and ends.
				cbKeepSources.Checked = false;
				cbKeepSources.Enabled = false;
				
				cbCloneChannels.Checked = false;
				cbCloneChannels.Enabled = false;
			}
			else 
			{
				// Example: with Copy chosen, ticking keep sources enables the clone box but leaves
				// it unticked, and unticking keep sources clears it again.
				cbKeepSources.Enabled = true;
				if (cbKeepSources.Checked)
				{
					cbCloneChannels.Enabled = true;
				}
				else
				{
					cbCloneChannels.Checked = false;
					cbCloneChannels.Enabled = false;
				}
			}


		}

		/// <summary>
		/// Die verwendeten Ressourcen bereinigen.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Components are released only on an explicit Dispose call, not when disposing is
			// false.
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Vom Windows Form-Designer generierter Code
		/// <summary>
		/// Erforderliche Methode für die Designerunterstützung.
		/// Der Inhalt der Methode darf nicht mit dem Code-Editor geändert werden.
		/// </summary>
		private void InitializeComponent()
		{
			this.gbReplicate = new System.Windows.Forms.GroupBox();
			this.cbKeepSources = new System.Windows.Forms.CheckBox();
			this.cbCloneChannels = new System.Windows.Forms.CheckBox();
			this.rbCopy = new System.Windows.Forms.RadioButton();
			this.rbLink = new System.Windows.Forms.RadioButton();
			this.numInstances = new System.Windows.Forms.NumericUpDown();
			this.lInstances = new System.Windows.Forms.Label();
			this.btCancel = new System.Windows.Forms.Button();
			this.btOk = new System.Windows.Forms.Button();
			this.gbReplicate.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.numInstances)).BeginInit();
			this.SuspendLayout();
			// 
			// gbReplicate
			// 
			this.gbReplicate.Controls.Add(this.cbKeepSources);
			this.gbReplicate.Controls.Add(this.cbCloneChannels);
			this.gbReplicate.Controls.Add(this.rbCopy);
			this.gbReplicate.Controls.Add(this.rbLink);
			this.gbReplicate.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.gbReplicate.Location = new System.Drawing.Point(9, 8);
			this.gbReplicate.Name = "gbReplicate";
			this.gbReplicate.Size = new System.Drawing.Size(255, 88);
			this.gbReplicate.TabIndex = 0;
			this.gbReplicate.TabStop = false;
			this.gbReplicate.Text = "Replicate";
			// 
			// cbKeepSources
			// 
			this.cbKeepSources.AutoSize = true;
			this.cbKeepSources.Location = new System.Drawing.Point(77, 43);
			this.cbKeepSources.Name = "cbKeepSources";
			this.cbKeepSources.Size = new System.Drawing.Size(148, 17);
			this.cbKeepSources.TabIndex = 2;
			this.cbKeepSources.Text = "Keep same source Nodes";
			this.cbKeepSources.UseVisualStyleBackColor = true;
			this.cbKeepSources.CheckedChanged += new System.EventHandler(this.any_CheckedChanged);
			// 
			// cbCloneChannels
			// 
			this.cbCloneChannels.AutoSize = true;
			this.cbCloneChannels.Enabled = false;
			this.cbCloneChannels.Location = new System.Drawing.Point(77, 61);
			this.cbCloneChannels.Name = "cbCloneChannels";
			this.cbCloneChannels.Size = new System.Drawing.Size(149, 17);
			this.cbCloneChannels.TabIndex = 3;
			this.cbCloneChannels.Text = "Clone Animation Channels";
			this.cbCloneChannels.UseVisualStyleBackColor = true;
			this.cbCloneChannels.CheckedChanged += new System.EventHandler(this.any_CheckedChanged);
			// 
			// rbCopy
			// 
			this.rbCopy.AutoSize = true;
			this.rbCopy.Checked = true;
			this.rbCopy.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.rbCopy.Location = new System.Drawing.Point(15, 42);
			this.rbCopy.Name = "rbCopy";
			this.rbCopy.Size = new System.Drawing.Size(49, 17);
			this.rbCopy.TabIndex = 1;
			this.rbCopy.TabStop = true;
			this.rbCopy.Text = "Copy";
			this.rbCopy.UseVisualStyleBackColor = true;
			this.rbCopy.CheckedChanged += new System.EventHandler(this.any_CheckedChanged);
			// 
			// rbLink
			// 
			this.rbLink.AutoSize = true;
			this.rbLink.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.rbLink.Location = new System.Drawing.Point(15, 19);
			this.rbLink.Name = "rbLink";
			this.rbLink.Size = new System.Drawing.Size(45, 17);
			this.rbLink.TabIndex = 0;
			this.rbLink.Text = "Link";
			this.rbLink.UseVisualStyleBackColor = true;
			this.rbLink.CheckedChanged += new System.EventHandler(this.any_CheckedChanged);
			// 
			// numInstances
			// 
			this.numInstances.Location = new System.Drawing.Point(58, 104);
			this.numInstances.Maximum = new decimal(new int[] {
            1000,
            0,
            0,
            0});
			this.numInstances.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
			this.numInstances.Name = "numInstances";
			this.numInstances.Size = new System.Drawing.Size(49, 20);
			this.numInstances.TabIndex = 4;
			this.numInstances.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
			this.numInstances.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
			// 
			// lInstances
			// 
			this.lInstances.AutoSize = true;
			this.lInstances.Location = new System.Drawing.Point(6, 107);
			this.lInstances.Name = "lInstances";
			this.lInstances.Size = new System.Drawing.Size(53, 13);
			this.lInstances.TabIndex = 0;
			this.lInstances.Text = "Instances";
			// 
			// btCancel
			// 
			this.btCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btCancel.Location = new System.Drawing.Point(189, 102);
			this.btCancel.Name = "btCancel";
			this.btCancel.Size = new System.Drawing.Size(75, 23);
			this.btCancel.TabIndex = 6;
			this.btCancel.Text = "Cancel";
			this.btCancel.UseVisualStyleBackColor = true;
			// 
			// btOk
			// 
			this.btOk.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.btOk.Location = new System.Drawing.Point(110, 102);
			this.btOk.Name = "btOk";
			this.btOk.Size = new System.Drawing.Size(75, 23);
			this.btOk.TabIndex = 5;
			this.btOk.Text = "Ok";
			this.btOk.UseVisualStyleBackColor = true;
			// 
			// AdvCopyDialog
			// 
			this.AcceptButton = this.btOk;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.btCancel;
			this.ClientSize = new System.Drawing.Size(272, 134);
			this.Controls.Add(this.numInstances);
			this.Controls.Add(this.btOk);
			this.Controls.Add(this.lInstances);
			this.Controls.Add(this.btCancel);
			this.Controls.Add(this.gbReplicate);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
			// After the border style: under Mono the buttons at the bottom are cut off otherwise.
			this.ControlBox = false;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "AdvCopyDialog";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
			this.gbReplicate.ResumeLayout(false);
			this.gbReplicate.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.numInstances)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion
	}
}
