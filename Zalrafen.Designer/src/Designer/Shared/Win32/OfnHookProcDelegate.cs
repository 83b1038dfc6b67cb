/*
 * Callback signature taking a window handle, a message code and two int parameters, and returning
 * an IntPtr.
 */
using System;

namespace Zalrafen.Designer.Shared.Win32
{
  internal delegate IntPtr OfnHookProcDelegate(IntPtr hWnd, ushort msg, int wParam, int lParam);
}
