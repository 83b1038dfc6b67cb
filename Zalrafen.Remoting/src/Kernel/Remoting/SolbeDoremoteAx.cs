using System;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;


namespace Zalrafen.Kernel.Remoting
{
	/// <summary>
	/// Zalrafen remote control object class. (COM => ActiveX / DCOM)
	/// </summary>
	[
	System.Runtime.InteropServices.Guid("6FB958DB-595D-4a55-9710-32BFA605BFFB"),
	System.Runtime.InteropServices.ClassInterface(ClassInterfaceType.AutoDual),
	System.Runtime.InteropServices.ComVisible(true),
	ProgId("Zalrafen.Remoting")
	]
	public class SolbeDoremoteAx
	{
        /// <summary>
        /// Null means disconnected. CheckConnected uses this field as the only connection state, so
        /// every path that fails to connect must put it back to null.
        /// </summary>
        private SolbeDoremoteHelper zalrafen;

		#region Construction & Load

		/// <summary>
		/// Creates a new remote control instance.
		/// </summary>
		/// <remarks>
		/// Please note that this object is not yet connected to Zalrafen. Call the <see cref="Connect" /> method to connect.
		/// </remarks>
		public SolbeDoremoteAx()
		{
			// Defaults point at a local instance on the helper's default port and service. Change
			// them only before Connect.
			this.host    = "127.0.0.1";
			this.port    = SolbeDoremoteHelper.PORT;
			this.service = SolbeDoremoteHelper.SERVICE;
		}

		private string host;
		private int    port;
		private string service;

		/// <summary>
		/// The host/ip address on which Zalrafen is running and which the remote object is connected to.
		/// </summary>
		public string Host
		{
			get { return this.host; }
			set 
			{
				if (this.host != value)
				{
					// Assigning a different value while connected throws "disconnect first".
					// Assigning the same value is allowed at any time because of the equality
					// check above.
					this.CheckConnected(false);
					this.host = value;
				}
			}
		}

		/// <summary>
		/// The tcp port to which the remote object established the connection to.
		/// </summary>
		public int Port
		{
			get { return this.port; }
			set 
			{
				if (this.port != value)
				{
					this.CheckConnected(false);
					this.port = value;
				}
			}
		}

		/// <summary>
		/// The service URI name to which the remote object established the connection to.
		/// </summary>
		public string Service
		{
			get { return this.service; }
			set 
			{
				if (this.service != value)
				{
					this.CheckConnected(false);
					this.service = value;
				}
			}
		}

		/// <summary>
		/// Pass true to require a connection and false to require none. A mismatch throws
		/// IOException in either direction.
		/// </summary>
		private void CheckConnected(bool isConnected)
		{
			if (isConnected && this.zalrafen == null)
				throw new System.IO.IOException("not connected");
			if ( ! isConnected && this.zalrafen != null)
				throw new System.IO.IOException("disconnect first");
		}


		/// <summary>
		/// Connect to Zalrafen. 
		/// </summary>
		/// <remarks>
		/// Sets the <see cref="Host" />, <see cref="Port" />, and <see cref="Service" /> before calling Connect.
		/// </remarks>
		public void Connect()
		{
			// Calling Connect twice without Disconnect throws instead of silently replacing the
			// helper.
			this.CheckConnected(false);
			// Creating the helper only builds a remoting proxy and does not contact the server. A
			// wrong host or port therefore shows up only at the Ping below.
			this.zalrafen = new SolbeDoremoteHelper(this.host, this.port, this.service);

			// Check Connectivity. will raise exception if connection can not be established
			try
			{
				this.zalrafen.Ping();
			}
			catch
			{
				// Reset so the object stays disconnected and Connect can be retried. The bare
				// throw keeps the original exception and stack trace.
				this.zalrafen = null;
				throw;
			}
		}

		/// <summary>
		/// Disconnect from Zalrafen.
		/// </summary>
		/// <remarks>
		/// this function is made for disconnecting from the current user session. 
		/// </remarks>
		public void Disconnect()
		{
			// Only the local reference is dropped and no remote call is made. Calling this while
			// disconnected throws.
			this.CheckConnected(true);
			this.zalrafen = null;
		}

		#endregion

		#region Properties

		/// <summary>
		/// Checks the connection with Zalrafen.
		/// </summary>
		public void Ping()
		{
			this.CheckConnected(true);
			this.zalrafen.Ping();
		}

		/// <summary>
		/// Gets the version of Zalrafen this object is connected with.
		/// 
		/// During runtime Zalrafen should always have the same version as
		/// the remote object but it can be different in the admin objects.
		/// </summary>
		public string Version
		{
			get 
			{
				this.CheckConnected(true);
				return this.zalrafen.Version.ToString(4); 
			}
		}

		/// <summary>
		/// Returns the machine name Zalrafen is running on.
		/// </summary>
		public string MachineName
		{
			get 
			{
				this.CheckConnected(true);
				return this.zalrafen.MachineName; 
			}
		}

		/// <summary>
		/// Returns the machine id Zalrafen is running on.
		/// </summary>
		public int MachineID
		{
			get 
			{
				this.CheckConnected(true);
				return this.zalrafen.MachineID; 
			}
		}

