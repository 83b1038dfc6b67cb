/*
 * A sampler group that adds no settings of its own and takes its values from the inherited
 * sampler. Serialization appends only a version 1 tag after the base data, and deserialization
 * reads that tag back from the same position.
 */
using System.ComponentModel;
using SlimDX.Direct3D9;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Gfx;

namespace Zalrafen.Kernel.Nodes.Material
{
    [MetaData]
	public class PgTextureSamplerFromAbove : PgTextureSampler
	{
		#region Overrides & Properties
         
		public override string StaticName { get { return DN; } }

        public override string DisplayName { get { return "";  } }

        #endregion
        #region Constructors
         
        public PgTextureSamplerFromAbove(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset)
        { }

        #endregion
        #region PropertyGroup Methods
         
        protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Serialize(serializer, context);

            serializer.WriteVersion(1);
        }

         
        protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            
            // Must mirror Serialize, reading the base data first and then the version tag.
            deserializer.ReadVersion(1);
        }
        #endregion
	}
}
