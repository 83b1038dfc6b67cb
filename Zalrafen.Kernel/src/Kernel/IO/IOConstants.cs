using System;
using System.IO;
using System.Security.Cryptography;
using Zalrafen.Kernel;

namespace Zalrafen.Kernel.IO
{
	public static class IOConstants
	{
		public static readonly string PROJECT_EXTENSION = "vzp";
		public static readonly string PROJECT_NAMESPACE = "http://www.studio.example/PROJECT-FILE/1.0";

		public static readonly string SCENE_EXTENSION = "vzs";

		/// <summary>
		/// Machine-wide application data folder shared by all users.
		/// </summary>
		public static readonly string ZALRAFEN_APP_DATA_PATH = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Zalrafen");

		/// <summary>
		/// The Designer's folder of the current user.
		/// </summary>
		public static readonly string DESIGNER_USER = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zalrafen", "Designer");

		// Folders under the machine-wide application data folder.
		public static readonly string LOGS = Path.Combine(ZALRAFEN_APP_DATA_PATH, "Logs");
		public static readonly string SHADERS = Path.Combine(ZALRAFEN_APP_DATA_PATH, "ShaderCache");
		public static readonly string FONTS = Path.Combine(ZALRAFEN_APP_DATA_PATH, "Fonts");
		public static readonly string EMOJIS = Path.Combine(ZALRAFEN_APP_DATA_PATH, "Emojis");
		public static readonly string WEBCACHE = Path.Combine(ZALRAFEN_APP_DATA_PATH, "WebCache");
		public static readonly string MAPS = Path.Combine(ZALRAFEN_APP_DATA_PATH, "Maps");
		public static readonly string RIME = Path.Combine(ZALRAFEN_APP_DATA_PATH, "Rime");
		/// <summary>
		/// The Local Assembly Cache: the folder of the assemblies that scripts reference.
		/// </summary>
		public static readonly string LAC = Path.Combine(ZALRAFEN_APP_DATA_PATH, "Local Assembly Cache");

		/// <summary>
		/// Where the files of an opened presentation (.vpr) are unpacked.
		/// </summary>
		public static readonly string VPRTEMP = Path.Combine(Path.GetTempPath(), "Zalrafen", "VPR");
	}
}
