/*
 * Describes a camera tracking device by its CameraTrackingProtocol, plus a config object for that
 * protocol. TrackMen is the only protocol with a config (TrackMenConfig); for any other protocol
 * the config is null. The config is created as a default at construction and cloned when the entry
 * is copied. It is written after the protocol number during serialization. CreateReceiver passes
 * it to the TrackMen receiver. EditConfig edits a clone in a dialog and replaces the stored config
 * only when the user confirms with OK.
 */
using System;
using System.Windows.Forms;

using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;

namespace IxsaZa
{
    public class Tracking_EntryCamera : Tracking_Entry
    {
        /// <summary>
        /// Chooses the receiver, the device name, the editor and the kind of config object.
        /// </summary>
        CameraTrackingProtocol protocol;
        /// <summary>
        /// Typed as object because its class depends on protocol; it can hold a config of another
        /// class after deserialization, which GetProperProtocolConfig handles when editing.
        /// </summary>
        object protocol_config;

        #region Creator

        public override bool CanEdit { get { return true; } }

        #region CameraTrackingProtocol specific configs

        /// <summary>
        /// Holds the TrackMen receiver settings, which are serialized with the entry and cloned so
        /// the config can be edited in isolation.
        /// </summary>
        public class TrackMenConfig : IVSerializable, ICloneable, Zalrafen.Kernel.Sys.VTrackingReceiver_Camera_TrackMen.ITrackMenConfig
        {
            string multicastAddress = null; // null forces default multicast address to be used.
            int port = 19888;
            int latency = 0;
            int studioID = 1;

            /// <summary>
            /// Multicast address for TrackMen BCAST. Specify NULL or "" for the TrackMen BCAST default multicast address.
            /// </summary>
            public string MulticastAddress { get { return multicastAddress; } set { multicastAddress = value; } }

            /// <summary>
            /// UDP Port
            /// </summary>
            public int Port { get { return port; } set { port = value; } }

            /// <summary>
            /// Specify the (desired) delay in milli-seconds.
            /// </summary>
            public int Latency { get { return latency; } set { latency = value; } }

            /// <summary>
            /// Specifies which Studio CameraID should be used
            /// </summary>
            public int StudioID { get { return studioID; } set { studioID = value; } }

            public TrackMenConfig()
            {
                // The constructor repeats the field defaults: null address, port 19888, latency 0,
                // studio 1.
                multicastAddress = null; // null forces default multicast address to be used.
                port = 19888;
                latency = 0;
                studioID = 1;

            }

            void IVSerializable.Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
            {
                // Fields are written in the order address, port, latency, studio ID; Deserialize
                // reads them back in exactly that order after the same version.
                serializer.WriteVersion(1);
                serializer.Write(multicastAddress);
                serializer.Write(port);
                serializer.Write(latency);
                serializer.Write(studioID);
            }

            void IVSerializable.Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
            {
                deserializer.ReadVersion(1);
                multicastAddress = deserializer.ReadString();
                port = deserializer.ReadInt32();
                latency = deserializer.ReadInt32();
                studioID = deserializer.ReadInt32();
            }

            /// <summary>
            /// Copies all four settings into a new instance, so EditConfig and the copy constructor
            /// never share one config object between two owners.
            /// </summary>
            object ICloneable.Clone()
            {
                TrackMenConfig clone = new TrackMenConfig();
                clone.MulticastAddress = this.MulticastAddress;
                clone.Port = this.Port;
                clone.Latency = this.Latency;
                clone.StudioID = this.StudioID;

                return clone;
            }
        }

        #endregion

        /// <summary>
        /// A non-TrackMen protocol gets a null config here.
        /// </summary>
        public Tracking_EntryCamera(CameraTrackingProtocol protocol)
        {
            this.protocol = protocol;
            protocol_config = CreateDefaultProtocolConfig(this.protocol);
        }

        protected Tracking_EntryCamera(Tracking_EntryCamera entry, bool clone)
            : base(entry, clone)
        {
            protocol = entry.protocol;
            // An ICloneable config gets its own copy, so editing one entry leaves the other alone;
            // a null or non-cloneable config is replaced by the protocol default.
            if (entry.protocol_config is ICloneable)
                protocol_config = ((ICloneable)entry.protocol_config).Clone();
            else
                protocol_config = CreateDefaultProtocolConfig(protocol);
        }

        #endregion

        #region ISerializable Members

        protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            serializer.WriteVersion(1);
            // The protocol is stored as its integer value, so the enum's numeric values must stay
            // stable for saved data to load back.
            serializer.Write((int)protocol);
            serializer.Write(protocol_config);

            // The base data comes after this class's fields; Deserialize reads in the same order,
            // version, protocol, config and then base.
            base.Serialize(serializer, context);
        }

        protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            deserializer.ReadVersion(1);
            // The integer read back is cast straight to the enum; it is not checked against the
            // defined values.
            protocol = (CameraTrackingProtocol)deserializer.ReadInt32();
            protocol_config = deserializer.ReadObject();

            base.Deserialize(deserializer, context);
        }

        #endregion

        public override String GetDeviceName()
        {
            return protocol.ToString();
        }

        public override VTrackingReceiver CreateReceiver()
        {
            switch (protocol)
            {
                case CameraTrackingProtocol.TrackMen:
                    // The config is passed through an "as" cast, so a config of another type
                    // arrives as null.
                    return new VTrackingReceiver_Camera_TrackMen(protocol_config as VTrackingReceiver_Camera_TrackMen.ITrackMenConfig);
            }
            // Protocols without a case here fall back to the base HardwareEntry receiver.
            return base.CreateReceiver();
        }

        public override string ToString()
        {
            // With TrackMen and StudioID 2 this gives "TrackMen Studio 2"; with no TrackMenConfig
            // it gives just the protocol name.
            if (protocol_config is TrackMenConfig)
                return string.Format("{0} Studio {1}", protocol, ((TrackMenConfig)protocol_config).StudioID);

            return protocol.ToString();
        }

        public override void EditConfig(IWin32Window owner)
        {
            switch (protocol)
            {
                case CameraTrackingProtocol.TrackMen:
                    {
                        using (TrackMenConfigForm f = new TrackMenConfigForm())
                        {
                            // GetProperProtocolConfig makes sure the object has the TrackMen
                            // config type, and the dialog edits a clone of it; if the dialog is
                            // cancelled, protocol_config is left exactly as it was.
                            object clone = ((ICloneable)GetProperProtocolConfig(protocol, protocol_config)).Clone();
                            if (f.ShowDialog(owner, clone) == DialogResult.OK)
                                protocol_config = clone;
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Returns a new TrackMenConfig for TrackMen and null for every other protocol; each call
        /// returns a new object.
        /// </summary>
        internal static object CreateDefaultProtocolConfig(CameraTrackingProtocol protocol)
        {
            switch (protocol)
            {
                case CameraTrackingProtocol.TrackMen:
                    return new TrackMenConfig();
              }

            return null;
        }

        /// <summary>
        /// Keeps currentConfig only if its runtime type matches the protocol's default config type.
        /// For example, a null or wrongly typed config under TrackMen gives a fresh TrackMenConfig,
        /// and any other protocol gives null.
        /// </summary>
        internal static object GetProperProtocolConfig(CameraTrackingProtocol protocol, object currentConfig)
        {
            var given = CreateDefaultProtocolConfig(protocol);
            if (given == null) return null;

            if (currentConfig != null && currentConfig.GetType() == given.GetType())
                return currentConfig;

            return given;
        }
    }
}
