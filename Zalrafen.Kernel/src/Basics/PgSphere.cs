/*
 * Sphere primitive on the 3D base with ring and segment tessellation. Validate rebuilds SpherePS
 * parameters and the shared SphereRG when group A is flagged. MigrateFrom singles out the two
 * tessellation properties when the source comes from circle-family primitives.
 */
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Tools;
namespace Zalrafen.Basics
{
	[MetaData]
	public class PgSphere : PgPrimitive3D
	{
		[OrdinaryProperty(Category="Tessellation",	Sort=61,Group=6, BGroup= BGroup.A,Default=22,Min=1,Max=150)]
		protected VInt32				TessellationRing;
		[OrdinaryProperty(Category="Tessellation",	Sort=62,Group=6, BGroup= BGroup.A,Default=30,Min=1,Max=200)]
		protected VInt32				TessellationSegment;
		public override string			HelpTag			{ get { return "SPH"; } }
		/// <summary>
		/// Unlike the other primitives in these files, DisplayName returns DN rather than an empty
		/// string.
		/// </summary>
		public override string			DisplayName		{ get { return DN; } }
		public override string			StaticName		{ get { return DN; } }
		/// <summary>
		/// Returns false only when srcNS contains one of the four names and the property is
		/// TessellationRing or TessellationSegment. Every other combination returns true. The test
		/// is a case-sensitive substring match, so ("X.PgCylinder", "TessellationRing") gives false
		/// and ("X.PgCylinder", "SizeX") gives true.
		/// </summary>
		protected override bool MigrateFrom(string srcNS, string name)
		{
			if(srcNS.Contains("PgCircle") || srcNS.Contains("PgCylinder") || srcNS.Contains("PgTorus") || srcNS.Contains("PgCone"))
			{
				if(name == "TessellationRing" || name == "TessellationSegment")
				{
					return false;
				}
			}
			return true;
		}	
		public PgSphere(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset){}
		public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
		{
			base.Validate(renderer, device, ref groups);
			if((groups & BGroup.A) != 0)
			{
				// Ranges 1..150 and 1..200 map to 0..149 and 0..199. The defaults of 22 and 30
				// become 21 and 29.
				ushort tesselationRings			= (ushort)VMath.ClipToBounds( TessellationRing.Value - 1	, 0, 149 );	
				ushort tesselationSegments		= (ushort)VMath.ClipToBounds( TessellationSegment.Value - 1	, 0, 199 );
				ps								= new GeoGenerator.SpherePS( SizeX.Value, SizeY.Value, SizeZ.Value, (VAlignmentX) AlignX.Value, (VAlignmentY) AlignY.Value, (VAlignmentZ) AlignZ.Value, tesselationSegments, tesselationRings );
				rg								= GeoGenerator.SphereRG.SINGLETON;
				groups							|= BGroup.pg;
			}
		}
		public override System.Drawing.Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
		{
			return classIconProvider.GetClassIcon(typeof(PgSphere));
		}
	}
}
