// Stand-in for ChromiumFX (the Chromium Embedded Framework for .NET): the core types the kernel's
// web views call. No browser engine is behind it: CfxBrowserHost.CreateBrowser reports failure, so no
// browser is ever created and the handlers' events never fire; the rest only keeps what it is handed.
using System;
using System.Collections.Generic;

namespace Chromium
{
    /// <summary>Base of the objects ChromiumFX wraps; releasing one has nothing to free here.</summary>
    public abstract class CfxBaseLibrary : IDisposable
    {
        public virtual void Dispose() { }
    }

    public class CfxBaseClient : CfxBaseLibrary { }

    public static class CfxRuntime
    {
        /// <summary>Hands a block of audio samples to the browser's audio output; no browser, nothing to fill.</summary>
        public static void PumpAudioOutput(IntPtr buffer, int count) { }

        /// <summary>Hands a block of captured audio samples to the browser; no browser, dropped.</summary>
        public static void PumpAudioInput(IntPtr buffer, int count) { }
    }

    public enum CfxErrorCode
    {
        None = 0, Failed = -2, Aborted = -3, InvalidArgument = -4, InvalidHandle = -5, FileNotFound = -6,
        TimedOut = -7, FileTooBig = -8, Unexpected = -9, AccessDenied = -10, NotImplemented = -11,
        InvalidUrl = -300, DisallowedUrlScheme = -301, UnknownUrlScheme = -302, MethodNotSupported = -322,
    }

    public enum CfxState { Default, Enabled, Disabled }

    public enum CfxReturnValue { Cancel = 0, Continue = 1, ContinueAsync = 2 }

    public enum CfxPaintElementType { View, Popup }

    public enum CfxMouseButtonType { Left, Middle, Right }

    public enum CfxKeyEventType { Rawkeydown, Keydown, Keyup, Char }

    public enum CfxPointerType { Touch, Mouse, Pen, Eraser, Unknown }

    public enum CfxTouchEventType { Released, Pressed, Moved, Cancelled }

    public enum CfxCursorType { Pointer, Cross, Hand, Ibeam, Wait, Help }

    [Flags]
    public enum CfxEventFlags : uint
    {
        None = 0, CapsLockOn = 1 << 0, ShiftDown = 1 << 1, ControlDown = 1 << 2, AltDown = 1 << 3,
        LeftMouseButton = 1 << 4, MiddleMouseButton = 1 << 5, RightMouseButton = 1 << 6,
        CommandDown = 1 << 7, NumLockOn = 1 << 8, IsKeyPad = 1 << 9, IsLeft = 1 << 10, IsRight = 1 << 11,
    }

    [Flags]
    public enum CfxV8PropertyAttribute { None = 0, ReadOnly = 1, DontEnum = 2, DontDelete = 4 }

    public enum CfxResourceType
    {
        MainFrame, SubFrame, Stylesheet, Script, Image, FontResource, SubResource, Object, Media, Worker,
        SharedWorker, Prefetch, Favicon, Xhr, Ping, ServiceWorker, CspReport, PluginResource,
    }

    /// <summary>A colour as 0xAARRGGBB.</summary>
    public struct CfxColor
    {
        public CfxColor(uint argb) { Argb = argb; }
        public uint Argb { get; }
    }

    public class CfxRect
    {
        public int X, Y, Width, Height;
    }

    public class CfxScreenInfo
    {
        public float DeviceScaleFactor;
        public int Depth;
        public int DepthPerComponent;
        public bool IsMonochrome;
        public CfxRect Rect = new CfxRect();
        public CfxRect AvailableRect = new CfxRect();
    }

    public class CfxWindowInfo : CfxBaseLibrary
    {
        public IntPtr ParentWindow { get; set; }
        public bool WindowlessRenderingEnabled { get; set; }
        public bool SharedTextureEnabled { get; set; }
    }

    public class CfxBrowserSettings : CfxBaseLibrary
    {
        public CfxState Plugins { get; set; }
        public CfxState Javascript { get; set; }
        public string AcceptLanguageList { get; set; }
        public int WindowlessFrameRate { get; set; }
        public CfxState Webgl { get; set; }
        public CfxColor BackgroundColor { get; set; }
        public CfxState FileAccessFromFileUrls { get; set; }
        public CfxState RemoteFonts { get; set; }
        public CfxState UniversalAccessFromFileUrls { get; set; }
        public CfxState WebSecurity { get; set; }
    }

    public class CfxMouseEvent : CfxBaseLibrary
    {
        public int X { get; set; }
        public int Y { get; set; }
        public uint Modifiers { get; set; }
    }

    public class CfxKeyEvent : CfxBaseLibrary
    {
        public CfxKeyEventType Type { get; set; }
        public uint Modifiers { get; set; }
        public int WindowsKeyCode { get; set; }
        public int NativeKeyCode { get; set; }
        public short Character { get; set; }
        public short UnmodifiedCharacter { get; set; }
    }

    public class CfxTouchEvent : CfxBaseLibrary
    {
        public int Id { get; set; }
        public float X { get; set; }
        public float Y { get; set; }
        public float RadiusX { get; set; }
        public float RadiusY { get; set; }
        public float RotationAngle { get; set; }
        public float Pressure { get; set; }
        public CfxTouchEventType Type { get; set; }
        public CfxPointerType PointerType { get; set; }
    }

