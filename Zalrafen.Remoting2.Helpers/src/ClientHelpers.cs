using System;
using System.Collections.Generic;
using Zalrafen.Remoting2.Scheduling;
using _Zalrafen = Zalrafen.Remoting2;
#if ! CF
using System.Drawing;
#else
using System.Drawing;
#endif


namespace Zalrafen.Remoting2.Helpers
{
	public struct StatusHelper 
	{
		SceneStatus status;

        public StatusHelper(SceneStatus status)
        {
            this.status = status;
        }

		public bool Loading { get { return (int)status > 0x0 && (int)status < 0x100; } }
		public bool Loaded { get { return ((int)status & 0x100) == 0x100; } }
		public bool Validating { get { return (int)status > 0x100 && (int)status < 0x300; } }
		public bool Validated { get { return ((int)status & 0x300) == 0x300; } }
		public bool Ready { get { return Validated; } }
		public bool Error { get { return ((int)status & unchecked((int)0xFFFF0000)) != 0x0; } }
		public float Progress { get { return (((int)status & 0xFF) / 256.0f); } }

		public override string ToString()
		{
			if ( Error )      return String.Format("Error: {0}", status);
			if ( Loading )    return String.Format("Loading {0:0.0}%", Progress*100);
			if ( Loaded )     return "Loaded";
			if ( Validating ) return String.Format("Validating {0:0.0}%", Progress * 100);
			if ( Ready )      return "Ready";

			return status.ToString();
		}
	}

    public delegate void ExternalEventHandler(IExternalEvent exernal, ulong time, int arg);

    public interface IRemotePort 
    {
	    RemoteScene Owner { get; }
	    int Ordinal { get; }
	    string Name { get; }

	    RemoteScene Scene { get; set; }
        uint SetScene(RemoteScene scene, ulong when, IAsyncHandler asyncHandler);

	    bool Active { get; set; }
        uint SetActive(bool active, ulong when, IAsyncHandler asyncHandler);
    }

    /// Collection of Scene Ports
    public interface IPortCollection : IEnumerable<IRemotePort>
    {
	    RemoteScene Owner { get; }

        void Refresh();

        IRemotePort this[int index] { get; }
        IRemotePort this[string name] { get; }
        bool TryGetValue(string name, out IRemotePort port);
    }

    public interface IExternal
    {
	    RemoteScene Owner { get; }
	    string Name { get; }
	    ExternalType MajorType { get; }
    }

    /// Collection of Scene Externals
    public interface IExternalCollection : IEnumerable<IExternal>
    {
	    RemoteScene Owner { get; }

        void Refresh();

        IExternal this[string name] { get; }
        bool TryGetValue(string name, out IExternal external);
    }

    /// Scene External - Event 
    public interface IExternalEvent : IExternal
    {
	    event ExternalEventHandler Callback;
    }

    /// Scene External - Value 
    public interface IExternalProperty : IExternal
    {
	    ExternalType MinorType { get; }
	    bool IsReadOnly { get; }

	    object Value { get; set; }
    }

    /// Scene External - Method 
    public interface IExternalMethod : IExternal
    {
	    void Invoke();
	    void Invoke(int arg);
    }


    public delegate void SceneCallbackHandler(RemoteScene scene, ulong time, string[] events, int[] args);
}

namespace Zalrafen.Remoting2.Scheduling
{ 
	public interface ISchedulerCallbacks
	{
		void Finished(ScheduledCommand cmd, ulong time);
		void Failed(ScheduledCommand cmd, ulong time);
	}


	/// <summary>
	/// Class holding all scheduled commands.
	/// </summary>
	public class Scheduler : IDisposable
	{
        ulong maxLatency = 0L;
        Queue<ScheduledCommand> immediateCommands = new Queue<ScheduledCommand>();
        List<ScheduledCommand> scheduledCommands = new List<ScheduledCommand>();

        public ISchedulerCallbacks SchedulerCallbacks { get { return schedulerCallbacks; } }
        ISchedulerCallbacks schedulerCallbacks = null;

		public Scheduler() : this(null, 0)
		{
		}

		public Scheduler(ISchedulerCallbacks schedulerCallbacks) : this(schedulerCallbacks, 0)
		{
		}

        public Scheduler(ISchedulerCallbacks schedulerCallbacks, ulong maxLatency)
        {
            this.maxLatency = maxLatency;
            this.schedulerCallbacks = schedulerCallbacks;
        }


        IAsyncResult activeAsyncResult = null;
        ScheduledCommand activeAsyncCommand = null;

