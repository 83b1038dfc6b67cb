/*
 * Video input entry bound to a local device through its display name rather than its position,
 * matched against a device list enumerated once when the type is initialized. The display name
 * also serves as the config key. Callers walk the device list with TestHardware, raising the index
 * until it returns false. GetDeviceID always throws because the entry has no numeric ID.
 */
using System;
using System.Runtime.Serialization;
using Zalrafen.Kernel.IO;

namespace IxsaZa
{
	public class VideoIn_EntryLocalHardware : VideoIn_Entry
	{
		private static Zalrafen.Video.VideoInputDevice[] devs = Zalrafen.Video.VideoInputDevice.EnumInputDevices(Zalrafen.Video.DeviceInputCategory.VideoInputDevice);

		private string name;
		/// <summary>
		/// name is the device's friendly name and is used for display; displayName is the matching
		/// and config key.
		/// </summary>
		private string displayName;

		public override bool CanEdit
		{
			get
			{
				return true;
			}
		}

		public string Name
		{
			get { return name; }
		}
		
		public string DisplayName
		{
			get { return displayName; }
		}
		
		public VideoIn_EntryLocalHardware(string name, string displayName)
		{
			this.name = name;
			this.displayName = displayName;
		}

		protected VideoIn_EntryLocalHardware(VideoIn_EntryLocalHardware entry, bool clone) : base(entry, clone)
		{
			name = entry.name;
			displayName = entry.displayName;
		}

		protected override void Serialize (ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Serialize (serializer, context);
			// The version and both strings follow the base data, the same order Deserialize reads.
			serializer.WriteVersion((byte) 1);
			serializer.Write(name);
			serializer.Write(displayName);
		}

		protected override void Deserialize (IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Deserialize (deserializer, context);
			deserializer.ReadVersion((byte) 1);
			name = deserializer.ReadString();
			displayName = deserializer.ReadString();
		}

		public override int GetDeviceID()
		{
			throw new InvalidOperationException("Local Hardware");
		}

		public Zalrafen.Video.BaseFilter CreateFilter()
		{
			Zalrafen.Video.VideoInputDevice device = GetVideoInputDevice();
			// Null when no enumerated device has this display name.
			if (device == null)
				return null;
			else
				return device.CreateFilter();
		}
		
		public static bool TestHardware(int index, out string name, out string displayName)
		{
			int numDevices = devs.Length;
			// An out-of-range index returns false with both outputs null, which ends the caller's
			// loop.
			if (index < 0 || index >= numDevices)
			{
				name = null;
				displayName = null;
				return false;
			}
			else
			{
				name = devs[index].FriendlyName;
				displayName = devs[index].DisplayName;
				return true;
			}
		}


		public override string ToString(HardwareSet hwSet) 
		{
			// Looks up the config stored under this entry's display name in the owning
			// VideoIn_Set; without a VideoConfig the entry shows "[unconfigured]".
			VideoConfig cfg = (hwSet as VideoIn_Set).GetConfig(this) as VideoConfig;
			
			return string.Format("{0} [{1}]", name, cfg == null ? "unconfigured" : cfg.ToString());
		}

		public override string ToString() 
		{
			return name;
		}

		public override object ConfigKey
		{ 
			get 
			{ 
				return displayName;
			}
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
			// Linear search in which the first device with an equal display name wins.
			for (int i=0; i < devs.Length; i++)
			{
				if (devs[i].DisplayName == displayName)
				{
					return devs[i];
				}
			}
			
			return null;
		}
		
	}
}
