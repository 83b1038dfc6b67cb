/*
 * Embeds a Chromium runtime and serves the program's own URL schemes, ad-block lists and audio to
 * browser views. The constructor initializes the runtime once, loads block lists, and registers a
 * scheme handler factory on a new request context. Each scheme request goes through the factory's
 * Create handler, which resolves a stream (the requesting view's HTML, or the renderer's URI
 * manager) and returns a resource handler whose callbacks report status and copy that stream out
 * in chunks. Views are matched by browser identifier, both for scheme requests and for
 * render-process context events. Audio output is pulled in fixed blocks by the pipe's callback,
 * with Update pumping blocks itself when callbacks stall, while audio input is gathered into
 * blocks and pumped in.
 */
using Chromium;
using Chromium.Event;
using Chromium.Remote;
using Chromium.Remote.Event;
using Chromium.WebBrowser;
using Chromium.WebBrowser.Event;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Zalrafen.CEF;
using Zalrafen.Config;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Sys;
using static Zalrafen.Video.VideoPipe;
using Zalrafen.Web;

namespace Zalrafen.Kernel.CEF
{
  public partial class WebCore3
  {
    /// <summary>
    /// Registry of live views; the code here reads only the keys, to find the view whose browser
    /// identifier matches a request or context event.
    /// </summary>
    internal static ConcurrentDictionary<WebView3, int> Views = new ConcurrentDictionary<WebView3, int>();

    internal const string JS_OBJECT_NAME = "zalrafen";

    /// <summary>
    /// Set from the init result; a second constructor call logs an error and returns without
    /// touching the runtime.
    /// </summary>
    private static bool initialized;

    public static bool IsInitialized { get { return initialized; } }

    /// <summary>
    /// True only for InitializedAndOwned; Dispose shuts the runtime down only in that case.
    /// </summary>
    private static bool owned;

    public static AdBlocker AdBlock;

    public static MachineConfigFile.CWebBrowser Config;

    private static CfxSchemeHandlerFactory SchemeHandlerFactory;

    public static CfxRequestContext RequestContext;

