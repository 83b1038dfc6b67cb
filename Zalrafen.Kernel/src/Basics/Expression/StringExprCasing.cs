/*
 * Converts the text handed in by the base class to all lower or all upper case, chosen by a Casing
 * value stored as an integer. The base class calls ValidateA when input group A is invalid and
 * publishes the returned string as Output.
 */
using System;
using System.ComponentModel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.IO;
using System.Runtime.Serialization;


namespace Zalrafen.Basics.Expression
{
	[Zalrafen.Kernel.MetaData]
	public class StringExprCasing : StringExpressionBase
	{
		/// <summary>
		/// Held as a plain integer in group A, so changing Casing reruns validation the same way a
		/// new input does.
		/// </summary>
		protected VInt32 _Casing;

		public StringExprCasing(VSite site, string name)
			: base(site, name)
		{
			_Casing = new VInt32(BGroup.A, this, 0);
		}

		#region Properties


		[SortAttribute(10, 0)]
		[VCategory("String")]
		[DefaultValue(StringCasing.ToLower)]
		[VBindable]
		public StringCasing Casing
		{
			get { return (StringCasing)_Casing.Value; }
			set { _Casing.SetValue((int)value); }
		}
		#endregion
		#region IO
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			// Base fields come first, then this version and field; Deserialize reads them back in
			// the same order.
			serializer.WriteVersion(1);
			serializer.Write(_Casing);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);
			_Casing = (VInt32)deserializer.ReadObject();
		}
		#endregion

        /// <summary>
        /// A null input gives "", not null.
        /// </summary>
        protected override string ValidateA(VRenderer renderer, VDevice device, string input, ref bool forceChanged)
        {
            if (input == null)
                return "";

            // Any value other than ToLower produces upper case, including values with no named
            // member.
            if (Casing != StringCasing.ToLower)
                return input.ToUpper();

            // Both conversions use the current culture.
            return input.ToLower();
        }
    }

}
