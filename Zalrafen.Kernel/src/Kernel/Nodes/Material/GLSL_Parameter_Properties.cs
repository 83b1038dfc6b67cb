/*
 * Defines property groups that hand a texture to material nodes and a base class for sampler
 * settings. PgTextureProperty reads the texture from a bindable resource property, usually fed by
 * a provider component that a preset creates next to it. PgGradient1D builds its own texture from
 * gradient settings during Validate. PgInternalTexture picks one texture by index from its owning
 * component. Each texture source falls back to TextureHandle.Dummy when nothing valid exists, and
 * turns a change in BGroup.A into BGroup.pg during Validate. Serialize writes the base data, a
 * version and the members in an order that Deserialize must read back the same way.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Tools;
using Zalrafen.Kernel.Engine;
using System.Drawing;

namespace Zalrafen.Kernel.Nodes.Material
{
    /// <summary>
    /// Texture source whose value lives in a VResourceProperty; the display name, icon and default
    /// edit member all follow whatever component is bound to that property.
    /// </summary>
    [MetaData]
    public class PgTextureProperty : PgTextureSource
    {

        #region Members

        /// <summary>
        /// Created in CreateMembers in group A, and replaced by the stored object when Deserialize
        /// runs.
        /// </summary>
        protected VResourceProperty _Texture;

        #endregion Members

        #region Bindable Properties


        [VBindable(Substitutable = false), VCategory("Texture"), Sort(1)]
        public VResTexture Texture
        {
            // The cast relies on the property holding a VResTexture or null, which is the resource
            // type it is created with in CreateMembers.
            get => (VResTexture)_Texture.Value;

            set { _Texture.SetValue(value); }
        }

        /// <summary>
        /// Returns the property object itself rather than its value, so callers can inspect or
        /// change its binding.
        /// </summary>
        public VResourceProperty TextureProperty => _Texture;

        #endregion Bindable Properties

        #region ctor

        public PgTextureProperty(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset)
        {

        }

        #endregion ctor


        #region Battery Implemenation

        public override string StaticName => DN;

        public override string DisplayName
        {
            get
            {
                // With nothing bound the name is "None"; when bound, the source's name can still
                // be null if GetNodeName finds neither a layer name nor toolbox metadata.
                if (_Texture == null || _Texture.Binding == null) { return "None"; }
                return GetNodeName(_Texture.Binding.SourceC);
            }
        }

        /// <summary>
        /// Prefers a BaseLayer's own Name when it is not blank, then the toolbox name from
        /// registered metadata, else null; a layer named "  " falls through to the metadata lookup.
        /// </summary>
        private static string GetNodeName(object instance)
        {
            var bl = instance as Layers.BaseLayer;
            if (bl != null)
            {
                var n = bl.Name;
                if (!string.IsNullOrWhiteSpace(n)) { return n; }
            }

            if (MetaData.MetaDataManager.TryGetMetaData(instance, out var md)
                && (md.Toolbox != null))
            {
                return md.Toolbox.Name;
            }
            else { return null; }
        }

        /// <summary>
        /// Detaches whatever currently drives the Texture property, then, unless T is plain
        /// VComponent, creates a T in the same parent, adds it there and binds its srcProperty to
        /// Texture. Returns the new component, or null when T is VComponent, in which case Texture
        /// is only left unbound.
        /// </summary>
        private static T CreateTextureProvider<T>(PgTextureProperty pg
            , string name, [Localizable(false)] string srcProperty)
            where T : VComponent
        {
            var p = pg.GetProperty(nameof(Texture));
            var parent = pg.Component.Parent;

            // The binding is disposed before the source's connection counts are read, so the check
            // runs on whatever links remain after it.
            if (p.VProperty.IsBound) // Detach other
            {
                var bind = p.VProperty.Binding;
                var sourcec = bind.SourceC;
                bind.Dispose();

                // Dispose it only it's not being used anywhere else
                if ((sourcec.Parent == parent) && sourcec.Sources.Count == 0 && sourcec.Targets.Count == 0)
                { sourcec.Dispose(); }
            }

            // Activator.CreateInstance needs T to have a public constructor taking the parent's
            // site and a string name; otherwise it throws.
            if (typeof(T) != typeof(VComponent))
            {
                var o = (T)Activator.CreateInstance(typeof(T), parent.Site, name);
                parent.Components.Add(o);
                VBinding.BindProperty(o, srcProperty, p);
                return o;
            }

            return default;
        }


        /// <summary>
        /// When bound, exposure is handed to the source component if it implements
        /// IExposeToSolidLayer and the property itself is not exposed; when unbound, the property
        /// is exposed. Nothing happens while _Texture is null.
        /// </summary>
        public override void ExposeToSolidLayer()
        {
            if (_Texture != null)
            {
                if (_Texture.IsBound)
                {
                    var b = _Texture.Binding;
                    if (b.SourceC is IExposeToSolidLayer ex) { ex.ExposeToSolidLayer(); }
                    return;
                }
                else { _Texture.Expose(null); }
            }
        }

        /// <summary>
        /// Each preset names a menu entry and, when applied, replaces the current texture source
        /// with a new provider of its type, bound through that provider's Texture property and
        /// created with an empty name.
        /// </summary>
        public static PropertyGroupPreset<PgTextureProperty> PRESET_MOVIE_CLIP = new PropertyGroupPreset<PgTextureProperty>("Movie Clip", pg =>
        {
            CreateTextureProvider<Video.MovieClipAdvanced>(pg, "", nameof(Texture));
        });

        public static PropertyGroupPreset<PgTextureProperty> PRESET_MOVIE_FRAME = new PropertyGroupPreset<PgTextureProperty>("Movie Frame", pg =>
        {
            CreateTextureProvider<Video.MovieFrame>(pg, "", nameof(Texture));
        });

        public static PropertyGroupPreset<PgTextureProperty> PRESET_MOVIE_STREAM = new PropertyGroupPreset<PgTextureProperty>("Movie Stream", pg =>
        {
            CreateTextureProvider<Video.MovieStream>(pg, "", nameof(Texture));
        });

        public static PropertyGroupPreset<PgTextureProperty> PRESET_MOVIE_LIVEVIDEO = new PropertyGroupPreset<PgTextureProperty>("Live Video", pg =>
        {
            CreateTextureProvider<Video.VideoTexture>(pg, "", nameof(Texture));
        });

        public static PropertyGroupPreset<PgTextureProperty> PRESET_TEXTURE_LOADER_NODE = new PropertyGroupPreset<PgTextureProperty>("Texture Loader", pg =>
        {
            CreateTextureProvider<ImageProc.AdvImageToTexture>(pg, "", nameof(Texture));
        });

        public static PropertyGroupPreset<PgTextureProperty> PRESET_SVG_LOADER_NODE = new PropertyGroupPreset<PgTextureProperty>("SVG Loader", pg =>
        {
            CreateTextureProvider<ImageProc.SvgToTexture>(pg, "", nameof(Texture));
        });

        public static PropertyGroupPreset<PgTextureProperty> PRESET_GRADIENT_TEXTURE_NODE = new PropertyGroupPreset<PgTextureProperty>("Gradient Texture", pg =>
        {
            CreateTextureProvider<ImageProc.GradientTexture>(pg, "", nameof(Texture));
        });

        public static PropertyGroupPreset<PgTextureProperty> PRESET_SPOUT_TEXTURE = new PropertyGroupPreset<PgTextureProperty>("Spout Receiver", pg =>
        {
            CreateTextureProvider<ImageProc.SpoutTexture>(pg, "", nameof(Texture));
        });

        public static PropertyGroupPreset<PgTextureProperty> PRESET_NDI_TEXTURE = new PropertyGroupPreset<PgTextureProperty>("NDI Receiver", pg =>
        {
            CreateTextureProvider<ImageProc.NDITexture>(pg, "", nameof(Texture));
        });

        /// <summary>
        /// Hides the base class list with new. The null item sits between the four video presets
        /// and the image-based ones, so code reading this list has to accept a null entry.
        /// </summary>
        internal new static readonly System.Collections.Generic.IEnumerable<PropertyGroupPreset> PRESETS = new Zalrafen.Kernel.CModel.PropertyGroupPreset[] {
            PRESET_MOVIE_CLIP,
            PRESET_MOVIE_FRAME,
            PRESET_MOVIE_STREAM,
            PRESET_MOVIE_LIVEVIDEO,
            null,
            PRESET_GRADIENT_TEXTURE_NODE,
            PRESET_TEXTURE_LOADER_NODE,
            PRESET_SVG_LOADER_NODE,
            PRESET_SPOUT_TEXTURE,
            PRESET_NDI_TEXTURE,
        };

        /// <summary>
        /// The texture property is placed in group A, which is the group Validate turns into
        /// BGroup.pg.
        /// </summary>
        protected override void CreateMembers()
        {
            base.CreateMembers();
            _Texture = new VResourceProperty(BGroup.A, Component, typeof(VResTexture));
        }

        /// <summary>
        /// Version 1 layout: base data, version marker, then the property object; Deserialize reads
        /// the same order.
        /// </summary>
        protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(1);
            serializer.Write(_Texture);
        }

        protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
            // Replaces the property made in CreateMembers with the stored one, binding state
            // included as far as the serializer keeps it.
            _Texture = (VResourceProperty)deserializer.ReadObject();
        }

        /// <summary>
        /// Forwards to the bound source when it implements IDynamicEdit; otherwise there is no
        /// default member to edit.
        /// </summary>
        public override IMember DefaultEditMember
        {
            get
            {
                if (_Texture == null || _Texture.Binding == null)
                    return null;

                if (!(_Texture.Binding.SourceC is IDynamicEdit binding))
                    return null;

                return binding.DefaultEditMember;
            }
        }

        /// <summary>
        /// Uses the bound source's own icon when it implements IDynamicIcon, and the SetTexture
        /// class icon when unbound or when the source has no icon of its own.
        /// </summary>
        public override Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
        {
            var b = _Texture.Binding;
            if (b == null) { return classIconProvider.GetClassIcon(typeof(ImageProc.SetTexture)); }

            if (!(b.SourceC is IDynamicIcon im)) { return classIconProvider.GetClassIcon(typeof(ImageProc.SetTexture)); }
            else { return im.GetImage(classIconProvider, renderer); }

        }

        #endregion Battery Implemenation

        #region Resource/Input Methods

        /// <summary>
        /// Creates no resource; it only passes the change on, so groups = A becomes A | pg, while
        /// groups without A are left as they are.
        /// </summary>
        public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
        {
            if ((groups & BGroup.A) != 0) { groups |= BGroup.pg; }
        }

        public override VTexture GetTexture()
        {
            VResTexture r = Texture;
            if (r == null) { return null; }
            return r.Texture;
        }

        /// <summary>
        /// Reports false in every case, whether or not a texture is set.
        /// </summary>
        public override bool GetTextureEmpty()
        {
            return false;
        }

        /// <summary>
        /// Each layer is checked from the outside in, and a missing resource, missing texture or
        /// invalid texture all give TextureHandle.Dummy.
        /// </summary>
        public override TextureHandle GetTextureHandle()
        {
            VResTexture rt = this.Texture;

            if (rt == null) { return TextureHandle.Dummy; }
            if (rt.Texture == null) { return TextureHandle.Dummy; }

            if (!rt.Texture.IsValid) { return TextureHandle.Dummy; }

            return rt.Texture.Handle;

        }

        /// <summary>
        /// Forces recreation and then disposes the current resource; with no resource set this does
        /// nothing.
        /// </summary>
        public override void InvalidateResource()
        {
            VResTexture rt = this.Texture;

            if (rt != null)
            {
                rt.ForceRecreation();
                rt.Dispose();
            }
        }

        #endregion Resource/Input Methods
    }

    /// <summary>
    /// Texture source that generates a one-dimensional gradient texture from a gradient and three
    /// flags. The texture is built in Validate and held in resTexture, so GetTexture returns null
    /// until a Validate with group A has run.
    /// </summary>
    [MetaData]
    public class PgGradient1D : PgTextureSource
    {
        #region Fields

        private VGradient _Gradient;
        private VBoolean _Vertical;
        private VBoolean _Linear;
        private VBoolean _Premultiplied;
        /// <summary>
        /// Not serialized; it is rebuilt by Validate and released in Dispose.
        /// </summary>
        private VResTexture resTexture;
        #endregion Fields

        #region Properties
        public override MemberExtractionType CanExtract => MemberExtractionType.Content;

        /// <summary>
        /// Passes the PgTextureProperty type with its Texture member and the GradientTexture type
        /// with its Texture member, matching the node the Gradient Texture preset creates.
        /// </summary>
        public override MemberExtraction Extraction
        {
            get
            {
                return new PgToNodeExtraction(typeof(Nodes.Material.PgTextureProperty),
                    nameof(Nodes.Material.PgTextureProperty.Texture),
                    typeof(Zalrafen.ImageProc.GradientTexture), null, nameof(Zalrafen.ImageProc.GradientTexture.Texture));
            }
        }

        public override string StaticName => DN;

        public override string DisplayName
        {
            get
            {
                return "";
            }
        }

        /// <summary>
        /// CreateMembers sets the initial value from ImmutableGradient.PRESETS_RGBA[0], not from
        /// this attribute.
        /// </summary>
        [VBindable, VCategory("Gradient"), Visual(VisualFlag.Refresh), Sort(1)]
        [DefaultValue(typeof(Gfx.Gradients.ImmutableGradient),
            "RGBA;c0:(1, 1, 1);c1:(0, 0, 0);a0:(1)")]
        public Gfx.Gradients.ImmutableGradient Gradient
        {
            get => _Gradient.Value;
            set => _Gradient.SetValue(value);
        }

        [VBindable, VCategory("Gradient"), Sort(2)]
        [DefaultValue(true)]
        public bool Vertical
        {
            get => _Vertical.Value;
            set => _Vertical.SetValue(value);
        }

        [VBindable, VCategory("Gradient"), Sort(3)]
        [DefaultValue(false)]
        public bool Linear
        {
            get => _Linear.Value;
            set => _Linear.SetValue(value);
        }

        [VBindable, VCategory("Gradient"), Sort(4)]
        [DefaultValue(false)]
        public bool Premultiplied
        {
            get => _Premultiplied.Value;
            set => _Premultiplied.SetValue(value);
        }

        #endregion Properties

        #region Ctor

        public PgGradient1D(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset)
        {
        }

        #endregion Ctor

        #region Battery Implementation
        /// <summary>
        /// All four members are in group A, so a change to any of them makes the next Validate
        /// regenerate the texture.
        /// </summary>
        protected override void CreateMembers()
        {
            base.CreateMembers();
            _Gradient = new VGradient(BGroup.A, Component);
            _Gradient.Favored = true;
            _Vertical = new VBoolean(BGroup.A, Component, true);
            _Vertical.Favored = true;
            _Linear = new VBoolean(BGroup.A, Component, false);
            _Linear.Favored = true;
            _Premultiplied = new VBoolean(BGroup.A, Component, true);
            _Premultiplied.Favored = false;


            // Assigned after construction so a new group starts with the first RGBA preset
            // gradient.
            _Gradient.SetValue(Gfx.Gradients.ImmutableGradient.PRESETS_RGBA[0]);
        }

        /// <summary>
        /// Only the gradient is exposed, under the name "Layer"; the three flags stay internal.
        /// </summary>
        public override void ExposeToSolidLayer()
        {
            _Gradient.Expose(null, "Layer");
        }

        protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            // Version 3 adds Premultiplied after Linear, which version 2 added; the write order
            // below is the order Deserialize reads.
            serializer.WriteVersion(3, Zalrafen.Kernel.IO.Zalrafen6.V6_00, "Gradient 1D", false); // 1=Original, 2=Linear, 3=Premultiplied
            serializer.Write(_Gradient);
            serializer.Write(_Vertical);
            serializer.Write(_Linear);
            serializer.Write(_Premultiplied);

        }

        protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            // Older data lacks the newer members, which are then created with the same defaults
            // and Favored flags as in CreateMembers; for v = 2, Linear is read and Premultiplied
            // is created as true.
            int v = deserializer.ReadVersion(3);
            _Gradient = (VGradient)deserializer.ReadObject();
            _Vertical = (VBoolean)deserializer.ReadObject();

            if (v >= 2)
            {
                _Linear = (VBoolean)deserializer.ReadObject();
            }
            else
            {
                _Linear = new VBoolean(BGroup.A, Component, false);
                _Linear.Favored = true;
            }

            if (v >= 3)
            {
                _Premultiplied = (VBoolean)deserializer.ReadObject();
            }
            else
            {
                _Premultiplied = new VBoolean(BGroup.A, Component, true);
                _Premultiplied.Favored = false;
            }
        }
        #endregion Battery Implementation

        #region Resource/Input Methods
        /// <summary>
        /// Returns the cached texture from the last Validate, or null before the first one.
        /// </summary>
        public override VTexture GetTexture()
        {
            var rt = this.resTexture;
            if (rt == null) { return null; }
            return rt.Texture;
        }

        public override bool GetTextureEmpty()
        {
            return false;
        }

        public override TextureHandle GetTextureHandle()
        {
            var rt = this.resTexture;
            if (rt == null) { return TextureHandle.Dummy; }
            if (rt.Texture == null) { return TextureHandle.Dummy; }
            if (!rt.Texture.IsValid) { return TextureHandle.Dummy; }

            return rt.Texture.Handle;
        }
        #endregion Resource/Input Methods

        /// <summary>
        /// When group A is dirty the previous resource is handed to the generator together with the
        /// current settings, and the returned resource replaces it; toggling Vertical, for example,
        /// dirties A and so regenerates the texture before pg is flagged.
        /// </summary>
        public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
        {
            if (groups.HasFlag(BGroup.A))
            {
                //If we had a resource already that's no longer valid, release and recrerate
                this.resTexture = Gfx.Gradients.GradientResourceGenerator.Generate(Component, renderer.ResourceManager,
                    this.resTexture, device, this.Gradient, Vertical, Linear, Premultiplied);

                groups |= BGroup.pg;
            }
        }

        /// <summary>
        /// Removes this component as a creator of the resource before base disposal and clears the
        /// field, so later texture reads give null or TextureHandle.Dummy.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (resTexture != null)
            {
                resTexture.RemoveCreator(Component);
                resTexture = null;
            }
            base.Dispose(disposing);
        }


        /// <summary>
        /// Draws the icon from the gradient itself, oriented by Vertical and passed through
        /// AddChecker; the base icon is used only when the gradient is null.
        /// </summary>
        public override Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
        {
            var g = Gradient;
            if (g != null) { return g.GetIconBitmap(AddChecker, Vertical); }
            return base.GetImage(classIconProvider, renderer);
        }

        /// <summary>
        /// Callback given to GetIconBitmap that runs the gradient bitmap through
        /// Tools.Icons.FromBitmap.
        /// </summary>
        private static Bitmap AddChecker(Bitmap bm)
        {
            return Tools.Icons.FromBitmap(bm, true);
        }

        public override IMember DefaultEditMember
        {
            get { return _Gradient; }
        }
        /// <summary>
        /// This group offers no presets of its own.
        /// </summary>
        internal static readonly System.Collections.Generic.IEnumerable<PropertyGroupPreset> PRESETS
            = new Zalrafen.Kernel.CModel.PropertyGroupPreset[] {
        };

    }

    /// <summary>
    /// Texture source that selects one of the textures its owning component provides through
    /// IInternalTexture, by index, and invalidates itself when that slot changes.
    /// </summary>
    [MetaData]
    public class PgInternalTexture : PgTextureSource
    {

        #region Members

        /// <summary>
        /// Group A member; the setter does no range check, so DisplayName and the component decide
        /// what an out-of-range index means.
        /// </summary>
        protected VInt32 _TextureIndex;

        #endregion Members

        #region Bindable Properties


        [VBindable(Substitutable = false), VCategory("Texture"), Sort(1)]
        public int TextureIndex
        {
            get => _TextureIndex.Value;

            set { _TextureIndex.SetValue(value); }
        }

        #endregion Bindable Properties

        #region ctor

        public PgInternalTexture(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset)
        {

        }

        #endregion ctor


        #region Battery Implemenation

        public override string StaticName => DN;

        public override string DisplayName
        {
            get
            {
                var comp = this.Component as IInternalTexture;
                // Gives "(Invalid)" when the component lacks IInternalTexture or the index is
                // outside 0 to TextureCount - 1; with TextureCount 3, index 3 is invalid.
                if (comp == null || TextureIndex < 0 || TextureIndex >= comp.TextureCount) { return "(Invalid)"; }
                else { return comp.GetTextureNames()[TextureIndex]; }
            }
        }

        protected override void CreateMembers()
        {
            base.CreateMembers();
            _TextureIndex = new VInt32(BGroup.A, Component, 0);

            // Deserialize makes the same subscription after reading the index.
            if (this.Component is IInternalTexture ex)
            {
                ex.TextureChanged += OnTextureChanged;
            }
        }

        /// <summary>
        /// Reacts only to its own slot: with TextureIndex 2, an event for slot 0 is ignored, while
        /// one for slot 2 invalidates group A, which Validate turns into pg.
        /// </summary>
        private void OnTextureChanged(int i)
        {
            if (i == TextureIndex) { Invalidate(BGroup.A); }
        }

        protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(1);
            serializer.Write(_TextureIndex);
        }

        protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
            _TextureIndex = (VInt32)deserializer.ReadObject();

            if (this.Component is IInternalTexture ex)
            {
                ex.TextureChanged += OnTextureChanged;
            }
        }

        /// <summary>
        /// Nothing is exposed for an internal texture.
        /// </summary>
        public override void ExposeToSolidLayer()
        {
        }

        /// <summary>
        /// Asks the component for the icon of the selected slot, and falls back to the component's
        /// class icon when it does not implement IInternalTexture.
        /// </summary>
        public override Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
        {
            if (this.Component is IInternalTexture tex)
            {
                return tex.GetIcon(renderer, TextureIndex);
            }

            return classIconProvider.GetClassIcon(Component.GetType());
        }

        #endregion Battery Implemenation

        public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
        {
            if ((groups & BGroup.A) != 0) { groups |= BGroup.pg; }
        }

        #region Resource/Input Methods

        /// <summary>
        /// The texture comes from the component at call time, so no resource is cached here.
        /// </summary>
        public override Gfx.VTexture GetTexture()
        {
            if (this.Component is IInternalTexture tex)
            {
                return tex.GetTexture(TextureIndex);
            }

            return null;
        }

        public override bool GetTextureEmpty()
        {
            return false;
        }

        /// <summary>
        /// A missing or invalid texture gives TextureHandle.Dummy.
        /// </summary>
        public override TextureHandle GetTextureHandle()
        {
            Gfx.VTexture tex = this.GetTexture();
            if (tex == null) { return TextureHandle.Dummy; }
            else if (!tex.IsValid) { return TextureHandle.Dummy; }
            else { return tex.Handle; }
        }

        /// <summary>
        /// Passes the invalidation to the component for the selected slot only.
        /// </summary>
        public override void InvalidateResource()
        {
            if (this.Component is IInternalTexture tex)
            {
                tex.InvalidateResource(TextureIndex);
            }
        }

        #endregion Resource/Input Methods
    }

    /// <summary>
    /// Abstract base for sampler groups; the two protected fields are never assigned in this class
    /// and are read through the properties below, and the class stores nothing beyond its version
    /// marker.
    /// </summary>
    [MetaData]
    public abstract class PgTextureSampler : DeferrablePropertyGroup
    {

        #region Members

        protected SamplerPara samplerPara;
        protected TexFilter animFilter;

        #endregion Members

        #region ctor

        public PgTextureSampler(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset)
        {

        }

        #endregion ctor

        #region Battery Implemenation

        protected override void CreateMembers()
        {
            base.CreateMembers();
        }

        /// <summary>
        /// Writes only a version marker after the base data; Deserialize reads the same marker
        /// back.
        /// </summary>
        protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(1);
        }

        protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);

        }

        #endregion Battery Implemenation

        #region Format Properties


        public SamplerPara SamplerPara
        {
            get { return samplerPara; }
        }

        public TexFilter AnimFilter { get { return animFilter; } }
        #endregion Player Properties, Fields and Events
    }
}
