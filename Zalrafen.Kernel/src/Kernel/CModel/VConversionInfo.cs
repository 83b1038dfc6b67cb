/*
 * Holds one prepared conversion to a target type: a CMethod tag plus the helper that strategy
 * needs (a reflected method, a TypeConverter or an inner conversion). Each constructor sets only
 * the helper field its tag reads, and Convert switches on the tag to pick the path.
 */
using System;
using System.Text;
using System.Globalization;
using Zalrafen.Utilities;
using System.ComponentModel;

namespace Zalrafen.Kernel.CModel
{
	public sealed class VConversionInfo
	{
		VConversionInfo.CMethod cmethod;
		VConversion conversion;
		Type targetType;
		VConversionInfo inner;

		System.Reflection.MethodInfo method;
		System.ComponentModel.TypeConverter typeConverter;

		public VConversion Conversion
		{
			get { return conversion; }
		}

		public object Convert(object value, IFormatProvider provider)
		{
			switch (cmethod)
			{
				case CMethod.ReturnNull:
					return null;
				case CMethod.ReturnSame:
					return value;
				case CMethod.ReturnFromMethod:
					// Static method called with two arguments, the value and the provider.
					return method.Invoke(null, new object[] { value, provider });
				case CMethod.IConvertible:
					// Instance method called on the value with only the provider; the cast throws
					// if the value is not IConvertible.
					return method.Invoke((IConvertible)value, new object[] { provider });
				case CMethod.IConvertibleTT:
					return ((IConvertible)value).ToType(targetType, provider);
				case CMethod.SourceTypeConverter:
					// A provider that is not a CultureInfo is passed as null culture.
					return typeConverter.ConvertTo(null, provider as CultureInfo, value, targetType);
				case CMethod.TargetTypeConverter:
					return typeConverter.ConvertFrom(null, provider as CultureInfo, value);
				case CMethod.TargetTypeConverterAssetUri:
					return value.ToString().UriCreateCoerced(false);
				case CMethod.Enum:
					{
						// With an inner conversion, the value is first converted to a value
						// Enum.ToObject accepts and then wrapped. Without one, the value must be a
						// string naming the enum member.
						if (inner != null)
							return Enum.ToObject(targetType, inner.Convert(value, provider));
						else
							return Enum.Parse(targetType, (string)value);
					}
				default:
					// None and any tag without a case end here; a null value is reported as
					// "<null>".
					throw new InvalidCastException(string.Format(SR.E21607, (value != null ? value.GetType().Name : "<null>"), targetType.Name));
			}
		}



		internal VConversionInfo(VConversionInfo.CMethod cmethod, Type targetType, VConversionInfo inner, VConversion conversion)
		{
			this.cmethod = cmethod;
			this.targetType = targetType;
			this.inner = inner;
			this.conversion = conversion;
		}

		internal VConversionInfo(VConversionInfo.CMethod cmethod, Type targetType, VConversion conversion)
		{
			this.cmethod = cmethod;
			this.targetType = targetType;
			this.conversion = conversion;
		}

		internal VConversionInfo(VConversionInfo.CMethod cmethod, Type targetType, TypeConverter typeConverter, VConversion conversion)
		{
			this.cmethod = cmethod;
			this.targetType = targetType;
			this.typeConverter = typeConverter;
			this.conversion = conversion;
		}

		internal VConversionInfo(VConversionInfo.CMethod cmethod, Type targetType, System.Reflection.MethodInfo method, VConversion conversion)
		{
			this.cmethod = cmethod;
			this.targetType = targetType;
			this.method = method;
			this.conversion = conversion;
		}

		internal enum CMethod
		{
			None,
			ReturnNull,
			ReturnSame,
			ReturnFromMethod,
			IConvertible,
			IConvertibleTT,
			SourceTypeConverter,
			TargetTypeConverter,
			Enum,
			TargetTypeConverterAssetUri,
		}
	}
}
