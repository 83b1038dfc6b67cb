/*
 * Loads a numbered series of image files as CPU-side frame textures and copies the frame chosen by
 * Index into one streaming texture that the component outputs. On group A, ValidateComponent2
 * turns File into a wildcard through IMGSEQ.GetWildcard, gets an image-sequence resource from
 * ImageResRG, which builds an IMGSEQ, and gets a texture of matching size from TextureRG. It then
 * publishes width, height and frame count. On group B it uploads the frame at Index, either at
 * once on the main thread or later from Activate. IMGSEQ sorts the matched files, converts each to
 * 32-bit BGRA, makes one texture per frame, and rejects a sequence whose frames differ from the
 * first frame's size or row stride.
 */
using System;
using System.Drawing;
using System.Drawing.Design;
using System.ComponentModel;

using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using IGlobalComponent = Zalrafen.Kernel.CModel.IGlobalComponent;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;

using Zalrafen.Designer;

using Atalasoft.ImageProcessing.Adjustments;
using Atalasoft.ImageProcessing;
using Atalasoft.Imaging;
using Atalasoft.Imaging.ImageProcessing;
using Atalasoft.Imaging.ImageProcessing.Document;


using VResTexture = Zalrafen.Kernel.Gfx.VResTexture;
using VResourceManager = Zalrafen.Kernel.Gfx.VResourceManager;
using System.Drawing.Imaging;
using Zalrafen.Kernel.Engine;
using System.Drawing.Drawing2D;
using Zalrafen.Kernel.Tools;
using PixelFormat = Zalrafen.Kernel.Engine.PixelFormat;
using IO = Zalrafen.Kernel.IO;

namespace Zalrafen.ImageProc
{
    /// <summary>
    /// Image Processing class
    /// </summary>
    [Localizable(false)]
    [MetaData]
    public class ImageSequenceTexture : TextureBase, IUriLoader, IGlobalComponent
    {
        /// <summary>
        /// Group A covers the file-dependent work of loading and sizing. Group B covers the
        /// Index-dependent frame upload. ValidateComponent2 tests the two separately.
        /// </summary>
        protected override BGroup InputGroups { get { return BGroup.A | BGroup.B; } }

        #region Properties

        #region File

        /// <summary>
        /// Sits in both A and B, so a new file causes a reload and then a fresh upload of the
        /// current frame.
        /// </summary>
        private VUri _File;

        /// <summary>
        /// Gets or sets the file.
        /// </summary>
        [VBindable]
        [VCategory("Sequence")]
        [DefaultValue(null)]
        [Sort(1, 0)]
        [IO.DataPool((DataPoolEx)4)]
        [Editor("Zalrafen.Designer.UriUITypeEditor, Zalrafen.Designer", typeof(UITypeEditor))]
        public Uri File
        {
            get { return _File.Value; }
            set { _File.SetValue(value); }
        }

        #endregion

        #region Index

        /// <summary>
        /// Only in group B, so changing the frame uploads a different image without reloading the
        /// sequence.
        /// </summary>
        private VInt32 _Index;

        /// <summary>
        /// Gets or sets the index.
        /// </summary>
        /// <value>The index.</value>
        [VBindable]
        [VCategory("Sequence")]
        [DefaultValue(0)]
        [MinMax(0)]
        [Sort(2)]
        public int Index
        {
            get { return _Index.Value; }
            set { _Index.SetValue(value); }
        }

        #endregion

        #region ImageSize

        #region ImageSizeWidth

        /// <summary>
        /// Output filled by ValidateComponent2 from the loaded sequence; it is 0 whenever no valid
        /// sequence is loaded.
        /// </summary>
        private VInt32 _ImageSizeWidth;

        /// <summary>
        /// Gets the width of the texture.
        /// </summary>
        /// <value>The width.</value>
        [VBindable(VBindableSupport.Source)]
        [VCategory("ImageSize")]
        [Sort(1)]
        public int ImageSizeWidth { get { return _ImageSizeWidth.Value; } }

        #endregion

        #region ImageSizeHeight

        private VInt32 _ImageSizeHeight;

