/*
 * Abstract root for lighting options on a material; it adds nothing to member creation and
 * supplies a default icon.
 */
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using System.Drawing.Design;

namespace Zalrafen.Kernel.Nodes.Material
{
	[MetaData]
	public abstract class PgLightingModel : PgMaterialOption, IDynamicIcon
	{
		#region Constructor
		public PgLightingModel(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset) { }
		#endregion

		#region Create
		protected override void CreateMembers() {	base.CreateMembers();	}
		#endregion

		#region IDynamicIcon
		/// <summary>
		/// Looks up the class icon by runtime type, so each subclass gets its own;
		/// PgLightingBaseColor overrides this with a drawn swatch.
		/// </summary>
		public virtual System.Drawing.Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
		{
			return classIconProvider.GetClassIcon(this.GetType());
		}
		#endregion

	} // Class PgLightingModel : PgMaterialOption
} // namespace
