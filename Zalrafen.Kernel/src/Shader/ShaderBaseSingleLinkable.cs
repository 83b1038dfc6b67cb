
/*
 * An abstract shader base that owns a single output link list, which is exposed through Out and
 * hidden from property browsers. The constructor creates the list, and serialization writes it
 * after the base state behind a version marker of 1. Deserialize reads it back in the same order.
 */
namespace Zalrafen.Shader
{
    [Zalrafen.Kernel.MetaData] 
        
    public abstract class ShaderBaseSingleLinkable : ShaderBase, Kernel.CModel.ISingleLinkable
    {
        protected Kernel.CModel.ILinkList outLL;


        [System.ComponentModel.Browsable(false)]
        public global::Zalrafen.Kernel.CModel.ILinkList Out { get { return outLL; } }


        /// <summary>
        /// Supplies "Out" as the output name when none is given.
        /// </summary>
        public ShaderBaseSingleLinkable(Kernel.CModel.VSite site, string name) :
                this(site, name, "Out")
        { }

        public ShaderBaseSingleLinkable(Kernel.CModel.VSite site, string name, string outputName) :
            base(site, name)
        {
            outLL = LinkLists.CreateLinkList(outputName, -1);
        }

        protected override void Serialize(Kernel.IO.ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Serialize(serializer, context);
            // The write order must match the read order in Deserialize.
            serializer.WriteVersion(1);
            serializer.Write(outLL);
        }
        protected override void Deserialize(Kernel.IO.IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
            // Replaces the list that the constructor created with the stored one.
            this.outLL = (Kernel.CModel.ILinkList)deserializer.ReadObject();
        }
    }

}
