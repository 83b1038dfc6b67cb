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

		/// <summary>
		/// Shift and left drag in the diagram: on release the keyframes inside the box become the
		/// selection. The box is in control coordinates, the keyframes' rectangles relative to the
		/// diagram (and, in the time view, to the tree position).
		/// </summary>
		private class SelectionBoxAction : AnimationEditControl.Action
		{
			readonly Point start;
			public Rectangle selectionBox;

			public SelectionBoxAction(AnimationEditControl edit, MouseEventArgs e)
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
		private class ZoomBoxAction : AnimationEditControl.Action
		{
			readonly Point start;
			public Rectangle selectionBox;

			public ZoomBoxAction(AnimationEditControl edit, MouseEventArgs e)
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
	}
}
