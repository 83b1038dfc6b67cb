namespace Zalrafen.Kernel.CModel
{
	/// <summary>
	/// A node inside a hierarchy container whose output leaves the container: while the container
	/// is inactive the scan skips its root but still follows the output proxies, so what hangs
	/// below them stays rendered (VLinkableContainer.AbsScan).
	/// </summary>
	[MetaData]
	public class VOutputProxy : VSingleLinkable
	{
		public VOutputProxy(VSite site, string name) : base(site, name)
		{
		}

		/// <summary>The container's output that this proxy stands for; null when none has it as proxy.</summary>
		public ILinkList LinkList
		{
			get
			{
				var owner = Parent as VLinkable;
				if (owner == null || owner.LinkLists == null) return null;
				foreach (ILinkList l in owner.LinkLists)
					if (l.Proxy == this) return l;
				return null;
			}
		}

		/// <summary>The place of <see cref="LinkList"/> among its owner's outputs; -1 without one.</summary>
		public int OutputIndex
		{
			get
			{
				var l = LinkList;
				return l == null ? -1 : l.Owner.LinkLists.IndexOf(l);
			}
		}
	}
}
