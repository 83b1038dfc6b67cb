/*
 * Gesture node that takes touches without acting on them: it hides every inherited configuration
 * value and event, sets its group filter to ALL and reports itself always active. Its ABS accepts
 * any touch whose group overlaps the filter but binds none, so touch removal never calls an end
 * hook. Loading a stream that predates the stored filter also yields ALL, through the "TG"
 * late-data flag that GestureBase registers.
 */
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Drawing.Design;
using System.Runtime.Serialization;
using SlimDX;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Input;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Tools;
using Debug = System.Diagnostics.Debug;

namespace Zalrafen.Basics
{
  [MetaData]
  public class GestureExcluder : GestureBase
  {
    public GestureExcluder(VSite site, string name) : base(site, name)
    {
      _BehaviorApply.Hidden = true;
      _ControlEnabled.Hidden = true;
      _ResetOnLoad.Hidden = true;
      _Reset.Hidden = true;
      _TouchGroupFilter.SetValue((int)TouchGroup.ALL);
      _TouchBegin.Hidden = true;
      _TouchEnd.Hidden = true;
      _TouchEnter.Hidden = true;
      _TouchLeave.Hidden = true;
    }

    protected override void Serialize(ISerializer serializer, StreamingContext context)
    {
      base.Serialize(serializer, context);
      serializer.WriteVersion(1);
    }

    protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
    {
      base.Deserialize(deserializer, context);
      deserializer.ReadVersion(1);
      bool dummy;
      // GestureBase registers "TG" only for streams without a stored filter; in that case the
      // default filter it created is replaced with ALL.
      deserializer.TryGetLateData(this, "TG", out dummy);
      if (dummy)
        _TouchGroupFilter.SetValue((int)TouchGroup.ALL);
    }

    protected override void OnDeserialization(object sender)
    {
      base.OnDeserialization(sender);
      // The hidden flags are set again after loading, matching what the constructor sets.
      _BehaviorApply.Hidden = true;
      _ControlEnabled.Hidden = true;
      _ResetOnLoad.Hidden = true;
      _Reset.Hidden = true;
      _TouchBegin.Hidden = true;
      _TouchEnd.Hidden = true;
      _TouchEnter.Hidden = true;
      _TouchLeave.Hidden = true;
    }
    
    public override bool IsGestureActive
    {
      get { return true; }
    }

    protected override void OnGestureReset()
    {
      base.OnGestureReset();

    }

    protected override AbsNodeBase CreateAbsNode()
    {
      return new ABS(this);
    }

    protected class ABS : GestureBase.ABS
    {
      private GestureExcluder gestureNode;

      public ABS(GestureExcluder gestureObjectBased) : base(gestureObjectBased)
      {
        this.gestureNode = gestureObjectBased;
      }

      public override GestureMappingType GetGestureMappingType()
      {
        return GestureMappingType.Excluder;
      }

      public override bool HasBoundTouch(Touch touch)
      {
        return false;
      }
      
      public override bool CanHandleTouchType(Touch.TouchType type, TouchGroup touchGroup, TouchMethodEnum touchMethod)
      {
        // GroupFilter is the copy taken during group-A validation; a touch is accepted when its
        // group shares any flag with it.
        return (gestureNode.GroupFilter & touchGroup) != 0;
      }
    }
    
  }
}