        /// <summary>
        /// Process commands for the current point in time.
        /// </summary>
        /// <param name="time">Point in time to be used for processing.</param>
        public void Process(ulong time)
        {
            if (activeAsyncResult != null)
            {
                if (!activeAsyncResult.IsCompleted) return;

                if (schedulerCallbacks != null)
                {
                    try
                    {
                        if (activeAsyncCommand.Exception != null)
                            schedulerCallbacks.Failed(activeAsyncCommand, time);
                        else
                            schedulerCallbacks.Finished(activeAsyncCommand, time);
                    }
                    catch {}
                }

                activeAsyncCommand = null;
                activeAsyncResult = null;
            }

            while (immediateCommands.Count > 0)
            {
                ScheduledCommand cmd = null;
                lock (immediateCommands) if (immediateCommands.Count > 0) cmd = immediateCommands.Dequeue();
                if (cmd == null) break;
                activeAsyncResult = cmd.Execute(time, schedulerCallbacks);
                if (activeAsyncResult != null)
                {
                    activeAsyncCommand = cmd;
                    return;
                }
            }

            while (scheduledCommands.Count > 0)
            {
                ScheduledCommand cmd = null;
                ulong cmd_time = 0;

                lock (scheduledCommands)
                {
                    if (scheduledCommands.Count == 0) return;
                    cmd = scheduledCommands[0];
                    cmd_time = cmd.Time;
                    if (cmd_time > time) return;

                    scheduledCommands.RemoveAt(0);
                }
                ulong latency = time - cmd_time;

                if (latency > maxLatency)
                {
                    if (schedulerCallbacks != null)
                    {
                        try
                        {
                            cmd.Exception = new Exception("Command not executed. If was scheduled too late in the past!");
                            schedulerCallbacks.Failed(cmd, time);
                        }
                        catch { }
                    }
                }
                else
                {
                    if (latency > 0) cmd.NotifyLateExecution(latency);
                    activeAsyncResult = cmd.Execute(time, schedulerCallbacks);
                    if (activeAsyncResult != null)
                    {
                        activeAsyncCommand = cmd;
                        return;
                    }
                }

            }
        }

        /// <summary>
        /// Insert a command
        /// </summary>
        /// <param name="isMainThread">Flag indicating that the current thread is executing the main loop. 
        /// This causes immediate commands to be executed right away.
        /// Do not specify "true" if the command has to be executed blocking without the "Blocking" flag set.</param>
        public T Insert<T>(T cmd, bool isMainThread, out uint cmdID) where T : ScheduledCommand
        {
            return (T)InsertInternal(cmd, isMainThread, out cmdID);
        }

        public ScheduledCommand Insert(ScheduledCommand cmd, bool isMainThread, out uint cmdID)
        {
            return InsertInternal(cmd, isMainThread, out cmdID);
        }

        /// <summary>
        /// Inserts the commands a transaction held back (their time was the transaction's ID) to run at the
        /// commit time; they keep the IDs they were given when queued.
        /// </summary>
        public void Insert(IEnumerable<ScheduledCommand> cmds, ulong time, bool isMainThread)
        {
            uint cmdID;
            foreach (var cmd in cmds)
            {
                cmd.SetTime(time);
                InsertInternal(cmd, isMainThread, out cmdID, true);
            }
        }

        ScheduledCommand InsertInternal(ScheduledCommand cmd, bool isMainThread, out uint cmdID, bool keepCmdID = false)
        {
            cmdID = 0;
            if (cmd == null) return null;

            lock (cmd)
            {
                if (keepCmdID && cmd.CmdID != 0) cmdID = cmd.CmdID;
                else AssignCmdID(cmd, out cmdID);

                if (recording && !cmd.Immediate)
                {
                    lock (recordedCommands) recordedCommands.Add(cmd);
                    if (!previewRecorded) return cmd;
                }

                if (cmd.Immediate)
                {
                    lock (immediateCommands)
                    {
                        immediateCommands.Enqueue(cmd);

                        // If the main thread is inserting, execute directly; a command for the
                        // next frame waits for the next Process call.
                        if (isMainThread && cmd.Time != ScheduledCommand.NEXTFRAME)
                        {
                            Process(0);
                            if (cmd.Exception != null) throw cmd.Exception;

                            return cmd;
                        }
                    }

                    if (cmd.Blocking)
                    {
                        try
                        {
                            // Block until the cmd class to notice it has been executed
                            System.Threading.Monitor.Wait(cmd);
                        }
                        catch { }
                        if (cmd.Exception != null) throw cmd.Exception;
                    }

                }
                else
                {
                    lock (scheduledCommands)
                    {
                        for (int i = scheduledCommands.Count - 1; i >= -1; --i)
                        {
                            if (i == -1 || scheduledCommands[i].Time <= cmd.Time)
                            {
                                scheduledCommands.Insert(i + 1, cmd);
                                break;
                            }
                        }
                    }
                }
            }
            return cmd;
        }

        uint nextCmdID = 0;

