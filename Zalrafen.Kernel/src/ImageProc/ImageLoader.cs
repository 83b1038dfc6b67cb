/*
 * Loads an image from a URI through the renderer's resource manager and exposes the decoded image,
 * its width, height and pixel format as bindable outputs. File and AutoUpdate sit in input group
 * A, and the image, size and format outputs sit in group a. When group A is invalid,
 * ValidateComponent2 asks the resource manager for a resource built by ImageResourceGenerator from
 * a PS key holding the URI and the AutoUpdate flag. It then copies the loaded image's size and
 * format into the outputs and adds group a to the returned groups. The class also supplies an
 * icon, URI listing and rewriting through IUriLoader, a tooltip, and a resolve step that copies
 * its settings onto a texture loader.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Design;
using System.IO;
using System.ComponentModel;
using System.Windows.Forms;
using System.Runtime.Serialization;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Tools;
using Zalrafen.Kernel;
using Zalrafen.Kernel.MetaData;
using Atalasoft.Imaging;
using Atalasoft.Imaging.Codec;
using Atalasoft.Imaging.ImageProcessing;
using PixelFormat = System.Drawing.Imaging.PixelFormat;

namespace Zalrafen.ImageProc
{
	using Nodes = Zalrafen.Kernel.MetaData.Nodes;
	[MetaData]
	public class ImageLoader : ImageProvider, IDynamicIcon, IUriLoader
	{
		/// <summary>
		/// Holds the VResImage returned by the resource manager; it is passed back into GetResource
		/// on each reload together with the new PS key.
		/// </summary>
		private VResourceProperty _Image;
		private VInt32 _Width;
		private VInt32 _Height;
		private VInt32 _Format;
		private VUri _File;
		private VBoolean _AutoUpdate;

        #region Properties
		
		[VBindable(VBindableSupport.Source)]
		[VCategory("Image")]
		public VResImage Image
		{
			get {return (VResImage) _Image.Value;}
		}

		[VBindable(VBindableSupport.Source)]
		[VCategory("Size")]
		[DefaultValue(null)]
		[Sort(1)]
		public int Width
		{
			get {return _Width.Value;}
		}

		[VBindable(VBindableSupport.Source)]
		[VCategory("Size")]
		[DefaultValue(null)]
		[Sort(2)]
		public int Height
		{
			get {return _Height.Value;}
		}

		[VBindable(VBindableSupport.Source)]
		[VCategory("Image")]
		[Sort(3)]
		public PixelFormat Format
		{
			// Width stays 0 until an image has loaded and after a failed load, so Format reports
			// Undefined then instead of converting the stored 0.
			get {return _Width.Value > 0 ? ToGdiPixelFormat ((Atalasoft.Imaging.PixelFormat) _Format.Value) : PixelFormat.Undefined;}
		}

		/// <summary>
		/// Maps Atalasoft pixel formats to System.Drawing ones. Every format without a case, CMYK
		/// among them, yields Undefined.
		/// </summary>
		internal static PixelFormat ToGdiPixelFormat (Atalasoft.Imaging.PixelFormat format)
		{
			switch (format)
			{
				case Atalasoft.Imaging.PixelFormat.Pixel1bppIndexed:    return PixelFormat.Format1bppIndexed;
				case Atalasoft.Imaging.PixelFormat.Pixel4bppIndexed:    return PixelFormat.Format4bppIndexed;
				case Atalasoft.Imaging.PixelFormat.Pixel8bppIndexed:    return PixelFormat.Format8bppIndexed;
				// System.Drawing has no 8bpp grayscale format, so grayscale is reported as 8bpp
				// indexed.
				case Atalasoft.Imaging.PixelFormat.Pixel8bppGrayscale:  return PixelFormat.Format8bppIndexed;
				case Atalasoft.Imaging.PixelFormat.Pixel16bppGrayscale: return PixelFormat.Format16bppGrayScale;
				case Atalasoft.Imaging.PixelFormat.Pixel24bppBgr:       return PixelFormat.Format24bppRgb;
				case Atalasoft.Imaging.PixelFormat.Pixel32bppBgr:       return PixelFormat.Format32bppRgb;
				case Atalasoft.Imaging.PixelFormat.Pixel32bppBgra:      return PixelFormat.Format32bppArgb;
				case Atalasoft.Imaging.PixelFormat.Pixel48bppBgr:       return PixelFormat.Format48bppRgb;
				case Atalasoft.Imaging.PixelFormat.Pixel64bppBgra:      return PixelFormat.Format64bppArgb;
				default:                                                return PixelFormat.Undefined;
			}
		}

        /// <summary>
		/// Returns or sets the current Uri of the Image. This can also be used to bind to
		/// a new image.
		/// </summary>
		[VBindable]
		[VCategory("Asset")]
		[DefaultValue(null)]
		[Editor("Zalrafen.Designer.UriUITypeEditor, Zalrafen.Designer", typeof(UITypeEditor))]
		[DataPool(DataPoolEx.Images)]
		[Sort(1)]
		public Uri File
		{
			get {return _File.Value;}
			// File belongs to group A, the group whose invalidation makes ValidateComponent2
			// reload the image.
			set {_File.SetValue (value);}
		}

		[VBindable]
		[VCategory("Asset")]
		[DefaultValue(false)]
		[Sort(2)]
        public bool AutoUpdate
		{
			get {return _AutoUpdate.Value;}
			set {_AutoUpdate.SetValue (value);}
		}
        #endregion

		public ImageLoader (VSite site, string name) : base (site, name)
		{
			// Inputs are created in group A and outputs in group a. File starts at the internal
			// checker image, so a new loader shows that picture until it is given another URI.
			_File       = new VUri (BGroup.A, this);
			_File.Value = System.UriEx.FromAbsoluteUri ("internal://Images/checker.png");
			
			_AutoUpdate = new VBoolean (BGroup.A, this, false);

			// The outputs start at 0, which makes Width, Height and Format read as empty until the
			// first validation.
			_Image  = new VResourceProperty (BGroup.a, this, typeof (VResImage));
			_Width  = new VInt32           (BGroup.a, this, 0);
			_Height = new VInt32           (BGroup.a, this, 0);
            _Format = new VInt32           (BGroup.a, this, 0);
			
			_File.Favored = true;
		}
		
		protected override BGroup InputGroups {get {return BGroup.A;}}

        		
		/// <summary>
		/// Writes the six members after version 1 in a fixed order: Image, File, AutoUpdate, Width,
		/// Height, Format. Deserialize reads them back in the same order, so the two methods must
		/// be changed together.
		/// </summary>
		protected override void Serialize (ISerializer serializer, StreamingContext context)
		{
			base.Serialize (serializer, context);
			
			serializer.WriteVersion (1);
			serializer.Write (_Image);
			serializer.Write (_File);
			serializer.Write (_AutoUpdate);
			serializer.Write (_Width);
			serializer.Write (_Height);
			serializer.Write (_Format);
		}

		protected override void Deserialize (IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize (deserializer, context);

			deserializer.ReadVersion (1);
			// The deserialized objects replace the instances created in the constructor.
			_Image      = (VResourceProperty) deserializer.ReadObject ();
			_File       = (VUri)  deserializer.ReadObject ();
			_AutoUpdate = (VBoolean)  deserializer.ReadObject ();
			_Width      = (VInt32)  deserializer.ReadObject ();
			_Height     = (VInt32)  deserializer.ReadObject ();
			_Format     = (VInt32)  deserializer.ReadObject ();
		}


		/// <summary>
		/// Parameter set for the resource request. GenerateResource receives it boxed as a
		/// ValueType and casts it back to PS, so the struct must carry every input that affects the
		/// loaded image.
		/// </summary>
		private struct PS : IResourceMessage, IResourcePSName
		{
			public Uri URI;
			public bool AutoUpdate;
						
			public PS (Uri URI, bool AutoUpdate)
			{
				this.URI = URI;
				this.AutoUpdate = AutoUpdate;
			}
            
			[System.ComponentModel.Localizable (false)]
			public override string ToString ()
			{
				// A null URI is printed as "<null>" so the text stays readable when no file is
				// set.
				return string.Format ("PS ImageLoader ({0}, {1})", URI != null ? URI.ToString () : "<null>", AutoUpdate);
			}

			public ResourceMessageEventArgs GetMessage ()
			{
				return new ResourceMessageEventArgs (Nodes.ImageResourceGenerator_Progress_loading_image_0, URI != null ? URI.ToString() : "<null>");
			}

			public string GetResourcePSName ()
			{
				return string.Format ("Image Loader: {0}", URI != null ? URI.ToString () : "<empty>");
			}
		}        

		protected override BGroup ValidateComponent2 (VRenderer renderer, VDevice device, BGroup groups)
		{
			// Reloads only when an input in group A changed; otherwise the incoming groups are
			// returned untouched.
			if ((groups & BGroup.A) != 0)
			{
				// Passes the current resource together with a PS built from the present File and
				// AutoUpdate values; the result replaces the stored resource.
				_Image.Value = renderer.ResourceManager.GetResource (this, _Image.Value, ImageResourceGenerator.Singleton, new PS (_File.Value, _AutoUpdate.Value));

                AtalaImage textureImage = null;
                // A missing or invalid resource, or one whose value is not an AtalaImage, leaves
                // textureImage null, which zeroes all three outputs.
                if (_Image.Value != null && _Image.Value.IsValid)
                    textureImage = _Image.Value.Value as AtalaImage;
                
                _Width.Value  =  textureImage != null ? textureImage.Width : 0;
                _Height.Value =  textureImage != null ? textureImage.Height : 0;
                _Format.Value =  textureImage != null ? (int) textureImage.PixelFormat : 0;

                // Flags group a as changed so that bindings on Image, Width, Height and Format are
                // refreshed.
                groups |= BGroup.a;
            }
			return groups;
		}

		private class ImageResourceGenerator : IResourceGenerator
		{
			/// <summary>
			/// Single shared instance, which the validation path passes to every resource request.
			/// </summary>
			public static ImageResourceGenerator Singleton = new ImageResourceGenerator ();

			public VResource GenerateResource (IVComponent creator, VResourceManager manager, VResource reuse, System.ValueType parameterSet, VDevice device)
			{
				PS PS     = (PS) parameterSet;
				AtalaImage image  = null;

                string name = null;

                // With no URI nothing is loaded: image and name stay null, and an empty VResImage
                // is still returned.
                if (PS.URI != null)
                {
                    name = PS.URI.ToString();

                    if (manager.Renderer.Progress != null)
                        manager.Renderer.Progress.Message(Nodes.ImageResourceGenerator_Progress_loading_image_0, PS.URI);
                    try
                    {
                        using (Stream stream = manager.Renderer.UriManager.GetReadStream(PS.URI))
                        {
                            // getting the extension
                            try
                            {
                                // The decoder is chosen from the URI's extension. For example,
                                // ".TGA" matches case-insensitively and uses the TGA loader,
                                // ".png" uses a PngDecoder, and ".dds" only logs a warning. Any
                                // exception here is swallowed so that the generic decode below is
                                // still attempted.
                                string extension = Path.GetExtension(PS.URI.ToString());

                                // if is tga then try to load as targa
                                if (string.Equals(extension, ".tga", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    image = AtalaImageProcessing.LoadTGAImage(stream, null);
                                }
                                else if (string.Equals(extension, ".png", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    image = new AtalaImage(stream, 0, new PngDecoder(1.0), null);
                                }
                                else if (string.Equals(extension, ".dds", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    VLog.Warning(creator, "It should be avoided to load DDS Textures with the Image Loader to prevent errors. Use the Texture Loader instead!", VPopup.DesignOnly);
                                }
                            }
                            catch
                            {
                            }
                            try
                            {
                                // When no decoder was chosen by extension, or that decoder failed,
                                // the image is decoded with the generic constructor.
                                if (image == null)
                                    image = new AtalaImage(stream, null);
                                // convert unsupported pixel formats
                                switch (image.PixelFormat)
                                {
                                    // 48-bit RGB and 64-bit RGBA are converted to 32-bit BGRA, and
                                    // 32-bit CMYK to 24-bit BGR. Every other format is kept as
                                    // decoded. The warnings use VPopup.Never, so they only go to
                                    // the log.
                                    case Atalasoft.Imaging.PixelFormat.Pixel48bppBgr:
                                        VLog.Warning(creator, string.Format("converting {0} from RGB-48 into RGBA-32 pixel format", PS.URI), VPopup.Never);
                                        image = AtalaImageProcessing.ApplyImageCommand(image, new ChangePixelFormatCommand(Atalasoft.Imaging.PixelFormat.Pixel32bppBgra), false);
                                        break;
                                    case Atalasoft.Imaging.PixelFormat.Pixel64bppBgra:
                                        VLog.Warning(creator, string.Format("converting {0} from RGBA-64 into RGBA-32 pixel format", PS.URI), VPopup.Never);
                                        image = AtalaImageProcessing.ApplyImageCommand(image, new ChangePixelFormatCommand(Atalasoft.Imaging.PixelFormat.Pixel32bppBgra), false);
                                        break;
                                    case Atalasoft.Imaging.PixelFormat.Pixel32bppCmyk:
                                        VLog.Warning(creator, string.Format("converting {0} from CMYK-32 into RGB-24 pixel format", PS.URI), VPopup.Never);
                                        image = AtalaImageProcessing.ApplyImageCommand(image, new ChangePixelFormatCommand(Atalasoft.Imaging.PixelFormat.Pixel24bppBgr), false);
                                        break;
                                }
                            }
                            catch (Atalasoft.Imaging.AtalasoftLicenseException)
                            {
                                
                                // If there is a license issue, use .NET to open the image.
                                Bitmap bitmap = (Bitmap) System.Drawing.Image.FromStream(stream);

                                // Clone the image using .NET, interpreting RGBA64 as RGBA and RGB48 as RGB.
                                if (bitmap.PixelFormat == PixelFormat.Format64bppArgb || bitmap.PixelFormat == PixelFormat.Format64bppPArgb)
                                {
                                    // Both straight and premultiplied 64-bit ARGB are cloned to
                                    // 32-bit ARGB, and 48-bit RGB to 24-bit RGB, mirroring the
                                    // conversions done on the Atalasoft path.
                                    bitmap = bitmap.Clone(new Rectangle(0, 0, bitmap.Width, bitmap.Height), PixelFormat.Format32bppArgb);
                                }
                                else if (bitmap.PixelFormat == PixelFormat.Format48bppRgb)
                                {
                                    bitmap = bitmap.Clone(new Rectangle(0, 0, bitmap.Width, bitmap.Height), PixelFormat.Format24bppRgb);
                                }
                                
                                // The GDI bitmap is only an intermediate step; it is disposed once
                                // the AtalaImage has been created from it.
                                image = AtalaImage.FromBitmap(bitmap, false);
                                bitmap.Dispose();
                            }
                        }

                        
                    }

                    catch (Exception ex)
                    {
                        // Errors from opening the stream or decoding are logged without a popup. A
                        // resource is still produced with whatever image had been set, which is
                        // null if decoding failed.
                        VLog.Error(creator, string.Format("Failed to load image: {0} ", PS.URI.ToString()), ex, VPopup.Never);
                    }
				}

				VResImage result  = null;

				// A reused resource is first unwatched and then given the new image and name, so a
				// previous file watch does not outlive the change of URI.
				if (reuse == null)
				    result = new VResImage(manager, image, name);
                else
				{
				    result = (VResImage) reuse;
				    result.Unwatch(); // Must unwatch to remove internal resource reference
                    result.SetImage(image, name);
                }

			    // The file is watched only when AutoUpdate is set; without it, later changes to
			    // the file are not picked up.
			    if (PS.AutoUpdate)
					result.Watch(PS.URI);
				return result;
			}

			public MemoryPools ResourceMemoryPool
			{
				get {return MemoryPools.System;}
			}

			public PerfMon.Token PerformanceToken
			{
				get {return VResourceManager.VResTextureToken;}
			}
		}
		
		#region IDynamicIcon Members

		/// <summary>
		/// Returns the loaded image's icon when one exists, and otherwise falls back to the class
		/// icon.
		/// </summary>
		public Image GetImage (IClassIconProvider classIconProvider, VRenderer renderer)
		{
			VResImage I = _Image.Value as VResImage;
			if (I != null)
			{
				Image image = I.GetIcon (renderer);
				if (image != null)
					return image;
			}
			return classIconProvider.GetClassIcon (GetType ());
		}

		#endregion

		#region IUriLoader Members
		
		/// <summary>
		/// In the optimization context the work is delegated to VModule.OptimizeUriLoader.
		/// Otherwise the method returns null when _File is missing or ShouldSerializeUri is false,
		/// and the single File URI in all other cases.
		/// </summary>
		Uri [] IUriLoader.GetURIs (UriManager uriManager, object context)
		{
			if (context == VModule.OptimizationContext)
				return VModule.OptimizeUriLoader (_File);

			if (_File == null || !_File.ShouldSerializeUri ())
				return null;

			return new Uri [] {_File.Value};
		}
		
		/// <summary>
		/// When test is true, the method only reports whether the URI may be replaced: it returns
		/// false when File is bound. When test is false, it sets File and invalidates File's group
		/// (A), which triggers a reload on the next validation.
		/// </summary>
		public bool SetNewUri (Uri newUri, Uri oldUri, bool test)
		{
			if (test == false)
			{
				_File.SetValue (newUri);
				Invalidate (_File.BGroup);
			}
			else
				if (_File.IsBound) return false;
			return true;
		}

		#endregion

		#region Tooltip

		public override string GetToolTip ()
		{
		    // Shows the local path of the file; with no file set, the base tooltip is used.
		    if (_File.Value != null)
		        return _File.Value.LocalPath;
		    return base.GetToolTip ();
		}
		
		#endregion

		// AutoResolve
		[Localizable (false)]
		internal string _AutoResolve(out bool legacyPNG, AdvImageToTexture textureLoader = null)
		{
		    // Returns null on success or a reason string on failure. legacyPNG becomes true only
		    // when a texture loader is given and File ends in ".png".
		    legacyPNG = false;

			if (!ResolveHelper.IsType<ImageLoader> (this))
				return "Invalid Type";

			VBinding [] ic;
			VBinding [] ib;
			// The bindings collected in ib are used later to move the AutoUpdate and File bindings
			// onto the texture loader.
			if (ResolveHelper.IsAnyBound (this, new string [] {"Image"}, out ib, out ic, "AutoUpdate", "File"))
				return "Too many bindings on Image Loader";

			if (ResolveHelper.IsExposed (_AutoUpdate))
			    return "AutoUpdate exposed";
			
			if (ResolveHelper.IsExposed (_File))
				return "File exposed";
            
            // Without a texture loader, the method only runs the checks above and copies nothing.
            if (textureLoader != null)
            {
                textureLoader.AutoUpdate = this.AutoUpdate;

                // reset File Uri on texture loader
                Uri fileUri = this.File;
                textureLoader.File = fileUri; 
                               
                // check for PNG
                if (fileUri != null)
                {
                    string extension = Path.GetExtension(fileUri.ToString());
                    if (string.Equals(extension, ".png", StringComparison.InvariantCultureIgnoreCase))
                    {
                        legacyPNG = true;
                    }
                }

                // Rebinds AutoUpdate and File on the texture loader, using the bindings collected
                // in ib, after their values have been copied.
                ResolveHelper.ReBind(textureLoader, "AutoUpdate", this, "AutoUpdate", ib);
                ResolveHelper.ReBind(textureLoader, "File", this, "File", ib);
            }
            
            return null;
        }
	}
}
