/*
 * Cylinder primitive built on PgCircle. It adds depth size, bevel, Z alignment, subset, depth and
 * bevel tessellation, and a cover texture mode. It also reads inherited values such as SizeX,
 * SizeY, Hole, AngleStart, Angle, the ring and segment tessellations, Texture and AlignX/AlignY.
 * Validate runs the base first. Then, only when group A is flagged, it clamps everything into
 * generator ranges, builds a CylinderPS, assigns the shared CylinderRG and sets the pg bit.
 */
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Tools;
namespace Zalrafen.Basics
{
	[MetaData]
	public class PgCylinder : PgCircle // Primitive class for rendering a cylinder.
	{		
		[OrdinaryProperty(Category="Size",			Sort=13,Group=1, BGroup= BGroup.A,Default=1.0f, Min=0.0f,								Step=0.1f)]
		protected VSingle				SizeZ;
		[OrdinaryProperty(Category="Bevel",			Sort=21,Group=2, BGroup= BGroup.A,Default=0.0f, Min=0.0f,								Step=0.01f)]
		protected VSingle				BevelRadius;
		[OrdinaryProperty(Category="Bevel",			Sort=22,Group=2, BGroup= BGroup.A,Default=Bevels.All, PropertyType = typeof(Bevels))]
		protected VInt32				BevelEdges;
		[OrdinaryProperty(Category="Align",			Sort=43,Group=4, 						Default=VAlignmentZ.Center, PropertyType = typeof(VAlignmentZ) )]
		protected VInt32				AlignZ;
		[OrdinaryProperty(Category="Subset",		Sort=51,Group=5, BGroup= BGroup.A,Default=CylinderSubsets.All, PropertyType = typeof(CylinderSubsets))]
		protected VInt32				Subsets;
		[OrdinaryProperty(Category="Tessellation",	Sort=63,Group=6, BGroup= BGroup.A,Default=1,Min=1,Max=100)]
		protected VInt32				TessellationDepth;
		[OrdinaryProperty(Category="Tessellation",	Sort=64,Group=6, BGroup= BGroup.A,Default=5,Min=0,Max=10)]
		protected VInt32				TessellationBevel;
		[OrdinaryProperty(Category="Texture",		Sort=71,Group=7, BGroup= BGroup.A,Default=ApertureCoverMode.Zero, PropertyType = typeof(ApertureCoverMode))]
		protected VInt32				TextureCover;
		public override string			HelpTag			{ get { return "CYL"; } }
		public override string			DisplayName		{ get { return ""; } }
		public override string			StaticName		{ get { return DN; } }
		public PgCylinder(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset){}
		/// <summary>
		/// The base runs first, so any group bits it adds are seen by the test below.
		/// </summary>
		public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
		{
			base.Validate(renderer, device, ref groups);
			if((groups & BGroup.A) != 0)
			{
				// Ring, segment and depth counts are shifted down by one and clamped to 0..49,
				// 0..199 and 0..99. For example, a segment count of 200 becomes 199 and 0 becomes
				// 0.
				ushort tesselationRings						= (ushort)VMath.ClipToBounds( TessellationRing.Value - 1	, 0, 49	);
				ushort tesselationSegments					= (ushort)VMath.ClipToBounds( TessellationSegment.Value - 1	, 0, 199);
				ushort tesselationDepth						= (ushort)VMath.ClipToBounds( TessellationDepth.Value - 1	, 0, 99	);
				// The bevel count is not decremented. Its property allows 0..10 and that value
				// passes through as is, so 0 here differs from the cube, where the minimum of 1
				// maps to 0.
				ushort tesselationBevel						= (ushort)VMath.ClipToBounds( TessellationBevel.Value		, 0, 10	);
				float sizeX									= SizeX.Value;
				float sizeY									= SizeY.Value;
				float sizeZ									= SizeZ.Value;
				// Hole is kept as a fraction. A value of 1.3 becomes 1.0 and -0.2 becomes 0.0.
				float hole									= VMath.ClipToBounds(Hole.Value,0.0f,1.0f);
				// Only the lower bound matters here: negative radii become 0 and large ones pass
				// unchanged.
				float bevelRadius							= VMath.ClipToBounds(BevelRadius.Value,0.0f,float.MaxValue);
				// Integer properties are cast to their enum types in the order the CylinderPS
				// constructor takes them. Segments come before rings.
				ps											= new GeoGenerator.CylinderPS(sizeX, sizeY, sizeZ, hole, bevelRadius, (Bevels)BevelEdges.Value, AngleStart.Value, Angle.Value, (VAlignmentX)AlignX.Value, (VAlignmentY)AlignY.Value, (VAlignmentZ)AlignZ.Value, tesselationSegments, tesselationRings, tesselationDepth, tesselationBevel, (CylinderSubsets)Subsets.Value, (TextureMode)Texture.Value, (ApertureCoverMode)TextureCover.Value);
				rg											= GeoGenerator.CylinderRG.SINGLETON;
				groups										|= BGroup.pg;
			}
		}
		public override System.Drawing.Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
		{
			return classIconProvider.GetClassIcon(typeof(PgCylinder));
		}
	}
}
