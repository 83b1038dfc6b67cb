/*
 * Packs a texture target, operation, mask and preparation into one 32-bit struct and converts it
 * to and from text. The four enum fields share storage with Value32 through explicit offsets, so
 * setting any of them changes the packed integer. GetTag maps a target to a property-group tag
 * string. The attached type converter writes the fields as a semicolon-separated string, and
 * ConvertFrom reads them back in the same order.
 */
using System;
using System.Runtime.InteropServices;
using Zalrafen.Kernel.Engine;

namespace Zalrafen.Kernel.Nodes.Material
{
	[StructLayout(LayoutKind.Explicit)]
	[System.ComponentModel.TypeConverter(typeof(ComponentFunctionTypeConverter))]
	public struct ComponentFunction
	{
		/// <summary>
		/// Overlays the same bytes as the enum fields placed at offsets 0 to 3, so the whole
		/// setting can be read, compared or assigned as one integer.
		/// </summary>
		[FieldOffset(0)]
		public Int32 Value32;

		[FieldOffset(0)]
		public Engine.TexTarget Target;
		[FieldOffset(1)]
		public Engine.TexOperation Operation;
		[FieldOffset(2)]
		public Engine.TexMask Mask;
		[FieldOffset(3)]
		public Engine.TexPreparation Preparation;


		/// <summary>
		/// Returns null for any target without a case here, so callers must handle a missing tag.
		/// </summary>
		public static string GetTag(Engine.TexTarget tgt)
		{
			switch (tgt)
			{
			case TexTarget.Base: return MetaData.PropertyGroups.ComponentFunction_TAG_Base;
			case TexTarget.Emsv: return MetaData.PropertyGroups.ComponentFunction_TAG_Emsv;
			case TexTarget.Spec: return MetaData.PropertyGroups.ComponentFunction_TAG_Spec;
			case TexTarget.Diff: return MetaData.PropertyGroups.ComponentFunction_TAG_Diff;
			case TexTarget.Amb: return MetaData.PropertyGroups.ComponentFunction_TAG_Amb;
			case TexTarget.PMAlpha: return MetaData.PropertyGroups.ComponentFunction_TAG_PMA;
			case TexTarget.Alpha: return MetaData.PropertyGroups.ComponentFunction_TAG_Alph;
			case TexTarget.Gloss: return MetaData.PropertyGroups.ComponentFunction_TAG_Gloss;
			case TexTarget.Opac: return MetaData.PropertyGroups.ComponentFunction_TAG_Opac;
			case TexTarget.Mask0: return MetaData.PropertyGroups.ComponentFunction_TAG_Mask1;
			case TexTarget.Mask1: return MetaData.PropertyGroups.ComponentFunction_TAG_Mask2;
			
			case TexTarget.Norm: return MetaData.PropertyGroups.ComponentFunction_TAG_Norm;
			case TexTarget.DifL: return MetaData.PropertyGroups.ComponentFunction_TAG_DifL;
			case TexTarget.SpcL: return MetaData.PropertyGroups.ComponentFunction_TAG_SpcL;
			case TexTarget.Rghn: return MetaData.PropertyGroups.ComponentFunction_TAG_Rgh;

			case TexTarget.DstB: return MetaData.PropertyGroups.ComponentFunction_TAG_DstB;
			case TexTarget.DstN: return MetaData.PropertyGroups.ComponentFunction_TAG_DstN;
				default:
				return null;
			}
		}



		/// <summary>
		/// These presets set only Target and leave Operation, Mask and Preparation at their zero
		/// default.
		/// </summary>
		public static ComponentFunction Base = new ComponentFunction() { Target = TexTarget.Base };
		public static ComponentFunction Diffuse = new ComponentFunction() { Target = TexTarget.Diff };
		public static ComponentFunction DiffAmbi = new ComponentFunction() { Target = TexTarget.Base };
		public static ComponentFunction Emissive = new ComponentFunction() { Target = TexTarget.Emsv };
		public static ComponentFunction Alpha = new ComponentFunction() { Target = TexTarget.Alpha};
		public static ComponentFunction Off = new ComponentFunction() { Target = TexTarget.Off };


	}



	public class ComponentFunctionTypeConverter : System.ComponentModel.TypeConverter
	{
		/// <summary>
		/// String is the only destination added here. Other types are left to the base converter.
		/// </summary>
		public override bool CanConvertTo(System.ComponentModel.ITypeDescriptorContext context, Type destinationType)
		{
			return (destinationType == typeof(string)) || (base.CanConvertTo(context, destinationType));
		}
		public override object ConvertTo(System.ComponentModel.ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
		{
			if (destinationType == typeof(string) && value is ComponentFunction)
			{
				var x = (ComponentFunction)value;
				// Writes enum names, or numbers for undefined values, in the order
				// Target;Operation;Mask;Preparation, which is the order ConvertFrom expects.
				return string.Format("{0};{1};{2};{3}", x.Target, x.Operation, x.Mask, x.Preparation);
			}

			return base.ConvertTo(context, culture, value, destinationType);
		}
		public override bool CanConvertFrom(System.ComponentModel.ITypeDescriptorContext context, Type sourceType)
		{
			return (sourceType == typeof(string)) || (base.CanConvertFrom(context, sourceType));
		}
		public override object ConvertFrom(System.ComponentModel.ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
		{
			if (value is string)
			{
				// Empty entries are dropped, so "a;;b;c;d" still gives four parts. A string with
				// only three fields fails the check below.
				var s = ((string)value).Split(new char[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries);

				if (s.Length != 4) throw new System.FormatException();

				// Enum.Parse ignores case and also accepts numeric text. An unknown name throws
				// instead of falling back to a default. The culture argument is not used.
				return new ComponentFunction()
				{
					Target = (Engine.TexTarget)Enum.Parse(typeof(Engine.TexTarget), s[0], true),
					Operation = (Engine.TexOperation)Enum.Parse(typeof(Engine.TexOperation), s[1], true),
					Mask = (Engine.TexMask)Enum.Parse(typeof(Engine.TexMask), s[2], true),
					Preparation= (Engine.TexPreparation)Enum.Parse(typeof(Engine.TexPreparation), s[3], true),
				};
				
			}
			// Input that is not a string goes to the base converter.
			return base.ConvertFrom(context, culture, value);
		}
	}

}
