/*
 * Bundles a set of properties that live inside a VComponent under one group property, and exposes
 * them to property grids through ICustomTypeDescriptor and to JSON selection through
 * IValueSelectionObject. Construction creates the members, builds descriptors from '_Name' fields
 * plus OrdinaryMembers, presets them and registers them in the component's property list; Dispose
 * removes them again. Changes accumulate in invalidGroups through Invalidate and are handed to
 * Validate once by ValidateInternal. Serialization writes a versioned record of the group
 * property, the flag byte, the custom tags and the ordinary members, and OnDeserialization
 * registers the members again afterwards. Custom tag key 1 ties the group to registration with the
 * Sys manager on load, on migration and on disposal.
 */
using System;
using System.Runtime.Serialization;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using SlimDX;

using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.MetaData;
using System.Text.RegularExpressions;
using System.Collections.Concurrent;

namespace Zalrafen.Kernel.CModel
{
    [MetaData]
    [JuicyObject(typeof(PropertyGroup), "Members", "PropertyGroups")]
    public abstract class PropertyGroup : ICustomTypeDescriptor, IVSerializable, IDeserializationCallback, IDisposableEx, ICustomTags, IValueSelectionObject, IValueSelectionObjectWritable
    {
        #region Meta Data

        string _DisplayName = null;

        public abstract string StaticName { get; }

        public abstract string DisplayName { get; }

        /// <summary>
        /// Lazily caches the result of GetDisplayName on first read; a null result is stored as
        /// null, so the lookup repeats on later reads until it finds a name.
        /// </summary>
        protected string DN
        {
            get { return _DisplayName ?? (_DisplayName = GetDisplayName(GetType())); }
        }

        /// <summary>
        /// Looks up the resource string "&lt;TypeName&gt;_DN" in the PropertyGroups resources for
        /// their culture, and falls back to the type's metadata display name, which may itself be
        /// null.
        /// </summary>
        public static string GetDisplayName(Type t)
        {
            var s = PropertyGroups.ResourceManager.GetString(t.Name + "_DN", PropertyGroups.Culture);
            return s ?? MetaDataManager.GetMetaData(t)?.DisplayName;
        }

        public virtual string IconTag
        {
            get
            {
                // A missing resource is stored as an empty string, so the lookup runs only once
                // per instance.
                if (_IconTag == null)
                {
                    _IconTag = PropertyGroups.ResourceManager.GetString(GetType().Name + "_TAG", PropertyGroups.Culture) ?? "";
                }
                return _IconTag;
            }
        }
        string _IconTag = null;

        #endregion

        #region NS IValueSelectionObject

        /// <summary>
        /// Runs PropertyGroupHelper.Init once, when the PropertyGroup type is first initialized and
        /// before any group is constructed.
        /// </summary>
        static PropertyGroup()
        {
            PropertyGroupHelper.Init(null);
        }

        /// <summary>
        /// Yields the namespace entry for this group first, then a PID entry only when
        /// JsonSelection.PID supplies one for the context.
        /// </summary>
        IEnumerable<KeyValuePair<string, object>> IValueSelectionObject.GetMetaData(JsonSerializerContext context)
        {
            yield return JsonSelection.NS_PROPERTYGROUP(this);
            if (JsonSelection.PID(context, out KeyValuePair<string, object> ob))
            {
                yield return ob;
            }
            yield break;
        }

        /// <summary>
        /// Pseudo-member name under which the raw flag byte is exposed to JSON selection and
        /// accepted back from it.
        /// </summary>
        const string FLAGS_ITEM_NAME = "~Flags";

        /// <summary>
        /// Lists the ~Flags pseudo-item first, then the VProperty of each descriptor in Properties,
        /// in their reflected order.
        /// </summary>
        IEnumerable<IValueSelectionItem> IValueSelectionObject.GetItems(JsonSerializerContext context)
        {
            yield return new SimpleValueSelectionItem(FLAGS_ITEM_NAME, flags);

            foreach (var pd in this.Properties.Select(vpd => vpd.VProperty))
            {
                yield return pd;
            }

            yield break;
        }