    [Localizable(false)]
    public WebCore3()
    {
      if (initialized)
      {
        VLog.Error(SR.N_WebBrowser_Module, SR.E21305);
        return;
      }

      // Stored once so the same delegate instance is passed to RegisterAudioSource each time
      // output starts.
      AudioDelegate = HandleAudio;

      Zalrafen.CEF.CEF.OnAudioOutputStateChange += OnAudioOutputStateChange;
      Zalrafen.CEF.CEF.OnAudioInputStateChange += OnAudioInputStateChange;

      var r = Zalrafen.CEF.CEF.InitForRuntime();
      // Any result other than Failed counts as initialized, including a runtime that this instance
      // does not own.
      initialized = r != Zalrafen.CEF.CEF.InitResult.Failed;
      owned = r == Zalrafen.CEF.CEF.InitResult.InitializedAndOwned;

      if (!initialized) return;

      ChromiumWebBrowser.RemoteProcessCreated += RemoteProcessCreated;

      Config = MachineManager.LocalInternal.MachineConfig.WebBrowser;

      InitAdBlock();

      SchemeHandlerFactory = new CfxSchemeHandlerFactory();

      // Called per scheme request; the stream, error and buffer built here are captured by that
      // request's handler callbacks alone.
      SchemeHandlerFactory.Create += (s, e) =>
      {
        Stream stream = null;
        CfxErrorCode error = 0;
        bool addHtmlHeader = false;

        try
        {
          if (!Config.AllowZalrafenUrlsFromExternal)
          {
            var ref_url = e.Request.ReferrerUrl;
            // Header map entries are key/value arrays; this takes the value of the first "Origin"
            // key, matched case-insensitively, or null if there is none.
            var origin = e.Request.GetHeaderMap()?.FirstOrDefault(h => h != null && h.Length > 1 && String.Equals(h[0], "Origin", StringComparison.OrdinalIgnoreCase))?[1];

            //never give content from ZalrafenUrl protocol to non-local content
            if (IsExternalUrl(ref_url) || IsExternalUrl(origin))
              throw new UnauthorizedAccessException();
          }

          var method = e.Request.Method;

          // only GET requests are served
          if (method == "GET")
          {
            // This URL serves the HTML held by the view whose browser made the request; no
            // matching view yields Unexpected.
            if (e.Request.Url == "zalrafen://$doc.html")
            {
              var view = Views.ToArray().FirstOrDefault(v => v.Key.Browser?.Identifier == e.Browser.Identifier).Key;
              if (view != null)
              {
                stream = new MemoryStream(Encoding.UTF8.GetBytes(view.MyHtml));
                addHtmlHeader = true;
              }
              else
              {
                error = CfxErrorCode.Unexpected;
              }
            }
            else
            {
              // A malformed URL makes the Uri constructor throw, which the catch below maps to
              // InvalidUrl.
              stream = (Zalrafen.Kernel.Gfx.VRenderer.INSTANCE.UriManager.GetReadStream(new Uri(e.Request.Url)));
            }
          }
          else
          {
            error = CfxErrorCode.MethodNotSupported;
          }
        }
        catch (Exception ex)
        {
          // Missing files and refused origins get their own codes; any other exception is reported
          // as InvalidUrl.
          if (ex is FileNotFoundException)
            error = CfxErrorCode.FileNotFound;
          else if (ex is UnauthorizedAccessException)
            error = CfxErrorCode.AccessDenied;
          else
            error = CfxErrorCode.InvalidUrl;
        }

        // Covers a null stream with no error, so GetResponseHeaders never reads from a null
        // stream.
        if (stream == null && error == CfxErrorCode.None)
          error = CfxErrorCode.Failed;

        var handler = new CfxResourceHandler();

        handler.CanGetCookie += (_, ev) => ev.SetReturnValue(false);
        handler.CanSetCookie += (_, ev) => ev.SetReturnValue(false);

        // The stream is already resolved, so processing continues at once; failures surface
        // through the error set in GetResponseHeaders.
        handler.ProcessRequest += (_, ev) =>
        {
          ev.Callback.Continue();
          ev.SetReturnValue(true);
        };

        handler.GetResponseHeaders += (a, ev) =>
        {
          // Error is set on every response, but status, length and headers only on success.
          ev.Response.Error = error;
          if (error == CfxErrorCode.None)
          {
            ev.Response.Status = 200;
            ev.Response.StatusText = "OK";

            // Non-seekable streams leave the length unset.
            if (stream.CanSeek)
              ev.ResponseLength = stream.Length;

            var headers = ev.Response.GetHeaderMap();
            headers.Add(new string[] { "Access-Control-Allow-Origin", "*" });
            if (addHtmlHeader) headers.Add(new string[] { "Content-Type", "text/html; charset=utf-8" });
            ev.Response.SetHeaderMap(headers);
          }
        };

        // Seekable streams get a buffer no larger than their length, e.g. 1,000 bytes for a
        // 1,000-byte file; non-seekable ones get 64 KiB. An empty seekable stream gets a
        // zero-length buffer, so its first Read returns 0 and closes it.
        int buflen = 65536;
        byte[] buffer = null;

        if (stream != null)
        {
          if (stream.CanSeek)
            buflen = (int)Math.Min(buflen, stream.Length);
          buffer = new byte[buflen];
        }

        // Fills up to BytesToRead by repeated reads of at most buflen, copying each to DataOut at
        // a running offset; e.g. 100,000 requested with a 65,536 buffer takes 65,536 then 34,464
        // bytes. A null stream returns false, which ends the response.
        handler.ReadResponse += (a, ev) =>
        {
          if (stream == null)
          {
            ev.SetReturnValue(false);
            return;
          }

          int length = ev.BytesToRead;

          int index = 0;

          int bytesRead = 0;

          while (length > 0)
          {
            var read = Math.Min(length, buflen);
            try
            {
              var n = stream.Read(buffer, 0, read);

              // End of stream: closing and nulling it here makes the next call return false, while
              // this call still reports the bytes already copied.
              if (n == 0)
              {
                stream.Close();
                stream = null;
                break;
              }

              Marshal.Copy(buffer, 0, ev.DataOut + index, n);
              bytesRead += n;

              length -= n;
              index += n;
            }
            catch
            {
              ev.SetReturnValue(false);
              break;
            }
          }

          // A seekable stream at its end is closed now, so the next call ends the response without
          // another Read.
          if (stream != null && stream.CanSeek && stream.Position == stream.Length)
          {
            stream.Close();
            stream = null;
          }

          ev.BytesRead = bytesRead;
          ev.SetReturnValue(true);
        };

        handler.Cancel += (a, ev) =>
        {
          if (stream != null)
            stream.Close();
          stream = null;
        };

        e.SetReturnValue(handler);
      };

      // The request context reuses the global context's cache path.
      RequestContext = CreateRequestContext(CfxRequestContext.GetGlobalContext().CachePath);
    }


