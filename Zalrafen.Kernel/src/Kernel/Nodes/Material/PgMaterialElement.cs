/*
 * Abstract material element that adds no members of its own and only adds a version marker to
 * serialization. The extraction code treats elements as entries in a definition's M list rather
 * than as fixed option slots.
 */
using System.Runtime.Serialization;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using Zalrafen.Utilities;

namespace Zalrafen.Kernel.Nodes.Material
{
    using Zalrafen.Kernel.Engine;

    [MetaData()]
    public abstract class PgMaterialElement : PgMaterialOption
    {
        public PgMaterialElement(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset)
        {
        }

        protected override void CreateMembers()
        {
            base.CreateMembers();
        }
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            // The marker comes after the base data, so Deserialize has to read it after
            // base.Deserialize, in the same order.
            serializer.WriteVersion(1);
        }
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
        }
    }
}
