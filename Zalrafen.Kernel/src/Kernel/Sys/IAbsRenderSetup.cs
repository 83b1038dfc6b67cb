/*
 * Returns render setup flags, given current flags that default to None.
 */
using Zalrafen.Kernel.Gfx;

namespace Zalrafen.Kernel.Sys
{
  public interface IAbsRenderSetup : IAbsBaseExt
  {
    RenderSetupManipulator RenderSetupFlags(RenderSetupManipulator currentFlags = RenderSetupManipulator.None);
  }
}
