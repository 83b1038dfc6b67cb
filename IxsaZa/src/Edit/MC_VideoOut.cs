/*
 * A user control that edits a broadcast video output configuration. Activate receives the
 * configuration and fills the controls from it. Deactivate hands it back, and it may be a new
 * object if the chosen board needs a different configuration class. The Load handler fills the
 * board list; picking a board runs SetCurrectBD, which refills the format and genlock lists for
 * that board and then calls UpdateAll. Each control handler writes one setting, lets the
 * configuration validate itself against the current board, and calls UpdateAll so the controls
 * show whatever validation kept, while the noUpdate flag stops the key-mode handler from
 * re-entering itself.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using Zalrafen.Kernel;
using Zalrafen.Kernel.Sys.Broadcast;

namespace IxsaZa.Edit
{
    /// <summary>
    /// Configure the Broadcast Video Output Hardware
    /// </summary>
    [Description("Configure the Broadcast Video Output Hardware")]
    public class MC_VideoOut : UserControl, IConfigEditor, IAppReference
    {
        /// <summary>
        /// Child controls created by InitializeComponent; components owns the tooltip, so Dispose
        /// releases it along with the control.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.GroupBox gbHardware;
        private System.Windows.Forms.ComboBox cbHardware;
        private System.Windows.Forms.GroupBox gbKey;
        private System.Windows.Forms.RadioButton rbKeyIntern;
        private System.Windows.Forms.RadioButton rbKeyExtern;
        private System.Windows.Forms.RadioButton rbKeyNone;
        private System.Windows.Forms.GroupBox gbVideoFormat;
        private System.Windows.Forms.ComboBox cbVideoFormat;
        private System.Windows.Forms.NumericUpDown numBuffers;
        private System.Windows.Forms.RadioButton rbMsNone;
        private System.Windows.Forms.CheckBox cbVideoPreview;
        private System.Windows.Forms.RadioButton rbMsMedium;
        private System.Windows.Forms.RadioButton rbMsBest;
        private System.Windows.Forms.GroupBox gbMultisampling;
        private System.Windows.Forms.Label lbBuffers;
        private System.Windows.Forms.Button btMore;
        private System.Windows.Forms.CheckBox cbThreadedDMA;
        private System.Windows.Forms.GroupBox gbGenlock;
        private System.Windows.Forms.NumericUpDown numGenlockV;
        private System.Windows.Forms.NumericUpDown numGenlockH;
        private System.Windows.Forms.Label lGenlockV;
        private System.Windows.Forms.ComboBox cbGenlock;
        private System.Windows.Forms.Label lGenlockH;
        private System.Windows.Forms.CheckBox cbKeyAdditive;
        private Syncfusion.Windows.Forms.PopupControlContainer popupControlContainer1;
        private System.Windows.Forms.ToolTip toolTip1;

        public MC_VideoOut()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Builds the layout and hooks events: the three key radio buttons and the additive
        /// checkbox share rbKey_CheckedChanged, and the three multisampling buttons share
        /// rbMs_CheckedChanged. Both genlock spinners range from -99999 to 99999, because the
        /// minimum's fourth decimal word is int.MinValue, whose top bit is the sign flag.
        /// numBuffers keeps the NumericUpDown default range of 0 to 100, so a BufferSize outside
        /// that range makes the assignment in UpdateAll throw.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.gbHardware = new System.Windows.Forms.GroupBox();
            this.popupControlContainer1 = new Syncfusion.Windows.Forms.PopupControlContainer();
            this.btMore = new System.Windows.Forms.Button();
            this.cbThreadedDMA = new System.Windows.Forms.CheckBox();
            this.lbBuffers = new System.Windows.Forms.Label();
            this.numBuffers = new System.Windows.Forms.NumericUpDown();
            this.cbHardware = new System.Windows.Forms.ComboBox();
            this.gbKey = new System.Windows.Forms.GroupBox();
            this.cbKeyAdditive = new System.Windows.Forms.CheckBox();
            this.rbKeyIntern = new System.Windows.Forms.RadioButton();
            this.rbKeyExtern = new System.Windows.Forms.RadioButton();
            this.rbKeyNone = new System.Windows.Forms.RadioButton();
            this.gbVideoFormat = new System.Windows.Forms.GroupBox();
            this.cbVideoPreview = new System.Windows.Forms.CheckBox();
            this.cbVideoFormat = new System.Windows.Forms.ComboBox();
            this.rbMsNone = new System.Windows.Forms.RadioButton();
            this.rbMsMedium = new System.Windows.Forms.RadioButton();
            this.rbMsBest = new System.Windows.Forms.RadioButton();
            this.gbMultisampling = new System.Windows.Forms.GroupBox();
            this.gbGenlock = new System.Windows.Forms.GroupBox();
            this.numGenlockV = new System.Windows.Forms.NumericUpDown();
            this.numGenlockH = new System.Windows.Forms.NumericUpDown();
            this.lGenlockV = new System.Windows.Forms.Label();
            this.cbGenlock = new System.Windows.Forms.ComboBox();
            this.lGenlockH = new System.Windows.Forms.Label();
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            this.gbHardware.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numBuffers)).BeginInit();
            this.gbKey.SuspendLayout();
            this.gbVideoFormat.SuspendLayout();
            this.gbMultisampling.SuspendLayout();
            this.gbGenlock.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numGenlockV)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numGenlockH)).BeginInit();
            this.SuspendLayout();
            // 
            // gbHardware
            // 
            this.gbHardware.Controls.Add(this.popupControlContainer1);
            this.gbHardware.Controls.Add(this.btMore);
            this.gbHardware.Controls.Add(this.cbThreadedDMA);
            this.gbHardware.Controls.Add(this.lbBuffers);
            this.gbHardware.Controls.Add(this.numBuffers);
            this.gbHardware.Controls.Add(this.cbHardware);
            this.gbHardware.Location = new System.Drawing.Point(0, 0);
            this.gbHardware.Name = "gbHardware";
            this.gbHardware.Size = new System.Drawing.Size(269, 74);
            this.gbHardware.TabIndex = 0;
            this.gbHardware.TabStop = false;
            this.gbHardware.Text = "Hardware";
            // 
            // popupControlContainer1
            // 
            this.popupControlContainer1.AutoSize = true;
            this.popupControlContainer1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.popupControlContainer1.Location = new System.Drawing.Point(208, 56);
            this.popupControlContainer1.Name = "popupControlContainer1";
            this.popupControlContainer1.Size = new System.Drawing.Size(37, 14);
            this.popupControlContainer1.TabIndex = 5;
            this.popupControlContainer1.Visible = false;
            this.popupControlContainer1.BeforePopup += new System.ComponentModel.CancelEventHandler(this.popupControlContainer1_BeforePopup);
            this.popupControlContainer1.CloseUp += new Syncfusion.Windows.Forms.PopupClosedEventHandler(this.popupControlContainer1_CloseUp);
            // 
            // btMore
            // 
            this.btMore.Location = new System.Drawing.Point(199, 43);
            this.btMore.Name = "btMore";
            this.btMore.Size = new System.Drawing.Size(64, 23);
            this.btMore.TabIndex = 4;
            this.btMore.Text = "More...";
            this.toolTip1.SetToolTip(this.btMore, "configure additional hardware related settings");
            this.btMore.UseVisualStyleBackColor = true;
            this.btMore.Click += new System.EventHandler(this.btMore_Click);
            // 
            // cbThreadedDMA
            // 
            this.cbThreadedDMA.AutoSize = true;
            this.cbThreadedDMA.Location = new System.Drawing.Point(99, 47);
            this.cbThreadedDMA.Name = "cbThreadedDMA";
            this.cbThreadedDMA.Size = new System.Drawing.Size(99, 17);
            this.cbThreadedDMA.TabIndex = 3;
            this.cbThreadedDMA.Text = "Threaded DMA";
            this.toolTip1.SetToolTip(this.cbThreadedDMA, "under certain circumstances the threaded DMA can increase the performance");
            this.cbThreadedDMA.UseVisualStyleBackColor = true;
            this.cbThreadedDMA.CheckedChanged += new System.EventHandler(this.cbThreadedDMA_CheckedChanged);
            // 
            // lbBuffers
            // 
            this.lbBuffers.AutoSize = true;
            this.lbBuffers.Location = new System.Drawing.Point(6, 48);
            this.lbBuffers.Name = "lbBuffers";
            this.lbBuffers.Size = new System.Drawing.Size(40, 13);
            this.lbBuffers.TabIndex = 2;
            this.lbBuffers.Text = "Buffers";
            // 
            // numBuffers
            // 
            this.numBuffers.Location = new System.Drawing.Point(52, 44);
            this.numBuffers.Name = "numBuffers";
            this.numBuffers.Size = new System.Drawing.Size(41, 20);
            this.numBuffers.TabIndex = 2;
            this.numBuffers.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.toolTip1.SetToolTip(this.numBuffers, "number of buffers rendered in advance to be queued on video hardware\r\na higher values increases the overall output delay");
            this.numBuffers.ValueChanged += new System.EventHandler(this.numBuffers_ValueChanged);
            // 
            // cbHardware
            // 
            this.cbHardware.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbHardware.DropDownWidth = 400;
            this.cbHardware.FormattingEnabled = true;
            this.cbHardware.Location = new System.Drawing.Point(6, 17);
            this.cbHardware.Name = "cbHardware";
            this.cbHardware.Size = new System.Drawing.Size(257, 21);
            this.cbHardware.TabIndex = 1;
            this.toolTip1.SetToolTip(this.cbHardware, "video hardware to use for video output");
            this.cbHardware.SelectedIndexChanged += new System.EventHandler(this.cbHardware_SelectedIndexChanged);
            // 
            // gbKey
            // 
            this.gbKey.Controls.Add(this.cbKeyAdditive);
            this.gbKey.Controls.Add(this.rbKeyIntern);
            this.gbKey.Controls.Add(this.rbKeyExtern);
            this.gbKey.Controls.Add(this.rbKeyNone);
            this.gbKey.Location = new System.Drawing.Point(0, 174);
            this.gbKey.Name = "gbKey";
            this.gbKey.Size = new System.Drawing.Size(175, 94);
            this.gbKey.TabIndex = 13;
            this.gbKey.TabStop = false;
            this.gbKey.Text = "Key Processing";
            // 
            // cbKeyAdditive
            // 
            this.cbKeyAdditive.AutoSize = true;
            this.cbKeyAdditive.Location = new System.Drawing.Point(11, 74);
            this.cbKeyAdditive.Name = "cbKeyAdditive";
            this.cbKeyAdditive.Size = new System.Drawing.Size(108, 17);
            this.cbKeyAdditive.TabIndex = 17;
            this.cbKeyAdditive.Text = "Additive Blending";
            this.toolTip1.SetToolTip(this.cbKeyAdditive, "produce key signal for additive blending instead of multiplicative blending");
            this.cbKeyAdditive.UseVisualStyleBackColor = true;
            this.cbKeyAdditive.CheckedChanged += new System.EventHandler(this.rbKey_CheckedChanged);
            // 
            // rbKeyIntern
            // 
            this.rbKeyIntern.AutoSize = true;
            this.rbKeyIntern.Location = new System.Drawing.Point(11, 55);
            this.rbKeyIntern.Name = "rbKeyIntern";
            this.rbKeyIntern.Size = new System.Drawing.Size(139, 17);
            this.rbKeyIntern.TabIndex = 16;
            this.rbKeyIntern.TabStop = true;
            this.rbKeyIntern.Text = "Internal Hardware Keyer";
            this.toolTip1.SetToolTip(this.rbKeyIntern, "graphics is blended on the video hardware");
            this.rbKeyIntern.UseVisualStyleBackColor = true;
            this.rbKeyIntern.CheckedChanged += new System.EventHandler(this.rbKey_CheckedChanged);
            // 
            // rbKeyExtern
            // 
            this.rbKeyExtern.AutoSize = true;
            this.rbKeyExtern.Location = new System.Drawing.Point(11, 37);
            this.rbKeyExtern.Name = "rbKeyExtern";
            this.rbKeyExtern.Size = new System.Drawing.Size(119, 17);
            this.rbKeyExtern.TabIndex = 15;
            this.rbKeyExtern.TabStop = true;
            this.rbKeyExtern.Text = "External Key Output";
            this.toolTip1.SetToolTip(this.rbKeyExtern, "External key output on 2nd channel");
            this.rbKeyExtern.UseVisualStyleBackColor = true;
            this.rbKeyExtern.CheckedChanged += new System.EventHandler(this.rbKey_CheckedChanged);
            // 
            // rbKeyNone
            // 
            this.rbKeyNone.AutoSize = true;
            this.rbKeyNone.Location = new System.Drawing.Point(11, 19);
            this.rbKeyNone.Name = "rbKeyNone";
            this.rbKeyNone.Size = new System.Drawing.Size(51, 17);
            this.rbKeyNone.TabIndex = 14;
            this.rbKeyNone.TabStop = true;
            this.rbKeyNone.Text = "None";
            this.toolTip1.SetToolTip(this.rbKeyNone, "No Key signal");
            this.rbKeyNone.UseVisualStyleBackColor = true;
            this.rbKeyNone.CheckedChanged += new System.EventHandler(this.rbKey_CheckedChanged);
            // 
            // gbVideoFormat
            // 
            this.gbVideoFormat.Controls.Add(this.cbVideoPreview);
            this.gbVideoFormat.Controls.Add(this.cbVideoFormat);
            this.gbVideoFormat.Location = new System.Drawing.Point(0, 76);
            this.gbVideoFormat.Name = "gbVideoFormat";
            this.gbVideoFormat.Size = new System.Drawing.Size(269, 47);
            this.gbVideoFormat.TabIndex = 5;
            this.gbVideoFormat.TabStop = false;
            this.gbVideoFormat.Text = "Video Format";
            // 
            // cbVideoPreview
            // 
            this.cbVideoPreview.AutoSize = true;
            this.cbVideoPreview.Location = new System.Drawing.Point(146, 21);
            this.cbVideoPreview.Name = "cbVideoPreview";
            this.cbVideoPreview.Size = new System.Drawing.Size(64, 17);
            this.cbVideoPreview.TabIndex = 7;
            this.cbVideoPreview.Text = "Preview";
            this.toolTip1.SetToolTip(this.cbVideoPreview, "enables a preview rendered on the DVI output");
            this.cbVideoPreview.UseVisualStyleBackColor = true;
            this.cbVideoPreview.CheckedChanged += new System.EventHandler(this.cbVideoPreview_CheckedChanged);
            // 
            // cbVideoFormat
            // 
            this.cbVideoFormat.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbVideoFormat.DropDownWidth = 100;
            this.cbVideoFormat.FormattingEnabled = true;
            this.cbVideoFormat.Location = new System.Drawing.Point(6, 19);
            this.cbVideoFormat.MaxDropDownItems = 20;
            this.cbVideoFormat.Name = "cbVideoFormat";
            this.cbVideoFormat.Size = new System.Drawing.Size(131, 21);
            this.cbVideoFormat.TabIndex = 6;
            this.toolTip1.SetToolTip(this.cbVideoFormat, "video output format for output");
            this.cbVideoFormat.SelectedIndexChanged += new System.EventHandler(this.cbVideoFormat_SelectedIndexChanged);
            // 
            // rbMsNone
            // 
            this.rbMsNone.AutoSize = true;
            this.rbMsNone.Location = new System.Drawing.Point(15, 19);
            this.rbMsNone.Name = "rbMsNone";
            this.rbMsNone.Size = new System.Drawing.Size(51, 17);
            this.rbMsNone.TabIndex = 20;
            this.rbMsNone.TabStop = true;
            this.rbMsNone.Text = "None";
            this.toolTip1.SetToolTip(this.rbMsNone, "No multisampling");
            this.rbMsNone.UseVisualStyleBackColor = true;
            this.rbMsNone.CheckedChanged += new System.EventHandler(this.rbMs_CheckedChanged);
            // 
            // rbMsMedium
            // 
            this.rbMsMedium.AutoSize = true;
            this.rbMsMedium.Location = new System.Drawing.Point(15, 37);
            this.rbMsMedium.Name = "rbMsMedium";
            this.rbMsMedium.Size = new System.Drawing.Size(62, 17);
            this.rbMsMedium.TabIndex = 21;
            this.rbMsMedium.TabStop = true;
            this.rbMsMedium.Text = "Medium";
            this.toolTip1.SetToolTip(this.rbMsMedium, "media level of multisampling available on graphics board");
            this.rbMsMedium.UseVisualStyleBackColor = true;
            this.rbMsMedium.CheckedChanged += new System.EventHandler(this.rbMs_CheckedChanged);
            // 
            // rbMsBest
            // 
            this.rbMsBest.AutoSize = true;
            this.rbMsBest.Location = new System.Drawing.Point(15, 55);
            this.rbMsBest.Name = "rbMsBest";
            this.rbMsBest.Size = new System.Drawing.Size(46, 17);
            this.rbMsBest.TabIndex = 22;
            this.rbMsBest.TabStop = true;
            this.rbMsBest.Text = "Best";
            this.toolTip1.SetToolTip(this.rbMsBest, "highest multisampling available on graphics board");
            this.rbMsBest.UseVisualStyleBackColor = true;
            this.rbMsBest.CheckedChanged += new System.EventHandler(this.rbMs_CheckedChanged);
            // 
            // gbMultisampling
            // 
            this.gbMultisampling.Controls.Add(this.rbMsBest);
            this.gbMultisampling.Controls.Add(this.rbMsMedium);
            this.gbMultisampling.Controls.Add(this.rbMsNone);
            this.gbMultisampling.Location = new System.Drawing.Point(181, 174);
            this.gbMultisampling.Name = "gbMultisampling";
            this.gbMultisampling.Size = new System.Drawing.Size(88, 94);
            this.gbMultisampling.TabIndex = 19;
            this.gbMultisampling.TabStop = false;
            this.gbMultisampling.Text = "Multisampling";
            // 
            // gbGenlock
            // 
            this.gbGenlock.Controls.Add(this.numGenlockV);
            this.gbGenlock.Controls.Add(this.numGenlockH);
            this.gbGenlock.Controls.Add(this.lGenlockV);
            this.gbGenlock.Controls.Add(this.cbGenlock);
            this.gbGenlock.Controls.Add(this.lGenlockH);
            this.gbGenlock.Location = new System.Drawing.Point(0, 125);
            this.gbGenlock.Name = "gbGenlock";
            this.gbGenlock.Size = new System.Drawing.Size(269, 47);
            this.gbGenlock.TabIndex = 8;
            this.gbGenlock.TabStop = false;
            this.gbGenlock.Text = "Genlock";
            // 
            // numGenlockV
            // 
            this.numGenlockV.Location = new System.Drawing.Point(208, 17);
            this.numGenlockV.Maximum = new decimal(new int[] { 99999, 0, 0, 0 });
            this.numGenlockV.Minimum = new decimal(new int[] { 99999, 0, 0, int.MinValue });
            this.numGenlockV.Name = "numGenlockV";
            this.numGenlockV.Size = new System.Drawing.Size(55, 20);
            this.numGenlockV.TabIndex = 11;
            this.numGenlockV.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.toolTip1.SetToolTip(this.numGenlockV, "vertical shift in raw lines");
            this.numGenlockV.ValueChanged += new System.EventHandler(this.numGenlockV_ValueChanged);
            // 
            // numGenlockH
            // 
            this.numGenlockH.Location = new System.Drawing.Point(136, 17);
            this.numGenlockH.Maximum = new decimal(new int[] { 99999, 0, 0, 0 });
            this.numGenlockH.Minimum = new decimal(new int[] { 99999, 0, 0, int.MinValue });
            this.numGenlockH.Name = "numGenlockH";
            this.numGenlockH.Size = new System.Drawing.Size(55, 20);
            this.numGenlockH.TabIndex = 10;
            this.numGenlockH.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.toolTip1.SetToolTip(this.numGenlockH, "horizontal shift in raw pixels");
            this.numGenlockH.ValueChanged += new System.EventHandler(this.numGenlockH_ValueChanged);
            // 
            // lGenlockV
            // 
            this.lGenlockV.AutoSize = true;
            this.lGenlockV.Location = new System.Drawing.Point(194, 20);
            this.lGenlockV.Name = "lGenlockV";
            this.lGenlockV.Size = new System.Drawing.Size(14, 13);
            this.lGenlockV.TabIndex = 2;
            this.lGenlockV.Text = "V";
            // 
            // cbGenlock
            // 
            this.cbGenlock.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbGenlock.DropDownWidth = 100;
            this.cbGenlock.FormattingEnabled = true;
            this.cbGenlock.Location = new System.Drawing.Point(6, 17);
            this.cbGenlock.MaxDropDownItems = 20;
            this.cbGenlock.Name = "cbGenlock";
            this.cbGenlock.Size = new System.Drawing.Size(113, 21);
            this.cbGenlock.TabIndex = 9;
            this.toolTip1.SetToolTip(this.cbGenlock, "genlock source (jack and/or signal type)");
            this.cbGenlock.SelectedIndexChanged += new System.EventHandler(this.cbGenlock_SelectedIndexChanged);
            // 
            // lGenlockH
            // 
            this.lGenlockH.AutoSize = true;
            this.lGenlockH.Location = new System.Drawing.Point(122, 20);
            this.lGenlockH.Name = "lGenlockH";
            this.lGenlockH.Size = new System.Drawing.Size(15, 13);
            this.lGenlockH.TabIndex = 2;
            this.lGenlockH.Text = "H";
            // 
            // MC_VideoOut
            // 
            this.Controls.Add(this.gbGenlock);
            this.Controls.Add(this.gbMultisampling);
            this.Controls.Add(this.gbVideoFormat);
            this.Controls.Add(this.gbKey);
            this.Controls.Add(this.gbHardware);
            this.Name = "MC_VideoOut";
            this.Size = new System.Drawing.Size(272, 268);
            this.Load += new System.EventHandler(this.MC_VideoOut_Load);
            this.gbHardware.ResumeLayout(false);
            this.gbHardware.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numBuffers)).EndInit();
            this.gbKey.ResumeLayout(false);
            this.gbKey.PerformLayout();
            this.gbVideoFormat.ResumeLayout(false);
            this.gbVideoFormat.PerformLayout();
            this.gbMultisampling.ResumeLayout(false);
            this.gbMultisampling.PerformLayout();
            this.gbGenlock.ResumeLayout(false);
            this.gbGenlock.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numGenlockV)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numGenlockH)).EndInit();
            this.ResumeLayout(false);
        }

        #endregion

        #region IAppReference Members

        object appReference = null;
        public object AppReference
        {
            get
            {
                return appReference;
            }
            set
            {
                appReference = value;
            }
        }

        #endregion

        #region IConfigEditor Members


        /// <summary>
        /// The configuration being edited; SetCurrectBD may replace it with a new instance of the
        /// board vendor's configuration class.
        /// </summary>
        Zalrafen.Kernel.Sys.Broadcast.BroadcastConfiguration cfg = null;
        /// <summary>
        /// Board whose capabilities drive visibility, enablement and validation; it is set only in
        /// SetCurrectBD, and UpdateAll dereferences it, so a board must be selected before those
        /// lines run.
        /// </summary>
        Zalrafen.Kernel.Sys.BoardDescriptor currentBD = null;

        /// <summary>
        /// Throws ArgumentException unless data is a BroadcastConfiguration, which also rejects
        /// null. The Load handler must already have filled the hardware list, because UpdateAll
        /// looks up the stored board ID in it.
        /// </summary>
        public void Activate(object data)
        {
            if (!(data is Zalrafen.Kernel.Sys.Broadcast.BroadcastConfiguration)) throw new ArgumentException("No Config Data");
            cfg = (Zalrafen.Kernel.Sys.Broadcast.BroadcastConfiguration)data;
            UpdateAll();
        }

        /// <summary>
        /// Restores defaults with no board given and redraws; does nothing before Activate.
        /// </summary>
        public void Reset()
        {
            if (cfg != null)
            {
                cfg.SetDefault(null);
                UpdateAll();
            }
        }

        /// <summary>
        /// Returns the edited configuration, which is not the object passed to Activate if a board
        /// switch replaced it.
        /// </summary>
        public object Deactivate()
        {
            return cfg;
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Pairs a value V with a label L; a ComboBox holding it shows L because list items display
        /// through ToString.
        /// </summary>
        private struct StringItem
        {
            public string V;
            public string L;

            public StringItem(string V, string L)
            {
                this.V = V;
                this.L = L;
            }

            public override string ToString()
            {
                return this.L;
            }
        }

        /// <summary>
        /// Board list entry that displays the board's Name and compares equal to anything carrying
        /// the same UniqueID. This lets UpdateAll select an entry by the stored ID string and lets
        /// SetCurrectBD select one by descriptor.
        /// </summary>
        private class BDItem
        {
            Zalrafen.Kernel.Sys.BoardDescriptor bd;

            public Zalrafen.Kernel.Sys.BoardDescriptor BoardDescriptor
            {
                get
                {
                    return bd;
                }
            }

            public BDItem(Zalrafen.Kernel.Sys.BoardDescriptor bd)
            {
                this.bd = bd;
            }

            public override string ToString()
            {
                return bd.Name;
            }

            /// <summary>
            /// The comparison ignores case, so an entry whose ID is "ABC" equals the string "abc";
            /// any type other than string, BoardDescriptor or BDItem is unequal.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (obj is string) return (0 == string.Compare((string)obj, bd.UniqueID, true));
                if (obj is Zalrafen.Kernel.Sys.BoardDescriptor) return (0 == string.Compare(((Zalrafen.Kernel.Sys.BoardDescriptor)obj).UniqueID, bd.UniqueID, true));
                if (obj is BDItem) return (0 == string.Compare(((BDItem)obj).bd.UniqueID, bd.UniqueID, true));
                return false;
            }

            public override int GetHashCode()
            {
                return bd.UniqueID.GetHashCode();
            }
        }

        #endregion

        /// <summary>
        /// Copies every cfg value into the controls and sets visibility and enablement from
        /// currentBD and its vendor. A control fires its handler only when its value actually
        /// changes, so nested handler calls stop once the controls match cfg.
        /// </summary>
        private void UpdateAll()
        {
            // An unset or unknown board ID resets cfg to defaults first. Selecting the ID string
            // then matches a BDItem through its Equals and fires cbHardware_SelectedIndexChanged,
            // which sets currentBD for the lines below.
            if (cfg.BoardUniqueID == null || cbHardware.Items.IndexOf(cfg.BoardUniqueID) < 0) Reset();
            cbHardware.SelectedItem = cfg.BoardUniqueID;

            // An unlisted format or genlock source falls back to the first entry, which fires that
            // list's handler and stores the entry in cfg; an empty list makes index 0 throw.
            if (cbVideoFormat.Items.IndexOf(cfg.VideoFormat) < 0) cbVideoFormat.SelectedIndex = 0;
            else cbVideoFormat.SelectedItem = cfg.VideoFormat;
            
            if (cbGenlock.Items.IndexOf(cfg.GenlockSource) < 0) cbGenlock.SelectedIndex = 0;
            else cbGenlock.SelectedItem = cfg.GenlockSource;
            // The offsets are shown only for a genlock source other than NONE, but they are
            // assigned either way and must lie within ±99999 or the assignment throws.
            bool HasGenlocks = cfg.GenlockSource != GenlockSource.NONE;
            numGenlockH.Visible = HasGenlocks;
            lGenlockH.Visible = HasGenlocks;
            numGenlockH.Value = cfg.GenlockH;
            numGenlockV.Visible = HasGenlocks;
            lGenlockV.Visible = HasGenlocks;
            numGenlockV.Value = cfg.GenlockV;

            if (cbVideoPreview.Enabled) cbVideoPreview.Checked = cfg.Preview;
            // Buffer count, threaded DMA and preview controls are shown only when the vendor
            // reports that capability; hidden controls still receive cfg's values.
            numBuffers.Visible = currentBD.Vendor.CanChangeBufferSize;
            lbBuffers.Visible = numBuffers.Visible;
            numBuffers.Value = cfg.BufferSize;
            cbThreadedDMA.Visible = currentBD.Vendor.CanThreadedDMA;
            cbThreadedDMA.Checked = cfg.ThreadedDMA;
            cbVideoPreview.Visible = currentBD.Vendor.CanPreview;
            cbVideoPreview.Checked = cfg.Preview;

            // Multisampling is stored as 0 for none, -1 for medium and -2 for best; any other
            // value leaves all three buttons unchecked.
            rbMsNone.Checked = cfg.Multisampling == 0;
            rbMsMedium.Checked = cfg.Multisampling == -1;
            rbMsBest.Checked = cfg.Multisampling == -2;

            // Saves and raises noUpdate so the key controls can be set without
            // rbKey_CheckedChanged rewriting cfg midway. If UpdateAll was not called from that
            // handler, the handler then runs once to reconcile the additive box with the key mode.
            // If it was, the saved true value skips that call and ends the recursion.
            bool keyUpdate = noUpdate;
            noUpdate = true;
            cbKeyAdditive.Checked = (cfg.OperationMode & (BoardOperationModes.EXT_KEY_ADDITIVE | BoardOperationModes.INT_KEY_ADDITIVE)) != 0;
            // Each key option is enabled only if the board supports one of its modes. None is
            // checked only when the mode is exactly ALL_DISABLED; the other two are checked if
            // either their plain or their additive flag is set.
            rbKeyNone.Enabled = (currentBD.OperationModes & BoardOperationModes.ALL_DISABLED) != 0;
            rbKeyNone.Checked = cfg.OperationMode == BoardOperationModes.ALL_DISABLED;
            rbKeyExtern.Enabled = (currentBD.OperationModes & (BoardOperationModes.EXT_KEY | BoardOperationModes.EXT_KEY_ADDITIVE)) != 0;
            rbKeyExtern.Checked = (cfg.OperationMode & (BoardOperationModes.EXT_KEY | BoardOperationModes.EXT_KEY_ADDITIVE)) != 0;
            rbKeyIntern.Enabled = (currentBD.OperationModes & (BoardOperationModes.INT_KEY | BoardOperationModes.INT_KEY_ADDITIVE)) != 0;
            rbKeyIntern.Checked = (cfg.OperationMode & (BoardOperationModes.INT_KEY | BoardOperationModes.INT_KEY_ADDITIVE)) != 0;
            noUpdate = keyUpdate;
            if (!keyUpdate) rbKey_CheckedChanged(this, EventArgs.Empty);

            // A null extended-settings name hides the More button; otherwise the name becomes the
            // button's caption.
            string extend = cfg.ExtenedConfigName;
            btMore.Visible = (extend != null);
            btMore.Text = extend;
        }


        /// <summary>
        /// Fills the board list from BroadcastManager; this must happen before Activate can match
        /// the stored board ID.
        /// </summary>
        private void MC_VideoOut_Load(object sender, EventArgs e)
        {
            cbHardware.BeginUpdate();
            cbHardware.Items.Clear();
            foreach (Zalrafen.Kernel.Sys.BoardDescriptor bd in BroadcastManager.BoardDescriptors)
            {
                cbHardware.Items.Add(new BDItem(bd));
            }
            cbHardware.EndUpdate();
        }

        /// <summary>
        /// A selection that is not a BDItem, including no selection, is ignored.
        /// </summary>
        private void cbHardware_SelectedIndexChanged(object sender, EventArgs e)
        {
            BDItem item = cbHardware.SelectedItem as BDItem;
            if (item != null) SetCurrectBD(item.BoardDescriptor);
        }

        /// <summary>
        /// Returns early for null or for the board that is already current, which also stops the
        /// reselection below from recursing. Otherwise it records the board ID in cfg and refills
        /// the format and genlock lists from the board and its vendor. Genlock choice is disabled
        /// when the vendor offers only one source.
        /// </summary>
        private void SetCurrectBD(Zalrafen.Kernel.Sys.BoardDescriptor bd)
        {
            if (bd == null) return;
            if (currentBD == bd) return;
            currentBD = bd;
            
            cfg.BoardUniqueID = currentBD.UniqueID;
            cbHardware.SelectedItem = currentBD;

            cbVideoFormat.BeginUpdate();
            cbVideoFormat.Items.Clear();
            foreach (VideoFormat f in bd.VideoFormats)
            {
                cbVideoFormat.Items.Add(f);
            }
            cbVideoFormat.EndUpdate();

            cbGenlock.BeginUpdate();
            cbGenlock.Items.Clear();
            foreach (GenlockSource f in bd.Vendor.GenlockSources)
            {
                cbGenlock.Items.Add(f);
            }
            cbGenlock.EndUpdate();
            cbGenlock.Enabled = cbGenlock.Items.Count > 1;

            // If cfg is not exactly the vendor's configuration class, a new instance is created
            // and defaulted for this board; earlier settings are not carried over.
            if (cfg.GetType() != bd.Vendor.ConfigurationClass)
            {                
                cfg = (BroadcastConfiguration)Activator.CreateInstance(bd.Vendor.ConfigurationClass);
                cfg.SetDefault(bd);
            }

            UpdateAll();
        }

        /// <summary>
        /// Each single-setting handler writes its value, lets cfg.Validate correct it against
        /// currentBD, then calls UpdateAll to show the result, which may fire further handlers
        /// until the values settle.
        /// </summary>
        private void cbVideoPreview_CheckedChanged(object sender, EventArgs e)
        {
            cfg.Preview = cbVideoPreview.Checked;
            cfg.Validate(currentBD);
            UpdateAll();
        }

        private void cbThreadedDMA_CheckedChanged(object sender, EventArgs e)
        {
            cfg.ThreadedDMA = cbThreadedDMA.Checked;
            cfg.Validate(currentBD);
            UpdateAll();
        }

        private void numBuffers_ValueChanged(object sender, EventArgs e)
        {
            cfg.BufferSize = (int)numBuffers.Value;
            cfg.Validate(currentBD);
            UpdateAll();
        }

        private void cbGenlock_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The cast relies on the list holding GenlockSource values, as SetCurrectBD fills it.
            cfg.GenlockSource = (GenlockSource)cbGenlock.SelectedItem;
            cfg.Validate(currentBD);
            UpdateAll();
        }

        private void numGenlockH_ValueChanged(object sender, EventArgs e)
        {
            cfg.GenlockH = (int)numGenlockH.Value;
            cfg.Validate(currentBD);
            UpdateAll();
        }

        private void numGenlockV_ValueChanged(object sender, EventArgs e)
        {
            cfg.GenlockV = (int)numGenlockV.Value;
            cfg.Validate(currentBD);
            UpdateAll();
        }

        private void cbVideoFormat_SelectedIndexChanged(object sender, EventArgs e)
        {
            cfg.VideoFormat = (VideoFormat)cbVideoFormat.SelectedItem;
            cfg.Validate(currentBD);
            UpdateAll();
        }

        /// <summary>
        /// True while key controls are being changed by code; it makes rbKey_CheckedChanged return
        /// at once.
        /// </summary>
        bool noUpdate = false;

        /// <summary>
        /// Maps the checked key option and the additive box to one operation mode the board
        /// supports. Radio buttons also fire when they are unchecked, and this handler changes the
        /// box itself, so the guard keeps those inner changes from re-entering.
        /// </summary>
        private void rbKey_CheckedChanged(object sender, EventArgs e)
        {
            if (noUpdate) return;
            noUpdate = true;
            try
            {
                if (rbKeyNone.Checked)
                {
                    cfg.OperationMode = BoardOperationModes.ALL_DISABLED;
                    cbKeyAdditive.Checked = false;
                    cbKeyAdditive.Enabled = false;
                }
                else if (rbKeyExtern.Checked)
                {
                    // Two passes: the first keeps a checked box only if the board has the additive
                    // mode, and the second falls back to additive when the plain mode is missing.
                    // Example: on a board with only EXT_KEY_ADDITIVE and the box clear, the first
                    // pass picks EXT_KEY, then the second picks EXT_KEY_ADDITIVE and checks the
                    // box.
                    if (cbKeyAdditive.Checked && (currentBD.OperationModes & BoardOperationModes.EXT_KEY_ADDITIVE) != 0)
                    {
                        cfg.OperationMode = BoardOperationModes.EXT_KEY_ADDITIVE;
                    }
                    else
                    {
                        cfg.OperationMode = BoardOperationModes.EXT_KEY;
                        cbKeyAdditive.Checked = false;
                    }

                    if (!cbKeyAdditive.Checked && (currentBD.OperationModes & BoardOperationModes.EXT_KEY) != 0)
                    {
                        cfg.OperationMode = BoardOperationModes.EXT_KEY;
                    }
                    else
                    {
                        cfg.OperationMode = BoardOperationModes.EXT_KEY_ADDITIVE;
                        cbKeyAdditive.Checked = true;
                    }

                    // The box stays editable only when the board offers both plain and additive
                    // external keying; otherwise the passes above force its state.
                    cbKeyAdditive.Enabled = (currentBD.OperationModes & (BoardOperationModes.EXT_KEY | BoardOperationModes.EXT_KEY_ADDITIVE)) == (BoardOperationModes.EXT_KEY | BoardOperationModes.EXT_KEY_ADDITIVE);
                }
                else if (rbKeyIntern.Checked)
                {
                    // The same two-pass choice, applied to the internal keyer flags.
                    if (cbKeyAdditive.Checked && (currentBD.OperationModes & BoardOperationModes.INT_KEY_ADDITIVE) != 0)
                    {
                        cfg.OperationMode = BoardOperationModes.INT_KEY_ADDITIVE;
                    }
                    else
                    {
                        cfg.OperationMode = BoardOperationModes.INT_KEY;
                        cbKeyAdditive.Checked = false;
                    }

                    if (!cbKeyAdditive.Checked && (currentBD.OperationModes & BoardOperationModes.INT_KEY) != 0)
                    {
                        cfg.OperationMode = BoardOperationModes.INT_KEY;
                    }
                    else
                    {
                        cfg.OperationMode = BoardOperationModes.INT_KEY_ADDITIVE;
                        cbKeyAdditive.Checked = true;
                    }

                    cbKeyAdditive.Enabled = (currentBD.OperationModes & (BoardOperationModes.INT_KEY | BoardOperationModes.INT_KEY_ADDITIVE)) == (BoardOperationModes.INT_KEY | BoardOperationModes.INT_KEY_ADDITIVE);
                }

                // UpdateAll runs with noUpdate still true, so its own call back into this handler
                // is skipped; finally clears the flag even if validation throws.
                cfg.Validate(currentBD);
                UpdateAll();
            }
            finally
            {
                noUpdate = false;
            }
        }

        private void rbMs_CheckedChanged(object sender, EventArgs e)
        {
            // While one button is unchecked before the next is checked, none is checked, so cfg
            // keeps its value and is only revalidated.
            if (rbMsNone.Checked) cfg.Multisampling = 0;
            else if (rbMsMedium.Checked) cfg.Multisampling = -1;
            else if (rbMsBest.Checked) cfg.Multisampling = -2;
            cfg.Validate(currentBD);
            UpdateAll();
        }

        /// <summary>
        /// Asks cfg for its extended settings control and shows it as a popup anchored to the More
        /// button. Clearing first leaves the new control at index 0 for BeforePopup. Any exception
        /// while building or showing it is caught, and no popup appears.
        /// </summary>
        private void btMore_Click(object sender, EventArgs e)
        {
            popupControlContainer1.Controls.Clear();
            try
            {
                Control ext = cfg.CreateExtendedConfig(cfg);
                if (ext != null)
                {
                    popupControlContainer1.ParentControl = btMore;
                    popupControlContainer1.Controls.Add(ext);
                    popupControlContainer1.ShowPopup(Point.Empty);
                }
            }
            catch { }
        }

        /// <summary>
        /// Gives the extended control this control's colours; relies on btMore_Click having added
        /// it as child 0.
        /// </summary>
        private void popupControlContainer1_BeforePopup(object sender, CancelEventArgs e)
        {
            Control c = popupControlContainer1.Controls[0];
            c.BackColor = this.BackColor;
            c.ForeColor = this.ForeColor;
        }

        /// <summary>
        /// The extended editor may have changed cfg, so cfg is revalidated and the controls are
        /// redrawn when the popup closes.
        /// </summary>
        private void popupControlContainer1_CloseUp(object sender, Syncfusion.Windows.Forms.PopupClosedEventArgs e)
        {
            cfg.Validate(currentBD);
            UpdateAll();
        }
    }
}
