/*
 * Managed mirror of the Win32 WINDOWPOS struct; the field order must match the native struct for
 * marshalling.
 */
using System;

namespace Zalrafen.Designer.Shared.Win32
{
  internal struct WindowPos
  {
      public IntPtr hwnd;
      public IntPtr hwndAfter;
      public int x;
      public int y;
      public int cx;
      public int cy;
      public uint flags;      
  }
}
