/*
 * Declares a three-element Tangent emit value at offset 0 whose default, 0, 1, 0, is a unit vector
 * along the second component. PgEmitDataPosArc also writes this same attribute.
 */
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.MetaData;


namespace Zalrafen.Kernel.Particles
{
	[MetaData]
	public class PgEmitDataTangent : PgEmitDataGeneric
	{

		public override string DisplayName { get { return DN; } }
		public override string StaticName { get { return DN; } }

		public PgEmitDataTangent(Zalrafen.Kernel.CModel.IGroupProperty groupProperty, PropertyGroupPreset preset)
			: base(groupProperty, preset)
		{ 
		}

		internal override ParaEmitDataAttr RequiredAttributes
		{
			get { return ParaEmitDataAttr.Tangent; }
		}

		protected override int ElementOffset { get { return 0; } }
		protected override int ElementCount { get { return 3; } }
		protected override float[] Defaults { get { return new float[] { 0, 1, 0 }; } }

	}
}
