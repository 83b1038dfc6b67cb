using System;

namespace Zalrafen.Kernel.IO
{
	/// <summary>
	/// What happened to a watched address.
	/// </summary>
	[Flags]
	public enum WatcherNotificationType
	{
		None = 0,
		Changed = 1,
		Deleted = 2,
		Renamed = 4,
		Modified = 8,
		Removed = 16,
	}

	/// <summary>
	/// Receives the changes of the addresses it watches through <see cref="UriManager.Watch"/>.
	/// stateObject is the object handed in when the watch was set.
	/// </summary>
	public interface IWatchNotify
	{
		void Notify(object sender, WatcherNotificationType type, object stateObject, Uri changedUri = null, Uri oldUri = null);
	}
}
