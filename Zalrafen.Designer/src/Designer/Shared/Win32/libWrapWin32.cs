/*
 * Holds a window rectangle type and the Win32 message, notification, control-ID and window-style
 * numbers used when hooking and customising the common file dialog. Rect keeps the four edges of a
 * RECT and derives its width and height from them. Constants only groups named numbers and has no
 * behaviour.
 */
using System;
using System.Security;
using System.Windows.Forms;

namespace Zalrafen.Designer.Shared.Win32
{
  /////////////////////////////////////////////////////////////////
  //
  //	!! VERY IMPORTANT !!
  //
  //  This file defines the strucs and const used for the windows filedialog box.
  //
  /////////////////////////////////////////////////////////////////


#region Structs and Constants
    struct Rect
  {
    /// <summary>
    /// Edges in RECT order: left, top, right, bottom.
    /// </summary>
    public int left;
    public int top;
    public int right;
    public int bottom;

    /// <summary>
    /// Math.Abs keeps the width positive when the edges are reversed: left 10 and right 4 give 6.
    /// Setting the width keeps left fixed and moves right, so a width of 6 with left 10 sets right
    /// to 16.
    /// </summary>
    internal uint Width
    {
      get { return (uint)Math.Abs(right - left); }
      set { right = left + (int)value; }
    }
    /// <summary>
    /// Same rule vertically: top stays where it is and bottom moves.
    /// </summary>
    internal uint Height
    {
      get { return (uint)Math.Abs(bottom - top); }
      set { bottom = top + (int)value; }
    }

    /// <summary>
    /// Edges joined by colons in left:top:right:bottom order, e.g. 0:0:640:480.
    /// </summary>
    public override string ToString()
    {
      return left + ":" + top + ":" + right + ":" + bottom;
    }
  }

  // Constants that we need.
  public class Constants
  {
    public const uint BM_CLICK                =	0x00F5;
    /// <summary>
    /// The CDM_* values are WM_USER plus an offset; they are messages sent to the dialog to query
    /// or change its state.
    /// </summary>
    public const uint CDM_GETSPEC             =	(0x0400+100);
    public const uint CDM_GETFILEPATH         =	(0x0400+101);
    public const uint CDM_GETFOLDERPATH       =	(0x0400+102);
    public const uint CDM_GETFOLDERIDLIST     =	(0x0400+103);
    public const uint CDM_SETCONTROLTEXT      =	(0x0400+104);
    public const uint CDM_HIDECONTROL         =	(0x0400+105);
    public const uint CDM_SETDEFEXT           =	(0x0400+106);
    /// <summary>
    /// The CDN_* notification codes are negative numbers written as uint bit patterns, so a signed
    /// code read from a notify header must be cast to uint before it is compared.
    /// </summary>
    public const uint CDN_INCLUDEITEM			     =	(0xfffffda0);
    public const uint CDN_TYPECHANGE		= (0xfffffda1);
    public const uint CDN_FILEOK			= (0xfffffda2);
    public const uint CDN_HELP				= (0xfffffda3);
    public const uint CDN_SHAREVIOLATION	= (0xfffffda4);
    public const uint CDN_FOLDERCHANGE		= (0xfffffda5);
    public const uint CDN_SELCHANGE			= (0xfffffda6);
    public const uint CDN_INITDONE			= (0xfffffda7);
    /// <summary>
    /// Negative indexes for GetWindowLong-style calls.
    /// </summary>
    public const int  GWL_WNDPROC             = -4;
    public const int  GWL_STYLE		          = -16;
    public const int  LOOKINCOMBO_ID          = 1137;
    public const int  OKBUTTON_ID             = 1;
    public const int  HELPBUTTON_ID           = 1038;
    /// <summary>
    /// SHELLVIEW_ID and DEFAULTVIEW_ID carry the same value, so either name targets the same dialog
    /// control.
    /// </summary>
    public const int  SHELLVIEW_ID            = 1121;
    public const int  FILENAME_COMBOBOX_ID    = 1148;
    public const int  DEFAULTVIEW_ID          = 1121;
    /// <summary>
    /// Indexes passed to GetSystemMetrics.
    /// </summary>
    public const int  SM_CXSCREEN		          = 0;
    public const int  SM_CYSCREEN		          = 1;
    public const int  WM_DESTROY			        = 0x0002;
    public const int  WM_SIZE				          = 0x0005;
    public const int  WM_ACTIVATE			        = 0x0006;
    public const int  WM_SETTEXT			        = 0x000C;
    public const int  WM_GETTEXT			        = 0x000D;
    public const int  WM_SHOWWINDOW		        = 0x0018;
    public const int  WM_GETMINMAXINFO		    = 0x0024;
    public const int  WM_WINDOWPOSCHANGING	  = 0x0046;
    public const int  WM_NOTIFY			          = 0x004E;
    public const int  WM_NCPAINT			        = 0x0085;
    public const int  WM_INITDIALOG		        = 0x0110;
    public const int  WM_COMMAND			        = 0x0111;
    public const int  WM_SIZING			          = 0x0214;
    public const int  WM_USER                 = 0x400;
    /// <summary>
    /// Same value as 0x40000000.
    /// </summary>
    public const int  WS_CHILD                = 1073741824;
  }
#endregion
  

}
