/*
 * Image highlighting styles for a VListView; None is the zero default.
 */
namespace Zalrafen.Repository
{
	public enum VListViewImageHighlighting
	{
		None,
		BlurPopup,
		Surrounding,
		Shadow,
		Disabled
	}
}
