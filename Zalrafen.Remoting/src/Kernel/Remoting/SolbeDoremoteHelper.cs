using System;
using System.Drawing;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;


namespace Zalrafen.Kernel.Remoting
{
	#region SolbeDoremoteHelper

	/// <summary>
	/// Small helper code handling remote connections.
	/// 
	/// Use this class to open up remote connections to Zalrafen' <see cref="ISolbeDoremote" />
	/// interface which gives access to the running Zalrafen instance.
	/// 
	/// Create a new sceneHelper object by calling the constructor.
	/// </summary>
	public class SolbeDoremoteHelper
	{
		internal const string SCHEME			= "tcp";
		internal const int    PORT				= 19200;
		internal const string SERVICE			= "ZALRAFEN/REMOTE/1.0";

		/// <summary>
		/// This is the local port on which this process listens for scene event callbacks. It is
		/// read only when the callback channel is first created.
		/// </summary>
		private static int callbackTcpPort = 19199;   // Default client callback port

		private ISolbeDoremote zalrafen;

		/// <summary>
		/// The instance of ISolbeDoremote used to access Zalrafen' public interface. 
		/// </summary>
		public ISolbeDoremote Zalrafen
		{
			get { return this.zalrafen; }
		}


		/// <summary>
		/// Gets the version of Zalrafen this object is connected with. 
		///  During runtime Zalrafen should always have the same version as
		///  the remote object but it can be different in the design objects.
		/// </summary>
		public virtual Version Version
		{
			// Each property getter below is a separate remote call on every access. Nothing is
			// cached.
			get { return this.zalrafen.Version; }
		}

		/// <summary>
		/// The name of the machine the scene runs on.
		/// </summary>
		public virtual String MachineName
		{
			get { return this.zalrafen.MachineName; }
		}

		/// <summary>
		/// The ID of the machine (0 for master).
		/// </summary>
		public virtual int MachineID
		{
			get { return this.zalrafen.MachineID; }
		}

		/// <summary>
		/// The workgroup ID this Zalrafen is running under. Can be -1.
		/// </summary>
		public virtual int GroupID
		{
			get { return this.zalrafen.GroupID; }
		}
		/// <summary>
		/// True if Zalrafen is still running in Admin mode.
		/// </summary>
		public virtual bool DesignMode
		{
			get { return this.zalrafen.DesignMode; }
		}

		/// <summary>
		/// The currently active scene
		/// </summary>
		public virtual ZalrafenSceneHelper ActiveScene
		{
			get 
			{
				// A null remote scene is mapped to null, because the ZalrafenSceneHelper
				// constructor throws on null.
				IZalrafenScene var = this.zalrafen.ActiveScene;
				if (var == null)
					return null;
				return new ZalrafenSceneHelper(var);
			}
		}

		/// <summary>
		/// Creates an instance of a <see cref="SolbeDoremoteHelper" /> using the default
		/// port and service on the given host.
		/// </summary>
		/// <param name="host">Host name or IP address running the Remote Scene</param>
		public SolbeDoremoteHelper(String host) : this(host, PORT, SERVICE) { }

		/// <summary>
		/// Creates an instance of a <see cref="SolbeDoremoteHelper" /> using the given port and default service on the
		/// host.
		/// </summary>
		/// <param name="host">Host name or IP address running the Remote Scene</param>
		/// <param name="port">The TCP port the target Zalrafen is listening to.</param>
		public SolbeDoremoteHelper(String host, int port) : this(host, port, SERVICE) { }
		
		/// <summary>
		/// Creates an instance of a <see cref="SolbeDoremoteHelper" /> using the given host, port and service name.
		/// </summary>
		/// <param name="host">Host name or IP address running the Remote Scene</param>
		/// <param name="port">The TCP port the target Zalrafen is listening to.</param>
		/// <param name="service">The non default service name.</param>
		public SolbeDoremoteHelper(String host, int port, String service) : this(new UriBuilder(SCHEME, host, port, service).Uri) { }

