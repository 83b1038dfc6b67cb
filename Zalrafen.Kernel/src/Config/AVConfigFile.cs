using System.Xml.Serialization;

namespace Zalrafen.Config
{
	/// <summary>
	/// An audio/video configuration: the video engine's own description of boards, streams and
	/// crosspoints (XML, read and written by the video pipe).
	/// </summary>
	[XmlRoot("AVConfig")]
	public class AVConfigFile
	{
		/// <summary>Multisampling of an output stream.</summary>
		public enum CMultisampling { None = 0, Low, Medium, Best, X2, X4, X8 }

		/// <summary>The video pipe's configuration; null when none was saved yet.</summary>
		public string XML { get; set; }

		public static AVConfigFile Load(string name) => ConfigIO<AVConfigFile>.Load(name);
		public static AVConfigFile LoadFromFullPath(string path) => ConfigIO<AVConfigFile>.LoadFromFullPath(path);
		public static AVConfigFile CreateDefault() => new AVConfigFile();
	}
}
