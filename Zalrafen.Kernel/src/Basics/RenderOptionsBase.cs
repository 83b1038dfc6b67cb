/*
 * Defines a single-linkable node type that accepts input group A. Its serialization writes the
 * base state and then a version marker of 1, and deserialization reads them back in that same
 * order.
 */
using System.Runtime.Serialization;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Basics
{
    [MetaData]
    public class RenderOptionsBase : VSingleLinkable
    {
        override protected BGroup InputGroups { get { return BGroup.A; } }

        public RenderOptionsBase(VSite site, string name) : base(site, name) { }

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize (serializer, context);
            // Written after the base data, so Deserialize must read the version at the same point;
            // change both methods together.
            serializer .WriteVersion(1);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
        }
    }
}
