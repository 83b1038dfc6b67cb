/*
 * Public delegate passing a sender and a ChannelTreeNode.
 */
using Zalrafen.Kernel.Animation;

namespace Zalrafen.Designer
{
  public delegate void TreeNodeEventHandler(
    object sender,
    ChannelTreeNode treeNode
   );
}
