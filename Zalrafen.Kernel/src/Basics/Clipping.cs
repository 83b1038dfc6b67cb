/*
 * Maps an Input value from an input range onto an output range and publishes the result as the
 * read-only Value. When a group A property changes, ValidateComponent2 works out the result and
 * writes it into _Value. If SetValue returns true, it adds group a to the causes it returns.
 * Inputs outside the input range are clamped to the nearest output bound. With Active off, Input
 * passes straight through. Serialize and Deserialize write and read the seven fields in one fixed
 * order under version 1.
 */
using System;
using System.Reflection.Emit;
using System.Runtime.Serialization;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Sys;
using DefaultValueAttribute = System.ComponentModel.DefaultValueAttribute;


namespace Zalrafen.Basics
{
    [PropertyBindingTransformer( typeof(float), typeof(VSingle), "Input", "Value" )]
    [Small]
    [MetaData]
    public class Clipping : VComponent
    {
        // Properties
        private VSingle _Value;
        private VSingle _Input;
        private VBoolean _Active;
        private VSingle _MinIn;
        private VSingle _MaxIn;
        private VSingle _MinOut;
        private VSingle _MaxOut;
        #region Constructor / Serialization

        public Clipping(VSite site, string name)
            : base(site, name)
        {
            // _Value alone is in group a and has no public setter, so only ValidateComponent2
            // changes it. Every other field is in group A, and its start value matches its
            // property's DefaultValue attribute.
            _Value = new VSingle(BGroup.a, this, 0);
            _Input = new VSingle(BGroup.A, this, 0f);
            _Active = new VBoolean(BGroup.A, this, true);//Clipping On/Off
            _MinIn = new VSingle(BGroup.A, this, 0f);
            _MaxIn = new VSingle(BGroup.A, this, 1f);
            _MinOut = new VSingle(BGroup.A, this, 0f);
            _MaxOut = new VSingle(BGroup.A, this, 1f);
        }

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            // Version 1
            serializer.WriteVersion(1);
            // This write order must match the read order in Deserialize exactly, or loading
            // assigns values to the wrong fields or fails the casts.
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
            // Each ReadObject result is cast to the same type and in the same order as Serialize
            // wrote it.
            _Value = (VSingle)deserializer.ReadObject();
            _Input = (VSingle)deserializer.ReadObject();
            _Active = (VBoolean)deserializer.ReadObject();
            _MinIn = (VSingle)deserializer.ReadObject();
            _MaxIn = (VSingle)deserializer.ReadObject();
            _MinOut = (VSingle)deserializer.ReadObject();
            _MaxOut = (VSingle)deserializer.ReadObject();
        }
        #endregion

        #region Methods

        [VCategory("Value"), VBindable(VBindableSupport.Source)]
        public float Value 
        {
            get { return _Value.Value; }
        }
        [VCategory("Input"), DefaultValue(0.0f), VBindable, Sort(1)]
        public float Input
        {
            get { return _Input.Value; }
            set { _Input.SetValue(value); }
        }
        [VCategory("Clipping"), DefaultValue(true)]
        public bool Active
        {
            get { return _Active.Value; }
            set { _Active.SetValue(value); }
        }
        [VCategory("Input"), DefaultValue(0.0f), VBindable, Sort(2)]
        public float MinIn
        {
            get { return _MinIn.Value; }
            set { _MinIn.SetValue(value); }
        }
        [VCategory("Input"), DefaultValue(1.0f), VBindable, Sort(3)]
        public float MaxIn
        {
            get { return _MaxIn.Value; }
            set { _MaxIn.SetValue(value); }
        }
        [VCategory("Output"), DefaultValue(0.0f), VBindable, Sort(1)]
        public float MinOut
        {
            get { return _MinOut.Value; }
            set { _MinOut.SetValue(value); }
        }
        [VCategory("Output"), DefaultValue(1.0f), VBindable, Sort(2)]
        public float MaxOut
        {
            get { return _MaxOut.Value; }
            set { _MaxOut.SetValue(value); }
        }

        /// <summary>
        /// Group A is the only cause that makes ValidateComponent2 do any work.
        /// </summary>
        protected override BGroup InputGroups
        {
            get { return BGroup.A; }
        }

        /// <summary>
        /// Validation
        /// </summary>
        /// <param name="renderer"></param>
        /// <param name="device"></param>
        /// <param name="groups">Causes</param>
        /// <returns>Still occurring causes (usually the same as groups)</returns>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.A) != BGroup.None)
            {
                if (_Active.Value == true)
                {
                    float minIn = _MinIn.Value;
                    float maxIn = _MaxIn.Value;
                    float minOut = _MinOut.Value;
                    float maxOut = _MaxOut.Value;

                    // Equal input bounds would make the slope below divide by zero. Equal output
                    // bounds would give minOut everywhere anyway. So both cases write minOut
                    // directly, e.g. MinIn = MaxIn = 5 gives Value = MinOut for any Input.
                    if (minOut == maxOut || minIn == maxIn)
                    {
                        if (_Value.SetValue(minOut))
                            groups |= BGroup.a;
                    }
                    else
                    {
                        float Input = _Input.Value;
                        float Output = 0f;
                        // Only the input bounds are swapped, never the output ones, so MinIn = 10,
                        // MaxIn = 0 behaves exactly like MinIn = 0, MaxIn = 10.
                        if (minIn > maxIn)
                        {
                            float tempMin = minIn;
                            minIn = maxIn;
                            maxIn = tempMin;
                        }
                        // Out-of-range inputs clamp to the matching output bound rather than
                        // extrapolating, e.g. with input range 0..10, Input = -3 gives minOut.
                        if (Input < minIn)
                        {
                            Output = minOut;
                        }
                        else if (Input >  maxIn)
                        {
                            Output = maxOut;
                        }
                        else
                        {
                            // This is the line through (minIn, minOut) and (maxIn, maxOut). With
                            // input 0..10, output 0..100 and Input 2.5, m = 10, b = 0 and Output =
                            // 25. An output range of 100..0 gives m = -10, b = 100 and Output =
                            // 75.
                            float m = (maxOut - minOut) / (maxIn - minIn);
                            float b = minOut - (m * minIn);
                            Output = (m * Input) + b;
                        }
                        // Group a is added only when SetValue returns true; otherwise groups is
                        // returned as received.
                        if (_Value.SetValue(Output))
                            groups |= BGroup.a;
                    }
                }
                else
                {
                    // With clipping off, Input is copied unchanged and all four bounds are
                    // ignored.
                    if (_Value.SetValue(_Input.Value))
                        groups |= BGroup.a;
                };
            }
            return groups;
        }
        #endregion
    }
}
