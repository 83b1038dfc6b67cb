/*
 * Concrete MIDI input nodes, one per message kind: raw messages, note on/off, control change,
 * polyphonic aftertouch and program change. During validation, nodes that filter by note or
 * controller copy that setting into a plain field. Each node then attaches its handler to the
 * configured channel of the MidiIn resource held by the base class and purges that device's queued
 * messages. When a matching message arrives, the handler stores its data in the node's output
 * values and queues the node's event. Serialize and Deserialize must handle the same fields in the
 * same order after the base state.
 */
using System;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using System.Runtime.Serialization;
using Zalrafen.Kernel.Gfx;
using System.ComponentModel;

namespace Zalrafen.DeviceIO.MIDI
{
  #region VMidiInRaw

  [VToolBoxItem("Raw Message", "Raw", "Icons.MIDI_IN.png", "Zalrafen.Nodes.Design", ParentItem = typeof(VMidiIn), BaseItem = typeof(VMidiIn))]
  [ClassIcon("Icons.MIDI_IN.png", "Zalrafen.Nodes.Design")]
  [Serializable]
  [Category("I/O")]
  [EditorBrowsable(EditorBrowsableState.Advanced)]
  public class VMidiInRaw : VMidiIn, IValueGenerator
  {
    /// <summary>
    /// Outputs filled only by VMidiInRaw_Raw: the message value and its three data values.
    /// Properties expose them through getters only.
    /// </summary>
    protected VInt32 _Raw;
    protected VInt32 _V1;
    protected VInt32 _V2;
    protected VInt32 _V3;

    /// <summary>
    /// Queued once for each raw message received on the attached channel.
    /// </summary>
    VStaticEvent _Message;

    /// <summary>
    /// The MidiIn the handler is attached to now. It is compared with the resource on each logic
    /// validation, so the handler moves only when the device changes.
    /// </summary>
    MidiIn myMidiIn;

    protected override BGroup InputGroups
    {
      get
      {
        return base.InputGroups | 
          BGroup.CachedChild | BGroup.RenderOrLogic;
      }
    }

    public VMidiInRaw(VSite site, string name) : base(site, name)
    {
      // All outputs start at 0 and are built with the CachedChild group, which ValidateComponent2
      // turns into a request for the node's own logic revalidation.
      _Raw = new VInt32(BGroup.CachedChild, this, 0);
      _V1 = new VInt32(BGroup.CachedChild, this, 0);
      _V2 = new VInt32(BGroup.CachedChild, this, 0);
      _V3 = new VInt32(BGroup.CachedChild, this, 0);
      _Message = new VStaticEvent(BGroup.Logic, this,
        "Message", "Data", "Occurs if a raw message message for the specified channel received");
    }

    [VBindable(VBindableSupport.LogicResultOnly)]
    [Category("Data")]
    public int Raw { get { return _Raw.Value; } }

    [VBindable(VBindableSupport.LogicResultOnly)]
    [Category("Data")]
    public int V1 { get { return _V1.Value; } }

    [VBindable(VBindableSupport.LogicResultOnly)]
    [Category("Data")]
    public int V2 { get { return _V2.Value; } }

    [VBindable(VBindableSupport.LogicResultOnly)]
    [Category("Data")]
    public int V3 { get { return _V3.Value; } }

    /// <summary>
    /// Fields are written after the base state and version 1 in a fixed order. Deserialize reads
    /// them back in that order, replacing the objects the constructor built.
    /// </summary>
    protected override void Serialize(ISerializer serializer, StreamingContext context)
    {
      base.Serialize(serializer, context);
      serializer.WriteVersion(1);
      serializer.Write(_Raw);
      serializer.Write(_V1);
      serializer.Write(_V2);
      serializer.Write(_V3);
      serializer.Write(_Message);
    }

    protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
    {
      base.Deserialize(deserializer, context);
      deserializer.ReadVersion(1);
      _Raw = (VInt32)deserializer.ReadObject();
      _V1 = (VInt32)deserializer.ReadObject();
      _V2 = (VInt32)deserializer.ReadObject();
      _V3 = (VInt32)deserializer.ReadObject();
      _Message = (VStaticEvent)deserializer.ReadObject();
    }

    protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
    {
      // A logic connection change also requests PreRenderSelf before the base validation runs, so
      // the base class sees the extended group set.
      if ((groups & BGroup.LogicConnectionOnly) != 0)
        groups |= BGroup.PreRenderSelf;

      groups = base.ValidateComponent2(renderer, device, groups);

      if ((groups & BGroup.Logic) != 0)
      {
        // A resource that is not valid counts as no device, which detaches the handler below and
        // attaches nothing.
        MidiIn tmp = resMidi.IsValid ? (MidiIn)resMidi.Value : null;
        if (myMidiIn != tmp)
        {
          if (myMidiIn != null)
          {
            // The handler is removed from all 16 channels, which covers whichever channel it was
            // attached to. A new delegate with the same target and method compares equal to the
            // one added earlier.
            for (int i = 0; i < 16; ++i)
            {
              myMidiIn[i].Raw -= new RawHandler(VMidiInRaw_Raw);
            }
          }
          myMidiIn = tmp;
          // Channels are numbered 1 to 16 but indexed 0 to 15. Channel 1 attaches to myMidiIn[0]
          // and channel 16 to myMidiIn[15]; a value such as 0 or 17 leaves the node attached to
          // nothing.
          if (myMidiIn != null && channel >= 1 && channel <= 16)
          {
            myMidiIn[channel - 1].Raw += new RawHandler(VMidiInRaw_Raw);
          }
        }
      }

      // A change in an output value's group requests the node's own logic revalidation.
      if ((groups & BGroup.CachedChild) != 0)
        groups |= BGroup.LogicSelf;

      // Queued device messages are discarded whenever render or logic groups are validated, and
      // only on the device the node is attached to now.
      if ((groups & BGroup.RenderOrLogic) != 0 && myMidiIn != null)
        myMidiIn.PurgeMessages();

      return groups;
    }

    /// <summary>
    /// Every raw message on the attached channel is accepted without filtering. The values are set
    /// before the event is queued, so anything reacting to the event reads this message's data.
    /// </summary>
    void VMidiInRaw_Raw(MidiIn midiIn, int channel, int timeStamp, int msg, int v1, int v2, int v3)
    {
      _Raw.SetValue(msg);
      _V1.SetValue(v1);
      _V2.SetValue(v2);
      _V3.SetValue(v3);

      _Message.EnqueueFire(EventArgs.Empty, 0);
    }
  }

  #endregion

  #region VMidiInNote

  [VToolBoxItem("Note On/Off", "Note", "Icons.MIDI_IN.png", "Zalrafen.Nodes.Design", ParentItem = typeof(VMidiIn), BaseItem = typeof(VMidiIn))]
  [ClassIcon("Icons.MIDI_IN.png", "Zalrafen.Nodes.Design")]
  [Serializable]
  [Category("I/O")]
  [EditorBrowsable(EditorBrowsableState.Advanced)]
  public class VMidiInNote : VMidiIn, IValueGenerator
  {
    protected VInt32 _Note;
    protected VInt32 _Velocity;
    /// <summary>
    /// Bindable setting. ValidateComponent2 copies it into fireOnZeroVelocity, and the NoteOn
    /// handler reads that copy.
    /// </summary>
    protected VBoolean _FireOnZeroVelocity;

    VStaticEvent _NoteOn;
    VStaticEvent _NoteOff;

    /// <summary>
    /// Snapshots of Note and FireOnZeroVelocity taken during logic-connection validation. The
    /// handlers compare against these copies, so a changed property takes effect only after that
    /// validation runs.
    /// </summary>
    int note;
    bool fireOnZeroVelocity;
    MidiIn myMidiIn;

    protected override BGroup InputGroups
    {
      get
      {
        return base.InputGroups |
          BGroup.LogicConnectionOnly | BGroup.CachedChild | BGroup.RenderOrLogic;
      }
    }

    public VMidiInNote(VSite site, string name)
      : base(site, name)
    {
      _Note = new VInt32(BGroup.LogicConnectionOnly, this, 0);
      _Velocity = new VInt32(BGroup.CachedChild, this, 0);
      // Defaults to true, so a NoteOn with velocity 0 raises NoteOn unless this setting is
      // switched off.
      _FireOnZeroVelocity = new VBoolean(BGroup.LogicConnectionOnly, this, true);
      _NoteOn = new VStaticEvent(BGroup.Logic, this,
        "NoteOn", "Note", "Occurs if a NoteOn message for the specified note received");
      _NoteOff = new VStaticEvent(BGroup.Logic, this,
        "NoteOff", "Note", "Occurs if a NoteOff message for the specified note received");
    }

