/*
 * Maps zalrafen addresses onto files under a project root folder. The host names a data pool, the
 * pool picks a subfolder, and the decoded path is resolved inside that subfolder. Each file
 * override parses the pool from the host, strips leading slashes from the decoded path and passes
 * the result through GetPoolFilePath, which refuses paths that resolve outside the pool folder.
 * One FileWatcher is created on the first watch and shared by later watch, unwatch and purge calls
 * until Dispose releases it. Pool listings walk the pool folder recursively and turn each relative
 * file path back into a pool address.
 */
using System;
using System.IO;
using System.Web;
using System.Collections;

namespace Zalrafen.Kernel.IO
{
	public class ZalrafenProjectSchemeManager : SchemeManager
	{
		public const string ZALRAFEN_SCHEME = "zalrafen";

		/// <summary>
		/// Null until WatchCore first runs; Dispose, UnwatchCore and PurgeWatches all tolerate it
		/// staying null.
		/// </summary>
		private FileWatcher fileWatcher;
		private static string[] schemes = new string[] { ZALRAFEN_SCHEME };
		public override string[] ManagedSchemes
		{
			get
			{
				return schemes;
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (fileWatcher != null) fileWatcher.Dispose();
				fileWatcher = null;
			}

			base.Dispose(disposing);
		}

		public ZalrafenProjectSchemeManager(string projectRootPath) : this(projectRootPath, false)
		{
		}

		public ZalrafenProjectSchemeManager(string projectRootPath, bool isReadOnly) : base(isReadOnly)
		{
			this.projectRootPath = projectRootPath;
		}

		/// <summary>
		/// Uses the pool's enum name as host and relPath as path; unlike ZalrafenUri.FromDataPool
		/// it returns a plain Uri.
		/// </summary>
		public static System.Uri GetUri(DataPool dataPool, string relPath)
		{
			UriBuilder builder = new UriBuilder(ZALRAFEN_SCHEME, dataPool.ToString());
			builder.Path = relPath;

			return builder.Uri;
		}

		/// <summary>
		/// Creates the folder of every pool except Project, plus Repository; Director maps to the
		/// root itself, so the root is created too, and existing folders are left as they are.
		/// </summary>
		public void CreateFolders()
		{
			foreach (DataPool pool in Enum.GetValues(typeof(DataPool)))
			{
				if (pool != DataPool.Project) Directory.CreateDirectory(FullPath(pool));
			}

			Directory.CreateDirectory(GetRepositoryPath());
		}

		/// <summary>
		/// Creates the pool folder only if it is missing; any failure, such as a bad root path, is
		/// swallowed and the caller sees no error.
		/// </summary>
		public void EnsureFolder(DataPool dataPool)
		{
			try
			{
				string path = FullPath(dataPool);
				if (!Directory.Exists(path))
				{
					Directory.CreateDirectory(path);
				}
			}
			catch
			{
				return;
			}
		}

		string GetDirectoryName(DataPool dataPool)
		{
			// A director (.vzd) lies in its project's folder: the Presenter's runner takes the folder it is played from as the project's.
			if (dataPool == DataPool.Director) return "";
			// Other pools use their enum name as folder name, e.g. Scenes gives <root>\Scenes.
			return dataPool.ToString();
		}
		
		string projectRootPath;
		public string ProjectRootPath
		{
			get { return projectRootPath; }
		}

		public string GetRepositoryPath()
		{
			return System.IO.Path.Combine(projectRootPath, "Repository");
		}

		public string FullPath(DataPool dataPool)
		{
			return Path.Combine(projectRootPath, GetDirectoryName(dataPool));
		}

		public string FullPath(DataPool dataPool, string relPath)
		{
			return Path.Combine(FullPath(dataPool), relPath);
		}