		/// <summary>
		/// Creates an instance of a <see cref="SolbeDoremoteHelper" />  using the given URI as the connection identifier.
		/// </summary>
		/// <param name="uri">The URI used to connect.</param>
		public SolbeDoremoteHelper(Uri uri)
		{
			if (uri == null)
				throw new ArgumentNullException("uri");

			// Activator.GetObject only creates a transparent proxy. No connection is attempted
			// until the first call, so an unreachable host fails later, not here.
			this.zalrafen = (ISolbeDoremote)Activator.GetObject(typeof(ISolbeDoremote), uri.ToString());
		}

		/// <summary>
		/// This must run before the first SubscribeEvent anywhere in the process. After the channel
		/// exists the port is fixed and this throws.
		/// </summary>
		public static void SetCallbackTcpPort(int tcpPort)
		{
			if (TCP != null)
				throw new InvalidOperationException("TcpServerChannel already initialized. Please set the callback tcp port before calling SubscribeEvent()");

			callbackTcpPort = tcpPort;
		}


		/// <summary>
		/// This channel is shared by all helpers and scene helpers in the process. It is created at
		/// most once and never unregistered.
		/// </summary>
		private static TcpServerChannel TCP = null;

		internal static void InitTcpServer()
		{
			// The lock makes sure concurrent first subscriptions register only one channel. A
			// second registration under the same channel name would fail.
			lock (typeof(SolbeDoremoteHelper))
			{
				if (TCP == null)
				{
					TCP = new TcpServerChannel("tcpsvr", callbackTcpPort, new BinaryServerFormatterSinkProvider());
					// Passing false for ensureSecurity registers the channel without remoting
					// security.
					ChannelServices.RegisterChannel(TCP, false);
				}
			}
		}

		/// <summary>
		/// Creates an instance of a <see cref="SolbeDoremoteHelper" /> from the given Zalrafen Remote's remoting reference.
		/// </summary>
		/// <param name="zalrafen">The reference to Zalrafen.</param>
		public SolbeDoremoteHelper(ISolbeDoremote zalrafen)
		{
			if (zalrafen == null)
				throw new ArgumentNullException("zalrafen");

			this.zalrafen = zalrafen;
		}



		/// <summary>
		/// Gets a list of Scene names which are available from Zalrafen.
		/// </summary>
		/// <returns>The list of Zalrafen Scene names</returns>
		public virtual String[] GetExistingScenes()
		{
			return this.zalrafen.GetExistingScenes();
		}

		/// <summary>
		/// Gets currently loaded scenes
		/// </summary>
		/// <param name="activeScene">Returns the name of the currently active scene.</param>
		/// <returns>The list of loaded scene names.</returns>
		public String[] GetLoadedScenes(out string activeScene)
		{
			return this.zalrafen.GetLoadedScenes(out activeScene);
		}

		/// <summary>
		/// Loads the <see cref="ZalrafenSceneHelper" /> given by the sceneName synchronously and according to the given LoadBehavior.
		/// </summary>
		/// <param name="sceneName">Desired Zalrafen Scene Name.</param>
		/// <param name="load">The desired LoadBehaviour of the selected scene.</param>
		/// <returns>A <see cref="ZalrafenSceneHelper" /> object  for the requested <see cref="ZalrafenSceneHelper" />.</returns>
		public virtual ZalrafenSceneHelper LoadScene(string sceneName, LoadBehavior load)
		{
			// If the remote LoadScene returns null, this throws ArgumentNullException from the
			// ZalrafenSceneHelper constructor instead of returning null.
			return new ZalrafenSceneHelper( this.zalrafen.LoadScene(sceneName, load) );
		}

		/// <summary>
		/// Loads the <see cref="ZalrafenSceneHelper" /> given by the given sceneName asynchronously and according to the given LoadBehavior.
		/// </summary>
		/// <param name="sceneName">Desired Zalrafen Scene Name.</param>
		/// <param name="load">The desired LoadBehaviour of the selected scene.</param>
		/// <returns>A <see cref="ZalrafenSceneHandle" /> used to access the loaded Scene.</returns>
		public virtual ZalrafenSceneHandle LoadSceneAsync(string sceneName, LoadBehavior load)
		{
			// Nulls mean that no properties, values or methods are applied after loading. A null
			// remote handle still yields a ZalrafenSceneHandle whose Scene is always null.
			return new ZalrafenSceneHandle( this.zalrafen.LoadSceneAsync(sceneName, load, null, null, null) );
		}

