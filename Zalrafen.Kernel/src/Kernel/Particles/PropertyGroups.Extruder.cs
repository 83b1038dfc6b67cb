/*
 * These property groups fill a ParaWriteExtruder parameter block in three parts: a profile for
 * cross-section, bevels, texture scale and materials; a slicer; and a mesh. Each abstract base
 * declares an unsafe Update that writes its part into the block, and each None variant writes
 * disabled or neutral values. The Standard variants copy their editable values into private fields
 * during Validate, clamping some of them, and only when BGroup.B is flagged. Update later reads
 * only those cached fields, so Validate has to run after an edit for Update to reflect it.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Nodes.Material;

namespace Zalrafen.Kernel.Particles
{
	#region Profile
	[MetaData]
	public abstract class PgExtruderProfile : DeferrablePropertyGroup
	{
		public override Boolean Grouped { get { return true; } }

		public PgExtruderProfile(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset){}

		/// <summary>
		/// Writes version 0 after the base data. Deserialize reads version 0 at the same position,
		/// so the two must change together.
		/// </summary>
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(0);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(0);
		}

		/// <summary>
		/// Writes this profile's values into the block that para points to. The caller supplies the
		/// pointer.
		/// </summary>
		internal abstract unsafe void Update(ParaWriteExtruder* para);

		/// <summary>
		/// When B is set, pg is added to the caller's groups. When A is set, it is passed on to
		/// Component.Invalidate. Derived overrides cache their values first and then call this
		/// method, so the escalation still happens.
		/// </summary>
		public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
		{
			if (groups.HasFlag(BGroup.B))
				groups |= BGroup.pg;
			if (groups.HasFlag(BGroup.A))
				Component.Invalidate(BGroup.A);
		}
	}

	[MetaData]
	public class PgExtruderProfileNone : PgExtruderProfile
	{
		public override String StaticName { get { return DN;} }
		public override String DisplayName { get { return DN;} }

		public unsafe PgExtruderProfileNone(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset){}

		/// <summary>
		/// Overwrites every field that the Standard profile writes and clears EnableExtruder, so
		/// none of its values stay in a reused block.
		/// </summary>
		internal override unsafe void Update(ParaWriteExtruder* para)
		{
			para->EnableExtruder = 0;
			para->Diameter = 0f;
			para->FormTesselate = 0;
			para->FormMode = ParaWriteExtruderBevel.Flat;
			para->BevelCount = 0;
			para->BevelSize = 0f;
			para->ScaleTextureU = 0f;
			para->ScaleTextureV = 0f;
		}
	}

	[MetaData]
	public class PgExtruderProfileStandard : PgExtruderProfile
	{
		/// <summary>
		/// Diameter has a lower bound of 0 and defaults to 0.25. Tesselate runs from 2 to 256.
		/// </summary>
		[OrdinaryProperty(BGroup=BGroup.B, Sort=11, Group=1, Min=0f, Default=0.25f, Step=0.001f)]
		protected VSingle Diameter; private Single diameter;
		[OrdinaryProperty(BGroup=BGroup.B, Sort=12, Group=1, Min=2, Max=256, Default=4, Step=1)]
		protected VInt32 Tesselate; private Int32 tesselate;

		/// <summary>
		/// Mode is stored as a VInt32. Validate casts it to ParaWriteExtruderBevel.
		/// </summary>
		[OrdinaryProperty(BGroup=BGroup.B, Sort=21, Group=1, Default=ParaWriteExtruderBevel.None, PropertyType=typeof(ParaWriteExtruderBevel))]
		protected VInt32 Mode;  private ParaWriteExtruderBevel mode;
		[OrdinaryProperty(BGroup = BGroup.B, Sort = 22, Group = 2, Min = 0, Max = 256, Default = 4, Step = 1, OldNames="BezelCount")]
		protected VInt32 BevelCount; private Int32 bevelCount;
		/// <summary>
		/// Edited as a percentage from 0 to 100. Validate turns it into a fraction before Update
		/// writes it.
		/// </summary>
		[OrdinaryProperty(BGroup = BGroup.B, Sort = 23, Group = 2, Min = 0f, Max = 100f, Default = 25f, Step = 1f, Percentage = true, OldNames="BezelSize")]
		protected VSingle BevelSize; private Single bevelSize;

		[OrdinaryProperty(BGroup=BGroup.B, Sort=31, Group=3, Default=1.0f, Step=0.01f)]
		protected VSingle ScaleTextureU;
		private Single scaleTextureU;
		[OrdinaryProperty(BGroup=BGroup.B, Sort=32, Group=3, Default=1.0f, Step=0.01f)]
		protected VSingle ScaleTextureV;
		private Single scaleTextureV;

		[OrdinaryProperty(BGroup=BGroup.B, Sort=41, Group=4)]
		[PropertyGroupOption("none", typeof(PgMaterialDefinition), typeof(PgMaterialDefinitionProperty))]
		protected VGroupProperty<PgMaterialDefinitionSource> Material;
		/// <summary>
		/// Set from Material in Validate. It is null when no source is chosen.
		/// </summary>
		public IMaterialDefinition material;

		[OrdinaryProperty(BGroup=BGroup.B, Sort=42, Group=4)]
		[PropertyGroupOption("none", typeof(PgMaterialDefinition), typeof(PgMaterialDefinitionProperty))]
		protected VGroupProperty<PgMaterialDefinitionSource> CapMaterial;
		public IMaterialDefinition capMaterial;

		public override String StaticName { get { return DN;} }
		public override String DisplayName { get { return DN;} }

		public PgExtruderProfileStandard(IGroupProperty groupProperty, PropertyGroupPreset preset)	: base(groupProperty, preset){}

		public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
		{
			if (groups.HasFlag(BGroup.B))
			{
				// Each cached field is refreshed only when B is flagged. Otherwise Update keeps
				// writing the previous values.
				this.mode					=	(ParaWriteExtruderBevel)Mode.Value;
				this.diameter				=	Diameter.Value;
				// Raises any stored value below 2 to 2, so 1 becomes 2. Values above 2 pass
				// through unchanged.
				this.tesselate				=	Math.Max(Tesselate.Value, 2);
				this.bevelCount				=	BevelCount.Value;
				// Divides by 100 and then clamps. For example, 25 becomes 0.25, which lies inside
				// the 0 to 100 clamp.
				this.bevelSize				=	(BevelSize.Value / 100f).Clamp(0f, 100f);
				this.scaleTextureU			=	ScaleTextureU.Value;
				this.scaleTextureV			=	ScaleTextureV.Value;
				// The null-conditional leaves material null when no source group is selected,
				// instead of throwing.
				this.material				=	Material.Value?.MaterialDefinition;
				this.capMaterial			=	CapMaterial.Value?.MaterialDefinition;
			}
			base.Validate(renderer, device, ref groups);
		}

		internal override unsafe void Update(ParaWriteExtruder* para)
		{
			// Setting EnableExtruder to 1 turns the profile on. The lines after it copy the cached
			// values unchanged.
			para->EnableExtruder			=	1;
			para->Diameter					=	this.diameter;
			para->FormTesselate				=	this.tesselate;
			para->FormMode					=	this.mode;
			para->BevelCount				=	this.bevelCount;
			para->BevelSize					=	this.bevelSize;
			para->ScaleTextureU				=	this.scaleTextureU;
			para->ScaleTextureV				=	this.scaleTextureV;
			// After Validate, tesselate is at least 2, so this override fires only at exactly 2.
			// Missing with Tesselate 2 writes Invert, while Missing with 3 keeps Missing.
			if ((this.mode==ParaWriteExtruderBevel.Missing) && (this.tesselate <= 2))
				para->FormMode				=	ParaWriteExtruderBevel.Invert;
		}
	}
	#endregion

	#region Slicer
	/// <summary>
	/// Follows the same pattern as the profile: a version-0 serialization pair, the same Validate
	/// escalation, and an abstract Update that writes the slicer fields.
	/// </summary>
	[MetaData]
	public abstract class PgExtruderSlicer : DeferrablePropertyGroup
	{
		public override Boolean Grouped { get { return true; } }

		public PgExtruderSlicer(IGroupProperty groupProperty, PropertyGroupPreset preset): base(groupProperty, preset){}

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(0);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(0);
		}

		internal abstract unsafe void Update(ParaWriteExtruder* para);

		public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
		{
			if (groups.HasFlag(BGroup.B))
				groups |= BGroup.pg;
			if (groups.HasFlag(BGroup.A))
				Component.Invalidate(BGroup.A);
		}
	}

	[MetaData]
	public class PgExtruderSlicerNone : PgExtruderSlicer
	{
		public override String StaticName { get { return DN;} }
		public override String DisplayName { get { return DN;} }

		public PgExtruderSlicerNone(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset){}

		/// <summary>
		/// Disables the slicer but still writes neutral values: 100 percent, 2 segments and offset
		/// 0.
		/// </summary>
		internal override unsafe void Update(ParaWriteExtruder* para)
		{
			para->EnableSlicer = 0;
			para->SlicerPercentage = 100f;
			para->SlicerSegments = 2;
			para->SlicerOffset = 0f;
		}
	}

	[MetaData]
	public class PgExtruderSlicerStandard : PgExtruderSlicer
	{
		[OrdinaryProperty(BGroup=BGroup.B, Sort=11, Group=1, Min=0f, Max=100f, Default=25f, Step=1f, Percentage=true)]
		protected VSingle Percentage; private Single percentage;

		[OrdinaryProperty(BGroup=BGroup.B, Sort=21, Group=2, Min=1, Max=256, Default=4, Step=1)]
		protected VInt32 Segments; private Int32 segments;

		/// <summary>
		/// The bounds cover the full Single range, so the offset is effectively unbounded. Validate
		/// copies it without clamping.
		/// </summary>
		[OrdinaryProperty(BGroup=BGroup.B, Sort=31, Group=3, Min=-3.4028235E+38f, Max=3.4028235E+38f, Default=0f, Step=0.01f)]
		protected VSingle Offset; private Single offset;

		public override String StaticName { get { return DN;} }
		public override String DisplayName { get { return DN;} }

		public PgExtruderSlicerStandard(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset){}

		public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
		{
			if (groups.HasFlag(BGroup.B))
			{
				// Kept in percent, unlike BevelSize, so 25 stays 25 and is clamped to 0 to 100.
				this.percentage				=	(Percentage.Value).Clamp(0f, 100f);
				// Clamped to 1 to 256, so 0 becomes 1 and 300 becomes 256.
				this.segments				=	(Segments.Value).Clamp(1, 256);
				this.offset					=	Offset.Value;
			}
			base.Validate(renderer, device, ref groups);
		}

		internal override unsafe void Update(ParaWriteExtruder* para)
		{
			para->EnableSlicer				=	1;
			para->SlicerPercentage			=	this.percentage;
			para->SlicerSegments			=	this.segments;
			para->SlicerOffset				=	this.offset;
		}
	}
	#endregion

	#region Mesh
	[MetaData]
	public abstract class PgExtruderMesh : DeferrablePropertyGroup
	{
		public override Boolean Grouped { get { return true; } }

		public PgExtruderMesh(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset){}

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(0);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(0);
		}

		/// <summary>
		/// Returns a mesh handle, a matrix and a material through out parameters. Implementations
		/// may also change continuousupdate and ms2ws through the ref parameters.
		/// </summary>
		internal abstract unsafe void Update(ParaWriteExtruder* para, out UInt32 mesh, out Matrix44A matrix, out IMaterialDefinition mtrl, ref Boolean continuousupdate, ref Matrix44A ms2ws);

		public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
		{
			if (groups.HasFlag(BGroup.B))
				groups |= BGroup.pg;
			// Unlike the profile and slicer bases, an A change here also adds pg to the caller's
			// groups, as a B change does.
			if (groups.HasFlag(BGroup.A))
			{
				Component.Invalidate(BGroup.A);
				groups |= BGroup.pg;
			}
		}
	}

	[MetaData]
	public class PgExtruderMeshNone : PgExtruderMesh
	{
		public override String StaticName { get { return DN;} }
		public override String DisplayName { get { return DN;} }

		public PgExtruderMeshNone(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset){}

		/// <summary>
		/// Reports no mesh (0), an identity matrix and a null material, and clears
		/// continuousupdate. It leaves para and ms2ws untouched.
		/// </summary>
		internal override unsafe void Update(ParaWriteExtruder* para, out UInt32 mesh, out Matrix44A matrix, out IMaterialDefinition mtrl, ref Boolean continuousupdate, ref Matrix44A ms2ws)
		{
			mesh = 0;
			matrix = Matrix44A.Identity;
			mtrl = null;
			continuousupdate = false;
		}
	}
	#endregion
}
