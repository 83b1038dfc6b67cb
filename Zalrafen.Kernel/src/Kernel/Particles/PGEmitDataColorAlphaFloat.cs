/*
 * Declares a four-element Color emit value at offset 0, with every element defaulting to 1. It
 * covers the slots that PgEmitDataColorFloat (three elements) and PgEmitDataAlpha (offset 3) split
 * between them.
 */
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.MetaData;


namespace Zalrafen.Kernel.Particles
{
	[MetaData]
	public class PgEmitDataColorAlphaFloat : PgEmitDataGeneric
	{

		public override string DisplayName { get { return DN; } }
		public override string StaticName { get { return DN; } }

		public PgEmitDataColorAlphaFloat(Zalrafen.Kernel.CModel.IGroupProperty groupProperty, PropertyGroupPreset preset)
			: base(groupProperty, preset)
		{ 
		}

		internal override ParaEmitDataAttr RequiredAttributes
		{
			get { return ParaEmitDataAttr.Color; }
		}

		protected override int ElementOffset { get { return 0; } }
		protected override int ElementCount { get { return 4; } }
		protected override float[] Defaults { get { return new float[] { 1,1,1,1 }; } }

	}
}
