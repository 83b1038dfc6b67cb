/*
 * Loads a DDS image file into an engine texture and publishes the image's width and height. The
 * file URI and mip level count are group A inputs. When validation sees group A dirty, the
 * component asks the renderer's resource manager for a texture through the nested generator,
 * passing a PS parameter set. The generator reads the whole stream, parses it with
 * DdsLoader.ReadDdsRaw and creates the engine texture. The component also supplies an icon from
 * that texture, lists and replaces its URI, and can convert itself into an AdvImageToTexture.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Runtime.Serialization;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using static Zalrafen.Kernel.Tools.PerfMon;
using BGroup = Zalrafen.Kernel.CModel.BGroup;
using Engine = Zalrafen.Kernel.Engine;

namespace Zalrafen.ImageProc
{
	[MetaData]
	public class DDSLoader : TextureBase, IDynamicIcon, IUriLoader, ILegacyComponentResolvable
	{
        /// <summary>
        /// File and Levels belong to input group A, so changing either invalidates the loaded
        /// texture.
        /// </summary>
        private VUri _File;
        private VInt32 _Levels;
        /// <summary>
        /// Width and height sit in group a, are only written by ValidateComponent2, and stay 0
        /// until a texture has loaded.
        /// </summary>
        private VInt32 _ImageSizeWidth;
        private VInt32 _ImageSizeHeight;

		protected override Zalrafen.Kernel.CModel.BGroup InputGroups { get { return BGroup.A; } }

        public DDSLoader(Zalrafen.Kernel.CModel.VSite site, string name)
            : base(site, name)
        {
            _File = new VUri(BGroup.A, this);
            _File.Value = UriEx.FromAbsoluteUri("internal://Textures/checker.dds");
            // The default of -1 is kept by AutoResolve, which maps -1 to GenMipMaps true and 0 to
            // false.
            _Levels = new VInt32(BGroup.A, this, -1);

            _ImageSizeWidth = new VInt32(BGroup.a, this, 0);
            _ImageSizeHeight = new VInt32(BGroup.a, this, 0);

            _File.Favored = true;
            _Levels.Favored = true;
        }

		protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Serialize(serializer, context);

			// The version and the order of the four writes must match Deserialize exactly, or
			// reading will cast the wrong objects.
			serializer.WriteVersion(2);

			serializer.Write(_File);
			serializer.Write(_Levels);
			serializer.Write(_ImageSizeWidth);
			serializer.Write(_ImageSizeHeight);
		}

		protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Deserialize(deserializer, context);

			deserializer.ReadVersion(2);

			// The objects built in the constructor are replaced here by the deserialized ones, so
			// the constructor defaults only apply to new components.
			_File = (VUri)deserializer.ReadObject();
			_Levels = (VInt32)deserializer.ReadObject();
			_ImageSizeWidth = (VInt32)deserializer.ReadObject();
			_ImageSizeHeight = (VInt32)deserializer.ReadObject();
		}

        [VBindable]
        [VCategory("Texture")]
        [DefaultValue(null)]
        [DataPool(DataPoolEx.Images)]
        [Editor("Zalrafen.Designer.UriUITypeEditor, Zalrafen.Designer", typeof(System.Drawing.Design.UITypeEditor))]
        public Uri File
        {
            get { return _File.Value; }
            set { _File.SetValue(value); }
        }

        [VCategory("MipMap")]
        [DefaultValue(-1)]
        [MinMax(-1, 15)]
        public int Levels
        {
            get { return _Levels.Value; }
            set { _Levels.SetValue(value); }
        }

        /// <summary>
        /// Only a binding source with no setter, because the value comes from the loaded texture
        /// during validation.
        /// </summary>
        [VBindable(Zalrafen.Kernel.CModel.VBindableSupport.Source)]
        [VCategory("ImageSize")]
        [Sort(1)]
        public int ImageSizeWidth
        {
            get { return _ImageSizeWidth.Value; }
        }

        [VBindable(Zalrafen.Kernel.CModel.VBindableSupport.Source)]
        [VCategory("ImageSize")]
        [Sort(2)]
        public int ImageSizeHeight
        {
            get { return _ImageSizeHeight.Value; }
        }

        /// <summary>
        /// Reloads only when group A is in groups, then adds group a so that consumers of the size
        /// outputs revalidate; with groups equal to A the result is A|a.
        /// </summary>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.A) != 0)
            {
                // The current resource is passed along with a PS holding the file and level count,
                // and the generator either builds a new VResTexture or refills the one it is
                // given.
                _Texture.Value = renderer.ResourceManager.GetResource(this, _Texture.Value, TextureResourceGenerator.Singleton,
                        new PS(_File.Value, _Levels.Value), device);
                VResTexture tex = _Texture.Value as VResTexture;
                // If no VResTexture came back, the size outputs keep their previous values, yet
                // group a is still flagged below.
                if (tex != null)
                {
                    _ImageSizeWidth.SetValue(tex.OriginalWidth);
                    _ImageSizeHeight.SetValue(tex.OriginalHeight);
                }

                groups |= BGroup.a;
            }

            return groups;
        }

        /// <summary>
        /// Falls back to the class icon when there is no texture or the texture yields no icon.
        /// </summary>
        public Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
        {
            VResTexture texture = Texture;
            if (texture != null)
            {
                Image image = texture.GetIcon(renderer);
                if (image != null)
                    return image;
            }

            return classIconProvider.GetClassIcon(GetType());
        }

        Uri[] IUriLoader.GetURIs(UriManager uriManager, object context)
        {
            // In the optimization context the module's own helper decides the URIs, before the
            // null check below.
            if (context == VModule.OptimizationContext)
                return VModule.OptimizeUriLoader(_File);
            // Returns null instead of an empty array when there is no URI that would be
            // serialized.
            if (_File == null || !_File.ShouldSerializeUri())
                return null;
            return new Uri[] { _File.Value };
        }

        /// <summary>
        /// In test mode this reports only whether the URI may be replaced, which is refused when
        /// File is bound. Otherwise it sets the URI and invalidates File's group so the next
        /// validation reloads.
        /// </summary>
        public bool SetNewUri(Uri newUri, Uri oldUri, bool test)
        {
            if (!test)
            {
                _File.SetValue(newUri);
                Invalidate(_File.BGroup);
            }
            else if (_File.IsBound)
                return false;
            return true;
        }

        public override string GetToolTip()
        {
            if (_File.Value != null)
                return _File.Value.LocalPath;

            return base.GetToolTip();
        }

        /// <summary>
        /// Returns null when this component can be replaced by AdvImageToTexture, otherwise the
        /// reason it cannot; when justTest is false it also performs the replacement.
        /// </summary>
        string ILegacyComponentResolvable.AutoResolve(bool justTest, out int sort, out int resolvingNodes)
        {
            sort = 10;
            resolvingNodes = 1;

            VBinding[] bindings, sources;
            // Bindings on File are allowed and collected here for rebinding, while bindings on the
            // outputs block the conversion.
            if (ResolveHelper.IsAnyBound(this, new[] { "Texture", "ImageSizeWidth", "ImageSizeHeight" }, out bindings, out sources, "File"))
                return "Properties or methods are bound";

            if (ResolveHelper.IsExposed(_File))
                return "File exposed";

            if (ResolveHelper.IsExposed(_Texture))
                return "Texture exposed";

            if (ResolveHelper.IsExposed(_ImageSizeWidth))
                return "ImageSizeWidth exposed";

            if (ResolveHelper.IsExposed(_ImageSizeHeight))
                return "ImageSizeHeight exposed";

            if (ResolveHelper.IsBoundOrExposed(_Levels))
                return "Mipmap Levels bound or exposed";

            // AdvImageToTexture only has a GenMipMaps flag, so an explicit count such as 4 cannot
            // be carried over and is rejected.
            int mipLevels = _Levels.Value;
            if (mipLevels > 0)
                return "Mipmap Levels must be -1 or 0";

            if (!justTest)
            {
                // The replacement takes the same site and name, is swapped in, receives the File
                // bindings, and takes over every consumer of the three outputs before this
                // component is disposed.
                AdvImageToTexture newComponent = new AdvImageToTexture(Site, Name);
                ResolveHelper.ExchangeComponent(this, newComponent);
                ResolveHelper.ReBind(newComponent, "File", this, "File", bindings);

                ResolveHelper.RebindTargets(sources, "Texture", newComponent.TextureProperty);
                ResolveHelper.RebindTargets(sources, "ImageSizeWidth", newComponent.ImageSizeWidthProperty);
                ResolveHelper.RebindTargets(sources, "ImageSizeHeight", newComponent.ImageSizeHeightProperty);

                newComponent.GenMipMaps = mipLevels < 0;

                Dispose();
            }

            return null;
        }

        /// <summary>
        /// Parameter set for the resource request; the three text members label a null URI
        /// differently.
        /// </summary>
        struct PS : IResourceMessage, IResourcePSName
        {
            public Uri URI;
            public int Levels;

            public PS(Uri URI, int Levels)
            {
                this.URI = URI;
                this.Levels = Levels;
            }

            public override string ToString()
            {
                return string.Format("PS DDSLoader uri:{0}, mipLevels:{1}",
                    URI != null ? URI.ToString() : "<null>" , Levels.ToString());
            }

            #region IResourceMessage Members

            public ResourceMessageEventArgs GetMessage()
            {
                return new ResourceMessageEventArgs("Loading DDS {0}",
                    URI != null ? URI.ToString() : "<null>");
            }

            #endregion

            #region IResourcePSName Members

            public string GetResourcePSName()
            {
                return string.Format("DDS Texture: {0}",
                    URI != null ? URI.ToString() : "<empty>");
            }

            #endregion
        }

        internal class TextureResourceGenerator : IResourceGenerator
		{
			/// <summary>
			/// Shared instance handed to GetResource in ValidateComponent2.
			/// </summary>
			public static TextureResourceGenerator Singleton = new TextureResourceGenerator();

			#region IResourceGenerator Members

			public VResource GenerateResource(IVComponent creator, VResourceManager manager,
					VResource reuse, System.ValueType parameterSet, VDevice device)
			{
                // The parameter set must be a PS, or the cast throws.
                PS s = (PS)parameterSet;

                Zalrafen.Kernel.Gfx.VTexture tex = null;
                string texSource = "";
                int width = 0, height = 0;

                if (manager.Renderer.Progress != null)
                {
                    manager.Renderer.Progress.Message("Loading Texture {0}",
                            s.URI != null ? s.URI.ToString() : "<None>");
                }

                // A missing URI or a failed load leaves tex null. The failure is logged without a
                // popup and not rethrown, so a resource with no texture is still returned.
                if (s.URI != null)
                {
                    try
                    {
                        texSource = s.URI.ToString();
                        tex = LoadDDSTexture(s.URI, manager.Renderer, s.Levels, ref width, ref height);
                    }
                    catch (Exception ex)
                    {
                        VLog.Error(creator, "Failed to load DDS Texture.", ex, VPopup.Never);
                    }
                }

                // Without a resource to reuse a new one is built; otherwise the given one, which
                // must be a VResTexture, is refilled in place.
                if(reuse == null)
                    return new VResTexture(manager, device, tex, texSource, width, height);

                ((VResTexture)reuse).SetTexture(tex, texSource, width, height);
                return reuse;
			}

			public Zalrafen.Kernel.Gfx.MemoryPools ResourceMemoryPool
			{
				get { return MemoryPools.Video; }
			}

            internal unsafe static Zalrafen.Kernel.Gfx.VTexture LoadDDSTexture(Uri uri, VRenderer renderer, int levels, ref int texWidth, ref int texHeight)
            {
                Zalrafen.Kernel.Gfx.VTexture tex = null;
                // The stream is disposed when loading ends, whether or not it succeeds.
                using (Stream stream = renderer.UriManager.GetReadStream(uri))
                {
                    // Reading Length requires a stream that supports seeking.
                    long len = stream.Length;

                    byte[] data = new byte[len];
                    // Read is repeated until the buffer is full or the stream ends, and the cast to
                    // int limits the file to 2 GB.
                    int total = 0;
                    while (total < len)
                    {
                        int n = stream.Read(data, total, (int)len - total);
                        if (n <= 0) break;
                        total += n;
                    }

                    // The requested level count is passed to the parser, which decides the
                    // mipmaps, format, size and cube flag used below.
                    Zalrafen.Kernel.IO.DdsLoader.DdsRawInfo info = DdsLoader.ReadDdsRaw(data, levels);

                    // A parse with no pixel data throws a plain Exception, which GenerateResource
                    // catches and logs.
                    if (info.Data == null) throw new Exception();

                    Engine.CreateTexturePara p = new Engine.CreateTexturePara();
                    p.Flags = Engine.CreateTextureFlag.SkipVLogResMgr;
                    if (info.Cubemap) p.Flags = p.Flags | Engine.CreateTextureFlag.Cube;

                    p.SizeX = info.SizeX;
                    p.SizeY = info.SizeY;
                    p.Format = info.Format;
                    p.Mipmaps = info.Mipmaps;

                    p.UploadFlags = Engine.UploadTextureFlag.SkipVLogResMgr;
                    // Gamma is chosen from the pixel format alone.
                    p.Gamma = Engine.EngineApi.GuessGamma(p.Format);
                    // The sizes are written back before the texture is created, so the caller's
                    // width and height are set even if creation then throws.
                    texWidth = p.SizeX;
                    texHeight = p.SizeY;

                    // Pinning keeps the array from moving while the engine reads ByteSize bytes
                    // through the raw pointer.
                    fixed (byte* pinned = info.Data)
                    {
                        tex = new VTexture(Engine.EngineApi.CreateTexture(ref p, new IntPtr((void*)pinned), info.ByteSize));
                    }
                }
                return tex;
            }

			#endregion

			#region IVResourceGenerator Members

			public Token PerformanceToken
			{
				get { return VResourceManager.VResTextureToken; }
			}

			#endregion
		}
	}
}
