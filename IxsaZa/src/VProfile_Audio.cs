/*
 * Lets a profile choose audio output and input devices and save that choice. AudioOut_Set and
 * AudioIn_Set each hold entries of three kinds: an Off entry, a direct mapping that stores a slot
 * number in the system device enumeration, and a local hardware entry that stores a device's name
 * and driver GUID. CreateMenu fills a caller-supplied menu through createSubMenuHandler. Each
 * choice carries a HardwareSetCtrData naming the entry type and its constructor arguments. The set
 * methods cast the stored entry and forward to its overridden getters, and the entry classes read
 * their device lists once, as static fields.
 */
using System;
using Zalrafen.Kernel.IO;
using System.Runtime.Serialization;
using Zalrafen.Kernel.Native;
using Zalrafen.Video;

namespace IxsaZa
{
	public class AudioOut_Set : HardwareSet, Zalrafen.Video.IProfile_AudioOutput
	{
		public override string Name
		{
			get { return "Audio Output"; }
		}

		public AudioOut_Set()
		{
		}

		protected AudioOut_Set(AudioOut_Set audio, bool clone)
			: base(audio, clone)
		{
		}

		/// <summary>
		/// IsSubclassOf is false for AudioOut_Entry itself, so only its derived entry types pass
		/// this check.
		/// </summary>
		protected override bool CheckType(Type hwSetType)
		{
			Type t = typeof(AudioOut_Entry);

			return (hwSetType.IsSubclassOf(t));
		}

		/// <summary>
		/// The entry is cast to AudioOut_Entry. A direct mapping in slot 0 gives -1, while Off and
		/// local hardware entries throw InvalidOperationException.
		/// </summary>
		public int GetDeviceID(int index)
		{
			AudioOut_Entry entry = (AudioOut_Entry)this[index];

			return entry.GetDeviceID();
		}

		public override HardwareEntry CreateDefaultEntry(int forIndex)
		{
			return (new AudioOut_EntryOff());
		}

		public override void CreateMenu(object parent, CreateSubMenuHandler createSubMenuHandler)
		{
			if (createSubMenuHandler == null) return;

			// The enumeration submenu gets the larger of device count plus one and nine items.
			// With 3 devices, items 0 to 8 appear and items 3 to 8 show "None"; with 12 devices
			// there are 13 items.
			object hm = createSubMenuHandler(parent, "By System Enumeration", null);

			int enumCnt = AudioOut_EntryDirectMapping.GetDeviceCount();

			for (int i = 0; i < Math.Max(enumCnt + 1, 9); i++)
			{
				createSubMenuHandler(hm, AudioOut_EntryDirectMapping.ToString(i),
					new HardwareSetCtrData(typeof(AudioOut_EntryDirectMapping), i));
			}

			hm = createSubMenuHandler(parent, "Local Hardware", null);

			int j = 0;
			string n, d;
			Guid g;

			// The loop ends at the first index TestHardware rejects. The name, display name and
			// GUID it returns become the local hardware entry's constructor arguments.
			while (AudioOut_EntryLocalHardware.TestHardware(j, out n, out d, out g))
			{
				createSubMenuHandler(hm, n,
					new HardwareSetCtrData(typeof(AudioOut_EntryLocalHardware), n, d, g));
				j++;
			}

			// Off is added as a leaf item with its own HardwareSetCtrData, and the returned handle
			// is not used.
			hm = createSubMenuHandler(parent, "Off",
                new HardwareSetCtrData(typeof(AudioOut_EntryOff), null));
		}

        /// <summary>
        /// An ordinal outside 0..Count-1 gives null here, and an Off entry also gives null, while
        /// GetAudioOutputDeviceDriver throws for the same out-of-range input.
        /// </summary>
        public AudioOutputDevice GetAudioOutputDevice(int ordinal)
        {
            if (ordinal < 0 || ordinal >= this.Count)
            {
                return null;
            }

            AudioOut_Entry entry = (AudioOut_Entry)this[ordinal];

            return entry.GetAudioOutputDevice();
        }


