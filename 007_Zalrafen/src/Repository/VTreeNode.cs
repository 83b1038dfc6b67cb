namespace Zalrafen.Repository
{
	public delegate void VTreeNodeHandler(VTreeNodeCollection nodes,VTreeNode node,int index);
}