    [MinMax(0, 127)]
    [VBindable]
    [Category("Note")]
    [DefaultValue(0)]
    public int Note {
      get {
        return _Note.Value;
      }
      set {
        _Note.SetValue(value);
      }
    }

    [DefaultValue(0)]
    [VBindable(VBindableSupport.LogicResultOnly)]
    [Category("Note")]
    [MinMax(0, 127)]
    public int Velocity { get { return _Velocity.Value; } }

    [Category("Note")]
    [VBindable]
    [DefaultValue(true)]
    public bool FireOnZeroVelocity
    {
      get
      {
        return _FireOnZeroVelocity.Value;
      }

      set
      {
        _FireOnZeroVelocity.SetValue(value);
      }
    }

    protected override void Serialize(ISerializer serializer, StreamingContext context)
    {
      // New version 2 serialization
      base.Serialize(serializer, context);
      serializer.WriteVersion(2);
      serializer.Write(_Note);
      serializer.Write(_Velocity);
      serializer.Write(_NoteOn);
      serializer.Write(_NoteOff);

      // Write new parameter after base class serialized
      // This ist neccessary for new parameter will not be deserialized by older versions of Zalrafen
      serializer.Write(_FireOnZeroVelocity);
    }

    protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
    {
      base.Deserialize(deserializer, context);
      // ReadVersion returns the stored version. Data written as version 1 has no flag after the
      // events, so it gets a new value of true, which matches the constructor default.
      short version = deserializer.ReadVersion(2);
      _Note = (VInt32)deserializer.ReadObject();
      _Velocity = (VInt32)deserializer.ReadObject();
      _NoteOn = (VStaticEvent)deserializer.ReadObject();
      _NoteOff = (VStaticEvent)deserializer.ReadObject();
      if (version >= 2)
      {
        _FireOnZeroVelocity = (VBoolean)deserializer.ReadObject();
      }
      else
      {
        _FireOnZeroVelocity = new VBoolean(BGroup.LogicConnectionOnly, this, true);
      }
    }

    protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
    {
      if ((groups & BGroup.LogicConnectionOnly) != 0)
      {
        // Taking the snapshot also resets Velocity to 0, so a new note setting never shows the
        // previous note's velocity.
        note = _Note.Value;
        _Velocity.SetValue(0);
        fireOnZeroVelocity = _FireOnZeroVelocity.Value;
        groups |= BGroup.PreRenderSelf;
      }

      groups = base.ValidateComponent2(renderer, device, groups);

      if ((groups & BGroup.Logic) != 0)
      {
        MidiIn tmp = resMidi.IsValid ? (MidiIn)resMidi.Value : null;
        if (myMidiIn != tmp) {
          if (myMidiIn != null) {
            for (int i = 0; i < 16; ++i) {
              // Both handlers are removed from every channel before the node moves to the new
              // device, and both are attached together below.
              myMidiIn[i].NoteOn -= new NoteOnHandler(VMidiInNote_NoteOn);
              myMidiIn[i].NoteOff -= new NoteOffHandler(VMidiInNote_NoteOff);
            }
          }
          myMidiIn = tmp;
          if (myMidiIn != null && channel>=1 && channel<=16) {
            myMidiIn[channel-1].NoteOn += new NoteOnHandler(VMidiInNote_NoteOn);
            myMidiIn[channel-1].NoteOff += new NoteOffHandler(VMidiInNote_NoteOff);
          }
        }
      }

      if ((groups & BGroup.CachedChild) != 0)
        groups |= BGroup.LogicSelf;
      
      if ((groups & BGroup.RenderOrLogic) != 0 && myMidiIn != null)
        myMidiIn.PurgeMessages();

      return groups;
    }

    void VMidiInNote_NoteOn(MidiIn midiIn, int channel, int timeStamp, int note, int velocity)
    {
      // Example: with Note 60 and FireOnZeroVelocity false, a NoteOn for note 60 at velocity 0
      // returns here with Velocity unchanged and no event. With the flag true, the same message
      // sets Velocity to 0 and queues NoteOn.
      if (note != this.note) return;
      if (!fireOnZeroVelocity && velocity == 0) return;
      _Velocity.SetValue(velocity);
      _NoteOn.EnqueueFire(EventArgs.Empty, 0);
    }

