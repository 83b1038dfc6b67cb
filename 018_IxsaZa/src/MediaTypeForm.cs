/*
 * Lets the user pick a capture format and output settings for a filter's capture pin, and returns
 * them as a VideoConfig. ShowDialog reads the pin's caps, and FillTree groups the video entries
 * under one node per subtype. SelectEntry then loads the chosen entry's limits into the numeric
 * boxes through SetupNum. The vidCaps and selectedCapsEntry fields hold state only while
 * ShowDialog runs and are cleared in its finally block. The caller reads the outcome afterwards
 * through the VideoConfig property.
 */
namespace IxsaZa
{
	using System;
	using System.Drawing;
	using System.Collections;
	using System.ComponentModel;
	using System.Windows.Forms;
	using Zalrafen.Video;


	public class MediaTypeForm : Form
	{
		#region Tree item

		/// <summary>
		/// Leaf node that carries one caps entry, labelled with the entry's VideoConfigCaps string.
		/// Subtype group nodes are plain TreeNodes, which is how the AfterSelect handler tells the
		/// two kinds apart.
		/// </summary>
		class EntryNode : TreeNode
		{
			VideoStreamConfigCapsCollectionEntry entry;

			public VideoStreamConfigCapsCollectionEntry Entry
			{
				get { return entry; }
			}

			public EntryNode(VideoStreamConfigCapsCollectionEntry entry) : 
				base(entry.VideoConfigCaps.ToString())
			{
				this.entry = entry;
			}
		}

		#endregion


		#region Controls

		private NumericUpDown numOutputWidth;
		private NumericUpDown numOutputHeight;
		private GroupBox gbInput;
		private GroupBox gbOutput;
		private Label lbOutputWidth;
		private Label lbOutputHeight;
		private Label lbOutputRate;
		private NumericUpDown numOutputRate;
		private TreeView treeInput;
		private Label lbOutputRate2;
		private Button btCancel;
		private Button btOk;
		private Button btNoConfig;
		private GroupBox gbFieldTransfer;
		private RadioButton rbProgressive;
		private RadioButton rbEven;
		private RadioButton rbOdd;
		private GroupBox gbOrientation;
		private CheckBox cbFlipHorz;
		private CheckBox cbFlipVert;

		#endregion


		/// <summary>
		/// Caps of the capture pin. It is set only while ShowDialog runs so that FillTree can read
		/// it.
		/// </summary>
		VideoStreamConfigCapsCollection vidCaps;

		/// <summary>
		/// Result of the last ShowDialog; it is non-null only when that call returned OK.
		/// </summary>
		VideoConfig vidConfig = null;


		bool hasVideoControl;

		/// <summary>
		/// Entry behind the selected leaf; while it is null, Ok is disabled. ShowDialog builds the
		/// config from it.
		/// </summary>
		VideoStreamConfigCapsCollectionEntry selectedCapsEntry;


		private System.ComponentModel.Container components = null;

		public MediaTypeForm()
		{
			InitializeComponent();
		}

		protected override void Dispose( bool disposing )
		{
			if( disposing && (components != null) )
			{
				components.Dispose();
			}
			base.Dispose( disposing );
		}


		public VideoConfig VideoConfig
		{
			get 
			{ 
				return vidConfig; 
			}
		}


