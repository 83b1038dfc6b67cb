/*
 * String property whose value is written with the serializer and read back with ReadString.
 */
using Zalrafen.Kernel.IO;
using System.Runtime.Serialization;

namespace Zalrafen.Kernel.CModel
{
    public class VString : VProperty<string>
    {
        public VString() { }
        public VString(BGroup bGroup, VComponent owner, string initialValue)
            : base(bGroup, owner)
        {
            this._value = initialValue;
        }

        protected override void SerializeValue(ISerializer serializer, StreamingContext context)
        {
            serializer.Write(_value);
        }

        protected override void DeserializeValue(IDeserializer deserializer, StreamingContext context, byte version)
        {
            _value = deserializer.ReadString();
        }
    }
}
