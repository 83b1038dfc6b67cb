/*
 * Pass setter with name, default filter, and settable State and RenderUnfiltered flags.
 */
namespace Zalrafen.Kernel.Sys
{
  public interface IRenderPassSetter
  {
    string PassName { get; }
    RenderPassFilterType DefaultFilter { get; }

    bool State { get; set; }
    bool RenderUnfiltered { get; set; }

  }
}