    [Localizable(false)]
    private static bool IsExternalUrl(string url)
    {
      // Null or empty counts as local, so requests without a referrer or Origin pass the check;
      // the prefix match is case-sensitive.
      if (String.IsNullOrEmpty(url)) return false;
      return url.StartsWith("http:") || url.StartsWith("https:") || url.StartsWith("ftp:");
    }

    [Localizable(false)]
    public static CfxRequestContext CreateRequestContext(String cachePath)
    {
      var rc = CfxRequestContext.CreateContext(new CfxRequestContextSettings { CachePath = cachePath }, null);

      // Schemes in this list are left to Chromium; every other managed scheme is routed to the
      // shared factory.
      var native_protocols = new string[] { "http", "https", "ftp", "file", "internal" };

      foreach (var proto in VRenderer.INSTANCE.UriManager.SchemeManagers.ManagedSchemes)
        if (Array.IndexOf(native_protocols, proto) < 0)
          rc.RegisterSchemeHandlerFactory(proto, null, SchemeHandlerFactory);


      return rc;
    }

    public void Dispose()
    {
      // Runtime resources are released only if initialization succeeded.
      if (initialized)
      {
        RequestContext?.Dispose();
        SchemeHandlerFactory?.Dispose();
        ChromiumWebBrowser.RemoteProcessCreated -= RemoteProcessCreated;

        if (owned)
          Zalrafen.CEF.CEF.Shutdown();
      }

      // The input sink is torn down whether or not the runtime was initialized.
      if (AudioInRunning)
      {
        AudioInSink.Dispose();
        AudioInSink = null;
        AudioInRunning = false;
      }

      initialized = false;
    }

    public unsafe void Update()
    {
      var now = DateTime.UtcNow;

      // check audio callbacks
      if (AudioRunning)
      {
        // If no audio callback has been made in the last 0.25 seconds, then fake one
        var age = (now - LastAudioCb).TotalSeconds;
        // The fake pump starts only once 0.25 s have passed since the last real audio callback.
        if (age >= 0.25)
        {
          // If the clock went backwards, the fake time is pulled back to the current age.
          if (age < LastFakeAudioTime) // time went backwards?
            LastFakeAudioTime = age;

          // Caps the backlog at 0.1 s, so a long stall does not trigger a burst of pumps.
          if (LastFakeAudioTime < age - 0.1)
            LastFakeAudioTime = age - 0.1;

          // 2048 floats / 2 channels / 48000 Hz ≈ 0.0213 s per block. With age 0.30 and a fake
          // time of 0, the clamp sets 0.20 and the loop pumps 4 blocks, stopping at about 0.285.
          var BUFSEC = kAudioBlockSize / 2.0 / 48000;
          while (age >= LastFakeAudioTime + BUFSEC)
          {
            // Pulls a block into floatbuf so the runtime's audio output keeps advancing without a
            // callback.
            fixed (Single* b = floatbuf)
              Chromium.CfxRuntime.PumpAudioOutput((IntPtr)b, kAudioBlockSize);

            LastFakeAudioTime += BUFSEC;
          }
        }
      }
    }

