/*
 * Carries the dragged list view items and an index, where Item is the first of the items or null
 * when the array is empty.
 */
using System;

namespace Zalrafen.Repository
{
	public class VItemDragEventArgs : System.EventArgs
	{
		VListViewItem item;
		VListViewItem[] items;
		int index;
		
		public VListViewItem Item
		{
			get{return item;}
		}
		public VListViewItem[] Items
		{
			get{return items;}
		}
		public int Index
		{
			get{return index;}
		}
		
		public VItemDragEventArgs(VListViewItem[] items, int index)
		{
			this.items = items;
			this.item = items.Length > 0 ?  items[0] : null;
			this.index = index;
		}
	}
}
