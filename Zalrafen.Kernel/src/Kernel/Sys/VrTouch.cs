/*
 * Tracks VR touch devices (headset, hardware controllers and simulated controllers) and turns each
 * into input event atoms. VrTouchManager.ReadAnc reads fixed-size device records from the pipe's
 * video output stream into VrTouch objects, while Write and RemoveSimController maintain simulated
 * controllers by id. Each VrTouch carries a VrTouchConfig whose updated flag must be set again
 * before every ReadAnc, or that device is deactivated and its config reset. GetEventAtom then
 * derives an add/move/remove touch type and a transformed pose. ControllerUpdated is raised
 * whenever the total device count changes.
 */
using System.Collections.Generic;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using Zalrafen.Kernel.IO;
using res = SR;
using Zalrafen.Kernel.Engine;
using SlimDX;
using Zalrafen.Kernel.Input;
using Zalrafen.Basics;

namespace Zalrafen.Kernel.Sys
{
  /// <summary>
  /// Per-device touch settings supplied from outside the manager; Empty is the all-default value
  /// used to reset a device.
  /// </summary>
  public struct VrTouchConfig
  {
    public static VrTouchConfig Empty;

    public TouchMethodEnum method;
    public TouchGroup group;
    public uint triggermask;
    public float range;
    public float gravity;
    public bool updated;
    /// <summary>
    /// Both matrices are optional; a null value skips that multiplication in GetEventAtom.
    /// </summary>
    public Matrix? cameraOriginInv;
    public Matrix44A? rayMatrix;
  }

  public class VrTouch
  {
    public const uint Simulator    = 0x00001;
    public const uint ButtonsMask  = 0x00002;
    public const uint GripMask     = 0x00004;
    public const uint TrackpadMask = 0x00008;
    public const uint TriggerMask  = 0x00010;
    public const uint OcuBYMask      = 0x00002;
    public const uint OcuAXMask      = 0x00080;
    public const uint OcuJoystickMask= 0x10000;
    public const uint OcuTriggerMask = 0x20000;
    public const uint OcuGripMask    = 0x40000;

    /// <summary>The button that triggers a touch, as its bit in the trigger mask.</summary>
    public enum ButtonType : uint
    {
      Simulator = VrTouch.Simulator,
      GripButton = GripMask,
      TouchpadTouch = TrackpadMask,
      Trigger = TriggerMask,
    }

    /// <summary>Tracked device ids: the head-mounted display is device 0.</summary>
    public enum Device
    {
      Hmd = 0,
    }

    public int id;
    public TrackedDeviceInfo info;

    public VrTouchConfig config;
    public bool deactivated;

    /// <summary>
    /// Example: while deactivated stays false, the first call yields "TouchAdd" and later calls
    /// "TouchMove". The first call after deactivation yields "TouchRemove", and so does every call
    /// after that.
    /// </summary>
    public EventAtomVR GetEventAtom()
    {
      string tt = "TouchRemove";
      if (!lastStateWasActive && IsTouchActiveInternal())
        tt = "TouchAdd";
      else if (lastStateWasActive &&  IsTouchActiveInternal())
        tt = "TouchMove";
      else if (lastStateWasActive &&  !IsTouchActiveInternal())
        tt = "TouchRemove";
      lastStateWasActive = IsTouchActiveInternal();

      var pose = info.matrix.ToSlim();
      // SlimDX multiplies row vectors, so the ray matrix acts in the device's local space before
      // the device pose, and the inverse camera origin is applied last.
      if (config.rayMatrix.HasValue)
      {
        pose = Matrix.Multiply(config.rayMatrix.Value.ToSlim(), pose);
      }
      if (config.cameraOriginInv.HasValue)
      {
        pose = Matrix.Multiply(pose, config.cameraOriginInv.Value);
      }
      // The trigger mask bits are merged into the touched bits, and the mask is also passed on its
      // own.
      return new EventAtomVR(DeviceTypes.VrTouch, id, tt,  (int)config.group, id.ToString(), config.method, config.range, pose,
                             info.buttonsTouched | config.triggermask, info.buttonsPressed, config.triggermask,
                             info.trigger, info.padX, info.padY,
                             config.gravity, info.battery);
    }
    private bool lastStateWasActive;
    /// <summary>
    /// A device that was just deactivated still counts as active until GetEventAtom has reported
    /// its "TouchRemove".
    /// </summary>
    public bool IsTouchActive()
    {
      if (lastStateWasActive)
        return true;
      return IsTouchActiveInternal();
    }
    private bool IsTouchActiveInternal()
    {
      return !deactivated;
    }
  }

