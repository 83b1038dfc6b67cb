using System;
using System.IO;
using System.Windows.Forms;
using System.Collections;
using System.Reflection;

using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.CModel;
using Zalrafen.Designer.Shared;

using SlimDX;

namespace Zalrafen.Import
{
  /// <summary>
  /// A base class that makes it and importer easy on you.
  /// </summary>
  public abstract class ImporterBase : IImporter
  {
    #region IImporter Members

    /// <summary>
    /// Gets a description of what kind of files this importer can import.
    /// </summary>
    public abstract string Name { get; }

    /// <summary>
    /// The type of elements to import to
    /// </summary>
    public abstract ImporterType ImporterType { get; }

    /// <summary>
    /// Can be used to return the default, initial option object. 
    /// It will be displayed and offered to the user, when the import function gets called.
    /// </summary>
    public abstract object DefaultOptions { get; }

    /// <summary>
    /// Gets a string containing the filter for the OpenFileDialog.
    /// </summary>
    public abstract string GetFilter();

    /// <summary>
    /// Gets all the extensions this importer can handles
    /// </summary>
    public abstract string[] GetManagedExtensions();

    /// <summary>
    /// Takes a path or a dotted extension such as ".obj" or "model.obj" and compares the part after
    /// the last dot case-insensitively. A bare "obj" has no extension and matches nothing.
    /// </summary>
    bool IImporter.CanManageExtension(string extension)
    {
      string ext = Path.GetExtension(extension);
      while (ext.StartsWith(".")) ext = ext.Substring(1);

      string[] Exts = this.GetManagedExtensions();
      if (Exts != null)
        foreach (string e in Exts)
          if (e != null && string.Compare(e, ext, true) == 0)
            return true;

      return false;
    }

    /// <summary>
    /// This function tests a Stream if it contains a file this importer can manage.
    /// This function should fail silently in all cases!
    /// </summary>
    bool IImporter.TestStreamForFormat(Stream importStream)
    {
      // Seeking is required because the position is restored after the test.
      if (importStream == null || !importStream.CanRead || !importStream.CanSeek)
        return false;

      // Any exception, including one from reading Position, counts as not this format.
      try
      {
        long pos = importStream.Position;
        try
        {
          pos = importStream.Position;
          return this.TestStreamForFormat(importStream);
        }
        finally
        {
          // Restored even when the test throws, so the next importer reads from the same place.
          importStream.Position = pos;
        }
      }
      catch
      {
      }

      return false;
    }

    protected abstract bool TestStreamForFormat(Stream importStream);

    bool IImporter.Import(SlimDX.Direct3D9.Device device, string path, UriManager uriManager, IVContainer container, VLinkable selected, object options)
    {
      if (uriManager == null) throw new ArgumentNullException("No UriManager", "uriManager");
      if (container == null) throw new ArgumentNullException("No target Container to import to", "container");

      return this.Import(device, path, uriManager, container, selected, new TreeBuilder(container.Site), options);

    }

    protected abstract bool Import(SlimDX.Direct3D9.Device device, string path, UriManager uriManager, IVContainer container, VLinkable selected, TreeBuilder treeBuilder, object options);

    #endregion
  }

  /// <summary>
  /// Manages all Importing
  /// </summary>
  public class ImportManager
  {
    /// <summary>
    /// Later calls return at once, so only assemblies loaded by the first call are scanned.
    /// </summary>
    private static bool isInitialized = false;
    private static Hashtable importers;

    public static void Initialize()
    {
      if (isInitialized) return;
      isInitialized = true;
      importers = new Hashtable();

      //Now ask all assemblies, if they can add any IImporters
      foreach (System.Reflection.Assembly a in AppDomain.CurrentDomain.GetAssemblies())
      {
        Type[] types;
        try { types = a.GetTypes(); }
        catch (ReflectionTypeLoadException ex) { types = ex.Types; }
        foreach (Type t in types)
        {
          // Each concrete importer needs a parameterless constructor; one that fails is logged and
          // skipped.
          if (t != null && t.IsClass && !t.IsAbstract && typeof(IImporter).IsAssignableFrom(t))
          {
            try
            {
              IImporter i = Activator.CreateInstance(t) as IImporter;
              AddImporter(i);
            }
            catch (Exception e)
            {
              VLog.Error("ImportManager", "Failed to initialize Importer.", e);
            }
          }
        }
      }

    }

