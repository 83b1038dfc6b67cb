/*
 * Renders a web page at a URL into an image resource for the node graph, and reports the page's
 * progress, status message and pixel size. The constructor builds the node's values and a private
 * generator, RG. When the Time group is dirty, ValidateComponent2 asks the renderer's resource
 * manager for a resource keyed by a PS parameter set. RG.GenerateResource then starts a snapshot
 * and hands back a resource that still holds the previous image. RG's callbacks store the message
 * and progress and set the node's invalidateA/invalidateB flags, which the next GC validation
 * turns into output updates. The Finish callback writes the new bitmap into the last resource and
 * fires Finished.
 */
using System;
using Atalasoft.Imaging;
using System.Runtime.Serialization;
using System.ComponentModel;
using System.Drawing;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using System.Drawing.Design;

namespace Zalrafen.ImageProc
{
	[ClassIconAttribute("Icons.HTML2Image.png", "Zalrafen.Nodes.Design")]
	[Category("Texture")]
	[VToolBoxItemAttribute("HTML to Image ", "HTML", "Icons.HTML2Image.png", "Zalrafen.Nodes.Design", ParentItem = typeof(SetTexture),
		BaseItem = typeof(ImageProvider))]
	public class Html2Image : ImageProvider, IDynamicIcon, IUriLoader, IValueGenerator
	{
		#region Constructors

		public Html2Image(VSite site, string name)
			: base(site, name)
		{
            // The inputs live in BGroup.Time, the group ValidateComponent2 tests before requesting
            // a new image. The status outputs use BGroup.GCRenderer, which it adds after copying
            // generator state.
            _URL = new VUri(BGroup.Time, this);
            _URL.Value = ZalrafenUri.FromString("http://www.sample-page.example");
            _Width = new VInt32(BGroup.Time, this, 800);
            _Height = new VInt32(BGroup.Time, this, 600);
            _Image = new VResourceProperty(BGroup.Renderer, this, typeof(VResImage));
            _Progress = new VSingle(BGroup.GCRenderer, this, 0);
            _Message = new VString(BGroup.GCRenderer, this, "");
            _ImageWidth = new VInt32(BGroup.GCRenderer, this, 0);
            _ImageHeight = new VInt32(BGroup.GCRenderer, this, 0);
            _Finished = new VStaticEvent(BGroup.GCRenderer, this, "Finished", "Info", "");
            _Reload = new VStaticMethod(BGroup.Time, this, "Reload", "Reload", true);
            _URL.Favored = true;
            // RG is not part of the serialized state, so it is built here and again at the end of
            // Deserialize.
            rg = new RG(this);
		}

		#endregion

		#region Serialization

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			// The writes must stay in the same order as the reads in Deserialize, with ImageWidth
			// and ImageHeight last.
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

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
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
			// The generator holds the live snapshot object and its callbacks, so it is recreated
			// rather than read from the stream.
			rg = new RG(this);
		}

		#endregion

		#region Properties

		void Reload(object sender, EventArgs e)
		{
			// count is part of the PS parameter set, so raising it changes the request key even
			// when the URL and size are unchanged.
			count++;
			Invalidate(BGroup.Time);
		}


		[VBindable(VBindableSupport.Get)]
		[Category("Image")]
		public VResImage Image
		{
			get { return (VResImage) _Image.Value; }
		}


		[Sort(1), Category("ImageSize"), VBindable(VBindableSupport.Get)]
		public int ImageWidth
		{
			get { return _ImageWidth.Value; }
		}

		[Sort(2)]
		[Category("ImageSize")]
		[VBindable(VBindableSupport.Get)]
		public int ImageHeight
		{
			get { return _ImageHeight.Value; }
		}


		[VBindable]
		[DefaultValue(800), MinMax(0), Sort(1), Category("WindowSize")]
		public int Width
		{
			get { return _Width.Value; }
			set { _Width.SetValue(value); }
		}

		[VBindable]
		[Sort(2), Category("WindowSize")]
		[DefaultValue(600), MinMax(0)]
		public int Height
		{
			get { return _Height.Value; }
			set { _Height.SetValue(value); }
		}

		[Percentage]
		[Category("Info")]
		[VBindable(VBindableSupport.Get)]
		public float Progress
		{
			get { return _Progress.Value; }
		}

		[Category("Info")]
		[VBindable(VBindableSupport.Get)]
		public string Message
		{
			get { return _Message.Value; }
		}

