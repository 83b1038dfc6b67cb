/*
 * Turns an image named by a URI into a normal-map texture. Validate passes the URI, Amount and a
 * gamma hint derived from Filter to AdvImageToTexture's generator through the renderer's resource
 * manager. It keeps the returned VResTexture, which GetTexture, GetTextureHandle and GetImage
 * read. The hint always carries CreateNormalmap plus a linear soft or sharp setting. Serialization
 * writes version 1 with file, amount and filter in that order, and Dispose releases this
 * component's hold on the shared resource.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Design;
using System.Runtime.Serialization;
using Zalrafen.Designer.Shared;
using Zalrafen.ImageProc;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using Gamma = Zalrafen.Kernel.Engine.GammaEnum;
using TType = Zalrafen.Kernel.Sys.TextureUsage;
using TextureHandle = Zalrafen.Kernel.Engine.TextureHandle;

namespace Zalrafen.Kernel.Nodes.Material
{
    [MetaData]
    public class PgNormalMapGenerator : PgTextureSource
    {
        #region Variables

        /// <summary>
        /// URI member created in BGroup.A with an internal placeholder image; Validate rebuilds the
        /// texture only when that group is flagged.
        /// </summary>
        private VUri _File;

        /// <exclude/>
        internal static readonly IEnumerable<PropertyGroupPreset> PRESETS = new PropertyGroupPreset[0];
        #endregion

        #region PROPERTIES

        public override String StaticName
        {
            get { return DN; }
        }
        public override String DisplayName
        {
            get { return File != null ? UriExTypeConverter.Singleton.ConvertToInvariantString(File) : ""; }
        }
        [VBindable]
        [VCategory("Texture")]
        [DefaultValue(null)]
        [Editor("Zalrafen.Designer.UriUITypeEditor, Zalrafen.Designer", typeof(UITypeEditor))]
        [DataPool(DataPoolEx.Images, DataPoolFlags.Make | DataPoolFlags.Request)]
        [Sort(0x1, 0x0)]
        public Uri File
        {
            get { return this._File.Value; }
            set { this._File.SetValue(value); }
        }

        public VUri FileProperty
        {
            get { return this._File; }
        }

        /// <summary>
        /// Sent as the amount argument of the parameter set; MinMax sets no practical limit on it,
        /// only a 0.01 step.
        /// </summary>
        private VSingle _Amount;
        /// <summary>
        /// Processing strength
        /// </summary>
        [Sort(0x4, 0x0)] [VBindable] [VCategory("Texture")] [DefaultValue(1.0f)] [MinMax(float.MinValue, float.MaxValue, 0.01f)]
        public Single Amount
        {
            get { return this._Amount.Value; }
            set { this._Amount.SetValue(value); }
        }

        private VInt32 _Filter;
        [Sort(0x5, 0x0)] [VBindable] [VCategory("Texture")] [DefaultValue(FilterEnum.Soft)]
        public FilterEnum Filter
        {
            get { return (FilterEnum)this._Filter.Value; }
            set { this._Filter.SetValue((int)value); }
        }
        #endregion

        //
        // OVERRIDE METHODS
        //
        public override void ExposeToSolidLayer()
        {
            this._File.Expose(null, "Layer");
        }

        //
        // CTOR
        //
        public PgNormalMapGenerator(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset) { }

        #region Serialize
        /// <exclude/>
        protected override void CreateMembers()
        {
            base.CreateMembers();
            _File = new VUri(BGroup.A, Component);
            // Starting from a placeholder image gives a new node something to load before a file
            // is chosen.
            _File.Value = UriEx.FromAbsoluteUri("internal://Images/checker.png"); _File.Favored = true;
            _Amount = new VSingle(BGroup.A, Component, 1f);
            _Filter = new VInt32(BGroup.A, Component, (int)FilterEnum.Soft);
        }

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(1);
            // The order must match Deserialize: file, amount, filter.
            serializer.Write(_File); serializer.Write(_Amount); serializer.Write(_Filter);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            // Only version 1 exists, so the three members are read unconditionally.
            var version = deserializer.ReadVersion(1);
            _File = (VUri)deserializer.ReadObject(); _Amount = (VSingle)deserializer.ReadObject(); _Filter = (VInt32)deserializer.ReadObject();
        }
        #endregion
        #region VALIDATE_METHODS
        public override void GetResourceURIs(UriManager uriManager, object context, List<Uri> fillMe)
        {
            base.GetResourceURIs(uriManager, context, fillMe);
            // Only a non-null member whose ShouldSerializeUri is true contributes its URI.
            if (_File != null && _File.ShouldSerializeUri()) fillMe.Add(_File.Value);
        }
        public override void ReplaceResourceURI(Uri oldUri, Uri newUri)
        {
            // Bound members are left alone. A match on oldUri swaps in the new URI and invalidates
            // the member's group, which is BGroup.A from CreateMembers, so the next Validate
            // reloads.
            if (!this._File.IsBound && this._File.Value != null && this._File.Value.Equals(oldUri))
            {
                this._File.SetValue(newUri);
                Invalidate(this._File.BGroup);
            }
        }

        VResTexture resTexture;

        /// <exclude/>
        public override void InvalidateResource()
        {
            var t = this.resTexture;
            if (t != null)
            {
                // The resource is forced to recreate and then disposed, while the field keeps it
                // as the reuse candidate for the next Validate.
                t.ForceRecreation();
                t.Dispose();
            }
        }

        /// <exclude/>
        public override VTexture GetTexture()
        {
            return this.resTexture != null ? this.resTexture.Texture : null;
        }

        /// <exclude/>
        public override bool GetTextureEmpty()
        {
            // Always reports non-empty; the unloaded case is covered by GetTextureHandle returning
            // TextureHandle.Dummy.
            return false;
        }

        /// <exclude/>
        public override TextureHandle GetTextureHandle()
        {
            var t = this.resTexture;
            // A null resource, null texture or invalid texture all fall back to
            // TextureHandle.Dummy.
            if (t == null || t.Texture == null || !t.Texture.IsValid) return TextureHandle.Dummy;
            return t.Texture.Handle;
        }

        /// <exclude/>
        public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
        {
            if (groups.HasFlag(BGroup.A))
            {
                TType usage = Sys.Cinema4dManager.GetCinema4dTag(this) != Guid.Empty ? Sys.Cinema4dManager.GetTextureUsage(this) : TType.NONE;

                // Normal maps are linear
                var hint = Filter == FilterEnum.Soft ? Engine.GammaAndPremul.GlodDownSoftColorLinear : Engine.GammaAndPremul.GlodDownSharpColorLinear;
                hint |= Engine.GammaAndPremul.CreateNormalmap; // Just to enforce it

                // The previous resTexture is passed in for reuse. The parameter set combines the
                // current URI, the hint built above and Amount, so Filter reaches the generator
                // only through the hint.
                resTexture = (VResTexture)renderer.ResourceManager.GetResource(Component,
                        resTexture,
                        AdvImageToTexture.RG.Singleton,
                        new AdvImageToTexture.PS(_File.Value, false, false, true,
                            VAdvImageResize.Auto, VAdvImageResize.Auto, GetHashCode(), false,
                            hint, amount: Amount),
                        device);
                // Only a non-empty URI that fails to load produces an error; an unset file stays
                // silent.
                if (!resTexture.IsValid && _File.Value != null && !string.IsNullOrEmpty(_File.Value.OriginalString))
                    VLog.Error(Component, string.Format("Could not load file: {0}", File), VPopup.Never);

                groups |= BGroup.pg;
            }
        }

        /// <exclude/>
        protected override void Dispose(bool disposing)
        {
            if (resTexture != null)
            {
                // Releases this component's claim before dropping the reference; afterwards
                // GetTexture and GetImage return null.
                resTexture.RemoveCreator(Component);
                resTexture = null;
            }
            base.Dispose(disposing);
        }
        #endregion
        #region GETIMAGE/DEFAULTEDITMEMBER
        /// <exclude/>
        public override Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
        {
            return resTexture == null ? null : resTexture.GetIcon(renderer);
        }

        /// <exclude/>
        public override IMember DefaultEditMember
        {
            get { return _File; }
        }
        #endregion

        /// <summary>
        /// Stored as an int in _Filter and serialized, so Hard (0) and Soft (1) must keep their
        /// order; Validate maps Soft to the soft linear hint and Hard to the sharp one.
        /// </summary>
        public enum FilterEnum { Hard, Soft }
    }
}
