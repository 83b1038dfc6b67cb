/*
 * Describes the audio output choices: Off, a position in the output device enumeration, or one
 * named local device. Each entry exposes a numeric ID, the AudioOutputDevice and the DirectSound
 * driver GUID. Slot 0 of the enumeration is treated as the system default. The direct mapping
 * labels it Windows Default and subtracts one in GetDeviceID, and the local-hardware listing skips
 * it by offsetting every index by one. Each entry type keeps two static lists, from
 * EnumOutputDevices and from the DirectSound DevicesCollection, and indexes both with the same
 * number.
 */
using System;
using Microsoft.DirectX.DirectSound;

namespace IxsaZa
{
  public abstract class AudioOut_Entry : HardwareEntry
  {
    public abstract int GetDeviceID();
    public abstract Zalrafen.Video.AudioOutputDevice GetAudioOutputDevice();    
    public abstract Guid GetAudioOutputDeviceDriver();    

    public AudioOut_Entry() { }
    protected AudioOut_Entry(AudioOut_Entry entry, bool clone) : base(entry, clone) { }
  }

  public class AudioOut_EntryOff : AudioOut_Entry
  {
    #region Entry
    public AudioOut_EntryOff() : base() { }
    protected AudioOut_EntryOff(AudioOut_EntryOff entry, bool clone) : base(entry, clone) { }
    #endregion

    public override int GetDeviceID()
    {
      throw new InvalidOperationException("Off");
    }
    public override string ToString()
    {
      return "Off";
    }

    /// <summary>
    /// Off returns null here instead of throwing, unlike the other getters, so a caller gets null
    /// when there is no output device.
    /// </summary>
    public override Zalrafen.Video.AudioOutputDevice GetAudioOutputDevice()
    {
      return null;
    }

    public override Guid GetAudioOutputDeviceDriver()
    {
      throw new InvalidOperationException();
    }
  }

  public class AudioOut_EntryDirectMapping : AudioOut_Entry
  {
    /// <summary>
    /// Index into the output enumeration, where 0 is the system default; negatives are clamped to
    /// 0.
    /// </summary>
    int deviceID = 0;
    public int DeviceID
    {
      get { return deviceID; }
      set
      {
        if (value < 0) value = 0;
        deviceID = value;
      }
    }

    #region Entry
    public AudioOut_EntryDirectMapping(int deviceID)
    {
      if (deviceID < 0) deviceID = 0;
      this.deviceID = deviceID;
    }
    protected AudioOut_EntryDirectMapping(AudioOut_EntryDirectMapping entry, bool clone)
      : base(entry, clone)
    {
      deviceID = entry.deviceID;
    }
    protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
    {
      base.Serialize(serializer, context);
      serializer.WriteVersion(1);
      serializer.Write(deviceID);
    }
    protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
    {
      base.Deserialize(deserializer, context);
      deserializer.ReadVersion(1);
      deviceID = deserializer.ReadInt32();
    }
    #endregion

    /// <summary>
    /// Shifts by one to drop the default slot, so 0 gives -1 and 3 gives 2. The device getters
    /// below use the unshifted index.
    /// </summary>
    public override int GetDeviceID()
    {
      return deviceID - 1;
    }

    /// <summary>
    /// Both lists are built once, at first use of the type, and are read with the same index, which
    /// relies on them listing devices in the same order.
    /// </summary>
    static private Zalrafen.Video.AudioOutputDevice[] devs = Zalrafen.Video.AudioOutputDevice.EnumOutputDevices();
    static private DevicesCollection devCol = new DevicesCollection();

    public static string GetDeviceName(int deviceID)
    {
      int c = devs.Length;

      if (deviceID < 0 || deviceID >= c) return "None";
      return string.Format("{0}", devs[deviceID].FriendlyName);
    }

    public override string ToString()
    {
      return ToString(deviceID);
    }
    public static string ToString(int deviceID)
    {
      // 0 is labelled Windows Default, and any other value is passed unshifted to
      // EnumerationString; for example, 2 gives EnumerationString(2) followed by the friendly name
      // of devs[2].
      return string.Format("{0} Device ({1})", deviceID == 0 ? "Windows Default" : VProfile.EnumerationString(deviceID), GetDeviceName(deviceID));
    }



    public override Zalrafen.Video.AudioOutputDevice GetAudioOutputDevice()
    {
      return devs[deviceID];
    }

    public override Guid GetAudioOutputDeviceDriver()
    {
      return devCol[deviceID].DriverGuid;
    }
  }

  public class AudioOut_EntryLocalHardware : AudioOut_Entry
  {    
    string name, displayName;
    Guid driverID;

    public string Name
    {
      get { return name; }
    }

    public string DisplayName
    {
      get { return displayName; }
    }

    public Guid DriverID
    {
      get { return driverID; }
    }

    static private Zalrafen.Video.AudioOutputDevice[] devs = Zalrafen.Video.AudioOutputDevice.EnumOutputDevices();
    static private DevicesCollection devCol = new DevicesCollection();

    #region Entry
    public AudioOut_EntryLocalHardware(string name, string displayName, Guid driverID)
    {
      this.name = name;
      this.displayName = displayName;
      this.driverID = driverID;
    }
    protected AudioOut_EntryLocalHardware(AudioOut_EntryLocalHardware entry, bool clone)
      : base(entry, clone)
    {
      name = entry.name;
      displayName = entry.displayName;
      driverID = entry.driverID;
    }
    /// <summary>
    /// Version 1 layout is name, display name, then driver GUID, and Deserialize reads them back in
    /// that order.
    /// </summary>
    protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
    {
      base.Serialize(serializer, context);
      serializer.WriteVersion(1);
      serializer.Write(name);
      serializer.Write(displayName);
      serializer.Write(driverID);
    }
    protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
    {
      base.Deserialize(deserializer, context);
      deserializer.ReadVersion(1);
      name = deserializer.ReadString();
      displayName = deserializer.ReadString();
      driverID = deserializer.ReadGuid();
    }
    #endregion

    public override int GetDeviceID()
    {
      throw new InvalidOperationException("Local Hardware");
    }

    /// <summary>
    /// Skips slot 0, the default. With four enumerated devices c is 3, so index 0 maps to devs[1],
    /// index 2 to devs[3], and index 3 returns false. An empty list makes c equal to -1, so every
    /// index fails.
    /// </summary>
    public static bool TestHardware(int index, out string name, out string displayName, out Guid driverID)
    {
      int c = devs.Length - 1;

      if (index < 0 || index >= c)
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
      return name;
    }

    public override bool IsLocalHardwareDependent
    {
      get
      {
        return true;
      }
    }

    /// <summary>
    /// Resolves the device by display name against the current enumeration and returns the first
    /// match. It returns null when no device with that name is present on this machine.
    /// </summary>
    public override Zalrafen.Video.AudioOutputDevice GetAudioOutputDevice()
    {
      for (int c = 0; c < devs.Length; c++)
      {
        if (devs[c].DisplayName == displayName) return devs[c];
      }
      return null;
    }

    /// <summary>
    /// Returns the stored GUID without checking that the device still exists.
    /// </summary>
    public override Guid GetAudioOutputDeviceDriver()
    {
      return driverID;
    }
  }
}
