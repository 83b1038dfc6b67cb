/*
 * Describes a torus by its overall size and tube size, aligned on three axes and tessellated by
 * ring and segment counts. After base validation, when BGroup.A is present, Validate builds a
 * GeoGenerator.TorusPS, assigns the shared TorusRG instance and adds BGroup.pg. Unlike the circle
 * and cone, it has no texture mode.
 */
using System.ComponentModel;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Tools;

namespace Zalrafen.Basics {
	[MetaData]
	public class PgTorus :
		PgPrimitiveBase {

		[OrdinaryProperty (BGroup = BGroup.A, Category = "Size", Sort = 11, Group = 1, Default = 1.0f)]
		protected VSingle SizeTorus;

		[OrdinaryProperty (BGroup = BGroup.A, Category = "Size", Sort = 12, Group = 1, Default = 0.25f)]
		protected VSingle SizeTube;

        [OrdinaryProperty(null, Category = "Align", Sort = 43, Group = 4, PropertyType = typeof(VAlignmentZ), Default = VAlignmentZ.Center)]
        protected VInt32 AlignZ;


        [OrdinaryProperty (BGroup = BGroup.A, Category = "Tessellation", Sort = 61, Group = 6, Default = 60, Min = 1, Max = 150)]
		protected VInt32 TessellationRing;

		[OrdinaryProperty (BGroup = BGroup.A, Category = "Tessellation", Sort = 62, Group = 6, Default = 22, Min = 1, Max = 200)]
		protected VInt32 TessellationSegment;


		public override string HelpTag {
			get { return "TORUS"; }
		}

		public override string DisplayName
		{
			get { return Strings.PgTorus.DIM; }
		}

		public override string StaticName
		{
			get { return DN; }
		}

		/// <summary>
		/// Drops only TessellationRing and TessellationSegment when the source namespace contains
		/// PgSphere, PgCylinder, PgCircle or PgCone. Every other case returns true.
		/// </summary>
		protected override bool MigrateFrom (string srcNS, string name)
		{
			if (srcNS.Contains ("PgSphere") || srcNS.Contains ("PgCylinder") || srcNS.Contains ("PgCircle") || srcNS.Contains ("PgCone"))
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


		public PgTorus (IGroupProperty groupProperty, PropertyGroupPreset preset)
			: base (groupProperty, preset)
		{

		}


		public override void Validate (VRenderer renderer, VDevice device, ref BGroup groups)
		{
			base.Validate (renderer, device, ref groups);

			if ((groups & BGroup.A) != 0)
			{
				// The upper bounds 149 and 199 mirror the attribute Max values 150 and 200 after
				// the shift to zero-based. For example, the defaults 60 and 22 become 59 and 21.
				ushort ring    = (ushort)(VMath.ClipToBounds (TessellationRing.Value   - 1, 0, 149));
				ushort segment = (ushort)(VMath.ClipToBounds (TessellationSegment.Value - 1, 0, 199));

				float sizeTorus =          (SizeTorus.Value);
				float sizeTube =           (SizeTube.Value);


				// Both sizes go through unclamped, since their attributes set no Min or Max.
				this.ps = new GeoGenerator.TorusPS (
					sizeTorus, sizeTube,
					(VAlignmentX)AlignX   .Value,
					(VAlignmentY)AlignY   .Value,
					(VAlignmentZ)AlignZ   .Value,
					segment, ring);

				this.rg = GeoGenerator.TorusRG.SINGLETON;

                groups = groups | BGroup.pg;
			}
		}

        public override System.Drawing.Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
        {
            return classIconProvider.GetClassIcon(typeof(PgTorus));
        }
    }
}
