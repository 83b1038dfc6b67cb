/*
 * Derives summary values from a float array input and passes the input array straight through as
 * Output. When group A is flagged, validation scans the array up to its first NaN. It records the
 * total length, that valid length, minimum, maximum and which signs occur, and flags a null array
 * separately. Any output value that changes adds group a before the base validation runs.
 */
using System;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using System.Runtime.Serialization;
using System.ComponentModel;
using Zalrafen.Kernel.Gfx;

namespace Zalrafen.Basics
{
    /// <summary>
    /// This component provides some basic analysis on float[] arrays.
    /// </summary>
	[Zalrafen.Kernel.MetaData]
	public class VFloatArrayAnalysis : VComponent
	{
        #region Member

        protected VArray<float> _Input;

        /// <summary>
        /// The constructor never assigns this field, so validation only updates it when it is
        /// non-null; the Output property reads _Input instead.
        /// </summary>
        protected VArray<float> _Output;
        protected VInt32 _Length;
        protected VInt32 _ValidLength;
        protected VSingle _Min;
        protected VSingle _Max;
        protected VBoolean _HasPositive;  // Array hat positive werte
        protected VBoolean _HasNegative;  // Array hat negative werte
        protected VBoolean _HasZero;      // Array hat 0 werte
        /// <summary>
        /// True only when the input array itself is null, which tells that case apart from an empty
        /// array since both report length 0.
        /// </summary>
        protected VBoolean _IsNull;

        #endregion

        /// <summary>
        /// Validation below reacts only to group A, the input array.
        /// </summary>
        protected override BGroup InputGroups
        {
            get { return BGroup.A; }
        }
        
        #region Constructor / Serialization

        public VFloatArrayAnalysis(VSite site, string name)
			: base(site, name)
		{
            _Input = new VArray<float>(BGroup.A, this);
            _Length = new VInt32(BGroup.a, this);
            _ValidLength = new VInt32(BGroup.a, this);
            _Min = new VSingle(BGroup.a, this);
            _Max = new VSingle(BGroup.a, this);
            _HasPositive = new VBoolean(BGroup.a, this);
            _HasNegative = new VBoolean(BGroup.a, this);
            _HasZero = new VBoolean(BGroup.a, this);
            _IsNull = new VBoolean(BGroup.a, this);
        }

		/// <summary>
		/// Writes the version and then every field, with base state last; Deserialize reads in the
		/// identical order.
		/// </summary>
		protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, StreamingContext context)
		{
            serializer.WriteVersion(2);

            serializer.Write(_Input);
            serializer.Write(_Output);
            serializer.Write(_Length);
            serializer.Write(_ValidLength);
            serializer.Write(_Min);
            serializer.Write(_Max);
            serializer.Write(_HasPositive);
            serializer.Write(_HasNegative);
            serializer.Write(_HasZero);
            serializer.Write(_IsNull);

            base.Serialize(serializer, context);
		}

		protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, StreamingContext context)
		{
			// Field order here must match Serialize exactly, since each read is cast to the type
			// written at that position.
			var version = deserializer.ReadVersion(2);

			this._Input = (VArray<float>)deserializer.ReadObject();
			this._Output = (VArray<float>)deserializer.ReadObject();
            this._Length = (VInt32)deserializer.ReadObject();
            this._ValidLength = (VInt32)deserializer.ReadObject();
            this._Min = (VSingle)deserializer.ReadObject();
            this._Max = (VSingle)deserializer.ReadObject();
            this._HasPositive = (VBoolean)deserializer.ReadObject();
            this._HasNegative = (VBoolean)deserializer.ReadObject();
            this._HasZero = (VBoolean)deserializer.ReadObject();
            this._IsNull = (VBoolean)deserializer.ReadObject();

            base.Deserialize(deserializer, context);
		}
        #endregion

        #region Properties (Game)

        [VCategory("FloatArray")]
        [DefaultValue(null)]
        [Sort(1, 0)]
        public float[] Input
        {
            set { _Input.SetValue(value); }
            get { return _Input.Value; }
        }

        [VCategory("FloatArray"), VBindable(VBindableSupport.Source)]
        [System.ComponentModel.Browsable(false)] // input array is simply bound through
        public float[] Output
        {
            get { return _Input.Value;  }
        }

        [VCategory("Analysis"), VBindable(VBindableSupport.Source)]
        [Sort(0, 0)]
        public int Length
        {
            get { return _Length.Value; }
        }

        [VCategory("Analysis"), VBindable(VBindableSupport.Source)]
        [Sort(1, 0)]
        public int ValidLength
        {
            get { return _ValidLength.Value; }
        }

        [VCategory("Analysis"), VBindable(VBindableSupport.Source)]
        [Sort(2, 0)]
        public float Min
        {
            get { return _Min.Value; }
        }

        [VCategory("Analysis"), VBindable(VBindableSupport.Source)]
        [Sort(3, 0)]
        public float Max
        {
            get { return _Max.Value; }
        }

        [VCategory("Analysis"), VBindable(VBindableSupport.Source)]
        [Sort(4, 0)]
        public bool HasPositive
        {
            get { return _HasPositive.Value; }
        }

        [VCategory("Analysis"), VBindable(VBindableSupport.Source)]
        [Sort(5, 0)]
        public bool HasNegative
        {
            get { return _HasNegative.Value; }
        }

        [VCategory("Analysis"), VBindable(VBindableSupport.Source)]
        [Sort(6, 0)]
        public bool HasZero
        {
            get { return _HasZero.Value; }
        }

        [VCategory("Analysis"), VBindable(VBindableSupport.Source)]
        [Sort(7, 0)]
        public bool IsNull
        {
            get { return _IsNull.Value; }
        }
        #endregion

        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            // Each SetValue result is OR-ed into change, so a single differing output is enough to
            // raise group a.
            if((groups & BGroup.A) != 0)
            {
                var input = this._Input.Value;

                bool change = false;

                if(this._Output != null)
                    change |= this._Output.SetValue(input);

                // A null array reports zero lengths, no signs and the sentinel extremes
                // float.MaxValue for Min and float.MinValue for Max, the same values an empty
                // array produces.
                if(input == null)
                {
                    change |= this._Length.SetValue(0);
                    change |= this._ValidLength.SetValue(0);
                    change |= this._Min.SetValue(float.MaxValue);
                    change |= this._Max.SetValue(float.MinValue);
                    change |= this._HasPositive.SetValue(false);
                    change |= this._HasNegative.SetValue(false);
                    change |= this._HasZero.SetValue(false);
                    change |= this._IsNull.SetValue(true);
                }
                else
                {
                    // Length counts every element, including those after a NaN.
                    change |= this._Length.SetValue(input.Length);
                    change |= this._IsNull.SetValue(false);

                    int validLength = 0;
                    float min = float.MaxValue;
                    float max = float.MinValue;
                    bool hasPositive = false;
                    bool hasNegative = false;
                    bool hasZero = false;

                    int inputLength = input.Length;

                    // Scanning stops at the first NaN, so later elements are ignored entirely. For
                    // example, [2, -1, NaN, 5] gives Length 4, ValidLength 2, Min -1 and Max 2,
                    // with positive and negative set but not zero.
                    for (int i = 0; i < inputLength; i++)
                    {
                        var v = input[i];

                        if (float.IsNaN(v))
                            break;

                        validLength++;

                        // Negative zero compares equal to 0.0f and counts as zero; infinities
                        // count as positive or negative and can become Min or Max.
                        if(v == 0.0f)
                            hasZero = true;
                        else if(v > 0.0f)
                            hasPositive = true;
                        else if(v < 0.0f)
                            hasNegative = true;

                        // For an empty or NaN-leading array these never run, leaving the sentinel
                        // extremes.
                        if(v < min)
                            min = v;

                        if(v > max)
                            max = v;
                    }

                    change |= this._ValidLength.SetValue(validLength);
                    change |= this._Min.SetValue(min);
                    change |= this._Max.SetValue(max);
                    change |= this._HasPositive.SetValue(hasPositive);
                    change |= this._HasNegative.SetValue(hasNegative);
                    change |= this._HasZero.SetValue(hasZero);
                }

                if(change)
                {
                    groups |= BGroup.a;
                }
            }
            return base.ValidateComponent2(renderer, device, groups);
        }
	}
}
