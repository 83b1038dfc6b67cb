/*
 * Loads an image from a URI into a renderer-managed VResImage and publishes its width, height and
 * pixel format as output values. File and AutoUpdate are inputs in the Render group. When that
 * group is validated, ValidateComponent2 asks the renderer's resource manager for a resource built
 * by the nested generator. The request passes a parameter struct holding the URI and the
 * AutoUpdate flag. The generator decodes the stream, converts CMYK images to 24-bit BGR, and
 * either fills a new VResImage or refills the previous one, optionally watching the URI. Serialize
 * and Deserialize must handle the six property objects in the same order.
 */
using System;
using System.Drawing;
using System.Drawing.Design;
using System.Runtime.Serialization;
using System.ComponentModel;
using Atalasoft.Imaging;
using Atalasoft.Imaging.ImageProcessing;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using System.Diagnostics.CodeAnalysis;

namespace Zalrafen.ImageProc
{
    [ClassIcon ("Icons.ImageLoader.png", "Zalrafen.Nodes.Design")]
    [VToolBoxItem ("Image Loader", "Image Loader", "Icons.ImageLoader.png", "Zalrafen.Nodes.Design",
        ParentItem = typeof(SetTexture), BaseItem=typeof(ImageProvider))]
    [Category ("Texture")]
    public class ImageLoader : ImageProvider, IDynamicIcon, IUriLoader
    {
        private VResourceProperty _Image;
        private VUri _File;
        private VBoolean _AutoUpdate;
        /// <summary>
        /// Output values: each is reset to 0 when no valid image is loaded, and _Format holds the
        /// pixel format as an int.
        /// </summary>
        private VInt32 _Width, _Height, _Format;

        /// <summary>
        /// Render is the same group that _File and _AutoUpdate are constructed with, so these input
        /// properties fall under the group ValidateComponent2 checks for.
        /// </summary>
        protected override BGroup InputGroups { get { return BGroup.Render; } }

        [Category("Image")]
        [VBindable (VBindableSupport.Get)]
        public VResImage Image { get { return (VResImage) _Image.Value; } }

        [DefaultValue(null)]
        [Category("Size")]
        [VBindable (VBindableSupport.Get)]
        [Sort(1)]
        public int Width { get { return _Width.Value;  } }

        [DefaultValue(null)]
        [Category("Size")]
        [VBindable (VBindableSupport.Get)]
        [Sort(2)]
        public int Height { get { return _Height.Value; } }

        [Category("Image")]
        [VBindable (VBindableSupport.Get)]
        [Sort(3)]
        public System.Drawing.Imaging.PixelFormat Format { get { return (System.Drawing.Imaging.PixelFormat) _Format.Value; } }

        [Category("Asset")]
        [VBindable]
        [Editor("Zalrafen.Designer.UriUITypeEditor, Zalrafen.Designer", typeof(UITypeEditor))]
        [DefaultValue(null)]
        [Sort(1)]
        [DataPool (DataPool.Asset)]
        public ZalrafenUri File
        {
            get { return _File.Value; }
            // Goes through SetValue rather than replacing the property object, so the object stays
            // bound to this component and its Render group.
            set { _File.SetValue(value); }
        }

        [Category("Asset")]
        [VBindable]
        [DefaultValue (false)]
        [Sort(2)]
        public bool AutoUpdate
        {
            get { return _AutoUpdate.Value; }
            set { _AutoUpdate.SetValue (value); }
        }

        public ImageLoader (VSite site, string name)
            : base (site, name)
        {
            // Inputs belong to Render and results to Output, which is how ValidateComponent2 tells
            // reload work apart from published results.
            _File = new VUri(BGroup.Render, this);
            _AutoUpdate = new VBoolean(BGroup.Render, this, false);
            _Image = new VResourceProperty (BGroup.Output, this, typeof (VResImage));
            _Width = new VInt32 (BGroup.Output, this, 0);
            _Height = new VInt32 (BGroup.Output, this, 0);
            _Format = new VInt32 (BGroup.Output, this, 0);
            _File.Favored = true;
        }

        protected override void Serialize (ISerializer serializer, StreamingContext context)
        {
            base.Serialize (serializer, context);

            // The version and the write order form the stored layout, and Deserialize reads them
            // back in exactly this sequence.
            serializer.WriteVersion(1);
            serializer.Write(_Image);
            serializer.Write(_File);
            serializer.Write(_AutoUpdate);
            serializer.Write(_Width);
            serializer.Write(_Height);
            serializer.Write(_Format);
        }

        protected override void Deserialize (IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize (deserializer, context);

            deserializer.ReadVersion(1);
            // Each property object is replaced by the deserialized instance, so the casts depend
            // on the write order in Serialize.
            _Image = (VResourceProperty)deserializer.ReadObject ();
            _File = (VUri)deserializer.ReadObject ();
            _AutoUpdate = (VBoolean) deserializer.ReadObject ();
            _Width = (VInt32) deserializer.ReadObject ();
            _Height = (VInt32) deserializer.ReadObject ();
            _Format = (VInt32) deserializer.ReadObject ();
        }

