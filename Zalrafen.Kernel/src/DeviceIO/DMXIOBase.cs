/*
 * Maps a list of user-defined, typed channel properties onto consecutive DMX channels of one
 * universe, starting at a base channel and taking the channel count recorded for each property
 * name. DMXIOBase keeps those per-name counts in channelMeta beside the dynamic descriptors in
 * Properties, and the custom-model members add, delete, rename and reorder them so the two stay in
 * step. Serialize writes the counts with each descriptor tag, and Deserialize and
 * OnDeserialization rebuild both. On each validation, DMXInput reads the universe's bytes, decodes
 * each channel block in Properties order, writes the results to the output properties and fires
 * Changed when any byte changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Tools;
using Zalrafen.Kernel.DMX;
using Zalrafen.Kernel.MetaData;
using System.ComponentModel;
using Zalrafen.Kernel.IO;
using System.Runtime.Serialization;

using VProperty = Zalrafen.Kernel.CModel.VProperty;
using System.Runtime.CompilerServices;


namespace Zalrafen.DeviceIO
{
    using Nodes = Zalrafen.Kernel.MetaData.Nodes;
    /// <summary>
    /// Holds the universe, base channel and byte order, plus the editable channel list; the channel
    /// layout follows the order of the dynamic descriptors in Properties.
    /// </summary>
    [Zalrafen.Kernel.MetaData]
    public class DMXIOBase : VComponent, ICustomModel3, ICustomModel, ICustomModelOrdered
    {
        /// <summary>
        /// Chooses how multi-byte values are assembled from consecutive channels, for example the
        /// Int16 and Float16 items.
        /// </summary>
        public enum DMXEndianness
        {
            [Description("Lowest byte first")]
            Little = 0,
            [Description("Highest byte first")]
            Big = 1,
        }

        /// <summary>
        /// Per-property record stored in channelMeta; nChannels is how many consecutive DMX slots
        /// the property occupies.
        /// </summary>
        protected struct ChannelMetadata
        {
            public int nChannels;
        };

        /// <summary>
        /// Universe is in group A, while base channel and endianness are in group B, so
        /// ValidateComponent2 can react to each group separately.
        /// </summary>
        protected VInt32 _Universe;
        protected VInt32 _BaseChannel;
        protected VInt32 _Endianness;
        /// <summary>
        /// Keyed by dynamic property name; every dynamic descriptor must have an entry, because
        /// Serialize, FixAttributes and DisplayNameConverter index it directly and would throw on a
        /// missing key.
        /// </summary>
        protected Dictionary<string, ChannelMetadata> channelMeta = new Dictionary<string, ChannelMetadata>();
        /// <summary>
        /// Base channel clipped to 1..512 and the endianness, both copied in ValidateComponent2 and
        /// used by the decoding in subclasses.
        /// </summary>
        protected int cachedChannel;
        protected DMXEndianness cachedEndian;

        public DMXIOBase(VSite site, string name) : base(site, name)
        {
            _Universe = new VInt32(BGroup.A, this, 0);
            _BaseChannel = new VInt32(BGroup.B, this, 1);
            _Endianness = new VInt32(BGroup.B, this, 0);
        }

        #region Properties

        [VBindable, Category("DMX"), Sort(10), DefaultValue(0), MinMax(0), Description("DMX universe #")]
        [CustomStringConverter("Zalrafen.Designer.Wizards.DMXOutputUniverseConverter, Zalrafen.Designer")]
        public virtual int Universe
        {
            get { return _Universe.Value; }
            set
            {
                _Universe.SetValue(value);
            }
        }

        [VBindable, Category("DMX"), Sort(20), DefaultValue(1), MinMax(1, 512), Description("Starting DMX channel")]
        public int BaseChannel
        {
            get { return _BaseChannel.Value; }
            set
            {
                _BaseChannel.SetValue(value);
            }
        }

        [VBindable, Category("DMX"), Sort(30), DefaultValue(DMXEndianness.Little), Description("Byte order for 16 bit values")]
        public DMXEndianness Endianness
        {
            get { return (DMXEndianness)_Endianness.Value; }
            set
            {
                _Endianness.SetValue((int)value);
            }
        }
        #endregion

        /// <summary>
        /// Stream layout: version 1, the three settings, then one true marker, descriptor tag and
        /// ChannelMetadata per dynamic property, closed by false; Deserialize reads the same
        /// sequence.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(1);
            serializer.Write(_Universe);
            serializer.Write(_BaseChannel);
            serializer.Write(_Endianness);

            foreach (var vpd in Properties.OfType<VDynamicPropertyDescriptor>())
            {
                serializer.Write(true);
                var tag = new VDynamicPropertyDescriptor.SerialisationTag(vpd);
                serializer.Write(tag);
                serializer.WriteStruct(channelMeta[vpd.Name]);
            }
            serializer.Write(false);
        }

        /// <summary>
        /// Pairs a descriptor tag with its channel count so both can be kept until
        /// OnDeserialization turns them into properties.
        /// </summary>
        struct LateData
        {
            public VDynamicPropertyDescriptor.SerialisationTag tag;
            public ChannelMetadata meta;
        }

        /// <summary>
        /// Reads the settings, then collects the true-prefixed tag and metadata pairs until the
        /// false marker, and hands them to the deserializer under the key "CM".
        /// </summary>
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            var version = deserializer.ReadVersion(1);

            _Universe = deserializer.ReadObject() as VInt32;
            _BaseChannel = deserializer.ReadObject() as VInt32;
            _Endianness = deserializer.ReadObject() as VInt32;
            channelMeta = new Dictionary<string, ChannelMetadata>();
            var lld = new List<LateData>();
            while (deserializer.ReadBoolean())
            {
                var tag = deserializer.ReadObject<VDynamicPropertyDescriptor.SerialisationTag>();
                var meta = deserializer.ReadStruct<ChannelMetadata>();
                lld.Add(new LateData { tag = tag, meta = meta });
            }
            deserializer.AddLateData(this, "CM", lld);
        }

        /// <summary>
        /// Rebuilds each dynamic descriptor from the late data saved by Deserialize; channelMeta is
        /// filled before FixAttributes because FixAttributes looks the count up by name.
        /// </summary>
        protected override void OnDeserialization(object sender)
        {
            base.OnDeserialization(sender);
            List<LateData> data;
            if (sender is IDeserializer d && d.TryGetLateData(this, "CM", out data))
            {
                foreach (var tuple in data)
                {
                    var v = tuple.tag.Create();
                    channelMeta[tuple.tag.name] = tuple.meta;
                    FixAttributes(v);
                    if (v.IsOutput)
                    {
                        // Output descriptors whose property is in BGroup.Z are moved to BGroup.z
                        // before being added.
                        if (v.Property?.BGroup == BGroup.Z)
                        {
                            v.Property.SetBGroup(BGroup.z);
                        }
                    }
                    Properties.Add(v);
                }
            }
            OSCOut.FixupSorting(Properties);
        }

        /// <summary>
        /// When the A or B group is invalidated, clips the base channel into 1..512 (600 becomes
        /// 512) and caches it with the endianness for the decoding pass.
        /// </summary>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if (groups.HasFlag(BGroup.A) | groups.HasFlag(BGroup.B))
            {
                var c = VMath.ClipToBounds(_BaseChannel.Value, 1, 512);
                if (cachedChannel != c)
                {
                    // Channel ranges in display names come from the base channel, so editors are
                    // refreshed when the clipped value changes, including the first pass, when
                    // cachedChannel is still 0.
                    Global.GLOBALBRIDGE?.RefreshEditors(this, true);
                }

                cachedChannel = c;
                cachedEndian = this.Endianness;
            }

            return groups;
        }

        #region ICustomModel3 Members
        public CustomModelTypes CanAdd => ModelType;
        /// <summary>
        /// Offers deletion only while at least one editable channel exists.
        /// </summary>
        public CustomModelTypes CanDelete => Properties.OfType<VDynamicPropertyDescriptor>().Any(v => v.IsOutput != isDMXOutput) ? ModelType : CustomModelTypes.None;
        public string DefaultCategory => "Channels";

        /// <summary>
        /// False in this class and never set in the shown code, so ModelType is PropertyOutput and
        /// the editable channels are those with IsOutput set.
        /// </summary>
        protected bool isDMXOutput = false;  
        /// <summary>
        /// Templates offered by GetAddItems; each one sets the default channel count, for example
        /// Color uses 3 slots and Float16 uses 2.
        /// </summary>
        static readonly bv[] propItems = new[] { 
            new bv("Float", typeof(float), new ChannelMetadata { nChannels = 1 }), 
            new bv("Float16", typeof(float), new ChannelMetadata { nChannels = 2 }), 
            new bv("Int", typeof(int), new ChannelMetadata { nChannels = 1 }), 
            new bv("Int16", typeof(int), new ChannelMetadata { nChannels = 2 }), 
            new bv("Color", typeof(Color), new ChannelMetadata { nChannels = 3 }),
            new bv("Bool", typeof(bool), new ChannelMetadata { nChannels = 1 }),
            new bv("IntArray", typeof(int[]), new ChannelMetadata { nChannels = 1 }),
            new bv("FloatArray", typeof(float[]), new ChannelMetadata { nChannels = 1 })
        };

        /// <summary>
        /// Custom-model item that is either an unbound template from propItems (title, type,
        /// metadata) or a wrapper around an existing channel property created by the VProperty
        /// constructor.
        /// </summary>
        [Localizable(false)]
        protected class bv : ICustomModelItem, ICustomModelItemSize
        {
            public VProperty Property { get; private set; }
            public readonly string title;
            public bool CanChangeName => true;
            /// <summary>
            /// Renaming trims the input, ignores blank or unchanged names, makes the name unique on
            /// the owner, and moves the channelMeta entry from the old key to the new one so
            /// lookups by name keep working.
            /// </summary>
            public string Name
            {
                get { return title; }
                set
                {
                    value = value?.Trim();
                    if (value != Name && !string.IsNullOrWhiteSpace(value))
                    {
                        value = CustomModelHelper.GetUniqueMemberName(Property.Owner, value);

                        var dmxio = (DMXIOBase)Property.Owner;
                        dmxio.channelMeta.Remove(Name);

                        (Property.PropertyDescriptor as VDynamicPropertyDescriptor).SetName(value);
                        dmxio.channelMeta[value] = metaData;
                    }
                }
            }
            public readonly Type addType;
            public readonly ChannelMetadata metaData;
            public string TypeName => addType.Name;
            public bool CanChangeCategory => true;
            public string Category
            {
                get { return Property?.PropertyDescriptor.Category; }
                set { ((VDynamicPropertyDescriptor)Property?.PropertyDescriptor)?.SetCategory(value); }
            }

            /// <summary>
            /// Channel count requested for array items; zero means AddItem keeps the template's
            /// count.
            /// </summary>
            public int addSize;
            /// <summary>
            /// Only int[] and float[] items can be resized, to between 1 and 512 channels; (0, 0)
            /// means no size can be chosen.
            /// </summary>
            public (int min, int max) MinMaxSize
            {
                get
                {
                    if (addType == typeof(int[]) || addType == typeof(float[]))
                    {
                        return (1, 512);
                    }
                    return (0, 0);
                }
            }

            public bv(VProperty p)
            {
                Property = p;
                title = p.PropertyDescriptor.Name;
                addType = p.PropertyDescriptor.PropertyType;
                // Reads the stored count for the existing property, so the property must already
                // have a channelMeta entry.
                metaData = ((DMXIOBase)p.Owner).channelMeta[p.Name];
            }
            public bv(string title, Type type, ChannelMetadata meta)
            {
                this.title = title;
                this.addType = type;
                this.metaData = meta;
            }
            public override string ToString()
            {
                return title;
            }
            /// <summary>
            /// Rejects sizes outside 1..512 with ArgumentOutOfRangeException, the same range
            /// MinMaxSize reports for arrays.
            /// </summary>
            public void SetAddSize(int size)
            {
                if (size < 1 || size > 512)
                {
                    throw new ArgumentOutOfRangeException("size");
                }
                this.addSize = size;
            }
        }
        /// <summary>
        /// With isDMXOutput false this is PropertyOutput, and GetAddItems and GetDeleteItems answer
        /// only requests whose flags include it.
        /// </summary>
        CustomModelTypes ModelType => isDMXOutput ? CustomModelTypes.PropertyInput : CustomModelTypes.PropertyOutput;

        string ICustomModel3.GetAddLabel(out CustomModelTypes addTypes)
        {
            addTypes = isDMXOutput ? CustomModelTypes.PropertyInput : CustomModelTypes.PropertyOutput;
            return isDMXOutput ? Nodes.DMXIOBase_CM_SendChannels : Nodes.DMXIOBase_CM_ReceiveChannels;
        }
        public object[] GetAddItems(CustomModelTypes forType) => forType.HasFlag(ModelType) ? propItems : null;
        /// <summary>
        /// Finds the wrapper item for a member by comparing its property against every item
        /// returned by GetDeleteItems.
        /// </summary>
        object ICustomModel3.GetItem(IMember m)
        {
            if (m != null)
            {
                foreach (var item in ((ICustomModel)this).GetDeleteItems(CustomModelTypes.All).ToArray())
                {
                    if ((item as bv).Property == m)
                    {
                        return item;
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Wraps each editable channel descriptor (IsOutput differing from isDMXOutput) in a new
        /// bv, in Properties order.
        /// </summary>
        public object[] GetDeleteItems(CustomModelTypes forType) => forType.HasFlag(ModelType) ? (from v in Properties.OfType<VDynamicPropertyDescriptor>() where v.IsOutput != isDMXOutput select new bv(v.VProperty)).ToArray() : null;
        /// <summary>
        /// Builds a property of the template's type, registers its descriptor and channel count,
        /// and returns it as newOutput when isDMXOutput is false or as newInput when it is true.
        /// </summary>
        public bool AddItem(object item, string name, string cat, out IMember newInput, out IMember newOutput)
        {
            newInput = null;
            newOutput = null;
            if (!(item is bv add))
            {
                return false;
            }
            // ChannelMetadata is a struct, so overriding nChannels here changes a local copy and
            // leaves the shared template in propItems unchanged.
            var meta = add.metaData;
            if (add.addSize != 0)
            {
                meta.nChannels = add.addSize;
            }
            // A null name falls back to a unique name built from the template title, such as
            // "Int16".
            name = name ?? CustomModelHelper.GetUniqueMemberName(this, item.ToString());
            VProperty vp = null;
            // Channel properties go into group B when isDMXOutput is set and into group Z
            // otherwise.
            var bgroup = isDMXOutput ? BGroup.B : BGroup.Z;
            if (add.addType == typeof(float))
            {
                vp = new VSingle(bgroup, this, 0f);
            }
            else if (add.addType == typeof(int))
            {
                vp = new VInt32(bgroup, this, 0);
            }
            else if (add.addType == typeof(bool))
            {
                vp = new VBoolean(bgroup, this, false);
            }
            else if (add.addType == typeof(Color))
            {
                vp = new VColor(bgroup, this, default(Color));
            }
            else if (add.addType == typeof(int[]))
            {
                // Array properties start with one element per channel, for example 16 zeros for an
                // IntArray sized to 16.
                vp = new VArray<int>(bgroup, this, new int[meta.nChannels]);
            }
            else if (add.addType == typeof(float[]))
            {
                vp = new VArray<float>(bgroup, this, new float[meta.nChannels]);
            }
            if (vp != null)
            {
                var v = new VDynamicPropertyDescriptor(name, cat, isDMXOutput, vp, add.addType);
                // The count is stored before FixAttributes, which reads it to set value ranges.
                channelMeta[name] = meta;
                FixAttributes(v);
                Properties.Add(v);
                OSCOut.FixupSorting(Properties);
                if (isDMXOutput)
                {
                    newInput = vp;
                }
                else
                {
                    newOutput = vp;
                }

                // Invalidating group B makes the next validation recompute the channel layout and
                // reset the input snapshot in DMXInput.
                Invalidate(BGroup.B);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Removes the descriptor and its channelMeta entry, disposes the property and re-sorts, so
        /// later channels shift down by the removed count.
        /// </summary>
        public bool DeleteItem(object item)
        {
            var prop = (item as bv)?.Property;
            if (prop != null)
            {
                SaveRemoveProperty(Properties, prop.PropertyDescriptor);
                channelMeta.Remove(prop.Name);
                prop.Dispose();
                OSCOut.FixupSorting(Properties);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Reorders a channel descriptor within Properties, which also moves the DMX slots of it
        /// and every channel after it.
        /// </summary>
        public void MoveItem(object item, object target, bool before)
        {
            var prop1 = item is bv a1 ? a1.Property : null;
            var prop2 = target is bv a2 ? a2.Property : null;

            if (prop1 != null)
            {
                var i1 = Properties.IndexOf(prop1.PropertyDescriptor);
                // With no target, the last item cannot move further down.
                if (i1 + 1 == Properties.Count && !before && prop2 == null)
                {
                    return;
                }

                // Without a target, the item moves by one position, up when before is set and down
                // otherwise.
                var i2 = prop2 != null ? Properties.IndexOf(prop2.PropertyDescriptor) : -1;
                if (i2 < 0)
                {
                    if (before)
                    {
                        i2 = i1 - 1;
                    }
                    else
                    {
                        i2 = i1 + 1;
                    }
                }
                // Index adjustment: moving A after C in [A,B,C] gives i1=0, i2=2, decremented to 1
                // because removal shifts C left, then incremented to 2, giving [B,C,A]; moving A
                // down with no target gives i2=1, which turns into [B,A,C].
                if (i1 >= 0 && i2 >= 0 && i1 != i2)
                {
                    if (i1 < i2)
                    {
                        i2--;
                    }
                    if (!before)
                    {
                        i2++;
                    }
                    for (var i = Properties.Count; i > 0; i >>= 1)
                    {
                        if (i == 1)
                        {
                            Properties.Add(prop1.PropertyDescriptor);
                            Properties.RemoveAt(Properties.Count - 1);
                            break;
                        }
                    }
                    Properties.RemoveAt(i1);
                    Properties.Insert(i2, prop1.PropertyDescriptor);
                }
            }
            OSCOut.FixupSorting(Properties);
        }

        /// <summary>
        /// Appends the DMX range to each channel's display name by walking the dynamic descriptors
        /// in order from the base channel and adding up their counts.
        /// </summary>
        private class DisplayNameConverter : IPropDisplayNameConverter
        {
            public string GetDisplayName(VPropertyDescriptor vpd, string defaultName)
            {
                DMXIOBase dmxio = null;
                if (vpd is VExposurePropertyDescriptor expProp)
                {
                    dmxio = (DMXIOBase)expProp.RealComponent;
                }
                else
                {
                    dmxio = (DMXIOBase)vpd.VProperty.Owner;
                }
                // Starts from the unclipped BaseChannel; for base 10 with Float16 then Color, the
                // labels are "(10-11)" and "(12-14)".
                var ch = dmxio.BaseChannel;
                foreach (var v in dmxio.Properties.OfType<VDynamicPropertyDescriptor>())
                {
                    var sz = dmxio.channelMeta[v.Name].nChannels;
                    if (vpd == v)
                    {
                        // A block ending past channel 512 is flagged, for example a Color at 511
                        // gives 511 + 3 = 514, which is more than 513.
                        if (ch + sz > 513)
                        {
                            return defaultName + " (error)";
                        }
                        if (sz > 1)
                        {
                            return defaultName + $" ({ch}-{ch + sz - 1})";
                        }
                        return defaultName + $" ({ch})";
                    }

                    ch += sz;
                }
                return defaultName;
            }
        }
        /// <summary>
        /// Adds value-range attributes based on the channel count, and adds the display-name
        /// converter only when Global.GLOBALBRIDGE is set.
        /// </summary>
        private void FixAttributes(VDynamicPropertyDescriptor vdpd)
        {
            var t = vdpd.PropertyType;
            var meta = channelMeta[vdpd.VProperty.Name];
            System.Attribute att = null;
            int c = meta.nChannels;

            if (t == typeof(float))
            {
                // Floats range over 0..1, with a third argument of 1/2048 for multi-channel
                // properties and 1/256 for single-channel ones.
                att = new MinMaxAttribute(0f, 1f, c > 1 ? 1f / 2048 : 1f / 0x100);
            }
            else if (t == typeof(int))
            {
                // Integer range spans the full width of the channels: 0..255 for one channel and
                // 0..65535 for two.
                att = new MinMaxAttribute(0, (1 << (c * 8)) - 1);
            }

            if (att != null)
            {
                vdpd.AddAttribute(att);
            }

            if (Global.GLOBALBRIDGE != null)
            {
                vdpd.AddAttribute(new CustomDisplayNameAttribute("Zalrafen.DeviceIO.DMXIOBase+DisplayNameConverter, Zalrafen.Kernel"));
            }
        }

        /// <summary>
        /// Groups A, B and Z are treated as input groups.
        /// </summary>
        protected override BGroup InputGroups
        {
            get { return BGroup.A | BGroup.B | BGroup.Z; }
        }
        #endregion
    }

    /// <summary>
    /// Reads an input universe from the local machine's DMX driver and pushes decoded channel
    /// values into its output properties on each validation.
    /// </summary>
    [Zalrafen.Kernel.MetaData]
    public class DMXInput : DMXIOBase, IValueGenerator
    {
        protected VBoolean _Pause;
        /// <summary>
        /// Copy of Pause taken when group A validates, so a pause change applies from the next A
        /// validation onward.
        /// </summary>
        private bool pause;
        /// <summary>
        /// Snapshot of the 512 received levels used for change detection; null means the next pass
        /// is a first read, which pushes every channel.
        /// </summary>
        private byte[] lastData;
        protected VStaticEvent _Changed;
        /// <summary>
        /// Looked up from the driver on each A validation; while it is null, nothing is decoded.
        /// </summary>
        private IDMXInputUniverse inpUniverse;

        public DMXInput(VSite site, string name) : base(site, name)
        {
            _Pause = new VBoolean(BGroup.A, this, false);
            _Changed = new VStaticEvent(BGroup.a, this, "Changed", "State", Nodes.DMXInput_Event_Changed_Tooltip, "*");
        }

        protected override BGroup InputGroups
        {
            get { return base.InputGroups | BGroup.Z; }
        }

        #region Properties

        [CustomStringConverter("Zalrafen.Designer.Wizards.DMXInputUniverseConverter, Zalrafen.Designer")]
        public override int Universe
        {
            get
            {
                return base.Universe;
            }
            set
            {
                base.Universe = value;
            }
        }

        [VBindable, Category("DMX"), Sort(40), DefaultValue(false), Description("Pause inputs")]
        public bool Pause
        {
            get { return _Pause.Value; }
            set
            {
                _Pause.SetValue(value);
            }
        }

        #endregion


        /// <summary>
        /// Adds version 2, Pause and the Changed event after the base stream.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(2);
            serializer.Write(_Pause);
            serializer.Write(_Changed);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            var version = deserializer.ReadVersion(2);
            _Pause = deserializer.ReadObject() as VBoolean;
            // Version 1 streams have no stored event, so a new Changed event is built with the
            // same arguments as the constructor.
            _Changed = (version >= 2) ? deserializer.ReadObject() as VStaticEvent : new VStaticEvent(BGroup.a, this, "Changed", "State", Nodes.DMXInput_Event_Changed_Tooltip, "*");
        }

        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            // Runs first so cachedChannel and cachedEndian are current before decoding.
            base.ValidateComponent2(renderer, device, groups);

            if (groups.HasFlag(BGroup.A))
            {
                inpUniverse = Zalrafen.Kernel.Sys.MachineManager.LocalInternal.DMXDriver?.GetInputUniverse(Universe);
                if (inpUniverse != null)
                {
                    var n = inpUniverse.ToString();
                    VLog.Info(this, string.Format(SR.E21209, n));
                }
                else
                {
                    VLog.Warning(this, SR.E21210, VPopup.Never);
                }

                this.pause = Pause;
            }

            // A change to universe, base channel, byte order or channel list discards the
            // snapshot, so every property is refreshed from the new layout.
            if (groups.HasFlag(BGroup.A) || groups.HasFlag(BGroup.B))
            {
                lastData = null;
            }

            if (inpUniverse != null && !pause)
            {
                // Converts the 1-based DMX channel into a 0-based index into the received data.
                int ch = cachedChannel - 1;
                var data = inpUniverse.GetChannels();
                bool changed = false;
                bool first = false;
                if (lastData == null)
                {
                    lastData = new byte[512];
                    first = true;
                }
                
                foreach (var pd in Properties)
                {
                    if (pd is VDynamicPropertyDescriptor vpd && vpd.IsOutput)
                    {
                        var meta = channelMeta[vpd.Name];

                        // Truncates a block that runs past the end of the data; the error is
                        // logged only when group B validates, while the shortened block is still
                        // decoded.
                        var size = Math.Min(meta.nChannels, data.Length - ch);
                        if (size != meta.nChannels)
                        {
                            if (groups.HasFlag(BGroup.B))
                            {
                                VLog.Error(this, SR.E21211, VPopup.Never);
                            }
                        }

                        // Once no data is left for a block, later channels are not updated.
                        if (size <= 0)
                        {
                            break;
                        }


                        // With a negative index, the block is skipped and the index advanced by
                        // its size.
                        if (ch < 0)
                        {
                            ch += size;
                            continue;
                        }
                        
                        bool thisChanged = false;
                        // Compares each byte with the snapshot and updates the snapshot at the
                        // same time, so the next pass compares against these values.
                        for (int i = 0; i < size; i++)
                        {
                            thisChanged |= lastData[ch + i] != data[ch + i];
                            lastData[ch + i] = data[ch + i];
                        }
                        changed |= thisChanged;

                        // On a first read, values are pushed even when the bytes match the
                        // zero-filled snapshot.
                        if (thisChanged || first)
                        {
                            if (vpd.PropertyType == typeof(int[]))
                            {
                                var tmp = new int[size];
                                for (int i = 0; i < size; i++)
                                {
                                    tmp[i] = (int)data[ch + i];
                                }
                                vpd.SetValue(this, tmp);
                            }
                            else if (vpd.PropertyType == typeof(float[]))
                            {
                                var tmp = new float[size];
                                for (int i = 0; i < size; i++)
                                {
                                    // Scales each level by 255, so 255 becomes 1.0 and 128 about
                                    // 0.502.
                                    tmp[i] = (float)data[ch + i] / 0xff;
                                }
                                vpd.SetValue(this, tmp);
                            }
                            else
                            {
                                DMXEndianness endian = this.cachedEndian;
                                // Colors are always read high byte first, so three channels R, G,
                                // B give 0xRRGGBB.
                                if (vpd.PropertyType == typeof(Color))
                                {
                                    endian = DMXEndianness.Big;
                                }

                                int result = 0;
                                // Little endian puts the first channel in the low byte: bytes
                                // 0x12, 0x34 give 0x3412, while big endian gives 0x1234.
                                if (endian == DMXEndianness.Little)
                                {
                                    int a = 1;
                                    for (int i = 0; i < size; i++)
                                    {
                                        result = result | (int)data[ch + i] * a;
                                        a = a << 8;
                                    }
                                }
                                else
                                {
                                    for (int i = 0; i < size; i++)
                                    {
                                        result = result << 8 | (int)data[ch + i];
                                    }
                                }

                                if (vpd.PropertyType == typeof(int))
                                {
                                    vpd.SetValue(this, result);
                                }
                                else if (vpd.PropertyType == typeof(float))
                                {
                                    // Scales by the full range for the byte count: one byte 255
                                    // gives 1.0, and two bytes 0x7FFF give 32767/65535, about 0.5.
                                    vpd.SetValue(this, result * chfactors[size]);
                                }
                                else if (vpd.PropertyType == typeof(bool))
                                {
                                    // Uses a threshold at the midpoint of one channel: 127 is
                                    // false and 128 is true.
                                    vpd.SetValue(this, result >= 128);
                                }
                                else if (vpd.PropertyType == typeof(Color))
                                {
                                    // Sets the alpha byte to 0xFF, so every decoded color is
                                    // opaque.
                                    vpd.SetValue(this, Color.FromArgb(result | unchecked((int)0xFF000000)));
                                }
                            }
                        }

                        // Advances by the number of slots used, so the next channel starts
                        // immediately after this block.
                        ch += size;
                    }
                }
                // The Changed event fires once per frame, only when it differs from the one before,
                // never for the initial read after a reset, and it marks BGroup.z so dependents are
                // revalidated.
                if (changed && !first)
                {
                    _Changed.EnqueueFire(EventArgs.Empty);
                    groups |= BGroup.z;
                }
            }

            return groups;
        }

        /// <summary>
        /// Indexed by the number of bytes combined: index 1 maps 0..255 to 0..1, and index 2 maps
        /// 0..65535 to 0..1.
        /// </summary>
        static readonly float[] chfactors = new[] { 0f, 1 / (float)0xff, 1 / (float)(0xffff) };
    }

}
