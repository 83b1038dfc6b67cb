/*
 * Declares the touch-gesture contract: a gesture reports its mapping type, says which touch types
 * it accepts, tracks bound touches, and receives begin, update and remove events with the
 * renderer.
 */
using SlimDX;
using Zalrafen.Kernel.Input;
using Zalrafen.Kernel.Gfx;
using System.Windows.Forms;
using Zalrafen.Kernel.Input.IL;

namespace Zalrafen.Kernel.Sys
{
  public interface IAbsGesture : IAbsBaseExt
  {
    Basics.GestureMappingType GetGestureMappingType();

    bool HasBoundTouch(Touch touch);

    void ReleaseAllTouches();

    bool CanHandleTouchType(Touch.TouchType type, Basics.TouchGroup touchGroup, TouchMethodEnum touchMethod);

    void HandleTouchBegin(VRenderer renderer, DeviceMultiTouch.TouchEventEntry tEventEntry);

    void HandleTouchUpdate(VRenderer renderer, DeviceMultiTouch.TouchEventEntry tEventEntry);

    void HandleTouchRemove(VRenderer renderer, DeviceMultiTouch.TouchEventEntry tEventEntry, bool isCanceled);
  }
}