        /// <summary>
        /// Gets the height of the texture.
        /// </summary>
        /// <value>The height.</value>
        [VBindable(VBindableSupport.Source)]
        [VCategory("ImageSize")]
        [Sort(2)]
        public int ImageSizeHeight { get { return _ImageSizeHeight.Value; } }

        #endregion

        #endregion

        #region FrameCount

        /// <summary>
        /// Number of files matched by the wildcard. An Index at or beyond this count, for example
        /// 10 with 10 frames, leaves the output texture unchanged.
        /// </summary>
        private VInt32 _FrameCount;

        [VBindable(VBindableSupport.Source)]
        [VCategory("Sequence")]
        [Sort(1)]
        public int FrameCount { get { return _FrameCount.Value; } }

        #endregion

        #endregion

        #region Construct

        /// <summary>
        /// Initializes a new instance of the <see cref="ImageSequenceTexture"/> class.
        /// </summary>
        /// <param name="site">The site.</param>
        /// <param name="name">The name.</param>
        public ImageSequenceTexture(VSite site, string name)
            : base(site, name)
        {
            _File = new VUri(BGroup.A | BGroup.B, this);
            _File.Favored = true;

            _Index = new VInt32(BGroup.B, this, 0);
            _Index.Favored = true;

            // These outputs sit in lower-case group a, which ValidateComponent2 adds to its result
            // after group A work.
            _ImageSizeWidth = new VInt32(BGroup.a, this, 0);
            _ImageSizeHeight = new VInt32(BGroup.a, this, 0);

            _FrameCount = new VInt32(BGroup.a, this, 0);

            // The output texture is in a and b; OnDeserialization restores these groups because
            // the texture is not part of the stream.
            _Texture = new VResourceProperty(BGroup.a | BGroup.b, this, typeof(VResTexture));
        }

        #endregion

        #region Serialization

        /// <summary>
        /// Written after a version 1 tag; Deserialize must read the five values back in exactly
        /// this order.
        /// </summary>
        protected override void Serialize(IO.ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Serialize(serializer, context);

            serializer.WriteVersion(1);
            serializer.Write(_File);
            serializer.Write(_Index);
            serializer.Write(_ImageSizeWidth);
            serializer.Write(_ImageSizeHeight);
            serializer.Write(_FrameCount);
        }

        /// <summary>
        /// Reads the values in Serialize's order. The texture and the loaded images are not stored
        /// and are rebuilt by the next group A validation.
        /// </summary>
        protected override void Deserialize(IO.IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            deserializer.ReadVersion(1);
            _File = (VUri)deserializer.ReadObject();
            _Index = (VInt32)deserializer.ReadObject();
            _ImageSizeWidth = (VInt32)deserializer.ReadObject();
            _ImageSizeHeight = (VInt32)deserializer.ReadObject();
            _FrameCount = (VInt32)deserializer.ReadObject();
        }

        protected override void OnDeserialization(object sender)
        {
            base.OnDeserialization(sender);
            // Same groups as set in the constructor, since deserialization does not bring back the
            // texture property's state.
            _Texture.SetBGroup(BGroup.a | BGroup.b);
        }

        #endregion