    /// <summary>
    /// Manually adds an importer
    /// </summary>
    public static void AddImporter(IImporter importer)
    {
      // Null importers and ImporterType.None are ignored; the same importer can be listed twice.
      if (importer == null) return;
      ImporterType t = importer.ImporterType;
      if (t == ImporterType.None) return;

      ArrayList al = (ArrayList)importers[t];
      if (al == null)
      {
        al = new ArrayList();
        importers.Add(t, al);
      }

      al.Add(importer);
    }

    /// <summary>
    /// Tests weather there are any importers for the requested type.
    /// </summary>
    public static bool CanImport(ImporterType impType)
    {
      // Requires Initialize to have run, since importers is null before that.
      return importers.ContainsKey(impType);

    }

    /// <summary>
    /// Imports a File to the container
    /// </summary>
    public static bool ImportFile(SlimDX.Direct3D9.Device device, ImporterType impType, UriManager uriManager, IVContainer containter, VLinkable selected)
    {
      //Build Filter

      string Filter = "";
      ArrayList al = (ArrayList)importers[impType];
      if (al != null) //Found any Importers?
      {
        // E.g. importers handling {"obj"} and {"3ds","x"} give "All Supported Formats
        // |*.obj;*.3ds;*.x;". GetFilter must return description|pattern pairs to keep the filter
        // valid.
        Filter += "All Supported Formats |";
        foreach (IImporter i in al)
        {

          string[] Exts = i.GetManagedExtensions();
          string exts = "";
          if (Exts != null && Exts.Length > 0)
          {
            for (int j = 0; j < Exts.Length; j++)
              exts += "*." + Exts[j] + ";";
          }
          Filter += exts;

        }

        foreach (IImporter i in al)
        {
          string f = i.GetFilter();
          if (f != null)
            Filter += "|" + f;
        }

      }


      //Open OpenFileDialog

      OpenFileDialog fileOpen = new OpenFileDialog();

      fileOpen.Title = "Import " + impType.ToString();
      fileOpen.Filter = Filter;

      // With no importers for the type the dialog still opens with an empty filter and nothing is
      // imported.
      if (fileOpen.ShowDialog() == DialogResult.OK && al != null)
      {

        //Find right importer based on extension
        string path = fileOpen.FileName;
        string ext = System.IO.Path.GetExtension(path);

        //Start Import
        foreach (IImporter i in al)
        {
          // Importers are checked in registration order; the first that claims the extension
          // handles the file.
          if (i.CanManageExtension(ext))
          {
            //Get Options via PropertyEditor

            object options = i.DefaultOptions;
            // Two stored locations are tried, with the first GetStream argument false then true;
            // the first that deserializes without throwing ends the loop.
            for (int j = 0; j < 2; j++)
            {
              try
              {
                using (Stream s = DesignIO.GetStream(j == 1, false, DesignIO.StdStorage.ImporterOptions, i.Name))
                {
                  object o = new VBinaryFormatter().Deserialize(s);
                  // Stored options of another type are ignored and the defaults kept.
                  if (o != null && options.GetType().IsAssignableFrom(o.GetType()))
                    options = o;
                }
                break;
              }
              catch { }
            }

            if (VDesigner.Dialogs.EditDataViaPropertyEditor(i.Name + " Import Options", options) == DialogResult.OK)
            {
              //Store options
              try
              {
                // Saved before importing, so edits are kept even if the import fails; write errors
                // are ignored.
                using (Stream s = DesignIO.GetStream(false, true, DesignIO.StdStorage.ImporterOptions, i.Name))
                {
                  new VBinaryFormatter().Serialize(s, options);
                }
              }
              catch { }

              //Call Import
              try
              {
                // EndUpdate runs in finally so the site is not left updating when Import throws;
                // the exception still propagates.
                containter.Site.BeginUpdate();
                return i.Import(device, path, uriManager, containter, selected, options);
              }
              finally
              {
                containter.Site.EndUpdate();
              }
            }
          }
        }
      }

      // A cancelled dialog, an unmatched extension or a cancelled options editor also report true.
      return true;


    }

  }

}
