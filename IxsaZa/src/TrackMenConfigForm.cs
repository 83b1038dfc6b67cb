/*
 * Shows a fixed-size modal dialog for editing a TrackMen camera configuration. ShowDialog copies
 * the multicast address, port, latency and studio ID into the controls, runs the dialog, and then
 * writes the edited values back into the same config object.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace IxsaZa
{
	public class TrackMenConfigForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.PictureBox pbLogo;
		private System.Windows.Forms.Label lMulticast;
		private System.Windows.Forms.Label lPort;
		private System.Windows.Forms.Label lLatency;
		private System.Windows.Forms.TextBox tbMulticast;
		private System.Windows.Forms.GroupBox gbNetwork;
		private System.Windows.Forms.NumericUpDown numPort;
		private System.Windows.Forms.NumericUpDown numLatency;
		private System.Windows.Forms.Label lStudio;
		private System.Windows.Forms.NumericUpDown numStudio;
		private System.Windows.Forms.Button btCancel;
		private System.Windows.Forms.Button btOk;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// Holds the config passed to ShowDialog. It is edited in place, so the caller sees the
		/// changes through its own reference.
		/// </summary>
		Tracking_EntryCamera.TrackMenConfig cfg;

		public TrackMenConfigForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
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
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(TrackMenConfigForm));
			this.pbLogo = new System.Windows.Forms.PictureBox();
			this.lMulticast = new System.Windows.Forms.Label();
			this.lPort = new System.Windows.Forms.Label();
			this.lLatency = new System.Windows.Forms.Label();
			this.tbMulticast = new System.Windows.Forms.TextBox();
			this.gbNetwork = new System.Windows.Forms.GroupBox();
			this.numPort = new System.Windows.Forms.NumericUpDown();
			this.numLatency = new System.Windows.Forms.NumericUpDown();
			this.lStudio = new System.Windows.Forms.Label();
			this.numStudio = new System.Windows.Forms.NumericUpDown();
			this.btCancel = new System.Windows.Forms.Button();
			this.btOk = new System.Windows.Forms.Button();
			this.gbNetwork.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.numPort)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.numLatency)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.numStudio)).BeginInit();
			this.SuspendLayout();
			// 
			// pbLogo
			// 
			this.pbLogo.Image = ((System.Drawing.Image)(resources.GetObject("pbLogo.Image")));
			this.pbLogo.Location = new System.Drawing.Point(0, 0);
			this.pbLogo.Name = "pbLogo";
			this.pbLogo.Size = new System.Drawing.Size(328, 32);
			this.pbLogo.TabIndex = 0;
			this.pbLogo.TabStop = false;
			// 
			// lMulticast
			// 
			this.lMulticast.Location = new System.Drawing.Point(16, 24);
			this.lMulticast.Name = "lMulticast";
			this.lMulticast.TabIndex = 1;
			this.lMulticast.Text = "Multicast IP";
			// 
			// lPort
			// 
			this.lPort.Location = new System.Drawing.Point(16, 48);
			this.lPort.Name = "lPort";
			this.lPort.TabIndex = 2;
			this.lPort.Text = "Port";
			// 
			// lLatency
			// 
			this.lLatency.Location = new System.Drawing.Point(16, 72);
			this.lLatency.Name = "lLatency";
			this.lLatency.TabIndex = 3;
			this.lLatency.Text = "Latency";
			// 
			// tbMulticast
			// 
			this.tbMulticast.Location = new System.Drawing.Point(120, 24);
			this.tbMulticast.Name = "tbMulticast";
			this.tbMulticast.Size = new System.Drawing.Size(160, 20);
			this.tbMulticast.TabIndex = 4;
			this.tbMulticast.Text = "";
			// 
			// gbNetwork
			// 
			this.gbNetwork.Controls.Add(this.lMulticast);
			this.gbNetwork.Controls.Add(this.lLatency);
			this.gbNetwork.Controls.Add(this.lPort);
			this.gbNetwork.Controls.Add(this.tbMulticast);
			this.gbNetwork.Controls.Add(this.numPort);
			this.gbNetwork.Controls.Add(this.numLatency);
			this.gbNetwork.Controls.Add(this.numStudio);
			this.gbNetwork.Controls.Add(this.lStudio);
			this.gbNetwork.Location = new System.Drawing.Point(8, 40);
			this.gbNetwork.Name = "gbNetwork";
			this.gbNetwork.Size = new System.Drawing.Size(304, 192);
			this.gbNetwork.TabIndex = 5;
			this.gbNetwork.TabStop = false;
			this.gbNetwork.Text = "Network";
			// 
			// numPort
			// 
			this.numPort.Location = new System.Drawing.Point(120, 48);
			this.numPort.Maximum = new System.Decimal(new int[] {
																													65535,
																													0,
																													0,
																													0});
			this.numPort.Name = "numPort";
			this.numPort.Size = new System.Drawing.Size(88, 20);
			this.numPort.TabIndex = 6;
			this.numPort.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
			// 
			// numLatency
			// 
			this.numLatency.Location = new System.Drawing.Point(120, 72);
			this.numLatency.Maximum = new System.Decimal(new int[] {
																														 10,
																														 0,
																														 0,
																														 0});
			this.numLatency.Name = "numLatency";
			this.numLatency.Size = new System.Drawing.Size(88, 20);
			this.numLatency.TabIndex = 6;
			this.numLatency.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
			// 
			// lStudio
			// 
			this.lStudio.Location = new System.Drawing.Point(16, 96);
			this.lStudio.Name = "lStudio";
			this.lStudio.TabIndex = 1;
			this.lStudio.Text = "Studio ID";
			// 
			// numStudio
			// 
			this.numStudio.Location = new System.Drawing.Point(120, 96);
			this.numStudio.Maximum = new System.Decimal(new int[] {
																														 65535,
																														 0,
																														 0,
																														 0});
			this.numStudio.Name = "numStudio";
			this.numStudio.Size = new System.Drawing.Size(88, 20);
			this.numStudio.TabIndex = 6;
			this.numStudio.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
			// 
			// btCancel
			// 
			this.btCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btCancel.Location = new System.Drawing.Point(240, 240);
			this.btCancel.Name = "btCancel";
			this.btCancel.TabIndex = 7;
			this.btCancel.Text = "Cancel";
			// 
			// btOk
			// 
			this.btOk.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.btOk.Location = new System.Drawing.Point(160, 240);
			this.btOk.Name = "btOk";
			this.btOk.TabIndex = 8;
			this.btOk.Text = "Ok";
			// 
			// TrackMenConfigForm
			// 
			this.AcceptButton = this.btOk;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.btCancel;
			this.ClientSize = new System.Drawing.Size(320, 272);
			this.ControlBox = false;
			this.Controls.Add(this.btOk);
			this.Controls.Add(this.btCancel);
			this.Controls.Add(this.gbNetwork);
			this.Controls.Add(this.pbLogo);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
			this.Name = "TrackMenConfigForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "TrackMen Camera Config";
			this.gbNetwork.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.numPort)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.numLatency)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.numStudio)).EndInit();
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// Hides Form.ShowDialog. The object argument must be a TrackMenConfig, or the cast throws.
		/// Assigning a stored value outside a control's range makes NumericUpDown throw; the ranges
		/// are 0 to 65535 for port and studio ID and 0 to 10 for latency.
		/// </summary>
		public new DialogResult ShowDialog( IWin32Window owner, object _cfg )
		{
			cfg = (Tracking_EntryCamera.TrackMenConfig)_cfg;

			tbMulticast.Text = (cfg.MulticastAddress==null?"":cfg.MulticastAddress);
			numPort.Value = (decimal) cfg.Port;
			numLatency.Value = (decimal) cfg.Latency;
			numStudio.Value = (decimal) cfg.StudioID;

			// The copy-back below runs for OK and Cancel alike.
			DialogResult res = base.ShowDialog( owner );

			string s = tbMulticast.Text.Trim();
			// Blank or whitespace-only text is stored as null, which mirrors the null-to-empty
			// mapping used when loading.
			cfg.MulticastAddress = (s != "" ? s : null );
			cfg.Port = (int) numPort.Value;
			cfg.Latency = (int) numLatency.Value;
			cfg.StudioID = (int) numStudio.Value;

			return res;
		}
	}
}
