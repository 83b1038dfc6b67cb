/*
 * Defines editor property groups that say where a particle attribute's values come from and which
 * attribute receives them. When the B group flag is raised, each source subclass reads its editor
 * properties in Validate. It caches them as a SourceAttr kind plus a SourcePara payload and hands
 * that pair out through SetAttr. Each destination subclass hands out a fixed DestAttr through its
 * own SetAttr. Because source SetAttr methods only return cached fields, Validate must run with
 * the matching flags after properties change, or SetAttr reports stale values.
 */
using System;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;

namespace Zalrafen.Kernel.Particles
{
	#region PgParticleSourceAttr (Childs)

	/// <summary>
	/// Random source; the seed property is limited to 0..31 in steps of 1 and travels to the
	/// consumer in Dir.x of the payload.
	/// </summary>
	[MetaData]
	public class PgParticleSourceAttrRandom : PgParticleSourceAttr {
		#region

		[OrdinaryProperty(BGroup= BGroup.B, Sort = 42, Default = 0, Step = 1, Min = 0, Max = 31)]
		protected VInt32	RandomSeed;

		public override string StaticName { get { return DN; } }
		public override string DisplayName { get { return DN; } }

		#endregion

		/// <summary>
		/// Seed is cached as a float so it fits the float Dir.x slot; whole numbers in 0..31
		/// convert exactly, so 7 becomes 7.0f.
		/// </summary>
		float randomSeed;

		public PgParticleSourceAttrRandom(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset) {}

		public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
		{
			// The cache is refreshed only when group B is flagged, the group the seed property
			// belongs to; other flags keep the previously cached seed.
			if((groups & BGroup.B)!= 0) 
			{
				this.randomSeed = this.RandomSeed.Value;
			}
			// Base validation runs after the cache update, here and in every other source override
			// in this file.
			base.Validate(renderer, device, ref groups);
		}

		internal override void SetAttr(out SourceAttr source, out SourcePara sourcef)
		{
			source = SourceAttr.Random;
			// A fresh payload is built on each call, so only Dir.x carries data and every other
			// field keeps its default value.
			sourcef = new SourcePara();
			sourcef.Dir.x = randomSeed;
		}
	}

	/// <summary>
	/// Time-driven source with no editable properties; SetAttr reports SourceAttr.Time with a
	/// default payload, so no Validate override is needed.
	/// </summary>
	[MetaData]
	public class PgParticleSourceAttrTime : PgParticleSourceAttr {
		#region

		public override string StaticName { get { return DN; } }
		public override string DisplayName { get { return DN; } }

		#endregion

		public PgParticleSourceAttrTime(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset) {}



		internal override void SetAttr(out SourceAttr source, out SourcePara sourcef)
		{
			source = SourceAttr.Time;
			sourcef = new SourcePara();
		}
	}

	/// <summary>
	/// Fixed-value source; the value defaults to 1 with step 0.01 and is passed in Dir.x, the same
	/// slot the random seed uses.
	/// </summary>
	[MetaData]
	public class PgParticleSourceAttrConstant : PgParticleSourceAttr {
		#region

		/// <summary>
		/// The new modifier hides an inherited member named Constant, so Validate below reads this
		/// field and not the inherited one.
		/// </summary>
		[OrdinaryProperty(BGroup = BGroup.B, Sort = 1, Default = 1f, Step = 0.01f)]
		protected	new VSingle				Constant;

		public override string StaticName { get { return DN; } }
		public override string DisplayName { get { return DN; } }

		#endregion

		float constant;

		public PgParticleSourceAttrConstant(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset) {}

		public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
		{
			if((groups & BGroup.B)!= 0) 
			{
				this.constant = this.Constant.Value;
			}
			base.Validate(renderer, device, ref groups);
		}

		internal override void SetAttr(out SourceAttr source, out SourcePara sourcef)
		{
			source = SourceAttr.Constant;
			sourcef = new SourcePara();
			sourcef.Dir.x = constant;
		}
	}

	/// <summary>
	/// Point distribution: the center goes to Pos and the non-negative Size to Size, while Dir is
	/// never written by this class.
	/// </summary>
	[MetaData]
	public class PgParticleSourceAttrPointDist : PgParticleSourceAttr {
		#region

