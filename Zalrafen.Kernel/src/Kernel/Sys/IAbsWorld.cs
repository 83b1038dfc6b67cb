/*
 * Exposes a world matrix and GeoSystem and applies the world to a device.
 */
namespace Zalrafen.Kernel.Sys
{
  using Zalrafen.Basics;
  using SlimDX;
  using Zalrafen.Kernel.Gfx;

  public interface IAbsWorld : IAbsBaseExt
  {
    Matrix WorldMatrix { get; }

    GeoSystem GetGeoSystem { get; }

    void ApplyWorld(VDevice device);
  }
}
