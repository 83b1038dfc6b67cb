namespace Zalrafen.Kernel.IO
{
	/// <summary>
	/// How a scheme manager names the local file it makes for an address that has none on disk
	/// (SchemeManager.GetLocalFSPath).
	/// </summary>
	public enum KeepFilename
	{
		/// <summary>Any temporary name.</summary>
		No,
		/// <summary>A temporary name with the address's extension.</summary>
		Extension,
		/// <summary>The address's own file name.</summary>
		Yes,
		/// <summary>A path handed to scripts.</summary>
		Scripting,
	}
}
