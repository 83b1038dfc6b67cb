/*
 * Runs the Remoting4 server: one process-wide instance listens on a TCP port and keeps a shared
 * list of sessions, which come from accepted sockets, HTTP requests or WebSocket sessions. Scene
 * events from the kernel are turned into status, port, info and scene-model notifications. Each
 * static Notify_ method takes the type lock, then forwards to an instance method that takes the
 * sessions lock and pushes the same message to every session. Initialize creates the instance and
 * Dispose shuts it down. WarmupPipe runs one background job per pipe that loads, validates and
 * renders template scenes so that later requests are served faster.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json;

using Zalrafen.Kernel.Gfx;
using Zalrafen.Remoting2;
using IID = Zalrafen.Remoting4.IID;

namespace Zalrafen.Kernel.CModel
{
	public partial class Remoting4Server
	{
		/// <summary>
		/// Range of protocol versions. New sessions start at MAX_VERSION, and
		/// ValidateProtocolVersion compares a command's version against the session's version.
		/// </summary>
		const int MIN_VERSION = 1;
		const int MAX_VERSION = 3;

		/// <summary>
		/// Stays null if the HTTP service could not start the module, which is why Shutdown stops
		/// it with a null-conditional call.
		/// </summary>
		private Session.RemotingVMS remotingVMS;

		public static System.Guid ProcessGuid { get { return PROCESS_GUID; } }

		Socket socket;
		IPEndPoint localEndPoint;
		/// <summary>
		/// Shared by the listener thread, the session factories and every notification. Each access
		/// is wrapped in lock(sessions).
		/// </summary>
		List<Session> sessions = new List<Session>();
		/// <summary>
		/// Keyed by pipe index. An entry exists only while that pipe's warming task runs, because
		/// its continuation removes the entry.
		/// </summary>
		ConcurrentDictionary<int, Task> pipeWarmingTasks = new ConcurrentDictionary<int, Task>();



		/// <summary>
		/// These three identity values are set once in the static constructor.
		/// </summary>
		private static Guid PROCESS_GUID;
        private static int PROCESS_ID;
        private static string SYSTEM_ID;
		Thread listener;
		/// <summary>
		/// Checked by the listener loop, the session factories and the scene event handlers. Once
		/// Shutdown sets it, no new sessions are added.
		/// </summary>
		bool shutdownPending = false;
		static bool INITIALIZED = false;

		static Remoting4Server REMOTING4SERVER;
		static VRenderer RENDERER;
		static bool initErrShown = false;

		/////////////////Server
		public Remoting4Server(int port)
		{
			// Enables TLS 1.0, 1.1 and 1.2 for outgoing ServicePointManager connections in the
			// whole process, not only for this socket.
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
			// Create a TCP/IP socket.  
			socket = new Socket(AddressFamily.InterNetwork,SocketType.Stream,ProtocolType.Tcp);
			// IPAddress.Any binds every IPv4 interface. At most 10 pending connections wait in the
			// backlog until Accept takes them.
			localEndPoint = new IPEndPoint(IPAddress.Any, port);

			// Bind the socket to the local endpoint and listen for incoming connections.  
			socket.Bind(localEndPoint);
			socket.Listen(10);

			// Handlers are attached before the listener starts. Shutdown detaches the SceneEvent
			// and SceneStatusChanged handlers.
			Sys.SceneUserBase.SceneEvent += new Sys.SceneEventHandler(SceneEvent);
			Sys.SceneUserBase.SceneStatusChanged += new Sys.SceneStatusChangedEventHandler(SceneStatusChanged);
			Sys.SceneUserBase.SceneModelInvalidated += new Sys.SceneModelInvalidatedEventHandler(SceneModelInvalidated);

			listener = new Thread(Listen);
			listener.Name = "Remoting4 Listener";
			listener.Start();

			// A failure here is only logged. The TCP listener keeps running without the VMS
			// module.
			try
			{
				remotingVMS = MachineService.HTTP_Service.StartService<Session.RemotingVMS>(null, register:true);
			}
			catch(Exception ex)
			{
				VLog.Error("Remoting4", "Couldn't start Remoting VMS module", ex, VPopup.Never);
			}
		}
		/// <summary>
		/// Runs on the "Remoting4 Listener" thread. Accept blocks until a client connects, and each
		/// accepted socket becomes a Session that starts its own thread.
		/// </summary>
		void Listen()
		{
			while (!shutdownPending)
			{
				try
				{
					var socket = this.socket.Accept();
					// A connection accepted while shutdown is in progress is not turned into a
					// session.
					if (!shutdownPending)
					{
						lock (sessions)
						{
							sessions.Add(new Session(this, socket));
						}
					}
				}
				catch (SocketException se)
				{
					// Only an interrupted Accept ends the loop. Any other socket error is ignored
					// and the loop retries while shutdownPending is false.
					if (se.SocketErrorCode == SocketError.Interrupted) break;
				}
			}
		}
		/// <summary>
		/// Returns null once shutdown has begun, so callers must handle a missing session.
		/// </summary>
		private Session CreateVmsSession(string name, Zalrafen.Network.HTTP.HTTPHandler.RequestContext rc)
		{
			if (shutdownPending) return null;

			lock (sessions)
			{
				var session = new Session(this, name, rc);
				sessions.Add(session);
				return session;
			}
		}

		internal Session CreateWebSocketSession(WebsocketHandler.WebsocketSession wss)
		{
			if (shutdownPending) return null;

			lock (sessions)
			{
				var session = new Session(this, wss);
				sessions.Add(session);
				return session;
			}
		}

		/// <summary>
		/// Transactions owned by the session are cancelled while the lock is still held, so a
		/// notification cannot reach a session that is half removed.
		/// </summary>
		private void RemoveVmsSession(Session session)
		{
			lock (sessions)
			{
				sessions.Remove(session);
				Sys.Transactions.CancelAll(session, 0);
			}
		}

		public void Shutdown()
		{
			// A second call returns at once, so Shutdown runs its steps only once.
			if (shutdownPending) return;
			shutdownPending = true;

			Sys.SceneUserBase.SceneEvent -= new Sys.SceneEventHandler(SceneEvent);
			Sys.SceneUserBase.SceneStatusChanged -= new Sys.SceneStatusChangedEventHandler(SceneStatusChanged);

			remotingVMS?.Stop();

			// The lock is released around each session.Shutdown and taken back afterwards. The
			// loop always takes sessions[0] and ends only when the list is empty, so shutting a
			// session down must lead to its removal from the list.
			lock (sessions)
			{
				while (sessions.Count > 0)
				{
					var session = sessions[0];
					Monitor.Exit(sessions);
					try
					{
						session.Shutdown();
					}
					finally
					{
						Monitor.Enter(sessions);
					}
				}
			}

			// Closing the listening socket makes the blocked Accept fail. Join then waits up to
			// 1000 ms for the listener to end before aborting it.
			socket.Close();
			socket = null;

			if (listener.IsAlive && !listener.Join(1000)) listener.Abort();
			listener = null;
		}

		internal static Remoting4Server Singleton
		{
			get { return REMOTING4SERVER; }
		}

		/// <summary>
		/// Fixes the process identity once per AppDomain. If the local system id cannot be read it
		/// becomes "ERROR", and if it is null it becomes an empty string.
		/// </summary>
		static Remoting4Server()
		{
			if (!INITIALIZED && REMOTING4SERVER == null)
			{
				INITIALIZED = true;
				PROCESS_GUID = Guid.NewGuid();
                PROCESS_ID = System.Diagnostics.Process.GetCurrentProcess().Id;

                try
                {
					try
					{
						SYSTEM_ID = Remoting4.MachineService.VMS.LocalSystemId;
					}
					catch (Exception)
					{
						SYSTEM_ID = "ERROR";
					}
				}catch { }

                if (SYSTEM_ID == null) SYSTEM_ID = "";
			}
		}

		/// <summary>
		/// Creates the server on the default cluster port at most once under the type lock. If
		/// creation fails, the error is logged only the first time. The renderer is stored even
		/// when creation failed, and sessions then receive the current info.
		/// </summary>
		public static void Initialize(VRenderer renderer)
		{
			// Only for Renderering Applications
			// START Remoting Server ################
			try
			{
				lock (typeof(Remoting4Server))
				{
					if (REMOTING4SERVER == null)
					{
						if (REMOTING4SERVER == null)
						{
							REMOTING4SERVER = new Remoting4Server(Remoting4.Cluster.DEFAULT_PORT);
							VLog.Info("Remoting4", string.Format("listening to Port {0}", Remoting4.Cluster.DEFAULT_PORT));
						}
					}
				}
			}
			catch (Exception ex)
			{
				if (!initErrShown)
				{
					VLog.Error("Remoting4", "Couldn't initialized Remoting4", ex, VPopup.Never);
				}
				initErrShown = true;
			}
			RENDERER = renderer;

			Notify_Zalrafen_Info();
		}

		/// <summary>
		/// Shuts down and forgets the instance under the type lock. Any exception is swallowed, so
		/// a later Initialize can create a fresh server.
		/// </summary>
		public static void Dispose()
		{
			try
			{
				lock (typeof(Remoting4Server))
				{
					if (REMOTING4SERVER != null)
						REMOTING4SERVER.Shutdown();
					REMOTING4SERVER = null;
				}
			}
			catch (Exception)
			{
				// For any kind of wired exceptions
			}
		}

		/// <summary>
		/// Undefined events carry their meaning in data. A ScenePortBase whose site is a scene with
		/// a handle refreshes that scene's ports. The RenderLayoutManager type object refreshes
		/// info and ports for every pipe index from 0 to PipeCount - 1. Load, dispose, port and
		/// scene-user events all send a fresh status for the scene.
		/// </summary>
		void SceneEvent(Sys.SceneEventType eventType, Sys.ISceneHandle scene, Sys.ISceneUser user, object data, object data2)
		{
			if (shutdownPending) return;

			switch (eventType)
			{
				case Sys.SceneEventType.Undefined:
					if ((data is Sys.ScenePortBase) && ((Sys.ScenePortBase)data).Site is Sys.VScene
						&& ((Sys.VScene)((Sys.ScenePortBase)data).Site).SceneHandle != null)
						Notify_IID_Ports(((Sys.VScene)((Sys.ScenePortBase)data).Site).SceneHandle.IID);
					else if (typeof(RenderLayoutManager).Equals(data))
					{
						for (int i = 0; i < Sys.MachineManager.LocalInternal.PipeCount; i++)
						{
							Notify_IID_Info((IID)i);
							Notify_IID_Ports((IID)i);
						}
					}
					break;
				case Sys.SceneEventType.SceneLoaded:
				case Sys.SceneEventType.SceneDisposed:
				case Sys.SceneEventType.PortAcquired:
				case Sys.SceneEventType.PortReleased:
				case Sys.SceneEventType.SceneUserAdded:
				case Sys.SceneEventType.SceneUserRemoved:
					// notify changes of IID_Status (SceneHandle and/or ScenePortData are changed)
					if (scene != null)
					{
						IID iid;
						int status;
						string sceneIdentity;
						IID? portIID;
						int? portIndex;


						GetSceneStatus(scene, out iid, out status, out sceneIdentity, out portIID, out portIndex);
						Notify_IID_Status(iid, status, sceneIdentity, portIID, portIndex);
					}
					break;
			}
		}

		void SceneModelInvalidated(Sys.ISceneHandle scene)
		{
			if (scene != null)
			{
				Notify_IID_SceneModel(scene.IID);
			}
		}

		/// <summary>
		/// Sends nothing while no renderer is set, because GetSceneStatus reads
		/// RENDERER.RenderLayoutManager.
		/// </summary>
		void SceneStatusChanged(Sys.ISceneHandle scene)
		{
			if (RENDERER == null)
			{
				return; // .NET renderers: invalidate bring renderer crashes
			}
			if (scene != null && !shutdownPending)
			{
				if (scene != null)
				{
					IID iid;
					int status;
					string sceneIdentity;
					IID? portIID;
					int? portIndex;

					GetSceneStatus(scene, out iid, out status, out sceneIdentity, out portIID, out portIndex);
					Notify_IID_Status(iid, status, sceneIdentity,portIID,portIndex);
				}
			}
		}

		/// <summary>
		/// Reads the scene's IID, identity and status. For a scene without a port, portIID and
		/// portIndex are null. Otherwise the port IID is the layout channel index when the layout
		/// manager knows PortSceneID, else it is PortSceneID without its first character, converted
		/// to IID.
		/// </summary>
		static void GetSceneStatus(Sys.ISceneHandle scene, out IID iid,out int status,out string sceneIdentity, out IID? portIID, out int? portIndex)
		{
				iid = scene.IID;
				sceneIdentity = scene.Identity;
				status = (int)scene.SceneStatus;

				if (scene.Port == null)
				{
					portIID = null;
					portIndex = null;
				}
				else
				{
					int portIID2;
					if (RENDERER.RenderLayoutManager != null && RENDERER.RenderLayoutManager.TryGetChannelIndex(scene.PortSceneID, out portIID2))
					{
						portIID = (IID)portIID2;

					}// check for remote LayoutControl channels
					else
					{
						portIID = (IID)scene.PortSceneID.Substring(1);
					}

					portIndex = scene.PortOrdinal;
				}
		}

		/// <summary>
		/// True while a warming task for pipe p is registered.
		/// </summary>
		bool IsPipeWarming(int p)
		{
			return pipeWarmingTasks.ContainsKey(p);
		}

		/// <summary>
		/// GetOrAdd keeps at most one registered task per pipe. A second call for a busy pipe
		/// returns the existing task without running the factory, and the continuation removes the
		/// entry when the task ends, whether it ran to completion, failed or was cancelled.
		/// </summary>
		void AddWarmingTask(int p, Func<int,Task> taskFactory)
		{
			pipeWarmingTasks.GetOrAdd(p, _p => taskFactory(_p).ContinueWith(t => pipeWarmingTasks.TryRemove(_p,out var t2)));
		}

		/// <summary>
		/// Turns a remote command's callbacks into a Task&lt;bool&gt;. Finished completes the task
		/// with true, ASyncError faults it, Cancelled cancels it, and SyncPoint is ignored. A
		/// command ID of 0 is treated as done at once.
		/// </summary>
		class CommandTask : IAsyncHandler4, IAsyncHandler
		{
			uint cmdID;
			TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();

			private CommandTask()
			{

			}

			/// <summary>
			/// Loads a scene with ports and scene users suppressed. The new scene's IID is returned
			/// through the out parameter even before the command finishes.
			/// </summary>
			public static Task<bool> LoadScene(Sys.SceneUserBase remote, string instanceID, string identity, out IID iid)
			{
				var task = new CommandTask();
				task.cmdID = remote.LoadSceneWithFlags(instanceID, identity, Remoting4.LoadFlags.PreventPorts | Remoting4.LoadFlags.PreventSceneUsers, out var scene, out var _, task);
				if (task.cmdID == 0)
				{
					task.tcs.SetResult(true);
				}
				iid = ((Sys.SceneHandle)scene).IID;
				return task.tcs.Task;
			}

			public static Task<bool> ValidateScene(Sys.SceneUserBase remote, IID iid)
			{
				var task = new CommandTask();
				task.cmdID = ((IRemoteScene)remote).Validate($"?{iid}", 0, task);
				if (task.cmdID == 0)
				{
					task.tcs.SetResult(true);
				}
				return task.tcs.Task;
			}


			/// <summary>
			/// A null iid sets no scene on the port. A given iid that cannot be found completes the
			/// task with false, and no command is sent.
			/// </summary>
			public static Task<bool> RenderScene(Sys.SceneUserBase remote, string instanceID, int port, IID? iid)
			{
				var task = new CommandTask();

				var scene = iid == null ? null : Sys.SceneUserBase.FindScene("?" + (string)iid, out var _);
				if (iid != null && scene == null)
				{
					task.tcs.SetResult(false);
				}
				else
				{
					task.cmdID = ((IRemoteScene)remote).SetScene(instanceID, port, (IRemoteScene)scene, 0, task);
					if (task.cmdID == 0)
					{
						task.tcs.SetResult(true);
					}
				}
				return task.tcs.Task;
			}

			void IAsyncHandler.SyncPoint(uint cmdID, ulong when, int tag)
			{

			}

			void IAsyncHandler.ASyncError(uint cmdID, ulong time, SolbeDoremotingException ex)
			{
				tcs.SetException(ex);
			}

			void IAsyncHandler4.Finished(uint cmdID, ulong when, object result)
			{
				tcs.SetResult(true);
			}

			void IAsyncHandler4.Cancelled(ulong when)
			{
				tcs.SetCanceled();
			}
		}

		/// <summary>
		/// Returns false if the context is null or the pipe has no current layout scene. Otherwise
		/// it returns true after queuing the warming job, or after finding one already queued.
		/// Level 0 loads every template scene. Level 1 also validates them. Level 2 also sets each
		/// scene, then an empty one, on every writable port. For example, level 1 loads and
		/// validates but renders nothing.
		/// </summary>
		internal bool WarmupPipe(int pipe, int level, Zalrafen.Remoting4.PublishContext vpc)
		{
			if (vpc == null) return false;

			var channel = RENDERER?.RenderLayoutManager?.GetCurrentLayoutScene(pipe) as Sys.SceneHandle;
			if (channel == null)
				return false;
			var instanceID = $"?{channel.IID}";

			AddWarmingTask(pipe, _p => Task.Run(async () =>
			{
				// Each command is given up to 500000 ms through Task.WhenAny. The job then moves
				// on whether or not the command has finished.
				const int TIMEOUT = 500000;

				List<IID?> iids = new List<IID?>();
				Task<bool> tt;

				if (level >= 0) // load all templates and warm caches
				{
					foreach (var ts in vpc.TemplateScenes)
					{
						try
						{
							tt = CommandTask.LoadScene(channel, instanceID, ts.Identity, out var iid);
							// Only scenes whose load finished within the timeout get their IID
							// kept, so later levels skip loads that were still running.
							if (tt == await Task.WhenAny(Task.Delay(TIMEOUT), tt)) iids.Add(iid);
						}
						catch (Exception )
						{

						}
					}
				}

				if (level >= 1) // validate scenes so schematics are connected
				{
					foreach (var iid_ in iids.Where(m => m != null && !m.Value.IsInvalid))
					{
						try
						{
							tt = CommandTask.ValidateScene(channel, iid_.Value);
							await Task.WhenAny(Task.Delay(TIMEOUT), tt);
						}
						catch (Exception )
						{

						}
					}
				}

				if (level >= 2) // set scenes, render all scenes for longer in order to really warm everything up
				{
					// A null entry makes RenderScene clear the port after the real scenes have
					// been shown.
					iids.Add(null); // add null which means nothing visible

					Zalrafen.Remoting2.PortInfo[] ports = channel.GetPorts(null, out VComponent[] portComponents);
					foreach (var iid in iids.Where(q => q == null || !q.Value.IsInvalid))
						for (int portIndex = 0; portIndex < ports.Length; portIndex++)
							if (portComponents[portIndex] is Sys.ScenePortBase p && !p.PortFlags.HasFlag(Remoting4.PortFlags.ReadOnly))
							{
								try
								{
									var hfc = RENDERER.ClusterFrameCounter;
									tt = CommandTask.RenderScene(channel, instanceID, portIndex, iid);
									// After a set that finished in time, the job polls every 5 ms
									// until the cluster frame counter has moved on by at least 2,
									// so each scene is drawn at least twice.
									if (tt == await Task.WhenAny(Task.Delay(TIMEOUT), tt))
										while (RENDERER.ClusterFrameCounter - hfc < 2)
											await Task.Delay(5);
								}
								catch (Exception )
								{

								}
							}
				}

				return;
			}));

			return true;
		}


		internal partial class Session
		{
			Remoting4Server server;
			Socket socket;
			Zalrafen.Network.HTTP.HTTPHandler.RequestContext reqContext;
			WebsocketHandler.WebsocketSession wsSession;
			Thread thread;

			byte[] buffer;
			int bufferFilled;

			TaskCompletionSource<Response> tcsAsyncResponses_VMS;

			/// <summary>
			/// The mode follows from which context is set. Neither set means TCP, only a request
			/// context means HTTP, and only a WebSocket session means WebSocket.
			/// </summary>
			internal bool TCP_Mode
			{ get { return reqContext == null && wsSession == null; } }
			internal bool HTTP_Mode
			{ get { return reqContext != null && wsSession == null; } }
			internal bool WebSocket_Mode
			{ get { return reqContext == null && wsSession != null; } }

			/// <summary>
			/// Returns null if the command is allowed. Returns an error response if the command
			/// needs a newer version than the session uses, for example commandVersion 3 while
			/// version is 2.
			/// </summary>
			Response ValidateProtocolVersion(int requestID, int commandVersion = 1)
			{
				if (commandVersion > version)
				{
					var resp = new ErrorResponse(requestID, Remoting4.ServerErrorCode.ProtocolVersionNotSupported,
												  $"Request not supported in protocol version {version}", "Please update the client software");

					return resp;
				}
				return null;
			}

			int version = MAX_VERSION;

			ConcurrentQueue<Response> pendingResponses = new ConcurrentQueue<Response>();
			ManualResetEvent pendingResponsesTrigger = new ManualResetEvent(false);

			List<Task<Response>> asyncTasks = new List<Task<Response>>();

			/// <summary>
			/// Without a pending VMS response source, this returns a task already completed with
			/// null.
			/// </summary>
			internal Task<Response> AsyncResponseTask()
			{
				return tcsAsyncResponses_VMS?.Task ?? Task.FromResult<Response>(null);
			}

			Dictionary<MethodID, MethodInfo> methodInfoDict = new Dictionary<MethodID, MethodInfo>();

			/// <summary>
			/// Rounds the new size up to a multiple of 4096 bytes. For example, 1000 bytes filled
			/// plus 5000 needed gives 6000 + 4095 = 10095, which masks down to 8192. The array is
			/// resized only when the data would not fit.
			/// </summary>
			private void Grow(int growBytes)
			{
				if (buffer == null || (bufferFilled + growBytes) > buffer.Length)
					Array.Resize(ref buffer, ((bufferFilled + growBytes + 4095) & ~4095));
			}

			private Remoting4.LogLevel logLevel;

			/// <summary>
			/// A TCP session starts tracing before its thread starts, so the first bytes read can
			/// be traced. The thread is named after the client's remote endpoint.
			/// </summary>
			public Session(Remoting4Server server, Socket socket)
			{
				this.server = server;
				this.socket = socket;
				StartTrace(socket);
				thread = new Thread(Run);
				thread.Name = this.socket.RemoteEndPoint.ToString();
				thread.Start();
			}

			private bool traceOk = false;
			private System.IO.Stream traceIn;
			private System.IO.Stream traceOut;

			void StartTrace(Socket socket)
			{
				if (Zalrafen.Kernel.Sys.UserStartupOptions.RTrace)
				{
					var time = DateTime.Now;

					var dir = System.IO.Path.Combine(Zalrafen.Remoting4.Internal.IOConstants.LOGS, "rtrace", "r4socket", time.ToString("yyyy_MM_dd"));
					char[] invChars = System.IO.Path.GetInvalidFileNameChars();
					var fn = new string(socket.RemoteEndPoint.ToString().Select(chr => (System.Array.IndexOf(invChars, chr) < 0) ? chr : '_').ToArray());
					try
					{
						if (!System.IO.Directory.Exists(dir)) System.IO.Directory.CreateDirectory(dir);

						var fnRTrace = System.IO.Path.Combine(dir, fn + ".rtrace");
						var fnRawIn = System.IO.Path.Combine(dir, fn + "_in.bin");
						var fnRawOut = System.IO.Path.Combine(dir, fn + "_out.bin");

						var rtrace = new Newtonsoft.Json.Linq.JObject
						{
							{"@", "http://www.zalrafen.com/rtrace/1.0"},
							{"Type", "R4SOCKET"},
							{"Version", 1},
							{"Started", time},
							{"Socket", socket.RemoteEndPoint.ToString()},
							{"RawIn", System.IO.Path.GetFileName(fnRawIn)},
							{"RawOut", System.IO.Path.GetFileName(fnRawOut)}
						};

						using (var fs = System.IO.File.CreateText(fnRTrace)) fs.WriteLine(rtrace.ToString());

						traceIn = System.IO.File.Create(fnRawIn);
						traceOut = System.IO.File.Create(fnRawOut);

						traceOk = true;
					}
					catch (Exception ex)
					{
						VLog.Error("Remoting4", "failed to initialize rtrace", ex, VPopup.Never);
					}
				}
			}

			void StopTrace()
			{
				// The flag is cleared before the streams are closed and set to null.
				traceOk = false;

				traceIn?.Close();
				traceOut?.Close();

				traceIn = null;
				traceOut = null;
			}

			bool shutdown;
		}
		/// <summary>
		/// Pending clock requests. Each completion source must carry its Request as AsyncState,
		/// because Notify_Clock reads the ID and address from there.
		/// </summary>
		private static List<TaskCompletionSource<Response>> CLOCK_TASKS = new List<TaskCompletionSource<Response>>();
		/// <summary>
		/// Completes every pending clock request, with an error response when clock is null or with
		/// the value otherwise, then empties the list. Exceptions are swallowed.
		/// </summary>
		internal static void Notify_Clock(long? clock)
		{
			try
			{
				lock (CLOCK_TASKS)
				{
					var l = CLOCK_TASKS.Count;
					if (l == 0)
						return;

					for (int i = 0; i < l; i++)
					{
						var tcs = CLOCK_TASKS[i];
						var rqu = (Request)tcs.Task.AsyncState;

						Response resp;

						if (clock == null)
							resp = new ErrorResponse(rqu.ID, Remoting4.ServerErrorCode.ArgumentInvalid,
												  "Request Zalrafen Clock failed", "");
						else
							resp = new SimpleResponse(rqu.Address, rqu.ID, new object[] { clock.Value });

						CLOCK_TASKS[i].SetResult(resp);
					}

					CLOCK_TASKS.Clear();
				}
			}
			catch { }
		}


		/// <summary>
		/// Locks are taken in a fixed order, first the type lock and then the sessions lock. Every
		/// static Notify_ method below follows this order, and it returns without effect when no
		/// server exists.
		/// </summary>
		public static void Notify_Zalrafen_Log(Remoting4.LogLevel level, 
												string module, 
												string message)
		{
			try
			{
				lock (typeof(Remoting4Server))
				{
					if (REMOTING4SERVER != null)
						REMOTING4SERVER._Notify_Zalrafen_Log(level, module, message);
				}
			}
			catch { }
		}

		void _Notify_Zalrafen_Log(Remoting4.LogLevel level,
										string module,
										string message)
		{
			lock (sessions)
			{
				foreach (Session session in sessions)
				{
					session.AsynResponse_Log(level,
												module,
												message);
				}
			}
		}

		/// <summary>
		/// Notify scene model (probably updated with new ports)
		/// </summary>
		/// <param name="iid"></param>
		public static void Notify_IID_SceneModel(IID iid)
		{
			try
			{
				lock (typeof(Remoting4Server))
				{
					if (REMOTING4SERVER != null)
						REMOTING4SERVER._Notify_IID_SceneModel(iid);
				}
			}
			catch { }
		}

		void _Notify_IID_SceneModel(IID iid)
		{
			lock (sessions)
			{
				foreach (Session session in sessions)
				{
					session.AsynResponse_SceneModel(iid);
				}
			}
		}


		/// <summary>
		/// Notify IID_Status
		/// </summary>
		/// <param name="iid"></param>
		/// <param name="status"></param>
		/// <param name="sceneIdentity"></param>
		/// <param name="portIID"></param>
		/// <param name="portIndex"></param>
		public static void Notify_IID_Status(Remoting4.IID iid, int status, string sceneIdentity, IID? portIID, int? portIndex)
		{
			try
			{
				lock (typeof(Remoting4Server))
				{
					if (REMOTING4SERVER != null)
						REMOTING4SERVER._Notify_IID_Status(iid, status, sceneIdentity, portIID, portIndex);
				}
			}
			catch { }
		}

		void _Notify_IID_Status(Remoting4.IID iid, int status, string sceneIdentity, IID? portIID, int? portIndex)
		{
			lock (sessions)
			{
				foreach (Session session in sessions)
				{
					session.AsynResponse_Status(iid, status, sceneIdentity, portIID, portIndex);
				}
			}
		}


		/// <summary>
		/// Notify Zalrafen Info
		/// </summary>
		public static void Notify_Zalrafen_Info()
		{
			try
			{
				lock (typeof(Remoting4Server))
				{
					if (REMOTING4SERVER != null)
						REMOTING4SERVER._Notify_Zalrafen_Info();
				}
			}
			catch { }
		}

		void _Notify_Zalrafen_Info()
		{
			lock (sessions)
			{
				foreach (Session session in sessions)
				{
					session.AsyncResponse_Zalrafen_Info();
				}
			}
		}


		/// <summary>
		/// Notify IID Info
		/// </summary>
		/// <param name="iid"></param>
		public static void Notify_IID_Info(Remoting4.IID iid)
		{
			try
			{
				lock (typeof(Remoting4Server))
				{
					if (REMOTING4SERVER != null)
						REMOTING4SERVER._Notify_IID_Info(iid);
				}
			}
			catch { }
		}

		void _Notify_Raw_Response(string addr, byte[] data)
		{
			lock (sessions)
			{
				foreach (Session session in sessions)
				{
					session.AsyncResponse_Raw(addr, data);
				}
			}
		}

		public static void Notify_Raw_Response(string addr, byte[] data)
		{
			try
			{
				lock (typeof(Remoting4Server))
				{
					if (REMOTING4SERVER != null)
						REMOTING4SERVER._Notify_Raw_Response(addr, data);
				}
			}
			catch { }
		}
		void _Notify_IID_Info(Remoting4.IID iid)
		{
			lock (sessions)
			{
				foreach (Session session in sessions)
				{
					session.AsyncResponse_IID_Info(iid);
				}
			}
		}


		/// <summary>
		/// Notify IID Ports
		/// </summary>
		/// <param name="iid"></param>
		public static void Notify_IID_Ports(Remoting4.IID iid)
		{
			try
			{
				lock (typeof(Remoting4Server))
				{
					if (REMOTING4SERVER != null)
						REMOTING4SERVER._Notify_IID_Ports(iid);
				}
			}
			catch { }
		}

		void _Notify_IID_Ports(Remoting4.IID iid)
		{
			lock (sessions)
			{
				foreach (Session session in sessions)
				{
					session.AsynResponse_Ports(iid);
				}
			}
		}


		/// <summary>
		/// Nofify IID DataItem
		/// </summary>
		/// <param name="iid"></param>
		/// <param name="dataItem"></param>
		/// <param name="value"></param>
		/// <param name="time"></param>
		public static void Notify_IID_DataItem(Remoting4.IID iid, string dataItem, object value, long? time, IID? portHost, int? portIndex)
		{
			try
			{
				lock (typeof(Remoting4Server))
				{
					if (REMOTING4SERVER != null)
						REMOTING4SERVER._Notify_IID_DataItem(iid, dataItem, value, time,portHost,portIndex);
				}
			}
			catch { }
		}

		void _Notify_IID_DataItem(Remoting4.IID iid, string dataItem, object value, long? time, IID? portHost, int? portIndex)
		{
			lock (sessions)
			{
				foreach (Session session in sessions)
				{
					session.AsynResponse_DataItem(iid, dataItem, value, time,portHost,portIndex);
				}
			}
		}

		public static void Notify_TakeInfo(Zalrafen.Remoting4.Templates.TakeInfo takeInfo, int takeInfoIndex, long? time)
		{
			try
			{
				lock (typeof(Remoting4Server))
				{
					if (REMOTING4SERVER != null)
						REMOTING4SERVER._Notify_TakeInfo(takeInfo, takeInfoIndex, time);
				}
			}
			catch { }
		}

		/// <summary>
		/// The take info's Tag is cleared only after every session has been given the message.
		/// </summary>
		void _Notify_TakeInfo(Zalrafen.Remoting4.Templates.TakeInfo takeInfo, int takeInfoIndex, long? time)
		{
			lock (sessions)
			{
				foreach (Session session in sessions)
				{
					session.AsynResponse_TakeInfo(takeInfo, takeInfoIndex, time);
				}

				if (takeInfo != null)
					takeInfo.Tag = null;
			}
		}

	}
}
