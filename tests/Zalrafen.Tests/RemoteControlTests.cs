using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using Zalrafen.Basics;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Remoting;
using Zalrafen.Kernel.Sys;
using Zalrafen.OSC;
using Zalrafen.Remoting2;
using Zalrafen.Remoting2.Helpers;
using Zalrafen.Remoting2.Scheduling;
using Zalrafen.RemoteShape;

namespace Zalrafen.Tests
{
	/// <summary>
	/// Remote control of the running test machine: its announcement in Remote Shape, the remote scene
	/// clients (REMOTE/2.0's RemoteScene, REMOTE/1.0's SolbeDoremoteHelper), OSC remoting on a scene's externals.
	/// </summary>
	public class RemoteControlTests
	{
		static int Port { get { return MachineManager.Local.MachineConfig.Remoting.NetRemoting.Port; } }

		/// <summary>A scene with a switcher whose Case is exposed as Speed_1 (now 1) and whose Set method is exposed.</summary>
		static VScene ExposingScene()
		{
			var scene = new VScene();
			var sw = new Switcher(scene, "sw", 8);
			VProperty caseProperty = ((VPropertyDescriptor)sw.Properties["Case"]).VProperty;
			caseProperty.MakeExtern();
			caseProperty.External.Name = "Speed_1";
			sw.Methods["Set"].MakeExtern();
			sw.Case = 1;
			return scene;
		}

		/// <summary>The exposing scene saved into the project's scene pool as the Designer saves it; returns its file name.</summary>
		static string SaveScene()
		{
			TestMachine.Start();
			VScene scene = ExposingScene();
			string file = "Remote" + Guid.NewGuid().ToString("N") + ".vzs";
			Uri uri = UriEx.FromDataPool(DataPool.Scenes, file);
			var user = new DesignerSceneUser();
			user.IngestScene(scene, uri);
			user.SaveDesignerScene(scene.SceneHandle, uri, TestMachine.Project.UriManager, null, null);
			user.ReleaseScene(scene.SceneHandle);
			return file;
		}

		/// <summary>The switcher of the scene a client loaded from <paramref name="file"/>.</summary>
		static Switcher Loaded(string file)
		{
			ISceneHandle handle = SceneUserBase.GetAllScenes(SceneUserType.Any, true)
				.Single(h => string.Equals(h.Identity + ".vzs", file, StringComparison.OrdinalIgnoreCase));
			return (Switcher)handle.Scene.Components["sw"];
		}

		/// <summary>Runs <paramref name="client"/> on a thread of its own while the machine renders frames.</summary>
		static void WhileRendering(Action client)
		{
			Exception failure = null;
			var thread = new Thread(() => { try { client(); } catch (Exception ex) { failure = ex; } }) { IsBackground = true };
			thread.Start();
			DateTime until = DateTime.Now.AddSeconds(60);
			while (thread.IsAlive && DateTime.Now < until)
			{
				Application.DoEvents();
				TestMachine.Renderer.Render();
				Thread.Sleep(5);
			}
			Assert.False(thread.IsAlive, "the client got no reply");
			if (failure != null) throw new Exception("client failed", failure);
		}

		/// <summary>
		/// Runs one frame of the scene itself, as the renderer does for its render item, then goes back to the
		/// item shown (a scene set on a layout port runs no frames of its own here: its connect node stays blocked).
		/// </summary>
		static void RunSceneFrame(VScene scene)
		{
			IRenderItem shown = TestMachine.Renderer.CurrentRenderItem;
			TestMachine.Renderer.Render(scene, new VRenderContext());
			TestMachine.Renderer.Render(shown, new VRenderContext());
		}

		/// <summary>The client's callbacks: the sync points the machine reaches.</summary>
		class SyncPoints : MarshalByRefObject, IAsyncHandler
		{
			readonly AutoResetEvent reached = new AutoResetEvent(false);
			public ulong When;

			public void SyncPoint(uint cmdID, ulong when, int tag) { When = when; reached.Set(); }
			public void ASyncError(uint cmdID, ulong time, SolbeDoremotingException ex) { }
			public bool Wait() { return reached.WaitOne(10000); }
		}

