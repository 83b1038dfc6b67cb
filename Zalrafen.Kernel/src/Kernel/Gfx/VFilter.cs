namespace Zalrafen.Kernel.Gfx
{
	/// <summary>How a stretched copy of a texture samples its source (the engine's StretchRect filter).</summary>
	public enum VFilter
	{
		None = 0,
		Point = 1,
		Linear = 2,
	}
}
