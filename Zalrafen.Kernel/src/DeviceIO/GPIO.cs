/*
 * Exposes a bindable integer Index, held in a VInt32 tied to BGroup.A, and copies it into
 * startIndex during validation whenever group A is among the groups being validated. Serialization
 * writes the base state, a version byte of 1, then the index object, and reading follows the same
 * order.
 */
using System.ComponentModel;
using System.Runtime.Serialization;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;

namespace Zalrafen.DeviceIO
{
    [MetaData()]
    public class GPIO : VComponent, IValueGenerator
    {
        
        protected VInt32 _Index;
        
        /// <summary>
        /// Copy of Index taken in ValidateComponent2, so code running after validation works from
        /// the value seen then rather than the live one.
        /// </summary>
        protected int startIndex;
        
        /// <summary>
        /// BGroup.A is the same group _Index is created with in the constructor.
        /// </summary>
        protected override BGroup InputGroups 
        {
            get
            {
                return BGroup.A;
            }
        }
        
        [VCategory("GPIO")]
        [VBindable]
        [MinMax(0)]
        [DefaultValue(0)]
        [Sort(1, 0)]
        public int Index
        {
            get
            {
                return this._Index.Value;
            }
            set
            {
                this._Index.SetValue(value);
            }
        }

        public GPIO(VSite site, string name) : 
                base(site, name)
        {
            this._Index = new VInt32(BGroup.A, this, 0);
        }

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(((byte)(1)));
            serializer.Write(this._Index);
        }
        
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            // Deserialize expects version 1 and reads fields in the exact order Serialize wrote
            // them.
            deserializer.ReadVersion(((byte)(1)));
            this._Index = ((VInt32)(deserializer.ReadObject()));
        }
        
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            // Only refreshes the copy when group A is validated; for other groups startIndex keeps
            // its earlier value.
            if (((groups & BGroup.A) 
                        != 0))
            {
                    this.startIndex = this._Index.Value;
            }
            return base.ValidateComponent2(renderer, device, groups);
        }
    }
}
