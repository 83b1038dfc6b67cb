/*
 * Turns a ComponentFunction into a readable phrase for property grids and display names, and turns
 * a small set of plain names back into ComponentFunction values. The static ToString builds the
 * phrase from the target, the preparation flags, the operation and the mask. FromString maps names
 * to predefined functions. The TypeConverter overrides send string conversions to these two static
 * methods and leave every other type pair to the base converter. Text produced by ToString does
 * not always read back to the same value.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Globalization;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Nodes;
using Zalrafen.Kernel.Nodes.Properties;
using Zalrafen.Kernel.Engine;
using System.Drawing.Drawing2D;

namespace Zalrafen.Kernel.Nodes.Material
{
    /// <summary>
    /// Returns a displayable version of a component function
    /// </summary>
    public class ComponentFunctionDisplayTypeConverter : TypeConverter
    {
        /// <summary>
        /// Converts to string
        /// </summary>
        /// <param name="cf"></param>
        /// <returns></returns>
        [Localizable(false)]
        public static string ToString(ComponentFunction cf)
        {
            // Example: target Diffuse with the Invert, MaskInvert and PreMultipliedAlpha flags, no
            // operation and a mask M gives "Inverse Diffuse masked by inverse M (PMA)".
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // Off returns at once, so the preparation flags, operation and mask of a switched-off
            // function never appear in its text.
            if(cf.Target == TexTarget.Off)
                return "Off";

            if(cf.Preparation.HasFlag(TexPreparation.Invert))
                sb.Append("Inverse ");

            // Target
            sb.Append(cf.Target.ToString());

            // Operation
            if(cf.Operation != 0)
            {
                sb.Append(" ");
                sb.Append(cf.Operation.ToString());
            }

            // Mask
            if(cf.Mask != TexMask.None && cf.Target != TexTarget.IBL && cf.Target != TexTarget.IBLBounce)
            {
                // Reached only when a mask is set and the target is neither IBL nor IBLBounce. The
                // optional "inverse" goes between "masked by" and the mask name.
                sb.Append(" masked by");
                if(cf.Preparation.HasFlag(TexPreparation.MaskInvert))
                    sb.Append(" inverse");

                sb.Append(string.Format(" {0}", cf.Mask));
            }

            // Notes on preparation
            if(cf.Preparation.HasFlag(TexPreparation.PreMultipliedAlpha))
                sb.Append(" (PMA)");
            // Both notes can appear together, giving " (PMA) (WA)" in that order.
            if(cf.Preparation.HasFlag(TexPreparation.Premultiply))
                sb.Append(" (WA)");

            return sb.ToString();
        }

        public static ComponentFunction FromString(string str)
        {
            // Only these names are recognised; Emsv and Off are the texts ToString writes for
            // Emissive and Off. Any other text, including null, falls to the default and gives
            // Diffuse, so text with extra words such as "Inverse" or "masked by" reads back as
            // Diffuse.
            switch(str)
            {
                default:
                case "Diffuse":
                    {
                        return ComponentFunction.Diffuse;
                    }
                case "Base":
                    {
                        return ComponentFunction.DiffAmbi;
                    }
                case "Emissive":
                case "Emsv":
                    {
                        return ComponentFunction.Emissive;
                    }
                case "Alpha":
                    {
                        return ComponentFunction.Alpha;
                    }
                case "Off":
                    {
                        return ComponentFunction.Off;
                    }
            }
        }

        #region Type Conversion

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            // Only a ComponentFunction going to string is handled here. Any other value or target
            // type goes to the base TypeConverter.
            if((value is ComponentFunction) && (destinationType == typeof(string)))
            {
                return ToString((ComponentFunction)value);
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }

        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
        {
            // Reports string as a possible target for any value, while ConvertTo handles it only
            // for ComponentFunction values.
            if(destinationType == typeof(string))
            {
                return true;
            }
            return base.CanConvertTo(context, destinationType);
        }

        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            if(sourceType == typeof(string))
            {
                return true;
            }
            return base.CanConvertFrom(context, sourceType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            if(value is string)
            {
                // Strings are read with FromString, so the culture and context passed in play no
                // part.
                return FromString((string)value);
            }
            return base.ConvertFrom(context, culture, value);
        }

        #endregion
    }
}
