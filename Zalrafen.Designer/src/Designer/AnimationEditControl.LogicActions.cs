using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using Zalrafen.Kernel.Animation;
using Zalrafen.Kernel.CModel;

namespace Zalrafen.Designer
{
	partial class AnimationEditControl
	{
		/// <summary>A mouse offset in control pixels as logic units (screen = area + scale * (logic + logicPos)).</summary>
		Point ToLogicDelta(Point from, Point to)
		{
			return new Point((int)((to.X - from.X) / logicScale), (int)((to.Y - from.Y) / logicScale));
		}

		/// <summary>A control point as logic coordinates.</summary>
		PointF ToLogic(Point p)
		{
			return new PointF((float)((p.X - diagramArea.X) / logicScale - logicPos.X), (float)((p.Y - diagramArea.Y) / logicScale - logicPos.Y));
		}

		/// <summary>
		/// Left drag on a state: the selected states (at least the pressed one) move with the
		/// mouse. The action is announced before the first move only.
		/// </summary>
		private class StateMoveAction : AnimationEditControl.Action
		{
			readonly Point start;
			readonly StateDT[] dts;
			readonly Point[] startPos;
			bool moved;

			public StateMoveAction(AnimationEditControl edit, MouseEventArgs e, State state)
				: base(edit)
			{
				this.start = e.Location;
				ArrayList list = new ArrayList();
				list.Add(edit.stateDTGroup.Get(state));
				foreach (object o in edit.kfSelection.Get())
				{
					State s = o as State;
					if (s != null && s != state) list.Add(edit.stateDTGroup.Get(s));
				}
				dts = (StateDT[])list.ToArray(typeof(StateDT));
				startPos = new Point[dts.Length];
				for (int i = 0; i < dts.Length; i++) startPos[i] = dts[i].Rectangle.Location;
			}

			public override void OnMouseMove(MouseEventArgs e)
			{
				Point d = edit.ToLogicDelta(start, e.Location);
				if (!moved)
				{
					if (d.IsEmpty) return;
					moved = true;
					edit.OnPerformingAction("Move State");
				}
				for (int i = 0; i < dts.Length; i++)
					dts[i].Rectangle.Location = new Point(startPos[i].X + d.X, startPos[i].Y + d.Y);
				edit.Invalidate();
			}

			public override void OnMouseUp(MouseEventArgs e)
			{
				if (e.Button == MouseButtons.Left)
					edit.action = null;
			}
		}

		/// <summary>
		/// Left drag on a state's label: the label takes the side of the state the mouse points to
		/// (one of eight, by the angle from the state's centre).
		/// </summary>
		private class StateLabelMoveAction : AnimationEditControl.Action
		{
			static readonly StateLabelPos[] ByOctant =
			{
				StateLabelPos.Right, StateLabelPos.TopRight, StateLabelPos.Top, StateLabelPos.TopLeft,
				StateLabelPos.Left, StateLabelPos.BottomLeft, StateLabelPos.Bottom, StateLabelPos.BottomRight
			};

			readonly StateDT dt;

			public StateLabelMoveAction(AnimationEditControl edit, MouseEventArgs e, State state)
				: base(edit)
			{
				this.dt = edit.stateDTGroup.Get(state);
			}

			public override void OnMouseMove(MouseEventArgs e)
			{
				PointF p = edit.ToLogic(e.Location);
				Rectangle r = dt.Rectangle;
				double angle = Math.Atan2(-(p.Y - (r.Y + r.Height / 2f)), p.X - (r.X + r.Width / 2f));
				int octant = (int)Math.Round(angle / (Math.PI / 4));
				StateLabelPos pos = ByOctant[(octant + 8) % 8];
				if (pos != dt.LabelPos)
				{
					dt.LabelPos = pos;
					edit.Invalidate();
				}
			}

			public override void OnMouseUp(MouseEventArgs e)
			{
				if (e.Button == MouseButtons.Left)
					edit.action = null;
			}
		}

