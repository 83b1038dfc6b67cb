/*
 * Five border styles for a VListView; None is the zero default.
 */
namespace Zalrafen.Repository
{
	public enum VListViewBorder
	{
		None,
		HBraces,
		VBraces,
		Corners,
		Solid
	}
}
