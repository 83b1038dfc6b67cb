/*
 * Identifies an assembly a script refers to by its kind and name, plus a display name used for
 * showing it and for deriving FileName. GetReferencePath turns the name into a loadable path for
 * global and Zalrafen assemblies. Only Type, DisplayName and Name are serialized; on reading,
 * local-assembly references are rebased onto this machine's Local Assembly Cache.
 */
using System;
using Zalrafen.Kernel.IO;
using System.Runtime.Serialization;
using System.ComponentModel;
using Zalrafen.Utilities;
using Zalrafen.Kernel.Sys;

namespace Zalrafen.Kernel.Script
{
	[Localizable(false)]
	public struct ScriptReference : IVSerializable
	{
		public ScriptReferenceType Type;

		public string DisplayName;
		public string Name;
		public string FileName;

		public bool Required;

		public ScriptReference(ScriptReferenceType type, string displayName, [Localizable(false)]string name) : this(type, displayName, name, false) { }
		public ScriptReference(ScriptReferenceType type, string displayName, string name, bool required)
		{
			Type = type;
			DisplayName = displayName;
			Name = name;
			Required = required;

			// FileName is the last segment after splitting on either slash, e.g.
			// "Libs/Sub\Foo.dll" gives "Foo.dll"; displayName must be non-null and hold a
			// non-separator character, or this throws.
			String[] s = displayName.Split(new string[] { "/", "\\" }, StringSplitOptions.RemoveEmptyEntries);
			FileName = s[s.Length - 1];
		}

		public override bool Equals(object obj)
		{
			if (!(obj is ScriptReference)) return false;

			ScriptReference @ref = (ScriptReference)obj;

			// Name compares case-insensitively, and GetHashCode hashes Name case-insensitively too.
			return @ref.Type == Type && String.Compare(@ref.Name, Name, true) == 0;
		}

		public override int GetHashCode()
		{
			return Type.GetHashCode() + (Name != null ? StringComparer.CurrentCultureIgnoreCase.GetHashCode(Name) : 0);
		}

		public override string ToString()
		{
			return String.Format("{0} {1} [{2}]{3}", Type, DisplayName, Name, Required ? "*" : "");
		}

		public string GetReferencePath()
		{
			switch (Type)
			{
				case ScriptReferenceType.GlobalAssembly:
					if (Name.ToLower().EndsWith(".dll", StringComparison.InvariantCultureIgnoreCase))
						return Name;

					// Add dll extension
					int i = Name.IndexOf(',');
					// E.g. "System.Xml, Culture=neutral" becomes "System.Xml.dll"; with no comma,
					// or one at the start, Name is returned unchanged.
					if (i > 0)
					{
						string shortName = Name.Substring(0, i);
						return shortName + ".dll";
					}
					return Name;

				case ScriptReferenceType.ZalrafenAssembly:
					// In testing, the folder of the running kernel assembly replaces the
					// application startup folder.
					if (!UserStartupOptions.Testing)
					{
						return System.IO.Path.Combine(System.Windows.Forms.Application.StartupPath, Name);
					}
					else
					{
						return System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), Name);
					}

				case ScriptReferenceType.ProjectAssembly:
				// Project assemblies, and any other kind including LocalAssembly, get no path
				// here.
				default: return null;
			}
		}

		public void Serialize(ISerializer serializer, StreamingContext context)
		{
			serializer.WriteVersion(1);

			serializer.Write((int)Type);
			serializer.Write(DisplayName);
			serializer.Write(Name);
		}
		public void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			deserializer.ReadVersion(1);

			Type = (ScriptReferenceType)deserializer.ReadInt32();
			DisplayName = deserializer.ReadString();
			Name = deserializer.ReadString();

			// Handle local assemblies
			if (Type == ScriptReferenceType.LocalAssembly)
			{
				try
				{
					// Replace Local Assembly Cache name in display name and filename
					// to the one of the machine we are reading this reference on

					String lac = IOConstants.LAC;
					String oldDisplayName = DisplayName;
					int idx = DisplayName.IndexOf("Local Assembly Cache");
					// The rest starts one character past the marker to skip its separator, e.g.
					// "...\Local Assembly Cache\Lib\A.dll" gives "Lib\A.dll", which is then joined
					// to IOConstants.LAC.
					String restDisplayName = DisplayName.Substring(idx + "Local Assembly Cache".Length + 1);
					DisplayName = System.IO.Path.Combine(lac, restDisplayName);

					// Name embeds the old display path, so that part is swapped for the rebased
					// one.
					Name = Name.Replace(oldDisplayName, DisplayName);
				}
				catch (Exception ex)
				{
					// On failure the reference keeps whatever values were set before the
					// exception.
					VLog.Error("ScriptReference", "Detouring LAC references failed", ex, VPopup.Never);
				}
			}
		}
	}
}
