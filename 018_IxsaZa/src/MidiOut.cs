/*
 * Lets a hardware profile choose a winmm MIDI output device, or switch the slot off. A device is
 * chosen either by system device number, where 0 means the Windows default, or as the n-th device
 * of a MIDI_Type category found by scanning device capabilities. MidiOut_Set builds both menus and
 * forwards GetDeviceID to the selected entry, and the Off entry throws there. Names and
 * technologies come from midiOutGetDevCapsW through the MidiOutCaps layout. Device counts are
 * re-read from winmm on each lookup.
 */
using System;
using System.Runtime.Serialization;
using System.Runtime.InteropServices;
using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;

namespace IxsaZa
{
	#region MidiOut_Set

	public class MidiOut_Set : HardwareSet, IMidiOut_Set
	{
		public override string Name 
		{
			get
			{
				return "MIDI Output";
			}
		}

		public MidiOut_Set() : base() {}
		protected MidiOut_Set(MidiOut_Set midi, bool clone) : base(midi, clone) {}

		protected override bool CheckType(Type hwSetType)
		{
			return hwSetType.IsSubclassOf(typeof(MidiOut_Entry));
		}

		public int GetDeviceID(int index)
		{
			MidiOut_Entry entry = (MidiOut_Entry)this[index];
			return entry.GetDeviceID();
		}
		
		public override HardwareEntry CreateDefaultEntry(int forIndex)
		{
			return new MidiOut_EntryOff();
		}

		public override void CreateMenu(object parent, CreateSubMenuHandler createSubMenuHandler)
		{
			if(createSubMenuHandler == null)
				return;

			object item, subItem;

			item = createSubMenuHandler(parent, "By System Enumeration", null);
			// Items carry numbers 0 to 4; 0 becomes the Windows default entry and n maps to winmm
			// device n - 1.
			for (int i = 0; i < 5; i++)
				createSubMenuHandler(item, MidiOut_EntryDirectMapping.ToString(i), new HardwareSetCtrData(typeof(MidiOut_EntryDirectMapping), i));

			item = createSubMenuHandler(parent, "By System Enumerated Types", null);
			// One submenu per MIDI_Type value, each offering the first four matching devices with
			// one-based indices, since MidiOut_EntryTypeIndex rejects an index below 1.
			foreach(MIDI_Type type in Enum.GetValues(typeof(MIDI_Type)))
			{
				subItem = createSubMenuHandler(item, type.ToString(), null);
				for (int i = 0; i < 4; i++)
					createSubMenuHandler(subItem, MidiOut_EntryTypeIndex.ToString(i + 1, type), new HardwareSetCtrData(typeof(MidiOut_EntryTypeIndex), i + 1, type));
			}
			createSubMenuHandler(parent, "Off", new HardwareSetCtrData(typeof(MidiOut_EntryOff), null));
		}
	}
	#endregion

	// ##################################################################################################

	#region	MidiOut_Entry  

	public abstract class MidiOut_Entry : HardwareEntry
	{
		[DllImport("winmm.dll")]
		protected static extern int midiOutGetNumDevs();

		[DllImport("winmm.dll")]
		protected static extern int midiOutGetDevCapsW(int uDeviceID, out MidiOutCaps lpMidiOutCaps, int cbMidiOutCaps);

		/// <summary>
		/// Bit flags for the dwSupport field of the native caps structure; several can be set at
		/// once.
		/// </summary>
		[Flags]
		protected enum MidiSupport : int
		{
			None = 0,
			Volume = 0x0001, // supports volume control
			LRVolume = 0x0002, // separate left-right volume control
			Cache = 0x0004, // MIDIPATCHES should be cached on the driver
			Stream = 0x0008, // driver supports midiStreamOut directly
		}
		
