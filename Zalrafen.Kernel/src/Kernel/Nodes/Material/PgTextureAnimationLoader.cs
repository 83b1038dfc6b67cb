/*
 * Loads a movie file as a texture for the material node system, keeping the file as a bindable URI
 * member and a gamma/premultiply hint. When validated with group A dirty, it asks the renderer's
 * resource manager for a texture built from the file and hint, and swaps in a dummy green global
 * texture if that load fails. The texture, its handle, its icon and the empty flag are all read
 * from the single cached resTexture field that Validate fills and that InvalidateResource and
 * Dispose act on. Serialization writes the base data, a version byte and then the file member, and
 * Deserialize reads them back in the same order.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.ComponentModel;
using System.Runtime.Serialization;
using SD = System.Drawing;
using SDD = System.Drawing.Design;

namespace Zalrafen.Kernel.Nodes.Material
{
    [MetaData]
    public class PgTextureAnimationLoader : PgTextureSource
    {
        #region Constructor

        public PgTextureAnimationLoader(CModel.IGroupProperty groupProperty, CModel.PropertyGroupPreset preset) : base(groupProperty, preset)
        {
            // Gives a new loader a built-in default movie URI; the setter writes through _File, so
            // that member must already exist at this point.
            File = new Uri("internal://Movies/fbclock60.mov");
        }

        #endregion

        #region Properties

        [CModel.VBindable()]
        [CModel.VCategory("Texture")]
        [DefaultValue(null)]
        [Editor("Zalrafen.Designer.UriUITypeEditor, Zalrafen.Designer", typeof(SDD.UITypeEditor))]
        [CModel.Sort(1, 0)]
        public Uri File
        {
            get { return _File.Value; }
            set { _File.SetValue(value); }
        }
        /// <summary>
        /// Created in CreateMembers and replaced wholesale by Deserialize; File, Validate and the
        /// resource methods all go through this instance.
        /// </summary>
        private CModel.VUri _File;
        public CModel.VUri FileProperty { get { return _File; } }

        /// <summary>
        /// Stored as an integer but presented as GammaAndPremul; Validate casts it back when
        /// building the load parameters.
        /// </summary>
        [CModel.OrdinaryProperty(null, Sort = 4, PropertyType = typeof(Engine.GammaAndPremul), Default = Engine.GammaAndPremul.Default)]
        protected CModel.VInt32 Hint;

        #endregion

        #region Core stuff
        
        public override CModel.MemberExtractionType CanExtract
        {
            get { return CModel.MemberExtractionType.Content; }
        }

        public override CModel.MemberExtraction Extraction
        {
            get
            {
                return new CModel.PgToNodeExtraction(
                    typeof(PgTextureProperty), "Texture", typeof(ImageProc.AdvImageToTexture),
                    new Func<CModel.PropertyGroup, string>(pg => ""), "Texture"
                    );
            }
        }

        #endregion
        #region Mangling
        
        public override string StaticName
        {
            get { return DN; }
        }

        public override string DisplayName
        {
            get
            {
                // Empty string when no file is set, otherwise the URI converted to text with the
                // invariant converter.
                return File == null ? "" : UriExTypeConverter.Singleton.ConvertToInvariantString(File);
            }
        }

        protected override bool MigrateFrom(string srcNS, string name)
        {
            // Only the "File" name returns false; every other member name returns true.
            if(name == "File") return false;
            return true;
        }
        #endregion

        #region Layer / Solid Layer Expose
        public override void ExposeToSolidLayer()
        {
            _File.Expose(null, "Layer");
            Hint.Expose(null, "Layer");
        }

        #endregion

        protected override void CreateMembers()
        {
            base.CreateMembers();
            _File = new CModel.VUri(CModel.BGroup.A, Component);
            _File.Favored = true;
        }

        protected override void Serialize(IO.ISerializer serializer, StreamingContext context)
        {
            // Deserialize passes 1 to ReadVersion, so both sides must change together if the
            // written layout changes.
            const byte csVersion = 1;

            base.Serialize(serializer, context);
            serializer.WriteVersion(csVersion);

            serializer.Write(_File);
        }

        protected override void Deserialize(IO.IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            var Version = deserializer.ReadVersion(1);
            // Must mirror Serialize exactly: base data first, then the version, then the file
            // member.
            _File = (CModel.VUri)deserializer.ReadObject();
        }

        public override void GetResourceURIs(IO.UriManager uriManager, object context, List<Uri> fillMe)
        {
            base.GetResourceURIs(uriManager, context, fillMe);
            // Only URIs that would be serialized are reported. Files in the image pool are turned
            // into a wildcard and expanded to every entry the URI manager lists for it, while
            // other files are added as a single URI; any exception during lookup is swallowed, so
            // that file contributes nothing.
            if (_File != null && _File.ShouldSerializeUri())
            {
                try
                {
                    if (IO.DataPoolManager.GetDataPool(_File.Value) == DataPool.Images)
                    {
                        var u = ImageProc.ImageSequenceTexture.IMGSEQ.GetWildcard(_File.Value, uriManager);
                        if (u != null)
                        {
                            var a = uriManager.GetEntries(u);
                            fillMe.AddRange(a);
                        }
                    }
                    else fillMe.Add(_File.Value);
                }
                catch { }
            }
        }

        public override void ReplaceResourceURI(Uri oldUri, Uri newUri)
        {
            // A bound file value is driven from elsewhere, so it is left untouched; only a plain
            // value equal to oldUri is replaced and its group invalidated to reload.
            if (!_File.IsBound && Equals(_File.Value, oldUri))
            {
                _File.SetValue(newUri);
                Invalidate(_File.BGroup);
            }
        }

        public string GetFileName()
        {
            // The member is checked first because reading File dereferences _File.
            if (_File != null && File != null)
            {
                return File.AbsolutePath;
            }
            return null;
        }
        private Gfx.VResTexture resTexture;
        private bool emptyTexture;

        public override void InvalidateResource()
        {
            // Forces recreation and then disposes the cached resource, but the field stays set, so
            // the next Validate hands it back to the resource manager.
            var r = resTexture;
            if (r != null)
            {
                r.ForceRecreation();
                r.Dispose();
            }
        }

        public override Gfx.VTexture GetTexture()
        {
            var r = resTexture; return r == null ? null : r.Texture;
        }

        public override bool GetTextureEmpty()
        {
            return emptyTexture;
        }

        public override Engine.TextureHandle GetTextureHandle()
        {
            var r = resTexture;
            // Returns Engine.TextureHandle.Dummy when there is no resource, no texture or an
            // invalid texture.
            return r == null || r.Texture == null || !r.Texture.IsValid ? Engine.TextureHandle.Dummy : r.Texture.Handle;
        }


        public override void Validate(Gfx.VRenderer renderer, Gfx.VDevice device, ref CModel.BGroup groups)
        {
            if (groups.HasFlag(CModel.BGroup.A))
            {

                // Builds the load parameters from the file, the Hint cast to GammaAndPremul, this
                // object's hash code and movie animation mode; the other arguments are fixed.
                var p = new ImageProc.AdvImageToTexture.PS(_File.Value, false, false, true,
                ImageProc.VAdvImageResize.Auto, ImageProc.VAdvImageResize.Auto,

                this.GetHashCode(), false, (Engine.GammaAndPremul)Hint.Value, 0, ImageProc.AdvImageToTexture.PS.AnimationMode.Movie, 0, 0, 0);
                // The current resource is passed in with the parameters, and whatever comes back
                // replaces the field.
                resTexture = (Gfx.VResTexture)renderer.ResourceManager.GetResource(Component, resTexture, ImageProc.AdvImageToTexture.RG.Singleton, p, device);
                // Logs only for a non-empty URI that failed; a null or empty file fails without a
                // message.
                if (!resTexture.IsValid && _File.Value != null && !string.IsNullOrEmpty(_File.Value.OriginalString))
                {
                    VLog.Error(Component, string.Format("Could not load file: {0}", _File.Value), VPopup.Never);
                }

                // Captured before the fallback swap, so GetTextureEmpty still reports true while
                // the dummy green texture is held.
                emptyTexture = !resTexture.IsValid;
                if (emptyTexture)
                {
                    resTexture = (Gfx.VResTexture)renderer.ResourceManager.GetResource(Component, resTexture, Basics.RGGlobalTexture.SINGLETON,
                        new Basics.PSGlobalTexture(Engine.DeviceTexResource.DummyGreen), device);
                }


                // Marks the pg group in the caller's flags whenever group A was rebuilt.
                groups |= CModel.BGroup.pg;
            }

        }

        protected override void Dispose(bool disposing)
        {
            // The field is cleared before the creator is detached, so getters called afterwards
            // see null.
            var r = resTexture; resTexture = null;
            if (r != null)
                r.RemoveCreator(Component);

            base.Dispose(disposing);
        }

        public override Image GetImage(CModel.IClassIconProvider classIconProvider, Gfx.VRenderer renderer)
        {
            var r = resTexture;
            // The icon comes from the loaded resource; null when nothing has been validated yet.
            return r == null ? null : r.GetIcon(renderer);
        }


        public override CModel.IMember DefaultEditMember => _File;

    }
}
