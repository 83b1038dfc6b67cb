/*
 * Queues port commands (cue, take, get and set data item) and runs them in order against one scene
 * port each time Process is called with the current time. Each public request is wrapped in a task
 * object and passed to Transactions.Insert, while EnqueueInternal puts tasks on a concurrent
 * queue. Process stops at the head task while a previous asynchronous task is still running or the
 * head is due later. Otherwise it dequeues the head, merges combinable tasks directly behind it,
 * and executes it, reporting outcomes through each task's async handler. While recording, every
 * enqueued task is also cloned into a second queue that playback later turns into the main queue.
 */
using Zalrafen.Remoting2;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading.Tasks;

using VDataItem = System.Collections.Generic.KeyValuePair<string, object>;
using VRemotingException = Zalrafen.Remoting2.SolbeDoremotingException;

namespace Zalrafen.Kernel.Sys
{
	internal class PortScheduler : IPortScheduler, IDisposable
	{
		/// <summary>
		/// The port every task acts on; tasks reach it through the scheduler passed to Execute.
		/// </summary>
		IScenePort scenePort;

		/// <summary>
		/// Created on the first enqueue; while still null, Process returns at once.
		/// StartCommandPlayback replaces the whole queue.
		/// </summary>
		ConcurrentQueue<PortTaskBase> tasks;
		/// <summary>
		/// Holds clones of tasks enqueued while render2DiskMode is set, keeping their scheduled
		/// times for later playback.
		/// </summary>
		ConcurrentQueue<PortTaskBase> r2dTasks;

		public PortScheduler(IScenePort scenePort)
		{
			this.scenePort = scenePort;
			// Registration here is paired with the unregistration in Dispose.
			SceneUserBase.RegisterPortScheduler(this);
		}
		public void Dispose()
		{
			SceneUserBase.UnregisterPortScheduler(this);
		}
		void Enqueue(PortTaskBase task)
		{
			Transactions.Insert(this, task);
		}
		internal void EnqueueInternal(PortTaskBase task)
		{
			if (tasks == null)
				tasks = new ConcurrentQueue<PortTaskBase>();

			if (render2DiskMode)
			{
				if (r2dTasks == null)
					r2dTasks = new ConcurrentQueue<PortTaskBase>();

				// The clone keeps the scheduled time for replay, while the live task's time is
				// cleared so it runs on the next Process call instead of waiting for that time.
				var t2 = (PortTaskBase)task.Clone();

				r2dTasks.Enqueue(t2);

				task.Time = null;
			}

			tasks.Enqueue(task);
		}

		#region IPortScheduler Members

		/// <summary>
		/// A cue's time is kept only in record mode; otherwise it is dropped, so for example
		/// when=500 outside recording still runs at the next Process call.
		/// </summary>
		public void Cue(Zalrafen.Remoting2.IAsyncHandler asyncHandler, Guid takeID, Zalrafen.Remoting4.TransitionOptions options, object data, object tag, long? when)
		{
			Enqueue(new CueTask(asyncHandler, takeID, options, data, tag,
				render2DiskMode ? when : null
				));
		}
		public void Take(Zalrafen.Remoting2.IAsyncHandler asyncHandler, Guid takeID, long? when)
		{
			Enqueue(new TakeTask(asyncHandler, takeID, when));
		}
		public void GetDataItem(Zalrafen.Remoting2.IAsyncHandler asyncHandler, string dataItem, long? when)
		{
			Enqueue(new GetDataItemTask(asyncHandler, dataItem, when));
		}
		public void SetDataItem(Zalrafen.Remoting2.IAsyncHandler asyncHandler, string dataItem, object value, long? when)
		{
			Enqueue(new SetDataItemTask(asyncHandler, dataItem, value, when));
		}
		#endregion

