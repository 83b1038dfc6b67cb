/*
 * Exposes take info, scene port and take index; supports cancel and scrub.
 */
using Zalrafen.Remoting4.Templates;

namespace Zalrafen.Kernel.Sys
{
  public interface IActionProcessor
  {
    TakeInfo TakeInfo { get; }
    IScenePort ScenePort { get; }

    void Cancel();
    int CurrentTakeIndex { get; }
    bool Scrub(float position, int frameTag);
  }
}
