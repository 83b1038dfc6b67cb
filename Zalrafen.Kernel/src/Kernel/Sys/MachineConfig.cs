/*
 * Keeps one process-wide set of machine settings, which is loaded from disk the first time the
 * type is used and written back when SaveCONFIG is called. The settings are split into sections:
 * general identity, timing, the .Net, CLI, OSC and Miranda remoting channels, and broadcast video
 * output. Each section supplies its defaults, copying and versioned serialization through CFG_Base
 * overrides. MachineConfig writes the sections in a fixed order and reads them back in that same
 * order, filling in defaults for anything an older stream lacks. A legacy video-out record found
 * in older streams is held during reading and converted into a BroadcastConfiguration in the
 * deserialization callback.
 */
using System;
using System.IO;
using System.Runtime.Serialization;

using Microsoft.Win32;

using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using Zalrafen.License;

using Zalrafen.DeviceIO;


using Zalrafen.Kernel.Sys.Broadcast;

namespace Zalrafen.Kernel.Sys
{
    /// <summary>
    /// The settings aggregate that is persisted as a whole. A loaded instance replaces CONFIG
    /// outright rather than being copied into the existing one.
    /// </summary>
    [CModel.DisplayName("Machine Configuration")]
    public class MachineConfig : IConfiguration, ICloneable, IVSerializable, IDeserializationCallback
    {
        /// <summary>
        /// The shared instance. LoadCONFIG assigns a new object here, so code that cached an
        /// earlier reference keeps the old settings.
        /// </summary>
        public static MachineConfig CONFIG;

        /// <summary>
        /// When positive, this value takes precedence over the configured machine ID. It is static
        /// and not serialized, so it lasts only for the life of the process.
        /// </summary>
        static int overrideID = 0;
        #region Helpers
        /// <summary>
        /// Returns the effective machine ID. For example, after SetID(5) this returns 5 whatever
        /// General.ID holds, and after SetID(0) or SetID(-1) it returns CONFIG.General.ID again.
        /// </summary>
        public static int GetID() 
        { 
            if(overrideID <= 0) 
                return CONFIG.General.ID; 
            else 
                return overrideID;
        }

        /// <summary>
        /// Returns the raw override, which is zero or negative when no override is in effect.
        /// </summary>
        public static int GetOverrideID() { return overrideID; }

        /// <summary>
        /// Any value of zero or below clears the override, because GetID only honours positive
        /// values.
        /// </summary>
        public static void SetID(int overrideID)
        { MachineConfig.overrideID = overrideID; }

        #endregion


        #region Singleton (non sealed!)
        /// <summary>
        /// Runs once before the type is first used. It assigns a default instance before loading,
        /// and LoadCONFIG then replaces that instance on either of its paths.
        /// </summary>
        static MachineConfig()
        {
            CONFIG = new MachineConfig();
            LoadCONFIG();
        }

        /// <summary>
        /// Both candidate files live in the application data folder. Passing true gives the older
        /// file name and false gives the current one, which is also the only name SaveCONFIG
        /// writes.
        /// </summary>
        static string GetFilename(bool old)
        {
            if (old)
                return Path.Combine(IOConstants.ZALRAFEN_APP_DATA_PATH, "MachineConfig");
            else
                return Path.Combine(IOConstants.ZALRAFEN_APP_DATA_PATH, "MachineConfig2");
        }
        /// <summary>
        /// Tries the current file first (i == 0) and then the older file (i == 1). The first file
        /// that opens, deserializes and casts to MachineConfig becomes CONFIG and the method
        /// returns true. Any exception, such as a missing file, corrupt data or the wrong type,
        /// moves on to the next candidate.
        /// </summary>
        public static bool LoadCONFIG()
        {
            for (int i = 0; i < 2; ++i)
                try
                {
                    using (FileStream stream = File.OpenRead(GetFilename(i == 1)))
                    {
                        VBinaryFormatter formatter = new VBinaryFormatter();
                        // If the file holds some other type, the cast throws InvalidCastException.
                        // That exception is caught, so the next candidate file is tried.
                        MachineConfig cfg = (MachineConfig)formatter.Deserialize(stream);
                        CONFIG = cfg;
                        return true;
                    }
                }
                catch (Exception)
                {
                    // Ignore and try again
                }
            // recover old ID
            CONFIG = new MachineConfig();
            // Both files have failed at this point, so the settings fall back to defaults plus
            // whatever ID and name the legacy registry values provide. Nothing is written to disk
            // here: the imported values live only in memory until SaveCONFIG runs.
            CONFIG.General.ImportRegistry();
            // A result of false tells the caller that defaults or registry values were used
            // instead of a saved file.
            return false;
        }


