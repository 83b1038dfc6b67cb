/*
 * Defines the serial-port hardware set and its entries, which resolve to a port name taken from
 * the registry's SERIALCOMM device map. Serial_Set limits slots to Serial_Entry subclasses,
 * defaults to Off, and builds menus that select a port either by its position in the sorted
 * enumeration or by its fixed name. Serial_EntryEnumerateAll keeps a position and looks it up in a
 * static list read once. Serial_EntryLocalHardware stores the port name itself.
 */
using System;
using Microsoft.Win32;
using System.Runtime.Serialization;
using System.Security.Permissions;
using Zalrafen.Kernel.IO;

namespace IxsaZa
{
#region Set

  public class Serial_Set : HardwareSet
  {
    public override string Name { get { return "Serial"; } }

    public Serial_Set()
    {
    }

    protected Serial_Set(Serial_Set serial, bool clone)
      : base(serial, clone)
    {
    }

    protected override bool CheckType(Type hwSetType)
    {
      return (hwSetType.IsSubclassOf(typeof(Serial_Entry)));
    }

    public override HardwareEntry CreateDefaultEntry(int forIndex)
    {
      return new Serial_EntryOff();
    }


    public override void CreateMenu(object parent, CreateSubMenuHandler createSubMenuHandler)
    {
      if (createSubMenuHandler == null) { return; }

      object child;

      //////////////////////////////////////////////////////////////////////////
      child = createSubMenuHandler(parent, "By System Enumeration", null);
      // At least eight positional choices are always listed, even when fewer ports exist; the
      // extra ones are labelled None.
      int count = Serial_EntryEnumerateAll.GetSystemDevices().Length;
      for (int i = 0; i < Math.Max(count, 8); i++)
        createSubMenuHandler(child, Serial_EntryEnumerateAll.ToString(i), new HardwareSetCtrData(typeof(Serial_EntryEnumerateAll), i));

      //////////////////////////////////////////////////////////////////////////
      child = createSubMenuHandler(parent, "Local Hardware", null);
      // Re-reads the registry so that each named choice matches a port present at menu build time.
      string[] devices = Serial_EntryEnumerateAll.GetSystemDevices();
      for (int i = 0; i < devices.Length; i++)
        createSubMenuHandler(child, devices[i], new HardwareSetCtrData(typeof(Serial_EntryLocalHardware), devices[i]));

      //////////////////////////////////////////////////////////////////////////
      child = createSubMenuHandler(parent, "Off", new HardwareSetCtrData(typeof(Serial_EntryOff), null));
    }
  }

#endregion // Set

#region Entries

  public abstract class Serial_Entry : HardwareEntry, Zalrafen.Kernel.Sys.IProfile_Serial
  {
    public Serial_Entry() { }
    protected Serial_Entry(Serial_Entry entry, bool clone) : base((HardwareEntry)entry, clone) { }
    /// <summary>
    /// Returns the port name to open, or null when no port applies.
    /// </summary>
    public abstract string GetDeviceName();
  }

  public class Serial_EntryOff : Serial_Entry
  {
    public Serial_EntryOff()
    {
    }

    protected Serial_EntryOff(Serial_EntryOff entry, bool clone) : base(entry, clone)
    {
    }

    public override string GetDeviceName()
    {
      return null;
    }

    public override string ToString()
    {
      return "Off";
    }
  }

  public class Serial_EntryEnumerateAll : Serial_Entry
  {
    /// <summary>
    /// Negative indexes are clamped to 0, like in the constructor.
    /// </summary>
    public int DeviceIndex { get { return deviceIndex; } set { if (value < 0) value = 0; deviceIndex = value; } }
    private int deviceIndex;
    /// <summary>
    /// Filled on the first lookup and then reused for the life of the process, so ports added or
    /// removed later do not change what a stored index resolves to.
    /// </summary>
    private static string[] devices;

