/*
 * Declares a single Pos element whose offset is the chosen axis (X 0, Y 1, Z 2, default Y), with a
 * default of 0. When group A changes, Validate refreshes the cached axis, flags layout and data
 * changes and adds BGroup.pg, because moving the element to another component changes the layout.
 */
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.MetaData;


namespace Zalrafen.Kernel.Particles
{
	[MetaData]
	public class PgEmitDataPosSingle : PgEmitDataGeneric
	{

		[OrdinaryProperty(nameof(PropertyGroups.PgEmitDataPosSingle_P_Axis_D), nameof(PropertyGroups.PgEmitDataPosSingle_P_Axis_S), Default = AxisEnum.Y, BGroup = BGroup.A, PropertyType = typeof(AxisEnum))]
		protected VInt32 Axis;
		private int axis;

		public override string DisplayName { get { return PropertyGroups.PgEmitDataPosSingle_DN_Pos + ((AxisEnum)axis).ToString(); } }
		public override string StaticName { get { return DN; } }

		public override string IconTag
		{
			get
			{
				// This uses the display-name prefix, so IconTag always equals DisplayName.
				return PropertyGroups.PgEmitDataPosSingle_DN_Pos + ((AxisEnum)axis).ToString();
			}
		}

		public PgEmitDataPosSingle(Zalrafen.Kernel.CModel.IGroupProperty groupProperty, PropertyGroupPreset preset)
			: base(groupProperty, preset)
		{ 
		}

		internal override ParaEmitDataAttr RequiredAttributes
		{
			get { return ParaEmitDataAttr.Pos; }
		}

		protected override int ElementOffset { get { return axis; } }
		protected override int ElementCount { get { return 1; } }
		/// <summary>
		/// new float[1] holds a single zero.
		/// </summary>
		protected override float[] Defaults { get { return new float[1]; } }

		public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
		{
			base.Validate(renderer, device, ref groups);

			if (groups.HasFlag(BGroup.A))
			{
				axis = Axis.Value;
				layoutChange = true;
				dataChange = true;
				groups |= BGroup.pg;
			}
		}


		enum AxisEnum
		{
			X,
			Y,
			Z
		}

	}
}
