/*
 * Exposes a ReplayFilter, receives its AbsTree, and has Setup and Restore for a renderer and
 * context.
 */
namespace Zalrafen.Kernel.Sys
{
  using Zalrafen.Kernel.Gfx;
  using Zalrafen.Kernel.Engine;

  public interface IRecordingAbsNode
  {
    ReplayFilter RankFilter { get; }
    void AdviseAbsTree(AbsTree tree);
    void Setup(VRenderer renderer, VRenderContext context);
    void Restore(VRenderer renderer, VRenderContext context);
  }
}