		/// <summary>
		/// Returns Cancel without showing the form when there is no filter or no capture pin. It
		/// preselects the tree node matching editConfig if there is one, otherwise the first video
		/// entry. Any result other than OK, including Abort from the No Config button, leaves
		/// VideoConfig null.
		/// </summary>
		public DialogResult ShowDialog(IWin32Window parent, BaseFilter filter, VideoConfig editConfig)
		{
			if (filter == null)
				return DialogResult.Cancel;

			Pin pin = filter.Pins.Capture;
			if (pin == null)
				return DialogResult.Cancel;

			hasVideoControl	= filter.HasVideoControl;

			try
			{
				vidCaps = pin.VideoConfigCaps;

				EntryNode preselect;
				EntryNode selected = FillTree(editConfig, out preselect);

				// SelectEntry must run before the editConfig values are applied, because it resets
				// the ranges and values of the numeric boxes.
				if (preselect != null)
				{
					SelectEntry(preselect);
					treeInput.SelectedNode = preselect;
				}
				else
				{
					SelectEntry(selected);
					treeInput.SelectedNode = selected;
				}

				if (editConfig != null)
				{
					cbFlipHorz.Checked			= (editConfig.Orientation & VideoOrientation.FlipHorz) != 0;
					cbFlipVert.Checked			= (editConfig.Orientation & VideoOrientation.FlipVert) != 0;

					rbProgressive.Checked		= (editConfig.Deinterlace == InterlaceMode.Disabled );
					rbEven.Checked				= (editConfig.Deinterlace == InterlaceMode.EvenField );
					rbOdd.Checked				= (editConfig.Deinterlace == InterlaceMode.OddField );

					// A saved value outside the selected entry's range is skipped, so the box
					// keeps the value SelectEntry gave it.
					if (editConfig.OutputSize.Width >= (decimal) numOutputWidth.Minimum &&
						editConfig.OutputSize.Width <= (decimal) numOutputWidth.Maximum)
					{
						numOutputWidth.Value	= editConfig.OutputSize.Width;
					}

					if (editConfig.OutputSize.Height >= (decimal) numOutputHeight.Minimum &&
						editConfig.OutputSize.Height <= (decimal) numOutputHeight.Maximum)
					{
						numOutputHeight.Value	= editConfig.OutputSize.Height;
					}

					if (editConfig.Rate >= (double) numOutputRate.Minimum &&
						editConfig.Rate <= (double) numOutputRate.Maximum)
					{
						numOutputRate.Value		= (decimal) editConfig.Rate;
					}
				}
				else
				{
					// With no saved config, the form defaults to no flipping and progressive.
					cbFlipHorz.Checked		= false;
					cbFlipVert.Checked		= false;

					rbProgressive.Checked	= true;
					rbEven.Checked			= false;
					rbOdd.Checked			= false;
				}

				// Flipping can be changed only when the filter reports video control; a box
				// checked from editConfig stays checked even while disabled.
				cbFlipHorz.Enabled			= hasVideoControl;
				cbFlipVert.Enabled			= hasVideoControl;

				DialogResult result = ShowDialog(parent);
				if (result == DialogResult.OK)
				{
					// The config below takes input size, subtype and frame time from the chosen
					// entry rather than from the boxes, and rounds the rate to three decimals,
					// e.g. 29.97003 becomes 29.97.
					VideoOrientation orientation	= VideoOrientation.Normal;
					if (cbFlipHorz.Checked)
						orientation |= VideoOrientation.FlipHorz;
					if (cbFlipVert.Checked)
						orientation |= VideoOrientation.FlipVert;

					// Progressive is the fallback, so if no radio button is checked the result is
					// still Disabled.
					InterlaceMode deinterlace		= InterlaceMode.Disabled;
					if (rbEven.Checked)
						deinterlace	= InterlaceMode.EvenField;
					else if (rbOdd.Checked)
						deinterlace = InterlaceMode.OddField;

					// Build config
					vidConfig = new VideoConfig(
						selectedCapsEntry.VideoConfigCaps.InputSize,
						selectedCapsEntry.MediaType.SubType,
						new Size(
						   (int) Math.Round(numOutputWidth.Value),
						   (int) Math.Round(numOutputHeight.Value)),
						(double) Math.Round(numOutputRate.Value, 3), 
						selectedCapsEntry.MediaType.AvgTimePerFrame, 
						orientation, deinterlace);

					return result;
				}

				vidConfig	= null;

				return result;
			}
			finally
			{
				// Cleared whatever the outcome, so the form holds no caps between calls.
				vidCaps				= null;
				selectedCapsEntry	= null;
			}
		}


		/// <summary>
		/// A null node (no video entries) disables all three boxes and Ok. Otherwise width and
		/// height start at the input size and step by the output granularity, while rate starts at
		/// the minimum FPS and steps by 1.
		/// </summary>
		private void SelectEntry(EntryNode entryNode)
		{
			if (entryNode == null)
			{
				SetupNum(numOutputWidth,		false, 0, 0, 0, 0);
				SetupNum(numOutputHeight,		false, 0, 0, 0, 0);
				SetupNum(numOutputRate,			false, 0, 0, 0, 0);

				btOk.Enabled					= false;
				selectedCapsEntry				= null;

				return;
			}

			selectedCapsEntry					= entryNode.Entry;
			VideoStreamConfigCaps	c			= selectedCapsEntry.VideoConfigCaps;

			SetupNum(numOutputWidth,		true, c.MinOutputSize.Width, c.MaxOutputSize.Width, c.InputSize.Width, c.OutputGranularity.X);
			SetupNum(numOutputHeight,		true, c.MinOutputSize.Height, c.MaxOutputSize.Height, c.InputSize.Height, c.OutputGranularity.Y);
			SetupNum(numOutputRate,			true, c.MinFPS, c.MaxFPS, c.MinFPS, 1);

			btOk.Enabled						= true;
		}


