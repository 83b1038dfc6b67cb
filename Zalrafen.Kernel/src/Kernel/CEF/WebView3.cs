/*
 * Wraps one off-screen Chromium browser, through the Chromium/Cfx bindings, as a view that the
 * engine drives from its own loop. LoadURL, LoadHTML and some InjectCommand settings only record
 * the wanted page and tear down the current browser. The next Update call builds the client and
 * handlers if needed and requests a new browser, which arrives later through OnAfterCreated.
 * Browser callbacks write into fields and an atomic event bit set, which the caller reads with
 * GetStatus and PollEvents, while paints mark frames for Render to copy. Pages read host values
 * and fire host events through a "zalrafen" object injected into each V8 context, backed by
 * Properties, JSEvents and FiredJSEvents.
 */
using Chromium;
using Chromium.Event;
using Chromium.Remote;
using Chromium.Remote.Event;
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Sys;
using Zalrafen.Utilities;

namespace Zalrafen.Kernel.CEF
{
    /// <summary>
    /// Construction registers the view with Runlevels and adds it to WebCore3.Views; Dispose
    /// removes it from both. ApiLock guards browser calls and TextureLock guards textures and size,
    /// and where both are held ApiLock is taken first.
    /// </summary>
    public class WebView3 : IRunlevel
    {
        /// <summary>
        /// View size in pixels, reported to the browser by GetViewRect and GetScreenInfo and used
        /// to scale touch coordinates.
        /// </summary>
        private int sizeX;
        private int sizeY;
        private CfxWindowInfo WinInfo;
        private CfxClient Client;
        private CfxRenderHandler RenderHandler;
        private CfxLifeSpanHandler LifeSpanHandler;
        private CfxRequestHandler RequestHandler;
        private CfxLoadHandler LoadHandler;
        private CfxDisplayHandler DisplayHandler;
        private CfxDialogHandler DialogHandler;
        private CfxJsDialogHandler JsDialogHandler;
        private CfxContextMenuHandler ContextMenuHandler;
        private CfxDownloadHandler DownloadHandler;
        private CfxRequestContext RequestContextNoCache;

        internal CfxBrowser Browser;
        internal CfxBrowserHost Host;

        /// <summary>
        /// 1 from the CreateBrowser request until OnAfterCreated, a failed CreateBrowser or a
        /// render process termination clears it. It stops Update from starting a second creation
        /// and makes DestroyBrowser2 wait.
        /// </summary>
        private int Creating;

        /// <summary>
        /// Last values pushed by the display handler; GetStatus copies them out.
        /// </summary>
        private string Address;
        private string Status;
        private string Title;
        private string Tooltip;

        private CursorType Cursor;

        private readonly object ApiLock = new object();
        private readonly object TextureLock = new object();
        /// <summary>
        /// Set by OnBeforeClose; DestroyBrowser2 waits on it after CloseBrowser, so the wrappers
        /// are disposed only after the browser has finished closing.
        /// </summary>
        private readonly AutoResetEvent CloseEvent = new AutoResetEvent(false);
        /// <summary>
        /// Each DestroyBrowser hands one teardown job to this queue and gets its Task back, so the
        /// close does not run on the caller's thread.
        /// </summary>
        private TaskQueue destroyQueue = new TaskQueue();
        /// <summary>
        /// Bit set of Events values: SetEvent ORs bits in, and PollEvents takes them all and clears
        /// them.
        /// </summary>
        private int EventFlags;
        private bool Mipmaps;

        private Zalrafen.Kernel.Engine.CreateTexturePara TexPara;
        private Zalrafen.Kernel.Engine.TextureHandle Tex;

        private Zalrafen.Kernel.Engine.CreateTexturePara SharedTexPara;
        private Zalrafen.Kernel.Engine.TextureHandle SharedTex;

        /// <summary>
        /// Null until a URL or HTML is requested, and Update does nothing while it is null. LoadNow
        /// asks Update to navigate a browser that already exists.
        /// </summary>
        private string ToLoad;
        internal string MyHtml;
        private bool LoadNow;
        private bool Focus;
        /// <summary>
        /// Zoom in percent; 100 maps to browser zoom level 0.
        /// </summary>
        private double Zoom = 100;
        private int CurrentZoom = 100;
        private bool Paused;
        private bool Transparent;
        private bool Incognito;
        private bool DisableSecurity;
        /// <summary>
        /// Set by LoadHTML and cleared by the next accelerated paint.
        /// </summary>
        private bool WaitForRender;

        /// <summary>
        /// One reused mouse event: the position from InjectMouseMove and the button bits from
        /// InjectCommand carry over into every later mouse event.
        /// </summary>
        private CfxMouseEvent Mouse = new CfxMouseEvent();

        private readonly IVComponent logComp;
        private VRenderer renderer;
        /// <summary>
        /// Number of Render calls still to copy the shared texture; each paint sets it to 2.
        /// </summary>
        private int dirty;

        private DateTime LastNow;

        /// <summary>
        /// One FrameContext per frame identifier, with -1 used when a context has no frame.
        /// </summary>
        private ConcurrentDictionary<long, FrameContext> Contexts = new ConcurrentDictionary<long, FrameContext>();

