namespace System
{
	/// <summary>Helpers of the kernel's UriManager.</summary>
	public static class UriManagerEx
	{
		/// <summary>The project file the URI manager resolves for; null without one.</summary>
		public static Zalrafen.Kernel.Sys.ProjectFile GetProjectFile(this Zalrafen.Kernel.IO.UriManager uriManager)
		{
			return uriManager?.ProjectFile;
		}
	}
}
