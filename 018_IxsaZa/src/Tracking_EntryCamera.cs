/*
 * Tracking entry for one camera tracking protocol, holding a protocol-specific config object next
 * to the protocol value. CreateDefaultProtocolConfig maps a protocol to its default config: a
 * TrackMenConfig for TrackMen, null for any other protocol. The constructors and EditConfig rely
 * on that mapping. CreateReceiver and EditConfig act only for TrackMen, and EditConfig works on a
 * clone, so the stored config changes only when the dialog returns OK. Serialize writes the
 * protocol and then the config before the base data, and Deserialize reads them back in that same
 * order.
 */
using System;
using System.Windows.Forms;
using Zalrafen.Kernel.IO;
using System.Runtime.Serialization;
using Zalrafen.Kernel.Sys;

namespace IxsaZa
{
	public class Tracking_EntryCamera : Tracking_Entry
	{
		/// <summary> Configuration for Tracking Men (M.E.M. Multicast UDP) </summary>
		public class TrackMenConfig : IVSerializable, ICloneable, VTrackingReceiver_Camera_TrackMen.ITrackMenConfig
		{
			private string multicastAddress;
			private int port;
			private int latency;

			private int studioID;
	
			/// <summary> IP Address of the multicast-Group used to transport the data </summary>
			public string MulticastAddress
			{
				get{ return multicastAddress; }
				set{ multicastAddress = value; }
			}		
	
			/// <summary> Port Number used to transport the data </summary>
			public int Port
			{
				get{ return port; }
				set{ port = value; }
			}
		
			/// <summary> Additional Latency </summary>
			public int Latency
			{
				get{ return latency; }
				set{ latency = value; }
			}
		
			/// <summary> Studio ID, ie. the Number of the Studio in the Tracking Men setup. </summary>
			public int StudioID
			{
				get{ return studioID; }
				set{ studioID = value; }
			}

			/// <summary>
			/// Defaults: no multicast address, port 19888, no extra latency and studio 1.
			/// </summary>
			public TrackMenConfig()
			{
				this.multicastAddress = null;
				this.port = 19888;
				this.latency = 0;
				this.studioID = 1;
			}

			void IVSerializable.Serialize(ISerializer serializer, StreamingContext context)
			{
				// The fields after the version byte must stay in the same order as in Deserialize,
				// which reads against the same version 1.
				serializer.WriteVersion((byte) 1);
				serializer.Write(multicastAddress);
				serializer.Write(port);
				serializer.Write(latency);
				serializer.Write(studioID);
			}

			void IVSerializable.Deserialize(IDeserializer deserializer, StreamingContext context)
			{
				deserializer.ReadVersion((byte) 1);
				multicastAddress = deserializer.ReadString();
				port = deserializer.ReadInt32();
				latency = deserializer.ReadInt32();
				studioID = deserializer.ReadInt32();
			}
			
			object ICloneable.Clone()
			{
				// Copies field by field; all four fields are ints or a string, so the copy shares
				// nothing mutable with the source.
				TrackMenConfig result = new TrackMenConfig();
				result.MulticastAddress = this.MulticastAddress;
				result.Port = this.Port;
				result.Latency = this.Latency;
				result.StudioID = this.StudioID;
				return result;
			}
		}

		private CameraTrackingProtocol protocol;
		/// <summary>
		/// The type depends on protocol: a TrackMenConfig for TrackMen, otherwise possibly null.
		/// </summary>
		private object protocol_config;

		public override bool CanEdit
		{
			get
			{
				return true;
			}
		}

		public Tracking_EntryCamera(CameraTrackingProtocol protocol)
		{
			this.protocol = protocol;
			this.protocol_config = CreateDefaultProtocolConfig(this.protocol);
		}


		protected Tracking_EntryCamera(Tracking_EntryCamera entry, bool clone) : base(entry, clone)
		{
			this.protocol = entry.protocol;
			// A cloneable config is cloned, and anything else falls back to the protocol's
			// default, so the copy never shares a mutable config with the source.
			if (entry.protocol_config is ICloneable) 
			{
				this.protocol_config = ((ICloneable) entry.protocol_config).Clone();
			}
			else
			{
				this.protocol_config = CreateDefaultProtocolConfig(this.protocol);
			}
		}


		public override string GetDeviceName()
		{
			return protocol.ToString();
		}


		public override VTrackingReceiver CreateReceiver()
		{
			CameraTrackingProtocol prot = protocol;
			// The config is passed with as, so a config of any other type reaches the receiver as
			// null.
			if (prot == CameraTrackingProtocol.TrackMen) return new VTrackingReceiver_Camera_TrackMen(protocol_config as VTrackingReceiver_Camera_TrackMen.ITrackMenConfig);

			return base.CreateReceiver();
		}

		public override string ToString() 
		{
			// For a TrackMen config with StudioID 1 this gives "TrackMen Studio 1"; otherwise it
			// gives only the protocol name.
			if (protocol_config is TrackMenConfig)	return string.Format("{0} Studio {1}", protocol.ToString(), (protocol_config as TrackMenConfig).StudioID);
			return protocol.ToString();
		}

		public override void EditConfig(IWin32Window owner)
		{
			CameraTrackingProtocol prot = protocol;

			if (prot == CameraTrackingProtocol.TrackMen)
			{
				
				TrackMenConfigForm form = new TrackMenConfigForm();

				// GetProperProtocolConfig ensures the config type matches the protocol, and the
				// clone lets a cancelled dialog discard its edits.
				object cfg = ((ICloneable) GetProperProtocolConfig(protocol, protocol_config)).Clone();
				if (form.ShowDialog(owner, cfg) == DialogResult.OK)
				{
					protocol_config = cfg;
				}

				form.Dispose();
			}
		}



		internal static object CreateDefaultProtocolConfig(CameraTrackingProtocol protocol)
		{
			CameraTrackingProtocol prot = protocol;
			if (prot == CameraTrackingProtocol.TrackMen) return new TrackMenConfig();

			return null;
		}

		/// <summary>
		/// Returns currentConfig when its type equals the default's type, otherwise a fresh
		/// default, and null when the protocol has no config type. For example, TrackMen with a
		/// null currentConfig yields a new TrackMenConfig.
		/// </summary>
		internal static object GetProperProtocolConfig(CameraTrackingProtocol protocol, object currentConfig)
		{
			object tmp = CreateDefaultProtocolConfig(protocol);
			if (tmp == null) return null;
			if ((currentConfig != null) && (currentConfig.GetType() == tmp.GetType())) return currentConfig;
			return tmp;
		}

		protected override void Serialize (ISerializer serializer, StreamingContext context)
		{
			serializer.WriteVersion((byte) 1);
			// The enum is stored as an int and cast back in Deserialize.
			serializer.Write((int) protocol);
			serializer.Write(protocol_config);

			base.Serialize (serializer, context);
		}

		protected override void Deserialize (IDeserializer deserializer, StreamingContext context)
		{
			deserializer.ReadVersion((byte) 1);
			protocol = (CameraTrackingProtocol) deserializer.ReadInt32();

			// ReadObject restores whatever object was written, which is null for protocols without
			// a config.
			protocol_config = deserializer.ReadObject();

			base.Deserialize (deserializer, context);
		}
	}
}
