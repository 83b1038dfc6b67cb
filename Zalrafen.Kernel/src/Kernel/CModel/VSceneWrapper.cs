using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Kernel.CModel
{
	/// <summary>
	/// Lists the files of the current project's data pools for remote file requests.
	/// </summary>
	public static class VSceneWrapper
	{
		/// <summary>Extensions (without dot) of script files in the Scripts pool root.</summary>
		public static readonly string[] ScriptExtensions = { "lua", "vnm" };

		/// <summary>Longest local path (MAX_PATH less the terminator) a listed file may have.</summary>
		const int MaxPathLength = 259;

		/// <summary>Local root folder of a data pool of the current renderer's project, or null.</summary>
		public static string GetDataPoolRoot(DataPool dataPool)
		{
			var uriManager = VCommonRemoting2.Renderer?.UriManager;
			if (uriManager == null) return null;
			return uriManager.GetLocalFSPathUnchecked(ZalrafenProjectSchemeManager.GetUri(dataPool, "/"));
		}

		/// <summary>
		/// All files below the pool's root folder, with paths relative to it (forward slashes).
		/// Hidden files are skipped unless includeHidden is set.
		/// </summary>
		public static IEnumerable<FileSystemFileInfo> GetFileListFromDataPool(DataPool dataPool, bool includeHidden)
		{
			var root = GetDataPoolRoot(dataPool);
			if (root == null || !Directory.Exists(root)) yield break;
			var dir = new DirectoryInfo(root);
			foreach (var fi in dir.EnumerateFiles("*", SearchOption.AllDirectories))
			{
				if (!includeHidden && (fi.Attributes & FileAttributes.Hidden) != 0) continue;
				var rel = fi.FullName.Substring(dir.FullName.Length).TrimStart('\\', '/');
				yield return new FileSystemFileInfo(new FilePath(rel)) { Length = fi.Length };
			}
		}

		/// <summary>
		/// Keeps the files a remote client can use: drops temporary and hidden-by-name files
		/// ("~", "." prefixes) unless includeHidden is set.
		/// </summary>
		public static IEnumerable<FileSystemFileInfo> FilterUsableFilesForNetwork(FileSystemFileInfo[] files, bool includeHidden)
		{
			foreach (var f in files)
			{
				var name = Path.GetFileName(f.Path.ToString());
				if (string.IsNullOrEmpty(name)) continue;
				if (!includeHidden && (name.StartsWith("~") || name.StartsWith("."))) continue;
				yield return f;
			}
		}

		/// <summary>Removes files whose local path in the pool would exceed MAX_PATH.</summary>
		public static List<FileSystemFileInfo> RemoveTooLongPath(List<FileSystemFileInfo> files, DataPool dataPool)
		{
			var root = GetDataPoolRoot(dataPool) ?? "";
			return files.Where(f => Path.IsPathRooted(f.Path.ToString())
				? f.Path.Length <= MaxPathLength
				: Path.Combine(root, f.Path.ToString()).Length <= MaxPathLength).ToList();
		}
	}
}
