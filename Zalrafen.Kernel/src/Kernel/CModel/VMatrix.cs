/*
 * Matrix property saved as sixteen floats in row order M11 to M44. Loading takes two steps:
 * DeserializeValue parks the floats as late data keyed by this property. OnDeserialization then
 * copies them into the matrix only when the property is not bound, and runs the base handling.
 */
using Zalrafen.Kernel.IO;
using System.Runtime.Serialization;
using SlimDX;

namespace Zalrafen.Kernel.CModel
{
    public class VMatrix : VProperty<Matrix>
    {
        public VMatrix() { }
        public VMatrix(BGroup bGroup, VComponent owner, Matrix initialValue)
            : base(bGroup, owner)
        {
            this._value = initialValue;
        }

        /// <summary>
        /// Resets the owner's property to the descriptor's default and invalidates the property
        /// tied to that descriptor.
        /// </summary>
        protected override void OnLostBindingOrInterfaceDisconnected()
        {
            if (PropertyDescriptor != null)
            {
                vpd.ResetValue(Owner);
                this.vpd.VProperty.Invalidate();
            }
        }

        protected override void SerializeValue(ISerializer serializer, StreamingContext context)
        {
            float[] tmp = new float[16]{
                _value.M11, _value.M12, _value.M13, _value.M14, 
                _value.M21, _value.M22, _value.M23, _value.M24, 
                _value.M31, _value.M32, _value.M33, _value.M34, 
                _value.M41, _value.M42, _value.M43, _value.M44, 
           };
            serializer.Write(tmp);
        }

        protected override void DeserializeValue(IDeserializer deserializer, StreamingContext context, byte version)
        {
            deserializer.AddLateData(this, "Matrix", (float[])deserializer.ReadObject());
        }

        
        protected override void OnDeserialization(object sender)
        {
            float[] tmpLoadedMatrix;
            // A bound property leaves the loaded floats unused.
            if (binding == null)
            {
                if (((IDeserializer)sender).TryGetLateData(this, "Matrix", out tmpLoadedMatrix))
                {
                    // Indexes 0 to 15 map back in the same row order that SerializeValue wrote.
                    _value.M11 = tmpLoadedMatrix[0];
                    _value.M12 = tmpLoadedMatrix[1];
                    _value.M13 = tmpLoadedMatrix[2];
                    _value.M14 = tmpLoadedMatrix[3];
                    _value.M21 = tmpLoadedMatrix[4];
                    _value.M22 = tmpLoadedMatrix[5];
                    _value.M23 = tmpLoadedMatrix[6];
                    _value.M24 = tmpLoadedMatrix[7];
                    _value.M31 = tmpLoadedMatrix[8];
                    _value.M32 = tmpLoadedMatrix[9];
                    _value.M33 = tmpLoadedMatrix[10];
                    _value.M34 = tmpLoadedMatrix[11];
                    _value.M41 = tmpLoadedMatrix[12];
                    _value.M42 = tmpLoadedMatrix[13];
                    _value.M43 = tmpLoadedMatrix[14];
                    _value.M44 = tmpLoadedMatrix[15];
                }
            }
            base.OnDeserialization(sender);
        }
    }
}
