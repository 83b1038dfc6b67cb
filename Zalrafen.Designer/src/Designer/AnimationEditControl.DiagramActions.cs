using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using Zalrafen.Kernel.Animation;

namespace Zalrafen.Designer
{
	partial class AnimationEditControl
	{
		static Rectangle BoxOf(Point a, Point b)
		{
			return Rectangle.FromLTRB(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));
		}

		/// <summary>A drag that spans a box from where it started to the mouse.</summary>
		private abstract class BoxAction : AnimationEditControl.Action
		{
			readonly Point start;
			public Rectangle selectionBox;

			protected BoxAction(AnimationEditControl edit, MouseEventArgs e)
				: base(edit)
			{
				this.start = e.Location;
				this.selectionBox = new Rectangle(e.Location, Size.Empty);
			}

			public override void OnMouseMove(MouseEventArgs e)
			{
				selectionBox = BoxOf(start, e.Location);
				edit.Invalidate();
			}
		}

		/// <summary>
		/// Shift and left drag in the diagram: on release the keyframes inside the box become the
		/// selection. The box is in control coordinates, the keyframes' rectangles relative to the
		/// diagram (and, in the time view, to the tree position).
		/// </summary>
		private class SelectionBoxAction : BoxAction
		{
			public SelectionBoxAction(AnimationEditControl edit, MouseEventArgs e) : base(edit, e) { }

			public override void OnMouseUp(MouseEventArgs e)
			{
				if (e.Button != MouseButtons.Left) return;
				edit.action = null;

				Rectangle box = selectionBox;
				box.Offset(-edit.diagramArea.X, -edit.diagramArea.Y - (edit.viewMode == AnimEditViewMode.Time ? edit.treePos.Y : 0));

				edit.kfSelection.BeginUpdate();
				edit.kfSelection.Clear();
				foreach (KeyFrameDT dt in edit.keyFrameDTGroup)
				{
					if (box.IntersectsWith(dt.Rectangle))
						edit.kfSelection.Add(dt);
				}
				edit.kfSelection.EndUpdate();
				edit.Invalidate();
			}
		}

		/// <summary>
		/// Control and middle drag in the diagram: on release the view shows the box's time span,
		/// and in the diagram view also its value span. Boxes of two pixels or less change nothing.
		/// </summary>
		private class ZoomBoxAction : BoxAction
		{
			public ZoomBoxAction(AnimationEditControl edit, MouseEventArgs e) : base(edit, e) { }

			public override void OnMouseUp(MouseEventArgs e)
			{
				if (e.Button != MouseButtons.Middle) return;
				edit.action = null;

				Rectangle box = selectionBox;
				if (box.Width > 2)
					edit.TimeRange = new DisplayRange(edit.GetTimeForMouse(box.Left), edit.GetTimeForMouse(box.Right));
				if (box.Height > 2 && edit.viewMode == AnimEditViewMode.Diagram)
					edit.YRange = new DisplayRange(edit.GetYForMouse(box.Bottom), edit.GetYForMouse(box.Top));
				edit.Invalidate();
			}
		}

		/// <summary>
		/// Left drag on an edge of the keyframe selection's time span: the selected keyframes are
		/// spread or squeezed between the other, fixed edge and the dragged one (snapped to the time
		/// grid). Each move starts from the positions at press time; a drag across the fixed edge
		/// is ignored.
		/// </summary>
		private class ScaleKFAction : AnimationEditControl.Action
		{
			readonly KeyFrameBase[] keyFrames;
			readonly double[] startPositions;
			readonly double fixedEdge;
			readonly double movedEdge;

			public ScaleKFAction(AnimationEditControl edit, MouseEventArgs e, bool dragMax)
				: base(edit)
			{
				ArrayList kfs = new ArrayList();
				foreach (object o in edit.kfSelection.Get())
					if (o is KeyFrameBase) kfs.Add(o);
				keyFrames = (KeyFrameBase[])kfs.ToArray(typeof(KeyFrameBase));
				startPositions = new double[keyFrames.Length];
				for (int i = 0; i < keyFrames.Length; i++) startPositions[i] = keyFrames[i].Position;

				fixedEdge = dragMax ? edit.kfSelection.MinKF : edit.kfSelection.MaxKF;
				movedEdge = dragMax ? edit.kfSelection.MaxKF : edit.kfSelection.MinKF;

				edit.OnPerformingAction("Scale Keyframes");
				Cursor.Current = Cursors.SizeWE;
			}

