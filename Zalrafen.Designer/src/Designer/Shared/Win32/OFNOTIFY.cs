/*
 * Mirror of the Win32 OFNOTIFY struct: an NMHDR followed by two pointer fields.
 */
using System;

namespace Zalrafen.Designer.Shared.Win32
{
  internal struct OFNOTIFY
  {
      public NMHDR          hdr;
      public IntPtr         OpenFileName;
      public IntPtr         fileNameShareViolation; 
  }
}