        /// <summary>
        /// Always writes the current file name. After a successful save, the next LoadCONFIG
        /// therefore succeeds on its first attempt and the older file is no longer consulted.
        /// </summary>
        public static bool SaveCONFIG()
        {
            try
            {
                string fn = GetFilename(false);
                // Creates the data folder so that the first save on a fresh machine does not fail.
                if (!Directory.Exists(Path.GetDirectoryName(fn)))
                    Directory.CreateDirectory(Path.GetDirectoryName(fn));

                // File.Create truncates any existing file, so a serialization failure part-way
                // through can leave a partial file. LoadCONFIG would then reject that file and
                // fall back to the older one.
                using (FileStream stream = File.Create(fn))
                {
                    VBinaryFormatter formatter = new VBinaryFormatter();
                    formatter.Serialize(stream, CONFIG);
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Failures are logged without a popup, and the caller learns of them only through
                // the false return value.
                VLog.Error("MachineConfig", "Couldn't write MachineConfig", ex, VPopup.Never);
            }

            return false;
        }
        #endregion

        #region Properties
        /// <summary>
        /// Each section is held in a private field behind a plain get/set property. The
        /// constructor, Reset, CopyFrom, Clone and Deserialize all assign these fields directly.
        /// </summary>
        CFG_General cfgGeneral;
        public CFG_General General
        { get { return cfgGeneral; } set { cfgGeneral = value; } }

        CFG_Timing cfgTiming;
        public CFG_Timing Timing
        { get { return cfgTiming; } set { cfgTiming = value; } }

        /// <summary>
        /// A read-only shortcut into the Timing section. Changing the time code means setting
        /// Timing.TimeCodeType.
        /// </summary>
        public VTimeCodeType TimeCodeType { get { return cfgTiming.TimeCodeType; } }

        CFG_RemotingDotNet cfgRemotingDotNet;
        public CFG_RemotingDotNet RemotingDotNet
        { get { return cfgRemotingDotNet; } set { cfgRemotingDotNet = value; } }

        CFG_RemotingCli cfgRemotingCli;
        public CFG_RemotingCli RemotingCli
        { get { return cfgRemotingCli; } set { cfgRemotingCli = value; } }

        CFG_RemotingOsc cfgRemotingOsc;
        public CFG_RemotingOsc RemotingOsc
        { get { return cfgRemotingOsc; } set { cfgRemotingOsc = value; } }

        CFG_RemotingMiranda cfgRemotingMiranda = null;
        public CFG_RemotingMiranda RemotingMiranda
        { get { return cfgRemotingMiranda; } set { cfgRemotingMiranda = value; } }

        /// <summary>
        /// Set from three places: Reset's NONE default, a BroadcastConfiguration read from a
        /// version 3 stream, or the legacy import performed in OnDeserialization.
        /// </summary>
        Zalrafen.Kernel.Sys.Broadcast.BroadcastConfiguration cfgVideoOut = null;
        public Zalrafen.Kernel.Sys.Broadcast.BroadcastConfiguration VideoOut
        { get { return cfgVideoOut; } set { cfgVideoOut = value; } }


        /// <summary>
        /// The identity section, holding the machine name, machine ID, group ID and the OSC send
        /// flag.
        /// </summary>
        [Zalrafen.License.EditionBrowsableAttribute(LicEdition.Professional)]
        [ConfigEntry("Common Properties", 100, "Machine ID", 10, "IxsaZa.Edit.MC_MachineId, IxsaZa")]
        public class CFG_General : CFG_Base
        {
            public const string OscMulticastAddress = "225.225.225.1";
            public const int OscMulticastPort = 19299;

            /// <summary>
            /// Defaults for a freshly created section. ImportRegistry can overwrite Name and ID.
            /// </summary>
            public string Name = "Zalrafen";
            public int ID = 0;
            public int GroupID = 0;
            public bool SendOSC = true;

            #region Static Singleton
            /// <summary>
            /// Shared default instance, returned by GetDefault and cloned by MachineConfig.Reset.
            /// Mutating it changes the values produced by every later Reset.
            /// </summary>
            public static readonly CFG_General DEFAULT = new CFG_General();
            #endregion

            public CFG_General()
            {
            }

            protected override IConfiguration GetDefault() { return CFG_General.DEFAULT; }

            /// <summary>
            /// The cast assumes config is a CFG_General. Every field that Serialize persists is
            /// copied.
            /// </summary>
            protected override void CopyValues(IConfiguration config)
            {
                CFG_General cc = (CFG_General)config;
                this.Name = cc.Name;
                this.ID = cc.ID;
                this.GroupID = cc.GroupID;
                this.SendOSC = cc.SendOSC;
            }

            /// <summary>
            /// Import the deprecated Registry MachineID and MachineName
            /// </summary>
            internal void ImportRegistry()
            {
                // recover old ID
                try
                {
                    // When the key is absent, root is null, both lookups yield null, and neither
                    // field changes.
                    RegistryKey root = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Zalrafen Technology Group");
                    object old_id = root?.GetValue("MachineID");
                    object old_name = root?.GetValue("MachineName");

                    // Only an integer ID and a string name are applied. Values stored with any
                    // other type are ignored and the defaults stay.
                    if (old_id is int) ID = (int)old_id;
                    if (old_name is string) Name = (string)old_name;

                    // Passing false means a missing value is not an error. Any exception anywhere
                    // in this block is swallowed, leaving whichever fields were already assigned.
                    if (root != null)
                    {
                        root.DeleteValue("MachineID", false);
                        root.DeleteValue("MachineName", false);
                    }
                }
                catch { }
            }

            /// <summary>
            /// Writes stream version 4. The field order must match Deserialize exactly, because
            /// reads are positional.
            /// </summary>
            protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
            {
                serializer.WriteVersion(4, Zalrafen2008.R5_13, "MachineConfig.General", true);
                serializer.Write(this.Name);
                serializer.Write(this.ID);
                serializer.Write(this.GroupID);
                serializer.Write(this.SendOSC);
            }

            /// <summary>
            /// Version 1 streams carry only Name and ID, so GroupID becomes 0 and SendOSC becomes
            /// true. Versions 2 and 4 read GroupID and SendOSC from the stream. Only version 3 has
            /// one extra boolean after SendOSC, which is read and discarded to keep the stream
            /// aligned.
            /// </summary>
            protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
            {
                short version = deserializer.ReadVersion(4);
                this.Name = deserializer.ReadString();
                this.ID = deserializer.ReadInt32();
                this.GroupID = version >= 2 ? deserializer.ReadInt32() : 0;

                this.SendOSC = version >= 2 ? deserializer.ReadBoolean() : true;
                if (version == 3)
                    deserializer.ReadBoolean();
            }
        }

        /// <summary>
        /// The timing section, holding the cluster clock switch and the time code type that the
        /// TimeCodeType shortcut exposes.
        /// </summary>
        [Zalrafen.License.EditionBrowsableAttribute(LicEdition.EduPro)]
        [ConfigEntry("Common Properties", 100, "Timing", 20, "IxsaZa.Edit.MC_Timing, IxsaZa")]
        public class CFG_Timing : CFG_Base
        {
            public bool EnableClusterClock = false;
            public VTimeCodeType TimeCodeType = VTimeCodeType.Video_SMPTE_30;

            #region Static Singleton
            public static readonly CFG_Timing DEFAULT = new CFG_Timing();
            #endregion

            public CFG_Timing()
            {
            }

            protected override IConfiguration GetDefault() { return CFG_Timing.DEFAULT; }

            protected override void CopyValues(IConfiguration config)
            {
                CFG_Timing cc = (CFG_Timing)config;
                this.TimeCodeType = cc.TimeCodeType;
                this.EnableClusterClock = cc.EnableClusterClock;
            }

            protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
            {
                serializer.WriteVersion(1, Zalrafen2008.R5_13, "MachineConfig.Timing");
                serializer.Write(this.EnableClusterClock);
                // The enum is stored as a single byte, so only values 0 to 255 survive a round
                // trip. Deserialize reads the same byte back.
                serializer.Write((byte)this.TimeCodeType);
            }

            protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
            {
                deserializer.ReadVersion(1);
                this.EnableClusterClock = deserializer.ReadBoolean();
                this.TimeCodeType = (VTimeCodeType)deserializer.ReadByte();
            }
        }

        /// <summary>
        /// Settings for the .Net remoting channel: an on/off switch and a listening port.
        /// </summary>
        [Zalrafen.License.EditionBrowsableAttribute(LicEdition.EduPro)]
        [ConfigEntry("Remoting", 200, ".Net", 10, "IxsaZa.Edit.MC_RemotingDotNet, IxsaZa")]
        public class CFG_RemotingDotNet : CFG_Base
        {
            public bool Enabled = true;
            public int Port = 19200;
            #region Static Singleton
            public static readonly CFG_RemotingDotNet DEFAULT = new CFG_RemotingDotNet();
            #endregion

            public CFG_RemotingDotNet()
            {
            }

            protected override IConfiguration GetDefault() { return CFG_RemotingDotNet.DEFAULT; }

            protected override void CopyValues(IConfiguration config)
            {
                CFG_RemotingDotNet cc = (CFG_RemotingDotNet)config;
                this.Enabled = cc.Enabled;
                this.Port = cc.Port;
            }

            protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
            {
                // Written as version 1, and Deserialize accepts up to version 1, so every stored
                // stream has both fields.
                serializer.WriteVersion(1);
                serializer.Write(this.Enabled);
                serializer.Write(this.Port);
            }

            protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
            {
                deserializer.ReadVersion(1);
                this.Enabled = deserializer.ReadBoolean();
                this.Port = deserializer.ReadInt32();
            }
        }

        /// <summary>
        /// Settings for the text command channel: port, separators, indexing mode and encoding
        /// name.
        /// </summary>
        [Zalrafen.License.EditionBrowsableAttribute(LicEdition.EduPro)]
        [ConfigEntry("Remoting", 200, "CLI / Text", 20, "IxsaZa.Edit.MC_RemotingCli, IxsaZa")]
        public class CFG_RemotingCli : CFG_Base
        {
            /// <summary>
            /// Persisted as its integer value, so the numeric values must stay stable for stored
            /// files to keep their meaning.
            /// </summary>
            public enum IndexingMode
            {
                None = 0,
                Simple = 1,
                Advanced = 2
            }

            public bool Enabled = true;
            public IndexingMode Indexing = IndexingMode.None;
            public int Port = 19201;
            /// <summary>
            /// Both separators default to CR LF and are stored as strings, so multi-character
            /// separators survive a round trip.
            /// </summary>
            public string CmdSep = "\r\n";
            public string LineSep = "\r\n";
            public string Encoding = "utf-8";

            #region Static Singleton
            public static readonly CFG_RemotingCli DEFAULT = new CFG_RemotingCli();
            #endregion

            public CFG_RemotingCli()
            {
            }

            protected override IConfiguration GetDefault() { return CFG_RemotingCli.DEFAULT; }

            protected override void CopyValues(IConfiguration config)
            {
                CFG_RemotingCli cc = (CFG_RemotingCli)config;
                this.Enabled = cc.Enabled;
                this.Port = cc.Port;
                this.CmdSep = cc.CmdSep;
                this.LineSep = cc.LineSep;
                this.Indexing = cc.Indexing;
                this.Encoding = cc.Encoding;
            }

            protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
            {
                serializer.WriteVersion(1);
                serializer.Write(this.Enabled);
                serializer.Write(this.Port);
                serializer.Write(this.CmdSep);
                serializer.Write(this.LineSep);
                serializer.Write((int)this.Indexing);
                serializer.Write(this.Encoding);
            }

            protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
            {
                deserializer.ReadVersion(1);
                this.Enabled = deserializer.ReadBoolean();
                this.Port = deserializer.ReadInt32();
                this.CmdSep = deserializer.ReadString();
                this.LineSep = deserializer.ReadString();
                // The integer is cast back without a range check, so any stored number becomes an
                // IndexingMode value.
                this.Indexing = (IndexingMode)deserializer.ReadInt32();
                this.Encoding = deserializer.ReadString();
            }
        }

        /// <summary>
        /// Settings for the OSC channel: receive port and multicast address, plus a separate send
        /// switch, port and address.
        /// </summary>
        [Zalrafen.License.EditionBrowsableAttribute(LicEdition.EduPro)]
        [ConfigEntry("Remoting", 200, "OSC", 30, "IxsaZa.Edit.MC_RemotingOsc, IxsaZa")]
        public class CFG_RemotingOsc : CFG_Base
        {
            public bool Enabled = true;
            public int Port = 19230;
            public string Multicast = "230.230.230.230";
            public bool SendEnabled = false;
            public int SendPort = 19231;
            public string SendAddress = "230.230.230.231";

            #region Static Singleton
            public static readonly CFG_RemotingOsc DEFAULT = new CFG_RemotingOsc();
            #endregion
            public CFG_RemotingOsc()
            {
            }

            protected override IConfiguration GetDefault() { return CFG_RemotingOsc.DEFAULT; }

            protected override void CopyValues(IConfiguration config)
            {
                CFG_RemotingOsc cc = (CFG_RemotingOsc)config;
                this.Enabled = cc.Enabled;
                this.Port = cc.Port;
                this.Multicast = cc.Multicast;

                this.SendEnabled = cc.SendEnabled;
                this.SendPort = cc.SendPort;
                this.SendAddress = cc.SendAddress;
            }

            protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
            {
                // Version 2 added the three send fields after the receive fields.
                serializer.WriteVersion(2);
                serializer.Write(this.Enabled);
                serializer.Write(this.Port);
                serializer.Write(this.Multicast);
                serializer.Write(this.SendEnabled);
                serializer.Write(this.SendPort);
                serializer.Write(this.SendAddress);
            }

            protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
            {
                short version = deserializer.ReadVersion(2);
                this.Enabled = deserializer.ReadBoolean();
                this.Port = deserializer.ReadInt32();
                this.Multicast = deserializer.ReadString();

                // In version 1 streams, the Port and Multicast values just read are overwritten
                // with the built-in defaults, and the send fields also take their defaults. Only
                // version 2 data is kept as stored.
                if (version >= 2)
                {
                    this.SendEnabled = deserializer.ReadBoolean();
                    this.SendPort = deserializer.ReadInt32();
                    this.SendAddress = deserializer.ReadString();
                }
                else
                {
                    this.Port = 19230;
                    this.Multicast = "230.230.230.230";
                    this.SendEnabled = false;
                    this.SendPort = 19231;
                    this.SendAddress = "230.230.230.231";
                }
            }
        }

        /// <summary>
        /// Settings for the Miranda/Vertigo channel: an on/off switch and a port, defaulting to
        /// 4000.
        /// </summary>
        [Zalrafen.License.EditionBrowsableAttribute(LicEdition.EduPro)]
        [ConfigEntry("Remoting", 200, "Miranda/Vertigo", 40, "IxsaZa.Edit.MC_RemotingMiranda, IxsaZa")]
        public class CFG_RemotingMiranda : CFG_Base
        {
            public bool Enabled = true;
            public int Port = 4000;
            #region Static Singleton
            public static readonly CFG_RemotingMiranda DEFAULT = new CFG_RemotingMiranda();
            #endregion

            public CFG_RemotingMiranda()
            {
            }

            protected override IConfiguration GetDefault() { return CFG_RemotingMiranda.DEFAULT; }

            protected override void CopyValues(IConfiguration config)
            {
                CFG_RemotingMiranda cc = (CFG_RemotingMiranda)config;
                this.Enabled = cc.Enabled;
                this.Port = cc.Port;
            }

            protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
            {
                serializer.WriteVersion(1);
                serializer.Write(this.Enabled);
                serializer.Write(this.Port);
            }

            protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
            {
                deserializer.ReadVersion(1);
                this.Enabled = deserializer.ReadBoolean();
                this.Port = deserializer.ReadInt32();
            }
        }

        #endregion
        #region Constructors + ICloneable

        /// <summary>
        /// Delegates to the string constructor.
        /// </summary>
        public MachineConfig()
            : this("")
        {
        }

        /// <summary>
        /// Reset first fills every section from the defaults, including Timing and a NONE broadcast
        /// setup. The lines after it then replace General, the four remoting sections and VideoOut
        /// with newly constructed instances, so only Timing remains the clone made by Reset.
        /// </summary>
        public MachineConfig(string name)
        {
            this.Reset();
            this.cfgGeneral = new CFG_General();
            this.cfgRemotingDotNet = new CFG_RemotingDotNet();
            this.cfgRemotingCli = new CFG_RemotingCli();
            this.cfgRemotingOsc = new CFG_RemotingOsc();
            this.cfgRemotingMiranda = new CFG_RemotingMiranda();
            this.cfgVideoOut = new Broadcast.BroadcastConfiguration();
        }

        #region ICloneable Members

        object ICloneable.Clone()
        { return Clone(); }

        /// <summary>
        /// Each section is copied in place through CFG_Base.CopyFrom, so code holding references to
        /// those section objects sees the new values. If config is not a MachineConfig, the
        /// sections receive null.
        /// </summary>
        public void CopyFrom(IConfiguration config)
        {
            MachineConfig cc = config as MachineConfig;

            this.cfgGeneral.CopyFrom(cc?.cfgGeneral);
            this.cfgTiming.CopyFrom(cc?.cfgTiming);

            this.cfgRemotingDotNet.CopyFrom(cc?.cfgRemotingDotNet);
            this.cfgRemotingCli.CopyFrom(cc?.cfgRemotingCli);
            this.cfgRemotingOsc.CopyFrom(cc?.cfgRemotingOsc);
            this.cfgRemotingMiranda.CopyFrom(cc?.cfgRemotingMiranda);
            // Unlike the other sections, VideoOut is replaced by a clone of the source's object
            // instead of being updated in place.
            this.cfgVideoOut = cc.cfgVideoOut.Clone();
        }

        /// <summary>
        /// Each section is cloned from its DEFAULT, so later edits leave the shared defaults
        /// untouched. VideoOut gets the defaults for the NONE board.
        /// </summary>
        public void Reset()
        {
            this.cfgGeneral = (CFG_General)CFG_General.DEFAULT.Clone();
            this.cfgTiming = (CFG_Timing)CFG_Timing.DEFAULT.Clone();

            this.cfgRemotingDotNet = (CFG_RemotingDotNet)CFG_RemotingDotNet.DEFAULT.Clone();
            this.cfgRemotingCli = (CFG_RemotingCli)CFG_RemotingCli.DEFAULT.Clone();
            this.cfgRemotingOsc = (CFG_RemotingOsc)CFG_RemotingOsc.DEFAULT.Clone();
            this.cfgRemotingMiranda = (CFG_RemotingMiranda)CFG_RemotingMiranda.DEFAULT.Clone();
            this.cfgVideoOut = new Zalrafen.Kernel.Sys.Broadcast.BroadcastConfiguration();
            this.cfgVideoOut.SetDefault(Broadcast.BroadcastManager.NONE);
        }

        /// <summary>
        /// Builds a new instance and then replaces every section with that section's own Clone,
        /// discarding the sections the constructor created.
        /// </summary>
        public IConfiguration Clone()
        {
            MachineConfig res = new MachineConfig();

            res.cfgGeneral = (CFG_General)this.cfgGeneral.Clone();
            res.cfgTiming = (CFG_Timing)this.cfgTiming.Clone();

            res.cfgRemotingDotNet = (CFG_RemotingDotNet)this.cfgRemotingDotNet.Clone();
            res.cfgRemotingCli = (CFG_RemotingCli)this.cfgRemotingCli.Clone();
            res.cfgRemotingOsc = (CFG_RemotingOsc)this.cfgRemotingOsc.Clone();
            res.cfgRemotingMiranda = (CFG_RemotingMiranda)this.cfgRemotingMiranda.Clone();
            res.cfgVideoOut = cfgVideoOut.Clone();

            return res;
        }

        #endregion
        #endregion
        #region IVSerializable Members

        public void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            // Writes version 3. The seven sections follow in a fixed order that Deserialize
            // mirrors.
            serializer.WriteVersion(3, Zalrafen2008.R5_15, "MachineConfig");

            serializer.Write(this.cfgGeneral);
            serializer.Write(this.cfgTiming);
            serializer.Write(this.cfgRemotingDotNet);
            serializer.Write(this.cfgRemotingCli);
            serializer.Write(this.cfgRemotingOsc);
            serializer.Write(this.cfgRemotingMiranda);
            serializer.Write(this.cfgVideoOut);
        }

