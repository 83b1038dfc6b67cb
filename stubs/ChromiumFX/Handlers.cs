// Stand-in for ChromiumFX's handler classes (Chromium) and their event arguments (Chromium.Event):
// the events the kernel subscribes to. With no browser engine behind the stand-in nothing raises them.
using System;
using Chromium.Event;

namespace Chromium.Event
{
    public class CfxEventArgs : EventArgs { }

    /// <summary>Event arguments through which the handler hands a value back.</summary>
    public class CfxReturnEventArgs<T> : CfxEventArgs
    {
        public T ReturnValue { get; private set; }
        public bool ReturnValueSet { get; private set; }
        public void SetReturnValue(T value) { ReturnValue = value; ReturnValueSet = true; }
    }

    public class CfxGetHandlerEventArgs<T> : CfxReturnEventArgs<T> { }

    public class CfxOnAfterCreatedEventArgs : CfxEventArgs { public CfxBrowser Browser { get; set; } }
    public class CfxOnBeforePopupEventArgs : CfxReturnEventArgs<bool> { public string TargetUrl { get; set; } }
    public class CfxOnBeforeCloseEventArgs : CfxEventArgs { }

    public class CfxCanGetCookiesEventArgs : CfxReturnEventArgs<bool> { }
    public class CfxCanSetCookieEventArgs : CfxReturnEventArgs<bool> { }
    public class CfxOnBeforeResourceLoadEventArgs : CfxReturnEventArgs<CfxReturnValue> { public CfxRequest Request { get; set; } }
    public class CfxOnCertificateErrorEventArgs : CfxReturnEventArgs<bool>
    {
        public CfxErrorCode CertError { get; set; }
        public string RequestUrl { get; set; }
        public CfxRequestCallback Callback { get; set; }
    }
    /// <summary>
    /// These two carry nothing here; in ChromiumFX the plugin crash also gives the plugin path and
    /// the render process termination a status, each alongside the browser.
    /// </summary>
    public class CfxOnPluginCrashedEventArgs : CfxEventArgs { }
    public class CfxOnRenderProcessTerminatedEventArgs : CfxEventArgs { }

    public class CfxOnLoadEndEventArgs : CfxEventArgs { public CfxFrame Frame { get; set; } }
    /// <summary>
    /// Carries nothing here; ChromiumFX's arguments for this event give the frame, error code,
    /// error text and failed URL.
    /// </summary>
    public class CfxOnLoadErrorEventArgs : CfxEventArgs { }

    public class CfxOnAddressChangeEventArgs : CfxEventArgs { public string Url { get; set; } }
    public class CfxOnStatusMessageEventArgs : CfxEventArgs { public string Value { get; set; } }
    public class CfxOnTitleChangeEventArgs : CfxEventArgs { public string Title { get; set; } }
    public class CfxOnTooltipEventArgs : CfxReturnEventArgs<bool> { public string Text { get; set; } }
    public class CfxOnConsoleMessageEventArgs : CfxReturnEventArgs<bool> { public string Message { get; set; } }

    public class CfxOnFileDialogEventArgs : CfxReturnEventArgs<bool> { public CfxFileDialogCallback Callback { get; set; } }
    public class CfxOnBeforeUnloadDialogEventArgs : CfxReturnEventArgs<bool> { public CfxJsDialogCallback Callback { get; set; } }
    public class CfxOnJsDialogEventArgs : CfxReturnEventArgs<bool> { public string MessageText { get; set; } public CfxJsDialogCallback Callback { get; set; } }
    public class CfxOnBeforeContextMenuEventArgs : CfxEventArgs { public CfxMenuModel Model { get; set; } }
    public class CfxOnBeforeDownloadEventArgs : CfxEventArgs { public CfxDownloadItem DownloadItem { get; set; } }

    public class CfxGetScreenInfoEventArgs : CfxReturnEventArgs<bool> { public CfxScreenInfo ScreenInfo { get; } = new CfxScreenInfo(); }
    public class CfxGetViewRectEventArgs : CfxEventArgs { public CfxRect Rect { get; } = new CfxRect(); }
    public class CfxOnAcceleratedPaintEventArgs : CfxEventArgs { }
    public class CfxOnCursorChangeEventArgs : CfxEventArgs { public CfxCursorType Type { get; set; } }

    public class CfxSchemeHandlerFactoryCreateEventArgs : CfxReturnEventArgs<CfxResourceHandler>
    {
        public CfxBrowser Browser { get; set; }
        public CfxRequest Request { get; set; }
    }

    public class CfxCanGetCookieEventArgs : CfxReturnEventArgs<bool> { }
    public class CfxProcessRequestEventArgs : CfxReturnEventArgs<bool> { public CfxCallback Callback { get; set; } }
    public class CfxGetResponseHeadersEventArgs : CfxEventArgs
    {
        public CfxResponse Response { get; set; }
        public long ResponseLength { get; set; }
    }
    public class CfxReadResponseEventArgs : CfxReturnEventArgs<bool>
    {
        public IntPtr DataOut { get; set; }
        public int BytesToRead { get; set; }
        public int BytesRead { get; set; }
    }
}

