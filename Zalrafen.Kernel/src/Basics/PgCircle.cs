/*
 * Describes a circle or ring primitive through editable size, hole, angle, tessellation and
 * texture properties. Validate runs base validation first, then packs these values into a
 * GeoGenerator.CirclePS, assigns the shared CircleRG instance and adds BGroup.pg to the caller's
 * flags. HoleValue and TessellationSegmentValue give code outside the property grid access to two
 * of the fields.
 */
using System.ComponentModel;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Tools;


namespace Zalrafen.Basics {
	[MetaData]
	public class PgCircle :
		PgPrimitiveBase {

		[OrdinaryProperty (BGroup = BGroup.A, Category = "Size", Sort = 11, Group = 1, Default = 1.0f, Min = 0f, Step = 0.1f)]
		protected VSingle SizeX;

		[OrdinaryProperty (BGroup = BGroup.A, Category = "Size", Sort = 12, Group = 1, Default = 1.0f, Min = 0f, Step = 0.1f)]
		protected VSingle SizeY;

		[OrdinaryProperty (BGroup = BGroup.A, Category = "Size", Sort = 14, Group = 1, Default = 0.0f, Min = 0f, Max = 1f, Step = 0.01f)]
		protected VSingle Hole;

		[OrdinaryProperty (BGroup = BGroup.A, Category = "Angle", Sort = 31, Group = 3, Default = 0.0f, Min = 0f, Max = 360f, Step = 1f)]
		protected VSingle AngleStart;

		[OrdinaryProperty (BGroup = BGroup.A, Category = "Angle", Sort = 32, Group = 3, Default = 360.0f, Min = 0f, Max = 360f, Step = 1f)]
		protected VSingle Angle;


		[OrdinaryProperty (BGroup = BGroup.A, Category = "Tessellation", Sort = 61, Group = 6, Default = 1, Min = 1, Max = 100)]
		protected VInt32 TessellationRing;

		[OrdinaryProperty (BGroup = BGroup.A, Category = "Tessellation", Sort = 62, Group = 6, Default = 64, Min = 1, Max = 320)]
		protected VInt32 TessellationSegment;


		[OrdinaryProperty (BGroup = BGroup.A, Category = "Texture", Sort = 71, Group = 7, PropertyType = typeof (TextureMode), Default = TextureMode.Flat)]
		protected VInt32 Texture;



		public override string HelpTag {
			get { return "CIRC"; }
		}

		public override string DisplayName
		{
			get { return Strings.PgCircle.DIM; }
		}

		public override string StaticName
		{
			get { return DN; }
		}

		/// <summary>
		/// Returns false only for TessellationRing and TessellationSegment when the source
		/// namespace contains PgSphere, PgTorus or PgCone. Every other name or source returns true.
		/// PgCone and PgTorus declare fields with these names but with other defaults and ranges.
		/// </summary>
		protected override bool MigrateFrom (string srcNS, string name)
		{
			if (srcNS.Contains ("PgSphere") || srcNS.Contains ("PgTorus") || srcNS.Contains ("PgCone"))
			{
				if (
					name == "TessellationRing" ||
					name == "TessellationSegment"
				) {
					return false;
				}
			}

			return true;
		}


		public PgCircle (IGroupProperty groupProperty, PropertyGroupPreset preset)
			: base (groupProperty, preset)
		{

		}

		public float HoleValue
		{
			get { return Hole.Value; }
			// The setter stores the raw value, so a value outside 0..1 is only limited later, when
			// Validate clips Hole.
			set { Hole.SetValue(value); }
		}

		public int TessellationSegmentValue
		{
			get { return TessellationSegment.Value; }
			set { TessellationSegment.SetValue(value); }
		}

		public override void Validate (VRenderer renderer, VDevice device, ref BGroup groups)
		{
			base.Validate (renderer, device, ref groups);

			// Geometry inputs are rebuilt only when the incoming flags include BGroup.A, the group
			// every size, angle, tessellation and texture field is tagged with.
			if ((groups & BGroup.A) != 0)
			{
				// Stored counts are one-based and the generator gets zero-based ones. A segment
				// count of 64 becomes 63, a stored 0 becomes 0 rather than -1, and 500 becomes
				// 319, so the ushort casts never see a negative or oversized value.
				ushort ring    = (ushort)(VMath.ClipToBounds (TessellationRing.Value   - 1, 0, 99));
				ushort segment = (ushort)(VMath.ClipToBounds (TessellationSegment.Value - 1, 0, 319));

				float sizeX =              (SizeX.Value);
				float sizeY =              (SizeY.Value);
				float hole  = VMath.ClipToBounds (Hole.Value, 0.0f, 1.0f);

				this.ps = new GeoGenerator.CirclePS (
					sizeX, sizeY, hole,
					AngleStart.Value,
					Angle.Value,
					(VAlignmentX)AlignX   .Value,
					(VAlignmentY)AlignY   .Value,
					segment, ring,
					(TextureMode)Texture.Value);

				this.rg = GeoGenerator.CircleRG.SINGLETON;

                groups = groups | BGroup.pg;
            }
		}

        public override System.Drawing.Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
        {
            return classIconProvider.GetClassIcon(typeof(PgCircle));
        }
    }
}
