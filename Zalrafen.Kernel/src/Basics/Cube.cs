/*
 * Declares an abstract base for 3D primitives and a cube primitive that turns its property values
 * into geometry parameters. The base adds X, Y and Z sizes and a Z alignment. Fields carry
 * OrdinaryProperty attributes that set category, sort order, default and limits. PgCube.Validate
 * lets the base validate first. Then, only when the A group bit is set, it clamps the tessellation
 * counts, builds a CubePS parameter set, assigns the shared CubeRG generator and sets the pg bit
 * in the caller's groups.
 */
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Tools;
namespace Zalrafen.Basics
{
	[MetaData]
	public abstract class PgPrimitive3D : PgPrimitiveBase
	{
		[OrdinaryProperty(Category="Size",			Sort=11,Group=1, BGroup= BGroup.A,Default=1.0f, Min=0.0f,								Step=0.1f)]
		internal VSingle				SizeX;
		[OrdinaryProperty(Category="Size",			Sort=12,Group=1, BGroup= BGroup.A,Default=1.0f, Min=0.0f,								Step=0.1f)]
		internal VSingle				SizeY;
		[OrdinaryProperty(Category="Size",			Sort=13,Group=1, BGroup= BGroup.A,Default=1.0f, Min=0.0f,								Step=0.1f)]
		internal VSingle				SizeZ;
		/// <summary>
		/// Unlike the size fields, this attribute names no BGroup. Subclasses still read
		/// AlignZ.Value whenever they rebuild for group A.
		/// </summary>
		[OrdinaryProperty(Category="Align",			Sort=43,Group=4, 						Default=VAlignmentZ.Center, PropertyType = typeof(VAlignmentZ) )]
		internal VInt32					AlignZ;
		public override string			DisplayName		{ get { return ""; } }
		public override string			StaticName		{ get { return DN; } }
		public PgPrimitive3D(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset){}
	}
	[MetaData]
	public class PgCube : PgPrimitive3D // Primitive class for rendering a cube.
	{
		[OrdinaryProperty(Category="Size",			Sort=14,Group=1, BGroup= BGroup.A,Default=0.0f)]
		protected VSingle				BevelRadius;
		[OrdinaryProperty(Category="Tessellation",	Sort=61,Group=6, BGroup= BGroup.A,Default=1,Min=1,Max=50)]
		protected VInt32				TessellationX;
		[OrdinaryProperty(Category="Tessellation",	Sort=62,Group=6, BGroup= BGroup.A,Default=1,Min=1,Max=50)]
		protected VInt32				TessellationY;
		[OrdinaryProperty(Category="Tessellation",	Sort=63,Group=6, BGroup= BGroup.A,Default=1,Min=1,Max=50)]
		protected VInt32				TessellationZ;
		[OrdinaryProperty(Category="Tessellation",	Sort=64,Group=6, BGroup= BGroup.A,Default=5,Min=1,Max=10)]
		protected VInt32				TessellationBevel;
		[OrdinaryProperty(Category="Texture",		Sort=71,Group=7, BGroup= BGroup.A,Default=TextureMode3D.Flat, PropertyType = typeof(TextureMode3D))]
		protected VInt32				Texture;
		public override string			HelpTag			{ get { return "CUBE"; } }
		public override string			DisplayName		{ get { return ""; } }
		public override string			StaticName		{ get { return DN; } }
		public PgCube(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset){}
		/// <summary>
		/// Must call the base first, because it may add bits to groups before this override tests
		/// them.
		/// </summary>
		public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
		{
			base.Validate(renderer, device, ref groups);
			// Geometry is rebuilt only when a group A property changed. Otherwise ps and rg keep
			// their previous values.
			if((groups & BGroup.A) != 0)
			{
				// Each property range (1..50, or 1..10 for the bevel) is shifted down by one and
				// clamped. A count of 1 gives 0 and 50 gives 49. Out-of-range input such as 0 or
				// 60 clamps to 0 or 49, so the ushort cast never sees a negative value.
				ushort tesselationX			= (ushort)VMath.ClipToBounds( TessellationX.Value - 1	, 0, 49	);
				ushort tesselationY			= (ushort)VMath.ClipToBounds( TessellationY.Value - 1	, 0, 49	);
				ushort tesselationZ			= (ushort)VMath.ClipToBounds( TessellationZ.Value - 1	, 0, 49	);
				ushort tesselationBevel		= (ushort)VMath.ClipToBounds( TessellationBevel.Value - 1, 0, 9	);
				// BevelRadius has no Min in its attribute, so a negative value is floored to 0
				// here before it reaches the generator.
				float bevelRadius			= System.Math.Max(0f, BevelRadius.Value);
				ps							= new GeoGenerator.CubePS(SizeX.Value, SizeY.Value, SizeZ.Value, bevelRadius, (VAlignmentX) AlignX.Value, (VAlignmentY) AlignY.Value, (VAlignmentZ) AlignZ.Value, tesselationX, tesselationY, tesselationZ, tesselationBevel, (TextureMode3D) Texture.Value);
				// The generator is one shared instance. All per-cube data travels in ps.
				rg							= GeoGenerator.CubeRG.SINGLETON;
				// Setting pg tells the caller that the geometry parameters were replaced.
				groups						|= BGroup.pg;
			}
		}
		public override System.Drawing.Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
		{
			return classIconProvider.GetClassIcon(typeof(PgCube));
		}
	}
}
