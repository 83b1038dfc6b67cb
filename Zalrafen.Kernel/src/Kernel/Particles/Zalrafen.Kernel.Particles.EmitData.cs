/*
 * Abstract base for emit-data providers that hold an edited array of T and a BeyondArrayEnum
 * setting. Validate runs the base validation first. Only when group B is flagged does it copy both
 * edited values into plain fields.
 */
using static System.Math;


namespace Zalrafen.Kernel.Particles
{
	using SINGLE = System.Single;
	
	[Zalrafen.Kernel.MetaData]
	public abstract class PgEmitDataArray<T> : PgEmitDataProvider
	{
		[Zalrafen.Kernel.CModel.OrdinaryProperty(BGroup = Zalrafen.Kernel.CModel.BGroup.B, Sort = 1, PropertyType = typeof(BeyondArrayEnum), Default = BeyondArrayEnum.Default)]
		protected Zalrafen.Kernel.CModel.VInt32	BeyondArray;

		protected BeyondArrayEnum	beyondArray;
		
		[Zalrafen.Kernel.CModel.OrdinaryProperty(BGroup = Zalrafen.Kernel.CModel.BGroup.B)]
		protected Zalrafen.Kernel.CModel.VArray<T>	Data;
		protected T[]	data;


		public PgEmitDataArray(Zalrafen.Kernel.CModel.IGroupProperty groupProperty, Zalrafen.Kernel.CModel.PropertyGroupPreset preset) :
		base(groupProperty, preset) 
		{
			
		}
		
		public override void Validate(Zalrafen.Kernel.Gfx.VRenderer renderer, Zalrafen.Kernel.Gfx.VDevice device, ref Zalrafen.Kernel.CModel.BGroup groups)
		{
			base.Validate(renderer, device, ref groups);
			if (groups.HasFlag(Zalrafen.Kernel.CModel.BGroup.B))
			{
				// The cached copies are refreshed only here, so they keep their old values until
				// group B is flagged again. dataChange is set to mark them as new.
				data = Data.Value;
				beyondArray = (BeyondArrayEnum)BeyondArray.Value;
				dataChange = true;
			}
		}
	}
}