		/// <summary>
		/// Returns the group id Zalrafen is assigned to.
		/// </summary>
		public int GroupID
		{
			get 
			{
				this.CheckConnected(true);
				return this.zalrafen.GroupID; 
			}
		}

		/// <summary>
		/// Gets the state of the DesignMode flag of Zalrafen.
		/// 
		/// When picked from a running remote control object 
		/// the DesignMode flag should always return false.
		/// </summary>
		public bool DesignMode
		{
			get 
			{
				this.CheckConnected(true);
				return this.zalrafen.DesignMode; 
			}
		}

		#endregion

		#region Scene Control

		/// <summary>
		/// Gets all names of the scenes which are available from Zalrafen.
		/// </summary>
		/// <returns>The list of scene names.</returns>
		public String[] GetExistingScenes()
		{
			this.CheckConnected(true);
			return this.zalrafen.GetExistingScenes();
		}



		/// <summary>
		/// Gets an Scene interface for a Scene which is newly loaded by Zalrafen.
		/// 
		/// Will cause a Zalrafen scane load event (i.e. flash on projector) if the
		/// Scene is already loaded.
		/// </summary>
		/// <param name="sceneName">The name of the scene to load.</param>
		/// <returns>The scene interface, null if none was returned.</returns>
		public SolbeDoremoteSceneAx LoadNewScene(String sceneName)
		{
			this.CheckConnected(true);
			// This goes to the remote interface directly, not through the helper's LoadScene. That
			// way a null scene can be returned as null instead of throwing from the
			// ZalrafenSceneHelper constructor.
			IZalrafenScene s = this.zalrafen.Zalrafen.LoadScene(sceneName, LoadBehavior.LoadNew);
			if (s == null)
				return null;
			return new SolbeDoremoteSceneAx(s);
		}

		/// <summary>
		/// Gets an Scene interface for an already loaded Scene in Zalrafen.
		/// 
		/// Will load the scene if it is not loaded by Zalrafen.
		/// </summary>
		/// <param name="sceneName">The name of the scene to load or reuse.</param>
		/// <returns>The scene interface, null if none was returned.</returns>
		public SolbeDoremoteSceneAx LoadOrReuseScene(String sceneName)
		{
			this.CheckConnected(true);
			IZalrafenScene s = this.zalrafen.Zalrafen.LoadScene(sceneName, LoadBehavior.ReuseOrLoad);
			if (s == null)
				return null;
			return new SolbeDoremoteSceneAx(s);
		}


		/// <summary>
		/// Gets an Scene interface for a Scene which should do nothing
		/// 
		/// Use this method for optimized property updated or sceneName callbacks. Will not
		/// load the Scene if it is already loaded. This call will fail if the Scene is not
		/// loaded in the Zalrafen instance you're connected to.
		/// </summary>
		/// <param name="sceneName">The name of the scene to reuse.</param>
		/// <returns>The scene interface, null if none was returned.</returns>
		public SolbeDoremoteSceneAx ReuseScene(String sceneName)
		{
			this.CheckConnected(true);
			IZalrafenScene s = this.zalrafen.Zalrafen.LoadScene(sceneName, LoadBehavior.Reuse);
			if (s == null)
				return null;
			return new SolbeDoremoteSceneAx(s);
		}

		/// <summary>
		/// Gets an Scene interface for the currently active Scene.
		/// </summary>
		public SolbeDoremoteSceneAx ActiveScene
		{
			get 
			{
				this.CheckConnected(true);
				// A null active scene is returned as null for the same reason as in the Load
				// methods.
				IZalrafenScene var = this.zalrafen.Zalrafen.ActiveScene;
				if (var == null)
					return null;
				return new SolbeDoremoteSceneAx(var);
			}
		}

		/// <summary>
		/// Resets Zalrafen so it only keeps the current Workspace. 
		/// </summary>
		public void Clear()
		{
			this.CheckConnected(true);
			this.zalrafen.Clear();
		}

		/// <summary>
		/// Resets Zalrafen so there is no active Scene left.
		/// 
		/// You will no longer be able to  create Scene 
		/// interfaces on this Zalrafen instance until one 
		/// Scene is loaded with an explicit name.
		/// </summary>
		public void UnloadAll()
		{
			this.CheckConnected(true);
			this.zalrafen.UnloadAll();
		}

		/// <summary>
		/// Returns a list of currently loaded scenes und active Scene's real name
		/// </summary>
		/// <param name="activeScene">Returns the real scene name of the current active scene</param>
		/// <returns>List of loaded scenes</returns>
		public String[] GetLoadedScenes(out string activeScene)
		{
		    activeScene = null;
			this.CheckConnected(true);
			return this.zalrafen.GetLoadedScenes(out activeScene);
		}

		#endregion

		#region Other
		
		/// <summary>
		/// Returns a snapshot image of the last rendered frame as a byte array.
		/// </summary>
		/// <returns>An array of bytes, containing a bitmap (file representation) of the snapshot.</returns>
		public Byte[] Snapshot()
		{
			this.CheckConnected(true);
			// The raw bytes are passed through as returned. The helper's Snapshot decodes them
			// into an Image and maps null or empty data to null, but nothing of that happens here.
			return this.zalrafen.Zalrafen.Snapshot();
		}

		#endregion
	}
}
