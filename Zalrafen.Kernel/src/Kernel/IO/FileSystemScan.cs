/*
 * Collects the relative paths of files under a root folder, keeping a file only when an include
 * filter matches it and no exclude filter does. ScanFilter turns a wildcard pattern into a
 * case-insensitive regex on first use and records whether the pattern is matched against the
 * relative path or just the name. Directories are tested the same way with directory-type filters
 * before they are entered, so a rejected folder is skipped with everything below it. The scan runs
 * depth-first, listing a folder's files before descending into its subfolders.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.IO;

namespace Zalrafen.Kernel.IO
{
  /// <summary>
  /// A wildcard pattern ('*', '?', '/') plus whether it applies to files, directories or both.
  /// </summary>
  public sealed class ScanFilter
  {
    /// <summary>
    /// A single "*" filter for both kinds, so every file and folder is included unless excluded.
    /// </summary>
    public static readonly ScanFilter[] DefaultProjectInclusion
      = new ScanFilter[]
    {
      new ScanFilter("*", FilterType.Both),
    };

    /// <summary>
    /// Editor and backup names and version-control files are excluded by name anywhere; the filters
    /// starting with '/' are anchored at the scan root, e.g. only the top-level Archives folder is
    /// skipped.
    /// </summary>
    public static readonly ScanFilter[] DefaultProjectExclusion
      = new ScanFilter[]
    {
      new ScanFilter("~*", FilterType.Both),
      new ScanFilter("#*#", FilterType.Both),
      new ScanFilter("%*%", FilterType.Both),
      new ScanFilter("._", FilterType.Both),

      new ScanFilter("CVS", FilterType.Both),
      new ScanFilter(".cvsignore", FilterType.Both),
      new ScanFilter("SCCS", FilterType.Both),
      new ScanFilter("vssver.scc", FilterType.Both),
      new ScanFilter("mssccprj.scc", FilterType.Both),
      new ScanFilter("vssver2.scc", FilterType.Both),
      new ScanFilter(".svn", FilterType.Both),
      new ScanFilter(".DS_Store", FilterType.Both),

      // more file ignore filters
      new ScanFilter("*.vrs", FilterType.File),
      
      new ScanFilter("/export.xml", FilterType.File),
      new ScanFilter("/Scenes/*.bak", FilterType.File),

      // directory ignore filter
      new ScanFilter("/Archives", FilterType.Directory),
      new ScanFilter("/Presentations", FilterType.Directory),
      new ScanFilter("/AutoImport", FilterType.Directory),
      new ScanFilter("/XMS", FilterType.Directory),
    };

    /// <summary>
    /// The same name-based filters as the default exclusion, plus the root export.xml, without the
    /// *.vrs and root-folder filters.
    /// </summary>
    public static readonly ScanFilter[] CleanupProjectExclusion
      = new ScanFilter[]
    {
      new ScanFilter("~*", FilterType.Both),
      new ScanFilter("#*#", FilterType.Both),
      new ScanFilter("%*%", FilterType.Both),
      new ScanFilter("._", FilterType.Both),

      new ScanFilter("CVS", FilterType.Both),
      new ScanFilter(".cvsignore", FilterType.Both),
      new ScanFilter("SCCS", FilterType.Both),
      new ScanFilter("vssver.scc", FilterType.Both),
      new ScanFilter("mssccprj.scc", FilterType.Both),
      new ScanFilter("vssver2.scc", FilterType.Both),
      new ScanFilter(".svn", FilterType.Both),
      new ScanFilter(".DS_Store", FilterType.Both),

      // more file ignore filters
      new ScanFilter("/export.xml", FilterType.File),

    };


    public ScanFilter(string filter, FilterType type)
    {
      this.filter = filter;
      this.type = type;
    }

    private string filter;
    public string Filter
    {
      get { return this.filter; }
    }

    private FilterType type;
    public FilterType Type
    {
      get { return this.type; }
    }



    /// <summary>
    /// Built lazily by the Regex getter and cached for later calls.
    /// </summary>
    private Regex regex;

    /// <summary>
    /// Set only while the regex is built, which is why IsPath reads Regex first.
    /// </summary>
    private bool isPath;
    public Regex Regex
    {
      get
      {
        if (regex == null && filter != null)
        {
          string cur = filter;

          // split on '/'
          int i = cur.IndexOf(Path.DirectorySeparatorChar);
          // Falls back to '/' so that patterns written with '/' are recognised as paths on any
          // platform.
          if (i < 0)
            i = cur.IndexOf('/');

          // only files
          isPath = i >= 0;

          // remove "/" at beginning
          while (cur.Length > 0 && (cur[0] == '/' || cur[0] == Path.DirectorySeparatorChar))
            cur = cur.Substring(1);

          // Separators, wildcards and the '?' are swapped for control-character placeholders so
          // Regex.Escape leaves them alone; they are turned into regex syntax afterwards.
          cur = cur.Replace('/', '\x03')
                   .Replace(Path.DirectorySeparatorChar, '\x03');

          cur = Regex.Escape(cur.Replace('?', '\x01')
                                .Replace('*', '\x02'));

          cur = cur.Replace("\x01", ".")
                   .Replace("\x02", ".*")
                   .Replace("\x03", @"[/\\]");

          // Name patterns and patterns with a leading separator are anchored to the whole input; a
          // path pattern with an inner separator only, such as "a/b", stays unanchored and matches
          // anywhere in the relative path.
          if (isPath)
          {
            if (i == 0)
              cur = "^" + cur + "$";
          }
          else
            cur = "^" + cur + "$";

          regex = new Regex(cur, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        return regex;
      }
    }

    /// <summary>
    /// Wether the Regex represents a file name (false) or whole path (true) ie. if the filter has a '/' in the path part
    /// </summary>
    public bool IsPath
    {
      // Reading Regex forces the pattern to be analysed, so isPath is valid even if the regex was
      // never used.
      get { Regex r = this.Regex; return isPath; }
    }
  }

  public class FileSystemScan
  {
    public string RootFolder { get; private set; }
    public ICollection<ScanFilter> ExcludeFilters { get; private set; }
    public ICollection<ScanFilter> IncludeFilters { get; private set; }

    public FileSystemScan(string rootFolder)
      : this(rootFolder, ScanFilter.DefaultProjectInclusion, ScanFilter.DefaultProjectExclusion)
    {
    }

    public FileSystemScan(string rootFolder, IEnumerable<ScanFilter> includeFilters, IEnumerable<ScanFilter> excludeFilters)
    {
      if (rootFolder == null)
        throw new ArgumentNullException("rootFolder");

      // A full path is stored so that the prefix of the paths returned by Directory.GetFiles can
      // be cut off exactly.
      this.RootFolder = Path.GetFullPath(rootFolder);
      // The filters are copied, and null gives an empty list; with no include filters nothing is
      // ever returned.
      this.IncludeFilters = includeFilters != null ? new List<ScanFilter>(includeFilters)
                          : new List<ScanFilter>();

      this.ExcludeFilters = excludeFilters != null ? new List<ScanFilter>(excludeFilters)
                          : new List<ScanFilter>();
    }

    /// <summary>
    /// Returned paths are relative to RootFolder, without leading separators, in depth-first order.
    /// </summary>
    public List<string> GetFiles()
    {
      List<string> l = new List<string>();
      GetFiles(l, "");
      return l;
    }

    /// <summary>
    /// relativeSubFolder "" stands for the root itself, which skips the directory test.
    /// </summary>
    private void GetFiles(List<string> files, string relativeSubFolder)
    {
      // Check for Directory Filters
      if (relativeSubFolder != "")
      {

        // Name-only filters test the last folder segment; path filters test the full relative
        // folder path.
        string folderName = Path.GetFileName(relativeSubFolder);

        // Only the first matching directory include filter is considered; if an exclude filter
        // then matches, the folder is rejected even when a later include would match.
        bool fitsInclude = false;
        foreach (ScanFilter filter in IncludeFilters)
        {
          if (filter != null)
          {
            if ((filter.Type & FilterType.Directory) != 0)
            {
              if (ExactMatch(filter.Regex, filter.IsPath ? relativeSubFolder 
                                           : folderName))
              {
                fitsInclude = true;

                foreach (ScanFilter excludeFilter in ExcludeFilters)
                {
                  if (excludeFilter != null)
                  {
                    if ((excludeFilter.Type & FilterType.Directory) != 0)
                    {
                      if (ExactMatch(excludeFilter.Regex, excludeFilter.IsPath ? relativeSubFolder : folderName))
                      {
                        fitsInclude = false;
                        break;
                      }
                    }
                  }
                }

                // Includee found and not excluded, that's it
                break;
              }
            }
          }
        }

        // Doesn't fit, we go home
        if (fitsInclude == false)
          return;

      }

      string currentFullFolder = Path.Combine(RootFolder, relativeSubFolder);


      // Enum files
      string[] f = Directory.GetFiles(currentFullFolder);
      for (int i = 0; i < f.Length; i++)
      {
        // Guards the prefix cut below; entries that do not start with the root are skipped.
        if (f[i].StartsWith(RootFolder, StringComparison.InvariantCultureIgnoreCase))
        {
          // Example: root C:\P and file C:\P\Scenes\a.bak give path "Scenes\a.bak" and name
          // "a.bak".
          string path = f[i].Substring(RootFolder.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
          string name = Path.GetFileName(path);

          // Check Include Filter
          bool fitsInclude = false;
          foreach (ScanFilter filter in IncludeFilters)
          {
            if (filter != null)
            {
              if ((filter.Type & FilterType.File) != 0)
              {
                if (ExactMatch(filter.Regex, filter.IsPath ? path : name))
                {
                  fitsInclude = true;

                  // only add when there is no exclude filter
                  foreach (ScanFilter excludeFilter in ExcludeFilters)
                  {
                    if (excludeFilter != null)
                    {
                      if ((excludeFilter.Type & FilterType.File) != 0)
                      {
                        if (ExactMatch(excludeFilter.Regex, excludeFilter.IsPath ? path : name))
                        {
                          fitsInclude = false;
                          break;
                        }
                      }
                    }
                  }



                  // Excluded, skip
                  if (!fitsInclude)
                    break;


                  // Take
                  files.Add(path);
                  // Stops after the first matching include, so a file is added at most once.
                  break;
                }
              }
            }
          }
        }
      }


      // Enum Directories
      string[] d = Directory.GetDirectories(currentFullFolder);
      for (int i = 0; i < d.Length; i++)
      {
        // Recursion passes the subfolder's path relative to the root, which the directory test
        // above needs.
        if (d[i].StartsWith(RootFolder, StringComparison.InvariantCultureIgnoreCase))
          GetFiles(files, d[i].Substring(RootFolder.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
      }
    }

    private static bool ExactMatch(Regex regex, string input)
    {
      // IsMatch finds a match anywhere in the input; only the anchors added by ScanFilter make a
      // match cover the whole string.
      return regex.IsMatch(input);
    }
  }
}
