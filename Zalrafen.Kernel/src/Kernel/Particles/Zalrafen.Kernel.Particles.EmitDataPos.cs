/*
 * Emit-data provider for the kPE_Pos attribute. It gives the generic base three elements from
 * offset 0 and a default of (0,0,0).
 */
using static System.Math;


namespace Zalrafen.Kernel.Particles
{
	using SINGLE = System.Single;
	
	[Zalrafen.Kernel.MetaData]
	public unsafe class PgEmitDataPos : PgEmitDataGeneric
	{
		public override string DisplayName { get { return DN; } }
		public override string StaticName { get { return DN; } }

		public PgEmitDataPos(Zalrafen.Kernel.CModel.IGroupProperty groupProperty, Zalrafen.Kernel.CModel.PropertyGroupPreset preset) :
		base(groupProperty, preset) 
		{
		}
		
		
		internal override ParaEmitDataAttr RequiredAttributes { get { return ParaEmitDataAttr.kPE_Pos; } }
		
		protected override int ElementOffset { get { return 0; } }
		protected override int ElementCount { get { return 3; } }
		
		/// <summary>
		/// The zero vector is the default here, unlike the rotation and speed providers, which both
		/// default to (0,0,1).
		/// </summary>
		protected override float[] Defaults { get { return new float[]{ 0,0,0 }; } }
		
	}
	

}
