/*
 * Render-pass contract with a single DoBackScan call.
 */
namespace Zalrafen.Kernel.Sys
{
  public interface IRenderPass
  {
    void DoBackScan();
  }
}