        VSite IValueSelectionObject.Site => Component?.Site;
        /// <summary>
        /// Resolves the name through FindPropertyByName, so only descriptors matched by their bare
        /// original name are found.
        /// </summary>
        bool IValueSelectionObject.TryGetMember(string name, out IMember member)
        {
            var vp = FindPropertyByName(name);
            if (vp == null)
            {
                member = null;
                return false;
            }
            member = vp.VProperty;
            return true;
        }

        /// <summary>
        /// A ~Flags value is written straight into the flag byte, bypassing SetFlag, so no
        /// enabled-change event or save mark follows. Any other name must resolve to a member and,
        /// when a source namespace is given, be accepted by MigrateFrom. The value is then
        /// converted with the invariant culture and set through the descriptor. Any conversion or
        /// set failure is swallowed and reported as false, and member stays set in that case.
        /// </summary>
        bool IValueSelectionObjectWritable.SetValue(string name, object value, string srcNS, out IMember member)
        {
            if (name == FLAGS_ITEM_NAME)
            {
                flags = (PgFlags)VConvert.ChangeType(value, typeof(PgFlags));
                member = null;
                return true;
            }

            if (!((IValueSelectionObject)this).TryGetMember(name, out member))
            {
                return false;
            }

            if(srcNS != null && ! MigrateFrom(srcNS, name))
            {
                return false;
            }

            if (member is VProperty vp)
            {
                var vpd = vp.PropertyDescriptor;
                try
                {
                    var v = VConvert.ChangeType(value, vpd.PropertyType, CultureInfo.InvariantCulture);

                    vpd.SetValue(this, v);
                    return true;
                }
                catch (Exception)
                {
                    // DO nothing
                }
            }
            return false;

        }

        /// <summary>
        /// Hook that lets derived groups refuse values coming from another namespace; the base
        /// accepts every name.
        /// </summary>
        protected virtual bool MigrateFrom(string srcNS, string name)
        {
            return true;
        }

        #endregion

        #region Normale Members

        public virtual bool ErrorState
        {
            get { return false; }
        }

        public virtual bool Grouped
        {
            get { return false; }

        }

        public virtual bool AlwaysExpanded
        {
            get { return false; }
        }

        public IGroupProperty GroupProperty { get; private set; }

        /// <summary>
        /// Null whenever no group property is attached, for example after the dummy constructor.
        /// </summary>
        public VComponent Component { get { return (VComponent)GroupProperty?.Owner; } }

        #endregion

        #region Extraction from List

        /// <summary>
        /// True for any extraction type other than None.
        /// </summary>
        public bool Extractable
        {
            get { return CanExtract != MemberExtractionType.None; }
        }

        public virtual MemberExtractionType CanExtract { get { return MemberExtractionType.None; } }

        public virtual MemberExtraction Extraction { get { return null; } }


        public virtual MemberExtractionType CanExtractList(IGroupPropertyList list) { return MemberExtractionType.None; }

        public virtual MemberExtraction ListExtraction(IGroupPropertyList list) { return null; }


        #endregion

        /// <summary>
        /// Rebinds the owning group property without touching the registered members or the
        /// invalidation state.
        /// </summary>
        internal void SetGroupProperty(IGroupProperty gp)
        {
            GroupProperty = gp;
        }

        #region Flags

        /// <summary>
        /// Per-group state packed into one byte; Serialize and ~Flags carry it verbatim.
        /// </summary>
        [Flags]
        protected enum PgFlags : byte
        {
            None = 0,
            Collapsed = 0x1,
            Enabled = 0x2,
        }

        PgFlags flags;

        /// <summary>
        /// True only when every bit of f is set, so a combined mask needs all of its bits.
        /// </summary>
        protected bool GetFlag(PgFlags f)
        {
            return (flags & f) == f;
        }

        /// <summary>
        /// Returns whether the flags changed, so callers run side effects only on real transitions.
        /// Example: with flags Collapsed (1), SetFlag(Enabled, true) gives 3 and true, and
        /// repeating it gives false; clearing Enabled then masks with ~2, back to 1, and returns
        /// true.
        /// </summary>
        protected bool SetFlag(PgFlags f, bool on)
        {
            if (on)
            {
                if ((flags & f) != f)
                {
                    flags |= f;
                    return true;
                }
            }
            else
            {
                if ((flags & f) != PgFlags.None)
                {
                    flags = (PgFlags)(((byte)flags) & ~((byte)f));
                    return true;
                }
            }
            return false;
        }



