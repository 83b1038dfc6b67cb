/*
 * Opens a MIDI input or output device as a managed resource and ties it to a component's device
 * and channel settings. VMidiBase stores a logical device number in group A and a 1-based channel
 * in group B. Validating group A maps the device number through the machine at the site's pipe
 * index. It then asks the resource manager for a VResMidi, built by the nested generator from a PS
 * parameter set. Validating A or B caches the channel and, when the resource holds a MidiIn, moves
 * the per-channel dispatcher callback registration to match. VResMidi owns the opened device and
 * disposes it when the device is replaced or released.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Input;
using Zalrafen.Kernel.IO;

namespace Zalrafen.DeviceIO.MIDI {
  [MetaData]
  public abstract class VMidiBase : VComponent, IValueGenerator, IManagedCategories, IPipeIndexDependant {
    /// <summary>
    /// Logical device number, mapped to a machine device id during group A validation.
    /// </summary>
    protected VInt32 _DeviceID;
    /// <summary>
    /// Backing value for Channel. It sits in group B, so a channel change alone reruns only the
    /// callback registration, not the device lookup.
    /// </summary>
    protected VInt32 zz;
    protected VResMidi resMidi;
    /// <summary>
    /// channel is the last validated Channel value; registeredChannel is the 1-based channel
    /// currently registered with the dispatcher, or 0 when none is.
    /// </summary>
    protected int channel, registeredChannel;
    /// <summary>
    /// Input device the callbacks are registered against; null when the resource holds no input
    /// device.
    /// </summary>
    protected MidiIn myMidiIn;

    /// <summary>
    /// Category order returned by GetSortedCats.
    /// </summary>
    [Localizable(false)]
    readonly static string[] SORTED = new[] { "Device", "Channel" };

    /// <summary>
    /// Selects MidiOut or MidiIn when the resource is requested, and which machine mapping
    /// translates the device number.
    /// </summary>
    protected abstract bool IsOut { get; }

    protected override BGroup InputGroups { get { return BGroup.A | BGroup.B | BGroup.Z; } }

    [VBindable]
    [VCategory("Channel")]
    [DefaultValue(1)]
    [MinMax(1, 16)]
    public int Channel { get { return zz.Value; } set { zz.SetValue(value); } }

    /// <summary>
    /// Device defaults to 0 and channel to 1.
    /// </summary>
    public VMidiBase(VSite site, string name)
      : base(site, name) {
      _DeviceID = new VInt32(BGroup.A | BGroup.Z, this, 0);
      zz = new VInt32(BGroup.B | BGroup.Z, this, 1);
    }


    /// <summary>
    /// Written as version 1, device then channel; Deserialize reads them back in the same order.
    /// </summary>
    protected override void Serialize(ISerializer serializer, StreamingContext context) {
      base.Serialize(serializer, context);
      serializer.WriteVersion(1);
      serializer.Write(_DeviceID);
      serializer.Write(zz);
    }

    protected override void Deserialize(IDeserializer deserializer, StreamingContext context) {
      base.Deserialize(deserializer, context);
      deserializer.ReadVersion(1);
      _DeviceID = (VInt32)deserializer.ReadObject();
      zz = (VInt32)deserializer.ReadObject();
    }

    class RG : IResourceGenerator {
      public static RG SINGLETON = new RG();

      // This needs no device!
      public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device) {
        // The parameter set carries the machine device id and direction. A negative id leaves midi
        // null, which yields a resource whose IsValid is false.
        PS ps = (PS)parameterSet;
        VResMidi resMidi = null;

        MidiBase midi = null;

        if(ps.DeviceID >= 0) {
          try {
            if(ps.IsOutput) {
              try {
                midi = new MidiOut(ps.DeviceID);
              } catch(Exception ex) {
                // Open failures are logged without a popup and leave midi null, so validation
                // still gets a resource back.
                VLog.Error(creator, SR.E20810, ex, VPopup.Never);
              }
            } else {
              try {
                // Input devices are started right after opening; output devices are used as
                // opened.
                midi = new MidiIn(ps.DeviceID, true);
                ((MidiIn)midi).Start();
              } catch(Exception ex) {
                VLog.Error(creator, SR.E20810, ex, VPopup.Never);
              }
            }
          } catch(Exception) {
          }
        }

        // A reused resource keeps its identity, and SetMidi releases its previous device before
        // taking the new one.
        if(reuse==null) {
          resMidi = new VResMidi(manager, midi);
          resMidi.IsProfileDependent = true;
        } else {
          resMidi = (VResMidi)reuse;
          resMidi.SetMidi(midi);
          resMidi.IsProfileDependent = true;
        }

        return resMidi;
      }

      public MemoryPools ResourceMemoryPool { get { return MemoryPools.System; } }
      public Zalrafen.Kernel.Tools.PerfMon.Token PerformanceToken { get { return VResourceManager.VResMiscToken; } }
    }

    /// <summary>
    /// Resource key made of the machine device id and the direction; e.g. PS(3, true) names itself
    /// "Midi OUT DeviceID: 3".
    /// </summary>
    struct PS : IResourcePSName {
      public int DeviceID;
      /// <summary>
      /// Direction held as 0 or 1, read back through IsOutput.
      /// </summary>
      public int _IsOutput;
      public bool IsOutput { get { return _IsOutput != 0; } }
      public PS(int DeviceID, bool IsOutput) { this.DeviceID = DeviceID; _IsOutput = IsOutput ? 1 : 0; }

      [Localizable(false)]
      public override string ToString() {
        return string.Format("Midi {0} DeviceID {1}", (IsOutput ? "OUT" : "IN"), DeviceID);
      }

      #region IResourcePSName Members

      [Localizable(false)]
      public string GetResourcePSName() {
        return string.Format("Midi {0} DeviceID: {1}", (IsOutput ? "OUT" : "IN"), DeviceID);
      }

      #endregion
    }


    #region IManagedCategories Members

    public bool CanSort
    {
      get { return true; }
    }

    /// <summary>
    /// No categories start collapsed.
    /// </summary>
    public string[] GetDefaultCollapsed()
    {
      return null;
    }

    public string[] GetSortedCats()
    {
      return SORTED;
    }

    #endregion

    #region IPipeIndexDependant Members

    /// <summary>
    /// Pipe index recorded at the last group A validation.
    /// </summary>
    Nullable<int> lastPipeIndex;
    /// <summary>
    /// Compares the site's current positive pipe index with lastPipeIndex. Any change, including to
    /// or from null, invalidates group A so the device is looked up again.
    /// </summary>
    public void PipeIndexChanged(Nullable<int> newPipeIndex) {
      if(Site.PipeIndexPositive != lastPipeIndex) {
        Invalidate(BGroup.A);
      }
    }
    #endregion

    protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups) {
      if((groups & BGroup.A) != 0) {
        lastPipeIndex = Site.PipeIndexPositive;
        // Without a pipe index the id is -1, so the generator opens nothing.
        int deviceId = lastPipeIndex.HasValue ?
          (IsOut ?
            Zalrafen.Kernel.Sys.MachineManager.LocalInternal[lastPipeIndex].GetMidiOut(_DeviceID.Value) :
            Zalrafen.Kernel.Sys.MachineManager.LocalInternal[lastPipeIndex].GetMidiIn(_DeviceID.Value)
          ) : -1;

        // Passing the current resMidi lets the manager hand it to the generator as the resource to
        // reuse.
        resMidi = (VResMidi)renderer.ResourceManager.GetResource(
          this,
          resMidi,
          RG.SINGLETON,
          new PS(deviceId, IsOut)
        );
      }

      if((groups & BGroup.B) != 0 || (groups & BGroup.A) != 0) {

        channel = zz.Value;

        // Stays null for output devices and for invalid resources, so output components never
        // register callbacks.
        MidiIn midiIn = null;
        if(resMidi != null && resMidi.IsValid &&
            resMidi.Value is MidiIn) {
          midiIn = (MidiIn)resMidi.Value;
        }

        // On a device change, all 16 channel indices are unregistered from the old device.
        // registeredChannel resets to 0 so the next step registers afresh on the new device.
        if(myMidiIn != midiIn) {
          if(myMidiIn != null) {
            for(int i = 0; i < 16; i++) {
              UnregisterDispatcherCallback(i);
            }
          }
          myMidiIn = midiIn;
          registeredChannel = 0;
        }

        // Registers only a channel in 1..16 that differs from the registered one. E.g.
        // registeredChannel 3 and Channel 5 unregisters index 2, registers index 4 and records 5.
        // An out-of-range channel leaves the previous registration in place.
        if(myMidiIn != null && channel >= 1 && channel <= 16 && channel != registeredChannel) {
          if(channel != registeredChannel && registeredChannel > 0) {
            UnregisterDispatcherCallback(registeredChannel - 1);
          }

          RegisterDispatcherCallback(channel - 1);
          registeredChannel = channel;
        }
      }

      return groups;
    }

    /// <summary>
    /// Hooks called with a 0-based channel index in 0..15; the base implementations do nothing.
    /// </summary>
    internal virtual void RegisterDispatcherCallback(int channelIndex) {
    }

    internal virtual void UnregisterDispatcherCallback(int channelIndex) {
    }
  }

  /// <summary>
  /// Resource wrapper around an opened MIDI device; it holds null when no device could be opened.
  /// </summary>
  public class VResMidi : VResource {
    MidiBase midi;

    /// <summary>
    /// Both checks fail once the device is null or disposed.
    /// </summary>
    public override bool IsValid { get { return midi != null && !midi.IsDisposed; } }
    public override bool IsAlive { get { return midi != null && !midi.IsDisposed; } }
    public override object Value { get { return midi; } }

    /// <summary>
    /// Takes the name from the parameter set when it implements IResourcePSName, as PS does;
    /// otherwise the name is null.
    /// </summary>
    public override ResourceInfo ResourceInformation {
      get {
        var psname = ParameterSet as IResourcePSName;
        string name = null;
        if(psname != null) {
          name = psname.GetResourcePSName();
        }
        return new ResourceInfo(ResourceCategories.Data, name);
      }
    }

    public override ResourceMemoryLoad ResourceMemoryUse {
      get {
        if(midi == null) {
          return ResourceMemoryLoad.None;
        } else {
          return ResourceMemoryLoad.Unknown;
        }
      }
    }

    public MidiBase Midi { get { return midi; } }

    /// <summary>
    /// Releases the current resource through DisposeResource before storing the new device, then
    /// increments generation.
    /// </summary>
    public void SetMidi(MidiBase midi) {
      this.DisposeResource();
      this.midi = midi;
      this.generation++;
    }

    public VResMidi(VResourceManager manager, MidiBase midi) : base(manager, null) { SetMidi(midi); }
    protected override void DisposeResourceInternal() {
      if(midi != null) {
        try {
          this.midi.Dispose();
        } catch {
        }
        // Exceptions from Dispose are swallowed. Clearing the field makes a repeated disposal do
        // nothing and makes IsValid false.
        this.midi = null;
      }
      base.DisposeResourceInternal();
    }
  }
}
