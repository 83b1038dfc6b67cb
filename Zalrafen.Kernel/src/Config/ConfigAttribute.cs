using System;

namespace Zalrafen.Config
{
	/// <summary>
	/// Names the folder and file extension ConfigIO stores a configuration kind under (instead of
	/// the type name and "xml"); UserSpecific configurations live in the user's folder rather than
	/// the machine's.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, Inherited = false)]
	public sealed class ConfigAttribute : Attribute
	{
		public ConfigAttribute(string name, string extension, bool userSpecific)
		{
			Name = name;
			Extension = extension;
			UserSpecific = userSpecific;
		}

		public string Name { get; }
		public string Extension { get; }
		public bool UserSpecific { get; }
	}
}
