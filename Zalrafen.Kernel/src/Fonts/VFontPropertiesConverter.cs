using System;
using System.ComponentModel;
using System.Globalization;

namespace Zalrafen.Fonts
{
	/// <summary>
	/// Converts font properties to and from the text form that <see cref="VFontProperties.Parse"/> reads: a typeface
	/// is written with a leading "[", a style as its own string.
	/// </summary>
	public class VFontPropertiesConverter : TypeConverter
	{
		public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
		{
			return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
		}

		public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
		{
			return destinationType == typeof(string) || base.CanConvertTo(context, destinationType);
		}

		public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
		{
			string str = value as string;
			if (str != null)
				return VFontProperties.Parse(str);
			return base.ConvertFrom(context, culture, value);
		}

		public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
		{
			if (destinationType == typeof(string) && value is VFontProperties)
				return value is VTypeface2 ? "[" + value.ToString() : value.ToString();
			return base.ConvertTo(context, culture, value, destinationType);
		}
	}
}
