/*
 * Managed mirror of the Win32 NMHDR header that begins WM_NOTIFY data.
 */
using System;

namespace Zalrafen.Designer.Shared.Win32
{
  internal struct NMHDR
  {
    public IntPtr hwndFrom;
    public UIntPtr idFrom;
    public uint code;
  }
}
