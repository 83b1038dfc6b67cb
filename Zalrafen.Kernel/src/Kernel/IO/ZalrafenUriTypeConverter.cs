/*
 * Lets the component model turn text into a ZalrafenUri and back: strings are parsed by
 * ZalrafenUri.FromString, with a data-pool address as the fallback, and outgoing text comes from
 * ZalrafenUri.ToString.
 */
using System;
using System.ComponentModel;
using System.Globalization;

namespace Zalrafen.Kernel.IO
{
	public class ZalrafenUriTypeConverter : TypeConverter
	{
		public ZalrafenUriTypeConverter()
		{
		}

		public override bool CanConvertFrom(ITypeDescriptorContext context,Type sourceType) 
		{
			if (sourceType == typeof(string))
				return true;
			return base.CanConvertFrom(context,sourceType);
		}

		public override bool CanConvertTo(ITypeDescriptorContext context,Type destinationType) 
		{
			if (destinationType == typeof(string))
				return true;
			return base.CanConvertTo(context,destinationType);
		}
	
		/// <summary>
		/// Text that fails to parse as a Uri is retried as a path inside the DataPool named by the
		/// property's DataPoolAttribute, when there is one. Otherwise the original exception is
		/// rethrown.
		/// </summary>
		public override object ConvertFrom(ITypeDescriptorContext context,CultureInfo culture,object value) 
		{
			if(value is string) 
			{
				string s = value as string;
				if (s != null)
				{
					try
					{
						return ZalrafenUri.FromString(s);
					}
					catch (UriFormatException e)
					{
						// With no property descriptor there is no DataPoolAttribute to consult, so
						// the parse error propagates.
						if ((context == null) || (context.PropertyDescriptor == null)) throw e;
						DataPoolAttribute attr = context.PropertyDescriptor.Attributes[typeof(DataPoolAttribute)] as DataPoolAttribute;
						if (attr == null) throw e;

						// The raw text becomes the pool-relative path, and UriEx.ToDataPool maps
						// the attribute's value to the pool used as the host.
						return ZalrafenUri.FromDataPool(UriEx.ToDataPool(attr.DataPool), s);
					}
				}
				else
					return null;
			}
			return base.ConvertFrom(context, culture, value);
		}

		public override object ConvertTo(ITypeDescriptorContext context,CultureInfo culture,object value,Type destinationType) 
		{
			if (value is ZalrafenUri && destinationType == typeof(string))
			{
				ZalrafenUri uri = (ZalrafenUri) value;
				// This yields the display form, so a bold system font reads like "Arial, Bold" and
				// other zalrafen addresses give their pool-relative path without its leading
				// slash.
				return uri.ToString();
			}
			return base.ConvertTo(context, culture, value, destinationType);
		}
	}
}