		/// <summary>The machine announces itself (to this machine, as its config says): Remote Shape's server browser offers it.</summary>
		[Fact]
		public void RemoteShapeFindsTheAnnouncedMachine()
		{
			TestMachine.Start();
			using (var browser = new ServerBrowser())
			{
				browser.CreateControl();
				var find = (ToolStripSplitButton)typeof(ServerBrowser).GetField("tsFindServer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(browser);
				Func<bool> offered = () => find.DropDownItems.Cast<ToolStripItem>().Any(i => i.Text == MachineManager.Local.Name);
				for (DateTime until = DateTime.Now.AddSeconds(15); !offered() && DateTime.Now < until; Thread.Sleep(20))
					Application.DoEvents();
				Assert.True(offered());
			}
		}

		static void Click(Document document, string item)
		{
			((ToolStripItem)typeof(Document).GetField(item, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(document)).PerformClick();
		}

		/// <summary>
		/// Remote Shape's document on a Bezier surface of the machine, reached through the machine's shaping service:
		/// its soft edge, warp grid and test pattern edits reach the surface; undo, save and load of the system shape.
		/// </summary>
		[Fact]
		public void RemoteShapeEditsTheMachinesBezierSurface()
		{
			Shape shape = MachineSurface(out IZalrafenShape surface, out ISolbeDoremoteShaping shaping);
			string systemShape = System.IO.Path.Combine(IOConstants.ZALRAFEN_APP_DATA_PATH, "SystemShapes", surface.ID + ".vsh");
			try
			{
				using (var document = new Document(shape, shaping.TestPatternNames))
				using (var properties = new PropertyEditor { Document = document })
				{
					((NumericUpDown)typeof(PropertyEditor).GetField("numSEl", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(properties)).Value = 15;
					Assert.Equal(15f, surface.ShapeData.SoftedgeLeft);

					float[] before = surface.ShapeData.ControlPoints;
					document.SaveUndo();
					var corner = document.CurrentShapeData[0, 0];
					document.CurrentShapeData[0, 0] = new System.Drawing.PointF(corner.X + 0.1f, corner.Y);
					document.CreatePatch();
					Assert.NotEqual(before, surface.ShapeData.ControlPoints);
					Click(document, "tsUndo");
					Assert.Equal(before, surface.ShapeData.ControlPoints);

					Click(document, "tsPattern5");
					Assert.Equal("GridHV", typeof(VBezierSurface).GetField("testPattern", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(surface));

					Click(document, "tsSave");
					surface.ShapeData = new VShapeData();
					Click(document, "tsLoad");
					Assert.Equal(15f, surface.ShapeData.SoftedgeLeft);
					Assert.Equal(15f, document.CurrentShapeData.SoftedgeLeft);
				}
			}
			finally
			{
				System.IO.File.Delete(systemShape);
			}
		}

		[Fact]
		public void RemoteSceneLoadsASceneAndSetsItsExternalNowAtTheNextFrameAndAtATime()
		{
			string file = SaveScene();
			WhileRendering(() =>
			{
				RemoteScene.InitCallbackServer(TestMachine.FreeTcpPort());
				RemoteScene machine = RemoteScene.Connect("localhost", Port);
				Assert.Contains(file, machine.GetAvailableScenes());
				RemoteScene scene = machine.LoadScene(file);
				Switcher sw = Loaded(file);
				Assert.Equal(new[] { "/Set", "/Speed_1" }, scene.Externals.Select(e => e.Name).OrderBy(n => n));

				var speed = (IExternalProperty)scene.Externals["/Speed_1"];
				Assert.Equal(1, speed.Value);
				speed.Value = 2;
				Assert.Equal(2, sw.Case);

				var syncPoints = new SyncPoints();
				scene.SetPropertiesInvokeMethods(new[] { "/Speed_1" }, new object[] { 4 }, null, null, ScheduledCommand.NEXTFRAME, syncPoints);
				scene.SyncPoint(1, ScheduledCommand.NEXTFRAME, syncPoints);
				Assert.True(syncPoints.Wait());
				Assert.Equal(4, sw.Case);

				ulong at = machine.Now + 10;
				scene.SetPropertiesInvokeMethods(new[] { "/Speed_1" }, new object[] { 5 }, null, null, at, syncPoints);
				scene.SyncPoint(2, at, syncPoints);
				Assert.True(syncPoints.Wait());
				Assert.Equal(at, syncPoints.When);
				Assert.Equal(5, sw.Case);

				((IExternalMethod)scene.Externals["/Set"]).Invoke(3);
				Assert.False(scene.Externals.TryGetValue("/Nope", out IExternal nope));
				Assert.Throws<SolbeDoremotingException>(() => machine.LoadScene("Nope"));
			});
			// The call waits in the scene's queue until the scene runs a frame.
			Switcher loaded = Loaded(file);
			RunSceneFrame((VScene)loaded.Site);
			Assert.Equal(3, loaded.Case);
		}

		[Fact]
		public void SolbeDoremoteHelperListsScenesUnderASlashAndSetsTheExternal()
		{
			string file = SaveScene();
			WhileRendering(() =>
			{
				var machine = new SolbeDoremoteHelper("localhost", Port);
				Assert.Contains("/" + file, machine.GetExistingScenes());
				ZalrafenSceneHelper scene = machine.LoadScene("/" + file, LoadBehavior.LoadNew);
				Assert.Contains(scene.GetExternals(), e => e.Name == "/Speed_1" && e.Type == VExternalType.Integer);
				Assert.Equal(1, scene.GetProperty("/Speed_1"));
				scene.SetProperty("/Speed_1", 6);
				Assert.Equal(6, scene.GetProperty("/Speed_1"));
				scene.InvokeMethod("/Set");
				Assert.Throws<SolbeDoremotingException>(() => scene.GetProperty("/Nope"));
				Assert.Throws<SolbeDoremotingException>(() => machine.LoadScene("/Nope.vzs", LoadBehavior.LoadNew));
			});
			Switcher sw = Loaded(file);
			RunSceneFrame((VScene)sw.Site);
			Assert.Equal(0, sw.Case);
		}

		/// <summary>A batch ended into an outer one and flushed with it is not sent again when the outer batch ends.</summary>
		[Fact]
		public void SolbeDoremoteHelperSendsAFlushedInnerBatchOnce()
		{
			string file = SaveScene();
			WhileRendering(() =>
			{
				ZalrafenSceneHelper scene = new SolbeDoremoteHelper("localhost", Port).LoadScene("/" + file, LoadBehavior.LoadNew);
				scene.BeginBatch();
				scene.BeginBatch();
				scene.SetProperty("/Speed_1", 2);
				scene.EndBatch();
				scene.FlushCurrentBatch();
				Assert.Equal(2, scene.GetProperty("/Speed_1"));
				scene.SetProperty("/Speed_1", 5);
				scene.EndBatch();
				Assert.Equal(5, scene.GetProperty("/Speed_1"));
			});
		}

		/// <summary>An OSC bundle to the machine's OSC remoting port sets the external of the scene shown.</summary>
		[Fact]
		public void OscRemotingSetsTheExternalOfTheSceneShown()
		{
			TestMachine.Start();
			VScene scene = ExposingScene();
			var sw = (Switcher)scene.Components["sw"];
			TestMachine.RunFrames(scene, 1);
			using (var osc = new UdpWriter("127.0.0.1", MachineManager.Local.MachineConfig.Remoting.OSC.Port))
				osc.Send(new OscBundle(0, new OscElement("/Speed_1", new object[] { 7 })));
			for (int i = 0; i < 200 && sw.Case != 7; i++)
			{
				Thread.Sleep(10);
				TestMachine.RunFrames(scene, 1);
			}
			Assert.Equal(7, sw.Case);
		}

		/// <summary>A new Bezier surface on the machine, as Remote Shape's shape reached through the machine's shaping service.</summary>
		static Shape MachineSurface(out IZalrafenShape surface, out ISolbeDoremoteShaping shaping)
		{
			var scene = new VScene();
			string name = "surface" + Guid.NewGuid().ToString("N");
			surface = new VBezierSurface(scene, name);
			TestMachine.RunFrames(scene, 1);
			shaping = (ISolbeDoremoteShaping)Activator.GetObject(typeof(ISolbeDoremoteShaping),
				string.Format("tcp://localhost:{0}/ZALRAFEN/SHAPING/1.0", Port));
			var shape = new Shape(new Server("localhost"), name);
			shape.SetIShape(shaping.GetCurrentShapes().Single(s => s.ID == name));
			return shape;
		}

		/// <summary>Reset on an edge whose low and inner ramps were both changed gives the surface that edge's default ramp.</summary>
		[Fact]
		public void RemoteShapeResetsAnEdgesRamp()
		{
			Shape shape = MachineSurface(out IZalrafenShape surface, out ISolbeDoremoteShaping shaping);
			using (var document = new Document(shape, shaping.TestPatternNames))
			using (var properties = new PropertyEditor { Document = document })
			{
				Func<string, object> field = n => typeof(PropertyEditor).GetField(n, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(properties);
				((NumericUpDown)field("numSELl")).Value = 20;
				((NumericUpDown)field("numSEHl")).Value = 80;
				typeof(Button).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(field("bResetL"), new object[] { EventArgs.Empty });
				Assert.Equal(0f, surface.ShapeData.RampLowLeft);
				Assert.Equal(100f, surface.ShapeData.RampInner);
			}
		}

		/// <summary>A server whose host went down after it connected shows the failure of the next fetch in red.</summary>
		[Fact]
		public void RemoteShapeServerShowsAFailedFetchInRed()
		{
			TestMachine.Start();
			var server = new Server("localhost");
			typeof(Server).GetField("remoteShaping", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(server,
				Activator.GetObject(typeof(ISolbeDoremoteShaping), string.Format("tcp://localhost:{0}/ZALRAFEN/SHAPING/1.0", TestMachine.FreeTcpPort())));
			server.GetShapes();
			Assert.Equal(System.Drawing.Color.Red, server.TextColor);
		}
	}
}
