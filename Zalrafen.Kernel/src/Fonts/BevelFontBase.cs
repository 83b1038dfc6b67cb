namespace Zalrafen.Fonts
{
	#region public struct BevelVector
	/// <summary>
	/// Very primitive structure used to get the vertex positions and 
	/// the normals for one side of the bevel.
	/// </summary>
	public struct BevelVector
	{
		/// <summary>
		/// The position on one side of the bevel, paired with that side's normal.
		/// </summary>
		public SlimDX.Vector3 Position;

		public SlimDX.Vector3 BevelNormal;

		public BevelVector(SlimDX.Vector3 position, SlimDX.Vector3 bevelNormal)
		{
			this.Position = position;
			this.BevelNormal = bevelNormal;
		}
	}
	#endregion

	/// <summary>
	/// Represents the normal vectors to the edges.
	/// </summary>
	public struct EdgeNormalVectors
	{
		/// <summary>
		/// Edge Normals to the left of edge
		/// </summary>
		public SlimDX.Vector2 LeftNormal;

		/// <summary>
		/// Edge Normals to the right of edge
		/// </summary>
		public SlimDX.Vector2 RightNormal;

		/// <summary>
		/// Holds both edge normals, one to each side of the edge.
		/// </summary>
		public EdgeNormalVectors(SlimDX.Vector2 left, SlimDX.Vector2 right)
		{
			this.LeftNormal = left;
			this.RightNormal = right;
		}
	}

}
