/*
 * Loads an image named by a URI into a GPU texture node and reports the image's original size,
 * colors sampled at user-placed points, and Loaded or Failed events. ValidateComponent2 packs the
 * load settings into a PS parameter set and asks the renderer's resource manager for a VResTexture
 * from RG, or from RG_C4D when the component carries a Cinema4dManager tag. RG decodes either on
 * the calling thread through JOB.CreateTexture, or in a queued JOB on a worker thread, with a
 * semaphore capping how many run at once. Results come back through ITextureAsyncStatus.SetStatus
 * into the Status field, which the next validation of group Z turns into outputs and events.
 * Color-picker properties are added and removed in point/color pairs by custom verbs, saved as
 * serialization tags and rebuilt after loading.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Design;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using System.Security;
using System.Security.Permissions;
using Atalasoft.Imaging.Codec;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Layers;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Tools;
using static Zalrafen.Kernel.Tools.PerfMon;
using Zalrafen.Video;
using static Zalrafen.Video.ClipEngine;
using MD = Zalrafen.Kernel.MetaData.Nodes;

namespace Zalrafen.ImageProc{
	/// <summary>
	/// Texture node that turns an image file into the texture held in _Texture; it implements
	/// ITextureAsyncStatus so both resource generators below can hand their result or exception
	/// back through SetStatus.
	/// </summary>
	[CustomVerbs("Zalrafen.Designer.Wizards.TexLoaderCV, Zalrafen.Designer", typeof(ICustomVerbs))]
	[MetaData]
	public class AdvImageToTexture : TextureBase, IValueGenerator, IDynamicIcon, IUriLoader, IManagedCategories, ICustomVerbs, Zalrafen.Kernel.Nodes.Material.IExposeToSolidLayer, ITextureAsyncStatus
   {
		/// <summary>
		/// File name of the image to load
		/// </summary>
		private VUri _File;
		/// <summary>
		/// Whether to reload the texture when the file changes
		/// </summary>
		private VBoolean _AutoUpdate;
		/// <summary>
		/// Whether to load the image asynchronously in the background
		/// </summary>
		private VBoolean _ASync;
		/// <summary>
		/// Whether to generate a mipmapped texture
		/// </summary>
		private VBoolean _GenMipMaps;
		/// <summary>
		/// Override which type of Image should be assumed
		/// </summary>
		private VInt32 _Hint;
		/// <summary>
		/// Resize option for the texture width
		/// </summary>
		private VInt32 _ResizeWidth;
		/// <summary>
		/// Resize option for the texture height
		/// </summary>
        private VInt32 _ResizeHeight;
        /// <summary>
        /// The width of the image
        /// </summary>
        private VInt32 _ImageSizeWidth;
        /// <summary>
        /// The height of the image
        /// </summary>
        private VInt32 _ImageSizeHeight;
		/// <summary>
		/// Event raised when the texture is loaded
		/// </summary>
		private VStaticEvent _Loaded;
		/// <summary>
		/// Event raised when the texture failed to load
		/// </summary>
		private VStaticEvent _Failed;

		/// <summary>
		/// Serialization tags read by Deserialize and held only until OnDeserialization turns them
		/// back into dynamic properties; the list is null when nothing is pending.
		/// </summary>
		private List<VDynamicPropertyDescriptor.SerialisationTag> tags;

		/// <summary>
		/// Validation status set by the resource generator
		/// </summary>
		private object Status;

		/// <summary>
		/// Input groups A B Z
		/// </summary>
		protected override BGroup InputGroups {
			// Group A holds the load settings created in the constructor, and group B holds the
			// color-picker points added by the Add verb. ValidateComponent2 checks Z for a pending
			// asynchronous Status.
			get { return BGroup.A | BGroup.B | BGroup.Z; }
		}

		#region Metadata
		/// <summary>
		/// Category order used for the property grid; GetSortedCats hands out this same shared
		/// array rather than a copy.
		/// </summary>
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1805:DoNotInitializeUnnecessarily"), System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1805:DoNotInitializeUnnecessarily"), Localizable(false)]
		private static String[] SORTED = new String[] {
			"Texture",
			"Resize"
		};
		/// <summary>
		/// Category sorting is always enabled for this component.
		/// </summary>
		public bool CanSort {
			get { 
				return true; 
			}
		}
		public string[] GetSortedCats() {
			return SORTED;
		}
		/// <summary>
		/// No default collapse list is supplied, so the method returns null rather than an empty
		/// array.
		/// </summary>
		public string[] GetDefaultCollapsed() {
			return null;
		}

		[VBindable]
		[VCategory("Texture")]
		[DefaultValue(null)]
		[Editor("Zalrafen.Designer.UriUITypeEditor, Zalrafen.Designer", typeof(UITypeEditor))]
		[Zalrafen.Kernel.IO.DataPool(DataPoolEx.DataPools, Zalrafen.Kernel.IO.DataPoolFlags.PreferReferenced)]
		[Sort(1, 0)]
		public Uri File {
			get { return _File.Value; }
			// Writes go through the VUri value so that binding and invalidation of group A follow
			// from setting the file.
			set { _File.SetValue(value); }
		}

		[VBindable]
		[VCategory("Texture")]
		[DefaultValue(false)]
		[Sort(2, 0)]
		public bool AutoUpdate {
			get { return _AutoUpdate.Value; }
			set { _AutoUpdate.SetValue(value); }
		}

		[VBindable]
		[VCategory("Texture")]
		[DefaultValue(false)]
		[Sort(3, 0)]
		public bool ASync {
			get { return _ASync.Value; }
			set { _ASync.SetValue(value); }
		}
		[VBindable]
		[VCategory("Texture")]
		[DefaultValue(true)]
		[Sort(4, 0)]
		public bool GenMipMaps {
			get { return _GenMipMaps.Value; }
			set { _GenMipMaps.SetValue(value); }
		}
		[VBindable]
		[VCategory("Texture")]
		[DefaultValue(GammaAndPremul.UseOwnFlags | GammaAndPremul.ForceLinear | GammaAndPremul.Premultiplied)]
		[Sort(4, 0)]
		public GammaAndPremul Hint {
			// The hint is stored as a plain VInt32, so it is cast to and from GammaAndPremul on
			// every access.
			get { return (GammaAndPremul)_Hint.Value; }
			set { _Hint.SetValue((int)value); }
		}

		/// <summary>
		/// Auto, Lower and Higher pick a scaling rule in JOB.CreateTexture; any other enum value is
		/// cast to int there and used directly as the target width in pixels.
		/// </summary>
		[VBindable]
		[VCategory("Resize")]
		[DefaultValue(VAdvImageResize.Auto)]
		[Sort(1, 0)]
		public VAdvImageResize ResizeWidth {
			get { return (VAdvImageResize)_ResizeWidth.Value; }
			set { _ResizeWidth.SetValue((int)value); }
		}

		[VBindable]
		[VCategory("Resize")]
		[DefaultValue(VAdvImageResize.Auto)]
		[Sort(2, 0)]
		public VAdvImageResize ResizeHeight {
			// Same rule as ResizeWidth, applied to the height.
			get { return (VAdvImageResize)_ResizeHeight.Value; }
			set { _ResizeHeight.SetValue((int)value); }
		}

        /// <summary>
        /// Output-only value: ValidateComponent2 fills it from the loaded texture's OriginalWidth
        /// and sets it to 0 when loading failed with an exception.
        /// </summary>
        [VBindable(VBindableSupport.Source)]
        [VCategory("ImageSize")]
        [Sort(1, 0)]
        public int ImageSizeWidth {
            get { return _ImageSizeWidth.Value; }
        }

        /// <summary>
        /// Gives other kernel code the underlying VInt32, for example to bind to it, since the
        /// public property has no setter.
        /// </summary>
        internal VInt32 ImageSizeWidthProperty {
            get { return _ImageSizeWidth; }
        }

        [VBindable(VBindableSupport.Source)]
        [VCategory("ImageSize")]
        [Sort(2, 0)]
        public int ImageSizeHeight {
            get { return _ImageSizeHeight.Value; }
        }

        internal VInt32 ImageSizeHeightProperty {
            get { return _ImageSizeHeight; }
        }
        #endregion
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="site">component site</param>
        /// <param name="name">component name</param>
        public AdvImageToTexture(VSite site, String name)
			: base(site, null) {
			// A new node shows the internal checker image until a file is chosen; the
			// constructor's name argument is not stored.
			_File = new VUri(BGroup.A, this);
			_File.Value = UriEx.FromAbsoluteUri(@"internal://Images/checker.png"); _File.Favored = true;
			_AutoUpdate = new VBoolean(BGroup.A, this, false);
			_ASync = new VBoolean(BGroup.A, this, false);
			_GenMipMaps = new VBoolean(BGroup.A, this, true);
			_ResizeWidth = new VInt32(BGroup.A, this, (int)VAdvImageResize.Auto);
			_ResizeHeight = new VInt32(BGroup.A, this, (int)VAdvImageResize.Auto);
            // The size outputs live in group z and start at 0 until the first successful load.
            _ImageSizeWidth = new VInt32(BGroup.z, this, 0);
            _ImageSizeHeight = new VInt32(BGroup.z, this, 0);

            // Both events share the "Status" category and sit in the output group z like the size
            // values.
            _Loaded = new VStaticEvent(BGroup.z, this, "Loaded", "Status");
			_Failed = new VStaticEvent(BGroup.z, this, "Failed", "Status");
			// This default matches the DefaultValue attribute on Hint; old files without a hint
			// get a different default in Deserialize.
			_Hint = new VInt32(BGroup.A, this, (int)GammaAndPremul.UseOwnFlags | (int)GammaAndPremul.ForceLinear | (int)GammaAndPremul.Premultiplied);
        }


		/// <summary>
		/// Serializes the object
		/// </summary>
		/// <param name="serializer">serializer instance</param>
		/// <param name="context">ctxt</param>
		protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, StreamingContext context) {
			// Before saving, a component linked through a Cinema4dManager tag takes the manager's
			// current texture file as _File, so the stored URI names the texture actually
			// received.
			Cinema4dManager c4dMgr = MachineManager.IsInitialized ? MachineManager.Local.Cinema4dManager : null;
			if (c4dMgr != null) {
				Guid tag = Cinema4dManager.GetCinema4dTag(this);
				if (tag != Guid.Empty) {
					_File.SetValue(c4dMgr.GetTextureFile(tag, Cinema4dManager.GetTextureUsage(this), true));
				}
			}
			base.Serialize(serializer, context);
			// Version 4 layout; the write order below must match the read order in Deserialize
			// field for field.
			serializer.WriteVersion(4);
			serializer.Write(_File);
			serializer.Write(_AutoUpdate);
			serializer.Write(_ASync);
			serializer.Write(_GenMipMaps);
			serializer.Write(_ResizeWidth);
			serializer.Write(_ResizeHeight);
			serializer.Write(_ImageSizeWidth);
			serializer.Write(_ImageSizeHeight);
			serializer.Write(_Loaded);
			serializer.Write(_Failed);
			serializer.Write(_Hint);

			// Each dynamic property (the color-picker points and picked colors) is saved as a
			// SerialisationTag, and the null written after the loop marks the end of this list.
			foreach (var p in Properties) {
				var x = p as VDynamicPropertyDescriptor;
				if (x != null) {
					serializer.Write(new VDynamicPropertyDescriptor.SerialisationTag(x));
				}
			}
			serializer.WriteNull();
		}

		/// <summary>
		/// Deserializes the object
		/// </summary>
		/// <param name="deserializer">deserializer instance</param>
		/// <param name="context">ctxt</param>
		protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, StreamingContext context) {
			base.Deserialize(deserializer, context);
			// Versions up to 4 are accepted; the number is also handed to OnDeserialization as
			// late data.
			int version = deserializer.ReadVersion(4);
			_File = (VUri)deserializer.ReadObject();
			_AutoUpdate = (VBoolean)deserializer.ReadObject();
			_ASync = (VBoolean)deserializer.ReadObject();
			_GenMipMaps = (VBoolean)deserializer.ReadObject();
			_ResizeWidth = (VInt32)deserializer.ReadObject();
			_ResizeHeight = (VInt32)deserializer.ReadObject();
			_ImageSizeWidth = (VInt32)deserializer.ReadObject();
			_ImageSizeHeight = (VInt32)deserializer.ReadObject();
			_Loaded = (VStaticEvent)deserializer.ReadObject();
			_Failed = (VStaticEvent)deserializer.ReadObject();
			// Files older than version 3 store no hint, so one is built with ForceLinear and
			// Premultiplied but without UseOwnFlags.
			if (version >= 3)
				_Hint = (VInt32)deserializer.ReadObject();
			else
				this._Hint = new VInt32(BGroup.A, this, (int)(GammaAndPremul.ForceLinear | GammaAndPremul.Premultiplied));

            // handle save version 3
			deserializer.AddLateData(this, "version", version);

			// Reads tags until the null marker written by Serialize; the list is created only when
			// at least one tag exists, so tags stays null for nodes without color pickers.
			while (true) {
				var x = (VDynamicPropertyDescriptor.SerialisationTag)deserializer.ReadObject();
				if (x == null)
					break;
				if (tags == null)
					tags = new List<VDynamicPropertyDescriptor.SerialisationTag>();
				tags.Add(x);
			}
		}

        /// <summary>
        /// Runs after the whole object graph is read, so the hint can be converted and dynamic
        /// properties created with the component fully restored.
        /// </summary>
        protected override void OnDeserialization(object sender) {
            base.OnDeserialization(sender);
            // v3 stays 0 when no late data was stored, which leaves the hint unchanged.
            var v3 = 0;
            (sender as Zalrafen.Kernel.IO.IDeserializer).TryGetLateData(this, "version", ref v3);
            // convert closer to meaning
            if (v3 == 3)
                Hint = GammaAndPremulHelper.GetHint(Hint) | GammaAndPremul.UseOwnFlags;

            // Color-typed tags are the PickedColor outputs and get alpha editing; every other tag
            // is a ColorPicker point and gets the picker editor, just as the Add verb sets them
            // up.
            if (tags != null) {
                foreach (var t in tags) {
                    var p = t.Create();
                    if (p.PropertyType == typeof(Color))
                        p.AddAttribute(WithAlphaAttribute.Yes);
                    else
                        p.AddAttribute(EDITOR_ATTR);

                    Properties.Add(p);
                }
            }           
            // Clearing the tags makes sure the restored properties are added to Properties only
            // once.
            tags = null;
            // Rebuilds the pairs list from the restored properties; a changed pair count
            // invalidates group A so the texture is regenerated with or without a picker image.
            UpdatePairs();
        }

		/// <summary>
		/// Component name.
		/// </summary>
		public override String Name {
			get {
				String s = base.Name;
				return string.IsNullOrWhiteSpace(s) ? defaultName ?? "" : s;
			}
			set {
				base.Name = value;
			}
		}
		private string defaultName;
		/// <summary>
		/// Last absolute path seen by ValidateComponent2, so the default name is recomputed only
		/// when the path changes.
		/// </summary>
		private string lastFileAbsPath;

        /// <summary>
        /// Validate component
        /// </summary>
        /// <param name="renderer">renderer</param>
        /// <param name="device">device</param>
        /// <param name="groups"></param>
        /// <returns>groups not validated</returns>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups) {
			// Group A covers the file and all load settings, so any change there requests a new
			// texture resource.
			if ((groups & BGroup.A) != 0) {
				// Relative URIs are skipped, because AbsolutePath is only available on absolute
				// URIs.
				if (_File.Value != null && _File.Value.IsAbsoluteUri) {
					if (lastFileAbsPath != _File.Value.AbsolutePath) {
						lastFileAbsPath = _File.Value.AbsolutePath;
						try {
							// LocalPath or the path call can throw for URIs that are not files;
							// the exception is swallowed and the previous default name is kept.
							defaultName = Path.GetFileNameWithoutExtension(File.LocalPath);
						} catch { }
					}
				}

				Guid c4dGuid = Cinema4dManager.GetCinema4dTag(this);
				// The current texture is passed as the reuse candidate, so the generator can
				// refill it instead of creating a new resource.
				VResource res = this._Texture.Value;
				VResTexture bf;
				if (c4dGuid != Guid.Empty) {
					// Cinema4D Texture
					//	find the received texture if it already exists
					TextureUsage textureUsage = Cinema4dManager.GetTextureUsage(this);
					Cinema4dManager c4dMgr = MachineManager.Local.Cinema4dManager;
					// Until the manager has received a texture for this tag, the normal file
					// texture is built first; that resource then becomes the reuse argument for
					// RG_C4D, which registers it under the tag.
					if (c4dMgr == null || !c4dMgr.WasTextureReceived(c4dGuid, textureUsage))
						//	load a default texture
						res = renderer.ResourceManager.GetResource(this, res, RG.Singleton,
							new PS(_File.Value, _AutoUpdate.Value, _ASync.Value, _GenMipMaps.Value, this.ResizeWidth, this.ResizeHeight, GetHashCode(), pairs != null && pairs.Count > 0, Hint), device);
					//  load and update a generic texture
					bf = (VResTexture)renderer.ResourceManager.GetResource(this, res, RG_C4D.Singleton,
						new PS_C4D(c4dGuid, textureUsage), device);
				}
				else {
					// The color picker image is requested only when at least one point/color pair
					// exists, which is why UpdatePairs invalidates A when the pair count changes.
					bf = (VResTexture)renderer.ResourceManager.GetResource(this, res, RG.Singleton,
						new PS(_File.Value, _AutoUpdate.Value, _ASync.Value, _GenMipMaps.Value, this.ResizeWidth, this.ResizeHeight, GetHashCode(), pairs != null && pairs.Count > 0, Hint), device);
				}
				this._Texture.SetValue(bf);

				// before computing shader validation send success/failure status
				if (!bf.Indetermined) {
					_ImageSizeWidth.SetValue(bf.OriginalWidth);
					_ImageSizeHeight.SetValue(bf.OriginalHeight);
					TransferColors(bf.ColorPickerImage);
					if (bf.IsValid)
						_Loaded.EnqueueFire(EventArgs.Empty);
					else {
						_Failed.EnqueueFire(EventArgs.Empty);
						if (_File.Value != null) {
							VLog.Error(this, String.Format("Failed to load Image: {0}", File), Status as Exception, VPopup.Never);
						}
					}
					// Status is cleared because this result was handled here; in the synchronous
					// path RG already called SetStatus during GetResource, and without the reset
					// the Z branch would report the same load again.
					groups |= BGroup.z;
					Status = null;
				}

				groups |= BGroup.a;
			}

			// Only picker points changed, so colors are sampled again from the existing picker
			// image without reloading the file.
			if ((groups & BGroup.B) != 0) {
				TransferColors(Texture != null ? Texture.ColorPickerImage : null);
				groups |= BGroup.z;
			}

			// Status is set through SetStatus by a finished JOB on its worker thread. It holds the
			// VResTexture when the load finished and an exception when it threw.
			if ((groups & BGroup.Z) != 0 && Status != null) {
				if(Status is VResTexture) { 
					var bf = (VResTexture)Status;
					// When the job ran asynchronously, the resource is now marked determined and
					// its GPU memory figures are refreshed, since the texture was attached after
					// the resource was first counted.
					var async = _ASync.Value && !renderer.ForceSyncValidation;
					if (async && bf.Indetermined) {
						bf.Indetermined = false;
						renderer.ResourceManager.UpdateGPUMemoryValues(bf, false);
					}
				
					_ImageSizeWidth.SetValue(bf.OriginalWidth);
                    _ImageSizeHeight.SetValue(bf.OriginalHeight);
					TransferColors(bf.ColorPickerImage);
					if (bf.IsValid)
						_Loaded.EnqueueFire(EventArgs.Empty);
					else {
						_Failed.EnqueueFire(EventArgs.Empty);
						if (_File.Value != null) {
							VLog.Error(this, String.Format("Failed to load Image: {0}", File), Status as Exception, VPopup.Never);
						}
					}
				}
				else {
					// An exception status resets the outputs: sizes become 0, and
					// TransferColors(null) sets every picked color to black because the image
					// bounds become 0 by 0.
					_ImageSizeWidth.SetValue(0);
					_ImageSizeHeight.SetValue(0);
					TransferColors(null);
					_Failed.EnqueueFire(EventArgs.Empty);
					if (_File.Value != null) {
						// Status as Exception passes the caught exception to the log entry.
						VLog.Error(this, String.Format("Failed to load Image: {0}", File), Status as Exception, VPopup.Never);
					}
				}

				groups |= BGroup.z;
				groups |= BGroup.a;
				// Status is consumed here so the same result is not reported on the next
				// validation.
				Status = null;
			}
			return groups;
		}

		/// <summary>
		/// Transfers the colors of the specified image.
		/// </summary>
		/// <param name="img">The image.</param>
		void TransferColors(Atalasoft.Imaging.AtalaImage img) {
			// lock so that we don't update with multithreading shennegings
			lock (this) {
				// get the image width & height
				var w = img != null ? img.Width : 0;
				// A null image gives bounds of 0 by 0, so every point falls outside and its color
				// becomes black.
				var h = img != null ? img.Height : 0;

				// any pairs?
				if (pairs != null) {
					// pairs alternates point and color: the loop reads pairs[i++] as the point,
					// writes the color to pairs[i], and the for step moves to the next pair. With
					// four entries, i=0 reads 0 and writes 1, then i=2 reads 2 and writes 3.
					int c = pairs.Count;
					for (int i = 0; i < c; i++) {

						// get the point
						var p = (ColorPickerPoint)pairs[i++].GetValue(this);

						// check the pixel range
						var x = p.X;
						var y = p.Y;
						// Points are in the coordinates of the picker image, which
						// JOB.CreateTexture resamples to 128 by 128; a point at (130, 5) is out of
						// range and gives black.
						if (x < 0 || x >= w || y < 0 || y >= h) pairs[i].SetValue(this, Color.Black);
						else pairs[i].SetValue(this, img.GetPixelColor(x, y));
					}
				}
			}
		}

		/// <summary>
		/// Gets the image.
		/// </summary>
		/// <param name="classIconProvider">The class icon provider.</param>
		/// <param name="renderer">The renderer.</param>
		/// <returns>System.Drawing.Image</returns>
		public Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer) {
			// The loaded texture's own icon is preferred; the class icon is used when there is no
			// texture or it provides no icon.
			var tex = Texture;
			if (tex != null) {
				var imgIcon = tex.GetIcon(renderer);
				if (imgIcon != null)
					return imgIcon;
			}

			return classIconProvider.GetClassIcon(this.GetType());
		}

		/// <summary>
		/// Gets the URIs used by the component (if any).
		/// </summary>
		/// <param name="uriManager">uri manager</param>
		/// <param name="context">ctxt</param>
		/// <returns>List of URI objects or null</returns>
		Uri[] IUriLoader.GetURIs(Zalrafen.Kernel.IO.UriManager uriManager, object context) {
			// In the optimization context the file value is handed to VModule.OptimizeUriLoader.
			// Otherwise the file is listed only when it would be serialized, and null is returned
			// instead of an empty array.
			if (context == VModule.OptimizationContext) {
				return VModule.OptimizeUriLoader(_File);
			}
			else {
				if (_File == null || !_File.ShouldSerializeUri()) return null;
				return new[] { _File.Value };
			}
		}

		/// <summary>
		/// Sets a new Uri
		/// </summary>
		/// <param name="newUri">New Uri</param>
		/// <param name="oldUri">Old Uri</param>
		/// <param name="test">If true the new Uri should only be tested if it is settable (no actual setting)</param>
		/// <returns>
		/// If test == true then the result is true if the new Uri can be set.
		/// </returns>
		public bool SetNewUri(Uri newUri, Uri oldUri, bool test) {
			// A real change stores the URI and invalidates _File's group (A) to start a reload; a
			// test only refuses when the file is bound to another value.
			if (!test) {
				this._File.SetValue(newUri);
				Invalidate(_File.BGroup);
			} else if (this._File.IsBound) return false;
			return true;
		}

		/// <summary>
		/// Sets a custom validation status to the component
		/// </summary>
		/// <param name="newStatus">The new status</param>
		public void SetStatus(object newStatus) {
			// Called by RG, and by JOB from a worker thread, with either the resulting VResTexture
			// or an exception; the value is consumed by the Z branch of ValidateComponent2.
			this.Status = newStatus;
		}

		/// <summary>
		/// Gets the tooltip.
		/// </summary>
		/// <returns>System.String</returns>
		public override string GetToolTip() {
			// The tooltip shows the file's local path, falling back to the base tooltip when no
			// file is set.
			if (_File.Value != null) {
				return _File.Value.LocalPath;
			}
			return base.GetToolTip();
		}

		#region IMPLEMENTATION

		#region IDynamicVerb

		/// <summary>
		/// The verbs are built once and cached; only the Enabled state of Remove is refreshed on
		/// each call.
		/// </summary>
		CustomVerb[] verbs;
		object ICustomVerbs.Instance {
			get {
				// No target instance is used, and the setter ignores its value.
				return null;
			}
			set {
			}
		}

		CustomVerb[] ICustomVerbs.GetVerbs() {
			if (verbs == null)
				verbs = new[] {
					new CustomVerb(MD.AdvImageToTexture_CM_Add, MD.AdvImageToTexture_CM_Add_tooltip, Designer.Shared.UIStyle.IconManager.LookupImage("AppIcons.CustomModelEditor.Add"), System.Windows.Forms.ToolStripItemDisplayStyle.Image),
					new CustomVerb(MD.AdvImageToTexture_CM_Remove, MD.AdvImageToTexture_CM_Remove_tooltip,Designer.Shared.UIStyle.IconManager.LookupImage("AppIcons.CustomModelEditor.Remove"), System.Windows.Forms.ToolStripItemDisplayStyle.Image)
			};
			// Remove is enabled only while at least one point/color pair exists.
			var c = UpdatePairs();
			verbs[1].Enabled = c > 0;
			return verbs;
		}

		/// <summary>
		/// Dynamic properties in Properties order, alternating ColorPicker point and PickedColor
		/// output; rebuilt by UpdatePairs.
		/// </summary>
		private List<VDynamicPropertyDescriptor> pairs;
		void ICustomVerbs.InvokeVerb(int index) {
			// The lock is shared with TransferColors and UpdatePairs, so the pair list is not
			// rebuilt while colors are being written.
			lock (this) {
				var c = UpdatePairs();
				switch (index) {
					// add
					case 0: {
							// New pairs are numbered after the existing ones: with two pairs
							// present, the names become ColorPicker03 and PickedColor03.
							var ix = (c + 1);
							// The point lives in group B, so moving it only resamples colors; the
							// color output lives in group z.
							var vp = new VValueType(BGroup.B, this, ColorPickerPoint.Empty);
							var pd = new VDynamicPropertyDescriptor("ColorPicker" + ix.ToString("00"), "ColorPicker", true, vp, typeof(ColorPickerPoint));
							pd.AddAttribute(EDITOR_ATTR);
							Properties.Add(pd);

							var vc = new VColor(BGroup.z, this, System.Drawing.Color.Empty);
							pd = new VDynamicPropertyDescriptor("PickedColor" + ix.ToString("00"), "PickedColor", false, vc, typeof(Color));
							pd.AddAttribute(WithAlphaAttribute.Yes);
							Properties.Add(pd);

							// The pair count grew, so UpdatePairs invalidates A and the texture is
							// regenerated with a picker image.
							UpdatePairs();
							Invalidate(BGroup.B);
						}
						break;

					// delete
					case 1: {
							if (c > 0) {
								// The last pair is removed: with three pairs, index 5 is its color
								// and index 4 its point.
								var px = pairs[(c * 2) - 1].VProperty;
								var py = pairs[(c * 2) - 2].VProperty;

								// Both descriptors are taken out of Properties before their values
								// are disposed, and the pair list is rebuilt afterwards.
								VComponent.SaveRemoveProperty(Properties, px.PropertyDescriptor);
								VComponent.SaveRemoveProperty(Properties, py.PropertyDescriptor);

								px.Dispose();
								py.Dispose();

								UpdatePairs();
								Invalidate(BGroup.B);
								c--;
								verbs[1].Enabled = c > 0;
							}
						}
						break;
				}
			}

			// The editor refresh runs after the lock is released, so the property grid sees the
			// updated property list.
			Global.GLOBALBRIDGE?.RefreshEditors(this);
		}

		int ICustomVerbs.DefaultToolboxVerb {
			get {
				// -1 means no verb is used as the default toolbox action.
				return -1;
			}
		}
		#endregion

		/// <summary>
		/// Collects every VDynamicPropertyDescriptor in Properties order and returns the number of
		/// pairs. When that number differs from the previous list, group A is invalidated, because
		/// the GenColorPicker flag passed to RG depends on it.
		/// </summary>
		private int UpdatePairs() {
			lock (this) {
				var co = pairs != null ? pairs.Count / 2 : 0;
				var nu = new List<VDynamicPropertyDescriptor>();
				foreach (var o in Properties) {
					if (o is VDynamicPropertyDescriptor) {
						nu.Add((VDynamicPropertyDescriptor)o);
					}
				}
				pairs = nu;
				var cn = nu.Count / 2;
				if (cn != co) Invalidate(BGroup.A);
				return cn;
			}
		}

		void Zalrafen.Kernel.Nodes.Material.IExposeToSolidLayer.ExposeToSolidLayer() {
			// Only the file and the hint are exposed to the solid layer; the other settings stay
			// internal.
			_File.Expose(null);
			_Hint.Expose(null);
		}

		/// <summary>
		/// One shared editor attribute instance is attached to every ColorPicker point property.
		/// </summary>
		static Attribute EDITOR_ATTR = new EditorAttribute("Zalrafen.Designer.Wizards.ColorPickerUITypeEditor, Zalrafen.Designer", typeof(UITypeEditor));
		#region PARAMETER SET & Resource Generator

		/// <summary>
		/// Paramterset for import
		/// </summary>
		internal struct PS : IResourceMessage, IResourcePSName {
			/// <summary>
			/// Movie loads the file through FFAPI as a texture array, and Strip cuts a single image
			/// into animation frames through EngineApi.TextureStripToAnim.
			/// </summary>
			public enum AnimationMode {
				/// <summary>
				/// Disable animation
				/// </summary>
				Off = 0,
				/// <summary>
				/// Use movie support
				/// </summary>
				Movie = 1,
				/// <summary>
				/// Split image into a strip
				/// </summary>
				Strip = 2
			}

			public Uri URI;
			public bool AutoUpdate;
			public bool ASync;
			public bool GenMipMaps;
            public bool GenColorPicker;
			public VAdvImageResize ResizeW;
			public VAdvImageResize ResizeH;
			public GammaAndPremul GammaOverride;
			public float HeightmapAmount;
			public AnimationMode AnimMode;
			public int StripCountX;
			public int StripCountY;
			public int StripReduce;
			public int Hash;
			/// <summary>
			/// Constructor used by ValidateComponent2: animation is off and the strip counts are
			/// zero, so only the URI and the load flags shape the result.
			/// </summary>
			public PS(Uri URI, bool AutoUpdate, bool ASync, bool GenMipMaps, VAdvImageResize ResizeW, VAdvImageResize ResizeH, int Hash, bool GenColorPicker, GammaAndPremul gamma, float amount = 0) {
				this.URI = URI;
				this.AutoUpdate = AutoUpdate;
				this.ASync = ASync;
				this.GenMipMaps = GenMipMaps;
                this.GenColorPicker = GenColorPicker;
				this.ResizeW = ResizeW;
				this.ResizeH = ResizeH;
				this.GammaOverride = gamma;
				HeightmapAmount = amount;
				AnimMode = AnimationMode.Off;
				StripCountX = 0;
				StripCountY = 0;
				StripReduce = 0;
				this.Hash = 0;
			}
			/// <summary>
			/// Full constructor for callers that need movie or strip animation and a heightmap
			/// amount.
			/// </summary>
			public PS(Uri URI, bool AutoUpdate, bool ASync, bool GenMipMaps, VAdvImageResize ResizeW, VAdvImageResize ResizeH, int Hash, bool GenColorPicker, GammaAndPremul GammaOverride, float heightmapamount, AnimationMode anim, int stripCountX, int stripCountY, int stripReduce) {
				this.URI = URI;
				this.AutoUpdate = AutoUpdate;
				this.ASync = ASync;
				this.GenMipMaps = GenMipMaps;
                this.GenColorPicker = GenColorPicker;
				this.ResizeW = ResizeW;
				this.ResizeH = ResizeH;
				this.GammaOverride = GammaOverride;
				HeightmapAmount = heightmapamount;
				AnimMode = anim;
				StripCountX = stripCountX;
				StripCountY = stripCountY;
				StripReduce = stripReduce;
				this.Hash = 0;
			}
			//====================================================================================
			[Localizable(false), System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
			public override string ToString() {
				// Only the URI and AutoUpdate appear in the text; "<null>" stands for a missing
				// URI.
				return string.Format("PS ImgTexLoader ({0}, {1})", (URI != null ? URI.ToString() : "<null>"), AutoUpdate);
			}
			//====================================================================================
			public ResourceMessageEventArgs GetMessage() {
				return new ResourceMessageEventArgs("Loading Image {0}", (URI != null ? URI.ToString() : "<null>"));
			}
			//====================================================================================
			public string GetResourcePSName() {
				// This name uses "<empty>" for a missing URI, while the other two texts use
				// "<null>".
				return string.Format("Texture Loader: {0}", (URI != null ? URI.ToString() : "<empty>"));
			}
		}

		/// <summary>
		/// Paramterset for C4D
		/// </summary>
		internal struct PS_C4D : IResourceMessage, IResourcePSName {
			/// <summary>
			/// Identifies a texture received through the Cinema4dManager by its tag and usage
			/// instead of by a file.
			/// </summary>
			public Guid Cinema4dTag;
			public TextureUsage TextureUsage;
			public PS_C4D(Guid tag, TextureUsage textureUsage) {
				this.Cinema4dTag = tag;
				this.TextureUsage = textureUsage;
			}
			//====================================================================================
			[Localizable(false), System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
			public override string ToString() {
				return string.Format("PS_C4D ImgTexLoader ({0})", Cinema4dTag);
			}
			//====================================================================================
			public ResourceMessageEventArgs GetMessage() {
				return new ResourceMessageEventArgs("Loading C4D Image {0}", Cinema4dTag);
			}
			//====================================================================================
			public string GetResourcePSName() {
				return string.Format("Texture Loader: C4D {0}", Cinema4dTag);
			}
		}

		/// <summary>
		/// Resource Generator
		/// </summary>
		internal class RG : IResourceGenerator {
			/// <summary>
			/// Size of the image used for color picking; every picker image is resampled to 128 by
			/// 128.
			/// </summary>
			private const int COLOR_PICKER_IMAGE_WIDTH = 128;
			private const int COLOR_PICKER_IMAGE_HEIGHT = 128;
			/// <summary>
			/// One shared generator instance is used for every request to the resource manager.
			/// </summary>
			public static RG Singleton = new RG();

			/// <summary>
			/// Resource generation job
			/// </summary>
			class JOB {
				/// <summary>
				/// Maps each creator to its latest job, so a new request can mark the older job as
				/// Overridden; guarded by locking the dictionary itself.
				/// </summary>
				static Dictionary<IVComponent, JOB> creatorsJob = new Dictionary<IVComponent, JOB>();
				/// <summary>
				/// Caps concurrent decodes at one less than the CPU core count, with a minimum of
				/// one: 8 cores allow 7 jobs, and 1 or 2 cores allow 1.
				/// </summary>
				static System.Threading.Semaphore SEM = new System.Threading.Semaphore(Math.Max(1, Zalrafen.License.LicInfo.OS.NumberOfCPUCores - 1), Math.Max(1, Zalrafen.License.LicInfo.OS.NumberOfCPUCores - 1));
				VResourceManager manager;
				VDevice device;
				IVComponent creator;
				PS ps;
				/// <summary>
				/// Resource that receives the texture when the job finishes; set by EnqueueJob.
				/// </summary>
				internal VResTexture resource;
				internal string Name { get; private set; }
				/// <summary>
				/// Result of the pending BeginInvoke; DONE clears it and KillAllJobs waits on it.
				/// </summary>
				IAsyncResult ar;

				/// <summary>
				/// Set by EnqueueJob when a newer job for the same creator takes over;
				/// CreateTexture then returns null at its next check, and ASYNC skips setting the
				/// texture and reporting status.
				/// </summary>
				bool Overridden;

				[Localizable(false)]
				internal JOB(VResourceManager manager, IVComponent creator, PS ps, VDevice device) {
					this.manager = manager;
					this.creator = creator;
					this.ps = ps;
					this.device = device;
					// The name doubles as the resource name; the suffix marks jobs requested
					// asynchronously.
					this.Name = ps.URI != null ? string.Format("{0}{1}", ps.URI, (ps.ASync ? " (async)" : "")) : "<none>";
				}

				/// <summary>
				/// Enqueues the job.
				/// </summary>
				/// <param name="resource">The resource.</param>
				internal void EnqueueJob(VResTexture resource) {
					// Stores the target resource before queuing, because ASYNC writes its result
					// into it.
					this.resource = resource;
					EnqueueJob(this);
				}

				/// <summary>
				/// Progresses the specified sender.
				/// </summary>
				/// <param name="sender">The sender.</param>
				/// <param name="pe">The <see cref="ProgressEventArgs"/> instance containing the event data.</param>
				private void Progress(object sender, Atalasoft.Imaging.ProgressEventArgs pe) {
					// Progress callback hooked in only for async loads; Sleep(0) lets other
					// threads run between decoder steps.
					System.Threading.Thread.Sleep(0);
				}

				/// <summary>
				/// Creates the texture.
				/// </summary>
				/// <param name="genColorPicker">if set to <c>true</c> [gen color picker].</param>
				/// <param name="imageSize">Size of the image.</param>
				/// <param name="imgColorPicker">The img color picker.</param>
				/// <returns>VTexture</returns>
				public unsafe VTexture CreateTexture(bool genColorPicker, out System.Drawing.Size imageSize, out Atalasoft.Imaging.AtalaImage imgColorPicker) {
					// Tries loaders in order: movie, DDS, PSD, VZT, HDR, and finally the generic
					// decoders. Each special loader is wrapped in its own try, so a failure that
					// throws outside its inner handler falls through to the next check.
					long fsVersion = 0;
					long fsUniqId = 0;
					imgColorPicker = null;
					imageSize = new Size(0, 0);
					// 0 when mipmaps are requested and 1 otherwise; only the generic path passes
					// it on as DestMipmaps.
					int mips = ps.GenMipMaps ? 0 : 1;
					// Without a URI no texture is built and imageSize stays 0 by 0.
					if (ps.URI == null) {
						return null;
					}

					// get the file extension if we have one
					var checkExt = "";
					// The extension is taken from the full URI text, then from the display path;
					// if both throw it stays "" and only the movie, HDR-free generic path can
					// apply.
					if (ps.URI != null) {
						try {
							checkExt = Path.GetExtension(ps.URI.ToString()).ToLower(System.Globalization.CultureInfo.InvariantCulture);
						} catch {
							try {
								checkExt = Path.GetExtension(UriEx.DisplayPathLocal(ps.URI)).ToLower(System.Globalization.CultureInfo.InvariantCulture);
							} catch { }
						}
					}

					// should we load an image asynchronous?
					Atalasoft.Imaging.ProgressEventHandler pcb = ps.ASync ? new Atalasoft.Imaging.ProgressEventHandler(this.Progress) : null;

					// A movie load that throws is swallowed by the catch below, and execution
					// falls through to the format checks; DDS, PSD and VZT require AnimMode Off,
					// so only HDR or the generic decoder can still apply.
					if (ps.AnimMode == PS.AnimationMode.Movie) {
						if (Overridden) return null;
						try {
							var tex = TextureHandle.Null;
							string name = "<none>";
                            string path = null;
                            int numImages = -1;
                            Stream stream = null;
                            var imgColorSpace = GammaAndPremulHelper.SetHint(ps.GammaOverride, GammaEnum.SRGB);
                            // Gamma correction is requested only when the premultiply bits of the
                            // override equal LinearsRGB.
                            var needGammaCorrection = ((ps.GammaOverride & GammaAndPremul.PremulMask) == GammaAndPremul.LinearsRGB);
							Uri uri = ps.URI;
							if (uri != null && !string.IsNullOrEmpty(uri.OriginalString)) {
								// Relative URIs are resolved through the UriManager to a local
								// file path first.
								if (!uri.IsAbsoluteUri) {
									string url = manager.Renderer.UriManager.GetLocalFSPath(uri, out fsVersion, out fsUniqId, true);
									uri = new Uri(url);
								}
								if (uri.IsFile || UriEx.IsZalrafen(uri) || UriEx.IsAsset(uri) || UriEx.IsInternal(uri)) {
									Uri imgBaseUri = null;
									// URIs in the data pools are checked for an image sequence; if
									// one is found, its first file and image count are used
									// instead of a single file.
									switch (Zalrafen.Kernel.IO.DataPoolManager.GetDataPool(uri)) {
										case DataPool.DataPools:
											string firstFile;
											imgBaseUri = ImageSequenceTexture.IMGSEQ.GetWildcard(uri, manager.Renderer.UriManager, out firstFile, out numImages);
											if (imgBaseUri != null && firstFile != null) {
												path = firstFile;
												name = Path.GetFileName(UriEx.DisplayPathLocal(imgBaseUri));
												manager.Renderer.UriManager.GetEntries(imgBaseUri);
											}
											break;
									}
									// Otherwise a readable stream is tried; it is kept only when
									// seekable, because the FFAPI reader needs seek callbacks, and
									// a non-seekable stream is disposed.
									if (path == null) {
										try {
											Stream ms = manager.Renderer.UriManager.GetReadStream(uri);
											if(ms.CanSeek) {
												stream = ms;
											}
											else { 
												ms.Dispose();
											}
										} catch { }

										// Without a usable stream, the local file path is used; if
										// that lookup throws, only the display name is set and
										// path stays null, so no video is loaded.
										if (stream == null) {
											try {
												path = manager.Renderer.UriManager.GetLocalFSPath(uri, out fsVersion, out fsUniqId, true);
												name = Path.GetFileName(path);
											} catch {
												name = Path.GetFileName(uri.LocalPath);
											}
										}
									}
								}
								else {
									// Other schemes are handed to FFAPI as the URL text itself.
									path = uri.IsAbsoluteUri ? uri.AbsoluteUri : uri.OriginalString;
									name = Path.GetFileName(uri.LocalPath);
								}
							}

							if (path != null || stream != null) {
								if (stream != null) {
									// The stream is read through the wrapper's callbacks, so the
									// file name is left empty.
									using (var avstream = new AVStreamWrapper(stream)) {
										FFAPI.AVStreamConfig c = new FFAPI.AVStreamConfig();
										c.ReadProc = avstream.ReadProc;
										c.SeekProc = avstream.SeekProc;
										c.Filename = "";
										tex = FFAPI.LoadVideoAsTextureArray(ref c, 0, ps.GenMipMaps, imgColorSpace, needGammaCorrection ? 1 : 0, numImages);
									}
								}
								else if (!string.IsNullOrEmpty(path)) {
									FFAPI.AVStreamConfig c = new FFAPI.AVStreamConfig();
									c.Filename = path;
									tex = FFAPI.LoadVideoAsTextureArray(ref c, 0, ps.GenMipMaps, imgColorSpace, needGammaCorrection ? 1 : 0, numImages);
								}
							}

							// The reported size is that of the video frames, taken from the
							// created texture.
							if (tex.IsValid) {
								var info = tex.GetInfo();
								imageSize.Width = info.SizeX;
								imageSize.Height = info.SizeY;
							}

							if (tex.IsValid)
								return new VTexture(tex);
							else
								return null;
						}
						catch { }
					}

					// check for d3d texture loader extensions
					// NOTE: dsds currently cannot load dxt10
					try {
						// --------------------------------------------------------------------
						// DDS
						if (checkExt.Equals(".dds") && ps.AnimMode == PS.AnimationMode.Off) {
							// Every check of Overridden returns null before costly work starts, so
							// a replaced job stops early.
							if (Overridden) return null;

							VTexture tex = null;
							try {
								using (Stream ins = manager.Renderer.UriManager.GetReadStream(ps.URI)) {
									var numb = (int)(ins.Length);
									var byts = new byte[numb];
									// Read may return fewer bytes than asked, so the loop repeats
									// until the whole length is read or the stream ends.
									for (int read = 0, n; read < numb && (n = ins.Read(byts, read, numb - read)) > 0; read += n) { }
									var dds = Zalrafen.Kernel.IO.DdsLoader.ReadDdsRaw(byts, 0);
									// Block-compressed formats need both sides to be multiples of
									// 4; a 130 by 128 image is rejected, and the thrown exception
									// is logged below.
									if (dds.BlockSize == 4) {
										if ((dds.SizeX % 4) != 0 || (dds.SizeY % 4) != 0) {
											VLog.Error(creator, "block compressed texture must have width and height as multiple of 4", VPopup.Never);
											throw new Exception();
										}
									}
									if (dds.Data == null) throw new Exception();
									var para = new CreateTexturePara();
									para.Flags = CreateTextureFlag.TexClearHeap;
									if (dds.Cubemap)
										para.Flags |= CreateTextureFlag.TexIsCubemap;
									para.SizeX = dds.SizeX;
									para.SizeY = dds.SizeY;
									para.Format = dds.Format;
									para.Mipmaps = dds.Mipmaps;
									// The DDS file supplies its own mip levels, so none are
									// generated on upload.
									para.UploadFlags = UploadTextureFlag.NoGenMipmaps;
									GammaAndPremulHelper.SetFlags(ref para, ps.GammaOverride, EngineApi.GuessGamma(para.Format));
									// treat the image as unpremultiplied unless it is marked premultiplied
									if((ps.GammaOverride & GammaAndPremul.PremulMask) != GammaAndPremul.Premultiplied) para.Unpremultiplied = 1;
									imageSize.Width = para.SizeX;
									imageSize.Height = para.SizeY;
									unsafe {
										// The byte array is pinned so the native call can read it
										// in place.
										fixed (byte* x = dds.Data) {
											tex = new VTexture(EngineApi.CreateTexture(ref para, (IntPtr)x, dds.ByteSize));
										}
									}
								}
							} catch (Exception ex) {
								VLog.Error(creator, "Failed to load image from DDS", ex, VPopup.Never);
							}
							// The picker image comes from a second read of the file through
							// DDSDecoder, since the raw DDS data is not in a bitmap form.
							if (genColorPicker) {
								try {
									using (Stream ins = manager.Renderer.UriManager.GetReadStream(ps.URI)) {
										var dummy = false;
										var bmp = DDSDecoder.ReadDds(ins, ref dummy);
										var img = Atalasoft.Imaging.AtalaImage.FromBitmap(bmp, true);
										if (img.Width == COLOR_PICKER_IMAGE_WIDTH && img.Height == COLOR_PICKER_IMAGE_HEIGHT) {
											imgColorPicker = img;
										}
										else {
											// resize
											var cmd = new Atalasoft.Imaging.ImageProcessing.ResampleCommand(
												new Size(COLOR_PICKER_IMAGE_WIDTH, COLOR_PICKER_IMAGE_HEIGHT),
												Atalasoft.Imaging.ImageProcessing.ResampleMethod.NearestNeighbor
											);
											var res = cmd.Apply(img);
											imgColorPicker = res.Image;
											img.Dispose();
										}
									}
								} catch (Exception ex) {
									VLog.Error(creator, "Failed to create colorpicker image from DDS", ex, VPopup.Never);
								}
							}
							// A DDS file returns here even when tex is null, so it never reaches
							// the generic decoders.
							return tex;
						}
					} catch { }

					try {
						// --------------------------------------------------------------------
						// PSD
						if (checkExt.Equals(".psd") && ps.AnimMode == PS.AnimationMode.Off) {
							if (Overridden) return null;
							VTexture tex = null;
							try {
								// The PSD importer needs a local file path rather than a stream.
								string path = manager.Renderer.UriManager.GetLocalFSPath(ps.URI);
								var psd = new PSDImport();
								if (psd.ScanFile(path, true /* need image data */)) {
									foreach (var layer in psd.GetLayers()) {
										// Only the first composition layer is converted; other
										// layers are ignored.
										if (layer.IsCompositionLayer) {
											layer.gammaOverride = GammaAndPremulHelper.SetHint(ps.GammaOverride, GammaEnum.Unknown);
											layer.gammaHeightmapAmount = ps.HeightmapAmount;
											using (var fs = System.IO.File.OpenRead(path)) {
												tex = new VTexture(layer.GetVZT(fs, ps.URI));
												break;
											}
										}
									}
								}
							} catch (Exception ex) {
								VLog.Error(creator, "Failed to load image from PSD", ex, VPopup.Never);
							}
							if (genColorPicker) {
								VLog.Error(creator, "ColorPicking is not supported for PSD.", VPopup.Never);
							}
							// As with DDS, a PSD file returns here, with tex null on failure.
							return tex;
						}
					} catch { }

					try {
						// --------------------------------------------------------------------
						// VZT
						if (checkExt.Equals(".vzt") && ps.AnimMode == PS.AnimationMode.Off) {
							if (Overridden) return null;
							TextureHandle tex = TextureHandle.Null;
							using (var doc = new Zalrafen.FileFormat.Document()) {
								using (var stream = manager.Renderer.UriManager.GetReadStream(ps.URI)) {
									bool r = false;
									// The native reader takes a handle onto the managed stream
									// through the adapter.
									Zalrafen.Utilities.StreamToNativeAdapter.DoStream(stream, delegate(IntPtr handle) {
										r = doc.Read(handle, manager.Renderer.UriManager.GetSize(ps.URI, false), Zalrafen.FileFormat.sObjectType.TextureData);
									});
									if (r) {
										tex = doc.CreateTexture(doc.FindRootObject(Zalrafen.FileFormat.sObjectType.TextureData, 0));
										if (tex.IsValid) {
											var para = tex.GetInfo();
											imageSize.Width = para.SizeX;
											imageSize.Height = para.SizeY;
										}
									}
								}
							}
							// An invalid VZT texture does not return here, so the HDR check and
							// the generic decoders are tried next.
							if (tex.IsValid) {
								return new VTexture(tex);
							}
						}
					} catch { }

					try {
						// --------------------------------------------------------------------
						// HDR
						if (checkExt.Equals(".hdr")) {
							if (Overridden) return null;
							VTexture tex = null;
							var tp = new AltonaLite.LoadImageResultStb();
							try {
								try {
									using (Stream ins = manager.Renderer.UriManager.GetReadStream(ps.URI)) {
										var numb = (int)(ins.Length);
										var byts = new byte[numb];
										ins.Read(byts, 0, numb);
										if (!AltonaLite.LoadImageStb(byts, true, ref tp)) {
											throw new Exception();
										}
										var para = new CreateTextureExPara();
										if (tp.IsHdr != 0) {
											para.Flags = CreateTextureExFlags.IsHdrImage;
										}
										para.SizeX = (uint)tp.SizeX;
										para.SizeY = (uint)tp.SizeY;
										// The source pitch is 16 bytes per pixel for HDR data
										// (four floats) and 4 bytes otherwise; a 1024-wide HDR
										// image gives 16384.
										para.SourcePitch = (uint)(tp.SizeX * (tp.IsHdr != 0 ? 4 * 4 : 4));
										para.DestFormat = tp.IsHdr != 0 ? PixelFormat.HdrAlpha8 : PixelFormat.BGRA8;
										para.DestMipmaps = 0;
										para.HeightmapAmount = ps.HeightmapAmount;
										var imgGamma = tp.IsHdr != 0 ? GammaEnum.Linear : GammaEnum.SRGB;
										GammaAndPremulHelper.SetFlags(ref para, ps.GammaOverride, imgGamma, false);
										imageSize.Width = tp.SizeX;
										imageSize.Height = tp.SizeY;

										tex = new VTexture(EngineApi.CreateTextureEx(ref para, tp.Data, (long)para.SourcePitch * para.SizeY));
									}
								} catch (Exception ex) {
									VLog.Error(creator, "Failed to load image from HDR", ex, VPopup.Never);
								}
							} finally {
								// The native pixel buffer is freed whether or not texture creation
								// succeeded.
								AltonaLite.FreeImageStb(ref tp);
							}
							// No picker image is ever produced for HDR, so a request for one is
							// logged as an error.
							if (genColorPicker) {
								VLog.Error(creator, "Failed to create colorpicker image from HDR", VPopup.Never);
							}
							return tex;
						}
					} catch { }

					// --------------------------------------------------------------------
					// load generic image formats
					try {
						int hh = 0, ww = 0;
						imgColorPicker = null;
						imageSize = Size.Empty;
						Atalasoft.Imaging.AtalaImage img = null;
						// True when the decoded image itself becomes the picker image; the finally
						// block then must not dispose it, since the caller keeps it.
						bool useImageForColorPicker = false;
						try {
							// ------------------------------------------------------------
							// load
							if (img == null) {
								if (Overridden) return null;
								using (Stream s = manager.Renderer.UriManager.GetReadStream(ps.URI)) {
									ImageDecoder decoder = null;

									// This outer do-while loop will enable us to try all the possible decoders until we actually get a decoder that works.
									bool retryRead;
									do {
										retryRead = false;

										try
										{
                                            // PNG files of unknown gamma are decoded with a neutral gamma
                                            if (((ps.GammaOverride & GammaAndPremul.GammaMask) == GammaAndPremul.UnknownGamma)
                                                && (checkExt.Equals(".png", StringComparison.InvariantCultureIgnoreCase))) {
												img = new Atalasoft.Imaging.AtalaImage(s, 0, new PngDecoder(1.0), null);
											} else {

												// With no decoder chosen the library detects the
												// format itself; after the TGA retry, the explicit
												// decoder is used.
												img = decoder != null ? new Atalasoft.Imaging.AtalaImage(s, 0, decoder, pcb) : new Atalasoft.Imaging.AtalaImage(s, pcb);
											}
										}
										catch (Exception ex) when (ex is Atalasoft.Imaging.AtalasoftLicenseException || ex is OverflowException) {
											// fall back to System.Drawing to decode the image
											System.Drawing.Bitmap bmp = (System.Drawing.Bitmap)System.Drawing.Bitmap.FromStream(s);
											// The fallback runs only for license or overflow
											// errors. 64-bit ARGB and 48-bit RGB bitmaps are
											// converted to 32bpp ARGB before wrapping.
											if(bmp.PixelFormat == System.Drawing.Imaging.PixelFormat.Format64bppArgb ||
												bmp.PixelFormat == System.Drawing.Imaging.PixelFormat.Format64bppPArgb ||
												bmp.PixelFormat == System.Drawing.Imaging.PixelFormat.Format48bppRgb) {
												bmp = bmp.Clone(new System.Drawing.Rectangle(0, 0, bmp.Width, bmp.Height), System.Drawing.Imaging.PixelFormat.Format32bppArgb);
											} else if(bmp.PixelFormat == System.Drawing.Imaging.PixelFormat.Format48bppRgb) {
												bmp = bmp.Clone(new System.Drawing.Rectangle(0, 0, bmp.Width, bmp.Height), System.Drawing.Imaging.PixelFormat.Format24bppRgb);
											}
											img = Atalasoft.Imaging.AtalaImage.FromBitmap(bmp, false);
											bmp.Dispose();
										}
										catch (Atalasoft.Imaging.Codec.ImageReadException e) when (
                                            (decoder == null) && 
                                            (e.Message == "Unrecognized Image Type.")) {

                                            // Targa files cannot be identified by their header, so retry .tga files with a TGA decoder.
                                            string ext = checkExt.ToLowerInvariant();
                                            if (ext == ".tga")
												decoder = new Atalasoft.Imaging.Codec.TgaDecoder();
											// The filter requires decoder == null, so the TGA
											// retry happens at most once; a second failure
											// propagates to the outer catch, is logged, and yields
											// null.
											retryRead = decoder != null;
										}
									} while (retryRead);
								}
							}

							// ------------------------------------------------------------
							// pixelformat (for dpm formats)
							if (img.PixelFormat != Atalasoft.Imaging.PixelFormat.Pixel32bppBgra) {
								var cmd = new Atalasoft.Imaging.ImageProcessing.ChangePixelFormatCommand(Atalasoft.Imaging.PixelFormat.Pixel32bppBgra);
								cmd.Progress = pcb;
								if (Overridden) return null;
								img = AtalaImageProcessing.ApplyImageCommand(img, cmd, false);
							}

							// ------------------------------------------------------------
							// generate colorpicker image
							if (genColorPicker) {
								try {
									// A decoded image that is already 128 by 128 is shared as the
									// picker image rather than copied.
									if (img.Width == COLOR_PICKER_IMAGE_WIDTH && img.Height == COLOR_PICKER_IMAGE_HEIGHT) {
										imgColorPicker = img;
										useImageForColorPicker = true;
									}
									else {
										// resize
										var cmd = new Atalasoft.Imaging.ImageProcessing.ResampleCommand(
											new Size(COLOR_PICKER_IMAGE_WIDTH, COLOR_PICKER_IMAGE_HEIGHT),
											Atalasoft.Imaging.ImageProcessing.ResampleMethod.NearestNeighbor
										);
										var res = cmd.Apply(img);
										imgColorPicker = res.Image;
									}
								} catch (Exception ex) {
									VLog.Error(creator, "Failed to create colorpicker image from IMAGE", ex, VPopup.Never);
								}
							}

							// ------------------------------------------------------------
							// resize
							imageSize = img.Size;
							ResizeType resTypeW = ResizeType.None;
							ResizeType resTypeH = ResizeType.None;
							switch (ps.ResizeW) {
								case VAdvImageResize.Auto: resTypeW = ResizeType.Auto; break;
								case VAdvImageResize.Lower: resTypeW = ResizeType.ToLower; break;
								case VAdvImageResize.Higher: resTypeW = ResizeType.ToHigher; break;
							}
							switch (ps.ResizeH) {
								case VAdvImageResize.Auto: resTypeH = ResizeType.Auto; break;
								case VAdvImageResize.Lower: resTypeH = ResizeType.ToLower; break;
								case VAdvImageResize.Higher: resTypeH = ResizeType.ToHigher; break;
							}
							var a = Size.Empty; // new size
							// Auto, Lower and Higher go through GetBestValue4Scale; any other
							// setting is taken as pixels, so a value of 512 gives a width of 512.
							if (resTypeW != ResizeType.None) a.Width = ImageToTexture.TextureResourceGenerator.GetBestValue4Scale(img.Width, resTypeW); else
								a.Width = (int)ps.ResizeW;
							if (resTypeH != ResizeType.None) a.Height = ImageToTexture.TextureResourceGenerator.GetBestValue4Scale(img.Height, resTypeH); else
								a.Height = (int)ps.ResizeH;
							// Both sides are clamped to the device's largest supported texture
							// size.
							var maxSize = VDeviceCaps.MaxTextureSize();
							if (a.Width > maxSize.Width) a.Width = maxSize.Width;
							if (a.Height > maxSize.Height) a.Height = maxSize.Height;

							hh = a.Height;
							ww = a.Width;
							// Resampling with bicubic filtering happens only when the target size
							// differs from the decoded size.
							if (ww != img.Width || hh != img.Height) {
								var cmd = new Atalasoft.Imaging.ImageProcessing.ResampleCommand(
									new Size(ww, hh), Atalasoft.Imaging.ImageProcessing.ResampleMethod.BiCubic
								);
								cmd.Progress = pcb;
								if (Overridden) return null;
								img = AtalaImageProcessing.ApplyImageCommand(img, cmd, false);
							}

							// ------------------------------------------------------------
							// create texture
							{
								var para = new CreateTextureExPara();
								para.Flags = CreateTextureExFlags.None;
								para.SizeX = (uint)ww;
								para.SizeY = (uint)hh;
								// 4 bytes per BGRA pixel, matching the format conversion above.
								para.SourcePitch = (uint)(ww * 4);
								para.DestFormat = PixelFormat.BGRA8;
								para.DestMipmaps = mips;
								para.HeightmapAmount = ps.HeightmapAmount;
								var gammaOverride = ps.GammaOverride;
								if((gammaOverride & GammaAndPremul.GammaMask) == GammaAndPremul.UnknownGamma) {
									// assume sRGB for images of unknown gamma
									gammaOverride = (gammaOverride & ~GammaAndPremul.GammaMask) | GammaAndPremul.sRGB;
								}
								GammaAndPremulHelper.SetFlags(ref para, gammaOverride, GammaEnum.SRGB, true);
								var imgPtr = Atalasoft.Imaging.Memory.PixelMemory.PixelDataFromPixelMemory(img);
								// The long cast avoids int overflow: 1024 by 512 gives 2,097,152
								// bytes.
								long imageBytes = (long)ww * hh * 4;
								// Strip mode may rewrite the parameters, the pixel pointer and the
								// byte count to lay out the frames; a 0 result means no texture.
								if (ps.AnimMode == PS.AnimationMode.Strip)
									if (EngineApi.TextureStripToAnim(ref para, ref imgPtr, ref imageBytes, ps.StripCountX, ps.StripCountY, ps.StripReduce) == 0) { return null; }
								return new VTexture(EngineApi.CreateTextureEx(ref para, imgPtr, imageBytes));
							}
						}
						finally {
							// The decoded image is disposed unless it is the picker image handed
							// to the caller.
							if (!useImageForColorPicker) {
								if (img != null) img.Dispose();
							}
						}
					} catch (Exception ex) {
						// Any failure of the generic path is logged and null is returned.
						VLog.Error(creator, "Failed to load image ", ex, VPopup.Never);
					}
					return null;
				}

				/// <summary>
				/// Worker-thread body of a job: waits for a semaphore slot, builds the texture,
				/// attaches it to the resource under the device lock, and reports the outcome to
				/// the resource's creators.
				/// </summary>
				private void ASYNC(object sender, EventArgs e) {
					SEM.WaitOne();
					try {
						var me = this;
						object r = null;

						bool _break = false;
						Atalasoft.Imaging.AtalaImage img = null;

						long cv = 0;
						try {
							Size s = Size.Empty;
							VTexture res = null;
							// start release context for multithread use
							cv = EngineApi.BeginAsync();

							// A job replaced before it got its turn skips decoding entirely.
							if (!me.Overridden) {
								res = CreateTexture(ps.GenColorPicker, out s, out img);
							}

							if (!me.Overridden) {
                                // If the resource is no longer managed, the new texture is
                                // disposed and the resource is emptied instead of filled.
                                if (me.resource.StillManaged())
                                {
                                    // The device lock keeps render-thread users from seeing a
                                    // half-updated resource.
                                    lock (me.device)
                                    {
                                        me.resource.SetTexture(res, res != null ? me.resource.Name : "<none>", s.Width, s.Height);
                                        me.resource.ColorPickerImage = img;
                                    }
                                }
                                else
                                {
									if (res != null) res.Dispose();
                                    lock (me.device)
									{
										me.resource.SetTexture(null, "", 0, 0);
										me.resource.ColorPickerImage = null;
									}
								}
								r = me.resource;
							}
							else {
								// A replaced job reports no status, so the newer job is the only
								// one to notify the creators.
								_break = true;
								if (res != null)
									lock(me.device) 
										res.Dispose();

							}

						} catch (Exception ex) {
							// On an exception the texture is cleared under its old name, and the
							// exception itself becomes the reported status.
							lock (me.device) {
								me.resource.SetTexture(null, me.resource.Name);
								me.resource.ColorPickerImage = img;
							}
							r = ex;
						} finally {
							// end release context after async has finished
							if (cv != 0) {
								EngineApi.EndAsync(cv);
							}
						}

						// Every creator sharing the resource that implements ITextureAsyncStatus
						// receives the result, which AdvImageToTexture handles in its Z branch.
						if (!_break) {
							lock (me.resource) {
								foreach (var o in me.resource.Creators) {
									var x = o as ITextureAsyncStatus;
									if (x != null) x.SetStatus(r);
								}
							}
						}

						// finish job, unless a newer job for the same creator has replaced it
						lock (creatorsJob) {
							JOB current;
							// The entry is removed only if it still points to this job, so a newer
							// job's entry is kept.
							if (creatorsJob.TryGetValue(me.creator, out current) && current == me)
								creatorsJob.Remove(me.creator);
						}
					} finally {
						// The slot is released in finally, so a failing job does not reduce the
						// number of concurrent jobs.
						SEM.Release();
					}
				}

				/// <summary>
				/// Ends the asynchronous delegate call through the delegate passed as AsyncState;
				/// exceptions from EndInvoke are ignored, and ar is cleared so KillAllJobs stops
				/// waiting on it.
				/// </summary>
				void DONE(IAsyncResult _ar) {
					try {
						var x = _ar.AsyncState as EventHandler;
						x.EndInvoke(_ar);
					} catch { }
					this.ar = null;
				}

				/// <summary>
				/// Jobs without a creator are dropped, because creatorsJob is keyed by creator.
				/// </summary>
				static void EnqueueJob(JOB job) {
					if (job == null || job.creator == null) {
						return;
					}

					// check if we replace a running job
					lock (creatorsJob) {
						JOB oldjob = null;
						if (creatorsJob.TryGetValue(job.creator, out oldjob)) {
							// An older job is stopped only when no other creator shares its
							// resource; for a shared resource it runs on, since other creators
							// still wait for it.
							if (oldjob.resource.CreatorsCount == 0 || oldjob.resource.IsTheOnlyCreator(job.creator)) {
								oldjob.Overridden = true;
							}
						}
					}

					// store in dictionary
					lock (creatorsJob) {
						// The new job becomes the creator's current one, and its own completion
						// removes the entry later.
						creatorsJob[job.creator] = job;
					}

					var delg = new EventHandler(job.ASYNC);
					// The delegate runs on a thread-pool thread and is passed as its own
					// AsyncState, so DONE can call EndInvoke on it.
					job.ar = delg.BeginInvoke(typeof(JOB), System.EventArgs.Empty, new AsyncCallback(job.DONE), delg);
				}

				[SuppressMessage("Microsoft.Reliability", "CA2001:AvoidCallingProblematicMethods", MessageId = "System.Threading.Monitor.Exit(System.Object)")]
				[SuppressMessageAttribute("Microsoft.Reliability", "CA2001:AvoidCallingProblematicMethods", MessageId = "System.Threading.Monitor.Enter(System.Object)")]
				public static void KillAllJobs() {
					// Holds the dictionary lock while waiting at most 100 ms for each running job,
					// so three running jobs can hold it for about 300 ms.
					System.Threading.Monitor.Enter(creatorsJob);
					try {
						foreach (var kvp in creatorsJob) {
							// ar is read once, as DONE may clear it between a check and its use.
							var running = kvp.Value.ar;
							if (running != null)
								running.AsyncWaitHandle.WaitOne(100, false);
						}
					} finally {
						System.Threading.Monitor.Exit(creatorsJob);
					}
				}
			}

			#region IResourceGenerator Members

			/// <summary>
			/// Generates the resource.
			/// </summary>
			/// <param name="creator">The creator.</param>
			/// <param name="manager">The manager.</param>
			/// <param name="reuse">The reuse.</param>
			/// <param name="parameterSet">The parameter set.</param>
			/// <param name="device">The device.</param>
			/// <returns>VResource</returns>
			public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device) {
				// Builds a fresh JOB for each request; the job's name also names the resource.
				var ps = (PS)parameterSet;
				var job = new JOB(manager, creator, ps, device);

				VResTexture res = null;
				// Loading runs asynchronously only when asked and the renderer does not force
				// synchronous validation, the same condition ValidateComponent2 checks.
				if (ps.ASync && !MachineManager.LocalInternal.Renderer.ForceSyncValidation) {
					// async job
					if (reuse != null) {
						// A reused resource stops watching its file and drops its old picker
						// image; it keeps its old texture until the job replaces it.
						res = (VResTexture)reuse;
						res.Unwatch();
						res.Name = job.Name;
						res.ColorPickerImage = null;
					}
					else {
						res = new VResTexture(manager, device, null, job.Name);
						res.ColorPickerImage = null;
                    }
                    // Indetermined tells ValidateComponent2 to wait for the job's status before
                    // setting sizes and firing events.
                    res.Indetermined = true;
					job.EnqueueJob(res);
				}
				else {
					// sync
					object fail = null;
					VTexture tex = null;
					System.Drawing.Size s = System.Drawing.Size.Empty;
					Atalasoft.Imaging.AtalaImage img = null;
					try {
						tex = job.CreateTexture(ps.GenColorPicker, out s, out img);
					}
					catch (Exception ex) {
						fail = ex;
					}
					var name = tex != null ? job.Name : "<none>";
					if (reuse != null) {
						res = (VResTexture)reuse;
						res.Unwatch();
						res.SetTexture(tex, name, s.Width, s.Height);
						res.ColorPickerImage = img;
					}
					else {
						res = new VResTexture(manager, device, tex, name, s.Width, s.Height);
						res.ColorPickerImage = img;
					}

					// The status goes to every creator of the resource and also to the requesting
					// creator, which may not be among the resource's creators yet.
					if (fail == null) fail = res;
					foreach (var o in res.Creators) {
						ITextureAsyncStatus x = o as ITextureAsyncStatus;
						if (x != null) x.SetStatus(fail);
					}

					ITextureAsyncStatus creatorStatus = creator as ITextureAsyncStatus;
					if (creatorStatus != null) {
						creatorStatus.SetStatus(fail);
					}
				}

				// File watching for auto-update is set up in both paths, after Unwatch cleared any
				// earlier watch on reused resources.
				if (ps.AutoUpdate)
					res.Watch(ps.URI);

				return res;
			}


			/// <summary>
			/// Gets the resource memory pool.
			/// </summary>
			/// <value>The resource memory pool.</value>
			public MemoryPools ResourceMemoryPool {
				get {
					// Texture resources are counted against video memory.
					return MemoryPools.Video;
				}
			}

			/// <summary>
			/// Gets the performance token.
			/// </summary>
			/// <value>The performance token.</value>
			public Token PerformanceToken => VResourceManager.VResTextureToken;
			#endregion
		}

		/// <summary>
		/// Resource Generator
		/// </summary>
		internal class RG_C4D : IResourceGenerator {
			public static RG_C4D Singleton = new RG_C4D();

			#region IResourceGenerator Members

			//====================================================================================
			public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device) {
				// Resources come from the Cinema4dManager's texture feed rather than from a file
				// load.
				PS_C4D ps = (PS_C4D)parameterSet;
				Cinema4dManager c4dMgr = MachineManager.Local.Cinema4dManager;
				VResTexture res;
				if (reuse != null) {
					// A reused resource is first unregistered from its old tag, and its dispose
					// handler is cleared so the handler for the new tag can be set below.
					if (c4dMgr != null && reuse.ParameterSet is PS_C4D) {
						c4dMgr.UnRegisterTextureResource(((PS_C4D)reuse.ParameterSet).Cinema4dTag, (VResTexture)reuse);
						((VResTexture)reuse).OnDisposeResource = null;
					}
					res = (VResTexture)reuse;
					res.Unwatch();
				}
				else {
					// A new resource starts with a dummy texture handle until the manager supplies
					// the received texture.
					res = new VResTexture(manager, device, new VTexture(TextureHandle.Dummy), "cinema4d_texture");
				}
				// Registration happens only with a manager and a non-empty tag; otherwise the
				// resource keeps its current or dummy texture.
				if (c4dMgr != null && ps.Cinema4dTag != Guid.Empty) {
					c4dMgr.RegisterTextureResource(ps.Cinema4dTag, ps.TextureUsage, res);
					// The handler unregisters the resource under this tag when it is disposed; it
					// is set only when none exists, which is always the case after the reuse step
					// cleared it.
					if (res.OnDisposeResource == null) {
						res.OnDisposeResource = delegate(VResTexture rm) {
							c4dMgr.UnRegisterTextureResource(ps.Cinema4dTag, rm);
						};
					}
				}
				return res;
			}

			//====================================================================================
			public MemoryPools ResourceMemoryPool {
				get {
					return MemoryPools.Video;
				}
			}

			/// <summary>
			/// Gets the performance token.
			/// </summary>
			/// <value>The performance token.</value>
			public Token PerformanceToken => VResourceManager.VResTextureToken;
			#endregion
		}
		#endregion
		#endregion
	}
}
