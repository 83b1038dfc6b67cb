using System;

namespace Zalrafen.Designer
{
	/// <summary>
	/// What a tool box entry carries while dragged: the entry and the type of node it creates.
	/// </summary>
	internal class VToolBoxDragDropItem
	{
		readonly VToolBox.TBItem item;

		public VToolBoxDragDropItem(VToolBox.TBItem item)
		{
			this.item = item;
		}

		public VToolBox.TBItem TBItem { get { return item; } }

		/// <summary>The node type the entry creates.</summary>
		public Type Type { get { return item.ItemType; } }
	}
}
