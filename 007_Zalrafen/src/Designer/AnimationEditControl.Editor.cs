using Zalrafen.Kernel.Animation;

namespace Zalrafen.Designer
{
	partial class AnimationEditControl
	{
		/// <summary>The channel tree node that has the keyboard focus, or null.</summary>
		public ChannelTreeNode TreeFocus
		{
			get { return TreeHasFocus == null ? null : TreeHasFocus.TreeNode; }
		}

		/// <summary>
		/// Shows the shown slice at the time line (the values jump there, no playing); with
		/// invalidateTargets the animated nodes are asked to redraw.
		/// </summary>
		public void Jump(bool invalidateTargets)
		{
			if (animation == null || slice == null) return;
			animation.Animate(slice, timeLine, AnimateMode.Jump);
			if (invalidateTargets) animation.InvalidateTargets();
		}

		/// <summary>While set, the animation editor leaves its slice tabs as they are.</summary>
		public bool NoUpdateSliceTabs
		{
			get { return noUpdateSliceTabs; }
		}
	}
}
