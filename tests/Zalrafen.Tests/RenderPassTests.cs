using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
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
	/// <summary>
	/// Input rides on the machine's render passes: each frame polls it once for every pass that runs and hands it to
	/// the scene shown, down to its nodes (the scenes of the layout's ports included).
	/// </summary>
	[Collection("Presenter")]
	public class RenderPassTests : IDisposable
	{
		private readonly string dir = Path.Combine(Path.GetTempPath(), "zalrafen-renderpass-" + Guid.NewGuid().ToString("N"));

		public RenderPassTests() { Directory.CreateDirectory(dir); }

		public void Dispose() { Directory.Delete(dir, true); }

		/// <summary>
		/// A presentation of a slide manager (it makes its slides; none of it counts for the licence) is published and
		/// played by the Presenter's runner; PageDown and PageUp pressed on its form reach the keyboard the slide
		/// manager listens to (the DirectInput keyboard) and go to the next slide and back.
		/// </summary>
		[Fact]
		public void PublishedSlides_GoOnWithPageDownAndBackWithPageUp()
		{
			TestMachine.Start();
			var pf = new ProjectFile("Slides");
			pf.Initialize(dir);
			var scene = new VScene();
			var slides = new SlideManager(scene, "slides");
			scene.MainContainer.Components.Add(slides);
			((VSingleLinkable)scene.MainContainer.Root).Out.LinkTo(slides);
			var uri = UriEx.FromDataPool(DataPool.Scenes, "Slides.vzs");
			var user = new DesignerSceneUser();
			user.IngestScene(scene, uri);
			user.SaveDesignerScene(scene.SceneHandle, uri, pf.UriManager, null, null);
			string vpr = Path.Combine(dir, "slides.vpr");
			Persistence.Publish(new Uri(vpr), pf, "*DefaultLayout*", new[] { scene.SceneHandle }, null, null, null);

			Zalrafen.Kernel.IO.ZipCompression.ZFileRead zip;
			var manifest = (SingleScenePresentationManifest)Persistence.GetManifest(File.OpenRead(vpr), out zip);
			var runner = new SingleScenePresentationRunner(vpr, manifest, zip, new Options { VprFile = vpr });
			var seen = new List<int>();
			try
			{
				Zalrafen.ImageProc.DDSDecoder.Init();
				Form form = runner.Initialize1();
				var renderer = (VRenderer)typeof(Runner).GetField("renderer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(runner);
				var handles = typeof(SingleScenePresentationRunner).GetField("sceneHandles", BindingFlags.NonPublic | BindingFlags.Instance);
				Keys[] keys = { Keys.Next, Keys.Prior };
				ulong next = 0;
				var watch = System.Diagnostics.Stopwatch.StartNew();
				var timer = new Timer { Interval = 20 };
				timer.Tick += (s, e) =>
				{
					ISceneHandle shown = ((ISceneHandle[])handles.GetValue(runner))?.FirstOrDefault(h => h != null && h.Port != null && h.SceneValid);
					if (shown != null && renderer.ClusterFrameCounter >= next)
					{
						// Some frames after each key, the slide shown.
						seen.Add(((SlideManager)shown.Scene.Components["slides"]).Current);
						if (seen.Count <= keys.Length)
							DesignerEditorsTests.Call(form, "OnKeyDown", new KeyEventArgs(keys[seen.Count - 1]));
						next = renderer.ClusterFrameCounter + 10;
					}
					if (seen.Count > keys.Length || watch.Elapsed.TotalSeconds > 30)
					{
						timer.Stop();
						form.Close();
					}
				};
				timer.Start();
				runner.Run();
			}
			finally
			{
				runner.Dispose();
				TestMachine.TakeBack();
			}
			Assert.Equal(new[] { 0, 1, 0 }, seen);
		}

		/// <summary>With Wrap on and every slide switched off, Next before the first slide finds none and returns.</summary>
		[Fact]
		public void NextBeforeTheFirstSlide_WithWrapAndNoActiveSlide_Returns()
		{
			TestMachine.Start();
			var scene = new VScene();
			var slides = new SlideManager(scene, "slides") { Wrap = true };
			scene.MainContainer.Components.Add(slides);
			foreach (VSlideManagerSlide slide in scene.MainContainer.Components.OfType<VSlideManagerSlide>())
				slide.Active = false;
			TestMachine.RunFrames(scene, 1);
			// Reset with an Int32 argument of -1, as a remote Reset call carries it: before the first slide.
			DesignerEditorsTests.Call(slides, "RESET", null, new VEventArgsInt32(-1));
			var next = System.Threading.Tasks.Task.Run(() => ((ISlideManager)slides).NextSlide());
			Assert.True(next.Wait(10000));
			Assert.Equal(-1, slides.CurrentSlideIndex);
		}

		/// <summary>A key and a click on the render output reach the key and mouse nodes of the scene shown.</summary>
		[Fact]
		public void KeyAndClickOnTheRenderOutput_ReachTheShownScenesNodes()
		{
			VRenderer renderer = TestMachine.Start();
			var scene = new VScene();
			var key = new InputKeyboard(scene, "key");
			var mouse = new InputWinMouse(scene, "mouse");
			TestMachine.RunFrames(scene, 1);
			Control output = renderer.CurrentRenderControl;
			DesignerEditorsTests.Call(output, "OnKeyDown", new KeyEventArgs(Keys.Next));
			DesignerEditorsTests.Call(output, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 30, 40, 0));
			TestMachine.RunFrames(scene, 1);
			Assert.Equal(Keys.Next, key.KeyCode);
			Assert.True(mouse.L);
		}

		/// <summary>A button pressed on the render output and released while the mouse node is switched off is up again once it is back on.</summary>
		[Fact]
		public void ClickReleasedWhileTheMouseNodeIsOff_LeavesTheButtonUp()
		{
			VRenderer renderer = TestMachine.Start();
			var scene = new VScene();
			var mouse = new InputWinMouse(scene, "mouse");
			TestMachine.RunFrames(scene, 1);
			Control output = renderer.CurrentRenderControl;
			DesignerEditorsTests.Call(output, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 30, 40, 0));
			TestMachine.RunFrames(scene, 1);
			Assert.True(mouse.L);
			mouse.Active = false;
			TestMachine.RunFrames(scene, 1);
			DesignerEditorsTests.Call(output, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 30, 40, 0));
			TestMachine.RunFrames(scene, 1);
			mouse.Active = true;
			TestMachine.RunFrames(scene, 1);
			Assert.False(mouse.L);
		}

		/// <summary>Links <paramref name="node"/> under the scene's root.</summary>
		static T Linked<T>(VScene scene, T node) where T : VLinkable
		{
			scene.MainContainer.Components.Add(node);
			((VSingleLinkable)scene.MainContainer.Root).Out.LinkTo(node);
			return node;
		}

		/// <summary>
		/// An orthogonal pixel space keeps the depth range of its coordinate system, as its perspective does: near to far
		/// along +z for left-handed, along -z for right-handed.
		/// </summary>
		[Fact]
		public void OrthogonalPixelSpace_TakesDepthAlongItsSystemsAxis()
		{
			var scene = new VScene();
			var space = Linked(scene, new PixelSpace(scene, "space"));
			space.Projection = PixelSpace.ProjectionType.Orthogonal;
			foreach (var system in new[] { VCoordinateSystem.LeftHanded, VCoordinateSystem.RightHanded })
			{
				space.System = system;
				TestMachine.RunFrames(scene, 1);
				var projection = ((AbsNode)space.FirstAbsNode).GetProjectionMatrix();
				float side = system == VCoordinateSystem.LeftHanded ? 1 : -1;
				float near = SlimDX.Vector3.TransformCoordinate(new SlimDX.Vector3(0, 0, side * (space.Near + 1)), projection).Z;
				float far = SlimDX.Vector3.TransformCoordinate(new SlimDX.Vector3(0, 0, side * (space.Far - 1)), projection).Z;
				Assert.True(0 < near && near < far && far < 1, system + ": " + near + " " + far);
			}
		}

		/// <summary>A mesh switched to inactive has its render node inactive in the next frame.</summary>
		[Fact]
		public void MeshSwitchedInactive_HasItsRenderNodeInactive()
		{
			var scene = new VScene();
			var mesh = Linked(scene, new VMesh(scene, "mesh"));
			TestMachine.RunFrames(scene, 1);
			mesh.Inactive = true;
			TestMachine.RunFrames(scene, 1);
			Assert.True(mesh.FirstAbsNode.Inactive);
		}

		/// <summary>A ground fog sets the device's ground fog from its colour, alpha, range, power and thickness.</summary>
		[Fact]
		public void GroundFog_SetsTheFogItsPropertiesGive()
		{
			var scene = new VScene();
			var fog = Linked(scene, new GroundFog(scene, "fog"));
			fog.Color = System.Drawing.Color.Red;
			fog.Alpha = 50;
			fog.Start = 5;
			fog.End = 20;
			fog.Power = 2;
			fog.Thickness = 25;
			TestMachine.RunFrames(scene, 1);
			var para = (Zalrafen.Kernel.Engine.GfxState.GroundFogPara)fog.FirstAbsNode.GetType()
				.GetField("fogPara", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(fog.FirstAbsNode);
			Assert.Equal(new[] { 5f, 20f, 2f, 0.25f }, new[] { para.start, para.end, para.falloff, para.density });
			Assert.Equal(System.Drawing.Color.FromArgb(128, 255, 0, 0).ToArgb(), (int)para.color);
		}
	}
}
