namespace Zalrafen.Kernel.Engine
{
	/// <summary>
	/// The textures of a 3D layer's G-buffer that an image post-process pass reads: the colour
	/// targets, depth, normals and positions.
	/// </summary>
	public enum TextureIndex
	{
		Primary = 0,
		Secondary = 1,
		Tertiary = 2,
		Depth = 3,
		Normal = 4,
		Position = 5,
	}
}
