/*
 * Win32 SetWindowPos flag bits, combined with |; the values 0x0800 and 0x1000 have no member here.
 */
using System;

namespace Zalrafen.Designer.Shared.Win32
{
  [Flags()]
  internal enum SetWindowPosFlags : int
  {                                   
      SWP_NOSIZE            = 0x0001,
      SWP_NOMOVE            = 0x0002,
      SWP_NOZORDER          = 0x0004,
      SWP_NOREDRAW          = 0x0008,
      SWP_NOACTIVATE        = 0x0010,
      SWP_FRAMECHANGED      = 0x0020,  /* The frame changed: send WM_NCCALCSIZE */
      SWP_SHOWWINDOW        = 0x0040,
      SWP_HIDEWINDOW        = 0x0080,
      SWP_NOCOPYBITS        = 0x0100,
      SWP_NOOWNERZORDER     = 0x0200,  /* Don't do owner Z ordering */
      SWP_NOSENDCHANGING    = 0x0400,  /* Don't send WM_WINDOWPOSCHANGING */
      /// <summary>
      /// These two lines are aliases rather than new bits: SWP_DRAWFRAME equals 0x0020 and
      /// SWP_NOREPOSITION equals 0x0200, so testing either name tests the same bit.
      /// </summary>
      SWP_DRAWFRAME     = SWP_FRAMECHANGED,
    SWP_NOREPOSITION  = SWP_NOOWNERZORDER,
      SWP_DEFERERASE        = 0x2000,
      SWP_ASYNCWINDOWPOS    = 0x4000, 
  }
}