    void VMidiInNote_NoteOff(MidiIn midiIn, int channel, int timeStamp, int note, int velocity)
    {
      // NoteOff has no zero-velocity check. Any release of the watched note updates Velocity and
      // queues NoteOff.
      if (note != this.note) return;
      _Velocity.SetValue(velocity);
      _NoteOff.EnqueueFire(EventArgs.Empty, 0);
    }
  }

  #endregion

  #region VMidiInControlChange

  [VToolBoxItem("Control Change", "CtrlChg", "Icons.MIDI_IN.png", "Zalrafen.Nodes.Design", ParentItem = typeof(VMidiIn), BaseItem = typeof(VMidiIn))]
  [ClassIcon("Icons.MIDI_IN.png", "Zalrafen.Nodes.Design")]
  [Serializable]
  [Category("I/O")]
  [EditorBrowsable(EditorBrowsableState.Advanced)]
  public class VMidiInControlChange : VMidiIn, IValueGenerator
  {
    protected VInt32 _Controller;
    protected VInt32 _Data;

    VStaticEvent _ControlChange;

    /// <summary>
    /// Snapshot of Controller used by the handler. It is refreshed only during logic-connection
    /// validation.
    /// </summary>
    int controller;
    MidiIn myMidiIn;

    protected override BGroup InputGroups
    {
      get
      {
        return base.InputGroups |
          BGroup.LogicConnectionOnly | BGroup.CachedChild | BGroup.RenderOrLogic;
      }
    }

    public VMidiInControlChange(VSite site, string name)
      : base(site, name)
    {
      _Controller = new VInt32(BGroup.LogicConnectionOnly, this, 0);
      _Data = new VInt32(BGroup.CachedChild, this, 0);
      _ControlChange = new VStaticEvent(BGroup.Logic, this,
        "ControlChange", "Controller", "Occurs if a ControlChange message for the specified controller received");
    }

    [MinMax(0, 127)]
    [VBindable]
    [Category("Controller")]
    [DefaultValue(0)]
    public int Controller
    {
      get
      {
        return _Controller.Value;
      }

      set
      {
        _Controller.SetValue(value);
      }
    }

    [MinMax(0, 127)]
    [VBindable(VBindableSupport.LogicResultOnly)]
    [Category("Controller")]
    [DefaultValue(0)]
    public int Data { get { return _Data.Value; } }

    protected override void Serialize(ISerializer serializer, StreamingContext context)
    {
      base.Serialize(serializer, context);
      serializer.WriteVersion(1);
      serializer.Write(_Controller);
      serializer.Write(_Data);
      serializer.Write(_ControlChange);
    }

    protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
    {
      base.Deserialize(deserializer, context);
      deserializer.ReadVersion(1);
      _Controller = (VInt32)deserializer.ReadObject();
      _Data = (VInt32)deserializer.ReadObject();
      _ControlChange = (VStaticEvent)deserializer.ReadObject();
    }

    protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
    {
      if ((groups & BGroup.LogicConnectionOnly) != 0)
      {
        // Data is cleared to 0 when the watched controller is read again, so it reflects only
        // messages for the current controller.
        controller = _Controller.Value;
        _Data.SetValue(0);
        groups |= BGroup.PreRenderSelf;
      }

      groups = base.ValidateComponent2(renderer, device, groups);

      if ((groups & BGroup.Logic) != 0)
      {
        MidiIn tmp = resMidi.IsValid ? (MidiIn)resMidi.Value : null;
        if (myMidiIn != tmp)
        {
          if (myMidiIn != null)
          {
            for (int i = 0; i < 16; ++i)
            {
              // The handler is removed from all 16 channels, because it may have been attached to
              // any of them under an earlier channel setting.
              myMidiIn[i].ControlChange -= new ControlChangeHandler(VMidiIn_ControlChange);
            }
          }
          myMidiIn = tmp;
          if (myMidiIn != null && channel >= 1 && channel <= 16)
          {
            myMidiIn[channel - 1].ControlChange += new ControlChangeHandler(VMidiIn_ControlChange);
          }
        }
      }

      if ((groups & BGroup.CachedChild) != 0)
        groups |= BGroup.LogicSelf;

      if ((groups & BGroup.RenderOrLogic) != 0 && myMidiIn != null)
        myMidiIn.PurgeMessages();
      return groups;
    }

