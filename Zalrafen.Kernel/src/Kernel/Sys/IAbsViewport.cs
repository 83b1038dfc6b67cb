/*
 * Viewport contract: root and D3D viewports, a per-device viewport optionally in cluster space, a
 * Cleared flag and layout engine.
 */
namespace Zalrafen.Kernel.Sys
{
  using Zalrafen.Kernel.Layers;
  using Zalrafen.Kernel.Gfx;
  using Zalrafen.Kernel.Engine;

  public interface IAbsViewport : IAbsBaseExt
  {
    Viewport RootViewport { get; }
    Viewport ViewportD3D { get; }
    Viewport GetViewport(VDevice device, bool inClusterSpace = false);
    void ApplyViewport(VDevice device);
    bool Cleared { get; set; }
    LayoutEngine Layoutengine { get; }
  }
}