  public class VrTouchManager
  {
    internal const int HMD_ID = 3;

    internal List<TrackedDeviceInfo> Reference = new List<TrackedDeviceInfo>();
    internal List<VrTouch> Controller = new List<VrTouch>();
    internal VrTouch Hmd;
    /// <summary>
    /// Keyed by id; created on first Write, so it is null until then.
    /// </summary>
    internal Dictionary<int, VrTouch> SimController { get; private set; }

    public bool HasHWController { get; private set; }
    public bool ControllerUpdated { get; internal set; }
    /// <summary>
    /// Example: a headset, two hardware slots and one simulated controller give 4; trailing
    /// deactivated hardware slots are counted too.
    /// </summary>
    public int ControllerFullCount
    {
      get { int count = 0; if(Hmd != null) count++; if(Controller != null) count += Controller.Count; if(SimController != null) count += SimController.Count; return count; }
    }

    private int Pipe;
    private int prevControllerCount;

    internal VrTouchManager(int pipe, bool hasHWController)
    { Pipe = pipe; HasHWController = hasHWController; }

    internal VrTouch GetControllerForID(int id)
    {
      if(Controller != null)
        foreach(var p in Controller)
          if(p.id == id) return p;
      VrTouch st;
      // The user id is converted with UserToInternalID before the dictionary lookup.
      if(SimController != null && SimController.TryGetValue(VRControllerSimulator.UserToInternalID(id), out st))
        return st;
      if(Hmd != null)
        if(Hmd.id == id)
          return Hmd;
      return null;
    }

