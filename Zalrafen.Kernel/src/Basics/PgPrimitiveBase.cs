/*
 * Abstract base shared by the circle, cone and torus primitives. It holds X and Y alignment, which
 * each subclass's Validate casts to VAlignmentX and VAlignmentY.
 */
using System.ComponentModel;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;


namespace Zalrafen.Basics {
	[MetaData]
	public abstract class PgPrimitiveBase :
		PgGeometryBase {

		/// <summary>
		/// Internal, not protected, yet still readable from the subclasses above.
		/// </summary>
		[OrdinaryProperty (null, Category = "Align", Sort = 41, Group = 4, PropertyType=typeof (VAlignmentX), Default = VAlignmentX.Center)]
		internal VInt32 AlignX;

		[OrdinaryProperty (null, Category = "Align", Sort = 42, Group = 4, PropertyType=typeof (VAlignmentY), Default = VAlignmentY.Center)]
		internal VInt32 AlignY;

		public override string DisplayName
		{
			get { return Strings.PgPrimitiveBase.DIM; }
		}

		public override string StaticName
		{
			get { return DN; }
		}



		public PgPrimitiveBase (IGroupProperty groupProperty, PropertyGroupPreset preset)
			: base (groupProperty, preset)
		{

		}

	}
}
