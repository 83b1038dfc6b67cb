/*
 * Sends MIDI note-on and note-off messages on demand. Note and Velocity (0..127, group B) are
 * cached into fields when group B validates, before the base validation runs. NoteOn and NoteOff
 * are exposed as VStaticMethod entries in group A. Both go through SendNote and differ only in the
 * on flag passed to MidiOut.Note. A message goes out only when the cached values and the inherited
 * channel are in range and the resource is valid; exceptions from the call are swallowed.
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
  public class VMidiOutNote : VMidiOut {
    protected VInt32 _Note;
    protected VInt32 _Velocity;
    /// <summary>
    /// Each wraps one handler under its own name. A note-off uses the same cached note and velocity
    /// as the note-on.
    /// </summary>
    VStaticMethod _NoteOn, _NoteOff;

    protected override BGroup InputGroups { get { return base.InputGroups | BGroup.B; } }

    public VMidiOutNote(VSite site, string name)
      : base(site, name) {
      _Note = new VInt32(BGroup.B, this, 0);
      _Velocity = new VInt32(BGroup.B, this, 0);
      _NoteOn = new VStaticMethod(BGroup.A, this, nameof(NoteOn), nameof(NoteOn));
      _NoteOff = new VStaticMethod(BGroup.A, this, nameof(NoteOff), nameof(NoteOff));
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
    public int Velocity { get { return _Velocity.Value; } set { _Velocity.SetValue(value); } }

    [VCategory("Send")]
    void NoteOn(object sender, EventArgs e) { SendNote(true); }

    [VCategory("Send")]
    void NoteOff(object sender, EventArgs e) { SendNote(false); }

    protected override void Serialize(ISerializer serializer, StreamingContext context) {
      base.Serialize(serializer, context);
      serializer.WriteVersion(1);
      serializer.Write(_Note);
      serializer.Write(_Velocity);
      serializer.Write(_NoteOn);
      serializer.Write(_NoteOff);
    }

    /// <summary>
    /// Reads in the order Serialize writes: note, velocity, then the two methods.
    /// </summary>
    protected override void Deserialize(IDeserializer deserializer, StreamingContext context) {
      base.Deserialize(deserializer, context);
      deserializer.ReadVersion(1);
      _Note = (VInt32)deserializer.ReadObject();
      _Velocity = (VInt32)deserializer.ReadObject();
      _NoteOn = (VStaticMethod)deserializer.ReadObject();
      _NoteOff = (VStaticMethod)deserializer.ReadObject();
    }

    protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups) {
      if((groups & BGroup.B) != 0) {
        note = _Note.Value;
        velocity = _Velocity.Value;
      }

      return base.ValidateComponent2(renderer, device, groups);
    }

    /// <summary>
    /// Snapshots from the last group B validation, read by SendNote.
    /// </summary>
    int note, velocity;
    /// <summary>
    /// Converts the 1-based channel to 0..15; e.g. channel 1, note 60 and velocity 100 send note 60
    /// on index 0. Any out-of-range value or an invalid resource skips the send.
    /// </summary>
    void SendNote(bool on) {
      if(note >= 0 && note <= 127 &&
          velocity >= 0 && velocity <= 127 &&
          channel >= 1 && channel <= 16 &&
          resMidi.IsValid) {
        try {
          ((MidiOut)resMidi.Midi).Note(channel-1, note, velocity, on);
        } catch { }
      }
    }
  }
}