		/// <summary>
		/// Right drag from a state: a line follows the mouse, and releasing over another state
		/// connects the two by a new slice, the start state's mark at 0 and the other's at 1.
		/// </summary>
		private class CreateConnectionAction : AnimationEditControl.Action
		{
			readonly State from;
			public int X1, Y1, X2, Y2;

			public CreateConnectionAction(AnimationEditControl edit, MouseEventArgs e, State from)
				: base(edit)
			{
				this.from = from;
				X1 = X2 = e.X;
				Y1 = Y2 = e.Y;
			}

			public override void OnMouseMove(MouseEventArgs e)
			{
				X2 = e.X;
				Y2 = e.Y;
				edit.Invalidate();
			}

			public override void OnMouseUp(MouseEventArgs e)
			{
				if (e.Button != MouseButtons.Right) return;
				edit.action = null;
				bool overLabel;
				StateDT to = edit.stateDTGroup.Find(e.X, e.Y, out overLabel);
				if (to != null && to.state != from)
				{
					edit.OnPerformingAction("Create Connection");
					Slice slice = edit.animation.AddSlice();
					from.Marks.Add(slice, 0, 0, true);
					to.state.Marks.Add(slice, 1, 0, true);
				}
				edit.Invalidate();
			}
		}

		/// <summary>Left drag on a connection: its curve handle follows the mouse.</summary>
		private class ConnectionMoveAction : AnimationEditControl.Action
		{
			readonly ConnectionDT dt;
			readonly Point start;
			readonly double startX;
			readonly double startY;

			public ConnectionMoveAction(AnimationEditControl edit, MouseEventArgs e, ConnectionDT dt)
				: base(edit)
			{
				this.dt = dt;
				this.start = e.Location;
				this.startX = dt.HandleShiftX;
				this.startY = dt.HandleShiftY;
			}

			public override void OnMouseMove(MouseEventArgs e)
			{
				dt.HandleShiftX = startX + (e.X - start.X) / edit.logicScale;
				dt.HandleShiftY = startY + (e.Y - start.Y) / edit.logicScale;
				edit.Invalidate();
			}

			public override void OnMouseUp(MouseEventArgs e)
			{
				if (e.Button == MouseButtons.Left)
					edit.action = null;
			}
		}

		/// <summary>
		/// Left drag on an annotation: moves it, or on a handle moves the edges the handle names.
		/// </summary>
		private class AnnotationEditAction : AnimationEditControl.Action
		{
			readonly Annotation annotation;
			readonly AnnotationHandle handle;
			readonly Point start;
			readonly Rectangle startRect;
			bool moved;

			public AnnotationEditAction(AnimationEditControl edit, MouseEventArgs e, Annotation annotation, AnnotationHandle handle)
				: base(edit)
			{
				this.annotation = annotation;
				this.handle = handle;
				this.start = e.Location;
				this.startRect = annotation.Rectangle;
			}

			public override void OnMouseMove(MouseEventArgs e)
			{
				Point d = edit.ToLogicDelta(start, e.Location);
				if (!moved)
				{
					if (d.IsEmpty) return;
					moved = true;
					edit.OnPerformingAction("Edit Annotation");
				}

				int l = startRect.Left, t = startRect.Top, r = startRect.Right, b = startRect.Bottom;
				if (handle == AnnotationHandle.None)
				{
					l += d.X; r += d.X; t += d.Y; b += d.Y;
				}
				else
				{
					if ((handle & AnnotationHandle.Left) != 0) l = Math.Min(l + d.X, r - 1);
					if ((handle & AnnotationHandle.Right) != 0) r = Math.Max(r + d.X, l + 1);
					if ((handle & AnnotationHandle.Top) != 0) t = Math.Min(t + d.Y, b - 1);
					if ((handle & AnnotationHandle.Bottom) != 0) b = Math.Max(b + d.Y, t + 1);
				}
				annotation.Rectangle = Rectangle.FromLTRB(l, t, r, b);
				edit.Invalidate();
			}

			public override void OnMouseUp(MouseEventArgs e)
			{
				if (e.Button == MouseButtons.Left)
					edit.action = null;
			}
		}
	}
}
