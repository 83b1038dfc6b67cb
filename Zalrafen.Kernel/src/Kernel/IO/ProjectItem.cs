using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;

namespace Zalrafen.Kernel.IO
{
	/// <summary>
	/// A project's design folder as the root of what a project archive takes: the files the export
	/// filters select, and the files the project's scenes and repository use.
	/// </summary>
	public class ProjectItem
	{
		private readonly string folder;
		private readonly List<KeyValuePair<ScanFilter, bool?>> filters = new List<KeyValuePair<ScanFilter, bool?>>();
		private readonly HashSet<string> dependencies = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

		private ProjectItem(string folder)
		{
			this.folder = Path.GetFullPath(folder);
		}

		public static ProjectItem GetProjectItems(Sys.ProjectFile prjFile, ProgressChangedEventHandler progress)
		{
			return new ProjectItem(prjFile.ProjectDesignPath);
		}

		/// <summary>The bytes the archive takes (after <see cref="UpdateSizes"/>).</summary>
		public long Size { get; private set; }

		/// <summary>Adds the files inside the folder that the project's scenes and repository items use.</summary>
		public void ScanDependencies(UriManager uriManager, ProgressChangedEventHandler progress)
		{
			var uris = new Dictionary<Uri, int>();
			Persistence.MergeAllSceneUris(uriManager, uris);
			Persistence.MergeAllRepositoryUris(uriManager, uris);
			foreach (Uri uri in uris.Keys)
			{
				string path = Path.GetFullPath(uriManager.GetLocalFSPathUnchecked(uri));
				if (path.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) && File.Exists(path))
					dependencies.Add(path.Substring(folder.Length + 1));
			}
		}

		public void UpdateSizes(UriManager uriManager, ProgressChangedEventHandler progress)
		{
			Size = 0;
			foreach (string f in GetFiles())
				Size += new FileInfo(Path.Combine(folder, f)).Length;
		}

		/// <summary>Adds the options' filters; of the filters that match an item, the one applied last decides.</summary>
		public void Apply(Export.ExportOptions options)
		{
			if (options.Filters == null) return;
			foreach (Export.FilterBase f in options.Filters)
				filters.Add(new KeyValuePair<ScanFilter, bool?>(new ScanFilter(f.Filter, f.FilterType), f.Selected));
		}

		/// <summary>
		/// The files (relative to the folder) the archive takes: an item no filter decides (auto) follows
		/// its folder; the root is not selected. The dependencies come in whatever the filters say.
		/// </summary>
		public List<string> GetFiles()
		{
			var files = new List<string>();
			Collect(folder, "", false, files);
			foreach (string d in dependencies)
				if (!files.Contains(d.Replace('\\', '/'))) files.Add(d.Replace('\\', '/'));
			return files;
		}

		private void Collect(string full, string rel, bool selected, List<string> files)
		{
			foreach (string f in Directory.GetFiles(full))
			{
				string r = rel.Length == 0 ? Path.GetFileName(f) : rel + "/" + Path.GetFileName(f);
				if (Select(r, FilterType.File, selected)) files.Add(r);
			}
			foreach (string d in Directory.GetDirectories(full))
			{
				string r = rel.Length == 0 ? Path.GetFileName(d) : rel + "/" + Path.GetFileName(d);
				Collect(d, r, Select(r, FilterType.Directory, selected), files);
			}
		}

		private bool Select(string rel, FilterType type, bool inherited)
		{
			bool result = inherited;
			foreach (var f in filters)
				if ((f.Key.Type & type) != 0 && f.Value.HasValue && f.Key.Regex != null && f.Key.Regex.IsMatch(f.Key.IsPath ? rel : Path.GetFileName(rel)))
					result = f.Value.Value;
			return result;
		}

		/// <summary>Writes the selected files as a zip archive, named relative to <paramref name="basePath"/>.</summary>
		public void Archive(Stream stream, string basePath, ProgressChangedEventHandler progress, bool closeStream)
		{
			List<string> files = GetFiles();
			using (var zip = new ZipOutputStream(stream) { IsStreamOwner = closeStream })
			{
				for (int i = 0; i < files.Count; i++)
				{
					zip.PutNextEntry(new ZipEntry(files[i]));
					using (Stream inp = File.OpenRead(Path.Combine(basePath, files[i])))
						IOUtils.CopyStream(inp, zip);
					progress?.Invoke(this, new ProgressChangedEventArgs((i + 1) * 100 / files.Count, files[i]));
				}
			}
		}
	}
}