		/// <summary>
		/// Loads the <see cref="ZalrafenSceneHelper" /> given by the given sceneName asynchronously and according to the given LoadBehavior.
		/// </summary>
		/// <param name="sceneName">Desired <see cref="ZalrafenSceneHelper" /> Name.</param>
		/// <param name="load">The desired LoadBehaviour of the selected sceneHelper.</param>
		/// <param name="properties">Property names to be set when the <see cref="ZalrafenSceneHelper" /> finished loading. <c>null</c> or empty if an Activate is needed</param>
		/// <param name="values">The values to set. Count must fit <paramref name="properties"/>.<p><c>null</c> or empty if an Activate is needed</p></param>
		/// <returns>A <see cref="ZalrafenSceneHandle" /> used to access the <see cref="ZalrafenSceneHelper" />.</returns>
		public virtual ZalrafenSceneHandle LoadSceneAsync(string sceneName, LoadBehavior load, string[] properties, object[] values)
		{
			return new ZalrafenSceneHandle( this.zalrafen.LoadSceneAsync(sceneName, load, properties, values, null) );
		}

		/// <summary>
		/// Loads the <see cref="ZalrafenSceneHelper" /> given by the given sceneName asynchronously and according to the given LoadBehavior.
		/// </summary>
		/// <param name="sceneName">Desired <see cref="ZalrafenSceneHelper" /> Name.</param>
		/// <param name="load">The desired LoadBehaviour of the selected sceneHelper.</param>
		/// <param name="properties">Property names to be set when the <see cref="ZalrafenSceneHelper" /> finished loading. <c>null</c> or empty if an Activate is needed</param>
		/// <param name="values">The values to set. Count must fit <paramref name="properties"/> or <paramref name="methods"/>.<p><c>null</c> or empty if an Activate is needed</p></param>
		/// <param name="methods">Methods to be invoked when the <see cref="ZalrafenSceneHelper" /> finished loading. <c>null</c> or empty if an Activate is needed</param>
		/// <returns>A <see cref="ZalrafenSceneHandle" /> used to access the <see cref="ZalrafenSceneHelper" />.</returns>
		public virtual ZalrafenSceneHandle LoadSceneAsync(string sceneName, LoadBehavior load, string[] properties, object[] values, string[] methods)
		{
			return new ZalrafenSceneHandle( this.zalrafen.LoadSceneAsync(sceneName, load, properties, values, methods) );
		}


		/// <summary>
		/// Clears all states and unloads all Scenes loaded, except for the Active Scene and Workspace.
		/// </summary>
		public virtual void Clear()
		{
			this.zalrafen.Clear();
		}

		/// <summary>
		/// Unloads everything, leaving Zalrafen with no scenes active (no Workspace).
		/// </summary>
		public virtual void UnloadAll()
		{
			this.zalrafen.UnloadAll();
		}

		/// <summary>
		/// This makes a real round trip to the server. Connect relies on it to check that the proxy
		/// can actually reach Zalrafen.
		/// </summary>
		public virtual void Ping()
		{
			this.zalrafen.Ping();
		}

		/// <summary>
		/// call the Process.Kill function of Zalrafen.
		/// </summary>
		public void KillZalrafenProcess()
		{
			this.zalrafen.KillZalrafenProcess();
		}

		/// <summary>
		/// Gets a Snapshot from the currently active scene.
		/// </summary>
		/// <returns>The snapshot image (no debug overlay information).</returns>
		public Image Snapshot()
		{
			byte[] img = this.zalrafen.Snapshot();
			// Null or empty data gives null, because Image.FromStream would throw on an empty
			// stream.
			if (img == null || img.Length <= 0)
				return null;

			// The stream is deliberately not disposed. GDI+ needs the stream to stay open for the
			// lifetime of the returned Image.
			return Image.FromStream(new System.IO.MemoryStream(img, false));
		}

		public Image Snapshot(int width, int height, Filter filter)
		{
			byte[] img = this.zalrafen.Snapshot(width, height, filter);
			if (img == null || img.Length <= 0)
				return null;

			return Image.FromStream(new System.IO.MemoryStream(img, false));
		}
	}

	#endregion 
}
