using SlimDX.Direct3D9;

namespace Zalrafen.Kernel.Sys
{
  using System;
  using SlimDX;

  using RTVectorPair = System.Tuple<SlimDX.Vector3, SlimDX.Vector3>;

  using Zalrafen.Kernel.Gfx;
  using Zalrafen.Kernel.Input;

  public interface IRayIntersection
  {
    /// <summary>
    /// Checks for intersection with the ray but in IParent space
    /// </summary>
    /// <param name="x">x Coordinate in pixel.</param>
    /// <param name="y">y Coordinate in pixel.</param>
    /// <param name="closestFoundZ">Depth value for early exit</param>
    /// <param name="worldPosition">intersection in World space</param>
    /// <returns>true if intersection was found</returns>
    bool FindIntersection(VDevice device, float x, float y, float closestFoundZ, bool onlyBoundingVolumes,
                          out float zDepth, out Vector3 worldPosition);

    /// <summary>
    /// Same test as the pixel overload, with the position taken from a touch event.
    /// </summary>
    bool FindIntersection(VDevice device, DeviceMultiTouch.TouchEventEntry teEntry, float closestFoundZ,
                          bool onlyBoundingVolumes, out float zDepth, out Vector3 worldPosition);
  }
}
