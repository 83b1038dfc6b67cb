/*
 * Checks a scene's undo history: Push records an action name with the scene as it stands then, Pop
 * hands that state back as a separate scene object, and the capacity given to the buffer keeps
 * only the newest actions.
 */
using Xunit;
using Zalrafen.Basics;
using Zalrafen.Designer;
using Zalrafen.Kernel.Sys;

namespace Zalrafen.Tests
{
	/// <summary>The Designer's main area: a scene document's undo history.</summary>
	public class DesignerMainTests
	{
		[Fact]
		public void UndoGivesBackTheSceneAsItWasBeforeTheAction()
		{
			var scene = new VScene();
			var a = new FloatValue(scene, "a");
			a.Value = 1f;
			var undo = new UndoBuffer(10);
			undo.Push("Set a", scene);
			a.Value = 5f;

			Assert.Equal("Set a", undo.UndoAction);
			// The popped scene still has a at 1, though a was set to 5 after Push.
			var before = (VScene)undo.Pop();
			Assert.NotSame(scene, before);
			Assert.Equal(1f, ((FloatValue)before.Components["a"]).Value);
			Assert.Null(undo.UndoAction);
		}

		[Fact]
		public void OnlyTheNewestActionsStayUndoable()
		{
			var scene = new VScene();
			var undo = new UndoBuffer(2);
			undo.Push("1", scene);
			undo.Push("2", scene);
			// With capacity 2, this third push drops "1", so two pops empty the buffer and the
			// next Pop gives null.
			undo.Push("3", scene);

			Assert.Equal("3", undo.UndoAction);
			undo.Pop();
			Assert.Equal("2", undo.UndoAction);
			undo.Pop();
			Assert.Null(undo.UndoAction);
			Assert.Null(undo.Pop());
		}
	}
}
