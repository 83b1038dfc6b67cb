namespace Zalrafen.Kernel.Gfx
{
	/// <summary>The parameter set of a resource that has none (any more): an empty value, so it passes
	/// VResourceManager.CheckParameterSet and equals every other PS_NULL.</summary>
	public struct PS_NULL
	{
	}
}
