/*
 * Places a row of particles along a straight line or on a circular arc, in a plane picked by Axis,
 * writing position, forward and tangent for each. Validate copies the edited properties into
 * private fields and raises layoutChange or dataChange. UpdateParticleData reads only those
 * fields, so new values take effect only after a Validate call whose groups carry the matching
 * flag.
 */
using System;
using System.Linq;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.MetaData;
using Zalrafen.Kernel.Engine;


namespace Zalrafen.Kernel.Particles
{
	[MetaData]
	public class PgEmitDataPosArc : PgEmitDataProvider
	{
		[OrdinaryProperty(nameof(PropertyGroups.PgEmitDataPosArc_P_Axis_D), nameof(PropertyGroups.PgEmitDataPosArc_P_Axis_S), BGroup = BGroup.A, Sort = 11, Group = 1, Default = AxisEnum.XY, PropertyType = typeof(AxisEnum))]
		protected VInt32 Axis;
		private AxisEnum axis;

		[OrdinaryProperty(nameof(PropertyGroups.PgEmitDataPosArc_P_Min_D), nameof(PropertyGroups.PgEmitDataPosArc_P_Min_S), BGroup = BGroup.B, Sort = 21, Group = 2, Default = -1f, Min = float.MinValue, Max = float.MaxValue, Step = 0.1f)]
		protected VSingle Min;
		private float min;

		[OrdinaryProperty(nameof(PropertyGroups.PgEmitDataPosArc_P_Max_D), nameof(PropertyGroups.PgEmitDataPosArc_P_Max_S), BGroup = BGroup.B, Sort = 21, Group = 2, Default = 1f, Min = float.MinValue, Max = float.MaxValue, Step = 0.1f)]
		protected VSingle Max;
		private float max;

		[OrdinaryProperty(nameof(PropertyGroups.PgEmitDataPosArc_P_Curvature_D), nameof(PropertyGroups.PgEmitDataPosArc_P_Curvature_S), BGroup = BGroup.B, Sort = 21, Group = 2, Default = 0f, Min = float.MinValue, Max = float.MaxValue, Step = 0.01f)]
		protected VSingle Curvature;
		private float curvature;

		public override string DisplayName { get { return PropertyGroups.PgEmitDataPosArc_DN_Arc + axis; } }
		public override string StaticName { get { return DN; } }
		public override string IconTag { get { return PropertyGroups.PgEmitDataPosArc_TAG + axis; } }

		public PgEmitDataPosArc(Zalrafen.Kernel.CModel.IGroupProperty groupProperty, PropertyGroupPreset preset)
			: base(groupProperty, preset)
		{
		}

		internal override ParaEmitDataAttr RequiredAttributes
		{
			get { return ParaEmitDataAttr.Pos | ParaEmitDataAttr.Forward | ParaEmitDataAttr.Tangent; }
		}

		public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
		{
			base.Validate(renderer, device, ref groups);

			// Axis changes which components get written, so the layout is flagged along with the
			// data, and BGroup.pg is added.
			if (groups.HasFlag(BGroup.A))
			{
				axis = (AxisEnum)this.Axis.Value;
				layoutChange = true;
				dataChange = true;
				groups |= BGroup.pg;
			}
			if (groups.HasFlag(BGroup.B))
			{
				min = Min.Value;
				max = Max.Value;
				curvature = Curvature.Value;
				dataChange = true;
			}
		}

		internal override void UpdateParticleData(int count, ref EmitDataLayout layout, float[] dest)
		{
			// Map axis characters into value indices
			int i0 = 0, i1 = 0, i2 = 0;
			// i0 is the axis particles spread along, i1 the second axis of the plane and i2 the
			// remaining one. An out-of-range Axis matches no case and leaves all three at 0.
			switch (axis)
			{
				case AxisEnum.XY: i0 = 0; i1 = 1; i2 = 2; break;
				case AxisEnum.XZ: i0 = 0; i1 = 2; i2 = 1; break;
				case AxisEnum.YX: i0 = 1; i1 = 0; i2 = 2; break;
				case AxisEnum.YZ: i0 = 1; i1 = 2; i2 = 0; break;
				case AxisEnum.ZX: i0 = 2; i1 = 0; i2 = 1; break;
				case AxisEnum.ZY: i0 = 2; i1 = 1; i2 = 0; break;
			}

			// Example: min -1, max 1, count 5 gives step 0.5 and values -1, -0.5, 0, 0.5, 1.
			// Math.Max keeps the divisor at least 1, so a count of 1 puts its point at min and a
			// count of 0 writes nothing.
			float step = (max - min) / System.Math.Max(1, count - 1);

			// No curvature, simple lerp
			if (curvature == 0)
			{
				for (int i = 0; i < count; ++i)
				{
					int offset = i * layout.Stride;
					// Neither branch writes position along i2, so dest keeps whatever it held
					// there.
					dest[offset + layout.PosOffset + i0] = min + i * step;
					dest[offset + layout.PosOffset + i1] = 0;
					dest[offset + layout.ForwardOffset + i0] = 0;
					dest[offset + layout.ForwardOffset + i1] = 1;
					dest[offset + layout.ForwardOffset + i2] = 0;
					dest[offset + layout.TangentOffset + i0] = 0;
					dest[offset + layout.TangentOffset + i1] = 0;
					dest[offset + layout.TangentOffset + i2] = 1;
				}
			}
			// Curved surface, make segment/arc
			else
			{
				// f is the radius, 1/curvature; a negative curvature makes f negative and bends
				// the arc the other way.
				float f = 1 / curvature;
				float v = curvature;
				for (int i = 0; i < count; ++i)
				{
					// The angle is t times curvature, so t works as arc length. Points lie on a
					// circle of radius |f| centred at -f on i1 and pass through the origin at t =
					// 0, where forward points along i1 just as in the straight case.
					float a = (float)(min + i * step) * v;
					int o = i * layout.Stride;
					dest[o + layout.PosOffset + i0] = Misc.Sin(a) * f;
					dest[o + layout.PosOffset + i1] = Misc.Cos(a) * f - f;
					// Forward is the unit radius direction at the point.
					dest[o + layout.ForwardOffset + i0] = Misc.Sin(a);
					dest[o + layout.ForwardOffset + i1] = Misc.Cos(a);
					dest[o + layout.ForwardOffset + i2] = 0;
					dest[o + layout.TangentOffset + i0] = 0;
					dest[o + layout.TangentOffset + i1] = 0;
					dest[o + layout.TangentOffset + i2] = 1;
				}
			}

		}

		private enum AxisEnum
		{
			XY,
			XZ,
			YX,
			YZ,
			ZX,
			ZY
		}

	}
}