    void VMidiIn_ControlChange(MidiIn midiIn, int channel, int timeStamp, int controller, int data)
    {
      // Example: with Controller 7, a message for controller 7 with data 100 sets Data to 100 and
      // queues ControlChange. A message for controller 1 returns here without changing Data.
      if (controller != this.controller) return;
      _Data.SetValue(data);
      _ControlChange.EnqueueFire(EventArgs.Empty, 0);
    }
  }

  #endregion

  #region VMidiInPolyphonicAftertouch

  [VToolBoxItem("Polyphonic Aftertouch", "PolyAT", "Icons.MIDI_IN.png", "Zalrafen.Nodes.Design", ParentItem = typeof(VMidiIn), BaseItem = typeof(VMidiIn))]
  [ClassIcon("Icons.MIDI_IN.png", "Zalrafen.Nodes.Design")]
  [Serializable]
  [Category("I/O")]
  [EditorBrowsable(EditorBrowsableState.Advanced)]
  public class VMidiInPolyphonicAftertouch : VMidiIn, IValueGenerator
  {
    protected VInt32 _Note;
    protected VInt32 _Pressure;

    VStaticEvent _PolyAT;

    /// <summary>
    /// Snapshot of Note that the aftertouch handler compares incoming notes against.
    /// </summary>
    int note;
    MidiIn myMidiIn;

    protected override BGroup InputGroups
    {
      get
      {
        return base.InputGroups |
          BGroup.LogicConnectionOnly | BGroup.CachedChild | BGroup.RenderOrLogic;
      }
    }

    public VMidiInPolyphonicAftertouch(VSite site, string name)
      : base(site, name)
    {
      _Note = new VInt32(BGroup.LogicConnectionOnly, this, 0);
      _Pressure = new VInt32(BGroup.CachedChild, this, 0);
      _PolyAT = new VStaticEvent(BGroup.Logic, this,
        "PolyAT", "Note", "Occurs if a PolyphonicAftertouch message for the specified note received");
    }

    [MinMax(0, 127)]
    [VBindable]
    [Category("Controller")]
    [DefaultValue(0)]
    public int Note
    {
      get
      {
        return _Note.Value;
      }

      set
      {
        _Note.SetValue(value);
      }
    }

    [Category("Controller")]
    [VBindable(VBindableSupport.LogicResultOnly)]
    [DefaultValue(0)]
    [MinMax(0, 127)]
    public int Pressure { get { return _Pressure.Value; } }

    protected override void Serialize(ISerializer serializer, StreamingContext context)
    {
      base.Serialize(serializer, context);
      serializer.WriteVersion(1);
      serializer.Write(_Note);
      serializer.Write(_Pressure);
      serializer.Write(_PolyAT);
    }

    protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
    {
      base.Deserialize(deserializer, context);
      deserializer.ReadVersion(1);
      _Note = (VInt32)deserializer.ReadObject();
      _Pressure = (VInt32)deserializer.ReadObject();
      _PolyAT = (VStaticEvent)deserializer.ReadObject();
    }

    protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
    {
      if ((groups & BGroup.LogicConnectionOnly) != 0)
      {
        // This follows the same snapshot-and-reset step as the note node: Pressure goes to 0
        // whenever the watched note is read again.
        note = _Note.Value;
        _Pressure.SetValue(0);
        groups |= BGroup.PreRenderSelf;
      }
      groups = base.ValidateComponent2(renderer, device, groups);

      if ((groups & BGroup.Logic) != 0)
      {
        MidiIn tmp = resMidi.IsValid ? (MidiIn)resMidi.Value : null;
        if (myMidiIn != tmp)
        {
          if (myMidiIn != null)
          {
            for (int i = 0; i < 16; ++i)
            {
              myMidiIn[i].PolyphonicAftertouch -= new PolyphonicAftertouchHandler(VMidiIn_PolyphonicAftertouch);
            }
          }
          myMidiIn = tmp;
          if (myMidiIn != null && channel >= 1 && channel <= 16)
          {
            myMidiIn[channel - 1].PolyphonicAftertouch += new PolyphonicAftertouchHandler(VMidiIn_PolyphonicAftertouch);
          }
        }
      }

      if ((groups & BGroup.CachedChild) != 0)
        groups |= BGroup.LogicSelf;
      
      if ((groups & BGroup.RenderOrLogic) != 0 && myMidiIn != null)
        myMidiIn.PurgeMessages();
      return groups;
    }