        /// <summary>
        /// An out-of-range ordinal throws a plain Exception, and an Off entry throws
        /// InvalidOperationException, so callers need a valid slot that is not Off.
        /// </summary>
        public Guid GetAudioOutputDeviceDriver(int ordinal)
        {
            if (ordinal < 0 || ordinal >= this.Count)
            {
                throw new Exception("no device");
            }

            AudioOut_Entry entry = (AudioOut_Entry)this[ordinal];

            return entry.GetAudioOutputDeviceDriver();
        }


	}

	public abstract class AudioOut_Entry : HardwareEntry
	{
		public abstract int GetDeviceID();

        public abstract AudioOutputDevice GetAudioOutputDevice();

        public abstract Guid GetAudioOutputDeviceDriver();

        public AudioOut_Entry()
			: base()
		{ }

		protected AudioOut_Entry(AudioOut_Entry entry, bool clone)
			: base(entry, clone)
		{ }
	}

	/// <summary>
	/// Every slot starts with this entry through CreateDefaultEntry. It reports a null device and
	/// throws for a device ID or a driver.
	/// </summary>
	public class AudioOut_EntryOff : AudioOut_Entry
	{
		public AudioOut_EntryOff()
			: base()
		{ }

		protected AudioOut_EntryOff(AudioOut_EntryOff entry, bool clone)
			: base(entry, clone)
		{ }

		public override int GetDeviceID()
		{
			throw new InvalidOperationException("Off");
		}

		public override string ToString()
		{
			return "Off";
		}

        public override AudioOutputDevice GetAudioOutputDevice()
        {
            return null;
        }

        public override Guid GetAudioOutputDeviceDriver()
        {
            throw new InvalidOperationException();
        }
		
	}

	/// <summary>
	/// Stores a position in the enumerated output list rather than a device identity, so a saved
	/// profile follows whatever device sits at that position on the current machine.
	/// </summary>
	public class AudioOut_EntryDirectMapping : AudioOut_Entry
	{
		/// <summary>
		/// Both lists are filled once, when the class is first used. Nothing here reads them again,
		/// so devices added or removed later are not seen.
		/// </summary>
		private static AudioOutputDevice[] devs = AudioOutputDevice.EnumOutputDevices();

        private static SlimDX.DirectSound.DeviceCollection devCol = SlimDX.DirectSound.DirectSound.GetDevices();

		private int deviceID;

		public int DeviceID
		{
			get { return deviceID; }
			set
			{
				// Negative values become 0, the system default slot, here and in the constructor.
				if (value < 0) value = 0;
				deviceID = value;
			}
		}

		public AudioOut_EntryDirectMapping(int deviceID)
            : base()
        {
			if (deviceID < 0) deviceID = 0;
			this.deviceID = deviceID;
		}

		protected AudioOut_EntryDirectMapping(AudioOut_EntryDirectMapping entry, bool clone)
			: base(entry, clone)
		{
			this.deviceID = entry.deviceID;
		}

		protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);