		[OrdinaryProperty(BGroup= BGroup.B, Sort = 11 , Category = "Center", Default = 0f, Step = 0.01f, Min = float.MinValue, Max = float.MaxValue)]
		protected VSingle		CenterX;
		[OrdinaryProperty(BGroup= BGroup.B, Sort = 12 , Category = "Center", Default = 0f, Step = 0.01f, Min = float.MinValue, Max = float.MaxValue)]
		protected VSingle		CenterY;
		[OrdinaryProperty(BGroup= BGroup.B, Sort = 13 , Category = "Center", Default = 0f, Step = 0.01f, Min = float.MinValue, Max = float.MaxValue)]
		protected VSingle		CenterZ;
		[OrdinaryProperty(BGroup= BGroup.B, Sort = 31 , Default = 0f, Step = 0.01f, Min = 0f, Max = float.MaxValue)]
		protected VSingle		Size;

		public override string StaticName { get { return DN; } }
		public override string DisplayName { get { return DN; } }

		#endregion

		/// <summary>
		/// Payload is filled field by field in Validate and returned whole by SetAttr, so fields
		/// not written here keep whatever they held before.
		/// </summary>
		SourcePara sourcePara;

		public PgParticleSourceAttrPointDist(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset) {}

		public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
		{
			// All four values share group B, so any change in that group rewrites the center and
			// size together.
			if((groups & BGroup.B)!= 0) 
			{
				this.sourcePara.Pos.x = this.CenterX.Value;
				this.sourcePara.Pos.y = this.CenterY.Value;
				this.sourcePara.Pos.z = this.CenterZ.Value;
				this.sourcePara.Size = this.Size.Value;
			}
			base.Validate(renderer, device, ref groups);
		}

		/// <summary>
		/// Returns the cached payload without recomputing it, so it reflects only the most recent
		/// Validate that carried group B.
		/// </summary>
		internal override void SetAttr(out SourceAttr source, out SourcePara sourcef)
		{
			source = SourceAttr.PointDist;
			sourcef = sourcePara;
		}
	}

	/// <summary>
	/// Axis distribution through a center point; the axis is entered in degrees as yaw and pitch
	/// and stored as a direction vector in Dir.
	/// </summary>
	[MetaData]
	public class PgParticleSourceAttrAxisDist : PgParticleSourceAttr {
		#region

		[OrdinaryProperty(BGroup= BGroup.B, Sort = 11 , Category = "Center", Default = 0f, Step = 0.01f, Min = float.MinValue, Max = float.MaxValue)]
		protected VSingle		CenterX;
		[OrdinaryProperty(BGroup= BGroup.B, Sort = 12 , Category = "Center", Default = 0f, Step = 0.01f, Min = float.MinValue, Max = float.MaxValue)]
		protected VSingle		CenterY;
		[OrdinaryProperty(BGroup= BGroup.B, Sort = 13 , Category = "Center", Default = 0f, Step = 0.01f, Min = float.MinValue, Max = float.MaxValue)]
		protected VSingle		CenterZ;
		[OrdinaryProperty(BGroup= BGroup.B, Sort = 21 , Category = "Direction", Default = 0f, Step = 0x01, Min = float.MinValue, Max = float.MaxValue)]
		protected VSingle		Yaw;
		[OrdinaryProperty(BGroup= BGroup.B, Sort = 22 , Category = "Direction", Default = 0f, Step = 0x01, Min = float.MinValue, Max = float.MaxValue)]
		protected VSingle		Pitch;
		[OrdinaryProperty(BGroup= BGroup.B, Sort = 31 , Default = 0f, Step = 0.01f, Min = 0f, Max = float.MaxValue)]
		protected VSingle		Size;

		public override string StaticName { get { return DN; } }
		public override string DisplayName { get { return DN; } }

		#endregion

		SourcePara sourcePara;

		public PgParticleSourceAttrAxisDist(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset) {}