    void VMidiIn_PolyphonicAftertouch(MidiIn midiIn, int channel, int timeStamp, int note, int pressure)
    {
      // Aftertouch for other notes on the same channel is dropped. Pressure keeps the last value
      // received for the watched note.
      if (note != this.note) return;
      _Pressure.SetValue(pressure);
      _PolyAT.EnqueueFire(EventArgs.Empty, 0);
    }
  }

  #endregion

  #region VMidiInProgramChange

  [VToolBoxItem("Program Change", "PgmChg", "Icons.MIDI_IN.png", "Zalrafen.Nodes.Design", ParentItem = typeof(VMidiIn), BaseItem = typeof(VMidiIn))]
  [ClassIcon("Icons.MIDI_IN.png", "Zalrafen.Nodes.Design")]
  [Serializable]
  [Category("I/O")]
  [EditorBrowsable(EditorBrowsableState.Advanced)]
  public class VMidiInProgramChange : VMidiIn, IValueGenerator
  {
    protected VInt32 _Program;

    VStaticEvent _ProgramChange;

    MidiIn myMidiIn;

    /// <summary>
    /// LogicConnectionOnly is not added because this node has no filter setting to snapshot.
    /// </summary>
    protected override BGroup InputGroups
    {
      get
      {
        return base.InputGroups |
          BGroup.CachedChild | BGroup.RenderOrLogic;
      }
    }

    public VMidiInProgramChange(VSite site, string name) : base(site, name)
    {
      _Program = new VInt32(BGroup.CachedChild, this, 0);
      _ProgramChange = new VStaticEvent(BGroup.Logic, this,
        "ProgramChange", "Program", "Occurs if a ProgramChange message received");
    }

    [VBindable(VBindableSupport.LogicResultOnly)]
    [Category("Program")]
    [DefaultValue(0)]
    [MinMax(0,127)]
    public int Program { get { return _Program.Value; } }

    protected override void Serialize(ISerializer serializer, StreamingContext context)
    {
      base.Serialize(serializer, context);
      serializer.WriteVersion(1);
      serializer.Write(_Program);
      serializer.Write(_ProgramChange);
    }

    protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
    {
      base.Deserialize(deserializer, context);
      deserializer.ReadVersion(1);
      _Program = (VInt32)deserializer.ReadObject();
      _ProgramChange = (VStaticEvent)deserializer.ReadObject();
    }

    protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
    {
      // The base validation runs first here, since no filter snapshot has to happen before it.
      groups = base.ValidateComponent2(renderer, device, groups);

      if ((groups & BGroup.Logic) != 0)
      {
        MidiIn tmp = resMidi.IsValid ? (MidiIn)resMidi.Value : null;
        if (myMidiIn != tmp)
        {
          if (myMidiIn != null)
          {
            for (int i = 0; i < 16; ++i)
            {
              myMidiIn[i].ProgramChange -= new ProgramChangeHandler(VMidiIn_ProgramChange);
            }
          }
          myMidiIn = tmp;
          if (myMidiIn != null && channel >= 1 && channel <= 16)
          {
            myMidiIn[channel - 1].ProgramChange += new ProgramChangeHandler(VMidiIn_ProgramChange);
          }
        }
      }

      if ((groups & BGroup.CachedChild) != 0)
        groups |= BGroup.LogicSelf;

      if ((groups & BGroup.RenderOrLogic) != 0 && myMidiIn != null)
        myMidiIn.PurgeMessages();
      return groups;
    }

    /// <summary>
    /// Every program change on the attached channel is accepted. Program keeps the last value
    /// received until the next message.
    /// </summary>
    void VMidiIn_ProgramChange(MidiIn midiIn, int channel, int timeStamp, int program)
    {
      _Program.SetValue(program);
      _ProgramChange.EnqueueFire(EventArgs.Empty, 0);
    }
  }

  #endregion
}
