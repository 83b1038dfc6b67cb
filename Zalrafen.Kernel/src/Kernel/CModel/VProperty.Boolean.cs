/*
 * Boolean model property whose value is stored as a single Boolean through the kernel serializer,
 * defaulting to false when built with an owner.
 */
using System.Runtime.Serialization;
using System.Xml.Schema;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;

namespace Zalrafen.Kernel.CModel
{
    public class VBoolean : VProperty<bool>
    {
        #region init

        public VBoolean() { }

        public VBoolean(Zalrafen.Kernel.CModel.BGroup bGroup, VComponent owner, bool initialValue = false)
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
            // Reads back exactly what SerializeValue wrote; the version byte is ignored, so the
            // stored form is one Boolean for every version.
            _value = deserializer.ReadBoolean();
        }

        #endregion

    }
}
