/*
 * Holds a pair of integer coordinates that can be shown and edited as text and written through the
 * serializer interfaces. The nested converter turns a point into "X<separator>Y" and parses that
 * form back. The IVSerializable pair writes and reads a versioned record with trailing padding.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;

namespace Zalrafen.ImageProc
{
    /// <summary>
    /// Routes designer and property-grid conversions through the nested TC class.
    /// </summary>
    [TypeConverter(typeof(TC))]
    public struct ColorPickerPoint : IVSerializable
    {
        /// <summary>
        /// Default value with X and Y both zero.
        /// </summary>
        public static readonly ColorPickerPoint Empty = new ColorPickerPoint();

        public class TC : System.ComponentModel.TypeConverter
        {
            public override bool CanConvertTo(System.ComponentModel.ITypeDescriptorContext context, Type destinationType)
            {
                if (destinationType == typeof(string)) return true;
                return base.CanConvertTo(context, destinationType);
            }
            public override object ConvertTo(System.ComponentModel.ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
            {
                // A null culture falls back to the invariant culture, whose list separator is a
                // comma, so X=3, Y=7 gives "3,7".
                culture = culture ?? CultureInfo.InvariantCulture;
                if ((destinationType == typeof(string)) && (value is ColorPickerPoint)) return string.Format("{0}{1}{2}", ((ColorPickerPoint)value).X, culture.TextInfo.ListSeparator, ((ColorPickerPoint)value).Y);
                return base.ConvertTo(context, culture, value, destinationType);
            }

            public override bool CanConvertFrom(System.ComponentModel.ITypeDescriptorContext context, Type sourceType)
            {
                if (sourceType == typeof(string)) return true;
                return base.CanConvertFrom(context, sourceType);
            }
            public override object ConvertFrom(System.ComponentModel.ITypeDescriptorContext context, CultureInfo culture, object value)
            {
                culture = culture ?? CultureInfo.InvariantCulture;
                if (value is string)
                {
                    // Splits on the first character of the list separator. The text must yield
                    // exactly two integers, so "3,7" parses while "3,7,9" or "3" throws
                    // FormatException.
                    var s = ((string)value).Split(culture.TextInfo.ListSeparator[0]);
                    int x, y;
                    if (s.Length != 2 || !int.TryParse(s[0], out x) || !int.TryParse(s[1], out y)) throw new FormatException();
                    return new ColorPickerPoint { X = x, Y = y };
                }
                return base.ConvertFrom(context, culture, value);
            }
        }
        #region X, Y
        public int X { get; set; }
        public int Y { get; set; }
        #endregion

        #region IVSerializable Members

        void IVSerializable.Serialize(ISerializer serializer, StreamingContext context)
        {
            // Layout is version 1, then X, then Y, then 12 bytes of padding; Deserialize must read
            // in the same order.
            serializer.WriteVersion(1);
            serializer.Write(X);
            serializer.Write(Y);
            serializer.WritePadding(1, 3 * 4);
        }

        void IVSerializable.Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            deserializer.ReadVersion(1);
            X = deserializer.ReadInt32();
            Y = deserializer.ReadInt32();
            // Skips the same 3*4 padding bytes that Serialize writes, so the reader stands at the
            // start of the next record.
            deserializer.SkipPadding(3 * 4);
        }

        #endregion
        /// <summary>
        /// Always uses the invariant separator, unlike TC.ConvertTo, which follows the supplied
        /// culture.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0}{1}{2}", X, CultureInfo.InvariantCulture.TextInfo.ListSeparator, Y);
        }
    }
}
