/*
 * Base for texture and mesh font styles that carries a render quality and turns text into a
 * concrete style. ParseStyle reads a leading quality name, then the word texture or mesh, builds
 * the matching subclass and hands the rest of the string to that subclass's ParseInternal. A
 * leading "2d font" yields a 2D style instead. Quality changes are bracketed by
 * BeginUpdate/EndUpdate, and the quality is written after the base data in binary form.
 */
using System;
using System.ComponentModel;

using Zalrafen.Kernel.IO;

namespace Zalrafen.Fonts
{
	[Editor ("Zalrafen.Designer.Fonts.VFontStyleControl, Zalrafen.Designer", "Zalrafen.Designer.Fonts.IFontPropertiesEditor, Zalrafen.Designer")]
	public abstract class VFontStyle : VFontProperties, IFormattable
	{
		VFontQuality quality;

		/// <summary>
		/// Expects clone to be a VFontStyle, since the cast throws otherwise; quality is copied
		/// before the base copies its own state.
		/// </summary>
		protected override VFontProperties CloneInternal (VFontProperties clone)
		{
			((VFontStyle)clone).quality = quality;
			return base.CloneInternal (clone);
		}

		public VFontQuality Quality
		{
			get { return quality; }
			set
			{
				// Only a real change brackets the write in BeginUpdate/EndUpdate.
				if (quality != value)
				{
					BeginUpdate ();
					quality = value;
					EndUpdate ();
				}
			}
		}

		public override VFontPresetType PresetType
		{
			get { return VFontPresetType.TextureStyle | VFontPresetType.MeshStyle; }
		}

		protected VFontStyle ()
		{
		}

		public VFontStyle (VFontQuality quality)
		{
			this.quality = quality;
		}

		protected override void Serialize (ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Serialize (serializer, context);
			// The version marker must match ReadVersion (1) in Deserialize, and quality follows as
			// an int after the base data.
			serializer.WriteVersion (1);
			serializer.Write ((int)quality);
		}

		protected override void Deserialize (IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Deserialize (deserializer, context);
			deserializer.ReadVersion (1);
			quality = (VFontQuality)deserializer.ReadInt32();
		}

		public virtual string ToString(string format, IFormatProvider formatProvider)
		{
			return quality.ToString ();
		}

		public override string ToString ()
		{
			return ToString (null, null);
		}

		/// <summary>
		/// Example: "Medium Mesh, 2, Front" matches Medium and leaves "Mesh, 2, Front". That picks
		/// the mesh branch, which passes ", 2, Front" to VMeshFontStyle.ParseInternal. Quality
		/// names are tried in enum order with a case-insensitive prefix test.
		/// </summary>
		public static VFontStyle ParseStyle (string str)
		{
			if (str == null) throw new ArgumentNullException ("str");

			str = str.Trim ();
			VFontStyle s;

			foreach (string name in System.Enum.GetNames (typeof (VFontQuality)))
			{
				if (str.StartsWith (name, StringComparison.InvariantCultureIgnoreCase))
				{
					str = str.Substring (name.Length).Trim ();
					var quality = (VFontQuality) System.Enum.Parse (typeof (VFontQuality), name, true);

					if (str.StartsWith ("texture", StringComparison.InvariantCultureIgnoreCase))
					{
						s = new VTextureFontStyle (quality);
						s.ParseInternal (str.Substring (7).Trim ());
						return s;
					}
						
					if (str.StartsWith ("mesh", StringComparison.InvariantCultureIgnoreCase))
					{
						s = new VMeshFontStyle (quality);
						s.ParseInternal (str.Substring (4).Trim ());
						return s;
					}
					// A matching quality followed by neither keyword is an error, and later
					// quality names are not tried.
					throw new FormatException ("Unknown Font style type");
				}
					
				// This check runs inside the loop, so a 2D style is found on the first pass
				// whenever no quality name prefixes the text.
				if (str.StartsWith ("2d font", StringComparison.InvariantCultureIgnoreCase))
				{
					s = new V2DFontStyle ();
					s.ParseInternal (str.Substring (7).Trim ());
					return s;
				}
			}

			// Reached when neither a quality name nor "2d font" starts the text, including an
			// empty string.
			throw new FormatException ("Unknown Font style quality");
		}

		protected virtual void ParseInternal (string str)
		{

		}

		public override int GetHashCode ()
		{
			return base.GetHashCode () ^ quality.GetHashCode ();
		}

		/// <summary>
		/// Any two VFontStyle objects with the same quality are equal at this level; subclasses add
		/// their own fields.
		/// </summary>
		public override bool Equals (object obj)
		{
			VFontStyle o = obj as VFontStyle;
			return o != null && o.quality == quality;
		}
	}
}
