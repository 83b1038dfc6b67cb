/*
 * Describes one layout scene in a project: the scene it shows, its display name, description,
 * preview image, tags, flags, default marker and the device settings it overrides. It is persisted
 * in two ways. The XmlSerializer reads and writes the public properties, carrying the image as
 * base64 PNG text. The IVSerializable methods write a fixed version-4 binary record instead. A
 * Guid created at construction is the identity; clones keep it unless CloneWithNewID is used, and
 * hashing uses only that Guid.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using Zalrafen.Config;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Remoting4;
using Zalrafen.Remoting4.SceneModel;
using ImageFormat = System.Drawing.Imaging.ImageFormat;

namespace Zalrafen.Kernel.Sys
{
	public class LayoutSceneMetaData : IVSerializable, ICloneable
	{
		/// <summary>
		/// Set by the default and full constructors, CopyFrom, CloneWithNewID and Deserialize. XML
		/// ignores it, so each XML load gets a fresh Guid from the parameterless constructor.
		/// </summary>
		private Guid id;
		[XmlIgnore]
		public Guid ID { get { return id; } }

		private string sceneIdentity;
		private string displayName;
		private string description;
		private Image image;
		private string _tags;
		[XmlIgnore]
		public Image Image
		{
			set { image = value; }
			get { return image; }
		}
		[XmlElement("Scene")]
		public string SceneIdentity
		{
			set { sceneIdentity = value; }
			get { return sceneIdentity; }
		}
		[XmlElement("DisplayName")]
		public string DisplayName
		{
			set { displayName = value; }
			get { return displayName; }
		}
		[XmlElement("Description")]
		public string Description
		{
			set { description = value; }
			get { return description; }
		}
		[XmlElement("Image")]
		public string _Image
		{
			set 
			{
				if (value == null)
				{
					this.Image = null;
					return;
				}

				try
				{
					// The decoded image is copied into a new Bitmap because an Image loaded with
					// Image.FromStream needs its stream kept open; the copy lets both the stream
					// and the loaded image be disposed here.
					using (MemoryStream stream = new MemoryStream(Convert.FromBase64String(value)))
					using (Image loaded = Image.FromStream(stream))
						this.Image = new Bitmap(loaded);
				}
				catch (Exception)
				{
				}
			}
			get 
			{
				if (this.Image == null)
					return null;
				
				using (MemoryStream stream = new MemoryStream())
				{
					// The image is written as PNG whatever format it was loaded from.
					this.Image.Save(stream, ImageFormat.Png);
					stream.Position = 0;
					return Convert.ToBase64String(stream.GetBuffer());
				}
			}
		}
		[XmlAttribute("Tags"), System.ComponentModel.DefaultValue(null)]
		public string Tags
		{
			set { _tags = value; }
			get { return _tags; }
		}
		/// <summary>
		/// Splits on commas, drops empty entries, passes each through
		/// ZalrafenConfigFile.ValidateTag and drops any it rejects with null, then joins the rest
		/// with ArrayCsvTypeConverter. Null, blank or fully rejected input gives null rather than
		/// an empty string.
		/// </summary>
		public static string ValidateTags(string str)
		{
			if (string.IsNullOrWhiteSpace(str))
				return null;
			
			var split = str.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
												.Select(t => ZalrafenConfigFile.ValidateTag(t))
												.Where(t => t != null);

            var a = split.ToArray();
			str = ArrayCsvTypeConverter<string>.ToInvariantString(a);
			
            if (string.IsNullOrWhiteSpace(str))
				return null;

			return str;
		}
		/// <summary>
		/// The getter yields null, the setter discards its value and ShouldSerialize returns false,
		/// so an "Overrides" element is never written and is dropped when read.
		/// </summary>
		[XmlElement("Overrides")]
		public DevCfg ___CfgOverrideValues
		{
			set { }
			get { return null; }
		}
		public bool ShouldSerialize___CfgOverrideValues()
		{
			return false;
		}

		private DevCfg cfgOverrideValues;
		/// <summary>The device settings that this layout overrides (CfgOverrideFields says which); kept while the project is open.</summary>
		[XmlIgnore]
		public DevCfg CfgOverrideValues
		{
			set { cfgOverrideValues = value; }
			// Created on first read, so this getter never returns null.
			get { return cfgOverrideValues ?? (cfgOverrideValues = new DevCfg()); }
		}
		[XmlIgnore]
		public DevCfgField CfgOverrideFields { get; set; }

		/// <summary>
		/// This property and the "Format" and "FormatOverride" ones still take their values when
		/// read from XML, but they are never written back because each ShouldSerialize method
		/// returns false.
		/// </summary>
		[XmlElement("OverrideFields")]
		public string ___CfgOverrideFields { get; set; }
		public bool ShouldSerialize___CfgOverrideFields()
		{
			return false;
		}

		[XmlElement("Format")]
		public string ___FmtOverrideValues { get; set; }
		public bool ShouldSerialize___FmtOverrideValues()
		{
			return false;
		}

		[XmlElement("FormatOverride")]
		public string ___FmtOverrideFields { get; set; }
		public bool ShouldSerialize___FmtOverrideFields()
		{
			return false;
		}

		private LayoutSceneFlags flags;

		private bool isDefault;
		[XmlAttribute("IsDefault")]
		public bool IsDefault
		{
			set { this.isDefault = value; }
			get { return this.isDefault; }
		}

		public LayoutSceneMetaData()
		{
			this.id = Guid.NewGuid();
		}

		/// <summary>
		/// Takes every field from the source, the id included; see CopyFrom.
		/// </summary>
		public LayoutSceneMetaData(LayoutSceneMetaData from)
		{
			this.CopyFrom(from);
		}

		public LayoutSceneMetaData(
			string sceneIdentity, string displayName, string description, Image image, LayoutSceneFlags flags,
			ProjectConfig.CFG_Format fmtOverrideValues, ProjectConfig.FormatFields fmtOverrideFields)
		{
			this.id = Guid.NewGuid();
			this.sceneIdentity = sceneIdentity;
			this.displayName = displayName;
			this.description = description;
			this.image = image;
			this.flags = flags;

			this.isDefault = false;
		}

		void IVSerializable.Serialize(ISerializer serializer, StreamingContext context)
		{
			// The field order here must match Deserialize exactly. The null and the 0 fill slots
			// that this class does not use. Tags and override settings are not part of the binary
			// record.
			serializer.WriteVersion(4);
			serializer.Write(this.sceneIdentity);
			serializer.Write(this.displayName);
			serializer.Write(this.description);
			serializer.Write(this.image, SkipLevel.IfNull);
			serializer.WriteNull();	//customData
			serializer.Write(0);	//CustomDataIndex
			serializer.WriteStruct<Guid>(this.id);
			serializer.Write((int)this.flags);
            serializer.Write(isDefault);
		}

		void IVSerializable.Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			// Reads the fields back in Serialize's order and discards the two unused slots.
			deserializer.ReadVersion(4);
			this.sceneIdentity = deserializer.ReadString();
			this.displayName = deserializer.ReadString();
			this.description = deserializer.ReadString();
			this.image = (Image)deserializer.ReadObject();
			deserializer.ReadObject();	//customData
			deserializer.ReadInt32();	//CustomDataIndex
			this.id = deserializer.ReadStruct<Guid>();
			this.flags = (LayoutSceneFlags)deserializer.ReadInt32();
            this.isDefault = deserializer.ReadBoolean();
		}

		#region ICloneable Members

		object ICloneable.Clone()
		{
			return this.Clone();
		}

		public LayoutSceneMetaData Clone()
		{
			return new LayoutSceneMetaData(this);
		}

		/// <summary>
		/// Same content under a fresh Guid, so the copy neither equals nor hashes like the source.
		/// </summary>
		public LayoutSceneMetaData CloneWithNewID()
		{
			LayoutSceneMetaData l = new LayoutSceneMetaData(this);
			l.id = Guid.NewGuid();
			return l;
		}

		/// <summary>
		/// Shallow copy: the image and the override DevCfg objects are shared with the source, not
		/// duplicated.
		/// </summary>
		public void CopyFrom(LayoutSceneMetaData from)
		{
			this.id = from.id;
			this.sceneIdentity = from.sceneIdentity;
			this.displayName = from.displayName;
			this.description = from.description;
			this.image = from.image;
			this._tags = from._tags;
			this.flags = from.flags;
			this.isDefault = from.isDefault;
			this.cfgOverrideValues = from.cfgOverrideValues;
			this.CfgOverrideFields = from.CfgOverrideFields;
		}

		#endregion

		#region Equality Members

		public override int GetHashCode()
		{
			return this.id.GetHashCode();
		}

		/// <summary>
		/// Compares the id, scene identity, description, flags, the image through object.Equals,
		/// and the default marker; display name, tags and override settings take no part.
		/// GetHashCode stays consistent because equal objects share an id.
		/// </summary>
		public override bool Equals(object obj)
		{
			LayoutSceneMetaData val = obj as LayoutSceneMetaData;
			return (val != null
				&& val.id == this.id
				&& val.sceneIdentity == this.sceneIdentity
				&& val.description == this.description
				&& val.flags == this.flags
				&& object.Equals(val.image, this.image)
				&& val.isDefault == this.isDefault
				);
		}

		#endregion
	}
}
