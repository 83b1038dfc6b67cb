/*
 * Win32 HWND_ insert-after values; TOPMOST and NOTOPMOST are the negative values -1 and -2.
 */
namespace Zalrafen.Designer.Shared.Win32
{
  internal enum ZOrderPos : int
  {
      HWND_TOP               = 0,
      HWND_BOTTOM            = 1,
      HWND_TOPMOST           = -1,
      HWND_NOTOPMOST         = -2
  }
}
