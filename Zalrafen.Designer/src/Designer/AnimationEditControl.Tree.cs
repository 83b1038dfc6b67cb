/*
 * Handles editing commands and input routing for the animation edit control. It creates state
 * markers at the grid-snapped timeline, sends mouse up, leave and wheel events by hovered region,
 * and zooms the logic view, the time axis and the value axis. Drags come in two kinds. Property
 * and method drags go through the bindToSourceHelper created in OnDragEnter. Tree-node drags are
 * tracked in dragNodeOverNode and dragNodeOverNodeTop during OnTreeDragOver and applied in
 * OnDragDrop; OnDragLeave resets both kinds. Model edits call OnPerformingAction first, and the
 * catch blocks call OnRevertAction.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;

using Zalrafen.Kernel.Animation;
using Zalrafen.Designer.Shared;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;

namespace Zalrafen.Designer
{
	internal partial class AnimationEditControl : System.Windows.Forms.Control
	{
		/// <summary>
		/// Adds a new state to the animation logic at the grid-aligned timeline position, after
		/// first setting the slice's values at that time with AnimateMode.Jump. Without a valid time
		/// grid the marker step falls back to 0.1.
		/// </summary>
		public void CreateMarkerWithNewState(bool softState)
		{
			try
			{
				double time = this.AlignToTimeGrid(timeLine);
				if (slice != null && time >= 0)
				{
					// The action is announced before the model changes, so the OnRevertAction call
					// in the catch has a point to return to.
					this.OnPerformingAction("Create new State Marker");

					double step = 0.1;
					if (this.validTimeGrid)
						step = this.timeGridStep;
				
					animation.Animate(slice, time, AnimateMode.Jump);
					animation.Logic.States.Add(slice, time, step, false, softState);

					// The displayed values are refreshed so they show the slice state at the new
					// marker.
					this.UpdateValueByTimeline();
				}
			}
			catch (Exception ex)
			{
				VLog.Error("Animation", "Unable to create State", ex, VPopup.REPORT);
				this.OnRevertAction();
			}
		}

		public void CreateMarker(int stateIndex)
		{ 
			try
			{
				// Out-of-range indices and a missing slice are ignored without notice.
				if (slice != null && stateIndex >= 0 && stateIndex < animation.Logic.States.Count)
				{
					this.CreateMarker(animation.Logic.States[stateIndex]);
				}
			}
			catch (Exception ex)
			{
				VLog.Error("Animation", "Unable to create State Marker", ex, VPopup.REPORT);
				this.OnRevertAction();
			}
		}

		private void CreateMarker(State st)
		{
			try
			{
				double time = this.AlignToTimeGrid(timeLine);

				if (st != null && slice != null && time >= 0)
				{
					this.OnPerformingAction("Create State Marker for " + st.Name);

					double step = 0.1;
					if (this.validTimeGrid)
						step = this.timeGridStep;

					// The mark is placed at the snapped time with the grid step, or 0.1 without a
					// grid. Soft states skip copying the state's values into the new mark.
					StateMark mark = st.Marks.Add(slice, time, step, true);

					if (!st.IsSoftState)
						st.Values.SyncronizeMark(mark);

					this.UpdateValueByTimeline();
				}
			}
			catch (Exception ex)
			{
				VLog.Error("Animation", "Unable to create State Marker", ex, VPopup.REPORT);
				this.OnRevertAction();
			}
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			// If the control is too small or no action is running, any pending action is dropped.
			// The edit menu is refreshed in every case.
			if (tooSmall == false && action != null)
				action.OnMouseUp(e);
			else
				action = null;

			VDesigner.ZalrafenDesigner.UpdateEditMenu(null);
		}

		protected override void OnMouseLeave(EventArgs e)
		{
			// While an action is running, the hover region is kept so the action keeps its context
			// after the mouse leaves.
			if (action != null) return;

			this.SetMouseOver(MouseOver.None);
		}

		protected override void OnMouseWheel(MouseEventArgs e)
		{
			if (action != null) return;
			// Wheel events over other regions are ignored, and so are all wheel events while an
			// action runs.
			switch (mouseOver)
			{
				case MouseOver.Tree:
					this.OnTreeMouseWheel(e);
					break;
				case MouseOver.Diagram:
					this.OnDiagramMouseWheel(e);
					break;
				case MouseOver.Logic:
					this.OnLogicMouseWheel(e);
					break;
			}
		}

		private void OnLogicMouseWheel(MouseEventArgs e)
		{
            if (logicStateNameEdit != null)
                logicStateNameEdit.Commit();
			// A pending state-name edit is committed first. The factor is 1 + Delta/1000, so one
			// 120-unit notch gives 1.12.
			this.ZoomLogic(1.0 + (double)e.Delta / 1000);
		}

		private void SetZoomLogic(double value, bool center)
		{
			// The logic scale is clamped to the range 0.2 to 1.0.
			if (value > 1.0) value = 1.0;
			if (value < 0.2) value = 0.2;

			this.logicScale = value;
			this.AdjustLogicPos(center);
			this.Invalidate();
		}

		private void ZoomLogic(double factor)
		{
			this.SetZoomLogic(logicScale * factor, false);
		}

		private void OnDiagramMouseWheel(MouseEventArgs e)
		{
			// Shift alone zooms only the value axis, Ctrl alone only the time axis, and no
			// modifier zooms both. The factor is 1 - Delta/1000, so one 120-unit notch gives 0.88,
			// which narrows the range around the mouse point.
			bool zx = ((Control.ModifierKeys & Keys.Shift) != 0);
			bool zy = ((Control.ModifierKeys & Keys.Control) != 0);

			if (!zx && !zy)
			{
				zx = true;
				zy = true;
			}

			if (zy) this.ZoomTime(GetTimeForMouse(e.X), 1.0 - ((double)e.Delta / 1000));
			if (zx) this.ZoomY(GetYForMouse(e.Y), 1.0 - ((double)e.Delta / 1000));
		}

		public bool CanZoomInOut
		{
			get
			{
				return this.slice != null;
			}
		}

		public bool CanZoomView
		{
			get
			{
				if (this.viewMode == AnimEditViewMode.Logic) return this.animation != null;
				else return this.slice != null;
			}
		}

		private void ZoomViewLogic(Rectangle margins)
		{
			// logicMin.X equal to int.MaxValue means there are no logic bounds, so nothing is
			// zoomed.
			if (this.logicMin.X != int.MaxValue)
			{
				// 32 pixels of padding are added. Example: 800×300 content in a 600×400 area gives
				// 600/832 ≈ 0.72 and 400/332 ≈ 1.2, and the smaller value, 0.72, is used.
				double xs = logicMax.X - logicMin.X + 32;
				double ys = logicMax.Y - logicMin.Y + 32;

				double xf = (double)margins.Width / xs;
				double yf = (double)margins.Height / ys;

				double f = Math.Min(xf, yf);
				SetZoomLogic(f, true);
			}
		}

		public void ZoomView()
		{
			if (viewMode == AnimEditViewMode.Logic)
			{
				this.ZoomViewLogic(this.diagramArea);
				return;
			}

			if (slice != null)
			{
				ArrayList al = new ArrayList();

				// In Diagram mode the channels of tree nodes with any selection are collected; in
				// other modes, channels whose rows are in vertical view.
				foreach (ChannelDT cdt in channelDTGroup)
				{
					if (viewMode == AnimEditViewMode.Diagram)
					{
						TreeNodeDT tn = treeNodeDTGroup.Get(cdt.Channel.TreeNode);
						if (tn.Selection != TreeNodeSelection.No) al.Add(cdt.Channel);
					}
					else if (cdt.InViewY) al.Add(cdt.Channel);
				}

				ChannelBase[] ch = (ChannelBase[])al.ToArray(typeof(ChannelBase));

				if (ch.Length > 0)
				{
					double xmin, xmax, ymin, ymax;
					// After fitting the bounds, each axis is widened by 1/0.95, about 5%, to leave
					// a margin. The value axis changes only in Diagram mode.
					if (slice.GetSliceBounds(ch, out xmin, out ymin, out xmax, out ymax))
					{
						DisplayRange nxr = new DisplayRange(xmin, xmax);
						DisplayRange nyr = new DisplayRange(ymin, ymax);

						if (nxr.Valid)
						{
							this.TimeRange = nxr;
							if (nyr.Valid && viewMode == AnimEditViewMode.Diagram) this.YRange = nyr;

							ZoomTime(timeRange.Start + timeRange.Range / 2, 1 / 0.95);
							if (nyr.Valid && viewMode == AnimEditViewMode.Diagram) ZoomY(yRange.Start + yRange.Range / 2, 1 / 0.95);
						}
					}
				}
			}
		}

		public void ZoomIn()
		{
			if (viewMode == AnimEditViewMode.Logic)
			{
				this.ZoomLogic(1 / 0.7);
				return;
			}

			// Zooming about the timeline keeps the cursor at the same screen position.
			ZoomTime(this.timeLine, 0.7);
			ZoomY(yRange.Start + yRange.Range / 2, 0.7);
		}

		public void ZoomOut()
		{
			if (viewMode == AnimEditViewMode.Logic)
			{
				this.ZoomLogic(0.7);
				return;
			}

			ZoomTime(this.timeLine, 1 / 0.7);
			ZoomY(yRange.Start + yRange.Range / 2, 1 / 0.7);
		}

		private void ZoomTime(double center, double factor)
		{
			if (slice != null && viewMode != AnimEditViewMode.Logic)
			{
				// Scaling both distances from the centre keeps the centre fixed. Example: range 0
				// to 10, centre 4 and factor 0.7 give 1.2 to 8.2.
				double left = (center - timeRange.Start) * factor;
				double right = (timeRange.End - center) * factor;

				DisplayRange nr = new DisplayRange(center - left, center + right);

				// A result outside 0.001 to 100000 is rejected, unless the current range is
				// already outside and the change moves back toward the limits.
				if (nr.Range >= 100000 || nr.Range <= 0.001)
				{
					if (TimeRange.Range >= 0.001 || nr.Range <= TimeRange.Range)
						if (TimeRange.Range <= 100000 || nr.Range >= TimeRange.Range)
							return;
				}

				this.TimeRange = nr;
			}
		}

		private void ZoomY(double center, double factor)
		{
			// The value axis zooms only in Diagram mode, because the other views have no y scale.
			if (slice != null && viewMode == AnimEditViewMode.Diagram)
			{
				double left = (center - yRange.Start) * factor;
				double right = (yRange.End - center) * factor;

				DisplayRange nr = new DisplayRange(center - left, center + right);

				if (nr.Range >= 100000 || nr.Range <= 0.001)
				{
					if (YRange.Range >= 0.001 || nr.Range <= YRange.Range)
						if (YRange.Range <= 100000 || nr.Range >= YRange.Range)
							return;
				}

				this.YRange = nr;
			}
		}

		protected override void OnDragEnter(DragEventArgs drgevent)
		{
			// Only property and method payloads create the helper. Other data leaves it null, so
			// tree-node drags take the second branch in OnDragOver.
			if (drgevent.Data.GetDataPresent(typeof(DragDropProperty)))
			{
				DragDropProperty dd = (DragDropProperty)drgevent.Data.GetData(typeof(DragDropProperty));
				bindToSourceHelper = new BindToSourceHelper(dd, null, null);
				return;
			}
			else if (drgevent.Data.GetDataPresent(typeof(DragDropMethod)))
			{
				DragDropMethod dd = (DragDropMethod)drgevent.Data.GetData(typeof(DragDropMethod));
				bindToSourceHelper = new BindToSourceHelper(dd, null, null);
				return;
			}
		}

		protected override void OnDragOver(DragEventArgs e)
		{
			if (bindToSourceHelper != null)
			{
				// Over the tree, hover is updated through OnTreeMouseMove. The hovered property or
				// event channel then sets the effect as a preview, without applying it.
				Point p = this.PointToClient(new Point(e.X, e.Y));

				if (treeArea.Contains(p) == true)
				{
					this.OnTreeMouseMove(new MouseEventArgs(MouseButtons.None, 0, p.X, p.Y, 0));

					if (treeNodeDTGroup.Over != null && treeNodeDTGroup.Over.TreeNode.Channel as PropertyChannel != null)
					{
						VProperty vp = ((PropertyChannel)treeNodeDTGroup.Over.TreeNode.Channel).VProperty;
						if (vp != null)
						{
							bindToSourceHelper.DragDropToVProperty(vp, e, false);
							return;
						}
					}

					if (treeNodeDTGroup.Over != null && treeNodeDTGroup.Over.TreeNode.Channel as EventChannel != null)
					{
						VEvent ve = ((EventChannel)treeNodeDTGroup.Over.TreeNode.Channel).Event;
						if (ve != null)
						{
							bindToSourceHelper.DragDropToVEvent(ve, e, false);
							return;
						}
					}

					// Tree nodes without a bindable property or event refuse the drop.
					e.Effect = DragDropEffects.None;
					return;
				}
				else if (diagramArea.Contains(p) && bindToSourceHelper.IsMethod && this.viewMode == AnimEditViewMode.Logic)
				{
					// In the logic view, a method of this animation may link to a state when
					// Find's out flag is false, or to connection part 1 or 2.
					bool state = false;
					this.DoLogicMouseOver(p.X, p.Y, true);

					// Logic

					VAnimationMethod m = bindToSourceHelper.SingleMethod as VAnimationMethod;

					if (m != null && m.Owner == this.animation)
					{
						StateDT sdt = stateDTGroup.Find(p.X, p.Y, out state);

						if (sdt != null && state == false)
						{
							e.Effect = DragDropEffects.Link;
							return;
						}

						int i;
						ConnectionDT cdt = connectionDTGroup.Find(p.X, p.Y, out i);
						if (cdt != null)
						{
							if (i == 1 || i == 2)
							{
								e.Effect = DragDropEffects.Link;
								return;
							}
						}
					}
				}

				// Everywhere else, the helper judges the drop against the whole animation.
				bindToSourceHelper.DragDrop(animation, e, false);
				return;
			}
			else if (tooSmall == false && action == null)
			{
				// Tree-node reordering is offered only when no action runs and the control is not
				// too small.
				Point p = this.PointToClient(new Point(e.X, e.Y));
				if (treeArea.Contains(p))
				{
					this.OnTreeDragOver(e);
					return;
				}
				else
				{
					this.dragNodeOverNode = null;
					this.dragNodeOverNodeTop = TreeNodeDD.None;

					this.SetMouseOver(MouseOver.None);
				}
			}
		}

		private void OnTreeDragOver(DragEventArgs e)
		{
			Point p = this.PointToClient(new Point(e.X, e.Y));

			this.SetMouseOver(MouseOver.Tree);

			TreeNodeDT tndt = treeNodeDTGroup.Find(p.X, p.Y);

			if (tndt != treeNodeDTGroup.Over)
			{
				treeNodeDTGroup.Over = tndt;
				this.Invalidate(treeArea);
			}

			if (treeNodeDTGroup.Over != null && e.Data.GetDataPresent(typeof(ChannelTreeNode)))
			{
				ChannelTreeNode ctn = (ChannelTreeNode)e.Data.GetData(typeof(ChannelTreeNode));

				if (treeNodeDTGroup.Over.TreeNode != ctn && ctn.ChangeParent(treeNodeDTGroup.Over.TreeNode, 0, true))
				{
					// The pointer position relative to the hovered node runs from 0 to 1 on each
					// axis. It corrects for the tree's offset and its scroll position treePos.
					float x = (float)(p.X - treeArea.X - treePos.X - tndt.Rectangle.X) / tndt.Rectangle.Width;
					float y = (float)(p.Y - treeArea.Y - treePos.Y - tndt.Rectangle.Y) / tndt.Rectangle.Height;

					TreeNodeDD oldtop = dragNodeOverNodeTop;
					dragNodeOverNodeTop = TreeNodeDD.None;

					// On nodes that have a parent, the upper half targets a place before the node
					// and the lower half a place after it.
					if (treeNodeDTGroup.Over.TreeNode.ParentNode != null)
					{
						e.Effect = DragDropEffects.Move;
						dragNodeOverNode = treeNodeDTGroup.Over.TreeNode;
						dragNodeOverNodeTop = (y <= 0.5f) ? TreeNodeDD.Before : TreeNodeDD.After;
						
						if (oldtop != dragNodeOverNodeTop) this.Invalidate(treeArea);
					}

					// On nodes without a channel, the right quarter targets insertion as a child
					// and overrides before and after.
					if (treeNodeDTGroup.Over.TreeNode.Channel == null && x >= 0.75f)
					{
						e.Effect = DragDropEffects.Move;
						dragNodeOverNode = treeNodeDTGroup.Over.TreeNode;
						dragNodeOverNodeTop = TreeNodeDD.AsChild;
						
						if (oldtop != dragNodeOverNodeTop) this.Invalidate(treeArea);
					}

					if (dragNodeOverNodeTop != TreeNodeDD.None) return;
				}
			}

			// Every unmatched case clears the target and refuses the drop, so no stale indicator
			// is drawn.
			this.dragNodeOverNode = null;
			this.dragNodeOverNodeTop = TreeNodeDD.None;
			e.Effect = DragDropEffects.None;
		}

		protected override void OnDragDrop(DragEventArgs drgevent)
		{
			if (bindToSourceHelper != null)
			{
				bool handled = false;

				Point p = this.PointToClient(new Point(drgevent.X, drgevent.Y));

				// Targeting matches OnDragOver, but here the binding is applied. The helper is
				// then cleared and editors are refreshed.
				if (treeArea.Contains(p))
				{
					this.OnTreeMouseMove(new MouseEventArgs(MouseButtons.None, 0, p.X, p.Y, 0));

					if (treeNodeDTGroup.Over != null && treeNodeDTGroup.Over.TreeNode.Channel as PropertyChannel != null)
					{
						VProperty vp = ((PropertyChannel)treeNodeDTGroup.Over.TreeNode.Channel).VProperty;
						if (vp != null)
						{
							bindToSourceHelper.DragDropToVProperty(vp, drgevent, true);
							bindToSourceHelper = null;
							
							VDesigner.NotifyEditors(this, EditorServiceType.Refresh, this.Animation);

							handled = true;
						}
					}

					if (treeNodeDTGroup.Over != null && treeNodeDTGroup.Over.TreeNode.Channel as EventChannel != null)
					{
						VEvent ve = ((EventChannel)treeNodeDTGroup.Over.TreeNode.Channel).Event;
						if (ve != null)
						{
							bindToSourceHelper.DragDropToVEvent(ve, drgevent, true);
							bindToSourceHelper = null;
							
							VDesigner.NotifyEditors(this, EditorServiceType.Refresh, this.Animation);

							handled = true;
						}
					}
				}
				else if (diagramArea.Contains(p) && this.viewMode == AnimEditViewMode.Logic)
				{
					// Logic
					VAnimationMethod m = bindToSourceHelper.SingleMethod as VAnimationMethod;
					if (m != null && m.Owner == this.animation)
					{
						bool state;
						StateDT sdt = stateDTGroup.Find(p.X, p.Y, out state);
						if(sdt != null && state == false)
						{
							handled = true;
							sdt.state.ApplyMethodToRule(m);

							VDesigner.NotifyEditors(this, EditorServiceType.Refresh, this.Animation);
						}

						int i;
						ConnectionDT cdt = connectionDTGroup.Find(p.X, p.Y, out i);
						if (cdt != null)
						{
							if (i == 1 || i == 2)
							{
								handled = true;
								cdt.connection.ApplyMethodToRule(m, i == 2);

								VDesigner.NotifyEditors(this, EditorServiceType.Refresh, this.Animation);
								// Returns early, so the helper and drop indicator are cleared
								// here first.
								this.OnDragLeave(EventArgs.Empty);
								return;
							}
						}
					}
				}

				// With no specific target, the drop is applied to the animation as a whole.
				if (handled == false)
				{
					bindToSourceHelper.DragDrop(animation, drgevent, true);
					bindToSourceHelper = null;

					VDesigner.NotifyEditors(this, EditorServiceType.Refresh, this.Animation);
				}
			}
			else if (dragNodeOverNode != null)
			{
				// Before inserts at the target's index, After inserts one past it, and AsChild
				// appends at the end. For example, After on a node at index 2 inserts at 3.
				ChannelTreeNode dNode = drgevent.Data.GetData(typeof(ChannelTreeNode)) as ChannelTreeNode;

				if (dNode != null && dragNodeOverNode != null && dNode != dragNodeOverNode)
				{
					int index = -1;
					ChannelTreeNode parent = null;
					switch (dragNodeOverNodeTop)
					{
						case TreeNodeDD.Before:
							parent = dragNodeOverNode.ParentNode;
							index = parent.IndexOf(dragNodeOverNode);
							break;
						case TreeNodeDD.After:
							parent = dragNodeOverNode.ParentNode;
							index = parent.IndexOf(dragNodeOverNode) + 1;
							break;
						case TreeNodeDD.AsChild:
							parent = dragNodeOverNode;
							index = dragNodeOverNode.Count;
							break;
					}

					// A failed move is logged and shown. The view is redrawn either way.
					try
					{
						this.OnPerformingAction("Move TreeNode");
						dNode.ChangeParent(parent, index, false);
					}
					catch (System.Exception ex)
					{
						VLog.Error("AE", "Move Node failed", ex, VPopup.Show);
					}

					this.Invalidate();
				}
			}

			// Every drop ends by clearing the helper and the tree-drop indicator.
			this.OnDragLeave(EventArgs.Empty);
		}

		protected override void OnDragLeave(EventArgs e)
		{
			// Resets both drag kinds and redraws the whole control so the drop indicators
			// disappear.
			bindToSourceHelper = null;

			this.dragNodeOverNode = null;
			this.dragNodeOverNodeTop = TreeNodeDD.None;

			this.Invalidate();
		}

		public void InvalidateDiagram()
		{
			this.Invalidate(diagramArea);
		}
	}
}
