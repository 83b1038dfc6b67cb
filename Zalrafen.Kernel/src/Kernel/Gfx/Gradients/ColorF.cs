using System;
using System.Globalization;

namespace Zalrafen.Kernel.Gfx.Gradients
{
	/// <summary>
	/// A colour of four float channels (0..1) as the gradient's stops hold it. The 8-bit channels Ra8, Ga8 and
	/// Ba8 are premultiplied by alpha (for Format32bppPArgb). Written and parsed as "(r,g,b,a)".
	/// </summary>
	public class ColorF : IFormattable
	{
		public float Red, Green, Blue, Alpha;

		public ColorF() { }

		public ColorF(float red, float green, float blue, float alpha)
		{
			Red = red;
			Green = green;
			Blue = blue;
			Alpha = alpha;
		}

		public ColorF(ColorF c) : this(c.Red, c.Green, c.Blue, c.Alpha) { }

		/// <summary>The value clamped to 0..1.</summary>
		public static float ClampF(float v)
		{
			return v < 0 ? 0 : (v > 1 ? 1 : v);
		}

		static byte ToByte(float v) { return (byte)(ClampF(v) * 255f + 0.5f); }

		public byte A8 { get { return ToByte(Alpha); } }
		public byte Ra8 { get { return ToByte(Red * ClampF(Alpha)); } }
		public byte Ga8 { get { return ToByte(Green * ClampF(Alpha)); } }
		public byte Ba8 { get { return ToByte(Blue * ClampF(Alpha)); } }

		/// <summary>Reads "(r,g,b)" or "(r,g,b,a)" (invariant numbers; alpha 1 when left out).</summary>
		public static bool TryParse(string s, out ColorF color)
		{
			color = null;
			if (s == null) return false;
			s = s.Trim();
			if (!s.StartsWith("(") || !s.EndsWith(")")) return false;
			string[] parts = s.Substring(1, s.Length - 2).Split(',');
			if (parts.Length != 3 && parts.Length != 4) return false;
			float[] v = { 0, 0, 0, 1 };
			for (int i = 0; i < parts.Length; i++)
				if (!float.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v[i])) return false;
			color = new ColorF(v[0], v[1], v[2], v[3]);
			return true;
		}

		/// <summary>"(r,g,b,a)"; a format of digits ("3") gives the decimals of each channel.</summary>
		public string ToString(string format, IFormatProvider formatProvider)
		{
			int digits;
			string f = !string.IsNullOrEmpty(format) && int.TryParse(format, out digits) ? "0." + new string('#', Math.Max(1, digits)) : "R";
			IFormatProvider p = formatProvider ?? CultureInfo.InvariantCulture;
			return "(" + Red.ToString(f, p) + "," + Green.ToString(f, p) + "," + Blue.ToString(f, p) + "," + Alpha.ToString(f, p) + ")";
		}

		public override string ToString() { return ToString(null, CultureInfo.InvariantCulture); }
	}
}
