/*
 * Abstract base for MIDI input nodes. It reports itself as an input to VMidiBase and exposes a
 * bindable, non-negative device number stored in the inherited _DeviceID value. Its serialization
 * adds only a version marker after the base state, and derived nodes write their own fields after
 * that marker.
 */
using System;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using System.Runtime.Serialization;
using Zalrafen.Kernel.Gfx;
using System.ComponentModel;


namespace Zalrafen.DeviceIO.MIDI
{
  [VToolBoxItem("MIDI In", "", "Icons.MIDI_IN.png", "Zalrafen.Nodes.Design", ParentItem = typeof(VMidiBase), BaseItem = typeof(VMidiBase))]
  [ClassIcon("Icons.MIDI_IN.png", "Zalrafen.Nodes.Design")]
  [Serializable]
  [Category("I/O")]
  [EditorBrowsable(EditorBrowsableState.Advanced)]
  public abstract class VMidiIn : VMidiBase, IValueGenerator
  {
    protected override bool IsOut { get { return false; } }

    [Category("Device")]
    [VBindable]
    [MinMax(0)]
    [DefaultValue(0)]
    [VProfile(HardwareSetType.ID)]
    public int DeviceID { get { return _DeviceID.Value; } set { _DeviceID.SetValue(value); } }

    public VMidiIn(VSite site, string name)
      : base(site, name)
    {
    }

    protected override void Serialize(ISerializer serializer, StreamingContext context)
    {
      base.Serialize(serializer, context);
      // Only the version marker is written here. Deserialize must read the same version at the
      // same position, or every derived field after it would be read out of place.
      serializer.WriteVersion(1);
    }

    protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
    {
      base.Deserialize(deserializer, context);
      deserializer.ReadVersion(1);
    }
  }
}