		public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
		{
			if((groups & BGroup.B)!= 0) 
			{
				// Degrees to radians: multiplying by 2π and dividing by 360 equals multiplying by
				// π/180, so 90 becomes about 1.5708.
				float x= this.Yaw.Value * (float)Math.PI * 2.0f / 360.0f;
				float y= this.Pitch.Value * (float)Math.PI * 2.0f / 360.0f;
				// Roll is passed as zero; it would not change the third matrix row read below.
				SlimDX.Matrix m = SlimDX.Matrix.RotationYawPitchRoll(x, y, 0.0f);
				this.sourcePara.Pos.x = this.CenterX.Value;
				this.sourcePara.Pos.y = this.CenterY.Value;
				this.sourcePara.Pos.z = this.CenterZ.Value;
				// The third row of the rotation is the rotated +Z axis, (sin yaw·cos pitch, −sin
				// pitch, cos yaw·cos pitch), a unit vector: yaw 0 and pitch 0 give (0,0,1), yaw 90
				// gives about (1,0,0), and pitch 90 gives about (0,−1,0).
				this.sourcePara.Dir.x = m.M31;
				this.sourcePara.Dir.y = m.M32;
				this.sourcePara.Dir.z = m.M33;
				this.sourcePara.Size = this.Size.Value;
			}
			base.Validate(renderer, device, ref groups);
		}

		internal override void SetAttr(out SourceAttr source, out SourcePara sourcef)
		{
			source = SourceAttr.AxisDist;
			sourcef = sourcePara;
		}
	}

	/// <summary>
	/// Plane distribution through a center point; its normal comes from yaw and pitch exactly as
	/// the axis in the axis group does, and a separate mode chooses between a one-sided and a
	/// mirrored kind.
	/// </summary>
	[MetaData]
	public class PgParticleSourceAttrPlaneDist : PgParticleSourceAttr {
		#region

		[OrdinaryProperty(BGroup= BGroup.B	, Sort = 11	, Category = "Center", Default = 0f, Step = 0.01f, Min = float.MinValue, Max = float.MaxValue)]
		protected VSingle		CenterX;
		[OrdinaryProperty(BGroup= BGroup.B	, Sort = 12	, Category = "Center", Default = 0f, Step = 0.01f, Min = float.MinValue, Max = float.MaxValue)]
		protected VSingle		CenterY;
		[OrdinaryProperty(BGroup= BGroup.B	, Sort = 13	, Category = "Center", Default = 0f, Step = 0.01f, Min = float.MinValue, Max = float.MaxValue)]
		protected VSingle		CenterZ;
		[OrdinaryProperty(BGroup= BGroup.B	, Sort = 21	, Category = "Direction", Default = 0f, Step = 0x01, Min = float.MinValue, Max = float.MaxValue)]
		protected VSingle		Yaw;
		[OrdinaryProperty(BGroup= BGroup.B	, Sort = 22	, Category = "Direction", Default = 0f, Step = 0x01, Min = float.MinValue, Max = float.MaxValue)]
		protected VSingle		Pitch;
		[OrdinaryProperty(BGroup= BGroup.B	, Sort = 31	, Default = 0f, Step = 0.01f, Min = 0f, Max = float.MaxValue)]
		protected VSingle		Size;

		/// <summary>
		/// These numeric values are what Validate compares the stored integer against.
		/// </summary>
		protected enum ModeEnum
		{
			OneSided = 0,
			Mirrored = 1,
		}

		/// <summary>
		/// Stored as an integer but shown through ModeEnum; it sits in group A, so changing it runs
		/// only the A branch of Validate and leaves the B geometry untouched.
		/// </summary>
		[OrdinaryProperty(BGroup= BGroup.A, PropertyType = typeof(ModeEnum), Default = ModeEnum.OneSided)]
		protected VInt32 Mode;

		public override string StaticName { get { return DN; } }
		public override string DisplayName { get { return DN; } }

		#endregion

		SourcePara sourcePara;
		/// <summary>
		/// Unlike the other source groups, the kind varies with the mode, so it is cached beside
		/// the payload and returned by SetAttr.
		/// </summary>
		SourceAttr sourceAttr;

		public PgParticleSourceAttrPlaneDist(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset) {}

