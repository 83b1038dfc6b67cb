namespace Zalrafen.Kernel.IO
{
	/// <summary>
	/// Something that tells an IWatchNotify when a watched file changes (FileWatcher watches
	/// local files).
	/// </summary>
	public interface IWatcher
	{
		void Watch(string path, IWatchNotify notify, object stateObject);
		void Unwatch(string path, IWatchNotify notify, object stateObject);
	}
}
