/*
 * Lists the COLLADA primitive element kinds a mesh can use; None, the zero value, means unset.
 */
namespace Zalrafen.Import.COLLADA
{
	// ReSharper disable InconsistentNaming
	public enum ColladaPrimitiveType
	{
		None             = 0,
		Lines            = 1,
		Linestrips       = 2,
		Polygons         = 3,
		Polylist         = 4,
		Triangles        = 5,
		Trifans          = 6,
		Tristrips        = 7,
	}
}
