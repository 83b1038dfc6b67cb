/*
 * 32-bit integer model property stored as one Int32 through the kernel serializer, defaulting to 0
 * when built with an owner and no initial value.
 */
using System.Runtime.Serialization;
using System.Xml.Schema;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;

namespace Zalrafen.Kernel.CModel
{
    public class VInt32 : VProperty<int>
    {
        #region init

        public VInt32() { }

        public VInt32(Zalrafen.Kernel.CModel.BGroup bGroup, VComponent owner, int initialValue = 0)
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
            // Reads the single Int32 that SerializeValue wrote and ignores the version byte.
            _value = deserializer.ReadInt32();
        }

        #endregion

    }
}
