/*
 * Timecode property that saves only the tick count of its value and rebuilds the timecode from
 * that count when loading.
 */
using Zalrafen.Kernel.IO;
using System.Runtime.Serialization;
using Zalrafen.DeviceIO;

namespace Zalrafen.Kernel.CModel
{
    public class VTimecodeProperty : VProperty<VTimeCode>
    {
        public VTimecodeProperty() { }
        public VTimecodeProperty(BGroup bGroup, VComponent owner, VTimeCode initialValue)

            : base(bGroup, owner)
        {
            this._value = initialValue;
        }
                
        protected override void SerializeValue(ISerializer serializer, StreamingContext context)
        {
            serializer.Write(_value.Ticks);
        }

        protected override void DeserializeValue(IDeserializer deserializer, StreamingContext context, byte version)
        {
            // The direction is not stored; every loaded timecode comes back as Backwards.
            _value = new VTimeCode(VTimeCodeDirection.Backwards, deserializer.ReadUInt32());
        }
    }
}
