/*
 * Serves as the base for string expression components: the Input string (group A) goes through the
 * subclass's ValidateA, and the string it returns becomes Output (group a). ValidateComponent2
 * runs that step only when group A is flagged. It publishes only when the result differs from the
 * last published text or the subclass forces it.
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
	[Small]
	[PropertyBindingTransformer(typeof(string), typeof(VString), "Input", "Output")]
	[Zalrafen.Kernel.MetaData]
	public abstract class StringExpressionBase : VComponent
	{
		protected VString _Input;
		protected VString _Output;

        /// <summary>
        /// Not serialized and null at start, so the first non-null result is always published.
        /// </summary>
        string lastOutput;

        /// <summary>
        /// Returns the new Output text; setting forceChanged publishes it even when the text is
        /// unchanged.
        /// </summary>
        protected abstract string ValidateA(VRenderer renderer, VDevice device, string input, ref bool forceChanged);

		#region Properties

		[SortAttribute(1, 0)]
		[VCategory("String")]
		[DefaultValue("")]
		[VBindable]
		[Editor("Zalrafen.Designer.TextTypeEditor, Zalrafen.Designer", typeof(System.Drawing.Design.UITypeEditor))]
		[TextEditor(VTextType.PlainMultiLine, true)]
		public string Input
		{
			get { return _Input.Value; }
			set { _Input.SetValue(value); }
		}

		[SortAttribute(1, 0)]
		[VCategory("String")]
		[DefaultValue("")]
		[VBindable(VBindableSupport.Source)]
		public string Output
		{
			get { return _Output.Value; }
		}
		#endregion

		public StringExpressionBase(VSite site, string name)
			: base(site, name)
		{
			_Input = new VString(BGroup.A, this, "");
            _Output = new VString(BGroup.a, this, "");
		}
		
		protected override BGroup InputGroups { get { return BGroup.A; } }

		#region IO
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(1);
			serializer.Write(_Input);
			serializer.Write(_Output);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);
			_Input = (VString)deserializer.ReadObject();
			_Output = (VString)deserializer.ReadObject();
		}
		#endregion


        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.A) != 0)
            {
                var inputValue = _Input.Value;

                bool forceChanged = false;
                var outputValue = ValidateA(renderer, device, inputValue, ref forceChanged);

                // String != compares by value: "abc" against a previous "abc" without forceChanged
                // skips SetValue and leaves group a unset.
                if(forceChanged || outputValue != lastOutput)
                {
                    _Output.SetValue(outputValue);
                    lastOutput = outputValue;
                    // Adding group a passes the output change on to the base implementation below.
                    groups |= BGroup.a;
                }
            }

            return base.ValidateComponent2(renderer, device, groups);
        }

        public override string GetToolTip()
        {
            return _Output.Value;
        }
    }

}
