using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DorlaRo;
using Xunit;
using Zalrafen.Basics;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using DataPool = Zalrafen.Remoting2.DataPool;

namespace Zalrafen.Tests
{
	/// <summary>The Presenter's runner takes the process's machine while it plays: nothing else runs meanwhile.</summary>
	[CollectionDefinition("Presenter", DisableParallelization = true)]
	public class PresenterCollection { }

	/// <summary>
	/// The Presenter (020): a presentation published with the kernel's publishing, played by the Presenter's own
	/// runner as StartUp.Main joins it after its licence call; the publishing's failure path; the performance
	/// counter under Mono (font generation, the statistics' frame timer); scenes set on the machine's port in turn.
	/// </summary>
	[Collection("Presenter")]
	public class PresenterTests : IDisposable
	{
		private readonly string dir = Path.Combine(Path.GetTempPath(), "zalrafen-presenter-" + Guid.NewGuid().ToString("N"));

		public PresenterTests() { Directory.CreateDirectory(dir); }

		public void Dispose() { Directory.Delete(dir, true); }

		/// <summary>
		/// A project with a scene (two axes, the second's X bound to the first's, the first's exposed as Speed: the licence
		/// counts no axis), saved as the Designer saves it; the returned handle is still taken in by its scene user.
		/// </summary>
		private ISceneHandle SavedScene(ProjectFile pf, string name = "Main")
		{
			TestMachine.Start();
			pf.Initialize(dir);
			var scene = new VScene();
			var a = new Axis(scene, "a") { PositionX = 2.5f };
			VBinding.BindProperty(a, "PositionX", new Axis(scene, "b"), "PositionX");
			VProperty speed = ((VPropertyDescriptor)a.Properties["PositionX"]).VProperty;
			speed.MakeExtern();
			speed.External.Name = "Speed";
			// Saved in the project's scenes, as the Designer saves a scene.
			var uri = UriEx.FromDataPool(DataPool.Scenes, name + ".vzs");
			var user = new DesignerSceneUser();
			user.IngestScene(scene, uri);
			user.SaveDesignerScene(scene.SceneHandle, uri, pf.UriManager, null, null);
			return scene.SceneHandle;
		}

		[Fact]
		public void PublishedPresentation_PlaysItsSplashThenItsScene()
		{
			var pf = new ProjectFile("Show");
			ISceneHandle scene = SavedScene(pf);
			// The project's hardware profile, active as the Presenter makes it active for its project.
			IProfile before = ActiveProfile.Profile;
			ActiveProfile.SetProfile(new IxsaZa.VProfile("Stage"), false);
			string vpr = Path.Combine(dir, "show.vpr");
			try { Persistence.Publish(new Uri(vpr), pf, "*DefaultLayout*", new[] { scene }, null, null, null); }
			finally { ActiveProfile.SetProfile(before, false); }

			// The Presenter plays it on this process's machine (a second machine can't start in one process: its
			// input method engine starts once); the test machine takes its machine back afterwards.
			try
			{
				string[] seen = Player.Play(new Options { VprFile = vpr });
				// The splash animation's value rises and falls again, frames go on, the published scene is shown and
				// validated with the value bound in it, under the published profile.
				Assert.Contains("fade rose", seen);
				Assert.Contains("fade fell", seen);
				Assert.Contains("frames went on", seen);
				Assert.Contains("scene shown: b.X=2.5 valid", seen);
				Assert.Contains("profile: copy of Stage", seen);
			}
			finally
			{
				TestMachine.TakeBack();
				ActiveProfile.SetProfile(before, false);
			}
		}

		[Fact]
		public void FailedPublish_LeavesNoPresentationFile()
		{
			var pf = new ProjectFile("Show");
			ISceneHandle scene = SavedScene(pf);
			// The project's icon can't be written (its image is gone) once the presentation's file is open.
			var icon = new System.Drawing.Bitmap(16, 16);
			icon.Dispose();
			pf.Config.General.Icon = icon;
			string vpr = Path.Combine(dir, "show.vpr");
			Assert.ThrowsAny<Exception>(() => Persistence.Publish(new Uri(vpr), pf, "*DefaultLayout*", new[] { scene }, null, null, null));
			Assert.False(File.Exists(vpr));
		}

		[Fact]
		public void SecondSceneOnThePort_IsValidatedEachFrame()
		{
			TestMachine.RunFrames(new VScene(), 2);
			var scene = new VScene();
			var cube = new VCube(scene, "cube");
			var size = new FloatValue(scene, "size");
			VBinding.BindProperty(size, "Value", cube, "SizeX");
			TestMachine.RunFrames(scene, 2);
			size.Value = 3;
			TestMachine.RunFrames(scene, 2);
			Assert.True(scene.Components.Cast<VComponent>().All(c => c.IsValid));
		}

		/// <summary>A texture font is generated for DejaVu Sans: font generation times itself with the machine's counter.</summary>
		[Fact]
		public void TextureFontIsGenerated()
		{
			VRenderer renderer = TestMachine.Start();
			var typeface = new System.Windows.Media.Typeface("DejaVu Sans");
			System.Windows.Media.GlyphTypeface glyphs;
			Assert.True(typeface.TryGetGlyphTypeface(out glyphs));
			Zalrafen.Fonts.VStyledTextureFont font = Zalrafen.Fonts.VStyledTextureFont.Get(new Zalrafen.Fonts.VTypeface2(typeface), glyphs,
				Zalrafen.Fonts.VFontQuality.Medium, default(Zalrafen.Fonts.VTextureFontSharpEffect), false, -1, new List<ushort> { 43, 76 }, renderer);
			Assert.NotNull(font);
		}

