/*
 * An abstract material stage that builds its result from three swappable sub-groups: a texture
 * source, a sampler and a UV mapping. Each sub-group sits in its own group-property holder tagged
 * with BGroup A, B or C. The attributes on the matching properties list the group types a user can
 * switch between. Derived stages supply their component functions through GetComponentFunctions.
 * The icon and the default edit member are passed on to whichever texture source is current.
 */
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Linq;
using System.Runtime.Serialization;
using Zalrafen.Kernel.CModel;
using System.Drawing.Design;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Nodes;
using Zalrafen.Kernel.Nodes.Properties;
using System.Drawing;
using Zalrafen.Kernel.Engine;
using System.Drawing.Drawing2D;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Kernel.Nodes.Material
{
    /// <summary>
    /// A texture stage
    /// </summary>
    [MetaData]
    public abstract class PgTextureStage : PgMaterialStage
    {
        #region Construction / Members

        internal VGroupProperty<PgTextureStageSource> _Texture;
        protected VGroupProperty<PgTextureSampler> _Sampler;
        protected VGroupProperty<PgMapping> _Mapping;

        protected override void CreateMembers()
        {
            base.CreateMembers();

            // Each holder gets its own BGroup flag, which keeps changes to texture, sampler and
            // mapping in separate groups.
            _Texture = new VGroupProperty<PgTextureStageSource>(this, BGroup.A) { Favored = true };
            _Sampler = new VGroupProperty<PgTextureSampler>(this, BGroup.B) { Favored = true };
            _Mapping = new VGroupProperty<PgMapping>(this, BGroup.C) { Favored = true };

            // New stages start with a texture loader selected with no preset, plus the
            // no-transform mapping and the simple sampler. The last two each take the first preset
            // their class lists, or null if that list is empty.
            _Texture.SelectPreset<PgTextureLoader>(null);
            _Mapping.SelectPreset<PgMappingNoTransform>(PgMappingNoTransform.PRESETS.FirstOrDefault());
            _Sampler.SelectPreset<PgTextureSamplerSimple>(PgTextureSamplerSimple.PRESETS.FirstOrDefault());

            // These lines follow the SelectPreset calls, which place the groups whose Collapsed
            // flag they set. All three start folded.
            Texture.Collapsed = true;
            Mapping.Collapsed = true;
            Sampler.Collapsed = true;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Returns a special description
        /// </summary>
        public override string DisplayName
        {
            get
            {
                // Gives an empty string rather than a name built from the class or its contents.
                return "";
            }
        }

        #endregion

        #region SourceType

        /// <summary>
        /// Each derived stage fills in, through the ref argument, the component functions it
        /// provides.
        /// </summary>
        protected abstract void GetComponentFunctions(ref ComponentFunctions cf);

        /// <summary>
        /// The texture to sample
        /// </summary>
        [VBindable(VBindableSupport.None)]
        [Sort(10, 1)]
        [PropertyGroupOption(typeof(PgTextureLoader), typeof(PgTextureProperty), typeof(PgGradient1D), 
            typeof(PgSvgFileLoaderWS), typeof(PgSvgTextLoaderWS),
            typeof(PgTextureAnimationLoader), typeof(PgTextureStripLoader), typeof(PgInternalTexture))]
        public virtual PgTextureStageSource Texture
        {
            get { return _Texture.Value; }
            set { _Texture.SetValue(value); }
        }

        /// <summary>
        /// Selects a texture with the given preset
        /// </summary>
        public T SelectTexture<T>(PropertyGroupPreset preset)
            where T : PgTextureStageSource
        {
            // Passes straight to the texture holder's SelectPreset and returns what that gives
            // back.
            return _Texture.SelectPreset<T>(preset);
        }

        #endregion

        #region Sampler

        /// <summary>
        /// Sampling details
        /// </summary>
        [VBindable(VBindableSupport.None)]
        [Sort(20, 1)]
        [PropertyGroupOption(typeof(PgTextureSamplerSimple), 
                             typeof(PgTextureSamplerAdvanced),
                             typeof(PgTextureSamplerFromAbove))]
        public virtual PgTextureSampler Sampler
        {
            get { return _Sampler.Value; }
            set { _Sampler.SetValue(value); }
        }
        /// <summary>
        /// Exposes the holder itself, not just its current value, to code in the same assembly.
        /// MappingProperty does the same for the mapping.
        /// </summary>
        internal VGroupProperty<PgTextureSampler> SamplerProperty
        {
            get { return _Sampler; }
        }

        #endregion

        #region Mapping

        /// <summary>
        /// UV Mapping and texture transformation
        /// </summary>
        [VBindable(VBindableSupport.None)]
        [Sort(30, 1)]
        [PropertyGroupOption(typeof(PgMappingNoTransform),
                             typeof(PgMapping2D), 
                             typeof(PgMapping3DPlain), typeof(PgMappingTriplanar), typeof(PgMappingProjection),
                             typeof(PgStripMapper2D),
                             typeof(PgMappingFromAbove),
                             null,
                             typeof(PgMappingProperty))]
        public virtual PgMapping Mapping
        {
            get { return _Mapping.Value; }
            set { _Mapping.SetValue(value); }
        }
        internal VGroupProperty<PgMapping> MappingProperty
        {
            get { return _Mapping; }
        }

        #endregion

        #region Construction / Destruction

        /// <summary>
        /// Construction
        /// </summary>
        /// <param name="groupProperty"></param>
        /// <param name="preset"></param>
        public PgTextureStage(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset)
        {
        }

        #endregion

        #region Serialization / Deserialization

        /// <summary>
        /// Serialization
        /// </summary>
        /// <param name="serializer"></param>
        /// <param name="context"></param>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            // Deserialize reads the three holders back in this same order after reading version 1.
            serializer.WriteVersion(1);

            serializer.Write(_Texture);
            serializer.Write(_Sampler);
            serializer.Write(_Mapping);
        }

        /// <summary>
        /// Deserialization
        /// </summary>
        /// <param name="deserializer"></param>
        /// <param name="context"></param>
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            byte version = deserializer.ReadVersion(1);

            // The holders are replaced by the deserialized objects, so the ones CreateMembers
            // built are no longer used.
            _Texture = (VGroupProperty<PgTextureStageSource>)deserializer.ReadObject();
            _Sampler = (VGroupProperty<PgTextureSampler>)deserializer.ReadObject();
            _Mapping = (VGroupProperty<PgMapping>)deserializer.ReadObject();
        }

        #endregion

        #region IIconProvider

        public override Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
        {
            // The stage shows its texture source's icon, and gives null when no texture source is
            // selected.
            return Texture?.GetImage(classIconProvider, renderer);
        }

        #endregion

        #region IEditable
        
        public override IMember DefaultEditMember
        {
            // Likewise gives null when no texture source is selected.
            get { return Texture?.DefaultEditMember; }
        }

        #endregion
    }
}