		/// <summary>
		/// Declared as short so it fills exactly the two-byte wTechnology slot in MidiOutCaps.
		/// </summary>
		protected enum MidiTechnology : short
		{
			MIDIPort = 1, // Microsoft - MIDI-Out
			Synth = 2, // Microsoft - Synthesizer
			SqSynth = 3,  // Microsoft - Square wave sync
			FMSynth = 4,  // Microsoft - FM Synthesizer
			Mapper = 5,  // Microsoft - MIDI-Static-Mapper
			WaveTable = 6,  // Microsoft - WaveTable Synth
			SWSynth = 7,  // Microsoft - Software Synth
		}
	
		/// <summary>
		/// Sequential Unicode layout mirrors winmm's MIDIOUTCAPSW. Field order and widths must
		/// match it for midiOutGetDevCapsW to fill them correctly.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
		protected struct MidiOutCaps
		{
			short wMid;
			short wPid;
			byte versionMinor;
			byte versionMajor;
			short versionUnused;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst=32)]
			string szPname;
			MidiTechnology wTechnology;
			short wVoices;
			short wNotes;
			short wChannelMask;
			MidiSupport dwSupport;

			public int ManufacturerID { get { return this.wMid; } }
			public int ProductID { get { return this.wPid; } }
			public Version DriverVersion { get { return new Version(this.versionMajor, this.versionMinor); } }
			public string Name { get { return this.szPname; } }
			public MidiTechnology Technology { get { return this.wTechnology; } }
			public int Voices { get { return this.wVoices; } }
			public int Notes { get { return this.wNotes; } }
			public int ChannelMask { get { return this.wChannelMask; } }
			public MidiSupport Support { get { return this.dwSupport; } }
		}


		public abstract int GetDeviceID();

		public MidiOut_Entry() : base() {}
		protected MidiOut_Entry(MidiOut_Entry entry, bool clone) : base(entry, clone) {}
	}

	#endregion

	#region MidiOut_EntryOff

	public class MidiOut_EntryOff : MidiOut_Entry
	{
		public MidiOut_EntryOff() : base() {}
		protected MidiOut_EntryOff(MidiOut_EntryOff entry, bool clone) : base(entry, clone) {}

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
		
	#region MidiOut_EntryDirectMapping

	public class MidiOut_EntryDirectMapping : MidiOut_Entry
	{
		private int deviceID;
		/// <summary>
		/// Unlike the input mapping, 0 is allowed and is the lowest stored value.
		/// </summary>
		public int DeviceID { get { return deviceID; } set { if(value < 0) value = 0; deviceID = value; } }

		public MidiOut_EntryDirectMapping(int deviceID) : base() 
		{
			if(deviceID < 0) deviceID = 0;
			this.deviceID = deviceID;
		}
		protected MidiOut_EntryDirectMapping(MidiOut_EntryDirectMapping entry, bool clone) : base(entry, clone) 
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
			// Stored 0 yields -1, the winmm MIDI mapper ID, which selects the Windows default;
			// stored n yields device n - 1.
			return deviceID - 1;
		}
		public static string GetDeviceName(int deviceID)
		{
			int outdevices = midiOutGetNumDevs();
			// The lower bound is -1 so that the default device's caps can still be shown.
			if(deviceID < -1 || deviceID >= outdevices)
				return "None";

			MidiOutCaps caps;
			midiOutGetDevCapsW(deviceID, out caps, Marshal.SizeOf(typeof(MidiOutCaps)));
			return String.Format("{0}, {1}", caps.Name, caps.Technology);
		}

		public override string ToString()
		{
			return ToString(deviceID);
		}

		public static string ToString(int deviceID)
		{
			string name = GetDeviceName(deviceID - 1);
			
			// Stored 0 is labelled as the Windows default; any other value uses its ordinal, e.g.
			// 3 shows as the third device with the caps of winmm device 2.
			return String.Format("{0} Device ({1})", deviceID == 0 ? "Windows Default" : VProfile.EnumerationString(deviceID), name);
		}
	}
	#endregion

	#region MidiOut_EntryTypeIndex

	public class MidiOut_EntryTypeIndex : MidiOut_Entry
	{
		private int index;
		private MIDI_Type type;

		/// <summary>
		/// Index is one-based, so 1 selects the first matching device; the setter clamps lower
		/// values to 1, while the constructor throws for them.
		/// </summary>
		public int Index { get { return index; } set { if(value < 1) value = 1; index = value; } }
		public MIDI_Type Type { get { return type; } set { type = value; } }

		public MidiOut_EntryTypeIndex(int index, MIDI_Type type) : base() 
		{
			if(index < 1)
				throw new ArgumentException("bad index");
			this.index = index;
			this.type = type;
		}
		protected MidiOut_EntryTypeIndex(MidiOut_EntryTypeIndex entry, bool clone) : base(entry, clone) 
		{
			this.index = entry.index;
			this.type = entry.type;
		}

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(1);
			serializer.Write(this.index);
			// The type is saved as its integer value, so renumbering MIDI_Type members changes
			// what saved profiles load as.
			serializer.Write((int)this.type);
		}
		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);
			this.index = deserializer.ReadInt32();
			this.type = (MIDI_Type)deserializer.ReadInt32();
		}
		
		public override int GetDeviceID()
		{
			return GetDeviceID(index, type);
		}
		/// <summary>
		/// The device is searched afresh on each call, so the result can change as devices come and
		/// go.
		/// </summary>
		public static int GetDeviceID(int index, MIDI_Type type)
		{
			return FindDevice(index, type);
		}
		public static string GetDeviceName(int deviceID)
		{
			int outdevices = midiOutGetNumDevs();
			if(deviceID < -1 || deviceID >= outdevices)
				return "None";

			MidiOutCaps caps;
			midiOutGetDevCapsW(deviceID, out caps, Marshal.SizeOf(typeof(MidiOutCaps)));
			return String.Format("{0}, {1}", caps.Name, caps.Technology);
		}
		
		/// <summary>
		/// Walks winmm output IDs in order, counting index down on each device of the requested
		/// kind, and returns the ID at which it drops below 1. For index 2 and Synth over [port,
		/// wavetable, software synth], the wavetable brings index to 1 and the software synth to 0,
		/// so ID 2 is returned. -1 means too few matching devices.
		/// </summary>
		public static int FindDevice(int index, MIDI_Type type)
		{
			int outdevices = midiOutGetNumDevs();
			for (int id = 0; id < outdevices; id++)
			{
				MidiOutCaps caps;
				midiOutGetDevCapsW(id, out caps, Marshal.SizeOf(typeof(MidiOutCaps)));
				switch(type)
				{
					case MIDI_Type.Port:
						// Port counts only devices reporting the MIDIPort technology.
						if(caps.Technology == MidiTechnology.MIDIPort)
							if(--index < 1)
								return id;
						break;

					case MIDI_Type.Synth:
						// Synth counts every synthesizer technology; devices reporting Mapper
						// belong to neither category.
						switch(caps.Technology)
						{
							case MidiTechnology.Synth:
							case MidiTechnology.SqSynth:
							case MidiTechnology.FMSynth:
							case MidiTechnology.WaveTable:
							case MidiTechnology.SWSynth:
								if(--index < 1)
									return id;
								break;
						}
						// A MIDI_Type other than Port or Synth matches nothing, leaving the result
						// -1.
						break;
				}
			}
			return -1;
		}

		public override string ToString()
		{
			return ToString(index, type);
		}

		public static string ToString(int index, MIDI_Type type)
		{
			int id = GetDeviceID(index, type);
			// A -1 from the search is shown as None without calling GetDeviceName, which would
			// accept -1 as the default device.
			return string.Format("{0} {1} Device ({2})", VProfile.EnumerationString(index), type, id < 0 ? "None" : GetDeviceName(id));
		}
	}
	#endregion


}
