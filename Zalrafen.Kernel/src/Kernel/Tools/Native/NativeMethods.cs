/*
 * Thin P/Invoke declarations for Win32 and C runtime calls. They cover GDI object selection and
 * deletion, raw memory copy, zeroing and comparison, shell launch, scroll-bar info, device
 * contexts and window theming. No method here adds logic: each maps straight to its native export,
 * and callers own every handle and buffer they pass.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security;

namespace Zalrafen.Kernel.Tools.Native
{
    public static class Gdi32
    {
        [DllImport("gdi32")]
        public static extern IntPtr SelectObject(IntPtr hDC, IntPtr objct);

        [DllImport("gdi32")]
        public static extern int DeleteObject(IntPtr objct);
    }

    public static class Kernel32
    {
        /// <summary>
        /// Bound to RtlMoveMemory, so the source and destination may overlap; length is a
        /// pointer-sized byte count.
        /// </summary>
        [DllImport("kernel32", EntryPoint = "RtlMoveMemory", CallingConvention = CallingConvention.StdCall)]
        [SuppressUnmanagedCodeSecurity]
        public static extern void CopyMemory(IntPtr dst, IntPtr src, IntPtr length);

        /// <summary>
        /// Bound to RtlZeroMemory, which writes length zero bytes starting at dst.
        /// </summary>
        [DllImport("kernel32", EntryPoint = "RtlZeroMemory", CallingConvention = CallingConvention.StdCall)]
        [SuppressUnmanagedCodeSecurity]
        public static extern void ZeroMemory(IntPtr dst, IntPtr length);
    }

    /// <summary>
    /// The C runtime calls use Cdecl, unlike the StdCall kernel32 entries above. memcmp returns a
    /// value below, at or above zero as a sorts before, equal to or after b over count bytes.
    /// </summary>
    public static class MSVCRT
    {
        [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int memcmp(IntPtr a, IntPtr b, UIntPtr count);

        [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int memcpy(IntPtr dst, IntPtr src, UIntPtr count);
    }

    public static class Shell32
    {
        /// <summary>
        /// CharSet.Unicode lets the runtime bind ShellExecuteW and marshal the strings as UTF-16.
        /// Under Win32 rules, a returned value above 32 means success.
        /// </summary>
        [DllImport("shell32.dll", EntryPoint = "ShellExecute", CharSet = CharSet.Unicode)]
        public static extern IntPtr ShellExecute(
            IntPtr hWnd,
            [MarshalAs(UnmanagedType.LPTStr)] string lpOperation,
            [MarshalAs(UnmanagedType.LPTStr)] string lpFile,
            [MarshalAs(UnmanagedType.LPTStr)] string lpParameters,
            [MarshalAs(UnmanagedType.LPTStr)] string lpDirectory,
            SW nShowCmd);

        /// <summary>
        /// The standard Win32 show-window commands, passed as nShowCmd.
        /// </summary>
        public enum SW
        {
            HIDE = 0,
            SHOWNORMAL = 1,
            SHOWMINIMIZED = 2,
            SHOWMAXIMIZED = 3,
            SHOWNOACTIVATE = 4,
            SHOW = 5,
            MINIMIZE = 6,
            SHOWMINNOACTIVE = 7,
            SHOWNA = 8,
            RESTORE = 9,
            SHOWDEFAULT = 10,
        }
    }

    public static class User32
    {
        public const int WS_VSCROLL = 0x00200000;
        public const int WS_HSCROLL = 0x00100000;
        public const int WS_BORDER = 0x00800000;

        public const int SIF_RANGE = 1;
        public const int SIF_PAGE = 2;
        public const int SIF_POS = 4;
        public const int SIF_DISABLENOSCROLL = 8;
        public const int SIF_TRACKPOS = 16;
        /// <summary>
        /// SIF_ALL = 1 | 2 | 4 | 16 = 23, which leaves out SIF_DISABLENOSCROLL (8).
        /// </summary>
        public const int SIF_ALL = SIF_RANGE | SIF_PAGE | SIF_POS | SIF_TRACKPOS;

        public const int WM_HSCROLL = 0x0114;
        public const int WM_VSCROLL = 0x0115;

        /// <summary>
        /// Pick the bar for the fnBar argument: horizontal, vertical, a scroll-bar control, or
        /// both.
        /// </summary>
        public const int SB_HORZ = 0;
        public const int SB_VERT = 1;
        public const int SB_CTL = 2;
        public const int SB_BOTH = 3;

        /// <summary>
        /// Sequential layout matching Win32 SCROLLINFO. cbSize must hold the struct size, and fMask
        /// holds the SIF bits that say which fields count.
        /// </summary>
        public struct SCROLLINFO
        {
            public int cbSize;
            public int fMask;
            public int nMin;
            public int nMax;
            public int nPage;
            public int nPos;
            public int nTrackPos;
        }

        [DllImport("User32")]
        public static extern bool SetScrollInfo(IntPtr hWnd, int fnBar, ref SCROLLINFO info, bool redraw);

        [DllImport("User32")]
        public static extern bool GetScrollInfo(IntPtr hWnd, int fnBar, ref SCROLLINFO info);

        /// <summary>
        /// Each DC obtained from GetDC must be given back through ReleaseDC with the same window
        /// handle.
        /// </summary>
        [DllImport("user32")]
        public static extern IntPtr GetDC(IntPtr handle);

        [DllImport("user32")]
        public static extern int ReleaseDC(IntPtr handle, IntPtr hdc);
    }

    public static class Uxtheme
    {
        [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
        public static extern int SetWindowTheme(IntPtr hWnd, [Localizable(false)] string pszSubAppName, string pszSubIdList);
    }
}
