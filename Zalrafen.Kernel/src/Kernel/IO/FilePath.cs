using System;
using System.IO;

namespace Zalrafen.Kernel.IO
{
	/// <summary>
	/// A file path kept with forward slashes, as data pool listings report it. It is either
	/// relative to a pool or an absolute local path (a root under which generated files live).
	/// </summary>
	public class FilePath
	{
		readonly string path;
		readonly UriManager uriManager;

		public FilePath(string path) : this(path, null) { }

		public FilePath(string path, UriManager uriManager)
		{
			this.path = (path ?? "").PathMakeForward();
			this.uriManager = uriManager;
		}

		public int Length => path.Length;

		/// <summary>Extension including the leading dot, or "" if there is none.</summary>
		public string Extension => System.IO.Path.GetExtension(path);

		public string Substring(int startIndex) => path.Substring(startIndex);

		/// <summary>Appends a relative path below this one.</summary>
		public FilePath Combine(string relPath)
		{
			relPath = (relPath ?? "").PathMakeForward().TrimStart('/');
			return new FilePath(path.Length == 0 ? relPath : EnsureLE(path) + relPath, uriManager);
		}

		/// <summary>The local file this path names, where generated files are written.</summary>
		public string TempFile => path;

		/// <summary>Local file system path of a uri: file uris directly, others through the UriManager.</summary>
		public string GetPathFromUri(Uri uri)
		{
			if (uri.IsFile) return uri.LocalPath;
			return uriManager != null ? uriManager.GetLocalFSPathUnchecked(uri) : null;
		}

		/// <summary>Ensures a non-empty directory path ends with a slash; "" stays "".</summary>
		public static string EnsureLE(string dir)
		{
			dir = (dir ?? "").PathMakeForward();
			return dir.Length == 0 || dir.EndsWith("/") ? dir : dir + "/";
		}

		public static FilePath FromUriExternal(Uri uri)
		{
			return new FilePath(uri.IsFile ? uri.LocalPath : Uri.UnescapeDataString(uri.AbsolutePath));
		}

		public override string ToString() => path;

		public static implicit operator string(FilePath p) => p?.path;
	}

	/// <summary>Path and string helpers used by the data pool listings.</summary>
	public static class FilePathStringEx
	{
		public static string PathMakeForward(this string s) => s?.Replace('\\', '/');

		public static string PathMakeBackslash(this string s) => s?.Replace('/', '\\');

		public static int LastIndexOfEx(this string s, string value) => s.LastIndexOf(value, StringComparison.Ordinal);

		public static bool Contains(this string s, string value, StringComparison comparison) => s.IndexOf(value, comparison) >= 0;
	}

	/// <summary>One file of a data pool listing: its path and its size in bytes.</summary>
	public class FileSystemFileInfo
	{
		public FileSystemFileInfo(FilePath path) { Path = path; }

		public FilePath Path { get; set; }
		public long Length { get; set; }
	}
}
