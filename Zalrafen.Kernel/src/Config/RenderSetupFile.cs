using System;
using System.ComponentModel;
using System.IO;
using System.Xml.Serialization;
using Zalrafen.Config;

namespace Zalrafen.Kernel.Gfx
{
	/// <summary>
	/// A named render setup of the machine (ConfigIO, one file per setup): the cluster of machines
	/// and screens the output is split over, the shaping document and the touch setup.
	/// </summary>
	[XmlRoot("RenderSetup")]
	public class RenderSetupFile
	{
		/// <summary>The setup of the whole cluster (a VRenderClusterSetup) or of one machine.</summary>
		[XmlIgnore]
		public IRenderSetup Setup { get; set; }

		/// <summary>True for setups generated from the project's own format rather than configured.</summary>
		public bool IsAutoSetup { get; set; }

		[XmlIgnore]
		public Zalrafen.Config.Shaping.wDocument Shaping { get; set; }

		[XmlIgnore]
		public VRenderTouchSetup Touch { get; set; }

		public static RenderSetupFile Load(string name) => ConfigIO<RenderSetupFile>.Load(name);
		public static RenderSetupFile LoadFromFullPath(string path) => ConfigIO<RenderSetupFile>.LoadFromFullPath(path);

		/// <summary>
		/// Watches the render setup folder; the handler runs on the sync object's thread for every
		/// created, changed, deleted or renamed setup file.
		/// </summary>
		public static FileSystemWatcher CreateWatcher(ISynchronizeInvoke syncObject, FileSystemEventHandler handler)
		{
			var folder = ConfigIO<RenderSetupFile>.Folder;
			Directory.CreateDirectory(folder);
			var w = new FileSystemWatcher(folder, "*" + ConfigIO<RenderSetupFile>.EXTENSION)
			{
				SynchronizingObject = syncObject,
				NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite,
			};
			w.Changed += handler;
			w.Created += handler;
			w.Deleted += handler;
			w.Renamed += (s, e) => handler(s, e);
			w.EnableRaisingEvents = true;
			return w;
		}
	}
}