    public Serial_EntryEnumerateAll(int deviceIndex)
    {
      if (deviceIndex < 0)
        deviceIndex = 0;
      this.deviceIndex = deviceIndex;
    }
    protected Serial_EntryEnumerateAll(Serial_EntryEnumerateAll entry, bool clone)
      : base(entry, clone)
    {
      this.deviceIndex = entry.deviceIndex;
    }

    protected override void Serialize(ISerializer serializer, StreamingContext context)
    {
      base.Serialize(serializer, context);
      serializer.WriteVersion((byte)1);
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
      return GetDeviceNameInternal(this.deviceIndex);
    }

    protected static string GetDeviceNameInternal(int index)
    {
      if (devices == null)
        devices = Serial_EntryEnumerateAll.GetSystemDevices();
      // Out-of-range positions, including any index when no ports exist, give null rather than
      // throwing.
      if (index < 0 || index >= devices.Length)
        return null;
      return devices[index];
    }

    // Code Access Security: needs RegistryPermission.
    [RegistryPermission(SecurityAction.Assert, Read = @"HKEY_LOCAL_MACHINE\HARDWARE\DEVICEMAP\SERIALCOMM")]
    public static string[] GetSystemDevices()
    {
      RegistryKey rootKey = null, ports = null;
      string[] devices = null;
      try
      {
        rootKey = Registry.LocalMachine;
        ports = rootKey.OpenSubKey("HARDWARE\\DEVICEMAP\\SERIALCOMM", false);
        if (ports != null)
        {
          // Value names are sorted so positions do not depend on registry order. The value data,
          // not the value name, is the port name returned, and each value must be a string or the
          // cast throws.
          string[] ass = ports.GetValueNames();
          Array.Sort(ass);
          devices = new string[ass.Length];
          for (int i = 0; i < ass.Length; i++)
            devices[i] = (string)ports.GetValue(ass[i]);
        }
      }
      finally
      {
        if (rootKey != null)
          rootKey.Close();
        if (ports != null)
          ports.Close();
      }
      // A missing key yields an empty array, never null, so callers can use Length directly.
      if (devices == null)
        devices = new string[0];
      return devices;
    }

    public override string ToString()
    {
      return Serial_EntryEnumerateAll.ToString(this.deviceIndex);
    }

    public static string ToString(int deviceIndex)
    {
      string deviceName = Serial_EntryEnumerateAll.GetDeviceNameInternal(deviceIndex);
      if (deviceName == null)
        deviceName = "None";
      // Shows the position one-based; for example, index 0 with ports COM1 and COM3 gives the
      // enumeration string for 1 followed by COM1.
      return string.Format("{0} device ({1})", VProfile.EnumerationString(deviceIndex + 1), deviceName);
    }
  }

  public class Serial_EntryLocalHardware : Serial_Entry
  {
    private string name;
    public string Name { get { return name; } }

    public Serial_EntryLocalHardware(string name)
    {
      this.name = name;
    }
    protected Serial_EntryLocalHardware(Serial_EntryLocalHardware entry, bool clone)
      : base(entry, clone)
    {
      this.name = entry.name;
    }

    protected override void Serialize(ISerializer serializer, StreamingContext context)
    {
      base.Serialize(serializer, context);
      serializer.WriteVersion((byte)1);
      // Persists the name itself, so a saved profile refers to a port name that may not exist on
      // another machine.
      serializer.Write(this.name);
    }
    protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
    {
      base.Deserialize(deserializer, context);
      deserializer.ReadVersion(1);
      this.name = deserializer.ReadString();
    }

    public override string GetDeviceName()
    {
      return this.name;
    }

    public override string ToString()
    {
      return this.name;
    }

    /// <summary>
    /// Marked as dependent on local hardware because the stored name comes from this machine's port
    /// list.
    /// </summary>
    public override bool IsLocalHardwareDependent { get { return true; } }
  }


#endregion // Entries

}