		/// <summary>
		/// Only CueTask returns a task; the others run synchronously and return null. While this
		/// task is unfinished, Process returns before dequeuing, so a cue holds back later commands
		/// across calls. During playback Process instead blocks on it.
		/// </summary>
		Task currentTask;
		public void Process(long time)
		{
			if (tasks == null)
				return;

			while (tasks.TryPeek(out var task))
			{
				// First wait for the current task to complete if any
				if (currentTask != null && !currentTask.IsCompleted)
					return;
				currentTask = null;


				// Check for any scheduling
				if (task.Time != null)
				{
					// Untimed tasks run as soon as they reach the head. For example, with Time
					// 100: at time 90 it stays queued, at 100 it runs silently, and at 120 it runs
					// with a warning. A time of zero or less never warns.
					var taskTime = task.Time.Value;

					// In the future -> ignore, don't dequeue
					if (taskTime > time)
						return;

					// We missed it by more than one frame, give a warning but still execute it
					if (taskTime > 0 && taskTime < time)
					{
						// #Localize - ignore this as a localization issue
						VLog.Warning(scenePort as CModel.IVComponent,
							string.Format("Port command '{0}' scheduled for {1} executed in {2}",
								task, task.Time, time), VPopup.Never);
					}
				}

				// Dequeue the current task
				tasks.TryDequeue(out task);

				// Try combining with tasks following directly
				List<PortTaskBase> combined = null;
				// Only tasks directly behind the head are merged, and the list starts with the
				// head itself, so Execute receives the whole batch. For example, Get A, Get B, Set
				// C gives [A, B], leaving C for the next round. With nothing merged the list stays
				// null.
				while (tasks.TryPeek(out var nextTask) && task.CanCombine(this, nextTask))
				{
					if (combined == null)
					{
						combined = new List<PortTaskBase>();
						combined.Add(task);
					}
					combined.Add(nextTask);
					tasks.TryDequeue(out nextTask);
				}

				// Execute the current task
				currentTask = task.Execute(this, time, combined);

				// For rendering to Disk we always wait...
				if (r2dPlayout && currentTask != null)
					currentTask.Wait();
			}
		}

		/// <summary>
		/// Recording flag; StopCommandRecording leaves it set, and only StopCommandPlayback clears
		/// it.
		/// </summary>
		bool render2DiskMode;
		/// <summary>
		/// Set only when playback starts from a non-null recording; makes Process wait
		/// synchronously on each asynchronous task.
		/// </summary>
		bool r2dPlayout;

		public void StartCommandRecording()
		{
			// Earlier recordings are discarded, so each recording session starts empty.
			render2DiskMode = true;

			if (r2dTasks != null)
				while (r2dTasks.TryDequeue(out _));
		}
		public void StopCommandRecording()
		{
			// Nothing to do besides waiting until we applied all commands
		}
		public void ClearRecordedCommands()
		{
			if (r2dTasks != null)
				while (r2dTasks.TryDequeue(out _));
		}
		public void StartCommandPlayback()
		{
			if (r2dTasks != null)
			{
				// The recorded tasks are copied into a fresh main queue, dropping pending live
				// tasks, while r2dTasks keeps its contents.
				tasks = new ConcurrentQueue<PortTaskBase>(r2dTasks);
				r2dPlayout = true;
			}
			else
				tasks = new ConcurrentQueue<PortTaskBase>();
		}
		public void StopCommandPlayback()
		{
			render2DiskMode = false;
			r2dPlayout = false;
		}

		#region Port Tasks
		/// <summary>
		/// A null Time means the task runs as soon as it reaches the queue head.
		/// </summary>
		internal abstract class PortTaskBase : ICloneable
		{
			public long? Time { get; internal set; }

			protected Zalrafen.Remoting2.IAsyncHandler asyncHandler;

			public abstract Task Execute(PortScheduler scheduler, long time, IEnumerable<PortTaskBase> combined);
			public abstract object Clone();

			public PortTaskBase(Zalrafen.Remoting2.IAsyncHandler asyncHandler, long? time)
			{
				this.Time = time;
				this.asyncHandler = asyncHandler;
			}

