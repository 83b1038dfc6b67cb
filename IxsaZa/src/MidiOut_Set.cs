/*
 * Defines the MIDI output hardware set and its entry kinds, which turn a configured choice into a
 * winmm device ID. MidiOut_Set restricts slots to MidiOut_Entry subclasses, defaults to Off, and
 * builds a menu whose HardwareSetCtrData items carry the entry type and its constructor arguments.
 * MidiOut_EntryDirectMapping stores a one-based device number, with 0 offered as the Windows
 * default. MidiOut_EntryTypeIndex picks the nth device of a technology group by scanning
 * midiOutGetDevCapsW results. Both entry types persist their fields through versioned
 * Serialize/Deserialize pairs, and their labels query winmm each time they are built.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using Zalrafen.Kernel.IO;
using System.Runtime.Serialization;

namespace IxsaZa
{
#region Set

  public class MidiOut_Set : HardwareSet, Zalrafen.Kernel.IMidiOut_Set
  {
    public override string Name { get { return "MIDI Output"; } }

    public MidiOut_Set()
    {
    }

    protected MidiOut_Set(MidiOut_Set midi, bool clone)
      : base(midi, clone)
    {
    }

    protected override bool CheckType(Type hwSetType)
    {
      return (hwSetType.IsSubclassOf(typeof(MidiOut_Entry)));
    }

    public int GetDeviceID(int index)
    {
      // Relies on the stored entry deriving from MidiOut_Entry, as CheckType requires; an Off
      // entry throws from its GetDeviceID.
      MidiOut_Entry entry = (MidiOut_Entry)this[index];
      return entry.GetDeviceID();
    }

    public override HardwareEntry CreateDefaultEntry(int forIndex)
    {
      return new MidiOut_EntryOff();
    }

    public override void CreateMenu(object parent, CreateSubMenuHandler createSubMenuHandler)
    {
      if (createSubMenuHandler == null) { return; }

      object child;

      //////////////////////////////////////////////////////////////////////////
      child = createSubMenuHandler(parent, "By System Enumeration", null);
      // Choices run from 0 to 12; choice 0 is labelled as the Windows default device and maps to
      // device ID -1 through GetDeviceID.
      for (int i = 0; i < 13; i++)
      {
        createSubMenuHandler(child, MidiOut_EntryDirectMapping.ToString(i), new HardwareSetCtrData(typeof(MidiOut_EntryDirectMapping), i));
      }

      //////////////////////////////////////////////////////////////////////////
      child = createSubMenuHandler(parent, "By System Enumerated Types", null);
      // Builds one submenu per MIDI_Type value, each listing the first twelve devices of that
      // type, indexed from 1 as MidiOut_EntryTypeIndex requires.
      foreach(MIDI_Type type in Enum.GetValues(typeof(MIDI_Type))) 
      {
        object sub = createSubMenuHandler(child, type.ToString(), null);
        for (int i = 0; i < 12; i++)
        {
          createSubMenuHandler(sub, MidiOut_EntryTypeIndex.ToString(i + 1, type), new HardwareSetCtrData(typeof(MidiOut_EntryTypeIndex), i + 1, type));
        }
      }

      //////////////////////////////////////////////////////////////////////////
      child = createSubMenuHandler(parent, "Off", new HardwareSetCtrData(typeof(MidiOut_EntryOff), null));
    }
  }

#endregion // Set

#region Entries

  /// <summary>
  /// Common base for output entries. GetDeviceID yields the winmm device ID to open, and the
  /// P/Invoke declarations and caps struct are shared by the subclasses for device lookup and
  /// labels.
  /// </summary>
  public abstract class MidiOut_Entry : HardwareEntry
  {
    public MidiOut_Entry() { }
    protected MidiOut_Entry(MidiOut_Entry entry, bool clone) : base((HardwareEntry)entry, clone) { }

    public abstract int GetDeviceID();

    [DllImport("winmm.dll", EntryPoint="midiOutGetNumDevs")]
    protected extern static int midiOutGetNumDevs();

    [DllImport("winmm.dll", EntryPoint="midiOutGetDevCapsW")]
    protected extern static int midiOutGetDevCapsW(int uDeviceID, out MidiOutCaps lpMidiOutCaps, int cbMidiOutCaps);

    /// <summary>
    /// Field order and types follow the native caps layout so midiOutGetDevCapsW can fill it by
    /// sequential marshaling; szPname is a fixed 32-character inline string.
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

      public int ManufacturerID { get { return wMid; } }
      public int ProductID { get { return wPid; } }
      /// <summary>
      /// Builds the version from the two bytes; for example, major 5 and minor 10 give 5.10.
      /// </summary>
      public Version DriverVersion { get { return new Version(versionMajor, versionMinor); } }
      public string Name { get { return szPname; } }
      public MidiTechnology Technology { get { return wTechnology; } }
      public int Voices { get { return wVoices; } }
      public int Notes { get { return wNotes; } }
      public int ChannelMask { get { return wChannelMask; } }
      public MidiSupport Support { get { return dwSupport; } }
    }

    [Flags()]
    protected enum MidiSupport
    {
      None = 0x0000,  /* no special support */
      Volume = 0x0001,  /* supports volume control */
      LRVolume = 0x0002,  /* separate left-right volume control */
      Cache = 0x0004,  /* supports patch caching */
      Stream = 0x0008,  /* driver supports midiStreamOut directly */
    }

    /// <summary>
    /// Backed by short to match the two-byte wTechnology field it is marshaled into.
    /// </summary>
    protected enum MidiTechnology: short
    {
      MIDIPort = 1,  /* output port */
      Synth = 2,  /* generic internal synth */
      SqSynth = 3,  /* square wave internal synth */
      FMSynth = 4,  /* FM internal synth */
      Mapper = 5,  /* MIDI mapper */
      WaveTable = 6,  /* hardware wavetable synth */
      SWSynth = 7,  /* software synth */
    }
  }

  public class MidiOut_EntryOff : MidiOut_Entry
  {
    public MidiOut_EntryOff()
    {
    }

    protected MidiOut_EntryOff(MidiOut_EntryOff entry, bool clone) : base(entry, clone)
    {
    }

    /// <summary>
    /// Off has no device, so asking it for an ID always throws; callers must check for this entry
    /// type first.
    /// </summary>
    public override int GetDeviceID()
    {
      throw new InvalidOperationException("Off");
    }

    public override string ToString()
    {
      return "Off";
    }
  }

  public class MidiOut_EntryDirectMapping : MidiOut_Entry
  {
    /// <summary>
    /// Negative values are clamped to 0, the same rule the constructor applies.
    /// </summary>
    public int DeviceID { get { return deviceID; } set { if (value < 0) value = 0; this.deviceID = value; } }
    private int deviceID;

    public MidiOut_EntryDirectMapping(int deviceID)
    {
      if (deviceID < 0)
        deviceID = 0;
      this.deviceID = deviceID;
    }
    protected MidiOut_EntryDirectMapping(MidiOut_EntryDirectMapping entry, bool clone) : base((MidiOut_Entry)entry, clone) { this.deviceID = entry.deviceID; }

    /// <summary>
    /// Writes format version 1 after the base data; Deserialize must read the same version and the
    /// same fields in the same order.
    /// </summary>
    protected override void Serialize(ISerializer serializer, StreamingContext context)
    {
      base.Serialize(serializer, context);
      serializer.WriteVersion((byte)1);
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
      // Stored numbers are one-based; for example, 3 yields device ID 2, and 0 yields -1.
      return this.deviceID - 1;
    }

    public static string GetDeviceName(int deviceID)
    {
      int count = midiOutGetNumDevs();
      // Accepts IDs from -1 to count-1; anything else is labelled None without asking winmm for
      // caps.
      if (deviceID < -1 || deviceID >= count)
        return "None";
      MidiOutCaps caps;
      midiOutGetDevCapsW(deviceID, out caps, 86);
      return string.Format("{0}, {1}", caps.Name, caps.Technology);
    }

    public override string ToString()
    {
      return MidiOut_EntryDirectMapping.ToString(deviceID);
    }

    public static string ToString(int deviceID)
    {
      // Shifts back to the zero-based ID for the name lookup. For example, 0 gives "Windows
      // Default Device" with the name for ID -1, and 2 gives the enumeration string for 2 with the
      // name of device 1.
      return string.Format("{0} Device ({1})", deviceID == 0 ? "Windows Default" : VProfile.EnumerationString(deviceID), GetDeviceName(deviceID - 1));
    }
  }

  public class MidiOut_EntryTypeIndex : MidiOut_Entry
  {
    /// <summary>
    /// Clamps values below 1 to 1, whereas the constructor rejects them with ArgumentException.
    /// </summary>
    public int Index { get { return index; } set { if (value < 1) value = 1; index = value; } }
    public MIDI_Type Type { get { return type; } set { type = value; } }

    private int index;
    private MIDI_Type type;

    public MidiOut_EntryTypeIndex(int index, MIDI_Type type)
    {
      if (index < 1)
        throw new ArgumentException("bad index");
      this.index = index;
      this.type = type;
    }
    protected MidiOut_EntryTypeIndex(MidiOut_EntryTypeIndex entry, bool clone)
      : base(entry, clone)
    {
      this.index = entry.index;
      this.type = entry.type;
    }

    protected override void Serialize(ISerializer serializer, StreamingContext context)
    {
      base.Serialize(serializer, context);
      serializer.WriteVersion((byte)1);
      serializer.Write(this.index);
      // The type is stored as its integer value and cast back on read, so MIDI_Type member values
      // must stay stable for saved data to load correctly.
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
      return GetDeviceID(this.index, this.type);
    }

    /// <summary>
    /// Resolves on every call, so the ID follows the current device list rather than a stored
    /// number.
    /// </summary>
    public static int GetDeviceID(int index, MIDI_Type type)
    {
      return FindDevice(index, type);
    }

    public static string GetDeviceName(int deviceID)
    {
      int count = midiOutGetNumDevs();
      if (deviceID < -1 || deviceID >= count)
        return "None";
      MidiOutCaps caps;
      midiOutGetDevCapsW(deviceID, out caps, 86);
      return string.Format("{0}, {1}", caps.Name, caps.Technology);
    }

    /// <summary>
    /// Walks devices in winmm order, counting only those whose technology belongs to the requested
    /// group, and returns the ID where the count reaches index. For example, index 2 with Synth
    /// passes the first synth-like device (index drops to 1) and returns the second (index drops to
    /// 0). Mapper devices match neither group, and any other MIDI_Type never matches.
    /// </summary>
    public static int FindDevice(int index, MIDI_Type type)
    {
      int count = midiOutGetNumDevs();
      for (int i = 0; i < count; i++)
      {
        MidiOutCaps caps;
        midiOutGetDevCapsW(i, out caps, 86);

        switch (type)
        {
          case MIDI_Type.Port:
          switch (caps.Technology)
          {
            case MidiTechnology.MIDIPort:
              if (--index < 1)
                return i;
              break;
          }
          break;

          case MIDI_Type.Synth:
          switch (caps.Technology)
          {
            case MidiTechnology.Synth:
            case MidiTechnology.SqSynth:
            case MidiTechnology.FMSynth:
            case MidiTechnology.WaveTable:
            case MidiTechnology.SWSynth:
              if (--index < 1)
                return i;
              break;
          }
          break;
        }
      }
      // When there are fewer matching devices than index, or no devices at all, the result is -1.
      return -1;
    }

    public override string ToString()
    {
      return MidiOut_EntryTypeIndex.ToString(this.index, this.type);
    }

    public static string ToString(int index, MIDI_Type type)
    {
      int deviceID = GetDeviceID(index, type);
      // A -1 result is shown as None instead of being looked up.
      return string.Format("{0} {1} Device ({2})", VProfile.EnumerationString(index), type, deviceID >= 0 ? GetDeviceName(deviceID) : "None");
    }
  }

#endregion
}