			// These fields follow the base data behind a version tag, and Deserialize reads them
			// back in the same order.
			serializer.WriteVersion(1);
			serializer.Write(deviceID);
		}

		protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);

			deserializer.ReadVersion(1);
			deviceID = deserializer.ReadInt32();
		}

		/// <summary>
		/// The slot is shifted down by one, so slot 0, the default, gives -1 and slot 3 gives 2.
		/// GetAudioOutputDevice and GetAudioOutputDeviceDriver use the unshifted slot instead.
		/// </summary>
		public override int GetDeviceID()
		{
			return (deviceID - 1);
		}

		public static int GetDeviceCount()
		{
			int c = devs.Length;
		
            return (c);
		}

		public static string GetDeviceName(int deviceID)
		{
			int count = devs.Length;

			// A slot with no enumerated device, such as 5 when there are three devices, is shown
			// as "None" rather than failing.
			if (deviceID < 0 || deviceID >= count)
			{
				return ("None");
			}

			return (string.Format("{0}", devs[deviceID].FriendlyName));
		}

		public override string ToString()
		{
			return AudioOut_EntryDirectMapping.ToString(deviceID);
		}

		public static string ToString(int deviceID)
		{
            // Slot 0 is labelled "Windows Default". Other slots take their label from
            // VProfile.EnumerationString with the slot number, followed by the device name, or
            // "None", in brackets.
            string s = "{0} Device ({1})";
			return (string.Format(s,
				(deviceID == 0 ? "Windows Default" : VProfile.EnumerationString(deviceID)),
				GetDeviceName(deviceID)));
		}

        /// <summary>
        /// Returns null for an index outside the device array.
        /// </summary>
        public override AudioOutputDevice GetAudioOutputDevice()
        {
            // The unshifted slot indexes devs, so slot 0 returns the first enumerated device.
            if (deviceID < 0 || deviceID >= devs.Length)
            {
                return null;
            }

            return devs[deviceID];
        }

        public override Guid GetAudioOutputDeviceDriver()
        {
            // The driver GUID is read from the DirectSound device collection at the same unshifted
            // slot.
            return devCol[deviceID].DriverGuid;
        }
    }

	/// <summary>
	/// Identifies an output device by its stored display name and driver GUID rather than by
	/// position, and IsLocalHardwareDependent marks it as tied to this machine.
	/// </summary>
	public class AudioOut_EntryLocalHardware : AudioOut_Entry
	{
		private static AudioOutputDevice[] devs = AudioOutputDevice.EnumOutputDevices();

        private static SlimDX.DirectSound.DeviceCollection devCol = SlimDX.DirectSound.DirectSound.GetDevices();

		private string name;

		private string displayName;

		private Guid driverID;

        public string Name { get { return name; } }

        public string DisplayName { get { return displayName; } }

		public Guid DriverID { get { return driverID; } }

		public AudioOut_EntryLocalHardware(string name, string displayName, Guid driverID)
			: base()
		{
			this.name = name;
            this.displayName = displayName;
			this.driverID = driverID;
		}

		protected AudioOut_EntryLocalHardware(AudioOut_EntryLocalHardware entry, bool clone)
			: base(entry, clone)
		{
			this.name = entry.name;
            this.displayName = entry.displayName;
			this.driverID = entry.driverID;
		}

		protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);

			serializer.WriteVersion(1);
			serializer.Write(name);
            serializer.Write(displayName);
			serializer.Write(driverID);
		}

		protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);

			deserializer.ReadVersion(1);
			name = deserializer.ReadString();
            displayName = deserializer.ReadString();

			driverID = deserializer.ReadGuid();
		}

		public override int GetDeviceID()
		{
			throw new InvalidOperationException("Local Hardware");
		}

        public static bool TestHardware(int index, out string name, out string displayName, out Guid driverID)
        {
            // Local index 0 maps to device 1 of both lists, skipping device 0. With four devices,
            // count is 3, so indices 0 to 2 succeed and 3 ends the menu loop; an empty list gives
            // -1, so no index succeeds.
            int count = devs.Length-1;
            if (index < 0 || index >= count)
            {
                name = null;
                displayName = null;
                driverID = Guid.Empty;
                return false;
            }

            name = devs[index + 1].FriendlyName;
            displayName = devs[index + 1].DisplayName;
            driverID = devCol[index + 1].DriverGuid;
            return true;
        }

		public override string ToString()
		{
			return (name);
		}

		public override bool IsLocalHardwareDependent
		{
			get { return (true); }
		}

        /// <summary>
        /// The device is looked up by display name on every call. The first match is returned, or
        /// null when no current device has that name.
        /// </summary>
        public override AudioOutputDevice GetAudioOutputDevice()
        {
            for (int i = 0; i < devs.Length; i++)
            {
                if (devs[i].DisplayName == displayName)
                {
                    return devs[i];
                }
            }

            return null;
        }

        public override Guid GetAudioOutputDeviceDriver()
        {
            return driverID;
        }

    }
	
}
namespace IxsaZa
{
	/// <summary>
	/// Mirrors AudioOut_Set for capture devices, exposing a slot's device ID and driver GUID
	/// instead of an output device object.
	/// </summary>
	public class AudioIn_Set : HardwareSet, Zalrafen.Video.IProfile_AudioInput
	{
		public override string Name
		{
			get { return "Audio Input"; }
		}

