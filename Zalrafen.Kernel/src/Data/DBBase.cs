/*
 * Abstract base component whose persisted form is the base component's state followed by its own
 * version marker, read back in the same order.
 */
using System.Runtime.Serialization;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;


namespace Zalrafen.Data
{
    [MetaData]
    public abstract class DBBase : VComponent
    {
        public DBBase(VSite site, string name)
            :
            base(site, name)
        {
        }

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            // The marker follows the base state, so readers must consume the base data before it.
            serializer.WriteVersion(0x00);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            // Mirrors the write order in Serialize.
            deserializer.ReadVersion(0x00);
        }
    }
}
