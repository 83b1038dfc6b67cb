using System.Drawing;
using System.Windows.Forms;

namespace ImageAssembler
{
	/// <summary>
	/// A Button with two images: Image for the classic look, ThemedImage when visual styles
	/// are on.
	/// </summary>
	public class ImageButton : Button
	{
		private Image plainImage;
		private Bitmap themedImage;

		public new Image Image
		{
			get { return plainImage; }
			set { plainImage = value; UpdateImage(); }
		}

		public Bitmap ThemedImage
		{
			get { return themedImage; }
			set { themedImage = value; UpdateImage(); }
		}

		private void UpdateImage()
		{
			base.Image = (themedImage != null && Application.RenderWithVisualStyles) ? themedImage : plainImage;
		}
	}
}