			/// <summary>
			/// Remoting exceptions are passed through, an InvalidOperationException becomes
			/// InstanceMissing, and anything else becomes Unknown. Without a handler the error is
			/// dropped.
			/// </summary>
			protected void Failed(long time, Exception ex)
			{
				if (asyncHandler != null)
				{
					if (ex is VRemotingException)
						asyncHandler.ASyncError(0, (ulong)time, (VRemotingException)ex);
					else if (ex is InvalidOperationException)
						asyncHandler.ASyncError(0, (ulong)time, new VRemotingException(SolbeDoremotingError.InstanceMissing, ex));
					else
						asyncHandler.ASyncError(0, (ulong)time, new VRemotingException(SolbeDoremotingError.Unknown, ex));
				}
			}
			/// <summary>
			/// Only handlers that implement IAsyncHandler4 receive a success callback; others get
			/// nothing.
			/// </summary>
			protected void Succeeded(long time, object result)
			{
				var ah4 = asyncHandler as CModel.IAsyncHandler4;
				if (ah4 != null)
					ah4.Finished(0, (ulong)time, result);
			}

			public virtual bool CanCombine(PortScheduler scheduler, PortTaskBase nextTask)
			{
				return false;
			}

			/// <summary>
			/// Only IAsyncHandler4 handlers are told of the cancellation.
			/// </summary>
			public virtual void NotifyCancelled(ulong time)
			{
				var ah4 = asyncHandler as CModel.IAsyncHandler4;
				if (ah4 != null)
					ah4.Cancelled(time);
			}
		}
		class CueTask : PortTaskBase
		{
			Guid takeID;
			Zalrafen.Remoting4.TransitionOptions options;
			object data;
			object tag;

			public CueTask(IAsyncHandler asyncHandler, Guid takeID,
				Zalrafen.Remoting4.TransitionOptions options, object data, object tag, long? when = null)
				: base(asyncHandler, when)
			{
				this.Time = when;

				this.takeID = takeID;
				this.options = options;
				this.data = data;
				this.tag = tag;
			}

			public override Task Execute(PortScheduler scheduler, long time, IEnumerable<PortTaskBase> combined)
			{
				// The template and activation work runs on the thread pool, and the continuation
				// reports the outcome once it ends.
				return Task.Run(
					() =>
					{
						var ap = scheduler.scenePort.Template(options, data, takeID);

						// Template errors become an exception that faults the task, so the
						// continuation reports failure.
						if (ap.TakeInfo.HasErrors)
							throw new InvalidOperationException(ap.TakeInfo.AllErrors);

						ap.TakeInfo.Tag = tag;

						var scene = (VScene)scheduler.scenePort.Site;

						// Locking the scene serialises activation with other code that locks the
						// same scene. An inactive scene only triggers a warning, and activation
						// still goes ahead.
						lock(scene)
						{
							if (scene.PipeIndex == null || scene.PipeIndex < 0)
								VLog.Warning(scheduler.scenePort as CModel.IVComponent,
									"Cue/Clear on a port of an inactive scene. Cue/Clear will be performed when scene is validated or activated to renderer.", VPopup.Never);

							scheduler.scenePort.ActivateActionProcessor(ap);
						}
					}
				).ContinueWith(
					(t) =>
					{
						if (t.IsFaulted)
							Failed(time, t.Exception);
						else
							Succeeded(time, null);
					});
			}

			public override string ToString()
			{
				return string.Format("Cue {0}", takeID);
			}

			/// <summary>
			/// The initializer copies Time because this constructor call leaves it at its default.
			/// </summary>
			public override object Clone()
			{
				return new CueTask(asyncHandler, takeID, options, data, tag)
					{
						Time = Time
					};
			}
		}
		class TakeTask : PortTaskBase
		{
			Guid takeID;

