/*
 * Defines a paint layer around a touch-painter root. On construction it exposes the root's brush
 * and behavior settings and its Reset method on the layer, and its serialization adds only a
 * version marker after the base data.
 */
using System;
using System.Runtime.Serialization;


using V = Zalrafen.Kernel.CModel;

namespace Zalrafen.Kernel.Layers
{
    [MetaData]
    public class LayerPaint : TouchLayerContainer<TouchPainterRoot>
    {
        #region Description
        private static string _Description = global::SR.Paint_Layer;
        public override string Description
        {
            get
            {
                return _Description;
            }
        }
        #endregion

        #region Constructor
        public LayerPaint(V.VSite site, string name)
            : base(site, name)
        {
            // The prefix is cut off before exposing, so BrushSize becomes Size under Brush and
            // BehaviorFadeTime becomes FadeTime under Behavior; 5 and 8 are the lengths of the two
            // prefixes.
            foreach (V.VPropertyDescriptor p in Root.Properties)
            {
                if (p.Name.StartsWith("Brush"))
                    p.VProperty.Expose(p.Name.Substring(5), "Brush");
                else if (p.Name.StartsWith("Behavior"))
                    p.VProperty.Expose(p.Name.Substring(8), "Behavior");
            }
            // Only a method named exactly Reset is exposed, with a null argument.
            foreach (V.VStaticMethod m in Root.Methods)
            {
                if (m.Name == "Reset")
                    m.Expose(null);
            }
        }
        #endregion

        #region Serializing
        protected override void Serialize(Kernel.IO.ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(1);
        }

        protected override void Deserialize(Kernel.IO.IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            // Reading version 1 mirrors the WriteVersion(1) in Serialize, so the stream stays
            // aligned for whatever follows.
            byte version = deserializer.ReadVersion(1);
        }
        #endregion
    }
}