    public void ReadAnc()
    {
      // Without hardware only simulated controllers are ever present.
      if(!HasHWController)
        return;
      var outStream = MachineManager.LocalInternal[Pipe].GetVideoOut();

      TrackedDeviceInfo state;
      state = new TrackedDeviceInfo();

      int idx;
      if(ReadAnc(outStream, Misc.FourCC(84, 68, 72, 77), 0, ref state))
      {
        if(Hmd == null)
        {
          Hmd = new VrTouch();
          ControllerUpdated = true;
        }
        // The stored pressed bits are kept, because the record just read would overwrite them.
        uint press = Hmd.info.buttonsPressed;
        Hmd.info = state;
        Hmd.info.buttonsPressed = press;
        Hmd.id = HMD_ID;
        // Deactivates the device unless its config was refreshed since the last read; clearing
        // updated afterwards means it must be refreshed again before the next read.
        Hmd.deactivated = !Hmd.config.updated;
        if(!Hmd.config.updated)
          Hmd.config = VrTouchConfig.Empty;
        Hmd.config.updated = false;
      }

      idx = 0;
      // Reference entries are overwritten by index; entries past the last one read are left as
      // they were.
      while(ReadAnc(outStream, Misc.FourCC(84, 68, 82, 70), idx, ref state))
      {
        if(Reference.Count == idx)
          Reference.Add(state);
        else
          Reference[idx] = state;
        idx++;
      }

      idx = 0;
      // The three controller record kinds share idx, so they fill consecutive slots: two of the
      // first kind take slots 0 and 1, and one of the next kind takes slot 2.
      while(ReadAnc(outStream, Misc.FourCC(84, 68, 86, 49), idx, ref state))
      {
        if(Controller.Count == idx)
        {
          Controller.Add(new VrTouch());
        }

        // A trigger value of 0.999 or more is reported as a pressed trigger bit; the second record
        // kind does not get this step.
        if(state.trigger >= 0.999f)
          state.buttonsPressed |= VrTouch.TriggerMask;
        else
          state.buttonsPressed &= ~VrTouch.TriggerMask;

        Controller[idx].id = idx;
        Controller[idx].info = state;
        Controller[idx].deactivated = !Controller[idx].config.updated;
        if(!Controller[idx].config.updated)
          Controller[idx].config = VrTouchConfig.Empty;
        Controller[idx].config.updated = false;

        idx++;
        if(ControllerFullCount != prevControllerCount)
        {
          ControllerUpdated = true;
          prevControllerCount = ControllerFullCount;
        }
      }
      while(ReadAnc(outStream, Misc.FourCC(84, 68, 79, 49), idx, ref state))
      {
        if(Controller.Count == idx)
          Controller.Add(new VrTouch());

        Controller[idx].id = idx;
        Controller[idx].info = state;
        Controller[idx].deactivated = !Controller[idx].config.updated;
        if(!Controller[idx].config.updated)
          Controller[idx].config = VrTouchConfig.Empty;
        Controller[idx].config.updated = false;

        idx++;
        if(ControllerFullCount != prevControllerCount)
        {
          ControllerUpdated = true;
          prevControllerCount = ControllerFullCount;
        }
      }
      while(ReadAnc(outStream, Misc.FourCC(84, 68, 83, 49), idx, ref state))
      {
        if(Controller.Count == idx)
        {
          Controller.Add(new VrTouch());
        }

        if(state.trigger >= 0.999f)
          state.buttonsPressed |= VrTouch.TriggerMask;
        else
          state.buttonsPressed &= ~VrTouch.TriggerMask;

        Controller[idx].id = idx;
        Controller[idx].info = state;
        Controller[idx].deactivated = !Controller[idx].config.updated;
        if(!Controller[idx].config.updated)
          Controller[idx].config = VrTouchConfig.Empty;
        Controller[idx].config.updated = false;

        idx++;
        if(ControllerFullCount != prevControllerCount)
        {
          ControllerUpdated = true;
          prevControllerCount = ControllerFullCount;
        }
      }
      // Slots not filled this time are kept but reset and deactivated, so this method never
      // shrinks Controller.
      for(; idx < Controller.Count; idx++)
      {
        Controller[idx].config = new VrTouchConfig();
        Controller[idx].deactivated = true;
      }
    }
    /// <summary>
    /// Only a record of exactly 96 bytes is pinned and marshalled into state; any other result
    /// leaves state unchanged and returns false, which ends the reading loops.
    /// </summary>
    bool ReadAnc(Video.VideoPipe.StreamInfo outStream, uint fourcc, int index, ref TrackedDeviceInfo state)
    {
      var data = outStream.ReceiveAnc(fourcc, index, false);
      if(data != null && data.Length == 96)
      {
        var h = GCHandle.Alloc(data, GCHandleType.Pinned);
        state = (TrackedDeviceInfo)Marshal.PtrToStructure(h.AddrOfPinnedObject(), typeof(TrackedDeviceInfo));
        h.Free();
        return true;
      }
      return false;
    }

    /// <summary>
    /// Creates the simulated controller on first use and replaces its id, config, info and
    /// deactivated flag on each call.
    /// </summary>
    internal void Write(int id, VrTouchConfig config, TrackedDeviceInfo info, bool deactivate = false)
    {
      if(SimController == null)
        SimController = new Dictionary<int, VrTouch>();
      VrTouch controller;
      if(!SimController.TryGetValue(id, out controller))
      {
        controller = new VrTouch();
        SimController.Add(id, controller);
      }
      controller.id = id;
      controller.config = config;
      controller.info = info;
      controller.deactivated = deactivate;

      if(ControllerFullCount != prevControllerCount)
      {
        ControllerUpdated = true;
        prevControllerCount = ControllerFullCount;
      }
    }
    internal void RemoveSimController(int id)
    {
      if(SimController == null)
        return;
      SimController.Remove(id);
      if(ControllerFullCount != prevControllerCount)
      {
        ControllerUpdated = true;
        prevControllerCount = ControllerFullCount;
      }
    }
    /// <summary>
    /// The dictionary itself is kept, so SimController stays non-null afterwards.
    /// </summary>
    internal void ClearSimController()
    {
      if(SimController != null)
        SimController.Clear();
    }
  }
}
