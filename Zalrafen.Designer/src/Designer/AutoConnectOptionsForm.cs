/*
 * A modal dialog that shows auto-connect options as check boxes and converts them to and from an
 * AutoConnectOptions flag set. The Options getter builds the flags from the four boxes, and the
 * setter checks the boxes to match and then re-evaluates the Ok button. Any box change also
 * re-evaluates Ok. Ok and Cancel set the DialogResult, so a caller can set Options, show the
 * dialog, and read Options back after OK.
 */
namespace Zalrafen.Designer
{
	using System;
	using System.Drawing;
	using System.ComponentModel;
	using System.Windows.Forms;

	public class AutoConnectOptionsForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.CheckBox cbJump;
		private System.Windows.Forms.CheckBox cbConnect;
		private System.Windows.Forms.CheckBox cbAnim;
		private System.Windows.Forms.CheckBox cbOverwrite;
		private System.Windows.Forms.Button btOk;
		private System.Windows.Forms.Button btCancel;
		private System.Windows.Forms.GroupBox groupBox1;
		/// <summary>
		/// Erforderliche Designervariable.
		/// </summary>
		private System.ComponentModel.Container components = null;


		public AutoConnectOptions Options
		{
			get
			{
				// Starts from None, so with no box checked the result is None; each checked box
				// ORs in its own flag.
				AutoConnectOptions ret = AutoConnectOptions.None;

				if (cbJump.Checked) ret |= AutoConnectOptions.CreateJumpRules;
				if (cbConnect.Checked) ret |= AutoConnectOptions.CreateAll2AllConnections;
				if (cbAnim.Checked) ret |= AutoConnectOptions.CreateAnimateRules;
				if (cbOverwrite.Checked) ret |= AutoConnectOptions.OverwriteExistingRules;

				return ret;
			}
			set
			{
				// A box is checked exactly when its flag bit is set in value; bits for other flags
				// are ignored.
				cbJump.Checked = ((value & AutoConnectOptions.CreateJumpRules) != 0);
				cbConnect.Checked = ((value & AutoConnectOptions.CreateAll2AllConnections) != 0);
				cbAnim.Checked = ((value & AutoConnectOptions.CreateAnimateRules) != 0);
				cbOverwrite.Checked = ((value & AutoConnectOptions.OverwriteExistingRules) != 0);

				// Called explicitly because assigning an unchanged Checked value raises no
				// CheckedChanged.
				UpdateButtons();
			}
		}



		public AutoConnectOptionsForm()
		{
			//
			// Erforderlich für die Unterstützung des Windows Form-Designers
			//
			InitializeComponent();
		}

		/// <summary>
		/// Die verwendeten Ressourcen bereinigen.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
					components.Dispose();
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
			this.cbJump = new System.Windows.Forms.CheckBox();
			this.cbConnect = new System.Windows.Forms.CheckBox();
			this.cbAnim = new System.Windows.Forms.CheckBox();
			this.cbOverwrite = new System.Windows.Forms.CheckBox();
			this.btOk = new System.Windows.Forms.Button();
			this.btCancel = new System.Windows.Forms.Button();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.groupBox1.SuspendLayout();
			this.SuspendLayout();
			// 
			// cbJump
			// 
			this.cbJump.Location = new System.Drawing.Point(8, 16);
			this.cbJump.Name = "cbJump";
			this.cbJump.Size = new System.Drawing.Size(176, 24);
			this.cbJump.TabIndex = 0;
			this.cbJump.Text = "Create Jump to State Rules";
			this.cbJump.CheckedChanged += new System.EventHandler(this.cbCheckedChanged);
			// 
			// cbConnect
			// 
			this.cbConnect.Location = new System.Drawing.Point(8, 40);
			this.cbConnect.Name = "cbConnect";
			this.cbConnect.Size = new System.Drawing.Size(176, 24);
			this.cbConnect.TabIndex = 1;
			this.cbConnect.Text = "Create All-2-All Connections";
			this.cbConnect.CheckedChanged += new System.EventHandler(this.cbCheckedChanged);
			// 
			// cbAnim
			// 
			this.cbAnim.Location = new System.Drawing.Point(8, 64);
			this.cbAnim.Name = "cbAnim";
			this.cbAnim.Size = new System.Drawing.Size(176, 24);
			this.cbAnim.TabIndex = 2;
			this.cbAnim.Text = "Create Animate Rules";
			this.cbAnim.CheckedChanged += new System.EventHandler(this.cbCheckedChanged);
			// 
			// cbOverwrite
			// 
			this.cbOverwrite.Location = new System.Drawing.Point(16, 104);
			this.cbOverwrite.Name = "cbOverwrite";
			this.cbOverwrite.Size = new System.Drawing.Size(176, 24);
			this.cbOverwrite.TabIndex = 3;
			this.cbOverwrite.Text = "Overwrite existing Rules";
			this.cbOverwrite.CheckedChanged += new System.EventHandler(this.cbCheckedChanged);
			// 
			// btOk
			// 
			this.btOk.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.btOk.Location = new System.Drawing.Point(40, 136);
			this.btOk.Name = "btOk";
			this.btOk.TabIndex = 4;
			this.btOk.Text = "Ok";
			// 
			// btCancel
			// 
			this.btCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btCancel.Location = new System.Drawing.Point(120, 136);
			this.btCancel.Name = "btCancel";
			this.btCancel.TabIndex = 5;
			this.btCancel.Text = "Cancel";
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.Add(this.cbJump);
			this.groupBox1.Controls.Add(this.cbConnect);
			this.groupBox1.Controls.Add(this.cbAnim);
			this.groupBox1.Location = new System.Drawing.Point(8, 8);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(192, 96);
			this.groupBox1.TabIndex = 6;
			this.groupBox1.TabStop = false;
			// 
			// AutoConnectOptionsForm
			// 
			this.AcceptButton = this.btOk;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.btCancel;
			this.ClientSize = new System.Drawing.Size(210, 168);
			this.Controls.Add(this.groupBox1);
			this.Controls.Add(this.btCancel);
			this.Controls.Add(this.btOk);
			this.Controls.Add(this.cbOverwrite);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
			// After the border style: under Mono the buttons at the bottom are cut off otherwise.
			this.ControlBox = false;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "AutoConnectOptionsForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Select AutoConnect Options";
			this.groupBox1.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		private void UpdateButtons()
		{
			// Ok is enabled only while the current flags share at least one bit with
			// ActionMinimum.
			this.btOk.Enabled = ((this.Options & AutoConnectOptions.ActionMinimum) != 0);
		}

		/// <summary>
		/// Shared CheckedChanged handler for all four boxes.
		/// </summary>
		private void cbCheckedChanged(object sender, System.EventArgs e)
		{
			UpdateButtons();		
		}

	}
}
