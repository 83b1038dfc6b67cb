/*
 * Adds a constant Offset to every finite element of the input array and publishes the result as a
 * new array. Infinite and NaN elements are copied unchanged, and a null input gives a null output.
 * The work runs only when group A, the input or the offset, changes, and group a is raised when
 * the output value changes.
 */
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using System.Runtime.Serialization;
using System.ComponentModel;
using Zalrafen.Kernel.Gfx;

namespace Zalrafen.Basics
{
    /// <summary>
    /// This component adds a constant offset to a float array.
    /// </summary>
	[Zalrafen.Kernel.MetaData]
    [PropertyBindingTransformer(typeof(float[]), typeof(VArray<float>), "Input", "Output")]
    public class VFloatArrayOffset : VComponent
	{
        #region Member

        protected VArray<float> _Input;
        protected VSingle _Offset;

        protected VArray<float> _Output;

        #endregion

        protected override BGroup InputGroups
        {
            get { return BGroup.A; }
        }
        
        #region Constructor / Serialization

        public VFloatArrayOffset(VSite site, string name)
			: base(site, name)
		{
            _Input = new VArray<float>(BGroup.A, this);
            // The offset is also in group A, so changing it alone recomputes the output.
            _Offset = new VSingle(BGroup.A, this);

            _Output = new VArray<float>(BGroup.a, this);
        }

		/// <summary>
		/// Writes the version, then input, output and offset in that order, followed by base state;
		/// Deserialize reads in the same order.
		/// </summary>
		protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, StreamingContext context)
		{
            serializer.WriteVersion(2);

            serializer.Write(_Input);
            serializer.Write(_Output);
            serializer.Write(_Offset);

            base.Serialize(serializer, context);
		}

		protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, StreamingContext context)
		{
			// Read order mirrors Serialize, with the output read before the offset.
			var version = deserializer.ReadVersion(2);

			this._Input = (VArray<float>)deserializer.ReadObject();
			this._Output = (VArray<float>)deserializer.ReadObject();
			this._Offset = (VSingle)deserializer.ReadObject();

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
        [DefaultValue(0.0f)]
        [Sort(2, 0)]
        public float Offset
        {
            set { _Offset.SetValue(value); }
            get { return _Offset.Value; }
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
                var offset = this._Offset.Value;

                // null is always allowed (synced with DotNetV!)            
                float[] result = null;
                    

                // A fresh array is allocated, so the input array is never modified.
                if(input != null)
                {
                    int length = input.Length;
                    result = new float[input.Length];

                    for (int i = 0; i < length; i++)
                    {
                        var v = input[i];

                        // For example, [1, NaN, +Infinity] with offset 2 becomes [3, NaN,
                        // +Infinity], which preserves a NaN end marker such as the one
                        // VFloatArrayFill pads with.
                        if (float.IsInfinity(v) || float.IsNaN(v))
                            result[i] = v;
                        else
                            result[i] = v + offset;
                    }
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
