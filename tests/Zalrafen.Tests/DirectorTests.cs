using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using DorlaRo;
using Xunit;
using Zalrafen.Basics;
using Zalrafen.Designer;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using DataPool = Zalrafen.Remoting2.DataPool;

namespace Zalrafen.Tests
{
	/// <summary>The Presenter's director mode (.vzd): a director exported by the Designer, played with its default scene.</summary>
	[Collection("Presenter")]
	public class DirectorTests : IDisposable
	{
		private readonly string dir = Path.Combine(Path.GetTempPath(), "zalrafen-director-" + Guid.NewGuid().ToString("N"));

		public DirectorTests() { Directory.CreateDirectory(dir); }

		public void Dispose() { DesignerProjectTests.ForgetProjects(dir); }

		/// <summary>
		/// A project with two scenes of axes (the licence counts no axis; b's X is bound to a's), exported by the
		/// Designer's File, Export, Director into its pool; played by the Presenter's DirectorRunner as StartUp.Main
		/// joins it for "Demo.vzd -default:Second" after its licence call, with a data file beside it (Demo.xml) that sets
		/// the default scene's external.
		/// </summary>
		[Fact]
		public void ExportedDirector_PlaysItsDefaultScene()
		{
			ProjectManager manager = DesignerProjectTests.OpenProject(dir);
			foreach (var x in new[] { Tuple.Create("First", 1f), Tuple.Create("Second", 2.5f) })
			{
				var scene = new VScene();
				var a = new Axis(scene, "a") { PositionX = x.Item2 };
				VBinding.BindProperty(a, "PositionX", new Axis(scene, "b"), "PositionX");
				VProperty speed = ((VPropertyDescriptor)a.Properties["PositionX"]).VProperty;
				speed.MakeExtern();
				speed.External.Name = "Speed";
				Uri uri = ZalrafenUri.FromDataPool(DataPool.Scenes, x.Item1 + ".vzs");
				manager.DesignerSceneUser.IngestScene(scene, uri);
				Assert.True(manager.SaveScene(scene.SceneHandle, uri, false));
			}
			manager.ExportDirector(ZalrafenUri.FromDataPool(DataPool.Director, "Demo.vzd"), new RuntimeOptions(manager.CurrentProjectFile.Config));

			string vzd = Path.Combine(dir, "Demo.vzd");
			string seen = "timed out";
			try
			{
				// The data file beside the director, as StartUp.Main finds it, sets the default scene's external.
				File.WriteAllText(Path.ChangeExtension(vzd, "xml"), "<ZALRAFEN><Speed>7</Speed></ZALRAFEN>");
				var options = new Options { VprFile = vzd, DirectorDefault = "/Second", DataFile = Path.ChangeExtension(vzd, "xml"), AutoUpdateData = false };
				Zalrafen.Kernel.IO.ZipCompression.ZFileRead zip;
				var runner = new DirectorRunner(vzd, (DirectorManifest)Persistence.GetManifest(File.OpenRead(vzd), out zip), zip, options);
				Zalrafen.ImageProc.DDSDecoder.Init();
				Form form = runner.Initialize1();
				var renderer = (VRenderer)typeof(Runner).GetField("renderer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(runner);
				ulong shownAt = 0;
				var watch = System.Diagnostics.Stopwatch.StartNew();
				var timer = new Timer { Interval = 20 };
				timer.Tick += (s, e) =>
				{
					// The scene the runner set on the port; some frames later (or after 30 s) the director is closed.
					ISceneHandle shown = VCommonRemoting2.IRemoteScene.GetLoadedScenes(null).Cast<ISceneHandle>().FirstOrDefault(h => h.Port != null && h.SceneValid);
					if (shown != null && shownAt == 0) shownAt = renderer.ClusterFrameCounter;
					if (shownAt > 0 && renderer.ClusterFrameCounter > shownAt + 100)
						seen = string.Format("b.X={0} {1}", ((Axis)shown.Scene.Components["b"]).PositionX, shown.Scene.Components["b"].IsValid ? "valid" : "invalid");
					else if (watch.Elapsed.TotalSeconds < 30) return;
					timer.Stop();
					form.Close();
				};
				timer.Start();
				runner.Run();
				runner.Dispose();
			}
			finally
			{
				TestMachine.TakeBack();
			}
			Assert.Equal("b.X=7 valid", seen);
		}
	}
}
