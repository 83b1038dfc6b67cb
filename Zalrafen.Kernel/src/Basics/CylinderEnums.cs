// The cylinder's bevel and aperture-cover choices, as PgCylinder offers them and GeoGenerator's CylinderPS/CylinderRG read them.
using System;
using System.ComponentModel;

namespace Zalrafen.Kernel.Gfx
{
  /// <summary>
  /// The rounded edges of a cylinder: the outer and inner edge of its top and of its bottom.
  /// </summary>
  [Editor(typeof(FlagsAttribute), typeof(Attribute))]
  [Flags]
  public enum Bevels
  {
    [Browsable(false)]
    None = 0,

    TopOuter = 1 << 0,
    TopInner = 1 << 1,
    BottomOuter = 1 << 2,
    BottomInner = 1 << 3,

    [Browsable(false)]
    All = TopOuter | TopInner | BottomOuter | BottomInner,
  }

  /// <summary>
  /// How the texture is laid on the cut faces (the aperture covers) of an open cylinder.
  /// </summary>
  public enum ApertureCoverMode
  {
    Zero = 1,
    FromHull = 2,
    Flat = 3,
  }
}
