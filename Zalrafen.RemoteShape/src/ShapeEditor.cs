/*
 * Windows Forms control that shows a grid of control points in a unit shape space, draws the
 * tensor-product Bezier surface they define, and lets the user select, drag, scale, rotate and
 * nudge those points. A shape coordinate maps to client pixels as coordinate times zoom plus
 * panPosition, and ToShape maps back. Mouse and key handlers write new points through the
 * ShapeData indexer and call Recalc, which rebuilds the patch lines in CreatePatch and repaints.
 * OnPaint records each control point's pixel rectangle in designPoints and resets EditArea, so hit
 * testing and pan clamping both depend on the most recent paint.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.ComponentModel;

namespace Zalrafen.RemoteShape
{
	public class ShapeEditor : System.Windows.Forms.UserControl, ISupportInitialize
	{
		#region Events

		/// <summary>
		/// Raised when a drag, scale or rotation begins, after the point snapshot is taken, and at
		/// the start of each burst of arrow-key nudges; EndModify follows on mouse release for
		/// drags and scales.
		/// </summary>
		public event EventHandler BeginModify;
		public event EventHandler EndModify;
		/// <summary>
		/// Raised by CreatePatch after a geometry edit or ShapeData assignment, but not when the
		/// patch is only re-projected for a new zoom.
		/// </summary>
		public event EventHandler PatchCreated;
		/// <summary>
		/// Raised on a right-button press while the pointer is over a soft-edge band; OverSoftEdge
		/// then tells which band.
		/// </summary>
		public event MouseEventHandler EdgeContext;

		#endregion

		#region Public properties

		[
		Browsable(false),
		DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)
		]
		public virtual Point PanPosition
		{
			get { return panPosition; }
			// No clamping happens here; AdjustPanPosition is the clamped route and calls this
			// setter only when its result differs, so the repaint and PanPositionChanged happen
			// once per real change.
			set
			{
				if(panPosition != value)
				{
					panPosition = value;
					Invalidate ();
			
					if(PanPositionChanged != null) PanPositionChanged(this, EventArgs.Empty);
				}
			}
		}

		/// <summary>
		/// Client-pixel position of the shape-space origin; OnPaint translates by it and every
		/// pointer conversion subtracts it.
		/// </summary>
		Point panPosition = new Point(0,0);

		public event EventHandler PanPositionChanged;

		[
		Browsable(false),
		DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)
		]
		public bool ErrorStatus
		{
			// Write-only; when true, OnPaint draws a red notice at a fixed client position before
			// applying the pan transform, so panning does not move it.
			set
			{
				errorStatus = value;
				Invalidate();
			}
		}


		public bool ViewControlGrid
		{
			get { return viewControlGrid; }
			set 
			{ 
				viewControlGrid = value;
				Invalidate();
			}
		}
		bool viewControlGrid = true;

		/// <summary>
		/// With this off, points are painted one pixel wide, yet their rectangles are still
		/// hit-tested with padSize padding, so they stay selectable.
		/// </summary>
		public bool ViewControlPoints
		{
			get { return viewControlPoints; }
			set 
			{ 
				viewControlPoints = value;
				Invalidate();
			}
		}
		bool viewControlPoints = true;

		public bool ViewShapeGrid
		{
			get { return viewShapeGrid; }
			set 
			{ 
				viewShapeGrid = value;
				Invalidate();
			}
		}
		bool viewShapeGrid = true;

		public ShapeData ShapeData
		{
			get { return shapeData; }
			// A new DesignPoint array replaces the old one, so all selection and hover state is
			// dropped; its rectangles and positions stay empty until the next paint fills them.
			// Null clears the array and CreatePatch returns at once.
			set
			{
				shapeData = value;
				designPoints = shapeData != null ? new DesignPoint[shapeData.ControlPointsX, shapeData.ControlPointsY] : null;
				CreatePatch(false);
				Invalidate();
			}
		}

		#endregion

		#region Private vars

		bool errorStatus = false;
		bool panning = false;

		ShapeData shapeData;

		protected bool Panning
		{
			get { return panning; }
		}

		/// <summary>
		/// Pixel bounds of the painted control points relative to the shape origin; OnPaint
		/// reassigns it on each paint. Setting it re-syncs the scroll bars and then re-clamps the
		/// pan.
		/// </summary>
		protected Rectangle EditArea
		{
			get { return editArea; }
			set
			{
				editArea = value;
				SetScrollBars(editArea, ClientRectangle.Size);
				AdjustPanPosition(panPosition, editArea, ClientRectangle);
			}
		}
		Rectangle editArea = Rectangle.Empty;

		#endregion

		#region Defaults

		/// <summary>
		/// InitScrollBars must run before EditArea is assigned, because the setter passes hScroll
		/// and vScroll to SetScrollInfo and those need cbSize filled in. The 2000 by 2000 area only
		/// holds until the first paint with shape data replaces it.
		/// </summary>
		public ShapeEditor()
		{
			SetStyle(ControlStyles.AllPaintingInWmPaint, true);
			SetStyle(ControlStyles.UserPaint, true);
			SetStyle(ControlStyles.DoubleBuffer, true);

			InitScrollBars();
			EditArea = new System.Drawing.Rectangle(0,0,2000,2000);
		}

		protected override void Dispose (bool disposing)
		{
			base.Dispose(disposing);
		}

		#endregion

		#region Paning

		/// <summary>
		/// Margin in pixels that the scroll range and pan clamping leave around the edit area.
		/// </summary>
		int padding = 50;

		public int ScrollPadding
		{
			get { return padding; }
			// Negative values become 0. Reassigning EditArea to itself reruns SetScrollBars so the
			// bar range picks up the new margin.
			set 
			{ 
				if(value < 0) value = 0;

				padding = value;
				AdjustPanPosition(panPosition, editArea, ClientRectangle);
				EditArea = editArea;
			}
		}

		/// <summary>
		/// Pixels moved per page request in the scroll handlers; ScrollArrow below is the per-line
		/// step. Both setters keep the value at least 1.
		/// </summary>
		int scrollPage = 40;

		public int ScrollPage
		{
			get { return scrollPage; }
			set 
			{ 
				if(value < 1) value = 1;
				scrollPage = value;
			}
		}

		int scrollArrow = 10;

		public int ScrollArrow
		{
			get { return scrollArrow; }
			set 
			{ 
				if(value < 1) value = 1;
				scrollArrow = value;
			}
		}


		/// <summary>
		/// Style bits that CreateParams adds so the native window is created with both scroll bars.
		/// </summary>
		const int WS_VSCROLL	= 0x00200000;
		const int WS_HSCROLL		= 0x00100000;

		[DllImport ("User32")]
		static extern bool SetScrollInfo (
			IntPtr hWnd, 
			int fnBar, 
			ref SCROLLINFO info, 
			bool redraw);
  
		/// <summary>
		/// Field order and int sizes follow the Win32 SCROLLINFO layout so it can be passed by
		/// reference to SetScrollInfo; cbSize must hold the marshalled size.
		/// </summary>
		[StructLayout (LayoutKind.Sequential)]
			struct SCROLLINFO
		{
			public int cbSize;
			public int fMask;
			public int nMin;
			public int nMax;
			public int nPage;
			public int nPos;
			public int nTrackPos;
		};

		const int SIF_RANGE  = 0x0001;
		const int SIF_PAGE   = 0x0002;
		const int SIF_POS     = 0x0004;
		const int SIF_DISABLENOSCROLL  = 0x0008;
		const int SIF_TRACKPOS   = 0x0010;
		/// <summary>
		/// Range, page, position and track position together, so each update sends every value at
		/// once.
		/// </summary>
		const int SIF_ALL    = (SIF_RANGE | SIF_PAGE | SIF_POS | SIF_TRACKPOS);

		const int SB_HORZ = 0;
		const int SB_VERT = 1;
		const int SB_CTL  = 2;
		const int SB_BOTH  = 3;

		/// <summary>
		/// Reused on every SetScrollBars call; only cbSize is set once, in InitScrollBars.
		/// </summary>
		SCROLLINFO hScroll;
		SCROLLINFO vScroll;

		// The window's own scroll bars are Win32's; where User32 is missing (Mono on Linux) the
		// view is panned with the mouse alone.
		static readonly bool win32ScrollBars = Environment.OSVersion.Platform == PlatformID.Win32NT;

		void InitScrollBars ()
		{
			hScroll = new SCROLLINFO ();
			vScroll = new SCROLLINFO ();
			hScroll.cbSize = Marshal.SizeOf (hScroll);
			vScroll.cbSize = Marshal.SizeOf (vScroll);
			SetScrollBars(Rectangle.Empty, ClientRectangle.Size);
		}

		/// <summary>
		/// Adds both scroll-bar styles to whatever the base control requests.
		/// </summary>
		protected override CreateParams CreateParams
		{
			get
			{
				CreateParams cp = base.CreateParams;
				cp.Style |= WS_VSCROLL;
				cp.Style |= WS_HSCROLL;
				return cp;
			}
		}

		/// <summary>
		/// Feeds the padded area and current pan to both native bars. Example: area
		/// (0,0,2000,2000), padding 50, pan X -100, client width 800 gives nMin 0, nMax 0 + 2050 -
		/// 1 + 50 = 2099, nPos 100 + 50 = 150 and nPage 800. On non-Win32 platforms the structs are
		/// still filled but nothing is sent.
		/// </summary>
		void SetScrollBars (Rectangle tree, Size view)
		{
			tree.Width  += padding;
			tree.Height += padding;

			hScroll.fMask = SIF_ALL;
			hScroll.nMin  = tree.Left;
			hScroll.nMax  = tree.Right - 1 + padding;
			// Position is the negated pan plus padding; the position cases in WmHScroll and
			// WmVScroll invert exactly this.
			hScroll.nPos  = -panPosition.X +  padding;
			hScroll.nPage = view.Width;
			if (win32ScrollBars) SetScrollInfo (Handle, SB_HORZ, ref hScroll, true);

			vScroll.fMask = SIF_ALL;
			vScroll.nMin  = tree.Top;
			vScroll.nMax  = tree.Bottom - 1 + padding;
			vScroll.nPos  = -panPosition.Y + padding;
			vScroll.nPage = view.Height;
			if (win32ScrollBars) SetScrollInfo (Handle, SB_VERT, ref vScroll, true);

		}

		/// <summary>
		/// Moves the view horizontally for a message whose LParam is zero and returns early
		/// otherwise. The low word of WParam picks the request and the high word carries an
		/// absolute position; the new pan always goes through AdjustPanPosition.
		/// </summary>
		void WmHScroll(ref Message m)
		{
			if(m.LParam != System.IntPtr.Zero) return;
			
			int hiWord = ((int)m.WParam)>>16;
			int loWord = ((int)m.WParam) & 0xFFFF;
			
			Point pos = panPosition;

			switch(loWord)
			{
				// Codes 0 to 3 step the pan by ScrollArrow or ScrollPage; 4 and 5 set it from the
				// high word as padding minus position. Any other code leaves pos unchanged, though
				// the clamp may still move it.
				case 0:
					pos.X += scrollArrow;
					break;
				case 1:
					pos.X -= scrollArrow;
					break;
				case 2:
					pos.X += scrollPage;
					break;
				case 3:
					pos.X -= scrollPage;
					break;
				case 4:
				case 5:
					pos.X = -hiWord + padding;
					break;
			}
			AdjustPanPosition(pos, editArea, ClientRectangle);
		}
		/// <summary>
		/// Same as WmHScroll, acting on the Y axis.
		/// </summary>
		void WmVScroll(ref Message m)
		{
			if(m.LParam != System.IntPtr.Zero) return;
			
			int hiWord = ((int)m.WParam)>>16;
			int loWord = ((int)m.WParam) & 0xFFFF;
			
			Point pos = panPosition;

			switch(loWord)
			{
				case 0:
					pos.Y += scrollArrow;
					break;
				case 1:
					pos.Y -= scrollArrow;
					break;
				case 2:
					pos.Y += scrollPage;
					break;
				case 3:
					pos.Y -= scrollPage;
					break;
				case 4:
				case 5:
					pos.Y = -hiWord + padding;
					break;
			}
			AdjustPanPosition(pos, editArea, ClientRectangle);
		}

		/// <summary>
		/// Lets derived controls clamp a proposed pan against the current edit area and client
		/// rectangle.
		/// </summary>
		protected void AdjustPanPosition(Point pos)
		{
			AdjustPanPosition(pos, editArea, ClientRectangle);
		}

		/// <summary>
		/// Clamps pos against the padded area. When the area fits, it must lie inside the view with
		/// its left edge at least padding in; when larger, no gap may open on the right and the
		/// left edge may not come further in than padding. Example with area (0,0,2000,2000) and
		/// padding 50: width 2050, so an 800-pixel view allows X from -1250 to 50, and a 3000-pixel
		/// view allows X from 50 to 950.
		/// </summary>
		void AdjustPanPosition(Point pos, Rectangle area, Rectangle view)
		{
			area.Width += padding;
			area.Height += padding;

			if(view.Width > area.Width)
			{
				if(pos.X + area.Right > view.Width) pos.X = view.Width - area.Right;
				if(pos.X < padding - area.Left ) pos.X = padding - area.Left;
			}
			else
			{
				if(pos.X + area.Right < view.Width) pos.X = view.Width - area.Right;
				if(pos.X > padding - area.Left ) pos.X = padding - area.Left;
			}						
			if(view.Height > area.Height)
			{
				if(pos.Y + area.Bottom > view.Height) pos.Y = view.Height - area.Bottom;
				if(pos.Y < padding - area.Top ) pos.Y = padding - area.Top;
			}
			else
			{
				if(pos.Y + area.Bottom < view.Height) pos.Y = view.Height - area.Bottom;
				if(pos.Y > padding - area.Top ) pos.Y = padding - area.Top;
			}

			
			// Going through the property only on a real change avoids redundant repaints and
			// PanPositionChanged events.
			if(pos != panPosition) PanPosition = pos;
		}

		/// <summary>
		/// Messages 0x117 and 0x116 go to the vertical and horizontal handlers first; base.WndProc
		/// still receives every message afterwards.
		/// </summary>
		protected override void WndProc(ref Message m)
		{
			switch(m.Msg)
			{
				case 0x117://277:
					WmVScroll(ref m);
					break;
				case 0x116://276:
					WmHScroll(ref m);
					break;
			}
			base.WndProc(ref m);
		}

		#endregion

		#region Size

		/// <summary>
		/// Re-clamps the pan to the new client size before repainting; the scroll bar page size is
		/// refreshed when EditArea is next assigned, which a paint with shape data does.
		/// </summary>
		protected override void OnResize(EventArgs e)
		{
			AdjustPanPosition(panPosition, editArea, ClientRectangle);			
			Invalidate();
			base.OnResize (e);
		}

		#endregion

		#region Zooming

		/// <summary>
		/// Pixels per shape unit. It starts at 250 and the mouse wheel multiplies or divides it by
		/// 1.25, with a floor of 50 and no ceiling; every pixel-to-shape conversion divides by it.
		/// </summary>
		float zoom = 250.0f;

		/// <summary>
		/// Zooms about the pointer: the shape point under the cursor is found before the zoom
		/// change, then the pan is chosen so that point lands back under the cursor. Example:
		/// pointer (550,300), pan (50,50), zoom 250 gives shape point (2,1); zooming out to 200
		/// puts it at (400,200) from the origin, so the pan becomes (150,100). Only the sign of
		/// Delta matters, one step per event.
		/// </summary>
		protected override void OnMouseWheel(MouseEventArgs e)
		{
			PointF oldpos = ToShape(e.X,e.Y);
			float delta = ((float)e.Delta/120);

			if(delta > 0) zoom *= 1.25f;
			else zoom /= 1.25f;

			if(zoom <= 50) zoom = 50;

			Point newpos = ToPoint(new PointF( (oldpos.X * zoom), (oldpos.Y * zoom)));
			// Set through the property, so this pan is not clamped to the edit area.
			PanPosition = new Point(e.X - newpos.X, e.Y - newpos.Y);

			// Re-projects the patch at the new zoom without raising PatchCreated, since the
			// geometry is unchanged.
			Recalc(true);

			base.OnMouseWheel (e);
		}

		/// <summary>
		/// Rebuilds the patch lines and repaints; pass true when only the view scale changed so
		/// PatchCreated is not raised.
		/// </summary>
		public void Recalc(bool justZoomed)
		{
			CreatePatch(justZoomed);
			Invalidate();
		}

		#endregion

		#region Mouse

		bool leftDown = false;
		/// <summary>
		/// Press position in client pixels, not pan-relative; drag offsets are measured from it.
		/// mouseMove is the latest pointer position during a box selection.
		/// </summary>
		Point mouseDown;
		Point mouseMove;

		/// <summary>
		/// At most one of dragging, scaling and boxSel is set per press; the first movement after a
		/// left press picks which, and OnMouseUp clears all three.
		/// </summary>
		bool dragging = false;
		bool scaling = false;

		bool mouseOver = false;
		
		/// <summary>
		/// Hit flags for the selection frame: edges combine into corners, while Rotate replaces any
		/// edge flags when the pointer is on the handle.
		/// </summary>
		[Flags]
		enum ScalingEdge
		{
			None = 0,
			
			L = 1,
			R = 2,
			T = 4,
			B = 8,
			
			Rotate	= 16,

			TL = L|T,
			TR = R|T,
			BL = L|B,
			BR = R|B
		}

		ScalingEdge scalingEdge = ShapeEditor.ScalingEdge.None;

		bool boxSel = false;

		/// <summary>
		/// Bounding box of the selected points in shape units at the start of a scale or rotation.
		/// </summary>
		PointF scaleTL;
		PointF scaleBR;
		PointF rotationCenter;

		/// <summary>
		/// Snapshot of every control point taken when a drag or scale starts; each move recomputes
		/// the selected points from it rather than from their current values, so repeated moves do
		/// not accumulate.
		/// </summary>
		PointF[,] dragSource;
	
		/// <summary>
		/// Takes focus so arrow keys reach ProcessCmdKey. A left press only records state; whether
		/// it becomes a click, drag, scale or box selection is decided in OnMouseMove and
		/// OnMouseUp.
		/// </summary>
		protected override void OnMouseDown(MouseEventArgs e)
		{		
			Focus();

			DoStartPan(e);

			if(e.Button == MouseButtons.Left)
			{
				leftDown = true;
				mouseDown = new Point(e.X, e.Y);				
			}
			else if(e.Button == MouseButtons.Right && shapeData != null)
			{
				// Runs the move handler first so overSoft reflects the pointer at the moment of
				// the right press before deciding to raise EdgeContext.
				OnMouseMove(e);
				if(overSoft>0 && EdgeContext != null) EdgeContext(this, e);
			}

			base.OnMouseDown(e);
		}

		/// <summary>
		/// True when pos is within tol of the line at, and pos2 lies within tol of the span from
		/// min to max; used to hit a frame edge with a small tolerance.
		/// </summary>
		static bool Inside(int pos, int at, int tol, int pos2, int min, int max)
		{
			return pos >= at-tol && pos <= at+tol && pos2 >= min-tol && pos2 <= max+tol;
		}

		/// <summary>
		/// While the left button is down, the first movement fixes the mode and later movements
		/// apply it; with no left button it only updates hover state.
		/// </summary>
		protected override void OnMouseMove(MouseEventArgs e)
		{			
			DoPan(e);

			ToShape(e.X, e.Y);
			if(leftDown)
			{				
				if(!boxSel && !dragging && !scaling)
				{
					// Any nonzero pixel movement from the press point counts; a press and release
					// at the same pixel stays a click.
					if(mouseDown.X - e.X != 0 || mouseDown.Y - e.Y != 0)
					{			
						// scalingEdge was set by DoMouseOver before the press, since hover
						// tracking stops while the left button is held; handles only exist with
						// two or more points selected.
						if(scalingEdge != ScalingEdge.None && selectionCount >= 2)
						{
							scaling = true;
							dragSource = shapeData.CloneData();

							// Setup center of rotation, and cornerpoints
							scaleTL = new PointF(float.MaxValue, float.MaxValue);
							scaleBR = new PointF(float.MinValue, float.MinValue);
							for(int y=0; y<shapeData.ControlPointsY; y++)
								for(int x=0; x<shapeData.ControlPointsX; x++)
									if(designPoints[x,y].SEL)
									{
										PointF pf = dragSource[x,y];
										if(pf.X < scaleTL.X) scaleTL.X = pf.X;
										if(pf.Y < scaleTL.Y) scaleTL.Y = pf.Y;
										if(pf.X > scaleBR.X) scaleBR.X = pf.X;
										if(pf.Y > scaleBR.Y) scaleBR.Y = pf.Y;
									}

							// Midpoint of the selection's bounding box; rotation turns points
							// around it.
							rotationCenter = new PointF(
								(scaleBR.X-scaleTL.X)/2 + scaleTL.X,
								(scaleBR.Y-scaleTL.Y)/2 + scaleTL.Y);
							
							if(BeginModify != null) BeginModify(this, EventArgs.Empty);
						}
						else if(mouseOver)
						{
							dragging = true;

							Point p = new Point(mouseDown.X-panPosition.X, mouseDown.Y-panPosition.Y);

							// Pressing an unselected point without Shift starts a new selection;
							// pressing an already selected point keeps the group so the whole
							// selection moves.
							if(!IsSelected(p) && (ModifierKeys & Keys.Shift) == 0) UnselectAll();
							Select(p);

							dragSource = shapeData.CloneData();
							if(BeginModify != null) BeginModify(this, EventArgs.Empty);
						}
						else boxSel = true;
					}
				}

				if(boxSel)
				{
					mouseMove = new Point(e.X, e.Y);
					Invalidate();
				}

				if(dragging)
				{
					// The pixel offset is converted to shape units and added to the snapshot.
					// Example: at zoom 250 a 25-pixel move right gives dx 0.1.
					float dx = (e.X - mouseDown.X) / zoom;
					float dy = (e.Y - mouseDown.Y) / zoom;

					LockAxis(ref dx, ref dy);

					for(int y=0; y<shapeData.ControlPointsY; y++)
						for(int x=0; x<shapeData.ControlPointsX; x++)
							if(designPoints[x,y].SEL)
								shapeData[x,y] = new PointF(
										dragSource[x,y].X + dx, 
										dragSource[x,y].Y + dy);

					Recalc(false);
				}
				
				if(scaling)
				{
					if(scalingEdge == ScalingEdge.Rotate)
					{
						// The angle in radians is the horizontal pixel offset divided by zoom, so
						// at zoom 250 a 250-pixel drag turns the selection one radian; vertical
						// movement is ignored.
						float dx = (e.X - mouseDown.X) / zoom;

						float ang = dx;
						float angleSin = (float)System.Math.Sin(ang);
						float angleCos = (float)System.Math.Cos(ang);

						for(int y=0; y<shapeData.ControlPointsY; y++)
							for(int x=0; x<shapeData.ControlPointsX; x++)
								if(designPoints[x,y].SEL)
								{
									PointF co = dragSource[x, y];

									co.X -= rotationCenter.X;
									co.Y -= rotationCenter.Y;

									// In screen coordinates, where Y grows downward, a positive
									// angle takes relative point (1,0) to (cos, -sin), so dragging
									// right turns the selection counter-clockwise on screen.
									PointF ro = new PointF(
										co.X * angleCos + co.Y * angleSin,
										-co.X * angleSin + co.Y * angleCos);

									ro.X += rotationCenter.X;
									ro.Y += rotationCenter.Y;

									shapeData[x,y] = ro;
								}

					}
					else
					{
						float dx = (e.X - mouseDown.X) / zoom;
						float dy = (e.Y - mouseDown.Y) / zoom;

						LockAxis(ref dx, ref dy);

						// Size of the selection box in shape units; zero along an axis turns
						// scaling off for that axis in the branches below.
						float diffw = scaleBR.X - scaleTL.X;
						float diffh = scaleBR.Y - scaleTL.Y;

						// Default to no scaling
						//
						// When scaling one edge
						// Scale from opposite edge
						
						// When scaling two edges
						// Scale from opposite corner

						float posw;
						// Dragging the left edge scales about the right edge. Example: width 0.4
						// and a drag 0.1 to the left (dx -0.1) gives factor 1 - (-0.1 / 0.4) =
						// 1.25. The factor is clamped at 0, so dragging past the opposite edge
						// collapses the selection instead of mirroring it.
						if((scalingEdge & ScalingEdge.L) == ScalingEdge.L && diffw > 0)
						{
							dx = Math.Max(0, 1 - dx / diffw);
							posw = scaleBR.X;
						}
						else if((scalingEdge & ScalingEdge.R) == ScalingEdge.R && diffw > 0)
						{
							dx = Math.Max(0, 1 + dx / diffw);
							posw = scaleTL.X;
						}
						else
						{
							// No active edge on this axis: factor 1 about 0 leaves the coordinate
							// unchanged.
							dx = 1f;
							posw = 0;
						}						

						float posh;
						if((scalingEdge & ScalingEdge.T) == ScalingEdge.T && diffh > 0)
						{
							dy = Math.Max(0, 1 - dy / diffh);
							posh = scaleBR.Y;
						}
						else if((scalingEdge & ScalingEdge.B) == ScalingEdge.B && diffh > 0)
						{
							dy = Math.Max(0, 1 + dy / diffh);
							posh = scaleTL.Y;
						}
						else
						{
							dy = 1f;
							posh = 0;
						}

						for(int y=0; y<shapeData.ControlPointsY; y++)
						{
							for(int x=0; x<shapeData.ControlPointsX; x++)
							{
								if(designPoints[x,y].SEL)
								{
									// For single edges both corner weights stay 0, so the point
									// takes the plain scaled position. For corner drags each
									// weight runs from 1 on the anchor side to 0 on the dragged
									// side, blending original and scaled positions: dragging BR on
									// a 0..1 box with X factor 2 keeps a top-row point at X 1 and
									// moves a bottom-row point to X 2, so the stretch tapers.
									PointF d = dragSource[x,y];
									float cornerScaleY = 0;
									float cornerScaleX = 0;
									if(scalingEdge == ScalingEdge.BR)
									{
										cornerScaleY = 1f - (d.Y-posh) / diffh;
										cornerScaleX = 1f - (d.X-posw) / diffw;
									}
									else if(scalingEdge == ScalingEdge.TL)
									{
										cornerScaleY = 1f + (d.Y-posh) / diffh;
										cornerScaleX = 1f + (d.X-posw) / diffw;
									}
									else if(scalingEdge == ScalingEdge.TR)
									{
										cornerScaleY = 1f + (d.Y-posh) / diffh;
										cornerScaleX = 1f - (d.X-posw) / diffw;
									}
									else if(scalingEdge == ScalingEdge.BL)
									{
										cornerScaleY = 1f - (d.Y-posh) / diffh;
										cornerScaleX = 1f + (d.X-posw) / diffw;
									}

									// Scaled position about the anchor: the distance from posw or
									// posh times the factor.
									float nx = (d.X-posw) * dx + posw;
									float ny = (d.Y-posh) * dy + posh;

									d.X = (d.X - nx) * cornerScaleY + nx;
									d.Y = (d.Y - ny) * cornerScaleX + ny;

									shapeData[x,y] = d;
								}
							}
						}
					}

					// Rebuilds the patch and raises PatchCreated on every move of a scale or
					// rotation.
					Recalc(false);
				}
			}
			else
			{
				DoMouseOver(e);
			}

			base.OnMouseMove(e);
		}

		/// <summary>
		/// Only Control alone locks an axis, since ModifierKeys must equal Control exactly; the
		/// smaller component is zeroed, and on a tie X is zeroed.
		/// </summary>
		void LockAxis(ref float x, ref float y)
		{
			if(ModifierKeys == Keys.Control)
			{
				if(Math.Abs(x) > Math.Abs(y)) y = 0;
				else x = 0;
			}
		}

		/// <summary>
		/// Extra pixels added around each control point's rectangle for hover and click tests.
		/// </summary>
		const int padSize = 2;

		/// <summary>
		/// Hit-tests in pan-relative pixels against rectangles from the last paint: frame edges and
		/// rotate handle, then every control point's hover flag, then the soft-edge bands. Repaints
		/// only if a hover flag or the soft-edge code changed.
		/// </summary>
		void DoMouseOver(MouseEventArgs e)
		{
			bool changed = false;
			mouseOver = false;
			
			if(shapeData != null)
			{
				int x = e.X - panPosition.X;
				int y = e.Y - panPosition.Y;

				// Corners come from two edge tests both passing within 2 pixels; the rotate
				// handle, tested last, overrides them.
				if(selectionCount >= 2)
				{
					scalingEdge = ScalingEdge.None;
					if(Inside(x, selectionFrameInflated.Left, 2, y, selectionFrameInflated.Top, selectionFrameInflated.Bottom))
						scalingEdge |= ScalingEdge.L;
					
					if(Inside(x, selectionFrameInflated.Right, 2, y, selectionFrameInflated.Top, selectionFrameInflated.Bottom))
						scalingEdge |= ScalingEdge.R;
					
					if(Inside(y, selectionFrameInflated.Top, 2, x, selectionFrameInflated.Left, selectionFrameInflated.Right))
						scalingEdge |= ScalingEdge.T;
					
					if(Inside(y, selectionFrameInflated.Bottom, 2, x, selectionFrameInflated.Left, selectionFrameInflated.Right))
						scalingEdge |= ScalingEdge.B;
					
					if(selectionFrameRotHandle.Contains(x, y))
						scalingEdge = ScalingEdge.Rotate;

					if(scalingEdge != ScalingEdge.None)
					{
						if(scalingEdge == ScalingEdge.L || scalingEdge == ScalingEdge.R)
							Cursor = Cursors.SizeWE;
						
						if(scalingEdge == ScalingEdge.B || scalingEdge == ScalingEdge.T)
							Cursor = Cursors.SizeNS;

						if(scalingEdge == ScalingEdge.TL)
							Cursor = Cursors.PanNW;
						
						if(scalingEdge == ScalingEdge.BR)
							Cursor = Cursors.PanSE;

						if(scalingEdge == ScalingEdge.TR)
							Cursor = Cursors.PanNE;
						
						if(scalingEdge == ScalingEdge.BL)
							Cursor = Cursors.PanSW;

						if(scalingEdge == ScalingEdge.Rotate)
							Cursor = CursorRotation;
					}
					else Cursor = Cursors.Default;
				}

				// mouseOver ends true if the pointer is over any control point, which is what lets
				// the next left drag move points rather than start a box selection.
				for(int cy=0; cy<shapeData.ControlPointsY; cy++)
				{	
					for(int cx=0; cx<shapeData.ControlPointsX; cx++)
					{		
						Rectangle r = designPoints[cx, cy].RECT;
						r.Inflate(padSize,padSize);
						if(r.Contains(x, y))
						{
							if(!designPoints[cx, cy].OVER) changed = true;
							designPoints[cx, cy].OVER = true;
							mouseOver = true;
						}
						else
						{
							if(designPoints[cx, cy].OVER) changed = true;
							designPoints[cx, cy].OVER = false;
						}
					}
				}

				// Where bands overlap, the first match in the order left, right, top, bottom wins.
				int oses = 0;
				if(softL.Contains(x,y)) oses = 1;
				else if(softR.Contains(x,y)) oses = 2;
				else if(softT.Contains(x,y)) oses = 3;
				else if(softB.Contains(x,y)) oses = 4;

				if(overSoft != oses) changed = true;
				overSoft = oses;
			}
			else
			{
				if(overSoft != 0) changed = true;
				overSoft = 0;
			}
	
			if(changed) Invalidate();
		}

		/// <summary>
		/// Client pixels to shape units. Example: pan (50,50), zoom 250, pixel (300,175) gives
		/// (1.0, 0.5).
		/// </summary>
		PointF ToShape(int x, int y)
		{
			return new PointF((x - panPosition.X) / zoom, (y - panPosition.Y) / zoom);
		}

		/// <summary>
		/// Finishes whatever the press started, fires EndModify for drags and scales, and clears
		/// all mode flags; middle-button panning is ended separately.
		/// </summary>
		protected override void OnMouseUp(MouseEventArgs e)
		{
			if(leftDown)
			{
				// A click without movement: without Shift the selection is cleared first, then the
				// hovered point, if any, is added, so a click on empty space without Shift
				// deselects everything.
				if(!boxSel && !dragging && !scaling)
				{
					if((ModifierKeys & Keys.Shift) == 0) UnselectAll();					
					if(mouseOver) Select(new Point(e.X - panPosition.X, e.Y - panPosition.Y));
				}

				if(boxSel)
				{
					int x1 = mouseDown.X;
					int x2 = mouseMove.X;
					int y1 = mouseDown.Y;
					int y2 = mouseMove.Y;

					int dummy;
					if(x1>x2) {dummy=x2;x2=x1;x1=dummy;}
					if(y1>y2) {dummy=y2;y2=y1;y1=dummy;}

					// The corners were swapped so the rectangle has non-negative size, then
					// shifted into pan-relative pixels to match the stored point rectangles.
					Rectangle bbox = new Rectangle(
						x1 - panPosition.X,
						y1 - panPosition.Y,
						x2 - x1,
						y2 - y1);

					if((ModifierKeys & Keys.Shift) == 0) UnselectAll();
					Select(bbox);
				}

				// Each EndModify pairs with the BeginModify raised when that mode started.
				if(dragging && EndModify != null ) EndModify(this, EventArgs.Empty);
				if(scaling && EndModify != null ) EndModify(this, EventArgs.Empty);
				
				dragging = false;
				boxSel = false;
				leftDown = false;
				scaling = false;
				scalingEdge = ScalingEdge.None;

				Invalidate();
			}

			DoStopPan(e);

			base.OnMouseUp (e);
		}

		#endregion

		#region Selection

		/// <summary>
		/// Clears only the SEL flags; the selection frame is rebuilt on the following paint.
		/// </summary>
		void UnselectAll()
		{
			if(shapeData == null) return;
			
			for(int cy=0; cy<shapeData.ControlPointsY; cy++)
				for(int cx=0; cx<shapeData.ControlPointsX; cx++)
					designPoints[cx, cy].SEL = false;

			Invalidate();
		}

		/// <summary>
		/// Adds every point whose unpadded painted rectangle intersects box; existing selections
		/// are kept.
		/// </summary>
		void Select(Rectangle box)
		{
			if(shapeData == null) return;
			
			for(int cy=0; cy<shapeData.ControlPointsY; cy++)
				for(int cx=0; cx<shapeData.ControlPointsX; cx++)
					if(designPoints[cx, cy].RECT.IntersectsWith(box)) designPoints[cx, cy].SEL = true;
			
			Invalidate();
		}

		/// <summary>
		/// True when some selected point's padded rectangle contains p, a pan-relative pixel.
		/// </summary>
		bool IsSelected(Point p)
		{
			if(shapeData == null) return false;
			
			for(int cy=0; cy<shapeData.ControlPointsY; cy++)
			{
				for(int cx=0; cx<shapeData.ControlPointsX; cx++)
				{
					Rectangle r = designPoints[cx, cy].RECT;
					r.Inflate(padSize, padSize);
					if(r.Contains(p) && designPoints[cx, cy].SEL) return true;
				}
			}
		
			return false;
		}

		/// <summary>
		/// Selects every point whose padded rectangle contains p, so overlapping points are all
		/// selected together.
		/// </summary>
		void Select(Point p)
		{
			if(shapeData == null) return;
			
			for(int cy=0; cy<shapeData.ControlPointsY; cy++)
			{
				for(int cx=0; cx<shapeData.ControlPointsX; cx++)
				{
					Rectangle r = designPoints[cx, cy].RECT;
					r.Inflate(padSize, padSize);
					if(r.Contains(p))
					{
						designPoints[cx, cy].SEL = true;
					}
				}
			}
		
			Invalidate();
		}

		#endregion

		#region Pan

		Point panStart;
		Point panPosStart;

		/// <summary>
		/// Starts a pan when the middle button is among the pressed buttons, recording the pointer
		/// and pan at that moment; returns whether panning began.
		/// </summary>
		protected bool DoStartPan(MouseEventArgs e)
		{
			if(!panning && 0 != ((e.Button & MouseButtons.Middle) & (e.Button))) 
			{
				panning = true;
				Cursor.Current = Cursors.NoMove2D;
				panStart = new Point(e.X, e.Y);
				panPosStart = panPosition;
				return true;
			}
			return false;
		}

		/// <summary>
		/// The new pan is the start pan plus the pointer's displacement since the press, then
		/// clamped; returns whether a pan is in progress.
		/// </summary>
		protected bool DoPan(MouseEventArgs e)
		{
			if(panning)
			{
				Point pos = new Point(e.X - panStart.X + panPosStart.X, e.Y - panStart.Y + panPosStart.Y);
				AdjustPanPosition(pos, editArea, ClientRectangle);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Ends panning when the middle button is in e.Button; returns whether it did.
		/// </summary>
		protected bool DoStopPan(MouseEventArgs e)
		{
			if(panning && 0 != ((e.Button & MouseButtons.Middle) & (e.Button))) 
			{
				panning = false;
				Cursor.Current = Cursors.Default;
				return true;
			}
			return false;
		}

		#endregion

		#region ISupportInitialize Members

		public virtual void BeginInit()
		{
		}

		public virtual void EndInit()
		{
		}

		#endregion

		#region Tools

		/// <summary>
		/// Math.Round sends halves to the even integer, so 312.5 becomes 312.
		/// </summary>
		static Point ToPoint(PointF p)
		{
			return new Point((int) Math.Round(p.X), (int) Math.Round(p.Y));
		}

		/// <summary>
		/// Scales shape units to pixels before rounding.
		/// </summary>
		static Point ToPoint(PointF p, float zoom)
		{
			return new Point((int) Math.Round(p.X * zoom), (int) Math.Round(p.Y * zoom));
		}

		#endregion

		#region Sel Rect

		/// <summary>
		/// Soft-edge band under the pointer as set by DoMouseOver: 0 none, 1 left, 2 right, 3 top,
		/// 4 bottom.
		/// </summary>
		int overSoft = 0;

		public int OverSoftEdge
		{
			get { return overSoft; }
		}

		/// <summary>
		/// Selection frame geometry in pan-relative pixels, rebuilt on each paint by
		/// CreateSelectionFrame.
		/// </summary>
		Rectangle selectionFrame;
		Rectangle selectionFrameInflated;
		Point selectionFrameRotHandlePos;
		Rectangle selectionFrameRotHandle;
		int selectionCount = 0;

		/// <summary>
		/// Bounds the selected points using their pixel positions from this paint, so it must run
		/// after the control-point pass; the caller has already checked shapeData. With nothing
		/// selected every rectangle stays empty, and with one point the frame has zero size.
		/// </summary>
		void CreateSelectionFrame()
		{			
			int minx = int.MaxValue;
			int miny = int.MaxValue;
			int maxx = int.MinValue;
			int maxy = int.MinValue;
			selectionFrame = Rectangle.Empty;
			selectionFrameInflated = Rectangle.Empty;
			selectionFrameRotHandle = Rectangle.Empty;
			
			selectionCount = 0;

			for(int cy=0; cy<shapeData.ControlPointsY; cy++)
			{
				for(int cx=0; cx<shapeData.ControlPointsX; cx++)
				{
					if(designPoints[cx, cy].SEL)
					{
						++selectionCount;
						Point p = designPoints[cx, cy].POS;
						if(p.X > maxx) maxx = p.X;
						if(p.X < minx) minx = p.X;
						if(p.Y > maxy) maxy = p.Y;
						if(p.Y < miny) miny = p.Y;
					}
				}
			}

			if(selectionCount > 0)
			{
				selectionFrame = new Rectangle(minx,miny,maxx-minx,maxy-miny);
				selectionFrameInflated = selectionFrame;
				// Edges and corner handles are hit-tested and drawn on this copy, 7 pixels outside
				// the outermost selected points.
				selectionFrameInflated.Inflate(7,7);
			
				// The rotate handle is centred horizontally, 16 pixels above the inflated top;
				// inflating by 4 makes it an 8 by 8 box, and its line runs from 4 pixels below
				// that centre down to the frame.
				selectionFrameRotHandle = new Rectangle(minx + (maxx-minx)/2, selectionFrameInflated.Y - 16, 0,0);

				selectionFrameRotHandlePos = selectionFrameRotHandle.Location;
				selectionFrameRotHandlePos.Y += 4;

				selectionFrameRotHandle.Inflate(4,4);
			}
		}


		#endregion

		#region Drawing

		/// <summary>
		/// Per-control-point view state, indexed like the shape data: RECT and POS are pan-relative
		/// pixels written during paint, OVER is hover and SEL selection.
		/// </summary>
		private struct DesignPoint
		{
			public Rectangle RECT;
			public bool OVER;
			public bool SEL;
			public Point POS;
		}

		DesignPoint[,] designPoints;

		/// <summary>
		/// Soft-edge band rectangles in pan-relative pixels, computed by OnPaint and hit-tested by
		/// DoMouseOver.
		/// </summary>
		Rectangle softL;
		Rectangle softR;
		Rectangle softT;
		Rectangle softB;

		/// <summary>
		/// Draws in pan-relative coordinates: the unit square from -0.5 to 0.5, soft-edge bands,
		/// patch lines, control grid and points, and the selection frame, then updates EditArea
		/// from the painted points.
		/// </summary>
		protected override void OnPaint(PaintEventArgs e)
		{
			if(errorStatus)
			{
				e.Graphics.DrawString("NO CONNECTION", Font, Brushes.Red, 10, 15);
			}			

			e.Graphics.TranslateTransform(panPosition.X, panPosition.Y);

			if(shapeData != null)
			{
				// Pixel corners of the unit square (o1, o2) and its size (o3); the fill starts one
				// pixel in from o1 and is one pixel smaller than zoom.
				Point o1 = ToPoint(new PointF(-0.5f * zoom, -0.5f * zoom));
				Point o2 = ToPoint(new PointF(0.5f * zoom, 0.5f * zoom));
				Point o3 = ToPoint(new PointF(1f * zoom, 1f * zoom));

				Pen gridLinePen = new Pen(Color.FromArgb(222,222,222));

				e.Graphics.DrawLine(gridLinePen, o1.X, -2000, o1.X, 2000);
				e.Graphics.DrawLine(gridLinePen, o2.X, -2000, o2.X, 2000);
				e.Graphics.DrawLine(gridLinePen, -2000, o1.Y, 2000, o1.Y);
				e.Graphics.DrawLine(gridLinePen, -2000, o2.Y, 2000, o2.Y);

				e.Graphics.FillRectangle(
					new SolidBrush(Color.FromArgb(240,240,240)),
					o1.X+1, o1.Y+1, o3.X-1, o3.Y-1);

				// Softedges
				Point sel = ToPoint(new PointF((-0.5f + shapeData.SoftedgeLeft / 100.0f) * zoom, (-0.5f + shapeData.SoftedgeTop / 100.0f) * zoom));
				// Inner corners of the soft-edge bands, each soft-edge value being a percentage of
				// the unit square. Example: zoom 250 and SoftedgeLeft 10 give sel.X = (-0.5 + 0.1)
				// * 250 = -100 against o1.X = -125, a band 25 pixels wide.
				Point ser = ToPoint(new PointF((0.5f - shapeData.SoftedgeRight / 100.0f) * zoom, (0.5f - shapeData.SoftedgeBottom / 100.0f) * zoom));

				softL = new Rectangle(o1.X, sel.Y, sel.X - o1.X, ser.Y - sel.Y);
				softR = new Rectangle(ser.X, sel.Y, o2.X - ser.X, ser.Y - sel.Y);
				softT = new Rectangle(sel.X, o1.Y, ser.X - sel.X, sel.Y - o1.Y);
				softB = new Rectangle(sel.X, ser.Y, ser.X - sel.X, o2.Y - ser.Y);

				// Bands are at least 6 pixels thick so they stay visible and hoverable even at 0;
				// the right and bottom bands grow inward so they stay on the square's edge.
				if(softL.Width < 6) softL.Width = 6;
				if(softR.Width < 6) { softR.X -= 6-softR.Width; softR.Width = 6; }
				if(softT.Height < 6) softT.Height = 6;
				if(softB.Height < 6) { softB.Y -= 6-softB.Height; softB.Height = 6; }

				Brush soft1 = new SolidBrush(Color.FromArgb(249,231,133));
				Brush soft2 = new SolidBrush(Color.FromArgb(249,200,100));

				e.Graphics.FillRectangle(overSoft==1?soft2:soft1, softL);
				e.Graphics.FillRectangle(overSoft==2?soft2:soft1, softR);
				e.Graphics.FillRectangle(overSoft==3?soft2:soft1, softT);
				e.Graphics.FillRectangle(overSoft==4?soft2:soft1, softB);

				// Patch
				SmoothingMode oldsmoothing = e.Graphics.SmoothingMode;
				e.Graphics.SmoothingMode = SmoothingMode.HighQuality;

				if(viewShapeGrid)
				{					
					if(bezLines != null) 
					{					
						for(int i=0; i<bezLines.Length; ++i) 
						{
							e.Graphics.DrawLines(Pens.Green, bezLines[i]);
						}
					}
				}

				// Control grid and points
				Point first = Point.Empty;
				Point last = Point.Empty;

				// Control grids are drawn in two stages
				// step 1: lines 
				// 
				// step 2: control points
				// draw control is later so they will be over the lines
					
				for(int pass = 0; pass<2; ++pass)
				{
					// Pass 0 draws each grid segment once, to the left and upper neighbours; pass
					// 1 draws points over those lines and records their rectangles and positions.
					for(int gy=0; gy<shapeData.ControlPointsY; gy++)
					{
						for(int gx=0; gx<shapeData.ControlPointsX; gx++)
						{
							Point p = ToPoint(shapeData[gx, gy, zoom]);

							if(pass == 2) 
							{
								continue;
							}
						
							if(pass == 1) 
							{
								// Visible points are 5 by 5 pixels centred on the point; hidden
								// ones keep a 1 by 1 rectangle so hit tests still work.
								Rectangle r = 
									viewControlPoints 
									? new Rectangle(p.X-2, p.Y-2, 5, 5)
									: new Rectangle(p.X, p.Y, 1, 1);

								designPoints[gx, gy].RECT = r;
								designPoints[gx, gy].POS = p;
								e.Graphics.FillRectangle(
									designPoints[gx, gy].SEL ? Brushes.Red : Brushes.Navy, 
									r);						
														
								if(designPoints[gx, gy].OVER) 
								{
									r.Inflate(2,2);
									--r.Width;
									--r.Height;
									e.Graphics.DrawRectangle(Pens.Navy, r);
								}
							
								// first and last start at (0,0), so the bounds later set as
								// EditArea always include the shape origin as well as every point.
								if(p.X < first.X) first.X = p.X;
								if(p.Y < first.Y) first.Y = p.Y;
								if(p.X > last.X) last.X = p.X;
								if(p.Y > last.Y) last.Y = p.Y;
							}
							else if(viewControlGrid)
							{
								// With viewControlGrid off, pass 0 draws nothing.
								if(gx > 0) 
								{
									Point pleft = ToPoint(shapeData[gx-1, gy, zoom]);
									e.Graphics.DrawLine(Pens.Navy, p, pleft);
								}
							
								if(gy > 0) 
								{
									Point pup = ToPoint(shapeData[gx, gy-1, zoom]);
									e.Graphics.DrawLine(Pens.Navy,p, pup);
								}
							}
						}
					}
				}

				e.Graphics.SmoothingMode = oldsmoothing;

				// Scaling rectangle
				CreateSelectionFrame();				
				// Handles and the rotate knob appear only with two or more points selected, the
				// same condition DoMouseOver and OnMouseMove use for scaling.
				if(selectionCount >= 2)
				{
					Brush b = new SolidBrush(Color.FromArgb(16, 255, 128, 0));
					Pen p = new Pen(Color.FromArgb(255, 128, 0));

					e.Graphics.FillRectangle(b, selectionFrameInflated);
					e.Graphics.DrawRectangle(p, selectionFrameInflated);

					e.Graphics.DrawRectangle(p, selectionFrameInflated.Left - 1, selectionFrameInflated.Top - 1, 2, 2);
					e.Graphics.DrawRectangle(p, selectionFrameInflated.Right - 1, selectionFrameInflated.Top - 1, 2, 2);
					e.Graphics.DrawRectangle(p, selectionFrameInflated.Left - 1, selectionFrameInflated.Bottom - 1, 2, 2);
					e.Graphics.DrawRectangle(p, selectionFrameInflated.Right - 1, selectionFrameInflated.Bottom - 1, 2, 2);
					
					e.Graphics.DrawLine(p, selectionFrameRotHandlePos, new Point(selectionFrameRotHandlePos.X, selectionFrameRotHandlePos.Y + 12));

					e.Graphics.FillEllipse(b, selectionFrameRotHandle);
					e.Graphics.DrawEllipse(p, selectionFrameRotHandle);
				}

				// Update editor area
				EditArea = new Rectangle(first.X, first.Y, last.X - first.X + 1 ,last.Y - first.Y + 1);
			}
			
			// The rubber band is drawn in the translated space, so the pan is subtracted from both
			// stored client points; corners are swapped so the size is non-negative.
			if(boxSel)
			{
				int b1x = mouseDown.X - panPosition.X;
				int b2x = mouseMove.X - panPosition.X;
				int b1y = mouseDown.Y - panPosition.Y;
				int b2y = mouseMove.Y - panPosition.Y;

				int dummy;
				if(b1x>b2x) {dummy=b2x;b2x=b1x;b1x=dummy;}
				if(b1y>b2y) {dummy=b2y;b2y=b1y;b1y=dummy;}

				e.Graphics.DrawRectangle(
					Pens.Red,
					b1x, b1y, b2x-b1x, b2y-b1y);
			}
		}

		#endregion

		#region Cursors

		/// <summary>
		/// Loaded once from an embedded resource when the class is first used.
		/// </summary>
		static Cursor CursorRotation = new System.Windows.Forms.Cursor(typeof(ShapeEditor).Assembly.GetManifestResourceStream("Zalrafen.RemoteShape.rotation.cur"));

		#endregion

		#region CreatePatch

		/// <summary>
		/// bezPoints holds the evaluated surface in shape units; bezLines holds it in pan-relative
		/// pixels, one polyline per parameter value in each direction.
		/// </summary>
		PointF [,] bezPoints;
		Point[][] bezLines;

		/// <summary>
		/// Samples the Bezier surface from the control grid at parameter values in both directions,
		/// then converts the samples to pixel polylines for OnPaint. Soft-edge strips get their own
		/// sample counts at each end, and a zero soft edge gets none. The cost grows with samples
		/// times control points.
		/// </summary>
		public void CreatePatch(bool justZoomed)
		{
			if(shapeData == null) return;

			int noOfControlPointsX = shapeData.ControlPointsX;
			int noOfControlPointsY = shapeData.ControlPointsY;
        
			float softedgeLeft = shapeData.SoftedgeLeft / 100f;
			float softedgeRight = shapeData.SoftedgeRight / 100f;
			float softedgeTop = shapeData.SoftedgeTop / 100f;
			float softedgeBottom = shapeData.SoftedgeBottom / 100f;

			int noOfPointsSoftedgeLeft = softedgeLeft <= 0 ? 0 : shapeData.TesselationSoftedgeLeft;
			int noOfPointsSoftedgeRight = softedgeRight <= 0 ? 0 : shapeData.TesselationSoftedgeRight;
			int noOfPointsSoftedgeTop = softedgeTop <= 0 ? 0 : shapeData.TesselationSoftedgeTop;
			int noOfPointsSoftedgeBottom = softedgeBottom <= 0 ? 0 : shapeData.TesselationSoftedgeBottom;

			// One sample more than the total step count in each direction, because the closing
			// parameter 1 is added at the end.
			bezPoints = new PointF[1 + noOfPointsSoftedgeLeft + shapeData.TesselationX + noOfPointsSoftedgeRight, 
									 1 + noOfPointsSoftedgeTop + shapeData.TesselationY + noOfPointsSoftedgeBottom];

			float[] xbs = CalculateBinomCoefficients(noOfControlPointsX - 1);
			float[] ybs = CalculateBinomCoefficients(noOfControlPointsY - 1);

			float t = 0;

			float[] fx = new float[noOfPointsSoftedgeLeft + shapeData.TesselationX + noOfPointsSoftedgeRight + 1];
			int index = 0;
			float incx = 0;
			int x, y, z;
			
			// Builds sorted parameters from 0 to 1. Example: SoftedgeLeft 10 with 2 steps,
			// TesselationX 4, no right soft edge: 0 and 0.05 from the left strip, then 0.1, 0.325,
			// 0.55 and 0.775 from the middle, then the closing 1, seven values matching the array.
			if(noOfPointsSoftedgeLeft > 0) 
			{
				incx = softedgeLeft / noOfPointsSoftedgeLeft;
				for(x = 0; x < noOfPointsSoftedgeLeft; x++)
				{
					fx[index++] = incx * x;
				}
			}
			
			if(shapeData.TesselationX > 0) 
			{
				incx = (1 - (softedgeLeft + softedgeRight)) / shapeData.TesselationX;
				for(x = 0; x < shapeData.TesselationX; x++)
				{
					fx[index++] = softedgeLeft + incx * x;
				}
			}
			
			if(noOfPointsSoftedgeRight > 0) 
			{
				incx = softedgeRight / noOfPointsSoftedgeRight;
				for(x = 0; x < noOfPointsSoftedgeRight; x++)
				{
					fx[index++] = (1 - softedgeRight) + incx * x;
				}
			}
			fx[index] = 1;
			
			// Same construction for the vertical parameters.
			float[] fy = new float[noOfPointsSoftedgeTop + shapeData.TesselationY + noOfPointsSoftedgeBottom + 1];
			index = 0;
			float incy = 0;
			
			if(noOfPointsSoftedgeTop > 0) 
			{
				incy = softedgeTop / noOfPointsSoftedgeTop;
				for(y = 0; y < noOfPointsSoftedgeTop; y++)
				{
					fy[index++] = incy * y;
				}
			}
			
			if(shapeData.TesselationY > 0) 
			{
				incy = (1 - (softedgeTop + softedgeBottom)) / shapeData.TesselationY;
				for(y = 0; y < shapeData.TesselationY; y++)
				{
					fy[index++] = softedgeTop + incy * y;
				}
			}
			
			if(noOfPointsSoftedgeBottom > 0) 
			{
				incy = softedgeBottom / noOfPointsSoftedgeBottom;
				for(y = 0; y < noOfPointsSoftedgeBottom; y++)
				{
					fy[index++] = (1 - softedgeBottom) + incy * y;
				}
			}
			fy[index] = 1;

			int patchPointsX = fx.Length;
			int patchPointsY = fy.Length;
			
			// Each sample sums every control point times its X Bernstein weight C(n,i) t^i
			// (1-t)^(n-i) and the matching Y weight, with n one less than the point count in that
			// direction; exponent-zero factors are taken as 1 directly.
			for(x = 0; x < patchPointsX; x++)
				for(y = 0; y < patchPointsY; y++)
				{
					t = fx[x];
					double fxt = 0;

					float t2 = fy[y];
					double fyt = 0;

					double rx = 0;
					double ry = 0;

					for(int i = 0; i < noOfControlPointsX; i++)
					{
						fxt =  xbs[i] * 
							(i == 0 ? 1 : Math.Pow(t, i)) * 
							(noOfControlPointsX - 1 - i == 0 ? 1 : 
							 Math.Pow((1 - t), noOfControlPointsX - 1 - i));
					
						for(int j = 0; j < noOfControlPointsY; j++)
						{
							fyt = ybs[j] * 
								(j == 0 ? 1 : Math.Pow(t2, j)) * 
								(noOfControlPointsY - 1 - j == 0 ? 1 : 
								 Math.Pow((1 - t2), noOfControlPointsY - 1 - j));

							var factor = fxt * fyt;
							rx +=  shapeData.data[i, j].X * factor;
							ry +=  shapeData.data[i, j].Y * factor;
						}
					}
					
					bezPoints[x, y] = new PointF((float) rx, (float) ry);
				}
			
			// Make final lines
			bezLines = new Point[patchPointsX + patchPointsY][];

			// The first patchPointsX polylines each follow a fixed X parameter across all Y
			// samples; the next patchPointsY follow a fixed Y parameter across X.
			for(z=0; z < patchPointsX; z++)
			{
				bezLines[z] = new Point[patchPointsY];
				for(int z2=0; z2 < patchPointsY; z2++)
				{
					bezLines[z][z2] = ToPoint(bezPoints[z,z2], zoom);
				}
			}

			for(z=0; z < patchPointsY; z++)
			{
				bezLines[patchPointsX + z] = new Point[patchPointsX];
				for(int z2=0; z2 < patchPointsX; z2++)
				{
					bezLines[patchPointsX + z][z2] = ToPoint(bezPoints[z2,z], zoom);
				}
			}

			// Only an edit, not a zoom, raises PatchCreated.
			if(!justZoomed) if(PatchCreated != null)
			{
				PatchCreated(this, EventArgs.Empty);
				Invalidate();
			}
		}

		#endregion

		/// <summary>
		/// Last nudge key and its time, used to group repeated presses into one modification.
		/// </summary>
		DateTime lastKeyTime;
		Keys lastKey;

		/// <summary>
		/// Arrow keys move every selected point by one pixel at the current zoom and rebuild the
		/// patch; returning true keeps them from moving focus. Other keys, or any key with no
		/// shape, go to the base.
		/// </summary>
		protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
		{
			if(shapeData != null)
			{
				float dx = 0;
				float dy = 0;

				// Modifiers are masked off, so Shift or Control with an arrow also nudges, though
				// lastKey compares the full key data.
				switch(keyData & Keys.KeyCode)
				{
					case Keys.Up: dy = -1; break;
					case Keys.Down: dy = 1; break;
					case Keys.Left: dx = -1; break;
					case Keys.Right: dx = 1; break;
				}

				if(dx != 0 || dy != 0)
				{
					DateTime now = DateTime.Now;
					TimeSpan ts = now - lastKeyTime;
					// BeginModify is raised for a different key or after more than a second of
					// quiet, so a held or quickly repeated arrow counts as one modification.
					if(lastKey!=keyData || ts.TotalSeconds > 1)
						if(BeginModify != null) BeginModify(this, EventArgs.Empty);

					lastKeyTime = now;
					lastKey = keyData;

					// One pixel in shape units is 1/zoom; at zoom 250 each press moves 0.004.
					PointF o = ToShape(0,0);
					PointF p = ToShape(1,1);

					float nudgex = p.X - o.X; // 1 pixel in shape space
					float nudgey = p.Y - o.Y; // 1 pixel in shape space

					for(int cy=0; cy<shapeData.ControlPointsY; cy++)
						for(int cx=0; cx<shapeData.ControlPointsX; cx++)
							if(designPoints[cx, cy].SEL)
								shapeData[cx, cy] = new PointF(
									shapeData[cx, cy].X + nudgex * dx,
									shapeData[cx, cy].Y + nudgey * dy);

					Recalc(false);						
					return true;
				}
			}
			return base.ProcessCmdKey (ref msg, keyData);
		}

		#region CalculateBinomCoefficients

		/// <summary>
		/// Returns the binomial coefficients C(n,k) for k from 0 to n with n = bcCount, from
		/// factorials in int arithmetic. Example: n 3 gives number 3 * 2 = 6 and coefficients 1, 3,
		/// 3, 1; n 0 yields a single 1 and n 1 yields 1, 1.
		/// </summary>
		float[] CalculateBinomCoefficients(int bcCount)
		{
			float[] coefficients = new float[bcCount + 1];
			
			int number = bcCount;
			
			// Starts at bcCount and multiplies by 2 up to bcCount - 1, giving bcCount factorial.
			for(int i = 2; i < bcCount; i++)
				number *= i;
			coefficients[0] = 1;
			coefficients[bcCount]= 1;
			
			
			int kFactorial = 1;
			int restFactorial = 1;
			for(int k = 1; k < bcCount; k++)
			{
				for(int i1 = 2; i1 <= k; i1++)
					kFactorial *= i1;
				for(int i2 = 2; i2 <= (bcCount - k); i2++)
					restFactorial *= i2;

				coefficients[k] = (float) number / (kFactorial * restFactorial);
				kFactorial = 1;
				restFactorial = 1;
			}
			
			return coefficients;
		}

		#endregion
	}
}
