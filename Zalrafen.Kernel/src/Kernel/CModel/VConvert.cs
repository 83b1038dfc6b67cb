using System;
using System.ComponentModel;
using System.Globalization;

namespace Zalrafen.Kernel.CModel
{
	/// <summary>How a value reaches another type (see <see cref="VConversionInfo.Conversion"/>).</summary>
	public enum VConversion
	{
		Unknown,
		Null,
		Same,
		Convertible,
		TypeConverter,
		Enum,
	}

	/// <summary>The type converters the kernel uses for property values.</summary>
	public static class VTypeDescriptor
	{
		public static TypeConverter GetConverter(Type type)
		{
			return TypeDescriptor.GetConverter(type);
		}

		public static TypeConverter GetConverter(object component)
		{
			return TypeDescriptor.GetConverter(component);
		}
	}

	/// <summary>Converts property values between types (bindings, remoting, data sources).</summary>
	public static class VConvert
	{
		/// <summary>Finds how <paramref name="value"/> becomes a <paramref name="targetType"/>; Conversion is Unknown when it can't.</summary>
		public static VConversionInfo CanConvert(object value, Type targetType)
		{
			if (value == null)
				return new VConversionInfo(VConversionInfo.CMethod.ReturnNull, targetType, VConversion.Null);
			if (targetType.IsInstanceOfType(value))
				return new VConversionInfo(VConversionInfo.CMethod.ReturnSame, targetType, VConversion.Same);
			if (targetType.IsEnum)
			{
				if (value is string)
					return new VConversionInfo(VConversionInfo.CMethod.Enum, targetType, (VConversionInfo)null, VConversion.Enum);
				VConversionInfo inner = CanConvert(value, Enum.GetUnderlyingType(targetType));
				if (inner.Conversion != VConversion.Unknown)
					return new VConversionInfo(VConversionInfo.CMethod.Enum, targetType, inner, VConversion.Enum);
			}
			if (targetType == typeof(Uri) && value is string)
				return new VConversionInfo(VConversionInfo.CMethod.TargetTypeConverterAssetUri, targetType, VConversion.TypeConverter);
			if (value is IConvertible && Type.GetTypeCode(targetType) != TypeCode.Object && !targetType.IsEnum)
				return new VConversionInfo(VConversionInfo.CMethod.IConvertibleTT, targetType, VConversion.Convertible);
			TypeConverter tc = TypeDescriptor.GetConverter(targetType);
			if (tc != null && tc.CanConvertFrom(value.GetType()))
				return new VConversionInfo(VConversionInfo.CMethod.TargetTypeConverter, targetType, tc, VConversion.TypeConverter);
			tc = TypeDescriptor.GetConverter(value);
			if (tc != null && tc.CanConvertTo(targetType))
				return new VConversionInfo(VConversionInfo.CMethod.SourceTypeConverter, targetType, tc, VConversion.TypeConverter);
			return new VConversionInfo(VConversionInfo.CMethod.None, targetType, VConversion.Unknown);
		}

		public static object ChangeType(object value, Type targetType)
		{
			return ChangeType(value, targetType, CultureInfo.CurrentCulture);
		}

		/// <summary>
		/// <paramref name="value"/> as a <paramref name="targetType"/>; null becomes the type's default.
		/// Throws InvalidCastException when no conversion exists.
		/// </summary>
		public static object ChangeType(object value, Type targetType, IFormatProvider provider)
		{
			if (value == null)
				return targetType.IsValueType ? Activator.CreateInstance(targetType) : null;
			return CanConvert(value, targetType).Convert(value, provider);
		}
	}
}
