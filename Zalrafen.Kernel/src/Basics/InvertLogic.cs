/*
 * When group A is invalid, ValidateComponent2 reads Input, builds an inverted value in the mode
 * TreatLogical selects, and stores it in Output. Output has no setter, so callers see only what
 * that validation produced. Serialize and Deserialize both handle version 1 followed by Input,
 * TreatLogical and Output in that order, and the two must change together.
 */
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Svg;
using System.Drawing.Drawing2D;
using System.Runtime.Serialization;

namespace Zalrafen.Basics
{
    /// <summary>
    /// Node that inverts Input. Numbers are negated, or with TreatLogical set they are mapped to 1
    /// for zero and 0 otherwise. Bool is negated in both modes.
    /// </summary>
    [Small()]
    [PropertyBindingTransformer(typeof(object), typeof(VAnyObject), "Input", "Output")]
    [MetaData]
    public class InvertLogic : VComponent
    {
        /// <summary>
        /// The constructor places Input and TreatLogical in group A, so a change to either one
        /// triggers a recomputation of Output.
        /// </summary>
        protected override BGroup InputGroups
        {
            get { return BGroup.A; }
        }

        [VCategory("Value")]
        [global::System.ComponentModel.DefaultValueAttribute(null)]
        public object Input
        {
            get
            {
                return _Input.Value;
            }

            set
            {
                _Input.SetObjectValue(value);
            }
        }

        [VCategory("Value")]
        [global::System.ComponentModel.DefaultValueAttribute(false)]
        public bool TreatLogical
        {
            get
            {
                return _TreatLogical.Value;
            }

            set
            {
                _TreatLogical.SetValue(value);
            }
        }

        /// <summary>
        /// Only a binding source: ValidateComponent2 is the one place that sets this value.
        /// </summary>
        [VBindableAttribute(VBindableSupport.Source)]
        public object Output
        {
            get
            {
                return _Output.Value;

            }
        }

        /// <summary>
        /// Output sits in group a, which ValidateComponent2 marks invalid when the stored result
        /// changes.
        /// </summary>
        public InvertLogic(Zalrafen.Kernel.CModel.VSite site, string name) : 
            base(site, name)
        {
            _Input = new VAnyObject(BGroup.A, this, null);
            _TreatLogical = new VBoolean(BGroup.A, this);
            _Output = new VAnyObject(BGroup.a, this, null);
        }

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            // Deserialize reads the fields back by position, so a change in this order would cast
            // the wrong object on load.
            serializer.WriteVersion(1);
            serializer.Write(_Input);
            serializer.Write(_TreatLogical);
            serializer.Write(_Output);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            // The casts follow the write order in Serialize, and a stream in another order fails
            // at the first mismatched cast.
            deserializer.ReadVersion(1);
            _Input = (VAnyObject)deserializer.ReadObject();
            _TreatLogical = (VBoolean)deserializer.ReadObject();
            _Output = (VAnyObject)deserializer.ReadObject();
        }

        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.A) != 0)
            {
                // Input is read once, so both branches work on the same boxed value.
                var value = _Input.Value;
                object outValue = null;

                // Logical mode keeps the numeric type, so an int gives 1 or 0 and a float gives 1f
                // or 0f. Null gives true, and any other type gives false.
                bool logical = TreatLogical;
                // Examples: int 5 gives 0, int 0 gives 1, double -2.5 gives 0.0, and a string
                // gives false. The type checks match exact boxed types, so a boxed long or decimal
                // also gives false.
                if (logical)
                {
                    if (value == null)
                        outValue = true;
                    else if (value is float)
                        outValue = ((float)value) == 0 ? 1f : 0f;
                    else if (value is int)
                        outValue = ((int)value) == 0 ? 1 : 0;
                    else if (value is bool)
                        outValue = !((bool)value);
                    else if (value is double)
                        outValue = ((double)value) == 0 ? 1.0 : 0.0;
                    else outValue = false;
                }
                else
                {
                    // In arithmetic mode, null and unhandled types give a null output. float[]
                    // gets a new array, so the input array is never changed.
                    if (value != null)
                    {
                        // Examples: int 5 gives -5, double 0.5 gives -0.5, and true gives false. A
                        // boxed long, a string or a double[] matches no branch, so Output becomes
                        // null.
                        if (value is float)
                            outValue = -(float)value;
                        else if (value is int)
                            outValue = -(int)value;
                        else if (value is bool)
                            outValue = !(bool)value;
                        else if (value is double)
                            outValue = -(double)value;
                        else if (value is float[])
                        {
                            float[] arr = (float[])value;
                            // An empty input array gives a new empty array, not null.
                            float[] result = new float[arr.Length];
                            for (int i = 0; i < arr.Length; i++)
                            {
                                float v = arr[i];
                                // NaN stays NaN and each infinity flips sign, the same as plain
                                // negation.
                                if (float.IsNaN(v))
                                    result[i] = float.NaN;
                                else if (float.IsPositiveInfinity(v))
                                    result[i] = float.NegativeInfinity;
                                else if (float.IsNegativeInfinity(v))
                                    result[i] = float.PositiveInfinity;
                                else
                                    result[i] = -v;
                            }
                            // Each validation stores a fresh array, so the stored output is never
                            // the input instance.
                            outValue = result;
                        }
                    }
                }

                // Output group a is marked invalid only when the stored output actually changes.
                if (_Output.SetObjectValue(outValue))
                {
                    groups |= BGroup.a;
                }
            }
            // The base call receives groups with a possibly added, so the change reaches the rest
            // of the validation.
            return base.ValidateComponent2(renderer, device, groups);
        }

        protected VAnyObject _Input;
        protected VBoolean _TreatLogical;
        private VAnyObject _Output;
    }
}
