/*
 * Maps a single float input onto an output range. Values between MinIn and MaxIn are scaled
 * linearly onto MinOut..MaxOut, and values outside that band are clamped to MinOut or MaxOut. The
 * property setters hand values to the V-property objects, and the arithmetic runs later in
 * ValidateComponent2 when the Input group is validated. That method writes the result into _Value
 * and adds the Result group to the returned flags. When Active is false the input is copied
 * through unchanged. Deserialize reads the seven V-properties back in the same fixed order that
 * Serialize writes them.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;

namespace Zalrafen.Basics
{
	[System.Serializable()]
	[VToolBoxItem("Clipping", "Clip", "Icons.Clipping.png", "Zalrafen.Nodes.Design", ParentItem = typeof(InterpolatorBase), BaseItem = typeof(InterpolatorBase))]
	[Category("Logic")]
	[PropertyBindingTransformer("Input", "Value")]
	[Sort(80)]
	[ClassIcon("Icons.Clipping.png", "Zalrafen.Nodes.Design")]
	[Small]
	public class Clipping : VComponent
	{
		#region class implementation

		// VProperties
		private VSingle _Value;
		private VSingle _Input;
		private VBoolean _Active;
		private VSingle _MinIn;
		private VSingle _MaxIn;
		private VSingle _MinOut;
		private VSingle _MaxOut;

		/// <summary>
		/// Only the Input group is declared as input, which is the single group ValidateComponent2
		/// reacts to.
		/// </summary>
		protected override BGroup InputGroups
		{
			get
			{
				return BGroup.Input;
			}
		}

		public Clipping(VSite site, string name) : base(site, name)
		{
			// _Value is the only property placed in the Result group; all the others sit in
			// BGroup.Input, the group ValidateComponent2 checks before recomputing.
			_Value = new VSingle(BGroup.Result, this, 0.0f);
			_Input = new VSingle(BGroup.Input, this, 0.0f);
			_Active = new VBoolean(BGroup.Input, this, true);
			_MinIn = new VSingle(BGroup.Input, this, 0.0f);
			_MaxIn = new VSingle(BGroup.Input, this, 1.0f);
			_MinOut = new VSingle(BGroup.Input, this, 0.0f);
			_MaxOut = new VSingle(BGroup.Input, this, 1.0f);
		}
        // -- Serialization
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            // The version is written before the fields, and Deserialize reads the fields in
            // exactly this order, so adding, removing or reordering a Write needs a matching
            // change there and a new version number.
            serializer.WriteVersion(1);
            serializer.Write(_Value);
            serializer.Write(_Input);
            serializer.Write(_Active);
            serializer.Write(_MinIn);
            serializer.Write(_MaxIn);
            serializer.Write(_MinOut);
            serializer.Write(_MaxOut);
        }
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
            base.Deserialize(deserializer, context);

            deserializer.ReadVersion(1);
            _Value = (VSingle)deserializer.ReadObject();
            _Input = (VSingle)deserializer.ReadObject();
            _Active = (VBoolean)deserializer.ReadObject();
            _MinIn = (VSingle)deserializer.ReadObject();
            _MaxIn = (VSingle)deserializer.ReadObject();
            _MinOut = (VSingle)deserializer.ReadObject();
            _MaxOut = (VSingle)deserializer.ReadObject();
        }

        protected override void OnDeserialization(object sender)
        {
            base.OnDeserialization(sender);

            // Re-assigns the Result group to the loaded _Value so it carries the same group the
            // constructor gives it.
            _Value.SetBGroup(BGroup.Result);
        }
		#endregion


		#region Value

        [Category("Value"), VBindable(VBindableSupport.ReadOnly)]
        public float Value
        {
            get { return _Value.Value; }
        }
        #endregion

        #region Input
        [Sort(1)]
        [VBindable()]
        [Category("Input"), DefaultValue(0.0f)]
		public float Input
		{
			get { return _Input.Value; }
			set { _Input.SetValue(value); }
		}
		#endregion

        #region Active

        [DefaultValue(true)]
        [Category("Clipping")]
		public bool Active
		{
            get { return _Active.Value; }
            set { _Active.SetValue(value); }
		}

        #endregion

        #region MinIn
        [Sort(2)]
        [VBindable()]
        [Category("Input"), DefaultValue(0.0f)]
		public float MinIn
		{
			get { return _MinIn.Value; }
			set { _MinIn.SetValue(value); }
		}
		#endregion

        #region MaxIn
        [Sort(3)]
        [VBindable()]
        [Category("Input"), DefaultValue(1.0f)]
		public float MaxIn
		{
			get { return _MaxIn.Value; }
			set { _MaxIn.SetValue(value); }
		}
        #endregion

        #region MinOut
        [Sort(1)]
        [VBindable()]
        [Category("Output"), DefaultValue(0.0f)]
		public float MinOut
		{
			get { return _MinOut.Value; }
			set { _MinOut.SetValue(value); }
		}
		#endregion

        #region MaxOut
        [Sort(2)]
        [VBindable()]
        [Category("Output"), DefaultValue(1.0f)]
		public float MaxOut
		{
			get { return _MaxOut.Value; }
			set { _MaxOut.SetValue(value); }
		}
        #endregion

        // -- Validation
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if ((groups & BGroup.Input) != 0)
			{
                if (_Active.Value)
                {
                    float minIn = _MinIn.Value;
                    float maxIn = _MaxIn.Value;
                    float minOut = _MinOut.Value;
                    float maxOut = _MaxOut.Value;

                    // If either range collapses to a single value, the result is MinOut directly.
                    // For a zero-width input range this also avoids the division by (maxIn -
                    // minIn) below.
                    if (minOut == maxOut || minIn == maxIn)
                    {
                        _Value.Value = minOut;
                    }
                    else
                    {
                        float value = _Input.Value;
                        float resultValue = 0.0f;

                        // Only the input bounds are swapped, so the mapping direction is still set
                        // by MinOut and MaxOut. MinIn 10 with MaxIn 0 behaves like MinIn 0 with
                        // MaxIn 10.
                        if (minIn > maxIn)
                        {
                            float tmpMinMax = minIn;
                            minIn = maxIn;
                            maxIn = tmpMinMax;
                        }

                        if (value < minIn)
                            resultValue = minOut;
                        else if (value > maxIn)
                            resultValue = maxOut;
                        else
                        {
                            // Slope and intercept of the line through (minIn, minOut) and (maxIn,
                            // maxOut). Example: in 0..10 and out 100..200 give mx 10 and n 100, so
                            // input 4 yields 140, while input -3 was already clamped to 100 above
                            // and input 12 to 200.
                            float mx = (maxOut - minOut) / (maxIn - minIn);
                            float n = minOut - mx * minIn;

                            resultValue = mx * value + n;
                        }
                        _Value.Value = resultValue;
                    }
                }
                else
                {
                    // With Active off the value passes through unmapped and unclamped.
                    _Value.Value = _Input.Value;
                }

				// Result is added whenever the Input group was processed, even if the computed
				// value did not change.
				groups |= BGroup.Result;
			}
			return groups;
		}
	
	}
    
}