		[VBindable]
		[DefaultValue(null)]
		[Category("Source")]
        [DataPool(DataPool.FileSystem)]
		[Editor("Zalrafen.Designer.UriUITypeEditor, Zalrafen.Designer", typeof (UITypeEditor))]
        public new ZalrafenUri URL
		{
			get { return _URL.Value; }
			set { _URL.SetValue(value); }
		}

		/// <summary>
		/// GC is listed here because the GC branch of ValidateComponent2 handles the flags that
		/// RG's callbacks set.
		/// </summary>
		protected override BGroup InputGroups
		{
			get { return BGroup.Time | BGroup.Input | BGroup.GC; }
		}
		#endregion

		#region Methods

        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.Time) != 0)
            {
                // The current image, rg and a PS built from hash code, count, URL and size go to
                // the resource manager, and the returned resource replaces the stored one.
                _Image.Value = renderer.ResourceManager.GetResource(this, _Image.Value, rg, new PS(GetHashCode(), count, _URL.Value, _Width.Value, _Height.Value));
                groups |= BGroup.Renderer;
            }

            if ((groups & BGroup.GC) != 0)
            {
                // invalidateA is set by RG when its status changes or a snapshot finishes, and it
                // only re-dirties the Renderer group.
                if (invalidateA)
                {
                    groups |= BGroup.Renderer;
                    invalidateA = false;
                }

                if (invalidateB)
                {
                    groups |= BGroup.GCRenderer;
                    invalidateB = false;
                    // Message and progress are copied from RG. The size outputs come from the
                    // stored image and drop to 0x0 while there is no valid image.
                    _Message.SetValue(rg.message);
                    _Progress.SetValue(rg.progress);

                    VResImage img = _Image.Value as VResImage;
                    if (img != null && img.IsValid)
                    {
                        _ImageWidth.Value = img.Image.Width;
                        _ImageHeight.Value = img.Image.Height;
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

        public Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
        {
            // The generated image's icon is preferred, and the class icon is the fallback.
            VResImage result = _Image.Value as VResImage;
            if (result != null)
            {
                Image res = result.GetIcon(renderer);
                if (res != null) return res;
            }
            return classIconProvider.GetClassIcon(this.GetType());
        }

        ZalrafenUri[] IUriLoader.GetURIs(UriManager uriManager)
        {
            // Returns null, not an empty array, when no URL is to be stored; otherwise it returns
            // one entry.
            if (_URL == null || !_URL.ShouldSerializeUri()) return null;
            return new ZalrafenUri[] { _URL.Value };
        }
		#endregion

		#region properties

		private VResourceProperty _Image;

		private VInt32 _ImageWidth;
		private VInt32 _ImageHeight;

		private VInt32 _Width;
		private VInt32 _Height;
		protected VSingle _Progress;
		protected VString _Message;
        private VUri _URL;

		private VStaticEvent _Finished;
		private VStaticMethod _Reload;

		#endregion

		#region Resource Generator

		/// <summary>
		/// Identifies one snapshot request. Negative sizes are clamped, so a Width of -5 is stored
		/// as 0.
		/// </summary>
		private struct PS
		{
			public int HashCode;
			public int Count;
			public ZalrafenUri Uri;
            public int Width;
            public int Height;

            public PS(int HashCode, int Count, ZalrafenUri Uri, int Width, int Height)
			{
				this.HashCode = HashCode;
				this.Count = Count;
				this.Uri = Uri;

				this.Width = Width > 0 ? Width : 0;
				this.Height = Height > 0 ? Height : 0;
			}

			public override string ToString()
			{
				return string.Format("Html2Image (#{0}: {1} - {2}x{3})", HashCode, Uri, Width, Height);
			}
		}

		private RG rg;
		private bool invalidateA = false, invalidateB = false;
		private int count = 0;

		/// <summary>
		/// Owns the snapshot object and shares state with the outer node: callbacks write message
		/// and progress and set its flags. GenerateResource, Finish and Dispose serialize on a lock
		/// over this instance.
		/// </summary>
		private class RG : IResourceGenerator, IDisposable
		{
			#region Local Variables

			private Html2Image html2Image;


			HTML2IMAGE _HTML2IMAGE = null;

			/// <summary>
			/// The resource returned by the latest GenerateResource. Finish writes the completed
			/// bitmap into it.
			/// </summary>
			private VResImage lastImage;
			public float progress = 0;
			public string message;

		    #endregion

		    #region Status

		    private Status status = Status.NoImage;
		    private enum Status
		    {
		        NoImage = 0,
		        Ok = 1
		    }

            /// <summary>
            /// Only a real change of status re-dirties the node's Renderer group.
            /// </summary>
            private void SetStatus(Status newStatus)
		    {
		        if (newStatus != status)
		        {
		            status = newStatus;
		            html2Image.invalidateA = true;
		        }
            }

            #endregion

            #region Constructor/Destructor

            public RG(Html2Image html2Image)
		    {
		        this.html2Image = html2Image;

		        // If creation throws, the error is logged and _HTML2IMAGE stays null. Every later
		        // GenerateResource then yields an empty image with status NoImage.
		        try
		        {
		            _HTML2IMAGE = new HTML2IMAGE();
		            _HTML2IMAGE.StatusMessage += this._HTML2IMAGE_StatusMessage;
		            _HTML2IMAGE.Progress += this._HTML2IMAGE_Progress;
		            _HTML2IMAGE.Finish += this._HTML2IMAGE_Finish;
		        }
		        catch (Exception e)
		        {
		            if (VLog.ERROR) VLog.Error("Html2Image", "Could not create HTML2IMAGE snapper. ActiveX Component installed properly?", e);
                }
            }

		    public void Dispose()
		    {
				// Locking keeps Dispose from overlapping GenerateResource or Finish. Errors while
				// disposing are swallowed, and clearing the field sends later requests down the
				// null path.
				lock (this)
				{
					if (_HTML2IMAGE != null)
					{
						try
						{
                            _HTML2IMAGE.Dispose();
                        }
						catch {}

                        _HTML2IMAGE = null;
                    }
				}
			}
            #endregion

            #region Resource Generation

            public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device)
			{
				lock (this)
				{
                    var par = (PS) parameterSet;
                    // Starting from the previous image keeps the last snapshot visible while the
                    // new one loads. The new bitmap arrives only through the Finish callback.
                    AtalaImage image = lastImage != null ? lastImage.Image : null;
                    VResImage result = null;

                    var name = par.Uri != null ? par.Uri.ToString() : "";

                    try
                    {
						// With no snapper or no URL, the image is cleared and the status becomes
						// NoImage. If SnapUrl throws, the error is logged and a resource is still
						// returned with the previous image.
						if (_HTML2IMAGE == null || par.Uri == null)
						{
							image = null;
							SetStatus(Status.NoImage);
						}
						else _HTML2IMAGE.SnapUrl(par.Uri.ToString(), par.Width, par.Height);
					}
                    catch (Exception e)
                    {
                        if (VLog.ERROR) VLog.Error("Html2Image", "HTML snap failed", e);
                    }

                    // A resource passed in as reuse is updated in place; otherwise a new one is
                    // made for the manager.
                    if (reuse == null)
                    {
                        result = new VResImage(manager, image, name);
                    }
                    else
                    {
                        result = (VResImage)reuse;
                        result.SetImage(image, name);
                    }

					// Remembered so that Finish knows which resource to fill.
					lastImage = result;

                    return result;
				}
			}
			#endregion

			private void _HTML2IMAGE_StatusMessage(object sender, string message)
			{
			    // A null message is stored as an empty string.
			    this.message = message ?? "";
                this.html2Image.invalidateB = true;
			}

			private void _HTML2IMAGE_Progress(object sender, int progress)
			{
			    // The reported value is stored modulo 100, so 45 stays 45 and 100 becomes 0.
			    // Finish later sets 100 itself.
			    this.progress = progress % 100;
                this.html2Image.invalidateB = true;
			}

			private void _HTML2IMAGE_Finish(object sender, EventArgs e)
			{
				lock (this)
				{
					// A finish that arrives before any resource has been generated is ignored.
					if (lastImage == null) return;

					try
					{
                        var hBitmap = _HTML2IMAGE.GetHBitmap();
						var img = AtalaImage.FromHBitmap(hBitmap);

                        // The bitmap is copied into 24-bit BGR form, the copy goes into lastImage
                        // under its existing name, and the first image is disposed.
                        AtalaImage clone = img.GetChangedPixelFormat(PixelFormat.Pixel24bppBgr);
                        lastImage.SetImage(clone, lastImage.Name);
                        img.Dispose();

                        html2Image.invalidateA = true;

						// On success the status becomes Ok, the message is cleared, progress reads
						// 100, and the Finished event is queued. Any exception in this block is
						// silently dropped.
						SetStatus(Status.Ok);

                        this.message = "";
					    this.progress = 100;
                        this.html2Image.invalidateB = true;

                        html2Image._Finished.EnqueueFire(EventArgs.Empty);
					}
					catch { }
				}
			}
		}

		#endregion
	}
}
