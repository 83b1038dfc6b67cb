/*
 * Declares the managed form of the Win32 OPENFILENAME record used by the common open and save file
 * dialogs, plus the bit values that fill its flags and flagsEx fields. The record is a class with
 * sequential layout, so the order in which its fields are declared is its native layout. The
 * automatic character set lets its string fields take the platform's ANSI or Unicode form.
 */
namespace Zalrafen.Designer.Shared.Win32
{
  using System;
  using System.Security;
  using System.Runtime.InteropServices;

  /// <summary>
  /// Inserting, removing or reordering a field here shifts the native offset of every field after
  /// it.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Auto)]
    public class OpenFileName
  {
    /// <summary>
    /// Left at 0 here; the Win32 dialog API expects the byte size of the record in this field
    /// before the call.
    /// </summary>
    public int structSize = 0;
    public IntPtr dlgOwner = IntPtr.Zero;
    public IntPtr instance = IntPtr.Zero;
    public String filter = null;
    public String customFilter = null;
    public int maxCustFilter = 0;
    public int filterIndex = 0;
    public String file = null;
    /// <summary>
    /// Size in characters of the buffer given in file, as the Win32 record defines it.
    /// </summary>
    public int maxFile = 0;
    public String fileTitle = null;
    public int maxFileTitle = 0;
    public String initialDir = null;
    public String title = null;
    public int flags = 0;
    public short fileOffset = 0;
    public short fileExtension = 0;
    public String defExt = null;
    public IntPtr custData = IntPtr.Zero;
    /// <summary>
    /// Still part of the native layout despite its internal access; the delegate fills the
    /// hook-procedure slot, which the dialog uses only when OFN_ENABLEHOOK is set in flags.
    /// </summary>
    internal OfnHookProcDelegate hook = null;
    public String templateName = null;
    public IntPtr reservedPtr = IntPtr.Zero;
    public int reservedInt = 0;
    /// <summary>
    /// Takes OFN_EX_* values, not the OFN_* values that go into flags.
    /// </summary>
    public int flagsEx = 0;
  }

  /// <summary>
  /// Bit values that are combined with | into OpenFileName.flags.
  /// </summary>
  public class OFN_Constants
  {
    public const int OFN_READONLY = 0x00000001;
    public const int OFN_OVERWRITEPROMPT      = 0x00000002;
    public const int OFN_HIDEREADONLY         = 0x00000004;
    public const int OFN_NOCHANGEDIR          = 0x00000008;
    public const int OFN_SHOWHELP             = 0x00000010;
    public const int OFN_ENABLEHOOK           = 0x00000020;
    public const int OFN_ENABLETEMPLATE       = 0x00000040;
    public const int OFN_ENABLETEMPLATEHANDLE = 0x00000080;
    public const int OFN_NOVALIDATE           = 0x00000100;
    public const int OFN_ALLOWMULTISELECT     = 0x00000200;
    public const int OFN_EXTENSIONDIFFERENT   = 0x00000400;
    public const int OFN_PATHMUSTEXIST        = 0x00000800;
    public const int OFN_FILEMUSTEXIST        = 0x00001000;
    public const int OFN_CREATEPROMPT         = 0x00002000;
    public const int OFN_SHAREAWARE           = 0x00004000;
    public const int OFN_NOREADONLYRETURN     = 0x00008000;
    public const int OFN_NOTESTFILECREATE     = 0x00010000;
    public const int OFN_NONETWORKBUTTON      = 0x00020000;
    public const int OFN_NOLONGNAMES          = 0x00040000;     // force no long names for 4.x modules
    public const int OFN_EXPLORER             = 0x00080000;     // new look commdlg
    public const int OFN_NODEREFERENCELINKS   = 0x00100000;
    public const int OFN_LONGNAMES            = 0x00200000;     // force long names for 3.x modules
// These flags are not supported by Win95/98 systme
    public const int OFN_ENABLEINCLUDENOTIFY  = 0x00400000;
    public const int OFN_ENABLESIZING         = 0x00800000;
    public const int OFN_DONTADDTORECENT      = 0x02000000;
    public const int OFN_FORCESHOWHIDDEN      = 0x10000000;
    /// <summary>
    /// Shares the value 0x1 with OFN_READONLY, so it belongs in flagsEx, never in flags.
    /// </summary>
    public const int OFN_EX_NOPLACESBAR       = 0x00000001;
  }
}
