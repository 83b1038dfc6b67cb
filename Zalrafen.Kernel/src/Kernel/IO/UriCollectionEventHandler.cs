namespace Zalrafen.Kernel.IO
{
	/// <summary>
	/// Called with the resources an archive is about to read or write; the handler may cancel.
	/// </summary>
	public delegate void UriCollectionEventHandler(object sender, UriCollectionEventArgs e);
}