        /// <summary>
        /// Version 1 streams have no Timing section, so Timing becomes a clone of its default.
        /// Versions 1 and 2 store video output in the legacy format, while version 3 stores a
        /// BroadcastConfiguration.
        /// </summary>
        public void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            short version = deserializer.ReadVersion(3);

            this.cfgGeneral = (CFG_General)deserializer.ReadObject();
            this.cfgTiming = version >= 2 ? (CFG_Timing)deserializer.ReadObject() : (CFG_Timing)CFG_Timing.DEFAULT.Clone();
            this.cfgRemotingDotNet = (CFG_RemotingDotNet)deserializer.ReadObject();
            this.cfgRemotingCli = (CFG_RemotingCli)deserializer.ReadObject();
            this.cfgRemotingOsc = (CFG_RemotingOsc)deserializer.ReadObject();
            this.cfgRemotingMiranda = (CFG_RemotingMiranda)deserializer.ReadObject();
            {
                if (version < 3)
                {
                    // The legacy record is only stored here and not yet converted.
                    // OnDeserialization performs the conversion, leaving cfgVideoOut with its
                    // constructor value until then.
                    old_cfg = (CFG_VideoOut)deserializer.ReadObject();
                }
                else
                    cfgVideoOut = (Broadcast.BroadcastConfiguration)deserializer.ReadObject();
            }
        }
        #endregion