        /// <summary>
        /// The runtime type of each value (int, bool, float or string) decides how JavaScript reads
        /// and writes it.
        /// </summary>
        private ConcurrentDictionary<string, object> Properties = new ConcurrentDictionary<string, object>();
        /// <summary>
        /// For each event name, one V8 handler per context, created the first time a page reads
        /// that name.
        /// </summary>
        private ConcurrentDictionary<string, ConcurrentDictionary<CfrV8Context, CfrV8Handler>> JSEvents = new ConcurrentDictionary<string, ConcurrentDictionary<CfrV8Context, CfrV8Handler>>();
        private ConcurrentQueue<JSEvent> FiredJSEvents = new ConcurrentQueue<JSEvent>();
        /// <summary>
        /// 1 after a JavaScript write to a property, until AskForNewJSOutputsOnce consumes it.
        /// </summary>
        private int newJSOutputs;

        /// <summary>
        /// Goes from 0 to 1 once, so Dispose does its work once.
        /// </summary>
        private int Disposed;

        /// <summary>
        /// Static, so it is shared by all views and the warning in PollJSEvent is logged once per
        /// process.
        /// </summary>
        private static int updateOuputsWarned;

        /// <summary>
        /// With map type 0, MapVirtualKey turns a Windows virtual-key code into a hardware scan
        /// code, which is used as NativeKeyCode.
        /// </summary>
        [DllImport("user32.dll")]
        static extern int MapVirtualKey(int uCode, int uMapType);

        [DllImport("user32.dll")]
        static extern short VkKeyScan(char ch);

        /// <summary>
        /// No browser is created here. Resize only stores the size, because there is no Host yet to
        /// notify.
        /// </summary>
        public WebView3(int sx, int sy, VRenderer vrenderer, IVComponent componentForLog = null)
        {
            this.logComp = componentForLog;
            this.renderer = vrenderer;

            Resize(sx, sy);

            Runlevels.Register(this);

            WebCore3.Views.TryAdd(this, 0);
        }

        /// <summary>
        /// Goes through the same guarded Dispose, so an earlier explicit Dispose makes this a
        /// no-op.
        /// </summary>
        ~WebView3()
        {
            Dispose();
        }

