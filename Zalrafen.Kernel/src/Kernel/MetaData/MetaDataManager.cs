/*
 * Loads descriptive metadata for types from XML files embedded in the kernel assembly and answers
 * lookups by type, instance or key. Initialize builds one shared table of entries keyed by string
 * by reading each matching resource, then letting each type's MetaDataAttribute and embedded
 * resources add to the entries; the metadata lookups call Initialize first, so the table is built
 * on first use. A type maps to its key through GetMetaDataKey, which takes the attribute's Key or
 * a name derived from the type and caches it. Help lookups fall back to instances registered with
 * AddInstance and then to HelpAttribute reflection, and GetPresets pairs preset entries with a
 * type's static PRESETS field. RunConsistencyCheck walks the assemblies and reports as text, and
 * logs, the types and entries that do not match.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.Xml.Linq;

using Zalrafen.Data.NewsFeeds;
using Zalrafen.Kernel.CModel;
using Zalrafen.License;
using Zalrafen.License.Names;

namespace Zalrafen.Kernel.MetaData
{
    /// <summary>
    /// Static holder of all metadata state; the tables are created and filled inside Initialize, so
    /// members that read them rely on Initialize having run, which most of them ensure by calling
    /// it themselves.
    /// </summary>
    public static class MetaDataManager
    {
        /// <summary>
        /// Maps a live object to a helper (a Type, a key string or another object) that GetHelpInfo
        /// uses when the object's own type has no entry; entries are weak on the object, so a
        /// registration lasts only as long as the object does.
        /// </summary>
        private static readonly ConditionalWeakTable<object /* User instance */, object /* Type or key or other instance */> instances = new ConditionalWeakTable<object, object>();
        /// <summary>
        /// All entries keyed by metadata key, including nested Class entries; filled only while
        /// Initialize holds the lock and read without locking afterwards.
        /// </summary>
        private static Dictionary<string, MetaDataItem> metaDataByKey;
        /// <summary>
        /// Caches the key computed for each type, with generic types under their definition, so
        /// attribute reflection runs once per type.
        /// </summary>
        private static ConcurrentDictionary<Type, string> metaDataKeys;
        /// <summary>
        /// Caches the HelpInfo built from HelpAttribute per type, including null when a type has
        /// none, so a type without help is not reflected again.
        /// </summary>
        private static ConcurrentDictionary<Type, HelpInfo> reflectedHelpInfo;
        /// <summary>
        /// Volatile so the lock-free check in Initialize sees the finished tables once another
        /// thread has set it.
        /// </summary>
        private static volatile bool isInitialized = false;
        /// <summary>
        /// Read and written only under the lock in Initialize.
        /// </summary>
        private static bool isLoading = false;


        /// <summary>
        /// Builds the tables once. A call made while another thread is loading waits on the lock,
        /// then finds the flag set and returns with the tables complete. The result is null on
        /// every path.
        /// </summary>
        public static IEnumerable<string> Initialize(bool isUnitTest = false)
        {
            // quick path
            if (isInitialized)
                return null;

            // Locks on the type object so only one thread loads at a time.
            lock (typeof(MetaDataManager))
            {
                // The lock is reentrant, so a call from the same thread during loading gets past
                // it and is stopped by isLoading instead; such a call then works with tables that
                // are only partly filled.
                if (isInitialized || isLoading)
                    return null;

                // The loading flag is set before loading, so a call back into Initialize while loading
                // returns at once and does not load again.
                isLoading = true;
                // Fresh tables are created before reading, so GetMetaDataKey and the lookups can
                // be used by the steps that follow.
                metaDataByKey = new Dictionary<string, MetaDataItem>();
                metaDataKeys = new ConcurrentDictionary<Type, string>();
                reflectedHelpInfo = new ConcurrentDictionary<Type, HelpInfo>();
                // Order matters: the XML entries must exist before attributes and resources are
                // applied, because both later steps only touch entries already in the table.
                ReadData();
                ApplyAttributes();

                ApplyResources();

                // Set last, so the quick path outside the lock only passes once all three steps
                // have finished.
                isInitialized = true;
                return null;
            }
        }

        /// <summary>
        /// What a type's MetaDataAttribute states itself (name, category, hint, manual page) goes into its entry.
        /// </summary>
        private static void ApplyAttributes()
        {
            // Only types of this assembly are scanned, and the attribute is read without
            // inheritance, so a derived type does not pick up its base's attribute.
            foreach (var t in typeof(MetaDataManager).Assembly.GetTypes())
            {
                var attr = (MetaDataAttribute)Attribute.GetCustomAttribute(t, typeof(MetaDataAttribute), false);
                // Types whose key has no XML entry are skipped here; RunConsistencyCheck reports
                // them instead.
                if (attr != null && metaDataByKey.TryGetValue(GetMetaDataKey(t), out var mdi))
                    attr.ApplyTo(mdi);
            }
        }

        /// <summary>
        /// Applies embedded resources to metadata.
        /// </summary>
        private static void ApplyResources()
        {
            foreach (KeyValuePair<string, MetaDataItem> item in metaDataByKey)
            {
                item.Value.ApplyResources();
            }
        }

        /// <summary>
        /// Compares types that carry metadata attributes with the loaded entries and returns one
        /// text line per mismatch, logging each as well. The lookups inside call Initialize, so
        /// this can run before any other use. With isUnitTest a second assembly is loaded by name
        /// and checked too, and the command-line switch is not consulted.
        /// </summary>
        internal static IEnumerable<string> RunConsistencyCheck(bool isUnitTest = false)
        {
            var issues = new List<string>();
            if (!isUnitTest)
            {
                // Outside unit tests a command-line switch, compared ignoring case, turns the
                // check off and an empty list is returned.
                if (Environment.GetCommandLineArgs().Any(s => s.Equals("-NoMetadataTest", StringComparison.InvariantCultureIgnoreCase)))
                    return issues;
            }

            // Records each metadata key claimed by an attributed type together with the first type
            // that claimed it, to find duplicate keys and keys without XML entries.
            var usedKeys = new Dictionary<string, Type>();
            // Outside unit tests the second slot is null and the loop below skips it.
            var asms = new Assembly[] { typeof(MetaDataManager).Assembly, isUnitTest ? Assembly.Load("Zalrafen.Designer") : null };

            // some special undetermined classes cannot be checked
            var ignore = new System.Collections.Generic.HashSet<string>
            {
                "UiPgUndetermined",
                "UiPgUndeterminedDynamicIcon",
                "UiPgUndeterminedDynamicIconAndEdit",
            };

            foreach (var asm in asms)
            {
                if (asm == null)
                    continue;

                foreach (var t in asm.GetTypes())
                {
                    // Only an attribute declared on the type itself counts, not one inherited from
                    // a base.
                    var attr = t.GetCustomAttributes(typeof(MetaDataAttribute), false).Cast<MetaDataAttribute>().FirstOrDefault();
                    MetaDataItem mdi;

                    // 1) Only nodes, pgs, palias and exporteds
                    if (typeof(VComponent).IsAssignableFrom(t))
                    {
                        // Having both attributes is reported, and so is lacking MetaDataAttribute
                        // even when the toolbox attribute is present.
                        var attrTbi = t.GetCustomAttributes(typeof(VToolBoxItemAttribute), false).Cast<VToolBoxItemAttribute>().FirstOrDefault();
                        if (attr != null && attrTbi != null)
                            issues.Add($"Node {t} has MetaDataAttribute AND VToolBoxItemAttribute");

                        if (attr is null)
                            issues.Add($"Node {t} has NO MetaDataAttribute");
                        else if (!TryGetMetaData(t, out mdi))
                            issues.Add($"Node {t} has NO ENTRY in MetaData");
                    }
                    else if (typeof(PropertyGroup).IsAssignableFrom(t))
                    {
                        // Specific PGs are not needed
                        if (t != typeof(UiPropertyGroup) && !t.IsSubclassOf(typeof(UiPropertyGroup)))
                        {
                            // UiPropertyGroup and its subclasses are exempt; other property groups
                            // need the attribute and an entry, and concrete ones outside the
                            // ignore set also need a non-blank display name.
                            if (attr is null)
                                issues.Add($"PropertyGroup {t} has NO MetaDataAttribute");
                            else if (!TryGetMetaData(t, out mdi))
                            {
                                issues.Add($"PropertyGroup {t} has NO ENTRY in MetaData");
                            }
                            else if (!t.IsAbstract && !ignore.Contains(t.Name))
                            {
                                string dispName = mdi.DisplayName;
                                if (string.IsNullOrWhiteSpace(dispName))
                                    issues.Add($"PropertyGroup {t} has NO DISPLAYNAME in MetaData");
                            }
                        }
                    }
                    else if (typeof(VComponentAliasBase).IsAssignableFrom(t))
                    {
                        // Aliases follow the same rules as nodes.
                        var attrTbi = t.GetCustomAttributes(typeof(VToolBoxItemAttribute), false).Cast<VToolBoxItemAttribute>().FirstOrDefault();
                        if (attr != null && attrTbi != null)
                            issues.Add($"Alias {t} has MetaDataAttribute AND VToolBoxItemAttribute");

                        if (attr is null)
                            issues.Add($"Alias {t} has NO MetaDataAttribute");
                        else if (!TryGetMetaData(t, out mdi))
                            issues.Add($"Alias {t} has NO ENTRY in MetaData");
                    }
                    else
                    {
                        // 2) Others only if MetaDataAttribute isthere
                        if (attr != null)
                        {
                            // Any other type is only checked when it opts in with the attribute.
                            if (!TryGetMetaData(t, out mdi))
                                issues.Add($"Type {t} has NO ENTRY in MetaData");
                        }
                    }

                    // 3) if there are presets - check
                    var fi_presets = t.GetField("PRESETS", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                    // A static PRESETS field of any visibility is looked up on every scanned type,
                    // whatever its category; when its type matches, GetPresets validates it
                    // against the entry and, as a side effect, caches the pairing on the entry.
                    if (fi_presets != null)
                    {
                        // Only a declared field type of exactly IEnumerable<PropertyGroupPreset>
                        // passes; a field declared as a List or array is reported here.
                        if (fi_presets.FieldType != typeof(IEnumerable<PropertyGroupPreset>))
                        {
                            issues.Add($"Type {t} has field 'PRESETS' but type is not IEnumerable<PropertyGroupPreset>");
                        }
                        else
                        {
                            // check
                            GetPresets(t, issues);
                        }
                    }

                    // 4) Unified Check
                    if (attr != null)
                    {
                        // Two types that resolve to the same key are reported, and only the first
                        // is kept in usedKeys.
                        string key = GetMetaDataKey(t);
                        if (usedKeys.ContainsKey(key))
                            issues.Add($"Type {t} has SAME KEY DEFINITION as type {usedKeys[key]}: '{key}' already defined by type {key}");
                        else
                            usedKeys.Add(key, t);
                    }
                }
            }

            // check all unreferenced - ignore all with $ because they are created on demand
            foreach (var key in metaDataByKey)
            {
                // Each XML key removes its type from usedKeys; a key that no type claimed is
                // reported unless it starts with '$'. Nested Class entries are in the table too,
                // so they also need a claiming type.
                if (!usedKeys.Remove(key.Key) && !key.Key.StartsWith("$"))
                    issues.Add($"MetaData CONTAINS unreferenced key: {key.Key} please add MetaDataAttribute or clean-up MetaData");
            }
            // What remains in usedKeys are attributed types with no XML entry; such a type can
            // already have been reported above as having no entry.
            foreach (var key in usedKeys)
            {
                // missing
                issues.Add($"MISSING key {key.Key} on type {key.Value}");
            }

            if (issues.Count > 0)
            {
                foreach (var issue in issues)
                    VLog.Warn("MetaData", "MetadataCheck: " + issue);
            }

            // Returns the same list that was logged, empty when everything matched.
            return issues;
        }

        /// <summary>
        /// Loads every embedded resource whose name starts with 'MetaData.' and ends with '.xml'
        /// into the shared table. All files share one key space, so the same key in two files makes
        /// Dictionary.Add throw and aborts Initialize.
        /// </summary>
        private static void ReadData()
        {
            var asm = typeof(MetaDataManager).Assembly;
            var resources = asm.GetManifestResourceNames().Where(rn => rn.StartsWith("MetaData.") && rn.EndsWith(".xml"));

            foreach (var rn in resources)
            {
                using (Stream str = asm.GetManifestResourceStream(rn))
                {
                    // The resource manager is registered before parsing, under the resource name
                    // without its '.xml' suffix: 'MetaData.Nodes.xml' becomes 'MetaData.Nodes'.
                    MetaDataItem.AddResourceManager(new NamesResourceManager(rn.Substring(0, rn.Length - 4), asm));

                    Add(XElement.Load(str));
                }
            }
        }

        private static void Add(XElement xml)
        {
            if (xml is null)
                return;

            // The root's optional defaultProject is the fallback project for Scene help entries,
            // Guid.Empty when absent; a malformed GUID makes Guid.Parse throw.
            xml.TryGetAttribute("defaultProject", out Guid defaultProject, Guid.Empty, (str) => Guid.Parse(str));

            // The root element itself gets no entry; Parse returns null for it, and only its child
            // elements create entries.
            var root = Parse(MetaDataType.Root, null, xml, defaultProject);
        }

        /// <summary>
        /// Creates one entry from an element, adds it to the table, applies its attributes and then
        /// handles its child elements. Class children recurse with this entry as parent, so nesting
        /// in the XML becomes the parent chain. An unknown child element throws, which aborts
        /// loading.
        /// </summary>
        private static MetaDataItem Parse(MetaDataType type, MetaDataItem parent, XElement xml, Guid defaultProject)
        {
            xml.TryGetAttribute("Key", out string key, null, null);

            var mdi = type == MetaDataType.Root ? null : new MetaDataItem(key, type, parent);
            // A missing Key leaves key null, and adding a null key throws; a key already present
            // in the table also throws.
            if (mdi != null)
                metaDataByKey.Add(key, mdi);

            // Categories
            if (xml.TryGetAttribute("Category", out string category, null, null))
                mdi.LocalCategory = category;

            // DisplayName
            if (xml.TryGetAttribute("DisplayName", out string displayName, null, null))
                mdi.LocalDisplayName = displayName;

            // BasePropertyGroup
            if (xml.TryGetAttribute("BasePropertyGroup", out string baseGroup, null, null))
                mdi.BasePropertyGroup = baseGroup;

            // Browable
            if (xml.TryGetAttribute("Browsable", out bool browsable, false, str => bool.Parse(str)))
                mdi.LocalBrowsable = browsable;

            // HideInStats
            if (xml.TryGetAttribute("HideInStats", out bool hideInStats, false, str => bool.Parse(str)))
                mdi.LocalHideInStats = hideInStats;

            // Sort
            if (xml.TryGetAttribute("Sort", out (int, int?) sort, (0,null), str =>
            {
                // Sort holds an order and an optional group separated by a comma: '3,2' gives
                // order 3 and group 2, '5' gives order 5 and no group; a non-numeric part makes
                // int.Parse throw.
                var tmp = str.Split(new[] { ',' });
                var o = tmp.Length >= 1 ? int.Parse(tmp[0]) : 0;
                var t = tmp.Length >= 2 ? int.Parse(tmp[1]) : (int?)null;
                return (o, t);
            }))
            {
                // Applied only when the attribute is present; otherwise the local sort values keep
                // their defaults.
                mdi.LocalSort = sort.Item1;
                mdi.LocalSortGroup = sort.Item2;
            }

            // Children are handled in document order; a repeated Toolbox, Legacy or Presets
            // element replaces the earlier one, while help elements accumulate.
            foreach (var x in xml.Elements())
            {
                switch (x.Name.LocalName)
                {
                    // member classes
                    case "Class":
                        Parse(MetaDataType.Class, mdi, x, defaultProject);
                        break;

                    case "Member":
                        {
                            // Members without a non-blank Key are dropped without notice, and a
                            // duplicate key throws.
                            if (mdi.LocalMembers is null)
                                mdi.LocalMembers = new Dictionary<string, MetaDataItem.MemberClass>();
                            var key2 = x.GetString("Key");
                            if (!string.IsNullOrWhiteSpace(key2))
                                mdi.LocalMembers.Add(key2, new MetaDataItem.MemberClass(x.Value, x.GetString("Page")));
                            break;
                        }

                    case "Param":
                        {
                            // Params follow the same rule as members: blank keys are dropped,
                            // duplicates throw.
                            if (mdi.LocalParams is null)
                                mdi.LocalParams = new Dictionary<string, string>();
                            var key2 = x.GetString("Key");
                            if (!string.IsNullOrWhiteSpace(key2))
                                mdi.LocalParams.Add(key2, x.Value);
                            break;
                        }

                    case "Toolbox":
                        // The element's text and the listed attributes go into the toolbox data;
                        // absent attributes are passed as null.
                        mdi.LocalToolbox = new MetaDataItem.ToolboxClass(x.Value, x.GetString("DefaultName"), x.GetString("Icon"), x.GetString("Base"), x.GetString("Parent"), x.GetString("WizardType"), x.GetString("WizardBaseType"));
                        break;

                    case "Presets":
                        mdi.LocalPresets = new List<MetaDataItem.PresetClass>();
                        foreach (var p in x.Elements())
                        {
                            switch (p.Name.LocalName)
                            {
                                // Only Preset and Separator children count; other children are
                                // ignored here, unlike at the outer level where they throw.
                                case "Preset":
                                    string key2 = p.GetString("Key");
                                    mdi.LocalPresets.Add(new MetaDataItem.PresetClass(key2, p.GetString("Label"), p.Value, p.GetString("Icon")));
                                    break;

                                case "Separator":
                                    // A null marks a separator; GetPresets keeps it in place as an
                                    // empty pair and does not count it as a preset.
                                    mdi.LocalPresets.Add(null);
                                    break;
                            }
                        }
                        break;

                    case "Icon":
                        {
                            if (mdi.Icons is null)
                                mdi.Icons = new Dictionary<int, MetaDataItem.IconClass>();
                            // Index defaults to 0 when absent, so two Icon elements without Index
                            // make Add throw on the repeated key.
                            x.TryGetAttribute("Index", out int index, 0, (str) => int.Parse(str));
                            mdi.Icons.Add(index, new MetaDataItem.IconClass(index, x.Value));
                            break;
                        }

                    case "Legacy":
                        {
                            // Severity is parsed ignoring case and defaults to Error when absent;
                            // an unknown name throws.
                            x.TryGetAttribute("Severity", out LegacySeverity severity, LegacySeverity.Error, (str) => (LegacySeverity)Enum.Parse(typeof(LegacySeverity), str, true));
                            mdi.LocalLegacy = new MetaDataItem.LegacyClass(severity, x.Value);
                            break;
                        }

                    // The four help kinds below are appended to the entry's Help list in document
                    // order, each with an optional Tag.
                    case "DynHelp":
                        mdi.Help.Add(new MetaDataItem.DynamicHelp(x.GetString("Icon"), x.GetString("Title"), x.Value) { Tag = x.GetString("Tag") });
                        break;

                    case "HRef":
                        mdi.Help.Add(new MetaDataItem.Hyperlink(x.GetString("URL"), x.Value) { Tag = x.GetString("Tag") });
                        break;

                    case "UserManual":
                        mdi.Help.Add(new MetaDataItem.UserManual(x.GetString("Page"), x.Value) { Tag = x.GetString("Tag") });
                        break;

                    case "Scene":
                        {
                            // A Scene without its own Project attribute uses the root element's
                            // defaultProject.
                            x.TryGetAttribute("Project", out Guid p, defaultProject, (str) => Guid.Parse(str));
                            mdi.Help.Add(new MetaDataItem.Scene(x.GetString("Scene"), p, x.Value) { Tag = x.GetString("Tag") });
                            break;
                        }

                    default:
                        throw new Exception("Unknown tag: " + x.Name);
                }
            }

            // Null for the root, otherwise the entry just added.
            return mdi;
        }

        /// <summary>
        /// Reads a string attribute, null when absent.
        /// </summary>
        private static string GetString(this XElement xml, string name)
        {
            xml.TryGetAttribute(name, out string str, null);
            return str;
        }

        /// <summary>
        /// Sets value to defaultValue first, so callers get the default whenever false is returned.
        /// With a parser the raw text goes through it and any parse exception reaches the caller;
        /// without one only string is supported, and any other T logs a warning and reports false.
        /// </summary>
        private static bool TryGetAttribute<T>(this XElement xml, string name, out T value, T defaultValue, Func<string, T> parser = null)
        {
            value = defaultValue;
            if (xml is null)
                return false;

            var att = xml.Attribute(name);
            if (att is null)
                return false;

            if (parser != null)
            {
                value = parser(att.Value);
                return true;
            }
            else
            {
                if (typeof(T) == typeof(string))
                {
                    value = (T)(object)att.Value;
                    return true;
                }
                else
                {
                    VLog.Warn("MetaData", $"Attribut {name} not parsed: '{att.Value}'");
                    return false;
                }
            }
        }

        /// <summary>
        /// Gives the type's full name, with the generic arity suffix cut off for generic
        /// definitions: List`1 becomes System.Collections.Generic.List. Other types, constructed
        /// generics included, keep their full name.
        /// </summary>
        public static string ToFriendlyName(Type t)
        {
            if (t.IsGenericTypeDefinition)
            {
                return t.FullName.Substring(0, t.FullName.IndexOf('`'));
            }
            return t.FullName;
        }

        /// <summary>
        /// Returns null for null, for names with a '[' after the first character, and for names
        /// Type.GetType cannot resolve; without an assembly qualifier it searches only the calling
        /// assembly and the core library.
        /// </summary>
        public static Type FromFriendlyName(string name)
        {
            if (name is null)
                return null;

            if (name.IndexOf('[') > 0)
                return null;

            var t = Type.GetType(name);

            if (t != null)
                return t;

            return null;
        }

        /// <summary>
        /// Constructed generic types share the key of their generic definition, so List&lt;int&gt;
        /// and List&lt;string&gt; find the same entry. The key is the MetaDataAttribute's Key when
        /// set, else ToFriendlyName, and is cached in metaDataKeys, which Initialize creates; a
        /// null type gives null.
        /// </summary>
        public static string GetMetaDataKey(Type type)
        {
            if (type is null)
                return null;

            if (type.IsGenericType)
                type = type.GetGenericTypeDefinition();

            if (type is null)
                return null;

            // The attribute is read without inheritance, so a subclass without its own attribute
            // gets its own name as key rather than its base's key.
            return metaDataKeys.GetOrAdd(type, (t) =>
            {
                var attr = t.GetCustomAttributes(typeof(MetaDataAttribute), false);
                if (attr != null && attr.Length > 0 && ((MetaDataAttribute)attr[0]).Key != null)
                    return ((MetaDataAttribute)attr[0]).Key;
                return ToFriendlyName(type);
            });
        }

        /// <summary>
        /// Returns null if none found
        /// </summary>
        /// <param name="obj">The instance</param>
        /// <returns>Meta data or null if none is found</returns>
        public static MetaDataItem GetMetaData(object obj)
        {
            Initialize();

            // The runtime type is used, so a null object yields null.
            TryGetMetaData(obj?.GetType(), out var mdi);
            return mdi;
        }

        /// <summary>
        /// Returns null if none found
        /// </summary>
        /// <param name="type">The instance</param>
        /// <returns>Meta data or null if none is found</returns>
        public static MetaDataItem GetMetaData(Type type)
        {
            Initialize();

            TryGetMetaData(type, out var mdi);
            return mdi;
        }

        /// <summary>
        /// Returns null if none found
        /// </summary>
        /// <param name="key">The instance</param>
        /// <returns>Meta data or null if none is found</returns>
        public static MetaDataItem GetMetaData(string key)
        {
            Initialize();

            TryGetMetaData(key, out var mdi);
            return mdi;
        }

        /// <summary>
        /// Returns false if none found, and mdi=null
        /// </summary>
        /// <param name="obj">The instance</param>
        /// <param name="mdi">Meta data</param>
        /// <returns>True on success</returns>
        public static bool TryGetMetaData(object obj, out MetaDataItem mdi)
        {
            Initialize();

            mdi = null;
            string key;
            // A null object gives a null type and so a null key, and false is returned.
            if ((key = GetMetaDataKey(obj?.GetType())) != null)
                return metaDataByKey.TryGetValue(key, out mdi);

            return false;
        }

        /// <summary>
        /// Returns false if none found, and mdi=null
        /// </summary>
        /// <param name="type">The instance</param>
        /// <param name="mdi">Meta data</param>
        /// <returns>True on success</returns>
        public static bool TryGetMetaData(Type type, out MetaDataItem mdi)
        {
            Initialize();

            mdi = null;
            string key;
            // Uses the same type-to-key mapping as GetMetaDataKey, so a generic type resolves
            // through its definition's entry.
            if ((key = GetMetaDataKey(type)) != null)
                return metaDataByKey.TryGetValue(key, out mdi);

            return false;
        }

        /// <summary>
        /// Returns false if none found, and mdi=null
        /// </summary>
        /// <param name="key">key</param>
        /// <param name="mdi">Meta data</param>
        /// <returns>True on success</returns>
        public static bool TryGetMetaData(string key, out MetaDataItem mdi)
        {
            Initialize();

            mdi = null;
            // Checked here because Dictionary.TryGetValue throws on a null key.
            if (key is null)
                return false;

            return metaDataByKey.TryGetValue(key, out mdi);
        }

        /// <summary>
        /// Create so a stub instance which helps in getting some metadata from instance which is not registered by default
        /// </summary>
        /// <param name="instance">The instance</param>
        /// <param name="type_or_key_or_instance">The addition helper</param>
        public static void AddInstance(object instance, object type_or_key_or_instance)
        {
            // A null instance is ignored. ConditionalWeakTable.Add throws if the same instance is
            // registered twice, so each object can have only one helper.
            if (instance is null)
                return;

            instances.Add(instance, type_or_key_or_instance);
        }

        /// <summary>
        /// Fills a menu item's text, tooltip and optionally its image from help info found for the
        /// item itself: its own metadata entry, a helper registered with AddInstance, or
        /// HelpAttribute on its type. The item is left unchanged when no help info is found.
        /// </summary>
        public static void ApplyTo(ToolStripMenuItem tsi, bool withImage)
        {
            if (tsi is null)
                return;

            var hi = GetHelpInfo(tsi, true, out var mdi);
            if (hi != null)
            {
                hi.GetDescription(out string title, out string desc, out Image image, out var isDynamic);
                // The entry's display name wins over the help title; the title is used when no
                // entry was found or its display name is blank.
                tsi.Text = mdi != null && !string.IsNullOrWhiteSpace(mdi.DisplayName) ? mdi.DisplayName : title;
                // The description may carry HTML, which is stripped for the plain-text tooltip.
                tsi.ToolTipText = NewsFeed.StripHTMLTags(desc);
                if (withImage)
                    tsi.Image = image;
            }
        }

        /// <summary>
        /// Public form that drops the matched entry.
        /// </summary>
        public static HelpInfo GetHelpInfo(object type_or_key_or_instance, bool tryReflection)
        {
            return GetHelpInfo(type_or_key_or_instance, tryReflection, out _);
        }

        /// <summary>
        /// Resolves help in this order: a Type or a string key through the metadata table; any
        /// other object through its runtime type's entry, then through the helper registered for
        /// it, recursively. When these fail and tryReflection is set, HelpAttribute on the type, or
        /// on the object's runtime type, is used.
        /// </summary>
        private static HelpInfo GetHelpInfo(object type_or_key_or_instance, bool tryReflection, out MetaDataItem outMdi)
        {
            outMdi = null;

            Initialize();

            if (type_or_key_or_instance is Type)
            {
                if (TryGetMetaData((Type)type_or_key_or_instance, out var mdi)) { outMdi = mdi; return mdi.HelpInfo; }
            }
            else if (type_or_key_or_instance is string)
            {
                if (TryGetMetaData((string)type_or_key_or_instance, out var mdi)) { outMdi = mdi; return mdi.HelpInfo; }
            }
            else if (type_or_key_or_instance != null)
            {
                if (TryGetMetaData(type_or_key_or_instance, out var mdi)) 
                { 
                    outMdi = mdi; 
                    return mdi.HelpInfo; 
                }
                if (instances.TryGetValue(type_or_key_or_instance, out var helper))
                {
                    // The helper's own result is returned as is, including null, so once a helper
                    // exists, reflection on the original object's type is not tried.
                    return GetHelpInfo(helper, tryReflection, out outMdi);
                }
            }

            if (tryReflection)
            {
                if (type_or_key_or_instance is null)
                    return null;

                // For a string key that was not found, the type used is System.String.
                Type type = type_or_key_or_instance as Type;
                if (type is null)
                    type = type_or_key_or_instance.GetType();

                // Reflection runs once per type; HelpAttribute is looked up with inheritance and
                // copied into a typed array. A null result is cached as well, so later calls for
                // that type return null without reflecting.
                return reflectedHelpInfo.GetOrAdd(type, (t) =>
                {
                    var attr = type.GetCustomAttributes(typeof(HelpAttribute), true);
                    if (attr != null && attr.Length > 0)
                    {
                        HelpAttribute[] a = new HelpAttribute[attr.Length];
                        Array.Copy(attr, a, attr.Length);
                        return new HelpInfo(a);
                    }
                    return null;
                });
            }

            return null;
        }

        /// <summary>
        /// Returns false if no legacy information is found
        /// </summary>
        /// <param name="obj">The instance</param>
        /// <returns>True if legacy information is found</returns>
        public static bool TryGetLegacy(object obj, out MetaDataItem.LegacyClass legacy)
        {
            legacy = null;

            // True only when the entry exists and has legacy data; legacy stays null otherwise.
            if (TryGetMetaData(obj, out var mdi))
            {
                legacy = mdi.Legacy;
                return legacy != null;
            }
            return false;
        }

        /// <summary>
        /// Returns false if no legacy information is found
        /// </summary>
        /// <param name="type">The type</param>
        /// <returns>True if legacy information is found</returns>
        public static bool TryGetLegacy(Type type, out MetaDataItem.LegacyClass legacy)
        {
            legacy = null;

            if (TryGetMetaData(type, out var mdi))
            {
                legacy = mdi.Legacy;
                return legacy != null;
            }
            return false;
        }

        /// <summary>
        /// Public form that collects no issues.
        /// </summary>
        public static KeyValuePair<MetaDataItem.PresetClass, PropertyGroupPreset>[] GetPresets(Type t)
        {
            return GetPresets(t, null);
        }

        /// <summary>
        /// Pairs each preset entry from the XML with the object of the same key in the type's
        /// static PRESETS field, and returns separators as (null, null) pairs. The result is cached
        /// on the entry; issues are added only when a list is given.
        /// </summary>
        private static KeyValuePair<MetaDataItem.PresetClass, PropertyGroupPreset>[] GetPresets(Type t, List<string> issues)
        {
            if (t is null)
                return MetaDataItem.NO_PRESETS;

            if (!TryGetMetaData(t, out var mdi))
            {
                if (issues != null)
                    issues.Add($"Type {t} has no MetaData");

                return MetaDataItem.NO_PRESETS;
            }

            if (mdi.Presets != null)
                return mdi.Presets;

            // Set before any checking, so every failing path below leaves NO_PRESETS cached and
            // later calls return it without checking again.
            mdi.Presets = MetaDataItem.NO_PRESETS;

            // Separators are not counted: Preset A, Separator, Preset B gives 2.
            var localCount = mdi.LocalPresets?.Where(p => p != null).Count() ?? 0;

            var fi_presets = t.GetField("PRESETS", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            // Without presets in the XML no pairing is built, and the cached result stays empty.
            if (localCount == 0)
            {
                // no metadata, but presets
                if (fi_presets != null && fi_presets.FieldType != typeof(IEnumerable<PropertyGroupPreset>))
                {
                    var presetsInClass = fi_presets.GetValue(null) as IEnumerable<PropertyGroupPreset>;
                    if (presetsInClass != null && presetsInClass.Count() > 0)
                    {
                        if (issues != null)
                            issues.Add($"Type {t} has field 'PRESETS' but no Presets defined MetaData");
                    }
                }
            }
            else
            {
                // metadata AND presets.
                if (fi_presets is null || fi_presets.FieldType != typeof(IEnumerable<PropertyGroupPreset>))
                {
                    if (issues != null)
                        issues.Add($"Type {t} has Presets defined MetaData but no field PRESETS of type IEnumerable<PropertyGroupPreset>");
                }
                else
                {
                    var presetsInClass = fi_presets.GetValue(null) as IEnumerable<PropertyGroupPreset>;
                    // A PRESETS field whose value is null is reported and leaves the result empty.
                    if (presetsInClass is null)
                    {
                        if (issues != null)
                            issues.Add($"Type {t} field PRESETS return NULL");
                    }
                    else
                    {
                        // Null items in the field are dropped before counting and pairing.
                        presetsInClass = presetsInClass.Where(p => p != null);
                        // The counts must match exactly: with A, Separator, B in the XML, the
                        // field must yield two non-null presets.
                        var inClassCount = presetsInClass.Count();

                        // compare count
                        if (localCount != inClassCount)
                        {
                            if (issues != null)
                                issues.Add($"Type {t} number of presets defined in class ({inClassCount}) mismatch number of presets in MetaData ({localCount})");
                        }
                        else
                        {
                            // Build dictionary
                            Dictionary<string, PropertyGroupPreset> d = new Dictionary<string, PropertyGroupPreset>();
                            bool ok = true;
                            // Field presets are indexed by key; a null or repeated key stops the
                            // pairing.
                            foreach (var p in presetsInClass)
                            {
                                if (p.Key is null || d.ContainsKey(p.Key))
                                {
                                    if (issues != null)
                                        issues.Add($"Type {t} has invalid or duplicate key in PRESETS");
                                    ok = false;
                                    break;
                                }
                                d.Add(p.Key, p);
                            }

                            if (ok)
                            {
                                var result = new List<KeyValuePair<MetaDataItem.PresetClass, PropertyGroupPreset>>();

                                // match entries in local meta data, dump issues if key not found or duplicate etc.
                                foreach (var p in mdi.LocalPresets)
                                {
                                    // The XML list is walked in order, so the result keeps its
                                    // ordering and separator positions: A, Separator, B with field
                                    // items a and b gives [(A,a), (null,null), (B,b)].
                                    if (p is null)
                                    {
                                        result.Add(new KeyValuePair<MetaDataItem.PresetClass, PropertyGroupPreset> (null, null));
                                        continue;
                                    }

                                    // Each XML key must exist among the field's keys; the first
                                    // miss stops the walk and leaves the empty result.
                                    if (p.Key is null || !d.ContainsKey(p.Key))
                                    {
                                        if (issues != null)
                                            issues.Add($"Type {t} has invalid or duplicate key in MetaData: '{p.Key ?? "<NULL>"}'");
                                        ok = false;
                                        break;
                                    }

                                    result.Add(new KeyValuePair<MetaDataItem.PresetClass, PropertyGroupPreset>(p, d[p.Key]));
                                }

                                // Only a fully matched list replaces the empty cached result.
                                if (ok)
                                    mdi.Presets = result.ToArray();
                            }
                        }
                    }
                }
            }
            return mdi.Presets;
        }

        /// <summary>
        /// Public form that drops the entry.
        /// </summary>
        public static bool TryGetMember(Type t, string key, out MetaDataItem.MemberClass mc)
        {
            return TryGetMember(t, key, out mc, out _);
        }

        /// <summary>
        /// mdi is set whenever the type has an entry, even when the member lookup then fails; mc
        /// comes from the entry's own member lookup.
        /// </summary>
        public static bool TryGetMember(Type t, string key, out MetaDataItem.MemberClass mc, out MetaDataItem mdi)
        {
            mdi = null;
            if (!TryGetMetaData(t, out mdi))
            {
                mc = null;
                return false;
            }

            return mdi.TryGetMember(key, out mc);
        }
    }
}
