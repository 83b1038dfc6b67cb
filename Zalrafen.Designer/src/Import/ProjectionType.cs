/*
 * Camera projection kinds; None comes first, so it is the zero default.
 */
namespace Zalrafen.Import
{
	public enum ProjectionType
	{
		None,
		FOV,
		Perspective,
		Orthogonal
	}
}
