/*
 * Implements the mouse and keyboard drag interactions of the animation edit control, and the
 * per-node and per-channel design data used for drawing and hit testing. Each action object
 * captures the mouse position and the view state at its start. Each move recomputes the result
 * from that origin, so deltas do not build up. An action ends by setting edit.action to null,
 * usually on release of the button that began it. TreeNodeDT and ChannelDT are attached lazily to
 * model objects through DesignTag. The two group classes keep a reusable, growing array of
 * laid-out items, which Find scans to map a mouse point back to an item.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.ComponentModel;
using Zalrafen.Designer.Shared;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Animation;
using Zalrafen.Kernel.IO;
using System.Collections;
using Microsoft.Win32;
using System.Runtime.Serialization;

namespace Zalrafen.Designer
{
	partial class AnimationEditControl : Control, System.ComponentModel.ISupportInitialize
	{
		#region Actions

		private partial class MarkerMoveAction : AnimationEditControl.Action
		{
			/// <summary>
			/// Selecting lasts until the pointer moves more than 2 pixels horizontally, then
			/// becomes Moving for the rest of the action. A release while still Selecting is
			/// treated as a click.
			/// </summary>
			enum Operation
			{
				Selecting, Moving
			};

			/// <summary>
			/// The start X and the original mark position are kept so each move is computed from
			/// the origin. Grid snapping therefore never compounds across moves.
			/// </summary>
			public MarkerMoveAction(AnimationEditControl edit, MouseEventArgs e, Zalrafen.Kernel.Animation.StateMark mark)
				: base(edit)
			{
				this.startX = e.X;
				this.startPos = mark.Position;
				this.mark = mark;

				edit.Invalidate();

				Cursor.Current = null;
				op = Operation.Selecting;
			}


			public override void OnMouseMove(MouseEventArgs e)
			{
				int diff = e.X - startX;
				// The 2-pixel threshold keeps small jitter during a click from moving the marker.
				if (op == Operation.Selecting && Math.Abs(diff) > 2)
				{
					op = Operation.Moving;
				}

				if (op == Operation.Moving)
				{
					// For example, with startPos 1.0, a 10-pixel drag and 0.01 time per pixel, the
					// raw position is 1.1 before grid alignment.
					double newPos = edit.AlignToTimeGrid(startPos + (diff * edit.timeRangePerPixel));
					mark.Position = newPos;

					edit.SetToolTip(edit.MakeMarkerTooltip(mark));
					edit.Invalidate();
				}
			}

			public override void OnMouseUp(MouseEventArgs e)
			{
				if (e.Button == MouseButtons.Left)
				{
					// The action ends on left release whether or not the marker moved. Only an
					// undragged click changes the selection.
					edit.action = null;

					if (op == Operation.Selecting)
					{
						Select();
					}
				}
			}

			/// <summary>
			/// With no modifier, the selection is replaced by this marker; the clear and add are
			/// grouped between BeginUpdate and EndUpdate. Shift alone toggles the marker. The
			/// modifier test uses exact equality, so Ctrl or Shift+Ctrl leave the selection
			/// unchanged.
			/// </summary>
			private void Select()
			{
				MarkerDT dt = MarkerDT.Get(mark);

				if ( Control.ModifierKeys == Keys.None )
				{
					edit.kfSelection.BeginUpdate();
					edit.kfSelection.Clear();
					edit.kfSelection.Add(dt);
					edit.kfSelection.EndUpdate();
				}
				else if (Control.ModifierKeys == Keys.Shift)
				{
					if (dt.Selected)
					{
						edit.kfSelection.Remove(dt);
					}
					else
					{
						edit.kfSelection.Add(dt);
					}
				}
			}
		}


		/// <summary>
		/// Drags the left or right splitter, chosen by the right flag. The new position is the
		/// start position plus the horizontal mouse delta, assigned through the SplitterLPos or
		/// SplitterRPos property rather than the field.
		/// </summary>
		private class SplitterLRMoveAction : AnimationEditControl.Action
		{
			int startX;
			int startSplitter;

			bool right = false;

			public SplitterLRMoveAction(AnimationEditControl edit, int x, bool right)
				: base(edit)
			{
				this.startX = x;
				this.right = right;
				if (this.right)
				{
					startSplitter = edit.splitterRPos;
				}
				else
				{
					startSplitter = edit.splitterLPos;
				}

				Cursor.Current = Cursors.VSplit;
			}


			public override void OnMouseMove(MouseEventArgs e)
			{
				if (right)
				{
					edit.SplitterRPos = startSplitter + e.X - startX;
				}
				else
				{
					edit.SplitterLPos = startSplitter + e.X - startX;
				}
			}

			public override void OnMouseUp(MouseEventArgs e)
			{
				if (e.Button == MouseButtons.Left)
				{
					edit.action = null;
				}
			}
		}

		/// <summary>
		/// Pans the value rows vertically only; treePos.X is kept from the start. The action ends
		/// on middle-button release.
		/// </summary>
		private class ValuesPanAction : AnimationEditControl.Action
		{
			int startX;
			int startY;

			Point treePos;

			public ValuesPanAction(AnimationEditControl edit, int x, int y)
				: base(edit)
			{
				this.startY = y;
				this.startX = x;
				this.treePos = edit.treePos;

				Cursor.Current = Cursors.NoMoveVert;
			}


			public override void OnMouseMove(MouseEventArgs e)
			{
				int diffY = e.Y - startY;

				edit.SetTreePos(new Point(treePos.X, treePos.Y + diffY));
				edit.Invalidate();
			}

			public override void OnMouseUp(MouseEventArgs e)
			{
				if (e.Button == MouseButtons.Middle )
				{
					edit.action = null;
				}
			}
		}

		/// <summary>
		/// Pans the logic view in 2D. The pixel delta is divided by logicScale to get logic units.
		/// </summary>
		private class LogicPanAction : AnimationEditControl.Action
		{
			Point start;

			Point logicPos;

			public LogicPanAction(AnimationEditControl edit, int x, int y)
				: base(edit)
			{
				this.start = new Point(x, y);
				this.logicPos = edit.logicPos;

				Cursor.Current = Cursors.NoMove2D;
			}


			public override void OnMouseMove(MouseEventArgs e)
			{
				Point diff = new Point(e.X - start.X, e.Y - start.Y);

				// For example, with logicScale 2 a 10-pixel drag moves 5 units. The int cast
				// truncates toward zero, so a 1-pixel drag at scale 2 moves nothing.
				int diffX = (int)(diff.X / edit.logicScale);
				int diffY = (int)(diff.Y / edit.logicScale);

				edit.SetLogicPos(new Point(logicPos.X + diffX, logicPos.Y + diffY));

				edit.Invalidate();
			}

			public override void OnMouseUp(MouseEventArgs e)
			{
				if (e.Button == MouseButtons.Middle )
				{
					edit.action = null;
				}
			}

		}

		/// <summary>
		/// Pans the tree in both axes by the raw pixel delta from the start point.
		/// </summary>
		private class TreePanAction : AnimationEditControl.Action
		{
			int startX;
			int startY;

			Point treePos;

			public TreePanAction(AnimationEditControl edit, int x, int y)
				: base(edit)
			{
				this.startY = y;
				this.startX = x;
				this.treePos = edit.treePos;

				Cursor.Current = Cursors.NoMove2D;
			}


			public override void OnMouseMove(MouseEventArgs e)
			{
				int diffX = e.X - startX;
				int diffY = e.Y - startY;

				edit.SetTreePos(new Point(treePos.X + diffX, treePos.Y + diffY));
				edit.Invalidate();
			}

			public override void OnMouseUp(MouseEventArgs e)
			{
				if ( e.Button == MouseButtons.Middle )
				{
					edit.action = null;
				}
			}
		}

		/// <summary>
		/// Pans the diagram by shifting the time range, which is read at start, by the pixel delta
		/// times timeRangePerPixel.
		/// </summary>
		private class DiagramPanAction : AnimationEditControl.Action
		{
			int startX;
			int startY;

			DisplayRange startRangeX;
			DisplayRange startRangeY;

			System.Drawing.Point treePos;

			public DiagramPanAction(AnimationEditControl edit, int x, int y)
				: base(edit)
			{
				this.treePos = edit.treePos;
				this.startX = x;
				this.startY = y;
				this.startRangeX = edit.timeRange;
				this.startRangeY = edit.yRange;

				Cursor.Current = Cursors.NoMove2D;
			}


			public override void OnMouseMove(MouseEventArgs e)
			{
				// The operand order (startX - e.X) makes a rightward drag show earlier time. For
				// example, 50 pixels right at 0.01 per pixel gives diffX -0.5, so the range moves
				// 0.5 earlier.
				double diffX = (startX - e.X) * edit.timeRangePerPixel;
				double diffY = (startY - e.Y) * edit.yRangePerPixel;

				edit.TimeRange = new DisplayRange(startRangeX.Start + diffX, startRangeX.End + diffX);
				// Only Diagram mode pans the value axis. Time mode instead scrolls the tree
				// vertically by the pixel delta.
				if (edit.viewMode == AnimEditViewMode.Diagram)
				{
					edit.YRange = new DisplayRange(startRangeY.Start - diffY, startRangeY.End - diffY);
				}

				if (edit.viewMode == AnimEditViewMode.Time)
				{
					int diffYInt = e.Y - startY;
					edit.SetTreePos(new Point(treePos.X, treePos.Y + diffYInt));
				}

			}

			public override void OnMouseUp(MouseEventArgs e)
			{
				if (e.Button == MouseButtons.Middle)
				{
					edit.action = null;
				}
			}
		}

		/// <summary>
		/// Shows no move feedback. The property pane toggles only if the pointer is still over the
		/// arrow on left release, so dragging off cancels the click.
		/// </summary>
		private class ArrowClickAction : AnimationEditControl.Action
		{
			public override bool NeedMouseMove
			{
				get
				{
					return false;
				}
			}

			public ArrowClickAction(AnimationEditControl edit)
				: base(edit)
			{
			}

			public override void OnMouseUp(MouseEventArgs e)
			{
				if (e.Button == MouseButtons.Left)
				{
					if (edit.mouseOver == AnimationEditControl.MouseOver.Arrow)
					{
						edit.ShowPropertyPane = !edit.showPropertyPane;
					}

					edit.action = null;
				}
			}

			/// <summary>
			/// While this action runs, hover is reported only for the arrow, so no other area
			/// highlights.
			/// </summary>
			public override AnimationEditControl.MouseOver FilterMouseOver(AnimationEditControl.MouseOver mo)
			{
				if (mo == AnimationEditControl.MouseOver.Arrow)
					return mo;

				return MouseOver.None;
			}
		}

		/// <summary>
		/// A right-button action on a tree node. A click toggles collapse, and a drag beyond 2
		/// pixels in either axis opens the node's context menu instead.
		/// </summary>
		private class TreeCollapseAction : AnimationEditControl.Action
		{
			TreeNodeDT dt;
			bool collapsing;
			MouseEventArgs started;


			public TreeCollapseAction(AnimationEditControl edit, MouseEventArgs e)
				: base(edit)
			{
				started = e;

				collapsing = true;
				// Uses the node under the mouse. If none is hovered, the action is cleared right
				// away.
				dt = edit.treeNodeDTGroup.Over;
				if (dt == null)
					edit.action = null;

				edit.TreeHasFocus = dt;

				edit.Invalidate();
			}

			public override void OnMouseMove(MouseEventArgs e)
			{
				int diffX = e.X - started.X;
				int diffY = e.Y - started.Y;

				if (collapsing)
				{
					if (Math.Abs(diffX) > 2 || Math.Abs(diffY) > 2)
					{
						collapsing = false;
						// The context menu is opened once, and the action ends immediately so
						// later moves do nothing.
						edit.OnTreeNodeContextMenu(dt);

						edit.action = null;
					}
				}

				base.OnMouseMove(e);
			}

			public override void OnMouseUp(MouseEventArgs e)
			{
				if (e.Button == MouseButtons.Right)
				{
					if (collapsing)
					{
						// The toggle applies only if the release happens over the same node that
						// was pressed.
						if (edit.treeNodeDTGroup.Over == dt)
						{
							dt.Collapsed = !dt.Collapsed;
							// A node without a parent (the root) is always left expanded, so
							// toggling it has no effect.
							if (dt.TreeNode.ParentNode == null)
								dt.Collapsed = false;

							edit.Invalidate();
						}
					}
					edit.action = null;
				}
			}

			public override AnimationEditControl.MouseOver FilterMouseOver(AnimationEditControl.MouseOver mo)
			{
				if (mo == AnimationEditControl.MouseOver.Tree)
					return mo;

				return MouseOver.None;
			}
		}


		/// <summary>
		/// Drags the tree scroll bar thumb. Thumb pixels are scaled to content pixels by maxPos.Y
		/// over the track height (area height minus 2).
		/// </summary>
		private class TreeScrollBarAction : AnimationEditControl.Action
		{
			int startY;
			int startPos;

			public override bool NeedMouseMove
			{
				get
				{
					return true;
				}
			}

			public TreeScrollBarAction(AnimationEditControl edit, MouseEventArgs e)
				: base(edit)
			{
				this.startY = e.Y;
				Point p = edit.treePos;
				this.startPos = p.Y;
			}

			public override void OnMouseUp(MouseEventArgs e)
			{
				if (e.Button == MouseButtons.Left)
				{
					edit.action = null;
				}
			}

			public override void OnMouseMove(MouseEventArgs e)
			{
				// Dragging up gives a positive diffY. The product is formed before the integer
				// division so small drags are not lost. For example, with ah 198 and mh 990, a
				// 10-pixel drag shifts the position by 50.
				int diffY = startY - e.Y;

				Rectangle area = edit.treeArea;
				Point maxPos = edit.maxPos;
				Point treePos = edit.treePos;

				int ah = area.Height - 2;
				int mh = maxPos.Y;

				edit.treePos = new Point(treePos.X, startPos + (diffY * mh) / ah);

				// The new position is written straight to the field, and AdjustTreePos is then
				// called on it.
				edit.AdjustTreePos();
			}
		}


		/// <summary>
		/// Left-button tree interaction. A click selects, a double-click on a non-root node renames
		/// on release, and a drag beyond 3 pixels starts drag-and-drop of the node's subtree.
		/// </summary>
		private class TreeSelectAction : AnimationEditControl.Action
		{
			TreeNodeDT dt;

			int sx;
			int sy;

			bool renaming;

			public override bool NeedMouseMove
			{
				get
				{
					return true;
				}
			}

			public TreeSelectAction(AnimationEditControl edit, MouseEventArgs e)
				: base(edit)
			{
				dt = edit.treeNodeDTGroup.Over;
				if (dt == null)
					edit.action = null;

				this.sx = e.X;
				this.sy = e.Y;

				if (e.Button == MouseButtons.Left && e.Clicks == 2 && dt.TreeNode.ParentNode != null)
				{
					renaming = true;
				}

				edit.TreeHasFocus = dt;

				edit.Invalidate();
			}

			public override void OnMouseUp(MouseEventArgs e)
			{
				if (renaming)
				{
					if (e.Button == MouseButtons.Left)
					{
						edit.TreeNodeRename(dt.TreeNode);
						edit.action = null;
					}
					return;
				}

				if (e.Button == MouseButtons.Left)
				{
					if (edit.treeNodeDTGroup.Over == dt)
					{
						TreeNodeDT root = edit.treeNodeDTGroup.Get(edit.animation.Channels.Root);
						// Without Shift, the whole tree is cleared first, so the toggle below
						// always reads No and a plain click always selects. With Shift, the node's
						// current state is flipped.
						if (Control.ModifierKeys != Keys.Shift && root != dt)
						{
							SetSelection(root, TreeNodeSelection.No);
						}

						TreeNodeSelection sel = dt.Selection;
						if (sel == TreeNodeSelection.Yes)
							sel = TreeNodeSelection.No;
						else
							sel = TreeNodeSelection.Yes;

						SetSelection(dt, sel);

						// After the subtree changes, every ancestor's tri-state selection is
						// recomputed up to the root.
						UpdateParentSelection(dt.TreeNode.ParentNode);

						VDesigner.NotifyEditors(edit, EditorServiceType.Repaint, null);
						edit.Invalidate();
					}
					edit.action = null;
				}
			}

			/// <summary>
			/// Each child scores 2 for Yes and 1 for Partial. A score of 0 gives No and the maximum
			/// gives Yes; anything else gives Partial. For example, three children with two Yes and
			/// one No score 4 of 6, which is Partial. The method then recurses to the grandparent.
			/// </summary>
			private void UpdateParentSelection(ChannelTreeNode parent)
			{
				if (parent == null)
					return;

				TreeNodeDT dt = edit.treeNodeDTGroup.Get(parent);

				int sums = 0;
				foreach (ChannelTreeNode n in parent)
				{
					TreeNodeDT cdt = edit.treeNodeDTGroup.Get(n);
					if (cdt.Selection == TreeNodeSelection.Yes)
						sums += 2;
					else if (cdt.Selection == TreeNodeSelection.Partial)
						sums++;
				}

				if (sums == 0)
					dt.Selection = TreeNodeSelection.No;
				else if (sums == parent.Count * 2)
					dt.Selection = TreeNodeSelection.Yes;
				else
					dt.Selection = TreeNodeSelection.Partial;

				UpdateParentSelection(parent.ParentNode);
			}

			/// <summary>
			/// Recursively applies the same state to the node and every descendant.
			/// </summary>
			private void SetSelection(TreeNodeDT dt, TreeNodeSelection sel)
			{
				dt.Selection = sel;

				if (dt.TreeNode.Count > 0)
				{
					foreach (ChannelTreeNode n in dt.TreeNode)
					{
						TreeNodeDT ndt = edit.treeNodeDTGroup.Get(n);
						SetSelection(ndt, sel);
					}
				}
			}


			public override AnimationEditControl.MouseOver FilterMouseOver(AnimationEditControl.MouseOver mo)
			{
				if (mo == AnimationEditControl.MouseOver.Tree)
					return mo;

				return MouseOver.None;
			}


			public override void OnMouseMove(MouseEventArgs e)
			{
				if (!renaming)
				{
					int diffX = Math.Abs(e.X - sx);
					int diffY = Math.Abs(e.Y - sy);

					if (diffX > 3 || diffY > 3)
					{
						// The drag data carries the ChannelTreeNode and, when the subtree has any
						// channels, a ChannelBase array of all of them.
						DataObject obj = new DataObject();
						obj.SetData(dt.TreeNode);
						ArrayList list = new ArrayList();
						AddChannel(list, dt.TreeNode);
						if (list.Count > 0)
						{
							obj.SetData(list.ToArray(typeof(ChannelBase)));
						}

						// DoDragDrop does not return until the drag ends, so the action is cleared
						// first and no further moves are handled by it.
						edit.action = null;

						edit.DoDragDrop(obj, DragDropEffects.All);
					}
				}

				base.OnMouseMove(e);
			}

			/// <summary>
			/// Collects channels in pre-order: the node's own channel first, then each child's
			/// subtree in order.
			/// </summary>
			private void AddChannel(ArrayList list, ChannelTreeNode node)
			{
				if (node == null)
					return;

				if (node.Channel != null)
					list.Add(node.Channel);

				if (node.Count > 0)
				{
					foreach (ChannelTreeNode n in node)
					{
						AddChannel(list, n);
					}
				}
			}
		}

		/// <summary>
		/// Drags the time bar. The full maxTime spans the diagram width, so the view moves in
		/// proportion to the whole animation. For example, with maxTime 10 and width 500, a
		/// 50-pixel drag shifts the range by 1.0.
		/// </summary>
		private class TimeBarMoveAction : AnimationEditControl.Action
		{
			int startX;
			DisplayRange DR;

			MouseButtons exitButton;

			public TimeBarMoveAction(AnimationEditControl edit, MouseEventArgs e)
				: base(edit)
			{
				this.startX = e.X;
				this.DR = edit.TimeRange;
				this.exitButton = e.Button;

				Cursor.Current = Cursors.NoMoveHoriz;
			}


			public override void OnMouseMove(MouseEventArgs e)
			{
				Rectangle area = edit.diagramArea;
				double diff = ((e.X - startX) * edit.maxTime) / area.Width;
				DisplayRange dr = new DisplayRange(DR.Start + diff, DR.End + diff);
				edit.TimeRange = dr;
			}

			public override void OnMouseUp(MouseEventArgs e)
			{
				// Ends only on release of the button that started the drag, and then repaints the
				// scale.
				if (e.Button == exitButton)
				{
					edit.action = null;
					edit.Invalidate(edit.scaleArea);
				}
			}
		}

		/// <summary>
		/// Moves the time line. In Scale mode the X position maps absolutely to time, in Diagram
		/// mode the move is relative to the visible range, and in Status mode each pixel is one
		/// grid step. The tooltip shows the current time and, when inside a state connection, its
		/// forward and backward names.
		/// </summary>
		private class TimeLineMoveAction : AnimationEditControl.Action
		{
			int startX;
			double start;

			TLM tlm;

			MouseButtons exitButton;

			double prev;

			StateConnection connection;
			StateConnection hintConnection;
			int hintDir;
			string hintName1;
			string hintName2;

			public TimeLineMoveAction(AnimationEditControl edit, MouseEventArgs e, TLM tlm)
				: base(edit)
			{
				this.startX = e.X;
				double st = 0;

				this.exitButton = e.Button;

				if (tlm == TLM.Scale)
				{
					st = GetTimeOnScale(e.X);
					Cursor.Current = null;
				}
				else if (tlm == TLM.Diagram)
				{
					st = edit.GetTimeForMouse(e.X);
					Cursor.Current = null;
				}
				else if (tlm == TLM.Status)
				{
					st = edit.timeLine;
					Cursor.Current = Cursors.NoMoveHoriz;
				}

				UpdateConnection();

				st = edit.AlignToTimeGrid(st);

				this.start = st;
				this.tlm = tlm;
				this.edit.TimeLine = st;
				this.prev = this.start;
			}

			/// <summary>
			/// Pressing Ctrl mid-drag looks up a connection to clamp to, and releasing it drops
			/// that connection again.
			/// </summary>
			public override void OnKeyDown(KeyEventArgs e)
			{
				if (connection == null && Control.ModifierKeys == Keys.Control)
				{
					UpdateConnection();
				}
			}

			public override void OnKeyUp(KeyEventArgs e)
			{
				if (connection != null && Control.ModifierKeys != Keys.Control)
				{
					UpdateConnection();
				}
			}

			private void UpdateConnection()
			{
				if (tlm == TLM.Diagram && edit.slice != null && Control.ModifierKeys == Keys.Control)
				{
					// Finds the connection of the current slice that contains the current time
					// line position.
					this.connection = edit.animation.Logic.Connections.Find(edit.slice, edit.timeLine);
				}
				else
				{
					this.connection = null;
				}
			}

			/// <summary>
			/// Maps X linearly within scaleArea to 0 to maxTime. For example, with area.X 100,
			/// width 400 and maxTime 8, mouse X 300 gives 200 * 8 / 400 = 4.
			/// </summary>
			private double GetTimeOnScale(int mouseX)
			{
				Rectangle area = edit.scaleArea;
				mouseX = mouseX - area.X;

				return (mouseX * edit.maxTime) / area.Width;
			}

			public override void OnMouseMove(MouseEventArgs e)
			{
				int diff = e.X - startX;
				if (tlm == TLM.Scale)
				{
					edit.TimeLine = edit.AlignToTimeGrid(GetTimeOnScale(e.X));
				}
				else if (tlm == TLM.Diagram)
				{
					double time = edit.AlignToTimeGrid(start + (diff * edit.timeRangePerPixel));
					// While Ctrl holds a connection, the time is clamped between its two marks.
					if (this.connection != null )
					{
						if (time < connection.Mark1.Position)
							time = connection.Mark1.Position;
						if (time > connection.Mark2.Position)
							time = connection.Mark2.Position;
					}
					edit.TimeLine = time;
				}
				else if (tlm == TLM.Status)
				{
					// For example, with timeGrid 0.1, a 5-pixel drag moves the time line by 0.5.
					edit.TimeLine = edit.AlignToTimeGrid((diff * edit.timeGrid) + start);
				}

				// The connection lookup runs only when the time actually changed. The hint names
				// are refreshed when either the connection or the drag direction changes.
				double d = edit.timeLine - prev;
				if (d != 0)
				{
					StateConnection nconn = edit.animation.Logic.Connections.Find(edit.slice, edit.timeLine);

					int nd = (d > 0 ? 1 : -1);

					if (nconn != hintConnection || nd != hintDir)
					{
						hintConnection = nconn;
						hintDir = nd;

						if (hintConnection != null)
						{
							hintName1 = hintConnection.NameForeward;
							hintName2 = hintConnection.NameBackward;
						}
						else
						{
							hintName1 = null;
							hintName2 = null;
						}
					}

					prev = edit.timeLine;
				}

				if (hintName1 != null && hintName2 != null)
				{
					// t1 is the time elapsed since Mark1 and t2 the time left until Mark2, and
					// both are shown next to the connection names.
					double t1 = edit.timeLine - hintConnection.Mark1.Position;
					double t2 = hintConnection.Mark2.Position - edit.timeLine;

					string tt = string.Format("{0}\n{1} ({2})\n{3} ({4})", edit.FormatTime(edit.timeLine, false), hintName1, edit.FormatTime(t1, false), hintName2, edit.FormatTime(t2, false));

					edit.SetToolTip(tt);

				}
				else
				{
					edit.SetToolTip(string.Format("{0}", edit.FormatTime(edit.timeLine, false)));
				}
			}

			public override void OnMouseUp(MouseEventArgs e)
			{
				// Ends on release of the starting button and clears the tooltip.
				if (e.Button == exitButton)
				{
					edit.action = null;
					edit.SetToolTip(null);

					edit.Invalidate();
				}
			}
		}

		#endregion


		#region Groups

		/// <summary>
		/// Design data for one channel tree node, stored in its DesignTag. Only Collapsed and
		/// TreeNode are serialized, under version 1, in that order. Rectangle, Selection and the
		/// view flags are runtime layout state and are not written.
		/// </summary>
		class TreeNodeDT : IVSerializable
		{
			public bool Collapsed;
			public ChannelTreeNode TreeNode;

			// Design-Time
			public System.Drawing.Rectangle Rectangle;
			public TreeNodeSelection Selection;
			public bool InView;
			public bool InViewY;

			public TreeNodeDT(ChannelTreeNode treeNode)
			{
				this.TreeNode = treeNode;
			}

			public void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, StreamingContext context)
			{
				serializer.WriteVersion(0x01);
				serializer.Write(Collapsed);
				serializer.Write(TreeNode);
			}

			public void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, StreamingContext context)
			{
				deserializer.ReadVersion(0x01);
				Collapsed = deserializer.ReadBoolean();
				TreeNode = (ChannelTreeNode)deserializer.ReadObject();
			}
		}

		/// <summary>
		/// Holds the tree nodes added since the last Clear for hit testing. Over is the node
		/// currently under the mouse.
		/// </summary>
		class TreeNodeDTGroup
		{
			AnimationEditControl edit;
			TreeNodeDT[] dts;
			int count;

			public TreeNodeDT Over;

			public TreeNodeDTGroup(AnimationEditControl edit)
			{
				this.edit = edit;
			}

			/// <summary>
			/// Creates and attaches a TreeNodeDT on first request, so repeated calls for one node
			/// return the same object.
			/// </summary>
			public TreeNodeDT Get(ChannelTreeNode treeNode)
			{
				TreeNodeDT dt = treeNode.DesignTag as TreeNodeDT;

				if (dt == null)
				{
					dt = new TreeNodeDT(treeNode);
					treeNode.DesignTag = dt;
				}

				return dt;
			}


			public void ClearAll()
			{
				Clear();
				Over = null;
			}

			/// <summary>
			/// Null references are written but the array is kept, so capacity survives between
			/// refills.
			/// </summary>
			public void Clear()
			{
				if (dts != null)
				{
					Array.Clear(dts, 0, dts.Length);
				}

				count = 0;
			}

			/// <summary>
			/// Starts with 20 slots and doubles when full, for example 20 to 40 to 80.
			/// </summary>
			public void Add(TreeNodeDT dt)
			{
				if (dts == null)
				{
					dts = new TreeNodeDT[20];
				}
				else if (count == dts.Length)
				{
					TreeNodeDT[] narr = new TreeNodeDT[dts.Length * 2];
					Array.Copy(dts, 0, narr, 0, dts.Length);
					dts = narr;
				}

				dts[count++] = dt;
			}


			/// <summary>
			/// Converts the mouse point to tree content coordinates by removing the area origin,
			/// the scroll position and a 2 by 1 border offset. Only nodes flagged InView are
			/// tested, and the first match in insertion order wins.
			/// </summary>
			public TreeNodeDT Find(int mouseX, int mouseY)
			{
				Rectangle tr = edit.treeArea;
				Point tp = edit.treePos;

				int mx = mouseX - tr.X - tp.X - 2;
				int my = mouseY - tr.Y - tp.Y - 1;

				for (int i = 0; i < count; i++)
				{
					TreeNodeDT dt = dts[i];

					if (dt.InView == true && dt.Rectangle.Contains(mx, my))
					{
						return dt;
					}
				}

				return null;
			}
		}

		/// <summary>
		/// Design data for one channel, stored in its DesignTag. Only Channel is serialized.
		/// </summary>
		class ChannelDT : IVSerializable
		{
			public ChannelBase Channel;

			public int Y;
			public int Height;

			public bool InViewY;

			public System.Drawing.Rectangle Rectangle;

			private ValueEditor editor;

			public ChannelDT(ChannelBase channel)
			{
				this.Channel = channel;
			}

			/// <summary>
			/// The editor is created once and cached, so later calls return it even if a different
			/// control is passed. The checks run in order, so a numeric property type picks the
			/// number editor before the boolean test. Unmatched channels fall back to a read-only
			/// editor.
			/// </summary>
			public ValueEditor GetEditor(AnimationEditControl animEdit)
			{
				if (editor == null)
				{
					if (Channel == null)
					{
						editor = new NullValueEditor(animEdit, this);
					}
					else if (Channel is PropertyChannel && NumberValueEditor.SupportsType(((PropertyChannel)Channel).PropertyType))
					{
						editor = new NumberValueEditor(animEdit, this);
					}
					else if (Channel is PropertyChannel && BooleanValueEditor.SupportsType(((PropertyChannel)Channel).PropertyType))
					{
						editor = new BooleanValueEditor(animEdit, this);
					}
					else if (Channel is AnimationControllerChannel)
					{
						editor = new AnimationValueEditor(animEdit, this);
					}
					else if (Channel is GraphControllerChannel)
					{
						editor = new GraphValueEditor(animEdit, this);
					}
					else if(Channel is EventChannel)
					{
						editor = new EventChannelValueEditor(animEdit, this);
					}
					else
					{
						editor = new ReadonlyValueEditor(animEdit, this);
					}

					editor.UpdateValue();
				}
				return editor;
			}

			public void Serialize(ISerializer serializer, StreamingContext context)
			{
				serializer.WriteVersion(0x01);
				serializer.Write(Channel);
			}

			public void Deserialize(IDeserializer deserializer, StreamingContext context)
			{
				deserializer.ReadVersion(0x01);
				Channel = (ChannelBase)deserializer.ReadObject();
			}
		}

		/// <summary>
		/// Same storage scheme as TreeNodeDTGroup, but for channel rows. It can also be enumerated
		/// over the items added since the last Clear.
		/// </summary>
		class ChannelDTGroup : IEnumerable
		{
			AnimationEditControl edit;
			ChannelDT[] dts;
			int count;

			public ChannelDT Over;

			public int Count
			{
				get
				{
					return count;
				}
			}

			public ChannelDTGroup(AnimationEditControl edit)
			{
				this.edit = edit;
			}

			public ChannelDT Get(ChannelBase channel)
			{
				ChannelDT dt = channel.DesignTag as ChannelDT;

				if (dt == null)
				{
					dt = new ChannelDT(channel);
					channel.DesignTag = dt;
				}

				return dt;
			}

			public void ClearAll()
			{
				Clear();
				Over = null;
			}


			public void Clear()
			{
				if (dts != null)
				{
					Array.Clear(dts, 0, dts.Length);
				}

				count = 0;
			}

			public void Add(ChannelDT dt)
			{
				if (dts == null)
				{
					dts = new ChannelDT[20];
				}
				else if (count == dts.Length)
				{
					ChannelDT[] narr = new ChannelDT[dts.Length * 2];
					Array.Copy(dts, 0, narr, 0, dts.Length);
					dts = narr;
				}

				dts[count++] = dt;
			}


			/// <summary>
			/// Uses propArea and only the vertical scroll offset, so property rows follow the
			/// tree's vertical scroll but not its horizontal one.
			/// </summary>
			public ChannelDT Find(int mouseX, int mouseY)
			{
				Rectangle pr = edit.propArea;
				Point tp = edit.treePos;

				int mx = mouseX - pr.X - 2;
				int my = mouseY - pr.Y - tp.Y - 1;

				for (int i = 0; i < count; i++)
				{
					ChannelDT dt = dts[i];

					if (dt.InViewY == true && dt.Rectangle.Contains(mx, my))
					{
						return dt;
					}
				}

				return null;
			}

			#region IEnumerable Members

			public IEnumerator GetEnumerator()
			{
				return new ChannelDTGroupEnumerator(this);
			}

			/// <summary>
			/// Reads the group's live count and array, so an Add or Clear during a loop changes
			/// what it yields. Current throws before the first MoveNext and past the end.
			/// </summary>
			private class ChannelDTGroupEnumerator : IEnumerator
			{
				ChannelDTGroup group;
				int pos = -1;

				public ChannelDTGroupEnumerator(ChannelDTGroup group)
				{
					this.group = group;
				}

				#region IEnumerator Members

				public void Reset()
				{
					pos = -1;
				}

				public object Current
				{
					get
					{
						if (pos < 0 || pos >= group.count)
							throw new IndexOutOfRangeException();

						return group.dts[pos];
					}
				}

				public bool MoveNext()
				{
					return (++pos < group.count);
				}

				#endregion
			}

			#endregion
		}

		#endregion
	}
}
