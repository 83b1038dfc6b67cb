/*
 * Declares a one-element emit value under the Size attribute at offset 0, defaulting to 1.
 * ElementOffset, ElementCount and Defaults are the only settings it overrides from
 * PgEmitDataGeneric.
 */
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.MetaData;


namespace Zalrafen.Kernel.Particles
{
	[MetaData]
	public class PgEmitDataSize : PgEmitDataGeneric
	{

		public override string DisplayName { get { return DN; } }
		public override string StaticName { get { return DN; } }

		public PgEmitDataSize(IGroupProperty groupProperty, PropertyGroupPreset preset)
			: base(groupProperty, preset)
		{ 
		}

		internal override ParaEmitDataAttr RequiredAttributes
		{
			get { return ParaEmitDataAttr.Size; }
		}

		protected override int ElementOffset { get { return 0; } }
		protected override int ElementCount { get { return 1; } }
		protected override float[] Defaults { get { return new float[] { 1 }; } }

	}
}
