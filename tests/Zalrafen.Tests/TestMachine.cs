using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Sys;

namespace Zalrafen.Tests
{
	/// <summary>
	/// The one machine of the test process, started as the Presenter's start does after its licence call
	/// (StartUp's Initialize1): a PresenterForm, a VRenderer on it, MachineManager.Initialize(Player),
	/// remoting phase 1 with the renderer, renderer.Initialize with the project's layouts.
	/// <code>
	/// TestMachine.Start();                    // idempotent; later calls return the same renderer
	/// TestMachine.RunFrames(scene, 10);       // shows the scene on the renderer, renders 10 frames
	/// TestMachine.Renderer, TestMachine.Project
	/// </code>
	/// Its .NET remoting listens on a free port of this machine, set in its machine config
	/// (<c>MachineManager.Local.MachineConfig.Remoting.NetRemoting.Port</c>) before phase 1.
	/// </summary>
	public static class TestMachine
	{
		static PresentationSceneUser sceneUser;

		public static VRenderer Renderer { get; private set; }
		public static ProjectFile Project { get; private set; }

		public static VRenderer Start()
		{
			if (Renderer != null) return Renderer;
			string dir = Path.Combine(Path.GetTempPath(), "zalrafen-testmachine-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			Project = new ProjectFile("TestMachine");
			Project.Initialize(dir);

			var form = new DorlaRo.PresenterForm();
			var renderer = new VRenderer(Project, form, form.WinRenderControl, null, null, true);
			MachineManager.Initialize(Zalrafen.Remoting4.MachineMode.Player);
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			MachineManager.Local.MachineConfig.Remoting.NetRemoting.Port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			renderer.UriManager = Project.UriManager;
			MachineManager.Local.InitializeRemotingPhase1(renderer);
			renderer.Initialize(false, Project.Config.DeviceConfig, Project.Config.Layout.List.ToArray(), false, false, VRenderFlags.None, false, false);
			sceneUser = new PresentationSceneUser();
			// As the programs end: the machine stops its listeners, so the test process can end.
			AppDomain.CurrentDomain.DomainUnload += (s, e) => MachineManager.Deinitialize();
			return Renderer = renderer;
		}

		/// <summary>Shows <paramref name="scene"/> (taken in once) as the Presenter's runner does and renders <paramref name="frames"/> frames.</summary>
		public static void RunFrames(VScene scene, int frames)
		{
			Start();
			if (scene.SceneHandle == null) sceneUser.IngestScene(scene, "*test*" + Guid.NewGuid().ToString("N"), null);
			Renderer.RenderLayoutManager.SetScene(scene.SceneHandle);
			for (int i = 0; i < frames; i++) Renderer.Render();
		}
	}
}
