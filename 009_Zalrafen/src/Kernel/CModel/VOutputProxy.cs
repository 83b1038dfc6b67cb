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
	}
}
