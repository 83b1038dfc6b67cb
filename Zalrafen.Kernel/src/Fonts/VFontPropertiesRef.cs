using System;
using System.Runtime.Serialization;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Fonts
{
	/// <summary>
	/// A font style by preset name, with the properties it stands for. A reference without a name
	/// carries its properties only; the default value is empty (no name, no properties).
	/// </summary>
	public struct VFontPropertiesRef : IVSerializable
	{
		string name;
		VFontProperties properties;

		public VFontPropertiesRef(string name, VFontProperties properties)
		{
			this.name = name;
			this.properties = properties;
		}

		public VFontPropertiesRef(VFontProperties properties) : this(null, properties)
		{
		}

		public string Name { get { return name; } }
		public VFontProperties Properties { get { return properties; } }
		public bool HasName { get { return !string.IsNullOrEmpty(name); } }
		public bool HasProperties { get { return properties != null; } }
		public bool IsEmpty { get { return !HasName && !HasProperties; } }

		/// <summary>
		/// A copy with cloned properties.
		/// </summary>
		public VFontPropertiesRef Clone()
		{
			return new VFontPropertiesRef(name, properties == null ? null : properties.Clone());
		}

		/// <summary>
		/// The properties' element (its name tells the kind of preset) with the preset name as
		/// its Name attribute; VFontPresets reads it back.
		/// </summary>
		internal System.Xml.XmlNode ToXML(System.Xml.XmlDocument doc)
		{
			var node = properties.ToXML(doc);
			var an = doc.CreateAttribute("Name");
			an.Value = name;
			node.Attributes.Append(an);
			return node;
		}

		public override string ToString()
		{
			if (HasName) return name;
			return properties == null ? "" : properties.ToString();
		}

		void IVSerializable.Serialize(ISerializer serializer, StreamingContext context)
		{
			serializer.WriteVersion(1);
			serializer.Write(HasName);
			if (HasName) serializer.Write(name);
			serializer.Write((object)properties);
		}

		void IVSerializable.Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			deserializer.ReadVersion(1);
			name = deserializer.ReadBoolean() ? deserializer.ReadString() : null;
			properties = (VFontProperties)deserializer.ReadObject();
		}
	}
}
