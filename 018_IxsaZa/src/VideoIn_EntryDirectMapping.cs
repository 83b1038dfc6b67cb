/*
 * Video input entry that picks a device by its position in a device list enumerated once, when the
 * type is initialized. The stored deviceID is clamped to zero or more, serialized after the base
 * data, and used both as the config key and as the index into that list.
 */
using System.Runtime.Serialization;
using Zalrafen.Kernel.IO;

namespace IxsaZa
{
	public class VideoIn_EntryDirectMapping : VideoIn_Entry
	{
		/// <summary>
		/// Shared by all instances and filled once, so devices attached later are not listed.
		/// </summary>
		private static Zalrafen.Video.VideoInputDevice[] devs = Zalrafen.Video.VideoInputDevice.EnumInputDevices(Zalrafen.Video.DeviceInputCategory.VideoInputDevice);
			
		private int deviceID = 0;

		public int DeviceID
		{
			get { return deviceID; }
			set 
			{ 
				// Negative values are clamped, so -3 becomes 0.
				if (value < 0)
				{
					value = 0;
				}
				deviceID = value; 
			}
		}

		public VideoIn_EntryDirectMapping(int deviceID) : base()
		{
			if (deviceID < 0)
			{
				deviceID = 0;
			}
			this.deviceID = deviceID;
		}

		protected VideoIn_EntryDirectMapping(VideoIn_EntryDirectMapping entry, bool clone) : base(entry, clone)
		{
			deviceID = entry.deviceID;
		}

		protected override void Serialize (ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Serialize (serializer, context);
			serializer.WriteVersion((byte) 1);
			serializer.Write(deviceID);
		}

		protected override void Deserialize (IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Deserialize (deserializer, context);
			deserializer.ReadVersion((byte) 1);
			deviceID = deserializer.ReadInt32();
		}

		public override int GetDeviceID()
		{
			return deviceID - 1; //as the Device 0 is reserved, we subtract 1 
		}

		public static string GetDeviceName(int deviceID)
		{
			int numDevices = devs.Length;
			// Any out-of-range ID, including every ID when no devices exist, yields "None".
			if (deviceID < 0 || deviceID >= numDevices)
			{
				return "None";
			}
			
			return string.Format("{0}", devs[deviceID].FriendlyName);
		}

		public override string ToString() 
		{
			return ToString(deviceID);
		}		
		public static string ToString(int deviceID) 
		{
			// The label is built from deviceID + 1, while the name lookup uses deviceID itself.
			return string.Format("{0} Device ({1})", VProfile.EnumerationString(deviceID + 1), GetDeviceName(deviceID));
		}

		public override object ConfigKey
		{ 
			get 
			{ 
				return deviceID;
			}
		}
		
		public override Zalrafen.Video.VideoInputDevice GetVideoInputDevice()
		{
			// deviceID is never negative, so only the upper bound is checked.
			if (devs == null || deviceID >= devs.Length)
			{
				return null;
			}
			
			return devs[deviceID];
		}
		
		
	}
}
