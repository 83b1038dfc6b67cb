/*
 * Lists COLLADA input semantics, covering both mesh vertex attributes and animation sampler
 * channels; None is zero.
 */
namespace Zalrafen.Import.COLLADA
{
	public enum SemanticType
	{
		None           = 0,
		Vertex         = 1,
		Normal         = 2,
		Tangent        = 3,
		Binormal       = 4,
		Texcoord       = 5,
		Input          = 6,
		Output         = 7,
		In_Tangent     = 8,
		Out_Tangent    = 9,
		Interpolation  = 10
	}
}