        #region deprecated broadcast config import and conversion
        /// <summary>
        /// Non-null only between reading an older stream and the deserialization callback. The
        /// callback clears it afterwards.
        /// </summary>
        CFG_VideoOut old_cfg = null;
        /// <summary>
        /// Converts a held legacy video-out record into a BroadcastConfiguration. When hardware is
        /// above zero, it logs a design-time warning asking the user to check the settings. For
        /// version 3 streams old_cfg is null, so the BroadcastConfiguration that was read is kept.
        /// </summary>
        void IDeserializationCallback.OnDeserialization(object sender)
        {
            if(old_cfg!=null)
            {
                cfgVideoOut = old_cfg.Import();
                if (old_cfg.hardware > 0)
                    VLog.Warning("MachineConfig", "Broadcast hardware config has been imported. Please check verify setting in Machine Config!!", VPopup.DesignOnly);
            } 
            old_cfg = null;
        }

        /// <summary>
        /// Reader for the legacy video-out record. It keeps the board type code, a format code, a
        /// key mode, a board-specific sub-record and a preview flag. It can only be read, never
        /// written.
        /// </summary>
        class CFG_VideoOut : IVSerializable
        {
            public int hardware = 0;
            int format = 0;
            int key = 0;
            object boardCfg = null;
            bool preview = false;

