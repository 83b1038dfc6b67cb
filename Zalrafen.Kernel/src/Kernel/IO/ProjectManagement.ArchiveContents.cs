/*
 * Reads from a local archive file either the project file stored at its root, together with its
 * assembly version, or the preview image. Each method opens the file, walks the ZIP entries in
 * order and returns the first match, or null when none is found.
 */
using System;
using System.IO;
using Zalrafen.Kernel.Sys;

namespace Zalrafen.Kernel.IO
{
  public static partial class ProjectManagement
  {

    public static ProjectFile GetProjectFileFromArchive(string path, out Version assemblyVersion)
    {
      // The version stays 0.0 when no root project file exists and null is returned.
      assemblyVersion = new Version(0, 0);
      if (path == null)
      {
        throw new ArgumentNullException("path");
      }

      using (System.IO.FileStream fs = System.IO.File.OpenRead(path))
      {
        ICSharpCode.SharpZipLib.Zip.ZipFile zip = new ICSharpCode.SharpZipLib.Zip.ZipFile(fs);
        foreach (ICSharpCode.SharpZipLib.Zip.ZipEntry ze in zip)
        {
          // The extension test is case-insensitive, and an empty directory part restricts the
          // match to root entries.
          if (System.IO.Path.GetExtension(ze.Name).ToLowerInvariant() == ".vzp" &&
            System.IO.Path.GetDirectoryName(ze.Name) == "")
          {
            // The project is parsed completely before the return leaves the using blocks and
            // closes the entry stream and the file.
            using (var s = zip.GetInputStream(ze))
              return ProjectFile.FromStream(s, out assemblyVersion);
          }
        }
      }

      return null;
    }

    public static System.Drawing.Image GetPreviewFromArchive(string path)
    {
      if (path == null)
      {
        throw new ArgumentNullException("path");
      }

      using (System.IO.FileStream fs = System.IO.File.OpenRead(path))
      {
        ICSharpCode.SharpZipLib.Zip.ZipFile zip = new ICSharpCode.SharpZipLib.Zip.ZipFile(fs);
        foreach (ICSharpCode.SharpZipLib.Zip.ZipEntry ze in zip)
        {
          // Exact names compared case-insensitively, so only a preview in the archive root can
          // match.
          if (ze.Name.Equals("preview.jpg", StringComparison.InvariantCultureIgnoreCase) ||
            ze.Name.Equals("preview.png", StringComparison.InvariantCultureIgnoreCase))
          {
            // The image keeps reading from the stream, so it stays open
            var s = new System.IO.MemoryStream();
            // Copying into memory lets the archive file close on return while the image stays
            // usable.
            IOUtils.CopyStream(zip.GetInputStream(ze), s, ze.Size);
            s.Position = 0;
            return System.Drawing.Image.FromStream(s);
          }
        }
      }

      return null;
    }
  }
}
