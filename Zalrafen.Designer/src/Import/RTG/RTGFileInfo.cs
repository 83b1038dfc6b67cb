/*
 * A plain value struct that carries an object count and twelve boolean flags. The constructor
 * fills them from its arguments in the same order they are declared.
 */
namespace Zalrafen.Import.RTG
{
	public struct RTGFileInfo
	{
		public int numObjects;
		public bool vert_norms;
		public bool vert_colors;
		public bool tex_coords;
		public bool poly_norms;
		public bool hierarchy;
		public bool local;
		public bool index_counters;
		public bool materials;
		public bool animation;
		public bool all_nodes;
		public bool decomp;
		public bool degrees;

		/// <summary>
		/// Every field must be supplied. By contrast, default(RTGFileInfo) gives zero objects and
		/// every flag false, and because this is a struct, assignment copies the whole set.
		/// </summary>
		public RTGFileInfo(int numObjects, bool vert_norms, bool vert_colors, bool tex_coords, bool poly_norms, bool hierarchy, bool local, bool index_counters, bool materials, bool animation, bool all_nodes, bool decomp, bool degrees)
		{
			this.numObjects = numObjects;
			this.vert_norms = vert_norms;
			this.vert_colors = vert_colors;
			this.tex_coords = tex_coords;
			this.poly_norms = poly_norms;
			this.hierarchy = hierarchy;
			this.local = local;
			this.index_counters = index_counters;
			this.materials = materials;
			this.animation = animation;
			this.all_nodes = all_nodes;
			this.decomp = decomp;
			this.degrees = degrees;
		}
	}
}