		public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
		{
			if((groups & BGroup.A)!= 0) 
			{
				// Only 0 counts as one-sided; any other stored integer, not just 1, selects the
				// mirrored kind.
				this.sourceAttr = (this.Mode.Value == (int)ModeEnum.OneSided ? SourceAttr.PlaneOneSidedDist : SourceAttr.PlaneMirroredDist);
			}

			if((groups & BGroup.B)!= 0) 
			{
				// Same degree-to-radian conversion and rotation as the axis group, so equal yaw
				// and pitch give the same direction vector in both.
				float x= this.Yaw.Value * (float)Math.PI * 2.0f / 360.0f;
				float y= this.Pitch.Value * (float)Math.PI * 2.0f / 360.0f;
				SlimDX.Matrix m = SlimDX.Matrix.RotationYawPitchRoll(x, y, 0.0f);
				this.sourcePara.Pos.x = this.CenterX.Value;
				this.sourcePara.Pos.y = this.CenterY.Value;
				this.sourcePara.Pos.z = this.CenterZ.Value;
				this.sourcePara.Dir.x = m.M31;
				this.sourcePara.Dir.y = m.M32;
				this.sourcePara.Dir.z = m.M33;
				this.sourcePara.Size = this.Size.Value;
			}
			base.Validate(renderer, device, ref groups);
		}

		internal override void SetAttr(out SourceAttr source, out SourcePara sourcef)
		{
			// Both returned values come from the cache, so the mode and the geometry are only as
			// current as the last Validate that flagged groups A and B respectively.
			source = sourceAttr;
			sourcef = sourcePara;
		}
	}


	#endregion
	#region PgParticleDestAttr

	/// <summary>
	/// Base for groups naming the particle attribute that receives the source values; the
	/// subclasses here add no properties and differ only in the DestAttr they report.
	/// </summary>
	[MetaData]
	public abstract class PgParticleDestAttr : PropertyGroup
	{
		#region Archive

		/// <summary>
		/// Version 0 is written after the base data, and Deserialize reads it back at the same
		/// position, so both methods must change together if fields are added.
		/// </summary>
		protected override void Serialize(IO.ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(0x00);
		}

		protected override void Deserialize(IO.IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(0x00);
		}

		#endregion
	
		/// <summary>
		/// Subclasses report one fixed DestAttr and read no cached state, so no Validate pass is
		/// needed before calling it.
		/// </summary>
		internal abstract void SetAttr(out DestAttr dest);

		public PgParticleDestAttr(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset) { }

		/// <summary>
		/// When group A is flagged, this adds the pg flag, and because groups is passed by ref the
		/// caller sees the extra bit; base.Validate is not called here.
		/// </summary>
		public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
		{
			if((groups & BGroup.A)!= 0) 
			{
				groups |= BGroup.pg;
			}
		}
	}

	/// <summary>
	/// Targets the colour attribute; the sibling classes below follow the same pattern for alpha,
	/// colour with alpha, amount, size, sprite rotation, animation, object id and four auxiliary
	/// slots.
	/// </summary>
	[MetaData]
	public class PgParticleDestAttrColor : PgParticleDestAttr {
		#region
		public override string StaticName { get { return DN; } }
		public override string DisplayName { get { return DN; } }
		#endregion

		public PgParticleDestAttrColor(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset) { }

		internal override void SetAttr(out DestAttr dest)
		{
			dest = DestAttr.Color;
		}
	}

	[MetaData]
	public class PgParticleDestAttrAlpha : PgParticleDestAttr {
		#region
		public override string StaticName { get { return DN; } }
		public override string DisplayName { get { return DN; } }
		#endregion

		public PgParticleDestAttrAlpha(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset) { }
		internal override void SetAttr(out DestAttr dest)
		{
			dest = DestAttr.Alpha;
		}
	}

	/// <summary>
	/// Reports the combined colour-and-alpha target as a single DestAttr rather than pairing the
	/// two separate colour and alpha groups.
	/// </summary>
	[MetaData]
	public class PgParticleDestAttrColorAlpha : PgParticleDestAttr {
		#region
		public override string StaticName { get { return DN; } }
		public override string DisplayName { get { return DN; } }
		#endregion

