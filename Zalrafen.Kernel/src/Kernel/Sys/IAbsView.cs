/*
 * View contract: exposes view matrix, direction, position and origin, and applies the view to a
 * device.
 */
namespace Zalrafen.Kernel.Sys
{
  using SlimDX;
  using Zalrafen.Kernel.Gfx;
  using Zalrafen.Kernel.Engine;
  using Vector3 = SlimDX.Vector3;

  public interface IAbsView : IAbsBaseExt
  {
    Matrix ViewMatrix { get; }
    Vector3 ViewDirection { get; }
    Vector3 ViewPosition { get; }
    Matrix ViewOrigin { get; }
    void ApplyView(VDevice device, RenderSetupManipulator allowedSetup);
  }

}
