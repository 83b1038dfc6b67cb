/*
 * Abstract base for touch-driven scene nodes. It holds the shared configuration values (behavior
 * apply, reset on load, control enabled, touch group filter), the bindable touch-state outputs and
 * the four touch events, and its nested ABS runtime node turns per-frame touch entries into enter,
 * press, release and leave state. ABS writes straight into the outer node's private touch lists
 * and V-values, while the outer node copies configuration into plain properties during
 * ValidateComponent2 when group A is validated. Resets are deferred: ResetInvoke, or loading with
 * ResetOnLoad on, only sets a flag, and the next ValidateComponent2 unregisters the gesture's
 * touches and runs OnGestureReset. ABS also offers ray-plane mapping, radial angle unwrapping and
 * space transforms for subclasses.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Drawing.Design;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using SlimDX;
using Zalrafen.Designer.Shared;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Input;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Tools;
using Vector2 = SlimDX.Vector2;
using Vector3 = SlimDX.Vector3;
using Vector4 = SlimDX.Vector4;

namespace Zalrafen.Basics
{
  [MetaData]
  public abstract class GestureBase : VSingleLinkable
  {
    #region VObj<...> and VProps<...> declarations

    protected VBoolean _BehaviorApply;
    protected VBoolean _ResetOnLoad;
    protected VBoolean _ControlEnabled;
    protected VInt32 _TouchGroupFilter;
    protected VStaticMethod _Reset;
    protected VBoolean _TouchInside;
    protected VBoolean _TouchPressed;
    protected VBoolean _TouchProcessing;
    protected VEvent _TouchEnter;
    protected VEvent _TouchBegin;
    protected VEvent _TouchEnd;
    protected VEvent _TouchLeave;

    /// <summary>
    /// Touches currently over the gesture, each stored once; the first one added fires TouchEnter
    /// and removing the last fires TouchLeave. Serialize does not write it, so OnDeserialization
    /// recreates it empty.
    /// </summary>
    private List<Touch> EnteredTouches;
    /// <summary>
    /// Touches currently pressed (pressure &gt;= 0), each stored once; the count going from 0 to 1
    /// or back to 0 toggles TouchPressed.
    /// </summary>
    private List<Touch> PressedTouches;

    #endregion

    #region Touch-Handling stuff

    public abstract bool IsGestureActive { get; }

    /// <summary>
    /// Backing field for IsGestureProcessing; in this class it is assigned only through that
    /// setter, so the matching event always fires on a change.
    /// </summary>
    private bool _IsGestureProcessing = false;

    protected override BGroup InputGroups
    {
      get { return BGroup.A | BGroup.B | BGroup.Z; }
    }

    #endregion

    #region Properties to the exterior

    [VCategory("Behavior")]
    [DefaultValue(true)]
    [Sort(1,0)]
    public bool BehaviorApply
    {
      get { return _BehaviorApply.Value; }
      set { _BehaviorApply.SetValue(value); }
    }

    [VCategory("Reset")]
    [DefaultValue(true)]
    [Sort(1, 0)]
    public bool ResetOnLoad
    {
      get { return _ResetOnLoad.Value; }
      set { _ResetOnLoad.SetValue(value); }
    }

    [VCategory("Control")]
    [DefaultValue(true)]
    [Sort(1, 0)]
    public bool ControlEnabled
    {
      get { return _ControlEnabled.Value; }
      set { _ControlEnabled.SetValue(value); }
    }

    [VCategory("Control")]
    [DefaultValue(1)]
    [MinMax(0, 1)]
    [Sort(3, 0)]
    public TouchGroup TouchGroupFilter
    {
      get { return (TouchGroup) _TouchGroupFilter.Value; }
      set { _TouchGroupFilter.SetValue((int) value); }
    }

    #region Reset

    /// <summary>
    /// Target of the _Reset static method value, which names "ResetInvoke". The reset is only
    /// scheduled here and runs at the next ValidateComponent2, which invalidating BGroup.All
    /// requests; subclasses can veto it through IsResetWhileTouchAllowed.
    /// </summary>
    [VCategory("Reset")]
    [ManagedIcon("AppIcons.Misc.Reset")]
    public void ResetInvoke(object sender, EventArgs e)
    {
      if (IsResetWhileTouchAllowed())
      {
        ScheduledResetOfGesture = true;
        Invalidate(BGroup.All);
      }
    }

    #endregion

    #region Touch-Events

    [VBindable(VBindableSupport.Source)]
    [VCategory("Control")]
    public bool TouchInside
    {
      get { return _TouchInside.Value; }
    }
    [VBindable(VBindableSupport.Source)]
    [VCategory("Control")]
    public bool TouchPressed
    {
      get { return _TouchPressed.Value; }
    }
    [VBindable(VBindableSupport.Source)]
    [VCategory("Control")]
    public bool TouchProcessing
    {
      get { return _TouchProcessing.Value; }
    }

    #endregion

  /// <summary>
  /// Local-space plane positions set by ABS.UpdateLocalPlaneOffsets and read by the ray-plane
  /// intersection: XY holds a local Z value, XZ a local Y and YZ a local X.
  /// </summary>
  protected float XYMappingPlaneOffset { get; set; }
  protected float XZMappingPlaneOffset { get; set; }
  protected float YZMappingPlaneOffset { get; set; }

  #endregion

    #region Fields
    /// <summary>
    /// Set by ResetInvoke, or by OnDeserialization when ResetOnLoad is on, and cleared by
    /// ValidateComponent2 when it performs the reset.
    /// </summary>
    private bool ScheduledResetOfGesture { get; set; }
    /// <summary>
    /// Set together with a load-time reset; this class only sets it and never clears or reads it.
    /// </summary>
    protected bool ResetOnLoadJumpAnim { get; set; }

    /// <summary>
    /// Only real changes have effects: false to true enqueues TouchBegin, true to false enqueues
    /// TouchEnd, and both mirror the value into the bindable TouchProcessing output and invalidate
    /// group B. Setting the current value again does nothing.
    /// </summary>
    public bool IsGestureProcessing { 
      get { return _IsGestureProcessing; } 
      set 
      { 
        if(value != _IsGestureProcessing)
        {
          if (value == true) _TouchBegin.EnqueueFire(EventArgs.Empty); else _TouchEnd.EnqueueFire(EventArgs.Empty);
          _TouchProcessing.SetValue(value);
          Invalidate(BGroup.B);
          _IsGestureProcessing = value; 
        }
      } 
    }
    /// <summary>
    /// Reads the ControlEnabled property live, not a copy taken during validation.
    /// </summary>
    public bool IsGestureEnabled { 
      get { return ControlEnabled; }
    }
    /// <summary>
    /// Plain copies of BehaviorApply and TouchGroupFilter, refreshed by ValidateComponent2 whenever
    /// group A is validated; GestureExcluder.ABS reads GroupFilter rather than the V-value.
    /// </summary>
    public bool IsBehaviorApplied { get; set; }
    public TouchGroup GroupFilter { get; set; }

    #endregion

    #region NodeBase implementation

    /// <summary>
    /// Configuration values are registered in groups A, B and Z, while every touch output and event
    /// uses group b, which ValidateComponent2 adds whenever B is validated.
    /// </summary>
    public GestureBase(VSite site, string name) : base(site, name)
    {
      _BehaviorApply = new VBoolean(BGroup.A | BGroup.Z, this, true);
      _ResetOnLoad = new VBoolean(BGroup.A, this, true);
      _ControlEnabled = new VBoolean(BGroup.A | BGroup.B | BGroup.Z, this, true);
      _TouchGroupFilter = new VInt32(BGroup.A | BGroup.Z, this, (int)TouchGroup.Default);
      _Reset = new VStaticMethod(BGroup.A | BGroup.B | BGroup.Z, this, "Reset", "ResetInvoke");
      _TouchEnter = new VStaticEvent(BGroup.b, this, "TouchEnter", "Control", SR.Touch_descr_TouchEnter, "*");
      _TouchBegin = new VStaticEvent(BGroup.b, this, "TouchBegin", "Control", SR.Touch_descr_TouchBegin, "*");
      _TouchEnd = new VStaticEvent(BGroup.b, this, "TouchEnd", "Control", SR.Touch_descr_TouchEnd, "*");
      _TouchLeave = new VStaticEvent(BGroup.b, this, "TouchLeave", "Control", SR.Touch_descr_TouchLeave, "*");
      _TouchInside = new VBoolean(BGroup.b, this, false);
      _TouchPressed = new VBoolean(BGroup.b, this, false);
      _TouchProcessing = new VBoolean(BGroup.b, this, false);

      _BehaviorApply.Favored = true;
      _Reset.Favored = true;

      EnteredTouches = new List<Touch>();
      PressedTouches = new List<Touch>();
    }

    /// <summary>
    /// Writes version 4, then each V-value in a fixed order that Deserialize must read back
    /// identically; _TouchGroupFilter comes last because Deserialize reads it only for version 4
    /// and later.
    /// </summary>
    protected override void Serialize(ISerializer serializer, StreamingContext context)
    {
      base.Serialize(serializer, context);

      serializer.WriteVersion(4);

      serializer.Write(_BehaviorApply);
      serializer.Write(_ResetOnLoad);
      serializer.Write(_ControlEnabled);
      serializer.Write(_Reset);
      serializer.Write(_TouchEnter);
      serializer.Write(_TouchBegin);
      serializer.Write(_TouchEnd);
      serializer.Write(_TouchLeave);
      serializer.Write(_TouchInside);
      serializer.Write(_TouchPressed);
      serializer.Write(_TouchProcessing);
      serializer.Write(_TouchGroupFilter);
    }

    protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
    {
      base.Deserialize(deserializer, context);

      // ReadVersion returns the stored version, used below to choose how the filter is obtained.
      var ver = deserializer.ReadVersion(4);

      _BehaviorApply = (VBoolean)deserializer.ReadObject();
      _ResetOnLoad = (VBoolean)deserializer.ReadObject();
      _ControlEnabled = (VBoolean)deserializer.ReadObject();
      _Reset = (VStaticMethod)deserializer.ReadObject();
      _TouchEnter = (VEvent)deserializer.ReadObject();
      _TouchBegin = (VEvent)deserializer.ReadObject();
      _TouchEnd = (VEvent)deserializer.ReadObject();
      _TouchLeave = (VEvent)deserializer.ReadObject();
      _TouchInside = (VBoolean)deserializer.ReadObject();
      _TouchPressed = (VBoolean)deserializer.ReadObject();
      _TouchProcessing = (VBoolean)deserializer.ReadObject();
      // Older streams lack the touch group filter, so a default one is created and late data "TG"
      // is registered as true; GestureExcluder checks that flag to substitute TouchGroup.ALL.
      if (ver < 4)
      {
        _TouchGroupFilter = new VInt32(BGroup.A | BGroup.Z, this, (int)TouchGroup.Default);
        deserializer.AddLateData(this, "TG", true);
      }
      else
      {
        _TouchGroupFilter = (VInt32)deserializer.ReadObject();
      }
    }

    /// <summary>
    /// The touch lists are recreated empty since they are not stored, and _ResetOnLoad is put back
    /// in group A whatever was loaded. With ResetOnLoad on, a reset and ResetOnLoadJumpAnim are
    /// scheduled so the loaded gesture is reset at its next validation.
    /// </summary>
    protected override void OnDeserialization(Object sender)
    {
      base.OnDeserialization(sender);

      EnteredTouches = new List<Touch>();
      PressedTouches = new List<Touch>();

      _ResetOnLoad.SetBGroup(BGroup.A);
      if (_ResetOnLoad.Value)
      {
        ScheduledResetOfGesture = true;
        ResetOnLoadJumpAnim = true;
      }
    }

    /// <summary>
    /// Group A copies configuration into IsBehaviorApplied and GroupFilter, group B adds b so the
    /// touch outputs are validated too, and a scheduled reset runs regardless of which groups are
    /// set.
    /// </summary>
    protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
    {
      groups = base.ValidateComponent2(renderer, device, groups);

      if ((groups & BGroup.A) != 0)
      {
        IsBehaviorApplied = _BehaviorApply.Value;
        GroupFilter = (TouchGroup) _TouchGroupFilter.Value;
      }

      if ((groups & BGroup.B) != 0)
      {
        groups |= BGroup.b;
      }

      if (ScheduledResetOfGesture)
      {
        ScheduledResetOfGesture = false;
        // The input manager is told to drop this gesture's touches before OnGestureReset clears
        // the local state.
        renderer.InputManager.UnregisterTouchesForGesture(renderer, device, this);
        OnGestureReset();
      }

      return (groups);
    }
    #endregion

    #region Default implementations

    /// <summary>
    /// Clears the processing flag through IsGestureProcessing, so a gesture that was processing
    /// enqueues TouchEnd, then sets the bindable outputs to false and invalidates everything.
    /// </summary>
    protected virtual void OnGestureReset()
    {
      IsGestureProcessing = false;
      _TouchInside.SetValue(false);
      _TouchPressed.SetValue(false);
      _TouchProcessing.SetValue(false);
      Invalidate(BGroup.All);
    }

    protected virtual bool IsTouchWhileResetAllowed()
    {
      return true;
    }

    /// <summary>
    /// Gate consulted by ResetInvoke; returning false turns the Reset method into a no-op.
    /// </summary>
    protected virtual bool IsResetWhileTouchAllowed()
    {
      return true;
    }

    #endregion

    #region Absnode

    /// <summary>
    /// Runtime counterpart of the node. It keeps the owning GestureBase and edits its private touch
    /// lists and outputs directly; subclasses supply the mapping type, touch binding and type
    /// filtering, and react through the TouchHasBegun, TouchHasMoved and TouchHasEnded hooks.
    /// </summary>
    public abstract class ABS : AbsNode, IAbsGesture
    {
      protected GestureBase gestureBase;
      public ABS(GestureBase gestureBase) : base(gestureBase)
      {
        this.gestureBase = gestureBase;
      }

      /// <summary>
      /// Drops every tracked touch at once and clears both outputs; TouchLeave is enqueued even
      /// when no touch was inside.
      /// </summary>
      public virtual void ReleaseAllTouches()
      {
        gestureBase.PressedTouches.Clear();
        gestureBase.EnteredTouches.Clear();
        gestureBase._TouchPressed.SetValue(false);
        gestureBase._TouchInside.SetValue(false);
        gestureBase._TouchLeave.EnqueueFire(EventArgs.Empty);
        gestureBase.Invalidate(BGroup.B);
      }

      /// <summary>
      /// Called when a touch starts over the gesture. An empty EnteredTouches means this is the
      /// first touch, which fires TouchEnter and sets TouchInside; the touch is added once, then
      /// handled as an update so a touch already pressed in this frame also starts a press.
      /// </summary>
      public virtual void HandleTouchBegin(VRenderer renderer, DeviceMultiTouch.TouchEventEntry teEntry)
      {
        if (gestureBase.IsDisposed) return;

        if (gestureBase.EnteredTouches.Count == 0) // first touch, inside gesture area
        {
          gestureBase._TouchEnter.EnqueueFire(EventArgs.Empty); // touch *entered* node mesh -> dispatch entered event
          gestureBase._TouchInside.SetValue(true);
          gestureBase.Invalidate(BGroup.B);
        }
        if(!gestureBase.EnteredTouches.Contains(teEntry.Touch))
          gestureBase.EnteredTouches.Add(teEntry.Touch);

        HandleTouchUpdate(renderer, teEntry);
      }

      /// <summary>
      /// Classifies the touch by pressure sign, a negative value meaning not pressed: previous &lt;
      /// 0 and current &gt;= 0 is a press, both &gt;= 0 a move, previous &gt;= 0 and current &lt; 0
      /// a release, and both negative does nothing. For example previous -1 and current 0.3 adds
      /// the touch to PressedTouches and calls TouchHasBegun.
      /// </summary>
      public virtual void HandleTouchUpdate(VRenderer renderer, DeviceMultiTouch.TouchEventEntry teEntry)
      {
        if (gestureBase.IsDisposed) return;

        // get received touch event information
        var touch = teEntry.Touch;

        float lastFramePressure = renderer.InputManager.GetPreviousTouchPressure(touch);
        float currentFramePressure = teEntry.Pressure;

        // Touch press detection
        if (lastFramePressure < 0.0f && currentFramePressure >= 0.0f) // yes, fresh activity here
        {
          // add new entry in tracked touches list
          if (!gestureBase.PressedTouches.Contains(touch))
          {
            // Only the first pressed touch flips TouchPressed, so a second finger does not signal
            // it again.
            if (gestureBase.PressedTouches.Count == 0)
            {
              gestureBase._TouchPressed.SetValue(true);
              gestureBase.Invalidate(BGroup.B);
            }
            gestureBase.PressedTouches.Add(touch);
          }
          TouchHasBegun(renderer, teEntry);
        }

        // Still pressed in this frame
        else if (lastFramePressure >= 0.0f && currentFramePressure >= 0.0f)
        {
          TouchHasMoved(renderer, teEntry);
        }

          // Release detected
        else if (lastFramePressure >= 0.0f && currentFramePressure < 0.0f) // in-the-air or canceled
        {
          if (gestureBase.PressedTouches.Contains(touch))
          {
            gestureBase.PressedTouches.Remove(touch);
            if (gestureBase.PressedTouches.Count == 0)
            {
              gestureBase._TouchPressed.SetValue(false);
              gestureBase.Invalidate(BGroup.B);
            }
          }
          // The hook runs with isCanceled false even when the touch was not in PressedTouches.
          TouchHasEnded(renderer, teEntry, false);
        }
      }

      /// <summary>
      /// Final removal of a touch. The end hook runs only if the touch was pressed last frame and
      /// the subclass reports it bound, passing isCanceled on; the touch then leaves both lists,
      /// and emptying EnteredTouches clears TouchInside and enqueues TouchLeave.
      /// </summary>
      public virtual void HandleTouchRemove(VRenderer renderer, DeviceMultiTouch.TouchEventEntry teEntry, bool isCanceled)
      {
        if (gestureBase.IsDisposed) return;

        var lastFramePressure = renderer.InputManager.GetPreviousTouchPressure(teEntry.Touch);
        if (lastFramePressure >= 0.0f && HasBoundTouch(teEntry.Touch)) TouchHasEnded(renderer, teEntry, isCanceled);

        if (gestureBase.PressedTouches.Contains(teEntry.Touch))
        {
          gestureBase.PressedTouches.Remove(teEntry.Touch);
          
          if (gestureBase.PressedTouches.Count == 0)
          {
            gestureBase._TouchPressed.SetValue(false);
            gestureBase.Invalidate(BGroup.B);
          }
        }

        if (gestureBase.EnteredTouches.Contains(teEntry.Touch))
        {
          gestureBase.EnteredTouches.Remove(teEntry.Touch);
          if (gestureBase.EnteredTouches.Count == 0)
          {
            gestureBase._TouchInside.SetValue(false);
            gestureBase.Invalidate(BGroup.B);
            gestureBase._TouchLeave.EnqueueFire(EventArgs.Empty);
          }
        }
      }

      public abstract GestureMappingType GetGestureMappingType();

      /// <summary>
      /// Lets HandleTouchRemove decide whether this gesture owns the touch and so must call
      /// TouchHasEnded.
      /// </summary>
      public abstract bool HasBoundTouch(Touch touch);

      public abstract bool CanHandleTouchType(Touch.TouchType type, TouchGroup touchGroup, TouchMethodEnum touchMethod);

      protected static Viewport VR_THRES_VP = new Viewport(0, 0, 1920, 1080);
      /// <summary>
      /// Selects which local coordinate plane a touch ray is intersected with; the values are fixed
      /// at 0, 1 and 2.
      /// </summary>
      protected enum MappingPlane : int { XY = 0, XZ = 1, YZ = 2 }
      /// <summary>
      /// Hooks called by HandleTouchUpdate for press, move and release and by HandleTouchRemove for
      /// a bound touch; empty by default.
      /// </summary>
      protected virtual void TouchHasBegun(VRenderer renderer, DeviceMultiTouch.TouchEventEntry teEntry) {}
      protected virtual void TouchHasMoved(VRenderer renderer, DeviceMultiTouch.TouchEventEntry teEntry) { }
      protected virtual void TouchHasEnded(VRenderer renderer, DeviceMultiTouch.TouchEventEntry teEntry, bool isCanceled) { }

      #region Helper-Methods

      /// <summary>
      /// Saves the local position of the input planes in all three dimensions.
      /// </summary>
      protected void UpdateLocalPlaneOffsets(Vector3 worldPosition)
      {
        // The inverted absolute world matrix takes the world position into gesture-local space;
        // its X, Y and Z then give the YZ, XZ and XY plane offsets through that point, all three
        // set so any plane can be intersected later.
        Matrix worldMatrix = RetrieveAbsoluteWorldMatrix(true);
        worldMatrix.Invert();

        Vector3 localPosition = Vector3.TransformCoordinate(worldPosition, worldMatrix);

        // we need plane offsets in all three dimensions to handle vector to plane
        // intersections with multiple TouchGroup objects
        ((GestureBase) Linkable).XYMappingPlaneOffset = localPosition.Z;
        ((GestureBase) Linkable).XZMappingPlaneOffset = localPosition.Y;
        ((GestureBase) Linkable).YZMappingPlaneOffset = localPosition.X;
      }

      /// <summary>
      /// Non-controller touches use their normalized screen X and Y. Controller touches either cast
      /// their ray, brought into object space with the world matrix, against the plane, or, without
      /// a ray, use the controller position transformed by the inverse world matrix, which always
      /// succeeds. The out value holds gesture-local coordinates.
      /// </summary>
      protected bool MapTouchToLocalPlane(
        VDevice device, DeviceMultiTouch.TouchEventEntry teEntry, MappingPlane plane, out Vector3 worldPosition)
      {
        if(teEntry.Type != Touch.TouchType.Controller)
          return MapTouchToLocalPlane(device, teEntry.X, teEntry.Y, plane, out worldPosition);
        
        Matrix worldMatrix = RetrieveAbsoluteWorldMatrix(false);
        Vector3 rayDir = new Vector3(), rayPos = new Vector3();

        if (teEntry.IsRayIntersection)
        {
          teEntry.GetRayVectorsInObjectSpace(ref worldMatrix, ref rayPos, ref rayDir);
          return MapTouchToLocalPlaneCore(rayDir, rayPos, plane, out worldPosition);
        }
        else
        {
          worldMatrix.Invert();
          worldPosition = Vector3.TransformCoordinate(teEntry.ControllerPosition, worldMatrix);
          return true;
        }
      }

      /// <summary>
      /// Takes a touch screen position and transforms it into object space coordinates on the gestures plane (e.g. mouse down over TouchSurface -> screen position -> object space)
      /// </summary>
      protected bool MapTouchToLocalPlane(
        VDevice device, float touchX, float touchY, MappingPlane plane, out Vector3 worldPosition)
      {
        worldPosition = new Vector3(0,0,0);
        Matrix worldMatrix = RetrieveAbsoluteWorldMatrix(false);
        Matrix projectionMatrix = RetrieveAbsoluteProjectionMatrix(true, device);
        Matrix viewMatrix = RetrieveAbsoluteViewMatrix(false);

        // Touch coordinates are fractions of the viewport: in ClusterLocalPreview mode the preview
        // viewport scales them, otherwise the device's cluster viewport. For example 0.5 and 0.25
        // on a 1920 by 1080 viewport give pixel 960, 270.
        Viewport vp;
        if (MachineManager.LocalInternal[gestureBase.Site.PipeIndexPositive].RenderSetupMode == VRenderSetupMode.ClusterLocalPreview)
          vp = MachineManager.LocalInternal[gestureBase.Site.PipeIndexPositive].RenderSetup.ClusterPreviewViewport;
        else
          vp = device.RenderSetupClusterViewport;

        Viewport vpEx = RetrieveAbsoluteViewport(false, device);

        Vector2 touchScreenPos = new Vector2(touchX * vp.Width, touchY * vp.Height);
        Vector3 rayPos = new Vector3(touchScreenPos.X, touchScreenPos.Y, 0.0f);
        Vector3 rayTarget = new Vector3(touchScreenPos.X, touchScreenPos.Y, 1.0f);

        // Unprojecting the pixel at depth 0 and at depth 1 with vpEx and the projection, view and
        // world matrices gives a near and a far point; their difference is the unnormalized ray
        // direction.
        rayPos = VMath.Unproject(rayPos, vpEx, projectionMatrix, viewMatrix, worldMatrix);

        rayTarget = VMath.Unproject(rayTarget, vpEx, projectionMatrix, viewMatrix, worldMatrix) - rayPos;

        return MapTouchToLocalPlaneCore(rayTarget, rayPos, plane, out worldPosition);
      }

      /// <summary>
      /// Intersects the ray with the chosen plane at its stored offset. A direction component below
      /// 1e-5 in magnitude along the plane normal means the ray is parallel and fails. d = (offset
      /// - origin) / direction is in units of the direction vector: offset 0, origin Z 10 and
      /// direction Z -2 give d 5 and a point with Z 0; a negative d lies behind the ray origin and
      /// is rejected.
      /// </summary>
      private bool MapTouchToLocalPlaneCore(Vector3 rayDir, Vector3 rayPos, MappingPlane plane, out Vector3 worldPosition)
      {
        worldPosition = Vector3.Zero;

        // is plane containing mouse position parallel to gesture input plane?

        if (plane == MappingPlane.XY && Math.Abs(rayDir.Z) < 1e-5) return false;
        if (plane == MappingPlane.XZ && Math.Abs(rayDir.Y) < 1e-5) return false;
        if (plane == MappingPlane.YZ && Math.Abs(rayDir.X) < 1e-5) return false;

        // ray-plane intersection

        float d = 0.0f;

        switch (plane)
        {
          case MappingPlane.XY: d = (((GestureBase) Linkable).XYMappingPlaneOffset - rayPos.Z) / rayDir.Z; break;
          case MappingPlane.XZ: d = (((GestureBase) Linkable).XZMappingPlaneOffset - rayPos.Y) / rayDir.Y; break;
          case MappingPlane.YZ: d = (((GestureBase) Linkable).YZMappingPlaneOffset - rayPos.X) / rayDir.X; break;
        }

        // intersection behind camera - not interested
        if (d < 0) return false;

        // found a position on the local gesture plane
        worldPosition = rayPos + (rayDir * d);

        return true;
      }

    
    /// <summary>
    /// Calculates angle at radial mapping rotation gestures considering previously traveled circle distance to keep it consistent and correct.
    /// </summary>
    /// <param name="localPositionX">Local touch space x coordinate.</param>
    /// <param name="localPositionY">Local touch space y coordinate.</param>
    /// <param name="previousAngle">Previously traveled angle.</param>
    /// <param name="angle">Output angle - result.</param>
    protected bool MapLocalPointToRadialMapping(float localPositionX, float localPositionY, float previousAngle, out float angle)
        {
            if (System.Math.Abs(localPositionX) < 1.0e-5f && System.Math.Abs(localPositionY) < 1.0e-5f)
            {
                angle = 0.0f;
                return false;
            }

            angle = (float)((System.Math.Atan2(localPositionY, localPositionX) / System.Math.PI) * 180.0);

            float prevAngleModulus = previousAngle % 360.0f;
            if (previousAngle < 0.0f)
            {
                if ((angle >= 90.0f && angle <= 180.0f) && (prevAngleModulus <= -90.0f || prevAngleModulus >= 0.0f) ||
                    (prevAngleModulus >= -270.0f && prevAngleModulus <= -180.0f && angle >= 0.0f && angle <= 90.0f ||
                     prevAngleModulus >= -360.0f && prevAngleModulus <= -270.0f && angle >= -90.0f))
                {
                    // Example: previous -170 (modulus -170, no whole turns) and raw 175 cross the
                    // seam going negative, giving -360 + 175 = -185.
                    angle = (float)(System.Math.Truncate(previousAngle / 360.0f) - 1.0f) * 360.0f + angle;
                }
                else
                {
                    angle = (float)System.Math.Truncate(previousAngle / 360.0f) * (360.0f) + angle;
                }
            }
            else if (previousAngle > 0.0f)
            {
                if ((angle <= -90.0f && angle >= -180.0f) && (prevAngleModulus >= 90.0f || prevAngleModulus <= 0.0f) ||
                    (prevAngleModulus <= 270.0f && prevAngleModulus >= 180.0f && angle <= 0.0f && angle >= -90.0f ||
                     prevAngleModulus <= 360.0f && prevAngleModulus >= 270.0f && angle <= 90.0f))
                {
                    // Example: previous 170 and raw -175 give (0 + 1) * 360 - 175 = 185.
                    angle = (float)(System.Math.Truncate(previousAngle / 360.0f) + 1.0f) * 360.0f + angle;
                }
                else
                {
                    // Example: previous 370 (modulus 10, one turn) and raw 20 match no seam case,
                    // giving 360 + 20 = 380.
                    angle = (float)System.Math.Truncate(previousAngle / 360.0f) * 360.0f + angle;
                }
            }
            

            return true;
        }

      #endregion

      #region Transformation Helper-Functions
    
      /// <summary>
      /// The W component of the transformed vector is dropped without dividing by it.
      /// </summary>
      protected Vector3 TransformGestureToWorldSpace(Vector3 vec)
      {
        Matrix transform = RetrieveAbsoluteWorldMatrix(true);
        Vector4 transformVec = Vector3.Transform(vec, transform);
        return new Vector3(transformVec.X, transformVec.Y, transformVec.Z);
      }

      /// <summary>
      /// Same transform with the inverted world matrix, mapping world positions back to gesture
      /// space.
      /// </summary>
      protected Vector3 TransformWorldToGestureSpace(Vector3 vec)
      {
        Matrix transform = RetrieveAbsoluteWorldMatrix(true);
        transform.Invert();
        Vector4 transformVec = Vector3.Transform(vec, transform);
        return new Vector3(transformVec.X, transformVec.Y, transformVec.Z);
      }

      /// <summary>
      /// Inverting the view matrix maps view-space coordinates to world space.
      /// </summary>
      protected Vector3 TransformViewToWorldSpace(Vector3 vec)
      {
        Matrix transform = RetrieveAbsoluteViewMatrix(true);
        transform.Invert();
        Vector4 transformVec = Vector3.Transform(vec, transform);
        return new Vector3(transformVec.X, transformVec.Y, transformVec.Z);
      }

      #endregion
    }

    #endregion
  }
}
