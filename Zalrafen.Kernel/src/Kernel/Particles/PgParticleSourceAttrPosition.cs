/*
 * A particle source-attribute group that picks one position component as the source and carries a
 * scale factor with it. Validate refreshes the cached scale when group B is flagged and the cached
 * SourceAttr when group A is flagged. Only the A branch adds pg before base.Validate. SetAttr
 * hands out the cached axis together with a fresh SourcePara whose Dir.x holds the scale.
 */
using Zalrafen.Kernel.CModel;

namespace Zalrafen.Kernel.Particles
{
	[MetaData]
	public class PgParticleSourceAttrPosition : PgParticleSourceAttr
	{
		[OrdinaryProperty(BGroup = BGroup.B, Sort = 2, Default = 1f, Step = 0.01f)]
		protected VSingle Scale;

		[OrdinaryProperty(BGroup = BGroup.A, Sort = 1, PropertyType = typeof(AxisEnum), Default = AxisEnum.X)]
		protected VInt32 Axis;

		enum AxisEnum { X, Y, Z }

		public override string StaticName => "PositionXYZ";
		public override string DisplayName => "Position" + axis.ToString();

		SourceAttr axis = SourceAttr.PositionX;
		/// <summary>
		/// Stays 0 until Validate runs with group B flagged, even though the Scale property
		/// defaults to 1.
		/// </summary>
		float scale;

		public PgParticleSourceAttrPosition(IGroupProperty groupProperty, PropertyGroupPreset preset)
			: base(groupProperty, preset)
		{ }

		public override void Validate(Gfx.VRenderer renderer, Gfx.VDevice device, ref BGroup groups)
		{
			if (groups.HasFlag(BGroup.B))
			{
				scale = Scale.Value;
			}
			if (groups.HasFlag(BGroup.A))
			{
				switch (Axis.Value)
				{
					case (int)AxisEnum.X: axis = SourceAttr.PositionX; break;
					case (int)AxisEnum.Y: axis = SourceAttr.PositionY; break;
					case (int)AxisEnum.Z: axis = SourceAttr.PositionZ; break;
					default: axis = SourceAttr.PositionX; break;
				}
				groups |= BGroup.pg;
			}
			base.Validate(renderer, device, ref groups);
		}

		internal override void SetAttr(out SourceAttr source, out SourcePara sourcef)
		{
			source = axis;
			// Every other SourcePara field keeps its default value, and only Dir.x carries data.
			sourcef = new();
			sourcef.Dir.x = scale;
		}
	}
}
