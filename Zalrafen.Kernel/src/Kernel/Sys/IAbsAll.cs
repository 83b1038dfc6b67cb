using Zalrafen.Kernel.Gfx;

namespace Zalrafen.Kernel.Sys
{
  /// <summary>
  /// A node that provides every abstracted datum of the tree (world, view, projection, viewport,
  /// passes, shader, geometry, alpha, gestures, render setup, camera). A scan starts only at such a
  /// root, so every node below finds a provider for each.
  /// </summary>
  public interface IAbsAll
    : IAbsBlocking, IAbsBase, IAbsWorld, IAbsBaseExt, IAbsView, IAbsProjection, IAbsViewport,
      IAbsRenderPass, IAbsShader, IAbsGeometry, IAbsAlpha, IAbsGesture, IAbsRenderSetup, IAbsCamera
  {
  }
}
