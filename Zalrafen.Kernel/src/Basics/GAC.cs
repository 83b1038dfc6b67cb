using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Zalrafen.Kernel.Tools
{
    /// <summary>
    /// Finds assemblies in the global assembly cache, for a script's references: by display name
    /// (a simple name or a full one) in the cache of the given framework version.
    /// </summary>
    public static class GAC
    {
        /// <summary>
        /// Loads the cached assembly for reflection only, so its Location can be handed to a compiler.
        /// Without a version in the name the highest cached version is taken. Null when there is none.
        /// </summary>
        public static Assembly GetAssemblyForReflection(string displayName, Version frameworkVersion)
        {
            string path = FindAssemblyFile(new AssemblyName(displayName), frameworkVersion);
            return path != null ? Assembly.ReflectionOnlyLoadFrom(path) : null;
        }

        private static string FindAssemblyFile(AssemblyName name, Version frameworkVersion)
        {
            string token = TokenString(name.GetPublicKeyToken());
            string best = null;
            Version bestVersion = null;

            foreach (string root in CacheRoots(frameworkVersion))
            {
                // Names are matched ignoring case, as Windows does (Mono's cache holds "System.Xml", scripts name "System.XML").
                string dir = Directory.Exists(root) ? Directory.GetDirectories(root).FirstOrDefault(d => string.Equals(Path.GetFileName(d), name.Name, StringComparison.OrdinalIgnoreCase)) : null;
                if (dir == null) continue;

                // Entry folders are "[v4.0_]version_[culture]_token" with the dll inside.
                foreach (string entry in Directory.GetDirectories(dir))
                {
                    string[] parts = Path.GetFileName(entry).Split('_');
                    if (parts.Length < 3) continue;
                    string versionPart = parts[parts.Length - 3];
                    Version version;
                    if (!Version.TryParse(versionPart, out version)) continue;
                    if (name.Version != null && version != name.Version) continue;
                    if (token.Length > 0 && !string.Equals(parts[parts.Length - 1], token, StringComparison.OrdinalIgnoreCase)) continue;

                    string file = Directory.GetFiles(entry, "*.dll").FirstOrDefault(f => string.Equals(Path.GetFileNameWithoutExtension(f), name.Name, StringComparison.OrdinalIgnoreCase));
                    if (file == null) continue;
                    if (bestVersion == null || version > bestVersion)
                    {
                        best = file;
                        bestVersion = version;
                    }
                }
            }
            return best;
        }

        private static IEnumerable<string> CacheRoots(Version frameworkVersion)
        {
            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            if (!string.IsNullOrEmpty(windows))
            {
                // Framework 4 keeps its own cache; older frameworks use the one under Windows\assembly.
                string baseDir = frameworkVersion.Major >= 4 ? Path.Combine(windows, "Microsoft.NET", "assembly") : Path.Combine(windows, "assembly");
                yield return Path.Combine(baseDir, "GAC_MSIL");
                yield return Path.Combine(baseDir, Environment.Is64BitProcess ? "GAC_64" : "GAC_32");
                yield return Path.Combine(baseDir, "GAC");
            }

            // Mono: <prefix>/lib/mono/gac, beside the profile folder that holds mscorlib.
            string profile = Path.GetDirectoryName(typeof(object).Assembly.Location);
            if (!string.IsNullOrEmpty(profile))
                yield return Path.Combine(Path.GetDirectoryName(profile), "gac");
        }

        private static string TokenString(byte[] token)
        {
            if (token == null) return "";
            return BitConverter.ToString(token).Replace("-", "").ToLowerInvariant();
        }
    }
}
