// Stand-in for Atalasoft DotImage's WinControls.ImageViewer, which no registry serves (compiled
// into Atalasoft.dotImage, as no code names its own assembly): a scrolling WinForms control that
// shows an AtalaImage at full size or fitted to the control. Members the project calls only.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Atalasoft.Imaging.WinControls
{
	public enum AutoZoomMode
	{
		None,
		BestFit,
	}

	/// <summary>The magnifier's settings; this stand-in shows no magnifier.</summary>
	public class Magnifier
	{
		public Color BackColor { get; set; }
		public Color BorderColor { get; set; }
		public Size Size { get; set; }
	}

	public class ImageViewer : ScrollableControl
	{
		private AtalaImage image;
		private AutoZoomMode autoZoom = AutoZoomMode.None;
		private Magnifier magnifier = new Magnifier();

		public ImageViewer()
		{
			// No OptimizedDoubleBuffer: under Mono a double-buffered ScrollableControl shows nothing.
			SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
			AutoScroll = true;
		}

		public AtalaImage Image
		{
			get { return image; }
			set { image = value; UpdateScrollSize(); }
		}

		public AutoZoomMode AutoZoom
		{
			get { return autoZoom; }
			set { autoZoom = value; UpdateScrollSize(); }
		}

		public Magnifier Magnifier { get { return magnifier; } }

		// Colour management, selections and zoom rubber bands are not in this stand-in; the
		// project only clears them.
		public object DisplayProfile { get; set; }
		public object OutputProfile { get; set; }
		public object Selection { get; set; }
		public object ZoomRectangle { get; set; }

		public Point ScrollPosition
		{
			get { return new Point(-AutoScrollPosition.X, -AutoScrollPosition.Y); }
			set { AutoScrollPosition = value; }
		}

		public Size ScrollSize
		{
			get { return AutoScrollMinSize; }
			set { AutoScrollMinSize = value; }
		}

		private void UpdateScrollSize()
		{
			AutoScrollMinSize = (image != null && autoZoom == AutoZoomMode.None)
				? new Size(image.Width, image.Height) : Size.Empty;
			Invalidate();
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			if (image == null)
				return;

			Rectangle target;
			if (autoZoom == AutoZoomMode.BestFit)
			{
				Size client = ClientSize;
				float scale = Math.Min((float)client.Width / image.Width, (float)client.Height / image.Height);
				Size size = new Size((int)(image.Width * scale), (int)(image.Height * scale));
				target = new Rectangle((client.Width - size.Width) / 2, (client.Height - size.Height) / 2, size.Width, size.Height);
			}
			else
				target = new Rectangle(AutoScrollPosition, new Size(image.Width, image.Height));

			e.Graphics.DrawImage(image.Bitmap, target, 0, 0, image.Width, image.Height, GraphicsUnit.Pixel);
		}
	}
}