        [Localizable(false)]
        void CreateClient()
        {
            WinInfo = new CfxWindowInfo { ParentWindow = renderer.CurrentRenderControl.Handle, WindowlessRenderingEnabled = true, SharedTextureEnabled = true };

            RenderHandler = new CfxRenderHandler();
            LifeSpanHandler = new CfxLifeSpanHandler();
            RequestHandler = new CfxRequestHandler();
            LoadHandler = new CfxLoadHandler();
            DisplayHandler = new CfxDisplayHandler();
            DialogHandler = new CfxDialogHandler();
            JsDialogHandler = new CfxJsDialogHandler();
            ContextMenuHandler = new CfxContextMenuHandler();
            DownloadHandler = new CfxDownloadHandler();

            Client = new CfxClient();
            Client.GetLifeSpanHandler += (s, e) => e.SetReturnValue(LifeSpanHandler);
            Client.GetRenderHandler += (s, e) => e.SetReturnValue(RenderHandler);
            Client.GetRequestHandler += (s, e) => e.SetReturnValue(RequestHandler);
            Client.GetLoadHandler += (s, e) => e.SetReturnValue(LoadHandler);
            Client.GetDisplayHandler += (s, e) => e.SetReturnValue(DisplayHandler);
            Client.GetDialogHandler += (s, e) => e.SetReturnValue(DialogHandler);
            Client.GetJsDialogHandler += (s, e) => e.SetReturnValue(JsDialogHandler);
            Client.GetContextMenuHandler += (s, e) => e.SetReturnValue(ContextMenuHandler);
            Client.GetDownloadHandler += (s, e) => e.SetReturnValue(DownloadHandler);

            // Runs under ApiLock, so Update and the Inject methods see either no browser or one
            // that is fully set up. It pushes zoom, visibility and focus that may have been set
            // while no host existed. The level is log(Zoom/100)/log(1.2), so Zoom 144 gives 2 and
            // Zoom 100 gives 0.
            LifeSpanHandler.OnAfterCreated += (s, e) =>
            {
                lock (ApiLock)
                {
                    Creating = 0;
                    Browser = e.Browser;
                    Host = Browser.Host;
                    if (Host != null)
                    {
                        Host.ZoomLevel = Math.Log(Zoom / 100) / Math.Log(1.2);
                        Host.WasHidden(Paused);
                        Host.SetFocus(Focus);
                        Host.SendFocusEvent(Focus);
                    }
                }
            };

            // Returning true cancels the popup, so pages cannot open new windows; the target is
            // only logged.
            LifeSpanHandler.OnBeforePopup += (s, e) =>
            {
                VLog.Warning(logComp, "Popup blocked: " + e.TargetUrl, VPopup.Never);
                e.SetReturnValue(true);
            };

            LifeSpanHandler.OnBeforeClose += (s, e) =>
            {
                CloseEvent.Set();
            };

            RequestHandler.CanGetCookies += (s, e) => { e.SetReturnValue(true); };
            RequestHandler.CanSetCookie += (s, e) => { e.SetReturnValue(true); };

            // Runs only when WebCore3.AdBlock is set, and otherwise every request continues.
            // Resource types not listed in the switch stay Other.
            RequestHandler.OnBeforeResourceLoad += (s, e) =>
            {
                if (WebCore3.AdBlock != null)
                {
                    var typ = Zalrafen.Kernel.CEF.AdBlocker.RequestType.Other;
                    switch (e.Request.ResourceType)
                    {
                        case CfxResourceType.Image: typ = AdBlocker.RequestType.Image; break;
                        case CfxResourceType.Favicon: typ = AdBlocker.RequestType.Image; break;
                        case CfxResourceType.MainFrame: typ = AdBlocker.RequestType.Document; break;
                        case CfxResourceType.Object: typ = AdBlocker.RequestType.Object; break;
                        case CfxResourceType.Ping: typ = AdBlocker.RequestType.Ping; break;
                        case CfxResourceType.PluginResource: typ = AdBlocker.RequestType.Object_Subrequest; break;
                        case CfxResourceType.Script: typ = AdBlocker.RequestType.Script; break;
                        case CfxResourceType.Stylesheet: typ = AdBlocker.RequestType.Stylesheet; break;
                        case CfxResourceType.SubFrame: typ = AdBlocker.RequestType.Subdocument; break;
                        case CfxResourceType.Xhr: typ = AdBlocker.RequestType.XmlHttpRequest; break;
                    }

                    // A true result from CheckRequest lets the request continue. A false result
                    // cancels it and logs it as blocked.
                    var block = WebCore3.AdBlock.CheckRequest(e.Request.Url, e.Request.ReferrerUrl, typ);
                    if (!block) VLog.Debug(logComp, "blocked " + e.Request.Url);


                    e.SetReturnValue(block ? CfxReturnValue.Continue : CfxReturnValue.Cancel);
                }
                else
                {
                    e.SetReturnValue(CfxReturnValue.Continue);
                }
            };


            // With IgnoreCertificateErrors set, the callback is continued and true is returned, so
            // the request goes on. Otherwise the error is logged and returning false cancels the
            // request.
            RequestHandler.OnCertificateError += (s, e) =>
            {
                if (WebCore3.Config.IgnoreCertificateErrors)
                {
                    VLog.Debug(logComp, $"ignored cert error for {e.RequestUrl}: {e.CertError}");
                    e.Callback.Continue(true);
                    e.SetReturnValue(true);
                }
                else
                {
                    VLog.Error(logComp, String.Format(global::SR.E21307, e.RequestUrl, e.CertError), VPopup.Never);
                    e.SetReturnValue(false);
                }
            };

            RequestHandler.OnPluginCrashed += (s, e) =>
            {
                SetEvent(Events.PluginCrashed);
            };

            // Raises Crashed and clears Creating, so a pending creation no longer holds back
            // DestroyBrowser2 or a new creation in Update.
            RequestHandler.OnRenderProcessTerminated += (s, e) =>
            {
                SetEvent(Events.Crashed);
                Creating = 0;
            };

            LoadHandler.OnLoadEnd += (s, e) =>
            {
                // Only main-frame loads count. Zoom, visibility and focus are applied again after
                // each one, then Finished is raised. Exceptions are only logged.
                if (e.Frame.IsMain)
                {
                    try
                    {
                        if (Host != null)
                        {
                            Host.ZoomLevel = Math.Log(Zoom / 100) / Math.Log(1.2);
                            Host.WasHidden(Paused);
                            Host.SetFocus(Focus);
                            Host.SendFocusEvent(Focus);
                        }
                        SetEvent(Events.Finished);
                    }
                    catch (Exception ex)
                    {
                        VLog.Debug(SR.N_WebView_Module, String.Format(SR.E21308, ex.Message));
                    }
                }
            };

            // Load errors also raise Finished, so a poller sees the end of a load either way.
            LoadHandler.OnLoadError += (s, e) =>
            {
                SetEvent(Events.Finished);
            };

            DisplayHandler.OnAddressChange += (s, e) =>
            {
                Address = e.Url;
            };

            DisplayHandler.OnStatusMessage += (s, e) =>
            {
                Status = e.Value;
            };

            DisplayHandler.OnTitleChange += (s, e) =>
            {
                Title = e.Title;
            };

            DisplayHandler.OnTooltip += (s, e) =>
            {
                Tooltip = e.Text;
            };

            // Console output is logged, and returning true keeps it out of the browser's own
            // console output.
            DisplayHandler.OnConsoleMessage += (s, e) =>
            {
                VLog.Debug(logComp, "JS Console: " + e.Message);
                e.SetReturnValue(true);
            };

            // File dialogs are cancelled at once, so a page never waits on one.
            DialogHandler.OnFileDialog += (s, e) =>
            {
                VLog.Warning(logComp, SR.E21311, VPopup.Never);
                e.Callback.Cancel();
                e.SetReturnValue(true);
            };

            // The beforeunload prompt is accepted, so the page can navigate away or close without
            // asking.
            JsDialogHandler.OnBeforeUnloadDialog += (s, e) =>
            {
                e.Callback.Continue(true, "");
                e.SetReturnValue(true);
            };

            // Alert, confirm and prompt dialogs are logged and accepted with empty text, so the
            // script continues at once.
            JsDialogHandler.OnJsDialog += (s, e) =>
            {
                VLog.Warning(logComp, String.Format(SR.E21310, e.MessageText), VPopup.Never);
                e.Callback.Continue(true, "");
                e.SetReturnValue(true);
            };

            ContextMenuHandler.OnBeforeContextMenu += (s, e) =>
            {
                // Emptying the model means no context menu is shown.
                e.Model.Clear();
            };

            // Downloads are only logged. The callback is not invoked here, so the download is not
            // continued by this handler.
            DownloadHandler.OnBeforeDownload += (s, e) =>
            {
                VLog.Warning(logComp, String.Format(SR.E21309, e.DownloadItem.Url), VPopup.Never);
            };

            // Reports one virtual screen exactly the size of the view, with 32-bit color and scale
            // factor 1, so page pixels match texture pixels one to one.
            RenderHandler.GetScreenInfo += (s, e) =>
            {
                e.ScreenInfo.AvailableRect.X = e.ScreenInfo.Rect.X = 0;
                e.ScreenInfo.AvailableRect.Y = e.ScreenInfo.Rect.Y = 0;
                e.ScreenInfo.AvailableRect.Width = e.ScreenInfo.Rect.Width = sizeX;
                e.ScreenInfo.AvailableRect.Height = e.ScreenInfo.Rect.Height = sizeY;
                e.ScreenInfo.Depth = 32;
                e.ScreenInfo.DepthPerComponent = 8;
                e.ScreenInfo.DeviceScaleFactor = 1f;
                e.ScreenInfo.IsMonochrome = false;
                e.SetReturnValue(true);
            };

            RenderHandler.GetViewRect += (s, e) =>
            {
                e.Rect.X = 0;
                e.Rect.Y = 0;
                e.Rect.Width = sizeX;
                e.Rect.Height = sizeY;
            };
            LastNow = DateTime.UtcNow;
            // Each accelerated paint raises Repaint and sets dirty to 2, so the next two Render
            // calls copy the frame. The first paint after LoadHTML also clears WaitForRender.
            RenderHandler.OnAcceleratedPaint += (s, e) =>
            {
                if (WaitForRender)
                {
                    dirty = 0;
                    WaitForRender = false;
                }

                SetEvent(Events.Repaint);
                dirty = 2;
            };

            RenderHandler.OnCursorChange += (s, e) =>
            {
                // Stored for GetStatus.
                Cursor = (CursorType)e.Type;
            };

            // Registers the built-in "updateOutputs" event name; PollJSEvent drops events with
            // this name.
            SetJSEvent("updateOutputs");
        }

