using System;
using System.Windows.Forms;
using Zalrafen.Kernel.Animation;

namespace Zalrafen.Designer
{
	partial class AnimationEditControl
	{
		// Handlers of ShowPropertyPaneChanged, TimeLineChanged and FreeLogicDoubleClick.
		EventHandler showPropertyPaneChangedHandler;
		EventHandler timeLineChangedHandler;
		MouseEventHandler freeLogicDoubleClickHandler;

		/// <summary>A double click on empty space of the logic view.</summary>
		public event MouseEventHandler FreeLogicDoubleClick
		{
			add { freeLogicDoubleClickHandler += value; }
			remove { freeLogicDoubleClickHandler -= value; }
		}

		/// <summary>The context menu was asked for on a channel tree node (right press, then drag).</summary>
		public event TreeNodeEventHandler TreeNodeContextMenu;

		private void OnTreeNodeContextMenu(TreeNodeDT dt)
		{
			if (TreeNodeContextMenu != null) TreeNodeContextMenu(this, dt.TreeNode);
		}

		/// <summary>
		/// The shown slice's keyframes changed: the selection's time span and the view follow.
		/// </summary>
		private void slice_SliceChanged(object sender, ISlice changed)
		{
			kfSelection.UpdateMinMax();
			Invalidate();
		}
	}
}
