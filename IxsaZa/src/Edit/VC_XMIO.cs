/*
 * A modal dialog edits a clone of a Matrox XMIO video-out configuration: output buffer size,
 * genlock sync source, horizontal and vertical delay, and multisampling. ShowDialog clones the
 * input, the Load handler fills the combos and copies the config into the controls, and the
 * Closing handler writes the controls back into the clone. The caller gets the clone only on OK.
 * While the dialog is open, each value change is also pushed live to the optional IMatrox_Base
 * reference.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Sys.Matrox;
using Zalrafen.Kernel.Sys.MachineConfig;
using Zalrafen.Kernel.Gfx;


namespace IxsaZa.Edit
{
	/// <summary>
	/// Advanced video out settings
	/// </summary>
	public class VC_XMIO : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label lbBufferSize;
		private System.Windows.Forms.NumericUpDown numBufferSize;
		private System.Windows.Forms.Button btCancel;
		private System.Windows.Forms.Button btOk;
		private System.Windows.Forms.ComboBox cbSync;
		private System.Windows.Forms.NumericUpDown numHDelay;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.NumericUpDown numVDelay;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.ComboBox cmb_Multisampling;
		private System.ComponentModel.Container components = null;

		private CFG_VideoOut.CFG_MatroxXMIO cfg;
		private IMatrox_Base matroxBase;

		private VC_XMIO (object appReference)
		{
			// If appReference does not implement IMatrox_Base this stays null, and the change
			// handlers skip their live updates.
			this.matroxBase = appReference as IMatrox_Base;

			InitializeComponent();
		}
	
		/// <summary>
		/// Show an instance of the Dialog and return a copy of the modified configuration
		/// </summary>
		/// <param name="owner"></param>
		/// <param name="cfgIn"></param>
		/// <param name="appReference"></param>
		/// <returns></returns>
		public static CFG_VideoOut.CFG_MatroxXMIO ShowDialog (IWin32Window owner, CFG_VideoOut.CFG_MatroxXMIO cfgIn, object appReference) 
		{
			VC_XMIO d = new VC_XMIO(appReference);

			// Edits go to a copy, so cancelling leaves cfgIn untouched.
			d.cfg = (CFG_VideoOut.CFG_MatroxXMIO) cfgIn.Clone ();

			if (d.ShowDialog (owner) == DialogResult.OK) 
			{
				return d.cfg;
			}

			// On cancel the caller gets back its own instance, not the edited clone.
			return cfgIn;
		}

		#region Component Designer generated code

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
					components.Dispose();
			}
			base.Dispose( disposing );
		}

		private void InitializeComponent()
		{
			this.cbSync = new System.Windows.Forms.ComboBox();
			this.label1 = new System.Windows.Forms.Label();
			this.lbBufferSize = new System.Windows.Forms.Label();
			this.numBufferSize = new System.Windows.Forms.NumericUpDown();
			this.btCancel = new System.Windows.Forms.Button();
			this.btOk = new System.Windows.Forms.Button();
			this.numHDelay = new System.Windows.Forms.NumericUpDown();
			this.label2 = new System.Windows.Forms.Label();
			this.numVDelay = new System.Windows.Forms.NumericUpDown();
			this.label3 = new System.Windows.Forms.Label();
			this.label4 = new System.Windows.Forms.Label();
			this.cmb_Multisampling = new System.Windows.Forms.ComboBox();
			((System.ComponentModel.ISupportInitialize)(this.numBufferSize)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.numHDelay)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.numVDelay)).BeginInit();
			this.SuspendLayout();
			// 
			// cbSync
			// 
			this.cbSync.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cbSync.Location = new System.Drawing.Point(120, 32);
			this.cbSync.Name = "cbSync";
			this.cbSync.Size = new System.Drawing.Size(96, 21);
			this.cbSync.TabIndex = 2;
			this.cbSync.SelectedIndexChanged += new System.EventHandler(this.cbSync_SelectedIndexChanged);
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(8, 32);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(72, 23);
			this.label1.TabIndex = 1;
			this.label1.Text = "Sync Source";
			this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// lbBufferSize
			// 
			this.lbBufferSize.Location = new System.Drawing.Point(8, 8);
			this.lbBufferSize.Name = "lbBufferSize";
			this.lbBufferSize.TabIndex = 1;
			this.lbBufferSize.Text = "Output Buffer";
			this.lbBufferSize.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// numBufferSize
			// 
			this.numBufferSize.Location = new System.Drawing.Point(120, 8);
			this.numBufferSize.Maximum = new System.Decimal(new int[] {
																		  10,
																		  0,
																		  0,
																		  0});
			this.numBufferSize.Minimum = new System.Decimal(new int[] {
																		  2,
																		  0,
																		  0,
																		  0});
			this.numBufferSize.Name = "numBufferSize";
			this.numBufferSize.Size = new System.Drawing.Size(96, 20);
			this.numBufferSize.TabIndex = 1;
			this.numBufferSize.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
			this.numBufferSize.Value = new System.Decimal(new int[] {
																		2,
																		0,
																		0,
																		0});
			this.numBufferSize.ValueChanged += new System.EventHandler(this.numBufferSize_ValueChanged);
			// 
			// btCancel
			// 
			this.btCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btCancel.Location = new System.Drawing.Point(140, 144);
			this.btCancel.Name = "btCancel";
			this.btCancel.TabIndex = 6;
			this.btCancel.Text = "Cancel";
			// 
			// btOk
			// 
			this.btOk.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.btOk.Location = new System.Drawing.Point(56, 144);
			this.btOk.Name = "btOk";
			this.btOk.TabIndex = 5;
			this.btOk.Text = "Ok";
			// 
			// numHDelay
			// 
			this.numHDelay.Location = new System.Drawing.Point(120, 56);
			this.numHDelay.Maximum = new System.Decimal(new int[] {
																	  10000,
																	  0,
																	  0,
																	  0});
			this.numHDelay.Minimum = new System.Decimal(new int[] {
																	  10000,
																	  0,
																	  0,
																	  -2147483648});
			this.numHDelay.Name = "numHDelay";
			this.numHDelay.Size = new System.Drawing.Size(96, 20);
			this.numHDelay.TabIndex = 3;
			this.numHDelay.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
			this.numHDelay.ValueChanged += new System.EventHandler(this.numHDelay_ValueChanged);
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(8, 56);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(72, 23);
			this.label2.TabIndex = 1;
			this.label2.Text = "H Delay";
			this.label2.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// numVDelay
			// 
			this.numVDelay.Location = new System.Drawing.Point(120, 80);
			this.numVDelay.Maximum = new System.Decimal(new int[] {
																	  10000,
																	  0,
																	  0,
																	  0});
			this.numVDelay.Minimum = new System.Decimal(new int[] {
																	  10000,
																	  0,
																	  0,
																	  -2147483648});
			this.numVDelay.Name = "numVDelay";
			this.numVDelay.Size = new System.Drawing.Size(96, 20);
			this.numVDelay.TabIndex = 4;
			this.numVDelay.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
			this.numVDelay.ValueChanged += new System.EventHandler(this.numVDelay_ValueChanged);
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(8, 80);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(72, 23);
			this.label3.TabIndex = 1;
			this.label3.Text = "V Delay";
			this.label3.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// label4
			// 
			this.label4.Location = new System.Drawing.Point(8, 104);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(96, 23);
			this.label4.TabIndex = 7;
			this.label4.Text = "Multisampling";
			this.label4.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// cmb_Multisampling
			// 
			this.cmb_Multisampling.Location = new System.Drawing.Point(120, 104);
			this.cmb_Multisampling.Name = "cmb_Multisampling";
			this.cmb_Multisampling.Size = new System.Drawing.Size(96, 21);
			this.cmb_Multisampling.TabIndex = 8;
			this.cmb_Multisampling.SelectedIndexChanged += new System.EventHandler(this.cmb_Multisampling_SelectedIndexChanged);
			// 
			// VC_XMIO
			// 
			this.AcceptButton = this.btOk;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.btCancel;
			this.ClientSize = new System.Drawing.Size(226, 176);
			this.ControlBox = false;
			this.Controls.Add(this.cmb_Multisampling);
			this.Controls.Add(this.label4);
			this.Controls.Add(this.numHDelay);
			this.Controls.Add(this.btOk);
			this.Controls.Add(this.btCancel);
			this.Controls.Add(this.numBufferSize);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.cbSync);
			this.Controls.Add(this.lbBufferSize);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.numVDelay);
			this.Controls.Add(this.label3);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Name = "VC_XMIO";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Matrox XMIO";
			this.Closing += new System.ComponentModel.CancelEventHandler(this.VC_XMIO_Closing);
			this.Load += new System.EventHandler(this.VC_XMIO_Load);
			((System.ComponentModel.ISupportInitialize)(this.numBufferSize)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.numHDelay)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.numVDelay)).EndInit();
			this.ResumeLayout(false);

		}
		#endregion

		// Reentrancy protection
		private int updating;

		/// <summary>
		/// A counter rather than a flag, so nested Begin/End pairs stay balanced;
		/// cmb_Multisampling_SelectedIndexChanged ignores events while it is above zero.
		/// </summary>
		private void BeginUpdate ()
		{
			this.updating ++;
		}

		private void EndUpdate ()
		{
			this.updating --;
		}


		private void VC_XMIO_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// Save values
			this.cfg.BufferSize = (int) this.numBufferSize.Value;
			// The combo holds boxed GenlockSource values added in Load, so this cast unboxes them
			// directly.
			this.cfg.SyncInput = (GenlockSource) this.cbSync.SelectedItem;
			this.cfg.HDelay = (int) this.numHDelay.Value;
			this.cfg.VDelay = (int) this.numVDelay.Value;

		}

		private void VC_XMIO_Load(object sender, System.EventArgs e)
		{
			// Fill combos
			foreach (string name in Enum.GetNames (typeof (GenlockSource)))
			{
				// Items are stored as enum values, not names, so the SelectedItem assignment below
				// matches them by equality.
				this.cbSync.Items.Add (Enum.Parse (typeof (GenlockSource), name));
			}

			
			// Set Values
			this.numBufferSize.Value = this.cfg.BufferSize;
			// These assignments raise the ValueChanged and SelectedIndexChanged handlers, which
			// push the loaded values to the hardware reference.
			this.cbSync.SelectedItem = this.cfg.SyncInput;
			this.numHDelay.Value = this.cfg.HDelay;
			this.numVDelay.Value = this.cfg.VDelay;

			// Multisampling
			FillMultisamplingCombos ();
			// This must follow the fill, because it selects by index within the freshly filled
			// list.
			SetupMultisampling ();
		}

		private void FillMultisamplingCombos ()
		{
			FSMS [] types = HeadProfile.GetMultisamplingTypes (true, 0);

			this.cmb_Multisampling.Items.Clear ();
			this.cmb_Multisampling.Items.AddRange (types);
		}

		
		private void SetupMultisampling ()
		{
			BeginUpdate ();
			try
			{
				int count = this.cmb_Multisampling.Items.Count;

				// Default is 'none'
				this.cmb_Multisampling.SelectedIndex = 0;  

				for (int i=0; i<count; i++)
				{
					FSMS item = this.cmb_Multisampling.Items [i] as FSMS;
					// The first entry whose Compare accepts the stored value wins.
					if (item != null && item.Compare (this.cfg.Multisampling))
					{
						this.cmb_Multisampling.SelectedIndex = i;
						break;
					}
				}
			}
			finally
			{
				EndUpdate ();
			}
		}


		private void numBufferSize_ValueChanged(object sender, System.EventArgs e)
		{
			if (this.matroxBase != null)
			{
				// Hardware errors are swallowed so editing continues; the value is still saved
				// into the clone on close.
				try
				{
					this.matroxBase.BufferSize = (int) this.numBufferSize.Value;
				}
				catch
				{
				}
			}
		}

		private void cbSync_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			if (this.matroxBase != null)
			{
				try
				{
					this.matroxBase.SyncInput = (GenlockSource) this.cbSync.SelectedItem;
				}
				catch
				{
				}
			}
		}

		private void numHDelay_ValueChanged(object sender, System.EventArgs e)
		{
			if (this.matroxBase != null)
			{
				try
				{
					this.matroxBase.SyncHDelay = (int) this.numHDelay.Value;
				}
				catch
				{
				}
			}
		}

		private void numVDelay_ValueChanged(object sender, System.EventArgs e)
		{
			if (this.matroxBase != null)
			{
				try
				{
					this.matroxBase.SyncVDelay = (int) this.numVDelay.Value;
				}
				catch
				{
				}
			}
		}

		private void cmb_Multisampling_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			// SetupMultisampling changes SelectedIndex, which raises this handler again; the
			// counter stops that recursion.
			if (this.updating > 0) return;

			BeginUpdate ();
			try
			{
				// Get Multisampling
				FSMS fsms = this.cmb_Multisampling.SelectedItem as FSMS;

				if (fsms != null) 
				{
					// Only the Quality of the selected entry is stored in the config.
					this.cfg.Multisampling = fsms.Quality;
				}
				else 
				{
					// Set to none, if no other value is set
					if (this.cfg.Multisampling <= 0) 
					{
						this.cfg.Multisampling = 0; // 0 explicitly, saying not using multisampling
					}
				}

				// Re-selects the combo entry that matches the value now stored.
				SetupMultisampling ();
			}
			finally
			{
				EndUpdate ();
			}
		}
	}
}
