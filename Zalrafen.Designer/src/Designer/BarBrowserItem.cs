/*
 * Holds the texts, availability flag and images of one BarBrowser row. Setting NormalImage
 * composes the given image into a 70 by 70 framed bitmap and builds a blurred copy of it for the
 * shadow. Text setters turn null into an empty string and repaint the row, and BarBrowser writes
 * the hot flags during mouse tracking and painting.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using Atalasoft.Imaging;
using Atalasoft.Imaging.ImageProcessing.Filters;

using TreeNodeAdv = Syncfusion.Windows.Forms.Tools.TreeNodeAdv;
using PixelFormat = System.Drawing.Imaging.PixelFormat;

namespace Zalrafen.Designer
{
	/// <summary>
	/// Item for BarBrowser
	/// </summary>
	internal class BarBrowserItem : TreeNodeAdv
	{
		#region Private members
		private string text1 = "";
		private string text2 = "";
		private string text3 = "";
		private string text4 = "";

		protected Image normalImage;
		protected Image blurImage;

		private string multiLineText;
		private bool is2006;
		private bool available;
		private bool closeHot;
		private bool propsHot;
		#endregion members
		#region constructors
		public BarBrowserItem()
		{		
		}
		#endregion

		#region Properties

		public virtual bool Available 
		{
			get 
			{
				return this.available;
			}

			set 
			{ 
				this.available = value;
			}
		}
		public virtual bool CloseHot
		{
			get 
			{
				return this.closeHot;
			}
            
			set 
			{  
				this.closeHot = value;
			}
		}
		public virtual bool PropsHot
		{
			get 
			{
				return this.propsHot;
			}
            
			set 
			{  
				this.propsHot = value;
			}
		}

		public virtual Image NormalImage 
		{
			get 
			{
				return this.normalImage;
			}
			set 
			{
				// A null value is replaced with GetDefaultImage, which is BarBrowser.DEFAULT here.
				if (value == null) value = GetDefaultImage();
				// normalImage holds the composite built by MakeBlur, so the getter returns that
				// bitmap and not the image that was assigned.
				if (normalImage != value) 
				{
					// for blur
					normalImage = null;
					blurImage = null;

					if (value != null)
						this.MakeBlur(value);
				}
			}
		}

		protected virtual Image GetDefaultImage()
		{
			return BarBrowser.DEFAULT;
		}

		public Image BlurImage
		{
			get
			{
				// Builds the composite and its blur on demand when only the blurred copy is
				// missing.
				if (normalImage != null)
					if (blurImage == null)
						this.MakeBlur(normalImage);

				return this.blurImage;
			}
		}
		
		public string Text1 
		{
			get { return this.text1; }
			set 
			{ 
				// Null becomes empty so painting always gets a string. MultiLineText keeps null
				// instead, which BarBrowser takes as having no multi-line text.
				if (value == null)
                    value = "";
				this.text1 = value; Invalidate();
			}
		}

		public string Text2 
		{
			get { return this.text2; }
			set 
			{ 
				if (value == null)
					value = "";

				this.text2 = value; Invalidate();
			}
		}

		public string Text3 
		{
			get { return this.text3; }
			set 
			{ 
				if (value == null)
					value = "";
				
				this.text3 = value; Invalidate();
			}
		}

		public string Text4 
		{
			get { return this.text4; }
			set 
			{ 
				if (value == null)
					value = "";
				
				this.text4 = value; Invalidate();
			}
		}
        
		public string MultiLineText 
		{
			get { return this.multiLineText; }
			set { this.multiLineText = value; Invalidate(); }
		}

		public bool Is2006
		{
			get { return this.is2006; }
			set 
			{ 
				this.is2006 = value;
				this.Invalidate();
			}
		}

		#endregion

		#region Methods
		public void Invalidate()
		{
			// Repaints only this row's bounds, and does nothing while the item is not in a tree.
			if (this.TreeView != null)
				this.TreeView.Invalidate(this.Bounds);
		}

		private void MakeBlur(Image image)
		{
			// The size matches the 70 by 70 source rectangle that BarBrowser uses when drawing.
			Bitmap b = new Bitmap(70, 70, PixelFormat.Format32bppArgb);

			// To have alpha channel
			Graphics g = Graphics.FromImage(b);
			// SourceCopy writes pixels with their alpha instead of blending, so transparent areas
			// stay transparent. The braces are 54 pixels at offset 8 (8+54+8=70) and the image is
			// 48 pixels at offset 11, centered inside them.
			g.CompositingMode = CompositingMode.SourceCopy;
			g.DrawImage(BarBrowser.BRACES, 8, 8, 54, 54);
			g.DrawImage(image, 11, 11, 48, 48);
			g.Dispose();

			this.normalImage = b;
			// The blurred copy is drawn beneath the image through BarBrowser's shadow matrix, so
			// its softened outline becomes the drop shadow.
			this.blurImage = Zalrafen.Kernel.Tools.AtalaImageProcessing.ApplyImageCommand(
				AtalaImage.FromBitmap(b),
				new BlurGaussianCommand(1.5),
				false
			).ToBitmap();
			
		}

		#endregion
	}
}
