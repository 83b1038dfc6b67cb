/*
 * Declares an abstract 2D base with X and Y size and tessellation, a plain rectangle and a rounded
 * rectangle. Each concrete Validate runs the base, and only when group A is flagged turns the
 * properties into a RectanglePS or RoundedRectanglePS, assigns the matching shared generator and
 * sets the pg bit. Both shapes can optionally pass their size through PgRectangle.NormalizeSize,
 * which keeps the aspect ratio but makes the longer side 1.
 */
using SlimDX;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Tools;
namespace Zalrafen.Basics
{
	[MetaData]
	public abstract class PgPrimitive2D : PgPrimitiveBase
	{
		[OrdinaryProperty(Category="Size",			Sort=11,Group=1, BGroup= BGroup.A,Default=1.0f, Min=0.0f,								Step=0.1f)]
		protected VSingle				SizeX;
		[OrdinaryProperty(Category="Size",			Sort=12,Group=1, BGroup= BGroup.A,Default=1.0f, Min=0.0f,								Step=0.1f)]
		protected VSingle				SizeY;
		[OrdinaryProperty(Category="Tessellation",	Sort=61,Group=6, BGroup= BGroup.A,Default=1,Min=1,Max=150)]
		protected VInt32				TessellationX;
		[OrdinaryProperty(Category="Tessellation",	Sort=62,Group=6, BGroup= BGroup.A,Default=1,Min=1,Max=150)]
		protected VInt32				TessellationY;
		public override string			DisplayName		{ get { return ""; } }
		public override string			StaticName		{ get { return DN; } }
		public PgPrimitive2D(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset){}
		/// <summary>
		/// Only forwards to the base. The concrete subclasses build the geometry.
		/// </summary>
		public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups){base.Validate(renderer, device, ref groups);}
	}
	[MetaData]
	public class PgRectangle : PgPrimitive2D // Primitive class for rendering a rectangle.
	{		
		[OrdinaryProperty(Category="Size",	Sort=13,Group=1, BGroup= BGroup.A,Default=false)]
		protected VBoolean				Normalize;
		public override string			HelpTag			{ get { return "RECT"; } }
		public override string			DisplayName		{ get { return ""; } }
		public override string			StaticName		{ get { return DN; } }
		public PgRectangle(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset){}
		public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
		{
			base.Validate(renderer, device, ref groups);
			if((groups & BGroup.A) != 0)
			{
				// The default of 1 maps to 0.
				ushort tesselationX			= (ushort)VMath.ClipToBounds( TessellationX.Value - 1	, 0, 149	); //1..150
				ushort tesselationY			= (ushort)VMath.ClipToBounds( TessellationY.Value - 1	, 0, 149	); //1..150
				float sizeX					= SizeX.Value;
				float sizeY					= SizeY.Value;
				// When enabled, the entered sizes only define a ratio, and the rectangle becomes
				// at most 1 unit on each side.
				if( Normalize.Value )
				{
					var sz = NormalizeSize( sizeX, sizeY );
					sizeX = sz.X;
					sizeY = sz.Y;
				}
				ps				= new GeoGenerator.RectanglePS( sizeX, sizeY, (VAlignmentX) AlignX.Value, (VAlignmentY) AlignY.Value, tesselationX, tesselationY );
				rg				= GeoGenerator.RectangleRG.SINGLETON;
				groups			|= BGroup.pg;
			}
		}
		public override System.Drawing.Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
		{
			return classIconProvider.GetClassIcon(typeof(PgRectangle));
		}

		/// <summary>
		/// Divides both sides by the larger one. (4, 2) becomes (1, 0.5), (2, 4) becomes (0.5, 1),
		/// and equal sides such as (3, 3) take the else branch and give (1, 1). If either side is
		/// zero, negative or NaN, the first test fails and the result is (0, 0).
		/// </summary>
		internal static Vector2 NormalizeSize( float sX, float sY )
		{
			if( sX > 0 && sY > 0 )
			{
				if( sX > sY )
				{
					sY /= sX;
					sX = 1;
				}
				else
				{
					sX /= sY;
					sY = 1;
				}
			}
			else
			{
				sX = 0;
				sY = 0;
			}
			return new Vector2( sX, sY );
		}
	}
	[MetaData]
	public class PgRoundedRectangle : PgPrimitive2D
	{
		[OrdinaryProperty(Category="Size",	Sort=14,Group=1, BGroup=BGroup.A,	Default=false)]
		protected VBoolean				Normalize;
		[OrdinaryProperty(Category="Rounded",Sort=21,Group=2, BGroup= BGroup.A,Default=true)]
		protected VBoolean				RoundedTopLeft;
		[OrdinaryProperty(Category="Rounded",Sort=22,Group=2, BGroup= BGroup.A,Default=true)]
		protected VBoolean				RoundedBottomLeft;
		[OrdinaryProperty(Category="Rounded",Sort=23,Group=2, BGroup= BGroup.A,Default=true)]
		protected VBoolean				RoundedTopRight;
		[OrdinaryProperty(Category="Rounded",Sort=24,Group=2, BGroup= BGroup.A,Default=true)]
		protected VBoolean				RoundedBottomRight;
		[OrdinaryProperty(Category="Rounded",Sort=25,Group=2, BGroup= BGroup.A,Default=RoundedAlignmentTypes.Inner, PropertyType = typeof(RoundedAlignmentTypes))]
		protected VInt32				RoundedAlignment;
		[OrdinaryProperty(Category="Rounded",Sort=26,Group=2, BGroup= BGroup.A,Default=0.1f, Min=0.0f,Max=float.MaxValue,							Step=0.001f)]
		protected VSingle				RoundedSize;
		[OrdinaryProperty(Category="Subset",Sort=31,Group=3, BGroup= BGroup.A,Default=true)]
		protected VBoolean				SubsetFilled;
		[OrdinaryProperty(Category="Tessellation",	Sort=64,Group=6, BGroup= BGroup.A,Default=9,Min=1,Max=40)]
		protected VInt32				TessellationRoundness;
		[OrdinaryProperty(Category="Texture",		Sort=71,Group=7, BGroup= BGroup.A,Default=TextureModeRR.Flat, PropertyType = typeof(TextureModeRR))]
		protected VInt32				Texture;
		/// <summary>
		/// Uses the same help tag as PgRectangle.
		/// </summary>
		public override string			HelpTag			{ get { return "RECT"; } }
		public override string			DisplayName		{ get { return ""; } }
		public override string			StaticName		{ get { return DN; } }
		public PgRoundedRectangle(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset){}
		public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
		{
			base.Validate(renderer, device, ref groups);
			// Rebuilds only for group A changes. RoundedSize and the corner flags are all tagged
			// with group A.
			if((groups & BGroup.A) != 0)
			{
				// Clamping to 0..99 means TessellationX and TessellationY values from 100 to 150,
				// which the base attribute allows, all produce 99. Roundness 1..40 maps to 0..39.
				ushort tesselationX			= (ushort)VMath.ClipToBounds(	TessellationX.Value - 1		, 0, 99 );
				ushort tesselationY			= (ushort)VMath.ClipToBounds(	TessellationY.Value - 1		, 0, 99 );
				ushort tesselationRoundness	= (ushort)VMath.ClipToBounds(	TessellationRoundness.Value - 1, 0, 39 );
				float sizeX					= SizeX.Value;
				float sizeY					= SizeY.Value;
				if( Normalize.Value )
				{
					// Reuses the rectangle helper, so both shapes normalize identically. The
					// result can be (0, 0) when a size is not positive.
					var sz = PgRectangle.NormalizeSize( sizeX, sizeY );
					sizeX = sz.X;
					sizeY = sz.Y;
				}
				// RoundedSize is passed without clamping here; only its attribute Min of 0 limits
				// it. The four corner flags go in the order top-left, bottom-left, top-right,
				// bottom-right.
				ps				= new GeoGenerator.RoundedRectanglePS(sizeX, sizeY, (VAlignmentX) AlignX.Value, (VAlignmentY) AlignY.Value, tesselationX, tesselationY, tesselationRoundness, (TextureModeRR)Texture.Value, SubsetFilled.Value, RoundedTopLeft.Value, RoundedBottomLeft.Value, RoundedTopRight.Value, RoundedBottomRight.Value, RoundedSize.Value, (RoundedAlignmentTypes) RoundedAlignment.Value);
				rg				= GeoGenerator.RoundedRectangleRG.SINGLETON;
				groups			|= BGroup.pg;
			}
		}
		public override System.Drawing.Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
		{
			return classIconProvider.GetClassIcon(typeof(PgRoundedRectangle));
		}
	}
}
