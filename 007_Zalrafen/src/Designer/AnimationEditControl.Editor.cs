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

		/// <summary>While set, the animation editor leaves its slice tabs as they are.</summary>
		public bool NoUpdateSliceTabs
		{
			get { return noUpdateSliceTabs; }
		}
	}
}
