/*
 * Manages a set of video input slots, where each slot is either off, a device chosen by its
 * position in the system's device enumeration, or a local device chosen by display name. Per-entry
 * configuration objects live in a hashtable keyed by each entry's ConfigKey rather than by slot
 * index, so entries with equal keys share one config. Serialization writes one config per slot in
 * slot order. Deserialize only buffers those configs, and OnDeserialization attaches them to the
 * restored entries, so it must run after Deserialize. CreateMenu offers the entry choices,
 * GetVideoInputDevice resolves a slot to a device plus its config, and VideoConfig is the
 * versioned capture-format config stored in the table.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;
using Zalrafen.Video;
using System.Runtime.Serialization;
using System.Drawing;

namespace IxsaZa
{
    #region VideoIn_Set

    public class VideoIn_Set : HardwareSet, IProfile_VideoInput
    {
        /// <summary>
        /// Keys are each entry's ConfigKey: a boxed int for direct mapping, the display name string
        /// for local hardware, and "Off" for off entries; values are the config objects.
        /// </summary>
        private Hashtable videoConfigs = new Hashtable();
        /// <summary>
        /// Holds configs read by Deserialize, indexed by slot, until OnDeserialization maps them
        /// onto entries; it is null at all other times.
        /// </summary>
        private object[] _cfg;

        /// <summary>
        /// Returns null when nothing is stored under the entry's key, which callers treat as
        /// unconfigured.
        /// </summary>
        public object GetConfig(VideoIn_Entry forEntry)
        {
            return videoConfigs[forEntry.ConfigKey];
        }

        /// <summary>
        /// A null config removes the key instead of storing null, so a cleared config and a
        /// never-set config read back the same way.
        /// </summary>
        public void SetConfig(VideoIn_Entry forEntry, object config)
        {
            if (config == null) {
                videoConfigs.Remove(forEntry.ConfigKey);
                return;
            }
            videoConfigs[forEntry.ConfigKey] = config;
        }

        public VideoIn_Set()
        {
        }

        /// <summary>
        /// After the base copy, each config that implements ICloneable is cloned so the copy does
        /// not share config objects with the source; any other value is stored as null under the
        /// same key.
        /// </summary>
        protected VideoIn_Set(VideoIn_Set video, bool clone)
            : base(video, clone)
        {
            var e = video.videoConfigs.GetEnumerator();
            while (e.MoveNext()) {
                ICloneable ic = e.Value as ICloneable;
                videoConfigs[e.Key] = ic == null ? null : ic.Clone();
            }

        }

        #region Serialization

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            ushort version = 1;
            serializer.WriteVersion((byte)version);

            // The count comes first so Deserialize knows how many configs follow; one config is
            // written per slot, looked up through that slot's entry key, so slots sharing a key
            // write the same config twice.
            serializer.Write(Count);

            for (int i = 0; i < Count; i++) {
                serializer.Write(GetConfig((VideoIn_Entry)this[i]));
            }

        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            deserializer.ReadVersion((byte)1);

            // Configs are only buffered here because they are bound to entries by key; the mapping
            // happens in OnDeserialization after base.OnDeserialization has run.
            int cnt = deserializer.ReadInt32();
            _cfg = new object[cnt];
            for (int i = 0; i < cnt; i++) {
                _cfg[i] = deserializer.ReadObject();
            }

        }

        protected override void OnDeserialization(object sender)
        {
            base.OnDeserialization(sender);

            // The table is rebuilt from scratch so only streamed configs remain. Slots are applied
            // in order, so with shared keys the later slot wins: for example, two Off slots with
            // configs A then null leave no "Off" entry at all.
            videoConfigs = new Hashtable();
            for (int i = 0; i < _cfg.Length; i++) {
                SetConfig((VideoIn_Entry)this[i], _cfg[i]);
            }

            // The buffer is dropped once it has been mapped so it does not hold the config
            // objects.
            _cfg = null;

        }

        #endregion

        #region Abstract HwSet implementations

        protected override bool CheckType(Type hwSetType)
        {
            // IsSubclassOf accepts only types derived from VideoIn_Entry, which the casts to
            // VideoIn_Entry throughout this class depend on.
            return hwSetType.IsSubclassOf(typeof(VideoIn_Entry));
        }

        /// <summary>
        /// Only direct-mapping entries have an ID; for off and local-hardware entries, GetDeviceID
        /// throws InvalidOperationException.
        /// </summary>
        public int GetDeviceID(int index)
        {
            VideoIn_Entry entry = (VideoIn_Entry)this[index];
            return entry.GetDeviceID();
        }



        public override HardwareEntry CreateDefaultEntry(int forIndex)
        {
            // New slots start as off.
            return new VideoIn_EntryOff();
        }



        public override string Name
        {
            get { return "Video Input"; }
        }

        /// <summary>
        /// Does nothing without a handler. Otherwise it builds three groups, each item carrying the
        /// entry type and its constructor data: enumerated positions, each local device by friendly
        /// name, and an Off item.
        /// </summary>
        public override void CreateMenu(object parent, CreateSubMenuHandler createSubMenuHandler)
        {
            if (createSubMenuHandler == null) {
                return;
            }

            // The handler's return value for a group header, created with null data, becomes the
            // parent for that group's items.
            object p3 = createSubMenuHandler(parent, "By System Enumerated", null);
            int del = VideoIn_EntryDirectMapping.GetDeviceCount();
            // At least eight positions are always offered; for example, with three enumerated
            // devices, positions 0 through 7 are listed, and positions 3 through 7 show "None" as
            // the device name.
            for (int i = 0; i < System.Math.Max(8, del); i++) {
                createSubMenuHandler(p3, VideoIn_EntryDirectMapping.ToString(i), new HardwareSetCtrData(typeof(VideoIn_EntryDirectMapping), i));
            }

            p3 = createSubMenuHandler(parent, "Local Hardware", null);
            {
                int ord = 0;
                string name, display;
                // Iteration stops at the first ordinal TestHardware rejects, which is the local
                // device count.
                while (VideoIn_EntryLocalHardware.TestHardware(ord, out name, out display)) {
                    createSubMenuHandler(p3, name,
                        new HardwareSetCtrData(typeof(VideoIn_EntryLocalHardware), name, display));
                    ord++;
                }
            }

            p3 = createSubMenuHandler(parent, "Off", new HardwareSetCtrData(typeof(VideoIn_EntryOff), null));
        }

        #endregion

        public VideoInputDevice GetVideoInputDevice(int ordinal, out object config)
        {
            // An out-of-range ordinal yields a null device and null config instead of throwing.
            if (ordinal < 0 || ordinal >= Count) {
                config = null;
                return null;
            }
            var entry = (VideoIn_Entry)this[ordinal];
            config = GetConfig(entry);
            // The device can still be null for an off entry or for a device that cannot be found,
            // while config may be non-null.
            return entry.GetVideoInputDevice();
        }

    }

    #endregion

    #region VideoIn_Entry

    /// <summary>
    /// Each entry kind supplies the key used for config lookup and the way it resolves to a device.
    /// </summary>
    public abstract class VideoIn_Entry : HardwareEntry
    {
        public abstract int GetDeviceID();
        public abstract object ConfigKey { get; }
        public abstract VideoInputDevice GetVideoInputDevice();

        public VideoIn_Entry()
        {
        }

        protected VideoIn_Entry(VideoIn_Entry entry, bool clone)
            : base(entry, clone)
        {
        }
    }

    #endregion

    #region VideoIn_EntryOff

    /// <summary>
    /// Has no device; every off entry shares the key "Off" and therefore one config.
    /// </summary>
    public class VideoIn_EntryOff : VideoIn_Entry
    {
        public VideoIn_EntryOff()
        {
        }

        protected VideoIn_EntryOff(VideoIn_EntryOff entry, bool clone)
            : base(entry, clone)
        {
        }

        public override int GetDeviceID()
        {
            throw new InvalidOperationException("Off");
        }

        public override string ToString()
        {
            return "Off";
        }

        public override object ConfigKey
        {
            get { return "Off"; }
        }

        public override VideoInputDevice GetVideoInputDevice()
        {
            return null;
        }
    }

    #endregion

    #region VideoIn_EntryDirectMapping

    /// <summary>
    /// Selects a device by its zero-based position in the list enumerated when this type is
    /// initialized.
    /// </summary>
    public class VideoIn_EntryDirectMapping : VideoIn_Entry
    {
        /// <summary>
        /// ZERO based device ID 
        /// </summary>
        int deviceID;

        /// <summary>
        /// ZERO based device ID 
        /// </summary>
        public int DeviceID
        {
            get { return deviceID; }
            set
            {
                // Negative IDs are clamped to 0, as in the constructor.
                if (value < 0) {
                    value = 0;
                }
                deviceID = value;
            }
        }

        public VideoIn_EntryDirectMapping(int deviceID)
        {
            if (deviceID < 0) {
                deviceID = 0;
            }
            this.deviceID = deviceID;
        }

        protected VideoIn_EntryDirectMapping(VideoIn_EntryDirectMapping entry, bool clone)
            : base(entry, clone)
        {
            this.deviceID = entry.deviceID;
        }

        #region Serialization

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            ushort version = 1;
            serializer.WriteVersion((byte)version);

            serializer.Write(deviceID);

        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            deserializer.ReadVersion((byte)1);

            deviceID = deserializer.ReadInt32();

        }

        #endregion

        public override int GetDeviceID()
        {
            return deviceID;
        }

        /// <summary>
        /// Enumerated once at type initialization, so devices that appear later are not seen; this
        /// list is separate from the one in VideoIn_EntryLocalHardware.
        /// </summary>
        static VideoInputDevice[] devs = VideoInputDevice.EnumInputDevices(DeviceInputCategory.Video);

        public static int GetDeviceCount()
        {
            return devs.Length;
        }

        /// <summary>
        /// IDs outside the enumerated range give "None" instead of throwing.
        /// </summary>
        public static string GetDeviceName(int deviceID)
        {
            int c = devs.Length;

            int idx = deviceID;
            if (idx < 0 || idx >= c) {
                return "None";
            }

            return String.Format("{0}", devs[idx].FriendlyName);
        }

        public override string ToString()
        {
            return ToString(deviceID);
        }


        public static string ToString(int deviceID)
        {
            // Passes the one-based position (deviceID + 1) to VProfile.EnumerationString and
            // appends the friendly name, or "None", in parentheses.
            return String.Format("{0} Device ({1})", VProfile.EnumerationString(deviceID + 1), GetDeviceName(deviceID));
        }

        public override object ConfigKey
        {
            // The key is the boxed position, so the config follows the slot position rather than
            // the physical device.
            get { return deviceID; }
        }

        public override VideoInputDevice GetVideoInputDevice()
        {
            // Only the upper bound is checked here; a position past the enumerated list gives
            // null.
            if (devs != null && deviceID < devs.Length) {
                return devs[deviceID];
            }
            return null;
        }
    }
    #endregion

    #region VideoIn_EntryLocalHardware

    /// <summary>
    /// Identifies a device by display name and searches its own enumerated list on each lookup, so
    /// the entry finds the device even if it sits at another position in a later run's enumeration.
    /// </summary>
    public class VideoIn_EntryLocalHardware : VideoIn_Entry
    {
        public override bool CanEdit
        {
            get
            {
                return true;
            }
        }

        static VideoInputDevice[] devs = VideoInputDevice.EnumInputDevices(DeviceInputCategory.Video);

        private string name;
        private string displayName;

        public string Name { get { return name; } }
        public string DisplayName { get { return displayName; } }

        public VideoIn_EntryLocalHardware(string name, string displayName)
        {
            this.name = name;
            this.displayName = displayName;
        }

        protected VideoIn_EntryLocalHardware(VideoIn_EntryLocalHardware entry, bool clone)
            : base(entry, clone)
        {
            this.name = entry.name;
            this.displayName = entry.displayName;
        }


        #region Serialization

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            ushort version = 1;
            serializer.WriteVersion((byte)version);

            serializer.Write(name);
            serializer.Write(displayName);

        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            deserializer.ReadVersion((byte)1);

            name = deserializer.ReadString();
            displayName = deserializer.ReadString();
        }

        #endregion


        public override int GetDeviceID()
        {
            throw new InvalidOperationException("Local Hardware");
        }

        /// <summary>
        /// Returns null when no enumerated device has this entry's display name.
        /// </summary>
        public BaseFilter CreateFilter()
        {
            var dev = GetVideoInputDevice();
            if (dev == null) {
                return null;
            }
            return dev.CreateFilter();
        }

        /// <summary>
        /// Query a particular ordinal position in the local hardware
        /// We assume that this machine does not change while Zalrafen is running
        /// </summary>
        public static bool TestHardware(int index, out string name, out string displayName)
        {
            // Out-of-range indexes clear both outputs and return false, which ends the loop in
            // VideoIn_Set.CreateMenu.
            int c = devs.Length;
            if (index < 0 || index >= c) {
                name = null;
                displayName = null;
                return false;
            }

            name = devs[index].FriendlyName;
            displayName = devs[index].DisplayName;
            return true;
        }
        #region Tools
        public override string ToString(HardwareSet hwSet)
        {
            // Requires hwSet to be a VideoIn_Set. The result looks like "Cam [640x480 ... ]", or
            // "Cam [unconfigured]" when no config is stored.
            object cfg = ((VideoIn_Set)hwSet).GetConfig(this);
            return String.Format("{0} [{1}]", name, cfg != null ? cfg.ToString() : "unconfigured");
        }

        public override string ToString()
        {
            return name;
        }
        #endregion

        public override object ConfigKey
        {
            // Uses the same display name that GetVideoInputDevice matches on, so config and device
            // lookup stay tied to one identity.
            get { return displayName; }
        }

        public override bool IsLocalHardwareDependent
        {
            get
            {
                return true;
            }
        }

        public override Zalrafen.Video.VideoInputDevice GetVideoInputDevice()
        {
            // Returns the first device whose display name matches exactly, or null if the device
            // is not present, for example after it has been removed.
            for (int i = 0; i < devs.Length; i++) {
                if (devs[i].DisplayName == displayName) {
                    return devs[i];
                }
            }
            return null;
        }
    }

    #endregion

    /// <summary>
    /// Describes a capture format: input size and subtype, output size, rate, frame time,
    /// orientation and deinterlacing. Every field is a value type or enum, so Clone produces a
    /// fully independent copy.
    /// </summary>
    public class VideoConfig : IVSerializable, IProfile_VideoInputConfig, ICloneable
    {
        #region Variables

        private Size inputSize;
        private SubType mediaSubType;
        private Size outputSize;
        private double rate;
        private long avgTimePerFrame;
        private VideoOrientation orientation;
        private InterlaceMode deinterlace;

        #endregion

        #region Operations

        public void Serialize(ISerializer serializer, StreamingContext context)
        {
            // Always writes version 3 with all fields; Deserialize must read them in exactly this
            // order.
            serializer.WriteVersion(3);

            serializer.Write(inputSize.Width);
            serializer.Write(inputSize.Height);
            serializer.Write((int)mediaSubType);

            serializer.Write(outputSize.Width);
            serializer.Write(outputSize.Height);
            serializer.Write(rate);

            serializer.Write(avgTimePerFrame);

            serializer.Write((int)orientation);
            serializer.Write((int)deinterlace);

        }

        public void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            // Older streams are still readable: version 1 has no frame time, orientation or
            // deinterlace, and version 2 lacks the last two; missing fields keep their default
            // zero values.
            short version = deserializer.ReadVersion(3);

            // C# evaluates arguments left to right, so width is read before height, matching the
            // write order.
            inputSize = new Size(deserializer.ReadInt32(), deserializer.ReadInt32());
            mediaSubType = (SubType)deserializer.ReadInt32();

            outputSize = new Size(deserializer.ReadInt32(), deserializer.ReadInt32());
            rate = deserializer.ReadDouble();

            if (version >= 2) {
                avgTimePerFrame = deserializer.ReadInt64();
            }

            if (version >= 3) {
                orientation = (VideoOrientation)deserializer.ReadInt32();
                deinterlace = (InterlaceMode)deserializer.ReadInt32();
            }
        }

        public Size InputSize
        {
            get { return inputSize; }
            set { inputSize = value; }
        }

        public SubType MediaSubType
        {
            get { return mediaSubType; }
            set { mediaSubType = value; }
        }

        public Size OutputSize
        {
            get { return outputSize; }
            set { outputSize = value; }
        }

        public double Rate
        {
            get { return rate; }
            set { rate = value; }
        }

        public long AvgTimePerFrame
        {
            get { return avgTimePerFrame; }
            set { avgTimePerFrame = value; }
        }


        public VideoOrientation Orientation
        {
            get { return orientation; }
            set { orientation = value; }
        }

        public InterlaceMode Deinterlace
        {
            get { return deinterlace; }
            set { deinterlace = value; }
        }
        #endregion

        public VideoConfig(Size inputSize, SubType mediaSubType, Size outputSize, double rate, 
            long avgTimePerFrame, VideoOrientation orientation, InterlaceMode deinterlace)
        {
            this.inputSize = inputSize;
            this.mediaSubType = mediaSubType;
            this.outputSize = outputSize;
            this.rate = rate;
            this.avgTimePerFrame = avgTimePerFrame;
            this.orientation = orientation;
            this.deinterlace = deinterlace;
        }

        public override string ToString()
        {
            // Produces text like "1920x1080 {subtype} -> 1280x720@30fps"; frame time, orientation
            // and deinterlace are not shown.
            return String.Format("{0}x{1} {2} -> {3}x{4}@{5}fps", inputSize.Width, inputSize.Height, mediaSubType, outputSize.Width, outputSize.Height, rate);
        }

        /// <summary>
        /// VideoIn_Set's copy constructor relies on this through ICloneable so that copied sets get
        /// their own configs.
        /// </summary>
        public object Clone()
        {
            return new VideoConfig(inputSize, mediaSubType, outputSize, rate, avgTimePerFrame, orientation, deinterlace);
        }
    }
}
