/*
 * Sends a MIDI program change on demand. Program (0..127, group B) is cached when group B
 * validates, before the base validation runs. The Send method in group A checks it, the inherited
 * channel and the resource's validity. It then calls ProgramChange with a 0-based channel and
 * swallows any exception.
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
  public class VMidiOutProgramChange : VMidiOut {
    protected VInt32 _Program;
    VStaticMethod _Send;

    protected override BGroup InputGroups { get { return base.InputGroups | BGroup.B; } }

    public VMidiOutProgramChange(VSite site, string name)
      : base(site, name) {
      _Program = new VInt32(BGroup.B, this, 0);
      _Send = new VStaticMethod(BGroup.A, this, nameof(Send), nameof(Send));
    }

    [VBindable]
    [VCategory("Program")]
    [DefaultValue(0)]
    [MinMax(0, 127)]
    public int Program { get { return _Program.Value; } set { _Program.SetValue(value); } }

    [VCategory("Send")]
    void Send(object sender, EventArgs e) {
      // Program 0 on channel 1 sends program 0 on index 0. Values outside 0..127 are dropped, not
      // clamped.
      if(
        program >= 0 && program <= 127 &&
        channel >= 1 && channel <= 16 &&
        resMidi.IsValid
      ) {
        try {
          ((MidiOut)resMidi.Midi).ProgramChange(channel - 1, program);
        } catch { }
      }
    }

    protected override void Serialize(ISerializer serializer, StreamingContext context) {
      base.Serialize(serializer, context);
      serializer.WriteVersion(1);
      serializer.Write(_Program);
      serializer.Write(_Send);
    }

    protected override void Deserialize(IDeserializer deserializer, StreamingContext context) {
      base.Deserialize(deserializer, context);
      deserializer.ReadVersion(1);
      _Program = (VInt32)deserializer.ReadObject();
      _Send = (VStaticMethod)deserializer.ReadObject();
    }

    /// <summary>
    /// Only group B refreshes the cached program; other groups pass straight to the base.
    /// </summary>
    protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups) {
      if((groups & BGroup.B) != 0) {
        program = _Program.Value;
      }

      return base.ValidateComponent2(renderer, device, groups);
    }

    /// <summary>
    /// Snapshot from the last group B validation, read by Send.
    /// </summary>
    int program;
  }
}
