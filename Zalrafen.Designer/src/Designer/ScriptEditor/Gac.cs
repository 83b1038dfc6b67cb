/*
 * Builds identities for global assembly cache entries from folder names alone, without loading any
 * assembly. It first gathers candidate roots: the Windows assembly folders for each architecture
 * subfolder, plus a gac folder beside the runtime directory. Roots that do not exist are skipped.
 * For each Name/VersionFolder pair it parses version, culture and token into a display name. The
 * results keep the order of the roots, and an assembly present under several roots is listed once
 * per root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Zalrafen.Kernel;

namespace Zalrafen.Designer.ScriptEditor
{
    /// <summary>
    /// Lists the assemblies of the global assembly cache by reading its folders:
    /// GAC\Name\[v4.0_]Version_Culture_PublicKeyToken\Name.dll under Windows' assembly folders,
    /// and the same layout in Mono's lib/mono/gac.
    /// </summary>
    public static class Gac
    {
        public static GacAssembly[] GetAssemblies()
        {
            List<string> roots = new List<string>();
            // Where no Windows folder exists this is empty, and the Windows roots are left out.
            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            if (!string.IsNullOrEmpty(windows))
            {
                foreach (string gac in new string[] { "GAC_MSIL", "GAC_32", "GAC_64", "GAC" })
                {
                    // Four folder names under two parents give eight candidate roots.
                    roots.Add(Path.Combine(Path.Combine(windows, "assembly"), gac));
                    roots.Add(Path.Combine(Path.Combine(windows, @"Microsoft.NET\assembly"), gac));
                }
            }
            // Mono: <prefix>/lib/mono/4.5/mscorlib.dll -> <prefix>/lib/mono/gac
            string runtimeDir = Path.GetDirectoryName(typeof(object).Assembly.Location);
            // On any platform this adds one more candidate; Directory.Exists below drops it when
            // it is absent.
            roots.Add(Path.Combine(Path.GetDirectoryName(runtimeDir), "gac"));

            List<GacAssembly> result = new List<GacAssembly>();
            foreach (string root in roots)
            {
                if (!Directory.Exists(root))
                    continue;
                foreach (string nameDir in Directory.GetDirectories(root))
                {
                    string name = Path.GetFileName(nameDir);
                    foreach (string versionDir in Directory.GetDirectories(nameDir))
                    {
                        string[] parts = Path.GetFileName(versionDir).Split('_');
                        // [v4.0_]Version_Culture_PublicKeyToken; an empty culture means neutral.
                        if (parts.Length == 4 && parts[0].StartsWith("v"))
                            parts = new string[] { parts[1], parts[2], parts[3] };
                        Version version;
                        // A folder with any other part count or an unparsable version is skipped
                        // silently.
                        if (parts.Length != 3 || !Version.TryParse(parts[0], out version))
                            continue;
                        string culture = parts[1].Length == 0 ? "neutral" : parts[1];
                        string fullName = string.Format("{0}, Version={1}, Culture={2}, PublicKeyToken={3}",
                            name, version, culture, parts[2]);
                        result.Add(new GacAssembly(name, fullName, version));
                    }
                }
            }
            // Duplicates across roots are not removed.
            return result.ToArray();
        }
    }
}