        /// <summary>
        /// Disposes the object and nulls the caller's field through ref, so a second call on the
        /// same field does nothing.
        /// </summary>
        static void Destroy<T>(ref T ptr) where T : class, IDisposable
        {
            if (ptr != null)
            {
                ptr.Dispose();
                ptr = null;
            }
        }

        /// <summary>
        /// Called with ApiLock held. Browser and Host are cleared at once, so the next Update
        /// creates a new browser and commands see none. The shared texture is dropped, and the real
        /// close runs later on destroyQueue with the captured references.
        /// </summary>
        Task DestroyBrowser()
        {
            var brow = Browser;
            var hst = Host;

            Browser = null;
            Host = null;

            lock (TextureLock)
            {
                SharedTex.Destroy();
            }

            return destroyQueue.Enqueue(_ => DestroyBrowser2(hst, brow));
        }

        /// <summary>
        /// Returns at once if no browser existed. While a creation is pending, it polls Creating
        /// about every millisecond, up to 1000 times. If Creating is already 0, tried stays 1000;
        /// after a timeout the post-decrement leaves it at -1, hence the &lt;= 0 test.
        /// </summary>
        async Task DestroyBrowser2(CfxBrowserHost hst, CfxBrowser brow)
        {
            if (brow == null) return;

            int tried = 1000;
            while (Creating > 0 && tried-- > 0)
            {
                await Task.Delay(1);
            }
            if (tried <= 0)
            {
                VLog.Debug("WebView", "Forced Destroy");
            }

            if (brow != null && hst != null)
            {
                try
                {
                    // A forced close skips the page's unload handlers. WaitOne blocks until
                    // OnBeforeClose signals, then both wrappers are disposed. Exceptions are
                    // swallowed so a failed close does not surface from the teardown task.
                    hst.CloseBrowser(true);
                    CloseEvent.WaitOne();
                    Destroy(ref brow);
                    Destroy(ref hst);
                }
                catch { }
            }
        }

        /// <summary>
        /// Holds the remote V8 objects of one frame. Dispose releases each one, clears the fields
        /// and ignores exceptions.
        /// </summary>
        class FrameContext : IDisposable
        {
            public CfrV8Context Context;
            public CfrV8Value GlobalValue;
            public CfrV8Interceptor Interceptor;

