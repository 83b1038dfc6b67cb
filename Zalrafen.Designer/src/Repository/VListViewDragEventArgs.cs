/*
 * Drag event signature that passes the source list view and its VItemDragEventArgs.
 */
using System.Windows.Forms;

namespace Zalrafen.Repository
{
	public delegate void VItemDragEventHandler(VListView listView, VItemDragEventArgs e);
}
