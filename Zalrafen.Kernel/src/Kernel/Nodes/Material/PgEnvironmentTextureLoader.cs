/*
 * Loads an environment image named by a URI into a GPU texture for material nodes. Validate packs
 * the URI, texture type and gamma hint into a PS value and asks the renderer's resource manager
 * for a resource built by RG. The resulting VResTexture is kept in resTexture and read back by
 * GetTexture, GetTextureHandle and GetImage. RG reads the whole stream, sends DDS data through
 * DdsLoader and other formats through the stb loader, and picks a cubemap or lat-long layout from
 * the type or from the image size. Serialization writes version 3 and still reads older streams,
 * discarding an int that versions before 3 carried.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Design;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using static Zalrafen.Kernel.Sys.AltonaLite;
using SPath = System.IO.Path;
using Zalrafen.Designer.Shared;

namespace Zalrafen.Kernel.Nodes.Material
{
    [MetaData]
    public class PgEnvironmentTextureLoader : PgTextureSource
    {
        /// <summary>
        /// URI member that CreateMembers creates in BGroup.A with an internal default image;
        /// Validate reloads the texture only when that group is flagged.
        /// </summary>
        private VUri _File;

        /// <exclude/>
        internal static readonly IEnumerable<PropertyGroupPreset> PRESETS = new PropertyGroupPreset[0];

        #region PROPERTIES
        public override String StaticName
        {
            get { return DN; }
        }
        public override String DisplayName
        {
            // Uses the invariant-string form of the URI, so the name does not change with culture;
            // an unset file gives an empty name.
            get { return this.File != null ? UriExTypeConverter.Singleton.ConvertToInvariantString(File) : ""; }
        }
        [VBindable] [VCategory("Texture")]
        [DefaultValue(null)] [Editor("Zalrafen.Designer.UriUITypeEditor, Zalrafen.Designer", typeof(UITypeEditor))]
        [DataPool(DataPoolEx.Images, DataPoolFlags.Make | DataPoolFlags.Request)]
        [Sort(0x1, 0x0)]
        public Uri File
        {
            get { return this._File.Value; }
            set { this._File.SetValue(value); }
        }

        /// <summary>
        /// Exposes the VUri member itself rather than its value, so callers can reach its binding
        /// and exposure state, which File hides.
        /// </summary>
        public VUri FileProperty
        {
            get { return this._File; }
        }

        /// <summary>
        /// Holds the TextureTypeEnum as an int, and that int is what Serialize writes.
        /// </summary>
        protected VInt32 _TextureType;

        [Sort(0xB, 0x2)]
        [VBindable(VBindableSupport.None)]
        [DefaultValue(TextureTypeEnum.Auto)]
        public TextureTypeEnum TextureType
        {
            get { return (TextureTypeEnum)this._TextureType.Value; }
            set { this._TextureType.SetValue((int)value); }
        }

        /// <summary>
        /// Gamma hint stored as an int; Auto lets RG choose the gamma itself, and any other value
        /// is passed to the texture unchanged.
        /// </summary>
        protected VInt32 _Hint;

        [Sort(0xD, 0x2)]
        [VBindable]
        [DefaultValue(Engine.GammaEnum.Auto)]
        public Engine.GammaEnum Hint
        {
            get { return (Engine.GammaEnum)this._Hint.Value; }
            set { this._Hint.SetValue((int)value); }
        }
        #endregion

        //
        // OVERRIDE METHODS
        //
        public override void ExposeToSolidLayer()
        {
            // Only the file member is exposed to the layer; type and hint stay on this node.
            this._File.Expose(null, "Layer");
        }

        //
        // CTOR
        //
        public PgEnvironmentTextureLoader(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset) { }

        #region Serialize
        /// <exclude/>
        protected override void CreateMembers()
        {
            base.CreateMembers();
            this._File = new VUri(BGroup.A, this.Component);
            // New instances start with an internal placeholder image rather than null, so a
            // freshly created node has an image to load.
            this._File.Value = UriEx.FromAbsoluteUri("internal://Images/checker.png");
            this._File.Favored = true;

            // Both enum members start at Auto; Deserialize rebuilds the hint with the same Auto
            // default when reading version 1 data.
            this._TextureType = new VInt32(BGroup.A, this.Component, (int)TextureTypeEnum.Auto);

            this._Hint = new VInt32(BGroup.A, this.Component, (int)GammaEnum.Auto);
        }

        /// <exclude/>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            {
                // If we have a linked .C4d file, grab the texture file from it
                Cinema4dManager c4dm = MachineManager.IsInitialized ? MachineManager.Local.Cinema4dManager : null;

                // When the machine manager is running and this node carries a non-empty tag, the
                // file member is overwritten with the texture file the manager reports for this
                // node's usage before anything is written, so serializing can change File itself.
                if (c4dm != null)
                {
                    Guid tag = Cinema4dManager.GetCinema4dTag(this);
                    if (tag != Guid.Empty)
                    {
                        this._File.SetValue(c4dm.GetTextureFile(tag, Cinema4dManager.GetTextureUsage(this), true));
                    }
                }
            }
            base.Serialize(serializer, context);
            // The field order after the version must match Deserialize: file, texture type, hint.
            serializer.WriteVersion(3);
            serializer.Write(this._File);
            serializer.Write(this._TextureType);
            serializer.Write(this._Hint);
        }

        /// <exclude/>
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            // Stream layouts as read below: version 1 has file, type and an extra int; version 2
            // adds the hint after that int; version 3 drops the extra int. A version 2 stream, for
            // example, is read as file, type, extra int, hint.
            var version = deserializer.ReadVersion(3);
            this._File = (VUri)deserializer.ReadObject();
            this._TextureType = (VInt32)deserializer.ReadObject();
            if (version < 3)
                deserializer.AddLateData(this, "_PreBlur", (VInt32)deserializer.ReadObject());
            if (version >= 2)
            {
                this._Hint = (VInt32)deserializer.ReadObject();
            }
            else
            {
                // Version 1 streams carry no hint, so it is rebuilt with the Auto default that
                // CreateMembers also uses.
                this._Hint = new VInt32(BGroup.A, this.Component, (int)GammaEnum.Auto);
            }
        }

        /// <exclude/>
        protected override void OnDeserialization(object sender)
        {
            base.OnDeserialization(sender);
            var deserializer = sender as IDeserializer;
            VInt32 preblur;
            // Only streams older than version 3 stored this value; for newer ones TryGetLateData
            // finds nothing and this step does nothing.
            if (deserializer.TryGetLateData(this, "_PreBlur", out preblur))
                preblur.Dispose();
        }
        #endregion

        #region VALIDATE_METHODS
        public override void GetResourceURIs(UriManager uriManager, object context, List<Uri> fillMe)
        {
            base.GetResourceURIs(uriManager, context, fillMe);
            // A null member, or one whose ShouldSerializeUri is false, adds nothing, so only URIs
            // meant to be stored are reported.
            if (this._File != null && this._File.ShouldSerializeUri())
                fillMe.Add(this._File.Value);
        }

        public override void ReplaceResourceURI(Uri oldUri, Uri newUri)
        {
            // Replaces the URI only when it is a plain value equal to oldUri; a bound member keeps
            // its binding. Invalidate receives the member's own group, which CreateMembers sets to
            // BGroup.A, the group Validate checks before reloading.
            if (!this._File.IsBound && this._File.Value != null && this._File.Value.Equals(oldUri))
            {
                this._File.SetValue(newUri);
                Invalidate(this._File.BGroup);
            }
        }

        /// <summary>
        /// Shared texture resource from the resource manager; it is null until the first Validate
        /// and again after Dispose.
        /// </summary>
        VResTexture resTexture;

        /// <exclude/>
        public override VTexture GetTexture()
        {
            return this.resTexture != null ? this.resTexture.Texture : null;
        }

        /// <exclude/>
        public override bool GetTextureEmpty()
        {
            // Reports non-empty even before a texture has loaded; the unloaded case is covered by
            // GetTextureHandle, which falls back to TextureHandle.Dummy.
            return false;
        }

        /// <exclude/>
        public override TextureHandle GetTextureHandle()
        {
            var t = this.resTexture;
            // A missing resource, a missing texture or an invalid texture all yield
            // TextureHandle.Dummy instead of a real handle.
            if (t == null || t.Texture == null || !t.Texture.IsValid) return TextureHandle.Dummy;
            return t.Texture.Handle;
        }

        /// <exclude/>
        public override void InvalidateResource()
        {
            var t = this.resTexture;
            if (t != null)
            {
                // ForceRecreation is called before Dispose on the held resource; the field keeps
                // pointing at it, and the next Validate passes it back as the reuse candidate.
                t.ForceRecreation();
                t.Dispose();
            }
        }

        /// <exclude/>
        public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
        {
            if (groups.HasFlag(BGroup.A))
            {
                // The previous resTexture is handed in for reuse, together with a PS rebuilt from
                // the current URI, type and hint each time group A is flagged.
                this.resTexture = (VResTexture)renderer.ResourceManager.GetResource(this.Component, this.resTexture, RG.Singleton, new PS(this._File.Value, TextureType, Hint), device);
                // An error is logged only for a non-empty URI whose resource is not valid; a null
                // or empty URI fails quietly.
                if (!this.resTexture.IsValid && this._File.Value != null && !string.IsNullOrEmpty(this._File.Value.OriginalString))
                    VLog.Error(this.Component, String.Format("Could not load file: {0}", this.File), VPopup.Never);

                groups |= BGroup.pg;
            }
        }

        /// <exclude/>
        protected override void Dispose(bool disposing)
        {
            if (this.resTexture != null)
            {
                // Drops this component's hold on the shared resource before clearing the field, so
                // later GetTexture and GetImage calls return null.
                this.resTexture.RemoveCreator(this.Component);
                this.resTexture = null;
            }
            base.Dispose(disposing);
        }
        #endregion

        #region GETIMAGE/DEFAULTEDITMEMBER
        /// <exclude/>
        public override Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
        {
            return this.resTexture == null ? null : this.resTexture.GetIcon(renderer);
        }

        /// <exclude/>
        public override IMember DefaultEditMember
        {
            // The file member is the one an editor opens by default for this node.
            get { return this._File; }
        }
        #endregion

        #region INTERNAL STRUCTURES/CLASSES
        /// <summary>
        /// Parameter set passed to RG. ToString, GetMessage and GetResourcePSName include URI and
        /// Type but not Gamma, so two sets that differ only in gamma produce the same name text.
        /// </summary>
        internal struct PS : IResourceMessage, IResourcePSName
        {
            public Uri URI;
            public TextureTypeEnum Type;
            public Engine.GammaEnum Gamma;
            public PS(Uri uri, TextureTypeEnum type, Engine.GammaEnum gamma)
            {
                this.URI = uri;
                this.Type = type;
                this.Gamma = gamma;
            }
            [Localizable(false)]
            public override string ToString()
            {
                return string.Format("PS EnvironmentTextureLoader ({0}, {1})", this.URI != null ? this.URI.ToString() : "<null>", this.Type);
            }
            [Localizable(false)]
            public ResourceMessageEventArgs GetMessage() { return new ResourceMessageEventArgs("Loading EnvironmentTexture {0}, {1}", this.URI != null ? this.URI.ToString() : "<null>", this.Type); }
            public string GetResourcePSName() { return string.Format("EnvironmentTextureLoader: {0}, {1}", this.URI != null ? this.URI.ToString() : "<empty>", this.Type); }
        }

        internal class RG : IResourceGenerator
        {
            /// <summary>
            /// Single shared generator with no state of its own, so every Validate call can pass
            /// the same instance.
            /// </summary>
            public static RG Singleton = new RG();
            public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device)
            {
                var ps = (PS)parameterSet;

                // Stays null if anything below throws; the catch logs the error, and a resource
                // wrapping the null texture is still returned.
                VTexture texture = null;

                var loadres = new LoadImageResultStb();
                try
                {
                    string fileExt = "";
                    if (ps.URI != null)
                    {
                        // The extension is taken from the URI string first. If that throws, the
                        // local display path is tried, and if both throw the extension stays
                        // empty, so only an explicit DdsCubemap type can select the DDS path.
                        try { fileExt = SPath.GetExtension(ps.URI.ToString()).ToLower(CultureInfo.InvariantCulture); } catch
                        {
                            // Try again, might be a file
                            try { fileExt = SPath.GetExtension(UriEx.DisplayPathLocal(ps.URI)).ToLower(CultureInfo.InvariantCulture); }
                            catch { }
                        }
                    }

                    if (ps.URI != null)
                        using (var stream = manager.Renderer.UriManager.GetReadStream(ps.URI))
                        {
                            var fileSize = stream.Length;
                            var content = new byte[fileSize];
                            // Reads until the buffer holds the full length or the stream returns
                            // 0; a short stream leaves the tail of content zero-filled.
                            for (int read = 0, n; read < fileSize && (n = stream.Read(content, read, (int)fileSize - read)) > 0; read += n) { }
                            //
                            if (ps.Type == TextureTypeEnum.DdsCubemap || fileExt.Equals(".dds"))
                            {
                                // Reached when the type is DdsCubemap or the lower-cased extension
                                // is ".dds". A null Data from ReadDdsRaw throws into the catch
                                // below, which leaves texture null.
                                var ddsInfo = DdsLoader.ReadDdsRaw(content, 0);

                                if (ddsInfo.Data == null)
                                    throw new Exception();

                                CreateTexturePara desc = new CreateTexturePara();
                                // Mipmaps come from the file, so automatic generation is turned
                                // off; cube DDS files also set LikeCubemap.
                                desc.Flags = CreateTextureFlag.NoAutoMipmaps;
                                if (ddsInfo.Cubemap)
                                    desc.Flags |= CreateTextureFlag.LikeCubemap;
                                desc.SizeX = ddsInfo.SizeX;
                                desc.SizeY = ddsInfo.SizeY;
                                desc.Format = ddsInfo.Format;
                                desc.Mipmaps = ddsInfo.Mipmaps;
                                desc.UploadFlags = UploadTextureFlag.GenerateMipmaps; // Only used if we got 0 mipmaps in the DDS
                                // An explicit gamma hint wins; with Auto, EngineApi.GuessGamma
                                // derives the gamma from the DDS pixel format.
                                if (ps.Gamma != Engine.GammaEnum.Auto) desc.Gamma = ps.Gamma;
                                else desc.Gamma = Engine.EngineApi.GuessGamma(desc.Format);

                                unsafe
                                {
                                    // The managed array is pinned only for the CreateTexture call,
                                    // which receives its address and ByteSize.
                                    fixed (byte* cd = ddsInfo.Data)
                                        texture = new VTexture(EngineApi.CreateTexture(ref desc, new IntPtr(cd), ddsInfo.ByteSize));
                                }
                            }
                            else
                            {
                                // forceRgba makes the loader return four channels, which the pitch
                                // computed below relies on.
                                if (!LoadImageStb(content, forceRgba: true, ref loadres)) { throw new Exception(); }

                                var type = ps.Type;
                                if (type == TextureTypeEnum.Auto)
                                {
                                    // Auto is resolved from the image size by GuessType: for
                                    // example, 4096x3072 gives HorizontalCrossCubemap and
                                    // 2048x1024 gives LatLong.
                                    type = GuessType(loadres.SizeX, loadres.SizeY);
                                }

                                CreateTextureExPara desc = new CreateTextureExPara();
                                desc.Flags = loadres.IsHdr != 0 ? CreateTextureExFlags.IsHDR : 0;
                                // Both cross layouts are flagged cube-like with automatic mipmaps
                                // off, and the horizontal cross adds Ycube as well; LatLong adds
                                // no layout flags.
                                if (type == TextureTypeEnum.VerticalCrossCubemap)
                                    desc.Flags |= CreateTextureExFlags.LikeCube | CreateTextureExFlags.NoAutoMip;
                                if (type == TextureTypeEnum.HorizontalCrossCubemap)
                                    desc.Flags |= CreateTextureExFlags.LikeCube | CreateTextureExFlags.NoAutoMip | CreateTextureExFlags.Ycube;
                                desc.SizeX = (UInt32)loadres.SizeX;
                                desc.SizeY = (UInt32)loadres.SizeY;
                                // Bytes per row are width times 16 for HDR (four 32-bit float
                                // channels) or times 4 for RGBA32. A 1024-wide HDR image gives
                                // 16384, and the data size passed below is pitch times height.
                                desc.SourcePitch = (UInt32)(loadres.SizeX * (loadres.IsHdr != 0 ? 16 : 4));
                                desc.DestFormat = loadres.IsHdr != 0 ? PixelFormat.RGBA128Float : PixelFormat.RGBA32;
                                desc.DestMipmaps = 0;
                                // Without an explicit hint, HDR data is treated as linear and
                                // 8-bit data as sRGB.
                                if (ps.Gamma != Engine.GammaEnum.Auto) desc.Gamma = ps.Gamma;
                                else desc.Gamma = loadres.IsHdr != 0 ? Engine.GammaEnum.Linear : Engine.GammaEnum.Srgb;
                                //
                                texture = new VTexture(EngineApi.CreateTextureEx(ref desc, loadres.Data, desc.SourcePitch * desc.SizeY));
                            }
                        }

                }
                catch (Exception ex)
                {
                    VLog.Error(creator, "Failed to load image from HDR", ex, VPopup.Never);
                }
                finally
                {
                    // Runs on every path, including the DDS branch and a null URI, where
                    // LoadImageStb never ran and loadres still holds its default value.
                    FreeImageStb(ref loadres);
                }

                VResTexture resTexture = null;
                // An existing resource is updated in place with the new texture and name;
                // otherwise a new VResTexture is built. Either way a resource is returned, even
                // when loading failed.
                if (reuse != null)
                {
                    resTexture = (VResTexture)reuse;
                    resTexture.SetTexture(texture, ps.GetResourcePSName());
                }
                else
                {
                    resTexture = new VResTexture(manager, device, texture, ps.GetResourcePSName());
                }
                return resTexture;
            }

            private static TextureTypeEnum GuessType(int sx, int sy)
            {
                // Tests a 4:3 horizontal cross first, then a 3:4 vertical cross, by exact integer
                // division. 4096x3072 gives sq 1024, and both 4*1024 and 3*1024 match, so it is
                // horizontal. 3072x4096 first gives sq 768 and height 2304, no match; then sq 1024
                // matches, so it is vertical. 2048x1024 matches neither and gives LatLong. A 0x0
                // size passes the first test.
                var sq = sx / 4;
                if (sx == sq * 4 && sy == sq * 3) return TextureTypeEnum.HorizontalCrossCubemap;
                sq = sx / 3;
                if (sx == sq * 3 && sy == sq * 4) return TextureTypeEnum.VerticalCrossCubemap;

                return TextureTypeEnum.LatLong;
            }

            /// <summary>
            /// Resources from this generator are counted in the video memory pool and under the
            /// shared VResTexture performance token.
            /// </summary>
            public MemoryPools ResourceMemoryPool { get { return MemoryPools.Video; } }
            public Tools.PerfMon.Token PerformanceToken { get { return VResourceManager.VResTextureToken; } }
        }
        #endregion
        /// <summary>
        /// Values are stored as ints in _TextureType and written by Serialize, so the existing
        /// numbers must stay fixed.
        /// </summary>
        public enum TextureTypeEnum
        {
            Auto = 0,
            LatLong = 1,
            HorizontalCrossCubemap = 2,
            VerticalCrossCubemap = 3,
            DdsCubemap = 4,
        }

    }
}
