using System;
using System.Collections.ObjectModel;

namespace Zalrafen.Kernel
{
	/// <summary>
	/// The log items for a WPF log view to bind to (VLog.SetLogView); the WinForms view is
	/// VLogView. Items are added on the logging thread.
	/// </summary>
	public class VLogViewWPF
	{
		/// <summary>One log message.</summary>
		public sealed class Item
		{
			public DateTime Time { get; set; }
			public VLevel Level { get; set; }
			public string Module { get; set; }
			public string Message { get; set; }
			public Guid Source { get; set; }
		}

		public ObservableCollection<Item> Items { get; } = new ObservableCollection<Item>();

		public void AddItem(VLevel level, string module, string message, Guid source, bool popupShown)
		{
			lock (Items)
				Items.Add(new Item { Time = DateTime.Now, Level = level, Module = module, Message = message, Source = source });
		}
	}
}
