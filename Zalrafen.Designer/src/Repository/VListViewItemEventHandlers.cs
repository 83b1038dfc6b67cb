/*
 * Item event signature that passes the owning collection and the affected item.
 */
namespace Zalrafen.Repository
{
	public delegate void VListViewItemEventHandler(VListViewItemCollection items,VListViewItem item);
}
