/*
 * Handles the view side of an animation editor control: the splitter and property-pane layout, the
 * current timeline position and its display string, time formatting, resize and font metrics,
 * keyboard shortcuts, paint order, and the scroll offset of the logic diagram. Property setters
 * clamp the incoming value first. Only a real change updates the layout, repaints and raises the
 * matching event. While an action object is active, it receives key presses instead of the
 * built-in shortcuts. The logic view keeps its offset in logic units and clamps it against the
 * diagram area divided by logicScale.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Animation;
using System.Drawing.Drawing2D;
using Zalrafen.Kernel.Remoting;
using Zalrafen.Designer.Shared;

namespace Zalrafen.Designer
{
	/// <summary>
	/// Summary description for AnimationEditControl.
	/// </summary>
	internal partial class AnimationEditControl : Control, System.ComponentModel.ISupportInitialize
	{

/////////////////////////////////////////////////////////// anim stuff

		public int SplitterRPos
		{ 
			get { return this.splitterRPos; }
			set 
			{
				// The upper limit is applied first and the 80 minimum second, so the minimum wins
				// on a narrow control: width 300 with splitterLPos 250 gives 49, which is then
				// raised to 80.
				if (value > ClientRectangle.Width - splitterLPos - 1)
				{
					value = ClientRectangle.Width - splitterLPos - 1;
				}

				if (value<80)
				{
					value = 80;
				}
				// Assigning the current value again does not recompute areas or repaint.
				if (value != splitterRPos)
				{
					splitterRPos = value;
					UpdateAreas();
					Invalidate();
				}
			}
		}
		
		public bool ShowPropertyPane
		{
			get { return this.showPropertyPane; }
			set 
			{
				if (value != showPropertyPane)
				{
					showPropertyPane = value;
					// The selected state is refreshed from the timeline before the layout is
					// recomputed, so a newly shown pane shows the state at the current time.
					if (showPropertyPane)
					{
						UpdateValueByTimeline();
					}

					this.UpdateAreas();
					Invalidate();
					if (showPropertyPaneChangedHandler!=null)
					{
						showPropertyPaneChangedHandler(this, EventArgs.Empty);
					}
				}
			}

		}

		public event EventHandler ShowPropertyPaneChanged
		{
			add { showPropertyPaneChangedHandler += value; }
			remove { showPropertyPaneChangedHandler -= value; }
		}

		public double TimeLine
		{
			get { return this.timeLine; }
			set { 
				// Only negative times are clamped; there is no upper bound.
				if (value < 0.0)
				{
					value = 0.0;
				}

				if (value != timeLine)
				{
					timeLine = value;
					// The display string is rebuilt before Invalidate, so the next paint already
					// uses the new time. Listeners are notified only when the value actually
					// changed.
					UpdateTimeLineString();
					Invalidate();
					if (timeLineChangedHandler != null)
					{
						timeLineChangedHandler(this, EventArgs.Empty);
					}
				}
			}
		}

		public event EventHandler TimeLineChanged
		{
			add { timeLineChangedHandler += value; }
			remove { timeLineChangedHandler -= value; }
		}

		/// <summary>
		/// Finds the current slice's state mark at timeLine and selects its state, or clears the
		/// selection when there is none. Nothing happens while no slice is set.
		/// </summary>
		public void UpdateValueByTimeline()
		{
			if (slice != null)
			{
				StateMark m = animation.Logic.Marks.FindStateMark(this.slice, timeLine);
				if (m != null)
				{
					SelectState(m.State, true, false);
				}
				else
				{
					SelectState(null, false, false);
				}
			}
		}

		private void UpdateTimeLineString()
		{
			timeLineString = FormatTime(timeLine, true);
		}



		/// <summary>
		/// Time is counted in tenths of a second, as the Sec10th case divides by 10 to get seconds.
		/// The timecode cases count half-frames (5 or 6 per tenth) and split them into fields. An
		/// odd half-frame is shown as a '.' after the frame number, so a remainder of 7 prints
		/// frame 03 followed by '.'.
		/// </summary>
		public string FormatTime(double time, bool forceHours)
		{
			// clamp output to avoid negative timevalues
			if (time<0.0)
			{
				time = 0.0;
			}
			switch (timeDisplay)
			{
				case AnimEditTimeDisplay.TimeCode25:
				case AnimEditTimeDisplay.TimeCode25f:
					// Math.Round rounds halves to even: time 12.3 gives 61.5, which becomes 62.
					int t25f = (int)System.Math.Round(time*(50.0/10.0));
					int h25f = t25f / FP25_H;
					t25f = t25f % FP25_H;
					int m25f = t25f / FP25_M;
					t25f = t25f % FP25_M;
					int s25f = t25f / FP25_S;
					int f25f = t25f % FP25_S;
					if (forceHours || h25f!=0)
					{
						return string.Format("{0:00}:{1:00}:{2:00}:{3:00}{4}", h25f,m25f,s25f, f25f/2, (f25f&1)!=0 ? '.': ' ');
					}
					else
					{
						return string.Format("{0:00}:{1:00}:{2:00}{3}", m25f,s25f, f25f/2, (f25f&1)!=0 ? '.': ' ');
					}
				case AnimEditTimeDisplay.TimeCode30:
				case AnimEditTimeDisplay.TimeCode30f:
					int t30f = (int)System.Math.Round(time*(60.0/10.0));
					int h30f = t30f / FP30_H;
					t30f = t30f % FP30_H;
					int m30f = t30f / FP30_M;
					t30f = t30f % FP30_M;
					int s30f = t30f / FP30_S;
					int f30f = t30f % FP30_S;
					if (forceHours || h30f!=0)
					{
						return string.Format("{0:00}:{1:00}:{2:00}:{3:00}{4}", h30f,m30f,s30f, f30f/2, (f30f&1)!=0 ? '.': ' ');
					}
					else
					{
						return string.Format("{0:00}:{1:00}:{2:00}{3}", m30f,s30f, f30f/2, (f30f&1)!=0 ? '.': ' ');
					}
				case AnimEditTimeDisplay.Sec10th:
					// Example: time 25 gives 2.5 and prints "2.5s"; the s is copied as a literal.
					double t10 = time/10.0;
					return t10.ToString("0.0##s");
				case AnimEditTimeDisplay.Value:
					// Example: time 25 prints "25.0", and at most three decimals are kept.
					return time.ToString("0.0##");
 				default:
					return "fmt?";
			}

		}

		#region Resize / Fontsize / Focus

		protected override void OnResize(System.EventArgs e)
		{
			//Needed to avoid exception with some FPX panels that get resized to 0
			//while the form is still open.
			Form f = this.TopLevelControl as Form;
			// This return also skips base.OnResize, so the Resize event is not raised while the
			// form is minimized.
			if (f != null && f.WindowState == FormWindowState.Minimized)
				return;

		
			// The current value is passed back through the SplitterLPos property so that its
			// setter runs against the new client size.
			SplitterLPos = splitterLPos;
			UpdateAreas();
			AdjustLogicPos(false);
			// When tooSmall is set, OnPaint draws nothing. With fontHeight 14, the scale is 16 and
			// the slice bar 17, so at least 35 pixels of height are needed.
			this.tooSmall = (this.Height < (this.scaleHeight + this.sliceBarHeight + 2)) || (this.Width < 20);
			base.OnResize(e);
		}


		public override Font Font
		{
			set 
			{
				base.Font = value;
				// The bold variant is rebuilt from each new font, and all height metrics that
				// depend on the font are then recomputed.
				fontBold = new Font(value, FontStyle.Bold);
				UpdateFontSizes(null);
				Invalidate();
			}
			get
			{
				return base.Font;
			}
		}

		private void UpdateFontSizes(Graphics g)
		{
			if (g == null)
			{
				// Measuring can happen outside a paint, so a Graphics is created from the control
				// when none is passed in; before the control has a window (the designer code sets the
				// Font first) the screen's is used, as a window made then is never placed in its
				// parent under Mono and the editor stays blank.
				g = this.IsHandleCreated ? this.CreateGraphics() : Graphics.FromHwnd(IntPtr.Zero);
			}

			SizeF sf = g.MeasureString("000", Font, 0, AnimationEditControl.fmtCenter);
			// Example: a measured height of 13.6 gives fontHeight 14, sliceBarHeight 17 and
			// scaleHeight 16. The width of one digit is truncated to an int.
			this.fontHeight = (int)sf.Height+1;
			this.sliceBarHeight = fontHeight + 3;
			this.scaleHeight = fontHeight + 2;
			sf = g.MeasureString("0", Font, 0, AnimationEditControl.fmtCenter);
			fontWidthOneChar = (int)sf.Width;
			UpdateAreas();
		}

		protected override void OnEnter(System.EventArgs e)
		{
			// Repaints whenever focus arrives or leaves.
			Invalidate();
			base.OnEnter (e);
		}

		protected override void OnLeave(System.EventArgs e)
		{
			Invalidate();
			base.OnLeave (e);
		}

		#endregion

		#region Keyboard Input

		protected override void OnKeyUp(System.Windows.Forms.KeyEventArgs e)
		{
			// An active action gets key-up events as well, so it can end whatever it started on
			// key-down.
			if (action != null)
			{
				action.OnKeyUp(e);
			}
			base.OnKeyUp (e);
		}

		protected override void OnKeyDown(System.Windows.Forms.KeyEventArgs e)
		{
			// While an action is active, none of the shortcuts below apply.
			if (action != null)
			{
				action.OnKeyDown(e);
			}
			else
			{
				// Shift variants pass true to the same calls as the plain keys. Space is never
				// marked handled.
				if (e.Modifiers == Keys.Shift)
				{
					switch (e.KeyCode)
					{
						case Keys.Space:
							PlayManual(true);
							break;
						case Keys.S:
							if (ViewMode != AnimEditViewMode.Logic)
							{
								if (CanCreateMarkerWithNewState)
								{
									CreateMarkerWithNewState(true);
								}
							}
							else
							{
								animation.Logic.States.Add(true);
							}
							e.Handled = true;
							break;
					}
				}
				// The Control branch below belongs to this test, so Shift and Control combinations
				// never both run.
				if (e.Modifiers == 0)
				{
					switch (e.KeyCode)
					{
						case Keys.D:
							ViewMode = AnimEditViewMode.Diagram;
							e.Handled = true;
							break;
						case Keys.L:
							ViewMode = AnimEditViewMode.Logic;
							e.Handled = true;
							break;
						case Keys.T:
							ViewMode = AnimEditViewMode.Time;
							e.Handled = true;
							break;
						case Keys.Space:
							PlayManual(false);
							break;
						case Keys.Insert:
							AddControlPoints();
							e.Handled = true;
							break;
						case Keys.S:
							if (ViewMode != AnimEditViewMode.Logic)
							{
								if (CanCreateMarkerWithNewState)
								{
									CreateMarkerWithNewState(false);
								}
							}
							else
							{
								animation.Logic.States.Add(false);
							}
							e.Handled = true;
							break;
					}
					if (!e.Handled)
					{
						if (this.viewMode == AnimEditViewMode.Diagram)
						{
							switch (e.KeyCode)
							{
								case Keys.I:
									CycleInterpolation();
									e.Handled = true;
									break;
							}
						}
					}

					// Changing the state type needs a selected state in Logic view.
					if (! e.Handled && ViewMode == AnimEditViewMode.Logic)
					{
						if (selectedState != null)
						{
							switch (e.KeyCode)
							{
								case Keys.B:
								case Keys.E:
								case Keys.P:
								case Keys.N:
									{
										// B, E and P map to Begin, End and Presented; N resets the
										// state to Normal.
										this.selectedState.StateType = (e.KeyCode == Keys.B ? StateType.Begin : (e.KeyCode == Keys.E ? StateType.End : (e.KeyCode == Keys.P ? StateType.Presented : StateType.Normal)));
										Invalidate();
										e.Handled = true;
										break;
									}
							}
						}
					}
				}
				else if (e.Modifiers == Keys.Control)
				{
					// Ctrl+R and Ctrl+L are marked handled even when no tree node has focus.
					switch (e.KeyCode)
					{
						case Keys.R:
							if (TreeHasFocus != null)
							{
								TreeHasFocus.TreeNode.ReleaseNameObject();
								Invalidate();
							}
							e.Handled = true;
							break;
						case Keys.L:
							if (TreeHasFocus != null)
							{
								TreeHasFocus.Collapsed = !TreeHasFocus.Collapsed;
								this.Invalidate();
							}
							e.Handled = true;
							break;
					}
				}
			}
			base.OnKeyDown (e);
		}

		
		protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
		{
			// While a tree node has focus, arrows and F2 are consumed here by returning true, even
			// when no move happens. So they never reach OnKeyDown or the default focus navigation.
			if (TreeHasFocus != null)
			{
				switch (keyData)
				{
					case Keys.Left:
						if (TreeHasFocus.TreeNode.ParentNode != null)
						{
							// A node whose parent is the root has nowhere to go, so Left stops at
							// the top level.
							if (TreeHasFocus.TreeNode.ParentNode.ParentNode != null)
							{
								this.TreeHasFocus = treeNodeDTGroup.Get(TreeHasFocus.TreeNode.ParentNode);
								this.Invalidate();
								VDesigner.ZalrafenDesigner.UpdateEditMenu(null);
							}
						}
						return true;
					case Keys.Up:
						if (TreeHasFocus.TreeNode.ParentNode != null)
						{
							int idx = TreeHasFocus.TreeNode.ParentNode.IndexOf(TreeHasFocus.TreeNode);
							if (idx>0)
							{
								this.TreeHasFocus = treeNodeDTGroup.Get(TreeHasFocus.TreeNode.ParentNode[idx-1]);
								this.Invalidate();
								VDesigner.ZalrafenDesigner.UpdateEditMenu(null);
							}
						}
						return true;
					case Keys.Right:
						if (TreeHasFocus.TreeNode.Count > 0)
						{
							// Right expands the node before moving to its first child, so the
							// newly focused child is visible.
							TreeHasFocus.Collapsed = false;
							TreeHasFocus = treeNodeDTGroup.Get(TreeHasFocus.TreeNode[0]);
							this.Invalidate();
							VDesigner.ZalrafenDesigner.UpdateEditMenu(null);
						}
						return true;
					case Keys.Down:
						if (TreeHasFocus.TreeNode.ParentNode != null)
						{
							int idx = TreeHasFocus.TreeNode.ParentNode.IndexOf(TreeHasFocus.TreeNode);
							if (idx < TreeHasFocus.TreeNode.ParentNode.Count-1)
							{
								this.TreeHasFocus = treeNodeDTGroup.Get(TreeHasFocus.TreeNode.ParentNode[idx+1]);
								this.Invalidate();
								VDesigner.ZalrafenDesigner.UpdateEditMenu(null);
							}
						}
						return true;
					case Keys.F2:
						this.TreeNodeRename(this.TreeHasFocus.TreeNode);
						return true;
				}
			}
			// Without tree focus, F2 renames a state only in Logic view with exactly one selected
			// item that is a state. The key still goes on to the base class.
			if (keyData == Keys.F2)
			{				
				if (this.viewMode == AnimEditViewMode.Logic)
				{
					if (this.kfSelection.Count == 1)
					{
						State s = this.kfSelection.GetSingleSelectedState();
						if (s != null)
						{
							this.EditStateName(s);
						}
					}
				}
			}
			return base.ProcessCmdKey(ref msg, keyData);
		}

		private bool OnCursorShift(Direction dir, int speed)
		{
			if (viewMode != AnimEditViewMode.Logic)
			{
				switch (dir)
				{
					case Direction.Left:
						// The step is timeGrid times 10 to the power of speed. Example: timeGrid
						// 2, speed 1 and timeLine 40 move to AlignToTimeGrid(20). A negative
						// result is raised to 0 by the TimeLine setter.
						TimeLine = AlignToTimeGrid(timeLine-(System.Math.Pow(10, speed)*timeGrid));
						break;
					case Direction.Right:
						TimeLine = AlignToTimeGrid(timeLine+(System.Math.Pow(10, speed)*timeGrid));
						break;
				}
			}
			// Returns true even in Logic view, where nothing moves.
			return true;
		}

		#endregion
		
		#region Painting
		protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
		{
			// While the timeline is dragged with Shift held, the tooltip is turned off and the
			// whole paint is skipped.
			if (this.action is TimeLineMoveAction)
			{
				if (((Control.ModifierKeys & Keys.Shift)!=0))
				{
					toolTip.Active = false;
					return;
				}
			}
			toolTip.Active = true;
			
			if (!tooSmall)
			{
				// The splitter, slice, time scale and Y scale are painted on every pass. The later
				// parts are painted only when they intersect the clip rectangle.
				this.PaintSplitter(e.Graphics);

				this.PaintSlice(e.Graphics);

				this.PaintTimeScale(e.Graphics);


				this.PaintYScale(e.Graphics);

				
				if (e.ClipRectangle.IntersectsWith(this.treeArea))
				{
					this.PaintTree(e.Graphics);
				}
				if (showPropertyPane)
				{
					if (e.ClipRectangle.IntersectsWith(this.propArea))
					{
						this.PaintValues(e.Graphics);
					}
				}
				if (e.ClipRectangle.IntersectsWith(this.diagramArea)
					|| e.ClipRectangle.IntersectsWith(this.scaleArea))
				{	
					// the very first thing painted in diagram-area must be marks!
					this.PaintStateMarks(e.Graphics);
				}

				if (e.ClipRectangle.IntersectsWith(this.diagramArea))
				{
					this.PaintDiagram(e.Graphics);

					this.PaintLogic(e.Graphics, false);
				}

				
				// The timeline is drawn last so it lies on top of the diagram and logic.
				this.PaintTimeLine(e.Graphics);
			}
		}

		#endregion








//////////////////////////////////////////////// LOGIC diagram logic

		public Point LogicPos
		{
			get { return this.logicPos; }
		}

		/// <summary>
		/// Any position that is set goes straight through AdjustLogicPos, so an offset outside the
		/// allowed range never stays.
		/// </summary>
		private void SetLogicPos(Point p)
		{
			this.logicPos = p;
			AdjustLogicPos(false);
		}

		private void AdjustLogicPos(bool center)
		{
			if (this.logicMin.X == int.MaxValue)
			{
				logicPos.X = 0;
				logicPos.Y = 0;
				this.Invalidate();
				return; // no states
			}
			// absLeft and absTop are the content's on-screen top-left in logic units. absRight and
			// absBottom hold the content's width and height, not edges.
			int absLeft = (logicPos.X + logicMin.X);
			int absTop = (logicPos.Y + logicMin.Y);
			int absRight = logicMax.X-logicMin.X;
			int absBottom = logicMax.Y-logicMin.Y;
			// The visible size is the diagram area divided by logicScale, less a small margin.
			int scrW = (int)(this.diagramArea.Width / logicScale) - 4;
			int scrH = (int)(this.diagramArea.Height / logicScale) - 5;

			if (center)
			{
				// Centering only picks a start value; the clamps below still apply.
				absLeft = (scrW - absRight) / 2;
				absTop = (scrH - absBottom) / 2;
			}

			// horizontal adjustment
			if (absRight < scrW)
			{
				if (absLeft < 0)
				{
					absLeft = 0;
				}
				if (absLeft + absRight > scrW)
				{
					absLeft = scrW - absRight;
				}
			}
			else
			{
				if (absLeft > 0)
				{
					absLeft = 0;
				}
				if (absLeft < scrW - absRight)
				{
					absLeft = scrW - absRight;
				}
			}
			// vertical adjustment
			if (absBottom < scrH)
			{
				if (absTop < 0)
				{
					absTop = 0;
				}
				if (absTop + absBottom > scrH)
				{
					absTop = scrH - absBottom;
				}
			}
			else
			{
				if (absTop > 0)
				{
					absTop = 0;
				}
				if (absTop < scrH - absBottom)
				{
					absTop = scrH - absBottom;
				}
			}

			// update logic pos
			logicPos.X = absLeft - logicMin.X;
			logicPos.Y = absTop - logicMin.Y;

			this.Invalidate();
		}

		

		/// <summary>
		/// Turns control pixels into logic coordinates. Example: diagramArea.X 100, logicScale 2,
		/// logicPos.X 10 and x 300 give (300-100)/2-10 = 90. The division truncates toward zero.
		/// </summary>
		private Point MouseToLogic(int x, int y)
		{
			x -= diagramArea.X;
			y -= diagramArea.Y;
			x = (int)(x / this.logicScale);
			y = (int)(y / this.logicScale);
			return new Point(x-logicPos.X, y-logicPos.Y);
		}



	}
}
