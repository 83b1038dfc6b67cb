/*
 * Holds an ordered list of child group properties, each carrying one property group of type T, as
 * a single property value. The outer property owns the list (GPList) and registers with its
 * component. It hands extraction, invalidation, adding and removal on to the list. GPList creates,
 * moves and removes children, keeps each child's Index equal to its position, and gives each child
 * a PD descriptor named after the list plus that index. Serialization writes the children followed
 * by a null terminator, and after loading, FixupPD rebuilds the indices and descriptors. Through
 * ICustomTypeDescriptor, descriptor-based consumers see one property per child.
 */
#pragma warning disable 1591
#pragma warning disable 1573
#pragma warning disable 162

using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;

using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel.Properties;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using static Zalrafen.Kernel.JsonSelection;

namespace Zalrafen.Kernel.CModel
{
    /// <summary>
    /// A property holding a group of PropertyGroups
    /// </summary>
    /// <typeparam name="T">The type of the groups</typeparam>
    public sealed class VGroupPropertyList<T> : VProperty<IGroupPropertyList<T>>, IGroupProperty
        where T : PropertyGroup
    {
        /// <summary>
        /// Cached nesting depth; 0 means not yet computed (see Level and ResetLevel).
        /// </summary>
        int level;

        public override bool HasEffectlessValue
        {
            get
            {
                // A null list gives `null > 0`, which is false, so both a null list and an empty
                // list count as effectless.
                return !(_value?.Count > 0);
            }
        }

        public override bool Favored
        {
            get { return true; }
            set
            {
                // The incoming value is overwritten, so the base always receives true and the
                // property cannot be switched off.
                value = true;
                base.Favored = value;
            }
        }

        protected override bool IsWatched
        {
            get { return false; }
            // Assignments are ignored, so the list property is never watched.
            set { }
        }

        public override MemberExtractionType CanExtract
        {
            // The list gets this from the owning PropertyGroup's CanExtractList; None when there
            // is no list.
            get { return _value?.CanExtract ?? MemberExtractionType.None; }
        }

        public override MemberExtraction Extraction
        {
            get { return _value?.Extraction; }
        }

        protected override bool GetValueSelectionItem
        (
            out string name,
            out object value,
            out bool ignoreValue
        )
        {
            name = NameOriginal;
            // One entry per child, in list order; each child's group is cast to
            // IValueSelectionObject, and the cast throws if a group does not implement it.
            value = Value?.Select(gp => (IValueSelectionObject)gp.Value).ToArray();
            ignoreValue = false;
            return true;
        }

        public bool Collapsed { get; set; }
        public bool Collapsed2 { get; set; }

        /// <summary>
        /// As an IGroupProperty the list always reports index 0 and exposes the list itself as its
        /// value; setting and registering do nothing.
        /// </summary>
        int IGroupProperty.Index { get { return 0; } }
        object IGroupProperty.Value { get { return _value; } }
        IVComponent IGroupProperty.Component { get { return component; } }
        void IGroupProperty.__SetValue(object value) { }
        void IGroupProperty.__RegisterMembers() { }

        internal void MoveAllTo(VGroupPropertyList<T> target, bool append)
        {
            // Nothing happens unless the target exists and belongs to the same component.
            if (target != null && target.component == component)
            {
                var src = Value as GPList;
                var tgt = target.Value as GPList;

                if (!append)
                    tgt.RemoveAll();

                // The src != tgt guard stops a list from being moved into itself, which would
                // re-append forever. Each pass detaches the first entry without disposing it (its
                // Index becomes -1) and appends it to the target. Example: src [a,b] appended to
                // tgt [c] gives tgt [c,a,b] with indices 0, 1, 2.
                while (src != tgt && src.Count > 0)
                {
                    VGroupProperty<T> gp = src[0];
                    src.RemoveAt(0, false);
                    tgt.AddExisting(gp);
                }
            }
        }

        /// <summary>
        /// Set when this list is nested inside a group; null when the component owns it directly.
        /// New children are parented to this group when it is present.
        /// </summary>
        public PropertyGroup PropertyGroup { get; private set; }

        public string NameOriginal
        {
            get
            {
                var vgpd = vpd as PropertyGroup.VGroupPropertyDescriptor;
                if (vgpd == null)
                    return Name;

                return vgpd.NameOriginal;
            }
        }

        public int Level
        {
            get
            {
                // Top-level lists are level 1; nested ones are one deeper than the owning group's
                // property. Example: owner level 1 gives 2. The result is cached until ResetLevel
                // clears it.
                if (level == 0)
                    level = PropertyGroup == null ? 1 : PropertyGroup.GroupProperty.Level + 1;

                return level;
            }
        }

        public void ResetLevel()
        {
            level = 0;
        }

        public PropertyGroup SelectPreset(Type type, PropertyGroupPreset preset = null, MigrationData migrationData = MigrationData.None)
        {
            // The list holds many typed children rather than one selected type, so callers add
            // through Add instead.
            throw new InvalidOperationException("can't select type/presets on VGroupPropertyList");
        }

        public VGroupPropertyList(IVComponent owner, BGroup bGroup)
            : base(bGroup, owner)
        {
            // The list starts empty and collapsed before the property registers with its owner.
            _value = new GPList(this);
            Owner.Register(this);
            Collapsed = true;
        }

        public VGroupPropertyList(PropertyGroup owner, BGroup bGroup)
            : base(bGroup, owner.Component)
        {
            _value = new GPList(this);
            // Recording the owning group here lets CreateGP and AddExisting parent children to it.
            PropertyGroup = owner;
            Owner.Register(this);
            Collapsed = true;
        }

        protected override void UnreferenceValueDueDispose()
        {
            // Unregisters only while the owner is still alive, then disposes every child and drops
            // the list. Afterwards HasEffectlessValue is true and CanExtract is None.
            if (!Owner.IsDisposed)
                Owner.Unregister(this);

            if (_value != null)
            {
                foreach (VGroupProperty<T> gp in (GPList)_value)
                    gp.Dispose();

                _value = null;
            }
        }

        protected override bool Serialize(ISerializer serializer, StreamingContext context)
        {
            // Version 100 writes the owning group before the base data; Deserialize reads them
            // back in the same order.
            serializer.WriteVersion(100);
            serializer.Write(PropertyGroup);
            return base.Serialize(serializer, context);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            // The version is only peeked here, so in the old path base.Deserialize still sees it.
            // Streams older than 100 carry no owning group. After everything else is loaded, a
            // last-rank callback finds it by scanning the component's groups for a descriptor that
            // points at this property. The scan stops at the first match and leaves PropertyGroup
            // null if none matches.
            byte version = deserializer.PeekVersion();
            if (version < 100)
            {
                base.Deserialize(deserializer, context);
                deserializer.AddDeserializationCallback(DeserializationCallbackRank.Last, o =>
                {
                    foreach (var vp in component.PropertyGroups.OfType<VProperty>())
                    {
                        var pg = vp.Value as PropertyGroup;
                        if (pg != null)
                        {
                            foreach (var pd in pg.Properties.OfType<VPropertyDescriptor>())
                            {
                                if (pd.VProperty == this)
                                {
                                    PropertyGroup = pg;
                                    return;
                                }
                            }
                        }
                    }
                }, null);
                return;
            }

            deserializer.ReadVersion(100);
            PropertyGroup = (PropertyGroup)deserializer.ReadObject();
            base.Deserialize(deserializer, context);
        }

        protected override void SerializeValue(ISerializer serializer, StreamingContext context)
        {
            // Children are written in order, followed by a null end marker; a null or empty list
            // writes only the marker.
            if (_value != null)
            {
                foreach (VGroupProperty<T> gp in (GPList)_value)
                    serializer.Write(gp);
            }

            serializer.WriteNull();
        }

        protected override void DeserializeValue(IDeserializer deserializer, StreamingContext context, byte version)
        {
            // Reads children until the null marker. The inherited List.Add sets no index or
            // descriptor; OnDeserialization restores both through FixupPD.
            _value = new GPList(this);

            while (true)
            {
                var gp = (VGroupProperty<T>)deserializer.ReadObject();
                if (gp == null)
                    break;

                ((GPList)_value).Add(gp);
            }
        }

        protected override void OnDeserialization(object sender)
        {
            base.OnDeserialization(sender);
            // Loaded lists always start collapsed, and their children get fresh indices and
            // descriptors.
            Collapsed = true;
            FixupPD();
        }

        internal void FixupPD()
        {
            (_value as GPList)?.FixupPD();
        }

        public void Validate(VRenderer renderer, VDevice device)
        {
        }

        public void InvalidateCurrentPG(BGroup groups)
        {
            // Passes the groups on to every non-null child; does nothing when the list is gone.
            _value?.Invalidate(groups);
        }

        public TT Add<TT>(PropertyGroupPreset preset = null) where TT : T
        {
            return _value.Add<TT>(preset);
        }

        public bool RemoveAt(int index)
        {
            // Goes to the list's interface RemoveAt, which disposes the removed child.
            return _value.RemoveAt(index);
        }

        class GPList : List<VGroupProperty<T>>, IGroupPropertyList<T>, ICustomTypeDescriptor
        {
            /// <summary>
            /// Back reference to the owning property; it provides owner, group, descriptor and the
            /// invalidation target.
            /// </summary>
            VGroupPropertyList<T> vGroupPropertyList;
            MemberExtractionType IGroupPropertyList.CanExtract
            {
                // Asks the owning group about this list; None when the list is owned directly by
                // the component.
                get { return vGroupPropertyList?.PropertyGroup?.CanExtractList(this) ?? MemberExtractionType.None; }
            }

            MemberExtraction IGroupPropertyList.Extraction
            {
                get { return vGroupPropertyList?.PropertyGroup?.ListExtraction(this); }
            }

            IGroupProperty IGroupPropertyList.GroupProperty { get { return vGroupPropertyList; } }


            Type IGroupPropertyList.GetPropertyGroupType
            {
                get { return typeof(T); }
            }

            public bool Collapsed
            {
                get { return vGroupPropertyList.Collapsed; }
                set { vGroupPropertyList.Collapsed = value; }
            }

            public bool Collapsed2
            {
                get { return vGroupPropertyList.Collapsed2; }
                set { vGroupPropertyList.Collapsed2 = value; }
            }

            public GPList(VGroupPropertyList<T> vGroupPropertyList)
            {
                this.vGroupPropertyList = vGroupPropertyList;
            }

            public IVComponent Owner { get { return vGroupPropertyList.Owner; } }

            VGroupProperty<T> CreateGP()
            {
                // A new child is parented the same way as the list: to the owning group if there
                // is one, otherwise to the component.
                var gp = (vGroupPropertyList.PropertyGroup != null) ?
                     new VGroupProperty<T>(vGroupPropertyList.PropertyGroup, vGroupPropertyList.bGroup) :
                     new VGroupProperty<T>(vGroupPropertyList.Owner, vGroupPropertyList.bGroup);
                // Index is set to Count before Add, which equals the child's position after
                // appending.
                gp.Index = Count;
                gp.Favored = true;
                Add(gp);
                // Gives the child a descriptor tied to this list and the list's descriptor, then
                // invalidates the whole list.
                new PD(gp, this, vGroupPropertyList.PropertyDescriptor);
                InvalidateGroupPropertyList();
                return gp;
            }

            PropertyGroup IGroupPropertyList.Add(Type type, PropertyGroupPreset preset)
            {
                // The child starts empty; SelectPreset then creates its group of the requested
                // type and preset.
                return CreateGP().SelectPreset(type, preset);
            }

            TT IGroupPropertyList<T>.Add<TT>(PropertyGroupPreset preset)
            {
                return CreateGP().SelectPreset<TT>(preset);
            }

            void IGroupPropertyList.AddValueFrom(IGroupProperty pg)
            {
                // A null or empty source adds nothing; otherwise a new child takes over the
                // source's group through MoveValueFrom.
                if (pg == null || pg.Value == null)
                    return;

                CreateGP().MoveValueFrom(pg);
            }

            public void AddExisting(VGroupProperty<T> gp)
            {
                // Adopts a child from another list: appends it, reparents it to this list's owner
                // and re-points its descriptor here. Its descriptor must be a PD, or the cast
                // throws.
                if (gp != null)
                {
                    gp.Index = Count;
                    gp.Favored = true;
                    Add(gp);

                    if (vGroupPropertyList.PropertyGroup != null)
                        gp.Fixup(vGroupPropertyList.PropertyGroup, vGroupPropertyList.bGroup);
                    else
                        gp.Fixup(vGroupPropertyList.Owner, vGroupPropertyList.bGroup);
                        
                    ((PD)gp.PropertyDescriptor).Fixup(this, vGroupPropertyList.PropertyDescriptor);
                }
            }

            PropertyGroup IGroupPropertyList.GetFirst(Type type)
            {
                // A null type gives null; children with no group are skipped, and the first group
                // assignable to the type wins.
                if (type == null)
                    return null;

                int c = Count;
                for (int i = 0; i < c; i++)
                {
                    var p = this[i].Value;

                    if (p != null && type.IsAssignableFrom(p.GetType()))
                        return p;
                }

                return null;
            }


            TT IGroupPropertyList<T>.GetFirst<TT>()
            {
                int c = Count;
                for (int i = 0; i < c; i++)
                {
                    var p = this[i].Value;

                    if (p is TT)
                        return (TT)p;
                }

                return null;
            }

            TT IGroupPropertyList<T>.GetFirstEnabled<TT>()
            {
                int c = Count;
                for (int i = 0; i < c; i++)
                {
                    var p = this[i].Value;

                    if (p is TT)
                    {
                        // Groups that are not deferrable count as enabled; deferrable ones match
                        // only while IsEnabled.
                        var defG = p as DeferrablePropertyGroup;
                        if (defG == null || defG.IsEnabled)
                            return (TT)p;
                    }
                }

                return null;
            }

            TT IGroupPropertyList<T>.Get<TT>(Predicate<TT> predicate)
            {
                int c = Count;
                for (int i = 0; i < c; i++)
                {
                    // The predicate is only called for children whose group is a TT.
                    TT p = this[i].Value as TT;

                    if (p != null && predicate(p))
                        return p;
                }

                return null;
            }

            int IGroupPropertyList.Count
            {
                get
                {
                    return Count;
                }
            }

            IGroupProperty IGroupPropertyList.GetValueAt(int index)
            {
                // Out-of-range indices return null instead of throwing.
                if (index < 0 || index >= Count)
                    return null;
                else
                    return this[index];
            }

            int IGroupPropertyList.IndexOf(IGroupProperty groupProperty)
            {
                // Entries that are not this list's child type report -1.
                if (!(groupProperty is VGroupProperty<T>)) return -1;
                return IndexOf( (VGroupProperty<T>) groupProperty);
            }

            bool IGroupPropertyList.Move(int src, int tgt)
            {
                // tgt is an insertion point in the original order and may equal Count. Example:
                // [a,b,c,d] with Move(0,3) gives [b,c,a,d], while Move(3,1) gives [a,d,b,c] and
                // Move(0,4) gives [b,c,d,a].
                if (src < 0 || tgt < 0 || src >= Count || tgt > Count || src == tgt)
                    return false;

                if (src < tgt)
                {
                    var h = this[src];
                    for (int i = src; i < tgt - 1; i++)
                        this[i] = this[i + 1];

                    this[tgt - 1] = h;
                }
                else
                {
                    var h = this[src];
                    for (int i = src; i > tgt; i--)
                        this[i] = this[i - 1];

                    this[tgt] = h;
                }

                // Reindexes every child so that Index matches the new position.
                for (int i = 0; i < Count; i++)
                {
                    var gp = this[i];
                    if (gp != null)
                        gp.Index = i;
                }

                vGroupPropertyList.Invalidate();

                return true;
            }

            bool IGroupPropertyList.Move(int index, bool down)
            {
                // Moves a single entry as a block of one.
                return ((IGroupPropertyList)this).Move(index, index, down);
            }

            bool IGroupPropertyList.Move(int index, int toIndex, bool down)
            {
                // Shifts the block from index to toIndex by one place, and fails if the block
                // already touches the end (down) or the start (up). Example: [a,b,c,d] with
                // Move(0,1,true) gives [c,a,b,d], and Move(2,3,false) gives [a,c,d,b].
                if (index < 0 || index >= Count || toIndex < index || toIndex >= Count)
                    return false;

                if (down)
                {
                    if (toIndex >= Count - 1)
                        return false;

                    for (int i = toIndex; i >= index; i--)
                    {
                        var h = this[i + 1];
                        this[i + 1] = this[i];
                        this[i] = h;
                    }

                } else {

                    if (index == 0)
                        return false;

                    for (int i = index; i <= toIndex; i++)
                    {
                        var h = this[i - 1];
                        this[i - 1] = this[i];
                        this[i] = h;
                    }
                }

                for (int i = 0; i < Count; i++)
                {
                    var gp = this[i];
                    if (gp != null)
                        gp.Index = i;
                }

                vGroupPropertyList.Invalidate();

                return true;
            }

            bool IGroupPropertyList.CloneAppend(int index, bool withBindings)
            {
                // The clone is appended at the end, not next to the source.
                if (index < 0 || index >= Count)
                    return false;

                var oldGP = this[index];

                var newGP = CreateGP();
                var oldPG = oldGP.Value;

                if (oldPG != null)
                {
                    // The clone gets a group of the same runtime type and takes over values and
                    // expressions, plus incoming and outgoing bindings when requested. An empty
                    // source leaves the clone empty.
                    var newPG = newGP.SelectPreset(oldPG.GetType());
                    MigrationData vt = MigrationData.Values | MigrationData.Expressions;

                    if (withBindings)
                        vt |= MigrationData.BindingsIn | MigrationData.BindingsOut;

                    newPG.MigrateFrom(oldPG, null, vt);
                }
                vGroupPropertyList.Invalidate();

                return true;
            }

            bool IGroupPropertyList.RemoveAt(int index)
            {
                return RemoveAt(index, true);
            }

            /// <summary>
            /// Removing with disposeValue false detaches the child and marks it with Index -1, so
            /// it can be added to another list (MoveAllTo). With true, the child is disposed. The
            /// remaining children are reindexed and the list is invalidated.
            /// </summary>
            public bool RemoveAt(int index, bool disposeValue)
            { 
                if (index < 0 || index >= Count)
                    return false;

                var rem = this[index];
                // Resolves to the inherited List.RemoveAt, not this overload.
                RemoveAt(index);

                if (disposeValue)
                {
                    if (rem != null)
                        rem.Dispose();
                }
                else
                {
                    if (rem != null)
                        rem.Index = -1;
                }


                for (int i = 0; i < Count; i++)
                {
                    var gp = this[i];
                    if (gp != null)
                        gp.Index = i;
                }

                InvalidateGroupPropertyList();

                return true;
            }

            public void FixupPD()
            {
                // Restores indices; the descriptors are rebuilt only when the list property
                // already has a descriptor.
                for (var i = 0; i < Count; i++)
                {
                    this[i].Index = i;

                    if (vGroupPropertyList.PropertyDescriptor != null)
                        new PD(this[i], this, vGroupPropertyList.PropertyDescriptor);
                }
            }

            /// <summary>
            /// Descriptor for one child. It exposes the child's group as type T, borrows the list's
            /// attributes and is named after the list plus the child's index.
            /// </summary>
            class PD : VPropertyDescriptor, IGroupPropertyListPD
            {
                VGroupProperty<T> gp;
                IGroupPropertyList<T> gpList;
                VPropertyDescriptor listPD;

                public PD(VGroupProperty<T> gp, IGroupPropertyList<T> gpList, VPropertyDescriptor listPD)
                    : base("gp", gp.Owner, gp)
                {
                    this.gp = gp;
                    this.gpList = gpList;
                    this.listPD = listPD;
                }

                internal void Fixup(IGroupPropertyList<T> gpList, VPropertyDescriptor listPD)
                {
                    this.gpList = gpList;
                    this.listPD = listPD;
                }

                public override bool Invalidate()
                {
                    // Invalidating a child's descriptor invalidates the whole list as well.
                    gpList.InvalidateGroupPropertyList();
                    return base.Invalidate();
                }

                public override object GetValue(object component)
                {
                    return gp.Value;
                }

                public override void SetValue(object component, object value)
                {
                    // Only null or T values are accepted; anything else is ignored. The child is
                    // invalidated only when SetValue reports a change.
                    if ((value == null || value is T) && gp.SetValue((T)value))
                        gp.Invalidate();
                }

                public override AttributeCollection Attributes
                {
                    get { return listPD?.Attributes ?? base.Attributes; }
                }

                public override string Name
                {
                    get
                    {
                        // Prefers the list's original name, then its Name. Example: a list named
                        // "Layers" at index 2 gives "Layers2".
                        string rn = (listPD as PropertyGroup.VGroupPropertyDescriptor)?.NameOriginal;
                        rn = rn ?? listPD.Name ?? "";
                        return rn + gp.Index;
                    }
                }

                public override string Category
                {
                    get
                    {
                        return "";
                    }
                }

                public override string Description
                {
                    get
                    {
                        return "";
                    }
                }

                public override bool CanResetValue(object component)
                {
                    return false;
                }

                public override void ResetValue(object component)
                { 
                }

                public override Type PropertyType
                {
                    get { return typeof(T); }
                }

                public override bool IsReadOnly
                {
                    get { return false; }
                }

                #region IGroupPropertyListPD Members

                public IGroupPropertyList List
                {
                    get { return gpList; }
                }

                public IGroupProperty ListProperty
                {
                    get { return listPD.VProperty as IGroupProperty; }
                }

                public int Index
                {
                    // Falls back to 0 when the bound property is not an IGroupProperty.
                    get  { return (this.VProperty as IGroupProperty)?.Index ?? 0; }
                }

                #endregion
            }

            #region ICustomTypeDescriptor Members

            TypeConverter ICustomTypeDescriptor.GetConverter()
            {
                // The descriptor methods pass noCustomTypeDesc true, so TypeDescriptor uses the
                // default reflection data instead of calling back into this implementation.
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

            object ICustomTypeDescriptor.GetPropertyOwner(PropertyDescriptor pd)
            {
                // Every child descriptor is owned by the list itself.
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

            protected virtual PropertyDescriptorCollection GetProperties(Attribute[] attributes)
            {
                // Returns one descriptor per child in list order; the attribute filter is ignored.
                var pds = this.Select(gp => gp.PropertyDescriptor).ToArray();

                return new PropertyDescriptorCollection(pds);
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

            public void InvalidateGroupPropertyList()
            {
                // Invalidates the owning list property.
                vGroupPropertyList.Invalidate();
            }

            #endregion

            public void Invalidate(BGroup groups)
            {
                foreach (VGroupProperty<T> gp in this)
                {
                    if (gp != null)
                        gp.InvalidateCurrentPG(groups);
                }
            }

            #region Items

            /// <summary>
            /// Enumerates the Property Groups contained in this list
            /// </summary>
            public IEnumerable<PropertyGroup> PropertyGroupItems
            {
                get
                {
                    // Casts each child's value to PropertyGroup lazily, as the sequence is
                    // enumerated.
                    return from p in this
                           select (PropertyGroup)p.Value;
                }
            }

            /// <summary>
            /// Enumerates the Property Groups contained in this list
            /// </summary>
            public IEnumerable<T> Items
            {
                get
                {
                    // Count is read once, when enumeration starts.
                    int c = Count;
                    for (int i = 0; i < c; i++)
                        yield return this[i].Value;
                }
            }

            /// <summary>
            /// Enumerates the Property Groups contained in this list in reverse order
            /// </summary>
            public IEnumerable<T> ItemsReverse
            {
                get
                {
                    int c = Count;
                    for (int i = c - 1; i >= 0; i--)
                        yield return this[i].Value;
                }
            }

            public void RemoveAll()
            {
                // Removes from the end with the inherited List.RemoveAt, so children are not
                // disposed or reindexed and the list is not invalidated.
                while (Count > 0)
                    RemoveAt(Count - 1);
            }

            #endregion
        }
    }

}
