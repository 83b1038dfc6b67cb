/*
 * A modal Windows Forms dialog edits a copy of a DVS video-output configuration. ShowDialog clones
 * the incoming config, and the Load handler fills the controls from that copy. While a live device
 * object is present, each control change is pushed to it at once and any exception is swallowed.
 * Closing writes the control values back into the copy, and the caller gets the copy only on OK.
 * The updating counter keeps the multisampling handler from reacting to selections the code sets
 * itself.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;

namespace IxsaZa.Edit
{
	public class VC_DVS : Form
	{
		private Label label1;
		private Label lbBufferSize;
		private NumericUpDown numBufferSize;
		private Button btCancel;
		private Button btOk;
		private ComboBox cbSync;
		private NumericUpDown numHDelay;
		private Label label2;
		private NumericUpDown numVDelay;
		private Label label3;
		private Label label4;
		private ComboBox cmb_Multisampling;

		/// <summary>
		/// Working copy owned by the dialog; ShowDialog sets it before the form loads, and Load and
		/// Closing depend on that.
		/// </summary>
		private Sys.MachineConfig.CFG_VideoOut.CFG_DVS cfg = null;
		/// <summary>
		/// Null when appReference does not implement the interface; changes then reach only cfg.
		/// </summary>
		private Sys.IDVS_Base dvsBase = null;

		/// <summary>
		/// Nesting depth of BeginUpdate/EndUpdate pairs; above zero while code sets the
		/// multisampling selection.
		/// </summary>
		private int updating = 0;

		/// <summary>
		/// Kontainer für nicht dargestellte Designauswahlen.
		/// </summary>
		private System.ComponentModel.Container components = null;


		private VC_DVS(object appReference)
		{
			dvsBase = appReference as Sys.IDVS_Base;

			InitializeComponent();
		}

		/// <summary>
		/// On any result other than OK the untouched cfgIn is returned and all edits to the clone
		/// are dropped.
		/// </summary>
		public static new Sys.MachineConfig.CFG_VideoOut.CFG_DVS ShowDialog(IWin32Window owner, Sys.MachineConfig.CFG_VideoOut.CFG_DVS cfgIn, object appReference)
		{
			VC_DVS M = new VC_DVS(appReference);
			M.cfg = (Sys.MachineConfig.CFG_VideoOut.CFG_DVS)cfgIn.Clone();
			if (M.ShowDialog(owner) != DialogResult.OK) return cfgIn;
			return M.cfg;
		}

		/// <summary>
		/// Die verwendeten Ressourcen bereinigen.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (components != null) 
					components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Vom Windows Form-Designer generierter Code

		/// <summary>
		/// Erforderliche Methode für die Designerunterstützung. 
		/// Der Inhalt der Methode darf nicht mit einem Code-Editor geändert werden.
		/// </summary>
		private void InitializeComponent()
		{
			cbSync = new System.Windows.Forms.ComboBox();
			label1 = new System.Windows.Forms.Label();
			lbBufferSize = new System.Windows.Forms.Label();
			numBufferSize = new System.Windows.Forms.NumericUpDown();
			btCancel = new System.Windows.Forms.Button();
			btOk = new System.Windows.Forms.Button();
			numHDelay = new System.Windows.Forms.NumericUpDown();
			label2 = new System.Windows.Forms.Label();
			numVDelay = new System.Windows.Forms.NumericUpDown();
			label3 = new System.Windows.Forms.Label();
			label4 = new System.Windows.Forms.Label();
			cmb_Multisampling = new System.Windows.Forms.ComboBox();
			((System.ComponentModel.ISupportInitialize)(numBufferSize)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(numHDelay)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(numVDelay)).BeginInit();
			this.SuspendLayout();
			// 
			// cbSync
			// 
			cbSync.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			cbSync.Location = new System.Drawing.Point(120, 32);
			cbSync.Name = "cbSync";
			cbSync.Size = new System.Drawing.Size(96, 21);
			cbSync.TabIndex = 2;
			cbSync.SelectedIndexChanged += new System.EventHandler(cbSync_SelectedIndexChanged);
			// 
			// label1
			// 
			label1.Location = new System.Drawing.Point(8, 32);
			label1.Name = "label1";
			label1.Size = new System.Drawing.Size(72, 23);
			label1.TabIndex = 1;
			label1.Text = "Sync Source";
			label1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// lbBufferSize
			// 
			lbBufferSize.Location = new System.Drawing.Point(8, 8);
			lbBufferSize.Name = "lbBufferSize";
			lbBufferSize.TabIndex = 1;
			lbBufferSize.Text = "Output Buffer";
			lbBufferSize.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// numBufferSize
			// 
			numBufferSize.Location = new System.Drawing.Point(120, 8);
			numBufferSize.Maximum = new decimal(new int[] {
            10,
            0,
            0,
            0});
			numBufferSize.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
			numBufferSize.Name = "numBufferSize";
			numBufferSize.Size = new System.Drawing.Size(96, 20);
			numBufferSize.TabIndex = 1;
			numBufferSize.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
			numBufferSize.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
			numBufferSize.ValueChanged += new System.EventHandler(numBufferSize_ValueChanged);
			// 
			// btCancel
			// 
			btCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			btCancel.Location = new System.Drawing.Point(140, 152);
			btCancel.Name = "btCancel";
			btCancel.TabIndex = 6;
			btCancel.Text = "Cancel";
			// 
			// btOk
			// 
			btOk.DialogResult = System.Windows.Forms.DialogResult.OK;
			btOk.Location = new System.Drawing.Point(56, 152);
			btOk.Name = "btOk";
			btOk.TabIndex = 5;
			btOk.Text = "Ok";
			// 
			// numHDelay
			// 
			numHDelay.Location = new System.Drawing.Point(120, 56);
			numHDelay.Maximum = new decimal(new int[] {
            10000,
            0,
            0,
            0});
			numHDelay.Minimum = new decimal(new int[] {
            10000,
            0,
            0,
            -2147483648});
			numHDelay.Name = "numHDelay";
			numHDelay.Size = new System.Drawing.Size(96, 20);
			numHDelay.TabIndex = 3;
			numHDelay.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
			numHDelay.ValueChanged += new System.EventHandler(numHDelay_ValueChanged);
			// 
			// label2
			// 
			label2.Location = new System.Drawing.Point(8, 56);
			label2.Name = "label2";
			label2.Size = new System.Drawing.Size(72, 23);
			label2.TabIndex = 1;
			label2.Text = "H Delay";
			label2.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// numVDelay
			// 
			numVDelay.Location = new System.Drawing.Point(120, 80);
			numVDelay.Maximum = new decimal(new int[] {
            10000,
            0,
            0,
            0});
			numVDelay.Minimum = new decimal(new int[] {
            10000,
            0,
            0,
            -2147483648});
			numVDelay.Name = "numVDelay";
			numVDelay.Size = new System.Drawing.Size(96, 20);
			numVDelay.TabIndex = 4;
			numVDelay.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
			numVDelay.ValueChanged += new System.EventHandler(numVDelay_ValueChanged);
			// 
			// label3
			// 
			label3.Location = new System.Drawing.Point(8, 80);
			label3.Name = "label3";
			label3.Size = new System.Drawing.Size(72, 23);
			label3.TabIndex = 1;
			label3.Text = "V Delay";
			label3.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// label4
			// 
			label4.Location = new System.Drawing.Point(8, 104);
			label4.Name = "label4";
			label4.Size = new System.Drawing.Size(96, 23);
			label4.TabIndex = 7;
			label4.Text = "Multisampling";
			label4.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// cmb_Multisampling
			// 
			cmb_Multisampling.Location = new System.Drawing.Point(120, 104);
			cmb_Multisampling.Name = "cmb_Multisampling";
			cmb_Multisampling.Size = new System.Drawing.Size(96, 21);
			cmb_Multisampling.TabIndex = 8;
			cmb_Multisampling.SelectedIndexChanged += new System.EventHandler(cmb_Multisampling_SelectedIndexChanged);
			// 
			// VC_DVS
			// 
			this.AcceptButton = this.btOk;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.btCancel;
			this.ClientSize = new System.Drawing.Size(226, 184);
			this.ControlBox = false;
			this.Controls.Add(cmb_Multisampling);
			this.Controls.Add(label4);
			this.Controls.Add(numHDelay);
			this.Controls.Add(btOk);
			this.Controls.Add(btCancel);
			this.Controls.Add(numBufferSize);
			this.Controls.Add(label1);
			this.Controls.Add(cbSync);
			this.Controls.Add(lbBufferSize);
			this.Controls.Add(label2);
			this.Controls.Add(numVDelay);
			this.Controls.Add(label3);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Name = "VC_DVS";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "DVS Centaurus II";
			this.Closing += new System.ComponentModel.CancelEventHandler(VC_DVS_Closing);
			this.Load += new System.EventHandler(VC_DVS_Load);
			((System.ComponentModel.ISupportInitialize)(numBufferSize)).EndInit();
			((System.ComponentModel.ISupportInitialize)(numHDelay)).EndInit();
			((System.ComponentModel.ISupportInitialize)(numVDelay)).EndInit();
			this.ResumeLayout(false);

		}
		#endregion

		void BeginUpdate()
		{
			++updating;
		}

		void EndUpdate()
		{
			--updating;
		}

		private void VC_DVS_Closing(object sender, CancelEventArgs e)
		{
			// Runs on Cancel too, but only the copy returned on OK is ever used.
			cfg.BufferSize = (int)numBufferSize.Value;
			cfg.SyncInput = (Sys.DVS.DvsSyncInput)cbSync.SelectedItem;
			cfg.HDelay = (int)numHDelay.Value;
			cfg.VDelay = (int)numVDelay.Value;
		}

		private void VC_DVS_Load(object sender, EventArgs e)
		{
			// The combo holds the enum values themselves, so SelectedItem casts straight back and
			// setting it to cfg.SyncInput selects the matching entry.
			foreach (string value in Enum.GetNames(typeof(Sys.DVS.DvsSyncInput)))
				cbSync.Items.Add(Enum.Parse(typeof(Sys.DVS.DvsSyncInput), value));
			// Each assignment fires its ValueChanged handler, so the loaded values are also pushed
			// to the live device. The controls throw if a stored value lies outside their range (1
			// to 10, and -10000 to 10000).
			numBufferSize.Value = cfg.BufferSize;
			cbSync.SelectedItem = cfg.SyncInput;
			numHDelay.Value = cfg.HDelay;
			numVDelay.Value = cfg.VDelay;
			// The list must be filled before SetupMultisampling searches it.
			FillMultisamplingCombos();
			SetupMultisampling();
		}

		private void numBufferSize_ValueChanged(object sender, EventArgs e)
		{
			if (dvsBase != null)
			{
				// Device errors are ignored; the value still reaches cfg when the dialog closes.
				try
				{
					dvsBase.BufferSize = (int)numBufferSize.Value;
				}
				catch
				{
				}
			}
		}

		private void cbSync_SelectedIndexChanged(object sender, EventArgs e)
		{
			if (dvsBase != null)
			{
				try
				{
					dvsBase.SyncInput = (Sys.DVS.DvsSyncInput)cbSync.SelectedItem;
				}
				catch
				{
					
				}
			}
		}

		private void numHDelay_ValueChanged(object sender, EventArgs e)
		{
			if (dvsBase != null)
			{
				try
				{
					dvsBase.SyncHDelay = (int)numHDelay.Value;
				}
				catch
				{
				}
			}
		}

		private void numVDelay_ValueChanged(object sender, EventArgs e)
		{
			if (dvsBase != null)
			{
				try
				{
					dvsBase.SyncVDelay = (int)numVDelay.Value;
				}
				catch
				{
				}
			}
		}

		private void cmb_Multisampling_SelectedIndexChanged(object sender, EventArgs e)
		{
			// Skips events raised by the selection writes in SetupMultisampling.
			if (updating > 0) return;
			BeginUpdate();
			try
			{
				FSMS item = cmb_Multisampling.SelectedItem as FSMS;
				if (item != null)
					cfg.Multisampling = item.Quality;
				else if (cfg.Multisampling <= 0)
					cfg.Multisampling = 0;
				SetupMultisampling();
			}
			finally
			{
				EndUpdate();
			}
		}

		void SetupMultisampling()
		{
			BeginUpdate();
			try
			{
				int count = cmb_Multisampling.Items.Count;
				// Falls back to the first entry when no item matches; an empty list makes this
				// assignment throw.
				cmb_Multisampling.SelectedIndex = 0;
				for (int i = 0; i < count; ++i)
				{
					FSMS quality = cmb_Multisampling.Items[i] as FSMS;
					if (quality != null && quality.Compare(cfg.Multisampling))
					{
						cmb_Multisampling.SelectedIndex = i;
						break;
					}
				}
			}
			finally
			{
				EndUpdate();
			}
		}

		void FillMultisamplingCombos()
		{
			FSMS[] AASettings = Sys.HeadProfile.GetMultisamplingTypes(true, 0);
			cmb_Multisampling.Items.Clear();
			cmb_Multisampling.Items.AddRange(AASettings);
		}
	}
}
