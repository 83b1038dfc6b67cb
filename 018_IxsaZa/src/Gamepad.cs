/*
 * Lets a hardware profile pick a DirectInput game controller, or switch the slot off. A controller
 * is chosen by its position either among all installed game controllers or among only the attached
 * ones. Gamepad_Set builds the selection menu and returns the chosen entry's DeviceInstance. Each
 * enumerating entry resolves its stored index against a fresh DirectInput device list on every
 * lookup, so the same saved index can name a different device once controllers are added or
 * removed. Both enumerating types persist a single int behind format version 1.
 */
using System;
using System.Collections;
using System.Runtime.Serialization;
using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using Microsoft.DirectX.DirectInput;

namespace IxsaZa
{
	#region Gamepad_Set

	public class Gamepad_Set : HardwareSet
	{
		public override string Name 
		{
			get
			{
				return "Gamepad";
			}
		}

		public Gamepad_Set() : base() {}
		protected Gamepad_Set(Gamepad_Set gamepad, bool clone) : base(gamepad, clone) {}
		
		/// <summary>
		/// Accepts strict subclasses of Gamepad_Entry only, so the abstract base type itself is
		/// rejected.
		/// </summary>
		protected override bool CheckType(Type hwSetType)
		{
			return hwSetType.IsSubclassOf(typeof(Gamepad_Entry));
		}

		/// <summary>
		/// Casts the slot's entry to Gamepad_Entry and asks it for its device; a slot holding
		/// Gamepad_EntryOff makes this throw InvalidOperationException instead of returning a
		/// value.
		/// </summary>
		public DeviceInstance GetDeviceInstance(int index)
		{
			Gamepad_Entry entry = (Gamepad_Entry)this[index];
			return entry.GetDeviceInstance();
		}

		
		/// <summary>
		/// New slots start switched off, whatever the index.
		/// </summary>
		public override HardwareEntry CreateDefaultEntry(int forIndex)
		{
			return new Gamepad_EntryOff();
		}

		public override void CreateMenu(object parent, CreateSubMenuHandler createSubMenuHandler)
		{
			if(createSubMenuHandler == null)
				return;
			
			object item;
			// Both submenus offer indices 0 through 4. Each label is computed now by querying
			// DirectInput, so it reflects the devices present when the menu is built.
			const int numDevices = 5, numTotalDevices = 5;

			// The group item gets null data, while each leaf carries the entry type and the index
			// it should select.
			item = createSubMenuHandler(parent, "All", null);
			for (int i = 0; i < numTotalDevices; i++)
				createSubMenuHandler(item, Gamepad_EntryEnumerateAll.ToString(i), new HardwareSetCtrData(typeof(Gamepad_EntryEnumerateAll), i));

			item = createSubMenuHandler(parent, "Connected", null);
			for (int i = 0; i < numDevices; i++)
				createSubMenuHandler(item, Gamepad_EntryEnumerateConnected.ToString(i), new HardwareSetCtrData(typeof(Gamepad_EntryEnumerateConnected), i));
			
			// Off carries no index, matching Gamepad_EntryOff's parameterless constructor.
			createSubMenuHandler(parent, "Off", new HardwareSetCtrData(typeof(Gamepad_EntryOff), null));
		}
	}
	#endregion

	// ##################################################################################################

	#region	Gamepad_Entry  

	public abstract class Gamepad_Entry : HardwareEntry, IProfile_Gamepad
	{
		/// <summary>
		/// The enumerating implementations return an empty DeviceInstance for a stored index with
		/// no device; only the Off entry throws.
		/// </summary>
		public abstract DeviceInstance GetDeviceInstance();
		public abstract Guid GetDeviceGuid();

		public Gamepad_Entry() : base() {}
		protected Gamepad_Entry(Gamepad_Entry entry, bool clone) : base(entry, clone) {}
	}

	#endregion

	#region Gamepad_EntryOff

	public class Gamepad_EntryOff : Gamepad_Entry
	{
		public Gamepad_EntryOff() : base() {}
		protected Gamepad_EntryOff(Gamepad_EntryOff entry, bool clone) : base(entry, clone) {}

		public override DeviceInstance GetDeviceInstance()
		{
			throw new InvalidOperationException("Off");
		}

		public override Guid GetDeviceGuid()
		{
			return Guid.Empty;
		}

		public override string ToString()
		{
			return "Off";
		}
	}
	#endregion
		
	#region Gamepad_EntryEnumerateAll

	public class Gamepad_EntryEnumerateAll : Gamepad_Entry
	{
		private int deviceIndex;
		/// <summary>
		/// Negative values are clamped to 0 here and in the constructor, but Deserialize stores
		/// whatever int it reads.
		/// </summary>
		public int DeviceIndex { get { return deviceIndex; } set { if(value < 0) value = 0; deviceIndex = value; } }