            /// <summary>
            /// Copies format, keying and preview onto a board configuration built by one of the
            /// per-board importers. additiveKey selects additive rather than opaque matte modes.
            /// </summary>
            public BroadcastConfiguration Import(BroadcastConfiguration cfg, bool additiveKey)
            {
                // Format codes not listed here, such as 1, 6, 8, 11, 14 to 19, anything above 20
                // and negatives, fall back to NTSC, just as code 0 does. For example, a format of
                // 9 yields HD1080i_50_00.
                switch (format)
                {
                    case 0: cfg.VideoFormat = VideoFormat.NTSC; break;
                    case 2: cfg.VideoFormat = VideoFormat.PAL; break;

                    case 3: cfg.VideoFormat = VideoFormat.HD720p_59_94; break;
                    case 4: cfg.VideoFormat = VideoFormat.HD720p_60_00; break;
                    case 5: cfg.VideoFormat = VideoFormat.HD720p_50_00; break;

                    case 7: cfg.VideoFormat = VideoFormat.HD1080p_25_00; break;

                    case 9: cfg.VideoFormat = VideoFormat.HD1080i_50_00; break;
                    case 10: cfg.VideoFormat = VideoFormat.HD1080i_59_94; break;

                    case 12: cfg.VideoFormat = VideoFormat.HD1080p_29_97; break;

                    case 13: cfg.VideoFormat = VideoFormat.HD1080p_30_00; break;

                    case 20: cfg.VideoFormat = VideoFormat.HD1080i_60_00; break;
                    default:
                        cfg.VideoFormat = VideoFormat.NTSC; break;
                }

                // Key 1 selects a fullscreen matte and key 2 a windowed matte. Any other value
                // gives plain Fullscreen. For example, key 2 with additiveKey true gives
                // AdditiveMatte_Windowed.
                switch (key)
                {
                    case 1: cfg.OperationMode = additiveKey ? BoardOperationModes.AdditiveMatte_Fullscreen : BoardOperationModes.OpaqueMatte_Fullscreen; break;
                    case 2: cfg.OperationMode = additiveKey ? BoardOperationModes.AdditiveMatte_Windowed : BoardOperationModes.OpaqueMatte_Windowed; break;
                    default:
                        cfg.OperationMode = BoardOperationModes.Fullscreen; break;
                }

                // preview is still false here when the record came from a version 1 stream.
                cfg.Preview = preview;        

                return cfg;
            }