        /// <summary>
        ///   Validate ImageProvider Entry.
        /// </summary>
        protected override BGroup ValidateComponent2 (VRenderer renderer, VDevice device, BGroup groups)
        {
            // Reloading only happens when the Render bit is among the groups being validated, and
            // other groups pass through unchanged.
            if ((groups & BGroup.Render) != BGroup.None)
            {
                // The current resource is passed back as the reuse candidate, and the parameter
                // struct carries the URI and AutoUpdate value the generator will receive.
                _Image.Value = renderer.ResourceManager.GetResource(this, _Image.Value, 
                                                                    ImageResourceGenerator.Singleton, 
                                                                    new PS(_File.Value, _AutoUpdate.Value));

                // The image stays null if there is no resource, if it is invalid, or if its value
                // is not an AtalaImage, which leads to zero outputs.
                AtalaImage image = _Image.Value != null && _Image.Value.IsValid ? _Image.Value.Value as AtalaImage : null;

                _Width.Value  = image != null ? image.Width : 0;
                _Height.Value = image != null ? image.Height : 0;
                _Format.Value = image != null ? (int) image.BitmapMirror.PixelFormat : 0;
                // Adds the Output bit to the returned groups because width, height, format and
                // image may all have changed.
                groups |= BGroup.Output;
            }

            return groups;
        }

        /// <summary>
        /// Shows the loaded image's icon when one is available, and otherwise falls back to the
        /// class icon for this type.
        /// </summary>
        public Image GetImage (IClassIconProvider classIconProvider, VRenderer renderer)
        {
            VResImage iconImage = _Image.Value as VResImage;
            if (iconImage != null)
            {
                Image icon = iconImage.GetIcon (renderer);
                if (icon != null)
                    return icon;
            }
            return classIconProvider.GetClassIcon(GetType ());
        }

        #region IUriLoader Members

        ZalrafenUri[] IUriLoader.GetURIs (UriManager uriManager)
        {
            // Returns null when there is no file property or its URI is not to be serialized, and
            // otherwise returns a single-element array.
            if (_File == null || !_File.ShouldSerializeUri())
                return null;
            return new ZalrafenUri[]{_File.Value};
        }

        #endregion

        #region Internal Classes

        /// <summary>
        /// Parameter set handed to the generator, with ToString and GetMessage describing the
        /// request by its URI or "&lt;null&gt;".
        /// </summary>
        private struct PS : IResourceMessage
        {
            public ZalrafenUri URI;
            public bool AutoUpdate;

            public PS (ZalrafenUri URI, bool AutoUpdate)
            {
                this.URI = URI;
                this.AutoUpdate = AutoUpdate;
            }

            public override string ToString ()
            {
                return string.Format("PS ImageLoader ({0}, {1})"
                    , URI != null ? URI.ToString () : "<null>", AutoUpdate );
            }

            public ResourceMessageEventArgs GetMessage ()
            {
                return new ResourceMessageEventArgs ("Loading Image {0}", 
                    URI != null ? URI.ToString () : "<null>");
            }
        }

        // simple resource generator does nothing more then create an VResImage to pass on
        // image downstream
        private class ImageResourceGenerator : IResourceGenerator
        {
            [SuppressMessage("Microsoft.Usage", "CA2201:DoNotRaiseReservedExceptionTypes"), 
             SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
            public VResource GenerateResource (IVComponent creator, VResourceManager manager,
                                               VResource reuse, ValueType parameterSet,
                                               VDevice device)
            {
                // The cast relies on ValidateComponent2 always passing this struct type.
                PS ps = (PS) parameterSet;
                AtalaImage image = null;
                String filename = null;

                if (ps.URI != null)
                {
                    filename = ps.URI.ToString ();
                    // Reporting progress is optional, since the renderer may have no progress
                    // sink.
                    if(manager.Renderer.Progress != null) manager.Renderer.Progress.Message ("Loading Image {0}", ps.URI);

                    try
                    {
                        using (System.IO.Stream stream = manager.Renderer.UriManager.GetReadStream (ps.URI))
                        {
                            // The stream is disposed when the using block ends, after any
                            // conversion has run.
                            image = new AtalaImage (stream, null);

                            // Convert 32bppCMYK to 24bppBGR
                            if (image.PixelFormat == Atalasoft.Imaging.PixelFormat.Pixel32bppCmyk)
                            {
                                ChangePixelFormatCommand cpfc = new ChangePixelFormatCommand (Atalasoft.Imaging.PixelFormat.Pixel24bppBgr);
                                // A command that processes in place modifies image directly, while
                                // otherwise the returned converted image replaces it.
                                if (cpfc.InPlaceProcessing)
                                    cpfc.ApplyToImage (image);
                                else
                                    image = cpfc.ApplyToImage (image);
                            }
                        }

                    }
                    catch (Exception e)
                    {
                        // Errors are logged and not rethrown, and a resource is still returned,
                        // with a null image if decoding failed.
                        VLog.Error("ImageLoader", "Failed to load image.", e);
                    }
                }

                VResImage image2ReuseOrCreate = null;

                // Without a previous resource a new one is created, possibly holding a null image
                // and filename when no URI was given.
                if (reuse == null)
                {
                    image2ReuseOrCreate = new VResImage (manager, image, filename);
                }
                else
                {
                    // if my last resource was watched, i need to unload and disable it now
                    image2ReuseOrCreate = (VResImage) reuse;
                    // Any earlier watch is removed before the new image is set, so a watch exists
                    // afterwards only if AutoUpdate is currently true.
                    image2ReuseOrCreate.Unwatch ();
                    image2ReuseOrCreate.SetImage (image, filename);
                }

                if (ps.AutoUpdate)
                    image2ReuseOrCreate.Watch (ps.URI);

                return image2ReuseOrCreate;
            }

            /// <summary>
            /// The generator keeps no per-call state, so ValidateComponent2 reuses this one shared
            /// instance for every loader.
            /// </summary>
            public static ImageResourceGenerator Singleton = new ImageResourceGenerator ();
        }

        #endregion
    }
}
