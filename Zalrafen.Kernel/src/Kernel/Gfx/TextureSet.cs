/*
 * Groups image files that share a base name and extension and differ only in a usage suffix, such
 * as brick_basecolor.png and brick_normal.png. A static constructor builds one regex and a
 * lowercase name-to-usage map from the UsageNames table. GetFiles matches the given file's name
 * against that regex, asks the UriManager for the same folder's entries matching base name plus
 * wildcard, and keeps those whose parsed parts match again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text.RegularExpressions;
using Zalrafen.Kernel.IO;

using SD = System.Drawing;

namespace Zalrafen.Kernel.Gfx
{
    public static class TextureSet
    {
        private class UsageName
        {
            public TextureSetUsage Usage { get; private set; }
            public string[] Names { get; private set; }

            public UsageName(TextureSetUsage usage, [Localizable(false)] params string[] names)
            {
                Usage = usage;
                Names = names;
            }
        }

        /// <summary>
        /// Names must be unique across all entries, because the static constructor adds each one
        /// with Dictionary.Add, which throws on a duplicate key. They are kept lowercase because
        /// lookups lowercase the matched suffix first.
        /// </summary>
        private static UsageName[] UsageNames = new UsageName[] 
        { 
            new UsageName(TextureSetUsage.BaseColor, "basecolor"),
            new UsageName(TextureSetUsage.AmbientOcclusion, "ambientocclusion"),
            new UsageName(TextureSetUsage.Emissive, "emissive"),
            new UsageName(TextureSetUsage.Specular, "specular"),
            new UsageName(TextureSetUsage.Gloss, "gloss"),
            new UsageName(TextureSetUsage.Roughness, "roughness"),
            new UsageName(TextureSetUsage.Normal, "normal"),
            new UsageName(TextureSetUsage.Opacity, "opacity"),
            new UsageName(TextureSetUsage.Displacement, "displacement"),
        };
        private static Regex regexTextureSet;
        private static Dictionary<string, TextureSetUsage> usages;

        static TextureSet()
        {
            usages = new Dictionary<string, TextureSetUsage>();

            List<string> tmp = new List<string>();
            foreach (var u in UsageNames)
            {
                foreach (var n in u.Names)
                {
                    tmp.Add(n);
                    usages.Add(n, u.Usage);
                }
            }
            // The greedy basename group runs up to the last underscore before a known suffix, so
            // "old_brick_Normal.PNG" yields basename "old_brick", usage "Normal" and ext "PNG".
            // (?i) makes only the usage and extension part case-insensitive.
            regexTextureSet = new Regex($"^(?<basename>.+)_(?i)(?<usage>{string.Join("|", tmp.ToArray())})\\.(?<ext>.+)$");
        }

        /// <summary>
        /// Gets the files that are considered a "Texture Set" returns a result sorted by TextureSetUsage
        /// </summary>
        /// <param name="file">The file.</param>
        /// <param name="uriManager">URI Manager</param>
        /// <param name="baseNameOut">Basename of the Texture Set</param>
        /// <returns></returns>
        public static KeyValuePair<TextureSetUsage, Uri>[] GetFiles(Uri file, UriManager uriManager, out string baseNameOut)
        {
            // A null file, an unsupported scheme or a non-matching name all return an empty array
            // with baseNameOut left null.
            baseNameOut = null;

            List<KeyValuePair<TextureSetUsage, Uri>> result = new List<KeyValuePair<TextureSetUsage, Uri>>();

            long size;
            long timestp;
            if (file != null)
            {
                // A relative URI is first resolved to a local file-system path through the
                // UriManager.
                if (!file.IsAbsoluteUri)
                {
                    string path = uriManager.GetLocalFSPath(file, out size, out timestp, true);
                    file = new Uri(path);
                }
                if (file.IsFile || UriEx.IsZalrafen(file) || UriEx.IsAsset(file))
                {
                    string baseName = System.IO.Path.GetFileName(file.LocalPath);

                    var m = regexTextureSet.Match(baseName);

                    if (m.Success)
                    {
                        baseName = m.Groups["basename"].Value;
                        baseNameOut = baseName;
                        string ext = m.Groups["ext"].Value;

                        string s = file.OriginalString.Replace('\\', '/');
                        // Backslashes of local paths are turned into '/' first. This assumes the
                        // string then holds a '/'. If it does not, LastIndexOf returns -1 and Substring throws.
                        s = s.Substring(0, s.LastIndexOf('/'));
                        // The wildcard also matches names such as brick2_normal.png for base name
                        // brick; the check below drops those by comparing the parsed base name.
                        Uri uri = new Uri($"{s}/{baseName}*.{ext}", UriKind.Absolute);
                        var files = uriManager.GetEntries(uri);

                        if (files != null)
                        {
                            foreach (var e in files)
                            {
                                var m2 = regexTextureSet.Match(System.IO.Path.GetFileName(e.LocalPath));
                                TextureSetUsage usage;
                                // Base name and extension are compared ignoring case. The usage
                                // must be a key of the map after lowercasing. Entries keep the
                                // order in which GetEntries yields them.
                                if (m2.Success && m2.Groups["basename"].Value.Equals(baseName, StringComparison.InvariantCultureIgnoreCase) && m2.Groups["ext"].Value.Equals(ext, StringComparison.InvariantCultureIgnoreCase) && usages.TryGetValue(m2.Groups["usage"].Value.ToLowerInvariant(), out usage))
                                {
                                    result.Add(new KeyValuePair<TextureSetUsage, Uri>(usage, e));
                                }
                            }
                        }
                    }
                }
            }

            return result.ToArray();
        }
    }
}
