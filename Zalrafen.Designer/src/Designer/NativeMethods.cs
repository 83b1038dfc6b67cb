/*
 * Collects Win32 P/Invoke declarations from user32, kernel32 and winmm, with the structs, enums
 * and flag values they marshal, plus a few static helpers that wrap them. HookWindowsMessages
 * replaces a window's procedure with a managed delegate, SetStyle and GetStyle write and read the
 * style word, and the word helpers pack and unpack the 16-bit halves of message parameters. The
 * class holds no state. Callers own every handle and delegate they pass, and must keep callback
 * delegates referenced for as long as Windows can still call them.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Security;
using System.Windows.Forms;

namespace Zalrafen.Designer
{
    internal class NativeMethods
    {
        /// <summary>
        /// Private, so the class is never instantiated; every member is static.
        /// </summary>
        private NativeMethods()
        {
        }

        #region Types

        /// <summary>
        /// Signature of a window procedure. A delegate marshaled as a function pointer must stay
        /// referenced from managed code, or the garbage collector can free it while Windows still
        /// calls it.
        /// </summary>
        public delegate IntPtr WndProcDelegate(IntPtr hWnd, WindowMessage msg, IntPtr wParam, IntPtr lParam);

        #region Nested type: Message

        /// <summary>
        /// Same field order as the Win32 MSG struct that PeekMessage fills; p is the cursor
        /// position in screen coordinates when the message was posted.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct Message
        {
            public IntPtr hWnd;
            public WindowMessage msg;
            public IntPtr wParam;
            public IntPtr lParam;
            public uint time;
            public Point p;
        }

        #endregion

        #region Nested type: MinMaxInformation

        /// <summary>
        /// Layout of MINMAXINFO. For a GetMinMax message lParam points at one, and a handler may
        /// overwrite MaxSize, MaxPosition and the track sizes to limit sizing; each Point is x then
        /// y.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct MinMaxInformation
        {
            public Point reserved;
            public Point MaxSize;
            public Point MaxPosition;
            public Point MinTrackSize;
            public Point MaxTrackSize;
        }

        #endregion

        #region Nested type: MonitorInformation

        /// <summary>
        /// Layout of MONITORINFO; Size must hold Marshal.SizeOf of this struct before
        /// GetMonitorInfo fills it. The Rectangle fields receive left, top, right and bottom, so
        /// Width and Height hold the right and bottom edges, not sizes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct MonitorInformation
        {
            public uint Size;
            public Rectangle MonitorRectangle;
            public Rectangle WorkRectangle;
            public uint Flags;
        }

        #endregion

        #region Nested type: MouseButtons

        /// <summary>
        /// Flag bits that can be combined, so a value of 0x03 means Left and Right are both held.
        /// </summary>
        public enum MouseButtons
        {
            Left = 0x01,
            Right = 0x02,
            Middle = 0x10,
            Side1 = 0x20,
            Side2 = 0x40
        }

        #endregion

        #region Nested type: PeekMessageFlags

        /// <summary>
        /// NoRemove leaves the message queued for a later look, while Remove takes it off the
        /// queue; NoYield can be ORed with either.
        /// </summary>
        public enum PeekMessageFlags : uint
        {
            NoRemove = 0x0000,
            Remove = 0x0001,
            NoYield = 0x0002
        }

        #endregion

        #region Nested type: ShowWindowFlags

        /// <summary>
        /// ShowNormal and Normal share the value 1, so either name shows the window in its normal
        /// size and activates it.
        /// </summary>
        public enum ShowWindowFlags : uint
        {
            Hide = 0,
            ShowNormal = 1,
            Normal = 1,
            ShowMinimized = 2,
            ShowMaximized = 3,
            ShowNoActivate = 4,
            Show = 5,
            Minimize = 6,
            ShowMinNoActivate = 7,
            ShowNotActivated = 8,
            Restore = 9,
            ShowDefault = 10,
            ForceMinimize = 11
        }

        #endregion

        #region Nested type: WindowClass

        /// <summary>
        /// Layout of WNDCLASS for RegisterClass. ClassName is the key later given to CreateWindow
        /// and UnregisterClass, and the two private extra-byte counts stay 0 because nothing in the
        /// struct sets them.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct WindowClass
        {
            public int Styles;

            /// <summary>
            /// Marshaled as a function pointer at registration, so the delegate must outlive the
            /// class registration.
            /// </summary>
            [MarshalAs(UnmanagedType.FunctionPtr)] public WndProcDelegate WindowsProc;

            private int ExtraClassData;
            private int ExtraWindowData;
            public IntPtr InstanceHandle;
            public IntPtr IconHandle;
            public IntPtr CursorHandle;
            public IntPtr backgroundBrush;

            [MarshalAs(UnmanagedType.LPTStr)] public string MenuName;

            [MarshalAs(UnmanagedType.LPTStr)] public string ClassName;
        }

        #endregion

        #region Nested type: WindowMessage

        /// <summary>
        /// Message identifiers from Winuser.h, typed as uint so they compare directly with the msg
        /// field of Message and the WndProcDelegate argument.
        /// </summary>
        public enum WindowMessage : uint
        {
            Destroy = 0x0002,
            Close = 0x0010,
            Quit = 0x0012,
            Paint = 0x000F,
            SetCursor = 0x0020,
            ActivateApplication = 0x001C,
            EnterMenuLoop = 0x0211,
            ExitMenuLoop = 0x0212,
            NonClientHitTest = 0x0084,
            PowerBroadcast = 0x0218,
            SystemCommand = 0x0112,
            GetMinMax = 0x0024,
            KeyDown = 0x0100,
            KeyUp = 0x0101,
            Character = 0x0102,
            SystemKeyDown = 0x0104,
            SystemKeyUp = 0x0105,
            SystemCharacter = 0x0106,
            MouseMove = 0x0200,
            LeftButtonDown = 0x0201,
            LeftButtonUp = 0x0202,
            LeftButtonDoubleClick = 0x0203,
            RightButtonDown = 0x0204,
            RightButtonUp = 0x0205,
            RightButtonDoubleClick = 0x0206,
            MiddleButtonDown = 0x0207,
            MiddleButtonUp = 0x0208,
            MiddleButtonDoubleClick = 0x0209,
            MouseWheel = 0x020A,
            XButtonDown = 0x020B,
            XButtonUp = 0x020C,
            XButtonDoubleClick = 0x020D,
            /// <summary>
            /// The range 0x0201 to 0x020D covers button, wheel and X-button messages but not
            /// MouseMove at 0x0200, so a PeekMessage filter built from it skips mouse movement.
            /// </summary>
            MouseFirst = 0x0201,
            MouseLast = 0x020D,
            EnterSizeMove = 0x0231,
            ExitSizeMove = 0x0232,
            Size = 0x0005
        }

        #endregion

        #region Nested type: WindowStyles

        /// <summary>
        /// Window styles, as defined in Winuser.h
        /// </summary>
        [Flags]
        public enum WindowStyles : uint
        {
            /// <summary>
            /// Overlapped is zero, so an AND test or HasFlag on it is always true; check that Popup
            /// and Child are both clear instead.
            /// </summary>
            Overlapped = 0x00000000,

            Popup = 0x80000000,

            Child = 0x40000000,

            Minimize = 0x20000000,

            Visible = 0x10000000,

            Disabled = 0x08000000,

            ClipSiblings = 0x04000000,

            ClipChildren = 0x02000000,

            Maximize = 0x01000000,

            Caption = 0x00C00000,
            // Border and DialogFrame

            Border = 0x00800000,

            DialogFrame = 0x00400000,

            VerticalScroll = 0x00200000,

            HorizontalScroll = 0x00100000,

            SystemMenu = 0x00080000,

            ThickFrame = 0x00040000,

            /// <summary>
            /// Group and MinimizeBox share 0x00020000, and TabStop and MaximizeBox share
            /// 0x00010000, so a style read back from GetStyle cannot tell either pair apart.
            /// </summary>
            Group = 0x00020000,

            TabStop = 0x00010000,

            MinimizeBox = 0x00020000,

            MaximizeBox = 0x00010000
        }

        #endregion

        #endregion

        #region Public methods

        /// <summary>
        /// Hook windows messages. NOTE: hooking is only to avoid c# generating excess garbage by having its own WndProc.
        /// The hooking is done by setting the windows proc of the given window via the win32 API. It is your responsibility
        /// hook out before destroying the window handle.
        /// </summary>
        public static void HookWindowsMessages(IntPtr window, WndProcDelegate callback)
        {
            // IntPtr.Size is 8 only in a 64-bit process, which needs the pointer-sized export; -4
            // is the index of the window procedure. The previous procedure returned by the call is
            // discarded.
            if (IntPtr.Size == 8)
                SetWindowLongPtr(window, -4, callback);
            else
                SetWindowLong(window, -4, callback);
        }

        /// <summary>
        /// Sets the windows style.
        /// </summary>
        public static void SetStyle(IntPtr window, WindowStyles newStyle)
        {
            // -16 selects the style word, and the whole word is replaced, so add a bit as
            // SetStyle(h, GetStyle(h) | WindowStyles.Visible). Frame-related changes appear only
            // after a SetWindowPos call with the frame-changed flag.
            SetWindowLongStyle(window, -16, newStyle);
        }

        /// <summary>
        /// Gets the windows style
        /// </summary>
        public static WindowStyles GetStyle(IntPtr window)
        {
            // Reads the same -16 index; for example, a visible child window reports at least Child
            // | Visible, which is 0x50000000.
            return GetWindowLongStyle(window, -16);
        }

        public static short LoWord(uint l)
        {
            // Keeps the low 16 bits and reinterprets them as signed, so 0x0012FFFE gives -2; the
            // sign matters for mouse coordinates left of or above a window.
            return (short) (l & 0xffff);
        }

        public static short HiWord(uint l)
        {
            // Shifts the high half down, so 0x0012FFFE gives 18 and 0xFFFF0000 gives -1 after the
            // cast to short.
            return (short) (l >> 16);
        }

        public static uint MakeUInt32(short l, short r)
        {
            // Inverse of LoWord and HiWord. Masking each short drops its sign extension, so
            // MakeUInt32(-2, 18) is 0xFFFE | 0x00120000 = 0x0012FFFE.
            return (uint) ((l & 0xffff) | ((r & 0xffff) << 16));
        }

        public static bool IsKeyDown(Keys key)
        {
            // GetAsyncKeyState sets bit 0x8000 while the key is held at the moment of the call,
            // and the other bits are ignored. Pass a bare key code such as Keys.A or
            // Keys.ShiftKey, with no modifier flags.
            return ((GetAsyncKeyState((uint) key) & 0x8000) == 0) ? false : true;
        }

        #endregion

        #region Imported methods

        #region General

        /// <summary>
        /// Requests a minimum timer resolution of period milliseconds, which makes Sleep and timed
        /// waits wake closer to their deadline.
        /// </summary>
        [DllImport("winmm.dll", SetLastError = false, CharSet = CharSet.Auto, ExactSpelling = false)]
        [SuppressUnmanagedCodeSecurity]
        public static extern IntPtr timeBeginPeriod(uint period);

        /// <summary>
        /// CharSet.Auto with ExactSpelling false lets the runtime bind the Unicode or ANSI export.
        /// Returns false at once when no message in the filter range is queued; a pump usually
        /// calls it with Remove, then TranslateMessage, then DispatchMessage.
        /// </summary>
        [DllImport("User32.dll", SetLastError = false, CharSet = CharSet.Auto, ExactSpelling = false)]
        [SuppressUnmanagedCodeSecurity]
        public static extern bool PeekMessage(out Message msg, IntPtr hWnd, uint messageFilterMin,
                                              uint messageFilterMax, PeekMessageFlags flags);

        /// <summary>
        /// Posts Character or SystemCharacter messages for KeyDown and SystemKeyDown, so it must
        /// run before DispatchMessage when text input is wanted.
        /// </summary>
        [DllImport("User32.dll", SetLastError = false, CharSet = CharSet.Auto, ExactSpelling = false)]
        [SuppressUnmanagedCodeSecurity]
        public static extern bool TranslateMessage(ref Message msg);

        /// <summary>
        /// Hands msg to the procedure of its target window and returns that procedure's result.
        /// </summary>
        [DllImport("User32.dll", SetLastError = false, CharSet = CharSet.Auto, ExactSpelling = false)]
        [SuppressUnmanagedCodeSecurity]
        public static extern bool DispatchMessage(ref Message msg);

        /// <summary>
        /// Default handling for any message that a WndProcDelegate callback does not process
        /// itself.
        /// </summary>
        [DllImport("User32.dll", SetLastError = false, CharSet = CharSet.Auto, ExactSpelling = false)]
        [SuppressUnmanagedCodeSecurity]
        public static extern IntPtr DefWindowProc(IntPtr hWnd, WindowMessage msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Posts Quit with exitCode as its wParam, so a pump loop that checks for Quit sees it and
        /// can end.
        /// </summary>
        [DllImport("User32.dll", SetLastError = false, CharSet = CharSet.Auto, ExactSpelling = false)]
        [SuppressUnmanagedCodeSecurity]
        public static extern void PostQuitMessage(int exitCode);

        /// <summary>
        /// 32-bit form: with index -4 it installs windowCallback as the window procedure and
        /// returns the previous one.
        /// </summary>
        [DllImport("User32.dll", SetLastError = false, CharSet = CharSet.Auto, ExactSpelling = false)]
        [SuppressUnmanagedCodeSecurity]
        private static extern IntPtr SetWindowLong(IntPtr hWnd, int index,
                                                   [MarshalAs(UnmanagedType.FunctionPtr)] WndProcDelegate
                                                       windowCallback);

        /// <summary>
        /// Pointer-sized variant, exported only by 64-bit User32.
        /// </summary>
        [DllImport("User32.dll", EntryPoint = "SetWindowLongPtr", SetLastError = false, CharSet = CharSet.Auto, ExactSpelling = false)]
        [SuppressUnmanagedCodeSecurity]
        private static extern IntPtr SetWindowLongPtr(IntPtr hWnd, int index,
                                                      [MarshalAs(UnmanagedType.FunctionPtr)] WndProcDelegate
                                                          windowCallback);

        /// <summary>
        /// Binds the same SetWindowLong export but takes a WindowStyles value; the style word at
        /// -16 is 32 bits in both 32-bit and 64-bit processes.
        /// </summary>
        [DllImport("User32.dll", EntryPoint = "SetWindowLong", SetLastError = false, CharSet = CharSet.Auto, ExactSpelling = false)]
        [SuppressUnmanagedCodeSecurity]
        private static extern IntPtr SetWindowLongStyle(IntPtr hWnd, int index, WindowStyles style);

        [DllImport("User32.dll", EntryPoint = "GetWindowLong", SetLastError = false, CharSet = CharSet.Auto, ExactSpelling = false)]
        [SuppressUnmanagedCodeSecurity]
        private static extern WindowStyles GetWindowLongStyle(IntPtr hWnd, int index);

        /// <summary>
        /// Ticks per second of the high-resolution counter, fixed at boot. Elapsed seconds are the
        /// difference of two QueryPerformanceCounter readings divided by it: 2,500,000 ticks at
        /// 10,000,000 per second is 0.25 s.
        /// </summary>
        [DllImport("kernel32", SetLastError = false, ExactSpelling = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern bool QueryPerformanceFrequency(ref long PerformanceFrequency);

        [DllImport("kernel32", SetLastError = false, ExactSpelling = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern bool QueryPerformanceCounter(ref long PerformanceCount);

        /// <summary>
        /// Client area in client coordinates, so X and Y are 0, and Width and Height equal the size
        /// because the right and bottom edges land there.
        /// </summary>
        [DllImport("User32.dll", SetLastError = false, CharSet = CharSet.Auto, ExactSpelling = false)]
        [SuppressUnmanagedCodeSecurity]
        public static extern bool GetClientRect(IntPtr hWnd, out Rectangle rect);

        /// <summary>
        /// Window bounds in screen coordinates. A window from (100,50) to (900,650) yields X 100, Y
        /// 50, Width 900 and Height 650, so the real width is Width - X = 800.
        /// </summary>
        [DllImport("User32.dll", SetLastError = false, CharSet = CharSet.Auto, ExactSpelling = false)]
        [SuppressUnmanagedCodeSecurity]
        public static extern bool GetWindowRect(IntPtr hWnd, out Rectangle rect);

        /// <summary>
        /// flags selects which of position, size and z-order are ignored, and can force a frame
        /// recalculation after SetStyle.
        /// </summary>
        [DllImport("User32.dll", SetLastError = false, CharSet = CharSet.Auto, ExactSpelling = false)]
        [SuppressUnmanagedCodeSecurity]
        public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndAfter, int x, int y, int w, int h, uint flags);

        /// <summary>
        /// Converts the point in place from screen coordinates to hWnd's client coordinates.
        /// </summary>
        [DllImport("User32.dll", SetLastError = false, CharSet = CharSet.Auto, ExactSpelling = false)]
        [SuppressUnmanagedCodeSecurity]
        public static extern bool ScreenToClient(IntPtr hWnd, ref Point rect);

        [DllImport("User32.dll", SetLastError = false, CharSet = CharSet.Auto, ExactSpelling = false)]
        [SuppressUnmanagedCodeSecurity]
        public static extern IntPtr SetFocus(IntPtr hWnd);

        [DllImport("User32.dll", SetLastError = false, CharSet = CharSet.Auto, ExactSpelling = false)]
        [SuppressUnmanagedCodeSecurity]
        public static extern IntPtr GetParent(IntPtr hWnd);

        /// <summary>
        /// MonitorInformation.Size must be set first, and the IntPtr argument takes a monitor
        /// handle such as MonitorFromWindow returns, not a window handle.
        /// </summary>
        [DllImport("User32.dll", SetLastError = false, CharSet = CharSet.Auto, ExactSpelling = false)]
        [SuppressUnmanagedCodeSecurity]
        public static extern bool GetMonitorInfo(IntPtr hWnd, ref MonitorInformation info);

        /// <summary>
        /// flags choose the result when the window touches no monitor: 0 for none, 1 for the
        /// primary monitor, 2 for the nearest one.
        /// </summary>
        [DllImport("User32.dll", SetLastError = false, CharSet = CharSet.Auto, ExactSpelling = false)]
        [SuppressUnmanagedCodeSecurity]
        public static extern IntPtr MonitorFromWindow(IntPtr hWnd, uint flags);

        [DllImport("User32.dll", SetLastError = false, CharSet = CharSet.Auto, ExactSpelling = false)]
        [SuppressUnmanagedCodeSecurity]
        public static extern short GetAsyncKeyState(uint key);

        /// <summary>
        /// Sends mouse messages to handle even after the cursor leaves it, until ReleaseCapture;
        /// returns the window that held capture before.
        /// </summary>
        [DllImport("User32.dll", SetLastError = false, CharSet = CharSet.Auto, ExactSpelling = false)]
        [SuppressUnmanagedCodeSecurity]
        public static extern IntPtr SetCapture(IntPtr handle);

        [DllImport("User32.dll", SetLastError = false, CharSet = CharSet.Auto, ExactSpelling = false)]
        [SuppressUnmanagedCodeSecurity]
        public static extern bool ReleaseCapture();

        [DllImport("User32.dll", SetLastError = false, CharSet = CharSet.Auto, ExactSpelling = false)]
        [SuppressUnmanagedCodeSecurity]
        public static extern bool ShowWindow(IntPtr hWnd, ShowWindowFlags flags);

        [DllImport("User32.dll", SetLastError = false, CharSet = CharSet.Auto, ExactSpelling = false)]
        [SuppressUnmanagedCodeSecurity]
        public static extern bool SetMenu(IntPtr hWnd, IntPtr menuHandle);

        [DllImport("User32.dll", SetLastError = false, CharSet = CharSet.Auto, ExactSpelling = false)]
        [SuppressUnmanagedCodeSecurity]
        public static extern bool DestroyWindow(IntPtr hWnd);

        [DllImport("User32.dll", SetLastError = false, CharSet = CharSet.Auto, ExactSpelling = false)]
        [SuppressUnmanagedCodeSecurity]
        public static extern bool IsIconic(IntPtr hWnd);

        /// <summary>
        /// Grows a wanted client rectangle into the window rectangle that the style needs. Fill it
        /// as left, top, right, bottom; left and top usually turn negative when Caption or a border
        /// is set.
        /// </summary>
        [DllImport("User32.dll", SetLastError = false, CharSet = CharSet.Auto, ExactSpelling = false)]
        [SuppressUnmanagedCodeSecurity]
        public static extern bool AdjustWindowRect(ref Rectangle rect, WindowStyles style,
                                                   [MarshalAs(UnmanagedType.Bool)] bool menu);

        /// <summary>
        /// Runs the target window's procedure synchronously and returns its result.
        /// </summary>
        [DllImport("User32.dll", SetLastError = false, CharSet = CharSet.Auto, ExactSpelling = false)]
        [SuppressUnmanagedCodeSecurity]
        public static extern IntPtr SendMessage(IntPtr windowHandle, WindowMessage msg, IntPtr w, IntPtr l);

        /// <summary>
        /// Returns the class atom, or zero when registration fails, for example when that class
        /// name is already registered for the instance.
        /// </summary>
        [DllImport("User32.dll", SetLastError = false, CharSet = CharSet.Auto, ExactSpelling = false)]
        [SuppressUnmanagedCodeSecurity]
        public static extern IntPtr RegisterClass(ref WindowClass wndClass);

        /// <summary>
        /// Needs the same class name and instance handle that were given to RegisterClass.
        /// </summary>
        [DllImport("User32.dll", SetLastError = false, CharSet = CharSet.Auto, ExactSpelling = false)]
        [SuppressUnmanagedCodeSecurity]
        public static extern bool UnregisterClass([MarshalAs(UnmanagedType.LPTStr)] string className,
                                                  IntPtr instanceHandle);

        /// <summary>
        /// Bound to CreateWindowEx. The last argument becomes the creation parameter passed with
        /// the window's create message, and a zero return means no window was created.
        /// </summary>
        [DllImport("User32.dll", EntryPoint = "CreateWindowEx", SetLastError = false, CharSet = CharSet.Auto, ExactSpelling = false)]
        [SuppressUnmanagedCodeSecurity]
        public static extern IntPtr CreateWindow(int exStyle, [MarshalAs(UnmanagedType.LPTStr)] string className,
                                                 [MarshalAs(UnmanagedType.LPTStr)] string windowName,
                                                 WindowStyles style, int x, int y, int width,
                                                 int height, IntPtr parent, IntPtr menuHandle,
                                                 IntPtr instanceHandle, IntPtr zero);

        /// <summary>
        /// Milliseconds between caret blinks.
        /// </summary>
        [DllImport("User32.dll", SetLastError = false, CharSet = CharSet.Auto, ExactSpelling = false)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int GetCaretBlinkTime();

        #endregion

        #endregion
    }
}
