/*
 * Edits a DVIRamp2 video-output configuration in a modal dialog: a Direct3D adapter ordinal and a
 * multisampling quality, kept separately for windowed and fullscreen output. ShowDialog works on a
 * clone held in cfg. The Load handler selects the adapters and then the multisampling lists built
 * for them. Each selection handler writes the user's choice into cfg and re-syncs the dependent
 * combos, while programmatic selections run under the updating counter so the handlers skip the
 * events they raise.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace IxsaZa.Edit
{
	public class VC_DVIRamp2 : System.Windows.Forms.Form
	{
		/// <summary>
		/// Working copy assigned by ShowDialog before the form is shown; Load and every handler
		/// read and write it, so it must be set before Load runs.
		/// </summary>
		Zalrafen.Kernel.Sys.MachineConfig.CFG_VideoOut.CFG_DVIRamp2 cfg;
		/// <summary>
		/// Obtained with an as cast, so it is null when appReference does not implement
		/// IDVIRamp2_Base.
		/// </summary>
		Zalrafen.Kernel.Sys.IDVIRamp2_Base dviRamp2Base;


		private System.Windows.Forms.Button btCancel;
		private System.Windows.Forms.Button btOk;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.ComboBox cmb_MultisamplingWin;
		private System.Windows.Forms.ComboBox cmb_AdapterWin;
		private System.Windows.Forms.GroupBox groupBox2;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.ComboBox cmb_AdapterFS;
		private System.Windows.Forms.ComboBox cmb_MultisamplingFS;
		private System.Windows.Forms.Label label2;

		private System.ComponentModel.Container components = null;


		/// <summary>
		/// Private, so the form is only built through the static ShowDialog, which sets cfg before
		/// showing it.
		/// </summary>
		private VC_DVIRamp2(object appReference)
		{
			dviRamp2Base = appReference as Zalrafen.Kernel.Sys.IDVIRamp2_Base;
			InitializeComponent();
		}

		/// <summary>
		/// Returns the edited clone on OK, otherwise the same cfgIn instance.
		/// </summary>
		public static Zalrafen.Kernel.Sys.MachineConfig.CFG_VideoOut.CFG_DVIRamp2 ShowDialog(IWin32Window owner, Zalrafen.Kernel.Sys.MachineConfig.CFG_VideoOut.CFG_DVIRamp2 cfgIn, object appReference)
		{
			VC_DVIRamp2 diag = new VC_DVIRamp2(appReference);
			// Edits go to a clone, so Cancel returns the caller's object untouched and the
			// original is never partly modified.
			diag.cfg = (Zalrafen.Kernel.Sys.MachineConfig.CFG_VideoOut.CFG_DVIRamp2)cfgIn.Clone();
			// Any result other than OK, including Escape through CancelButton, yields cfgIn.
			if (diag.ShowDialog(owner) == DialogResult.OK)
				return diag.cfg;
			else
				return cfgIn;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
      this.btCancel = new System.Windows.Forms.Button();
      this.btOk = new System.Windows.Forms.Button();
      this.label1 = new System.Windows.Forms.Label();
      this.cmb_MultisamplingWin = new System.Windows.Forms.ComboBox();
      this.groupBox1 = new System.Windows.Forms.GroupBox();
      this.cmb_AdapterWin = new System.Windows.Forms.ComboBox();
      this.label2 = new System.Windows.Forms.Label();
      this.groupBox2 = new System.Windows.Forms.GroupBox();
      this.cmb_MultisamplingFS = new System.Windows.Forms.ComboBox();
      this.cmb_AdapterFS = new System.Windows.Forms.ComboBox();
      this.label4 = new System.Windows.Forms.Label();
      this.label3 = new System.Windows.Forms.Label();
      this.groupBox1.SuspendLayout();
      this.groupBox2.SuspendLayout();
      this.SuspendLayout();
      // 
      // btCancel
      // 
      this.btCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
      this.btCancel.Location = new System.Drawing.Point(204, 224);
      this.btCancel.Name = "btCancel";
      this.btCancel.TabIndex = 6;
      this.btCancel.Text = "Cancel";
      // 
      // btOk
      // 
      this.btOk.DialogResult = System.Windows.Forms.DialogResult.OK;
      this.btOk.Location = new System.Drawing.Point(116, 224);
      this.btOk.Name = "btOk";
      this.btOk.TabIndex = 5;
      this.btOk.Text = "Ok";
      // 
      // label1
      // 
      this.label1.Location = new System.Drawing.Point(8, 56);
      this.label1.Name = "label1";
      this.label1.Size = new System.Drawing.Size(80, 16);
      this.label1.TabIndex = 7;
      this.label1.Text = "Multisampling:";
      // 
      // cmb_MultisamplingWin
      // 
      this.cmb_MultisamplingWin.Location = new System.Drawing.Point(88, 56);
      this.cmb_MultisamplingWin.Name = "cmb_MultisamplingWin";
      this.cmb_MultisamplingWin.Size = new System.Drawing.Size(184, 21);
      this.cmb_MultisamplingWin.TabIndex = 8;
      this.cmb_MultisamplingWin.SelectedIndexChanged += new System.EventHandler(this.cmb_MultisamplingWin_SelectedIndexChanged);
      // 
      // groupBox1
      // 
      this.groupBox1.Controls.Add(this.cmb_AdapterWin);
      this.groupBox1.Controls.Add(this.label2);
      this.groupBox1.Controls.Add(this.cmb_MultisamplingWin);
      this.groupBox1.Controls.Add(this.label1);
      this.groupBox1.Location = new System.Drawing.Point(8, 16);
      this.groupBox1.Name = "groupBox1";
      this.groupBox1.Size = new System.Drawing.Size(280, 88);
      this.groupBox1.TabIndex = 9;
      this.groupBox1.TabStop = false;
      this.groupBox1.Text = "Windowed Mode";
      // 
      // cmb_AdapterWin
      // 
      this.cmb_AdapterWin.Location = new System.Drawing.Point(88, 24);
      this.cmb_AdapterWin.Name = "cmb_AdapterWin";
      this.cmb_AdapterWin.Size = new System.Drawing.Size(184, 21);
      this.cmb_AdapterWin.TabIndex = 10;
      this.cmb_AdapterWin.SelectedIndexChanged += new System.EventHandler(this.cmb_AdapterWin_SelectedIndexChanged);
      // 
      // label2
      // 
      this.label2.Location = new System.Drawing.Point(8, 24);
      this.label2.Name = "label2";
      this.label2.Size = new System.Drawing.Size(64, 16);
      this.label2.TabIndex = 9;
      this.label2.Text = "Adapter:";
      // 
      // groupBox2
      // 
      this.groupBox2.Controls.Add(this.cmb_MultisamplingFS);
      this.groupBox2.Controls.Add(this.cmb_AdapterFS);
      this.groupBox2.Controls.Add(this.label4);
      this.groupBox2.Controls.Add(this.label3);
      this.groupBox2.Location = new System.Drawing.Point(8, 120);
      this.groupBox2.Name = "groupBox2";
      this.groupBox2.Size = new System.Drawing.Size(280, 88);
      this.groupBox2.TabIndex = 10;
      this.groupBox2.TabStop = false;
      this.groupBox2.Text = "Fullscreen Mode";
      // 
      // cmb_MultisamplingFS
      // 
      this.cmb_MultisamplingFS.Location = new System.Drawing.Point(88, 56);
      this.cmb_MultisamplingFS.Name = "cmb_MultisamplingFS";
      this.cmb_MultisamplingFS.Size = new System.Drawing.Size(184, 21);
      this.cmb_MultisamplingFS.TabIndex = 3;
      this.cmb_MultisamplingFS.SelectedIndexChanged += new System.EventHandler(this.cmb_MultisamplingFS_SelectedIndexChanged);
      // 
      // cmb_AdapterFS
      // 
      this.cmb_AdapterFS.Location = new System.Drawing.Point(88, 24);
      this.cmb_AdapterFS.Name = "cmb_AdapterFS";
      this.cmb_AdapterFS.Size = new System.Drawing.Size(184, 21);
      this.cmb_AdapterFS.TabIndex = 2;
      this.cmb_AdapterFS.SelectedIndexChanged += new System.EventHandler(this.cmb_AdapterFS_SelectedIndexChanged);
      // 
      // label4
      // 
      this.label4.Location = new System.Drawing.Point(8, 56);
      this.label4.Name = "label4";
      this.label4.Size = new System.Drawing.Size(80, 16);
      this.label4.TabIndex = 1;
      this.label4.Text = "Multisampling:";
      // 
      // label3
      // 
      this.label3.Location = new System.Drawing.Point(8, 24);
      this.label3.Name = "label3";
      this.label3.Size = new System.Drawing.Size(64, 16);
      this.label3.TabIndex = 0;
      this.label3.Text = "Adapter:";
      // 
      // VC_DVIRamp2
      // 
      this.AcceptButton = this.btOk;
      this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
      this.CancelButton = this.btCancel;
      this.ClientSize = new System.Drawing.Size(298, 264);
      this.ControlBox = false;
      this.Controls.Add(this.groupBox2);
      this.Controls.Add(this.groupBox1);
      this.Controls.Add(this.btOk);
      this.Controls.Add(this.btCancel);
      this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
      this.Name = "VC_DVIRamp2";
      this.ShowInTaskbar = false;
      this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
      this.Text = "Miranda DVIRamp 2";
      this.Closing += new System.ComponentModel.CancelEventHandler(this.VC_DVIRamp2_Closing);
      this.Load += new System.EventHandler(this.VC_DVIRamp2_Load);
      this.groupBox1.ResumeLayout(false);
      this.groupBox2.ResumeLayout(false);
      this.ResumeLayout(false);

    }
		#endregion

		/// <summary>
		/// Setting SelectedIndex from code raises SelectedIndexChanged; while this is above zero
		/// the handlers ignore it. It is a counter so nested Begin/End pairs keep the guard up
		/// until the outermost one ends.
		/// </summary>
		int updating;
		/// <summary>
		/// Every caller pairs this with EndUpdate in a finally block, so an exception cannot leave
		/// the counter raised and the handlers muted.
		/// </summary>
		void BeginUpdate()
		{
			updating++;
		}

		void EndUpdate()
		{
			updating--;
		}

		private void VC_DVIRamp2_Load(object sender, System.EventArgs e)
		{
			// Adapters first: the multisampling lists are read for the ordinals that SetupAdapter
			// has just validated.
			FillAdapter(true, true);
			SetupAdapter(true, true);
			FillMultisamplingCombos(true, true);
			// All selections here happen under the guard, so Load writes back no multisampling
			// value: if the stored quality is not listed, the combo shows the first entry while
			// cfg keeps the old quality until the user picks one.
			SetupMultisampling(true, true);
		}

		private void VC_DVIRamp2_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
		}

		/// <summary>
		/// Stores the selected item's quality, then re-selects the matching entry so the combo and
		/// cfg agree.
		/// </summary>
		private void cmb_MultisamplingWin_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			if (updating > 0)
				return;

			BeginUpdate();
			try
			{
				Zalrafen.Kernel.Gfx.FSMS fsms = cmb_MultisamplingWin.SelectedItem as Zalrafen.Kernel.Gfx.FSMS;
				// With no selection the stored quality is kept, with negative values clamped to 0.
				if (fsms != null)
					cfg.MultisamplingWindowed = fsms.Quality;
				else if (cfg.MultisamplingWindowed <= 0)
					cfg.MultisamplingWindowed = 0;

				// Runs inside this handler's own BeginUpdate, so the re-selection it makes does
				// not re-enter here.
				SetupMultisampling(true, false);
			}
			finally
			{
				EndUpdate();
			}
		}

		/// <summary>
		/// Not wrapped in its own guard: SetupAdapter and SetupMultisampling each raise and lower
		/// it, so by the final call the counter is back to zero and the multisampling handler runs.
		/// </summary>
		private void cmb_AdapterWin_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			if (updating > 0)
				return;

			int adapter = cmb_AdapterWin.SelectedIndex;
			// SelectedIndex is -1 when nothing is selected; that maps to adapter 0.
			if (adapter < 0)
				adapter = 0;

			cfg.AdapterOrdinalWindowed = adapter;
			SetupAdapter(true, false);
			SetupMultisampling(true, false);
			// Example: picking adapter 2 stores ordinal 2 and rebuilds the list for adapter 2. It
			// selects the entry matching the old quality, or else index 0, and this call then
			// copies that entry's Quality into cfg, so the stored quality comes from the new
			// adapter's list.
			cmb_MultisamplingWin_SelectedIndexChanged(cmb_MultisamplingWin, EventArgs.Empty);
		}

		/// <summary>
		/// Fullscreen twin of the windowed handler, writing MultisamplingFullscreen and re-syncing
		/// only the fullscreen combo.
		/// </summary>
		private void cmb_MultisamplingFS_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			if (updating > 0)
				return;

			BeginUpdate();
			try
			{
				Zalrafen.Kernel.Gfx.FSMS fsms = cmb_MultisamplingFS.SelectedItem as Zalrafen.Kernel.Gfx.FSMS;
				if (fsms != null)
					cfg.MultisamplingFullscreen = fsms.Quality;
				else if (cfg.MultisamplingFullscreen <= 0)
					cfg.MultisamplingFullscreen = 0;

				SetupMultisampling(false, true);
			}
			finally
			{
				EndUpdate();
			}
		}

		/// <summary>
		/// Fullscreen twin of the windowed adapter handler, with the same unguarded sequence ending
		/// in a direct call to the multisampling handler.
		/// </summary>
		private void cmb_AdapterFS_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			if (updating > 0)
				return;

			int adapter = cmb_AdapterFS.SelectedIndex;
			if (adapter < 0)
				adapter = 0;

			cfg.AdapterOrdinalFullscreen = adapter;
			SetupAdapter(false, true);
			SetupMultisampling(false, true);
			cmb_MultisamplingFS_SelectedIndexChanged(cmb_MultisamplingFS, EventArgs.Empty);
		}

		/// <summary>
		/// Rebuilds each requested list from HeadProfile.GetMultisamplingTypes for that mode and
		/// the ordinal currently in cfg, so the ordinal must be updated first; the old selection is
		/// lost, and SetupMultisampling has to run afterwards.
		/// </summary>
		void FillMultisamplingCombos(bool windowed, bool fullscreen)
		{
			if (windowed)
			{
				Zalrafen.Kernel.Gfx.FSMS[] fsms = Zalrafen.Kernel.Sys.HeadProfile.GetMultisamplingTypes(true, cfg.AdapterOrdinalWindowed);
				cmb_MultisamplingWin.Items.Clear();
				cmb_MultisamplingWin.Items.AddRange(fsms);
			}
			if (fullscreen)
			{
				Zalrafen.Kernel.Gfx.FSMS[] fsms = Zalrafen.Kernel.Sys.HeadProfile.GetMultisamplingTypes(false, cfg.AdapterOrdinalFullscreen);
				cmb_MultisamplingFS.Items.Clear();
				cmb_MultisamplingFS.Items.AddRange(fsms);
			}
		}

		void SetupMultisampling(bool windowed, bool fullscreen)
		{
			BeginUpdate();
			try
			{
				if (windowed)
				{
					int cnt = cmb_MultisamplingWin.Items.Count;
					// Falls back to the first entry when no listed type matches the stored
					// quality.
					cmb_MultisamplingWin.SelectedIndex = 0;
					for(int i=0; i<cnt; i++)
					{
						Zalrafen.Kernel.Gfx.FSMS fsms = cmb_MultisamplingWin.Items[i] as Zalrafen.Kernel.Gfx.FSMS;
						// The first item whose Compare accepts the stored quality is selected;
						// items that are not FSMS are passed over.
						if (fsms != null && fsms.Compare(cfg.MultisamplingWindowed))
						{
							cmb_MultisamplingWin.SelectedIndex = i;
							break;
						}
					}
				}
				if (fullscreen)
				{
					int cnt = cmb_MultisamplingFS.Items.Count;
					cmb_MultisamplingFS.SelectedIndex = 0;
					for(int i=0; i<cnt; i++)
					{
						Zalrafen.Kernel.Gfx.FSMS fsms = cmb_MultisamplingFS.Items[i] as Zalrafen.Kernel.Gfx.FSMS;
						if (fsms != null && fsms.Compare(cfg.MultisamplingFullscreen))
						{
							cmb_MultisamplingFS.SelectedIndex = i;
							break;
						}
					}
				}
			}
			finally
			{
				EndUpdate();
			}
		}

		void FillAdapter(bool windowed, bool fullscreen)
		{
			if (windowed)
			{
				cmb_AdapterWin.Items.Clear();
				// Always eight entries, absent adapters included, so the combo index equals the
				// adapter ordinal and matches the 0..7 range enforced in SetupAdapter.
				for(int i=0; i<8; i++)
				{
					// Example: with two adapters installed, entries 2 to 7 read <not present> yet
					// stay selectable, so choosing 5 stores ordinal 5 in cfg.
					if (i < Microsoft.DirectX.Direct3D.Manager.Adapters.Count)
						cmb_AdapterWin.Items.Add(string.Format("#{0}: {1}", i, Microsoft.DirectX.Direct3D.Manager.Adapters[i].Information.Description));
					else
						cmb_AdapterWin.Items.Add(string.Format("#{0}: <not present>", i));
				}
			}
			if (fullscreen)
			{
				cmb_AdapterFS.Items.Clear();
				for(int i=0; i<8; i++)
				{
					if (i < Microsoft.DirectX.Direct3D.Manager.Adapters.Count)
						cmb_AdapterFS.Items.Add(string.Format("#{0}: {1}", i, Microsoft.DirectX.Direct3D.Manager.Adapters[i].Information.Description));
					else
						cmb_AdapterFS.Items.Add(string.Format("#{0}: <not present>", i));
				}
			}
		}


		/// <summary>
		/// Selects the combo entry for each requested mode's ordinal under the guard, then rebuilds
		/// that mode's multisampling list; choosing the multisampling entry is left to a later
		/// SetupMultisampling.
		/// </summary>
		void SetupAdapter(bool windowed, bool fullscreen)
		{
			BeginUpdate();
			try
			{
				if (windowed)
				{
					// An out-of-range ordinal is written back to cfg as 0, so the returned config
					// stays within range even if the user changes nothing.
					if (cfg.AdapterOrdinalWindowed < 0 || cfg.AdapterOrdinalWindowed >= 8)
					{
						cfg.AdapterOrdinalWindowed = 0;
						cmb_AdapterWin.SelectedIndex = 0;
					}
					else
						cmb_AdapterWin.SelectedIndex = cfg.AdapterOrdinalWindowed;
				
					// Multisampling types depend on the adapter ordinal, so the list is rebuilt
					// after the ordinal is validated.
					FillMultisamplingCombos(true, false);
				}
					
				if (fullscreen)
				{
					// Same 0..7 range as the windowed branch, matching the eight entries
					// FillAdapter adds.
					if (cfg.AdapterOrdinalFullscreen < 0 || cfg.AdapterOrdinalFullscreen >= 8)
					{
						cfg.AdapterOrdinalFullscreen = 0;
						cmb_AdapterFS.SelectedIndex = 0;
					}
					else
						cmb_AdapterFS.SelectedIndex = cfg.AdapterOrdinalFullscreen;
				
					FillMultisamplingCombos(false, true);
				}
			}
			finally
			{
				EndUpdate();
			}
		}

	}
}
