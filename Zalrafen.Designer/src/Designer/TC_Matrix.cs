/*
 * Lets a property grid show and enter SlimDX Matrix values by name only. ConvertTo gives "Zero"
 * for the default matrix, "Identity" for one equal to MatrixEx.Identity, and "Matrix" for anything
 * else. ConvertFrom accepts only the zero and identity names and their short forms. Any other
 * text, including the "Matrix" that ConvertTo produces, throws a FormatException, so a general
 * matrix cannot be typed back in.
 */
namespace Zalrafen.Designer
{
    using System;
    using System.ComponentModel;

    using Zalrafen.Kernel.Gfx;

    using SlimDX;

    class TC_Matrix : TypeConverter
    {
        public TC_Matrix()
        {
        }

        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
        {
            if (destinationType == typeof(String))
                return true;
            return base.CanConvertTo(context, destinationType);
        }

        public override object ConvertTo(ITypeDescriptorContext context,
            System.Globalization.CultureInfo culture,
            object value, Type destinationType)
        {
            if (destinationType == typeof(String))
            {
                Matrix m = (Matrix)value;

                // The all-zero default matrix is tested before identity.
                if (m.Equals(default(Matrix)))
                    return "Zero";

                if (m.Equals(MatrixEx.Identity))
                    return "Identity";

                return "Matrix";
            }

            return base.ConvertTo(context, culture, value, destinationType);
        }

        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            if (sourceType == typeof(String))
                return true;
            return base.CanConvertFrom(context, sourceType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context,
            System.Globalization.CultureInfo culture, object value)
        {
            if (value is String)
            {
                // Input is trimmed and lower-cased first, so " Ident " becomes "ident" and yields
                // the identity matrix.
                string s = ((string)value).Trim().ToLower();

                if (s.Equals("zero") || s.Equals("z"))
                    return default(Matrix);

                if (s.Equals("identity") || s.Equals("ident") || s.Equals("i"))
                    return MatrixEx.Identity;

                // The message quotes the text as it was entered, before trimming.
                throw new FormatException(String.Format("could not convert '{0}' to Matrix", (string)value));
            }

            return base.ConvertFrom(context, culture, value);
        }
    }
}
