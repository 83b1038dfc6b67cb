using System;
using System.Threading.Tasks;

namespace Zalrafen.Kernel
{
	/// <summary>
	/// Runs work items one after another on the thread pool, in the order they were queued; a
	/// failing item does not stop the ones after it. Enqueue returns the item's own task.
	/// </summary>
	public sealed class TaskQueue
	{
		readonly object sync = new object();
		Task last = Task.FromResult(0);

		/// <summary>Queues asynchronous work (the argument is unused, null).</summary>
		public Task Enqueue(Func<object, Task> work)
		{
			lock (sync)
			{
				Task next = last.ContinueWith(_ => work(null), TaskScheduler.Default).Unwrap();
				last = next.ContinueWith(_ => { }, TaskScheduler.Default);
				return next;
			}
		}

		/// <summary>Queues synchronous work (the argument is unused, null).</summary>
		public Task Enqueue(Action<object> work)
		{
			return Enqueue(o => { work(o); return Task.FromResult(0); });
		}
	}
}