            /// <summary>
            /// Dispatches on the board type code to the matching importer. Codes 0, 5 and any
            /// unlisted value use CFG_None, which is why only codes above zero trigger the warning
            /// in OnDeserialization.
            /// </summary>
            public BroadcastConfiguration Import()
            {
                switch (hardware)
                {
                    case 1: 
                        return CFG_Decklink.Import(this);
                    case 2:
                        return CFG_DVS.Import(this);
                    case 3:
                        return CFG_MatroxXMIO.Import(this);
                    case 4:
                        return CFG_DVIRamp2.Import(this);
                    case 6:
                        return CFG_Deltacast.Import(this);
                    default:
                        return CFG_None.Import(this);
                }
            }

            /// <summary>
            /// Legacy records are read-only, so writing one throws.
            /// </summary>
            void IVSerializable.Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
            {
                throw new NotSupportedException();
            }

            void IVSerializable.Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
            {
                // Version 1 records end after the board sub-record, so preview stays false.
                short version = deserializer.ReadVersion(2);
                this.hardware = deserializer.ReadInt32();
                this.format = deserializer.ReadInt32();
                this.key = deserializer.ReadInt32();
                // The concrete type of the sub-record comes from the stream. Each importer tests
                // it with "as" and falls back to board defaults when it is missing or of another
                // type.
                this.boardCfg = deserializer.ReadObject();
                if (version >= 2)
                    this.preview = deserializer.ReadBoolean();
            }

