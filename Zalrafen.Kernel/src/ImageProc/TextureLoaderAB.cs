/*
 * Loads an image file into a pending texture slot and, once a swap is triggered, moves it into the
 * active texture after a number of seconds converted to cluster frames. ValidateComponent2 does
 * the work for each invalidated group: B recomputes the swap length, A requests the texture from
 * the renderer's resource manager, and Z handles a load result passed in through SetStatus and
 * advances any running swap. Results go out through read-only source properties and queued events,
 * and lowercase groups are added to the returned mask to flag what changed. SwapInvoke only
 * records the start frame; the actual exchange happens in a later Z pass.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Drawing;
using System.Drawing.Design;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Nodes;
using Zalrafen.Kernel.Nodes.Material;
using Zalrafen.Kernel.Sys;

namespace Zalrafen.ImageProc
{
	[MetaData]
	public class TextureLoaderAB : TextureBase, IValueGenerator, IDynamicIcon, IUriLoader, IManagedCategories, IExposeToSolidLayer, ITextureAsyncStatus
	{
		/// <summary>
		/// Each V* field is a bindable value assigned to an input or output group in the
		/// constructor; the public properties only read or set these.
		/// </summary>
		private VUri _File;
		private VBoolean _GenMipMaps;
		private VInt32 _Hint;
		private VInt32 _ResizeWidth;
		private VInt32 _ResizeHeight;
		private VSingle _SwapDuration;
		private VBoolean _SwapOnSceneLoad;
		private VInt32 _ImageSizeWidth;
		private VInt32 _ImageSizeHeight;
		private VInt32 _ImageSizeWidthNext;
		private VInt32 _ImageSizeHeightNext;
		private VBoolean _SwapReady;
		private VSingle _SwapProgress;
		private VStaticEvent _Loaded;
		private VStaticEvent _Failed;
		private VStaticEvent _SwapStarted;
		private VStaticEvent _Swaped;
		private VStaticMethod _Swap;

		/// <summary>
		/// Only these three groups are inputs, and ValidateComponent2 handles each in its own
		/// block.
		/// </summary>
		protected override BGroup InputGroups { get { return BGroup.A | BGroup.B | BGroup.Z; } }

		[VBindable]
		[VCategory("Texture")]
		[System.ComponentModel.DefaultValue(null)]
		[Editor("Zalrafen.Designer.UriUITypeEditor, Zalrafen.Designer", typeof(UITypeEditor))]
		[DataPool(DataPoolEx.Images, DataPoolFlags.Favored)]
		[Sort(1)]
		public Uri File
		{
			get { return _File.Value; }
			set { _File.SetValue(value); }
		}

		[VBindable]
		[VCategory("Texture")]
		[System.ComponentModel.DefaultValue(true)]
		[Sort(4)]
		public bool GenMipMaps
		{
			get { return _GenMipMaps.Value; }
			set { _GenMipMaps.SetValue(value); }
		}

		[VBindable]
		[VCategory("Texture")]
		[System.ComponentModel.DefaultValue(GammaAndPremul.Gamma | GammaAndPremul.NonPreMul)]
		[Sort(4)]
		public GammaAndPremul Hint
		{
			get { return (GammaAndPremul)_Hint.Value; }
			set { _Hint.SetValue((int)value); }
		}

		[VBindable]
		[VCategory("Resize")]
		[System.ComponentModel.DefaultValue(VAdvImageResize.Auto)]
		[Sort(1)]
		public VAdvImageResize ResizeWidth
		{
			get { return (VAdvImageResize)_ResizeWidth.Value; }
			set { _ResizeWidth.SetValue((int)value); }
		}

		[VBindable]
		[VCategory("Resize")]
		[System.ComponentModel.DefaultValue(VAdvImageResize.Auto)]
		[Sort(2)]
		public VAdvImageResize ResizeHeight
		{
			get { return (VAdvImageResize)_ResizeHeight.Value; }
			set { _ResizeHeight.SetValue((int)value); }
		}

		[VBindable]
		[VCategory("Swap")]
		[System.ComponentModel.DefaultValue(1.0f)]
		[MinMax(0.0f)]
		[Sort(2)]
		[Unit("s")]
		public float SwapDuration
		{
			get { return _SwapDuration.Value; }
			set { _SwapDuration.SetValue(value); }
		}

		[VBindable]
		[VCategory("Swap")]
		[System.ComponentModel.DefaultValue(true)]
		[Sort(3)]
		public bool SwapOnSceneLoad
		{
			get { return _SwapOnSceneLoad.Value; }
			set { _SwapOnSceneLoad.SetValue(value); }
		}

		[VBindable(VBindableSupport.Source)]
		[VCategory("ImageSize")]
		[Sort(1)]
		public int ImageSizeWidth
		{
			get { return _ImageSizeWidth.Value; }
		}

		[VBindable(VBindableSupport.Source)]
		[VCategory("ImageSize")]
		[Sort(2)]
		public int ImageSizeHeight
		{
			get { return _ImageSizeHeight.Value; }
		}

		[VBindable(VBindableSupport.Source)]
		[VCategory("ImageSize")]
		[Sort(1)]
		public int ImageSizeWidthNext
		{
			get { return _ImageSizeWidthNext.Value; }
		}

		[VBindable(VBindableSupport.Source)]
		[VCategory("ImageSize")]
		[Sort(2)]
		public int ImageSizeHeightNext
		{
			get { return _ImageSizeHeightNext.Value; }
		}

		[VBindable(VBindableSupport.Source)]
		[VCategory("Texture")]
		public VResTexture TextureNext
		{
			get { return (VResTexture)_TextureNext.Value; }
		}
		internal VResourceProperty TextureNextProperty { get { return _TextureNext; } }
		/// <summary>
		/// Holds the loaded texture waiting to be swapped in; it is set to null once the swap
		/// completes.
		/// </summary>
		protected VResourceProperty _TextureNext;

		[VBindable(VBindableSupport.Source)]
		[VCategory("Status")]
		[Sort(2)]
		public bool SwapReady
		{
			get { return _SwapReady.Value; }
		}

		[VBindable(VBindableSupport.Source)]
		[VCategory("Status")]
		[Sort(2)]
		public float SwapProgress
		{
			get { return _SwapProgress.Value; }
		}

		/// <summary>
		/// Deserialize sets justLoaded and the first A validation consumes it. immediateSwap makes
		/// a running swap finish without waiting. swapIsRunning, swapStartFrame and
		/// swapDurationInFrames drive the frame count in the Z block.
		/// </summary>
		private bool justLoaded;
		private bool immediateSwap;
		private bool swapIsRunning;
		private ulong swapStartFrame;
		private ulong swapDurationInFrames;

		/// <summary>
		/// Load result set through SetStatus. A VResTexture is treated as a finished load; anything
		/// else is a failure and is logged as an Exception when it is one. It is cleared after
		/// processing.
		/// </summary>
		internal object Status;

        /// <summary>
        /// Referenced by name in the VStaticMethod created in the constructor, so renaming it
        /// breaks the Swap method. It records the current cluster frame as the start and fires
        /// SwapStarted; the Z block of ValidateComponent2 handles progress and the exchange.
        /// </summary>
        [VCategory("Swap")]
		private void SwapInvoke(object sender, EventArgs e)
		{
			swapIsRunning = true;
			swapStartFrame = VCommonRemoting2.Renderer.ClusterFrameCounter;

			_SwapStarted.EnqueueFire(EventArgs.Empty);
		}

		public TextureLoaderAB(VSite site, string name) : base(site, name)
		{
			_File = new VUri(BGroup.A, this);
			// The source is the internal checker image until a file is set.
			_File.Value = System.UriEx.FromAbsoluteUri("internal://Images/checker.png");
			_File.Favored = true;

			_GenMipMaps = new VBoolean(BGroup.A, this, true);

			_ResizeWidth = new VInt32(BGroup.A, this, (int) VAdvImageResize.Auto);
			_ResizeHeight = new VInt32(BGroup.A, this, (int) VAdvImageResize.Auto);

			_ImageSizeWidth = new VInt32(BGroup.z, this, 0);
			_ImageSizeHeight = new VInt32(BGroup.z, this, 0);
			_ImageSizeWidthNext = new VInt32(BGroup.z, this, 0);
			_ImageSizeHeightNext = new VInt32(BGroup.z, this, 0);

			_SwapDuration = new VSingle(BGroup.B, this, 1f);
			_SwapOnSceneLoad = new VBoolean(BGroup.B, this, true);
            _Swap = new VStaticMethod(BGroup.B, this, "Swap", "SwapInvoke", true);

			_Loaded = new VStaticEvent(BGroup.z, this, "Loaded", "Status");
			_Failed = new VStaticEvent(BGroup.z, this, "Failed", "Status");
			_SwapStarted = new VStaticEvent(BGroup.z, this, "SwapStarted", "Status");
			_Swaped = new VStaticEvent(BGroup.z, this, "Swaped", "Status");

			_Hint = new VInt32(BGroup.A, this, (int)(GammaAndPremul.Gamma | GammaAndPremul.NonPreMul));
			_TextureNext = new VResourceProperty(BGroup.a, this, typeof(VResTexture));

			_SwapReady = new VBoolean(BGroup.b, this, false);
			_SwapProgress = new VSingle(BGroup.b, this, 0.0f);
		}

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);

			// Fields are written in a fixed order after version 1, and Deserialize reads them back
			// in exactly this order, so any new field must be added in both places.
			serializer.WriteVersion(1);
			serializer.Write(_File);
			serializer.Write(_GenMipMaps);
			serializer.Write(_ResizeWidth);
			serializer.Write(_ResizeHeight);
			serializer.Write(_Hint);
			serializer.Write(_SwapDuration);
			serializer.Write(_SwapOnSceneLoad);
			serializer.Write(_Swap);
			serializer.Write(_TextureNext);
			serializer.Write(_ImageSizeWidth);
			serializer.Write(_ImageSizeHeight);
			serializer.Write(_ImageSizeWidthNext);
			serializer.Write(_ImageSizeHeightNext);
			serializer.Write(_SwapReady);
			serializer.Write(_SwapProgress);
			serializer.Write(_Loaded);
			serializer.Write(_Failed);
			serializer.Write(_SwapStarted);
			serializer.Write(_Swaped);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);

			deserializer.ReadVersion(1);
			_File = (VUri)deserializer.ReadObject();
			_GenMipMaps = (VBoolean)deserializer.ReadObject();
			_ResizeWidth = (VInt32)deserializer.ReadObject();
			_ResizeHeight = (VInt32)deserializer.ReadObject();
			_Hint = (VInt32)deserializer.ReadObject();
			_SwapDuration = (VSingle)deserializer.ReadObject();
			_SwapOnSceneLoad = (VBoolean)deserializer.ReadObject();
			_Swap = (VStaticMethod)deserializer.ReadObject();
			_TextureNext = (VResourceProperty)deserializer.ReadObject();
			_ImageSizeWidth = (VInt32)deserializer.ReadObject();
			_ImageSizeHeight = (VInt32)deserializer.ReadObject();
			_ImageSizeWidthNext = (VInt32)deserializer.ReadObject();
			_ImageSizeHeightNext = (VInt32)deserializer.ReadObject();
			_SwapReady = (VBoolean)deserializer.ReadObject();
			_SwapProgress = (VSingle)deserializer.ReadObject();
			_Loaded = (VStaticEvent)deserializer.ReadObject();
			_Failed = (VStaticEvent)deserializer.ReadObject();
			_SwapStarted = (VStaticEvent)deserializer.ReadObject();
			_Swaped = (VStaticEvent)deserializer.ReadObject();

			// Marks the component as freshly loaded, so that the first A validation can bring in
			// the texture at once when SwapOnSceneLoad is on.
			justLoaded = true;
		}

		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			// Converts SwapDuration to frames at the cluster rate, clamped at zero and truncated.
			// For example, 1.0 s at 60/1 gives 60 frames, and 2.0 s at 30000/1001 gives 59.94,
			// stored as 59.
			if ((groups & BGroup.B) != 0)
			{
				int num, den;
				renderer.ClusterClock.GetRate(out num, out den);
				float sec = Math.Max(0.0f, _SwapDuration.Value);
				swapDurationInFrames = (ulong)((sec * num) / den);
			}

			if ((groups & BGroup.A) != 0)
			{

				bool async = true;
				// After a scene load, the texture is requested synchronously and a swap is started
				// with immediateSwap set, so the Z pass replaces the active texture without
				// waiting for SwapDuration.
				if (_SwapOnSceneLoad.Value && justLoaded)
				{
					async = false;
					justLoaded = false;
					immediateSwap = true;
					this.SwapInvoke(this, EventArgs.Empty);
				}

				VResource cur = _TextureNext.Value;
				// The resource manager gets the current pending texture together with the load
				// parameters and returns the texture to use. With async on, the texture may come
				// back indetermined, and its outcome is then handled in the Z block once Status is
				// set.
				VResTexture tex = (VResTexture)renderer.ResourceManager.GetResource(
					this, cur, AdvImageToTexture.RG.Singleton, 
					new AdvImageToTexture.PS(File, false, async, GenMipMaps, this.ResizeWidth, this.ResizeHeight, this.GetHashCode(), false, Hint), 
				    device);

				_TextureNext.SetValue(tex);
				// A determined texture means the load finished in this call, so the result is
				// reported here and any pending Status is dropped. An indetermined texture leaves
				// SwapReady false.
				if (!tex.Indetermined)
				{
                    _ImageSizeWidthNext.SetValue(tex.OriginalWidth);
                    _ImageSizeHeightNext.SetValue(tex.OriginalHeight);

					if (tex.IsValid)
					{
						_Loaded.EnqueueFire(EventArgs.Empty);

						// b is added only when SetValue returns true, and the code uses that
						// result to flag a change of SwapReady.
						if (_SwapReady.SetValue(true))
						{
							groups |= BGroup.b;
						}
					}
					else
					{
						_Failed.EnqueueFire(EventArgs.Empty);

						if (File != null)
						{
							VLog.Error(this, string.Format("Failed to load Image: {0}", File), Status as Exception,
							    VPopup.Never);
						}

						if (_SwapReady.SetValue(false))
						{
							groups |= BGroup.b;
						}
					}

					groups |= BGroup.z;
					Status = null;
				}
				else if (_SwapReady.SetValue(false))
				{
					groups |= BGroup.b;
				}

				// TextureNext was reassigned, so its output group is always flagged.
				groups |= BGroup.a;
			}

			if ((groups & BGroup.Z) != 0)
			{
				// Repeats the A block's outcome handling for a result that arrived later. It first
				// clears Indetermined and updates the resource manager's GPU memory values for the
				// texture.
				if (Status != null)
				{
					if (Status is VResTexture)
					{
                        VResTexture tex = (VResTexture) Status;

					    if (tex.Indetermined)
					    {
					        tex.Indetermined = false;
					        renderer.ResourceManager.UpdateGPUMemoryValues(tex, false);
					    }
					    _ImageSizeWidthNext.SetValue(tex.OriginalWidth);
					    _ImageSizeHeightNext.SetValue(tex.OriginalHeight);

						if (tex.IsValid)
						{
							_Loaded.EnqueueFire(EventArgs.Empty);

							if (_SwapReady.SetValue(true))
							{
								groups |= BGroup.b;
							}
						}
						else
						{
							_Failed.EnqueueFire(EventArgs.Empty);

							if (File != null)
							{
								VLog.Error(this, string.Format("Failed to load Image: {0}", File), Status as Exception,
								    VPopup.Never);
							}

							if (_SwapReady.SetValue(false))
							{
								groups |= BGroup.b;
							}
						}
					}
					else
					{
						// A status that is not a texture counts as a failure: pending sizes go to
						// zero, and the status is logged as the exception when it is one.
						_ImageSizeWidthNext.SetValue(0);
						_ImageSizeHeightNext.SetValue(0);

						_Failed.EnqueueFire(EventArgs.Empty);
						if (_SwapReady.SetValue(false))
						{
							groups |= BGroup.b;
						}

						if (File != null)
						{
							VLog.Error(this, string.Format("Failed to load Image: {0}", File), Status as Exception,
							    VPopup.Never);
						}
					}

					groups |= BGroup.z;
					groups |= BGroup.a;
					Status = null;
				}

				if (swapIsRunning)
				{
					// Counts the frames elapsed since SwapInvoke. With a duration of 0 frames the
					// comparison is true on the first pass, so the division below never sees zero.
					ulong currentFrame = renderer.ClusterFrameCounter - swapStartFrame;
					if (currentFrame >= swapDurationInFrames || immediateSwap)
					{
						VResTexture newTexture = (VResTexture)_TextureNext.Value;
						VResTexture currentTexture = (VResTexture) _Texture.Value;
						// The previous active texture is released to its resource manager before
						// it is replaced.
						if (currentTexture != null) currentTexture.ResourceManager.UngetResource(this, currentTexture);
						                
						_Texture.SetValue(newTexture);
						_ImageSizeWidth.SetValue(newTexture != null ? newTexture.OriginalWidth : 0);
						_ImageSizeHeight.SetValue(newTexture != null ? newTexture.OriginalHeight : 0);

						_TextureNext.SetValue(null);
						_ImageSizeWidthNext.SetValue(0);
						_ImageSizeHeightNext.SetValue(0);

						// Progress ends at 100, and SwapReady goes false because the pending slot
						// is now empty.
						_SwapProgress.SetValue(100.0f);
						_SwapReady.SetValue(false);

						_Swaped.EnqueueFire(EventArgs.Empty);

						swapIsRunning = false;
						immediateSwap = false;
						groups |= BGroup.a | BGroup.b | BGroup.z;
					}
					else
					{
						// While running this is a percentage from 0 to 100, matching the 100 set
						// at the end. Example: frame 45 of 90 gives 50.
						_SwapProgress.SetValue(((float) currentFrame/swapDurationInFrames)*100.0f);

						groups |= BGroup.b;
					}
				} else if (_SwapProgress.SetValue(0.0f)) groups |= BGroup.b;
			}


			return groups;
		}

		/// <summary>
		/// Uses the active texture's icon when it has one, otherwise the class icon.
		/// </summary>
		public Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
		{
			VResTexture texture = this.Texture;
			if (texture != null)
			{
				Image image = texture.GetIcon(renderer);
				if (null != image)
				{
					return image;
				}
			}

			return classIconProvider.GetClassIcon(GetType());
		}

		#region IUriLoader Members

		/// <summary>
		/// In the optimization context the module helper decides the URIs. Otherwise the file URI
		/// is reported only when it should be serialized.
		/// </summary>
		Uri[] IUriLoader.GetURIs(Zalrafen.Kernel.IO.UriManager uriManager, object context)
		{
			if (context == VModule.OptimizationContext)
			{
				return VModule.OptimizeUriLoader(_File);
			}
			if (_File == null || !_File.ShouldSerializeUri()) return null;
			return new Uri[] { _File.Value };
		}

		/// <summary>
		/// Replaces File only when it is not bound, and invalidates its group so the A block
		/// reloads. It returns true in every case.
		/// </summary>
		public bool SetNewUri(Uri newUri, Uri oldUri, bool test)
		{
			if (!_File.IsBound)
			{
				_File.SetValue(newUri);
				this.Invalidate(_File.BGroup);
			}
			return true;
		}

		#endregion

		/// <summary>
		/// Stores the result that the next Z validation processes; it does not invalidate anything
		/// itself.
		/// </summary>
		public void SetStatus(object newStatus)
		{
			Status = newStatus;
		}

		public override string GetToolTip()
		{
			return _File.Value != null ? _File.Value.LocalPath : base.GetToolTip();
		}




		#region IManagedCategories Members

		public bool CanSort
		{
			get { return true; }
		}

		/// <summary>
		/// Sets the category order for the property view; Status and ImageSize are not listed.
		/// </summary>
		[Localizable(false)]
		private static readonly string[] SORTED = new string[3]
		{
			"Texture",
			"Resize",
			"Swap",
		};

		public string[] GetSortedCats()
		{
			return SORTED;
		}
		public string[] GetDefaultCollapsed()
		{
			return null;
		}

		#endregion
		#region IExposeToSolidLayer Members
		/// <summary>
		/// Only File and Hint are exposed.
		/// </summary>
		void IExposeToSolidLayer.ExposeToSolidLayer()
		{
			_File.Expose();
			_Hint.Expose();
		}

		#endregion
	}
}
