/*
 * Base for property groups that supply a mesh to the renderer. Subclasses fill rg and ps during
 * validation, and GetGeometry passes that pair to the renderer's resource manager. The mesh that
 * comes back is cached in vrm, so rg and ps must be set before GetGeometry runs. Dispose detaches
 * the owning component from that cached mesh.
 */
using System;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Design;
using Zalrafen.Kernel;

namespace Zalrafen.Basics
{
	#region PgGeometryBase

	[MetaData]
	public abstract class PgGeometryBase : PropertyGroup, IDynamicIcon
	{
		public override bool Grouped {
			get { return true; }
		}
		
		public override bool AlwaysExpanded {
			// Expanded only when the owning component is a geometry renderer or provider.
			get { return Component is GeoRenderer || Component is GeoProvider; }
		}
		
		public override MemberExtractionType CanExtract {
			get {
				// Extraction is turned off when the group is hosted by a GeoProvider.
				return Component is GeoProvider ? MemberExtractionType.None : MemberExtractionType.Content;
			}
		}
		
		public override MemberExtraction Extraction {
			get { return new PgToPgHostNodeExtraction(typeof(PgGeometryProperty), "Geometry", typeof(GeoProvider), null, "Geometry", "GeoResource"); }
		}
		
		[Localizable(false)]
		public abstract string HelpTag {
			get;
		}

		/// <summary>
		/// rg and ps go straight to the resource manager, and subclasses assign them.
		/// </summary>
		protected IResourceGenerator rg;
		protected ValueType ps;
		protected VResMesh vrm;

		public PgGeometryBase(IGroupProperty groupProperty, PropertyGroupPreset preset)
			: base(groupProperty, preset)
		{
			SetFlag(PgFlags.Collapsed, false);
		}

		internal virtual VResMesh GetGeometry(VRenderer renderer, VDevice device, VResGeometry oldGeometry)
		{
			// The cast expects a VResMesh for these inputs; PgMeshLoader reads the cached result
			// for icons.
			vrm = (VResMesh)renderer.ResourceManager.GetResource(Component, oldGeometry, rg, ps, device);
			return vrm;
		}
		
		protected override void Dispose(bool disposing)
		{
			// vrm is cleared before RemoveCreator, so a second Dispose finds null and skips the
			// removal.
			VResMesh vrm1 = this.vrm;
			this.vrm = null;
			if (vrm1 != null)
				vrm1.RemoveCreator(this.Component);
			base.Dispose(disposing);
		}

		public virtual Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer) {
			// Uses this group's own type when there is no Component.
			return classIconProvider.GetClassIcon(Component?.GetType() ?? GetType());
		}
	}
#endregion
}
