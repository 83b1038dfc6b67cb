/*
 * Sends a MIDI control change message on demand. Controller and Data (each 0..127, group B) are
 * copied into private fields when group B validates, and then the base validation runs. The Send
 * method is exposed through a VStaticMethod in group A. It checks the cached values, the inherited
 * channel and the resource, then calls ControlChange with a 0-based channel. Out-of-range values
 * or an invalid resource make Send do nothing, and exceptions from the call are swallowed.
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
  public class VMidiOutControlChange : VMidiOut {
    protected VInt32 _Controller;
    protected VInt32 _Data;
    /// <summary>
    /// Registers Send under its own name in group A.
    /// </summary>
    VStaticMethod _Send;

    protected override BGroup InputGroups { get { return base.InputGroups | BGroup.B; } }

    public VMidiOutControlChange(VSite site, string name)
      : base(site, name) {
      _Controller = new VInt32(BGroup.B, this, 0);
      _Data = new VInt32(BGroup.B, this, 0);
      _Send = new VStaticMethod(BGroup.A, this, nameof(Send), nameof(Send));
    }

    [VBindable]
    [VCategory("Controller")]
    [DefaultValue(0)]
    [MinMax(0, 127)]
    public int Controller { get { return _Controller.Value; } set { _Controller.SetValue(value); } }

    [VBindable]
    [VCategory("Controller")]
    [DefaultValue(0)]
    [MinMax(0, 127)]
    public int Data { get { return _Data.Value; } set { _Data.SetValue(value); } }

    [VCategory("Send")]
    void Send(object sender, EventArgs e) {
      // channel is 1-based here and shifted to 0..15 for the call; e.g. channel 10 sends on index
      // 9. Values outside 0..127 skip the send silently rather than being clamped.
      if(
        controller >= 0 && controller <= 127 &&
        data >= 0 && data <= 127 &&
        channel >= 1 && channel <= 16 &&
        resMidi.IsValid
      ) {
        try {
          ((MidiOut)resMidi.Midi).ControlChange(channel - 1, controller, data);
        } catch { }
      }
    }

    /// <summary>
    /// Version 1 order is Controller, Data, Send; Deserialize must read in the same order.
    /// </summary>
    protected override void Serialize(ISerializer serializer, StreamingContext context) {
      base.Serialize(serializer, context);
      serializer.WriteVersion(1);
      serializer.Write(_Controller);
      serializer.Write(_Data);
      serializer.Write(_Send);
    }

    protected override void Deserialize(IDeserializer deserializer, StreamingContext context) {
      base.Deserialize(deserializer, context);
      deserializer.ReadVersion(1);
      _Controller = (VInt32)deserializer.ReadObject();
      _Data = (VInt32)deserializer.ReadObject();
      _Send = (VStaticMethod)deserializer.ReadObject();
    }

    protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups) {
      if((groups & BGroup.B) != 0) {
        controller = _Controller.Value;
        data = _Data.Value;
      }

      return base.ValidateComponent2(renderer, device, groups);
    }

    /// <summary>
    /// Values cached at the last group B validation; Send reads these, not the bindable inputs.
    /// </summary>
    int controller, data;
  }
}