		public AudioIn_Set()
		{
		}

		protected AudioIn_Set(AudioIn_Set audio, bool clone)
			: base(audio, clone)
		{
		}

		protected override bool CheckType(Type hwSetType)
		{
			Type t = typeof(AudioIn_Entry);

			return (hwSetType.IsSubclassOf(t));
		}

		/// <summary>
		/// Both getters cast the stored entry to AudioIn_Entry. Off throws for either value, and
		/// local hardware throws for the ID but returns its stored GUID.
		/// </summary>
		public int GetDeviceID(int index)
		{
			AudioIn_Entry entry = (AudioIn_Entry)this[index];

			return entry.GetDeviceID();
		}

        public Guid GetDriverGuid(int index)
        {
            AudioIn_Entry entry = (AudioIn_Entry)this[index];

            return entry.GetDriverGuid();
        }

		public override HardwareEntry CreateDefaultEntry(int forIndex)
		{
			return (new AudioIn_EntryOff());
		}

		public override void CreateMenu(object parent, CreateSubMenuHandler createSubMenuHandler)
		{
			if (createSubMenuHandler == null) return;

			object hm = createSubMenuHandler(parent, "By System Enumerated", null);

			// The capture device count follows the same rule of at least nine items, but here slot
			// 0 is the first capture device, not a default.
			int enumCnt = AudioIn_EntryDirectMapping.GetDeviceCount();

			for (int i = 0; i < Math.Max(enumCnt + 1, 9); i++)
			{
				createSubMenuHandler(hm, AudioIn_EntryDirectMapping.ToString(i),
					new HardwareSetCtrData(typeof(AudioIn_EntryDirectMapping), i));
			}

			hm = createSubMenuHandler(parent, "Local Hardware", null);

			int j = 0;
            string n;
            Guid g;

			while (AudioIn_EntryLocalHardware.TestHardware(j, out n, out g))
			{
				createSubMenuHandler(hm, n,
					new HardwareSetCtrData(typeof(AudioIn_EntryLocalHardware), n, g));
				j++;
			}

			hm = createSubMenuHandler(parent, "Off",
				new HardwareSetCtrData(typeof(AudioIn_EntryOff), null));
		}

	}

	public abstract class AudioIn_Entry : HardwareEntry
	{
		public abstract int GetDeviceID();

        public abstract Guid GetDriverGuid();

		public AudioIn_Entry()
			: base()
		{ }

		protected AudioIn_Entry(AudioIn_Entry entry, bool clone)
			: base(entry, clone)
		{ }
	}

	public class AudioIn_EntryOff : AudioIn_Entry
	{
		public AudioIn_EntryOff()
			: base()
		{ }

		protected AudioIn_EntryOff(AudioIn_EntryOff entry, bool clone)
			: base(entry, clone)
		{ }

		public override int GetDeviceID()
		{
			throw new InvalidOperationException("Off");
		}

        public override System.Guid GetDriverGuid()
        {
            throw new InvalidOperationException("Off");
        }

        public override string ToString()
        {
            return "Off";
        }
		
	}

	public class AudioIn_EntryDirectMapping : AudioIn_Entry
	{
        /// <summary>
        /// Capture devices are listed once, when the class is first used, and slots index this
        /// collection directly.
        /// </summary>
        private static SlimDX.DirectSound.DeviceCollection dxDevs = SlimDX.DirectSound.DirectSoundCapture.GetDevices();

		private int deviceID;

