/*
 * Renders the web page at a URL into an image resource through an HTML2IMAGE snapper component.
 * The image, its pixel size, the navigation progress and the status messages are exposed as
 * bindable outputs. Changing URL, Width or Height (group A) or calling Reload makes
 * ValidateComponent2 replace the RG generator and ask the resource manager for a resource
 * described by a PS parameter set. RG starts the snap and returns an image resource holding the
 * previous image or none; its Finish handler later writes the snapped page into that same
 * resource. Snapper callbacks only set the invalidateA/invalidateB flags, which become
 * invalidations of output groups a and b when group Z is validated.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Design;
using Atalasoft.Imaging;
using Atalasoft.Imaging.AdvancedImaging;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using static Zalrafen.Kernel.Tools.PerfMon;
using BGroup = Zalrafen.Kernel.CModel.BGroup;
using VDevice = Zalrafen.Kernel.Gfx.VDevice;
using VRenderer = Zalrafen.Kernel.Gfx.VRenderer;
using Sys = Zalrafen.Kernel.Sys;

namespace Zalrafen.ImageProc
{
    /// <summary>
    /// Takes a Screenshot of a URL using an ActiveX snapper component
    /// </summary>
    [MetaData(typeof (Resources.Html2Image))]
    public class Html2Image : ImageProvider, IDynamicIcon, IUriLoader, IValueGenerator
    {
        /// <summary>
        /// Group A carries the settings and Reload; group Z is where the callback flags are turned
        /// into output invalidations.
        /// </summary>
        protected override BGroup InputGroups
        {
            get { return BGroup.A | BGroup.B | BGroup.Z; }
        }

        #region Public Properties

        /// <summary>
        /// Holds the VResImage returned by the resource manager; group a is reported changed when a
        /// new resource is requested or when the Finish handler writes pixels into it.
        /// </summary>
        private VResourceProperty _Image;

        /// <summary>
        /// Generated Resource
        /// </summary>
        [VBindable(VBindableSupport.Source), VCategory("Image")]
        public VResImage Image
        {
            get { return (VResImage) _Image.Value; }
        }


        /// <summary>
        /// Refreshed from the bitmap in _Image on each group-Z validation that sees invalidateB; 0
        /// when there is no valid image.
        /// </summary>
        private VInt32 _ImageWidth;

        /// <summary>
        /// Image Width
        /// </summary>
        [VBindable(VBindableSupport.Source), VCategory("ImageSize"), Sort(1)]
        public int ImageWidth
        {
            get { return _ImageWidth.Value; }
        }

        private VInt32 _ImageHeight;

        /// <summary>
        /// Image Height
        /// </summary>
        [VBindable(VBindableSupport.Source), VCategory("ImageSize"), Sort(2)]
        public int ImageHeight
        {
            get { return _ImageHeight.Value; }
        }

        #endregion

        #region Public Settings

        private VInt32 _Width;
        /// <summary>
        /// Width of the window
        /// </summary>
        [VBindable, VCategory("WindowSize"), global::System.ComponentModel.DefaultValue(800)]
        [MinMax(0), Sort(1)]
        public int Width
        {
            get { return _Width.Value; }
            set { _Width.SetValue(value); }
        }

        private VInt32 _Height;
        /// <summary>
        /// Height of the window
        /// </summary>
        [VBindable, VCategory("WindowSize"), global::System.ComponentModel.DefaultValue(600)]
        [MinMax(0), Sort(2)]
        public int Height
        {
            get { return _Height.Value; }
            set { _Height.SetValue(value); }
        }

        #endregion

        #region ReadOnly Properties

        /// <summary>
        /// Copied from rg.progress, which the Progress handler stores modulo 100 and the Finish
        /// handler sets to 100.
        /// </summary>
        protected VSingle _Progress;
        /// <summary>
        /// Progress of navigation
        /// </summary>
        [VCategory("Info"), VBindable(VBindableSupport.Source), Percentage]
        public float Progress
        {
            get { return _Progress.Value; }
        }

        protected VString _Message;
        /// <summary>
        /// Recent status message from HTML2IMAGE renderer
        /// </summary>
        [VCategory("Info"), VBindable(VBindableSupport.Source)]
        public string Message
        {
            get { return _Message.Value; }
        }

        #endregion

        #region URL Property

        private VUri _URL;
        /// <summary>
        /// URI to load into browser view
        /// </summary>
        [VBindable, VCategory("Source"),
         System.ComponentModel.DefaultValue((string) null),
         System.ComponentModel.Editor("Zalrafen.Designer.UriUITypeEditor, Zalrafen.Designer", typeof (System.Drawing.Design.UITypeEditor)),
         DataPool(DataPoolEx.Static | DataPoolEx.Static2 | DataPoolEx.Dynamic | DataPoolEx.Dynamic2)
        ]
        public global::System.Uri URL
        {
            get { return _URL.Value; }
            set { _URL.SetValue(value); }
        }

        #endregion

        #region Events + Methods

        /// <summary>
        /// Fired with EnqueueFire by the Finish handler after the snapped bitmap has been stored.
        /// </summary>
        private VStaticEvent _Finished;

        private VStaticMethod _Reload;

        #endregion

        /// <summary>
        /// Current generator; replaced on every group-A validation and disposed with the component,
        /// which detaches its snapper's event handlers.
        /// </summary>
        private RG rg;
        /// <summary>
        /// Set by snapper callbacks and cleared by ValidateComponent2 during group Z: invalidateA
        /// asks for group a, invalidateB for group b plus a refresh of message, progress and image
        /// size.
        /// </summary>
        private bool invalidateA;
        private bool invalidateB;
        /// <summary>
        /// Reload counter put into PS, so a reload gives a parameter set that differs from the
        /// previous one even when URL and size are unchanged.
        /// </summary>
        private int count;

        #region Construction

        public Html2Image(VSite site, string name)
            : base(site, name)
        {
            // Settings are in group A so any change triggers a new snap; outputs use groups a and
            // b, which ValidateComponent2 adds to the groups it returns.
            _URL = new VUri(BGroup.A, this);
            _URL.Value = UriEx.FromString("http://www.homepage.example");

            _Width = new VInt32(BGroup.A, this, 800);
            _Height = new VInt32(BGroup.A, this, 600);

            _Image = new VResourceProperty(BGroup.a, this, typeof (VResImage));

            _Progress = new VSingle(BGroup.b, this, 0);
            _Message = new VString(BGroup.b, this, "");
            _ImageWidth = new VInt32(BGroup.b, this, 0);
            _ImageHeight = new VInt32(BGroup.b, this, 0);
            _Finished = new VStaticEvent(BGroup.b, this, "Finished", "Info", "", "*");


            _Reload = new VStaticMethod(BGroup.A, this, "Reload", "Reload", true);

            _URL.Favored = true;
        }

        /// <summary>
        /// Disposing rg unsubscribes from and disposes its snapper before the base class is torn
        /// down.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (rg != null) rg.Dispose();
            rg = null;

            base.Dispose(disposing);
        }

        protected override void Serialize(ISerializer serializer, global::System.Runtime.Serialization.StreamingContext context)
        {
            base.Serialize(serializer, context);

            // Version 1 layout; the Write order must match the ReadObject order in Deserialize,
            // because the fields are read back by position.
            serializer.WriteVersion(1);

            serializer.Write(_URL);
            serializer.Write(_Width);
            serializer.Write(_Height);
            serializer.Write(_Image);
            serializer.Write(_Progress);
            serializer.Write(_Message);
            serializer.Write(_Finished);
            serializer.Write(_Reload);
            serializer.Write(_ImageWidth);
            serializer.Write(_ImageHeight);
        }

        protected override void Deserialize(IDeserializer deserializer, global::System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            deserializer.ReadVersion(1);

            _URL = (VUri) deserializer.ReadObject();
            _Width = (VInt32) deserializer.ReadObject();
            _Height = (VInt32) deserializer.ReadObject();
            _Image = (VResourceProperty) deserializer.ReadObject();
            _Progress = (VSingle) deserializer.ReadObject();
            _Message = (VString) deserializer.ReadObject();
            _Finished = (VStaticEvent) deserializer.ReadObject();
            _Reload = (VStaticMethod) deserializer.ReadObject();
            _ImageWidth = (VInt32) deserializer.ReadObject();
            _ImageHeight = (VInt32) deserializer.ReadObject();

            // Gives the restored component a generator; ValidateComponent2 replaces it at the next
            // group-A validation.
            rg = new RG(this);
        }

        #endregion

        private void Reload(object sender, global::System.EventArgs e)
        {
            // Changing count alone is enough to make the next PS differ; invalidating A schedules
            // that request.
            count++;
            Invalidate(BGroup.A);
        }

        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.A) != 0)
            {
                // The old generator is disposed first so its snapper's handlers are removed and it
                // can no longer write into the image or set flags.
                if (rg != null) rg.Dispose();
                rg = new RG(this);

                // GetHashCode() and count make the key specific to this component and reload; e.g.
                // after one Reload, URL x at 800x600 becomes (hash, 1, x, 800, 600) instead of
                // (hash, 0, x, 800, 600).
                _Image.Value = renderer.ResourceManager.GetResource(this, _Image.Value, rg,
                                                                    new PS(GetHashCode(), count, _URL.Value, _Width.Value, _Height.Value));
                // A new or reused resource was just assigned, so consumers of group a must
                // refresh.
                groups |= BGroup.a;
            }

            // Flags may have been raised by snapper callbacks since the last validation; each is
            // reset as soon as it is consumed.
            if ((groups & BGroup.Z) != 0)
            {
                if (invalidateA)
                {
                    groups |= BGroup.a;
                    invalidateA = false;
                }

                if (invalidateB)
                {
                    groups |= BGroup.b;
                    invalidateB = false;

                    // rg.message and rg.progress are written by the callbacks; they are copied
                    // into the bindable properties only here.
                    _Message.SetValue(rg.message);
                    _Progress.SetValue(rg.progress);

                    // Sizes are read from the bitmap held in the resource, not from the Width and
                    // Height settings.
                    VResImage hi = _Image.Value as VResImage;
                    if (hi != null && hi.IsValid)
                    {
                        _ImageWidth.Value = hi.Image.Width;
                        _ImageHeight.Value = hi.Image.Height;
                    }
                    else
                    {
                        _ImageWidth.Value = 0;
                        _ImageHeight.Value = 0;
                    }
                }
            }

            return groups;
        }

        #region Parameter Set

        /// <summary>
        /// Parameter set describing one snap request; ToString and GetResourcePSName give readable
        /// labels for it.
        /// </summary>
        private struct PS : IResourcePSName
        {
            public int HashCode;
            public int Count;
            public global::System.Uri Uri;
            public int Width;
            public int Height;

            public PS(int HashCode, int Count, global::System.Uri Uri, int Width, int Height)
            {
                this.HashCode = HashCode;
                this.Count = Count;
                this.Uri = Uri;

                // Negative sizes are clamped, e.g. Width -5 becomes 0, while 0 and positive values
                // pass through.
                this.Width = Width > 0 ? Width : 0;
                this.Height = Height > 0 ? Height : 0;
            }

            public override string ToString()
            {
                return string.Format("Html2Image (#{0}: {1} - {2}x{3})",
                                     HashCode, Uri,
                                     Width, Height);
            }

            #region IResourcePSName Members

            public string GetResourcePSName()
            {
                // A null Uri is labelled "<empty>" instead of throwing.
                return string.Format("HTML Image: {0}", Uri != null ? Uri.ToString() : "<empty>");
            }

            #endregion
        }

        #endregion

        #region RG Internal - Resource Generation Class

        /// <summary>
        /// Owns one HTML2IMAGE snapper for one generation cycle. It subscribes to the snapper's
        /// events on construction and disposes it after Finish or Timeout. It shares progress and
        /// message with the owning component through public fields.
        /// </summary>
        private class RG : IResourceGenerator, IDisposable
        {
            private Html2Image html2Image;

            public RG(Html2Image html2Image)
            {
                this.html2Image = html2Image;
                // In testing mode no snapper is created, so _HTML2IMAGE stays null and
                // GenerateResource yields a resource without an image.
                if (Sys.UserStartupOptions.Testing)
                {
                    VLog.Warning(html2Image, "HTML2IMAGE disabled in Testing mode because disposing it can cause a deadlock for some reasons.", VPopup.Never);
                    return;
                }

                // If creating the snapper throws, the error is logged and _HTML2IMAGE stays null,
                // which GenerateResource treats like a missing URL.
                try
                {
                    _HTML2IMAGE = new HTML2IMAGE();
                    _HTML2IMAGE.StatusMessage += _HTML2IMAGE_StatusMessage;
                    _HTML2IMAGE.Progress += _HTML2IMAGE_Progress;
                    _HTML2IMAGE.Finish += _HTML2IMAGE_Finish;
                    _HTML2IMAGE.Timeout += _HTML2IMAGE_Timeout;
                }
                catch (Exception ex)
                {
                    if (VLog.IsErrorLevel) VLog.Error(html2Image, "Could not create HTML2IMAGE snapper. ActiveX Component installed properly?", ex, VPopup.Never);
                }
            }


            #region IDisposable Members

            /// <summary>
            /// Takes the same lock as GenerateResource and the Finish handler. Errors while
            /// unsubscribing or disposing are swallowed and the field is cleared either way, so
            /// later calls do nothing.
            /// </summary>
            public void Dispose()
            {
                lock (this)
                {
                    if (_HTML2IMAGE != null)
                    {
                        try
                        {
                            _HTML2IMAGE.StatusMessage -= _HTML2IMAGE_StatusMessage;
                            _HTML2IMAGE.Progress -= _HTML2IMAGE_Progress;
                            _HTML2IMAGE.Finish -= _HTML2IMAGE_Finish;
                            _HTML2IMAGE.Timeout -= _HTML2IMAGE_Timeout;
                            _HTML2IMAGE.Dispose();
                        }
                        catch
                        {
                        }
                        _HTML2IMAGE = null;
                    }
                }
            }

            #endregion

            #region IResourceGenerator Members

            private HTML2IMAGE _HTML2IMAGE;

            private enum Status
            {
                NoImage,
                Ok,
            }

            /// <summary>
            /// Starts as NoImage; SetStatus raises invalidateA only when the status actually
            /// changes.
            /// </summary>
            private Status status = Status.NoImage;
            /// <summary>
            /// Resource last returned by GenerateResource; the Finish handler writes the snapped
            /// bitmap into it.
            /// </summary>
            private VResImage lastImage = null;
            private string lastName = null;

            /// <summary>
            /// Written by the snapper callbacks and read by ValidateComponent2 when invalidateB is
            /// set.
            /// </summary>
            public float progress;
            public string message;

            public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, global::System.ValueType parameterSet, VDevice device)
            {
                lock (this)
                {
                    PS ps = (PS) parameterSet;

                    // The returned resource keeps the bitmap this RG produced before, if any;
                    // since a fresh RG has no lastImage, the first request on it starts with no
                    // image.
                    AtalaImage image = lastImage != null ? lastImage.Image : null;

                    VResImage res;
                    var url = ps.Uri != null ? ps.Uri.ToString() : "";
                    lastName = url;

                    try
                    {
                        // Without a snapper or a URL the image is dropped and the status becomes
                        // NoImage, which flags group a only if it was Ok before.
                        if (_HTML2IMAGE == null || ps.Uri == null)
                        {
                            image = null;
                            SetStatus(Status.NoImage);
                        }
                        else
                        {
                            _HTML2IMAGE.SnapUrl(ps.Uri.ToString(), ps.Width, ps.Height);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failing snap is logged and a resource is still returned below, holding
                        // the image chosen above.
                        if (VLog.IsErrorLevel) VLog.Error(html2Image, "HTML snap failed", ex, VPopup.Never);
                    }

                    // A resource passed back by the manager is reused and its contents replaced;
                    // otherwise a new one is created, with the URL as its name in both cases.
                    if (reuse == null)
                    {
                        res = new VResImage(manager, image, url);
                    }
                    else
                    {
                        res = (VResImage) reuse;
                        res.SetImage(image, url);
                    }

                    // Remembered so the Finish handler knows which resource receives the snapped
                    // bitmap; the lock ensures a Finish on another thread waits until this
                    // assignment is done.
                    lastImage = res;

                    return res;
                }
            }


            /// <summary>
            /// Defines where the resource is created. VRAM means video ram, System RAM is the normal memory, and Audio RAM the audio memory.
            /// </summary>
            public MemoryPools ResourceMemoryPool
            {
                get { return MemoryPools.System; }
            }

            /// <summary>
            /// Gets the performance token used for measuring this generation.
            /// </summary>
            public Token PerformanceToken
            {
                get { return VResourceManager.VResTextureToken; }
            }

            #endregion

            /// <summary>
            /// Called both from GenerateResource and from the Finish handler, so a transition to Ok
            /// after a finished snap raises invalidateA.
            /// </summary>
            private void SetStatus(Status newStatus)
            {
                if (newStatus != status)
                {
                    status = newStatus;

                    html2Image.invalidateA = true;
                }
            }

            private void _HTML2IMAGE_StatusMessage(object sender, string message)
            {
                this.message = message ?? "";
                html2Image.invalidateB = true;
            }

            private void _HTML2IMAGE_Progress(object sender, int progress)
            {
                // Stored modulo 100, e.g. 37 stays 37 and 100 becomes 0; the Finish handler later
                // sets 100 explicitly.
                this.progress = progress%100;
                html2Image.invalidateB = true;
            }

            private void _HTML2IMAGE_Timeout(object sender, EventArgs e)
            {
                // After a timeout the snapper is disposed and no image is stored; the resource
                // keeps whatever image it already had.
                VLog.Error(html2Image, "Timeout! " + lastName, VPopup.Never);
                Dispose();
            }

            private void _HTML2IMAGE_Finish(object sender, EventArgs e)
            {
                lock (this)
                {
                    VLog.Info(html2Image, "Finished: " + lastName, VPopup.Never);
                    // If no resource has been returned yet there is nothing to write into, and the
                    // snap result is dropped.
                    if (lastImage != null)
                    {
                        try
                        {
                            AtalaImage png = AtalaImage.FromByteArray(_HTML2IMAGE.GetImageBytes(".png"));

                            // Images not in 32-bit BGRA are converted; the converted copy goes
                            // into the resource and the decoded original is disposed, while a BGRA
                            // image is stored as is.
                            if (png.PixelFormat != PixelFormat.Pixel32bppBgra)
                            {
                                AtalaImage tmp;
                                tmp = png.GetChangedPixelFormat(PixelFormat.Pixel32bppBgra);
                                lastImage.SetImage(tmp, lastImage.Name);
                                png.Dispose();
                            }
                            else
                                lastImage.SetImage(png, lastImage.Name);

                            // Raises group a directly because SetStatus only flags on a status
                            // change, and a second snap that also ends Ok must still refresh.
                            html2Image.invalidateA = true;
                            SetStatus(Status.Ok);

                            message = "";
                            progress = 100;
                            html2Image.invalidateB = true;

                            html2Image._Finished.EnqueueFire(EventArgs.Empty);
                        }
                        catch (Exception ex)
                        {
                            string Message = "Failed to create image from HTML snapshot: " + ex.Message;
                            VLog.Error(html2Image, Message, VPopup.Never);
                        }
                    }
                }

                // Disposal happens outside the lock and also after a failed conversion, so each RG
                // serves one snap; further snaps need a new RG from ValidateComponent2.
                Dispose();
            }
        }

        #endregion

        /// <summary>Get the image for this component. This should return null if the component does not do any rendering.</summary>
        public System.Drawing.Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
        {
            // Prefers an icon made from the current snapshot and falls back to the class icon when
            // there is no image or no icon.
            VResImage hi = _Image.Value as VResImage;
            if (hi != null)
            {
                System.Drawing.Image img = hi.GetIcon(renderer);
                if (img != null) return img;
            }
            return classIconProvider.GetClassIcon(GetType());
        }

        Uri[] IUriLoader.GetURIs(UriManager uriManager, object context)
        {
            // Returns null when there is no URL property or it would not be serialized, otherwise
            // the single URL.
            if (_URL == null || !_URL.ShouldSerializeUri()) return null;
            return new[] {this._URL.Value};
        }

        public bool SetNewUri(Uri newUri, Uri oldUri, bool test)
        {
            return false;
        }

        public override string GetToolTip()
        {
            // Shows the absolute URI when a URL is set, otherwise the base tooltip.
            if (_URL.Value != null)
                return _URL.Value.AbsoluteUri;
            return base.GetToolTip();
        }
    }
}