            /// <summary>
            /// Legacy Deltacast sub-record. Buffer size, multisampling and the short-delay flag
            /// carry over into a Deltacast_Configuration.
            /// </summary>
            class CFG_Deltacast : IVSerializable
            {
                int bufferSize = 0;
                int syncInput = 0;
                int pixelshift = 0;
                int multisampling = 0;
                bool preMultipliedAlpha = false;
                bool shortDelay = false;
                /// <summary>
                /// The shortDelay flag maps to ThreadedDMA. preMultipliedAlpha becomes the
                /// additiveKey choice, so a keyed import uses additive mattes only when it is set.
                /// </summary>
                public static BroadcastConfiguration Import(CFG_VideoOut videoOut)
                {
                    Deltacast_Configuration config = new Deltacast_Configuration();
                    config.BoardUniqueID = "DELTACAST,0";
                    CFG_Deltacast temp = videoOut.boardCfg as CFG_Deltacast;
                    bool premul = false;
                    if(temp!=null)
                    {
                        config.BufferSize = temp.bufferSize;
                        config.Multisampling = temp.multisampling;
                        config.ThreadedDMA = temp.shortDelay;
                        premul = temp.preMultipliedAlpha;
                    }
                    return videoOut.Import(config, premul);
                }

                void IVSerializable.Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
                {
                    throw new NotSupportedException();
                }

                void IVSerializable.Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
                {
                    // Version 1 ends after the clamp value, version 2 adds multisampling, version
                    // 3 adds premultiplied alpha and version 4 adds the short-delay flag.
                    // clampBlack is read only to advance the stream past it.
                    short version = deserializer.ReadVersion(4);

                    bufferSize = deserializer.ReadInt32();
                    syncInput = deserializer.ReadInt32();
                    pixelshift = deserializer.ReadInt32();
                    int clampBlack = deserializer.ReadInt32();
                    multisampling = version >= 2 ? deserializer.ReadInt32() : 0;
                    preMultipliedAlpha = version >= 3 ? deserializer.ReadBoolean() : false;
                    shortDelay = version >= 4 ? deserializer.ReadBoolean() : false;
                }
            }

            /// <summary>
            /// Legacy Decklink sub-record. Buffer size and multisampling carry over into a
            /// Blackmagic_Configuration.
            /// </summary>
            class CFG_Decklink : IVSerializable
            {
                int bufferSize = 0;
                string device = null;
                int dlIndex = 0;
                int multisampling = 0;
                public static BroadcastConfiguration Import(CFG_VideoOut videoOut)
                {
                    Blackmagic_Configuration config = new Blackmagic_Configuration();
                    config.BoardUniqueID = "DECKLINK,0";
                    CFG_Decklink temp = videoOut.boardCfg as CFG_Decklink;
                    if(temp!=null)
                    {
                        config.BufferSize = temp.bufferSize;
                        config.Multisampling = temp.multisampling;
                    }
                    // A Decklink import always passes false, so keyed modes become opaque mattes.
                    return videoOut.Import(config, false);
                }

                void IVSerializable.Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
                {
                    throw new NotSupportedException();
                }

                void IVSerializable.Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
                {
                    // Each later version appends one field: device name in 2, index in 3 and
                    // multisampling in 4. Fields missing from older records take null or 0.
                    short version = deserializer.ReadVersion(4);
                    this.bufferSize = deserializer.ReadInt32();
                    this.device = version >= 2 ? deserializer.ReadString() : null;
                    this.dlIndex = version >= 3 ? deserializer.ReadInt32(): 0;
                    this.multisampling = version >= 4 ? deserializer.ReadInt32(): 0;
                }
            }

            /// <summary>
            /// Legacy DVS sub-record. Buffer size, multisampling and premultiplied alpha carry over
            /// into a DVS_Configuration.
            /// </summary>
            class CFG_DVS : IVSerializable
            {
                int bufferSize = 0;
                int syncInput = 0;
                int hdelay = 0;
                int vdelay = 0;
                int multisampling = 0;
                bool preMultipliedAlpha = false;