		public int DeviceID
		{
			get { return deviceID; }
			set
			{
				if (value < 0) value = 0;
				deviceID = value;
			}
		}

		public AudioIn_EntryDirectMapping(int deviceID)
			: base()
		{
			if (deviceID < 0) deviceID = 0;
			this.deviceID = deviceID;
		}

		protected AudioIn_EntryDirectMapping(AudioIn_EntryDirectMapping entry, bool clone)
			: base(entry, clone)
		{
			this.deviceID = entry.deviceID;
		}

		protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);

			serializer.WriteVersion(1);
			serializer.Write(deviceID);
		}

		protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);

			deserializer.ReadVersion(1);
			deviceID = deserializer.ReadInt32();
		}

		/// <summary>
		/// Unlike the output mapping, the slot is returned unshifted, so slot 0 gives 0.
		/// </summary>
		public override int GetDeviceID()
		{
			return (deviceID);
		}

        public override System.Guid GetDriverGuid()
        {
            return dxDevs[deviceID].DriverGuid;
        }

        public static int GetDeviceCount()
        {
            int c = dxDevs.Count;

            return c;
        }

        public static string GetDeviceName(int deviceID)
        {
            int count = dxDevs.Count;

            if (deviceID < 0 || deviceID >= count)
            {
                return ("None");
            }

            return (string.Format("{0}", dxDevs[deviceID].Description));
        }

        

		public override string ToString()
		{
			return AudioIn_EntryDirectMapping.ToString(deviceID);
		}

		public static string ToString(int deviceID)
		{
			// The label number is the slot plus one, so slot 0 is shown with EnumerationString(1)
			// and the first device's description.
			return (string.Format("{0} Device ({1})",
				VProfile.EnumerationString(deviceID + 1),
				GetDeviceName(deviceID)));
		}
	}

	public class AudioIn_EntryLocalHardware : AudioIn_Entry
	{
		private string name;

		private Guid driverID;

		public string Name { get { return name; } }

		public Guid DriverID { get { return driverID; } }

		public AudioIn_EntryLocalHardware(string name, Guid driverID)
			: base()
		{
			this.name = name;
			this.driverID = driverID;
		}

		protected AudioIn_EntryLocalHardware(AudioIn_EntryLocalHardware entry, bool clone)
			: base(entry, clone)
		{
			this.name = entry.name;
			this.driverID = entry.driverID;
		}

		protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);

			// Version 2 no longer writes the string that version 1 stored between the name and the
			// driver GUID.
			serializer.WriteVersion(2);
			serializer.Write(name);
			serializer.Write(driverID);
		}

		protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);

			short v = deserializer.ReadVersion(2);
			name = deserializer.ReadString();
			
            // Version 1 data still holds that middle string, so it is read and thrown away to keep
            // the GUID read aligned.
            if (v < 2)
            {
                deserializer.ReadString();
            }

            driverID = deserializer.ReadGuid();
		}

        public override int GetDeviceID()
        {
            throw new InvalidOperationException("Local Hardware");
        }

        public override System.Guid GetDriverGuid()
        {
            return driverID;
        }

        /// <summary>
        /// Unlike the output variant, index 0 here is the first capture device, and nothing is
        /// skipped.
        /// </summary>
        public static bool TestHardware(int index, out string name, out Guid driverID)
        {
            int count = devCol.Count;
            if (index < 0 || index >= count)
            {
                name = null;
                driverID = Guid.Empty;
                return (false);
            }

            name = devCol[index].Description;
            driverID = devCol[index].DriverGuid;
            return (true);
        }

        public override string ToString()
		{
			return (name);
		}

		public override bool IsLocalHardwareDependent
		{
			get { return (true); }
		}

        /// <summary>
        /// This field is declared last but is used by the static TestHardware. Static initializers
        /// run before the class is first used, so its position does not matter.
        /// </summary>
        private static SlimDX.DirectSound.DeviceCollection devCol = SlimDX.DirectSound.DirectSoundCapture.GetDevices();
	}
	
}
