using System.Windows.Forms;
using Zalrafen.Kernel.Animation;

namespace Zalrafen.Designer
{
	partial class AnimationEditControl
	{
		/// <summary>
		/// A mouse or key interaction in progress (drag, pan, box selection, ...). The control
		/// hands it every event until it sets edit.action to null. By default an action takes
		/// all mouse moves and leaves the hover area as requested.
		/// </summary>
		private abstract class Action
		{
			protected AnimationEditControl edit;

			protected Action(AnimationEditControl edit)
			{
				this.edit = edit;
			}

			/// <summary>False lets the control's own hover handling go on while the action runs.</summary>
			public virtual bool NeedMouseMove
			{
				get { return true; }
			}

			/// <summary>Maps a hover area the control wants to set while the action runs.</summary>
			public virtual MouseOver FilterMouseOver(MouseOver mo)
			{
				return mo;
			}

			public virtual void OnMouseDown(MouseEventArgs e) { }
			public virtual void OnMouseMove(MouseEventArgs e) { }
			public virtual void OnMouseUp(MouseEventArgs e) { }
			public virtual void OnKeyDown(KeyEventArgs e) { }
			public virtual void OnKeyUp(KeyEventArgs e) { }
		}

		/// <summary>
		/// A drag started in a channel's value editor: moves and the release go to the editor,
		/// which ends the action.
		/// </summary>
		private class ValueEditorAction : Action
		{
			readonly ValueEditor editor;

			public ValueEditorAction(AnimationEditControl edit, ValueEditor editor)
				: base(edit)
			{
				this.editor = editor;
			}

			public override void OnMouseMove(MouseEventArgs e)
			{
				editor.MouseMove(e);
			}

			public override void OnMouseUp(MouseEventArgs e)
			{
				editor.MouseUp(e);
			}
		}

		private partial class MarkerMoveAction
		{
			int startX;
			double startPos;
			StateMark mark;
			Operation op;
		}
	}
}
