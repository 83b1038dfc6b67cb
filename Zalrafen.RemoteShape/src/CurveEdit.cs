/*
 * Draws a curve from a Zalrafen.Kernel.Tools.Curve inside a framed view and lets the user drag its
 * four control points with the left mouse button. OnPaint samples the curve at Tesselation+1
 * positions and joins them with lines. It also draws tangent lines from point 0 to 1 and from 2 to
 * 3, with a square handle at each point. OnMouseMove hit-tests the handle positions in scaledPts
 * to set overPoint, OnMouseDown turns that into dragPoint, further moves update the curve, and
 * OnMouseUp ends the drag. Each drag step and each Curve assignment raises PointChanged.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;

namespace Zalrafen.RemoteShape
{
	internal class CurveEdit : System.Windows.Forms.Control
	{
		#region Public Events

		private EventHandler	PointChangedEvent;
		public event EventHandler	PointChanged
		{
			add		{ PointChangedEvent += value; }
			remove	{ PointChangedEvent -= value; }
		}
			
		#endregion

		#region Public Properties

		[Category("Appearance")]
		public Color FrameColor
		{
			get { return this.frameColor; }
			set
			{
				this.frameColor = value;
				this.Invalidate();
			}
		}

		[Category("Appearance")]
		public Color CurveColor
		{
			get { return this.curveColor; }
			set
			{
				this.curveColor = value;
				this.Invalidate();
			}
		}

		[Category("Appearance")]
		public Color HandleColor
		{
			get { return this.handleColor; }
			set
			{
				this.handleColor = value;
				this.Invalidate();
			}
		}

		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public Zalrafen.Kernel.Tools.Curve Curve
		{
			get { return this.curve; }
			// Raises PointChanged on every assignment; null is accepted, and painting and drag
			// start then skip the curve.
			set { this.curve = value; OnPointChanged(); this.Invalidate(); }
		}
			
		public int Tesselation
		{
			get { return this.tesselation; }
			set
			{
				// Clamps to 1..100, e.g. 0 becomes 1 and 250 becomes 100; the lower bound keeps i
				// / tesselation in OnPaint from dividing by zero.
				if(value < 1)
					value = 1;
				else if(value > 100)
					value = 100;
				tesselation = value;
				this.Invalidate();
			}
		}
		#endregion

		#region Private props & fields
		
		private Color		frameColor = Color.Gray;
		private Color		curveColor = Color.Blue;
		private Color		handleColor = Color.Black;

		private Zalrafen.Kernel.Tools.Curve curve;
		private System.Drawing.PointF[] scaledPts;

		private int			tesselation = 2;
		/// <summary>
		/// Index 0..3 of the handle under the cursor, or -1; dragPoint is likewise -1 whenever no
		/// drag is active.
		/// </summary>
		private int			overPoint = -1;
		private int			dragPoint = -1;
		/// <summary>
		/// Each move computes its offset from these saved values rather than from the previous
		/// move.
		/// </summary>
		private System.Drawing.PointF dragStart;
		private System.Drawing.PointF dragOriginal;

		#endregion

		#region Constructor, Interaction & Paint
		
		public CurveEdit() : base()
		{
			this.SetStyle(System.Windows.Forms.ControlStyles.ResizeRedraw, true);
			this.SetStyle(System.Windows.Forms.ControlStyles.UserPaint, true);
			this.SetStyle(System.Windows.Forms.ControlStyles.OptimizedDoubleBuffer, true);

			this.curve = new Zalrafen.Kernel.Tools.Curve();
			this.scaledPts = new System.Drawing.PointF[4];
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			if(this.dragPoint < 0)
			{
				// Not Currently Dragging
				int newOverPoint = -1;
				for(int i = 0; i < 4; ++i)
				{
					// Check Collision
					RectangleF r = new RectangleF(this.scaledPts[i], SizeF.Empty);
					// A zero-size rectangle inflated by 3 is a 6x6 box centred on the handle, the
					// same size as the drawn handle; the break makes the lowest index win where
					// handles overlap.
					r.Inflate(3, 3);
					if(r.Contains(e.X, e.Y))
					{
						newOverPoint = i;
						break;
					}
				}
				if(newOverPoint != this.overPoint)
				{
					this.overPoint = newOverPoint;
					this.Invalidate();
				}
			}
			else
			{
				// Currently dragging
				Rectangle vr = ViewRectangle;
				// Pixel offsets divided by the view size give curve units, and Y is subtracted
				// because screen Y grows downward: in a 200x100 view, 50 px right and 20 px down
				// move the point +0.25 in X and -0.2 in Y.
				float dx = ((float) (e.X - this.dragStart.X)) / (float) vr.Width;
				float dy = ((float) (e.Y - this.dragStart.Y)) / (float) vr.Height;
				this.curve.SetPoint(this.dragPoint, this.dragOriginal.X + dx, this.dragOriginal.Y - dy);
				this.OnPointChanged();
				this.Invalidate();
			}
			base.OnMouseMove (e);
		}

		private void OnPointChanged()
		{
			if(this.PointChangedEvent != null)
				this.PointChangedEvent(this, EventArgs.Empty);
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			// Check if we should drag a point
			if(e.Button == MouseButtons.Left)
			{
				if(this.curve != null)
				{
					if(this.overPoint >= 0)
					{
						// Init the drag process
						this.dragPoint = this.overPoint;
						this.dragStart = new PointF(e.X, e.Y);
						this.dragOriginal = this.curve.GetPoint(this.dragPoint);
					}
				}
			}
			base.OnMouseDown (e);
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			if(e.Button == MouseButtons.Left)
			{
				if(this.curve != null)
				{
					if(this.dragPoint >= 0)
					{
						// overPoint is kept, so the handle stays highlighted until the next move
						// re-tests it.
						this.dragPoint = -1;
					}
				}
			}
			base.OnMouseUp (e);
		}

		private Rectangle ViewRectangle
		{
			get
			{
				Rectangle r = this.ClientRectangle;
				// The one-pixel shrink keeps DrawRectangle's right and bottom edge inside the
				// client area, and the 3-pixel inset leaves room for half a handle at the frame. A
				// 100x80 client gives (3, 3, 93, 73).
				r.Width -= 1;
				r.Height -= 1;
				r.Inflate(-3, -3);
				return r;
			}
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			Pen penBlack = new Pen(this.ForeColor);
			Brush brushBlack = new SolidBrush(this.ForeColor);
			Pen penFrame = new Pen(this.frameColor);
			Pen penCurve = new Pen(this.curveColor, 1.5f);
			Brush brushCurve = new SolidBrush(this.curveColor);
			Brush brushHandle = new SolidBrush(this.handleColor);

			Rectangle view = this.ViewRectangle;

			// Draw Frame
			e.Graphics.DrawRectangle(penFrame, view);

			if(this.curve != null)
			{
				// Precalc the scaled points
				this.curve.GetScaledPoints(this.scaledPts, view.X, view.Y, view.Width, view.Height);

				e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;

				// Draw the Curve
				PointF lastPoint = PointF.Empty;
				for(int i = 0; i <= this.tesselation; ++i)
				{
					double dX = ((double) i) / ((double) this.tesselation);
					double dY = curve.GetValueAt(dX);

					// Calc the Scale Point
					PointF p = curve.Scale((float) dX, (float) dY, view.X, view.Y, view.Width, view.Height);

					// Fill the rect of the point
					RectangleF r = new RectangleF(p, SizeF.Empty);
					r.Inflate(1.5f, 1.5f);
					e.Graphics.FillRectangle(brushCurve, r);

					if(i > 0)
					{
						// Draw the Line to the last
						e.Graphics.DrawLine(penCurve, lastPoint, p);
					}

					lastPoint = p;
				}
			
				// Draw the Tangent Lines
				e.Graphics.DrawLine(penBlack, scaledPts[0], scaledPts[1]);
				e.Graphics.DrawLine(penBlack, scaledPts[2], scaledPts[3]);

				//Draw the Control Points
				for(int i = 0; i < 4; ++i)
				{
					RectangleF r = new RectangleF(scaledPts[i], SizeF.Empty);
					r.Inflate(3,3);
					// The hovered handle uses HandleColor, the rest ForeColor.
					e.Graphics.FillRectangle((i == this.overPoint) ? brushHandle : brushBlack, r);
				}

				// Restore
				e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.Default;
			}

			base.OnPaint(e);
		}

		#endregion
	}
}
