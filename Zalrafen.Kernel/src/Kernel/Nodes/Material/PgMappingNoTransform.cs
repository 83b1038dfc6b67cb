/*
 * Describes a material mapping group whose texture coordinates come straight from the chosen
 * source, such as a UV set, screen position, a reflection or a spherical projection, with no
 * adjustable transform. The presets only set UvSource. Serialization writes and reads just a
 * version marker after the base data. Validate always clears Transformation and adds BGroup.pg to
 * the flags.
 */
using SlimDX;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Kernel.Nodes.Material
{
    [MetaData]
    public class PgMappingNoTransform : PgMapping
    {
        #region Preset

        internal static PropertyGroupPreset PRESET_Uv0 = new PropertyGroupPreset<PgMappingNoTransform>("UV0", (pg) =>
        {
            pg.UvSource = 0;
        });

        internal static PropertyGroupPreset PRESET_Uv1 = new PropertyGroupPreset<PgMappingNoTransform>("UV1", (pg) =>
        {
            pg.UvSource = TexUvSourceNoTransform.Uv1;
        });

        internal static PropertyGroupPreset PRESET_VPos = new PropertyGroupPreset<PgMappingNoTransform>("Screen Aligned", (pg) =>
        {
            pg.UvSource = TexUvSourceNoTransform.VPos;
        });

        internal static PropertyGroupPreset PRESET_WsReflection = new PropertyGroupPreset<PgMappingNoTransform>("World Space Reflection", (pg) =>
        {
            pg.UvSource = TexUvSourceNoTransform.WsReflection;
        });

        internal static PropertyGroupPreset PRESET_CsReflection = new PropertyGroupPreset<PgMappingNoTransform>("Camera Space Reflection", (pg) =>
        {
            pg.UvSource = TexUvSourceNoTransform.CsReflection;
        });

        internal static PropertyGroupPreset PRESET_Spherical = new PropertyGroupPreset<PgMappingNoTransform>("Spherical", (pg) =>
        {
            pg.UvSource = TexUvSourceNoTransform.Spherical;
        });

        internal static PropertyGroupPreset PRESET_SimpleSpherical = new PropertyGroupPreset<PgMappingNoTransform>("Spherical Simple", (pg) =>
        {
            pg.UvSource = TexUvSourceNoTransform.SphericalSimple;
        });

        internal static PropertyGroupPreset PRESET_UvDistort = new PropertyGroupPreset<PgMappingNoTransform>("UV Distorted", (pg) =>
        {
            pg.UvSource = TexUvSourceNoTransform.UV4_Distortion;
        });

        /// <summary>
        /// All eight presets are listed in the order they are declared above; each one only sets
        /// UvSource.
        /// </summary>
        internal static readonly System.Collections.Generic.IEnumerable<PropertyGroupPreset> PRESETS = new PropertyGroupPreset[]
        {
            PRESET_Uv0,
            PRESET_Uv1,
            PRESET_VPos,
            PRESET_WsReflection,
            PRESET_CsReflection,
            PRESET_Spherical,
            PRESET_SimpleSpherical,
            PRESET_UvDistort
        };

        #endregion
        
        public PgMappingNoTransform(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset)
        {
        }

        public override string StaticName
        {
            get
            {
                return DN;
            }
        }

        /// <summary>
        /// Shows the enum member name of the current source, so the label follows UvSource; a value
        /// with no named member prints as its number.
        /// </summary>
        public override string DisplayName
        {
            get
            {
                return UvSource.ToString();
            }
        }

        /// <summary>
        /// Reinterprets the base class's _UvSource integer as TexUvSourceNoTransform.
        /// </summary>
        [VBindable]
        [System.ComponentModel.DefaultValue((TexUvSourceNoTransform)0)]
        public virtual TexUvSourceNoTransform UvSource
        {
            get
            {
                return (TexUvSourceNoTransform)_UvSource.Value;
            }

            set
            {
                _UvSource.SetValue((int)value);
            }
        }

        protected override TexUvSource DefaultTexUvSource
        {
            get
            {
                return 0;
            }
        }

        /// <summary>
        /// Adds no members of its own, so only the members the base creates exist.
        /// </summary>
        protected override void CreateMembers()
        {
            base.CreateMembers();
        }

        protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Serialize(serializer, context);
            // Writes only the version after the base data; Deserialize reads that same version
            // back so the stream stays aligned for whatever follows.
            serializer.WriteVersion(1);
        }

        protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
        }

        /// <summary>
        /// Whatever flags are set, it sets Transformation to null, so no matrix is supplied, and
        /// adds BGroup.pg to the flags.
        /// </summary>
        public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
        {
            Transformation = null;
            groups = groups | BGroup.pg;
        }
    }
}
