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
	}
}