        #endregion

        #region Collapsed

        [Browsable(false)]
        public bool Collapsed
        {
            get { return GetFlag(PgFlags.Collapsed); }
            // The change result is ignored, so collapsing raises no event and causes no
            // invalidation.
            set { SetFlag(PgFlags.Collapsed, value); }
        }
        #endregion

        /// <summary>
        /// Leaves the group property, the descriptor cache and the flags (None) unset, and
        /// registers nothing with a component.
        /// </summary>
        protected PropertyGroup(bool dummyUiPropertyGroup)
        {
        }

        /// <summary>
        /// The order matters. GroupProperty is set first because Component is derived from it.
        /// Members must exist before reflection reads their '_Name' fields. The descriptors must be
        /// cached before RegisterMembers adds them to the component.
        /// </summary>
        protected PropertyGroup(IGroupProperty groupProperty, PropertyGroupPreset preset)
        {
            GroupProperty = groupProperty;

            CreateMembers();
            OrdinaryMembers.Construct(this, false);
            ReflectLocalProperties();

            // Replaces any bits set so far, so a new group starts collapsed and not enabled;
            // derived constructors can set more bits afterwards.
            flags = PgFlags.Collapsed;

            PresetMembers(preset);

            RegisterMembers();

            Invalidate(BGroup.All);
        }

        protected virtual void CreateMembers() { }

        public virtual void PresetMembers(PropertyGroupPreset preset)
        {
            if (preset != null) preset.Apply(this);
        }

        /// <summary>
        /// Adds every cached descriptor to the owning component's property list; it runs after
        /// construction and again after deserialization.
        /// </summary>
        internal void RegisterMembers()
        {
            var c = Component.Properties;
            foreach (var p in this.Properties)
            {
                c.Add(p);
            }
        }

        /// <summary>
        /// Reverses RegisterMembers and also disposes this group's methods and events, which come
        /// from filtering the component's lists. Clearing properties makes the next Properties read
        /// reflect again.
        /// </summary>
        private void UnregisterMembers()
        {
            var c = Component.Properties;
            foreach (var p in this.Properties)
            {
                VComponent.SaveRemoveProperty(c, p);
                p.VProperty.Dispose();
            }

            // ToArray snapshots the lazily filtered sequence before its items are disposed.
            foreach (var method in Methods.ToArray())
            {
                ((IDisposable)method).Dispose();
            }

            foreach (var @event in Events.ToArray())
            {
                ((IDisposable)@event).Dispose();
            }

            properties = null;
        }

        /// <summary>
        /// Builds the prefix by walking up through the nested groups and concatenating each
        /// NameOriginal with no separator; for example, an outer group property named A that holds
        /// group property B yields "AB".
        /// </summary>
        internal string GetGroupsPath()
        {
            return (GroupProperty.PropertyGroup?.GetGroupsPath() ?? "") + GroupProperty.NameOriginal;
        }

        VPropertyDescriptor[] properties;

        /// <summary>
        /// Rebuilds the cache on read whenever it was cleared, so the returned array is never null,
        /// though it can be empty.
        /// </summary>
        public VPropertyDescriptor[] Properties
        {
            get
            {
                ReflectLocalProperties();
                return properties;
            }
        }

        /// <summary>
        /// Matches on NameOriginal, so only descriptors built for '_Name' fields can match;
        /// descriptors of other types from OrdinaryMembers never do. Returns the first match, or
        /// null.
        /// </summary>
        public VPropertyDescriptor FindPropertyByName(string name)
        {
            if (name == null) return null;
            return Properties.FirstOrDefault(p => (p as VGroupPropertyDescriptor)?.NameOriginal == name);
        }

