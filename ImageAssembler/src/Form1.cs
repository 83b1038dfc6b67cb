/*
 * Builds one image from many files: it lays the chosen files out on a row-major grid, resamples
 * each one to the cell size and draws it into a new image of the chosen pixel size and pixel
 * format, which is then shown and can be saved. Setting FileNames resets any result and picks a
 * near-square grid from the file count. The frame spinners then keep columns, rows and unused
 * cells consistent, with doNotEdit stopping their handlers from feeding each other. btRun_Click
 * reads every control, builds resultImage and hands it to the viewer and to btSave_Click, while
 * running lets a second click cancel a run. The form switches between SmallSize and LargeSize to
 * hide or show the viewer column.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace ImageAssembler
{
	/// <summary>
	/// Zusammenfassung für Form1.
	/// </summary>
	public class Form1 : System.Windows.Forms.Form
	{
		#region GUI-Designer Felder

		/// <summary>
		/// SmallSize hides the viewer column, which starts at x 328. LargeSize shows the viewer and
		/// the Zoom box.
		/// </summary>
		private Size SmallSize = new Size(322, 270);
		private Size LargeSize = new Size(552, 270);

		/// <summary>
		/// btRun_Click parses the Text of these two lists as an int, so each item must stay a plain
		/// number; the items are powers of two from 8192 down to 1.
		/// </summary>
		private System.Windows.Forms.DomainUpDown editWidth;
		private System.Windows.Forms.DomainUpDown editHeight;
		private System.Windows.Forms.Label labWidth;
		private System.Windows.Forms.Label labHeight;
		private System.Windows.Forms.Label labPixel;
		private System.Windows.Forms.Label label1;
		/// <summary>
		/// Columns and rows of the grid, from 0 up to 100000; the ValueChanged handlers rewrite
		/// both so they fit the file count.
		/// </summary>
		private System.Windows.Forms.NumericUpDown editFrameHeight;
		private ImageButton btOpen;
		private System.Windows.Forms.Label labSelected;
		private System.Windows.Forms.ToolTip toolTip1;
		private System.Windows.Forms.OpenFileDialog openFileDialog1;
		/// <summary>
		/// A disabled label showing the number of empty grid cells; btRun_Click parses its Text.
		/// </summary>
		private System.Windows.Forms.Label editFrameReduce;
		private System.Windows.Forms.Label labReduce;
		private System.Windows.Forms.NumericUpDown editFrameWidth;
		private ImageButton btRun;
		private ImageButton btSave;
		private System.Windows.Forms.Label labFormat;
		private System.Windows.Forms.ComboBox cbFormat;
		private System.Windows.Forms.SaveFileDialog saveFileDialog1;
		private System.Windows.Forms.ProgressBar progressBar1;
        private Atalasoft.Imaging.WinControls.ImageViewer imageViewer1;
        private System.Windows.Forms.CheckBox cbZoom;
        private System.Windows.Forms.Label labFilter;
        private System.Windows.Forms.ComboBox cbFilter;

		/// <summary>
		/// Erforderliche Designervariable.
		/// </summary>
		private System.ComponentModel.IContainer components;

		#endregion

		/// <summary>
		/// Equals fileNames.Length; UpdateFilenames sets it, and every grid calculation and the run
		/// loop read it.
		/// </summary>
		private int count = 0;
		/// <summary>
		/// Starts as an empty array rather than null, so the constructor's UpdateFilenames can read
		/// Length.
		/// </summary>
		private string[] fileNames = new string[0];
		/// <summary>
		/// Set only by a run and cleared on any new file list or failed run; btSave_Click does
		/// nothing while it is null.
		/// </summary>
		private Atalasoft.Imaging.AtalaImage resultImage = null;
		private bool doNotEdit;
		/// <summary>
		/// True while btRun_Click is inside its loop; a re-entrant click on Run reads it as a
		/// cancel request.
		/// </summary>
		private bool running;

		public Form1()
		{
			//
			// Erforderlich für die Windows Form-Designerunterstützung
			//
			InitializeComponent();

			// Index 4 is "512" in both lists.
			editHeight.SelectedIndex 
				= editWidth.SelectedIndex = 4;
			// With no files yet, this shows "0 files selected", sets a 0x0 grid and disables Run.
			UpdateFilenames();
			UpdatePanelSize();
		}

		/// <summary>
		/// Die verwendeten Ressourcen bereinigen.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if ( disposing )
			{
				if (components != null) 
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
            this.components = new System.ComponentModel.Container();
            System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(Form1));
            this.editWidth = new System.Windows.Forms.DomainUpDown();
            this.editHeight = new System.Windows.Forms.DomainUpDown();
            this.labWidth = new System.Windows.Forms.Label();
            this.labHeight = new System.Windows.Forms.Label();
            this.labPixel = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.editFrameWidth = new System.Windows.Forms.NumericUpDown();
            this.editFrameHeight = new System.Windows.Forms.NumericUpDown();
            this.btOpen = new ImageAssembler.ImageButton();
            this.labSelected = new System.Windows.Forms.Label();
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            this.editFrameReduce = new System.Windows.Forms.Label();
            this.btRun = new ImageAssembler.ImageButton();
            this.btSave = new ImageAssembler.ImageButton();
            this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            this.labReduce = new System.Windows.Forms.Label();
            this.cbFormat = new System.Windows.Forms.ComboBox();
            this.labFormat = new System.Windows.Forms.Label();
            this.saveFileDialog1 = new System.Windows.Forms.SaveFileDialog();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.cbZoom = new System.Windows.Forms.CheckBox();
            this.imageViewer1 = new Atalasoft.Imaging.WinControls.ImageViewer();
            this.labFilter = new System.Windows.Forms.Label();
            this.cbFilter = new System.Windows.Forms.ComboBox();
            ((System.ComponentModel.ISupportInitialize)(this.editFrameWidth)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.editFrameHeight)).BeginInit();
            this.SuspendLayout();
            // 
            // editWidth
            // 
            this.editWidth.Items.Add("8192");
            this.editWidth.Items.Add("4096");
            this.editWidth.Items.Add("2048");
            this.editWidth.Items.Add("1024");
            this.editWidth.Items.Add("512");
            this.editWidth.Items.Add("256");
            this.editWidth.Items.Add("128");
            this.editWidth.Items.Add("64");
            this.editWidth.Items.Add("32");
            this.editWidth.Items.Add("16");
            this.editWidth.Items.Add("8");
            this.editWidth.Items.Add("4");
            this.editWidth.Items.Add("2");
            this.editWidth.Items.Add("1");
            this.editWidth.Location = new System.Drawing.Point(56, 80);
            this.editWidth.Name = "editWidth";
            this.editWidth.Size = new System.Drawing.Size(72, 20);
            this.editWidth.TabIndex = 0;
            this.editWidth.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.toolTip1.SetToolTip(this.editWidth, "Width on Result Image in Pixels");
            this.editWidth.Wrap = true;
            this.editWidth.SelectedItemChanged += new System.EventHandler(this.editWidth_SelectedItemChanged);
            // 
            // editHeight
            // 
            this.editHeight.Items.Add("8192");
            this.editHeight.Items.Add("4096");
            this.editHeight.Items.Add("2048");
            this.editHeight.Items.Add("1024");
            this.editHeight.Items.Add("512");
            this.editHeight.Items.Add("256");
            this.editHeight.Items.Add("128");
            this.editHeight.Items.Add("64");
            this.editHeight.Items.Add("32");
            this.editHeight.Items.Add("16");
            this.editHeight.Items.Add("8");
            this.editHeight.Items.Add("4");
            this.editHeight.Items.Add("2");
            this.editHeight.Items.Add("1");
            this.editHeight.Location = new System.Drawing.Point(56, 104);
            this.editHeight.Name = "editHeight";
            this.editHeight.Size = new System.Drawing.Size(72, 20);
            this.editHeight.TabIndex = 0;
            this.editHeight.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.toolTip1.SetToolTip(this.editHeight, "Height on Result Image in Pixels");
            this.editHeight.Wrap = true;
            this.editHeight.SelectedItemChanged += new System.EventHandler(this.editHeight_SelectedItemChanged);
            // 
            // labWidth
            // 
            this.labWidth.Location = new System.Drawing.Point(16, 80);
            this.labWidth.Name = "labWidth";
            this.labWidth.Size = new System.Drawing.Size(40, 23);
            this.labWidth.TabIndex = 1;
            this.labWidth.Text = "Width";
            this.labWidth.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // labHeight
            // 
            this.labHeight.Location = new System.Drawing.Point(16, 104);
            this.labHeight.Name = "labHeight";
            this.labHeight.Size = new System.Drawing.Size(40, 23);
            this.labHeight.TabIndex = 1;
            this.labHeight.Text = "Height";
            this.labHeight.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // labPixel
            // 
            this.labPixel.Location = new System.Drawing.Point(56, 56);
            this.labPixel.Name = "labPixel";
            this.labPixel.Size = new System.Drawing.Size(72, 23);
            this.labPixel.TabIndex = 1;
            this.labPixel.Text = "Pixel";
            this.labPixel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(136, 56);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(72, 23);
            this.label1.TabIndex = 1;
            this.label1.Text = "Frames";
            this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // editFrameWidth
            // 
            this.editFrameWidth.Location = new System.Drawing.Point(128, 80);
            this.editFrameWidth.Maximum = new decimal(new int[] {
            100000,
            0,
            0,
            0});
            this.editFrameWidth.Name = "editFrameWidth";
            this.editFrameWidth.Size = new System.Drawing.Size(72, 20);
            this.editFrameWidth.TabIndex = 2;
            this.editFrameWidth.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.toolTip1.SetToolTip(this.editFrameWidth, "Number of horizontal Images");
            this.editFrameWidth.ValueChanged += new System.EventHandler(this.editFrameWidth_ValueChanged);
            // 
            // editFrameHeight
            // 
            this.editFrameHeight.Location = new System.Drawing.Point(128, 104);
            this.editFrameHeight.Maximum = new decimal(new int[] {
            100000,
            0,
            0,
            0});
            this.editFrameHeight.Name = "editFrameHeight";
            this.editFrameHeight.Size = new System.Drawing.Size(72, 20);
            this.editFrameHeight.TabIndex = 2;
            this.editFrameHeight.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.toolTip1.SetToolTip(this.editFrameHeight, "Number of vertical Images");
            this.editFrameHeight.ValueChanged += new System.EventHandler(this.editFrameHeight_ValueChanged);
            // 
            // btOpen
            // 
            this.btOpen.Image = ((System.Drawing.Image)(resources.GetObject("btOpen.Image")));
            this.btOpen.Location = new System.Drawing.Point(272, 8);
            this.btOpen.Name = "btOpen";
            this.btOpen.Size = new System.Drawing.Size(32, 23);
            this.btOpen.TabIndex = 3;
            this.btOpen.ThemedImage = ((System.Drawing.Bitmap)(resources.GetObject("btOpen.ThemedImage")));
            this.toolTip1.SetToolTip(this.btOpen, "Select Image to assemble");
            this.btOpen.Click += new System.EventHandler(this.btOpen_Click);
            // 
            // labSelected
            // 
            this.labSelected.BackColor = System.Drawing.SystemColors.Window;
            this.labSelected.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.labSelected.Location = new System.Drawing.Point(8, 8);
            this.labSelected.Name = "labSelected";
            this.labSelected.Size = new System.Drawing.Size(256, 23);
            this.labSelected.TabIndex = 4;
            this.labSelected.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // editFrameReduce
            // 
            this.editFrameReduce.Enabled = false;
            this.editFrameReduce.Location = new System.Drawing.Point(128, 128);
            this.editFrameReduce.Name = "editFrameReduce";
            this.editFrameReduce.Size = new System.Drawing.Size(56, 20);
            this.editFrameReduce.TabIndex = 5;
            this.editFrameReduce.Text = "0";
            this.editFrameReduce.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.toolTip1.SetToolTip(this.editFrameReduce, "Number of unused Images");
            // 
            // btRun
            // 
            this.btRun.Image = ((System.Drawing.Image)(resources.GetObject("btRun.Image")));
            this.btRun.Location = new System.Drawing.Point(208, 160);
            this.btRun.Name = "btRun";
            this.btRun.Size = new System.Drawing.Size(64, 24);
            this.btRun.TabIndex = 8;
            this.btRun.ThemedImage = ((System.Drawing.Bitmap)(resources.GetObject("btRun.ThemedImage")));
            this.toolTip1.SetToolTip(this.btRun, "Start processing Image");
            this.btRun.Click += new System.EventHandler(this.btRun_Click);
            // 
            // btSave
            // 
            this.btSave.Image = ((System.Drawing.Image)(resources.GetObject("btSave.Image")));
            this.btSave.Location = new System.Drawing.Point(280, 160);
            this.btSave.Name = "btSave";
            this.btSave.Size = new System.Drawing.Size(32, 24);
            this.btSave.TabIndex = 3;
            this.btSave.ThemedImage = ((System.Drawing.Bitmap)(resources.GetObject("btSave.ThemedImage")));
            this.toolTip1.SetToolTip(this.btSave, "Save the Result");
            this.btSave.Click += new System.EventHandler(this.btSave_Click);
            // 
            // openFileDialog1
            // 
            this.openFileDialog1.Multiselect = true;
            this.openFileDialog1.Title = "Select Images";
            // 
            // labReduce
            // 
            this.labReduce.Location = new System.Drawing.Point(56, 128);
            this.labReduce.Name = "labReduce";
            this.labReduce.Size = new System.Drawing.Size(72, 23);
            this.labReduce.TabIndex = 1;
            this.labReduce.Text = "Reduce";
            this.labReduce.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // cbFormat
            // 
            this.cbFormat.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbFormat.Location = new System.Drawing.Point(56, 160);
            this.cbFormat.Name = "cbFormat";
            this.cbFormat.Size = new System.Drawing.Size(144, 21);
            this.cbFormat.TabIndex = 9;
            // 
            // labFormat
            // 
            this.labFormat.Location = new System.Drawing.Point(16, 160);
            this.labFormat.Name = "labFormat";
            this.labFormat.Size = new System.Drawing.Size(40, 23);
            this.labFormat.TabIndex = 1;
            this.labFormat.Text = "Format";
            this.labFormat.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // saveFileDialog1
            // 
            this.saveFileDialog1.DefaultExt = "tif";
            this.saveFileDialog1.Title = "Save Result";
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(8, 232);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(304, 24);
            this.progressBar1.Step = 1;
            this.progressBar1.TabIndex = 10;
            this.progressBar1.Value = 20;
            // 
            // cbZoom
            // 
            this.cbZoom.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.cbZoom.Location = new System.Drawing.Point(328, 224);
            this.cbZoom.Name = "cbZoom";
            this.cbZoom.TabIndex = 12;
            this.cbZoom.Text = "Zoom";
            this.cbZoom.CheckedChanged += new System.EventHandler(this.cbZoom_CheckedChanged);
            // 
            // imageViewer1
            // 
            this.imageViewer1.BackColor = System.Drawing.Color.Gray;
            this.imageViewer1.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("imageViewer1.BackgroundImage")));
            this.imageViewer1.DisplayProfile = null;
            this.imageViewer1.Location = new System.Drawing.Point(328, 16);
            this.imageViewer1.Magnifier.BackColor = System.Drawing.Color.White;
            this.imageViewer1.Magnifier.BorderColor = System.Drawing.Color.Black;
            this.imageViewer1.Magnifier.Size = new System.Drawing.Size(100, 100);
            this.imageViewer1.Name = "imageViewer1";
            this.imageViewer1.OutputProfile = null;
            this.imageViewer1.ScrollPosition = new System.Drawing.Point(0, 0);
            this.imageViewer1.ScrollSize = new System.Drawing.Size(0, 0);
            this.imageViewer1.Selection = null;
            this.imageViewer1.Size = new System.Drawing.Size(208, 200);
            this.imageViewer1.TabIndex = 11;
            this.imageViewer1.Text = "imageViewer1";
            this.imageViewer1.ZoomRectangle = null;
            // 
            // labFilter
            // 
            this.labFilter.Location = new System.Drawing.Point(16, 192);
            this.labFilter.Name = "labFilter";
            this.labFilter.Size = new System.Drawing.Size(40, 23);
            this.labFilter.TabIndex = 1;
            this.labFilter.Text = "Filter";
            this.labFilter.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // cbFilter
            // 
            this.cbFilter.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbFilter.Location = new System.Drawing.Point(56, 192);
            this.cbFilter.Name = "cbFilter";
            this.cbFilter.Size = new System.Drawing.Size(144, 21);
            this.cbFilter.TabIndex = 9;
            // 
            // Form1
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.BackColor = System.Drawing.SystemColors.Control;
            this.ClientSize = new System.Drawing.Size(322, 270);
            this.Controls.Add(this.labSelected);
            this.Controls.Add(this.editFrameReduce);
            this.Controls.Add(this.btRun);
            this.Controls.Add(this.btSave);
            this.Controls.Add(this.labReduce);
            this.Controls.Add(this.cbFormat);
            this.Controls.Add(this.labFormat);
            this.Controls.Add(this.progressBar1);
            this.Controls.Add(this.cbZoom);
            this.Controls.Add(this.imageViewer1);
            this.Controls.Add(this.cbFilter);
            this.Controls.Add(this.editWidth);
            this.Controls.Add(this.labFilter);
            this.Controls.Add(this.editHeight);
            this.Controls.Add(this.labWidth);
            this.Controls.Add(this.labHeight);
            this.Controls.Add(this.labPixel);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.editFrameWidth);
            this.Controls.Add(this.editFrameHeight);
            this.Controls.Add(this.btOpen);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "Form1";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Zalrafen Image Assembler";
            this.Load += new System.EventHandler(this.Form1_Load);
            ((System.ComponentModel.ISupportInitialize)(this.editFrameWidth)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.editFrameHeight)).EndInit();
            this.ResumeLayout(false);

        }
		#endregion

		/// <summary>
		/// Der Haupteinstiegspunkt für die Anwendung.
		/// </summary>
		[STAThread]
		static void Main() 
		{
			Application.EnableVisualStyles();
            Application.DoEvents();
            Application.Run(new Form1());
		}

		private void Form1_Load(object sender, System.EventArgs e)
		{
			// init image filter
			System.Drawing.Imaging.ImageCodecInfo[] decoders 
				= System.Drawing.Imaging.ImageCodecInfo.GetImageDecoders();

			// Slot 0 collects every decoder's extension pattern as "All Image files". One entry
			// per decoder follows it.
			string[] filters = new string[decoders.Length +1];

			for (int i = 0; i < decoders.Length; i++)
			{
				if (filters[0] == null)
					filters[0] = "All Image files|" + decoders[i].FilenameExtension.ToLower();
				else
					filters[0] += ";" + decoders[i].FilenameExtension.ToLower();

				filters[i+1] = string.Format("{0} files ({1})|{1}", 
					decoders[i].FormatDescription,
					decoders[i].FilenameExtension.ToLower());
			}

			// Appends each decoder's description|pattern pair after the combined entry, so the
			// Filter string stays a list of such pairs and the combined entry is listed first.
			for (int i = 1; i < filters.Length; i++)
				filters[0] += "|" + filters[i];


			// A catch-all pair is added as the last choice.
			openFileDialog1.Filter = filters[0]+"|All files (*.*)|*.*";

			// init pixelformat
			cbFormat.Items.AddRange(Enum.GetNames(typeof(Atalasoft.Imaging.PixelFormat)));
			// Items are enum names as strings, so btRun_Click can turn them back with Enum.Parse;
			// a name not in the enum would throw there.
			cbFormat.SelectedItem = Atalasoft.Imaging.PixelFormat.Pixel24bppBgr.ToString();

            cbFilter.Items.AddRange(Enum.GetNames(typeof(Atalasoft.Imaging.ImageProcessing.ResampleMethod)));
            cbFilter.SelectedItem = Atalasoft.Imaging.ImageProcessing.ResampleMethod.Default.ToString();

			// The two sizes are the designer's. AutoScaleBaseSize has scaled the controls and
			// ClientSize (still SmallSize) to the font, so the sizes take the same scale.
			LargeSize = new Size(LargeSize.Width * ClientSize.Width / SmallSize.Width, ClientSize.Height);
			SmallSize = ClientSize;

			// resize window to small size
			ClientSize = SmallSize;
		}

		/// <summary>
		/// Assigning replaces the list and runs UpdateFilenames, which also throws away any built
		/// result.
		/// </summary>
		public string[] FileNames
		{
			get { return fileNames; }
			set
			{
				fileNames = value;
				UpdateFilenames();
			}
		}

		private void UpdateFilenames()
		{
			count = fileNames.Length;

			labSelected.Text = string.Format("{0} files selected", count);
			string names = "";

			int i = 0;
			// The tooltip lists at most 30 names and ends with "..." when there are more.
			for (; i < count && i < 30; i++)
            {
				names += fileNames[i];
				// A newline goes only between names, not after the last one.
				if (i < (count-1))
					names += "\n";
			}
			// With 35 files the loop stops at 30, the 30th name still ends in a newline, and "..."
			// comes on its own line.
			if (i < count)
				names += "...";

			toolTip1.SetToolTip(labSelected, names);
			// Needs count set above, since the grid is computed from it.
			UpdateFrames();

			// Reset to no-result
			resultImage = null;
			btSave.Enabled = false;
			imageViewer1.Image = null;
			imageViewer1.Visible = false;
			cbZoom.Visible = false;
			ClientSize = SmallSize;
			// Running needs at least two files.
			btRun.Enabled = (count > 1);
			progressBar1.Value = 0;
		}

		private void btOpen_Click(object sender, System.EventArgs e)
		{
			if (DialogResult.OK == openFileDialog1.ShowDialog())
			{
				// The sorted order becomes the row-major tile order. The clone leaves the dialog's
				// own array untouched.
				string[] fileNames = (string[])openFileDialog1.FileNames.Clone();
				Array.Sort(fileNames);
				FileNames = fileNames;
			}
		}

		private void UpdateFrames()
		{
			int frameWidth = 0;
			int frameHeight = 0;
			int frameReduce = 0;
			
			// This picks a near-square grid with the fewest columns that fits. For count 10, root
			// is 3.16, so there are 4 columns, 3 rows and 2 unused cells. A count of 0 gives a 0x0
			// grid.
			double root = Math.Sqrt(count);

			// A perfect square gives an exact grid, e.g. 9 files give 3x3 with no unused cells.
			if (Math.Floor(root) == root)
			{
				frameWidth = (int)root;
				frameHeight = frameWidth;
				frameReduce = 0;
			} 
			else
			{
				frameWidth = (int)root + 1;
				// Ceiling division, so every file gets a cell.
				frameHeight = count / frameWidth + ((count % frameWidth) > 0 ? 1 : 0);
				frameReduce = frameWidth * frameHeight - count;
			}

			// Setting Value raises ValueChanged. The flag stops the two handlers below from
			// recomputing each other's values.
			doNotEdit = true;
			editFrameWidth.Value = frameWidth;
			editFrameHeight.Value = frameHeight;
			editFrameReduce.Text = frameReduce.ToString();
			doNotEdit = false;
		}

		private void editFrameWidth_ValueChanged(object sender, System.EventArgs e)
		{
			if (!doNotEdit)
			{
				int frameWidth = (int)editFrameWidth.Value;
				int frameHeight = 0;
				int frameReduce = 0;

				if (frameWidth <= 0)
				{
					frameWidth = 0;
					frameHeight = 0;
					frameReduce = 0;
				} 
				else
				{
					// Rows are the minimum number that hold every file. For count 10 and 3
					// columns, that gives 4 rows and 2 unused cells.
					frameHeight = count / frameWidth + ((count % frameWidth) > 0 ? 1 : 0);
				}
				frameReduce = frameWidth * frameHeight - count;

				doNotEdit = true;
				// Writing back clamps the value and updates the other spinner; the flag keeps the
				// other handler from running on that write.
				editFrameWidth.Value = frameWidth;
				editFrameHeight.Value = frameHeight;
				editFrameReduce.Text = frameReduce.ToString();
				doNotEdit = false;
			}
		}

		private void editFrameHeight_ValueChanged(object sender, System.EventArgs e)
		{
			if (!doNotEdit)
			{
				int frameWidth = 0;
				int frameHeight = (int)editFrameHeight.Value;
				int frameReduce = 0;

				if (frameHeight <= 0)
				{
					frameWidth = 0;
					frameHeight = 0;
					frameReduce = 0;
				} 
				else
				{
					// Same as the width handler, with the axes swapped.
					frameWidth = count / frameHeight + ((count % frameHeight) > 0 ? 1 : 0);
				}
				frameReduce = frameWidth * frameHeight - count;

				doNotEdit = true;
				editFrameWidth.Value = frameWidth;
				editFrameHeight.Value = frameHeight;
				editFrameReduce.Text = frameReduce.ToString();
				doNotEdit = false;
			}
		}

		private void panel1_Paint(object sender, System.Windows.Forms.PaintEventArgs e)
		{
		}

		private void editWidth_SelectedItemChanged(object sender, System.EventArgs e)
		{
			UpdatePanelSize();
		}

		private void editHeight_SelectedItemChanged(object sender, System.EventArgs e)
		{
			UpdatePanelSize();
		}

		private void UpdatePanelSize()
		{
		}

		private void btRun_Click(object sender, System.EventArgs e)
		{
			// A second click arrives here while a run is still in its loop, because the loop calls
			// Application.DoEvents. That click only clears the flag, and the loop then stops at
			// its next cell.
			if (running)
			{
				running = false;
				return;
			}

			try
			{
				// Set before anything else, so a click during the loop is read as a cancel.
				running = true;

                // get filter quality
                Atalasoft.Imaging.ImageProcessing.ResampleMethod quality
                    = (Atalasoft.Imaging.ImageProcessing.ResampleMethod)Enum.Parse(typeof(Atalasoft.Imaging.ImageProcessing.ResampleMethod), 
                        (string)cbFilter.SelectedItem);

				// get Dimensions
				int width = int.Parse(editWidth.Text);
				int height = int.Parse(editHeight.Text);

				int frameWidth = (int)editFrameWidth.Value;
				int frameHeight = (int)editFrameHeight.Value;
				int frameReduce = int.Parse(editFrameReduce.Text);

				// create result image
				resultImage = new Atalasoft.Imaging.AtalaImage(width, height,
					(Atalasoft.Imaging.PixelFormat)Enum.Parse(
						typeof(Atalasoft.Imaging.PixelFormat), 
						cbFormat.SelectedItem.ToString()));

				// calculate single image dimension
				float frameWidthF = (float)width / (float)frameWidth;
				// Cells can be fractional: width 512 over 3 columns gives 170.67, so cells start
				// at x 0, 170 and 341, and each tile is resampled to 170 pixels wide.
				float frameHeightF = (float)height / (float)frameHeight;

				// start packing
				for (int y = 0; y < frameHeight; y++)
				{
					for (int x = 0; x < frameWidth; x++)
					{
						// The check runs once per cell, before the next file is loaded, so a
						// cancel stops between tiles.
						if (!running)
							throw new CancelException();

						int outputindex = y*frameWidth + x;

						// Cells past the last file stay blank. With 10 files on a 4x3 grid, the
						// last two cells of the bottom row are skipped.
						if (outputindex >= count)
							continue;

						// update progress
						progressBar1.Value = (int)((float)(outputindex * 100) / (float)(count-1));
                        // This lets clicks and repaints be handled mid-run. It is the only way the
                        // cancel click above can reach this handler.
                        Application.DoEvents();

						// load image
						Atalasoft.Imaging.AtalaImage img =
							new Atalasoft.Imaging.AtalaImage(fileNames[y*frameWidth+x]);

						// resample
                        Atalasoft.Imaging.ImageProcessing.ResampleCommand resample
                            = new Atalasoft.Imaging.ImageProcessing.ResampleCommand(new Size((int)frameWidthF, (int)frameHeightF), quality);
						// The loaded image is kept so it can be disposed when the resample returns
						// a different image.
						Atalasoft.Imaging.AtalaImage loaded = img;
						img = resample.ApplyToImage(img);
						if (img != loaded)
							loaded.Dispose();

						// add to result
						Atalasoft.Imaging.ImageProcessing.OverlayCommand overlay 
							= new Atalasoft.Imaging.ImageProcessing.OverlayCommand(img, 
								new Point((int)(x*frameWidthF), (int)(y*frameHeightF)));
						// Draws the tile into resultImage with its top-left corner at the cell
						// origin.
						overlay.ApplyToImage(resultImage);
						img.Dispose();
					}
				}

				// The result is shown only after every cell is drawn; the window widens so the
				// viewer and Zoom box are visible.
				imageViewer1.Image = resultImage;
				imageViewer1.Visible = true;
				cbZoom.Visible = true;
				ClientSize = LargeSize;
				btSave.Enabled = true;
			}
			catch(Exception exc)
			{
				// A cancel resets the view without a message. Any other failure is shown, and both
				// paths discard the partial result.
				if (exc.GetType() != typeof(CancelException))
					MessageBox.Show(exc.Message, "Error");
				// Clearing resultImage here keeps btSave_Click from saving a half-filled image.
				resultImage = null;
				imageViewer1.Image = null;
				imageViewer1.Visible = false;
				cbZoom.Visible = false;
				ClientSize = SmallSize;
				btSave.Enabled = false;
				progressBar1.Value = 0;
			}

			// Always reached, so a later click starts a new run instead of cancelling.
			running = false;
		}

		private void btSave_Click(object sender, System.EventArgs e)
		{
			if (resultImage == null)
				return;

			if (DialogResult.OK == saveFileDialog1.ShowDialog())
			{
				// save result
				try
				{
					// The file is written with the TIFF encoder whatever extension the chosen name
					// has; DefaultExt only adds "tif" when no extension is typed.
					resultImage.Save(saveFileDialog1.FileName, new Atalasoft.Imaging.Codec.TiffEncoder(), null);
				}
				catch(Exception exc)
				{
					MessageBox.Show(exc.Message, "Error");
				}
			}			
		}

		private void cbZoom_CheckedChanged(object sender, System.EventArgs e)
		{
			// Checked fits the whole image into the viewer; unchecked shows it without auto-zoom.
			imageViewer1.AutoZoom = 
				cbZoom.Checked ? Atalasoft.Imaging.WinControls.AutoZoomMode.BestFit : Atalasoft.Imaging.WinControls.AutoZoomMode.None;
			// The image is cleared and set again, so it is shown again under the new AutoZoom
			// setting.
			Atalasoft.Imaging.AtalaImage image = imageViewer1.Image;
			imageViewer1.Image = null;
			imageViewer1.Image = image;
		}

		/// <summary>
		/// Thrown only from the run loop to leave it on cancel; the catch in btRun_Click tells it
		/// apart from other errors by its exact type.
		/// </summary>
		private class CancelException : System.Exception
		{
		}
	}
}
