/*
 * Transactions holds scheduler commands and port tasks back under negative transaction IDs. Begin
 * opens an ID, Insert routes any command whose time field carries such an ID into per-scheduler
 * queues instead of the scheduler, and End releases them all with one real time; Cancel and
 * CancelAll drop them and notify each command. RemoteShaping is a raw module that posts incoming
 * shaping payloads to its dispatcher and answers each call at once with a one-byte status built
 * from flags that the dispatcher work updates.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Threading;

using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Input;

using System.Runtime.CompilerServices;
using System.Drawing.Design;
using Zalrafen.Config.Shaping;

namespace Zalrafen.Kernel.Sys
{
	#region Transactions
	internal static class Transactions
	{
		/// <summary>
		/// IDs count down from here, so the first Begin returns -101 and the next -102; any time
		/// value at or below this is treated as a transaction ID.
		/// </summary>
		private const long FIRST_TRANS_ID = -100;
		private static long nextID = FIRST_TRANS_ID;
		/// <summary>
		/// Per transaction, the buffered scene commands grouped by the scheduler they were meant
		/// for; portIds does the same for port tasks, and owners lists the IDs opened for each
		/// owner so CancelAll can find them.
		/// </summary>
		static System.Collections.Concurrent.ConcurrentDictionary<long, System.Collections.Concurrent.ConcurrentDictionary<Remoting2.Scheduling.Scheduler, System.Collections.Concurrent.ConcurrentQueue<Remoting2.Scheduling.ScheduledCommand>>> sceneIds = new System.Collections.Concurrent.ConcurrentDictionary<long, System.Collections.Concurrent.ConcurrentDictionary<Remoting2.Scheduling.Scheduler, System.Collections.Concurrent.ConcurrentQueue<Remoting2.Scheduling.ScheduledCommand>>>();
		static System.Collections.Concurrent.ConcurrentDictionary<long, System.Collections.Concurrent.ConcurrentDictionary<PortScheduler, System.Collections.Concurrent.ConcurrentQueue<PortScheduler.PortTaskBase>>> portIds = new System.Collections.Concurrent.ConcurrentDictionary<long, System.Collections.Concurrent.ConcurrentDictionary<PortScheduler, System.Collections.Concurrent.ConcurrentQueue<PortScheduler.PortTaskBase>>>();
		static System.Collections.Concurrent.ConcurrentDictionary<object, System.Collections.Concurrent.ConcurrentBag<long>> owners = new System.Collections.Concurrent.ConcurrentDictionary<object, System.Collections.Concurrent.ConcurrentBag<long>>();
		public static long Begin(object owner)
		{
			long id = System.Threading.Interlocked.Decrement(ref nextID);
			sceneIds[id] = new System.Collections.Concurrent.ConcurrentDictionary<Remoting2.Scheduling.Scheduler, System.Collections.Concurrent.ConcurrentQueue<Remoting2.Scheduling.ScheduledCommand>>();
			portIds[id] = new System.Collections.Concurrent.ConcurrentDictionary<PortScheduler, System.Collections.Concurrent.ConcurrentQueue<PortScheduler.PortTaskBase>>();

			// A null owner is allowed; such a transaction can then be cancelled only by its ID.
			if (owner != null)
			{
				System.Collections.Concurrent.ConcurrentBag<long> owned = owners.GetOrAdd(owner, (o) => { return new System.Collections.Concurrent.ConcurrentBag<long>(); });
				owned.Add(id);
			}

			return id;
		}

		public static T Insert<T>(Remoting2.Scheduling.Scheduler scheduler, T cmd, bool isMainThread, out uint cmdID) where T : Remoting2.Scheduling.ScheduledCommand
		{
			// The command's time doubles as the transaction ID: a value above -100 is a real time
			// and goes straight to the scheduler.
			long id = (long)cmd.Time;
			if (id > FIRST_TRANS_ID)
				return scheduler.Insert(cmd, isMainThread, out cmdID);

			System.Collections.Concurrent.ConcurrentDictionary<Remoting2.Scheduling.Scheduler, System.Collections.Concurrent.ConcurrentQueue<Remoting2.Scheduling.ScheduledCommand>> schedulers;
			if (sceneIds.TryGetValue(id, out schedulers))
			{
				// The command ID is assigned now, so the caller gets it back even though the
				// command waits in the queue until End.
				scheduler.AssignCmdID(cmd, out cmdID);
				System.Collections.Concurrent.ConcurrentQueue<Remoting2.Scheduling.ScheduledCommand> cmds = schedulers.GetOrAdd(scheduler, (s) => { return new System.Collections.Concurrent.ConcurrentQueue<Remoting2.Scheduling.ScheduledCommand>(); });
				cmds.Enqueue(cmd);
				return cmd;
			}
			else
			{
				throw new ArgumentException("Invalid transaction ID");
			}
		}

		public static void Insert(PortScheduler scheduler, PortScheduler.PortTaskBase cmd)
		{
			// A task without a time counts as 0 and is therefore enqueued directly.
			long id = cmd.Time ?? 0;
			if (id > FIRST_TRANS_ID)
			{
				scheduler.EnqueueInternal(cmd);
				return;
			}

			System.Collections.Concurrent.ConcurrentDictionary<PortScheduler, System.Collections.Concurrent.ConcurrentQueue<PortScheduler.PortTaskBase>> schedulers;
			if (portIds.TryGetValue(id, out schedulers))
			{
				System.Collections.Concurrent.ConcurrentQueue<PortScheduler.PortTaskBase> cmds = schedulers.GetOrAdd(scheduler, (s) => { return new System.Collections.Concurrent.ConcurrentQueue<PortScheduler.PortTaskBase>(); });
				cmds.Enqueue(cmd);
			}
			else
			{
				throw new ArgumentException("Invalid transaction ID");
			}
		}

		public static void End(long transactionID, ulong time, bool isMainThread)
		{
			System.Collections.Concurrent.ConcurrentDictionary<Remoting2.Scheduling.Scheduler, System.Collections.Concurrent.ConcurrentQueue<Remoting2.Scheduling.ScheduledCommand>> schedulers;
			System.Collections.Concurrent.ConcurrentDictionary<PortScheduler, System.Collections.Concurrent.ConcurrentQueue<PortScheduler.PortTaskBase>> portSchedulers;
			// Both maps must still hold the ID; an ID that was already ended or cancelled throws.
			if (sceneIds.TryRemove(transactionID, out schedulers) && portIds.TryRemove(transactionID, out portSchedulers))
			{
				foreach (var kvp in schedulers)
					kvp.Key.Insert(kvp.Value, time, isMainThread);
				foreach (var kvp in portSchedulers)
				{
					PortScheduler.PortTaskBase cmd;
					while (kvp.Value.TryDequeue(out cmd))
					{
						// The transaction ID held in Time is replaced by the commit time before
						// the task reaches its scheduler.
						if (cmd.Time.HasValue)
							cmd.Time = (long)time;
						kvp.Key.EnqueueInternal(cmd);
					}
				}
			}
			else
			{
				throw new ArgumentException("Invalid transaction ID");
			}
		}

		public static void CancelAll(object owner, ulong time = 0)
		{
			System.Collections.Concurrent.ConcurrentBag<long> owned;
			if (owners.TryRemove(owner, out owned))
			{
				foreach (long id in owned)
					Cancel(id, time);
			}
		}

		public static void Cancel(long transactionID, ulong time)
		{
			System.Collections.Concurrent.ConcurrentDictionary<Remoting2.Scheduling.Scheduler, System.Collections.Concurrent.ConcurrentQueue<Remoting2.Scheduling.ScheduledCommand>> schedulers;
			System.Collections.Concurrent.ConcurrentDictionary<PortScheduler, System.Collections.Concurrent.ConcurrentQueue<PortScheduler.PortTaskBase>> portSchedulers;
			// Unlike End, an unknown ID is not an error here, and the two maps are checked
			// separately.
			if (sceneIds.TryRemove(transactionID, out schedulers))
			{
				foreach (var kvp in schedulers)
					foreach (var cmd in kvp.Value)
						cmd.NotifyCancelled(time);
			}
			if (portIds.TryRemove(transactionID, out portSchedulers))
			{
				foreach (var kvp in portSchedulers)
					foreach (var cmd in kvp.Value)
						cmd.NotifyCancelled(time);
			}
		}
	}
	#endregion

	internal class RemoteShaping : DispatcherObject, IRawModule
	{
		/// <summary>
		/// Set when applying a payload failed or ClusterUpdate returned true; only a later
		/// ClusterUpdate result can clear it.
		/// </summary>
		private bool needTotalUpdate = false;
		/// <summary>
		/// Number of payloads posted to the dispatcher but not yet processed.
		/// </summary>
		private int requestInFlight = 0;

		public RemoteShaping() { }

		public string Name { get { return "Shaping"; } }

		void IRawModule.OnBeginFrame(Gfx.VRenderer renderer, long? clusterClock) { }

		public byte[] Execute(byte[] data, Gfx.VRenderer renderer)
		{
			var doc = MachineManager.LocalInternal[0].RenderSetup.ShapingConfig;
			// Payloads of four bytes or fewer are not parsed; they only run the editor watchdog.
			if (data.Length > 4)
			{
				// Counted before posting, so the status returned below already reports this
				// request as pending.
				System.Threading.Interlocked.Increment(ref requestInFlight);

				Dispatcher.InvokeAsync(() => ExecuteMainThread(data));
			}
			else if (doc != null)
			{
				Dispatcher.InvokeAsync(() => doc.ShapeEditorWatchdog());
			}

			byte[] res = new byte[1];

			// Example: with one request pending and no update forced, the caller receives 1; a
			// missing shaping config always yields 2.
			if (needTotalUpdate || doc == null || doc.ForceTotalUpdate)
				res[0] = 2;
			else if (requestInFlight > 0)
				res[0] = 1;
			else
				res[0] = 0;

			return res;
		}

		void ExecuteMainThread(byte[] data)
		{
			try
			{
				var doc = MachineManager.LocalInternal[0].RenderSetup.ShapingConfig;
				if (doc != null)
				{
					doc.ShapeEditorWatchdog();
					using (var ms = new MemoryStream(data, false))
					{
						var reader = new BinaryReader(ms, Encoding.UTF8, false);

						// The previous flag is passed in and replaced by the result.
						needTotalUpdate = doc.ClusterUpdate(reader, needTotalUpdate);

						reader.Close();
						ms.Close();
					}
				}
			}
			catch
			{
				// Any failure while reading or applying the payload asks for a full update.
				needTotalUpdate = true;
			}

			// Decremented outside the try, so a failed request also stops counting as pending.
			System.Threading.Interlocked.Decrement(ref requestInFlight);
		}
	}
}