		public Gamepad_EntryEnumerateAll(int deviceIndex) : base() 
		{
			if(deviceIndex < 0) deviceIndex = 0;
			this.deviceIndex = deviceIndex;
		}
		protected Gamepad_EntryEnumerateAll(Gamepad_EntryEnumerateAll entry, bool clone) : base(entry, clone) 
		{
			this.deviceIndex = entry.deviceIndex;
		}

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			// The version is written after the base data and before the index, and Deserialize
			// reads in the same order; a layout change needs a new version on both sides.
			serializer.WriteVersion(1);
			serializer.Write(this.deviceIndex);
		}
		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);
			this.deviceIndex = deserializer.ReadInt32();
		}
		
		public override DeviceInstance GetDeviceInstance()
		{
			return GetDeviceInstanceInternal(deviceIndex);
		}

		public override Guid GetDeviceGuid()
		{
			// For an index past the device count this is the InstanceGuid of an empty
			// DeviceInstance rather than an exception.
			return GetDeviceInstance().InstanceGuid;
		}
		protected static DeviceInstance GetDeviceInstanceInternal(int index)
		{
			const EnumDevicesFlags devicesType = EnumDevicesFlags.AllDevices;
			// The list is fetched on every call, so the result follows devices as they are
			// installed or removed.
			DeviceList devices = Manager.GetDevices(DeviceClass.GameControl, devicesType);
			if(index < 0 || index >= devices.Count)
				return new DeviceInstance();
			
            // Steps the enumerator index + 1 times. For index 2 the loop calls MoveNext with index
            // 2, 1 and 0 and stops at -1, leaving Current on the third device. The bounds check
            // above keeps every MoveNext within the list.
            IEnumerator ie = devices.GetEnumerator();
			do
			{
                ie.MoveNext();
			} 
			while((index = index - 1) >= 0);
			
			return (DeviceInstance)ie.Current;
		}

		public override string ToString()
		{
			return ToString(deviceIndex);
		}

		public static string ToString(int deviceIndex)
		{
			DeviceInstance devInst = GetDeviceInstanceInternal(deviceIndex);
			// A device counts as absent when its InstanceGuid is Guid.Empty, which is how the
			// default instance from an out-of-range lookup is recognised.
			string name = devInst.InstanceGuid != Guid.Empty ? devInst.InstanceName : "None";
			
			// The stored index is zero-based, so 1 is added before VProfile.EnumerationString
			// turns it into an ordinal.
			return String.Format("{0} Connected Device ({1})", VProfile.EnumerationString(deviceIndex + 1), name);
		}
	}
	#endregion

	#region Gamepad_EntryEnumerateConnected

	public class Gamepad_EntryEnumerateConnected : Gamepad_Entry
	{
		private int deviceIndex;
		public int DeviceIndex { get { return deviceIndex; } set { if(value < 0) value = 0; deviceIndex = value; } }

		public Gamepad_EntryEnumerateConnected(int deviceIndex) : base() 
		{
			if(deviceIndex < 0) deviceIndex = 0;
			this.deviceIndex = deviceIndex;
		}
		protected Gamepad_EntryEnumerateConnected(Gamepad_EntryEnumerateConnected entry, bool clone) : base(entry, clone) 
		{
			this.deviceIndex = entry.deviceIndex;
		}

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(1);
			serializer.Write(this.deviceIndex);
		}
		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);
			this.deviceIndex = deserializer.ReadInt32();
		}
		
		public override DeviceInstance GetDeviceInstance()
		{
			return GetDeviceInstanceInternal(deviceIndex);
		}

		public override Guid GetDeviceGuid()
		{
			return GetDeviceInstance().InstanceGuid;
		}
		protected static DeviceInstance GetDeviceInstanceInternal(int index)
		{
			// AttachedOnly limits the list to currently connected devices, so index 0 here can
			// name a different controller than index 0 of Gamepad_EntryEnumerateAll.
			const EnumDevicesFlags devicesType = EnumDevicesFlags.AttachedOnly;
			DeviceList devices = Manager.GetDevices(DeviceClass.GameControl, devicesType);
			if(index < 0 || index >= devices.Count)
				return new DeviceInstance();
			
            IEnumerator ie = devices.GetEnumerator();
			do
			{
                ie.MoveNext();
			} 
			while((index = index - 1) >= 0);

			return (DeviceInstance)ie.Current;
		}

		public override string ToString()
		{
			return ToString(deviceIndex);
		}

		public static string ToString(int deviceIndex)
		{
			DeviceInstance devInst = GetDeviceInstanceInternal(deviceIndex);
			string name = devInst.InstanceGuid != Guid.Empty ? devInst.InstanceName : "None";
			
			return String.Format("{0} Device ({1})", VProfile.EnumerationString(deviceIndex + 1), name);
		}
	}
	#endregion

}
