/*
 * A modal dialog for choosing a Direct3D adapter ordinal and a multisampling setting in a CFG_None
 * configuration, with separate choices for windowed and fullscreen output. The static ShowDialog
 * clones the settings. The Load handler then fills and selects the adapter and multisampling combo
 * boxes. Each selection change writes into the clone and reselects the combos from it. Changing an
 * adapter refills that mode's multisampling list for the new ordinal and copies the resulting
 * multisampling selection back into the clone. Selection set in code always happens between
 * BeginUpdate and EndUpdate, so the change handlers ignore the events it raises.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using Microsoft.DirectX.Direct3D;

using Zalrafen.Kernel.Sys.MachineConfig.CFG_VideoOut;
using Zalrafen.Kernel.Sys.MachineConfig;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Sys;

namespace IxsaZa.Edit
{
	public class VC_None : System.Windows.Forms.Form
    {
        /// <summary>
        /// The working clone being edited. ShowDialog assigns it before the form loads, and every
        /// handler and setup method reads or writes it.
        /// </summary>
        CFG_None cfg = null;
        /// <summary>
        /// Null when appReference does not implement INone_Base, because it is cast with as.
        /// </summary>
        INone_Base noneBase = null;

        System.Windows.Forms.Button btCancel;
        System.Windows.Forms.Button btOk;
        System.Windows.Forms.Label label1;
        System.Windows.Forms.GroupBox groupBox1;
        System.Windows.Forms.ComboBox cmb_MultisamplingWin;
        System.Windows.Forms.ComboBox cmb_AdapterWin;
        System.Windows.Forms.GroupBox groupBox2;
        System.Windows.Forms.Label label3;
        System.Windows.Forms.Label label4;
        System.Windows.Forms.ComboBox cmb_AdapterFS;
        System.Windows.Forms.ComboBox cmb_MultisamplingFS;
        System.Windows.Forms.Label label2;

        /// <summary>
        /// Nesting counter, not a flag. Setting SelectedIndex in code raises SelectedIndexChanged,
        /// and every handler returns while this is above zero. Each BeginUpdate must therefore be
        /// paired with EndUpdate in a finally block.
        /// </summary>
        int updating = 0;

	
		System.ComponentModel.Container components = null;
		
        /// <summary>
        /// The constructor has no access modifier and so is private, which means callers go through
        /// the static ShowDialog that also supplies cfg.
        /// </summary>
        VC_None(object appReference)
		{
            noneBase = appReference as INone_Base;

            InitializeComponent();
		}

       

        /// <summary>
        /// Edits a clone of cfgIn. On OK it returns that clone; on any other result it returns the
        /// cfgIn reference itself, untouched, so callers can detect "no change" by reference.
        /// </summary>
        public static CFG_None ShowDialog(System.Windows.Forms.IWin32Window owner, CFG_None cfgIn, object appReference)
        {
            VC_None vc = new VC_None(appReference);
            // cfgIn must not be null, since Clone is called on it. The clone is assigned before
            // ShowDialog(owner) so that the Load handler finds cfg set.
            vc.cfg = (CFG_None)cfgIn.Clone();
            if (vc.ShowDialog(owner) == DialogResult.OK)
                return vc.cfg;
            else
                return cfgIn;
        }
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}


        /// <summary>
        /// Builds two group boxes with identical layout, one per mode, and wires the four
        /// SelectedIndexChanged handlers plus Load and Closing. ControlBox is false, so the title
        /// bar shows no close box. The Ok and Cancel buttons, also bound to Enter and Escape, set
        /// the dialog result.
        /// </summary>
        private void InitializeComponent(){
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
            // VC_None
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
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Name = "VC_None";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "None Videoboard";
            this.Closing += new System.ComponentModel.CancelEventHandler(this.VC_None_Closing);
            this.Load += new System.EventHandler(this.VC_None_Load);
            this.groupBox1.ResumeLayout(false);
            this.groupBox2.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        /// <summary>
        /// Only the change handlers check the counter; the fill and setup methods run whatever its
        /// value.
        /// </summary>
        private void BeginUpdate() { updating++; }
        private void EndUpdate() { updating--; }
        private void VC_None_Load(object sender, System.EventArgs e)
        {
            // Order matters. Adapter items must exist before SetupAdapter selects by index, and
            // the multisampling lists depend on the adapter ordinal that SetupAdapter may reset to
            // 0.
            FillAdapter(true, true);
            SetupAdapter(true, true);
            FillMultisamplingCombos(true, true);
            SetupMultisampling(true, true);
        }
        private void VC_None_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
        }

        private void cmb_MultisamplingWin_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            if (updating > 0) return;
            // The counter is held at 1 for the whole body. SetupMultisampling raises it to 2 and
            // back to 1, and finally returns it to 0, so its SelectedIndex writes cannot reenter
            // this handler.
            BeginUpdate();
            try
            {
                // With no selection, a positive stored quality is kept and anything at or below
                // zero becomes 0. The following SetupMultisampling then reselects the item
                // matching the stored value.
                FSMS fsms = cmb_MultisamplingWin.SelectedItem as FSMS;
                if (fsms != null) cfg.MultisamplingWindowed = fsms.Quality;
                else if (cfg.MultisamplingWindowed <= 0) cfg.MultisamplingWindowed = 0;
                SetupMultisampling(true, false);
            }
            finally { EndUpdate(); }
        }
        private void cmb_AdapterWin_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            if (updating > 0) return;
            // SelectedIndex is -1 when nothing is selected; treat that as adapter 0. The index is
            // used directly as the ordinal, which relies on FillAdapter's fixed slots.
            int idx = cmb_AdapterWin.SelectedIndex;
            if (idx < 0) idx = 0;

            cfg.AdapterOrdinalWindowed = idx;
            // SetupAdapter refills the multisampling list for the new ordinal and suppresses the
            // events this causes.
            SetupAdapter(true, false);
            SetupMultisampling(true, false);
            // Called directly while the counter is back at 0, so it runs and copies the quality of
            // the item SetupMultisampling just chose into cfg. For example, if the stored quality
            // matches no item in the new adapter's list, item 0 stays selected and its Quality
            // replaces the stored value.
            cmb_MultisamplingWin_SelectedIndexChanged(cmb_MultisamplingWin, EventArgs.Empty);
        }

        /// <summary>
        /// Fullscreen mirror of the windowed multisampling handler: it writes
        /// MultisamplingFullscreen and reselects only the fullscreen combo.
        /// </summary>
        private void cmb_MultisamplingFS_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            if (updating > 0) return;
            BeginUpdate();
            try
            {
                FSMS fsms = cmb_MultisamplingFS.SelectedItem as FSMS;
                if (fsms != null) cfg.MultisamplingFullscreen = fsms.Quality;
                else if (cfg.MultisamplingFullscreen <= 0) cfg.MultisamplingFullscreen = 0;
                SetupMultisampling(false, true);
            }
            finally { EndUpdate(); }
        }
        /// <summary>
        /// Fullscreen mirror of the windowed adapter handler. It stores the index as
        /// AdapterOrdinalFullscreen, refills and reselects the fullscreen multisampling list, then
        /// syncs cfg from the selected item.
        /// </summary>
        private void cmb_AdapterFS_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            if (updating > 0) return;
            int idx = cmb_AdapterFS.SelectedIndex;
            if (idx < 0) idx = 0;

            cfg.AdapterOrdinalFullscreen = idx;
            SetupAdapter(false, true);
            SetupMultisampling(false, true);
            cmb_MultisamplingFS_SelectedIndexChanged(cmb_MultisamplingFS, EventArgs.Empty);
        }

        


        /// <summary>
        /// Replaces each requested list with the FSMS entries that HeadProfile reports for that
        /// mode and for the adapter ordinal currently in cfg; the first argument is true for
        /// windowed. It changes neither the selection nor the updating counter, so callers that
        /// need events suppressed wrap it, as SetupAdapter does.
        /// </summary>
        void FillMultisamplingCombos(bool windowed, bool fullscreen)
        {
            if (windowed)
            {
                FSMS[] ms_arrW = HeadProfile.GetMultisamplingTypes(true, cfg.AdapterOrdinalWindowed);

                cmb_MultisamplingWin.Items.Clear();
                cmb_MultisamplingWin.Items.AddRange(ms_arrW);
            }
            if (fullscreen)
            {
                FSMS[] ms_arrF = HeadProfile.GetMultisamplingTypes(false, cfg.AdapterOrdinalFullscreen);

                cmb_MultisamplingFS.Items.Clear();
                cmb_MultisamplingFS.Items.AddRange(ms_arrF);
            }
        }
   
        /// <summary>
        /// Selects the current combobox items
        /// </summary>
        void SetupMultisampling(bool windowed, bool fullscreen)
        {
            BeginUpdate();
            try
            {
                if (windowed)
                {
                    int max = cmb_MultisamplingWin.Items.Count;
                    // Item 0 is selected first as the fallback, and the first item whose Compare
                    // accepts the stored value wins. If none does, the loop ends with item 0 still
                    // selected and cfg keeps its value unchanged.
                    cmb_MultisamplingWin.SelectedIndex = 0;
                    for (int i = 0; i < max; i++)
                    {
                        FSMS f = cmb_MultisamplingWin.Items[i] as FSMS;
                        if (f != null && f.Compare(cfg.MultisamplingWindowed))
                        {
                            cmb_MultisamplingWin.SelectedIndex = i;
                            break;
                        }
                    }
                }
                if (fullscreen)
                {
                    int max = cmb_MultisamplingFS.Items.Count;
                    cmb_MultisamplingFS.SelectedIndex = 0;
                    for (int i = 0; i < max; i++)
                    {
                        FSMS f = cmb_MultisamplingFS.Items[i] as FSMS;
                        if (f != null && f.Compare(cfg.MultisamplingFullscreen))
                        {
                            cmb_MultisamplingFS.SelectedIndex = i;
                            break;
                        }
                    }
                }

            }
            finally { EndUpdate(); }
        }

        /// <summary>
        /// Always adds exactly 8 items, marking missing adapters "&lt;not present&gt;". This keeps
        /// item index equal to adapter ordinal 0..7. For example, with 2 adapters, items #2 to #7
        /// are placeholders.
        /// </summary>
        void FillAdapter(bool windowed, bool fullscreen)
        {
            if (windowed)
            {
                cmb_AdapterWin.Items.Clear();
                // The loop always stops at 8, so adapters past ordinal 7 are not listed whatever
                // Manager.Adapters.Count is.
                for (int i = 0; i < 8; i++)
                    if (i < Manager.Adapters.Count)
                        cmb_AdapterWin.Items.Add(string.Format("#{0}: {1}", i, Manager.Adapters[i].Information.Description));
                    else
                        cmb_AdapterWin.Items.Add(string.Format("#{0}: <not present>", i));
            }
            if (fullscreen)
            {
                cmb_AdapterFS.Items.Clear();
                for (int i = 0; i < 8; i++)
                    if (i < Manager.Adapters.Count)
                        cmb_AdapterFS.Items.Add(string.Format("#{0}: {1}", i, Manager.Adapters[i].Information.Description));
                    else
                        cmb_AdapterFS.Items.Add(string.Format("#{0}: <not present>", i));
            }
        }
        /// <summary>
        /// Ordinals outside 0..7 are written back as 0 into cfg, so the returned settings hold a
        /// valid ordinal even if the user changes nothing.
        /// </summary>
        void SetupAdapter(bool windowed, bool fullscreen)
        {
            BeginUpdate();
            try
            {
                if (windowed)
                {
                    // FillAdapter always adds 8 items, so any ordinal from 0 to 7 is a valid
                    // SelectedIndex, including a placeholder slot for an absent adapter.
                    if (cfg.AdapterOrdinalWindowed < 0 || cfg.AdapterOrdinalWindowed >= 8)
                    {
                        cfg.AdapterOrdinalWindowed = 0;
                        cmb_AdapterWin.SelectedIndex = 0;
                    }
                    else
                    {
                        cmb_AdapterWin.SelectedIndex = cfg.AdapterOrdinalWindowed;
                    }

                    // Update MS
                    FillMultisamplingCombos(true, false);
                }
                if (fullscreen)
                {
                    if (cfg.AdapterOrdinalFullscreen < 0 || cfg.AdapterOrdinalFullscreen >= 8)
                    {
                        cfg.AdapterOrdinalFullscreen = 0;
                        cmb_AdapterFS.SelectedIndex = 0;
                    }
                    else
                    {
                        cmb_AdapterFS.SelectedIndex = cfg.AdapterOrdinalFullscreen;
                    }

                    // Update MS
                    FillMultisamplingCombos(false, true);
                }

            }
            finally { EndUpdate(); }
        }
	}
}
