using System.ComponentModel;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;

namespace Zalrafen.Kernel.IO
{
	/// <summary> Unpacks project archives. </summary>
	public static class VZipExtract
	{
		/// <summary>
		/// Extracts the archive into targetFolder; files there are kept unless overwrite is set.
		/// Returns the project file (.vzp) at the archive's top level, or null when it holds none.
		/// </summary>
		public static string Extract(string filename, string targetFolder, bool overwrite, bool doNotExtractVzpFiles, ProgressChangedEventHandler progress)
		{
			string project = null;
			using (var zip = new ZipFile(filename))
			{
				long i = 0;
				foreach (ZipEntry e in zip)
				{
					i++;
					if (!e.IsFile) continue;
					string target = Path.Combine(targetFolder, e.Name.Replace('/', Path.DirectorySeparatorChar));
					bool isVzp = Path.GetExtension(e.Name).ToLowerInvariant() == ".vzp";
					if (isVzp && e.Name.IndexOf('/') < 0) project = target;
					if ((isVzp && doNotExtractVzpFiles) || (!overwrite && File.Exists(target))) continue;
					Directory.CreateDirectory(Path.GetDirectoryName(target));
					using (Stream inp = zip.GetInputStream(e))
					using (Stream outp = File.Create(target))
						IOUtils.CopyStream(inp, outp, e.Size);
					progress?.Invoke(null, new ProgressChangedEventArgs((int)(i * 100 / zip.Count), e.Name));
				}
			}
			return project;
		}
	}
}
