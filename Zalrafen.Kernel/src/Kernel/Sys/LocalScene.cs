/*
 * Scene component that other parts of the kernel can activate and deactivate, reporting each
 * change through a scene-activated or scene-deactivated event. Both the static methods and the
 * public calls only queue those events; deactivation first invalidates group A. ValidateComponent2
 * adds group a whenever group A is validated. Serialization writes the four method and event
 * members after the base data under version 1, and deserialization reads them back in the same
 * order.
 */
using System;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using res = SR;
using Zalrafen.Kernel.Gfx;

namespace Zalrafen.Kernel.Sys
{
  [MetaDataAttribute()]
  public class LocalScene : VComponent, CModel.IGlobalComponent
  {
    private VStaticMethod _Activate;
    private VStaticMethod _Deactivate;
    private VStaticEvent _OnActivated;
    private VStaticEvent _OnDeactivated;

    protected override BGroup InputGroups => BGroup.A;

    public LocalScene(VSite site, string name)
      : base(site, name)
    {
      _Activate = new VStaticMethod(BGroup.A, this, "Activate", "Activate");
      _Deactivate = new VStaticMethod(BGroup.A, this, "Deactivate", "Deactivate");
      // The two events are tagged with special event types so they can be identified as scene
      // activation and deactivation rather than ordinary events.
      _OnActivated = new VStaticEvent(BGroup.d, this, "OnActivated", "Events", res.Scene_Event_started, "*");
      _OnDeactivated = new VStaticEvent(BGroup.d, this, "OnDeactivated", "Events", res.Scene_Event_ended, "*");

      _OnActivated.SpecialEventType = SpecialEventType.SceneActivated;
      _OnDeactivated.SpecialEventType = SpecialEventType.SceneDeactivated;
    }

    protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
    {
      base.Serialize(serializer, context);

      serializer.WriteVersion(1);
      {
        serializer.Write(_Activate);
        serializer.Write(_Deactivate);
        serializer.Write(_OnActivated);
        serializer.Write(_OnDeactivated);
      }
    }

    protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
    {
      base.Deserialize(deserializer, context);
      deserializer.ReadVersion(1);
      {
        _Activate = (VStaticMethod)deserializer.ReadObject();
        _Deactivate = (VStaticMethod)deserializer.ReadObject();
        _OnActivated = (VStaticEvent)deserializer.ReadObject();
        _OnDeactivated = (VStaticEvent)deserializer.ReadObject();
        // Set again here because the objects just read replace the ones tagged in the constructor.
        _OnActivated.SpecialEventType = SpecialEventType.SceneActivated;
        _OnDeactivated.SpecialEventType = SpecialEventType.SceneDeactivated;
      }
    }

    [VCategory("Activation Control")]
    void Activate(object sender, EventArgs e)
    {
      // No renderer and a delay of 0 are passed, so the event is queued without delay.
      Activate(null, 0);
    }

    [VCategory("Activation Control")]
    void Deactivate(object sender, EventArgs e)
    {
      Deactivate();
    }

    protected override BGroup ValidateComponent2(VRenderer renderer, Gfx.VDevice device, BGroup groups)
    {
      // Example: groups = A returns A | a; groups without A are returned unchanged.
      if ((groups & BGroup.A) != 0)
        groups |= BGroup.a;
      return groups;
    }

    public void Activate(VRenderer renderer, int delay)
    {
      _OnActivated.EnqueueFire(EventArgs.Empty, delay);
    }

    public void Deactivate()
    {
      // Group A is invalidated before the event is queued.
      Invalidate(BGroup.A);

      _OnDeactivated.EnqueueFire(EventArgs.Empty);
    }

    public void DeviceReset(VRenderer renderer)
    {
    }

    public void DeviceCreated(VRenderer renderer)
    {
    }

    public void SceneHierarchyModified()
    {
    }
  }
}
