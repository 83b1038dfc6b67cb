/*
 * Draws a three-part colour picker and turns mouse drags into picked values: a hue ring, a
 * brightness/saturation square for one hue, and a grey strip. All three parts are laid out from
 * the control's height. The ring and the square are drawn from cached bitmaps and the strip from a
 * gradient, each with a marker for its current value. A left press chooses the part under the
 * pointer, and Track then updates that part's value on every mouse move until release, raising
 * that part's event. The hue marked on the ring and the hue shown in the square are set
 * separately, so the owner decides when the square follows the ring.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

using Zalrafen.Kernel.Gfx;

namespace Zalrafen.Designer
{
	/// <summary>
	/// Colour picker of the ColorEditorWindow: a hue ring on the left (radii InnerHueCircle and
	/// OuterHueCircle as fractions of half the height), the brightness/saturation square of the
	/// current hue beside it (brightness left to right, saturation bottom to top) and a grey strip
	/// on the right (black at the bottom, white at the top). Dragging in a part moves its marker
	/// and raises HueHueChanged, BSChanged or GrayChanged; the owner then sets the other parts.
	/// </summary>
	internal class ColorEditor : Control, ISupportInitialize
	{
		/// <summary>
		/// This is the number of pixels between the ring and the square, and between the square and
		/// the strip.
		/// </summary>
		const int Gap = 4;

		float innerHueCircle = 0.5f;
		float outerHueCircle = 1f;
		float outLineWidth = 1f;
		float brHue;
		float hueHue;
		float brightness = 1f;
		float saturation = 1f;
		Color gray = Color.Empty;
		/// <summary>
		/// Set on a left press and cleared on any release. While it is 0, mouse moves change
		/// nothing.
		/// </summary>
		int dragPart;	// 0 none, 1 ring, 2 square, 3 grey strip
		Bitmap squareBitmap;
		Bitmap ringBitmap;
		/// <summary>
		/// These are the radii the cached ring was drawn with. The ring is rebuilt only when its
		/// size or these radii change.
		/// </summary>
		float ringBitmapInner, ringBitmapOuter;
		/// <summary>
		/// This is the hue the cached square was drawn for. The square is rebuilt when brHue
		/// differs from it or when the size changes.
		/// </summary>
		float squareBitmapHue = -1;

		public event EventHandler HueHueChanged;
		public event EventHandler BSChanged;
		public event EventHandler GrayChanged;

		public ColorEditor()
		{
			SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
		}

		/// <summary>
		/// Each setter repaints, and the ring bitmap is rebuilt on the next paint if the radii
		/// changed.
		/// </summary>
		public float InnerHueCircle { get { return innerHueCircle; } set { innerHueCircle = value; Invalidate(); } }
		public float OuterHueCircle { get { return outerHueCircle; } set { outerHueCircle = value; Invalidate(); } }
		public float OutLineWidth { get { return outLineWidth; } set { outLineWidth = value; Invalidate(); } }

		/// <summary>The grey last picked in the strip.</summary>
		public Color Gray { get { return gray; } set { gray = value; Invalidate(); } }

		/// <summary>Hue (0..1) whose brightness/saturation square is shown.</summary>
		public void SetBRHue(float h) { brHue = h; Invalidate(); }

		/// <summary>Hue (0..1) marked on the ring.</summary>
		public void SetHueHue(float h) { hueHue = h; Invalidate(); }
		public float GetHueHue() { return hueHue; }

		public void SetBS(float b, float s) { brightness = b; saturation = s; Invalidate(); }

		/// <summary>X is the brightness, Y the saturation, both 0..1.</summary>
		public PointF GetBS() { return new PointF(brightness, saturation); }

		public void BeginInit() { }
		/// <summary>
		/// BeginInit does nothing, and EndInit repaints once after the initialised properties are
		/// set.
		/// </summary>
		public void EndInit() { Invalidate(); }

		/// <summary>
		/// The ring and the square are both squares with a side of the height minus one. A control
		/// 100 pixels high gives 99 by 99 for each, with the square starting at x 103.
		/// </summary>
		Rectangle RingRect { get { int d = ClientSize.Height - 1; return new Rectangle(0, 0, d, d); } }
		Rectangle SquareRect { get { int d = ClientSize.Height - 1; return new Rectangle(d + Gap, 0, d, d); } }
		Rectangle GrayRect
		{
			get
			{
				Rectangle s = SquareRect;
				// The strip takes the width left after the square and a gap, and is at least 1
				// pixel wide. With width 260 and height 100, the square ends at 202, so the strip
				// starts at x 206 and is 260 − 202 − 4 − 1 = 53 pixels wide.
				return new Rectangle(s.Right + Gap, 0, Math.Max(1, ClientSize.Width - s.Right - Gap - 1), ClientSize.Height - 1);
			}
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			Graphics g = e.Graphics;
			g.SmoothingMode = SmoothingMode.AntiAlias;
			// One pen, in ForeColor at OutLineWidth, outlines all three parts and draws their
			// markers.
			using (Pen outline = new Pen(ForeColor, outLineWidth))
			{
				PaintRing(g, outline);
				PaintSquare(g, outline);
				PaintGray(g, outline);
			}
			base.OnPaint(e);
		}

		void PaintRing(Graphics g, Pen outline)
		{
			Rectangle r = RingRect;
			PointF c = new PointF(r.X + r.Width / 2f, r.Y + r.Height / 2f);
			// The radii are fractions of half the ring's width. With width 99 and the defaults 0.5
			// and 1, the band runs from 24.75 to 49.5 pixels.
			float ro = r.Width / 2f * outerHueCircle, ri = r.Width / 2f * innerHueCircle;
			// Hue runs counter-clockwise from 0 at three o'clock, at full saturation and mid brightness
			// (ColorHSB's brightness is the lightness: 1 is white).
			if (ringBitmap == null || ringBitmap.Width != r.Width || ringBitmapInner != ri || ringBitmapOuter != ro)
			{
				// The old bitmap is disposed before it is replaced.
				if (ringBitmap != null) ringBitmap.Dispose();
				ringBitmap = new Bitmap(Math.Max(1, r.Width), Math.Max(1, r.Height));
				for (int y = 0; y < ringBitmap.Height; y++)
					for (int x = 0; x < ringBitmap.Width; x++)
					{
						// Distance is measured from each pixel's centre (x + 0.5) to the ring's
						// centre. Pixels outside the band are skipped, so they stay transparent.
						float dx = x + 0.5f - r.Width / 2f, dy = y + 0.5f - r.Height / 2f;
						float d = (float)Math.Sqrt(dx * dx + dy * dy);
						if (d < ri || d > ro) continue;
						// y is negated because screen y grows downward, so angles grow
						// counter-clockwise. Negative angles are moved into 0..2π, and dividing by
						// 2π gives a hue from 0 to 1. For example, straight up is π/2, which gives
						// hue 0.25.
						double a = Math.Atan2(-dy, dx);
						if (a < 0) a += 2 * Math.PI;
						ringBitmap.SetPixel(x, y, new ColorHSB((float)(a / (2 * Math.PI)), 1, 0.5f, 1).Color);
					}
				ringBitmapInner = ri;
				ringBitmapOuter = ro;
			}
			g.DrawImageUnscaled(ringBitmap, r.X, r.Y);
			g.DrawEllipse(outline, c.X - ro, c.Y - ro, 2 * ro, 2 * ro);
			g.DrawEllipse(outline, c.X - ri, c.Y - ri, 2 * ri, 2 * ri);
			double ang = hueHue * 2 * Math.PI;
			// The hue marker is a radial line across the band at the hueHue angle, with y flipped
			// as in the bitmap.
			g.DrawLine(outline, c.X + (float)Math.Cos(ang) * ri, c.Y - (float)Math.Sin(ang) * ri, c.X + (float)Math.Cos(ang) * ro, c.Y - (float)Math.Sin(ang) * ro);
		}

		void PaintSquare(Graphics g, Pen outline)
		{
			Rectangle r = SquareRect;
			if (r.Width <= 0 || r.Height <= 0) return;
			// The square is rebuilt only when its size or its hue changes, and every other repaint
			// reuses the bitmap.
			if (squareBitmap == null || squareBitmap.Width != r.Width || squareBitmap.Height != r.Height || squareBitmapHue != brHue)
			{
				if (squareBitmap != null) squareBitmap.Dispose();
				squareBitmap = new Bitmap(r.Width, r.Height);
				for (int y = 0; y < r.Height; y++)
					for (int x = 0; x < r.Width; x++)
						squareBitmap.SetPixel(x, y, new ColorHSB(brHue, 1f - (float)y / (r.Height - 1), (float)x / (r.Width - 1), 1).Color);
				squareBitmapHue = brHue;
			}
			g.DrawImageUnscaled(squareBitmap, r.X, r.Y);
			g.DrawRectangle(outline, r);
			// The marker spans the full width and height, so brightness 1 puts it on the right
			// edge line. For example, b 0.5 and s 0.25 in a 99-pixel square at x 103 place it at
			// (152.5, 74.25).
			float mx = r.X + brightness * r.Width, my = r.Y + (1 - saturation) * r.Height;
			g.DrawEllipse(outline, mx - 3, my - 3, 6, 6);
		}

		void PaintGray(Graphics g, Pen outline)
		{
			Rectangle r = GrayRect;
			if (r.Width <= 0 || r.Height <= 0) return;
			// The gradient runs from white at the top to black at the bottom, over a rectangle one
			// pixel taller than the strip.
			using (Brush b = new LinearGradientBrush(new Rectangle(r.X, r.Y, r.Width, r.Height + 1), Color.White, Color.Black, LinearGradientMode.Vertical))
				g.FillRectangle(b, r);
			g.DrawRectangle(outline, r);
			// An empty colour means no grey has been picked yet, so no marker is drawn.
			if (!gray.IsEmpty)
			{
				// Only the red channel is read, because picked greys have R = G = B. R 255 marks
				// the top and 0 the bottom.
				float y = r.Y + (1 - gray.R / 255f) * r.Height;
				g.DrawLine(outline, r.X, y, r.Right, y);
			}
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			if (e.Button == MouseButtons.Left)
			{
				Rectangle ring = RingRect;
				float dx = e.X - (ring.X + ring.Width / 2f), dy = e.Y - (ring.Y + ring.Height / 2f);
				float dist = (float)Math.Sqrt(dx * dx + dy * dy);
				// The ring band is tested first, by distance from its centre, then the square and
				// the strip by their rectangles. A press outside all three leaves no part active.
				if (dist <= ring.Width / 2f * outerHueCircle && dist >= ring.Width / 2f * innerHueCircle) dragPart = 1;
				else if (SquareRect.Contains(e.Location)) dragPart = 2;
				else if (GrayRect.Contains(e.Location)) dragPart = 3;
				// The press itself already moves the value, before any drag.
				Track(e.Location);
			}
			base.OnMouseDown(e);
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			if (dragPart != 0) Track(e.Location);
			base.OnMouseMove(e);
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			// Releasing any button ends the drag.
			dragPart = 0;
			base.OnMouseUp(e);
		}

		void Track(Point p)
		{
			switch (dragPart)
			{
				case 1:
					Rectangle ring = RingRect;
					// This uses the same angle rule as the ring drawing, so once a ring drag has
					// started, the hue follows the pointer even outside the band.
					double a = Math.Atan2(-(p.Y - (ring.Y + ring.Height / 2f)), p.X - (ring.X + ring.Width / 2f));
					if (a < 0) a += 2 * Math.PI;
					SetHueHue((float)(a / (2 * Math.PI)));
					if (HueHueChanged != null) HueHueChanged(this, EventArgs.Empty);
					break;
				case 2:
					Rectangle sq = SquareRect;
					// Both values are clamped to 0..1, so dragging past the square pins them at
					// its edge. x maps to brightness, and y, inverted, maps to saturation.
					SetBS(Clamp01((float)(p.X - sq.X) / sq.Width), Clamp01(1f - (float)(p.Y - sq.Y) / sq.Height));
					if (BSChanged != null) BSChanged(this, EventArgs.Empty);
					break;
				case 3:
					Rectangle gr = GrayRect;
					// The strip's height maps onto 0..255, with white at the top. For example, on
					// a 100-pixel strip, a point 25 pixels down gives round(0.75 × 255) = 191.
					int v = (int)Math.Round(Clamp01(1f - (float)(p.Y - gr.Y) / gr.Height) * 255);
					Gray = Color.FromArgb(v, v, v);
					if (GrayChanged != null) GrayChanged(this, EventArgs.Empty);
					break;
			}
		}

		static float Clamp01(float v) { return v < 0 ? 0 : (v > 1 ? 1 : v); }

		/// <summary>
		/// Disposes both cached bitmaps along with the control.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && squareBitmap != null) squareBitmap.Dispose();
			if (disposing && ringBitmap != null) ringBitmap.Dispose();
			base.Dispose(disposing);
		}
	}
}
