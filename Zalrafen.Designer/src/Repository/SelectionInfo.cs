using System;
using System.Drawing;
using System.Windows.Forms;

namespace Zalrafen.Repository
{
	/// <summary>
	/// Name, description and image that travel with a dragged or pasted selection; the repository
	/// control proposes them for the new item and stores them with it.
	/// </summary>
	[Serializable]
	public class SelectionInfo
	{
		public string Name;
		public string Description;
		public Image Image;
		/// <summary>Whether the selection's top node is linkable (a tree node), and the interface it declares.</summary>
		public bool IsLinkable;
		[NonSerialized]
		public Zalrafen.Kernel.CModel.InterfaceDecl InterfaceDecl;

		/// <summary>Puts the info into a drag or clipboard data object, where FromDataObject finds it.</summary>
		public void ToDataObject(DataObject o)
		{
			o.SetData(typeof(SelectionInfo), this);
		}

		/// <summary>The info carried by the data object, or an empty one.</summary>
		public static SelectionInfo FromDataObject(IDataObject data)
		{
			SelectionInfo info = data == null ? null : data.GetData(typeof(SelectionInfo)) as SelectionInfo;
			return info ?? new SelectionInfo();
		}
	}
}
