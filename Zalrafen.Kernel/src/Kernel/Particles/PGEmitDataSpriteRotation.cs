/*
 * Declares a one-element emit value under the SpriteRotation attribute at offset 0 with a default
 * of 0; the display and static names both come from the inherited DN.
 */
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.MetaData;


namespace Zalrafen.Kernel.Particles
{
	[MetaData]
	public class PgEmitDataSpriteRotation : PgEmitDataGeneric
	{

		public override string DisplayName { get { return DN; } }
		public override string StaticName { get { return DN; } }

		public PgEmitDataSpriteRotation(Zalrafen.Kernel.CModel.IGroupProperty groupProperty, PropertyGroupPreset preset)
			: base(groupProperty, preset)
		{
		}

		internal override ParaEmitDataAttr RequiredAttributes
		{
			get { return ParaEmitDataAttr.SpriteRotation; }
		}

		protected override int ElementOffset { get { return 0; } }
		protected override int ElementCount { get { return 1; } }
		protected override float[] Defaults { get { return new float[] { 0 }; } }

	}
}