    private void InitAdBlock()
    {
      // With no lists configured, AdBlock stays null.
      var block_lists = MachineManager.LocalInternal.MachineConfig.WebBrowser.BlockLists;
      if (block_lists.Count == 0)
        return;

      AdBlock = new AdBlocker();

      var blocklistpath = Path.Combine(Zalrafen.Kernel.IO.IOConstants.WEBCACHE, "BlockLists");

      try
      {
        Directory.CreateDirectory(blocklistpath);
      }
      catch (Exception ex)
      {
        VLog.Warning(SR.N_WebBrowser_Module, String.Format(SR.E21306, ex.Message));
        return;
      }

      foreach (var url in block_lists)
      {
        try
        {
          var fname = Regex.Replace(url, @"[^\w.-]+", "$");
          var path = Path.Combine(blocklistpath, fname);
          bool download = false;
          AdBlocker.ListInfo info = null;
          if (File.Exists(path))
          {
            using (var rd = new StreamReader(path))
              info = AdBlocker.GetListInfo(rd);

            var date = File.GetLastWriteTimeUtc(path);
            var e = info.Expires;
            // A zero expiry defaults to 7 days for a valid list and 1 hour otherwise; e.g. a valid
            // list written 8 days ago is downloaded again.
            if (e.TotalHours == 0)
              e = info.Valid ? TimeSpan.FromDays(7) : TimeSpan.FromHours(1);

            if (DateTime.UtcNow > date + e)
            {
              VLog.Debug(SR.N_WebBrowser_Module, "block list " + url + " needs update");
              download = true;
            }
          }
          else
          {
            VLog.Debug(SR.N_WebBrowser_Module, "block list " + url + " not found in cache");
            download = true;
          }

          if (download)
          {
            VLog.Info(SR.N_WebBrowser_Module, "Retrieving block list " + url);

            AdBlocker.ListInfo inf = null;
            // URLs already fetched in this chain; following a list's Redirect field to one of them
            // marks a loop.
            var redirects = new HashSet<string>();
            WebClient w = new WebClient();
            Byte[] d = null;
            var u = url;
            bool redirectLoop = false;
            do
            {
              try
              {
                redirects.Add(u);
                // A failed fetch leaves d null and keeps any cached copy.
                d = w.DownloadData(u);
              }
              catch (Exception ex)
              {
                VLog.Warning(SR.N_WebBrowser_Module, "Could not fetch block list " + url + ": " + ex.Message);
                d = null;
                break;
              }

              using (var rd = new StreamReader(new MemoryStream(d)))
                inf = AdBlocker.GetListInfo(rd);

              if (!String.IsNullOrEmpty(inf.Redirect) && inf.Redirect != u)
              {
                u = inf.Redirect;
                redirectLoop = redirects.Contains(u);
                continue;
              }
              break;
            } while (!redirectLoop);

            if (redirectLoop)
            {
              VLog.Warning(SR.N_WebBrowser_Module, "Redirect loop during fetch of block list " + url);
              d = null;
            }

            if (d != null)
            {
              File.WriteAllBytes(path, d);
            }
            else if (File.Exists(path))
            {
              // The stale copy's timestamp is refreshed so another fetch waits a full expiry
              // period instead of retrying at every start.
              File.SetLastWriteTimeUtc(path, DateTime.UtcNow);
            }
          }

          // Loads whatever file is present, newly downloaded or older cached.
          if (File.Exists(path))
          {
            using (var rd = new StreamReader(path))
              AdBlock.AddList(rd);
          }
        }
        catch (Exception ex)
        {
          // A failure is logged per list, and the remaining lists are still processed.
          VLog.Warning(SR.N_WebBrowser_Module, "Could not load block list " + url + ": " + ex.Message);
        }
      }
    }

    void RemoteProcessCreated(RemoteProcessCreatedEventArgs e)
    {
      // Every new render process gets handlers that forward JavaScript context events to the
      // matching views.
      e.RenderProcessHandler.OnContextCreated += OnContextCreated;
      e.RenderProcessHandler.OnContextReleased += OnContextReleased;
    }

    void OnContextCreated(object sender, CfrOnContextCreatedEventArgs e)
    {
      var cfrb = e.Browser;
      int id = cfrb.Identifier;

      // Find all the views that have this browser
      foreach (var i in Views.ToArray())
      {
        var view = i.Key;

        var cur = view.Browser?.Identifier ?? -1;
        if (id == cur)
          view.OnContextCreated(e);
      }
    }

    void OnContextReleased(object sender, CfrOnContextReleasedEventArgs e)
    {
      var cfrb = e.Browser;
      int id = cfrb.Identifier;

      // Find all the views that have this browser
      foreach (var i in Views.ToArray())
      {
        var view = i.Key;

        var cur = view.Browser?.Identifier ?? -1;
        if (id == cur)
          view.OnContextReleased(e);
      }
    }


    #region Audio

    /// <summary>
    /// Gathers input samples into blocks of kAudioBlockSize floats and pumps each full block into
    /// the runtime; a partial block waits for the next call.
    /// </summary>
    class WebAudioSink : AudioSink
    {
      public WebAudioSink(int pair) : base(pair) { }

      int infilled;
      readonly float[] infloatbuf = new float[kAudioBlockSize];

      protected override unsafe void OnData(int count, IntPtr data)
      {
        // count arrives in stereo frames; e.g. 1,500 frames = 3,000 floats with infilled 0 pumps
        // one 2,048-float block and keeps 952.
        count *= 2; // stereo
        float* f = (Single*)data;
        while (count > 0)
        {
          int m = Math.Min(count, kAudioBlockSize - infilled);

          for (var i = 0; i < m; ++i)
            infloatbuf[infilled++] = *f++;

          if (infilled == kAudioBlockSize)
          {
            fixed (Single* b = infloatbuf)
              Chromium.CfxRuntime.PumpAudioInput((IntPtr)b, kAudioBlockSize);

            infilled = 0;
          }

          count -= m;
        }
      }
    }

