/*
 * Tree view event signature that passes the view and the node concerned.
 */
using QWhale.Syntax;

namespace Zalrafen.Repository
{
	public delegate void VTreeViewHandler(VTreeView treeView, VTreeNode node);
}
