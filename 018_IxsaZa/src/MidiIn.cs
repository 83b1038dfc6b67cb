/*
 * Lets a hardware profile select a winmm MIDI input device by its system device number, or switch
 * the slot off. MidiIn_Set builds the menu and answers GetDeviceID for a slot by delegating to its
 * entry. MidiIn_EntryDirectMapping stores a one-based number and converts it to the zero-based
 * winmm ID only when asked. Device names for labels are queried from winmm through P/Invoke.
 */
using System;
using System.Runtime.Serialization;
using System.Runtime.InteropServices;
using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;

namespace IxsaZa
{
	#region MidiIn_Set

	public class MidiIn_Set : HardwareSet, IMidiIn_Set
	{
		public override string Name 
		{
			get
			{
				return "MIDI Input";
			}
		}

		public MidiIn_Set() : base() {}
		protected MidiIn_Set(MidiIn_Set midi, bool clone) : base(midi, clone) {}

		protected override bool CheckType(Type hwSetType)
		{
			return hwSetType.IsSubclassOf(typeof(MidiIn_Entry));
		}

		/// <summary>
		/// Throws InvalidOperationException when the slot holds MidiIn_EntryOff; otherwise returns
		/// the zero-based winmm input ID.
		/// </summary>
		public int GetDeviceID(int index)
		{
			MidiIn_Entry entry = (MidiIn_Entry)this[index];
			return entry.GetDeviceID();
		}
		
		public override HardwareEntry CreateDefaultEntry(int forIndex)
		{
			return new MidiIn_EntryOff();
		}

		public override void CreateMenu(object parent, CreateSubMenuHandler createSubMenuHandler)
		{
			if(createSubMenuHandler == null)
				return;

			object item;

			item = createSubMenuHandler(parent, "By System Enumeration", null);
			// Menu items carry one-based numbers 1 to 5, matching the minimum of 1 that
			// MidiIn_EntryDirectMapping enforces.
			for (int i = 0; i < 5; i++)
				createSubMenuHandler(item, MidiIn_EntryDirectMapping.ToString(i + 1), new HardwareSetCtrData(typeof(MidiIn_EntryDirectMapping), i + 1));

			createSubMenuHandler(parent, "Off", new HardwareSetCtrData(typeof(MidiIn_EntryOff), null));
		}
	}
	#endregion

	// ##################################################################################################

	#region	MidiIn_Entry  

	public abstract class MidiIn_Entry : HardwareEntry
	{
		[DllImport("winmm.dll")]
		protected static extern int midiInGetNumDevs();
		
		[DllImport("winmm.dll")]
		protected static extern int midiInGetDevCapsW(int uDeviceID, out MidiInCaps lpMidiOutCaps, int cbMidiOutCaps);
		
		/// <summary>
		/// Sequential Unicode layout mirrors winmm's MIDIINCAPSW, with szPname as a fixed
		/// 32-character buffer. Field order and widths must not change, or the native call fills
		/// the wrong fields.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
		public struct MidiInCaps
		{
			short wMid;
			short wPid;
			byte versionMinor;
			byte versionMajor;
    		short versionUnused;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst=32)]
			string szPname;
			int dwSupport;

			public int ManufacturerID { get { return this.wMid; } }
			public int ProductID { get { return this.wPid; } }
			/// <summary>
			/// The four-byte driver version is read as low byte minor and next byte major; the
			/// upper two bytes are ignored.
			/// </summary>
			public Version DriverVersion { get { return new Version(this.versionMajor, this.versionMinor); } }
			public string Name { get { return this.szPname; } }
		}

		public abstract int GetDeviceID();

		public MidiIn_Entry() : base() {}
		protected MidiIn_Entry(MidiIn_Entry entry, bool clone) : base(entry, clone) {}
	}

	#endregion

	#region MidiIn_EntryOff

	public class MidiIn_EntryOff : MidiIn_Entry
	{
		public MidiIn_EntryOff() : base() {}
		protected MidiIn_EntryOff(MidiIn_EntryOff entry, bool clone) : base(entry, clone) {}

		public override int GetDeviceID()
		{
			throw new InvalidOperationException("Off");
		}

		public override string ToString()
		{
			return "Off";
		}
	}
	#endregion
		
	#region MidiIn_EntryDirectMapping

	public class MidiIn_EntryDirectMapping : MidiIn_Entry
	{
		private int deviceID;
		/// <summary>
		/// The stored number is one-based and never below 1 through this setter or the constructor;
		/// Deserialize does not clamp.
		/// </summary>
		public int DeviceID { get { return deviceID; } set { if(value < 1) value = 1; deviceID = value; } }

		public MidiIn_EntryDirectMapping(int deviceID) : base() 
		{
			if(deviceID < 1) deviceID = 1;
			this.deviceID = deviceID;
		}
		protected MidiIn_EntryDirectMapping(MidiIn_EntryDirectMapping entry, bool clone) : base(entry, clone) 
		{
			this.deviceID = entry.deviceID;
		}

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(1);
			serializer.Write(this.deviceID);
		}
		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);
			this.deviceID = deserializer.ReadInt32();
		}
		
		public override int GetDeviceID()
		{
			// Converts to winmm's zero-based numbering, so stored 1 gives device 0.
			return deviceID - 1;
		}

		public static string GetDeviceName(int deviceID)
		{
			// The device count is read on each call, so an ID beyond the installed devices shows
			// None instead of reaching winmm.
			int indevices = midiInGetNumDevs();
			if(deviceID < 0 || deviceID >= indevices)
				return "None";
			
			MidiInCaps caps;
			midiInGetDevCapsW(deviceID, out caps, Marshal.SizeOf(typeof(MidiInCaps)));
			return String.Format("{0}", caps.Name);
		}

		public override string ToString()
		{
			return ToString(deviceID);
		}

		public static string ToString(int deviceID)
		{
			// The ordinal uses the one-based stored number while the name lookup uses the
			// zero-based ID; stored 2, for example, reads the caps of device 1.
			string name = GetDeviceName(deviceID - 1);
			
			return String.Format("{0} Device ({1})", VProfile.EnumerationString(deviceID), name);
		}
	}
	#endregion
}
