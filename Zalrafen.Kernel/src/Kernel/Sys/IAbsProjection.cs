/*
 * Projection contract: returns a projection matrix, optionally for a given viewport, or applies it
 * to a device.
 */
namespace Zalrafen.Kernel.Sys
{
  using SlimDX;
  using Zalrafen.Kernel.Gfx;
  using Zalrafen.Kernel.Engine;

  public interface IAbsProjection : IAbsBaseExt
  {
    Matrix GetProjectionMatrix(VDevice device, RenderSetupManipulator allowedSetup, Viewport? viewport = null);
    void ApplyProjection(VDevice device, RenderSetupManipulator allowedSetup);
  }
}
