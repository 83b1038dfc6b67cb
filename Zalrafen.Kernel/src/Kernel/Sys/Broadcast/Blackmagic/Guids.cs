using System;

namespace Zalrafen.Kernel.Sys.Broadcast.Blackmagic
{
  /// <summary>
  /// The DirectShow identifiers the DeckLink device enumeration uses.
  /// </summary>
  internal static class Guids
  {
    /// <summary>CLSID_SystemDeviceEnum: the system device enumerator.</summary>
    public static readonly Guid SystemDeviceEnum = new Guid("62be5d10-60eb-11d0-bd3b-00a0c911ce86");

    /// <summary>CLSID_VideoInputDeviceCategory: the category of video capture devices.</summary>
    public static readonly Guid VideoInputDeviceCategory = new Guid("860bb310-5d01-11d0-bd3b-00a0c911ce86");

    /// <summary>IID_IPropertyBag: the interface a device moniker's properties are read through.</summary>
    public static readonly Guid PropertyBagIID = new Guid("55272a00-42cb-11ce-8135-00aa004bb851");
  }
}
