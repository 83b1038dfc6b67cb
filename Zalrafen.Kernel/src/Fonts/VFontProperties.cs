/*
 * Abstract base for font property objects. Parse trims the text and sends it to the typeface
 * parser without its leading "[" when it starts with one, or to the style parser otherwise.
 * BeginUpdate and EndUpdate nest through a shared counter, so they must be called in pairs.
 * Cloning and serialization go through protected virtual hooks that subclasses override.
 */
using System;
using Zalrafen.Kernel.IO;
using System.Runtime.Serialization;
using System.ComponentModel;

namespace Zalrafen.Fonts
{
	[TypeConverter(typeof(VFontPropertiesConverter))]
	public abstract class VFontProperties : ICloneable, IVSerializable
	{
		internal bool IsHelp = false;
		public abstract VFontPresetType PresetType { get; }

		#region Conversion / IO
		internal abstract System.Xml.XmlNode ToXML(System.Xml.XmlDocument doc);
		#endregion

		#region Creation + News
		protected VFontProperties()
		{
		}

		public static VFontProperties Parse(string str)
		{
			if (str == null) throw new ArgumentNullException("str");
			str = str.Trim();

			// For example, "[abc" passes "abc" to the typeface parser, while "abc" goes to the
			// style parser.
			if (str.StartsWith("[", StringComparison.InvariantCultureIgnoreCase))
				return VTypeface2.ParseTypeface(str.Substring(1));
			else
				return VFontStyle.ParseStyle(str);
		}
		#endregion

		#region Updating
		public event EventHandler Updated;
		public event EventHandler Updating;
		private int updating = 0;
		public void BeginUpdate()
		{
			// Only the outermost BeginUpdate runs the hook and raises Updating, and any exception
			// from handlers is swallowed.
			if (updating == 0)
			{
				OnUpdating();
				if (Updating != null)
					try
					{
						Updating(this, EventArgs.Empty);
					}
					catch { }
			}

			updating++;
		}

		public void EndUpdate()
		{
			// Updated fires only when the outermost EndUpdate brings the counter back to zero.
			if (--updating == 0)
			{
				OnUpdate();
				if (Updated != null)
					try
					{
						Updated(this, EventArgs.Empty);
					}
					catch { }
			}
		}
		#endregion

		protected virtual void OnUpdate()
		{
		}

		protected virtual void OnUpdating()
		{
		}

		#region ICloneable Members
		object ICloneable.Clone()
		{
			return Clone();
		}

		public VFontProperties Clone()
		{
			return CloneInternal(null);
		}

		/// <summary>
		/// The base returns the argument unchanged, so Clone yields null unless a subclass
		/// overrides this method.
		/// </summary>
		protected virtual VFontProperties CloneInternal(VFontProperties clone)
		{
			return clone;
		}
		#endregion

		#region IVSerializable Members
		void IVSerializable.Serialize(ISerializer serializer, StreamingContext context)
		{
			Serialize(serializer, context);
		}

		void IVSerializable.Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			Deserialize(deserializer, context);
		}

		protected virtual void Serialize(ISerializer serializer, StreamingContext context)
		{
			// The version written here is checked by Deserialize, so overrides must read fields in
			// the same order they are written.
			serializer.WriteVersion(1);
		}

		protected virtual void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			deserializer.ReadVersion(1);
		}
		#endregion
	}
}
