/*
 * Emit-data provider for the kPE_Rot attribute. It hands the generic base a layout of three
 * elements starting at offset 0, with (0,0,1) as the default.
 */
using static System.Math;


namespace Zalrafen.Kernel.Particles
{
	using SINGLE = System.Single;
	
	[Zalrafen.Kernel.MetaData]
	public unsafe class PgEmitDataForward : PgEmitDataGeneric
	{
		public override string DisplayName { get { return DN; } }
		public override string StaticName { get { return DN; } }

		public PgEmitDataForward(Zalrafen.Kernel.CModel.IGroupProperty groupProperty, Zalrafen.Kernel.CModel.PropertyGroupPreset preset) :
		base(groupProperty, preset) 
		{
		}
		
		internal override ParaEmitDataAttr RequiredAttributes { get { return ParaEmitDataAttr.kPE_Rot; } }
		protected override int ElementOffset { get { return 0; } }
		protected override int ElementCount { get { return 3; } }
		/// <summary>
		/// Each read builds a new array, so a caller that edits the result does not change later
		/// reads.
		/// </summary>
		protected override float[] Defaults { get { return new float[]{ 0,0,1 }; } }

	}
	
}