			public override void OnMouseMove(MouseEventArgs e)
			{
				double edge = edit.AlignToTimeGrid(edit.GetTimeForMouse(e.X));
				double factor = (edge - fixedEdge) / (movedEdge - fixedEdge);
				if (!(factor > 0)) return;

				for (int i = 0; i < keyFrames.Length; i++)
					keyFrames[i].Position = fixedEdge + (startPositions[i] - fixedEdge) * factor;

				edit.kfSelection.UpdateMinMax();
				edit.Invalidate();
				edit.OnKeyframesMoved();
			}

			public override void OnMouseUp(MouseEventArgs e)
			{
				if (e.Button == MouseButtons.Left)
					edit.action = null;
			}
		}

		/// <summary>
		/// Press on a keyframe (or, in the diagram view, on one of its curve handles): the pressed
		/// keyframe joins the selection (it replaces it unless Shift is held). Dragging the keyframe
		/// moves all selected keyframes in time (snapped to the grid) and, in the diagram view,
		/// the selected curve keyframes in value; dragging a handle changes that handle. Every
		/// move starts from the state at press time. The button that pressed ends the action.
		/// </summary>
		private class EditControlPointAction : AnimationEditControl.Action
		{
			readonly MouseButtons button;
			readonly Point start;
			readonly CPOver cpOver;
			readonly KeyFrameDT dt;
			readonly KeyFrameBase[] keyFrames;
			readonly double[] startPositions;
			readonly double[] startValues;
			readonly DVector startHandle;
			bool moved;

			public EditControlPointAction(AnimationEditControl edit, MouseEventArgs e, KeyFrameDT dt, CPOver cpOver)
				: base(edit)
			{
				this.button = e.Button;
				this.start = e.Location;
				this.dt = dt;
				this.cpOver = cpOver;

				if (!dt.Selected)
				{
					edit.kfSelection.BeginUpdate();
					if ((Control.ModifierKeys & Keys.Shift) == 0) edit.kfSelection.Clear();
					edit.kfSelection.Add(dt);
					edit.kfSelection.EndUpdate();
				}

				ArrayList kfs = new ArrayList();
				foreach (object o in edit.kfSelection.Get())
					if (o is KeyFrameBase) kfs.Add(o);
				keyFrames = (KeyFrameBase[])kfs.ToArray(typeof(KeyFrameBase));
				startPositions = new double[keyFrames.Length];
				startValues = new double[keyFrames.Length];
				for (int i = 0; i < keyFrames.Length; i++)
				{
					startPositions[i] = keyFrames[i].Position;
					SplineKeyFrameBase skf = keyFrames[i] as SplineKeyFrameBase;
					startValues[i] = skf != null ? skf.ValueY : 0;
				}

				SplineKeyFrameBase own = dt.kf as SplineKeyFrameBase;
				if (own != null)
					startHandle = cpOver == CPOver.Left ? own.HandleLeft : own.HandleRight;
				edit.Invalidate();
			}

			public override void OnMouseMove(MouseEventArgs e)
			{
				if (!moved)
				{
					if (Math.Abs(e.X - start.X) <= 1 && Math.Abs(e.Y - start.Y) <= 1) return;
					moved = true;
					edit.OnPerformingAction(cpOver == CPOver.CP ? "Move Keyframes" : "Change Keyframe Handle");
				}

				double dTime = (e.X - start.X) * edit.timeRangePerPixel;
				double dValue = (start.Y - e.Y) * edit.yRangePerPixel;
				bool diagram = edit.viewMode == AnimEditViewMode.Diagram;

				if (cpOver == CPOver.Left || cpOver == CPOver.Right)
				{
					SplineKeyFrameBase own = dt.kf as SplineKeyFrameBase;
					if (own == null || !diagram) return;
					DVector h = new DVector(startHandle.X + dTime, startHandle.Y + dValue);
					if (cpOver == CPOver.Left) own.HandleLeft = h;
					else own.HandleRight = h;
				}
				else
				{
					for (int i = 0; i < keyFrames.Length; i++)
					{
						double p = edit.AlignToTimeGrid(startPositions[i] + dTime);
						keyFrames[i].Position = p < 0 ? 0 : p;
						SplineKeyFrameBase skf = keyFrames[i] as SplineKeyFrameBase;
						if (diagram && skf != null) skf.ValueY = startValues[i] + dValue;
					}
					edit.kfSelection.UpdateMinMax();
				}

				edit.Invalidate();
				edit.OnKeyframesMoved();
			}

			public override void OnMouseUp(MouseEventArgs e)
			{
				if (e.Button == button)
					edit.action = null;
			}
		}
	}
}
