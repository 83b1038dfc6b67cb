/*
 * Two particle destination-attribute property groups choose which DestAttr a particle write
 * targets, based on an enum-valued Axis property. Validate turns the Axis value into a cached
 * DestAttr whenever group A is flagged, and for size it also sets a display name. SetAttr hands
 * out that cached value, so it reflects the most recent Validate. Both classes add the pg flag to
 * groups before passing on to base.Validate.
 */
using Zalrafen.Kernel.CModel;

namespace Zalrafen.Kernel.Particles
{
	[MetaData]
	public class PgParticleDestAttrSizeXYZ : PgParticleDestAttr
	{
		[OrdinaryProperty(BGroup = BGroup.A, Sort = 1, PropertyType = typeof(AxisEnum), Default = AxisEnum.Uniform)]
		protected VInt32 Axis;
		/// <summary>
		/// XYZ maps to the combined DestAttr.Size rather than one axis, and Uniform is the property
		/// default.
		/// </summary>
		enum AxisEnum { X, Y, Z, [DisplayName("RGB->XYZ")] XYZ, Uniform }

		public override string StaticName => DN;
		public override string DisplayName => displayName;

		/// <summary>
		/// Starts as the name from the type's metadata and is replaced by a size-specific name once
		/// Validate runs with group A flagged.
		/// </summary>
		string displayName = PropertyGroup.GetDisplayName(typeof(PgParticleDestAttrSizeXYZ));
		/// <summary>
		/// Starts as Uniform to match the Axis default, so SetAttr called before any Validate
		/// yields Uniform.
		/// </summary>
		DestAttr axis = DestAttr.Uniform;

		public PgParticleDestAttrSizeXYZ(IGroupProperty groupProperty, PropertyGroupPreset preset)
			: base(groupProperty, preset)
		{ }

		public override void Validate(Gfx.VRenderer renderer, Gfx.VDevice device, ref BGroup groups)
		{
			if (groups.HasFlag(BGroup.A))
			{
				switch (Axis.Value)
				{
					case (int)AxisEnum.X: axis = DestAttr.SizeX; displayName = "SizeX"; break;
					case (int)AxisEnum.Y: axis = DestAttr.SizeY; displayName = "SizeY"; break;
					case (int)AxisEnum.Z: axis = DestAttr.SizeZ; displayName = "SizeZ"; break;
					case (int)AxisEnum.XYZ: axis = DestAttr.Size; displayName = "SizeXYZ"; break;
					case (int)AxisEnum.Uniform: axis = DestAttr.Uniform; displayName = "SizeUniform"; break;
					// An out-of-range stored value falls back to SizeX, not to the Uniform
					// default; for example, 7 gives SizeX and the name "SizeX".
					default: axis = DestAttr.SizeX; displayName = "SizeX"; break;
				}
				// This means base.Validate receives groups with pg set alongside A.
				groups |= BGroup.pg;
			}
			base.Validate(renderer, device, ref groups);
		}

		internal override void SetAttr(out DestAttr dest)
		{
			dest = axis;
		}
	}
	[MetaData]
	public class PgParticleDestAttrPosition : PgParticleDestAttr
	{
		[OrdinaryProperty(BGroup = BGroup.A, Sort = 1, PropertyType = typeof(AxisEnum), Default = AxisEnum.X)]
		protected VInt32 Axis;
		enum AxisEnum { X, Y, Z }

		public override string StaticName => DN;
		public override string DisplayName => DN;

		/// <summary>
		/// Matches the Axis default X, so SetAttr called before any Validate yields PositionX.
		/// </summary>
		DestAttr axis = DestAttr.PositionX;

		public PgParticleDestAttrPosition(IGroupProperty groupProperty, PropertyGroupPreset preset)
			: base(groupProperty, preset)
		{ }

		public override void Validate(Gfx.VRenderer renderer, Gfx.VDevice device, ref BGroup groups)
		{
			if (groups.HasFlag(BGroup.A))
			{
				switch (Axis.Value)
				{
					case (int)AxisEnum.X: axis = DestAttr.PositionX; break;
					case (int)AxisEnum.Y: axis = DestAttr.PositionY; break;
					case (int)AxisEnum.Z: axis = DestAttr.PositionZ; break;
					// Any value outside 0–2 falls back to PositionX.
					default: axis = DestAttr.PositionX; break;
				}
				groups |= BGroup.pg;
			}
			base.Validate(renderer, device, ref groups);
		}

		internal override void SetAttr(out DestAttr dest)
		{
			dest = axis;
		}
	}
}
