using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Zalrafen.Designer.Shared
{
	/// <summary>
	/// Preview beside the file dialog for image pools: shows the image of FileName, or nothing when
	/// it is null or can't be read.
	/// </summary>
	public class ImagePreviewForm : Form
	{
		private readonly PictureBox pictureBox;
		private string fileName;

		public ImagePreviewForm()
		{
			this.FormBorderStyle = FormBorderStyle.None;
			this.ShowInTaskbar = false;
			this.Size = new Size(200, 200);
			this.pictureBox = new PictureBox();
			this.pictureBox.Dock = DockStyle.Fill;
			this.pictureBox.SizeMode = PictureBoxSizeMode.Zoom;
			this.Controls.Add(this.pictureBox);
		}

		public string FileName
		{
			get { return fileName; }
			set
			{
				fileName = value;
				Image old = pictureBox.Image;
				pictureBox.Image = null;
				if (old != null) old.Dispose();
				if (value != null && File.Exists(value))
				{
					try
					{
						// Read through a copy so the file isn't kept open.
						using (var stream = new MemoryStream(File.ReadAllBytes(value)))
						using (var image = Image.FromStream(stream))
							pictureBox.Image = new Bitmap(image);
					}
					catch (Exception)
					{
						// Not an image this machine can decode: no preview.
					}
				}
			}
		}
	}
}
