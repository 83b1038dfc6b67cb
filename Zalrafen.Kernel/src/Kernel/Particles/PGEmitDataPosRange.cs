/*
 * Spreads particles evenly from Min to Max along one chosen axis, writing only that component for
 * each particle. Validate copies Axis (group A, which also flags the layout and adds BGroup.pg)
 * and Min/Max (group B, data only) into the fields that UpdateParticleData reads.
 */
using System;
using System.Linq;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.MetaData;


namespace Zalrafen.Kernel.Particles
{
	[MetaData]
	public class PgEmitDataPosRange : PgEmitDataProvider
	{

		[OrdinaryProperty(nameof(PropertyGroups.PgEmitDataPosRange_P_Axis_D), nameof(PropertyGroups.PgEmitDataPosRange_P_Axis_SG1), BGroup = BGroup.A, Sort = 11, Group = 1, Default = AxisEnum.X, PropertyType = typeof(AxisEnum))]
		protected VInt32 Axis;
		/// <summary>
		/// Kept as an int, 0 for X, 1 for Y and 2 for Z, and used directly as the component index.
		/// </summary>
		private int axis;

		[OrdinaryProperty(nameof(PropertyGroups.PgEmitDataPosRange_P_Min_D), nameof(PropertyGroups.PgEmitDataPosRange_P_Min_SG), BGroup = BGroup.B, Sort = 21, Group = 2, Default = -1f, Min = float.MinValue, Max = float.MaxValue, Step = 0.1f)]
		protected VSingle Min;
		private float min;

		[OrdinaryProperty(nameof(PropertyGroups.PgEmitDataPosRange_P_Max_D), nameof(PropertyGroups.PgEmitDataPosRange_P_Max_SG), BGroup = BGroup.B, Sort = 21, Group = 2, Default = 1f, Min = float.MinValue, Max = float.MaxValue, Step = 0.1f)]
		protected VSingle Max;
		private float max;

		public override string DisplayName { get { return PropertyGroups.PgEmitDataPosRange_DN_Range + ((AxisEnum)axis).ToString(); } }
		public override string StaticName { get { return DN; } }
		public override string IconTag { get { return PropertyGroups.PgEmitDataPosRange_TAG + ((AxisEnum)axis).ToString(); } }

		public PgEmitDataPosRange(Zalrafen.Kernel.CModel.IGroupProperty groupProperty, PropertyGroupPreset preset)
			: base(groupProperty, preset)
		{
		}

		internal override ParaEmitDataAttr RequiredAttributes
		{
			get { return ParaEmitDataAttr.Pos; }
		}

		public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
		{
			base.Validate(renderer, device, ref groups);

			if (groups.HasFlag(BGroup.A))
			{
				axis = this.Axis.Value;
				layoutChange = true;
				dataChange = true;
				groups |= BGroup.pg;
			}
			if (groups.HasFlag(BGroup.B))
			{
				min = Min.Value;
				max = Max.Value;
				dataChange = true;
			}
		}

		internal override void UpdateParticleData(int count, ref EmitDataLayout layout, float[] dest)
		{
			int offset = axis;

			// Example: min -1, max 1, count 3 gives step 1 and values -1, 0, 1. Math.Max keeps the
			// divisor at least 1, so a single particle gets min.
			float step = (float)(max - min) / System.Math.Max(1, count - 1);
			for (int i = 0; i < count; ++i)
			{
				// Each particle's record starts at i * Stride, and the value goes at component
				// axis from that start; no other component is touched.
				int index = i * layout.Stride + offset;
				dest[index] = min + i * step;
			}
		}

		private enum AxisEnum
		{
			X,
			Y,
			Z
		}

	}
}
