/*
 * Holds the audio capture choices in a hardware set: each entry is Off, a position in the
 * DirectSound capture device enumeration, or one named local capture device identified by its
 * driver GUID. CreateMenu builds the selection menu through a caller-supplied handler. Each
 * selectable item carries a HardwareSetCtrData holding the entry type and the values for that
 * entry. GetDeviceID and GetDriverGuid cast the entry at an index to AudioIn_Entry and forward the
 * call. An Off entry throws from both getters, and a local-hardware entry throws from GetDeviceID.
 */
using System;
using Microsoft.DirectX.DirectSound;

namespace IxsaZa
{
  public class AudioIn_Set : HardwareSet, Zalrafen.Video.IProfile_AudioInput
  {
    public override string Name
    {
      get { return "Audio Input"; }
    }

    #region Set
    public AudioIn_Set() : base() { }
    protected AudioIn_Set(AudioIn_Set audio, bool clone) : base(audio, clone) { }
    #endregion

    /// <summary>
    /// Admits only types derived from AudioIn_Entry; the casts in GetDeviceID and GetDriverGuid
    /// depend on this.
    /// </summary>
    protected override bool CheckType(Type hwSetType)
    {
      return hwSetType.IsSubclassOf(typeof(AudioIn_Entry));
    }

    /// <summary>
    /// An Off entry throws InvalidOperationException here, and so does a local-hardware entry,
    /// which has no numeric ID.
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

    /// <summary>
    /// New slots start as Off, so no capture device is chosen until one is picked.
    /// </summary>
    public override HardwareEntry CreateDefaultEntry(int forIndex)
    {
      return new AudioIn_EntryOff();
    }

    public override void CreateMenu(object parent, CreateSubMenuHandler createSubMenuHandler)
    {
      // Without a handler there is nowhere to add items, so no menu is built.
      if (createSubMenuHandler == null) return;
      
      object dev_default, dev_local;

      dev_default = createSubMenuHandler(parent, "By System Enumerated", null);            
      // Always offers five numbered slots, whatever number of devices is present; ToString labels
      // a slot that has no device with None.
      for (int c = 0; c < 5; c++)
      {                    
          createSubMenuHandler(dev_default, AudioIn_EntryDirectMapping.ToString(c), new HardwareSetCtrData(typeof(AudioIn_EntryDirectMapping), c));
      }

      dev_local = createSubMenuHandler(parent, "Local Hardware", null);
      // There is no upper bound: the loop stops at the first index TestHardware rejects, which
      // gives one item per enumerated capture device.
      for (int c = 0; ; c++)
      {
        string name;
        Guid driverID;
        if (!AudioIn_EntryLocalHardware.TestHardware(c, out name, out driverID)) break;

        createSubMenuHandler(dev_local, name, new HardwareSetCtrData(typeof(AudioIn_EntryLocalHardware), name, driverID));
      }

      // Off is added directly under the parent rather than inside a group.
      dev_local = createSubMenuHandler(parent, "Off", new HardwareSetCtrData(typeof(AudioIn_EntryOff), null));

    }
  }

  public abstract class AudioIn_Entry : HardwareEntry
  {
    public abstract int GetDeviceID();
    public abstract Guid GetDriverGuid();

    public AudioIn_Entry() { }
    protected AudioIn_Entry(AudioIn_Entry entry, bool clone) : base(entry, clone) { }
  }

  public class AudioIn_EntryOff : AudioIn_Entry
  {
    #region Entry
    public AudioIn_EntryOff() : base() {}
    protected AudioIn_EntryOff(AudioIn_EntryOff entry, bool clone) : base(entry, clone) {}
    #endregion

    public override int GetDeviceID()
    {
      throw new InvalidOperationException("Off");
    }

