/*
 * Builds geometry from a spline path chosen through an editable property group. The constructor
 * starts that group on the loader preset. When validation reports a change in group A (the path or
 * the error limit), it fetches the path resource again and clamps the error. It then rebuilds ps
 * from that resource and error, sets rg from GeoGenerator, and adds pg to the caller's groups.
 */
using System.ComponentModel;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Tools;

namespace Zalrafen.Basics
{
	[MetaData]
	public class PgSplinePathGeo : PgGeometryBase
	{
		[OrdinaryProperty(null, Category="Path", BGroup=BGroup.A)]
		[PropertyGroupOption(typeof (PgSplinePathLoader),
			typeof (PgSplinePathProperty))]
		internal VGroupProperty<PgSplinePathBase> Path;

		[OrdinaryProperty(null, Category="Tesselation", Group=6, Sort=61, Default=0.1f, Min=0.0001f,
			Step=0.01f, BGroup=BGroup.A)]
		protected VSingle TesselationMaxError;

		private VResSplinePath pathRes;


		public override string HelpTag
		{
			get { return "PATH"; }
		}

		public override string DisplayName
		{
			get { return (null); }
		}


		public override string StaticName
		{
			get { return (DN); }
		}

		public PgSplinePathGeo(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset)
		{
			// New instances start on the loader preset with the group shown expanded.
			Path.SelectPreset(typeof (PgSplinePathLoader), null, MigrationData.None).Collapsed = false;
		}

	    public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
		{
			base.Validate(renderer, device, ref groups);
			if ((groups & BGroup.A) != 0)
			{
				// Clamps to at least 0.0001, the property's Min, so an entered 0 becomes 0.0001.
				float error = Zalrafen.Kernel.Tools.VMath.ClipToBounds(TesselationMaxError.Value, 0.0001f,
					float.MaxValue);
				// The previous resource is passed in and replaced by the returned one.
				pathRes = Path.Value.GetPath(renderer, device, pathRes);
				ps = new GeoGenerator.SplinePathPS(pathRes, error);
				rg = GeoGenerator.SplinePathRG.SINGLETON;
			    groups |= BGroup.pg;
			}
		}

		public override System.Drawing.Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
		{
			return (classIconProvider.GetClassIcon(typeof (PgSplinePathGeo)));
		}
	}
}
