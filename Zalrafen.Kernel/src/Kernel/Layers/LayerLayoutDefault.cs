/*
 * Layout with no properties of its own that keeps the inherited empty DoLayout, so the
 * LayoutEngine rectangles pass through untouched; its serialized form is the base data followed by
 * a version number.
 */
using CModel = Zalrafen.Kernel.CModel;
using Bgroup = Zalrafen.Kernel.CModel.BGroup;
using VSingle = Zalrafen.Kernel.CModel.VSingle;
using VLink   = Zalrafen.Kernel.CModel.VLink;

namespace Zalrafen.Kernel.Layers
{
    [MetaData]
    public class LayerLayoutDefault : LayerLayout
    {
        public override string  StaticName   { get { return DN;  } }
        public override string  DisplayName  { get { return MetaData.PropertyGroups.LayerLayoutDefault_DN_1to1; } }


        public LayerLayoutDefault(CModel.IGroupProperty groupProperty, CModel.PropertyGroupPreset preset) : base(groupProperty, preset)
        { }

        protected override void CreateMembers()
        {
            base.CreateMembers();
        }


        protected override void Serialize(IO.ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Serialize(serializer, context);
            // The version number follows the base data, so Deserialize must read it right after
            // base.Deserialize to stay aligned.
            serializer.WriteVersion(1);
        }
        protected override void Deserialize(IO.IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
        }
    }
}
