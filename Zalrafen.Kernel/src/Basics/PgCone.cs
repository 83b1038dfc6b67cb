/*
 * Describes a cone with separate bottom and top extents in X and Y plus a height along Z, aligned
 * on all three axes and tessellated by ring, segment and depth. Once base validation has run and
 * BGroup.A is set, Validate packs these values into a GeoGenerator.ConePS, assigns the shared
 * ConeRG instance and adds BGroup.pg to the ref flags.
 */
using System.ComponentModel;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Tools;

namespace Zalrafen.Basics {
	[MetaData]
	public class PgCone :
		PgPrimitiveBase {
		
		[OrdinaryProperty (BGroup = BGroup.A, Category = "Size", Sort = 11, Group = 1, Default = 1.0f)]
		protected VSingle SizeBottomX;

		[OrdinaryProperty (BGroup = BGroup.A, Category = "Size", Sort = 12, Group = 1, Default = 1.0f)]
		protected VSingle SizeBottomY;

		[OrdinaryProperty (BGroup = BGroup.A, Category = "Size", Sort = 13, Group = 1, Default = 0.0f)]
		protected VSingle SizeTopX;

		[OrdinaryProperty (BGroup = BGroup.A, Category = "Size", Sort = 14, Group = 1, Default = 0.0f)]
		protected VSingle SizeTopY;

		[OrdinaryProperty (BGroup = BGroup.A, Category = "Size", Sort = 15, Group = 1, Default = 1.0f)]
		protected VSingle SizeZ;

        /// <summary>
        /// Unlike the size and tessellation fields, this attribute passes null instead of BGroup =
        /// BGroup.A. Its value is still read inside Validate's BGroup.A branch.
        /// </summary>
        [OrdinaryProperty(null, Category = "Align", Sort = 43, Group = 4, PropertyType = typeof(VAlignmentZ), Default = VAlignmentZ.Center)]
        protected VInt32 AlignZ;


        [OrdinaryProperty (BGroup = BGroup.A, Category = "Tessellation", Sort = 61, Group = 6, Default = 5, Min = 1, Max = 100)]
		protected VInt32 TessellationRing;

		[OrdinaryProperty (BGroup = BGroup.A, Category = "Tessellation", Sort = 62, Group = 6, Default = 46, Min = 1, Max = 100)]
		protected VInt32 TessellationSegment;

		[OrdinaryProperty (BGroup = BGroup.A, Category = "Tessellation", Sort = 63, Group = 6, Default = 6, Min = 1, Max = 100)]
		protected VInt32 TessellationDepth;


		[OrdinaryProperty (BGroup = BGroup.A, Category = "Texture", Sort = 71, Group = 7, PropertyType = typeof (TextureMode), Default = TextureMode.Flat)]
		protected VInt32 Texture;



		public override string HelpTag {
			get { return "CONE"; }
		}

		public override string DisplayName
		{
			get { return Strings.PgCone.DIM; }
		}

		public override string StaticName
		{
			get { return DN; }
		}

		/// <summary>
		/// Drops only the two tessellation counts, and only when the source namespace contains
		/// PgTorus or PgSphere. All other names and sources return true.
		/// </summary>
		protected override bool MigrateFrom (string srcNS, string name)
		{
			if (srcNS.Contains ("PgTorus") || srcNS.Contains ("PgSphere"))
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



		public PgCone (IGroupProperty groupProperty, PropertyGroupPreset preset)
			: base (groupProperty, preset)
		{

		}


		public override void Validate (VRenderer renderer, VDevice device, ref BGroup groups)
		{
			base.Validate (renderer, device, ref groups);

			if ((groups & BGroup.A) != 0)
			{
				// Each count is shifted to zero-based and clipped to 0..99, matching the attribute
				// Max of 100. For example, the default depth 6 becomes 5, 100 becomes 99, and 0
				// becomes 0.
				ushort ring    = (ushort)(VMath.ClipToBounds (TessellationRing.Value   - 1, 0, 99));
				ushort segment = (ushort)(VMath.ClipToBounds (TessellationSegment.Value - 1, 0, 99));
				ushort depth   = (ushort)(VMath.ClipToBounds (TessellationDepth.Value - 1, 0, 99));

				// The sizes have no Min in their attributes and are passed to the generator
				// unclamped. A top size of 0, the default, is therefore forwarded as is.
				float sizeBottomX =        (SizeBottomX.Value);
				float sizeBottomY =        (SizeBottomY.Value);
				float sizeTopX =           (SizeTopX.Value);
				float sizeTopY =           (SizeTopY.Value);
				float sizeZ =              (SizeZ.Value);


                this.ps = new GeoGenerator.ConePS (
					sizeBottomX, sizeBottomY,
					sizeTopX, sizeTopY,
					sizeZ,
					(VAlignmentX)AlignX   .Value,
					(VAlignmentY)AlignY   .Value,
					(VAlignmentZ)AlignZ   .Value,
					segment, ring, depth,
					(TextureMode)Texture.Value);

				this.rg = GeoGenerator.ConeRG.SINGLETON;

                groups = groups | BGroup.pg;
			}
		}

        public override System.Drawing.Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
        {
            return classIconProvider.GetClassIcon(typeof(PgCone));
        }
    }
}