        /// <summary>
        /// Queries TypeDescriptor.GetProperties with the type rather than the instance, so this
        /// class's own ICustomTypeDescriptor.GetProperties, which reads Properties, is not
        /// re-entered. A property X is kept only if a field named _X with a VProperty-compatible
        /// type exists; that field's current value is wrapped. Ordinary member descriptors are
        /// appended afterwards, and null entries are dropped.
        /// </summary>
        private void ReflectLocalProperties()
        {
            if (properties == null)
            {
                var cType = GetType();
                properties = TypeDescriptor.GetProperties(cType).Cast<PropertyDescriptor>()
                    .Select((pd) =>
                    {
                        var f = cType.GetField("_" + pd.Name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
                        if(f != null && typeof(VProperty).IsAssignableFrom(f.FieldType))
                        {
                            var vp = f.GetValue(this) as VProperty;
                            return new VGroupPropertyDescriptor(this, pd, vp, pd.Name);
                        }
                        return null;
                    })
                    .Concat(OrdinaryMembers.GetPropertyDescriptors(this))
                    .Where(vpd => vpd != null)
                    .ToArray()
                    ;
            }
        }

        /// <summary>
        /// Unlike FindPropertyByName, this matches on the descriptor's DisplayName and considers
        /// every descriptor in Properties.
        /// </summary>
        public VPropertyDescriptor GetProperty(string name)
        {
            foreach (var p in Properties)
                if (p.DisplayName == name) return p;
            return null;
        }

        /// <summary>
        /// Compares only VGroupMethod entries, by LocalName; the first match wins.
        /// </summary>
        public VMethod GetMethod(string name)
        {
            foreach (var m in Methods)
            {
                if (m is VGroupMethod && ((VGroupMethod)m).LocalName == name)
                    return m;
            }
            return null;
        }

        /// <summary>
        /// Filters the component's methods to VGroupMethod instances whose PropertyGroup is this
        /// group, and yields nothing without a component. It is evaluated anew on each enumeration.
        /// </summary>
        public IEnumerable<VMethod> Methods
        {
            get
            {
                var c = Component;
                if (c != null)
                {
                    foreach (var m in c.Methods)
                    {
                        VGroupMethod gm = m as VGroupMethod;
                        if (gm != null && gm.PropertyGroup == this)
                            yield return gm;
                    }
                }
            }
        }

        /// <summary>
        /// Applies the same filtering as Methods to the component's events.
        /// </summary>
        public IEnumerable<VEvent> Events
        {
            get
            {
                if (Component != null)
                {
                    foreach (var e in Component.Events)
                    {
                        VGroupEvent ge = e as VGroupEvent;
                        if (ge != null && ge.PropertyGroup == this)
                            yield return ge;
                    }
                }
            }
        }

        public bool IsDisposed
        {
            get { return disposed; }
        }
        bool disposed = false;

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// The disposed flag is set before teardown, so the body runs at most once and re-entrant
        /// calls return early. Tag 1 marks registration with the Sys manager, which is undone
        /// before the members are removed; Disposed is raised last.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                disposed = true;

                if (customTags?.ContainsKey(1) == true)
                {
                    Sys.Cinema4dManager.UnregisterObject(this);
                }

                UnregisterMembers();

                if (Disposed != null) Disposed(this, EventArgs.Empty);
            }
        }

        public event EventHandler Disposed;

        #region IVSerializable Members

