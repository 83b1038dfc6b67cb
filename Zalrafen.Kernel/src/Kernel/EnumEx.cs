/*
 * Lets an enum type carry one extra value with its own name beyond its declared members, and
 * routes the usual System.Enum queries through that entry. A static Hashtable maps each enum Type
 * to an Extension holding the value, the name and an EnumExConverter for that type; the static
 * constructor registers an "Inherit" entry for several engine and Direct3D 9 enums. Every lookup
 * checks the table first and falls back to System.Enum when the type has no entry or the input
 * doesn't match, and the converter calls back into these lookups.
 */
using System;
using System.ComponentModel;
using System.Collections;
using System.Globalization;

namespace Zalrafen.Kernel
{
    public sealed class EnumEx
    {
        /// <summary>
        /// The one registered extra value for an enum type, the display name used for it, and the
        /// converter that TranslateConverter hands out.
        /// </summary>
        class Extension
        {
            public object Value;
            public string Name;
            public EnumExConverter Converter;

            public Extension(object value, string name, EnumExConverter converter)
            {
                this.Value = value;
                this.Name = name;
                this.Converter = converter;
            }
        }

        /// <summary>
        /// Keyed by enum Type, so each type holds at most one Extension.
        /// </summary>
        static Hashtable extensions;

        private EnumEx()
        {
        }

        static EnumEx()
        {
            // The table has to exist before the SetExtension calls below, which index into it.
            extensions = new Hashtable();

            // Extension List

            SetExtension(typeof(YesNo), YesNo.Inherit, "Inherit");
            SetExtension(typeof(SlimDX.Direct3D9.Blend), default(SlimDX.Direct3D9.Blend), "Inherit");
            SetExtension(typeof(SlimDX.Direct3D9.BlendOperation), default(SlimDX.Direct3D9.BlendOperation), "Inherit");
            SetExtension(typeof(SlimDX.Direct3D9.Compare), default(SlimDX.Direct3D9.Compare), "Inherit");
            SetExtension(typeof(SlimDX.Direct3D9.Cull), default(SlimDX.Direct3D9.Cull), "Inherit");
            SetExtension(typeof(Zalrafen.Kernel.Engine.ShadeMode), Engine.ShadeMode.Inherit, "Inherit");
            SetExtension(typeof(SlimDX.Direct3D9.ColorSource), (SlimDX.Direct3D9.ColorSource)16, "Inherit");
            SetExtension(typeof(SlimDX.Direct3D9.FillMode), default(SlimDX.Direct3D9.FillMode), "Inherit");
            SetExtension(typeof(Zalrafen.Kernel.Engine.ShadeMode), Engine.ShadeMode.Inherit, "Inherit");
            SetExtension(typeof(SlimDX.Direct3D9.StencilOperation), default(SlimDX.Direct3D9.StencilOperation), "Inherit");
        }

        /// <summary>
        /// Assigning through the indexer replaces any existing entry, so registering a type twice
        /// keeps only the last value and name.
        /// </summary>
        public static void SetExtension(Type enumType, object value, string name)
        {
            extensions[enumType] = new Extension(
                value, name, new EnumExConverter(enumType));
        }

        public static object GetExtension(Type enumType)
        {
            string name;

            return GetExtension(enumType, out name);
        }

        public static object GetExtension(Type enumType, out string name)
        {
            Extension ex = extensions[enumType] as Extension;

            if (ex == null)
            {
                name = null;
                return null;
            }
            name = ex.Name;
            return ex.Value;
        }

        /// <summary>
        /// Returns the type's EnumExConverter when one is registered, otherwise the converter
        /// passed in, unchanged.
        /// </summary>
        public static TypeConverter TranslateConverter(TypeConverter tc, Type enumType)
        {
            Extension ex = extensions[enumType] as Extension;

            if (ex != null)
            {
                return ex.Converter;
            }
            return tc;
        }

        public static bool IsDefined(Type enumType, object value)
        {
            Extension ex = extensions[enumType] as Extension;

            // The extra value is matched with Equals before Enum.IsDefined, so it counts as
            // defined even though it is not a declared member.
            if (ex != null && ex.Value.Equals(value))
            {
                return true;
            }
            return Enum.IsDefined(enumType, value);
        }

        public static object Parse(Type enumType, string value)
        {
            return Parse(enumType, value, false);
        }

        public static object Parse(Type enumType, string value, bool ignoreCase)
        {
            Extension ex = extensions[enumType] as Extension;

            // The name match honours ignoreCase; any other string, including a declared member
            // name, goes on to Enum.Parse, which throws for unknown names.
            if (ex != null && string.Compare(value, ex.Name, ignoreCase) == 0)
            {
                return ex.Value;
            }
            return Enum.Parse(enumType, value, ignoreCase);
        }

        public static Array GetValues(Type enumType)
        {
            Array arr = Enum.GetValues(enumType);
            Extension ex = extensions[enumType] as Extension;

            if (ex != null)
            {
                // Builds an array one longer and puts the extra value first: an enum with three
                // members yields four items, the extra value at index 0 and the members at 1 to 3.
                Array newArr = Array.CreateInstance(enumType, arr.Length + 1);
                Array.Copy(arr, 0, newArr, 1, arr.Length);
                newArr.SetValue(ex.Value, 0);
                return newArr;
            }
            return arr;
        }

        public static string GetName(Type enumType, object value)
        {
            Extension ex = extensions[enumType] as Extension;

            // Checked before Enum.GetName, so if the extra value equals a declared member, that
            // value is reported under the extension name.
            if (ex != null && object.Equals(ex.Value, value))
            {
                return ex.Name;
            }
            return Enum.GetName(enumType, value);
        }

        public static string[] GetNames(Type enumType)
        {
            string[] arr = Enum.GetNames(enumType);
            Extension ex = extensions[enumType] as Extension;

            if (ex != null)
            {
                string[] newArr = new string[arr.Length + 1];
                Array.Copy(arr, 0, newArr, 1, arr.Length);
                newArr[0] = ex.Name;
                return newArr;
            }
            return arr;
        }
    }

    /// <summary>
    /// Type converter that adds the registered extra name to the base EnumConverter's conversions
    /// for its type.
    /// </summary>
    public class EnumExConverter : EnumConverter
    {
        private Type type;

        public EnumExConverter(Type type)
            : base(type)
        {
            this.type = type;
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            if (value is string)
            {
                try
                {
                    string name;
                    object eval = EnumEx.GetExtension(type, out name);

                    // The string is matched case-insensitively here whatever Parse's ignoreCase
                    // would be; a non-matching string or a non-string falls through to the base
                    // converter.
                    if (eval != null && string.Compare(name, (string)value, true) == 0)
                    {
                        return eval;
                    }
                }
                catch (FormatException e)
                {
                    throw new FormatException(SR.GetString("ConvertInvalidPrimitive", (string)value, type.Name),
                                                e);
                }
            }
            return base.ConvertFrom(context, culture, value);
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string) && value != null)
            {
                string name;
                object eval = EnumEx.GetExtension(type, out name);

                // Only a conversion of the registered value to string returns the extra name;
                // everything else, including a null value, goes to the base converter.
                if (eval != null && eval.Equals(value))
                {
                    return name;
                }
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }

        public override bool IsValid(ITypeDescriptorContext context, object value)
        {
            // Validity comes from EnumEx.IsDefined, so the extra value is valid alongside the
            // declared members.
            return EnumEx.IsDefined(type, value);
        }
    }
}