		/// <summary>
		/// Throws UnauthorizedAccessException when the resolved path leaves the pool folder,
		/// comparing case-insensitively. Example: root C:\P, pool Scenes and relPath "..\x.vzs"
		/// resolve to C:\P\x.vzs, which neither equals C:\P\Scenes nor starts with C:\P\Scenes\, so
		/// it throws; relPath "" is the pool folder itself and passes. The combined path is
		/// returned, not its normalised form.
		/// </summary>
		private string GetPoolFilePath(DataPool dataPool, string relPath)
		{
			// Trailing separators are trimmed so that appending one separator below gives a clean
			// prefix; a root such as C:\ becomes C: and the prefix C:\.
			string poolPath = Path.GetFullPath(FullPath(dataPool)).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
			string path = FullPath(dataPool, relPath);
			string fullPath = Path.GetFullPath(path);
			if (!fullPath.Equals(poolPath, StringComparison.OrdinalIgnoreCase) &&
				!fullPath.StartsWith(poolPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
				throw new UnauthorizedAccessException("Path is outside the data pool folder: " + relPath);
			return path;
		}
		
		#region Required by SchemeManager
		protected override bool ExistsCore(Uri uri)
		{
			DataPool pool = (DataPool) Enum.Parse(typeof(DataPool), uri.Host, true);
			// AbsolutePath keeps the leading '/', and the loop below strips it because
			// Path.Combine drops the pool folder when its second argument is rooted. Enum.Parse
			// ignores case because Uri lowercases the host, and it throws for a host that names no
			// pool.
			string relPath = UriManager.UrlPathDecode(uri.AbsolutePath);
			while ((relPath.Length > 0) && (relPath[0] == '/')) relPath = relPath.Substring(1);
			string path = GetPoolFilePath(pool, relPath);

			return File.Exists(path);
		}

		/// <summary>
		/// Any IOException, including a missing file, yields -1; an unknown pool or an out-of-pool
		/// path still throws.
		/// </summary>
		protected override long GetSizeCore(Uri uri, bool queryExtern)
		{
			DataPool pool;
			string relPath;
			long result;

			try
			{
				pool = (DataPool)Enum.Parse(typeof(DataPool), uri.Host, true);
				relPath = UriManager.UrlPathDecode(uri.AbsolutePath);
				while ((relPath.Length > 0) && (relPath[0] == '/')) relPath = relPath.Substring(1);
				result = new FileInfo(GetPoolFilePath(pool, relPath)).Length;
			}
			catch (IOException)
			{
				result = -1;
			}
			return result;
		}

		/// <summary>
		/// Resolves the path as GetLocalFSPathCore does but reads no file length, so it also works
		/// for files that do not exist yet.
		/// </summary>
		internal override string GetLocalFSPathUnchecked(Uri uri)
		{
			DataPool pool = (DataPool)Enum.Parse(typeof(DataPool), uri.Host, true);
			string relPath = UriManager.UrlPathDecode(uri.AbsolutePath);
			while ((relPath.Length > 0) && (relPath[0] == '/')) relPath = relPath.Substring(1);
			return GetPoolFilePath(pool, relPath);
		}

		/// <summary>
		/// The whole file is exposed: offset 0 and the file length, or length 0 for a directory;
		/// FileInfo.Length throws for a missing file.
		/// </summary>
		protected override string GetLocalFSPathCore(Uri uri, out long offset, out long length, KeepFilename keepFilename, bool isDirectory)
		{
			DataPool pool = (DataPool)Enum.Parse(typeof(DataPool), uri.Host, true);
			string relPath = UriManager.UrlPathDecode(uri.AbsolutePath);
			while ((relPath.Length > 0) && (relPath[0] == '/')) relPath = relPath.Substring(1);
			string path = GetPoolFilePath(pool, relPath);

			offset = 0;
			length = isDirectory ? 0 : new FileInfo(path).Length;

			return path;
		}

		protected override System.Uri[] GetEntriesCore(Uri pattern)
		{
			DataPool pool = (DataPool) Enum.Parse(typeof(DataPool), pattern.Host, true);
			string relPath = UriManager.UrlPathDecode(pattern.AbsolutePath);
			while ((relPath.Length > 0) && (relPath[0] == '/')) relPath = relPath.Substring(1);

			string poolDirPath = FullPath(pool);
			string parentDirPath = Path.GetDirectoryName(Path.Combine(poolDirPath, relPath));
			string parentRelativePath = Path.GetDirectoryName(relPath);
			GetPoolFilePath(pool, parentRelativePath);

			ArrayList list = new ArrayList();
			foreach (string file in Directory.GetFiles(parentDirPath, Path.GetFileName(relPath)))
				list.Add(ZalrafenUri.FromDataPool(pool, Path.Combine(parentRelativePath, Path.GetFileName(file))));

			return (Uri[]) list.ToArray(typeof(Uri));
		}

		protected override Stream GetReadStreamCore(Uri uri)
		{
			DataPool pool = (DataPool)Enum.Parse(typeof(DataPool), uri.Host, true);
			string relPath = UriManager.UrlPathDecode(uri.AbsolutePath);
			while ((relPath.Length > 0) && (relPath[0] == '/')) relPath = relPath.Substring(1);
			string path = GetPoolFilePath(pool, relPath);

			// FileShare.ReadWrite lets other readers and writers keep the file open while this
			// stream reads.
			return File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
		}

		/// <summary>
		/// Missing parent folders are created first; FileMode.Create truncates an existing file,
		/// and FileShare.None keeps others out while the stream is open.
		/// </summary>
		protected override Stream GetWriteStreamCore(Uri uri)
		{
			DataPool pool = (DataPool)Enum.Parse(typeof(DataPool), uri.Host, true);
			string relPath = UriManager.UrlPathDecode(uri.AbsolutePath);
			while ((relPath.Length > 0) && (relPath[0] == '/')) relPath = relPath.Substring(1);
			string path = GetPoolFilePath(pool, relPath);
			string dir = Path.GetDirectoryName(path);
			if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

			return File.Open(path, FileMode.Create, FileAccess.Write, FileShare.None);
		}

		/// <summary>
		/// A later UnwatchCore resolves its path the same way, so it passes the same path to the
		/// watcher.
		/// </summary>
		protected override void WatchCore(Uri uri, IWatchNotify notify, object stateObject)
		{
			if (fileWatcher == null)
				fileWatcher = new FileWatcher();

			DataPool pool = (DataPool) Enum.Parse(typeof(DataPool), uri.Host, true);
			string relPath = UriManager.UrlPathDecode(uri.AbsolutePath);
			while ((relPath.Length > 0) && (relPath[0] == '/')) relPath = relPath.Substring(1);
			string path = GetPoolFilePath(pool, relPath);
			
			fileWatcher.Watch(path, notify, stateObject);
		}

		protected override void UnwatchCore(Uri uri, IWatchNotify notify, object stateObject)
		{
			if (fileWatcher != null)
			{
				DataPool pool = (DataPool) Enum.Parse(typeof(DataPool), uri.Host, true);
				string relPath = UriManager.UrlPathDecode(uri.AbsolutePath);
				while ((relPath.Length > 0) && (relPath[0] == '/')) relPath = relPath.Substring(1);
				string path = GetPoolFilePath(pool, relPath);

				fileWatcher.Unwatch(path, notify, stateObject);
			}
		}

		public override void PurgeWatches()
		{
			if (fileWatcher != null)
				fileWatcher.Purge();
		}
		#endregion

		/// <summary>
		/// Every pool lists all files recursively except Scenes, which lists *.vrs only when both
		/// ProfessionalFeatures and VCommonRemoting.Runtime are true, and *.vzs otherwise. The
		/// array is built as ZalrafenUri[] and returned as Uri[] through array covariance.
		/// </summary>
		protected override Uri[] GetDataPoolItemsCore(DataPool dataPool)
		{
			string filter = "*.*";
			if (dataPool == DataPool.Scenes)
			{
				if (Zalrafen.License.LicInfo.ProfessionalFeatures)
				{
					if(Zalrafen.Kernel.CModel.VCommonRemoting.Runtime)
					{
						filter = "*.vrs";
					}
					else
					{
						filter = "*.vzs";
					}
				}
				else
				{
					filter = "*.vzs";
				}
			}
			string[] files = GetRelativeFiles(FullPath(dataPool), filter);


			ArrayList list = new ArrayList();
			foreach (string file in files)
				list.Add(ZalrafenUri.FromDataPool(dataPool, file));

			return (ZalrafenUri[]) list.ToArray(typeof(ZalrafenUri));
		}

		static string[] GetRelativeFiles(string path, string filter)
		{
			ArrayList list = new ArrayList();
			GetRelativeFiles2(list, path, filter, "");
			return (string[])list.ToArray(typeof(string));
		}
		
		/// <summary>
		/// Works depth-first: a folder's own files come before its subfolders' files, each prefixed
		/// with the relative folder, e.g. sub\x.vzs. The top call passes "", so top-level files
		/// have no prefix.
		/// </summary>
		static void GetRelativeFiles2(ArrayList list, string path, string filter, string folder)
		{
			string[] files = Directory.GetFiles(path, filter);
			foreach (string file in files) 
				list.Add(System.IO.Path.Combine(folder, Path.GetFileName(file)));

			foreach (string dir in Directory.GetDirectories(path))
			{
				GetRelativeFiles2(list, dir, filter, System.IO.Path.Combine(folder, Path.GetFileName(dir)));
			}
		}
	}
}
