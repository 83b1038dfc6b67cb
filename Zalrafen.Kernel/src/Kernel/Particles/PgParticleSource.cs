/*
 * Defines particle-source attribute property groups. Each one picks a single SourceAttr value for
 * color, amount, size or one of four aux slots, either for all channels or for one channel or
 * axis. The user's choice lives in an enum-typed VInt32 property in BGroup.A. When the incoming
 * groups include A, Validate maps that integer to a SourceAttr and a display name, ORs BGroup.pg
 * into groups, and then calls the base Validate. SetAttr later reports the cached SourceAttr
 * together with a SourcePara, so a new choice only reaches SetAttr after a Validate call that
 * includes group A; before that, the field initializer's value is reported.
 */
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.MetaData;
using Zalrafen.Kernel.Particles;

namespace Zalrafen.Kernel.Particles
{
	#region PgParticleSourceAttrColor
	/// <summary>
	/// Maps Channel to full Color or to one of its red, green or blue parts. For example, a Channel
	/// value of 2 casts to Green, which caches SourceAttr.ColorG and shows "ColorG".
	/// </summary>
	[MetaData]
	public class PgParticleSourceAttrColor : PgParticleSourceAttr
	{
		public override string StaticName { get { return DN; } }
		/// <summary>
		/// The display name follows the selected channel, while StaticName always returns DN
		/// unchanged.
		/// </summary>
		public override string DisplayName { get { return displayName; } }

		/// <summary>
		/// Starts as the type's registered display name and is replaced once Validate handles group
		/// A.
		/// </summary>
		string displayName = PropertyGroup.GetDisplayName(typeof (PgParticleSourceAttrColor));

		/// <summary>
		/// Channel stores the integer position of these members, so RGB is 0 through Blue at 3.
		/// Reordering them changes which channel an existing integer value selects.
		/// </summary>
		enum ChannelEnum
		{
			RGB,
			Red,
			Green,
			Blue,
		}

		[OrdinaryProperty(null, BGroup = BGroup.A, Sort = 1, PropertyType = typeof(ChannelEnum), Default = ChannelEnum.RGB)]
		protected VInt32 Channel;

		/// <summary>
		/// Cached result that SetAttr reads; it only changes inside Validate.
		/// </summary>
		SourceAttr channel = SourceAttr.Color;

		public PgParticleSourceAttrColor(IGroupProperty groupProperty, PropertyGroupPreset preset)
			: base(groupProperty, preset)
		{
		}

		public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
		{
			// Channel is re-read only when group A is among the flags passed in, so calls for
			// other groups keep the previous mapping.
			if (groups.HasFlag(BGroup.A))
			{
				switch ((ChannelEnum)Channel.Value)
				{
					case ChannelEnum.RGB:
						channel = SourceAttr.Color;
						displayName = "Color";
						break;
					case ChannelEnum.Red:
						channel = SourceAttr.ColorR;
						displayName = "ColorR";
						break;
					case ChannelEnum.Green:
						channel = SourceAttr.ColorG;
						displayName = "ColorG";
						break;
					case ChannelEnum.Blue:
						channel = SourceAttr.ColorB;
						displayName = "ColorB";
						break;
					// Any integer outside 0 to 3 has no named member after the cast and lands
					// here, falling back to full color.
					default:
						channel = SourceAttr.Color;
						displayName = "Color";
						break;
				}

				// Adds pg to the ref flags before the base call, so the base Validate and the
				// caller both see pg whenever the channel was re-mapped.
				groups = groups | BGroup.pg;
			}

			base.Validate(renderer, device, ref groups);
		}

		/// <summary>
		/// Returns the cached channel and a default-constructed SourcePara, because a color source
		/// needs no extra parameter.
		/// </summary>
		internal override void SetAttr(out SourceAttr source, out SourcePara sourcef)
		{
			source = channel;
			sourcef = new SourcePara();
		}
	}
	#endregion
	#region PgParticleSourceAttrAmount
	/// <summary>
	/// Same scheme as the color group, with a fifth choice for alpha. Here the property default is
	/// Red, which Validate maps to AmountR.
	/// </summary>
	[MetaData]
	public class PgParticleSourceAttrAmount : PgParticleSourceAttr
	{
		public override string StaticName { get { return DN; } }
		public override string DisplayName { get { return displayName; } }

