/*
 * Renders an off-screen web view into a texture and shows it either on the component's own
 * geometry or as a rectangle filling its viewport, while forwarding mouse, keyboard and touch
 * input to the page. The nested ABS node works out the texture size, gets the texture and a unit
 * rectangle from the resource manager, and passes them to the component through UpdateResources,
 * which invalidates group I. ValidateComponent2 then creates or resizes the web view, pushes
 * navigation and settings, syncs user-added JavaScript properties, methods and events, polls
 * status and events, and renders into that shared texture. The two sides share
 * CachedScreenAligned, the active size, the texture and the ConvertPosition delegate. The
 * ICustomModel members and the ITEM class let the designer add and remove JavaScript members, and
 * the dynamic properties are stored as a list in the middle of the serialized data.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Design;
using System.Windows.Forms;

using SlimDX;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Layers;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CEF;
using static Zalrafen.Kernel.Tools.PerfMon;
using Zalrafen.Kernel.Input;
using Zalrafen.Remoting4.SceneModel;
using String = System.String;
using Zalrafen.Kernel.CModel;
using Zalrafen.Designer.Shared;

using Vector3 = SlimDX.Vector3;
using Viewport = Zalrafen.Kernel.Engine.Viewport;
using IGlobalComponent = Zalrafen.Kernel.CModel.IGlobalComponent;

namespace Zalrafen.Basics
{
  [CustomVerbs("Zalrafen.Designer.Wizards.WebBrowserCV, Zalrafen.Designer", typeof(ICustomVerbs))]
  [MetaData]
  public class InteractiveWebBrowser : GestureBase, IValueGenerator, IGlobalComponent, IBBSumBlocker, IManagedCategories, IInputEventReceiver, ICustomModel3, IDoNotOptimize
  {
    #region VResTexture + VRG
    /// <summary>
    /// Key for the display texture in the resource manager. Equality compares creator hash, width
    /// and height, but the hash uses only the creator hash, so equal keys still hash alike while a
    /// size change for the same component gives a distinct key. Example: (h, 1280, 720) and (h,
    /// 1920, 1080) share a hash value but are two different resources.
    /// </summary>
    private struct PS : IResourcePSName
    {
      public int CreatorHash;
      public int Width;
      public int Height;
      public PS(int CreatorHash, int Width, int Height)
      {
        this.CreatorHash = CreatorHash;
        this.Width      = Width;
        this.Height     = Height;
      }
      public override string ToString()
      {
        return string.Format("WebBrowserTexture #{0}: {1}x{2}", CreatorHash, Width, Height);
      }
      public override bool Equals(Object obj)
      {
        if (!(obj is PS))
          return false;
        PS ps = (PS)obj;
        return CreatorHash == ps.CreatorHash && Width == ps.Width && Height == ps.Height;
      }

      public override int GetHashCode()
      {
        return CreatorHash;
      }

      /// <summary>
      /// Display name for resource listings; it carries only the size, so two components of the
      /// same size show the same name, while ToString above adds the creator hash.
      /// </summary>
      public string GetResourcePSName()
      {
        return string.Format("WebBrowserTexture: {0} x {1}", Width, Height);
      }
    }

    /// <summary>
    /// Generator for the display texture. It wraps a VTexture built on TextureHandle.Dummy and
    /// never reads the key's size. The web view later draws into this texture through the Render
    /// call in ValidateComponent2. The private constructor leaves SINGLETON as the only instance.
    /// </summary>
    internal class RG : IResourceGeneratorEx
    {
      private RG()
      {
      }

      /// <summary>
      /// On device reset the resource is regenerated with its stored key and a null creator.
      /// Because res is passed as the reuse argument, GenerateResource takes its reuse branch and
      /// puts a new texture into the same VResTexture object.
      /// </summary>
      public void DeviceReset(VResourceManager manager, VDevice vDevice, VResource res)
      {
        this.GenerateResource(null, manager, res, res.ParameterSet, vDevice);
      }

      /// <summary>
      /// Detaches the texture when the device is lost; DeviceReset attaches a new one built the
      /// same way as on first creation.
      /// </summary>
      public void DeviceLost(VResourceManager manager, VDevice vDevice, VResource res)
      {
        ((VResTexture)res).SetTexture(null, null);
      }

      #region IResourceGenerator Members

      /// <summary>
      /// The key is cast but its fields are not read. When a VResTexture is offered for reuse, its
      /// texture is replaced and that same object is returned, so a reference already stored by
      /// UpdateResources stays current. Otherwise a new VResTexture is created.
      /// </summary>
      public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device)
      {
        PS ps = (PS)parameterSet;

        VTexture texture = new VTexture(TextureHandle.Dummy);

        if (reuse != null && reuse is VResTexture)
        {
          VResTexture vResTexture = (VResTexture)reuse;
          vResTexture.SetTexture(texture, "WebBrowser");
          return vResTexture;
        }
        else
        {
          return new VResTexture(manager, device, texture, "WebBrowser");
        }
      }

      public MemoryPools ResourceMemoryPool
      {
        get
        {
          return MemoryPools.Video;
        }
      }

      public Token PerformanceToken
      {
        get
        {
          return VResourceManager.VResTextureToken;
        }
      }

      #endregion

      public static RG SINGLETON = new RG();
    }
    #endregion

    #region WebView + WebRG
    /// <summary>
    /// Key for the web view resource. Equality and hash use only the creator hash; width and height
    /// ride along to the generator. Two keys for the same component always match, so a size change
    /// never creates a new view, and ValidateComponent2 calls Resize instead.
    /// </summary>
    private struct WebPS : IResourcePSName
    {
      public int CreatorHash;
      public int Width, Height;

      public WebPS(int CreatorHash, int w, int h)
      {
        this.CreatorHash = CreatorHash;
        Width = w;
        Height = h;
      }

      public override string ToString()
      {
        return string.Format("WebBrowser #{0}", CreatorHash);
      }

      public override int GetHashCode()
      {
        return CreatorHash;
      }

      public override bool Equals(object obj)
      {
        return obj is WebPS && CreatorHash == ((WebPS)obj).CreatorHash;
      }

      #region IResourcePSName Members

      public string GetResourcePSName()
      {
        return string.Format("WebBrowser #{0}", CreatorHash);
      }

      #endregion
    }

    /// <summary>
    /// Generator for the web view. It calls InitChromium on the local machine manager before
    /// building a WebView3 at the key's size. If either step throws, the error is logged against
    /// the creator and a VResWebView wrapping null is still returned; its IsValid and IsAlive are
    /// then false, and ValidateComponent2 sees a null view.
    /// </summary>
    private class WebRG : IResourceGenerator
    {
      private WebRG()
      { }

      #region IResourceGenerator Members

      public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device)
      {
        WebPS vPS = (WebPS)parameterSet;
        WebView3 webView = null;
        try
        {
          MachineManager.Local.InitChromium();
          webView = new WebView3(vPS.Width, vPS.Height, manager.Renderer, creator);
        }
        catch (Exception ex)
        {
          VLog.Error(creator, "Failed to initialize WebBrowser.", ex, VPopup.Never);
        }

        // Reusing a VResWebView swaps in the new view, and SetWebView disposes the old one. A
        // failed creation therefore still disposes the previous view and leaves null in its place.
        if (reuse != null && reuse is VResWebView)
        {
          VResWebView vResWebView = (VResWebView)reuse;
          vResWebView.SetWebView(webView);
          return vResWebView;
        }
        else
        {
          return new VResWebView(manager, webView);
        }
      }

      public MemoryPools ResourceMemoryPool
      {
        get
        {
          return MemoryPools.System;
        }
      }

      public Token PerformanceToken
      {
        get
        {
          return VResourceManager.VResMiscToken;
        }
      }

      #endregion

      public static WebRG SINGLETON = new WebRG();
    }

    /// <summary>
    /// Resource wrapper that owns one WebView3: replacing or disposing it disposes the held view.
    /// IsValid, IsAlive and Value all follow that single reference, and the memory load is reported
    /// as MemoryUsage.DontKnow.
    /// </summary>
    private class VResWebView : VResource
    {
      private WebView3 webView;
      public WebView3 WebView { get { return webView; } }

      public override bool IsValid { get { return webView != null;  } }

      public override bool IsAlive { get { return webView != null;  } }

      public override object Value { get { return webView; } }

      public override ResourceInfo ResourceInformation
      {
        get
        {
          return new ResourceInfo(ResourceCategories.Misc, "WebView");
        }
      }

      public override ResourceMemoryLoad ResourceMemoryUse
      {
        get
        {
          return new ResourceMemoryLoad(MemoryUsage.DontKnow, MemoryUsage.None);
        }
      }

      public VResWebView(VResourceManager resManager, WebView3 webView)
        : base(resManager, null)
      {
        SetWebView(webView);
      }

      protected override void DisposeResourceInternal()
      {
        SetWebView(null);
        base.DisposeResourceInternal();
      }

      /// <summary>
      /// Disposes the previous view only when a different instance or null is assigned, so setting
      /// the same view twice keeps it alive.
      /// </summary>
      public void SetWebView(WebView3 webView)
      {
        if (this.webView != webView)
        {
          if (this.webView != null)
          {
            this.webView.Dispose();
          }
          this.webView = webView;
        }
      }
    }
    #endregion

    #region CModel categories and types
    /// <summary>
    /// Bit flags that choose which input kinds reach the page. The group mask 7 in each GroupFlags
    /// equals Keyboard | Mouse | Touch (1 + 2 + 4), and Interaction defaults to that full set.
    /// </summary>
    [Flags]
    public enum InteractionFlags // Typeconverter/Editor/Designer needs this type and members to be public for serialization
    {
      [Browsable(false)]
      None     = 0,

      [GroupFlags(7, false, DisplayName = "Keyboard")]
      Keyboard = 1,

      [GroupFlags(7, false, DisplayName = "Mouse")]
      Mouse    = (1 << 1),

      [GroupFlags(7, false, DisplayName = "Touch")]
      Touch    = (1 << 2),
    };
    /// <summary>
    /// URL loads NavigationURL and HTML loads the NavigationHTML string; the value is stored as an
    /// Int32 in _NavigationMode.
    /// </summary>
    public enum Mode { URL, HTML };
    #endregion

    #region Properties
    /// <summary>
    /// Matches the signature of the ABS ConvertPosition overload that maps normalized screen
    /// coordinates to normalized browser coordinates. The ABS node hands its method to the
    /// component, so OnInputEvent can use the node's viewport and plane mapping.
    /// </summary>
    internal delegate bool ConvertPositionDelegate(VDevice device, float x, float y, out float bx, out float by); // <-- dirty hack

    /// <summary>
    /// Appears only in the error message logged when registering JavaScript events fails.
    /// </summary>
    private const string JS_OBJECT_NAME = "zalrafen";
    /// <summary>
    /// Each V* field is a value whose BGroup picks the ValidateComponent2 branch that runs when it
    /// changes. C drives navigation, D the page settings, F the user script, A|C|Z the size and
    /// mipmaps, and z the read-only status outputs.
    /// </summary>
    protected VBoolean                _BehaviorScreenAligned;
    private   VInt32                  _NavigationMode;
    private   VUri                    _NavigationURL;
    private   VString                 _NavigationHTML;
    protected VBoolean                _Cached;
    protected VInt32                  _WebBrowserWidth, _WebBrowserHeight;
    protected VBoolean                _WebBrowserAutoMipMap;
    private   VSingle                 _WebBrowserZoom;
    protected VString                 _WebBrowserJavaScript;
    protected VBoolean                _WebBrowserDisableSecurity;
    private   VBoolean                _EditFocused;
    private   VBoolean                _EditLocalMouse;
    private   VInt32                  _Interaction;
    private   VBoolean                _EditCharAsKeycode;
    private   VBoolean                _WebBrowserPaused;
    private   VBoolean                _WebBrowserTransparentBackground;
    protected VResourceProperty       _Texture;
    protected VString                 _Tooltip;
    protected VString                 _TargetURL;
    protected VString                 _CurrentURL;
    protected VString                 _Title;
    protected VInt32                  _Cursor;
    protected VBoolean                _Loading;
    private   VStaticEvent            _Finished, _Crashed, _PluginCrashed;
    private   VStaticMethod           _WebBrowserRecover;
    private   VStaticMethod           _NavLoad, _NavReload, _NavStop, _NavForward, _NavBackward;
    private   VStaticMethod           _EditInjectChar, _EditCut, _EditCopy, _EditPaste, _EditSelectAll;
    /// <summary>
    /// Copy of BehaviorScreenAligned, taken only while group A validates. The ABS node and the
    /// touch code read this copy, so they change mode together at that validation rather than the
    /// moment the property is set.
    /// </summary>
    private   bool                    CachedScreenAligned = false;

    protected override BGroup InputGroups { get { return base.InputGroups | BGroup.C | BGroup.D | BGroup.E | BGroup.F | BGroup.I; } }

    [ VCategory("Behavior"), SortAttribute(5, 0), DefaultValue(true) ]
    public bool BehaviorScreenAligned { get { return _BehaviorScreenAligned.Value; } set { _BehaviorScreenAligned.SetValue(value); } }

    [ VBindable, VCategory("Navigation"), Sort(0) ]
    public Mode NavigationMode { get { return (Mode)_NavigationMode.Value; } set { _NavigationMode.SetValue((Int32)value); } }

    [ VBindable, VCategory("Navigation"), Sort(1) ]
    public System.Uri NavigationURL { get { return _NavigationURL.Value; } set { _NavigationURL.SetValue(value); } }
    public void ResetNavigationURL() { NavigationURL = UriEx.FromAbsoluteUri("about:blank"); }

    [ VBindable, VCategory("Navigation"), Sort(2), Editor("Zalrafen.Designer.TextTypeEditor, Zalrafen.Designer", typeof(UITypeEditor)), TextEditor(VTextType.XML, false) ]
    public string NavigationHTML { get { return _NavigationHTML.Value; } set { _NavigationHTML.SetValue(value); } }
    /// <summary>
    /// The constructor calls this too, so a new component starts with this page rather than the
    /// empty string first given to _NavigationHTML.
    /// </summary>
    public void ResetNavigationHTML() { NavigationHTML = "<html><head><title>Web Browser</title></head><body><h1>Web Browser</h1></body></html>"; }

    [ VCategory("Navigation"), Sort(6), DefaultValue(true) ]
    public bool Cached { get { return _Cached.Value; } set { _Cached.SetValue(value); } }

    /// <summary>
    /// Range 10 to 500 percent. ValidateComponent2 also truncates the value to an int and clamps it
    /// to this range before sending it.
    /// </summary>
    [ VBindable, VCategory("WebBrowser"), Sort(5), MinMax(10f, 500f, 1f), DefaultValue(100f), Percentage ]
    public float WebBrowserZoom { get { return _WebBrowserZoom.Value; } set { _WebBrowserZoom.SetValue(value); } }

    [ VBindable, VCategory("Edit"), Sort(1), DefaultValue(true) ]
    public bool EditFocused { get { return _EditFocused.Value; } set { _EditFocused.SetValue(value); } }

    [ VBindable, VCategory("Edit"), Sort(2), DefaultValue(true) ]
    public bool EditLocalMouse { get { return _EditLocalMouse.Value; } set { _EditLocalMouse.SetValue(value); } }

    /// <summary>
    /// Default 7 is Keyboard | Mouse | Touch; OnInputEvent and TouchHasBegun test the single bits.
    /// </summary>
    [ VBindable, VCategory("Edit"), Sort(2), DefaultValue(7) ]
    public InteractionFlags Interaction { get { return (InteractionFlags)_Interaction.Value; } set { _Interaction.SetValue((Int32)value); } }

    [ VBindable, VCategory("Edit"), Sort(3), DefaultValue(false) ]
    public bool EditCharAsKeycode { get { return _EditCharAsKeycode.Value; } set { _EditCharAsKeycode.SetValue(value); } }

    [ VBindable, VCategory("WebBrowser"), Sort(4), DefaultValue(false) ]
    public bool WebBrowserPaused { get { return _WebBrowserPaused.Value; } set { _WebBrowserPaused.SetValue(value); } }

    [ VBindable, VCategory("WebBrowser"), Sort(7), DefaultValue(false) ]
    public bool WebBrowserTransparentBackground { get { return _WebBrowserTransparentBackground.Value; } set { _WebBrowserTransparentBackground.SetValue(value); } }

    /// <summary>
    /// Zero, the default, means follow the viewport: GetSize replaces any value of 0 or less with
    /// the render setup viewport's width, and the height works the same way.
    /// </summary>
    [ VBindable, VCategory("WebBrowser"), Sort(1), MinMax(0), DefaultValue(0), Unit("px") ]
    public int WebBrowserWidth { get { return _WebBrowserWidth.Value; } set { _WebBrowserWidth.SetValue(value); } }

    [ VBindable, VCategory("WebBrowser"), Sort(2), MinMax(0), DefaultValue(0), Unit("px") ]
    public int WebBrowserHeight { get { return _WebBrowserHeight.Value; } set { _WebBrowserHeight.SetValue(value); } }

    [ VBindable, VCategory("WebBrowser"), Sort(3), DefaultValue(true) ]
    public bool WebBrowserAutoMipMap { get { return _WebBrowserAutoMipMap.Value; } set { _WebBrowserAutoMipMap.SetValue(value); } }

    [ VCategory("WebBrowser"), Sort(6), Editor("Zalrafen.Designer.TextTypeEditor, Zalrafen.Designer", typeof(UITypeEditor)), TextEditor(VTextType.PlainMultiLine, false), DefaultValue("") ]
    public string WebBrowserJavaScript { get { return _WebBrowserJavaScript.Value; } set { _WebBrowserJavaScript.SetValue(value); } }

    [ VCategory("WebBrowser"), Sort(8), Editor("Zalrafen.Designer.TextTypeEditor, Zalrafen.Designer", typeof(UITypeEditor)), TextEditor(VTextType.PlainMultiLine, false), DefaultValue("") ]
    public bool WebBrowserDisableSecurity { get { return _WebBrowserDisableSecurity.Value; } set { _WebBrowserDisableSecurity.SetValue(value); } }

    /// <summary>
    /// Read-only output set in UpdateResources to the texture the ABS node obtained; the web view
    /// renders into that texture.
    /// </summary>
    [ VCategory("WebBrowser"), VBindable(VBindableSupport.Source), Sort(7) ]
    public VResTexture Texture { get { return (VResTexture)_Texture.Value; } }

    [ VCategory("WebBrowser"), VBindable(VBindableSupport.Source), Sort(4) ]
    public string Tooltip { get { return _Tooltip.Value; } }

    [ VCategory("WebBrowser"), VBindable(VBindableSupport.Source), Sort(3) ]
    public string TargetURL { get { return _TargetURL.Value; } }

    [ VCategory("WebBrowser"), VBindable(VBindableSupport.Source), Sort(1) ]
    public string CurrentURL { get { return _CurrentURL.Value; } }

    [ VCategory("WebBrowser"), VBindable(VBindableSupport.Source), Sort(2) ]
    public string Title { get { return _Title.Value; } }

    [ VCategory("WebBrowser"), VBindable(VBindableSupport.Source), Sort(5) ]
    public CursorType Cursor { get { return (CursorType)_Cursor.Value; } }

    [ VCategory("WebBrowser"), VBindable(VBindableSupport.Source), Sort(6) ]
    public bool Loading { get { return _Loading.Value; } }
    #endregion

    #region Methods
    [ VCategory("WebBrowser"), Sort(8), ManagedIcon("AppIcons.Misc.Recover") ]
    public void WebBrowserRecover(object sender, EventArgs e)
    {
      try
      {
        DisposeWebView();
        Invalidate(BGroup.I);
        resourcesUpdated = true;
        VLog.Info(this, "Recovered/Restarted", VPopup.Never);
      }
      catch (Exception ex)
      {
        VLog.Error(this, "Recovery failed", ex, VPopup.Never);
      }
    }

    /// <summary>
    /// After a crash the view is rebuilt the same way as in WebBrowserRecover, and the load happens
    /// in the pass that creates it. Otherwise the page loads at once from the source the mode
    /// picks. Errors from building the URI or loading are logged, not rethrown.
    /// </summary>
    [ VCategory("Navigation"), Sort(10), ManagedIcon("AppIcons.Browser.Home") ]
    public void NavLoad(object sender, EventArgs e)
    {
      try
      {
        if (hasCrashed)
        {
          DisposeWebView();
          Invalidate(BGroup.I);
          resourcesUpdated = true;
        }
        else if (webView != null)
        {
          if (NavigationMode == Mode.URL)
          {
            Uri uri = _NavigationURL.Value;
            if (uri != null)
            {
              if (!uri.IsAbsoluteUri)
              {
                VLog.Warning(this, "Relative URL prepended with \"http://\"", VPopup.Never);
                uri = new Uri("http://" + uri.ToString());
              }
              webView.LoadURL(uri.ToString());
            }
          }
          else
          {
            string str = _NavigationHTML.Value;
            // A null HTML string is sent as empty, so LoadHTML always gets text.
            webView.LoadHTML(str == null ? "" : str);
          }
        }
      }
      catch (Exception ex)
      {
        VLog.Error(this, "Load failed", ex, VPopup.Never);
      }
    }

    /// <summary>
    /// URL mode asks the view to reload. HTML mode loads the NavigationHTML string again instead.
    /// Nothing happens while there is no view or after a crash, until NavLoad or WebBrowserRecover
    /// rebuilds it.
    /// </summary>
    [ VCategory("Navigation"), Sort(11), ManagedIcon("AppIcons.MenueBar.Update") ]
    public void NavReload(object sender, EventArgs e)
    {
      try
      {
        if (webView != null && !hasCrashed)
        {
          if (NavigationMode == Mode.URL)
          {
            webView.InjectCommand(Command.Reload);
          }
          else
          {
            string str = NavigationHTML;
            webView.LoadHTML(str == null ? "" : str);
          }
        }
      }
      catch (Exception ex)
      {
        VLog.Error(this, "Reload failed", ex, VPopup.Never);
      }
    }

    /// <summary>
    /// The navigation and edit commands from here on share one pattern: they are skipped while
    /// there is no view or after a crash, and any exception is logged.
    /// </summary>
    [ VCategory("Navigation"), Sort(12), ManagedIcon("AppIcons.Misc.Control_Stop") ]
    public void NavStop(object sender, EventArgs e)
    {
      try
      {
        if (webView != null && !hasCrashed)
        {
          webView.InjectCommand(Command.Stop);
        }
      }
      catch (Exception ex)
      {
        VLog.Error(this, "Stop failed", ex, VPopup.Never);
      }
    }

    [ VCategory("Navigation"), Sort(13), ManagedIcon("AppIcons.Browser.Browser_Next") ]
    public void NavForward(object sender, EventArgs e)
    {
      try
      {
        if (webView != null && !hasCrashed)
        {
          webView.InjectCommand(Command.Forward);
        }
      }
      catch (Exception ex)
      {
        VLog.Error(this, "Forward navigation failed", ex, VPopup.Never);
      }
    }

    [ VCategory("Navigation"), Sort(14), ManagedIcon("AppIcons.Browser.Browser_Prev") ]
    public void NavBackward(object sender, EventArgs e)
    {
      try
      {
        if (webView != null && !hasCrashed)
        {
          webView.InjectCommand(Command.Back);
        }
      }
      catch (Exception ex)
      {
        VLog.Error(this, "Backward navigation failed", ex, VPopup.Never);
      }
    }

    /// <summary>
    /// Needs a VEventArgsInt32 that carries the character. EditCharAsKeycode decides whether the
    /// view treats the number as a character or as a key code. Any other argument type only logs a
    /// warning.
    /// </summary>
    [ VCategory("Edit"), Sort(9), ManagedIcon("AppIcons.Misc.InjectChar") ]
    public void EditInjectChar(object sender, EventArgs e)
    {
      try
      {
        VEventArgsInt32 iea = e as VEventArgsInt32;
        if (iea != null)
        {
          InjectChar(iea.Arg, _EditCharAsKeycode.Value);
        }
        else
        {
          VLog.Warning(this, "Inject character failed because the event has no argument attached", VPopup.Never);
        }
      }
      catch (Exception ex)
      {
        VLog.Error(this, "Inject character failed", ex, VPopup.Never);
      }
    }

    [ VCategory("Edit"), Sort(10), ManagedIcon("AppIcons.ToolBar.Cut") ]
    public void EditCut(object sender, EventArgs e)
    {
      try
      {
        if (webView != null && !hasCrashed)
        {
          webView.InjectCommand(Command.Cut);
        }
      }
      catch (Exception ex)
      {
        VLog.Error(this, "Edit/Cut failed", ex, VPopup.Never);
      }
    }

    [ VCategory("Edit"), Sort(11), ManagedIcon("AppIcons.ToolBar.Copy") ]
    public void EditCopy(object sender, EventArgs e)
    {
      try
      {
        if (webView != null && !hasCrashed)
        {
          webView.InjectCommand(Command.Copy);
        }
      }
      catch (Exception ex)
      {
        VLog.Error(this, "Edit/Copy failed", ex, VPopup.Never);
      }
    }

    [ VCategory("Edit"), Sort(12), ManagedIcon("AppIcons.ToolBar.Paste") ]
    public void EditPaste(object sender, EventArgs e)
    {
      try
      {
        if (webView != null && !hasCrashed)
        {
          webView.InjectCommand(Command.Paste);
        }
      }
      catch (Exception ex)
      {
        VLog.Error(this, "Edit/Paste failed", ex, VPopup.Never);
      }
    }

    [ VCategory("Edit"), Sort(13), ManagedIcon("AppIcons.Misc.SelectAll") ]
    public void EditSelectAll(object sender, EventArgs e)
    {
      try
      {
        if (webView != null && !hasCrashed)
        {
          webView.InjectCommand(Command.SelectAll);
        }
      }
      catch (Exception ex)
      {
        VLog.Error(this, "SelectAll failed", ex, VPopup.Never);
      }
    }
    #endregion

    #region Constuctor, overrides and helpers
    /// <summary>
    /// The BGroup given to each value ties it to a validation branch. Group b holds the three
    /// events that are fired, and z the status outputs. In each VStaticMethod the second string
    /// equals the name of its handler method in this class, so the two should stay in step when a
    /// handler is renamed.
    /// </summary>
    public InteractiveWebBrowser(VSite site, string name)
      : base(site, name)
    {
      _NavigationMode            = new VInt32(BGroup.C, this);
      _NavigationURL             = new VUri(BGroup.C, this) { Value = UriEx.FromString("http://www.google.com") };
      _NavigationHTML            = new VString(BGroup.C, this, "");
      _Cached                    = new VBoolean(BGroup.C, this, true);
      // Replaces the empty HTML set a few lines above with the default page.
      ResetNavigationHTML();

      #region Initialization
      _WebBrowserWidth           = new VInt32(BGroup.A | BGroup.C | BGroup.Z, this);
      _WebBrowserHeight          = new VInt32(BGroup.A | BGroup.C | BGroup.Z, this);
      _WebBrowserAutoMipMap      = new VBoolean(BGroup.A | BGroup.C | BGroup.Z, this, true);
      _WebBrowserZoom            = new VSingle(BGroup.D, this, 100.0f);
      _WebBrowserJavaScript      = new VString(BGroup.F, this, "");
      _WebBrowserDisableSecurity = new VBoolean(BGroup.A | BGroup.C, this, false);
      _EditFocused               = new VBoolean(BGroup.D, this, true);
      _EditLocalMouse            = new VBoolean(BGroup.D, this, true);
      _Interaction               = new VInt32(BGroup.D, this, (Int32)(InteractionFlags.Mouse | InteractionFlags.Keyboard | InteractionFlags.Touch));
      _EditCharAsKeycode         = new VBoolean(BGroup.D, this, false);
      _WebBrowserPaused          = new VBoolean(BGroup.D, this, false);
      _WebBrowserTransparentBackground = new VBoolean(BGroup.D, this, false);
      _BehaviorScreenAligned     = new VBoolean(BGroup.A | BGroup.Z, this, true) { Favored = true };

      _NavLoad                   = new VStaticMethod(BGroup.A, this, "Load",    "NavLoad",          false);
      _NavReload                 = new VStaticMethod(BGroup.A, this, "Reload",  "NavReload",        true);
      _NavStop                   = new VStaticMethod(BGroup.A, this, "Stop",    "NavStop",          false);
      _NavForward                = new VStaticMethod(BGroup.A, this, "Forward", "NavForward",       false);
      _NavBackward               = new VStaticMethod(BGroup.A, this, "Backward","NavBackward",      false);
      _EditInjectChar            = new VStaticMethod(BGroup.A, this, "InjectChar", "EditInjectChar",false);
      _EditCut                   = new VStaticMethod(BGroup.A, this, "Cut",     "EditCut",          false);
      _EditCopy                  = new VStaticMethod(BGroup.A, this, "Copy",    "EditCopy",         false);
      _EditPaste                 = new VStaticMethod(BGroup.A, this, "Paste",   "EditPaste",        false);
      _EditSelectAll             = new VStaticMethod(BGroup.A, this, "SelectAll", "EditSelectAll",  false);
      _WebBrowserRecover         = new VStaticMethod(BGroup.A, this, "Recover", "WebBrowserRecover",false);
      _Finished                  = new VStaticEvent(BGroup.b, this, "Finished", "WebBrowser", "", "*");
      _Crashed                   = new VStaticEvent(BGroup.b, this, "Crashed", "WebBrowser", "", "*");
      _PluginCrashed             = new VStaticEvent(BGroup.b, this, "PluginCrashed", "WebBrowser", "", "*");
      _Tooltip                   = new VString(BGroup.z, this, "");
      _TargetURL                 = new VString(BGroup.z, this, "");
      _CurrentURL                = new VString(BGroup.z, this, "");
      _Title                     = new VString(BGroup.z, this, "");
      _Cursor                    = new VInt32(BGroup.z, this);
      _Loading                   = new VBoolean(BGroup.z, this);
      _Texture                   = new VResourceProperty(BGroup.z, this, typeof(VResTextureDepthStencil)) { Favored = true };
      _NavigationURL.Favored     = true;
      _EditFocused.Favored       = true;
      _Finished.Favored          = true;
      #endregion
    }

    /// <summary>
    /// The view is released only when disposing is true; base disposal runs either way.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (disposing)
      {
        DisposeWebView();
      }
      base.Dispose(disposing);
    }

    private void DisposeWebView()
    {
      if (webView != null)
      {
        webView.Dispose();
        webView = null;
      }
      if (resWebView != null)
      {
        resWebView.ResourceManager.UngetResource(this, resWebView);
        resWebView = null;
      }
      hasCrashed = false;
    }

    /// <summary>
    /// Writes format version 8 and then the values in a fixed order that Deserialize reads back one
    /// for one. The dynamic JavaScript properties sit in the middle as a list, and every value
    /// after _CurrentURL is read only behind a version check.
    /// </summary>
    protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
    {
      base.Serialize(serializer, context);

      serializer.WriteVersion(8, Zalrafen6.V6_03, "WebBrowser DisableSecurity");
      serializer.Write(_BehaviorScreenAligned);
      serializer.Write(_NavigationMode);
      serializer.Write(_NavigationURL);
      serializer.Write(_NavigationHTML);
      serializer.Write(_WebBrowserWidth);
      serializer.Write(_WebBrowserHeight);
      serializer.Write(_WebBrowserAutoMipMap);
      serializer.Write(_WebBrowserZoom);
      serializer.Write(_EditFocused);
      serializer.Write(_EditLocalMouse);
      serializer.Write(_WebBrowserPaused);
      serializer.Write(_Texture);
      serializer.Write(_NavLoad);
      serializer.Write(_NavReload);
      serializer.Write(_NavStop);
      serializer.Write(_NavForward);
      serializer.Write(_NavBackward);
      serializer.Write(_EditInjectChar);
      serializer.Write(_EditCut);
      serializer.Write(_EditCopy);
      serializer.Write(_EditPaste);
      serializer.Write(_EditSelectAll);
      serializer.Write(_WebBrowserRecover);
      serializer.Write(_Finished);
      serializer.Write(_Crashed);
      serializer.Write(_PluginCrashed);
      serializer.Write(_Tooltip);
      serializer.Write(_TargetURL);
      serializer.Write(_Title);
      serializer.Write(_Cursor);
      serializer.Write(_Loading);

      // Store properties
      foreach (PropertyDescriptor p in this.Properties)
      {
        // Only VDynamicPropertyDescriptor entries are stored here; the built-in properties are
        // written one by one above.
        VDynamicPropertyDescriptor vdp = p as VDynamicPropertyDescriptor;
        if (vdp != null)
        {
          serializer.Write(true);
          serializer.Write(new VDynamicPropertyDescriptor.SerialisationTag(vdp));
        }
      }
      // The false ends the list, and Deserialize loops on ReadBoolean until it reads it. Example:
      // two dynamic properties give true, tag, true, tag, false.
      serializer.Write(false);

      serializer.Write(_CurrentURL);
      serializer.Write(_WebBrowserJavaScript);
      serializer.Write(_WebBrowserTransparentBackground);
      serializer.Write(_EditCharAsKeycode);
      serializer.Write(_Interaction);
      serializer.Write(_Cached);
      serializer.Write(_WebBrowserDisableSecurity);
    }

    /// <summary>
    /// Reads in exactly the order Serialize writes. Values added in later formats are read only
    /// when the stored version is high enough, and older files get newly built defaults instead.
    /// Example: a version 4 file gives JavaScript and TransparentBackground from the stream, but
    /// EditCharAsKeycode true, Interaction with all three flags, Cached true and DisableSecurity
    /// false.
    /// </summary>
    protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
    {
      base.Deserialize(deserializer, context);

      Int16 version = deserializer.ReadVersion(8);
      _BehaviorScreenAligned     = (VBoolean)             deserializer.ReadObject();
      _NavigationMode            = (VInt32)               deserializer.ReadObject();
      _NavigationURL             = (VUri)                 deserializer.ReadObject();
      _NavigationHTML            = (VString)              deserializer.ReadObject();
      _WebBrowserWidth           = (VInt32)               deserializer.ReadObject();
      _WebBrowserHeight          = (VInt32)               deserializer.ReadObject();
      _WebBrowserAutoMipMap      = (VBoolean)             deserializer.ReadObject();
      _WebBrowserZoom            = (VSingle)              deserializer.ReadObject();
      _EditFocused               = (VBoolean)             deserializer.ReadObject();
      _EditLocalMouse            = (VBoolean)             deserializer.ReadObject();
      _WebBrowserPaused          = (VBoolean)             deserializer.ReadObject();
      _Texture                   = (VResourceProperty)    deserializer.ReadObject();
      _NavLoad                   = (VStaticMethod)        deserializer.ReadObject();
      _NavReload                 = (VStaticMethod)        deserializer.ReadObject();
      _NavStop                   = (VStaticMethod)        deserializer.ReadObject();
      _NavForward                = (VStaticMethod)        deserializer.ReadObject();
      _NavBackward               = (VStaticMethod)        deserializer.ReadObject();
      _EditInjectChar            = (VStaticMethod)        deserializer.ReadObject();
      _EditCut                   = (VStaticMethod)        deserializer.ReadObject();
      _EditCopy                  = (VStaticMethod)        deserializer.ReadObject();
      _EditPaste                 = (VStaticMethod)        deserializer.ReadObject();
      _EditSelectAll             = (VStaticMethod)        deserializer.ReadObject();
      _WebBrowserRecover         = (VStaticMethod)        deserializer.ReadObject();
      _Finished                  = (VStaticEvent)         deserializer.ReadObject();
      _Crashed                   = (VStaticEvent)         deserializer.ReadObject();
      _PluginCrashed             = (VStaticEvent)         deserializer.ReadObject();
      _Tooltip                   = (VString)              deserializer.ReadObject();
      _TargetURL                 = (VString)              deserializer.ReadObject();
      _Title                     = (VString)              deserializer.ReadObject();
      _Cursor                    = (VInt32)               deserializer.ReadObject();
      _Loading                   = (VBoolean)             deserializer.ReadObject();

      // Store member descriptions for later
      List<object> serializedProperties = new List<object>();
      while (deserializer.ReadBoolean())
      {
        serializedProperties.Add(deserializer.ReadObject());
      }
      // The tags are kept as late data under "CM" instead of being turned into properties now;
      // OnDeserialization builds the descriptors later.
      deserializer.AddLateData(this, "CM", serializedProperties);

      // _CurrentURL has no version check, so every format this reader accepts contains it.
      _CurrentURL                      = (VString)              deserializer.ReadObject();
      _WebBrowserJavaScript            =
        version >= 3 ? (VString)        deserializer.ReadObject()
                     : new VString(BGroup.F, this, "");
      _WebBrowserTransparentBackground =
        version >= 4 ? (VBoolean)       deserializer.ReadObject()
                     : new VBoolean(BGroup.D, this, false);
      _EditCharAsKeycode               =
        version >= 5 ? (VBoolean)       deserializer.ReadObject()
                     : new VBoolean(BGroup.D, this, true);
      _Interaction                     =
        version >= 6 ? (VInt32)         deserializer.ReadObject()
                     : new VInt32(BGroup.D, this, (Int32)(InteractionFlags.Mouse | InteractionFlags.Keyboard | InteractionFlags.Touch));
      _Cached                          =
        version >= 7 ? (VBoolean)       deserializer.ReadObject()
                     : new VBoolean(BGroup.C, this, true);
      _WebBrowserDisableSecurity      =
        version >= 8 ? (VBoolean)       deserializer.ReadObject()
                     : new VBoolean(BGroup.A | BGroup.C, this, false);
    }

    /// <summary>
    /// Builds a dynamic property descriptor from each kept tag and adds it to Properties. Without
    /// late data under "CM" the component keeps only its built-in properties. Every element must be
    /// a SerialisationTag, because the foreach casts it.
    /// </summary>
    protected override void OnDeserialization(object sender)
    {
      base.OnDeserialization(sender);

      // Read serialized properties
      List<object> serializedProperties;
      if (((IDeserializer)sender).TryGetLateData<List<object>>(this, "CM", out serializedProperties))
      {
        foreach (VDynamicPropertyDescriptor.SerialisationTag tag in serializedProperties)
        {
          VDynamicPropertyDescriptor property = tag.Create();
          this.Properties.Add(property);
        }
      }
    }

    protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
    {
      bool invalidated = false;

      if ((groups & BGroup.A) != 0)
      {
        // Save if we are aligned with the screen or not
        CachedScreenAligned = _BehaviorScreenAligned.Value;

        // Invalidate
        if (absNodes != null)
          absNodes.Invalidate(AbsGroup.Viewport);
        // Because of this flag, values in group A such as alignment, size or DisableSecurity do
        // not reload the page, even when they also carry group C.
        invalidated = true;
      }

      if (resourcesUpdated && (groups & BGroup.I) != 0)
      {
        resourcesUpdated = false;
        groups |= BGroup.z;

        if (resWebView == null)
        {
          try
          {
            // A view is requested only the first time or after DisposeWebView. The key holds the
            // component hash and the size from UpdateResources. A failed creation leaves webView
            // null, and recreateJSObject is set only for a live view.
            resWebView = (VResWebView)renderer.ResourceManager.GetResource(this, resWebView, WebRG.SINGLETON, new WebPS(GetHashCode(), activeSize.Width, activeSize.Height), true);
            webView = resWebView.WebView;

            if (webView != null)
            {
              recreateJSObject = true;
            }
          }
          catch (Exception ex)
          {
            VLog.Error(this, "Creating interactive web browser failed", ex, VPopup.Never);
          }
        }
        else
        {
          try
          {
            if (webView != null)
            {
              // An existing view is resized to the new texture size rather than recreated, because
              // the WebPS key ignores size.
              webView.Resize(activeSize.Width, activeSize.Height);
            }

            invalidated = true;
          }
          catch (Exception ex)
          {
            VLog.Error(this, "Resizing interactive web browser failed", ex, VPopup.Never);
          }
        }

        if (webView != null)
        {
          // Sent after every creation or resize; no other stage pushes the mipmap setting.
          webView.InjectCommand(Command.Mipmaps, _WebBrowserAutoMipMap.Value ? 1 : 0);
        }
      }

      // Registers the name of every dynamic event with the view, so page script can raise it. The
      // flag is set after view creation and whenever ITEM adds or deletes a member, and it stays
      // set until a view exists. It is cleared before registering, so a failure is logged once.
      if (recreateJSObject && webView != null)
      {
        recreateJSObject = false;

        try
        {
          foreach (VEvent e in Events)
          {
            VDynamicEvent vevent = e as VDynamicEvent;
            if (vevent != null)
            {
              webView.SetJSEvent(vevent.Name);
            }
          }
        }
        catch (Exception ex)
        {
          VLog.Error(this, string.Format("Couldn't initialize JavaScript object '{0}'", JS_OBJECT_NAME), ex, VPopup.Never);
        }
      }

      // URL mode loads the absolute form of NavigationURL and drops any address kept by
      // Deactivate, so a later Activate cannot load an older address over it. A null URL loads
      // nothing. HTML mode loads the HTML text.
      if (((groups & BGroup.C) != 0 ||
           (groups & BGroup.A) != 0 ||
           (groups & BGroup.I) != 0))
      {
        try
        {
          if (webView != null && !invalidated)
          {
            if (NavigationMode == Mode.URL)
            {
              Uri uri = _NavigationURL.Value;
              if (uri != null)
              {
                if (!uri.IsAbsoluteUri)
                {
                  VLog.Warning(this, "Relative URL prepended with \"http://\"", VPopup.Never);
                  uri = new Uri("http://" + uri.ToString());
                }
                webView.LoadURL(uri.ToString());
                activationUri = null;
              }
            }
            else
            {
              string str = _NavigationHTML.Value;
              webView.LoadHTML(str == null ? "" : str);
            }
          }
        }
        catch (Exception ex)
        {
          VLog.Error(this, "Navigation failed", ex, VPopup.Never);
        }

        // Incognito / Cached
        try
        {
          // Cached true sends 0 and Cached false sends 1, so turning caching off switches the view
          // to incognito.
          if (webView != null)
          {
            webView.InjectCommand(Command.Incognito, _Cached.Value ? 0 : 1);
          }
        }
        catch (Exception ex)
        {
          VLog.Error(this, "Set Cache failed", ex, VPopup.Never);
        }

        // DisableSecurity
        try
        {
          if (webView != null)
          {
            webView.InjectCommand(Command.DisableSecurity, _WebBrowserDisableSecurity.Value ? 1 : 0);
          }
        }
        catch (Exception ex)
        {
          VLog.Error(this, "Set DisableSecurity failed", ex, VPopup.Never);
        }
      }

      if (((groups & BGroup.D) != 0 ||
           (groups & BGroup.I) != 0))
      {
        if (webView != null)
        {
          try
          {
            // The zoom percentage is truncated to an int and clamped to 10..500, matching the
            // property's MinMax. Example: 5.7 becomes 5 and then 10, 750 becomes 500, and 125.9
            // becomes 125.
            int zoomFactor = (int)_WebBrowserZoom.Value;
            if (zoomFactor < 10)
            {
              zoomFactor = 10;
            }
            else if (zoomFactor > 500)
            {
              zoomFactor = 500;
            }

            webView.InjectCommand(Command.Zoom, zoomFactor);
          }
          catch (Exception ex)
          {
            VLog.Error(this, "Set zoom failed", ex, VPopup.Never);
          }

          // Each setting has its own try, so one failing command does not stop the others.
          try
          {
            webView.InjectCommand(Command.Focus, _EditFocused.Value ? 1 : 0);
          }
          catch (Exception ex)
          {
            VLog.Error(this, "Focus/Unfocus failed", ex, VPopup.Never);
          }

          try
          {
            webView.InjectCommand(Command.PauseRendering, _WebBrowserPaused.Value ? 1 : 0);
          }
          catch (Exception ex)
          {
            VLog.Error(this, "Pause/Resume rendering failed", ex, VPopup.Never);
          }

          try
          {
            webView.InjectCommand(Command.TransparentBackground, _WebBrowserTransparentBackground.Value ? 1 : 0);
          }
          catch (Exception ex)
          {
            VLog.Error(this, "Transparent Background on/off failed", ex, VPopup.Never);
          }
        }
      }

      // Syncs user-added properties. Outputs are read from the page, with the current value (or ""
      // for a null string) passed as the fallback, and written back when the page returns a
      // different value. Inputs are pushed to the page. A failure on one property is logged and
      // the loop goes on.
      if (((groups & BGroup.A) != 0 ||
           (groups & BGroup.E) != 0 ||
           (groups & BGroup.I) != 0))
      {
        if (webView != null)
        {
          foreach (PropertyDescriptor p in this.Properties)
          {
            VDynamicPropertyDescriptor vdp = p as VDynamicPropertyDescriptor;
            if (vdp != null)
            {
              try
              {
                object vval = vdp.GetValue(this);

                if (vval == null)
                {
                  if (vdp.PropertyType == typeof(string))
                  {
                    vval = "";
                  }
                }

                if (vdp.IsOutput)
                {
                  object jval = this.webView.GetJSProperty(vdp.Name, vval);

                  if (vval != jval)
                  {
                    vdp.SetValue(this, jval);
                  }
                }
                else if (vdp.IsInput)
                {
                  this.webView.SetJSProperty(vdp.Name, vdp.GetValue(this));
                }
              }
              catch (Exception ex)
              {
                VLog.Error(this, "Error setting Java Script property " + vdp.Name, ex, VPopup.Never);
              }
            }
          }
        }
      }

      // Update runs on every pass that has a view, whatever the groups.
      if (webView != null)
      {
        // Update
        webView.Update();
      }

      // Set when the view reports Finished in this pass, so the user script runs below even
      // without group F.
      bool loaded = false;
      if ((groups & BGroup.Z) != 0)
      {
        // Without a view the status stays as constructed, and null strings in it become empty
        // outputs below.
        ViewStatus status = new ViewStatus();

        if (webView != null)
        {
          webView.GetStatus(ref status);

          // Crashed queues the Crashed event and sets hasCrashed, which blocks all commands until
          // NavLoad or WebBrowserRecover rebuilds the view. All three events are queued with
          // EnqueueFire, not fired inline.
          Zalrafen.Kernel.CEF.Events ev = webView.PollEvents();
          if ((ev & Zalrafen.Kernel.CEF.Events.Crashed) != 0)
          {
            _Crashed.EnqueueFire(EventArgs.Empty);
            hasCrashed = true;
          }
          if ((ev & Zalrafen.Kernel.CEF.Events.PluginCrashed) != 0) _PluginCrashed.EnqueueFire(EventArgs.Empty);
          if ((ev & Zalrafen.Kernel.CEF.Events.Finished) != 0)
          {
            loaded = true;
            _Finished.EnqueueFire(System.EventArgs.Empty);
          }

          // Drains every pending JavaScript event. Each one is matched by name to the first
          // dynamic event with that name, which fires with a VEventArgsInt32 when the page
          // supplied a code. Events with no matching name are dropped.
          while(webView.PollJSEvent(out JSEvent jsevent))
          {
            foreach (VEvent e in Events)
            {
              VDynamicEvent vevent = e as VDynamicEvent;
              if (vevent != null && vevent.Name == jsevent.Name)
              {
                if (jsevent.HasEventCode != 0)
                {
                  vevent.EnqueueFire(new VEventArgsInt32(jsevent.EventCode));
                }
                else
                {
                  vevent.EnqueueFire(EventArgs.Empty);
                }
                break;
              }
            }
          }

          // When the view reports new output values, the outputs are read again as in the sync
          // stage but compared with Equals, and each change adds group e to the returned groups.
          if (webView.AskForNewJSOutputsOnce())
          {
            foreach (PropertyDescriptor p in this.Properties)
            {
              VDynamicPropertyDescriptor vdp = p as VDynamicPropertyDescriptor;
              if (vdp != null)
              {
                try
                {
                  if (vdp.IsOutput)
                  {
                    object vval = vdp.GetValue(this);

                    if (vval == null)
                    {
                      if (vdp.PropertyType == typeof(string))
                      {
                        vval = "";
                      }
                    }

                    object jval = webView.GetJSProperty(vdp.Name, vval);

                    if (!vval.Equals(jval))
                    {
                      vdp.SetValue(this, jval);
                      groups |= BGroup.e;
                    }
                  }
                }
                catch (Exception ex)
                {
                  VLog.Error(this, "Error setting Java Script output property " + vdp.Name, ex, VPopup.Never);
                }
              }
            }
          }
        }

        // Each SetValue returns true when the value changed, and any change adds group z. Null
        // strings from the view are stored as empty.
        if (_Cursor.SetValue((Int32)status.Cursor))
        {
          groups |= BGroup.z;
        }

        if (_TargetURL.SetValue(status.TargetUrl != null ? status.TargetUrl : ""))
        {
          groups |= BGroup.z;
        }

        if (_CurrentURL.SetValue(status.CurrentUrl != null ? status.CurrentUrl : ""))
        {
          groups |= BGroup.z;
        }

        if (_Title.SetValue(status.Title != null ? status.Title : ""))
        {
          groups |= BGroup.z;
        }

        if (_Tooltip.SetValue(status.Tooltip != null ? status.Tooltip : ""))
        {
          groups |= BGroup.z;
        }

        if (_Loading.SetValue(status.IsLoading != 0))
        {
          groups |= BGroup.z;
        }

        // Rendering into the shared texture is skipped while no ABS node exists or all of them are
        // blocked.
        if (absNodes != null && !absNodes.AllBlocked)
        {
          if (webView != null)
          {
            webView.Render(resWebBrowserTexture, device);
          }
        }
      }

      // The user script runs after a finished load and after any change in group F, such as
      // editing WebBrowserJavaScript; blank scripts are skipped. Its failures use
      // VPopup.DesignOnly, unlike the other errors here, which never pop up.
      if (loaded || groups.HasFlag(BGroup.F))
      {
        if (webView != null)
        {
          string js = WebBrowserJavaScript;
          if (!string.IsNullOrWhiteSpace(js))
          {
            try
            {
              webView.ExecuteJS(js);
            }
            catch (Exception ex)
            {
              VLog.Error(this, "Failed to execute JavaScript", ex, VPopup.DesignOnly);
            }
          }
        }
      }

      return base.ValidateComponent2(renderer, device, groups);
    }

    /// <summary>
    /// webView is the view held by resWebView, and DisposeWebView clears both. activeSize,
    /// resWebBrowserTexture and ConvertPosition come from the ABS node.
    /// </summary>
    private WebView3                 webView;
    private VResWebView              resWebView;
    private VResTexture              resWebBrowserTexture;
    private Size                     activeSize;
    private bool                     recreateJSObject;
    private bool                     hasCrashed;
    private bool                     resourcesUpdated;
    /// <summary>
    /// Address to reload in Activate. Deactivate sets it; Activate and any URL navigation in
    /// ValidateComponent2 clear it.
    /// </summary>
    private string                   activationUri;
    private ConvertPositionDelegate  ConvertPosition; // <-- dirty hack

    /// <summary>
    /// Called by the Runtime after new resources have been created.
    /// </summary>
    internal void UpdateResources(VResTexture vResTex, Size newSize, ConvertPositionDelegate convertPos)
    {
      // Stores the size and texture worked out by ABS.Validate2, then sets resourcesUpdated and
      // invalidates group I, so the next ValidateComponent2 pass creates or resizes the view. A
      // null texture keeps the previous one.
      activeSize = newSize;
      ConvertPosition = convertPos; // <-- dirty hack

      if (vResTex != null)
      {
        vResTex.Name = "Texture";
        _Texture.SetValue(vResTex);
        resWebBrowserTexture = vResTex;
      }

      resourcesUpdated = true;
      Invalidate(BGroup.I);
    }

    public override bool IsGestureActive { get { return true; } }

    /// <summary>
    /// A JavaScript function added as a dynamic method is called by the method's name, with the
    /// Int32 argument when the event carries one. Errors are logged, and the base implementation
    /// runs in every case, also when there is no view.
    /// </summary>
    public override void InvokeUnnamedMethod(VMethod method, object sender, EventArgs e)
    {
      if (method is VDynamicMethod && webView != null)
      {
        try
        {
          if (e is VEventArgsInt32)
          {
            this.webView.CallJS(method.Name, ((VEventArgsInt32)e).Arg);
          }
          else
          {
            this.webView.CallJS(method.Name);
          }
        }
        catch (Exception ex)
        {
          VLog.Error(this, string.Format("Error calling Java Script function {0}", method.Name), ex, VPopup.Never);
        }
      }
      base.InvokeUnnamedMethod(method, sender, e);
    }

    /// <summary>
    /// Restores the address kept by Deactivate, once, in URL mode, and only for a live view that
    /// has not crashed; delay is not used.
    /// </summary>
    public void Activate(VRenderer renderer, int delay)
    {
      if (NavigationMode == Mode.URL && activationUri != null && webView != null && !hasCrashed)
      {
        webView.LoadURL(activationUri);
        activationUri = null;
      }
    }

    /// <summary>
    /// In URL mode, blanks the page and remembers where to return: the current address if it is not
    /// blank, otherwise NavigationURL made absolute as in NavLoad. If building that Uri throws, an
    /// empty string is stored. When both addresses are missing, activationUri is left as it was.
    /// HTML mode does nothing.
    /// </summary>
    public void Deactivate()
    {
      if (NavigationMode == Mode.URL)
      {
        if (webView != null)
        {
          webView.LoadHTML("");
        }

        if (!string.IsNullOrWhiteSpace(_CurrentURL.Value))
        {
          activationUri = _CurrentURL.Value;
          return;
        }

        Uri uri = _NavigationURL.Value;
        if (uri != null)
        {
          try
          {
            if (!uri.IsAbsoluteUri)
            {
              uri = new Uri("http://" + uri.ToString());
            }
            activationUri = uri.ToString();
          }
          catch
          {
            activationUri = "";
          }
        }
      }
    }

    public void DeviceReset(VRenderer renderer)
    {
    }

    public void DeviceCreated(VRenderer renderer)
    {
    }

    public void SceneHierarchyModified()
    {
    }
    #endregion

    #region ABS

    protected override AbsNodeBase CreateAbsNode()
    {
      return new ABS(this);
    }

    /// <summary>
    /// Sizes of 0 or less take the viewport's. If either side is above 16384, both are scaled by
    /// the smaller ratio, then the limiting side is set exactly to the limit to make up for
    /// truncation of the float product. Example: 32768 x 8192 gives ratios 0.5 and 2, factor 0.5,
    /// result 16384 x 4096.
    /// </summary>
    internal static Size GetSize(int w, int h, Viewport vp)
    {
      // The image is no bigger than what we want for the screen space image
      if (w <= 0) w = vp.Width;
      if (h <= 0) h = vp.Height;

      // The webBrowser cannot handle a texture greater than: 16384 x 16384 px in size
      const Int32 TEXTURE_MAX_WIDTH  = 16384;
      const Int32 TEXTURE_MAX_HEIGHT = 16384;
      if (w > TEXTURE_MAX_WIDTH || h > TEXTURE_MAX_HEIGHT)
      {
        float widthFactor  = (float)TEXTURE_MAX_WIDTH / (float)w;
        float heightFactor = (float)TEXTURE_MAX_HEIGHT / (float)h;
        float factor       = Math.Min(widthFactor, heightFactor);

        w = (Int32)(w * factor);
        h = (Int32)(h * factor);

        if (widthFactor < heightFactor)
          w = TEXTURE_MAX_WIDTH;
        else if (widthFactor > heightFactor)
          h = TEXTURE_MAX_HEIGHT;
      }

      return new Size(w, h);
    }

    /// <summary>
    /// Render node for the component. In world-aligned mode it uses the base node's world, view and
    /// projection and binds the browser texture on stage 1 during Setup. In screen-aligned mode it
    /// uses fixed matrices and draws its own unit rectangle during Restore. It also forwards
    /// touches and supplies the position conversion that the component uses.
    /// </summary>
    protected class ABS : GestureBase.ABS, IAbsWorld, IAbsView, IAbsProjection, IAbsViewport, IAbsRenderSetup
    {
      /// <summary>
      /// Orthographic unit square. Validate2 replaces it with the same extent given as off-center
      /// bounds -0.5..0.5, which covers the 1 x 1 rectangle centred at the origin.
      /// </summary>
      protected SlimDX.Matrix projM = SlimDX.Matrix.OrthoRH(1.0f, 1.0f, 1f, 10000f);
      /// <summary>
      /// Shared render states, filled in once by the static constructor. The legacy pair
      /// (Custom_TS, Custom_SS) is used in the legacy shader mode, and the *5 states otherwise.
      /// </summary>
      private static VSamplerState Custom_SS = new VSamplerState(VStructUsage.Custom);
      private static VTextureState Custom_TS = new VTextureState(VStructUsage.Custom);
      private static VSamplerState Custom_SS5 = new VSamplerState(VStructUsage.Custom);
      private static V5TextureState Custom_TS5 = new V5TextureState();
      private static V5TextureState Custom_TS5VPos = new V5TextureState(); // Variant with linear texture transform

      // World matrix in ws2ms mode
      protected static SlimDX.Matrix worldM = MatrixEx.Identity;

      // View matrix in ws2cs mode
      static protected Vector3 viewD = new Vector3(0, 0, -1.0f);
      /// <summary>
      /// Fixed screen-aligned camera: at z = 30 looking toward the origin with +Y up, so the
      /// rectangle at z = 0 lies inside the projection's depth range of 1..10000.
      /// </summary>
      static protected Vector3 viewP = new Vector3(0, 0, 30);
      static protected SlimDX.Matrix viewM = SlimDX.Matrix.LookAtRH(new Vector3(0, 0, 30), new Vector3(0, 0, 0), new Vector3(0, 1, 0));

      private InteractiveWebBrowser        webBrowser;
      private Size                         currentSize;
      private VResMesh                     resScreenAlignedRect;
      private VResTexture                  resWebBrowserTexture;
      /// <summary>
      /// Set when Setup or Restore bound the texture, so Restore knows to undo the binding.
      /// </summary>
      private bool                         needRestore;

      /// <summary>
      /// Maps each active touch to a browser touch id from 0 to 31; ids holds the ids in use, so a
      /// new touch takes the lowest free one.
      /// </summary>
      private Dictionary<Touch, int> touches = new Dictionary<Touch, int>();
      private HashSet<int> ids = new HashSet<int>();

      /// <summary>
      /// The sampler uses anisotropic filtering, border addressing and sRGB reads. The legacy stage
      /// takes colour from the texture and multiplies texture alpha by diffuse alpha. The new-pipe
      /// state modulates colour and alpha, and its VPos variant takes UVs from the view position
      /// instead of texture coordinates.
      /// </summary>
      static ABS()
      {
        #region Initialization old rendering pipe
        Custom_SS.MinFilter         = VTextureFilterMin.Anisotropic;
        Custom_SS.MagFilter         = VTextureFilterMag.Anisotropic;
        Custom_SS.MipFilter         = VTextureFilterMip.Linear;
        Custom_SS.AddressU          = TexAddress.Border;
        Custom_SS.AddressV          = TexAddress.Border;
        Custom_SS.MaxAnisotropy     = 8;
        Custom_SS.SrgbTexture       = true;
        Custom_TS.ColorOp           = LegacyTextureOp.SelectArg1;
        Custom_TS.ColorArg1         = LegacyTextureArg.Texture;
        Custom_TS.AlphaOp           = LegacyTextureOp.Modulate;
        Custom_TS.AlphaArg1         = LegacyTextureArg.Texture;
        Custom_TS.AlphaArg2         = LegacyTextureArg.Diffuse;
        #endregion

        #region Initialization new rendering pipe
        // Custom_SS5 is assigned from Custom_SS, so it starts with the same filter and address
        // settings.
        Custom_SS5 = Custom_SS;
        Custom_SS5.SrgbTexture = true;

        Custom_TS5.t.Type        = TexType.FromTexcoord;
        Custom_TS5.t.UvTransform = TexUvTransform.Normal;
        Custom_TS5.t.Extra       = TexExtra.Normal;

        Custom_TS5.t.ColorPrep      = TexPreparation.Normal;
        Custom_TS5.t.ColorOp        = TexOperation.Modulate;
        Custom_TS5.t.ColorTarget    = TexTarget.Next;
        Custom_TS5.t.ColorMask      = TexMask.All;

        Custom_TS5.t.AlphaPrep      = TexPreparation.Normal;
        Custom_TS5.t.AlphaOp        = TexOperation.Modulate;
        Custom_TS5.t.AlphaTarget    = TexTarget.Diffuse;
        Custom_TS5.t.AlphaMask      = TexMask.All;

        Custom_TS5VPos = Custom_TS5;
        Custom_TS5VPos.t.UvSource = TexUvSource.ViewPosition;
        #endregion
      }

      public ABS(InteractiveWebBrowser interactiveWebBrowser)
        : base(interactiveWebBrowser)
      {
        this.webBrowser = interactiveWebBrowser;
        // Hands the node's conversion to the component on construction, before any resources
        // exist.
        this.webBrowser.ConvertPosition = this.ConvertPosition; // <-- dirty hack
      }

      /// <summary>
      /// Rebuilds the size-dependent parts only when both InactiveViewport and Viewport are
      /// invalid: the projection, the texture size from GetSize, the unit rectangle mesh and the
      /// texture for that size, which then go to UpdateResources. Nothing happens while
      /// manualBlocked is set.
      /// </summary>
      protected override void Validate2(VRenderer renderer, VDevice device, bool manualBlocked)
      {
        if (!manualBlocked)
        {
          if ((InvalidGroups & AbsGroup.InactiveViewport) != 0 && (InvalidGroups & AbsGroup.Viewport) != 0)
          {
            float left = -0.5f, right = 0.5f, bottom = -0.5f, top = 0.5f;

            projM = SlimDX.Matrix.OrthoOffCenterRH(left, right, bottom, top, 1f, 10000f);

            InvalidateProjection();
            InvalidateViewport();
            currentSize = GetSize(webBrowser._WebBrowserWidth.Value, webBrowser._WebBrowserHeight.Value, device.RenderSetupClusterViewport);
            resScreenAlignedRect = (VResMesh)renderer.ResourceManager.GetResource(this.webBrowser, resScreenAlignedRect, GeoGenerator.RectangleRG.SINGLETON, new GeoGenerator.RectanglePS(1.0f, 1.0f, VAlignmentX.Center, VAlignmentY.Center, 1, 1), device);
            // The texture key includes the size, so a new size gets a new texture while the same
            // size reuses the existing resource.
            resWebBrowserTexture = (VResTexture)renderer.ResourceManager.GetResource(this.webBrowser, resWebBrowserTexture, InteractiveWebBrowser.RG.SINGLETON, new PS(webBrowser.GetHashCode(), currentSize.Width, currentSize.Height), device);
            webBrowser.UpdateResources(resWebBrowserTexture, currentSize, this.ConvertPosition); // <-- dirty hack
          }

          if ((InvalidGroups & AbsGroup.InactiveWorld) != 0)
          {
            InvalidateWorld();
          }

          if ((InvalidGroups & AbsGroup.InactiveView) != 0)
          {
            InvalidateView();
          }

          if ((InvalidGroups & AbsGroup.InactiveProjection) != 0)
          {
            InvalidateProjection();
          }

          base.Validate2(renderer, device, manualBlocked);
        }
      }

      /// <summary>
      /// Rendering is refused when the device is neither filtered nor set to render unfiltered. In
      /// world-aligned mode the texture goes on stage 1 here, so the component's own geometry
      /// samples it; screen-aligned mode leaves the binding to Restore. Binding needs the behaviour
      /// to be applied and WebCore3 to be initialised.
      /// </summary>
      protected override bool Setup(VRenderer renderer, VDevice device, VRenderContext context)
      {
        if (!device.IsFiltered && !device.RenderUnfiltered)
        {
          return false;
        }

        if (!this.webBrowser.CachedScreenAligned)
        {
          if (this.webBrowser.IsBehaviorApplied && WebCore3.IsInitialized)
          {
            // Stage 1 is the Paint Texture!
            if (device.GfxState.ShaderControl == ShaderControlMode.Legacy)
            {
              device.VRS.Texture.Setup(VTextureStage.Stage1, this.resWebBrowserTexture.Texture, InteractiveWebBrowser.ABS.Custom_TS, InteractiveWebBrowser.ABS.Custom_SS);
            }
            else
            {
              device.VRS.Texture.Setup(VTextureStage.Stage1, this.resWebBrowserTexture.Texture, InteractiveWebBrowser.ABS.Custom_TS5, InteractiveWebBrowser.ABS.Custom_SS5);
            }

            this.needRestore = true;
          }
        }

        return true;
      }

      /// <summary>
      /// In screen-aligned mode, binds the texture with view-position UVs and draws the rectangle.
      /// Then any texture binding made by Setup or here is undone and needRestore is cleared.
      /// </summary>
      protected override void Restore(VRenderer renderer, VDevice device, VRenderContext context)
      {
        if (!device.IsFiltered && !device.RenderUnfiltered)
        {
          return;
        }

        if (this.webBrowser.IsBehaviorApplied)
        {
          if (this.webBrowser.CachedScreenAligned && WebCore3.IsInitialized)
          {
            // Stage 1 is the Paint Texture!
            if (device.GfxState.ShaderControl == ShaderControlMode.Legacy)
            {
              device.VRS.Texture.Setup(VTextureStage.Stage1, this.resWebBrowserTexture.Texture, InteractiveWebBrowser.ABS.Custom_TS, InteractiveWebBrowser.ABS.Custom_SS);
            }
            else
            {
              device.VRS.Texture.Setup(VTextureStage.Stage1, this.resWebBrowserTexture.Texture, InteractiveWebBrowser.ABS.Custom_TS5VPos, InteractiveWebBrowser.ABS.Custom_SS5);
            }

            this.needRestore = true;
            this.RenderScreenAlignedRect(renderer, device);
          }

          if (this.needRestore)
          {
            device.VRS.Texture.Restore();
          }

          this.needRestore = false;
        }
      }

      /// <summary>
      /// Setup, draw and restore run in this order, so the states pushed by the setup are popped
      /// again.
      /// </summary>
      protected void RenderScreenAlignedRect(VRenderer renderer, VDevice device)
      {
        this.SetupRenderScreenAlignedRect(renderer, device);
        this.PureRenderScreenAlignedRect(renderer, device);
        this.RestoreRenderScreenAlignedRect(renderer, device);
      }

      /// <summary>
      /// Pushes the node's own world, view, viewport and projection, which are the fixed
      /// screen-aligned matrices in this mode. It turns both ZFunction settings off, sets a white
      /// diffuse material and enables alpha blending with two blend modes given as raw values.
      /// </summary>
      protected virtual void SetupRenderScreenAlignedRect(VRenderer renderer, VDevice device)
      {
        device.VRS.World.Setup(this);
        device.VRS.View.Setup(this);
        device.VRS.Viewport.Setup(this);
        device.VRS.Projection.Setup(this);

        device.VRS.ZFunction.Setup(YesNo.No, YesNo.No);

        Zalrafen.Kernel.Engine.Vector3 scale = new Zalrafen.Kernel.Engine.Vector3(1.0f, 1.0f, 1.0f);

        device.VRS.Material.Setup(1.0f, VRelation.Relative, new SlimDX.Color4(0, 0, 0, 0), new SlimDX.Color4(1, 1, 1, 1), new SlimDX.Color4(0, 0, 0, 0), new SlimDX.Color4(0, 0, 0, 0), 1.0f, scale);
        device.VRS.MaterialOptions.Setup(false);
        device.VRS.AlphaBlending.Setup(YesNo.Yes, YesNo.Yes, (global::Zalrafen.Kernel.Engine.Blending)0x60102, (global::Zalrafen.Kernel.Engine.Blending)0x20108);
      }

      /// <summary>
      /// Draws only when the mesh is valid. Lighting is switched off for the draw and then set back
      /// to its earlier value.
      /// </summary>
      protected virtual void PureRenderScreenAlignedRect(VRenderer renderer, VDevice device)
      {
        if (resScreenAlignedRect != null && resScreenAlignedRect.IsValid)
        {
          device.VRS.Apply();
          bool lightEnable = device.GfxState.LightEnable;
          device.GfxState.LightEnable = false;
          SetCached(device.GfxState);
          resScreenAlignedRect.DrawSubset(0);
          device.GfxState.LightEnable = lightEnable;
        }
      }

      /// <summary>
      /// Restores every state pushed by SetupRenderScreenAlignedRect.
      /// </summary>
      protected virtual void RestoreRenderScreenAlignedRect(VRenderer renderer, VDevice device)
      {
        device.VRS.AlphaBlending.Restore();
        device.VRS.MaterialOptions.Restore();
        device.VRS.Material.Restore();
        device.VRS.ZFunction.Restore();
        device.VRS.World.Restore();
        device.VRS.View.Restore();
        device.VRS.Viewport.Restore();
        device.VRS.Projection.Restore();
      }

      /// <summary>
      /// Returns browser coordinates in the 0..1 range. Screen-aligned: the normalized cluster
      /// position is rescaled to the node's absolute viewport; for example, cluster width 1920,
      /// viewport X 480 and width 960 with x 0.5 give 0.5*1920/960 - 480/960 = 0.5. World-aligned:
      /// the point is mapped onto the local XY plane of the unit rectangle, whose range -0.5..0.5
      /// is shifted to 0..1, with Y flipped so page rows grow downward.
      /// </summary>
      private bool ConvertPosition(VDevice device, float x, float y, out float bx, out float by)
      {
        if (this.webBrowser.CachedScreenAligned)
        {
          // "screen-aligned"
          var clvp = device.RenderSetupClusterViewportP;
          var vp = this.RetrieveAbsoluteViewport(false, device, true);

          // normalize the position
          bx = x * clvp.Width / vp.Width - (float)vp.X / (float)vp.Width;
          by = y * clvp.Height / vp.Height - (float)vp.Y / (float)vp.Height;

          return true;
        }
        else
        {
          // "world-aligned"
          bool res = this.MapTouchToLocalPlane(device, x, y, MappingPlane.XY, out Vector3 pos);

          bx = pos.X + .5f;
          by = -pos.Y + .5f;

          return res;
        }
      }

      /// <summary>
      /// Touch overload. Screen-aligned mode feeds the entry's X and Y to the formula above;
      /// world-aligned mode maps the touch entry itself onto the plane.
      /// </summary>
      private bool ConvertPosition(VDevice device, DeviceMultiTouch.TouchEventEntry teEntry, out float bx, out float by)
      {
        if (this.webBrowser.CachedScreenAligned)
        {
          // "screen-aligned"
          return this.ConvertPosition(device, teEntry.X, teEntry.Y, out bx, out by);
        }
        else
        {
          // "world-aligned"
          bool res = this.MapTouchToLocalPlane(device, teEntry, MappingPlane.XY, out Vector3 pos);

          bx = pos.X + .5f;
          by = -pos.Y + .5f;

          return res;
        }
      }

      /// <summary>
      /// ScreenSpace in screen-aligned mode and ObjectSpace otherwise, following
      /// CachedScreenAligned.
      /// </summary>
      public override GestureMappingType GetGestureMappingType()
      {
        if (this.webBrowser.CachedScreenAligned)
          return GestureMappingType.ScreenSpace;
        else
          return GestureMappingType.ObjectSpace;
      }

      public override bool HasBoundTouch(Touch touch)
      {
        return this.touches.ContainsKey(touch);
      }

      /// <summary>
      /// Sends an ending, cancelled touch with zero pressure and position for each bound id, lets
      /// the base release its own state, then frees all ids.
      /// </summary>
      public override void ReleaseAllTouches()
      {
        foreach (var x in touches)
        {
          // just in case skip null webBrowser
          webBrowser?.webView?.InjectTouch(x.Value, true, 0, 0, 0, true);
        }

        base.ReleaseAllTouches();

        touches.Clear();
        ids.Clear();
      }

      /// <summary>
      /// Touches without a mapping are accepted only in world-aligned mode, and only for touch
      /// groups that the component's GroupFilter includes.
      /// </summary>
      public override bool CanHandleTouchType(Touch.TouchType type, TouchGroup touchGroup, TouchMethodEnum touchMethod)
      {
        return (type != Touch.TouchType.NoMapping || !webBrowser.CachedScreenAligned) && 
               (webBrowser.GroupFilter & touchGroup) != 0;
      }

      /// <summary>
      /// Ignores the touch when touch interaction is off, when it is emulated or when it is already
      /// bound. The lowest free id below 32 is assigned, and with all 32 in use the touch is
      /// dropped. Pressure is raised to at least 0.01, so a begin event never carries the zero
      /// pressure that the end event uses.
      /// </summary>
      protected override void TouchHasBegun(VRenderer renderer, DeviceMultiTouch.TouchEventEntry teEntry)
      {
        // just in case skip null webBrowser
        if (webBrowser == null || !((InteractionFlags)webBrowser._Interaction.Value).HasFlag(InteractionFlags.Touch)) return;

        var touch = teEntry.Touch;
        if (touch.Emulated) return;

        if (touches.ContainsKey(teEntry.Touch)) return;

        int id = 0;
        for (; id < 32; id++)
        {
          if (!ids.Contains(id)) break;
        }
        if (id == 32) return;

        touches.Add(touch, id);
        ids.Add(id);

        ConvertPosition(renderer.Device, teEntry, out float x, out float y);
        webBrowser?.webView?.InjectTouch(id, true, Math.Max(touch.Pressure, .01f), x, y);
      }

      /// <summary>
      /// Forwards only bound touches, keeping their id and the 0.01 pressure floor.
      /// </summary>
      protected override void TouchHasMoved(VRenderer renderer, DeviceMultiTouch.TouchEventEntry touch)
      {
        var t = touch.Touch;
        if (!touches.TryGetValue(t, out int id)) return;

        ConvertPosition(renderer.Device, touch, out float x, out float y);
        webBrowser?.webView?.InjectTouch(id, false, Math.Max(t.Pressure, .01f), x, y);
      }

      /// <summary>
      /// Sends the final position with zero pressure and the cancel flag, then frees the id for
      /// reuse.
      /// </summary>
      protected override void TouchHasEnded(VRenderer renderer, DeviceMultiTouch.TouchEventEntry teEntry, bool isCanceled)
      {
        var touch = teEntry.Touch;
        if (!touches.TryGetValue(touch, out int id)) return;

        ConvertPosition(renderer.Device, teEntry, out float x, out float y);
        webBrowser?.webView?.InjectTouch(id, true, 0f, x, y, isCanceled);

        touches.Remove(touch);
        ids.Remove(id);
      }

      public virtual RenderSetupManipulator RenderSetupFlags(RenderSetupManipulator currentFlags = RenderSetupManipulator.None)
      {
        return RenderSetup.RenderSetupFlags(currentFlags);
      }

      /// <summary>
      /// This and the transform members below use the base node's world, view or projection in
      /// world-aligned mode, and the identity, the fixed camera and projM in screen-aligned mode,
      /// chosen by CachedScreenAligned.
      /// </summary>
      public void ApplyWorld(VDevice device)
      {
        if (!this.webBrowser.CachedScreenAligned)
        {
          this.World.ApplyWorld(device);
        }
        else
        {
          device.GfxState.SetMs2Ws(ref worldM);
        }
      }

      public GeoSystem GetGeoSystem
      {
        get { return this.World.GetGeoSystem; }
      }

      public SlimDX.Matrix WorldMatrix
      {
        get
        {
          if (!this.webBrowser.CachedScreenAligned)
          {
            return this.World.WorldMatrix;
          }
          else
          {
            return worldM;
          }
        }
      }

      /// <summary>
      /// RenderSetupForced replaces the caller's flags with the node's own. With a device the
      /// matrix goes through device.GetTransform; without one it is returned as is.
      /// </summary>
      public SlimDX.Matrix GetProjectionMatrix(VDevice device, RenderSetupManipulator allowedSetup, Viewport? viewport)
      {
        RenderSetupManipulator allowedSetup2;
        if (allowedSetup.HasFlag(RenderSetupManipulator.RenderSetupForced))
        {
          allowedSetup2 = this.RenderSetupFlags();
        }
        else
        {
          allowedSetup2 = allowedSetup;
        }
        SlimDX.Matrix m = this.projM;

        if (!this.webBrowser.CachedScreenAligned)
        {
          m = this.Projection.GetProjectionMatrix(device, allowedSetup2, viewport);
        }
        return device == null ? m : device.GetTransform(m, TransformState.Projection, allowedSetup2, viewport);
      }

      public void ApplyProjection(VDevice device, RenderSetupManipulator allowedSetup)
      {
        RenderSetupManipulator allowedSetup2;
        if (allowedSetup.HasFlag(RenderSetupManipulator.RenderSetupForced))
        {
          allowedSetup2 = this.RenderSetupFlags();
        }
        else
        {
          allowedSetup2 = allowedSetup;
        }

        if (!this.webBrowser.CachedScreenAligned)
        {
          this.Projection.ApplyProjection(device, allowedSetup2);
        }
        else
        {
          device.SetTransformRef(TransformState.Projection, allowedSetup2, ref this.projM);
        }
      }

      public SlimDX.Matrix ViewMatrix
      {
        get
        {
          if (!this.webBrowser.CachedScreenAligned)
          {
            return this.View.ViewMatrix;
          }
          else
          {
            return viewM;
          }
        }
      }

      public SlimDX.Vector3 ViewPosition
      {
        get
        {
          if (!this.webBrowser.CachedScreenAligned)
          {
            return this.View.ViewPosition;
          }
          else
          {
            return viewP;
          }
        }
      }

      SlimDX.Matrix IAbsView.ViewOrigin
      {
        get
        {
          if (!this.webBrowser.CachedScreenAligned)
          {
            return this.View.ViewOrigin;
          }
          else
          {
            return SlimDX.Matrix.Identity;
          }
        }
      }

      public void ApplyView(VDevice device, RenderSetupManipulator allowedSetup)
      {
        RenderSetupManipulator allowedSetup2;
        if (allowedSetup.HasFlag(RenderSetupManipulator.RenderSetupForced))
        {
          allowedSetup2 = this.RenderSetupFlags();
        }
        else
        {
          allowedSetup2 = allowedSetup;
        }

        if (!this.webBrowser.CachedScreenAligned)
        {
          this.View.ApplyView(device, allowedSetup2);
        }
        else
        {
          device.SetTransformRef(TransformState.View, allowedSetup2, ref viewM);
        }
      }

      public SlimDX.Vector3 ViewDirection
      {
        get
        {
          if (!this.webBrowser.CachedScreenAligned)
          {
            return this.View.ViewDirection;
          }
          else
          {
            return viewD;
          }
        }
      }

      /// <summary>
      /// The viewport members delegate to the base node in both modes.
      /// </summary>
      public Viewport RootViewport
      {
        get
        {
          return this.Viewport.RootViewport;
        }
      }

      public void ApplyViewport(VDevice device)
      {
        this.Viewport.ApplyViewport(device);
      }

      public Viewport GetViewport(VDevice device, bool inClusterSpace = false)
      {
        return this.Viewport.GetViewport(device, inClusterSpace);
      }

      public bool Cleared
      {
        get
        {
          return this.Viewport.Cleared;
        }
        set
        {
          this.Viewport.Cleared = value;
        }
      }

      public Viewport ViewportD3D
      {
        get
        {
          return this.Viewport.ViewportD3D;
        }
      }

      public LayoutEngine Layoutengine
      {
        get
        {
          return this.Viewport.Layoutengine;
        }
      }
    }
    #endregion

    #region Miscellaneous CModel stuff
    /// <summary>
    /// Category order returned by GetSortedCats; JavaScript comes last and is also the
    /// DefaultCategory for added members.
    /// </summary>
    public bool CanSort { get { return true; } }

    [System.ComponentModel.Localizable(false)]
    private static readonly string[] SORTED = { "Navigation", "WebBrowser", "Behavior", "Edit", "Control", "State", "JavaScript" };

    public string[] GetSortedCats()
    {
      return SORTED;
    }

    /// <summary>
    /// Gives Rendering as the reason for the IDoNotOptimize marker.
    /// </summary>
    public OptimzationBanReason GetReason()
    {
      return OptimzationBanReason.Rendering;
    }

    public string[] GetDefaultCollapsed()
    {
      return new string[] { "Edit", "Control" };
    }

    /// <summary>
    /// Forwards input only when there is a view, EditFocused is set and ControlEnabled is true;
    /// every path returns false. The left button is always forwarded, but the middle and right
    /// buttons and the wheel need EditLocalMouse.
    /// </summary>
    public bool OnInputEvent(VRenderer renderer, VDevice device, Zalrafen.Kernel.Input.EventAtom atom)
    {
      if (webView == null || !EditFocused || !ControlEnabled)
      {
        return false;
      }

      InteractionFlags flags = (InteractionFlags)_Interaction.Value;

      #region Input simulation (see VideoWallUtilities)
      if (atom.DeviceType == DeviceTypes.Mouse &&
          flags.HasFlag(InteractionFlags.Mouse))
      {
        if (atom.ID == "Position")
        {
          var ea = (EventAtomPosition)atom;

          // ConvertPosition stays null until an ABS node is constructed, and position events are
          // ignored until then. The position is normalized to the screen viewport, converted, then
          // scaled by the active size: with 1280 x 720 and a converted (0.25, 0.5) the result is
          // (320, 360).
          if (ConvertPosition != null)
          {
            var vp = device.ScreenViewport;
            var x = ((float)ea.X - vp.X) / vp.Width;
            var y = ((float)ea.Y - vp.Y) / vp.Height;

            ConvertPosition(device, x, y, out float x_, out float y_);

            Int32 cx = (Int32)(x_ * activeSize.Width);
            Int32 cy = (Int32)(y_ * activeSize.Height);

            // Is the mouse inside the Web Browser texture?
            bool mouseLeave = x_ < 0.0f || x_ >= 1.0f ||
                              y_ < 0.0f || y_ >= 1.0f;

            // Positions outside [0, 1) on either axis are still sent, flagged as leaving. For
            // example x_ = 1.0 gives cx equal to the width and counts as outside.
            webView.InjectMouseMove(cx, cy, mouseLeave);
          }
        }
        else if (atom.ID == "Wheel")
        {
          if (EditLocalMouse)
          {
            Int32 v = ((EventAtomInt)atom).Value;
            webView.InjectCommand(Command.Wheel, v);
          }
        }
        else if (atom.ID == "ButtonDown")
        {
          MouseButtons b = (MouseButtons)((EventAtomInt)atom).Value;

          if ((b & MouseButtons.Left) != 0) webView.InjectCommand(Command.LmbDown);

          if (EditLocalMouse)
          {
            if ((b & MouseButtons.Middle) != 0) webView.InjectCommand(Command.MmbDown);
            if ((b & MouseButtons.Right) != 0)  webView.InjectCommand(Command.RmbDown);
          }
        }
        else if (atom.ID == "ButtonUp")
        {
          MouseButtons b = (MouseButtons)((EventAtomInt)atom).Value;

          if ((b & MouseButtons.Left) != 0) webView.InjectCommand(Command.LmbUp);

          if (EditLocalMouse)
          {
            if ((b & MouseButtons.Middle) != 0) webView.InjectCommand(Command.MmbUp);
            if ((b & MouseButtons.Right) != 0) webView.InjectCommand(Command.RmbUp);
          }
        }
      }
      else if (atom.DeviceType == DeviceTypes.Keyboard &&
               flags.HasFlag(InteractionFlags.Keyboard))
      {
        // KeyDown and KeyUp pass the low 16 bits of the value with different flag words; KeyPress
        // passes the value cast to a 16-bit character.
        if (atom.ID == "KeyDown")
        {
          var v = ((EventAtomInt)atom).Value;
          webView.InjectKey(v & 0xffff, 0x10);
        }
        else if (atom.ID == "KeyUp")
        {
          var v = ((EventAtomInt)atom).Value;
          webView.InjectKey(v & 0xffff, 0x10010);
        }
        else if (atom.ID == "KeyPress")
        {
          var v = ((EventAtomInt)atom).Value;
          webView.InjectKey((UInt16)v);
        }
      }
      #endregion

      return false;
    }

    /// <summary>
    /// Always returns true; EditInjectChar's catch logs any exception raised here.
    /// </summary>
    private bool InjectChar(int p, bool paramIsKeycode)
    {
      this.webView.InjectChar(p, paramIsKeycode);

      return true;
    }

    /// <summary>
    /// Every kind of JavaScript member can be added.
    /// </summary>
    CustomModelTypes ICustomModel.CanAdd { get { return CustomModelTypes.All; } }

    /// <summary>
    /// Reports only the kinds that exist now. Each dynamic property adds input or output by its
    /// direction, and one dynamic method or one dynamic event is enough to add that flag.
    /// </summary>
    CustomModelTypes ICustomModel.CanDelete
    {
      get
      {
        var res = CustomModelTypes.None;

        foreach (PropertyDescriptor p in Properties)
        {
          VDynamicPropertyDescriptor vdp = p as VDynamicPropertyDescriptor;
          if (vdp != null)
          {
            if (vdp.IsInput)
            {
              res |= CustomModelTypes.PropertyInput;
            }
            else
            {
              res |= CustomModelTypes.PropertyOutput;
            }
          }
        }

        foreach (VMethod m in Methods)
        {
          if (m is VDynamicMethod)
          {
            res |= CustomModelTypes.Method;
            break;
          }
        }

        foreach (var e in Events)
        {
          if (e is VDynamicEvent)
          {
            res |= CustomModelTypes.Event;
            break;
          }
        }

        return res;
      }
    }

    /// <summary>
    /// Wraps each existing dynamic member of the requested kinds in an ITEM that refers to it;
    /// GetItem and DeleteItem work on these wrappers.
    /// </summary>
    object[] ICustomModel.GetDeleteItems(CustomModelTypes forType)
    {
      System.Collections.ArrayList items = new System.Collections.ArrayList();

      if ((forType & CustomModelTypes.PropertyMask) != 0)
      {
        foreach (PropertyDescriptor p in Properties)
        {
          VDynamicPropertyDescriptor vdp = p as VDynamicPropertyDescriptor;
          if (vdp != null)
          {
            if ((forType & CustomModelTypes.PropertyInput) != 0 && vdp.IsInput)
            {
              items.Add(new ITEM(vdp.VProperty));
            }
            if ((forType & CustomModelTypes.PropertyOutput) != 0 && vdp.IsOutput)
            {
              items.Add(new ITEM(vdp.VProperty));
            }
          }
        }
      }
      if ((forType & CustomModelTypes.Method) != 0)
      {
        foreach (VMethod vm in Methods)
        {
          VDynamicMethod vdm = vm as VDynamicMethod;
          if (vdm != null)
          {
            items.Add(new ITEM(vdm));
          }
        }
      }
      if ((forType & CustomModelTypes.Event) != 0)
      {
        foreach (VEvent ve in Events)
        {
          VDynamicEvent vde = ve as VDynamicEvent;
          if (vde != null)
          {
            items.Add(new ITEM(vde));
          }
        }
      }

      return items.ToArray();
    }

    string ICustomModel3.GetAddLabel(out CustomModelTypes addTypes)
    {
      addTypes = CustomModelTypes.All;
      return Zalrafen.Kernel.MetaData.Nodes.InteractiveWebBrowser_CM_AddLabel;
    }

    [ System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1502") ]
    object ICustomModel3.GetItem(IMember m)
    {
      // Finds the wrapper whose member is the same object as m by scanning all delete items.
      // Returns null when m is null or is not a dynamic member.
      if (m != null)
      {
        foreach (ITEM itm in ((ICustomModel)this).GetDeleteItems(CustomModelTypes.All))
        {
          if (itm.Member == m)
          {
            return itm;
          }
        }
      }

      return null;
    }

    /// <summary>
    /// Templates offered for adding, where the last flag marks input (pushed to the page) or output
    /// (read back). The output templates also carry PropertyInput as their kind, which works
    /// because Add checks only PropertyMask and takes the direction from the flag.
    /// </summary>
    private static readonly InteractiveWebBrowser.ITEM[] propInputItems =
      { new ITEM(CustomModelTypes.PropertyInput, "float", typeof(float), true) { Icon = "AppIcons.CustomModelEditor.ValueFloat" },
        new ITEM(CustomModelTypes.PropertyInput, "int",   typeof(int),   true) { Icon = "AppIcons.CustomModelEditor.ValueInteger" },
        new ITEM(CustomModelTypes.PropertyInput, "bool",  typeof(bool),  true) { Icon = "AppIcons.CustomModelEditor.ValueBoolean" },
        new ITEM(CustomModelTypes.PropertyInput, "string",typeof(string),true) { Icon = "AppIcons.CustomModelEditor.ValueString" }
      };

    private static readonly InteractiveWebBrowser.ITEM[] propOutputItems =
      { new ITEM(CustomModelTypes.PropertyInput, "float", typeof(float), false) { Icon = "AppIcons.CustomModelEditor.ValueFloat" },
        new ITEM(CustomModelTypes.PropertyInput, "int",   typeof(int),   false) { Icon = "AppIcons.CustomModelEditor.ValueInteger" },
        new ITEM(CustomModelTypes.PropertyInput, "bool",  typeof(bool),  false) { Icon = "AppIcons.CustomModelEditor.ValueBoolean" },
        new ITEM(CustomModelTypes.PropertyInput, "string",typeof(string),false) { Icon = "AppIcons.CustomModelEditor.ValueString" },
      };

    /// <summary>
    /// Returns the templates for the requested kinds, or null when none match.
    /// </summary>
    object[] ICustomModel.GetAddItems(CustomModelTypes forType)
    {
      List<object> items = new List<object>();
      if ((forType & CustomModelTypes.PropertyInput) != 0)
      {
        items.AddRange(propInputItems);
      }
      if ((forType & CustomModelTypes.PropertyOutput) != 0)
      {
        items.AddRange(propOutputItems);
      }
      if ((forType & CustomModelTypes.Method) != 0)
      {
        items.Add(new ITEM(CustomModelTypes.Method, "FunctionCall", null, true) { Icon = "AppIcons.PropertyEditor.Method" });
      }
      if ((forType & CustomModelTypes.Event) != 0)
      {
        items.Add(new ITEM(CustomModelTypes.Event, "Callback", null, false) { Icon = "AppIcons.PropertyEditor.Event" });
      }

      if (items.Count > 0)
      {
        return items.ToArray();
      }

      return null;
    }

    bool ICustomModel.DeleteItem(object item)
    {
      ITEM itm = item as ITEM;
      if (itm != null)
      {
        return itm.Delete(this);
      }

      return false;
    }

    /// <summary>
    /// New members go into the JavaScript category by default.
    /// </summary>
    string ICustomModel.DefaultCategory
    {
      get
      {
        return "JavaScript";
      }
    }

    bool ICustomModel.AddItem(object item, string name, string cat, out IMember newInput, out IMember newOutput)
    {
      newInput = null;
      newOutput = null;

      ITEM itm = item as ITEM;

      if (itm != null)
      {
        return itm.Add(this, name, cat, out newInput, out newOutput);
      }

      return false;
    }

    /// <summary>
    /// Either a template (kind, title, type, direction) used to add a member, or a wrapper around
    /// an existing member in delObject used to rename, recategorise or delete it. The constructor
    /// that ran decides which fields are set.
    /// </summary>
    [System.ComponentModel.Localizable(false)]
    private class ITEM : ICustomModelItem, ICustomModelItemDetails
    {
      private readonly CustomModelTypes cmType;
      private readonly string title;
      private readonly Type addType;
      private readonly bool isInput;
      private readonly object delObject;

      #region ICustomModelItem Members
      public IMember Member
      {
        get { return this.delObject as IMember; }
      }

      public VProperty Property
      {
        get { return this.delObject as VProperty; }
      }

      public VDynamicMethod Method
      {
        get { return this.delObject as VDynamicMethod; }
      }

      public VDynamicEvent Event
      {
        get { return this.delObject as VDynamicEvent; }
      }

      public string TooltipText
      {
        get;
        set;
      }

      public string Icon
      {
        get;
        set;
      }
      #endregion

      #region ICustomModelItemDetails Members
      public bool CanChangeName
      {
        get { return true; }
      }

      /// <summary>
      /// Gets the name from whichever member type is wrapped; templates have no delObject and
      /// return null.
      /// </summary>
      public string Name
      {
        get
        {
          if (this.delObject is VProperty)
          {
            return ((VProperty)this.delObject).PropertyDescriptor.Name;
          }
          else if (this.delObject is VDynamicMethod)
          {
            return ((VDynamicMethod)this.delObject).Name;
          }
          else if (this.delObject is VDynamicEvent)
          {
            return ((VDynamicEvent)this.delObject).Name;
          }
          return null;
        }
        // Renames only when the new name differs, is not blank and is free: GetUniqueMemberName
        // returns the name unchanged only when no member owns it. Properties are renamed only when
        // they use a VDynamicPropertyDescriptor.
        set
        {
          if (value != this.Name && !String.IsNullOrWhiteSpace(value))
          {
            IMember member = this.delObject as IMember;
            IMember oldMember = member;

            if (member != null && CustomModelHelper.GetUniqueMemberName(oldMember.Owner, value) == value)
            {
              if (this.delObject is VProperty)
              {
                if (((VProperty)this.delObject).PropertyDescriptor is VDynamicPropertyDescriptor)
                {
                  ((VDynamicPropertyDescriptor)((VProperty)this.delObject).PropertyDescriptor).SetName(value);
                }
              }
              if (this.delObject is VDynamicMethod)
              {
                ((VDynamicMethod)this.delObject).Name = value;
              }
              if (this.delObject is VDynamicEvent)
              {
                ((VDynamicEvent)this.delObject).Name = value;
              }
            }
          }
        }
      }

      public string TypeName
      {
        get
        {
          if (this.delObject is VProperty)
          {
            return ((VProperty)this.delObject).PropertyDescriptor.PropertyType.Name;
          }

          return null;
        }
      }

      public bool CanChangeCategory
      {
        get
        {
          return true;
        }
      }

      public string Category
      {
        get
        {
          if (this.delObject is VProperty)
          {
            return ((VProperty)this.delObject).PropertyDescriptor.Category;
          }
          else if (this.delObject is VDynamicMethod)
          {
            return ((VDynamicMethod)this.delObject).Category;
          }
          else if (this.delObject is VDynamicEvent)
          {
            return ((VDynamicEvent)this.delObject).Category;
          }
          return null;
        }
        // A wrapped property must use a VDynamicPropertyDescriptor, or the cast throws.
        set
        {
          if (this.delObject is VProperty)
          {
            ((VDynamicPropertyDescriptor)((VProperty)this.delObject).PropertyDescriptor).SetCategory(value);
          }
          if (this.delObject is VDynamicMethod)
          {
            ((VDynamicMethod)this.delObject).Category = value;
          }
          if (this.delObject is VDynamicEvent)
          {
            ((VDynamicEvent)this.delObject).Category = value;
          }
        }
      }
      #endregion

      #region c'tors
      public ITEM(VProperty p)
      {
        this.title = p.PropertyDescriptor.Name;
        this.delObject = p;
      }

      public ITEM(VDynamicMethod vdm)
      {
        this.title = vdm.Name;
        this.delObject = vdm;
      }

      public ITEM(VDynamicEvent vde)
      {
        this.title = vde.Name;
        this.delObject = vde;
      }

      public ITEM(CustomModelTypes cmType, string title, Type type, bool isInput)
      {
        this.cmType = cmType;
        this.title = title;
        this.isInput = isInput;
        this.addType = type;
      }
      #endregion

      /// <summary>
      /// The title is also the base for unique names in Add.
      /// </summary>
      public override string ToString()
      {
        return this.title;
      }

      /// <summary>
      /// Without a name, a unique one is built from the template title, such as "float" for a float
      /// property. The name must pass Validation.ValidateName and must not match, case-sensitively,
      /// an existing member of the same kind; either failure throws ArgumentException with the
      /// name.
      /// </summary>
      public bool Add(InteractiveWebBrowser web, string name, string category, out IMember newInput, out IMember newOutput)
      {
        newInput = null;
        newOutput = null;

        // We use this one so that we can set it "Favored" afterwards independent of input/output
        IMember newItem = null;

        if (name == null)
        {
          name = CustomModelHelper.GetUniqueMemberName(web, this.ToString());
        }

        // Check if the name is invalid...
        try
        {
          Validation.ValidateName(name);
        }
        catch
        {
          throw new ArgumentException(global::SR.E21301, name);
        }

        try
        {
          if ((this.cmType & CustomModelTypes.PropertyMask) != 0)
          {
            foreach (PropertyDescriptor p in web.Properties)
            {
              if (p is VDynamicPropertyDescriptor && string.Compare(p.Name, name, false) == 0)
              {
                throw new ArgumentException(global::SR.E21302, name);
              }
            }

            // Inputs get group E so that changes are pushed in ValidateComponent2, and outputs get
            // group e. Each new property is favoured, added to Properties, group E is invalidated
            // and recreateJSObject is set.
            if (this.addType == typeof(float))
            {
              VSingle vs = new VSingle(this.isInput ? BGroup.E : BGroup.e, web, 0);
              newItem = vs;
              vs.Favored = true;
              web.Properties.Add(new VDynamicPropertyDescriptor(name, category, this.isInput, vs, typeof(float)));
              web.Invalidate(BGroup.E);
              web.recreateJSObject = true;
              return true;
            }
            else if (this.addType == typeof(int))
            {
              VProperty vp = new VInt32(this.isInput ? BGroup.E : BGroup.e, web, 0);
              newItem = vp;
              vp.Favored = true;
              web.Properties.Add(new VDynamicPropertyDescriptor(name, category, this.isInput, vp, typeof(int)));
              web.Invalidate(BGroup.E);
              web.recreateJSObject = true;
              return true;
            }
            else if (this.addType == typeof(bool))
            {
              VProperty vp = new VBoolean(this.isInput ? BGroup.E : BGroup.e, web, false);
              newItem = vp;
              vp.Favored = true;
              web.Properties.Add(new VDynamicPropertyDescriptor(name, category, this.isInput, vp, typeof(bool)));
              web.Invalidate(BGroup.E);
              web.recreateJSObject = true;
              return true;
            }
            else if (this.addType == typeof(string))
            {
              // A string property starts as null; the sync stages use "" in its place.
              VProperty vp = new VString(this.isInput ? BGroup.E : BGroup.e, web, null);
              newItem = vp;
              vp.Favored = true;
              web.Properties.Add(new VDynamicPropertyDescriptor(name, category, this.isInput, vp, typeof(string)));
              web.Invalidate(BGroup.E);
              web.recreateJSObject = true;
              return true;
            }
          }
          else if ((this.cmType & CustomModelTypes.Method) != 0)
          {
            foreach (VMethod m in web.Methods)
            {
              if (m is VDynamicMethod && string.Compare(m.Name, name, false) == 0)
              {
                throw new ArgumentException(global::SR.E21303, name);
              }
            }

            // Methods are always inputs and events always outputs, so they are returned straight
            // through newInput or newOutput.
            VDynamicMethod vdm = new VDynamicMethod(BGroup.E, web);
            newInput = vdm;
            vdm.Name = name;
            vdm.Category = category;
            vdm.Favored = true;
            web.recreateJSObject = true;
            return true;
          }
          else if ((this.cmType & CustomModelTypes.Event) != 0)
          {
            foreach (VEvent ve in web.Events)
            {
              if (ve is VDynamicEvent && string.Compare(ve.Name, name, false) == 0)
              {
                throw new ArgumentException(global::SR.E21304, name);
              }
            }

            VDynamicEvent vde = new VDynamicEvent(BGroup.e, web);
            newOutput = vde;
            vde.Name = name;
            vde.Category = category;
            vde.Favored = true;
            web.recreateJSObject = true;
            return true;
          }
        }
        finally
        {
          // Runs after the returns above, so a new property is reported through newInput or
          // newOutput according to the template's direction.
          if (newItem != null)
          {
            if (isInput)
            {
              newInput = newItem;
            }
            else
            {
              newOutput = newItem;
            }
          }
        }

        // Reached only for a property template whose type is none of the four, such as a null
        // type.
        return false;
      }

      /// <summary>
      /// Removes a property from Properties before disposing it and invalidates E; methods and
      /// events are only disposed. Each case sets recreateJSObject, so event registration runs
      /// again on the next validation with a view.
      /// </summary>
      public bool Delete(InteractiveWebBrowser web)
      {
        if (this.delObject is VProperty)
        {
          VComponent.SaveRemoveProperty(web.Properties, ((VProperty)this.delObject).PropertyDescriptor);
          ((VProperty)this.delObject).Dispose();
          web.Invalidate(BGroup.E);
          web.recreateJSObject = true;
          return true;
        }
        else if (this.delObject is VDynamicMethod)
        {
          ((VDynamicMethod)this.delObject).Dispose();
          web.recreateJSObject = true;
          return true;
        }
        else if (this.delObject is VDynamicEvent)
        {
          ((VDynamicEvent)this.delObject).Dispose();
          web.recreateJSObject = true;
          return true;
        }
        return false;
      }
    }
    #endregion
  }
}
