/*
 * Replaces each occurrence of a search string in the input text with a replacement string. Both
 * strings sit in input group A beside the base class's Input, so editing either one reruns
 * ValidateA. The base class publishes the returned text as Output only when it differs from the
 * previous result.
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
	public class StringExprReplace : StringExpressionBase
	{
		protected VString _Search;
		protected VString _Replace;

		public StringExprReplace(VSite site, string name)
			: base(site, name)
		{
			// Both start empty, so a new node passes its input through unchanged until Search is
			// set.
			_Search = new VString(BGroup.A, this, "");
			_Replace = new VString(BGroup.A, this, "");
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
		[DefaultValue("")]
		[VBindable]
		[Editor("Zalrafen.Designer.TextTypeEditor, Zalrafen.Designer", typeof(System.Drawing.Design.UITypeEditor))]
		[TextEditor(VTextType.PlainMultiLine, false)]
		public string Replace
		{
			get { return _Replace.Value; }
			set { _Replace.SetValue(value); }
		}
		#endregion

		#region IO
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(1);
			// Written after the base fields in search, replace order; Deserialize reads them back
			// in that same order.
			serializer.Write(_Search);
			serializer.Write(_Replace);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);
			_Search = (VString)deserializer.ReadObject();
			_Replace = (VString)deserializer.ReadObject();
		}
		#endregion

        protected override string ValidateA(VRenderer renderer, VDevice device, string input, ref bool forceChanged)
        {
            // Empty or null input gives "".
            if (input == null || input == "")
                return "";

            var search = _Search.Value;
            var replace = _Replace.Value;

            // An empty search returns the input unchanged; string.Replace would throw on it.
            if (search == null || search == "")
                return input;

            // A null replacement removes every occurrence.
            if (replace == null)
                replace = "";

            // Matching is ordinal and runs left to right without overlap: "aaa" with search "aa"
            // and replace "b" gives "ba".
            return input.Replace(search, replace);
        }
    }

}
