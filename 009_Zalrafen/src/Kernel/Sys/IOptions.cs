namespace Zalrafen.Kernel.Sys
{
  using System;
  using Zalrafen.Kernel.Gfx;
  using Zalrafen.Video;

  public interface IOptions : ILiveOptionsAccess
  {
    /// <summary>
    /// Sets or clears a single flag while leaving the others unchanged.
    /// </summary>
    void SetRenderFlags(VRenderFlags renderFlag, bool onOff);
    VRenderFlags RenderFlags { get; }
    void SetRenderFrameCount(int value);
    int RenderFrameCount { get; set; }
    /// <summary>
    /// Raised when the render flags change so listeners can react.
    /// </summary>
    event EventHandler RenderFlagsChanged;
  }
}