		/// <summary>The statistics' frame timer ("R") runs from the start of each frame to where the statistics stop it.</summary>
		[Fact]
		public void EachFrameStartsTheStatisticsTimer()
		{
			VRenderer renderer = TestMachine.Start();
			TestMachine.RunFrames(new VScene(), 1);
			Assert.True(renderer.PerfMeter.StopTimer(VRenderer.PERFORM, "R", System.Drawing.Color.Yellow));
		}

		/// <summary>StartUp.Main's command line: the options are compared lower-cased, the files keep the names given.</summary>
		[Fact]
		public void CommandLine_KeepsTheFileNamesGiven()
		{
			var options = new Options();
			Assert.True(StartUp.ParseArgs(new[] { "-KILL", "/shows/Demo.vpr", "/shows/Data.XML" }, options));
			Assert.Equal("/shows/Demo.vpr", options.VprFile);
			Assert.Equal("/shows/Data.XML", options.DataFile);
		}

		/// <summary>
		/// The data file beside the presentation, as StartUp.Main finds it, sets the shown scene's external Speed; rewritten
		/// while the presentation plays, it is read again, unless the command line says -n.
		/// </summary>
		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void DataFile_SetsTheShownScenesExternalsAndIsReadAgainOnChange(bool once)
		{
			var pf = new ProjectFile("Show");
			string vpr = Path.Combine(dir, "show.vpr");
			// A scene name of its own: values set on a shown scene turn up in the next scene of its name that this process plays.
			Persistence.Publish(new Uri(vpr), pf, "*DefaultLayout*", new[] { SavedScene(pf, "Data") }, null, null, null);
			string data = Path.ChangeExtension(vpr, "xml");
			File.WriteAllText(data, "<ZALRAFEN><Speed>7</Speed></ZALRAFEN>");
			var options = new Options { DataFile = data };
			StartUp.ParseArgs(once ? new[] { "-n", vpr } : new[] { vpr }, options);
			IProfile before = ActiveProfile.Profile;
			float first = 0;
			try
			{
				string[] seen = Player.Play(options, shown =>
				{
					first = ((Axis)shown.Scene.Components["a"]).PositionX;
					File.WriteAllText(data, "<ZALRAFEN><Speed>9</Speed></ZALRAFEN>");
				}, shown => !once && ((Axis)shown.Scene.Components["b"]).PositionX != 9);
				Assert.Equal(7, first);
				Assert.Contains(once ? "scene shown: b.X=7 valid" : "scene shown: b.X=9 valid", seen);
			}
			finally
			{
				TestMachine.TakeBack();
				ActiveProfile.SetProfile(before, false);
			}
		}

		/// <summary>
		/// Plays a presentation as StartUp.Main does after its licence call; <paramref name="onShown"/> sees its scene shown,
		/// and the play goes on while <paramref name="waitFor"/> holds (30 s at the most).
		/// </summary>
		static class Player
		{
			public static string[] Play(Options options, Action<ISceneHandle> onShown = null, Func<ISceneHandle, bool> waitFor = null)
			{
				string vpr = options.VprFile;
				Zalrafen.Kernel.IO.ZipCompression.ZFileRead zip;
				var manifest = (SingleScenePresentationManifest)Persistence.GetManifest(File.OpenRead(vpr), out zip);
				var runner = new SingleScenePresentationRunner(vpr, manifest, zip, options);
				Zalrafen.ImageProc.DDSDecoder.Init();
				Form form = runner.Initialize1();

				var seen = new List<string>();
				Func<string, object> field = name => typeof(SingleScenePresentationRunner).GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(runner);
				var renderer = (VRenderer)typeof(Runner).GetField("renderer", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(runner);
				var anim = (Zalrafen.Kernel.Animation.Animation)field("splashANIM");
				var fade = (Zalrafen.Kernel.Animation.PropertyChannel)anim.Channels.Cast<object>().Single();
				float last = 0;
				ulong shownAt = 0;
				var watch = System.Diagnostics.Stopwatch.StartNew();
				var timer = new Timer { Interval = 20 };
				timer.Tick += (s, e) =>
				{
					float value = (float)fade.VProperty.Value;
					if (value > last) seen.Add("fade rose");
					if (value < last) seen.Add("fade fell");
					last = value;
					// The published scene, once the runner has set it on the layout's port.
					ISceneHandle shown = ((ISceneHandle[])field("sceneHandles"))?.FirstOrDefault(h => h != null && h.Port != null && h.SceneValid);
					if (shown != null && shownAt == 0)
					{
						shownAt = renderer.ClusterFrameCounter;
						onShown?.Invoke(shown);
					}
					// Some frames after the scene is shown and what the test waits for holds (or after 30 s), the presentation is closed.
					bool done = shownAt > 0 && renderer.ClusterFrameCounter > shownAt + 100 && (waitFor == null || shown == null || !waitFor(shown));
					if (done || watch.Elapsed.TotalSeconds > 30)
					{
						timer.Stop();
						seen.Add(done ? "frames went on" : "timed out");
						if (shown != null) seen.Add(string.Format("scene shown: b.X={0} {1}", ((Axis)shown.Scene.Components["b"]).PositionX, shown.Scene.Components["b"].IsValid ? "valid" : "invalid"));
						seen.Add("profile: " + ((IxsaZa.VProfile)ActiveProfile.Profile).Name);
						form.Close();
					}
				};
				timer.Start();
				runner.Run();
				runner.Dispose();
				return seen.Distinct().ToArray();
			}
		}
	}
}
