using System;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Kernel.CModel
{
	/// <summary>
	/// A component that loads resources by address: it lists the addresses it uses (for
	/// publishing, import and the resource scans) and takes a new address in place of an old one.
	/// With test set, SetNewUri only answers whether the component uses oldUri.
	/// </summary>
	public interface IUriLoader
	{
		Uri[] GetURIs(UriManager uriManager, object context);
		bool SetNewUri(Uri newUri, Uri oldUri, bool test);
	}

	/// <summary>
	/// A component that reloads its resources when they changed.
	/// </summary>
	public interface IUriUpdate
	{
		void Reload();
	}
}
