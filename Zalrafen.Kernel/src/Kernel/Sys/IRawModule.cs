/*
 * Named internal module: executes bytes to bytes with a renderer; notified at frame begin.
 */
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Layers;
using Zalrafen.Kernel.Script;

namespace Zalrafen.Kernel.Sys
{
  internal interface IRawModule
  {
    string Name { get; }
    byte[] Execute(byte[] data, VRenderer renderer);
    void OnBeginFrame(VRenderer renderer, long? clusterClock);
  }
}
