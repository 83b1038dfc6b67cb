namespace Zalrafen.Kernel.CModel
{
	/// <summary>The texture reload of the property groups (kept apart from the core: it needs the material nodes).</summary>
	public abstract partial class VComponent
	{
		/// <summary>
		/// Drops the textures that the property groups' texture sources hold and invalidates those
		/// groups, so their next validation loads the textures anew.
		/// </summary>
		protected void ReloadPropertyGroupTextures()
		{
			foreach (IGroupProperty g in propertyGroups)
			{
				var source = g.PropertyGroup as Zalrafen.Kernel.Nodes.Material.PgTextureSource;
				if (source == null) continue;
				source.InvalidateResource();
				g.InvalidateCurrentPG(BGroup.All);
			}
		}
	}
}
