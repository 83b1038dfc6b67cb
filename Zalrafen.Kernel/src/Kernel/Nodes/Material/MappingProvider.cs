/*
 * Exposes a selectable mapping preset as an IMapping source. The constructor picks the
 * no-transform preset, the IMapping members read and write through whichever preset is selected,
 * validating group A publishes the component itself through MappingRef, and the icon follows the
 * preset type.
 */
using System.Drawing;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using SlimDX;

namespace Zalrafen.Kernel.Nodes.Material
{
	[MetaData]
	public class MappingProvider : VComponent, IMapping, ISwitchableControllerInterface, IDynamicIcon
	{
		[OrdinaryProperty(BGroup = Zalrafen.Kernel.CModel.BGroup.A)]
		[PropertyGroupOption(
			  typeof(PgMappingNoTransform)
			, typeof(PgMapping2D)
			, typeof(PgMapping3DPlain)
			, typeof(PgMappingTriplanar)
			, typeof(PgStripMapper2D)
			)]
		protected VGroupProperty<PgMapping> Mapping;

		[OrdinaryProperty(BGroup = Zalrafen.Kernel.CModel.BGroup.a)]
		protected VController<IMapping> MappingRef;
		
		protected override Zalrafen.Kernel.CModel.BGroup InputGroups
		{
			get
			{
				return CModel.BGroup.A | CModel.BGroup.PG;
			}
		}

		public MappingProvider(VSite site, string name) : base(site, name)
		{
			Mapping.SelectPreset<PgMappingNoTransform>();
		}

		#region IMaping Members

		Matrix? IMapping.Transformation
		{
			get { return Mapping?.Value?.Transformation; }
		}

		TexUvSource IMapping.UvSource
		{
			// With no preset selected the UV source reads as Uv0, and the setter drops the write.
			get { return Mapping?.Value?.UvSourceInternal ?? TexUvSource.Uv0; }
			set { var m = Mapping?.Value; if (m != null) m.UvSourceInternal = value; }
		}


		#endregion

		protected override Zalrafen.Kernel.CModel.BGroup ValidateComponent2(VRenderer renderer, VDevice device, Zalrafen.Kernel.CModel.BGroup groups)
		{
			// MappingRef is reassigned only when group A is among the validated groups, and group
			// a is then added to the returned set.
			if ((groups & CModel.BGroup.A) != 0)
			{
				MappingRef.Value = this;

				groups |= CModel.BGroup.a;
			}

			return groups;
		}

		System.Drawing.Image IDynamicIcon.GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
		{
			var m = Mapping?.Value;
			// Index 0 covers no-transform, triplanar and a null value.
			if (m is PgMapping2D) return classIconProvider.GetClassIcon(typeof(MappingProvider), 1);
			if (m is PgMapping3DPlain) return classIconProvider.GetClassIcon(typeof(MappingProvider), 2);
			if (m is PgStripMapper2D) return classIconProvider.GetClassIcon(typeof(MappingProvider), 3);
			return classIconProvider.GetClassIcon(typeof(MappingProvider), 0);
		}
	}
}
