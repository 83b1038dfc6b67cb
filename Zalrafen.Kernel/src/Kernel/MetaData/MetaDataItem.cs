/*
 * Builds a tree of metadata nodes in which each node sets some values locally and inherits the
 * rest from its parent. A node created with a parent adds itself to that parent's children. Each
 * Local* property holds the node's own value, and its unprefixed getter walks up the Parent chain,
 * ending at a default or null. Strings starting with "$$" are resource keys. ApplyResources swaps
 * them for text looked up in the shared static list of ResourceManagers, and the nested toolbox,
 * preset, legacy, help and member classes do the same for their own strings. Legacy and HelpInfo
 * are computed on first read and cached, so later changes to local values or parents do not show
 * up in them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalrafen.Kernel.MetaData
{
    public class MetaDataItem : IApplyResources
    {
        // Some Stuff for resources ===========================================
        static List<System.Resources.ResourceManager> resManagers = new System.Resources.ResourceManager[] { }.ToList();
        /// <summary>
        /// A manager added later has lower priority for keys that an earlier manager also defines.
        /// Strings are resolved only when ApplyResources runs, so managers must be registered
        /// before that call.
        /// </summary>
        internal static void AddResourceManager(System.Resources.ResourceManager rm)
        {
            resManagers.Add(rm);
        }

        /// <summary>
        /// The English category must be captured before LocalCategory is replaced, because after
        /// replacement the "$$" prefix is gone and the key cannot be recovered. If no manager knows
        /// the key, LocalCategory_en keeps the raw "$$" string. Only local values are resolved
        /// here, since inherited values are resolved when the parent runs its own ApplyResources.
        /// Icons, LocalParams, BasePropertyGroup and Key are left as they are.
        /// </summary>
        public virtual void ApplyResources()
        {
            // Do priority check
            if (LocalCategory?.StartsWith("$$") ?? false)
            {
                // Is from potential lower prio resources sheet
                LocalCategory_en = GetResource(LocalCategory, System.Globalization.CultureInfo.InvariantCulture);
            }
            // Normal String
            LocalCategory = GetResource(LocalCategory);
            // LocalDisplayName gets no invariant-culture copy; only the category keeps an English
            // version.
            LocalDisplayName = GetResource(LocalDisplayName);
            if (Help != null) foreach (var h in Help) if (h != null) h.ApplyResources();
            if (LocalMembers != null) foreach (var mc in LocalMembers.Values) if (mc != null) mc.ApplyResources();
            if (LocalLegacy != null) LocalLegacy.ApplyResources();
            if (LocalPresets != null) foreach (var mc in LocalPresets) if (mc != null) mc.ApplyResources();
            if (LocalToolbox != null) LocalToolbox.ApplyResources();
        }

        /// <summary>
        /// Example: "$$Cat" becomes key "Cat", and each manager is asked for it in turn. A null
        /// culture lets ResourceManager use the current UI culture. Null input, input without the
        /// prefix, or a key found in no manager all return the input unchanged, so a failed lookup
        /// leaves the "$$" text in place.
        /// </summary>
        static string GetResource(string str, System.Globalization.CultureInfo culture = null)
        {
            if (str?.StartsWith("$$") == true)
            {
                var k = str.Substring(2);
                foreach (var rm in resManagers)
                {
                    var r = rm.GetString(k, culture);
                    if (r != null) return r;
                }
            }
            return str;
        }

        public string Key { get; private set; }

        public MetaDataType Type { get; private set; }

        public MetaDataItem Parent { get; private set; }

        /// <summary>
        /// Filled only by the constructor of each child node, so it is never null. Entries are
        /// never removed here.
        /// </summary>
        List<MetaDataItem> children;
        public IEnumerable<MetaDataItem> Children { get { return children; } }

        public string LocalCategory_en { get; set; } // needed to get a valid definition to match entries from localizations sheet!
        /// <summary>
        /// Falls back through all ancestors. The result is null only when no node on the chain sets
        /// a value.
        /// </summary>
        public string Category_en { get { return LocalCategory_en ?? Parent?.Category_en; } }
        public string LocalCategory { get; set; }
        public string Category { get { return LocalCategory ?? Parent?.Category; } }

        public string LocalDisplayName { get; set; }
        public string DisplayName { get { return LocalDisplayName ?? Parent?.DisplayName; } }

        public string BasePropertyGroup { get; set; }

        public bool? LocalBrowsable { get; set; }
        /// <summary>
        /// Example: local value null and the parent's local value false gives false. If no node on
        /// the chain sets it, the result is true.
        /// </summary>
        public bool Browsable { get { return LocalBrowsable ?? Parent?.Browsable ?? true; } }

        public bool? LocalHideInStats { get; set; }
        /// <summary>
        /// Same fallback chain as Browsable, but the default at the top of the tree is false.
        /// </summary>
        public bool HideInStats { get { return LocalHideInStats ?? Parent?.HideInStats ?? false; } }

        public int? LocalSort { get; set; }
        /// <summary>
        /// Stays null when no ancestor sets a value, so callers must handle a missing sort.
        /// </summary>
        public int? Sort { get { return LocalSort ?? Parent?.Sort; } }

        public int? LocalSortGroup { get; set; }
        public int? SortGroup { get { return LocalSortGroup ?? Parent?.SortGroup; } }

        public ToolboxClass LocalToolbox { get; set; }
        public ToolboxClass Toolbox { get { return LocalToolbox ?? Parent?.Toolbox; } }

        public List<PresetClass> LocalPresets { get; set; }
        public Dictionary<int, IconClass> Icons { get; set; }

        public static KeyValuePair<PresetClass, Zalrafen.Kernel.CModel.PropertyGroupPreset>[] NO_PRESETS = new KeyValuePair<PresetClass, Zalrafen.Kernel.CModel.PropertyGroupPreset>[0];
        /// <summary>
        /// Returns the first non-null list up the chain. Lists from different levels are not
        /// merged, so a local list hides the parent's list entirely.
        /// </summary>
        public List<PresetClass> DefinedPresets { get { return LocalPresets ?? Parent?.DefinedPresets; } }
        public KeyValuePair<PresetClass, Zalrafen.Kernel.CModel.PropertyGroupPreset>[] Presets { get; set; }

        /// <summary>
        /// ApplyResources resolves only Name and DefaultName. Icon, Base, Parent and the wizard
        /// type strings are kept verbatim.
        /// </summary>
        public class ToolboxClass : IApplyResources
        {
            public string Name { get; private set; }
            public string DefaultName { get; private set; }
            public string Icon { get; private set; }
            public string Base { get; private set; }
            public string Parent { get; private set; }
            public string WizardType { get; private set; }
            public string WizardBaseType { get; private set; }

            public ToolboxClass(
                string name,
                string defaultName,
                string icon,
                string base_,
                string parent,
                string wizardType,
                string wizardBaseType)
            {
                Name = name;
                DefaultName = defaultName;
                Icon = icon;
                Base = base_;
                Parent = parent;
                WizardType = wizardType;
                WizardBaseType = wizardBaseType;
            }

            public void ApplyResources()
            {
                Name = GetResource(Name);
                DefaultName = GetResource(DefaultName);
            }
        }

        /// <summary>
        /// Only Label and Description go through resource lookup. Key and Icon are never changed.
        /// </summary>
        public class PresetClass : IApplyResources
        {
            public string Key { get; private set; }
            public string Label { get; private set; }
            public string Description { get; private set; }
            public string Icon { get; private set; }

            public PresetClass(
                string key,
                string label,
                string description,
                string icon)
            {
                Key = key;
                Label = label;
                Description = description;
                Icon = icon;
            }

            public void ApplyResources()
            {
                Label = GetResource(Label);
                Description = GetResource(Description);
            }
        }

        public class IconClass
        {
            public int Index { get; private set; }
            public string Icon { get; private set; }

            public IconClass(
                int index,
                string icon)
            {
                Index = index;
                Icon = icon;
            }
        }

        /// <summary>
        /// Lazy iterator: this node's icons come first, then each ancestor's icons in turn. Entries
        /// with the same Index are all yielded, not replaced. Because the sequence is lazy, it
        /// reflects the Icons dictionaries as they are when it is enumerated.
        /// </summary>
        public IEnumerable<IconClass> AllIcons
        {
            get
            {
                if (Icons != null)
                    foreach (var v in Icons.Values)
                        yield return v;
                if (Parent != null)
                    foreach (var v in Parent.AllIcons)
                        yield return v;
            }
        }


        /// <summary>
        /// Message is the only resolvable field. Severity is fixed at construction.
        /// </summary>
        public class LegacyClass : IApplyResources
        {
            public Zalrafen.Kernel.CModel.LegacySeverity Severity { get; private set; }
            public string Message { get; private set; }

            public LegacyClass(
                Zalrafen.Kernel.CModel.LegacySeverity severity,
                string message)
            {
                Severity = severity;
                Message = message;
            }

            public void ApplyResources()
            {
                Message = GetResource(Message);
            }
        }

        public LegacyClass LocalLegacy { get; set; }
        private bool have_legacy = false;
        private LegacyClass _legacy = null;
        /// <summary>
        /// The have_legacy flag also caches a null result, so the chain is walked only once.
        /// Parent.Legacy caches as well, so setting LocalLegacy or a parent's legacy after the
        /// first read has no effect on the returned value.
        /// </summary>
        public LegacyClass Legacy
        {
            get
            {
                if (!have_legacy)
                {
                    have_legacy = true;
                    _legacy = (LocalLegacy != null) ? LocalLegacy : (Parent != null) ? Parent.Legacy : null;
                }

                return _legacy;
            }
        }


        /// <summary>
        /// Tag is copied into the attribute that each subclass builds in GetHelpAttribute. The base
        /// ApplyResources does nothing, so subclasses decide which strings are resolved.
        /// </summary>
        public abstract class HelpClass : IApplyResources
        {
            public abstract HelpAttribute GetHelpAttribute();
            public string Tag { get; set; }
            public virtual void ApplyResources()
            {
            }
        }

        public List<HelpClass> Help { get; private set; }
        /// <summary>
        /// Becomes a HelpDescriptionAttribute, with the constructor order switched to Title,
        /// Description, Icon.
        /// </summary>
        public class DynamicHelp : HelpClass
        {
            public string Icon { get; private set; }
            public string Title { get; private set; }
            public string Description { get; private set; }

            public DynamicHelp(
                string icon,
                string title,
                string description)
            {
                Icon = icon;
                Title = title;
                Description = description;
            }

            public override HelpAttribute GetHelpAttribute()
            {
                return new HelpDescriptionAttribute(Title, Description, Icon) { Tag = Tag };
            }

            public override void ApplyResources()
            {
                Title = GetResource(Title);
                Description = GetResource(Description);
            }
        }
        /// <summary>
        /// Only Description is resolved. URL stays as given.
        /// </summary>
        public class Hyperlink : HelpClass
        {
            public string URL { get; private set; }
            public string Description { get; private set; }

            public Hyperlink(
                string url,
                string description)
            {
                URL = url;
                Description = description;
            }

            public override HelpAttribute GetHelpAttribute()
            {
                return new HelpHyperlinkAttribute(Description, URL) { Tag = Tag };
            }

            public override void ApplyResources()
            {
                Description = GetResource(Description);
            }
        }
        /// <summary>
        /// Becomes a HelpWikiAttribute from Page and Description. Page is not resolved.
        /// </summary>
        public class UserManual : HelpClass
        {
            public string Page { get; private set; }
            public string Description { get; private set; }

            public UserManual(
                string page,
                string description)
            {
                Page = page;
                Description = description;
            }

            public override HelpAttribute GetHelpAttribute()
            {
                return new HelpWikiAttribute(Page, Description) { Tag = Tag };
            }

            public override void ApplyResources()
            {
                Description = GetResource(Description);
            }
        }
        /// <summary>
        /// Becomes a HelpSceneAttribute from Project, SceneIdentity and Description. Only
        /// Description is resolved.
        /// </summary>
        public class Scene : HelpClass
        {
            public string SceneIdentity { get; private set; }
            public Guid Project { get; private set; }
            public string Description { get; private set; }

            public Scene(
                string sceneIdentity,
                Guid project,
                string description)
            {
                SceneIdentity = sceneIdentity;
                Project = project;
                Description = description;
            }

            public override HelpAttribute GetHelpAttribute()
            {
                return new HelpSceneAttribute(Project, SceneIdentity, Description) { Tag = Tag };
            }

            public override void ApplyResources()
            {
                Description = GetResource(Description);
            }
        }


        /// <summary>
        /// Built once on first read: one attribute per Help entry in list order, then one
        /// description entry from the Toolbox (local or inherited) using its Name and Icon with an
        /// empty description. If it is read before ApplyResources, the cached texts keep their "$$"
        /// keys.
        /// </summary>
        private HelpInfo helpInfo = null;
        public HelpInfo HelpInfo
        {
            get
            {
                if (helpInfo == null)
                {
                    var list = new List<HelpAttribute>();
                    if (Help != null) foreach (var h in Help)
                            list.Add(h.GetHelpAttribute());

                    var tb = Toolbox;
                    if (tb != null)
                        list.Add(new HelpDescriptionAttribute(tb.Name, "", tb.Icon));

                    helpInfo = new HelpInfo(list.ToArray());
                }
                return helpInfo;
            }
        }

        public Dictionary<string, MemberClass> LocalMembers { get; set; }
        /// <summary>
        /// Page is not passed through GetResource. Only Message is localised.
        /// </summary>
        public class MemberClass : IApplyResources
        {
            public string Message { get; private set; }
            public string Page { get; private set; }

            public MemberClass(
                string message,
                string page)
            {
                Message = message;
                Page = page;
            }

            public void ApplyResources()
            {
                Message = GetResource(Message);
            }
        }

        /// <summary>
        /// Try to find the member for key. This will query the member of this or any parent MetaDataItem.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="mc"></param>
        /// <returns></returns>
        internal bool TryGetMember(string key, out MemberClass mc)
        {
            // A null key returns false with mc set to null, without visiting parents. A local
            // entry wins over any ancestor entry with the same key. Example: if this node lacks
            // "X" but its grandparent has it, the lookup recurses twice and returns the
            // grandparent's entry.
            if (key != null)
            {
                if (LocalMembers != null && LocalMembers.TryGetValue(key, out mc))
                    return true;
                if (Parent != null)
                    return Parent.TryGetMember(key, out mc);
            }
            mc = null;
            return false;
        }

        public Dictionary<string, string> LocalParams { get; set; }

        /// <summary>
        /// Only a Root node may have a null key; any other type without a key throws. The node adds
        /// itself to the parent's children list, so the tree is linked as it is built. Help starts
        /// as an empty list, so Help itself is never null.
        /// </summary>
        public MetaDataItem(string key, MetaDataType type, MetaDataItem parent)
        {
            if (key == null && type != MetaDataType.Root) throw new Exception("missing key");
            Key = key;
            Type = type;

            Parent = parent;
            children = new List<MetaDataItem>();
            if (parent != null)
                parent.children.Add(this);

            Help = new List<HelpClass>();
        }
    }
}
