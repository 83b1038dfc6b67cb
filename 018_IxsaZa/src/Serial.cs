/*
 * Lets a hardware profile pick a serial port by its position in the sorted list of ports Windows
 * registers under HARDWARE\DEVICEMAP\SERIALCOMM, or switch the slot off. Serial_Set builds a menu
 * of eight positions, and Serial_EntryEnumerateAll turns its stored position into a port name.
 * That name is null for the off entry or for a position with no port. The registry list is read
 * once per process and kept in a static field shared by all entries.
 */
using System;
using System.Runtime.Serialization;
using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;

namespace IxsaZa
{
	#region Serial_Set

	public class Serial_Set : HardwareSet
	{
		public override string Name 
		{
			get
			{
				return "Serial";
			}
		}

		public Serial_Set() : base() {}
		protected Serial_Set(Serial_Set serial, bool clone) : base(serial, clone) {}

		protected override bool CheckType(Type hwSetType)
		{
			return hwSetType.IsSubclassOf(typeof(Serial_Entry));
		}

		public override HardwareEntry CreateDefaultEntry(int forIndex)
		{
			return new Serial_EntryOff();
		}

		public override void CreateMenu(object parent, CreateSubMenuHandler createSubMenuHandler)
		{
			if(createSubMenuHandler == null)
				return;
			
			object item;

			item = createSubMenuHandler(parent, "All", null);
			// Positions 0 to 7 are offered; each label reads the cached port list, so building the
			// menu also loads it.
			for (int i = 0; i < 8; i++)
				createSubMenuHandler(item, Serial_EntryEnumerateAll.ToString(i), new HardwareSetCtrData(typeof(Serial_EntryEnumerateAll), i));

			createSubMenuHandler(parent, "Off", new HardwareSetCtrData(typeof(Serial_EntryOff), null));
		}
	}
	#endregion

	// ##################################################################################################

	#region	Serial_Entry  

	public abstract class Serial_Entry : HardwareEntry, IProfile_Serial
	{
		public abstract string GetDeviceName();
	
		public Serial_Entry() : base() {}
		protected Serial_Entry(Serial_Entry entry, bool clone) : base(entry, clone) {}
	}

	#endregion

	#region Serial_EntryOff

	public class Serial_EntryOff : Serial_Entry
	{
		public Serial_EntryOff() : base() {}
		protected Serial_EntryOff(Serial_EntryOff entry, bool clone) : base(entry, clone) {}

		/// <summary>
		/// A null name, not an exception, is what marks the off state for callers.
		/// </summary>
		public override string GetDeviceName()
		{
			return null;
		}

		public override string ToString()
		{
			return "Off";
		}
	}
	#endregion
		
	#region Serial_EntryEnumerateAll

	public class Serial_EntryEnumerateAll : Serial_Entry
	{
		private int deviceIndex;
		/// <summary>
		/// Filled on the first lookup and never refreshed, so ports added afterwards are not seen
		/// while the process keeps running.
		/// </summary>
		private static string[] devices = null;
		
		public int DeviceIndex { get { return deviceIndex; } set { if(value < 0) value = 0; deviceIndex = value; } }

		public Serial_EntryEnumerateAll(int deviceIndex) : base() 
		{
			if(deviceIndex < 0) deviceIndex = 0;
			this.deviceIndex = deviceIndex;
		}
		protected Serial_EntryEnumerateAll(Serial_EntryEnumerateAll entry, bool clone) : base(entry, clone) 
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
		
		public override string GetDeviceName()
		{
			return GetDeviceNameInternal(deviceIndex);
		}
		protected static string GetDeviceNameInternal(int index)
		{
			if(devices == null)
				devices = GetSystemDevices();
			// Positions below 0 or at or beyond the port count return null.
			if(index < 0 || index >= devices.Length)
				return null;

			return devices[index];
		}

		public static string[] GetSystemDevices()
		{
			Microsoft.Win32.RegistryKey local = null, serialcomm = null;
			string[] system = null;
			(new System.Security.Permissions.RegistryPermission(System.Security.Permissions.RegistryPermissionAccess.Read, @"HKEY_LOCAL_MACHINE\HARDWARE\DEVICEMAP\SERIALCOMM")).Assert();
			try 
			{
				local = Microsoft.Win32.Registry.LocalMachine;
				serialcomm = local.OpenSubKey(@"HARDWARE\DEVICEMAP\SERIALCOMM", false);
				
				if (serialcomm != null)
				{
					string[] ran = serialcomm.GetValueNames();
					// Sorting is by value name, not by port name, so the order follows the value
					// names in the key.
					Array.Sort(ran);
					system = new string[ran.Length];
					for (int i = 0; i < ran.Length; i++)
						system[i] = (string)serialcomm.GetValue(ran[i]);
				}
			} 
			finally 
			{
				if(local != null) local.Close();
				if(serialcomm != null) serialcomm.Close();
				System.Security.CodeAccessPermission.RevertAssert();             
			}

			// A missing key yields an empty array, so the cache is still set and later lookups
			// return null without reading the registry again.
			if(system == null)
				system = new string[0];
			return system;
		}

		public override string ToString()
		{
			return ToString(deviceIndex);
		}

		public static string ToString(int deviceIndex)
		{
			string name = GetDeviceNameInternal(deviceIndex);
			// The label is just the port name, or None when the position has no port.
			if(name == null)
				name = "None";
			
			return name;
		}
	}
	#endregion
}
