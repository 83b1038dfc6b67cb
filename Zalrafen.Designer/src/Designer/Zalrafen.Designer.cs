using System;

namespace Zalrafen.Designer
{
	public class ProjectFontForm : System.Windows.Forms.Form
	{
		private FontSelector fontSelector1;
		private System.Windows.Forms.TextBox tbName;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		internal string NewName;
		internal Zalrafen.Kernel.IO.ZalrafenUri NewFontUri;

		public ProjectFontForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		public System.Windows.Forms.DialogResult ShowDialog(System.Windows.Forms.IWin32Window owner, Zalrafen.Kernel.Sys.ProjectConfig.ProjectFontEntry entry)
		{
			tbName.Text = entry.Name;
			this.fontSelector1.NoProjectFonts();
			this.fontSelector1.SelectFromTemplate(entry.FontUri as Zalrafen.Kernel.IO.ZalrafenUri ?? (entry.FontUri == null ? null : Zalrafen.Kernel.IO.ZalrafenUri.FromAbsoluteUri(entry.FontUri.AbsoluteUri)));
			this.ShowDialog(owner);
			return this.fontSelector1.DialogResult;
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if( components != null )
					components.Dispose();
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
			this.fontSelector1 = new Zalrafen.Designer.FontSelector();
			this.tbName = new System.Windows.Forms.TextBox();
			this.SuspendLayout();
			// 
			// fontSelector1
			// 
			this.fontSelector1.BackColor = System.Drawing.SystemColors.Control;
			this.fontSelector1.Location = new System.Drawing.Point(8, 32);
			this.fontSelector1.Name = "fontSelector1";
			this.fontSelector1.Size = new System.Drawing.Size(328, 232);
			this.fontSelector1.TabIndex = 0;
			this.fontSelector1.FontSelectorClosed += new System.EventHandler(this.fontSelector1_FontSelectorClosed);
			// 
			// tbName
			// 
			this.tbName.Location = new System.Drawing.Point(8, 5);
			this.tbName.Name = "tbName";
			this.tbName.Size = new System.Drawing.Size(320, 20);
			this.tbName.TabIndex = 1;
			this.tbName.Text = "";
			// 
			// ProjectFontForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(336, 263);
			this.Controls.Add(this.tbName);
			this.Controls.Add(this.fontSelector1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
			// After the border style: under Mono the controls at the bottom are cut off otherwise.
			this.ControlBox = false;
			this.Name = "ProjectFontForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Select Font";
			this.ResumeLayout(false);

		}
		#endregion

		private void fontSelector1_FontSelectorClosed(object sender, System.EventArgs e)
		{
			NewFontUri = this.fontSelector1.UriResult;
			this.NewName = tbName.Text;
			this.DialogResult = this.fontSelector1.DialogResult;
		}
	}
}
namespace Zalrafen.Designer
{
	using System;
	using System.ComponentModel;
	using System.Drawing;
	using System.Drawing.Drawing2D;
	using System.Windows.Forms;

	public class ProjectPrefForm : System.Windows.Forms.Form
	{
		private Syncfusion.Windows.Forms.Tools.TabControlAdv tabs;
		private System.Windows.Forms.Panel panMain;
		private System.Windows.Forms.Panel panButtons;
		private System.Windows.Forms.Button btCancel;
		private System.Windows.Forms.Button btOk;
		private Syncfusion.Windows.Forms.Tools.TabPageAdv tabGeneral;
		private System.Windows.Forms.TextBox tbName;
		private System.Windows.Forms.PictureBox picIcon;
		private System.Windows.Forms.Label lbImage;
		private System.Windows.Forms.Button btChange;
		private System.Windows.Forms.Label lbComments;
		private System.Windows.Forms.TextBox tbComments;
		private System.Windows.Forms.TextBox tbCopyright;
		private System.Windows.Forms.TextBox tbPublisher;
		private Syncfusion.Windows.Forms.Tools.ComboBoxAdv cbCulture;
		private System.Windows.Forms.Label lbName;
		private System.Windows.Forms.Label lbCulture;
		private System.Windows.Forms.Label lbCopyright;
		private System.Windows.Forms.Label lbPublisher;
		private System.Windows.Forms.Button btRemove;
		private System.Windows.Forms.PictureBox picBraces;
		private System.Windows.Forms.Label lbCat;
		private System.Windows.Forms.TextBox tbCat;
	
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public ProjectPrefForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			picBraces.Image = Zalrafen.Designer.BarBrowser.BRACES;
			defaultImage = Zalrafen.Designer.BarBrowser.DEFAULT;

