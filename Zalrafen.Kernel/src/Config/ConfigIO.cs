using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace Zalrafen.Config
{
	/// <summary>
	/// Reads and writes the named configuration files of one kind (T) as XML. Each kind has its
	/// own folder under the machine's (or, with ConfigAttribute.UserSpecific, the user's)
	/// configuration directory; a null name stands for the kind's persistent default file.
	/// </summary>
	public static class ConfigIO<T> where T : class, new()
	{
		public const string DEFAULT_NAME = "default";

		static readonly ConfigAttribute attribute = (ConfigAttribute)Attribute.GetCustomAttribute(typeof(T), typeof(ConfigAttribute));

		/// <summary>File extension of the kind, with its dot.</summary>
		public static readonly string EXTENSION = "." + (attribute?.Extension ?? "xml");

		/// <summary>The configuration directory of all kinds.</summary>
		public static string ConfigRoot => Path.Combine(attribute != null && attribute.UserSpecific
			? Zalrafen.Kernel.IO.IOConstants.DESIGNER_USER
			: Zalrafen.Kernel.IO.IOConstants.ZALRAFEN_APP_DATA_PATH, "Config");

		/// <summary>The folder that holds the files of kind T.</summary>
		public static string Folder => Path.Combine(ConfigRoot, attribute?.Name ?? typeof(T).Name);

		/// <summary>Full path of the named file.</summary>
		public static string Fullpath(string name)
		{
			if (string.IsNullOrWhiteSpace(name)) name = DEFAULT_NAME;
			return Path.Combine(Folder, name + EXTENSION);
		}

		/// <summary>Names of all stored files of kind T, sorted.</summary>
		public static string[] GetConfigNames()
		{
			if (!Directory.Exists(Folder)) return new string[0];
			return Directory.GetFiles(Folder, "*" + EXTENSION)
				.Select(Path.GetFileNameWithoutExtension)
				.OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
				.ToArray();
		}

		public static bool Exists(string name) => File.Exists(Fullpath(name));

		/// <summary>Loads the named file; throws if it is missing or unreadable.</summary>
		public static T Load(string name) => LoadFromFullPath(Fullpath(name));

		public static T LoadFromFullPath(string path)
		{
			using (var s = File.OpenRead(path))
				return (T)new XmlSerializer(typeof(T)).Deserialize(s);
		}

		/// <summary>Saves the file under the name (null: the default file).</summary>
		public static void Save(T config, string name) => SaveToFullPath(config, Fullpath(name));

		public static void SaveToFullPath(T config, string path)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			using (var s = File.Create(path))
				new XmlSerializer(typeof(T)).Serialize(s, config);
		}
	}
}
