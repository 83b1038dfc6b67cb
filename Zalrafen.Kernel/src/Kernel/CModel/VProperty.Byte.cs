/*
 * Byte model property stored as one byte through the kernel serializer. Unlike the Boolean and
 * Int32 variants, its owning constructor requires an initial value.
 */
using System.Runtime.Serialization;
using System.Xml.Schema;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;

namespace Zalrafen.Kernel.CModel
{
    public class VByte : VProperty<byte>
    {
        #region init

        public VByte() { }

        public VByte(Zalrafen.Kernel.CModel.BGroup bGroup, VComponent owner, byte initialValue)
            : base(bGroup, owner)
        {
            this._value = initialValue; 
        }

        #endregion

        #region IMemberable

        protected override void SerializeValue(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            serializer.Write(_value);
        }

        protected override void DeserializeValue(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context, byte version)
        {
            // Must read the same single byte that SerializeValue wrote; the version byte does not
            // change the format.
            _value = deserializer.ReadByte();
        }

        #endregion

    }
}