    public class CfxRequestContextSettings : CfxBaseLibrary
    {
        public string CachePath { get; set; }
    }

    public class CfxRequestContext : CfxBaseLibrary
    {
        static readonly CfxRequestContext global = new CfxRequestContext { CachePath = "" };
        readonly Dictionary<string, CfxSchemeHandlerFactory> factories = new Dictionary<string, CfxSchemeHandlerFactory>();

        public string CachePath { get; private set; }

        public static CfxRequestContext GetGlobalContext() => global;

        /// <summary>
        /// The handler is ignored here, so none of its callbacks could run even with a browser,
        /// whereas ChromiumFX keeps it for the new context.
        /// </summary>
        public static CfxRequestContext CreateContext(CfxRequestContextSettings settings, CfxRequestContextHandler handler)
            => new CfxRequestContext { CachePath = settings?.CachePath };

        /// <summary>Keeps the factory for the scheme (and domain, if given).</summary>
        public bool RegisterSchemeHandlerFactory(string schemeName, string domainName, CfxSchemeHandlerFactory factory)
        {
            // Kept factories are never read back here, and the result is always true; CEF returns
            // false when a registration fails and hands matching requests to the factory's Create.
            factories[schemeName + "://" + domainName] = factory;
            return true;
        }
    }

    public class CfxRequestContextHandler : CfxBaseClient { }

    public class CfxRequest : CfxBaseLibrary
    {
        public string Url { get; set; }
        public string Method { get; set; } = "GET";
        public string ReferrerUrl { get; set; } = "";
        public CfxResourceType ResourceType { get; set; }
        /// <summary>
        /// Always a new empty list, whatever headers the request would carry, where ChromiumFX
        /// returns the request's headers.
        /// </summary>
        public List<string[]> GetHeaderMap() => new List<string[]>();
    }

    public class CfxResponse : CfxBaseLibrary
    {
        readonly List<string[]> headers = new List<string[]>();
        public CfxErrorCode Error { get; set; }
        public int Status { get; set; }
        public string StatusText { get; set; }
        public List<string[]> GetHeaderMap() => new List<string[]>(headers);
        public void SetHeaderMap(List<string[]> map) { headers.Clear(); headers.AddRange(map); }
    }

    public class CfxCallback : CfxBaseLibrary
    {
        public void Continue() { }
    }

    public class CfxRequestCallback : CfxBaseLibrary
    {
        public void Continue(bool allow) { }
    }

    public class CfxFileDialogCallback : CfxBaseLibrary
    {
        public void Cancel() { }
    }

    public class CfxJsDialogCallback : CfxBaseLibrary
    {
        public void Continue(bool success, string userInput) { }
    }

    public class CfxMenuModel : CfxBaseLibrary
    {
        /// <summary>
        /// Returns true with nothing cleared, as the model holds no items here.
        /// </summary>
        public bool Clear() => true;
    }

    public class CfxDownloadItem : CfxBaseLibrary
    {
        public string Url { get; set; }
    }

    public class CfxFrame : CfxBaseLibrary
    {
        public bool IsMain { get; set; }
        public string Url { get; set; }
        public void LoadUrl(string url) { Url = url; }
        /// <summary>
        /// Runs nothing; in ChromiumFX the code runs in this frame, with scriptUrl and startLine
        /// used in error reports.
        /// </summary>
        public void ExecuteJavaScript(string code, string scriptUrl, int startLine) { }
        public void SelectAll() { }
        public void Cut() { }
        public void Copy() { }
        public void Paste() { }
    }

    public class CfxBrowser : CfxBaseLibrary
    {
        public int Identifier { get; set; }
        public CfxBrowserHost Host { get; set; }
        public CfxFrame MainFrame { get; set; }
        public bool CanGoBack { get; set; }
        public bool CanGoForward { get; set; }
        public bool IsLoading { get; set; }
        /// <summary>
        /// These navigate nowhere and change no property; CanGoBack, CanGoForward and IsLoading
        /// keep whatever they were set to, while in ChromiumFX they report the browser's own state.
        /// </summary>
        public void GoBack() { }
        public void GoForward() { }
        public void Reload() { }
        public void StopLoad() { }
    }

    public class CfxBrowserHost : CfxBaseLibrary
    {
        /// <summary>Would start a browser asynchronously; there is no browser engine, so it reports failure.</summary>
        public static bool CreateBrowser(CfxWindowInfo windowInfo, CfxClient client, string url, CfxBrowserSettings settings, CfxRequestContext requestContext)
            => false;

        public double ZoomLevel { get; set; }
        public void WasHidden(bool hidden) { }
        public void WasResized() { }
        public void Invalidate(CfxPaintElementType type) { }
        public void SetFocus(bool focus) { }
        public void SendFocusEvent(bool setFocus) { }
        public void CloseBrowser(bool forceClose) { }
        public void SendMouseMoveEvent(CfxMouseEvent e, bool mouseLeave) { }
        public void SendMouseClickEvent(CfxMouseEvent e, CfxMouseButtonType type, bool mouseUp, int clickCount) { }
        public void SendMouseWheelEvent(CfxMouseEvent e, int deltaX, int deltaY) { }
        public void SendKeyEvent(CfxKeyEvent e) { }
        public void SendTouchEvent(CfxTouchEvent e) { }
    }
}
