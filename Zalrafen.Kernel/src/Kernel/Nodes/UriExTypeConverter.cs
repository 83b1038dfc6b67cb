using System.ComponentModel;
using System.Globalization;
using Zalrafen.Kernel.IO;

namespace System
{
	/// <summary>
	/// The type converter of Uri values (DisplayTypeConverter registers it for Uri, loaders show
	/// their file through it): the conversions of ZalrafenUriTypeConverter, and a plain Uri is
	/// written as its original string.
	/// </summary>
	public class UriExTypeConverter : ZalrafenUriTypeConverter
	{
		public static readonly UriExTypeConverter Singleton = new UriExTypeConverter();

		public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
		{
			var uri = value as Uri;
			if (uri != null && !(uri is ZalrafenUri) && destinationType == typeof(string))
				return uri.OriginalString;
			return base.ConvertTo(context, culture, value, destinationType);
		}
	}
}