namespace Chromium
{
    public class CfxClient : CfxBaseClient
    {
        public event EventHandler<CfxGetHandlerEventArgs<CfxLifeSpanHandler>> GetLifeSpanHandler;
        public event EventHandler<CfxGetHandlerEventArgs<CfxRenderHandler>> GetRenderHandler;
        public event EventHandler<CfxGetHandlerEventArgs<CfxRequestHandler>> GetRequestHandler;
        public event EventHandler<CfxGetHandlerEventArgs<CfxLoadHandler>> GetLoadHandler;
        public event EventHandler<CfxGetHandlerEventArgs<CfxDisplayHandler>> GetDisplayHandler;
        public event EventHandler<CfxGetHandlerEventArgs<CfxDialogHandler>> GetDialogHandler;
        public event EventHandler<CfxGetHandlerEventArgs<CfxJsDialogHandler>> GetJsDialogHandler;
        public event EventHandler<CfxGetHandlerEventArgs<CfxContextMenuHandler>> GetContextMenuHandler;
        public event EventHandler<CfxGetHandlerEventArgs<CfxDownloadHandler>> GetDownloadHandler;
    }

    public class CfxLifeSpanHandler : CfxBaseClient
    {
        public event EventHandler<CfxOnAfterCreatedEventArgs> OnAfterCreated;
        public event EventHandler<CfxOnBeforePopupEventArgs> OnBeforePopup;
        public event EventHandler<CfxOnBeforeCloseEventArgs> OnBeforeClose;
    }

    public class CfxRequestHandler : CfxBaseClient
    {
        public event EventHandler<CfxCanGetCookiesEventArgs> CanGetCookies;
        public event EventHandler<CfxCanSetCookieEventArgs> CanSetCookie;
        public event EventHandler<CfxOnBeforeResourceLoadEventArgs> OnBeforeResourceLoad;
        public event EventHandler<CfxOnCertificateErrorEventArgs> OnCertificateError;
        public event EventHandler<CfxOnPluginCrashedEventArgs> OnPluginCrashed;
        public event EventHandler<CfxOnRenderProcessTerminatedEventArgs> OnRenderProcessTerminated;
    }

    public class CfxLoadHandler : CfxBaseClient
    {
        public event EventHandler<CfxOnLoadEndEventArgs> OnLoadEnd;
        public event EventHandler<CfxOnLoadErrorEventArgs> OnLoadError;
    }

    public class CfxDisplayHandler : CfxBaseClient
    {
        public event EventHandler<CfxOnAddressChangeEventArgs> OnAddressChange;
        public event EventHandler<CfxOnStatusMessageEventArgs> OnStatusMessage;
        public event EventHandler<CfxOnTitleChangeEventArgs> OnTitleChange;
        public event EventHandler<CfxOnTooltipEventArgs> OnTooltip;
        public event EventHandler<CfxOnConsoleMessageEventArgs> OnConsoleMessage;
    }

    public class CfxDialogHandler : CfxBaseClient
    {
        public event EventHandler<CfxOnFileDialogEventArgs> OnFileDialog;
    }

    public class CfxJsDialogHandler : CfxBaseClient
    {
        public event EventHandler<CfxOnBeforeUnloadDialogEventArgs> OnBeforeUnloadDialog;
        public event EventHandler<CfxOnJsDialogEventArgs> OnJsDialog;
    }

    public class CfxContextMenuHandler : CfxBaseClient
    {
        public event EventHandler<CfxOnBeforeContextMenuEventArgs> OnBeforeContextMenu;
    }

    public class CfxDownloadHandler : CfxBaseClient
    {
        public event EventHandler<CfxOnBeforeDownloadEventArgs> OnBeforeDownload;
    }

    public class CfxRenderHandler : CfxBaseClient
    {
        public event EventHandler<CfxGetScreenInfoEventArgs> GetScreenInfo;
        public event EventHandler<CfxGetViewRectEventArgs> GetViewRect;
        public event EventHandler<CfxOnAcceleratedPaintEventArgs> OnAcceleratedPaint;
        public event EventHandler<CfxOnCursorChangeEventArgs> OnCursorChange;
    }

    public class CfxSchemeHandlerFactory : CfxBaseClient
    {
        public event EventHandler<CfxSchemeHandlerFactoryCreateEventArgs> Create;
    }

    public class CfxResourceHandler : CfxBaseClient
    {
        public event EventHandler<CfxCanGetCookieEventArgs> CanGetCookie;
        public event EventHandler<CfxCanSetCookieEventArgs> CanSetCookie;
        public event EventHandler<CfxProcessRequestEventArgs> ProcessRequest;
        public event EventHandler<CfxGetResponseHeadersEventArgs> GetResponseHeaders;
        public event EventHandler<CfxReadResponseEventArgs> ReadResponse;
        public event EventHandler<CfxEventArgs> Cancel;
    }
}
