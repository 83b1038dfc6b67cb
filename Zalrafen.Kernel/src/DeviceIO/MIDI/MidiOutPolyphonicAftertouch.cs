/*
 * Sends a MIDI polyphonic aftertouch message, a pressure value for one note, on demand. Note and
 * Pressure (0..127, group B) are cached when group B validates, and then the base validation runs.
 * The Send method, registered in group A, checks the cached values, the inherited 1..16 channel
 * and the resource's validity. It then calls PolyphonicAftertouch with the channel minus one, and
 * any exception from that call is swallowed.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;

namespace Zalrafen.DeviceIO.MIDI {
  [MetaData]
  public class VMidiOutPolyphonicAftertouch : VMidiOut {
    protected VInt32 _Note;
    protected VInt32 _Pressure;
    VStaticMethod _Send;

    protected override BGroup InputGroups { get { return base.InputGroups | BGroup.B; } }

    public VMidiOutPolyphonicAftertouch(VSite site, string name)
      : base(site, name) {
      _Note = new VInt32(BGroup.B, this, 0);
      _Pressure = new VInt32(BGroup.B, this, 0);
      _Send = new VStaticMethod(BGroup.A, this, nameof(Send), nameof(Send));
    }
    
    [VBindable]
    [VCategory("Note")]
    [DefaultValue(0)]
    [MinMax(0, 127)]
    public int Note { get { return _Note.Value; } set { _Note.SetValue(value); } }

    [VBindable]
    [VCategory("Note")]
    [DefaultValue(0)]
    [MinMax(0, 127)]
    public int Pressure { get { return _Pressure.Value; } set { _Pressure.SetValue(value); } }

    [VCategory("Send")]
    void Send(object sender, EventArgs e) {
      // E.g. channel 16, note 64 and pressure 90 send on index 15. A pressure of 128 or a channel
      // of 0 sends nothing.
      if(
        note >= 0 && note <= 127 &&
        pressure >= 0 && pressure <= 127 &&
        channel >= 1 && channel <= 16 &&
        resMidi.IsValid
      ) {
        try {
          ((MidiOut)resMidi.Midi).PolyphonicAftertouch(channel - 1, note, pressure);
        } catch { }
      }
    }

    /// <summary>
    /// Version 1 order is note, pressure, method; Deserialize reads in the same order.
    /// </summary>
    protected override void Serialize(ISerializer serializer, StreamingContext context) {
      base.Serialize(serializer, context);
      serializer.WriteVersion(1);
      serializer.Write(_Note);
      serializer.Write(_Pressure);
      serializer.Write(_Send);
    }

    protected override void Deserialize(IDeserializer deserializer, StreamingContext context) {
      base.Deserialize(deserializer, context);
      deserializer.ReadVersion(1);
      _Note = (VInt32)deserializer.ReadObject();
      _Pressure = (VInt32)deserializer.ReadObject();
      _Send = (VStaticMethod)deserializer.ReadObject();
    }

    protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups) {
      if((groups & BGroup.B) != 0) {
        note = _Note.Value;
        pressure = _Pressure.Value;
      }

      return base.ValidateComponent2(renderer, device, groups);
    }

    /// <summary>
    /// Snapshots from the last group B validation, used by Send.
    /// </summary>
    int note, pressure;
  }
}
