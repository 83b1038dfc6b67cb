/*
 * Builds an array of a requested length from an input array. Leading elements are copied from the
 * input and the remainder is padded with Fill, which defaults to NaN, so VFloatArrayAnalysis
 * counts only the copied prefix in its ValidLength. The length is clamped to the range 0 to 10000.
 * The array is rebuilt whenever group A changes, and group a is raised when the output value
 * changes.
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
    /// This component fills an array to a given size.
    /// </summary>
	[Zalrafen.Kernel.MetaData]
    [PropertyBindingTransformer(typeof(float[]), typeof(VArray<float>), "Input", "Output")]
	public class VFloatArrayFill : VComponent
	{
        #region Member

        protected VArray<float> _Input;
        protected VSingle _Fill;
        protected VInt32 _Length;

        protected VArray<float> _Output;

        #endregion

        protected override BGroup InputGroups
        {
            get { return BGroup.A; }
        }
        
        #region Constructor / Serialization

        public VFloatArrayFill(VSite site, string name)
			: base(site, name)
		{
            _Input = new VArray<float>(BGroup.A, this);
            // NaN is the default padding value.
            _Fill = new VSingle(BGroup.A, this, Single.NaN);
            // Default target length is 100.
            _Length = new VInt32(BGroup.A, this, 100);

            _Output = new VArray<float>(BGroup.a, this);
        }

		/// <summary>
		/// Writes the version, input, fill, length and output, then base state; Deserialize reads
		/// in the same order.
		/// </summary>
		protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, StreamingContext context)
		{
            serializer.WriteVersion(2);

            serializer.Write(_Input);
            serializer.Write(_Fill);
            serializer.Write(_Length);
            serializer.Write(_Output);

            base.Serialize(serializer, context);
		}

		protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, StreamingContext context)
		{
			// Read order mirrors Serialize.
			var version = deserializer.ReadVersion(2);

			this._Input = (VArray<float>)deserializer.ReadObject();
			this._Fill = (VSingle)deserializer.ReadObject();
			this._Length = (VInt32)deserializer.ReadObject();
			this._Output = (VArray<float>)deserializer.ReadObject();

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

        [VCategory("FloatArray")]
        [DefaultValue(Single.NaN)]
        [Sort(2, 0)]
        public float Fill
        {
            set { _Fill.SetValue(value); }
            get { return _Fill.Value; }
        }

        [VCategory("FloatArray")]
        [DefaultValue(100)]
        [Sort(3, 0)]
        public int Length
        {
            set { _Length.SetValue(value); }
            get { return _Length.Value; }
        }

        [VCategory("FloatArray"), VBindable(VBindableSupport.Source)]
        public float[] Output
        {
            get { return _Output.Value;  }
        }

        #endregion

        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if((groups & BGroup.A) != 0)
            {
                var input = this._Input.Value;
                var fill = this._Fill.Value;
                var length = this._Length.Value;

                // Computed from the unclamped length, so it is clamped again after length is
                // bounded.
                int srcLength = Math.Min(input != null ? input.Length : 0, length);
                float[] result = null;

                // Length is bounded to 0 to 10000, so a negative request yields an empty array
                // rather than an exception.
                if (length < 0)
                    length = 0;
                else if (length > 10000)
                    length = 10000;

                // For example, input length 5 with Length -2 gives min(5, -2) = -2, length 0 and
                // then srcLength 0. Input length 50 with Length 20000 gives length 10000, with 50
                // copied values and 9950 fill values.
                srcLength = Math.Max(0, Math.Min(srcLength, length));

                // A new array is built on every pass, so Output is never null once group A has
                // been validated.
                result = new float[length];

                for (int i = 0; i < srcLength; i++)
                {
                    result[i] = input[i];
                }
                
                // Covers every slot past the copied prefix, including all of them when the input
                // is null.
                for (int i = srcLength; i < length; i++)
                {
                    result[i] = fill;
                }

                if(this._Output.SetValue(result))
                {
                    groups |= BGroup.a;
                }
            }
            return base.ValidateComponent2(renderer, device, groups);
        }
	}
}