        void IVSerializable.Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            Serialize(serializer, context);
        }
        void IVSerializable.Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            Deserialize(deserializer, context);
        }

        /// <summary>
        /// Version 3 layout: the group property, the flag byte, key/value pairs of custom tags
        /// ended by a 0 key, then the ordinary members. Deserialize reads them in the same order.
        /// </summary>
        protected virtual void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            serializer.WriteVersion(3);

            serializer.Write(GroupProperty);
            serializer.Write((byte)flags);

            // The local copy keeps a concurrent reset of the field to null from affecting this
            // loop.
            ConcurrentDictionary<int, object> ct = customTags;
            if (ct != null)
            {
                foreach (var t in ct)
                {
                    serializer.Write(t.Key);
                    serializer.Write(t.Value);
                }
            }

            // Terminator that Deserialize reads; the indexer never returns a value for tag key 0.
            serializer.Write(0);

            OrdinaryMembers.Serialize(this, serializer);
        }

        /// <summary>
        /// Reads what the stored version holds: version 1 has only the group property and the
        /// flags, version 2 adds the tag list, and version 3 adds the ordinary members. Members are
        /// not registered here; that happens in OnDeserialization.
        /// </summary>
        protected virtual void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            var v = deserializer.ReadVersion(3);

            GroupProperty = (IGroupProperty)deserializer.ReadObject();
            flags = (PgFlags)deserializer.ReadByte();

            if (v >= 2)
            {
                while (true)
                {
                    var key = deserializer.ReadInt32();
                    // Tags are restored through the indexer, so null values are not stored and the
                    // dictionary is created on demand.
                    if (key == 0) break;
                    ((ICustomTags)this)[key] = deserializer.ReadObject();
                }
            }
            if (v >= 3)
            {
                OrdinaryMembers.Deserialize(this, deserializer);
            }
        }
        #endregion

        #region IDeserializationCallback Members

        /// <summary>
        /// Ordinary members are restored before the virtual hook runs, so overrides see them
        /// complete.
        /// </summary>
        void IDeserializationCallback.OnDeserialization(object sender)
        {
            OrdinaryMembers.OnDeserialization(this, sender as IDeserializer);
            OnDeserialization(sender);
        }

        /// <summary>
        /// Registers the descriptors with the component again, marks every group for validation,
        /// and registers with the Sys manager again when tag 1 was loaded.
        /// </summary>
        protected virtual void OnDeserialization(object sender)
        {
            RegisterMembers();
            Invalidate(BGroup.All);

            if(customTags?.ContainsKey(1) == true)
            {
                Sys.Cinema4dManager.RegisterObject(this);
            }
        }
        #endregion

        public virtual void GetResourceURIs(UriManager uriManager, object context, List<Uri> fillMe)
        {
            // do nothing here
        }

        public virtual void ReplaceResourceURI(Uri oldUri, Uri newUri)
        {
            // do nothing here
        }

        #region TypeDescriptor

        TypeConverter ICustomTypeDescriptor.GetConverter()
        {
            return TypeDescriptor.GetConverter(this, true);
        }

        EventDescriptorCollection ICustomTypeDescriptor.GetEvents(Attribute[] attributes)
        {
            return TypeDescriptor.GetEvents(this, attributes, true);
        }

        EventDescriptorCollection ICustomTypeDescriptor.GetEvents()
        {
            return TypeDescriptor.GetEvents(this, true);
        }

        string ICustomTypeDescriptor.GetComponentName()
        {
            return TypeDescriptor.GetComponentName(this, true);
        }

        /// <summary>
        /// Every descriptor, including those for ordinary members, is resolved against this group
        /// as its owner.
        /// </summary>
        object ICustomTypeDescriptor.GetPropertyOwner(PropertyDescriptor pd)
        {
            return this;
        }

        AttributeCollection ICustomTypeDescriptor.GetAttributes()
        {
            return TypeDescriptor.GetAttributes(this, true);
        }

        PropertyDescriptorCollection ICustomTypeDescriptor.GetProperties(Attribute[] attributes)
        {
            return GetProperties(attributes);
        }

        /// <summary>
        /// With no attributes, every descriptor is returned; otherwise a descriptor is kept only if
        /// no filter attribute hides it. The one- and two-attribute cases unroll the general loop.
        /// </summary>
        protected virtual PropertyDescriptorCollection GetProperties(Attribute[] attributes)
        {
            var ps = Properties;
            var pdc = new ArrayList();

            if (attributes == null || attributes.Length == 0)
            {
                pdc.AddRange(ps);
                return new PropertyDescriptorCollection((PropertyDescriptor[])pdc.ToArray(typeof(PropertyDescriptor)));
            }

            for (int i = 0; i < ps.Length; i++)
            {
                PropertyDescriptor pd = ps[i];

                switch (attributes.Length)
                {
                    case 1:
                        if (ShouldHideMember(pd, attributes[0])) pd = null;
                        break;
                    case 2:
                        if (ShouldHideMember(pd, attributes[0]) || ShouldHideMember(pd, attributes[1])) pd = null;
                        break;
                    default:
                        for (int j = 0; j < attributes.Length; j++)
                        {
                            if (ShouldHideMember(pd, attributes[j]))
                            {
                                pd = null;
                                break;
                            }
                        }
                        break;
                }

                if (pd != null)
                    pdc.Add(pd);
            }
            return new PropertyDescriptorCollection((PropertyDescriptor[])pdc.ToArray(typeof(PropertyDescriptor)));
        }

        /// <summary>
        /// Determines if the given member descriptor should be hidden from the 
        /// property browser based on the member's attribute and the passed in attribute.
        /// </summary>
        /// <param name="md">The member whose visibility is to be determined.</param> 
        /// <param name="attribute">The attribute to test for.</param>
        /// <returns>Whether or not the passed in member's visibility is determiend by the passed 
        /// in attribute and the member's attribute.</returns>
        private bool ShouldHideMember(MemberDescriptor md, Attribute attribute)
        {
            // A null member or a null filter counts as hidden.
            if (md == null || attribute == null) return true;
            // A member that lacks the filter's attribute type is hidden unless the filter is that
            // attribute's default value; for example, a BrowsableAttribute.Yes filter keeps
            // members without Browsable but hides those marked Browsable(false).
            Attribute mdAttr = md.Attributes[attribute.GetType()];

            if (mdAttr != null)
                return !attribute.Match(mdAttr);
            else
                return !attribute.IsDefaultAttribute();
        }

        PropertyDescriptorCollection ICustomTypeDescriptor.GetProperties()
        {
            return ((ICustomTypeDescriptor)this).GetProperties(null);
        }

        object ICustomTypeDescriptor.GetEditor(Type editorBaseType)
        {
            return TypeDescriptor.GetEditor(this, editorBaseType, true);
        }

        PropertyDescriptor ICustomTypeDescriptor.GetDefaultProperty()
        {
            return TypeDescriptor.GetDefaultProperty(this, true);
        }

        EventDescriptor ICustomTypeDescriptor.GetDefaultEvent()
        {
            return TypeDescriptor.GetDefaultEvent(this, true);
        }

        string ICustomTypeDescriptor.GetClassName()
        {
            return TypeDescriptor.GetClassName(this, true);
        }

        #endregion

        /// <summary>
        /// Descriptor for a '_Name' field member. Name is prefixed with the group path, so equally
        /// named members of different groups stay distinct within one component, while NameOriginal
        /// keeps the bare name used for lookups.
        /// </summary>
        internal class VGroupPropertyDescriptor : VPropertyDescriptor
        {
            string name;

            public string NameOriginal { get { return name; } }

            public override string Name
            {
                get { return Category + name; }
            }

            public override string Category
            {
                get
                {
                    return ((PropertyGroup)component).GetGroupsPath();
                }
            }

            /// <summary>
            /// For derived descriptors built without an existing PropertyDescriptor.
            /// </summary>
            protected VGroupPropertyDescriptor(string name, object component, VProperty vProperty)
                : base(name, component, vProperty)
            {
                this.name = name;
            }

            public VGroupPropertyDescriptor(PropertyGroup component, PropertyDescriptor origPD, VProperty vProperty, string name)
                : base(component, origPD, vProperty)
            {
                this.name = name;
            }

            public override string ToString()
            {
                return name;
            }

            /// <summary>
            /// Forwards to the owning group with the property's own BGroup, so only that part of
            /// the pending set grows.
            /// </summary>
            public override bool Invalidate()
            {
                ((PropertyGroup)component).Invalidate(vProperty.BGroup);
                return true;
            }
        }

        #region Invalidate

        /// <summary>
        /// BLOCKED is passed straight to the component and not recorded. Any other value marks the
        /// component's property-group part dirty and is ORed into the pending set, so two calls
        /// with different groups leave both bits pending.
        /// </summary>
        public void Invalidate(BGroup bGroup)
        {
            if (bGroup == BGroup.BLOCKED)
            {
                Component.Invalidate(BGroup.BLOCKED);
                return;
            }
            else
            {
                Component.Invalidate(BGroup.PG);
                this.invalidGroups |= bGroup;
            }
        }

        /// <summary>
        /// Starts as All, so the first validation covers every group.
        /// </summary>
        BGroup invalidGroups = BGroup.All;

        /// <summary>
        /// Hands the pending set to Validate once, returns whatever Validate leaves in it, and
        /// clears the pending set; when nothing is pending it returns None without calling
        /// Validate.
        /// </summary>
        internal BGroup ValidateInternal(VRenderer renderer, VDevice device)
        {
            if (invalidGroups != BGroup.None)
            {
                var g = this.invalidGroups;
                Validate(renderer, device, ref g);
                invalidGroups = BGroup.None;
                return g;
            }
            return BGroup.None;
        }

        /// <summary>
        /// Override this to rebuild render state; the value left in groups is what ValidateInternal
        /// returns to its caller.
        /// </summary>
        public virtual void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
        {

        }

        #endregion

        public virtual void InvokeMethod(VGroupMethod method, object sender, EventArgs e, IRenderItem renderItem, MethodCalledEventHandler MethodCalled)
        {
            // do nothing here
        }

        #region ICustomTags

        /// <summary>
        /// Created lazily and dropped again once it is empty, so null means the group has no tags.
        /// </summary>
        ConcurrentDictionary<int, object> customTags;

        /// <summary>
        /// Tag 0 always reads as null. Setting null removes a tag and drops the dictionary once it
        /// is empty. Setting a non-null value creates the dictionary under a lock with a second
        /// null check, so concurrent first writers share one instance. A value that is the same
        /// reference as the current one is ignored.
        /// </summary>
        object ICustomTags.this[int tagID]
        {
            get
            {
                if (tagID == 0) return null; // This is a write only tag
                object value = null;
                var tags = customTags;
                if (tags != null)
                {
                    if (tags.TryGetValue(tagID, out value)) return value;
                }
                return null;
            }
            set
            {
                var tags = customTags;
                object curValue;
                if (tags != null)
                {
                    tags.TryGetValue(tagID, out curValue);
                }
                else curValue = null;

                if(curValue != value)
                {
                    if(value != null)
                    {
                        if (tags == null)
                        {
                            lock (this)
                            {
                                if (customTags == null) customTags = new ConcurrentDictionary<int, object>();
                                tags = customTags;
                            }
                        }
                        tags[tagID] = value;
                        return;
                    }
                    else
                    {
                        object o = null;
                        bool b = tags?.TryRemove(tagID, out o) == true;

                        if (tags?.Count == 0)
                        {
                            lock (this)
                            {
                                customTags = null;
                            }
                        }
                        return;
                    }
                }
            }
        }

        bool ICustomTags.HasCustomTags => customTags?.IsEmpty == false;

        /// <summary>
        /// Looks only in this group's own tag dictionary.
        /// </summary>
        bool ICustomTags.HasTagDeep(int tagID, bool withChildren)
        {
            return (customTags != null && customTags.ContainsKey(tagID));
        }

        #endregion

        /// <summary>
        /// Overload that passes no parent issues and uses the given migration data.
        /// </summary>
        public JsonSelection.MigrationIssues MigrateFrom(PropertyGroup from, MigrationData migrateData)
        {
            return MigrateFrom(from, null, migrateData);
        }

        /// <summary>
        /// Copies every tag of the source onto this group through the indexer, keeping any tags the
        /// source lacks, then migrates member values through JsonSelection. If tag 1 is present
        /// afterwards, copied or already set, the group registers with the Sys manager.
        /// </summary>
        public JsonSelection.MigrationIssues MigrateFrom(PropertyGroup from, JsonSelection.MigrationIssues parentIssues, MigrationData migrateData = MigrationData.All)
        {
            // Migrate tags
            if(from?.customTags != null)
            {
                // The snapshot lets the source change while the copy runs.
                foreach(var kv in from.customTags.ToArray())
                {
                    ((ICustomTags)this)[kv.Key] = kv.Value;
                }
            }

            var r = JsonSelection.Migrate(from, this, parentIssues, migrateData);

            if(customTags?.ContainsKey(1) == true)
            {
                Sys.Cinema4dManager.RegisterObject(this);
            }

            return r;
        }
    }

}