		string displayName = PropertyGroup.GetDisplayName(typeof (PgParticleSourceAttrAmount));

		/// <summary>
		/// Positions run from RGBA at 0 to Alpha at 4, and Channel holds that integer.
		/// </summary>
		enum ChannelEnum
		{
			RGBA,
			Red,
			Green,
			Blue,
			Alpha,
		}

		[OrdinaryProperty(null, BGroup = BGroup.A, Sort = 1, PropertyType = typeof(ChannelEnum), Default = ChannelEnum.Red)]
		protected VInt32 Channel;

		/// <summary>
		/// Reported by SetAttr until a Validate call that includes group A replaces it.
		/// </summary>
		SourceAttr channel = SourceAttr.Amount;

		public PgParticleSourceAttrAmount(IGroupProperty groupProperty, PropertyGroupPreset preset)
			: base(groupProperty, preset)
		{
		}

		public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
		{
			if (groups.HasFlag(BGroup.A))
			{
				switch ((ChannelEnum)Channel.Value)
				{
					case ChannelEnum.RGBA:
						channel = SourceAttr.Amount;
						displayName = "Amount";
						break;
					case ChannelEnum.Red:
						channel = SourceAttr.AmountR;
						displayName = "AmountR";
						break;
					case ChannelEnum.Green:
						channel = SourceAttr.AmountG;
						displayName = "AmountG";
						break;
					case ChannelEnum.Blue:
						channel = SourceAttr.AmountB;
						displayName = "AmountB";
						break;
					case ChannelEnum.Alpha:
						channel = SourceAttr.AmountA;
						displayName = "AmountA";
						break;
					// Values above 4 or below 0 fall back to the combined Amount attribute.
					default:
						channel = SourceAttr.Amount;
						displayName = "Amount";
						break;
				}

				groups = groups | BGroup.pg;
			}

			base.Validate(renderer, device, ref groups);
		}

		/// <summary>
		/// An amount source carries no parameter, so SourcePara stays at its default.
		/// </summary>
		internal override void SetAttr(out SourceAttr source, out SourcePara sourcef)
		{
			source = channel;
			sourcef = new SourcePara();
		}
	}
	#endregion
	#region PgParticleSourceAttrSizeXYZ
	/// <summary>
	/// Uses two property groups. Group B holds a scale factor and group A picks all three axes or a
	/// single one. Only this class fills a SourcePara field.
	/// </summary>
	[MetaData]
	public class PgParticleSourceAttrSizeXYZ : PgParticleSourceAttr
	{
		public override string StaticName { get { return DN; } }
		public override string DisplayName { get { return displayName; } }

		string displayName = PropertyGroup.GetDisplayName(typeof (PgParticleSourceAttrSizeXYZ));

		/// <summary>
		/// Cached copy of Scale taken in Validate. It stays at the float default of zero until a
		/// call that includes group B.
		/// </summary>
		float scale;

		enum AxisEnum
		{
			XYZ,
			X,
			Y,
			Z,
		}

		/// <summary>
		/// The editable factor, defaulting to 1 and stepping by 0.01, which SetAttr forwards in the
		/// parameter.
		/// </summary>
		[OrdinaryProperty(null, BGroup = BGroup.B, Sort = 2, Default = 1f, Step = 0.01f)]
		protected VSingle Scale;

		[OrdinaryProperty(null, BGroup = BGroup.A, Sort = 1, PropertyType = typeof(AxisEnum), Default = AxisEnum.XYZ)]
		protected VInt32 Axis;

		SourceAttr axis = SourceAttr.SizeXYZ;

