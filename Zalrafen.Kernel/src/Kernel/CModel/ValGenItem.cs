using System.ComponentModel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel;

namespace Zalrafen.Kernel.CModel
{
	[System.Diagnostics.DebuggerDisplay("{Component} ({Groups})")]
	public struct ValGenItem
	{
		public VComponent Component;
		public BGroup Groups;

		public ValGenItem(VComponent Component, BGroup Groups)
		{
			this.Component = Component;
			this.Groups = Groups;
		}

		public void Clear()
		{
			Component = null;
			Groups = BGroup.None;
		}

		public bool ValidationNecessary()
		{
			// True when any of the item's groups is still marked invalid on the component.
			if ((Component.invalidGroups & Groups) != 0)
				return true;
			return false;
		}
	}
}
