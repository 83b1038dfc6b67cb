namespace Zalrafen.Kernel.Sys
{
  /// <summary>
  /// Marks an abstraction node that draws geometry: AbsNode adds AbsGroup.Geometry to its flags
  /// for it, and the render state keeps the active one in its Geometry slot.
  /// </summary>
  public interface IAbsGeometry : IAbsBaseExt
  {
  }
}