        #region ValidateComponent

        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.A) != 0)
            {
                // If GetWildcard throws, wild stays null, ImageResRG then builds a resource
                // without images, and the size and count outputs below fall to 0.
                Uri wild = null;
                try
                {
                    wild = IMGSEQ.GetWildcard(_File.Value, renderer.UriManager);
                }
                catch (Exception ex)
                {
                    VLog.Error(this, "Couldn't load image sequence", ex, VPopup.Never);
                }

                // The current resImages is handed to the generator as the object to reuse, where
                // SetImages disposes the previous IMGSEQ before storing the new one.
                resImages = (VResImageSequence)renderer.ResourceManager.GetResource(this,
                        resImages, ImageResRG.Singleton,
                        new ImageResPS(wild), device);


                // An invalid resource gives 0 for all three, which makes TextureRG create no
                // texture.
                int iWidth = resImages.IsValid ? resImages.Images.Width : 0;
                int iHeight = resImages.IsValid ? resImages.Images.Height : 0;
                int iCount = resImages.IsValid ? resImages.Images.Count : 0;

                _ImageSizeWidth.SetValue(iWidth);
                _ImageSizeHeight.SetValue(iHeight);
                _FrameCount.SetValue(iCount);


                // GetHashCode in the parameter set keeps this component's texture apart from
                // another component's texture of the same size.
                _Texture.SetValue(renderer.ResourceManager.GetResource(this,
                    _Texture.Value,
                    TextureRG.Singleton,
                    new TexturePS(GetHashCode(), iWidth, iHeight),
                    device));

                groups |= BGroup.a;

                // Forces the group B check below to see a change, so a rebuilt texture receives
                // the current frame even when Index did not change.
                lastIndex = int.MinValue;
            }

            if ((groups & BGroup.B) != 0)
            {
                var value = _Index.Value;
                if (value != lastIndex)
                {
                    lastIndex = value;
                    // Texture uploads happen only on the main thread. Elsewhere the upload is
                    // flagged, and IGlobalComponent.Activate performs it with lastIndex.
                    if (EngineApi.IsMainThread() != 0)
                    {
                        UpdateTexture(lastIndex);
                        deferredUpload = false;
                    }
                    else
                    {
                        deferredUpload = true;
                    }
                }
            }

            return groups;
        }

        #endregion

        /// <summary>
        /// Copies one stored frame texture into the output texture with
        /// EngineApi.UpdateTextureFromCpu. It does nothing if either resource is missing or
        /// invalid, or if number is outside 0..Count-1, and it discards exceptions from the copy.
        /// In each of these cases the output keeps its previous frame.
        /// </summary>
        private void UpdateTexture(int number)
        {
            VResTexture t = _Texture.Value as VResTexture;
            if (resImages != null && resImages.IsValid && t != null && t.IsValid
                    && number >= 0 && number < resImages.Images.Count)
            {
                try
                {
                    EngineApi.UpdateTextureFromCpu(resImages.Images.GetTexture(number), t.Texture.Handle);
                }
                catch { }
            }
        }


        #region GetImage

        /// <summary>
        /// Gets the image.
        /// </summary>
        /// <returns></returns>
        public Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
        {
            // Returns the icon registered for this component's class, not a frame of the sequence.
            return classIconProvider.GetClassIcon(GetType());
        }

        #endregion

        #region ToolTips

        Uri[] IUriLoader.GetURIs(UriManager uriManager, object context)
        {
            // In the optimization context the uri property is handed to the module's optimizer
            // instead of being expanded.
            if (context == VModule.OptimizationContext)
            {
                return VModule.OptimizeUriLoader(_File);
            }

            // If we do not serialize the uri, we should not show it in "used data"
            if (_File == null || !_File.ShouldSerializeUri())
            {
                return null;
            }

            try
            {
                // Resolves the wildcard so that every file of the sequence is reported, not only
                // the file the user picked. Resolution errors yield null.
                var wild = IMGSEQ.GetWildcard(_File.Value, uriManager);
                if (wild != null)
                {
                    return uriManager.GetEntries(wild);
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// With test true, this only asks whether the uri may be replaced, which is refused while
        /// File is bound. Otherwise it sets the uri and invalidates File's groups, which schedules
        /// a reload and an upload.
        /// </summary>
        public bool SetNewUri(Uri newUri, Uri oldUri, bool test)
        {
            if (!test)
            {
                _File.SetValue(newUri);
                Invalidate(_File.BGroup);
            }
            else
            {
                // Check if the File property is bound
                if (_File.IsBound)
                    return false;
            }

            return true;
        }

        public override string GetToolTip()
        {
            // Shows the chosen file's local path; without a file the base tooltip is used.
            if (_File.Value != null) return _File.Value.LocalPath;
            return base.GetToolTip();
        }

        #endregion

        #region IGlobalComponent

        /// <summary>
        /// Completes an upload that ValidateComponent2 deferred because it ran off the main thread.
        /// </summary>
        void IGlobalComponent.Activate(VRenderer renderer, int delay)
        {
            if (deferredUpload)
            {
                UpdateTexture(lastIndex);
                deferredUpload = false;
            }
        }

        void IGlobalComponent.Deactivate()
        {
        }

        void IGlobalComponent.DeviceReset(VRenderer renderer)
        {
        }

        void IGlobalComponent.DeviceCreated(VRenderer renderer)
        {
        }

        void IGlobalComponent.SceneHierarchyModified()
        {
        }

        #endregion

        #region TexturePS

        /// <summary>
        /// Parameter set for the output texture: the owner's hash plus the size taken from the
        /// loaded sequence.
        /// </summary>
        private struct TexturePS : IResourcePSName
        {
            public int Hash;
            public int Width;
            public int Height;
            public TexturePS(int Hash, int Width, int Height)
            {
                this.Hash = Hash;
                this.Width = Width;
                this.Height = Height;
            }

            public override string ToString()
            {
                return string.Format("PS Image Sequence Texture {0}x{1}", Width, Height);
            }

            // Returns a string for translation in PerfPanel
            public string GetResourcePSName()
            {
                // DON'T translate
                return string.Format("Image Sequence Texture: {0} x {1}", Width, Height);
            }
        }

        #endregion

        #region TextureRG

        /// <summary>
        /// Builds the streaming output texture from a TexturePS. A width or height of 0, or a
        /// creation error, leaves the texture null, but a VResTexture is still returned or updated
        /// so the property always holds a resource object.
        /// </summary>
        internal class TextureRG : IResourceGenerator
        {
            public static TextureRG Singleton = new TextureRG();

            public VResource GenerateResource(IVComponent creator, VResourceManager manager,
                    VResource reuse, ValueType parameterSet, VDevice device)
            {
                TexturePS ps = ((TexturePS)parameterSet);
                VResTexture tex = (VResTexture)reuse;

                VTexture texture = null;

                try
                {
                    if (ps.Width > 0 && ps.Height > 0)
                    {
                        CreateTexturePara para = new CreateTexturePara();
                        // Format, gamma and single mip level match what IMGSEQ uses for each frame
                        // texture that UpdateTexture copies from.
                        para.Flags = CreateTextureFlag.Streaming;
                        para.SizeX = ps.Width;
                        para.SizeY = ps.Height;
                        para.Format = PixelFormat.R8G8B8A8;
                        para.Mipmaps = 1;
                        para.Gamma = GammaEnum.Force;

                        texture = new VTexture(ref para);
                    }
                }
                catch (Exception ex)
                {
                    VLog.Error(creator, "Error creating texture", ex, VPopup.Never);
                }

                // A resource passed for reuse is given the new texture in place instead of being
                // replaced.
                if (tex == null)
                    tex = new VResTexture(manager, device, texture,
                                "ImgSequence", ps.Width, ps.Height);
                else
                    tex.SetTexture(texture, "ImgSequence", ps.Width, ps.Height);

                return tex;
            }

            public MemoryPools ResourceMemoryPool { get { return MemoryPools.Video; } }
            public Zalrafen.Kernel.Tools.PerfMon.Token PerformanceToken { get { return VResourceManager.VResTextureToken; } }
        }

        #endregion

        #region ImageResPS

        /// <summary>
        /// Parameter set for the image resource, keyed by the wildcard uri. It also supplies the
        /// progress message shown while the sequence loads.
        /// </summary>
        private struct ImageResPS : IResourceMessage, IResourcePSName
        {
            public Uri Wildcard;

            public ImageResPS(Uri Wildcard)
            {
                this.Wildcard = Wildcard;
            }

            public override string ToString()
            {
                return string.Format("PS Image Sequence {0}", Wildcard != null ? Wildcard.ToString() : "<null>");
            }

            /// <summary>
            /// Returns a string for the UI.
            /// Used for the ProgressIndicator
            /// </summary>
            /// <returns></returns>
            public ResourceMessageEventArgs GetMessage()
            {
                return new ResourceMessageEventArgs("Loading Image Sequence {0}", Wildcard != null ? Wildcard.ToString() : "<null>");
            }

            // Returns a string for translation in PerfPanel
            public string GetResourcePSName()
            {
                return string.Format("Image Sequence: {0}", Wildcard != null ? Wildcard.ToString() : "");
            }
        }
        #endregion

        #region ImageResRG

        /// <summary>
        /// Builds a VResImageSequence from an ImageResPS, reusing the passed resource when there is
        /// one.
        /// </summary>
        internal class ImageResRG : IResourceGenerator
        {
            public static ImageResRG Singleton = new ImageResRG();

            public VResource GenerateResource(IVComponent creator, VResourceManager manager,
                    VResource reuse, ValueType parameterSet, VDevice device)
            {
                ImageResPS ps = ((ImageResPS)parameterSet);
                VResImageSequence snd = (VResImageSequence)reuse;

                IMGSEQ image = null;
                try
                {
                    // A null wildcard gives no IMGSEQ. A load failure is logged and also gives
                    // null, so the resource reports IsValid false.
                    if (ps.Wildcard != null)
                    {
                        image = new IMGSEQ(creator, manager.Renderer.UriManager, ps.Wildcard);
                    }
                }
                catch (Exception ex)
                {
                    VLog.Error(creator, "Error loading images", ex, VPopup.Never);
                }
                if (snd == null)
                    snd = new VResImageSequence(manager, image);
                else
                    snd.SetImages(image);

                return snd;
            }

            public MemoryPools ResourceMemoryPool { get { return MemoryPools.System; } }
            public Zalrafen.Kernel.Tools.PerfMon.Token PerformanceToken { get { return VResourceManager.VResTextureToken; } }
        }
        #endregion

        #region IMGSEQ

        /// <summary>
        /// Holds one CPU-readable texture per frame plus the shared frame size. The memory is
        /// released through Dispose, which VResImageSequence calls.
        /// </summary>
        internal class IMGSEQ : IDisposable
        {
            private Uri[] uris;
            private TextureHandle[] images;
            private int count;
            private int width;
            private int height;
            private int rowStride;

            public TextureHandle GetTexture(int index)
            {
                return images[index];
            }

            public int Count { get { return count; } }
            public int Width { get { return width; } }
            public int Height { get { return height; } }
            public int RowStride { get { return rowStride; } }

            public IMGSEQ(IVComponent owner, UriManager uriManager, Uri wildcard)
            {
                uris = uriManager.GetEntries(wildcard);
                count = uris.Length;

                // With no matches, images stays null and width, height and count stay 0.
                if (count == 0) return;

                string[] name = new string[count];
                for (int i = 0; i < count; i++)
                {
                    name[i] = uris[i].AbsoluteUri;
                }
                // Sorts the uris by their absolute string, ignoring case. With unpadded numbers
                // this gives frame1, frame10, frame2, so frame order follows the text, not the
                // number.
                System.Array.Sort(name, uris, StringComparer.InvariantCultureIgnoreCase);

                images = new TextureHandle[count];
                // A frame that fails to load or differs in size destroys the frames made so far.
                try
                {
                for (int i = 0; i < count; i++)
                {
                    AtalaImage img = null;
                    try
                    {
                        // TGA files are tried with a dedicated loader first. If that loader throws
                        // or returns null, a fresh stream is read by the generic AtalaImage loader
                        // below.
                        if (string.Equals(System.IO.Path.GetExtension(uris[i].ToString()), ".tga", StringComparison.InvariantCultureIgnoreCase))
                        {
                            img = AtalaImageProcessing.LoadTGAImage(uriManager.GetReadStream(uris[i]), null);
                        }
                    }
                    catch { }

                    if (img == null)
                        img = new AtalaImage(uriManager.GetReadStream(uris[i]));

                    // Every frame is brought to 32-bit BGRA so that the byte count given to
                    // CreateTexture is exactly 4 bytes per pixel.
                    if (img.PixelFormat != Atalasoft.Imaging.PixelFormat.Pixel32bppBgra)
                    {
                        Atalasoft.Imaging.ImageProcessing.ChangePixelFormatCommand cmd =
                            new Atalasoft.Imaging.ImageProcessing.ChangePixelFormatCommand(
                                Atalasoft.Imaging.PixelFormat.Pixel32bppBgra);
                        img = AtalaImageProcessing.ApplyImageCommand(img, cmd, false);
                    }

                    try
                    {
                        IntPtr bits = Atalasoft.Imaging.Memory.PixelMemory.PixelDataFromPixelMemory(img);

                        CreateTexturePara para = new CreateTexturePara();
                        para.Flags = CreateTextureFlag.Readable | CreateTextureFlag.Visible;
                        para.SizeX = img.Width;
                        para.SizeY = img.Height;
                        para.Format = PixelFormat.R8G8B8A8;
                        para.Gamma = GammaEnum.Force;
                        para.Mipmaps = 1;

                        // Size is computed in long. A 1920x1080 frame gives 1920*4*1080 =
                        // 8,294,400 bytes. A creation error is swallowed and leaves this frame's
                        // handle null.
                        images[i] = EngineApi.CreateTexture(ref para, bits, para.SizeX * 4L * para.SizeY);
                    }
                    catch { }

                    // The first frame fixes the size and stride that every later frame must match.
                    if (i == 0)
                    {
                        width = img.Width;
                        height = img.Height;
                        rowStride = img.RowStride;

                        // Estimates the whole sequence from the first frame. For example, 1080
                        // rows at a 7680-byte stride over 100 frames is 829,440,000 bytes, about
                        // 791 MB, which triggers the warning above 200 MB.
                        int Megs = this.height * this.rowStride * this.count / 1024 / 1024;
                        if (Megs > 200)
                            VLog.Warning(owner, string.Format("Large sequence will use more than {0} MB of system memory", Megs), VPopup.DesignOnly);
                        else if (VLog.IsDebugLevel)
                            VLog.Debug(owner, string.Format("Large sequence will use about {0} MB of system memory", Megs));
                    }
                    else if (img.Width != this.width || img.Height != this.height || img.RowStride != this.rowStride)
                    {
                        // The mismatched image is released here because the throw skips the
                        // Dispose at the end of the loop.
                        img.Dispose();
                        throw new InvalidOperationException(string.Format("image {0} differs in size", uris[i].ToString()));
                    }

                    img.Dispose();
                }
                }
                catch
                {
                    // Destroys every frame texture created so far, then rethrows so that
                    // ImageResRG logs the error and stores no IMGSEQ.
                    Dispose();
                    throw;
                }
            }

            // Static: Try and get the real wildcard (passed in as: Sequence*.* ) from a number uri (passed in as: Sequence0001.*)
            public static Uri GetWildcard(Uri uri, UriManager uriManager)
            {
                // Convenience overload that discards the start index and the printf-style path.
                int i;
                string __s;
                return GetWildcard(uri, uriManager, out __s, out i);
            }
            public static Uri GetWildcard(Uri uri, UriManager uriManager, out string ffmpegPath, out int startIndex)
            {
                startIndex = -1;
                ffmpegPath = null;
                Uri retValue = uri;

                if (uri == null) return null;

                String path = null;
                if (uri.IsAbsoluteUri)
                    path = UriManager.UrlPathDecode(uri.AbsoluteUri);
                else
                    path = uriManager.GetLocalFSPath(uri);

                // A uri that maps to no path is an error, not an empty result; callers catch this
                // exception.
                if (path == null || path == "")
                    throw new ArgumentNullException("path");

                int start = -1;
                int end = -1;

                // Scans backward from the end of the path. end marks the position just after the
                // last digit, and start marks the first digit of that run.
                for (int p = path.Length - 1; p >= 0; p--)
                {
                    // Stopping at '/' ignores digits in folder names. If the digit run reaches the
                    // slash, as in "/0012.png", start stays -1 and the uri is returned unchanged.
                    if (path[p] == '/') break;
                    if (end < 0)
                    {
                        // do we found the first number at the end?
                        if (char.IsDigit(path, p)) end = p + 1;
                    }
                    else
                    {
                        // looking for start of the number
                        // which is one char after last non number
                        if (!char.IsDigit(path, p))
                        {
                            start = p + 1;
                            break;
                        }
                    }
                }
                if (start < 0) return uri;      // no NO start index found: return straight uri

                string sIndex = path.Substring(start, end - start);
                if (!int.TryParse(sIndex, out startIndex))
                    throw new ArgumentException("Invalid indexed file");
                // The found digits are located again by their last occurrence, which for the run
                // just found is the same position.
                start = path.LastIndexOf(sIndex);   // last index so we don't replace the path, in case it has numbers
                end = start + sIndex.Length;

                retValue = new Uri(path.Substring(0, start) + "*" + path.Substring(end));

                // get local file
                try
                {
                    // The local path is used for the printf-style pattern, with a width equal to
                    // the digit count. If the local path cannot be resolved, ffmpegPath stays null
                    // and the wildcard is still returned.
                    string local = System.IO.Path.GetFullPath(uriManager.GetLocalFSPath(uri));
                    int from = local.LastIndexOf(sIndex);
                    int to = from + sIndex.Length;
                    ffmpegPath = string.Format("{0}%{1}d{2}", local.Substring(0, from), to - from, local.Substring(to));
                }
                catch { }

                return retValue;
            }

            /// <summary>
            /// Sums the CPU memory reported by each frame texture that was created, skipping null
            /// handles.
            /// </summary>
            public uint GetMemoryUsage()
            {
                if (images == null) return 0;

                int count = images.Length;
                uint retValue = 0;
                for (int i = 0; i < count; i++)
                {
                    if (!images[i].IsNull)
                        retValue += (uint)images[i].CpuMemoryUsed();
                }
                return retValue;
            }

            /// <summary>
            /// Destroys each created frame texture. The handles are not cleared, so each call
            /// destroys the same handles again.
            /// </summary>
            public void Dispose()
            {
                for (int i = 0; i < count; i++)
                {
                    if (images != null && !images[i].IsNull)
                        images[i].Destroy();
                }
            }
        }
        #endregion

        #region VResImageSequence

        /// <summary>
        /// Resource wrapper that owns one IMGSEQ. It is valid and alive exactly while that IMGSEQ
        /// is non-null.
        /// </summary>
        class VResImageSequence : VResource
        {
            IMGSEQ imgSeq;

            public override bool IsAlive { get { return imgSeq != null; } }
            public override bool IsValid { get { return imgSeq != null; } }

            public override ResourceInfo ResourceInformation
            {
                get
                {
                    string psName = null;
                    if (ParameterSet is IResourcePSName)
                        psName = ((IResourcePSName)ParameterSet).GetResourcePSName();

                    // Marks the resource as memory-critical image data, with the wildcard-based
                    // name from the parameter set.
                    return new ResourceInfo(ResourceCategories.ImageTexture | ResourceCategories.MemoryCritical, psName);
                }
            }

            public override ResourceMemoryLoad ResourceMemoryUse
            {
                get
                {
                    if (imgSeq == null) return ResourceMemoryLoad.None;
                    uint Mem = imgSeq.GetMemoryUsage();
                    // Reports frame memory as the first, system-side value, matching ImageResRG's
                    // System pool; the second value is none.
                    return new ResourceMemoryLoad(new MemoryUsage((long)Mem), MemoryUsage.None);
                }
            }

            protected override void DisposeResourceInternal()
            {
                if (imgSeq != null)
                {
                    imgSeq.Dispose();
                    imgSeq = null;
                }
                base.DisposeResourceInternal();
            }

            public IMGSEQ Images { get { return imgSeq; } }

            public override object Value { get { return imgSeq; } }

            /// <summary>
            /// Takes ownership of the new images, disposes the old set, and bumps generation so
            /// users of the resource can detect the swap.
            /// </summary>
            public void SetImages(IMGSEQ images)
            {
                if (imgSeq != null) imgSeq.Dispose();
                imgSeq = images;
                generation++;
            }

            public VResImageSequence(VResourceManager manager, IMGSEQ images) : base(manager, null)
            {
                SetImages(images);
            }
        }
        #endregion

        /// <summary>
        /// State shared by ValidateComponent2, UpdateTexture and Activate. lastIndex is the frame
        /// last requested, and deferredUpload marks an upload still waiting for the main thread.
        /// </summary>
        VResImageSequence resImages;
        int lastIndex;

        bool deferredUpload = false;
    }
}
