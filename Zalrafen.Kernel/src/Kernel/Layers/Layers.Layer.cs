/*
 * IppMaskFlags is a byte. Bit 0 is Invert, and bits 1 to 3 hold a single channel number from 1 to
 * 5 rather than independent flags. GroupFlags marks that group with mask 7 << 1 = 0x0E.
 */
using System;

namespace Zalrafen.Kernel.Layers
{
  [Flags]
  public enum IppMaskFlags : byte
  {
    [GroupFlags(1 << 0, false, DisplayName = "Invert")]
    Invert = 1 << 0,

    [GroupFlags(7 << 1, true, DisplayName = "Red")]
    R      = 1 << 1,

    [GroupFlags(7 << 1, true, DisplayName = "Green")]
    G      = 2 << 1,

    [GroupFlags(7 << 1, true, DisplayName = "Blue")]
    B      = 3 << 1,

    [GroupFlags(7 << 1, true, DisplayName = "Alpha")]
    A      = 4 << 1,

    /// <summary>
    /// L is 5 &lt;&lt; 1 = 10, which has the same bits as R | A (2 | 8), so a channel is read by
    /// comparing the masked value.
    /// </summary>
    [GroupFlags(7 << 1, true, DisplayName = "Luma")]
    L      = 5 << 1,
  }
}