			public TakeTask(IAsyncHandler asyncHandler, Guid takeID, long? when)
				: base(asyncHandler, when)
			{
				this.takeID = takeID;
			}

			/// <summary>
			/// Runs synchronously on the caller's thread and returns null, so Process moves
			/// straight on. An inactive scene only warns, and the take is still issued.
			/// </summary>
			public override Task Execute(PortScheduler scheduler, long time, IEnumerable<PortTaskBase> combined)
			{
				try
				{
					if (scheduler.scenePort.Site.PipeIndex == null || scheduler.scenePort.Site.PipeIndex < 0)
						VLog.Warning(scheduler.scenePort as CModel.IVComponent,
							"Take on a port of an inactive scene. Take will be performed when scene is validated or activated to renderer.", VPopup.Never);

					scheduler.scenePort.Take(takeID);

					Succeeded(time, null);
				}
				catch (Exception ex)
				{
					Failed(time, ex);
				}
				return null;
			}

			public override string ToString()
			{
				return string.Format("Take {0}", takeID);
			}

			public override object Clone()
			{
				return new TakeTask(asyncHandler, takeID, Time);
			}
		}

		abstract class DataItemBase : PortTaskBase
		{
			public DataItemBase(IAsyncHandler asyncHandler, long? time)
				: base(asyncHandler, time) { }

			/// <summary>
			/// A missing scene and an invalid scene both give null, which Execute reports as
			/// NullReference.
			/// </summary>
			protected ISceneHandle GetCurrentScene(PortScheduler scheduler)
			{
				var sce = scheduler.scenePort.GetCurrentScene();

				if (sce == null || !sce.SceneValid)
					return null;

				return sce;
			}
		}
		class GetDataItemTask : DataItemBase
		{
			string dataItem;

			public GetDataItemTask(IAsyncHandler asyncHandler, string dataItem, long? when)
				: base(asyncHandler, when)
			{
				this.dataItem = dataItem;
			}
			public override bool CanCombine(PortScheduler scheduler, PortTaskBase _nextTask)
			{
				var nextTask = _nextTask as GetDataItemTask;

				// Merging requires the same task type, non-null item names, equal times (Equals
				// also matches two nulls) and the same current scene handle.
				return nextTask != null &&
					nextTask.dataItem != null && dataItem != null &&
					Equals(nextTask.Time, Time) &&
					nextTask.GetCurrentScene(scheduler) == GetCurrentScene(scheduler);
			}
			public override Task Execute(PortScheduler scheduler, long time, IEnumerable<PortTaskBase> combined)
			{
				var sce = GetCurrentScene(scheduler);

				if (sce == null)
				{
					Failed(time,
						new VRemotingException(SolbeDoremotingError.NullReference,
						string.Format("No or invalid Scene assigned to Port {0:00}", scheduler.scenePort.Ordinal)));
					return null;
				}

				try
				{
					if (combined != null)
					{
						// One batched call serves every merged task. The failed array runs
						// parallel to the names, and a null entry means success. For example, with
						// [A, B] and failed = [null, "x"], A succeeds with result[0] and B fails
						// with "x".
						var tasks = combined.Cast<GetDataItemTask>().ToArray();
						var dis = tasks.Select(t => t.dataItem).ToArray();
						int cnt = tasks.Length;

						string[] failed;
						var result = sce.GetSceneProperties(dis, out failed, false);

						for (int i = 0; i < cnt; i++)
						{
							if (failed == null || failed[i] == null)
								tasks[i].Succeeded(time, result[i]);
							else
								tasks[i].Failed(time,
									new VRemotingException(SolbeDoremotingError.Unknown, failed[i]));
						}
					}
					else
					{
						var di = new[] { dataItem };
						string[] failed;
						var result = sce.GetSceneProperties(di, out failed, false);
						// With a single item, any non-null failed array counts as that item's
						// failure.
						if (failed != null)
							Failed(time,
								new VRemotingException(SolbeDoremotingError.Unknown, failed[0]));
						else
							Succeeded(time, result[0]);
					}
				}
				catch (Exception ex)
				{
					Failed(time, ex);
				}
				return null;
			}

