/*
 * Exposes the kernel's scene control to remote clients and wires up the remote transports around
 * it. Initialize builds one shared VCommonRemoting instance under a lock on the type. Depending on
 * the local machine configuration, it publishes the instance through .NET Remoting and starts the
 * CLI, Vertigo engine and OSC transports; the static Dispose tears them down again. Scene requests
 * go through the instance, which holds the current renderer and hands out SceneWrapper objects
 * around ISceneHandle. _SceneHandle runs LoadScene through a delegate's asynchronous call and
 * reports progress on a 0 to 1000 scale. Purge and EventFired pass their arguments on to whichever
 * transports exist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.Remoting.Lifetime;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting;
using System.Threading;
using Zalrafen.Remoting2;
using Zalrafen.Kernel.Remoting;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel;
using Atalasoft;
using Atalasoft.Imaging;
using Atalasoft.Imaging.Codec;
using Atalasoft.Imaging.ImageProcessing;
using Zalrafen.Utilities;
using Zalrafen.Kernel.Gfx;
using System.Diagnostics.CodeAnalysis;
using Zalrafen.Kernel.IO;
using Filter = Zalrafen.Kernel.Remoting.Filter;

namespace Zalrafen.Kernel.CModel
{
	/// <summary>
	/// Remoting Support for Zalrafen Kernel (which are handed to the Engine as well)
	/// </summary>
	[SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly")]
	public sealed partial class VCommonRemoting : MarshalByRefObject, ISolbeDoremote, IDisposable, INotifyCultureChanged
	{
		#region Static Stuff
		#region Initialization / Releasing
		/// <summary>
		/// URI under which Initialize publishes the shared instance with RemotingServices.Marshal.
		/// </summary>
		const string SERVICE = "ZALRAFEN/REMOTE/1.0";

		/// <summary>The Remoting</summary>
		static VCommonRemoting remoting;

		/// <summary>The Cli Server</summary>
		static CliServer cliServer;

		/// <summary>The Osc Remoting</summary>
		static OscRemoting oscRemoting;

		/// <summary>
		/// The Remoting Obj refernce
		/// </summary>
		static ObjRef remotingObjRef;

		/// <summary>The Vertigo engine</summary>
		static VertigoEngine vertigoEngine;

		/// <summary>Uri Manager</summary>
		static Zalrafen.Kernel.IO.UriManager uriManager;

		/// <summary>Uri Manager</summary>
		public static Zalrafen.Kernel.IO.UriManager UriManager
		{
			get
			{
				return uriManager;
			}
			set
			{
				// Locks on the same type object as Initialize. Initialize copies uriManager into a
				// newly created engine, so a manager set before or after Initialize reaches the
				// engine either way.
				lock (typeof(VCommonRemoting))
				{
					if (uriManager != value)
					{
						uriManager = value;
						if (vertigoEngine != null) vertigoEngine.UriManager = value;
					}
				}
			}
		}

		/// <summary>Current Remoting Service</summary>
		public static Zalrafen.Kernel.Remoting.ISolbeDoremote Remoting
		{
			get
			{
				return remoting;
			}
		}

		/// <summary>
		/// Purges the specified round trip.
		/// </summary>
		/// <param name="roundTrip">The round trip.</param>
		public static void Purge(uint roundTrip)
		{
			// Transports that are disabled in the configuration, or that failed to start, stay
			// null and are skipped.
			if (oscRemoting != null)
				oscRemoting.Purge(roundTrip);
			if (cliServer != null)
				cliServer.Purge(roundTrip);
		}

		/// <summary>
		/// Fires the event.
		/// </summary>
		/// <param name="trigger">The event.</param>
		/// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
		public static void EventFired(Zalrafen.Remoting4.SceneModel.Trigger trigger, EventArgs e)
		{
			if (oscRemoting != null)
				oscRemoting.EventFired(trigger, e);
			if (cliServer != null)
				cliServer.EventFired(trigger, e);
		}


		/// <summary>Initialize Remoting</summary>
		public static void Initialize(VRenderer renderer)
		{
			// Read before taking the lock; it tags the .NET Remoting log line and decides whether
			// the Vertigo engine is created.
			bool VPR = MachineManager.Local.Mode == Zalrafen.Remoting4.MachineMode.VPR;
			lock (typeof(VCommonRemoting))
			{
				// Only the first call with a non-null renderer builds the transports; any later
				// call only reaches SetRenderer below.
				if (!initialized && renderer != null)
				{
					initialized = true;

					// Created before any transport, because the CLI and Vertigo transports take
					// this instance as their target.
					remoting = new VCommonRemoting();
					if (MachineManager.Local.MachineConfig.Remoting.NetRemoting.Enabled)
					{
						// NET Remoting
						try
						{
							// The returned ObjRef is kept so that Dispose can undo the
							// publication.
							remotingObjRef = RemotingServices.Marshal(remoting, SERVICE, typeof(ISolbeDoremote));
							VLog.Info("Remote", string.Format("listening to Port {0} {1}", MachineManager.Local.MachineConfig.Remoting.NetRemoting.Port, VPR ? "(VPR)" : ""));
						}
						catch (Exception ex)
						{
							VLog.Error("Remoting", "Couldn't initialized .Net remoting", ex, VPopup.Never);
						}
					}

					// CLI Remoting
					try
					{
						// Each transport has its own try block, so one that fails to start is
						// logged with VPopup.Never and the others are still attempted.
						if (MachineManager.Local.MachineConfig.Remoting.CLI.Enabled)
						{
							cliServer = new CliServer(remoting);
						}
					}
					catch (Exception ex)
					{
						VLog.Error("Remoting", "Couldn't initialized CLI remoting", ex, VPopup.Never);
					}

					// Vertigo Engine Remoting
					if (!VPR)
					{
						// Skipped entirely in VPR mode, which leaves vertigoEngine null.
						try
						{
							if (MachineManager.Local.MachineConfig.Remoting.Miranda.Enabled)
							{
								vertigoEngine = new VertigoEngine(MachineManager.Local.MachineConfig.Remoting.Miranda.Port, remoting, 1);
								// Hands over whatever manager the UriManager setter stored before
								// initialization.
								vertigoEngine.UriManager = uriManager;
							}
						}
						catch (Exception ex)
						{
							VLog.Error("Remoting", "Couldn't initialized Miranda/Vertigo remoting", ex, VPopup.Never);
						}
					}

					// ZALRAFEN/REMOTE (OSC)
					try
					{
						if (MachineManager.Local.MachineConfig.Remoting.OSC.Enabled)
						{
							// Without OutEnabled the OSC transport is created with outbound port 0
							// and a null outbound multicast address.
							if (MachineManager.Local.MachineConfig.Remoting.OSC.OutEnabled)
							{
								oscRemoting = new OscRemoting(MachineManager.Local.MachineConfig.Remoting.OSC.Port, MachineManager.Local.MachineConfig.Remoting.OSC.MulticastIP,
									MachineManager.Local.MachineConfig.Remoting.OSC.OutPort, MachineManager.Local.MachineConfig.Remoting.OSC.OutMulticastIP);
							}
							else
							{
								oscRemoting = new OscRemoting(MachineManager.Local.MachineConfig.Remoting.OSC.Port, MachineManager.Local.MachineConfig.Remoting.OSC.MulticastIP, 0, null);
							}
						}
					}
					catch (Exception ex)
					{
						VLog.Error("OscRemoting", "Couldn't initialized OSC remoting", ex, VPopup.Never);
					}
				}

				// Runs on every call, even after initialization. A later call with a different
				// renderer therefore unloads everything and swaps the renderer, and a later call
				// with null clears it.
				if (remoting != null) remoting.SetRenderer(renderer);
			}
		}

		/// <summary>Release Engine (and remoting)</summary>
		public static void Dispose()
		{
			// Teardown order is published object, CLI server, instance, then OSC. The instance's
			// Dispose also disposes the Vertigo engine. Each step swallows errors and nulls its
			// field, so a second call does nothing.
			if (remotingObjRef != null)
			{
				try { RemotingServices.Unmarshal(remotingObjRef); }
				catch { }
				remotingObjRef = null;
			}
			if (cliServer != null)
			{
				try { ((IDisposable)cliServer).Dispose(); }
				catch { }
				cliServer = null;
			}
			if (remoting != null)
			{
				try { ((IDisposable)remoting).Dispose(); }
				catch { }
				remoting = null;
			}
			if (oscRemoting != null)
			{
				try { ((IDisposable)oscRemoting).Dispose(); }
				catch { }
				oscRemoting = null;
			}
		}
		#endregion
		#endregion

		#region IDisposable Members

		/// <summary>
		/// The finalizer and IDisposable.Dispose both end in Dispose(bool). That method disposes
		/// the static vertigoEngine whatever the disposing flag is.
		/// </summary>
		~VCommonRemoting()
		{
			Dispose(false);
		}

		void IDisposable.Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		private void Dispose(bool disposing)
		{
			try { if (vertigoEngine != null) vertigoEngine.Dispose(); }
			catch { }
			vertigoEngine = null;
		}
		#endregion
		#region Set Renderer
		/// <summary>
		/// Set to true before any transport is built, so a transport that fails is not retried by
		/// later Initialize calls.
		/// </summary>
		static bool initialized;

		/// <summary>Renderer</summary>
		VRenderer renderer;

		/// <summary>Wrapper of the currently active scene</summary>
		SceneWrapper activeScene;

		/// <summary>
		/// Called from Initialize on every call; it only acts when the renderer actually changes.
		/// </summary>
		private void SetRenderer(VRenderer value)
		{
			lock (this)
			{
				// Change the Renderer
				if (value != renderer)
				{
					// In VPR mode UnloadAll throws from NeedNonVPRMode. The empty catch lets the
					// renderer be replaced anyway.
					try
					{
						// Unload anything that has been loaded before...
						((ISolbeDoremote)this).UnloadAll();
					}
					catch { }

					renderer = value;
				}
			}
		}
		#endregion

		/// <summary>Reduce thread priority if it is higher than BelowNormal</summary>
		private static void ReduceThreadPriority()
		{
			// Reduce priority to BelowNormal
			Thread t = Thread.CurrentThread;
			// Sets BelowNormal whenever the priority differs, so a thread running at Lowest is
			// raised to BelowNormal as well.
			if (t.Priority != ThreadPriority.BelowNormal)
				t.Priority = ThreadPriority.BelowNormal;
		}

		/// <summary>
		/// Private constructor; the shown code creates instances only in Initialize.
		/// </summary>
		VCommonRemoting()
		{
		}

		/// <summary>
		/// A null lease keeps the marshalled object alive indefinitely instead of letting a
		/// remoting lease expire.
		/// </summary>
		public override object InitializeLifetimeService()
		{
			return null;
		}

		#region Helpers
		/// <summary>
		/// Guard used by the scene operations; in VPR mode they fail with an IOException before
		/// touching any scene.
		/// </summary>
		private void NeedNonVPRMode()
		{
			if (Kernel.Sys.MachineManager.Local.Mode == Zalrafen.Remoting4.MachineMode.VPR)
				throw new IOException("No scene management in VPR mode");
		}
		#endregion

		#region Snapshot Interface
		/// <summary>Grab a snapshot with the default view.</summary>
		/// <returns>PNG compressed image</returns>
		byte[] ISolbeDoremote.Snapshot()
		{
			// A size of 0 by 0 keeps the snapshot at its captured size.
			return ((ISolbeDoremote)this).Snapshot(0, 0, Filter.None);
		}

		/// <summary>
		/// Grab a snapshot with the default view.
		/// </summary>
		/// <param name="w">The w.</param>
		/// <param name="h">The h.</param>
		/// <param name="filter">The filter.</param>
		/// <returns>
		/// PNG compressed image
		/// </returns>
		byte[] ISolbeDoremote.Snapshot(int w, int h, Filter filter)
		{
			// Negative sizes are treated as 0, which means "keep this snapshot's full size".
			if (w < 0) w = 0;
			if (h < 0) h = 0;

			if (renderer != null)
			{
				try
				{
					AtalaImage rv = renderer.Device.SnapshotAI();
					try
					{
						// Sizes are also capped at the captured image. For example, a 4000x500
						// request on a 1920x1080 snapshot becomes 1920x500 and is resampled.
						if (w > rv.Width) w = rv.Width;
						if (h > rv.Height) h = rv.Height;
						// If either dimension is 0 (for example a 0x500 request), the full image
						// is encoded unchanged.
						if (w > 0 && h > 0)
						{
							if (w != rv.Width || h != rv.Height)
							{
								// The filter picks the resample method; any filter value other
								// than Low or High keeps the first one.
								ResampleMethod rm = (ResampleMethod)1;
								switch (filter)
								{
									case Filter.Low:
										rm = (ResampleMethod)4;
										break;
									case Filter.High:
										rm = (ResampleMethod)13;
										break;
								}

								Atalasoft.Imaging.ImageProcessing.ResampleCommand resize = new ResampleCommand(new System.Drawing.Size(w, h), rm);
								ImageResults iri = resize.Apply(rv);
								// The original is disposed only when resampling produced a new
								// image. Otherwise rv and iri.Image are the same object, which is
								// still needed.
								if (!iri.IsImageSourceImage)
								{
									rv.Dispose();
								}
								rv = iri.Image;
							}
						}
						MemoryStream ms = new MemoryStream();
						rv.Save(ms, new PngEncoder(), null);
						ms.Flush();
						return ms.GetBuffer();
					}
					finally
					{
						// Disposes whichever image rv refers to at the end, the original or the
						// resampled one, after encoding or on failure.
						if (rv != null) rv.Dispose();
					}
				}
				catch (Exception ex)
				{
					// Any capture, resample or encode failure reaches the caller as an IOException
					// that carries only the original message.
					throw new IOException("Failed to get snapshot: " + ex.Message);
				}
			}
			// With no renderer there is nothing to capture, and the caller gets null instead of an
			// exception.
			return null;
		}
		#endregion

		/// <summary>
		/// Ping remote - returns always true
		/// </summary>
		/// <returns>true</returns>
		bool ISolbeDoremote.Ping()
		{
			if (VLog.IsDebugLevel) VLog.Debug("Remote", "Ping");
			return true;
		}

		/// <summary>
		/// Kills the Zalrafen process
		/// </summary>
		void ISolbeDoremote.KillZalrafenProcess()
		{
			// Ends the process at once, so the remote call does not return normally to the caller.
			Process.GetCurrentProcess().Kill();
		}

		/// <summary>Name of the machine as configured in the project editor</summary>
		string ISolbeDoremote.MachineName
		{
			get 
			{
				if (VLog.IsDebugLevel) VLog.Debug("Remote", "Query Machine Name");
				return MachineManager.Local.Name;
			}
		}

		/// <summary>ID of the machine as configured i nthe project editor</summary>
		int ISolbeDoremote.MachineID
		{
			get 
			{
				if (VLog.IsDebugLevel) VLog.Debug("Remote", "Query Machine ID");
				return MachineManager.Local.ID;
			}
		}

		/// <summary>ID of the machine group as configured in the project editor</summary>
		int ISolbeDoremote.GroupID
		{
			get
			{
				if (VLog.IsDebugLevel) VLog.Debug("Remote", "Query Group ID");
				return MachineManager.Local.GroupID;
			}
		}

		/// <summary>DesignMode (true for Vertigo, else false)</summary>
		bool ISolbeDoremote.DesignMode
		{
			get
			{
				if (VLog.IsDebugLevel) VLog.Debug("Remote", "Query DesignMode");
				// True only when the machine runs in Adapter mode.
				return MachineManager.Local.Mode == Zalrafen.Remoting4.MachineMode.Adapter;
			}
		}


		#region Scene Management
		/// <summary>
		/// Gets a list of all loaded Scenes (ports and attachments)
		/// </summary>
		/// <param name="activeScene">out: the activeScene</param>
		/// <returns>List of loaded Scenes</returns>
		string[] ISolbeDoremote.GetLoadedScenes(out string activeScene)
		{
			if (VLog.IsDebugLevel) VLog.Debug("Remote", "GetLoadedScenes");
			NeedNonVPRMode();

			activeScene = null;
			// Without a renderer or layout manager, the caller gets an empty list and a null
			// active scene.
			if (renderer == null || renderer.RenderLayoutManager == null) return new string[0];
			// Keyed by Identity, so scenes that share an identity are listed once.
			var rv = new Dictionary<string, ISceneHandle>();
			// Port 0's scene counts as the active one; the same lookup is used by ActiveScene.
			var defaultScene = VCommonRemoting2.IRemoteScene.GetScene(null, 0) as ISceneHandle;

			var scenes = SceneUserBase.GetAllScenes(SceneUserType.Port | SceneUserType.Attachment | SceneUserType.Any, true);
			for (int i = 0; i < scenes.Length; i++)
			{
				rv[scenes[i].Identity] = scenes[i];
				if (scenes[i] == defaultScene)
					activeScene = scenes[i].Identity;
			}

			string[] rvs = new string[rv.Keys.Count];
			rv.Keys.CopyTo(rvs, 0);
			// Every name gets a leading slash, for example "Scenes/A.vscn" becomes
			// "/Scenes/A.vscn". LoadScene strips that slash again.
			for (int i = 0; i < rvs.Length; i++)
				rvs[i] = "/" + rvs[i];

			if (activeScene != null)
				activeScene = "/" + activeScene;

			return rvs;
		}


		/// <summary>Gets a list of all Scenes existent</summary>
		/// <returns>List of existent Scenes</returns>
		string[] ISolbeDoremote.GetExistingScenes()
		{
			ReduceThreadPriority();

			if (VLog.IsDebugLevel) VLog.Debug("Remote", "GetExistingScenes");
			NeedNonVPRMode();

			string[] rv = VCommonRemoting2.IRemoteScene.GetFiles(DataPool.Scenes);
			int len = rv.Length;

			// Null entries are left as null instead of being prefixed.
			for (int i = 0; i < len; i++)
				if (rv[i] != null)
					rv[i] = rv[i].Insert(0, "/");
			return rv;
		}


		/// <summary>Gets/Sets the active scene (the port/scene used)
		/// The Remote will NOT unload any scenes, when it is closing!</summary>
		/// <value>The active scene.</value>
		/// <returns>Current Scene</returns>
		IZalrafenScene ISolbeDoremote.ActiveScene
		{
			get
			{
				if (VLog.IsDebugLevel) VLog.Debug("Remote", "Query ActiveScene");

				// No rendering layout in VPR mode
				if (renderer.RenderLayoutManager == null) return null;

				// While port 0 still holds the same handle, the cached wrapper is returned again;
				// otherwise a new wrapper replaces it. Clear resets the cache.
				var sc = VCommonRemoting2.IRemoteScene.GetScene(null, 0) as ISceneHandle;
				if (sc == null) activeScene = null;
				else if (activeScene == null || activeScene.SceneHandle != sc)
				{
					activeScene = new SceneWrapper(this, sc, false);
				}
				return activeScene;
			}
		}


		/// <summary>
		/// Load a scene asynchronous and return a handle
		/// </summary>
		/// <param name="sceneName">Full qualified path of the scene
		/// (relative to the .vsn e.g. '/Scenes/Scene1.vscn') or a
		/// deleguation to a .vsn/arrangement (e.g.
		/// 'Indoors/Studio3/CameraFocus')</param>
		/// <param name="load">Specifies how and if a scene should be retrieved.
		/// <list type="table">
		/// <listheader>
		/// <term>LoadBehavior</term><description>Description</description>
		/// </listheader>
		/// <item>
		/// <term>LoadBehavior.LoadNew</term>
		/// <description>forces a new scene to be loaded.</description>
		/// </item>
		/// <item>
		/// <term>LoadBehavior.Reuse</term>
		/// <description>returns an existing scene, if it exists.</description>
		/// </item>
		/// <item>
		/// <term>LoadBehavior.ReuseOrLoad</term>
		/// <description>or loads a new scene if no scene exists (otherwise like ReuseExisting)</description>
		/// </item>
		/// </list>
		/// </param>
		/// <param name="properties">Initial values for the externally visible properties of <c>VenuzScene</c>
		/// <para>These must not be null. If Length equals 0 no value will be applied.</para></param>
		/// <param name="values">Initial values for the externally visible properties of <c>VenuzScene</c>
		/// <para>These must not be null. If Length equals 0 no value will be applied.</para></param>
		/// <param name="methods">Methods to be invoked during the first update of the scene</param>
		/// <returns>
		/// a <c>VenuzSceneHandle</c> to query the retrieval progress
		/// and to get the acquired <c>VenuzScene</c> when done.
		/// </returns>
		IZalrafenSceneHandle ISolbeDoremote.LoadSceneAsync(string sceneName, LoadBehavior load, string[] properties, object[] values, string[] methods)
		{
			// Returns at once; the handle's constructor starts the load in the background.
			return new _SceneHandle(this, sceneName, load, properties, values, methods);
		}




		/// <summary>Loads a scene from disk or gets an existing scene</summary>
		/// <param name="sceneName">Name of the scene to load (relative to the .vsn) or a deleguation string to a project (e.g. Indoor/Studio3/CameraFocus)</param>
		/// <returns>loaded scene</returns>
		IZalrafenScene ISolbeDoremote.LoadScene(string sceneName, LoadBehavior load)
		{
			// The load runs at BelowNormal priority. Leading slashes are removed so names from
			// GetLoadedScenes or GetExistingScenes can be passed back, for example
			// "//Scenes/A.vscn" becomes "Scenes/A.vscn".
			ReduceThreadPriority();
			while (sceneName.StartsWith("/")) sceneName = sceneName.Substring(1);
			// Serialises loads on this instance. The ReuseOrLoad fallback calls back into this
			// method on the same thread, and Monitor locks are reentrant, so it does not block
			// itself.
			lock (this)
			{
				if (VLog.IsDebugLevel) VLog.Debug("Remote", string.Format("Load Scene: {0} ({1})", sceneName, load));
				NeedNonVPRMode();

				switch (load)
				{
					case LoadBehavior.LoadNew:
						{
							IRemoteScene rsc;
							// LoadNew always loads a fresh copy from disk, even if a scene with
							// that name is already loaded.
							VCommonRemoting2.IRemoteScene.LoadScene(null, sceneName, false, out rsc, null);
							if (VLog.IsDebugLevel) VLog.Debug("Remote", "loaded from disk");
							return new SceneWrapper(this, (ISceneHandle)rsc, false);
						}
					case LoadBehavior.Reuse:
						{
							// Reuse compares identities case-insensitively and wraps the first
							// match; with no match the result is null.
							ISceneHandle[] scs = SceneUserBase.GetAllScenes(SceneUserType.Port | SceneUserType.Attachment | SceneUserType.Any, true);
							for (int i = 0; i < scs.Length; i++)
							{
								if (scs[i].Identity.Equals(sceneName, StringComparison.InvariantCultureIgnoreCase))
								{
									if (VLog.IsDebugLevel) VLog.Debug("Remote", "reused existing");
									return new SceneWrapper(this, scs[i], false);
								}
							}
						}
						return null;
					case LoadBehavior.ReuseOrLoad:
						{
							ISceneHandle[] scs = SceneUserBase.GetAllScenes(SceneUserType.Port | SceneUserType.Attachment | SceneUserType.Any, true);
							for (int i = 0; i < scs.Length; i++)
							{
								if (scs[i].Identity.Equals(sceneName, StringComparison.InvariantCultureIgnoreCase))
								{
									if (VLog.IsDebugLevel) VLog.Debug("Remote", "reused existing");
									return new SceneWrapper(this, scs[i], false);
								}
							}
							// When no loaded scene matches, ReuseOrLoad falls back to the LoadNew
							// path.
							return ((ISolbeDoremote)this).LoadScene(sceneName, LoadBehavior.LoadNew);
						}
				}
			}
			// A LoadBehavior value outside the three handled cases yields null.
			return null;
		}
		#endregion

		#region VersionHook
		/// <summary>The version of the Remote DLL</summary>
		Version ISolbeDoremote.Version
		{
			get
			{
				if (VLog.IsDebugLevel) VLog.Debug("Remote", "Query Version");
				return Assembly.GetExecutingAssembly().GetName().Version;
			}
		}
		#endregion

		#region Cleanup
		/// <summary>Clears the renderport (sets the port scene = null)</summary>
		void ISolbeDoremote.Clear()
		{
			// The VPR check runs outside the try block, so that IOException reaches the caller,
			// while any other failure is only logged.
			lock (this)
			{
				if (VLog.IsDebugLevel) VLog.Debug("Remote", "Clear");
				NeedNonVPRMode();
				try
				{
					if (renderer.RenderLayoutManager == null) return;
					// Passing a null scene for port 0 empties the default port; the cached active
					// wrapper is dropped to match.
					VCommonRemoting2.IRemoteScene.SetScene(null, 0, null, 0, null);
					activeScene = null;
				}
				catch (Exception ex)
				{
					VLog.Error("Remoting", "Couldn't clear default port", ex, VPopup.Never);
				}
			}
		}


		/// <summary>
		/// Port scenes are first detached from their port, then the handle is released through
		/// RemoteZalrafen.
		/// </summary>
		private void Unload(SceneWrapper scene)
		{
			if (scene != null)
			{
				NeedNonVPRMode();
				if (scene.SceneHandle.Port != null)
				{
					// If the scene is a port scene, we clear the port
					scene.SceneHandle.Port.SetCurrentScene(VCommonRemoting2.Renderer, null);
				}
				VCommonRemoting2.RemoteZalrafen.ReleaseScene(scene.SceneHandle);
			}
		}

		/// <summary>Cleans up everything</summary>
		void ISolbeDoremote.UnloadAll()
		{
			// Does nothing beyond logging and the VPR check when RemoteZalrafen is null.
			lock (this)
			{
				if (VLog.IsDebugLevel) VLog.Debug("Remote", "Unload all");
				NeedNonVPRMode();
				if (VCommonRemoting2.RemoteZalrafen != null)
					VCommonRemoting2.RemoteZalrafen.UnloadAll();
			}
		}
		#endregion

		#region INotifyCultureChanged Members

		public void NotifyCultureChanged()
		{
		}

		#endregion

		#region VCommonRemoting._SceneHandle
		/// <summary>
		/// Handle returned by LoadSceneAsync. CALL runs on the delegate's asynchronous call and
		/// DONE stores its result, while GetScene lets the client poll progress, the finished scene
		/// or the failure.
		/// </summary>
		private class _SceneHandle : MarshalByRefObject, IZalrafenSceneHandle, IProgressVisualisation
		{
			/// <summary>
			/// Progress runs from 0 to 1000. It is 100 right after the load returns and 1000 once
			/// DONE has stored the scene; Progress and Done report values up to 999.
			/// </summary>
			int loadProgress = 0;
			ISolbeDoremote remote;
			IZalrafenScene scene = null;
			Exception exception = null;

			public _SceneHandle(ISolbeDoremote remote, string sceneName, LoadBehavior load, string[] properties, object[] values, string[] methods)
			{
				this.remote = remote;
				loadProgress = 0;

				LoadSceneAsyncHandler call = CALL;
				// The delegate itself is passed as the async state so that DONE can call EndInvoke
				// on it and collect the result or the exception.
				IAsyncResult ar = call.BeginInvoke(sceneName, load, properties, values, methods, DONE, call);
			}

			delegate IZalrafenScene LoadSceneAsyncHandler(string sceneName, LoadBehavior load, string[] properties, object[] values, string[] methods);

			/// <summary>
			/// Loads through the public LoadScene, so name stripping, locking and the VPR check all
			/// apply here too.
			/// </summary>
			private IZalrafenScene CALL(string sceneName, LoadBehavior load, string[] properties, object[] values, string[] methods)
			{
				ReduceThreadPriority();
				IZalrafenScene rv = null;
				try
				{
					rv = remote.LoadScene(sceneName, load);
				}
				catch (Exception ex)
				{
					string name = "<NULL>";
					if (sceneName != null) name = sceneName;
					string msg = string.Format("Async. Load Scene failed for {0}: {1}", name, ex.Message);
					VLog.Error("Remote", msg, VPopup.Never);
					// Rethrown so that EndInvoke in DONE receives the exception and GetScene can
					// throw it to the client.
					throw;
				}

				// Set before the initial properties and methods are applied, so polling shows 100
				// during that phase.
				loadProgress = 100;
				if (properties != null && properties.Length > 0)
				{
					rv.SetProperties(properties, values);
				}
				if (methods != null && methods.Length > 0)
				{
					rv.InvokeMethods(methods);
				}
				((SceneWrapper)rv).Validate(this);
				return rv;
			}

			/// <summary>
			/// Runs when CALL finishes. A failure is stored instead of thrown because nothing waits
			/// on this callback.
			/// </summary>
			private void DONE(IAsyncResult ar)
			{
				LoadSceneAsyncHandler caller = (LoadSceneAsyncHandler)ar.AsyncState;
				try
				{
					scene = caller.EndInvoke(ar);
					loadProgress = 1000;
				}
				catch (Exception ex)
				{
					exception = ex;
				}
			}

			/// <summary>
			/// A stored failure wins over everything else, then a finished scene with progress
			/// 1000; until then the scene is null and progress is the last reported value.
			/// </summary>
			IZalrafenScene IZalrafenSceneHandle.GetScene(out int progress)
			{
				if (exception != null)
					throw exception;

				if (scene != null)
				{
					progress = 1000;
					return scene;
				}

				progress = loadProgress;
				return null;
			}

			#region IProgressVisualisation Member

			/// <summary>
			/// Scales the fraction by 999 and truncates, for example a Percent of 0.5 gives 499,
			/// which keeps such reports below the 1000 used for completion.
			/// </summary>
			public void Progress(ProgressItem progress, string message)
			{
				loadProgress = (int)(999.0 * progress.Percent);
			}

			public void Done(ProgressItem progress)
			{
				loadProgress = 999;
			}

			/// <summary>
			/// Loads started here never report cancellation.
			/// </summary>
			public bool Cancelled
			{
				get
				{
					return false;
				}
			}

			public IProgressVisualisation CreateSubVisualisation()
			{
				return null;
			}

			#endregion
		}
		#endregion

		#region VCommonRemoting.SceneWrapper

		/// <summary>
		/// For Cross Process and Pre-Version 5 compatiblity, we have to use this wrapper
		/// to support the IZalrafenScene interface.
		/// </summary>
		[SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly")]
		internal class SceneWrapper : MarshalByRefObject, IZalrafenScene, IDisposable, INotifyCultureChanged
		{
			private VCommonRemoting remoting;
			private ISceneHandle sceneHandle;
			private IRemoteScene iScene;

			/// <summary>
			/// Binds one event name to one client handler. The scene invokes Callback with the
			/// names of the events that fired.
			/// </summary>
			private class EventSubscription2 : ISceneEventHandler
			{
				IZalrafenEventHandler handler;
				string absPath;

				public IZalrafenEventHandler Handler
				{
					get
					{
						return handler;
					}
				}

				public EventSubscription2(string absPath, IZalrafenEventHandler handler)
				{
					this.absPath = absPath;
					this.handler = handler;
				}

				public void Callback(ulong time, string[] events, int[] args)
				{
					int l = events.Length;
					for (int i = 0; i < l; i++)
					{
						// The length comparison rejects most names before the ordinal string
						// comparison runs.
						if (absPath.Length == events[i].Length && absPath.Equals(events[i]))
						{
							EventHandler call = AsyncInvoke;
							// The handler runs on the delegate's asynchronous call, so Callback
							// returns without waiting for the client.
							call.BeginInvoke(this, null, AsyncInvokeCB, call);
							// Stops at the first match, so the handler runs at most once per
							// Callback even if the name appears several times.
							break;
						}
					}
				}

				private void AsyncInvoke(object sender, EventArgs e)
				{
					handler.Callback(absPath);
				}

				/// <summary>
				/// Completes the asynchronous call; any exception thrown by the handler is
				/// discarded here.
				/// </summary>
				private void AsyncInvokeCB(IAsyncResult ar)
				{
					try
					{
						EventHandler del = (EventHandler)ar.AsyncState;
						del.EndInvoke(ar);
					}
					catch { }
				}

				public override string ToString()
				{
					return absPath;
				}
			}

			internal bool inDesigner;

			/// <summary>
			/// Maps each client, normalised by GetLocalObject, to its subscriptions keyed by event
			/// name.
			/// </summary>
			private Dictionary<object, Dictionary<string, EventSubscription2>> subscriptionPerClient;

			private bool disposed = false;

			public ISceneHandle SceneHandle
			{
				get
				{
					return this.sceneHandle;
				}
			}

			/// <summary>
			/// Hooks the scene's Disposed event so the wrapper disposes itself when the scene goes
			/// away. iScene is null if the handle does not implement IRemoteScene.
			/// </summary>
			public SceneWrapper(VCommonRemoting remoting, ISceneHandle sceneHandle, bool inDesigner)
			{
				this.inDesigner = inDesigner;
				this.remoting = remoting;
				this.sceneHandle = sceneHandle;
				this.sceneHandle.Scene.Disposed += Scene_Disposed;
				this.iScene = sceneHandle as IRemoteScene;
				this.subscriptionPerClient = new Dictionary<object, Dictionary<string, EventSubscription2>>();
			}

			private void Scene_Disposed(object sender, EventArgs e)
			{
				Dispose();
			}

			public override object InitializeLifetimeService()
			{
				return null;
			}

			public override string ToString()
			{
				if (!IsWrapperAlive(true))
					return null;

				return this.sceneHandle.ToString();
			}

			/// <summary>
			/// Every public operation checks this first. Most of them pass true and fail with an
			/// IOException on a disposed wrapper; UnloadScene and UnsubscribeEvent pass false and
			/// simply return.
			/// </summary>
			private bool IsWrapperAlive(bool throwException)
			{
				if (this.disposed)
				{
					if (throwException)
						throw new IOException("Current SceneWrapper is no longer valid because referenced Scene was disposed!");

					return false;
				}

				return true;
			}

			public void InvokeMethod(string name)
			{
				this.InvokeMethods(new string[] { name });
			}

			public void InvokeMethods(string[] names)
			{
				InvokeMethodsInternal(names);
			}

			private void InvokeMethodsInternal(string[] names)
			{
				if (!IsWrapperAlive(true))
					return;

				// Method names go in the fourth argument of Set, with no property names or values.
				iScene.Set(null, null, null, names, null, 0, null);

				if (VLog.IsDebugLevel && names != null)
				{
					int l = names.Length;
					for (int i = 0; i < l; i++)
					{
						if (names[i] != null)
							VLog.Debug("Remote", string.Format("Scene InvokeMethod {0}", names[i]));
					}
				}
			}

			public VExternalInfo[] GetExternals()
			{
				if (!IsWrapperAlive(true))
					return null;

				if (VLog.IsDebugLevel) VLog.Debug("Remote", "Scene GetExternals");
				string[] names;
				ExternalType[] rtype;
				string[][] arguments;
				object[][] defaults;

				// count is used as the length for all the output arrays in the loop below.
				int count = iScene.GetExternals(null, out names, out rtype, false, out arguments, out defaults);


				// Elements are filled in place. An external whose code matches none of the cases
				// keeps the default Type.
				var rv = new VExternalInfo[count];
				for (int i = 0; i < count; i++)
				{
					rv[i].Name = names[i];
					// The high nibble of the type code selects the category: Value, Event, Method
					// or Expression.
					switch ((ExternalType)((byte)rtype[i] & 0xF0))
					{
						case ExternalType.Value:
						case ExternalType.Event:
							// For Value and Event, the low nibble selects the data type.
							switch ((ExternalType)((byte)rtype[i] & 0x0F))
							{
								case ExternalType.Int: rv[i].Type = VExternalType.Integer; break;
								case ExternalType.Bool: rv[i].Type = VExternalType.Boolean; break;
								case ExternalType.String: rv[i].Type = VExternalType.String; break;
								case ExternalType.Color: rv[i].Type = VExternalType.Color; break;
								case ExternalType.Vector: rv[i].Type = VExternalType.Vector; break;
								case ExternalType.Point: rv[i].Type = VExternalType.Point; break;
								case ExternalType.Float: rv[i].Type = VExternalType.Float; break;
							}
							// Events keep their data type and add the Event flag, so an event
							// carrying an Int becomes Integer combined with Event.
							if (((byte)rtype[i] & 0xF0) == (byte)ExternalType.Event)
								rv[i].Type |= VExternalType.Event;
							break;
						case ExternalType.Method:
							rv[i].Type = VExternalType.Method;
							break;
						case ExternalType.Expression:
							rv[i].Type = VExternalType.Property;
							break;
					}
				}
				return rv;
			}

			/// <summary>
			/// Steps run in a fixed order: properties first, then methods, then activation. Null or
			/// empty arrays skip their step.
			/// </summary>
			public void SetPropertiesAndInvokeMethods(string[] names, object[] values, string[] methodNames, bool activateScene)
			{
				if (!IsWrapperAlive(true))
					return;

				if (names != null && names.Length > 0)
					SetProperties(names, values);
				if (methodNames != null && methodNames.Length > 0)
					InvokeMethods(methodNames);
				if (activateScene)
					Activate();
			}


			public void Validate()
			{
				if (!IsWrapperAlive(true))
					return;

				if (VLog.IsDebugLevel) VLog.Debug("Remote", "Scene Validate");
				iScene.Validate(null, ulong.MaxValue, null);
			}

			/// <summary>
			/// Used by _SceneHandle after a load; it only checks the wrapper and logs.
			/// </summary>
			internal void Validate(IProgressVisualisation progressVisualisation)
			{
				if (!IsWrapperAlive(true))
					return;

				if (VLog.IsDebugLevel) VLog.Debug("Remote", "Scene Validate");
			}

			public void Activate()
			{
				if (!IsWrapperAlive(true))
					return;

				if (VLog.IsDebugLevel) VLog.Debug("Remote", "Scene Activate");

				// No rendering layout in VPR mode
				if (remoting.renderer.RenderLayoutManager == null) return;

				// Puts this scene on port 0, the port GetLoadedScenes and ActiveScene read, and
				// then marks that port active.
				VCommonRemoting2.IRemoteScene.SetScene(null, 0, this.sceneHandle as IRemoteScene, 0, null);
				VCommonRemoting2.IRemoteScene.SetPortActive(null, 0, true, 0, null);
			}

			public void UnloadScene()
			{
				// Unloading an already disposed wrapper is silently ignored.
				if (!IsWrapperAlive(false))
					return;

				ReduceThreadPriority();

				if (VLog.IsDebugLevel) VLog.Debug("Remote", "Scene Unload");
				// Releases the scene first and then disposes the wrapper, which removes all of its
				// event subscriptions.
				remoting.Unload(this);
				Dispose();
			}

			/// <summary>
			/// Keys a transparent proxy by its RealProxy instead of by the proxy object itself;
			/// null and local objects pass through unchanged.
			/// </summary>
			private static object GetLocalObject(object proxy)
			{
				if (proxy == null) return null;
				if (RemotingServices.IsTransparentProxy(proxy))
				{
					return RemotingServices.GetRealProxy(proxy);
				}
				return proxy;
			}

			/// <summary>
			/// Creates an empty per-client dictionary on first use, under the wrapper's lock.
			/// </summary>
			private Dictionary<string, EventSubscription2> GetSubscriptions2(object client)
			{
				lock (this)
				{
					Dictionary<string, EventSubscription2> rv = null;
					if (!this.subscriptionPerClient.TryGetValue(GetLocalObject(client), out rv))
					{
						rv = new Dictionary<string, EventSubscription2>();
						this.subscriptionPerClient.Add(GetLocalObject(client), rv);
					}
					return rv;
				}
			}

			private void RemoveSubscriptions2(object client)
			{
				lock (this)
				{
					this.subscriptionPerClient.Remove(GetLocalObject(client));
				}
			}

			public void SubscribeEvent(string name, IZalrafenEventHandler handler)
			{
				if (!IsWrapperAlive(true))
					return;

				if (handler == null) return;

				// The per-client dictionary is created even if the name later turns out not to be
				// one of the scene's externals.
				var evs = GetSubscriptions2(handler);
				// Add new event 
				if (!evs.ContainsKey(name))
				{
					string[] n = null;
					ExternalType[] t = null;
					string[][] a = null;
					object[][] d = null;
					int count = this.iScene.GetExternals(null, out n, out t, false, out a, out d);

					for (int i = 0; i < count; i++)
					{
						// Names must match an external exactly, including case; if none matches,
						// nothing is subscribed.
						if (name.Equals(n[i]))
						{
							EventSubscription2 sub = new EventSubscription2(name, handler);
							iScene.EnableEvents(null, sub, true);
							evs.Add(name, sub);
							if (VLog.IsDebugLevel)
							{
								VLog.Debug("Remote", string.Format("Scene SubscribeEvent {0}", name));
							}

							break; // finished
						}
					}
				}
			}

			public void UnsubscribeEvent(string name, IZalrafenEventHandler handler)
			{
				if (!IsWrapperAlive(false))
					return;

				if (handler == null) return;

				var evs = GetSubscriptions2(handler);
				EventSubscription2 val = null;
				if (evs.TryGetValue(name, out val))
				{
					// Only the handler instance that created the subscription can remove it.
					if (val.Handler == handler)
					{
						evs.Remove(name);
						iScene.EnableEvents(null, val, false);
						// When the client's last subscription goes, its dictionary entry is
						// dropped as well.
						if (evs.Count == 0) RemoveSubscriptions2(handler);
						if (VLog.IsDebugLevel)
						{
							VLog.Debug("Remote", string.Format("Scene UnsubscribeEvent {0}", name));
						}
					}
				}
			}


			/// <summary>
			/// Called from Dispose. It disables every subscription on the scene, ignores failures
			/// and then empties the map.
			/// </summary>
			private void UnsubscribeAllEvents()
			{
				if (this.subscriptionPerClient == null || this.subscriptionPerClient.Count == 0)
					return;

				try
				{
					foreach (var evs in this.subscriptionPerClient)
					{
						var e = evs.Value;
						if (e.Count > 0)
						{
							try
							{
								foreach (var ev in e)
									iScene.EnableEvents(null, ev.Value, false);
							}
							catch { }
							e.Clear();
						}
					}
				}
				catch { }

				this.subscriptionPerClient.Clear();
			}

			public object GetProperty(string name)
			{
				// Returns null both when the scene returns nothing and when name resolves to
				// nothing.
				var rv = GetPropertiesInternal(new string[] { name });
				if (rv == null || rv.Length == 0) return null;
				return rv[0];
			}

			public object[] GetProperties(string[] names)
			{
				return GetPropertiesInternal(names);
			}

			private object[] GetPropertiesInternal(string[] names)
			{
				if (names == null)
					return null;

				if (!IsWrapperAlive(true))
					return null;

				object[] v;
				// The values come back in the same order as names.
				this.iScene.Get(null, names, out v);
				if (VLog.IsDebugLevel)
				{
					int l = names.Length;
					for (int i = 0; i < l; i++)
					{
						if (names[i] != null)
							VLog.Debug("Remote", string.Format("Scene GetProperty {0}", names[i]));
					}
				}
				return v;
			}

			public void SetProperties(string[] names, object[] values)
			{
				SetPropertiesInternal(names, values);
			}

			public void SetProperty(string name, object value)
			{
				SetPropertiesInternal(new string[] { name }, new object[] { value });
			}

			private void SetPropertiesInternal(string[] names, object[] values)
			{
				if (!IsWrapperAlive(true))
					return;

				this.iScene.Set(null, names, values, null, null, 0, null);
				// Values beyond the end of the values array are not logged; names without a
				// matching value are skipped in the log.
				if (VLog.IsDebugLevel && names != null && values != null)
				{
					int nl = names.Length;
					int vl = values.Length;
					for (int i = 0; i < nl; i++)
					{
						if (names[i] != null && vl > i)
							VLog.Debug("Remote", string.Format("Scene SetProperty {0} to [{1}]", names[i], values[i]));
					}
				}
			}

			#region IDisposable Members

			/// <summary>
			/// Safe to call twice: a second call finds sceneHandle null and the subscription map
			/// already null. Afterwards IsWrapperAlive reports the wrapper as dead.
			/// </summary>
			public void Dispose()
			{
				if (this.sceneHandle != null && this.sceneHandle.Scene != null)
					this.sceneHandle.Scene.Disposed -= Scene_Disposed;

				UnsubscribeAllEvents();

				subscriptionPerClient = null;

				this.iScene = null;
				this.sceneHandle = null;
				this.disposed = true;
			}

			#endregion

			#region INotifyCultureChanged Members

			public void NotifyCultureChanged()
			{
			}

			#endregion
		}

		#endregion
	}
}
