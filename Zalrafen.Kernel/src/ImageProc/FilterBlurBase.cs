/*
 * Adds its own version marker, 1, to a blur filter's saved data, after the base filter's data.
 * Everything else is inherited from the filter base.
 */
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using Zalrafen.ImageProc;

namespace Zalrafen.ImageProc
{
    [MetaData]
    public class FilterBlurBase : FilterBase
    {

        public FilterBlurBase(VSite site, string name) : base(site, name) { }

        protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Serialize(serializer, context);
            // The marker follows the base data, so Deserialize must read the base data first and
            // then version 1, in that order.
            serializer.WriteVersion(1);
        }
       
        protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
        }
    }
}
