using System;
using System.IO;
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
	/// (<c>MachineManager.Local.MachineConfig.Remoting.NetRemoting.Port</c>) before phase 1; it
	/// announces itself to 127.0.0.1 (<c>Remoting.AnnounceIP</c>) and takes OSC remoting on a free UDP port.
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

			// Its machine config, handed in as the program's testing options take one: Art-Net on this machine's
			// loopback network, sACN (one universe out, one in) sent to this machine.
			var machineConfig = Zalrafen.Config.MachineConfigFile.CreateDefault();
			machineConfig.DMX.ArtNet.Enabled = true;
			machineConfig.DMX.ArtNet.NetworkIP = "127.0.0.0";
			machineConfig.DMX.sACN.Enabled = true;
			machineConfig.DMX.sACN.NetworkMode = Zalrafen.Config.MachineConfigFile.CDMX.CsACN.CNetworkMode.Unicast;
			machineConfig.DMX.sACN.UnicastDestinations.Add("127.0.0.1");
			machineConfig.DMX.sACN.OutputUniverseCount = machineConfig.DMX.sACN.InputUniverseCount = 1;
			string configFile = Path.Combine(dir, "machine.xml");
			Zalrafen.Config.ConfigIO<Zalrafen.Config.MachineConfigFile>.SaveToFullPath(machineConfig, configFile);
			UserStartupOptions.ParseStartupArguments(new[] { "-testing", "-vmc:" + configFile }, false);

			var form = new DorlaRo.PresenterForm();
			var renderer = new VRenderer(Project, form, form.WinRenderControl, null, null, true);
			MachineManager.Initialize(Zalrafen.Remoting4.MachineMode.Player);
			MachineManager.Local.MachineConfig.Remoting.NetRemoting.Port = FreeTcpPort();
			// The machine announces itself to this machine only, where Remote Shape's receiver listens.
			MachineManager.Local.MachineConfig.Remoting.AnnounceIP = "127.0.0.1";
			MachineManager.Local.MachineConfig.Remoting.OSC.Enabled = true;
			MachineManager.Local.MachineConfig.Remoting.OSC.Port = FreeUdpPort();
			renderer.UriManager = Project.UriManager;
			Initialize(renderer);
			sceneUser = new PresentationSceneUser();
			// As the programs end: the machine stops its listeners, so the test process can end.
			AppDomain.CurrentDomain.DomainUnload += (s, e) => MachineManager.Deinitialize();
			return Renderer = renderer;
		}

		/// <summary>A TCP port of this machine that is free now.</summary>
		public static int FreeTcpPort()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		/// <summary>A UDP port of this machine that is free now.</summary>
		public static int FreeUdpPort()
		{
			using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
				return ((IPEndPoint)udp.Client.LocalEndPoint).Port;
		}

		/// <summary>Takes the machine back after a Presenter's runner had the process's machine: its remoting and renderer start again.</summary>
		public static void TakeBack() => Initialize(Renderer);

		static void Initialize(VRenderer renderer)
		{
			MachineManager.Local.InitializeRemotingPhase1(renderer);
			renderer.Initialize(false, Project.Config.DeviceConfig, Project.Config.Layout.List.ToArray(), false, false, VRenderFlags.None, false, false);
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
