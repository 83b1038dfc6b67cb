/*
 * A modal dialog that lets the user pick one video mode from a filter's capture pin and set output
 * size, frame rate, de-interlacing and flips, then packs the choice into a VideoConfig. ShowDialog
 * loads the pin's caps into vidCaps, FillTree lists the video modes grouped by subtype and finds
 * the one matching the config being edited, and SelectEntry sets the three spinners to that mode's
 * bounds. Tree selections made by the user are routed through SelectEntry as well, which keeps
 * selectedCapsEntry in step with the tree. vidCaps and selectedCapsEntry are set while ShowDialog
 * runs and are cleared in its finally block. Callers read the result from the VideoConfig property
 * after ShowDialog returns.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Zalrafen.Video;

namespace IxsaZa
{
    public partial class MediaTypeForm : System.Windows.Forms.Form
    {
        private System.Windows.Forms.NumericUpDown numOutputWidth;
        private System.Windows.Forms.NumericUpDown numOutputHeight;
        private System.Windows.Forms.GroupBox gbInput;
        private System.Windows.Forms.GroupBox gbOutput;
        private System.Windows.Forms.Label lbOutputWidth;
        private System.Windows.Forms.Label lbOutputHeight;
        private System.Windows.Forms.Label lbOutputRate;
        private System.Windows.Forms.NumericUpDown numOutputRate;
        private System.Windows.Forms.TreeView treeInput;
        private System.Windows.Forms.Label lbOutputRate2;
        private System.Windows.Forms.Button btCancel;
        private System.Windows.Forms.Button btOk;
        private System.Windows.Forms.Button btNoConfig;
        private System.Windows.Forms.GroupBox gbFieldTransfer;
        private System.Windows.Forms.RadioButton rbProgressive;
        private System.Windows.Forms.RadioButton rbEven;
        private System.Windows.Forms.RadioButton rbOdd;
        private System.Windows.Forms.GroupBox gbOrientation;
        private System.Windows.Forms.CheckBox cbFlipHorz;
        private System.Windows.Forms.CheckBox cbFlipVert;
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;

        /// <summary>
        /// Caps of the capture pin. It is set at the start of ShowDialog, read by FillTree, and
        /// reset to null when ShowDialog ends.
        /// </summary>
        private VideoStreamConfigCapsCollection vidCaps;
        /// <summary>
        /// Result of the last ShowDialog. It is set on OK and nulled on Cancel or Ignore. An early
        /// Abort leaves it unchanged.
        /// </summary>
        private VideoConfig vidConfig;
        /// <summary>
        /// Copied from the filter on each ShowDialog. It decides whether the flip checkboxes are
        /// enabled.
        /// </summary>
        private bool hasVideoControl;
        /// <summary>
        /// Mode that OK builds the config from. SelectEntry sets it, and it is null when no mode is
        /// selected.
        /// </summary>
        private VideoStreamConfigCapsCollectionEntry selectedCapsEntry;

        public MediaTypeForm()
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
            if (disposing && components!=null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }


        private partial class EntryNode : TreeNode
        {
            private VideoStreamConfigCapsCollectionEntry entry;
            /// <summary>
            /// Lets treeInput_AfterSelect and ShowDialog map a clicked node back to its caps entry.
            /// </summary>
            public VideoStreamConfigCapsCollectionEntry Entry { get { return entry; } }

            /// <summary>
            /// The node text is the caps' ToString, so entries differ in the tree only by that text
            /// within their subtype group.
            /// </summary>
            public EntryNode(VideoStreamConfigCapsCollectionEntry entry)
                : base(entry.VideoConfigCaps.ToString())
            {
                this.entry = entry;
            }
        }

        /// <summary>
        /// Read this only after ShowDialog returns. It is null unless that call ended with OK.
        /// </summary>
        public VideoConfig VideoConfig
        {
            get { return vidConfig; }
        }

        /// <summary>
        /// editConfig may be null: the first video mode is then selected and the output, flip and
        /// de-interlace controls take their defaults. Otherwise the mode and settings in editConfig
        /// are restored where they still fit.
        /// </summary>
        public DialogResult ShowDialog(IWin32Window parent, BaseFilter filter, VideoConfig editConfig)
        {
            // Returns without showing the dialog. VideoConfig keeps whatever the previous call
            // left.
            if (filter == null)
                return DialogResult.Abort;

            Pin p = filter.Pins.Capture;
            // A filter without a capture pin is also refused without showing the form.
            if (p == null)
                return DialogResult.Abort;

            this.hasVideoControl = filter.HasVideoControl;

            try
            {
                // Must be set before FillTree, which reads the field rather than a parameter.
                this.vidCaps = p.VideoConfigCaps;
                EntryNode selectedEntry;
                // firstEntry is the first video mode listed, and selectedEntry is the mode
                // matching editConfig. Both are null when the pin offers no video modes.
                EntryNode firstEntry = this.FillTree(editConfig, out selectedEntry);
                if (selectedEntry != null)
                {
                    // SelectEntry is called directly because setting SelectedNode to null (no
                    // video entries) raises no AfterSelect. That case is what disables the
                    // numerics and OK.
                    this.SelectEntry(selectedEntry);
                    this.treeInput.SelectedNode = selectedEntry;
                }
                else
                {
                    this.SelectEntry(firstEntry);
                    this.treeInput.SelectedNode = firstEntry;
                }

                // The numerics already carry the selected entry's bounds, so each saved output
                // value is range-checked against them. A value outside the bounds is dropped and
                // the default stays: input size for width and height, minimum fps for rate.
                if (editConfig != null)
                {
                    this.cbFlipHorz.Checked = (editConfig.Orientation & VideoOrientation.FlipHorizontal) != 0;
                    this.cbFlipVert.Checked = (editConfig.Orientation & VideoOrientation.FlipVertical) != 0;

                    // A Deinterlace value other than these three leaves every radio unchecked, and
                    // OK then yields None.
                    this.rbProgressive.Checked = editConfig.Deinterlace == InterlaceMode.None;
                    this.rbEven.Checked = editConfig.Deinterlace == InterlaceMode.Even;
                    this.rbOdd.Checked = editConfig.Deinterlace == InterlaceMode.Odd;

                    // Example: with a width range of 160..720, a saved width of 1280 is skipped,
                    // and the input width set by SelectEntry stays.
                    if ((decimal)editConfig.OutputSize.Width >= this.numOutputWidth.Minimum &&
                        (decimal)editConfig.OutputSize.Width <= this.numOutputWidth.Maximum)
                    {
                        this.numOutputWidth.Value = editConfig.OutputSize.Width;
                    }

                    if ((decimal)editConfig.OutputSize.Height >= this.numOutputHeight.Minimum &&
                        (decimal)editConfig.OutputSize.Height <= this.numOutputHeight.Maximum)
                    {
                        this.numOutputHeight.Value = editConfig.OutputSize.Height;
                    }

                    if (editConfig.Rate >= (double)this.numOutputRate.Minimum &&
                        editConfig.Rate <= (double)this.numOutputRate.Maximum)
                    {
                        // The rate is compared as a double and stored as a decimal, e.g. 29.97
                        // inside 5..30 is taken as is.
                        this.numOutputRate.Value = (decimal)editConfig.Rate;
                    }
                }
                else
                {
                    this.cbFlipHorz.Checked = false;
                    this.cbFlipVert.Checked = false;

                    this.rbProgressive.Checked = true;
                    this.rbEven.Checked = false;
                    this.rbOdd.Checked = false;
                }
                // Flip checkboxes only get disabled, so a flip carried in editConfig is still
                // written back on OK.
                this.cbFlipHorz.Enabled = this.hasVideoControl;
                this.cbFlipVert.Enabled = this.hasVideoControl;


                // Blocks until a button closes the form. The designer gives OK, Cancel and No
                // Config the results OK, Cancel and Ignore.
                DialogResult dr = base.ShowDialog(parent);

                if (dr == DialogResult.OK)
                {
                    // Flags are OR'd, so checking both boxes yields FlipHorizontal | FlipVertical.
                    VideoOrientation o = 0;
                    if (cbFlipHorz.Checked)
                        o |= VideoOrientation.FlipHorizontal;
                    if (cbFlipVert.Checked)
                        o |= VideoOrientation.FlipVertical;

                    // The three radios share one group box, so at most one is checked. Even is
                    // tested before Odd.
                    InterlaceMode d = InterlaceMode.None;
                    if (rbEven.Checked)
                        d = InterlaceMode.Even;
                    else if (rbOdd.Checked)
                        d = InterlaceMode.Odd;

                    // OK is disabled whenever no entry is selected, so selectedCapsEntry is set
                    // here. Input size, subtype and frame time come from the chosen mode. The rate
                    // is rounded to 3 places, e.g. 29.97002997 becomes 29.970.
                    this.vidConfig = new VideoConfig(
                                                selectedCapsEntry.VideoConfigCaps.InputSize,
                                                selectedCapsEntry.MediaType.SubType,
                                                new Size((int)Math.Round(numOutputWidth.Value), (int)Math.Round(numOutputHeight.Value)),
                                                (double)Math.Round(numOutputRate.Value, 3),
                                                selectedCapsEntry.MediaType.AvgTimePerFrame,
                                                o,
                                                d);

                    return dr;
                }
                else
                {
                    // Cancel and "No Config" (Ignore) both leave VideoConfig null. Callers tell
                    // them apart only by the returned result.
                    this.vidConfig = null;
                    return dr;
                }
            }
            finally
            {
                // Cleared even when an exception is thrown, so the form holds no caps after it
                // closes.
                this.vidCaps = null;
                this.selectedCapsEntry = null;
            }

        }

        /// <summary>
        /// Points the spinners at the chosen mode. Width and height range over its min..max output
        /// size, start at its input size and step by its output granularity. Rate ranges over
        /// min..max fps, starts at the minimum and steps by 1. A null node disables all three
        /// spinners and OK.
        /// </summary>
        private void SelectEntry(EntryNode entryNode)
        {
            if (entryNode == null)
            {
                this.SetupNum(this.numOutputWidth, false, 0, 0, 0, 0);
                this.SetupNum(this.numOutputHeight, false, 0, 0, 0, 0);
                this.SetupNum(this.numOutputRate, false, 0, 0, 0, 0);
                this.btOk.Enabled = false;
                this.selectedCapsEntry = null;
                return;
            }

            this.selectedCapsEntry = entryNode.Entry;
            VideoStreamConfigCaps cfg = this.selectedCapsEntry.VideoConfigCaps;

            // Example: output 160..720, input 640 and granularity 8 give a width spinner of
            // 160..720 with value 640 and step 8.
            this.SetupNum(this.numOutputWidth, true, cfg.MinOutputSize.Width, cfg.MaxOutputSize.Width, cfg.InputSize.Width, cfg.OutputGranularity.X);
            this.SetupNum(this.numOutputHeight, true, cfg.MinOutputSize.Height, cfg.MaxOutputSize.Height, cfg.InputSize.Height, cfg.OutputGranularity.Y);
            this.SetupNum(this.numOutputRate, true, cfg.MinFPS, cfg.MaxFPS, cfg.MinFPS, 1.0);
            this.btOk.Enabled = true;
        }

        /// <summary>
        /// Applies bounds, value and step to one spinner. When enabled is false, all numbers are
        /// ignored and the spinner is zeroed and disabled.
        /// </summary>
        private void SetupNum(NumericUpDown num, bool enabled, double min, double max, double value, double step)
        {
            if (enabled)
            {
                // Bounds and value change together inside BeginInit/EndInit, so no intermediate
                // combination is validated against the old limits.
                num.BeginInit();
                num.Enabled = true;

                // NumericUpDown needs Minimum <= Maximum, so reversed bounds are swapped, e.g.
                // 30..5 becomes 5..30. The value is then clamped into that range.
                if (min > max)
                {
                    double tmp = min;
                    min = max;
                    max = tmp;
                }

                num.Minimum = (decimal)min;
                num.Maximum = (decimal)max;

                // Example: an input width of 800 with bounds 160..720 is set to 720.
                if (value < min)
                    value = min;
                if (value > max)
                    value = max;

                num.Value = (decimal)value;
                num.Increment = (decimal)step;

                num.EndInit();
            }
            else
            {
                // A disabled control has every field zeroed, so Value 0 stays within its 0..0
                // range.
                num.BeginInit();
                num.Enabled = false;
                num.Minimum = 0;
                num.Maximum = 0;
                num.Value = 0;
                num.Increment = 0;
                num.EndInit();
            }
        }

        /// <summary>
        /// Rebuilds treeInput from vidCaps and returns the first video mode listed, or null when
        /// vidCaps is null or holds no video entries. The out value is the entry matching
        /// editConfig, or null.
        /// </summary>
        private EntryNode FillTree(VideoConfig editConfig, out EntryNode selected)
        {
            EntryNode ret = null;
            selected = null;

            // Suppresses repainting while nodes are added. EndUpdate in the finally block runs
            // even if reading an entry throws.
            this.treeInput.BeginUpdate();
            try
            {
                this.treeInput.Nodes.Clear();
                // Maps each subtype to its group node. Groups appear in the order their subtype is
                // first met.
                Hashtable subTypes = new Hashtable();
                if (this.vidCaps != null)
                {
                    // One root node per subtype holds every mode of that subtype. Modes whose
                    // major type is not video are never listed.
                    foreach (VideoStreamConfigCapsCollectionEntry entry in this.vidCaps)
                    {
                        if (entry.MediaType.MajorType != MajorType.Video)
                            continue;

                        SubType subType = entry.MediaType.SubType;

                        // The Hashtable indexer yields null for an unseen subtype, which starts a
                        // new group node.
                        TreeNode p = (TreeNode)subTypes[subType];
                        if (p == null)
                        {
                            p = new TreeNode(subType.ToString());
                            subTypes.Add(subType, p);
                            this.treeInput.Nodes.Add(p);
                        }

                        EntryNode en = new EntryNode(entry);
                        p.Nodes.Add(en);

                        // A mode matches on subtype, frame time and input size. If several match,
                        // the last one wins.
                        if (editConfig != null &&
                            entry.MediaType.SubType == editConfig.MediaSubType &&
                            entry.MediaType.AvgTimePerFrame == editConfig.AvgTimePerFrame &&
                            entry.VideoConfigCaps.InputSize.Width == editConfig.InputSize.Width &&
                            entry.VideoConfigCaps.InputSize.Height == editConfig.InputSize.Height)
                        {
                            selected = en;
                        }

                        // The first listed video mode is the fallback selection when nothing
                        // matches.
                        if (ret == null)
                            ret = en;
                    }
                }
            }
            finally
            {
                this.treeInput.EndUpdate();
            }

            return ret;
        }



        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.numOutputWidth = new System.Windows.Forms.NumericUpDown();
            this.numOutputHeight = new System.Windows.Forms.NumericUpDown();
            this.gbInput = new System.Windows.Forms.GroupBox();
            this.treeInput = new System.Windows.Forms.TreeView();
            this.gbOutput = new System.Windows.Forms.GroupBox();
            this.lbOutputWidth = new System.Windows.Forms.Label();
            this.lbOutputHeight = new System.Windows.Forms.Label();
            this.lbOutputRate = new System.Windows.Forms.Label();
            this.numOutputRate = new System.Windows.Forms.NumericUpDown();
            this.lbOutputRate2 = new System.Windows.Forms.Label();
            this.btCancel = new System.Windows.Forms.Button();
            this.btOk = new System.Windows.Forms.Button();
            this.btNoConfig = new System.Windows.Forms.Button();
            this.gbFieldTransfer = new System.Windows.Forms.GroupBox();
            this.rbProgressive = new System.Windows.Forms.RadioButton();
            this.rbEven = new System.Windows.Forms.RadioButton();
            this.rbOdd = new System.Windows.Forms.RadioButton();
            this.gbOrientation = new System.Windows.Forms.GroupBox();
            this.cbFlipHorz = new System.Windows.Forms.CheckBox();
            this.cbFlipVert = new System.Windows.Forms.CheckBox();
            ((System.ComponentModel.ISupportInitialize)(this.numOutputWidth)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numOutputHeight)).BeginInit();
            this.gbInput.SuspendLayout();
            this.gbOutput.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numOutputRate)).BeginInit();
            this.gbFieldTransfer.SuspendLayout();
            this.gbOrientation.SuspendLayout();
            this.SuspendLayout();
            // 
            // numOutputWidth
            // 
            this.numOutputWidth.Location = new System.Drawing.Point(16, 40);
            this.numOutputWidth.Name = "numOutputWidth";
            this.numOutputWidth.Size = new System.Drawing.Size(80, 20);
            this.numOutputWidth.TabIndex = 1;
            this.numOutputWidth.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            // 
            // numOutputHeight
            // 
            this.numOutputHeight.Location = new System.Drawing.Point(104, 40);
            this.numOutputHeight.Name = "numOutputHeight";
            this.numOutputHeight.Size = new System.Drawing.Size(80, 20);
            this.numOutputHeight.TabIndex = 2;
            this.numOutputHeight.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            // 
            // gbInput
            // 
            this.gbInput.Controls.Add(this.treeInput);
            this.gbInput.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.gbInput.Location = new System.Drawing.Point(8, 8);
            this.gbInput.Name = "gbInput";
            this.gbInput.Size = new System.Drawing.Size(328, 208);
            this.gbInput.TabIndex = 4;
            this.gbInput.TabStop = false;
            this.gbInput.Text = "Input Format";
            // 
            // treeInput
            // 
            this.treeInput.HideSelection = false;
            this.treeInput.Location = new System.Drawing.Point(16, 24);
            this.treeInput.Name = "treeInput";
            this.treeInput.Size = new System.Drawing.Size(296, 168);
            this.treeInput.TabIndex = 0;
            this.treeInput.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.treeInput_AfterSelect);
            // 
            // gbOutput
            // 
            this.gbOutput.Controls.Add(this.numOutputWidth);
            this.gbOutput.Controls.Add(this.numOutputHeight);
            this.gbOutput.Controls.Add(this.lbOutputWidth);
            this.gbOutput.Controls.Add(this.lbOutputHeight);
            this.gbOutput.Controls.Add(this.lbOutputRate);
            this.gbOutput.Controls.Add(this.numOutputRate);
            this.gbOutput.Controls.Add(this.lbOutputRate2);
            this.gbOutput.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.gbOutput.Location = new System.Drawing.Point(8, 224);
            this.gbOutput.Name = "gbOutput";
            this.gbOutput.Size = new System.Drawing.Size(328, 80);
            this.gbOutput.TabIndex = 5;
            this.gbOutput.TabStop = false;
            this.gbOutput.Text = "Output Format";
            // 
            // lbOutputWidth
            // 
            this.lbOutputWidth.Location = new System.Drawing.Point(16, 24);
            this.lbOutputWidth.Name = "lbOutputWidth";
            this.lbOutputWidth.Size = new System.Drawing.Size(72, 16);
            this.lbOutputWidth.TabIndex = 6;
            this.lbOutputWidth.Text = "Width";
            this.lbOutputWidth.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lbOutputHeight
            // 
            this.lbOutputHeight.Location = new System.Drawing.Point(112, 24);
            this.lbOutputHeight.Name = "lbOutputHeight";
            this.lbOutputHeight.Size = new System.Drawing.Size(72, 16);
            this.lbOutputHeight.TabIndex = 6;
            this.lbOutputHeight.Text = "Height";
            this.lbOutputHeight.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lbOutputRate
            // 
            this.lbOutputRate.Location = new System.Drawing.Point(200, 24);
            this.lbOutputRate.Name = "lbOutputRate";
            this.lbOutputRate.Size = new System.Drawing.Size(72, 16);
            this.lbOutputRate.TabIndex = 6;
            this.lbOutputRate.Text = "Rate";
            this.lbOutputRate.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // numOutputRate
            // 
            this.numOutputRate.Location = new System.Drawing.Point(200, 40);
            this.numOutputRate.Name = "numOutputRate";
            this.numOutputRate.Size = new System.Drawing.Size(80, 20);
            this.numOutputRate.TabIndex = 3;
            this.numOutputRate.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            // 
            // lbOutputRate2
            // 
            this.lbOutputRate2.Location = new System.Drawing.Point(280, 40);
            this.lbOutputRate2.Name = "lbOutputRate2";
            this.lbOutputRate2.Size = new System.Drawing.Size(24, 20);
            this.lbOutputRate2.TabIndex = 6;
            this.lbOutputRate2.Text = "fps";
            this.lbOutputRate2.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // btCancel
            // 
            this.btCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btCancel.Location = new System.Drawing.Point(264, 432);
            this.btCancel.Name = "btCancel";
            this.btCancel.Size = new System.Drawing.Size(75, 23);
            this.btCancel.TabIndex = 5;
            this.btCancel.Text = "Cancel";
            // 
            // btOk
            // 
            this.btOk.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btOk.Location = new System.Drawing.Point(184, 432);
            this.btOk.Name = "btOk";
            this.btOk.Size = new System.Drawing.Size(75, 23);
            this.btOk.TabIndex = 4;
            this.btOk.Text = "Ok";
            // 
            // btNoConfig
            // 
            this.btNoConfig.DialogResult = System.Windows.Forms.DialogResult.Ignore;
            this.btNoConfig.Location = new System.Drawing.Point(8, 432);
            this.btNoConfig.Name = "btNoConfig";
            this.btNoConfig.Size = new System.Drawing.Size(75, 23);
            this.btNoConfig.TabIndex = 6;
            this.btNoConfig.Text = "No Config";
            // 
            // gbFieldTransfer
            // 
            this.gbFieldTransfer.Controls.Add(this.rbProgressive);
            this.gbFieldTransfer.Controls.Add(this.rbEven);
            this.gbFieldTransfer.Controls.Add(this.rbOdd);
            this.gbFieldTransfer.Location = new System.Drawing.Point(8, 312);
            this.gbFieldTransfer.Name = "gbFieldTransfer";
            this.gbFieldTransfer.Size = new System.Drawing.Size(160, 104);
            this.gbFieldTransfer.TabIndex = 7;
            this.gbFieldTransfer.TabStop = false;
            this.gbFieldTransfer.Text = "De-Interlace";
            // 
            // rbProgressive
            // 
            this.rbProgressive.Location = new System.Drawing.Point(16, 24);
            this.rbProgressive.Name = "rbProgressive";
            this.rbProgressive.Size = new System.Drawing.Size(128, 24);
            this.rbProgressive.TabIndex = 0;
            this.rbProgressive.Text = "None (Progressive)";
            // 
            // rbEven
            // 
            this.rbEven.Location = new System.Drawing.Point(16, 48);
            this.rbEven.Name = "rbEven";
            this.rbEven.Size = new System.Drawing.Size(136, 24);
            this.rbEven.TabIndex = 0;
            this.rbEven.Text = "Even Field dominance";
            // 
            // rbOdd
            // 
            this.rbOdd.Location = new System.Drawing.Point(16, 72);
            this.rbOdd.Name = "rbOdd";
            this.rbOdd.Size = new System.Drawing.Size(136, 24);
            this.rbOdd.TabIndex = 0;
            this.rbOdd.Text = "Odd Field dominance";
            // 
            // gbOrientation
            // 
            this.gbOrientation.Controls.Add(this.cbFlipHorz);
            this.gbOrientation.Controls.Add(this.cbFlipVert);
            this.gbOrientation.Location = new System.Drawing.Point(176, 312);
            this.gbOrientation.Name = "gbOrientation";
            this.gbOrientation.Size = new System.Drawing.Size(160, 104);
            this.gbOrientation.TabIndex = 8;
            this.gbOrientation.TabStop = false;
            this.gbOrientation.Text = "Orientaion";
            // 
            // cbFlipHorz
            // 
            this.cbFlipHorz.Location = new System.Drawing.Point(24, 32);
            this.cbFlipHorz.Name = "cbFlipHorz";
            this.cbFlipHorz.Size = new System.Drawing.Size(112, 21);
            this.cbFlipHorz.TabIndex = 0;
            this.cbFlipHorz.Text = "Flip Horizontally";
            // 
            // cbFlipVert
            // 
            this.cbFlipVert.Location = new System.Drawing.Point(24, 56);
            this.cbFlipVert.Name = "cbFlipVert";
            this.cbFlipVert.Size = new System.Drawing.Size(112, 21);
            this.cbFlipVert.TabIndex = 0;
            this.cbFlipVert.Text = "Flip Vertically";
            // 
            // MediaTypeForm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(346, 464);
            this.ControlBox = false;
            this.Controls.Add(this.gbOrientation);
            this.Controls.Add(this.gbFieldTransfer);
            this.Controls.Add(this.btNoConfig);
            this.Controls.Add(this.btCancel);
            this.Controls.Add(this.gbOutput);
            this.Controls.Add(this.gbInput);
            this.Controls.Add(this.btOk);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Name = "MediaTypeForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "MediaTypeForm";
            ((System.ComponentModel.ISupportInitialize)(this.numOutputWidth)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numOutputHeight)).EndInit();
            this.gbInput.ResumeLayout(false);
            this.gbOutput.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.numOutputRate)).EndInit();
            this.gbFieldTransfer.ResumeLayout(false);
            this.gbOrientation.ResumeLayout(false);
            this.ResumeLayout(false);

        }
        #endregion

        /// <summary>
        /// Wired to AfterSelect in InitializeComponent. It fires when the user picks a node.
        /// </summary>
        private void treeInput_AfterSelect(object sender, System.Windows.Forms.TreeViewEventArgs e)
        {
            // Subtype group nodes are plain TreeNodes. Selecting one keeps the previously selected
            // mode in effect.
            if (e.Node is EntryNode)
                this.SelectEntry((EntryNode)e.Node);
        }

    }
}
