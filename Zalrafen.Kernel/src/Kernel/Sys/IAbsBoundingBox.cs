/*
 * Fills a caller-supplied BBData by reference, returning a success flag.
 */
using SlimDX;

namespace Zalrafen.Kernel.Sys
{
  public interface IAbsBoundingBox
  {
    bool GetBoundingBoxData(ref BBData bbData);
  }
  
}
