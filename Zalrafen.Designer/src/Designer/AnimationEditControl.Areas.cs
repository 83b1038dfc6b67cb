/*
 * Splits the client rectangle into the control's regions: the tree, diagram, property pane, status
 * and scale strips, the slice and state bars, and the splitters. It also builds the arrow glyph
 * that toggles the property pane, then refreshes the scales and the tree position. It records
 * which region the mouse is over and clears the hover state of regions it has left. The time
 * range, time display and time grid properties redraw the view and raise change events when they
 * change. Helpers turn a mouse x into a time and snap times to the grid.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Xml.Serialization;

using Zalrafen.Kernel.Animation;
using Zalrafen.Designer.Shared;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;

namespace Zalrafen.Designer
{
	internal partial class AnimationEditControl : System.Windows.Forms.Control, System.ComponentModel.ISupportInitialize
	{
		private void UpdateAreas()
		{
			// When the vertical bar is visible, a 10-pixel strip on the left is reserved for it,
			// and the tree starts after it.
			int vb = vBarVisible ? 10 : 0;

			Rectangle cr = this.ClientRectangle;

			int x = cr.Width;
			int s1 = this.splitterLPos;
			// s2 is the right edge of the property pane. With the pane hidden it equals s1, so the
			// diagram starts just past the left splitter.
			int s2 = s1 + (showPropertyPane ? splitterRPos : 0);
			int y = cr.Height;

			// Each splitter hit area is 3 pixels wide and centred on its position; for example, s1
			// = 200 covers x 199 to 201.
			splitterLArea = new Rectangle(s1 - 1, 0, 3, y);
			if (showPropertyPane)
				splitterRArea = new Rectangle(s2 - 1, 0, 3, y);
			else
				splitterRArea = Rectangle.Empty;

			// The tree sits below the slice bar and a 1-pixel gap, and above the scale strip. For
			// example, y = 400, scaleHeight = 20 and sliceBarHeight = 18 give a height of 361.
			treeArea = new Rectangle(vb, sliceBarHeight + 1, s1 - 1 - vb, y - scaleHeight - sliceBarHeight - 1);

			// This variant reaches back over the vertical bar to x = 0, so hit tests can include
			// the bar.
			treeAreaWithBar = treeArea;
			if (vBarVisible)
			{
				treeAreaWithBar.X -= vb;
				treeAreaWithBar.Width += vb;
			}

			// The diagram fills everything to the right of s2 plus the 2-pixel splitter margin,
			// with the same vertical span as the tree.
			diagramArea = new Rectangle(s2 + 2, sliceBarHeight + 1, x - s2 - 2, y - scaleHeight - sliceBarHeight - 1);

            if (showPropertyPane)
            {
                propArea = new Rectangle(s1 + 2, sliceBarHeight + 1, splitterRPos - 2, y - scaleHeight - sliceBarHeight - 1);
                propTitleArea = propArea;
                propTitleArea.Y = 0;
                propTitleArea.Height = sliceBarHeight;
            }
            else
            {
                propArea = Rectangle.Empty;
                propTitleArea = Rectangle.Empty;
            }

			// The status strip runs under the tree with the same width. The scale strip runs under
			// the diagram at the same height.
			statusArea = treeArea;
			statusArea.Y = treeArea.Bottom + 1;
			statusArea.Height = scaleHeight - 1;

			scaleArea = diagramArea;
			scaleArea.Y = statusArea.Y;
			scaleArea.Height = statusArea.Height;

			sliceArea = treeArea;
			sliceArea.Y = 0;
			sliceArea.Height = this.sliceBarHeight;

			stateArea = diagramArea;
			stateArea.Y = 0;
			stateArea.Height = this.sliceBarHeight;

			sliceNameArea = sliceArea;
			int mid = this.sliceBarHeight / 2;

            // A right-pointing triangle at the diagram's left edge, shown while the pane is
            // closed. The first point is repeated to close the outline.
            this.openPropsPoints = new Point[]
		        {
			        new Point(s2 + 2, mid - 5),
			        new Point(s2 + 7, mid),
			        new Point(s2 + 2, mid + 5),
			        new Point(s2 + 2, mid - 5)
		        };

			// A left-pointing triangle just left of s2, shown while the pane is open.
			this.closePropsPoints = new Point[]
		        {
			        new Point(s2 - 1, mid - 5),
			        new Point(s2 - 6, mid),
			        new Point(s2 - 1, mid + 5),
			        new Point(s2 - 1, mid - 5)
		        };

            // The arrow's hit area follows whichever of the two triangles is showing.
            if (showPropertyPane)
				arrowArea = new Rectangle(s2 - 6, mid - 5, 5, 10);
			else
                arrowArea = new Rectangle(s2 + 2, mid - 5, 5, 10);
				
			// The scales and the tree position depend on the rectangles just computed, so these
			// calls must come last.
			UpdateTimeScale();
			UpdateYScale();

			AdjustTreePos();
		}

		/// <summary>
		/// Sets the Mousover Area
		/// </summary>
		/// <param name="mo"></param>
		/// <returns>True, if not filtered</returns>
		private bool SetMouseOver(MouseOver mo)
		{
			// The requested region is kept so it can be compared after the active action's filter.
			// The method returns false when the action replaced it.
			MouseOver no = mo;
			if (action != null) mo = action.FilterMouseOver(mo);

			// Work happens only on a real change, which avoids repeated redraws and tooltip resets
			// while the mouse moves inside one region.
			if (this.mouseOver != mo)
			{
				this.Invalidate();
				mouseOver = mo;
				SetToolTip(null);

				// Hover highlights of every region the mouse is no longer over are cleared, so no
				// stale highlight stays drawn.
				if (mouseOver != MouseOver.Tree)
				{
					treeNodeDTGroup.Over = null;
					treeBarOver = false;
				}

				if (mouseOver != MouseOver.Values) channelDTGroup.Over = null;
				if (mouseOver != MouseOver.State) markerDTGroup.Over = null;
				if (mouseOver != MouseOver.Logic) stateDTGroup.Over = null;
				if (mouseOver != MouseOver.Slice) SetMouseOverSlice(MouseOverSlice.None);
			}

			return no == mouseOver;
		}

		private void SetMouseOverSlice(MouseOverSlice mos)
		{
			// Only the slice bar is redrawn. The tooltip is set only when the name part becomes
			// hovered.
			if (mos != this.mouseOverSlice)
			{
				this.mouseOverSlice = mos;
				Invalidate(sliceArea);

				if (this.mouseOverSlice == MouseOverSlice.Name)
					SetToolTip("Slice Name (double click to edit)");
			}
		}

		public event EventHandler KeyframesMoved
		{
			add { keyframesMovedHandler += value; }
			remove { keyframesMovedHandler -= value; }
		}
		/// <summary>
		/// Backing delegate for KeyframesMoved; OnKeyframesMoved raises it with null event args.
		/// </summary>
		private event EventHandler keyframesMovedHandler;

		private void OnKeyframesMoved()
		{
			if (keyframesMovedHandler != null) keyframesMovedHandler(this, null);
		}

		private void CycleInterpolation()
		{
			// The first spline keyframe in the selection that is not ConstGlued sets the next
			// mode, cycling Bezier, Linear, Const, Bezier. That mode is then applied to every
			// non-glued spline keyframe selected. Any other starting mode leaves everything
			// unchanged.
			object[] objs = Selection;
			
			if (objs != null)
			{
				for (int i = 0; i < objs.Length; ++i)
				{
					SplineKeyFrameBase sk = objs[i] as SplineKeyFrameBase;
					if (sk != null && sk.Interpolation != SplineInterpolationMode.ConstGlued)
					{
						SplineInterpolationMode sim = sk.Interpolation;
						if (sim == SplineInterpolationMode.Bezier) sim = SplineInterpolationMode.Linear;
						else if (sim == SplineInterpolationMode.Linear) sim = SplineInterpolationMode.Const;
						else if (sim == SplineInterpolationMode.Const) sim = SplineInterpolationMode.Bezier;
						else return;

						for (int j = 0; j < objs.Length; ++j)
						{
							sk = objs[j] as SplineKeyFrameBase;
							if (sk != null && sk.Interpolation != SplineInterpolationMode.ConstGlued)
								sk.Interpolation = sim;
						}

						this.OnSelectionChanged();
						this.Invalidate();

						break;
					}
				}
			}
		}

		private double GetTimeForMouse(int x)
		{
			// Worked example: diagramArea.X = 250, x = 350, Start = 2 and timeRangePerPixel = 0.01
			// give a time of 3.0.
			x = x - diagramArea.X;
			return timeRange.Start + (x * timeRangePerPixel);
		}
		

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public DisplayRange TimeRange
		{
			get { return timeRange; }
			set
			{
				// Invalid ranges are ignored without notice. A valid range is also pushed to the
				// slice drawing so both stay in step.
				if (value.Valid == false) return;

				timeRange = value;
				if (sliceDT != null) sliceDT.xRange = value;

				UpdateTimeScale();
				Invalidate();
			}
		}

		public AnimEditTimeDisplay TimeDisplay
		{
			get { return timeDisplay; }
			set
			{
				if (timeDisplay != value)
				{
					timeDisplay = value;
					UpdateTimeLineString();
					Invalidate();
					if (timeDisplayChangedHandler != null) timeDisplayChangedHandler(this, EventArgs.Empty);
				}
			}
		}
		/// <summary>
		/// Occurs when the value of the TimeDisplay property has changed.
		/// </summary>
		public event EventHandler TimeDisplayChanged
		{
			add { timeDisplayChangedHandler += value; }
			remove { timeDisplayChangedHandler -= value; }
		}
		private event EventHandler timeDisplayChangedHandler;


		public double TimeGrid
		{
			get { return timeGrid; }
			set
			{
				// Negative grids are clamped to 0. The timeline is then snapped again through the
				// TimeLine property so it sits on the new grid.
				if (value < 0) value = 0;

				if (timeGrid != value)
				{
					timeGrid = value;

					this.TimeLine = this.AlignToTimeGrid(this.timeLine);

					UpdateTimeScale();
					Invalidate();
					if (timeGridChangedHandler != null) timeGridChangedHandler(this, EventArgs.Empty);
				}
			}
		}
		/// <summary>
		/// Occurs when the value of the TimeGrid property has changed.
		/// </summary>
		public event EventHandler TimeGridChanged
		{
			add { timeGridChangedHandler += value; }
			remove { timeGridChangedHandler -= value; }
		}
		private event EventHandler timeGridChangedHandler;


		private void RefreshMaxTime()
		{
			if (slice != null)
			{
				double m = slice.SliceEnd;
				// NaN, non-positive and unchanged end times are ignored. The layout is recomputed
				// only when the maximum really moves.
				if (double.IsNaN(m) == false && m > 0 && m != maxTime)
				{
					maxTime = m;
					UpdateAreas();
				}
			}
		}
		

		public double AlignToTimeGrid(double x)
		{
			if (this.validTimeGrid)
			{
				// Times are snapped only when the grid is valid, and negative times then become 0.
				if (x < 0) return 0;

				// Worked example: a grid of 0.25 and x = 1.37 give 5.48, rounded to 5 and then
				// 1.25. The outer rounding to 5 decimals removes floating-point noise from the
				// multiply.
				x = Math.Round(Math.Round(x / timeGrid) * timeGrid, 5);
			}

			return x;
		}
	}
}