			public override string ToString()
			{
				return "GetDataItem";
			}

			public override object Clone()
			{
				return new GetDataItemTask(asyncHandler, dataItem, Time);
			}
		}
		class SetDataItemTask : DataItemBase
		{
			string dataItem;
			object value;

			public SetDataItemTask(IAsyncHandler asyncHandler, string dataItem, object value, long? when)
				: base(asyncHandler, when)
			{
				this.dataItem = dataItem;
				this.value = value;
			}
			/// <summary>
			/// Uses the same merge rules as GetDataItemTask, so a run of sets with equal times on
			/// one scene goes through a single SetSceneProperties call.
			/// </summary>
			public override bool CanCombine(PortScheduler scheduler, PortTaskBase _nextTask)
			{
				var nextTask = _nextTask as SetDataItemTask;

				return nextTask != null &&
					nextTask.dataItem != null && dataItem != null &&
					Equals(nextTask.Time, Time) &&
					nextTask.GetCurrentScene(scheduler) == GetCurrentScene(scheduler);
			}

			public override Task Execute(PortScheduler scheduler, long time, IEnumerable<PortTaskBase> combined)
			{
				var sce = GetCurrentScene(scheduler);
				
				if (sce == null)
				{
					Failed(time,
						new VRemotingException(SolbeDoremotingError.NullReference,
						string.Format("No or invalid Scene assigned to Port {0:00}", scheduler.scenePort.Ordinal)));
					return null;
				}

				try
				{
					if (combined != null)
					{
						var tasks = combined.Cast<SetDataItemTask>().ToArray();
						var dis = tasks.Select(t => t.dataItem).ToArray();
						var vs = tasks.Select(t => t.value).ToArray();
						int cnt = tasks.Length;

						string[] failed;
						// Each succeeded task reports the value it wrote, not a value read back
						// from the scene.
						sce.SetSceneProperties(dis, vs, null, null, out failed, false);

						for (int i = 0; i < cnt; i++)
						{
							if (failed == null || failed[i] == null)
								tasks[i].Succeeded(time, vs[i]);
							else
								tasks[i].Failed(time,
									new VRemotingException(SolbeDoremotingError.Unknown, failed[i]));
						}
					}
					else
					{
						var di = new[] { dataItem };
						var vs = new[] { value };
						string[] failed;
						sce.SetSceneProperties(di, vs, null, null, out failed, false);
						if (failed != null)
							Failed(time,
								new VRemotingException(SolbeDoremotingError.Unknown, failed[0]));
						else
							Succeeded(time, vs[0]);
					}
				}
				catch (Exception ex)
				{
					Failed(time, ex);
				}

				return null;
			}

			public override string ToString()
			{
				return "SetDataItem";
			}
			public override object Clone()
			{
				return new SetDataItemTask(asyncHandler, dataItem, value, Time);
			}
		}
		#endregion
	}

	/// <summary>
	/// Holds a render pass's settings. ToString gives "&lt;empty&gt;" when Name is null, and
	/// otherwise for example "Pass Main, RenderUnfiltered (filter)".
	/// </summary>
	public struct AbsRenderPass
	{
		public string Name;
		public bool RenderUnfiltered;
		public bool Active;
		public RenderPassFilterType DefaultFilter;

		public AbsRenderPass(string Name, bool RenderUnfiltered, bool active, RenderPassFilterType DefaultFilter)
		{
			this.Name = Name;
			this.RenderUnfiltered = RenderUnfiltered;
			this.Active = active;
			this.DefaultFilter = DefaultFilter;
		}

		public override string ToString()
		{
			if (Name == null)
				return "<empty>";

			return string.Format("Pass {0}{1} ({2})", Name, RenderUnfiltered ? ", RenderUnfiltered" : "", DefaultFilter);
		}
	}
}