		public PgParticleSourceAttrSizeXYZ(IGroupProperty groupProperty, PropertyGroupPreset preset)
			: base(groupProperty, preset)
		{
		}

		public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
		{
			// The two groups are checked separately, so a call with only B updates scale without
			// touching the axis mapping, and the reverse.
			if (groups.HasFlag(BGroup.B))
				scale = Scale.Value;

			if (groups.HasFlag(BGroup.A))
			{
				// Switches on the raw integer rather than the enum. Cases 0 to 3 match the
				// AxisEnum order XYZ, X, Y, Z, so the two must stay in step.
				switch (Axis.Value)
				{
					case 0:
						axis = SourceAttr.SizeXYZ;
						displayName = "SizeXYZ";
						break;
					case 1:
						axis = SourceAttr.SizeX;
						displayName = "SizeX";
						break;
					case 2:
						axis = SourceAttr.SizeY;
						displayName = "SizeY";
						break;
					case 3:
						axis = SourceAttr.SizeZ;
						displayName = "SizeZ";
						break;
					default:
						axis = SourceAttr.SizeXYZ;
						displayName = "SizeXYZ";
						break;
				}

				// pg is added only when the axis was re-mapped. A call that changes only the scale
				// does not add it here.
				groups = groups | BGroup.pg;
			}

			base.Validate(renderer, device, ref groups);
		}

		/// <summary>
		/// Sends the cached axis and places the scale in Dir.x, leaving the other SourcePara fields
		/// at their defaults. For example, a Scale of 1.5 yields Dir.x = 1.5.
		/// </summary>
		internal override void SetAttr(out SourceAttr source, out SourcePara sourcef)
		{
			source = axis;
			sourcef = new SourcePara();
			sourcef.Dir.x = scale;
		}
	}
	#endregion
	#region PgParticleSourceAttrAux0
	/// <summary>
	/// Selects aux slot 0 as a whole or one of its four channels. Per-channel display names are DN
	/// followed by a suffix from PropertyGroups, so Red shows DN + PgParticleSourceAttrAux_R.
	/// </summary>
	[MetaData]
	public class PgParticleSourceAttrAux0 : PgParticleSourceAttr
	{
		public override string StaticName { get { return DN; } }
		public override string DisplayName { get { return displayName; } }

		string displayName = PropertyGroup.GetDisplayName(typeof (PgParticleSourceAttrAux0));

		enum ChannelEnum
		{
			RGBA,
			Red,
			Green,
			Blue,
			Alpha,
		}

		[OrdinaryProperty(null, BGroup = BGroup.A, Sort = 1, PropertyType = typeof(ChannelEnum), Default = ChannelEnum.RGBA)]
		protected VInt32 Channel;

		SourceAttr channel = SourceAttr.Aux0;

		public PgParticleSourceAttrAux0(IGroupProperty groupProperty, PropertyGroupPreset preset)
			: base(groupProperty, preset)
		{
		}

		public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
		{
			if (groups.HasFlag(BGroup.A))
			{
				switch ((ChannelEnum)Channel.Value)
				{
					// The whole-slot choice shows the plain DN, matching StaticName.
					case ChannelEnum.RGBA:
						channel = SourceAttr.Aux0;
						displayName = DN;
						break;
					case ChannelEnum.Red:
						channel = SourceAttr.Aux0_R;
						displayName = DN + PropertyGroups.PgParticleSourceAttrAux_R;
						break;
					case ChannelEnum.Green:
						channel = SourceAttr.Aux0_G;
						displayName = DN + PropertyGroups.PgParticleSourceAttrAux_G;
						break;
					case ChannelEnum.Blue:
						channel = SourceAttr.Aux0_B;
						displayName = DN + PropertyGroups.PgParticleSourceAttrAux_B;
						break;
					case ChannelEnum.Alpha:
						channel = SourceAttr.Aux0_A;
						displayName = DN + PropertyGroups.PgParticleSourceAttrAux_A;
						break;
					// Out-of-range values select the whole slot, as RGBA does.
					default:
						channel = SourceAttr.Aux0;
						displayName = DN;
						break;
				}

				groups = groups | BGroup.pg;
			}

			base.Validate(renderer, device, ref groups);
		}

