using System;
using System.IO;
using Xunit;
using Zalrafen.Basics;
using Zalrafen.Designer;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;

namespace Zalrafen.Tests
{
	/// <summary>The Designer's main area: a scene document's undo history, the project archive (Export / Import Archive).</summary>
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
			undo.Push("3", scene);

			Assert.Equal("3", undo.UndoAction);
			undo.Pop();
			Assert.Equal("2", undo.UndoAction);
			undo.Pop();
			Assert.Null(undo.UndoAction);
			Assert.Null(undo.Pop());
		}

		[Fact]
		public void ProjectArchiveTakesTheFilteredFilesAndImportGivesBackTheProject()
		{
			string dir = Path.Combine(Path.GetTempPath(), "zalrafen-archive-" + Guid.NewGuid().ToString("N"));
			string project = Path.Combine(dir, "project"), target = Path.Combine(dir, "imported"), archive = Path.Combine(dir, "demo.zip");
			foreach (string d in new[] { "Scenes", "Temp", "User", "Repository" })
				Directory.CreateDirectory(Path.Combine(project, d));
			File.WriteAllText(Path.Combine(project, "Demo.vzp"), "project");
			File.WriteAllText(Path.Combine(project, "Scenes", "notes.txt"), "scene folder");
			File.WriteAllText(Path.Combine(project, "Temp", "cache.tmp"), "left out");
			try
			{
				var pf = new ProjectFile("Demo");
				pf.Initialize(project);
				using (FileStream fs = File.Create(archive))
					ProjectManagement.Archive(pf, fs, null, null);

				string opened = ProjectManagement.Extract(archive, target, false, null);

				Assert.Equal(Path.Combine(target, "Demo.vzp"), opened);
				Assert.Equal("scene folder", File.ReadAllText(Path.Combine(target, "Scenes", "notes.txt")));
				Assert.False(File.Exists(Path.Combine(target, "Temp", "cache.tmp")));
			}
			finally
			{
				Directory.Delete(dir, true);
			}
		}
	}
}
