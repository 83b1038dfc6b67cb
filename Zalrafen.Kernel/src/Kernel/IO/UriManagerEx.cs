using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;

namespace System
{
	/// <summary>UriManager calls that name the pool by DataPoolEx (Persistence), and the project behind a manager.</summary>
	public static class UriManagerEx
	{
		/// <summary>The items of a pool, for callers that name it by DataPoolEx.</summary>
		public static Uri[] GetDataPoolItems(this UriManager manager, DataPoolEx pool)
		{
			return manager.GetDataPoolItems(UriEx.ToDataPool(pool));
		}

		/// <summary>The project whose addresses the manager resolves.</summary>
		public static ProjectFile GetProjectFile(this UriManager manager)
		{
			return manager == null ? null : manager.ProjectFile;
		}

		/// <summary>The project's root folder (its design path) on this machine.</summary>
		public static string GetSolbeDorootPath(this UriManager manager)
		{
			ProjectFile project = GetProjectFile(manager);
			return project == null ? null : project.ProjectDesignPath;
		}
	}
}
