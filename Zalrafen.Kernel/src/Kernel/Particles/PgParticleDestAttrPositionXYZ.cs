/*
 * Lets a particle destination attribute target one position component, or all three from a
 * colour's RGB, in global or local axes. The user's Axis choice is turned into a DestAttr and a
 * display name only inside Validate. SetAttr later hands out that cached DestAttr, so Validate
 * must run after Axis changes for SetAttr to reflect the new choice.
 */
using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using System.ComponentModel;

using CModel = Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;


using SD = SharpDX;

namespace Zalrafen.Kernel.Particles
{
	[MetaData]
	public class PgParticleDestAttrPositionXYZ : PgParticleDestAttr
	{
		private enum AxisEnum
		{
			GlobalX,
			GlobalY,
			GlobalZ,
			[CModel.DisplayName("RGB->GlobalXYZ")] GlobalXYZ,

			[CModel.DisplayName("LocalX (Sideward)")] LocalX,
			[CModel.DisplayName("LocalY (Upward)")] LocalY,
			[CModel.DisplayName("LocalZ (Forward) ")] LocalZ,
			[CModel.DisplayName("RGB->LocalXYZ")] LocalXYZ
		}

		[CModel.OrdinaryProperty(PropertyType = typeof(AxisEnum), BGroup = CModel.BGroup.A, Sort = 1, Default = AxisEnum.GlobalX)]
		protected CModel.VInt32 Axis;

		public override string StaticName { get { return DN; } }
		public override string DisplayName { get { return displayName; } }

		string displayName = CModel.PropertyGroup.GetDisplayName(typeof(PgParticleDestAttrPositionXYZ));
		/// <summary>
		/// Starts at GlobalPositionX, matching the Axis default, so SetAttr returns a usable value
		/// even before the first Validate.
		/// </summary>
		DestAttr axis = DestAttr.GlobalPositionX;

		public PgParticleDestAttrPositionXYZ(CModel.IGroupProperty groupProperty, CModel.PropertyGroupPreset preset) : base(groupProperty, preset) { }

		public override void Validate(VRenderer renderer, VDevice device, ref CModel.BGroup groups)
		{
			// Remapping happens only when group A, the group holding Axis, is flagged; otherwise
			// the cached axis and displayName are kept.
			if (groups.HasFlag(CModel.BGroup.A))
			{
				switch (Axis.Value)
				{
					// Any Axis value outside the enum range falls through to GlobalX.
					default:
					case (int)AxisEnum.GlobalX: axis = DestAttr.GlobalPositionX; displayName = "GlobalPositionX"; break;
					case (int)AxisEnum.GlobalY: axis = DestAttr.GlobalPositionY; displayName = "GlobalPositionY"; break;
					case (int)AxisEnum.GlobalZ: axis = DestAttr.GlobalPositionZ; displayName = "GlobalPositionZ"; break;
					case (int)AxisEnum.GlobalXYZ: axis = DestAttr.GlobalPositionXYZ; displayName = "GlobalPositionXYZ"; break;

					case (int)AxisEnum.LocalX: axis = DestAttr.LocalPositionX; displayName = "LocalPositionX"; break;
					case (int)AxisEnum.LocalY: axis = DestAttr.LocalPositionY; displayName = "LocalPositionY"; break;
					case (int)AxisEnum.LocalZ: axis = DestAttr.LocalPositionZ; displayName = "LocalPositionZ"; break;
					case (int)AxisEnum.LocalXYZ: axis = DestAttr.LocalPositionXYZ; displayName = "LocalPositionXYZ"; break;
				}

				groups |= CModel.BGroup.pg;
			}

			base.Validate(renderer, device, ref groups);
		}

		internal override void SetAttr(out DestAttr dest)
		{
			dest = axis;
		}
	}
}
