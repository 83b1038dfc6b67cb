/*
 * Sends a MIDI channel aftertouch message, one pressure value for the whole channel, on demand.
 * Pressure (0..127, group B) is cached when group B validates. Send, registered in group A, checks
 * it, the inherited channel and the resource's validity. It then calls ChannelAftertouch with the
 * channel minus one and ignores exceptions.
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
  public class VMidiOutChannelAftertouch : VMidiOut {
    protected VInt32 _Pressure;
    VStaticMethod _Send;

    protected override BGroup InputGroups { get { return base.InputGroups | BGroup.B; } }

    public VMidiOutChannelAftertouch(VSite site, string name)
      : base(site, name) {
      _Pressure = new VInt32(BGroup.B, this, 0);
      _Send = new VStaticMethod(BGroup.A, this, nameof(Send), nameof(Send));
    }

    [VBindable]
    [VCategory("Aftertouch")]
    [DefaultValue(0)]
    [MinMax(0, 127)]
    public int Pressure { get { return _Pressure.Value; } set { _Pressure.SetValue(value); } }

    [VCategory("Send")]
    void Send(object sender, EventArgs e) {
      // Out-of-range pressure is dropped, not clamped; e.g. pressure 127 on channel 2 goes out on
      // index 1.
      if(
        pressure >= 0 && pressure <= 127 &&
        channel >= 1 && channel <= 16 &&
        resMidi.IsValid
      ) {
        try {
          ((MidiOut)resMidi.Midi).ChannelAftertouch(channel - 1, pressure);
        } catch { }
      }
    }

    /// <summary>
    /// Version 1 order is pressure, then the method; Deserialize reads in the same order.
    /// </summary>
    protected override void Serialize(ISerializer serializer, StreamingContext context) {
      base.Serialize(serializer, context);
      serializer.WriteVersion(1);
      serializer.Write(_Pressure);
      serializer.Write(_Send);
    }

    protected override void Deserialize(IDeserializer deserializer, StreamingContext context) {
      base.Deserialize(deserializer, context);
      deserializer.ReadVersion(1);
      _Pressure = (VInt32)deserializer.ReadObject();
      _Send = (VStaticMethod)deserializer.ReadObject();
    }

    protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups) {
      if((groups & BGroup.B) != 0) {
        pressure = _Pressure.Value;
      }

      return base.ValidateComponent2(renderer, device, groups);
    }

    /// <summary>
    /// Snapshot from the last group B validation; Send reads it.
    /// </summary>
    int pressure;
  }
}
