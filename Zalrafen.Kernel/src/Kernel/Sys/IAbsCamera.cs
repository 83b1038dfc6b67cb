namespace Zalrafen.Kernel.Sys
{
  /// <summary>
  /// Common interface for all camera
  /// </summary>
  public interface IAbsCamera : IAbsBaseExt
  {
    /// <summary>
    /// True when this camera measures its coordinates in pixels rather than scene units.
    /// </summary>
    bool isUnitPixels { get; }
  }
}
