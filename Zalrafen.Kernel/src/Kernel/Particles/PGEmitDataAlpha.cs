/*
 * Declares a single-float particle emit value under the Color attribute at element offset 3,
 * defaulting to 1. That is the slot PgEmitDataColorAlphaFloat, with four elements, covers last and
 * PgEmitDataColorFloat, with three, leaves out.
 */
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.MetaData;


namespace Zalrafen.Kernel.Particles
{
	[MetaData]
	public class PgEmitDataAlpha : PgEmitDataGeneric
	{

		public override string DisplayName { get { return DN; } }
		public override string StaticName { get { return DN; } }

		public PgEmitDataAlpha(Zalrafen.Kernel.CModel.IGroupProperty groupProperty, PropertyGroupPreset preset)
			: base(groupProperty, preset)
		{ 
		}

		internal override ParaEmitDataAttr RequiredAttributes
		{
			get { return ParaEmitDataAttr.Color; }
		}

		protected override int ElementOffset { get { return 3; } }
		protected override int ElementCount { get { return 1; } }
		protected override float[] Defaults { get { return new float[] { 1 }; } }

	}
}
