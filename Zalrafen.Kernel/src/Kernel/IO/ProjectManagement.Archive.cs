/*
 * Writes a project into an archive stream. The project is loaded from disk or taken as given, the
 * optional export.xml in its design folder is read and its pre-export steps are run, and then an
 * item tree is built, dependencies and sizes are computed, the default export options and then the
 * project's own options are applied, and the tree is written to the stream.
 */
using System;
using System.ComponentModel;
using System.IO;

namespace Zalrafen.Kernel.IO
{
  public static partial class ProjectManagement
  {
    public static void Archive(string projectFilePath, Stream stream, ProgressChangedEventHandler progress)
    {
      // Load ProjectFile and set directory manually
      Sys.ProjectFile p;
      // The project file is closed again before the archive is written.
      using (Stream inp = File.OpenRead(projectFilePath))
      {
        Version v;
        p = Sys.ProjectFile.FromStream(inp, out v);
      }

      // The loaded project is bound to the folder that holds its file before the tree is built.
      p.Initialize(Path.GetDirectoryName(projectFilePath));
      Archive(p, stream, progress, null);
    }
    public static void Archive(Sys.ProjectFile prjFile, Stream stream, ProgressChangedEventHandler progress, System.Windows.Forms.IWin32Window showDialogParent)
    {
      // Load and Run Export Options if availabel
      Export.ExportOptions export = null;
      try
      {
        // A missing export.xml is ignored silently; other errors are logged and archiving
        // continues. If reading succeeded but the pre-export step failed, the options are still
        // applied below.
        export = Export.ExportOptions.FromFile(Path.Combine(prjFile.ProjectDesignPath, "export.xml"));
        string cd = Environment.CurrentDirectory;
        try
        {
          // The current directory is switched to the design folder so that relative paths used by
          // the pre-export step resolve there; finally restores it even when the step throws.
          Environment.CurrentDirectory = prjFile.ProjectDesignPath;
          export.DoBeforeExport(true);
        }
        finally
        {
          Environment.CurrentDirectory = cd;
        }
      }
      catch (FileNotFoundException) { }
      catch (Exception x)
      {
        string msg = "Could not read export.xml: " + x.Message;
        VLog.Error("Project Maintenance", msg, VPopup.DesignOnly);
      }

      // The order matters: dependencies are scanned before sizes are updated, and the defaults are
      // applied before the project's own options.
      ProjectItem root = ProjectItem.GetProjectItems(prjFile, null);
      root.ScanDependencies(prjFile.UriManager, null);
      root.UpdateSizes(prjFile.UriManager, null);
      root.Apply(Export.ExportOptions.GetDefault());
      if (export != null)
      {
        root.Apply(export);
      }

      root.Archive(stream, prjFile.ProjectDesignPath, progress, true);
     }
  }

}