    /// <summary>
    /// Block size in floats, i.e. 1,024 interleaved stereo frames.
    /// </summary>
    static readonly int kAudioBlockSize = 2048;

    private readonly float[] floatbuf = new float[kAudioBlockSize];
    /// <summary>
    /// Starting at a full block makes the first HandleAudio call pull a fresh block before copying.
    /// </summary>
    int consumed = kAudioBlockSize;

    /// <summary>
    /// Identity token whose GCHandle is passed as the audio source's user pointer and later to
    /// unregister it.
    /// </summary>
    readonly Object AudioSourceObject = new Object();

    bool AudioRunning;
    bool AudioInRunning;

    DateTime LastAudioCb;
    /// <summary>
    /// Seconds since the last real callback that fake pumping has already covered; each real
    /// callback resets it to 0.
    /// </summary>
    double LastFakeAudioTime;

    System.Runtime.InteropServices.GCHandle AudioSourceHandle;

    readonly AVAPIPublic.AudioCallback AudioDelegate;

    private WebAudioSink AudioInSink;

    unsafe void DrainAudio()
    {
      // reset the buffer
      consumed = kAudioBlockSize;

      // Pulls one block after output stops so the runtime's pending output is taken out.
      fixed (Single* b = floatbuf)
        Chromium.CfxRuntime.PumpAudioOutput((IntPtr)b, kAudioBlockSize);
    }

    /// <summary>Fills the pipe's buffer with the browser's audio, count stereo frames.</summary>
    unsafe void HandleAudio(IntPtr user, int count, IntPtr data)
    {
      // A real callback resets the timing that Update uses to decide on fake pumps.
      LastAudioCb = DateTime.UtcNow;
      LastFakeAudioTime = 0;

      count *= 2; // stereo
      float* f = (Single*)data;
      // Copies from floatbuf and pumps a new block whenever it is used up; e.g. 600 frames with
      // consumed at 1,500 copies 548 floats, pumps, then copies 652.
      while (count > 0)
      {
        if (consumed == kAudioBlockSize)
        {
          fixed (Single* b = floatbuf)
            Chromium.CfxRuntime.PumpAudioOutput((IntPtr)b, kAudioBlockSize);
          consumed = 0;
        }

        int m = Math.Min(count, kAudioBlockSize - consumed);
        for (var i = 0; i < m; ++i)
          *f++ = floatbuf[consumed++];

        count -= m;
      }
    }

    void OnAudioOutputStateChange(bool isRunning)
    {
      if (isRunning && !AudioRunning)
      {
        // Start and stop are each handled once, guarded by AudioRunning, so the handle is
        // allocated and freed in pairs.
        AudioSourceHandle = System.Runtime.InteropServices.GCHandle.Alloc(AudioSourceObject);

        // The mask keeps the pair index in 0..7.
        int pair = MachineManager.LocalInternal.MachineConfig.WebBrowser.AudioOrdinal & 0x07;

        AVAPIPublic.RegisterAudioSource(pair, (IntPtr)AudioSourceHandle, AudioDelegate);

        LastAudioCb = DateTime.UtcNow;
        LastFakeAudioTime = 0;
        AudioRunning = true;
      }

      if (!isRunning && AudioRunning)
      {
        // The handle is freed only after unregistering, then any remaining output is drained.
        AVAPIPublic.UnregisterAudioSource((IntPtr)AudioSourceHandle);
        AudioSourceHandle.Free();
        AudioRunning = false;
        DrainAudio();
      }
    }

    void OnAudioInputStateChange(bool isRunning)
    {
      if (isRunning && !AudioInRunning)
      {
        // As with output, the configured ordinal is masked to 0..7 and a sink exists only while
        // input runs.
        int pair = MachineManager.LocalInternal.MachineConfig.WebBrowser.AudioInOrdinal & 0x07;
        AudioInSink = new WebAudioSink(pair);
        AudioInRunning = true;
      }

      if (!isRunning && AudioInRunning)
      {
        AudioInSink.Dispose();
        AudioInSink = null;
        AudioInRunning = false;
      }
    }

    #endregion
  }
}
