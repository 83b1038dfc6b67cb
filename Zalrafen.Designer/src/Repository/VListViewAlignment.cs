/*
 * Two layout alignments for a VListView; TopRight is the zero default.
 */
namespace Zalrafen.Repository
{
	public enum VListViewAlignment
	{
		TopRight,
		TopDown
	}
}
