/*
 * Lets TypeDescriptor-based code convert ImmutableGradient to and from strings through its
 * ToString and FromString. A null value converts to null, and any other type or direction is
 * handed to the base TypeConverter.
 */
using System;
using System.ComponentModel;
using System.Globalization;

namespace Zalrafen.Kernel.Gfx.Gradients
{
	public class ImmutableGradientTypeConverter : TypeConverter
	{
		public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
		{
			if (destinationType == typeof(string))
			{
				return true;
			}
			return base.CanConvertTo(context, destinationType);
		}

		public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
		{
			if (destinationType == typeof(string))
			{
				if (value == null)
				{
					return null;
				}
				if (value is ImmutableGradient)
				{
					return ((ImmutableGradient)value).ToString();
				}
			}
			return base.ConvertTo(context, culture, value, destinationType);
		}

		public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
		{
			if (sourceType == typeof(string))
			{
				return true;
			}
			return base.CanConvertFrom(context, sourceType);
		}

		public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
		{
			if (value is string)
			{
				// Parsing is left to ImmutableGradient.FromString, so its result and any
				// exceptions pass through unchanged.
				return ImmutableGradient.FromString((string)value);
			}
			return base.ConvertFrom(context, culture, value);
		}
	}
}