                public static BroadcastConfiguration Import(CFG_VideoOut videoOut)
                {
                    DVS_Configuration config = new DVS_Configuration();
                    config.BoardUniqueID = "DVS,0";
                    CFG_DVS temp = videoOut.boardCfg as CFG_DVS;
                    bool premul = false;
                    if (temp != null)
                    {
                        config.BufferSize = temp.bufferSize;
                        config.Multisampling = temp.multisampling;
                        premul = temp.preMultipliedAlpha;
                    }

                    // premul comes from the sub-record when one is present, so a keyed import uses
                    // additive mattes only when premultiplied alpha was set.
                    return videoOut.Import(config, premul);
                }

                void IVSerializable.Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
                {
                    throw new NotSupportedException();
                }

                void IVSerializable.Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
                {
                    // The four leading integers are always present. Multisampling arrives in
                    // version 2 and premultiplied alpha in version 3, and both default to 0 or
                    // false before that.
                    short version = deserializer.ReadVersion(3);
                    this.bufferSize = deserializer.ReadInt32();
                    this.syncInput = deserializer.ReadInt32();
                    this.hdelay = deserializer.ReadInt32();
                    this.vdelay = deserializer.ReadInt32();
                    this.multisampling = version >= 2 ? deserializer.ReadInt32() : 0;
                    this.preMultipliedAlpha = version >= 3 ? deserializer.ReadBoolean() : false;
                }
            }

            /// <summary>
            /// Legacy Matrox sub-record. Buffer size and multisampling carry over into a
            /// Matrox_Configuration, always with opaque keying.
            /// </summary>
            class CFG_MatroxXMIO : IVSerializable
            {
                int bufferSize = 0;
                int multisampling = 0;
                int syncInput = 0;
                int hdelay = 0;
                int vdelay = 0;

                public static BroadcastConfiguration Import(CFG_VideoOut videoOut)
                {
                    Matrox_Configuration config = new Matrox_Configuration();
                    config.BoardUniqueID = "MATROX,0";
                    CFG_MatroxXMIO temp = videoOut.boardCfg as CFG_MatroxXMIO;
                    if (temp != null)
                    {
                        config.BufferSize = temp.bufferSize;
                        config.Multisampling = temp.multisampling;
                    }

                    return videoOut.Import(config, false);
                }

                void IVSerializable.Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
                {
                    throw new NotSupportedException();
                }

                void IVSerializable.Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
                {
                    short version = deserializer.ReadVersion(3);
                    this.bufferSize = deserializer.ReadInt32();
                    this.multisampling = version >= 2 ? deserializer.ReadInt32() : 0;
                    // Records older than version 3 have no sync input stored, so the value
                    // defaults to 1. Version 3 replaces it, together with the two delays, from the
                    // stream.
                    this.syncInput = 1;
                    if (version >= 3)
                    {
                        this.syncInput = deserializer.ReadInt32();
                        hdelay = deserializer.ReadInt32();
                        vdelay = deserializer.ReadInt32();
                    }
                }
            }

            /// <summary>
            /// Legacy DVI record. Its import ignores the stored fields and produces a NONE board
            /// configuration, with only format, key and preview taken from the outer record.
            /// </summary>
            class CFG_DVIRamp2 : IVSerializable
            {
                int multisamplingWin = 0;
                int adapterWin = 0;
                int multisamplingFS = 0;
                int adapterFS = 0;

                public static BroadcastConfiguration Import(CFG_VideoOut videoOut)
                {
                    NoneBoard_Configuration config = new NoneBoard_Configuration();
                    config.BoardUniqueID = "NONE";
                    return videoOut.Import(config, false);
                }

                void IVSerializable.Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
                {
                    throw new NotSupportedException();
                }

                void IVSerializable.Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
                {
                    // All four integers are read even though Import does not need them, so the
                    // stream position stays correct for whatever follows.
                    short version = deserializer.ReadVersion(1);
                    this.multisamplingWin = deserializer.ReadInt32();
                    this.adapterWin = deserializer.ReadInt32();
                    this.multisamplingFS = deserializer.ReadInt32();
                    this.adapterFS = deserializer.ReadInt32();
                }
            }

            /// <summary>
            /// Fallback importer used for board code 0 and any unrecognized code. It produces a
            /// NONE board configuration, and its reader consumes the same four integers as the DVI
            /// record.
            /// </summary>
            class CFG_None : IVSerializable
            {
                int multisamplingWin = 0;
                int adapterWin = 0;
                int multisamplingFS = 0;
                int adapterFS = 0;

                public static BroadcastConfiguration Import(CFG_VideoOut videoOut)
                {
                    NoneBoard_Configuration config = new NoneBoard_Configuration();
                    config.BoardUniqueID = "NONE";
                    return videoOut.Import(config, false);
                }

                void IVSerializable.Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
                {
                    throw new NotSupportedException();
                }

                void IVSerializable.Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
                {
                    short version = deserializer.ReadVersion(1);
                    this.multisamplingWin = deserializer.ReadInt32();
                    this.adapterWin = deserializer.ReadInt32();
                    this.multisamplingFS = deserializer.ReadInt32();
                    this.adapterFS = deserializer.ReadInt32();
                }
            }


        }
        #endregion
    }
}
