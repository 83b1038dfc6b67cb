/*
 * Exposes a mesh resource held in a property as this group's geometry, rather than generating one.
 * RefProperty hands out the same Geometry field, and GetGeometry returns its resource. Validate
 * only adds BGroup.pg when BGroup.A is set.
 */
using System.ComponentModel;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Tools;

namespace Zalrafen.Basics {

	[MetaData]
	public class PgGeometryProperty :
		PgGeometryBase, IIgnoreDynamicIcon, IReferencePG {

		[OrdinaryProperty (BGroup=BGroup.A, Category = "Geometry", Sort = 10)]
		protected new VResourceProperty <VResMesh> Geometry;


		public override string HelpTag {
			get { return "PROP"; }
		}

		public override string DisplayName
		{
			get { return Strings.PgGeometryProperty.DIM; }
		}

		public override string StaticName
		{
			get { return DN; }
		}


		public override MemberExtractionType CanExtract
		{
			get { return MemberExtractionType.None; }
		}




		public PgGeometryProperty (IGroupProperty groupProperty, PropertyGroupPreset preset)
			: base (groupProperty, preset)
		{

		}


		public VProperty RefProperty {
			get { return Geometry; }
		}


		public override void Validate (VRenderer renderer, VDevice device, ref BGroup groups)
		{
			base.Validate (renderer, device, ref groups);

            if ((groups & BGroup.A) != 0)
            {
                groups = groups | BGroup.pg;
            }
		}


		/// <summary>
		/// Ignores renderer, device and oldGeometry, returning whatever resource the property
		/// currently holds.
		/// </summary>
		internal override VResMesh GetGeometry (VRenderer renderer, VDevice device, VResGeometry oldGeometry)
		{
			return Geometry.Resource;
		}

        public override System.Drawing.Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
        {
            // The null-conditional chain yields null if there is no property or value. In that
            // case the type test fails and the base image is used. A dynamic icon that returns
            // null also falls back to the base image.
            var rgMesh = Geometry?.Value?.FirstCreator;

            if (rgMesh is IDynamicIcon dynIcon)
                return dynIcon.GetImage(classIconProvider, renderer) ?? base.GetImage(classIconProvider, renderer);

            return base.GetImage(classIconProvider, renderer);
        }
    }
}
