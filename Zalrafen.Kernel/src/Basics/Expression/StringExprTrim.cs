/*
 * Strips characters from the start and/or end of the input text, each side with its own switch and
 * character set. All four settings sit in input group A, so changing any of them reruns ValidateA
 * through the base class, which publishes the result as Output. An empty or null character set
 * means white space. With the default settings, both switches on and both sets empty, white space
 * is trimmed from both ends.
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
	public class StringExprTrim : StringExpressionBase
	{
		/// <summary>
		/// Each switch gates one side on its own; its character set is ignored while the switch is
		/// off.
		/// </summary>
		protected VBoolean _TrimStart;
		protected VString _StartChars;
		protected VBoolean _TrimEnd;
		protected VString _EndChars;


		public StringExprTrim(VSite site, string name)
			: base(site, name)
		{
			_TrimStart = new VBoolean(BGroup.A, this, true);
			_StartChars = new VString(BGroup.A, this, "");
			_TrimEnd = new VBoolean(BGroup.A, this, true);
			_EndChars = new VString(BGroup.A, this, "");
		}

		#region Properties
		[SortAttribute(10, 0)]
		[VCategory("String")]
		[DefaultValue(true)]
		[VBindable]
		public bool TrimStart
		{
			get { return _TrimStart.Value; }
			set { _TrimStart.SetValue(value); }
		}

        [SortAttribute(11, 0)]
		[VCategory("String")]
		[DefaultValue("")]
		[VBindable]
		[Editor("Zalrafen.Designer.TextTypeEditor, Zalrafen.Designer", typeof(System.Drawing.Design.UITypeEditor))]
		[TextEditor(VTextType.PlainMultiLine, false)]
		public string StartChars
		{
			get { return _StartChars.Value; }
			set { _StartChars.SetValue(value); }
		}

        [SortAttribute(12, 0)]
		[VCategory("String")]
		[DefaultValue(true)]
		[VBindable]
		public bool TrimEnd
		{
			get { return _TrimEnd.Value; }
			set { _TrimEnd.SetValue(value); }
		}

        [SortAttribute(13, 0)]
		[VCategory("String")]
		[DefaultValue("")]
		[VBindable]
		[Editor("Zalrafen.Designer.TextTypeEditor, Zalrafen.Designer", typeof(System.Drawing.Design.UITypeEditor))]
		[TextEditor(VTextType.PlainMultiLine, false)]
		public string EndChars
		{
			get { return _EndChars.Value; }
			set { _EndChars.SetValue(value); }
		}	
		#endregion

		#region IO
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(1);
			// Written after the base fields in the order start switch, start set, end switch, end
			// set; Deserialize must read them back in that order.
			serializer.Write(_TrimStart);
			serializer.Write(_StartChars);
			serializer.Write(_TrimEnd);
			serializer.Write(_EndChars);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);
			_TrimStart = (VBoolean)deserializer.ReadObject();
			_StartChars = (VString)deserializer.ReadObject();
			_TrimEnd = (VBoolean)deserializer.ReadObject();
			_EndChars = (VString)deserializer.ReadObject();
		}
		#endregion

        /// <summary>
        /// Null or empty input yields "".
        /// </summary>
        protected override string ValidateA(VRenderer renderer, VDevice device, string input, ref bool forceChanged)
        {
            if (input == null || input == "")
                return "";

            // A null Value also reaches the ternaries below as null, so it behaves like an empty
            // set.
            string _startChars = _StartChars.Value;
            string _endChars = _EndChars.Value;

            // An empty character set becomes null so the trim removes white space instead of
            // nothing.
            if (_startChars == "") _startChars = null;
            if (_endChars == "") _endChars = null;

            // With both switches off the input is returned unchanged.
            bool startTrim = _TrimStart.Value;
            bool endTrim = _TrimEnd.Value;
            
            // Start and end each use their own character set; for example "xxabcyy" with start "x"
            // and end "y" gives "abc".
            if (startTrim)
                input = input.TrimStart(_startChars != null ? _startChars.ToCharArray() : null);
            // The end trim works on the string the start trim already shortened. For example, "
            // " with the defaults becomes "" after the start trim and stays "", so a non-empty
            // input can still give an empty output.
            if (endTrim)
                input = input.TrimEnd(_endChars != null ? _endChars.ToCharArray() : null);
                
            return input;
        }
    }

}
