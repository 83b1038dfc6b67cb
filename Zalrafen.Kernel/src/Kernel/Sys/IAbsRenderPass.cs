/*
 * Declares a contract that returns its render passes as a list.
 */
using System.Collections.Generic;

namespace Zalrafen.Kernel.Sys
{
  public interface IAbsRenderPass : IAbsBaseExt
  {
    List<AbsRenderPass> GetPasses();
  }
}