            public void Dispose()
            {
                try
                {
                    if (Context != null) Context.Dispose();
                    Context = null;

                    if (GlobalValue != null) GlobalValue.Dispose();
                    GlobalValue = null;

                    if (Interceptor != null) Interceptor.Dispose();
                    Interceptor = null;
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// V8 values can only be created inside an entered context, hence Enter, with Exit in
        /// finally to keep them balanced if setup throws. Reads and writes of zalrafen.x on the
        /// interceptor object go to Interceptor_GetByName and Interceptor_SetByName. DontDelete
        /// keeps the page from removing the object.
        /// </summary>
        internal void OnContextCreated(CfrOnContextCreatedEventArgs e)
        {
            FrameContext fc = new FrameContext();

            fc.Context = e.Context;
            var glob = e.Context.Global;

            e.Context.Enter();
            try
            {

                fc.Interceptor = new CfrV8Interceptor();
                fc.Interceptor.GetByName += Interceptor_GetByName;
                fc.Interceptor.SetByName += Interceptor_SetByName;

                fc.GlobalValue = CfrV8Value.CreateObject(null, fc.Interceptor);
                glob.SetValue("zalrafen", fc.GlobalValue, CfxV8PropertyAttribute.DontDelete);
            }
            finally
            {
                e.Context.Exit();
            }

            // If the frame already has a context entry, the old FrameContext is disposed and
            // replaced by the new one.
            var id = e.Context.Frame?.Identifier ?? -1;
            Contexts.AddOrUpdate(id, fc, (k, o) => { o.Dispose(); return fc; });
        }

        /// <summary>
        /// Removes this context's handler from every event name and disposes it, so GetOrAdd never
        /// hands out a handler of a dead context. The frame's FrameContext is then disposed.
        /// </summary>
        internal void OnContextReleased(CfrOnContextReleasedEventArgs e)
        {
            var id = e.Context.Frame?.Identifier ?? -1;
            FrameContext fc;
            Contexts.TryRemove(id, out fc);

            foreach (var v in JSEvents)
            {
                CfrV8Handler h;
                if (v.Value.TryRemove(e.Context, out h))
                {
                    h.Dispose();
                }
            }

            if (fc != null) fc.Dispose();
        }

        /// <summary>
        /// Swapping in 0 makes this true once per batch of writes. Two JavaScript writes before one
        /// call give a single true, and the next call gives false.
        /// </summary>
        internal bool AskForNewJSOutputsOnce()
        {
            return Interlocked.Exchange(ref newJSOutputs, 0) != 0;
        }

        internal void NewJSOutputsSet()
        {
            Interlocked.Exchange(ref newJSOutputs, 1);
        }

        [Localizable(false)]
        private void Interceptor_SetByName(object sender, CfrSetByNameEventArgs e)
        {
            try
            {
                var n = e.Name;
                object cur;
                if (!Properties.TryGetValue(n, out cur))
                {
                    throw new ArgumentException(global::SR.N_WebView_unknown_property + ": " + n);
                }

                object val = null;
                if (cur is int) val = e.Value.IntValue;
                else if (cur is bool) val = e.Value.BoolValue;
                else if (cur is float) val = (float)e.Value.DoubleValue;
                else if (cur is string) val = e.Value.StringValue;
                else throw new InvalidOperationException(global::SR.N_WebView_unsupported_type + ": " + cur.GetType().Name);

                Properties.TryUpdate(n, val, cur);
                NewJSOutputsSet();
                e.SetReturnValue(true);
            }
            catch (Exception ex)
            {
                VLog.Debug(logComp, "Zalrafen property setter: " + ex.Message);
                e.SetReturnValue(false);
            }
        }

        [Localizable(false)]
        private void Interceptor_GetByName(object sender, CfrGetByNameEventArgs e)
        {
            try
            {
                var n = e.Name;
                object cur;
                if (Properties.TryGetValue(n, out cur))
                {
                    if (cur is int) e.Retval = CfrV8Value.CreateInt((int)cur);
                    else if (cur is bool) e.Retval = CfrV8Value.CreateBool((bool)cur);
                    else if (cur is float) e.Retval = CfrV8Value.CreateDouble((float)cur);
                    else if (cur is string) e.Retval = CfrV8Value.CreateString((string)cur);
                    else throw new InvalidOperationException(global::SR.N_WebView_unsupported_type + ": " + cur.GetType().Name);
                    e.SetReturnValue(true);
                }
                else if (JSEvents.ContainsKey(n))
                {
                    var ctx = CfrV8Context.GetCurrentContext();
                    var handler = JSEvents[n].GetOrAdd(ctx, _ =>
                    {
                        var h = new CfrV8Handler();
                        h.Execute += this.ExecuteCallback;
                        return h;
                    });
                    e.Retval = CfrV8Value.CreateFunction(n, handler);
                    e.SetReturnValue(true);
                }
                else
                {
                    throw new ArgumentException(global::SR.N_WebView_unknown_property + ": " + n);
                }
            }
            catch (Exception ex)
            {
                VLog.Debug(logComp, "Zalrafen property getter: " + ex.Message);
                e.SetReturnValue(false);
            }
        }

        /// <summary>
        /// The function name becomes the event name, and an int first argument becomes the event
        /// code. For example, zalrafen.clicked(3) queues an event named clicked with code 3 for
        /// PollJSEvent.
        /// </summary>
        void ExecuteCallback(object sender, CfrV8HandlerExecuteEventArgs e)
        {
            var n = e.Name;
            var args = e.Arguments;
            JSEvent ev = new JSEvent { Name = n };
            if (args.Length > 0 && args[0].IsInt)
            {
                ev.HasEventCode = 1;
                ev.EventCode = args[0].IntValue;
            }

            FiredJSEvents.Enqueue(ev);
        }

        /// <summary>
        /// The Interlocked guard makes repeated calls, including the finalizer's, return at once.
        /// Textures are destroyed under both locks. Once the browser teardown finishes, the task
        /// waits 500 ms and then disposes the client and handler wrappers. Unregistering happens
        /// outside the locks.
        /// </summary>
        public void Dispose()
        {
            if (Interlocked.Exchange(ref Disposed, 1) != 0) return;

            lock (ApiLock)
            {
                lock (TextureLock)
                {
                    Tex.Destroy();

                    SharedTex.Destroy();
                }

                DestroyBrowser().ContinueWith(async _ =>
                {
                    await Task.Delay(500);

                    Destroy(ref WinInfo);
                    Destroy(ref Client);
                    Destroy(ref RenderHandler);
                    Destroy(ref LifeSpanHandler);
                    Destroy(ref RequestHandler);
                    Destroy(ref LoadHandler);
                    Destroy(ref DisplayHandler);
                    Destroy(ref DialogHandler);
                    Destroy(ref JsDialogHandler);
                    Destroy(ref ContextMenuHandler);
                    Destroy(ref RequestContextNoCache);
                });

            }


            Runlevels.UnRegister(this);
            int wv3val;
            WebCore3.Views.TryRemove(this, out wv3val);
        }

        public void Update()
        {
            // Meant to be called repeatedly, and does nothing until ToLoad is set. A browser is
            // requested only when none exists and no creation is pending.
            lock (ApiLock)
            {
                if (ToLoad != null)
                {
                    if (Client == null)
                        CreateClient();
                    if (Browser == null && Creating == 0)
                    {
                        Creating = 1;
                        // WindowlessFrameRate rounds 1/TimePerFrame and caps it at 60: 0.02 gives
                        // 50.5, then 50, while 1/120 gives 120, capped to 60. The background is
                        // either fully transparent or opaque white.
                        var set = new CfxBrowserSettings
                        {
                            Plugins = MachineManager.LocalInternal.MachineConfig.WebBrowser.DisablePlugins ? CfxState.Disabled : CfxState.Enabled,
                            Javascript = MachineManager.LocalInternal.MachineConfig.WebBrowser.DisableJavaScript ? CfxState.Disabled : CfxState.Enabled,
                            AcceptLanguageList = MachineManager.LocalInternal.MachineConfig.WebBrowser.Language,
                            WindowlessFrameRate = Math.Min(60, (int)(1 / renderer.ClusterClock.TimePerFrame + 0.5)),
                            Webgl = CfxState.Enabled,
                            BackgroundColor = new CfxColor(Transparent ? 0u : 0xffffffff),
                            FileAccessFromFileUrls = CfxState.Enabled,
                            RemoteFonts = CfxState.Enabled,
                            UniversalAccessFromFileUrls = CfxState.Enabled,
                            WebSecurity = DisableSecurity ? CfxState.Disabled : CfxState.Default,
                        };
                        var reqCtx = WebCore3.RequestContext;
                        // Incognito browsers get a fresh request context, kept in
                        // RequestContextNoCache so Dispose can release it.
                        if (Incognito)
                        {
                            reqCtx = RequestContextNoCache = WebCore3.CreateRequestContext(null);
                        }

                        var success = CfxBrowserHost.CreateBrowser(WinInfo, Client, ToLoad ?? "about:blank", set, reqCtx);
                        // Clearing Creating after a failed request lets the next Update try again.
                        if (!success) Creating = 0;

                        // The new browser opens ToLoad itself, so no extra navigation is needed.
                        LoadNow = false;
                    }
                    // Reached when a creation was already pending as LoadNow was set: the browser
                    // that arrives later is navigated to ToLoad here.
                    if (Browser != null && LoadNow)
                    {
                        Browser.MainFrame.LoadUrl(ToLoad);
                        LoadNow = false;
                    }
                }
            }
        }

        /// <summary>
        /// Only records the URL and discards the current browser; the next Update creates one that
        /// opens it.
        /// </summary>
        public void LoadURL(string url)
        {
            lock (ApiLock)
            {
                ToLoad = url;
                MyHtml = null;
                DestroyBrowser();
                LoadNow = true;
            }
        }

        public void LoadHTML(string html)
        {
            lock (ApiLock)
            {
                MyHtml = html;
                ToLoad = "zalrafen://$doc.html";
                DestroyBrowser();
                LoadNow = true;
                WaitForRender = true;
            }
        }

        /// <summary>
        /// Does nothing when the size is unchanged. Otherwise the host is told so it asks
        /// GetViewRect again, and Invalidate forces a repaint at the new size.
        /// </summary>
        public void Resize(int sx, int sy)
        {
            if (sx != sizeX || sy != sizeY)
            {
                lock (TextureLock)
                {
                    sizeX = sx;
                    sizeY = sy;
                }
                lock (ApiLock)
                {
                    if (Host != null)
                    {
                        Host.WasResized();
                        Host?.Invalidate(CfxPaintElementType.View);
                    }
                }
            }
        }

        /// <summary>
        /// Copies the browser's last painted frame (the shared texture) into the node's texture.
        /// A paint marks two frames to copy; nothing is copied before the browser painted.
        /// </summary>
        public void Render(VResTexture target, VDevice device)
        {
            var dst = target?.Texture;
            // dirty is read outside the lock only as a quick exit; the copy itself runs under
            // TextureLock.
            if (dst == null || dirty <= 0) return;
            lock (TextureLock)
            {
                if (SharedTex.IsNull) return;
                Zalrafen.Kernel.Engine.EngineApi.StretchRect(SharedTex, dst.Handle);
                dirty--;
            }
        }

        /// <summary>
        /// Leaves stat untouched when there is no browser. ErrorCode is always reported as 0.
        /// </summary>
        public void GetStatus(ref ViewStatus stat)
        {
            lock (ApiLock)
            {
                if (Browser != null)
                {
                    stat.CanGoBack = Browser.CanGoBack ? 1 : 0;
                    stat.CanGoForward = Browser.CanGoForward ? 1 : 0;
                    stat.IsLoading = Browser.IsLoading ? 1 : 0;
                    stat.ErrorCode = 0;
                    stat.CurrentUrl = Address;
                    stat.TargetUrl = Status;
                    stat.Title = Title;
                    stat.Tooltip = Tooltip;
                    stat.CurrentZoom = CurrentZoom;
                    stat.Cursor = Cursor;
                }
            }
        }

        /// <summary>
        /// Retries the compare-exchange until no other thread changed the flags in between, so
        /// Repaint and Finished raised at the same moment both survive.
        /// </summary>
        private void SetEvent(Events ev)
        {
            var t = (int)ev;
            int orig;
            do
            {
                orig = EventFlags;
            } while (Interlocked.CompareExchange(ref EventFlags, orig | t, orig) != orig);
        }

        /// <summary>
        /// Swapping in 0 reports each raised event once, and events raised later wait for the next
        /// poll.
        /// </summary>
        public Events PollEvents()
        {
            return (Events)Interlocked.Exchange(ref EventFlags, 0);
        }

        /// <summary>
        /// Pass leave as true when the pointer has left the view.
        /// </summary>
        public void InjectMouseMove(int x, int y, bool leave)
        {
            Mouse.X = x;
            Mouse.Y = y;
            lock (ApiLock)
            {
                Browser?.Host.SendMouseMoveEvent(Mouse, leave);
            }
        }

        /// <summary>
        /// A nonzero para turns a switch on. For Wheel it is the vertical delta, and for Zoom it is
        /// the percent. Transparent background, incognito and security only apply to a newly
        /// created browser. Changing them destroys the current browser and sets LoadNow, and with
        /// no browser the next creation simply uses the new value.
        /// </summary>
        public void InjectCommand(Command cmd, int para = 0)
        {
            lock (ApiLock)
            {
                switch (cmd)
                {
                    case Command.Back:
                        Browser?.GoBack();
                        break;
                    case Command.Forward:
                        Browser?.GoForward();
                        break;
                    case Command.Reload:
                        Browser?.Reload();
                        break;
                    case Command.Stop:
                        Browser?.StopLoad();
                        break;
                    case Command.SelectAll:
                        Browser?.MainFrame.SelectAll();
                        break;
                    case Command.Cut:
                        Browser?.MainFrame.Cut();
                        break;
                    case Command.Copy:
                        Browser?.MainFrame.Copy();
                        break;
                    case Command.Paste:
                        Browser?.MainFrame.Paste();
                        break;
                    case Command.Focus:
                        var f = para != 0;
                        // Focus is stored as well, so OnAfterCreated and OnLoadEnd can apply it
                        // again.
                        Focus = f;
                        Host?.SetFocus(Focus);
                        Host?.SendFocusEvent(Focus);
                        break;
                    case Command.LmbDown:
                        // Button bits stay in Mouse until the matching Up command, so moves in
                        // between are sent as drags.
                        Mouse.Modifiers |= (uint)CfxEventFlags.LeftMouseButton;
                        Host?.SendMouseClickEvent(Mouse, CfxMouseButtonType.Left, false, 1);
                        break;
                    case Command.LmbUp:
                        Mouse.Modifiers &= ~(uint)CfxEventFlags.LeftMouseButton;
                        Host?.SendMouseClickEvent(Mouse, CfxMouseButtonType.Left, true, 1);
                        break;
                    case Command.MmbDown:
                        Mouse.Modifiers |= (uint)CfxEventFlags.MiddleMouseButton;
                        Host?.SendMouseClickEvent(Mouse, CfxMouseButtonType.Middle, false, 1);
                        break;
                    case Command.MmbUp:
                        Mouse.Modifiers &= ~(uint)CfxEventFlags.MiddleMouseButton;
                        Host?.SendMouseClickEvent(Mouse, CfxMouseButtonType.Middle, true, 1);
                        break;
                    case Command.RmbDown:
                        Mouse.Modifiers |= (uint)CfxEventFlags.RightMouseButton;
                        Host?.SendMouseClickEvent(Mouse, CfxMouseButtonType.Right, false, 1);
                        break;
                    case Command.RmbUp:
                        Mouse.Modifiers &= ~(uint)CfxEventFlags.RightMouseButton;
                        Host?.SendMouseClickEvent(Mouse, CfxMouseButtonType.Right, true, 1);
                        break;
                    case Command.Wheel:
                        // Sent as a vertical scroll by para; the horizontal delta is always 0.
                        Host?.SendMouseWheelEvent(Mouse, 0, para);
                        break;
                    case Command.Mipmaps:
                        this.Mipmaps = para != 0;
                        break;
                    case Command.TransparentBackground:
                        var t = para != 0;
                        if (Transparent != t)
                        {
                            Transparent = t;
                            if (Browser != null)
                            {
                                DestroyBrowser();
                                LoadNow = true;
                            }
                        }
                        break;
                    case Command.Incognito:
                        var a = para != 0;
                        if (Incognito != a)
                        {
                            Incognito = a;
                            if (Browser != null)
                            {
                                DestroyBrowser();
                                LoadNow = true;
                            }
                        }
                        break;
                    case Command.DisableSecurity:
                        var d = para != 0;
                        if (DisableSecurity != d)
                        {
                            DisableSecurity = d;
                            if (Browser != null)
                            {
                                DestroyBrowser();
                                LoadNow = true;
                            }
                        }
                        break;
                    case Command.PauseRendering:
                        var p = para != 0;
                        if (Paused != p)
                        {
                            Paused = p;
                            Host?.WasHidden(Paused);
                        }
                        break;
                    case Command.Zoom:
                        // A para of 144 gives log(1.44)/log(1.2), which is zoom level 2; 100 gives
                        // level 0.
                        if (para != Zoom)
                        {
                            Zoom = para;
                            if (Host != null)
                            {
                                Host.ZoomLevel = Math.Log(Zoom / 100) / Math.Log(1.2);
                            }
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Bit 0x10 of flags marks a keypad key, and bit 0x10000 makes the event a key-up instead
        /// of a key-down. For example, 0x10010 is a keypad key release.
        /// </summary>
        public void InjectKey(int windowsVirtualKey, int flags)
        {
            lock (ApiLock)
            {
                Host?.SendKeyEvent(new CfxKeyEvent
                {
                    WindowsKeyCode = windowsVirtualKey,
                    NativeKeyCode = MapVirtualKey(windowsVirtualKey, 0),
                    Modifiers = (uint)((flags & 16) != 0 ? CfxEventFlags.IsKeyPad : 0),
                    Type =  (flags & 0x10000) != 0 ? CfxKeyEventType.Keyup : CfxKeyEventType.Keydown
                });
            }
        }

        /// <summary>
        /// Sends a Char event, using key as both the character and the Windows key code.
        /// </summary>
        public void InjectKey(int key)
        {
            lock (ApiLock)
            {
                Host?.SendKeyEvent(new CfxKeyEvent
                {
                    Character = (short)key,
                    UnmodifiedCharacter = (short)key,
                    Type = CfxKeyEventType.Char,
                    WindowsKeyCode = key,
                    NativeKeyCode = MapVirtualKey(key, 0)
                });
            }
        }

        /// <summary>
        /// When paramIsKeycode is set, the value is sent as a virtual-key key-down. Otherwise it is
        /// sent as a Char event, with the UTF-16 code unit cast to short.
        /// </summary>
        public void InjectChar(int unicode, bool paramIsKeycode)
        {
            if (unicode == 8) paramIsKeycode = true; // backspace via char doesn't work

            lock (ApiLock)
            {
                var k = new CfxKeyEvent();
                if (paramIsKeycode)
                {
                    k.Type = CfxKeyEventType.Keydown;
                    k.WindowsKeyCode = unicode;
                    k.NativeKeyCode = MapVirtualKey(unicode, 0);
                }
                else
                {
                    k.Type = CfxKeyEventType.Char;
                    k.Character = k.UnmodifiedCharacter = (short)unicode;
                    k.WindowsKeyCode = unicode;
                }
                Host?.SendKeyEvent(k);
            }
        }

        /// <summary>
        /// x and y are fractions of the view, so x = 0.5 on an 800-pixel-wide view gives 400.
        /// Cancelled wins over changed. A change with pressure above 0 is a press, a change with
        /// pressure 0 is a release, and no change is a move. The event is disposed even if sending
        /// throws.
        /// </summary>
        public void InjectTouch(int id, bool changed, float pressure, float x, float y, bool cancelled = false)
        {
            var e = new CfxTouchEvent
            {
                Id = id,
                PointerType = CfxPointerType.Touch,
                Type = cancelled ? CfxTouchEventType.Cancelled : (changed ? (pressure > 0 ? CfxTouchEventType.Pressed : CfxTouchEventType.Released) : CfxTouchEventType.Moved),
                X = x * sizeX,
                Y = y * sizeY,
                RadiusX = 1,
                RadiusY = 1,
                RotationAngle = 0,
                Pressure = pressure, // 1 == max
            };

            try
            {
                Host?.SendTouchEvent(e);
            }
            finally
            {
                if (e != null) e.Dispose();
            }
        }

        public void CallJS(string func)
        {
            // Appends "();" to the function name, so "refresh" runs refresh();.
            ExecuteJS(func + "();");
        }

        public void CallJS(string func, int arg)
        {
            // CallJS("setMode", 3) executes setMode(3);.
            ExecuteJS(String.Format("{0}({1});", func, arg));
        }

        public void ExecuteJS(string code)
        {
            var frame = Browser?.MainFrame;
            if (frame != null)
                frame.ExecuteJavaScript(code, frame.Url, 1);
        }

        /// <summary>
        /// Adding an existing name keeps its handler dictionary, so handlers already handed to
        /// pages stay registered.
        /// </summary>
        public void SetJSEvent([Localizable(false)] string name)
        {
            JSEvents.AddOrUpdate(name, _ => new ConcurrentDictionary<CfrV8Context, CfrV8Handler>(), (_, d) => d);
        }

        /// <summary>
        /// "updateOutputs" events are dropped, logging the warning once per process, and the next
        /// queued event is returned instead. Returns false with ev null when the queue is empty.
        /// </summary>
        public bool PollJSEvent(out JSEvent ev)
        {
            ev = null;
            var ret = FiredJSEvents.TryDequeue(out ev);
            if (ret && ev.Name == "updateOutputs")
            {
                if (Interlocked.Exchange(ref updateOuputsWarned, 1) == 0) VLog.Warning(logComp, global::SR.E21312, VPopup.Never);
                return PollJSEvent(out ev);
            }
            return ret;
        }

        public void SetJSProperty(string name, object value)
        {
            // Null is rejected because the value's type drives conversion to and from JavaScript.
            // A later call may replace the value with one of a different type.
            if (value == null) throw new ArgumentNullException("value");
            Properties.AddOrUpdate(name, value, (k, o) => { return value; });
        }

        public object GetJSProperty(string name, object oldvalue)
        {
            // oldvalue is stored only if the name is missing. The result is the current entry,
            // which may hold a value written by JavaScript.
            if (oldvalue == null) throw new ArgumentNullException("oldvalue");
            return Properties.GetOrAdd(name, _ => oldvalue);
        }

        #region IRunlevel Members

        /// <summary>
        /// The view reacts only to the Resource runlevel.
        /// </summary>
        Runlevel IRunlevel.Filter { get { return Runlevel.Resource; } }
        RunlevelPriority IRunlevel.Priority { get { return RunlevelPriority.Normal; } }

        void IRunlevel.OnInit(Runlevel level)
        {
        }

        /// <summary>
        /// Destroys both textures but keeps the browser; returns false.
        /// </summary>
        bool IRunlevel.OnExit(Runlevel level)
        {
            lock (TextureLock)
            {
                Tex.Destroy();
                SharedTex.Destroy();
            }
            return false;
        }
        #endregion
    }
}