		public PgParticleDestAttrColorAlpha(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset) { }
		internal override void SetAttr(out DestAttr dest)
		{
			dest = DestAttr.ColorAlpha;
		}
	}

	[MetaData]
	public class PgParticleDestAttrAmount : PgParticleDestAttr {
		#region
		public override string StaticName { get { return DN; } }
		public override string DisplayName { get { return DN; } }
		#endregion

		public PgParticleDestAttrAmount(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset) { }
		internal override void SetAttr(out DestAttr dest)
		{
			dest = DestAttr.Amount;
		}
	}

	[MetaData]
	public class PgParticleDestAttrSize : PgParticleDestAttr {
		#region
		public override string StaticName { get { return DN; } }
		public override string DisplayName { get { return DN; } }
		#endregion

		public PgParticleDestAttrSize(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset) { }
		internal override void SetAttr(out DestAttr dest)
		{
			dest = DestAttr.Size;
		}
	}

	/// <summary>
	/// Reports the sprite rotation target; like its siblings it has no properties, so Serialize and
	/// Deserialize write and read only the base data and version 0.
	/// </summary>
	[MetaData]
	public class PgParticleDestAttrSpriteRotation : PgParticleDestAttr {
		#region
		public override string StaticName { get { return DN; } }
		public override string DisplayName { get { return DN; } }
		#endregion

		public PgParticleDestAttrSpriteRotation(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset) { }
		internal override void SetAttr(out DestAttr dest)
		{
			dest = DestAttr.SpriteRotation;
		}
	}

	[MetaData]
	public class PgParticleDestAttrAnimation : PgParticleDestAttr {
		#region
		public override string StaticName { get { return DN; } }
		public override string DisplayName { get { return DN; } }
		#endregion

		public PgParticleDestAttrAnimation(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset) { }
		internal override void SetAttr(out DestAttr dest)
		{
			dest = DestAttr.Animation;
		}
	}

	[MetaData]
	public class PgParticleDestAttrObjectId : PgParticleDestAttr {
		#region
		public override string StaticName { get { return DN; } }
		public override string DisplayName { get { return DN; } }
		#endregion

		public PgParticleDestAttrObjectId(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset) { }
		internal override void SetAttr(out DestAttr dest)
		{
			dest = DestAttr.ObjectId;
		}
	}

	/// <summary>
	/// The four auxiliary groups Aux0 to Aux3 are identical except for the slot each one reports.
	/// </summary>
	[MetaData]
	public class PgParticleDestAttrAux0 : PgParticleDestAttr {
		#region
		public override string StaticName { get { return DN; } }
		public override string DisplayName { get { return DN; } }
		#endregion

		public PgParticleDestAttrAux0(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset) { }
		internal override void SetAttr(out DestAttr dest)
		{
			dest = DestAttr.Aux0;
		}
	}

	[MetaData]
	public class PgParticleDestAttrAux1 : PgParticleDestAttr {
		#region
		public override string StaticName { get { return DN; } }
		public override string DisplayName { get { return DN; } }
		#endregion

		public PgParticleDestAttrAux1(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset) { }
		internal override void SetAttr(out DestAttr dest)
		{
			dest = DestAttr.Aux1;
		}
	}

	[MetaData]
	public class PgParticleDestAttrAux2 : PgParticleDestAttr {
		#region
		public override string StaticName { get { return DN; } }
		public override string DisplayName { get { return DN; } }
		#endregion

		public PgParticleDestAttrAux2(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset) { }
		internal override void SetAttr(out DestAttr dest)
		{
			dest = DestAttr.Aux2;
		}
	}

	/// <summary>
	/// Last auxiliary slot; adding another destination means a new subclass that overrides SetAttr
	/// with its own DestAttr value, following this pattern.
	/// </summary>
	[MetaData]
	public class PgParticleDestAttrAux3 : PgParticleDestAttr {
		#region
		public override string StaticName { get { return DN; } }
		public override string DisplayName { get { return DN; } }
		#endregion

		public PgParticleDestAttrAux3(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset) { }
		internal override void SetAttr(out DestAttr dest)
		{
			dest = DestAttr.Aux3;
		}
	}
	#endregion

}