        /// <summary>
        /// Gives the command the next ID without queueing it (for commands held back until a
        /// transaction ends).
        /// </summary>
        public void AssignCmdID(ScheduledCommand cmd, out uint cmdID)
        {
            lock (this)
            {
                if (++nextCmdID == 0) nextCmdID++;
                cmdID = nextCmdID;
            }
            cmd.SetCmdID(cmdID);
        }

        /// <summary>
        /// True while a threaded command started by Process has not completed.
        /// </summary>
        public bool IsAsyncRunning()
        {
            var r = activeAsyncResult;
            return r != null && !r.IsCompleted;
        }

        #region command recording (render to disk)

        // While recording, every timed command is kept; with preview on it also runs as usual.
        // Playback puts the kept commands back into the schedule at their times.
        readonly List<ScheduledCommand> recordedCommands = new List<ScheduledCommand>();
        bool recording = false;
        bool previewRecorded = true;

        public void StartCommandRecording() { recording = true; }
        public void StopCommandRecording() { recording = false; }
        public void ClearRecordedCommands() { lock (recordedCommands) recordedCommands.Clear(); }
        public void PreviewRecordedCommands(bool enabled) { previewRecorded = enabled; }

        public void StartCommandPlayback()
        {
            ScheduledCommand[] cmds;
            lock (recordedCommands) cmds = recordedCommands.ToArray();
            lock (scheduledCommands)
            {
                foreach (var cmd in cmds)
                {
                    int i = scheduledCommands.FindLastIndex(c => c.Time <= cmd.Time);
                    scheduledCommands.Insert(i + 1, cmd);
                }
            }
        }

        public void StopCommandPlayback()
        {
            lock (recordedCommands)
                lock (scheduledCommands)
                    scheduledCommands.RemoveAll(c => recordedCommands.Contains(c));
        }

        #endregion

        /// <summary>
        /// Drops every queued and recorded command.
        /// </summary>
        public void Dispose()
        {
            lock (immediateCommands) immediateCommands.Clear();
            lock (scheduledCommands) scheduledCommands.Clear();
            ClearRecordedCommands();
        }
    }
 

	/// <summary>
	/// A base class for remote commands
	/// </summary>
	public class ScheduledCommand
	{
        public const ulong IMMEDIATE = 0L;
        public const ulong IMMEDIATE_BLOCKING = ulong.MaxValue;
        /// <summary>Executed with the next frame's commands, never directly by the inserting thread.</summary>
        public const ulong NEXTFRAME = ulong.MaxValue - 1;

        public uint CmdID { get { return cmdID; } }
        uint cmdID = 0;
        internal void SetCmdID(uint value)
        {
            cmdID = value;
        }

        internal void SetTime(ulong value)
        {
            time = value;
        }

		public ulong Time { get { return time; } }
		public bool Immediate { get { return (time == 0L) || (time == IMMEDIATE_BLOCKING) || (time == NEXTFRAME); }}
		public bool Blocking { get { return (time == IMMEDIATE_BLOCKING); } }
		public bool ExecuteThreaded { get { return executeThreaded; } }

		ulong time = 0;
		bool executeThreaded = false;

		public Exception Exception { get { return exception; } set { exception = value; } }
		Exception exception = null;

		public ScheduledCommand(ulong time, bool executeThreaded)
		{
			this.time = time;
			this.executeThreaded = executeThreaded;
		}


		public static void ReduceThreadPriority()
		{
			System.Threading.Thread t = System.Threading.Thread.CurrentThread;
			if ( t.Priority != System.Threading.ThreadPriority.BelowNormal ) t.Priority = System.Threading.ThreadPriority.BelowNormal;
		}

		public IAsyncResult Execute(ulong time, ISchedulerCallbacks schedulerCallbacks)
		{ 
			lock ( this )
			{
				try
				{
					if ( ! ExecuteThreaded ) 
					{
						ExecuteCommand(time, schedulerCallbacks);
						if ( schedulerCallbacks != null ) 
						{
							try { schedulerCallbacks.Finished(this, time); }
							catch {}
						}
						return null;
					}

					return ExecuteCommandThreaded(time, schedulerCallbacks);
				}
				catch (Exception ex)
				{ 
					exception = ex;
					if ( schedulerCallbacks != null ) 
					{
						try { schedulerCallbacks.Failed(this, time); }
						catch {}
					}
				}
				finally { System.Threading.Monitor.Pulse(this); }

				return null;
			}
		}

		/// <summary>Called by the scheduler before a command runs <paramref name="latency"/> frames after its time.</summary>
		public virtual void NotifyLateExecution(ulong latency) {}
		/// <summary>Called when a held-back command is dropped because its transaction was cancelled.</summary>
		public virtual void NotifyCancelled(ulong time) {}

		protected virtual void ExecuteCommand(ulong time, ISchedulerCallbacks schedulerCallbacks) {}
		protected virtual IAsyncResult ExecuteCommandThreaded(ulong time, ISchedulerCallbacks schedulerCallbacks) { return null; }
	}
}
