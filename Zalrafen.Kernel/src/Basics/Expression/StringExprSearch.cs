/*
 * Finds where a search text first occurs in the input string, publishing the position as Index and
 * a Found flag while passing the input through unchanged as Output. The base class supplies the
 * input and calls ValidateA when group A is flagged.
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
	public class StringExprSearch : StringExpressionBase
	{
		protected VString _Search;
		protected VInt32 _Index;
		protected VBoolean _Found;


		public StringExprSearch(VSite site, string name)
			: base(site, name)
		{
			// Search joins input group A; Index and Found start at -1 and false in group a.
			_Search = new VString(BGroup.A, this, "");
			_Index = new VInt32(BGroup.a, this, -1);
			_Found = new VBoolean(BGroup.a, this, false);
		}

		#region Properties
		[SortAttribute(10, 0)]
		[VCategory("String")]
		[DefaultValue("")]
		[VBindable]
		[Editor("Zalrafen.Designer.TextTypeEditor, Zalrafen.Designer", typeof(System.Drawing.Design.UITypeEditor))]
		[TextEditor(VTextType.PlainMultiLine, false)]
		public string Search
		{
			get { return _Search.Value; }
			set { _Search.SetValue(value); }
		}

		[SortAttribute(11, 0)]
		[VCategory("String")]
		[VBindable(VBindableSupport.Source)]
		public int Index
		{
			get { return _Index.Value; }
		}

		[SortAttribute(12, 0)]
		[VCategory("String")]
		[VBindable(VBindableSupport.Source)]
		public bool Found
		{
			get { return _Found.Value; }
		}
		#endregion

		#region IO
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			// The field writes must stay in the order Deserialize reads them back.
			serializer.WriteVersion(1);
			serializer.Write(_Search);
			serializer.Write(_Index);
			serializer.Write(_Found);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);
			_Search = (VString)deserializer.ReadObject();
			_Index = (VInt32)deserializer.ReadObject();
			_Found = (VBoolean)deserializer.ReadObject();
		}
		#endregion


        protected override string ValidateA(VRenderer renderer, VDevice device, string input, ref bool forceChanged)
        {
            var search = _Search.Value;

            var idx = -1;
            // An empty Search must give -1 here, because IndexOf with an empty string returns 0
            // and Found would become true. Example: input "hello" with search "ll" gives 2.
            if (input == null || input == "" || search == null || search == "")
            {
                idx = -1;
            }
            else
            {
                idx = input.IndexOf(search);
            }

            // A true result from either call makes the base class republish Output even when the
            // returned text is unchanged.
            forceChanged |= _Index.SetValue(idx);
            forceChanged |= _Found.SetValue(idx >= 0);
            return input;
        }
    }

}
