/*
 * Holds the text editor's settings: the font as an invariant-culture string, the foreground and
 * background colors, and the IME mode. The font string is converted to a Font only when requested.
 * If that conversion fails, it falls back to "Courier New, 10pt" and then to a directly built
 * font. Serialize and Deserialize handle the base data first, then a version, then the four fields
 * in the same order.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.Serialization;

using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Designer.Shared
{
	[ConfigEntry("Editors", 300, "Text Editor", 20, "Zalrafen.Designer.CP_TextEdit, Zalrafen.Designer")]
	[Browsable(true)]
	public class CFG_TextEdit : CFG_Base
	{
		public static readonly CFG_TextEdit DEFAULT = new CFG_TextEdit();

		public string			TextEditFont;		
		public Color			TextEditFgd;
		public Color			TextEditBgd;
		public ImeMode			TextEditImeMode;

		public Font GetTextEditFont()
		{
			try
			{
				// Parses strings such as "Courier New, 10pt"; any failure is logged and falls
				// through to the fallbacks below.
				return (Font)TypeDescriptor.GetConverter(typeof(Font)).ConvertFromInvariantString(this.TextEditFont );
			}
			catch(Exception e) 
			{
				VLog.Error("Designer", string.Format( "Couldn't open Text Editor Font: {0}", this.TextEditFont), e);
			}

			try
			{
				return (Font)TypeDescriptor.GetConverter(typeof(Font)).ConvertFromInvariantString("Courier New, 10pt" );
			}
			catch(Exception e) 
			{
				VLog.Error("Designer", string.Format( "Couldn't open Text Editor Font: {0}", "Courier New, 10pt"), e);
			}

			// This is the last resort and is built without the converter.
			return new Font("Microsoft Sans Serif", 10);
		}

		public void SetTextEditFont(Font font)
		{
			try
			{
				// Using the invariant form keeps the stored string independent of the current
				// culture, matching the parse in GetTextEditFont.
				string s = TypeDescriptor.GetConverter(typeof(Font)).ConvertToInvariantString(font);
				this.TextEditFont = s;
			}
			catch(Exception e) 
			{
				// On failure, TextEditFont keeps its previous value.
				VLog.Error("Designer", "Couldn't convert Text Editor Font", e, VPopup.Show);
			}
		}
	
		public CFG_TextEdit()
		{
			TextEditFont = "Courier New, 10pt";
			TextEditFgd = Color.Black;
			TextEditBgd = Color.White;
			TextEditImeMode = ImeMode.NoControl;
		}

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize (serializer, context);
			serializer.WriteVersion(1);

			// The write order must match the read order in Deserialize exactly.
			serializer.Write(this.TextEditFont);
			// Colors are stored as 32-bit ARGB integers, so named colors come back as plain ARGB
			// values.
			serializer.Write(this.TextEditFgd.ToArgb());
			serializer.Write(this.TextEditBgd.ToArgb());
			serializer.Write((int)this.TextEditImeMode);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize (deserializer, context);

			deserializer.ReadVersion(1);
	
			this.TextEditFont = deserializer.ReadString();
			this.TextEditFgd = Color.FromArgb(deserializer.ReadInt32());
			this.TextEditBgd = Color.FromArgb(deserializer.ReadInt32());
			this.TextEditImeMode = (ImeMode)deserializer.ReadInt32();
		}

		protected override IConfiguration GetDefault()
		{
			return DEFAULT;
		}

		protected override void CopyValues(IConfiguration config)
		{
			CFG_TextEdit other = (CFG_TextEdit) config;

			this.TextEditFont = other.TextEditFont;
			this.TextEditFgd = other.TextEditFgd;
			this.TextEditBgd = other.TextEditBgd;
			this.TextEditImeMode = other.TextEditImeMode;
		}
	}
}