		/// <summary>
		/// Range and value are set between BeginInit and EndInit so they are applied together.
		/// Reversed bounds are swapped and the value is clamped, e.g. min 640, max 320, value 800
		/// gives a range of 320 to 640 with value 640.
		/// </summary>
		private void SetupNum(NumericUpDown num, bool enabled, double min, double max, double value, double step)
		{
			if (enabled)
			{
				num.BeginInit();
				num.Enabled	= true;

				if (min > max)
				{
					double	min2 = min;
					min			= max;
					max			= min2;
				}

				num.Minimum = (decimal) min;
				num.Maximum = (decimal) max;

				if (value < min) value = min;
				if (value > max) value = max;

				num.Value	= (decimal) value;
				num.Increment = (decimal) step;

				num.EndInit();
			}
			else
			{
				num.BeginInit();
				num.Enabled		= false;

				num.Minimum		= 0;
				num.Maximum		= 0;
				num.Value		= 0;
				num.Increment	= 0;

				num.EndInit();
			}
		}


		/// <summary>
		/// Returns the first video entry node. Through selected it also returns the node whose
		/// subtype, frame time, input width and input height all equal editConfig's; when several
		/// match, the last one wins. Non-video entries are skipped.
		/// </summary>
		private EntryNode FillTree(VideoConfig editConfig, out EntryNode selected)
		{
			EntryNode			first		= null;
			selected		= null;

			treeInput.BeginUpdate();
			try
			{
				treeInput.Nodes.Clear();

				// Maps each subtype to its group node, so every subtype gets one top-level node in
				// first-seen order.
				System.Collections.Hashtable hash	= new Hashtable();

				if (vidCaps != null)
				{
					foreach (VideoStreamConfigCapsCollectionEntry entry in vidCaps)
					{
						if (entry.MediaType.MajorType == MajorType.Video)
						{
							SubType						subType	= entry.MediaType.SubType;

							TreeNode					parent	= (TreeNode) hash[subType];
							if (parent == null)
							{
								parent				= new TreeNode(subType.ToString());
								hash.Add(subType, parent);
								treeInput.Nodes.Add(parent);
							}

							EntryNode e				= new EntryNode(entry);
							parent.Nodes.Add(e);

							if (editConfig != null &&
								entry.MediaType.SubType		== editConfig.MediaSubType &&
								entry.MediaType.AvgTimePerFrame	== editConfig.AvgTimePerFrame)
							{
								if (entry.VideoConfigCaps.InputSize.Width == editConfig.InputSize.Width)
									if (entry.VideoConfigCaps.InputSize.Height == editConfig.InputSize.Height)
										selected		= e;
							}

							if (first == null)
								first			= e;
						}
					}
				}
			}
			finally
			{
				// EndUpdate sits in finally so the tree resumes redrawing even if enumeration
				// throws.
				treeInput.EndUpdate();
			}

			return first;
		}

		#region Designer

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
			this.numOutputWidth.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
			// 
			// numOutputHeight
			// 
			this.numOutputHeight.Location = new System.Drawing.Point(104, 40);
			this.numOutputHeight.Name = "numOutputHeight";
			this.numOutputHeight.Size = new System.Drawing.Size(80, 20);
			this.numOutputHeight.TabIndex = 2;
			this.numOutputHeight.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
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
			this.treeInput.ImageIndex = -1;
			this.treeInput.Location = new System.Drawing.Point(16, 24);
			this.treeInput.Name = "treeInput";
			this.treeInput.SelectedImageIndex = -1;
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
			this.numOutputRate.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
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
			this.btCancel.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.btCancel.Location = new System.Drawing.Point(264, 432);
			this.btCancel.Name = "btCancel";
			this.btCancel.TabIndex = 5;
			this.btCancel.Text = "Cancel";
			// 
			// btOk
			// 
			this.btOk.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.btOk.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.btOk.Location = new System.Drawing.Point(184, 432);
			this.btOk.Name = "btOk";
			this.btOk.TabIndex = 4;
			this.btOk.Text = "Ok";
			// 
			// btNoConfig
			// 
			this.btNoConfig.DialogResult = System.Windows.Forms.DialogResult.Abort;
			this.btNoConfig.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.btNoConfig.Location = new System.Drawing.Point(8, 432);
			this.btNoConfig.Name = "btNoConfig";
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
			this.cbFlipHorz.TabIndex = 0;
			this.cbFlipHorz.Text = "Flip Horizontally";
			// 
			// cbFlipVert
			// 
			this.cbFlipVert.Location = new System.Drawing.Point(24, 56);
			this.cbFlipVert.Name = "cbFlipVert";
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
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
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
		/// Only leaf nodes change the selection; clicking a subtype group keeps the previous entry.
		/// </summary>
		private void treeInput_AfterSelect(object sender, System.Windows.Forms.TreeViewEventArgs e)
		{
			if (e.Node is EntryNode)
				SelectEntry((EntryNode) e.Node);
		}
	}
}