			cbCulture.Items.Clear();
			cbCulture.Items.AddRange(Zalrafen.Kernel.VCultureInfo.GetCultures());
            cbCulture.Items.RemoveAt(0);
		}

		System.Drawing.Image defaultImage;
		System.Drawing.Image currentIcon;
		private System.Drawing.Image ProjectIcon
		{
			get
			{
				if (currentIcon == null)
				{
					return Zalrafen.Designer.BarBrowser.DEFAULT;
				}
				return currentIcon;
			}
			set
			{
				if (value == null)
				{
					picIcon.Image = Zalrafen.Designer.BarBrowser.DEFAULT;
					currentIcon = null;
				}
				else
				{
					picIcon.Image = value;
					currentIcon = value;
				}
			}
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
			this.tabs = new Syncfusion.Windows.Forms.Tools.TabControlAdv();
			this.tabGeneral = new Syncfusion.Windows.Forms.Tools.TabPageAdv();
			this.lbPublisher = new System.Windows.Forms.Label();
			this.tbPublisher = new System.Windows.Forms.TextBox();
			this.lbCopyright = new System.Windows.Forms.Label();
			this.cbCulture = new Syncfusion.Windows.Forms.Tools.ComboBoxAdv();
			this.btChange = new System.Windows.Forms.Button();
			this.picIcon = new System.Windows.Forms.PictureBox();
			this.lbName = new System.Windows.Forms.Label();
			this.tbName = new System.Windows.Forms.TextBox();
			this.lbImage = new System.Windows.Forms.Label();
			this.lbComments = new System.Windows.Forms.Label();
			this.tbComments = new System.Windows.Forms.TextBox();
			this.lbCulture = new System.Windows.Forms.Label();
			this.tbCopyright = new System.Windows.Forms.TextBox();
			this.btRemove = new System.Windows.Forms.Button();
			this.picBraces = new System.Windows.Forms.PictureBox();
			this.lbCat = new System.Windows.Forms.Label();
			this.tbCat = new System.Windows.Forms.TextBox();
			this.panMain = new System.Windows.Forms.Panel();
			this.panButtons = new System.Windows.Forms.Panel();
			this.btCancel = new System.Windows.Forms.Button();
			this.btOk = new System.Windows.Forms.Button();
			((System.ComponentModel.ISupportInitialize)(this.tabs)).BeginInit();
			this.tabs.SuspendLayout();
			this.tabGeneral.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.cbCulture)).BeginInit();
			this.panMain.SuspendLayout();
			this.panButtons.SuspendLayout();
			this.SuspendLayout();
			// 
			// tabs
			// 
			this.tabs.Controls.Add(this.tabGeneral);
			this.tabs.Dock = System.Windows.Forms.DockStyle.Fill;
			this.tabs.Location = new System.Drawing.Point(10, 10);
			this.tabs.Name = "tabs";
			this.tabs.Size = new System.Drawing.Size(450, 344);
			this.tabs.TabIndex = 2000;
			this.tabs.ThemesEnabled = true;
			// 
			// tabGeneral
			// 
			this.tabGeneral.Controls.Add(this.lbPublisher);
			this.tabGeneral.Controls.Add(this.tbPublisher);
			this.tabGeneral.Controls.Add(this.lbCopyright);
			this.tabGeneral.Controls.Add(this.cbCulture);
			this.tabGeneral.Controls.Add(this.btChange);
			this.tabGeneral.Controls.Add(this.picIcon);
			this.tabGeneral.Controls.Add(this.lbName);
			this.tabGeneral.Controls.Add(this.tbName);
			this.tabGeneral.Controls.Add(this.lbImage);
			this.tabGeneral.Controls.Add(this.lbComments);
			this.tabGeneral.Controls.Add(this.tbComments);
			this.tabGeneral.Controls.Add(this.lbCulture);
			this.tabGeneral.Controls.Add(this.tbCopyright);
			this.tabGeneral.Controls.Add(this.btRemove);
			this.tabGeneral.Controls.Add(this.picBraces);
			this.tabGeneral.Controls.Add(this.lbCat);
			this.tabGeneral.Controls.Add(this.tbCat);
			this.tabGeneral.Location = new System.Drawing.Point(3, 28);
			this.tabGeneral.Name = "tabGeneral";
			this.tabGeneral.Size = new System.Drawing.Size(443, 312);
			this.tabGeneral.TabIndex = 0;
			this.tabGeneral.Text = "General";
			this.tabGeneral.ThemesEnabled = true;
			// 
			// lbPublisher
			// 
			this.lbPublisher.BackColor = System.Drawing.Color.Transparent;
			this.lbPublisher.Location = new System.Drawing.Point(32, 56);
			this.lbPublisher.Name = "lbPublisher";
			this.lbPublisher.TabIndex = 7;
			this.lbPublisher.Text = "Publisher/Author";
			this.lbPublisher.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// tbPublisher
			// 
			this.tbPublisher.Location = new System.Drawing.Point(136, 56);
			this.tbPublisher.Name = "tbPublisher";
			this.tbPublisher.Size = new System.Drawing.Size(296, 20);
			this.tbPublisher.TabIndex = 2;
			this.tbPublisher.Text = "";
			// 
			// lbCopyright
			// 
			this.lbCopyright.BackColor = System.Drawing.Color.Transparent;
			this.lbCopyright.Location = new System.Drawing.Point(32, 80);
			this.lbCopyright.Name = "lbCopyright";
			this.lbCopyright.TabIndex = 5;
			this.lbCopyright.Text = "Copyright";
			this.lbCopyright.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// cbCulture
			// 
			this.cbCulture.DropDownStyle =
				System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cbCulture.FlatStyle =
				Syncfusion.Windows.Forms.Tools.ComboFlatStyle.System;
			this.cbCulture.Location = new System.Drawing.Point(136, 280);
			this.cbCulture.MaxDropDownItems = 16;
			this.cbCulture.Name = "cbCulture";
			this.cbCulture.Size = new System.Drawing.Size(216, 21);
			this.cbCulture.TabIndex = 6;
			// 
			// btChange
			// 
			this.btChange.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.btChange.Location = new System.Drawing.Point(208, 112);
			this.btChange.Name = "btChange";
			this.btChange.TabIndex = 4;
			this.btChange.Text = "Change";
			this.btChange.Click += new System.EventHandler(this.btChange_Click);
			// 
			// picIcon
			// 
			this.picIcon.BackColor = System.Drawing.Color.Transparent;
			this.picIcon.Location = new System.Drawing.Point(139, 115);
			this.picIcon.Name = "picIcon";
			this.picIcon.Size = new System.Drawing.Size(48, 48);
			this.picIcon.TabIndex = 2;
			this.picIcon.TabStop = false;
			// 
			// lbName
			// 
			this.lbName.BackColor = System.Drawing.Color.Transparent;
			this.lbName.Location = new System.Drawing.Point(32, 8);
			this.lbName.Name = "lbName";
			this.lbName.TabIndex = 1;
			this.lbName.Text = "Name";
			this.lbName.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// tbName
			// 
			this.tbName.Location = new System.Drawing.Point(136, 8);
			this.tbName.Name = "tbName";
			this.tbName.Size = new System.Drawing.Size(296, 20);
			this.tbName.TabIndex = 0;
			this.tbName.Text = "";
			// 
			// lbImage
			// 
			this.lbImage.BackColor = System.Drawing.Color.Transparent;
			this.lbImage.Location = new System.Drawing.Point(32, 112);
			this.lbImage.Name = "lbImage";
			this.lbImage.TabIndex = 1;
			this.lbImage.Text = "Image";
			this.lbImage.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// lbComments
			// 
			this.lbComments.BackColor = System.Drawing.Color.Transparent;
			this.lbComments.Location = new System.Drawing.Point(32, 176);
			this.lbComments.Name = "lbComments";
			this.lbComments.TabIndex = 1;
			this.lbComments.Text = "Comments";
			this.lbComments.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// tbComments
			// 
			this.tbComments.AcceptsReturn = true;
			this.tbComments.AcceptsTab = true;
			this.tbComments.Location = new System.Drawing.Point(136, 176);
			this.tbComments.Multiline = true;
			this.tbComments.Name = "tbComments";
			this.tbComments.Size = new System.Drawing.Size(296, 96);
			this.tbComments.TabIndex = 6;
			this.tbComments.Text = "";
			// 
			// lbCulture
			// 
			this.lbCulture.BackColor = System.Drawing.Color.Transparent;
			this.lbCulture.Location = new System.Drawing.Point(32, 280);
			this.lbCulture.Name = "lbCulture";
			this.lbCulture.TabIndex = 1;
			this.lbCulture.Text = "Culture";
			this.lbCulture.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// tbCopyright
			// 
			this.tbCopyright.Location = new System.Drawing.Point(136, 80);
			this.tbCopyright.Name = "tbCopyright";
			this.tbCopyright.Size = new System.Drawing.Size(296, 20);
			this.tbCopyright.TabIndex = 3;
			this.tbCopyright.Text = "";
			// 
			// btRemove
			// 
			this.btRemove.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.btRemove.Location = new System.Drawing.Point(208, 144);
            this.btRemove.Name = "btRemove";
            this.btRemove.TabIndex = 5;
            this.btRemove.Text = "Remove";
			this.btRemove.Click += new System.EventHandler(this.btRemove_Click);
			// 
			// picBraces
			// 
			this.picBraces.BackColor = System.Drawing.Color.Transparent;
			this.picBraces.Location = new System.Drawing.Point(136, 112);
			this.picBraces.Name = "picBraces";
			this.picBraces.Size = new System.Drawing.Size(54, 54);
			this.picBraces.TabIndex = 8;
			this.picBraces.TabStop = false;
			// 
			// lbCat
			// 
			this.lbCat.BackColor = System.Drawing.Color.Transparent;
			this.lbCat.Location = new System.Drawing.Point(32, 32);
			this.lbCat.Name = "lbCat";
			this.lbCat.TabIndex = 1;
			this.lbCat.Text = "Category";
			this.lbCat.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// tbCat
			// 
			this.tbCat.Location = new System.Drawing.Point(136, 32);
			this.tbCat.Name = "tbCat";
			this.tbCat.Size = new System.Drawing.Size(296, 20);
			this.tbCat.TabIndex = 1;
			this.tbCat.Text = "";
			// 
			// panMain
			// 
			this.panMain.Controls.Add(this.tabs);
			this.panMain.Controls.Add(this.panButtons);
			this.panMain.Dock = System.Windows.Forms.DockStyle.Fill;
			this.panMain.DockPadding.All = 10;
			this.panMain.Location = new System.Drawing.Point(0, 0);
			this.panMain.Name = "panMain";
			this.panMain.Size = new System.Drawing.Size(470, 396);
			this.panMain.TabIndex = 1;
			// 
			// panButtons
			// 
			this.panButtons.Controls.Add(this.btCancel);
			this.panButtons.Controls.Add(this.btOk);
			this.panButtons.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.panButtons.Location = new System.Drawing.Point(10, 354);
			this.panButtons.Name = "panButtons";
			this.panButtons.Size = new System.Drawing.Size(450, 32);
			this.panButtons.TabIndex = 1;
			// 
			// btCancel
			// 
			this.btCancel.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
			this.btCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btCancel.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.btCancel.Location = new System.Drawing.Point(374, 8);
			this.btCancel.Name = "btCancel";
			this.btCancel.TabIndex = 1001;
			this.btCancel.Text = "Cancel";
			this.btCancel.Click += new System.EventHandler(this.btCancel_Click);
			// 
			// btOk
			// 
			this.btOk.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
			this.btOk.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.btOk.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.btOk.Location = new System.Drawing.Point(294, 8);
			this.btOk.Name = "btOk";
			this.btOk.TabIndex = 1000;
			this.btOk.Text = "Ok";
			this.btOk.Click += new System.EventHandler(this.btOk_Click);
			// 
			// ProjectPrefForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.btCancel;
			this.ClientSize = new System.Drawing.Size(470, 396);
			this.ControlBox = false;
			this.Controls.Add(this.panMain);
			this.Name = "ProjectPrefForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Preferences";
			((System.ComponentModel.ISupportInitialize)(this.tabs)).EndInit();
			this.tabs.ResumeLayout(false);
			this.tabGeneral.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.cbCulture)).EndInit();
			this.panMain.ResumeLayout(false);
			this.panButtons.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		private void btChange_Click(object sender, System.EventArgs e)
		{
			string filename = Shared.UseFileDialogs.SelectImage();
			if (filename != null)
			{
				Atalasoft.Imaging.AtalaImage im = LoadIcon(filename, 48);
				if (im != null)
				{
					ProjectIcon = im.GetBitmap();
				}
			}
		}

		private void btRemove_Click(object sender, System.EventArgs e)
		{
			ProjectIcon = null;
		}

		Zalrafen.Kernel.Sys.ProjectFile editProjectFile;

		public bool Edit(System.Windows.Forms.IWin32Window parentForm, Zalrafen.Kernel.Sys.ProjectFile projectFile)
		{
			editProjectFile = (Zalrafen.Kernel.Sys.ProjectFile)projectFile.Clone();
			ToGUI();
			if(this.ShowDialog(parentForm) == System.Windows.Forms.DialogResult.OK)
			{				
				if (!editProjectFile.Equals(projectFile))
				{
					projectFile.CopyFrom(editProjectFile);
					return true;
				}
			}
			return false;
		}

		private void ToGUI()
		{
			tbName.Text = editProjectFile.Config.General.Name;
			tbCat.Text = editProjectFile.Config.General.Category;
			tbPublisher.Text = editProjectFile.Config.General.Author;
			tbCopyright.Text = editProjectFile.Config.General.Copyright;
			ProjectIcon = (System.Drawing.Image)editProjectFile.Config.General.Icon;
			tbComments.Text = editProjectFile.Config.Description.Description;
			int now = editProjectFile.Config.Culture.Culture == null ? -1 : cbCulture.Items.IndexOf(editProjectFile.Config.Culture.Culture);
			// A null culture, or one not in the list, falls back to the first remaining entry.
			cbCulture.SelectedIndex = now < 0 ? 0 : now;
		}

		private void FromGUI()
		{
			editProjectFile.Config.General.Name = tbName.Text.Trim();
			editProjectFile.Config.General.Category = tbCat.Text.Trim();
			editProjectFile.Config.General.Author = tbPublisher.Text.Trim();
			editProjectFile.Config.General.Copyright = tbCopyright.Text.Trim();
			editProjectFile.Config.Description.Description = tbComments.Text.Trim();		
			editProjectFile.Config.General.Icon = currentIcon;
			editProjectFile.Config.Culture.Culture = (Zalrafen.Kernel.VCultureInfo)cbCulture.SelectedItem;
		}

		public static Atalasoft.Imaging.AtalaImage LoadIcon(string filename, int size)
		{
			try
			{
				Atalasoft.Imaging.AtalaImage im = new Atalasoft.Imaging.AtalaImage(filename);

				if (im.PixelFormat != Atalasoft.Imaging.PixelFormat.Pixel32bppBgra)
				{
					Atalasoft.Imaging.ImageProcessing.ChangePixelFormatCommand cmd = new Atalasoft.Imaging.ImageProcessing.ChangePixelFormatCommand(Atalasoft.Imaging.PixelFormat.Pixel32bppBgra);
					Atalasoft.Imaging.AtalaImage buffer = cmd.ApplyToImage(im);
					if (!cmd.InPlaceProcessing) im.Dispose();
					im = buffer;
				}

				if (im.Width > size || im.Height > size)
				{
					Atalasoft.Imaging.ImageProcessing.ResampleCommand cmd = new Atalasoft.Imaging.ImageProcessing.ResampleCommand(size, Atalasoft.Imaging.ImageProcessing.ResampleMethod.Bicubic);
					Atalasoft.Imaging.AtalaImage buffer = cmd.ApplyToImage(im);
					if (!cmd.InPlaceProcessing) im.Dispose();
					im = buffer;
				}

				if (im.Width < size || im.Height < size)
				{
					Atalasoft.Imaging.ImageProcessing.Transforms.ResizeCanvasCommand cmd = new Atalasoft.Imaging.ImageProcessing.Transforms.ResizeCanvasCommand(new Size(size, size), new Point((size - im.Width) / 2, (size - im.Height) / 2), Color.Transparent);
					Atalasoft.Imaging.AtalaImage buffer = cmd.ApplyToImage(im);
					if (!cmd.InPlaceProcessing) im.Dispose();
					im = buffer;
				}
                
				return im;
			}
			catch (Exception e)
			{
				Zalrafen.Kernel.VLog.Error("PRJ", "Couldn't load Image", e, Zalrafen.Kernel.VPopup.Popup);
			}

			return null;
		}

		private void btOk_Click(object sender, System.EventArgs e)
		{		
			if (tbName.Text.Trim() == "")
			{
				Zalrafen.Kernel.VLog.Error("PROJ", "Invalid Project Name", Zalrafen.Kernel.VPopup.Popup);
				this.DialogResult = System.Windows.Forms.DialogResult.None;
				return;
			}
			FromGUI();
			this.DialogResult = System.Windows.Forms.DialogResult.OK;
		}

		private void btCancel_Click(object sender, System.EventArgs e)
		{
			this.DialogResult = System.Windows.Forms.DialogResult.Cancel;
		}
	}
}
