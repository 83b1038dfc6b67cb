/*
 * Double-precision model property written and read as one double through the kernel serializer,
 * with a required initial value in the owning constructor.
 */
using System.Runtime.Serialization;
using System.Xml.Schema;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;

namespace Zalrafen.Kernel.CModel
{
    public class VDouble : VProperty<double>
    {
        #region init

        public VDouble() { }

        public VDouble(Zalrafen.Kernel.CModel.BGroup bGroup, VComponent owner, double initialValue)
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
            // Mirrors SerializeValue by reading one double; the version byte does not change the
            // format.
            _value = deserializer.ReadDouble();
        }

        #endregion

    }
}