		/// <summary>
		/// Aux sources carry no parameter, so only the cached channel matters.
		/// </summary>
		internal override void SetAttr(out SourceAttr source, out SourcePara sourcef)
		{
			source = channel;
			sourcef = new SourcePara();
		}
	}
	#endregion
	#region PgParticleSourceAttrAux1
	/// <summary>
	/// Same mapping as the aux 0 group, applied to slot 1 with the same name suffixes.
	/// </summary>
	[MetaData]
	public class PgParticleSourceAttrAux1 : PgParticleSourceAttr
	{
		public override string StaticName { get { return DN; } }
		public override string DisplayName { get { return displayName; } }

		string displayName = PropertyGroup.GetDisplayName(typeof (PgParticleSourceAttrAux1));

		enum ChannelEnum
		{
			RGBA,
			Red,
			Green,
			Blue,
			Alpha,
		}

		[OrdinaryProperty(null, BGroup = BGroup.A, Sort = 1, PropertyType = typeof(ChannelEnum), Default = ChannelEnum.RGBA)]
		protected VInt32 Channel;

		SourceAttr channel = SourceAttr.Aux1;

		public PgParticleSourceAttrAux1(IGroupProperty groupProperty, PropertyGroupPreset preset)
			: base(groupProperty, preset)
		{
		}

		public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
		{
			if (groups.HasFlag(BGroup.A))
			{
				switch ((ChannelEnum)Channel.Value)
				{
					case ChannelEnum.RGBA:
						channel = SourceAttr.Aux1;
						displayName = DN;
						break;
					case ChannelEnum.Red:
						channel = SourceAttr.Aux1_R;
						displayName = DN + PropertyGroups.PgParticleSourceAttrAux_R;
						break;
					case ChannelEnum.Green:
						channel = SourceAttr.Aux1_G;
						displayName = DN + PropertyGroups.PgParticleSourceAttrAux_G;
						break;
					case ChannelEnum.Blue:
						channel = SourceAttr.Aux1_B;
						displayName = DN + PropertyGroups.PgParticleSourceAttrAux_B;
						break;
					case ChannelEnum.Alpha:
						channel = SourceAttr.Aux1_A;
						displayName = DN + PropertyGroups.PgParticleSourceAttrAux_A;
						break;
					// Any integer outside 0 to 4 selects the whole Aux1 slot.
					default:
						channel = SourceAttr.Aux1;
						displayName = DN;
						break;
				}

				groups = groups | BGroup.pg;
			}

			base.Validate(renderer, device, ref groups);
		}

		internal override void SetAttr(out SourceAttr source, out SourcePara sourcef)
		{
			source = channel;
			sourcef = new SourcePara();
		}
	}
	#endregion
	#region PgParticleSourceAttrAux2
	/// <summary>
	/// Same mapping as the aux 0 group, applied to slot 2.
	/// </summary>
	[MetaData]
	public class PgParticleSourceAttrAux2 : PgParticleSourceAttr
	{
		public override string StaticName { get { return DN; } }
		public override string DisplayName { get { return displayName; } }

		string displayName = PropertyGroup.GetDisplayName(typeof (PgParticleSourceAttrAux2));

		enum ChannelEnum
		{
			RGBA,
			Red,
			Green,
			Blue,
			Alpha,
		}

		[OrdinaryProperty(null, BGroup = BGroup.A, Sort = 1, PropertyType = typeof(ChannelEnum), Default = ChannelEnum.RGBA)]
		protected VInt32 Channel;

		SourceAttr channel = SourceAttr.Aux2;

		public PgParticleSourceAttrAux2(IGroupProperty groupProperty, PropertyGroupPreset preset)
			: base(groupProperty, preset)
		{
		}

