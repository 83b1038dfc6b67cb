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

    /// <summary>The value of the option data item at the given address (remote access to the options).</summary>
    object GetValue(string dataItem, bool throwException);
    object SetValue(string dataItem, object value, bool throwException);
    /// <summary>The data model of the options as remote clients see it, and as XAML.</summary>
    Zalrafen.Remoting4.SceneModel.DataModel GetRemoteDataModel();
    string GetRemoteDataModelXml();
  }
}