    public override Guid GetDriverGuid()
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
    /// Zero-based position in the DirectSound capture enumeration; the setter and the constructor
    /// clamp negatives to 0 but set no upper limit.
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
    public AudioIn_EntryDirectMapping(int deviceID)
    {
      if (deviceID < 0) deviceID = 0;
      this.deviceID = deviceID;
    }
    protected AudioIn_EntryDirectMapping(AudioIn_EntryDirectMapping entry, bool clone)
      : base(entry, clone)
    {
      deviceID = entry.deviceID;
    }
    /// <summary>
    /// Writes version 1 and then the index; Deserialize must read them back in this same order.
    /// </summary>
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

    public override int GetDeviceID()
    {
      return deviceID;
    }

    /// <summary>
    /// Unlike GetDeviceName, this indexes the enumeration with no range check, so the stored index
    /// must be below the current device count.
    /// </summary>
    public override Guid GetDriverGuid()
    {
      return dxDevs[deviceID].DriverGuid;
    }

    /// <summary>
    /// Enumerated once, when the type is first used; a device attached after that is not in this
    /// list.
    /// </summary>
    static private CaptureDevicesCollection dxDevs = new CaptureDevicesCollection();

    static public string GetDeviceName(int deviceID)
    {
      int c = dxDevs.Count;

      if (deviceID < 0 || deviceID >= c) return "None";
      return string.Format("{0}", dxDevs[deviceID].Description);
    }

    public override string ToString()
    {
      return ToString(deviceID);
    }
    /// <summary>
    /// Builds the label from the one-based position: index 0 gives EnumerationString(1) followed by
    /// the description of capture device 0, or None when no such device exists.
    /// </summary>
    public static string ToString(int deviceID)
    {
      return string.Format("{0} Device ({1})", VProfile.EnumerationString(deviceID + 1), GetDeviceName(deviceID));
    } 
  }

  public class AudioIn_EntryLocalHardware : AudioIn_Entry
  {    
    string name;
    Guid driverID;

    public string Name
    {
      get { return name; }
    }

    public Guid DriverID
    {
      get { return driverID; }
    }

    /// <summary>
    /// Entries are enumerated from the capture device list, as used by the direct mapping.
    /// </summary>
    static private CaptureDevicesCollection devCol = new CaptureDevicesCollection();

    #region Entry
    public AudioIn_EntryLocalHardware(string name, Guid driverID)
    {
      this.name = name;
      this.driverID = driverID;
    }
    protected AudioIn_EntryLocalHardware(AudioIn_EntryLocalHardware entry, bool clone)
      : base(entry, clone)
    {
      name = entry.name;
      driverID = entry.driverID;
    }

    /// <summary>
    /// Version 2 layout is the name followed by the driver GUID.
    /// </summary>
    protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
    {
      base.Serialize(serializer, context);
      serializer.WriteVersion(2);
      serializer.Write(name);
      serializer.Write(driverID);
    }
    protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
    {
      base.Deserialize(deserializer, context);
      // Version 1 streams held an extra string after the name. It is read and discarded when the
      // stored version is below 2, so that the GUID is read from the right place.
      short ver = deserializer.ReadVersion(2);
      name = deserializer.ReadString();
      if (ver < 2) deserializer.ReadString();
      driverID = deserializer.ReadGuid();
    }
    #endregion

    public override int GetDeviceID()
    {
      throw new InvalidOperationException("Local Hardware");
    }

    public override Guid GetDriverGuid()
    {
      return driverID;
    }

    /// <summary>
    /// Copies the description and driver GUID of the capture device at the index. Out of range it
    /// returns false with null and Guid.Empty, which ends the menu loop in AudioIn_Set.CreateMenu.
    /// </summary>
    public static bool TestHardware(int index, out string name, out Guid driverID)
    {
      int c = devCol.Count;

      if (index < 0 || index >= c)
      {
        name = null;
        driverID = Guid.Empty;
        return false;
      }
      name = devCol[index].Description;
      driverID = devCol[index].DriverGuid;
      return true;
    }

    public override string ToString()
    {
      return name;
    }

    /// <summary>
    /// Reported as tied to this machine's hardware because the entry stores a driver GUID rather
    /// than a position.
    /// </summary>
    public override bool IsLocalHardwareDependent
    {
      get
      {
        return true;
      }
    }
  }
}