		public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
		{
			if (groups.HasFlag(BGroup.A))
			{
				switch ((ChannelEnum)Channel.Value)
				{
					case ChannelEnum.RGBA:
						channel = SourceAttr.Aux2;
						displayName = DN;
						break;
					case ChannelEnum.Red:
						channel = SourceAttr.Aux2_R;
						displayName = DN + PropertyGroups.PgParticleSourceAttrAux_R;
						break;
					case ChannelEnum.Green:
						channel = SourceAttr.Aux2_G;
						displayName = DN + PropertyGroups.PgParticleSourceAttrAux_G;
						break;
					case ChannelEnum.Blue:
						channel = SourceAttr.Aux2_B;
						displayName = DN + PropertyGroups.PgParticleSourceAttrAux_B;
						break;
					case ChannelEnum.Alpha:
						channel = SourceAttr.Aux2_A;
						displayName = DN + PropertyGroups.PgParticleSourceAttrAux_A;
						break;
					// Any integer outside 0 to 4 selects the whole Aux2 slot.
					default:
						channel = SourceAttr.Aux2;
						displayName = DN;
						break;
				}

				groups = groups | BGroup.pg;
			}

			base.Validate(renderer, device, ref groups);
		}

		internal override void SetAttr(out SourceAttr source, out SourcePara sourcef)
		{
			source = channel;
			sourcef = new SourcePara();
		}
	}
	#endregion
	#region PgParticleSourceAttrAux3
	/// <summary>
	/// Same mapping as the aux 0 group, applied to slot 3, the last of the four aux groups here.
	/// </summary>
	[MetaData]
	public class PgParticleSourceAttrAux3 : PgParticleSourceAttr
	{
		public override string StaticName { get { return DN; } }
		public override string DisplayName { get { return displayName; } }

		string displayName = PropertyGroup.GetDisplayName(typeof (PgParticleSourceAttrAux3));

		enum ChannelEnum
		{
			RGBA,
			Red,
			Green,
			Blue,
			Alpha,
		}

		[OrdinaryProperty(null, BGroup = BGroup.A, Sort = 1, PropertyType = typeof(ChannelEnum), Default = ChannelEnum.RGBA)]
		protected VInt32 Channel;

		SourceAttr channel = SourceAttr.Aux3;

		public PgParticleSourceAttrAux3(IGroupProperty groupProperty, PropertyGroupPreset preset)
			: base(groupProperty, preset)
		{
		}

		public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
		{
			if (groups.HasFlag(BGroup.A))
			{
				switch ((ChannelEnum)Channel.Value)
				{
					case ChannelEnum.RGBA:
						channel = SourceAttr.Aux3;
						displayName = DN;
						break;
					case ChannelEnum.Red:
						channel = SourceAttr.Aux3_R;
						displayName = DN + PropertyGroups.PgParticleSourceAttrAux_R;
						break;
					case ChannelEnum.Green:
						channel = SourceAttr.Aux3_G;
						displayName = DN + PropertyGroups.PgParticleSourceAttrAux_G;
						break;
					case ChannelEnum.Blue:
						channel = SourceAttr.Aux3_B;
						displayName = DN + PropertyGroups.PgParticleSourceAttrAux_B;
						break;
					case ChannelEnum.Alpha:
						channel = SourceAttr.Aux3_A;
						displayName = DN + PropertyGroups.PgParticleSourceAttrAux_A;
						break;
					// Any integer outside 0 to 4 selects the whole Aux3 slot.
					default:
						channel = SourceAttr.Aux3;
						displayName = DN;
						break;
				}

				groups = groups | BGroup.pg;
			}

			base.Validate(renderer, device, ref groups);
		}

		/// <summary>
		/// Returns the Aux3 channel chosen at the last Validate call that included group A, or Aux3
		/// itself before any such call.
		/// </summary>
		internal override void SetAttr(out SourceAttr source, out SourcePara sourcef)
		{
			source = channel;
			sourcef = new SourcePara();
		}
	}
	#endregion
}
