using System;
using System.Windows.Forms;

namespace Zalrafen.Designer
{
	partial class AnimationEditControl
	{
		// Handlers of ShowPropertyPaneChanged, TimeLineChanged and FreeLogicDoubleClick.
		EventHandler gf;
		EventHandler gg;
		MouseEventHandler go;

		/// <summary>A double click on empty space of the logic view.</summary>
		public event MouseEventHandler FreeLogicDoubleClick
		{
			add { go += value; }
			remove { go -= value; }
		}

		/// <summary>The context menu was asked for on a channel tree node (right press, then drag).</summary>
		public event TreeNodeEventHandler TreeNodeContextMenu;

		private void OnTreeNodeContextMenu(TreeNodeDT dt)
		{
			if (TreeNodeContextMenu != null) TreeNodeContextMenu(this, dt.TreeNode);
		}
	}
}
