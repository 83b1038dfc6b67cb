/*
 * Declares an internal viewport contract that also carries a settable RecordingHandleWrapper.
 */
namespace Zalrafen.Kernel.Sys
{
  using Zalrafen.Kernel.Gfx;
  using Zalrafen.Kernel.Engine;

  interface IAbsLayer : IAbsViewport
  {
    RecordingHandleWrapper IPPRecordingHandle { get; set; }
  }
}
