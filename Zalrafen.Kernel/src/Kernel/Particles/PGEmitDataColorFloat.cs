/*
 * Declares a three-element Color emit value at offset 0, defaulting to 1, 1, 1. It stops short of
 * offset 3, the slot PgEmitDataAlpha fills; all other behaviour comes from PgEmitDataGeneric.
 */
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.MetaData;


namespace Zalrafen.Kernel.Particles
{
	[MetaData]
	public class PgEmitDataColorFloat : PgEmitDataGeneric
	{

		public override string DisplayName { get { return DN; } }
		public override string StaticName { get { return DN; } }

		public PgEmitDataColorFloat(Zalrafen.Kernel.CModel.IGroupProperty groupProperty, PropertyGroupPreset preset)
			: base(groupProperty, preset)
		{ 
		}

		internal override ParaEmitDataAttr RequiredAttributes
		{
			get { return ParaEmitDataAttr.Color; }
		}

		protected override int ElementOffset { get { return 0; } }
		protected override int ElementCount { get { return 3; } }
		protected override float[] Defaults { get { return new float[] { 1, 1, 1 }; } }

	}
}
