/*
 * Describes an extruded 3D text style: extrusion depth, bevel shape and size, and flags that
 * choose which faces and bevels are built and whether the bevel is outer or inner. Setters bracket
 * changes with BeginUpdate/EndUpdate, and OnUpdate normalizes the values into a consistent set
 * before calling the base. The style round-trips through three forms: versioned binary fields, an
 * XML element with named children, and a comma-separated text that ParseInternal reads and
 * ToString writes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Text;
using System.Xml;

using Zalrafen.Kernel.IO;

namespace Zalrafen.Fonts
{
	[Editor ("Zalrafen.Designer.Fonts.VMeshFontStyleControl, Zalrafen.Designer", "Zalrafen.Designer.Fonts.IFontStyleEditor, Zalrafen.Designer")]
	public class VMeshFontStyle : VFontStyle
	{
		float extrusionDepth;
		VMeshFontBevel bevel;
		VMeshFontFlags flags;
		float bevelSize;


		/// <summary>
		/// A clone of another type is replaced with a fresh VMeshFontStyle, so the base's cast to
		/// VFontStyle succeeds.
		/// </summary>
		protected override VFontProperties CloneInternal (VFontProperties clone)
		{
			if (!(clone is VMeshFontStyle))
				clone = new VMeshFontStyle ();

			((VMeshFontStyle)clone).extrusionDepth = extrusionDepth;
			((VMeshFontStyle)clone).bevel = bevel;
			((VMeshFontStyle)clone).flags = flags;
			((VMeshFontStyle)clone).bevelSize = bevelSize;
			return base.CloneInternal (clone);
		}

		public float ExtrusionDepth
		{
			get { return extrusionDepth; }
			set
			{
				if (extrusionDepth != value)
				{
					BeginUpdate ();
					extrusionDepth = value;
					EndUpdate ();
				}
			}
		}

		public VMeshFontBevel Bevel
		{
			get { return bevel; }
			set
			{
				if (bevel != value)
				{
					BeginUpdate ();
					bevel = value;
					EndUpdate ();
				}
			}
		}

		public VMeshFontFlags Flags
		{
			get { return flags; }
			set
			{
				if (flags != value)
				{
					BeginUpdate ();
					flags = value;
					EndUpdate ();
				}
			}
		}

		public float BevelSize
		{
			get { return bevelSize; }
			set
			{
				if (bevelSize != value)
				{
					BeginUpdate ();
					bevelSize = value;
					EndUpdate ();
				}
			}
		}

		public override VFontPresetType PresetType
		{
			get { return VFontPresetType.MeshStyle; }
		}

		/// <summary>
		/// The default is Medium quality with no extrusion, so only the front face is flagged.
		/// </summary>
		public VMeshFontStyle ()
			: base (VFontQuality.Medium)
		{
			this.flags = VMeshFontFlags.FrontSide;
		}

		public VMeshFontStyle (VFontQuality quality)
			: base (quality)
		{
			this.flags = VMeshFontFlags.FrontSide;
		}

		/// <summary>
		/// Giving a depth turns on every side face, while the bevel stays None.
		/// </summary>
		public VMeshFontStyle (VFontQuality quality, float extrusionDepth)
			: base (quality)
		{
			this.extrusionDepth = extrusionDepth;
			this.flags = VMeshFontFlags.AllSides;
		}

		public VMeshFontStyle (VFontQuality quality, float extrusionDepth, VMeshFontBevel bevel, float bevelSize, VMeshFontFlags flags)
			: base (quality)
		{
			this.extrusionDepth = extrusionDepth;
			this.bevel = bevel;
			this.bevelSize = bevelSize;
			this.flags = flags;
		}


		protected override void Serialize (ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Serialize (serializer, context);
			// The field order here must match Deserialize exactly, with the version marker first.
			serializer.WriteVersion (1);
			serializer.Write (extrusionDepth);
			serializer.Write ((int)bevel);
			serializer.Write ((int)flags);
			serializer.Write (bevelSize);
		}

		protected override void Deserialize (IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Deserialize (deserializer, context);
			deserializer.ReadVersion (1);			
			extrusionDepth = deserializer.ReadSingle ();
			bevel = (VMeshFontBevel)deserializer.ReadInt32 ();
			flags = (VMeshFontFlags)deserializer.ReadInt32 ();
			bevelSize = deserializer.ReadSingle ();
		}


		/// <summary>
		/// Values go through TypeDescriptor converters with the invariant culture, so decimal
		/// separators don't depend on the machine's locale.
		/// </summary>
		internal override XmlNode ToXML (XmlDocument doc)
		{
			XmlNode n = doc.CreateElement ("MeshStyle");
			n.AppendChild (doc.CreateElement ("Quality")).InnerText = TypeDescriptor.GetConverter (this.Quality).ConvertToInvariantString (this.Quality);
			n.AppendChild (doc.CreateElement ("ExtrusionDepth")).InnerText = TypeDescriptor.GetConverter (extrusionDepth).ConvertToInvariantString (extrusionDepth);
			n.AppendChild (doc.CreateElement ("Bevel")).InnerText = TypeDescriptor.GetConverter (bevel).ConvertToInvariantString (bevel);
			n.AppendChild (doc.CreateElement ("Flags")).InnerText = TypeDescriptor.GetConverter (flags).ConvertToInvariantString (flags);
			n.AppendChild (doc.CreateElement ("BevelSize")).InnerText = TypeDescriptor.GetConverter (bevelSize).ConvertToInvariantString (bevelSize);
			return n;
		}

		/// <summary>
		/// Unknown and non-element children are skipped, and missing ones keep the constructor
		/// defaults (Medium, FrontSide). Only Quality goes through its setter; the other fields are
		/// assigned directly, without BeginUpdate/EndUpdate.
		/// </summary>
		internal static VMeshFontStyle FromXML (XmlNodeList nodes)
		{
			VMeshFontStyle n = new VMeshFontStyle ();
			if (nodes != null)
			{
				foreach (XmlNode child in nodes)
				{
					if (child.NodeType != XmlNodeType.Element)
						continue;

					switch (child.Name)
					{
						case "Quality":
							n.Quality = (VFontQuality)TypeDescriptor.GetConverter (typeof(VFontQuality)).ConvertFromInvariantString (child.InnerText);
							break;

						case "ExtrusionDepth":
							n.extrusionDepth = (float)TypeDescriptor.GetConverter (typeof(float)).ConvertFromInvariantString (child.InnerText);
							break;

						case "Bevel":
							n.bevel = (VMeshFontBevel)TypeDescriptor.GetConverter (typeof(VMeshFontBevel)).ConvertFromInvariantString (child.InnerText);
							break;

						case "Flags":
							n.flags = (VMeshFontFlags)TypeDescriptor.GetConverter (typeof(VMeshFontFlags)).ConvertFromInvariantString (child.InnerText);
							break;
	
						case "BevelSize":
							n.bevelSize = (float)TypeDescriptor.GetConverter (typeof(float)).ConvertFromInvariantString (child.InnerText);
							break;
					}
				}
			}
			return n;
		}


		/// <summary>
		/// Normalizes in this order: a negative depth becomes 0; a zero depth forces no bevel and
		/// the front face only; no bevel clears the bevel flags and size; otherwise the depth grows
		/// to fit the bevels. Example: depth 1 with bevel size 0.8 on both front and back gives
		/// 1.6, so the depth becomes 1.6.
		/// </summary>
		protected override void OnUpdate ()
		{
			if (extrusionDepth < 0)
				extrusionDepth = 0;
			
			if (extrusionDepth == 0)
			{
				bevel = VMeshFontBevel.None;
				flags = VMeshFontFlags.FrontSide;
			}

			if (bevel == VMeshFontBevel.None)
			{
				flags &= ~(VMeshFontFlags.MaskBevel);
				bevelSize = 0;
			}
			else
			{
				float bo = 0;
				if ((flags & VMeshFontFlags.FrontBevel) != 0)
					bo += bevelSize;
				if ((flags & VMeshFontFlags.BackBevel) != 0)
					bo += bevelSize;

				extrusionDepth = Math.Max (extrusionDepth, bo);
			}

			base.OnUpdate ();
		}

		/// <summary>
		/// Hashes on depth alone, which is one of the fields Equals compares.
		/// </summary>
		public override int GetHashCode ()
		{
			return extrusionDepth.GetHashCode ();
		}

		public override bool Equals (object obj)
		{
			VMeshFontStyle o = obj as VMeshFontStyle;
			return o != null && base.Equals (obj) &&
				o.extrusionDepth == extrusionDepth && o.bevel == bevel && o.bevelSize == bevelSize && o.flags == flags;
		}

		/// <summary>
		/// Expects the text that follows the mesh keyword, which starts with a comma, so the empty
		/// first token is dropped. The format is depth, then side keywords, then optionally mode,
		/// bevel name, size and bevel keywords. Example: ", 2, Front" gives depth 2 with FrontSide
		/// only.
		/// </summary>
		protected override void ParseInternal (string str)
		{
			if (str == null) throw new ArgumentNullException ("str");

			List<string> tokens = new List<string> ();
			foreach (string s in str.Split (new[] {','}))
				tokens.Add (s.Trim ());

			if (tokens.Count > 0)
				tokens.RemoveAt (0);

			// If the depth is missing or not a number, TryParse leaves it at 0 and the rest of the
			// text is ignored without error.
			if (tokens.Count > 0 && float.TryParse (tokens[0], NumberStyles.Any, CultureInfo.InvariantCulture, out extrusionDepth))
			{
				tokens.RemoveAt (0);
				// All sides start on. The first side keyword clears them so the listed ones stand
				// alone, and later keywords add to that set; "NoFaces" clears every side.
				flags |= VMeshFontFlags.AllSides;

				while (tokens.Count > 0)
				{
					if (tokens[0].Equals ("Front", StringComparison.InvariantCultureIgnoreCase))
					{
						if ((flags & VMeshFontFlags.MaskSides) == VMeshFontFlags.AllSides)
							flags &= ~VMeshFontFlags.MaskSides;
						flags |= VMeshFontFlags.FrontSide;
						tokens.RemoveAt (0);
					}
					else if (tokens[0].Equals ("Hull", StringComparison.InvariantCultureIgnoreCase))
					{
						if ((flags & VMeshFontFlags.MaskSides) == VMeshFontFlags.AllSides)
							flags &= ~VMeshFontFlags.MaskSides;
						flags |= VMeshFontFlags.Hull;
						tokens.RemoveAt (0);
					}
					else if (tokens[0].Equals ("Back", StringComparison.InvariantCultureIgnoreCase))
					{
						if ((flags & VMeshFontFlags.MaskSides) == VMeshFontFlags.AllSides)
							flags &= ~VMeshFontFlags.MaskSides;
						flags |= VMeshFontFlags.BackSide;
						tokens.RemoveAt (0);
					}
					else if (tokens[0].Equals ("NoFaces", StringComparison.InvariantCultureIgnoreCase))
					{
						flags &= ~VMeshFontFlags.AllSides;
						tokens.RemoveAt (0);
					}
					else
						break;
				}

				// Any token left after the side keywords must begin a bevel: Outer or Inner, then
				// a VMeshFontBevel name, then a size. A missing part or an unknown mode throws
				// FormatException.
				if (tokens.Count > 0)
				{
					if (tokens[0].Equals ("Outer", StringComparison.InvariantCultureIgnoreCase))
					{
						flags |= VMeshFontFlags.Outer;
						tokens.RemoveAt (0);
					}
					else if (tokens[0].Equals ("Inner", StringComparison.InvariantCultureIgnoreCase))
					{
						flags |= VMeshFontFlags.Inner;
						tokens.RemoveAt (0);
					}
					else
						throw new FormatException ("Unknown Mesh Font bevel mode");

					if (tokens.Count == 0)
						throw new FormatException ("Missing Mesh Font bevel type");

					// Enum.Parse ignores case here and throws on an unknown bevel name.
					bevel = (VMeshFontBevel)Enum.Parse (typeof (VMeshFontBevel), tokens[0], true);
					tokens.RemoveAt (0);

					if (tokens.Count == 0)
						throw new FormatException ("Missing Mesh Font bevel size");

					// float.Parse throws FormatException on a non-numeric size.
					bevelSize = float.Parse (tokens[0], CultureInfo.InvariantCulture);
					tokens.RemoveAt (0);

					// Bevels follow the same scheme as the sides: all are on until the first Front
					// or Back keyword narrows them.
					flags |= VMeshFontFlags.AllBevels;

					while (tokens.Count > 0)
					{
						if (tokens[0].Equals ("Front", StringComparison.InvariantCultureIgnoreCase))
						{
							if ((flags & VMeshFontFlags.MaskBevel) == VMeshFontFlags.AllBevels)
								flags &= ~VMeshFontFlags.MaskBevel;
							flags |= VMeshFontFlags.FrontBevel;
							tokens.RemoveAt (0);
						}
						else if (tokens[0].Equals ("Back", StringComparison.InvariantCultureIgnoreCase))
						{
							if ((flags & VMeshFontFlags.MaskBevel) == VMeshFontFlags.AllBevels)
								flags &= ~VMeshFontFlags.MaskBevel;
							flags |= VMeshFontFlags.BackBevel;
							tokens.RemoveAt (0);
						}
						else if (tokens[0].Equals ("NoBevels", StringComparison.InvariantCultureIgnoreCase))
						{
							flags &= ~VMeshFontFlags.AllBevels;
							tokens.RemoveAt (0);
						}
						else
							break;
					}
				}
			}
		}

		[Localizable (false)]
		public override string ToString (string format, IFormatProvider formatProvider)
		{
			var sb = new StringBuilder ();
			if (format != "s")
			{
				sb.Append (base.ToString ((string)null, null));
				sb.Append (" Mesh");
			}

			if (extrusionDepth > 0)
			{
				if (sb.Length == 0)
					sb.Append ("Extruded ");
				else
					sb.Append (", ");
				
				sb.AppendFormat (CultureInfo.InvariantCulture, "{0}", extrusionDepth);
				// Side keywords are written only when the set is not all sides, which mirrors the
				// parser's default.
				if ((flags & VMeshFontFlags.MaskSides) != VMeshFontFlags.AllSides)
				{
					if ((flags & VMeshFontFlags.FrontSide) != 0) sb.Append (", Front");
					if ((flags & VMeshFontFlags.Hull) != 0) sb.Append (", Hull");
					if ((flags & VMeshFontFlags.BackSide) != 0) sb.Append (", Back");
					if ((flags & VMeshFontFlags.AllSides) == 0) sb.Append (", NoFaces");
				}

				if (bevel != VMeshFontBevel.None)
				{
					// Writes the mode, bevel and size in the order ParseInternal reads them.
					sb.AppendFormat (CultureInfo.InvariantCulture, ", {0}, {1}, {2}", flags & VMeshFontFlags.MaskMode, bevel, bevelSize);
					if ((flags & VMeshFontFlags.MaskBevel) != VMeshFontFlags.AllBevels)
					{
						if ((flags & VMeshFontFlags.FrontBevel) != 0) sb.Append (", Front");
						if ((flags & VMeshFontFlags.BackBevel) != 0) sb.Append (", Back");
						if ((flags & VMeshFontFlags.AllBevels) == 0) sb.Append (", NoBevels");
					}
				}
			}

			if (sb.Length == 0)
				sb.Append ("Plain");

			return sb.ToString ();
		}
	}
}
