/*
 * Offers a one-field sampler setup in which a single flags value, Type, selects the filter mode,
 * the address mode with its border colour, and the animation filter. Type lives in one integer
 * member in group A. CreateMembers creates it, and Serialize and Deserialize store it after a
 * version tag. Validate decodes it into the inherited sampler parameters whenever group A is
 * flagged. Two named presets set Type to fixed flag combinations, and PRESETS gathers them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using SlimDX.Direct3D9;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Gfx;

namespace Zalrafen.Kernel.Nodes.Material
{
    [MetaData]
	public class PgTextureSamplerSimple : PgTextureSampler
	{
        /// <summary>
        /// Each preset pairs a name with a lambda that assigns Type. This one combines Wrap,
        /// BorderBlack and Anisotropic.
        /// </summary>
        internal static PropertyGroupPreset PRESET_CLAMP = new PropertyGroupPreset<PgTextureSamplerSimple>("Simple Clamp",
            pg =>
            {
                pg.Type = SimpleSamplerType.Wrap | SimpleSamplerType.BorderBlack | SimpleSamplerType.Anisotropic;
            }
        );
        internal static PropertyGroupPreset PRESET_WRAP = new PropertyGroupPreset<PgTextureSamplerSimple>("Simple Wrap",
            pg =>
            {
                pg.Type = SimpleSamplerType.Wrap | SimpleSamplerType.Anisotropic;
            }
        );

        /// <summary>
        /// Static initializers run in textual order, so this array receives the two presets already
        /// built above.
        /// </summary>
        internal static readonly IEnumerable<PropertyGroupPreset> PRESETS = new PropertyGroupPreset[] { PRESET_CLAMP, PRESET_WRAP };


        #region Overrides & Properties
         
        public override string StaticName { get { return DN; } }
         
        /// <summary>
        /// The display name is the enum text of the current Type value.
        /// </summary>
        public override string DisplayName { get { return Type.ToString(); } }

        #endregion
        #region Property Members

        protected VInt32 _Type;

        #endregion
        #region Properties

        [VBindable]
        [DefaultValue(SimpleSamplerType.Wrap | SimpleSamplerType.BorderBlack | SimpleSamplerType.Anisotropic)]
        [Sort(400, 0)]
        public SimpleSamplerType Type { get { return (SimpleSamplerType)_Type.Value; } set { _Type.SetValue((int)value); } }

        #endregion
        #region Constructors
         
        public PgTextureSamplerSimple(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset)
        { }

        #endregion
        #region PropertyGroup Methods
         
        protected override void CreateMembers()
        {
            base.CreateMembers();

            // The initial value is a raw integer rather than named flags, so it does not follow
            // changes to the enum's member values. The member is also marked Favored.
            _Type = new VInt32(BGroup.A, Component, 84)
            {
                Favored = true
            };
        }

         
        protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Serialize(serializer, context);

            // Writes the base data, then version 1, then the Type member, and Deserialize reads
            // them back in the same order.
            serializer.WriteVersion(1);

            serializer.Write(_Type);
        }

         
        protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            deserializer.ReadVersion(1);

            _Type = (VInt32)deserializer.ReadObject();
        }

         
        public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
        {
            // Nothing is rewritten unless group A is flagged, and in that case pg is added to the
            // flags at the end.
            if (groups.HasFlag(BGroup.A))
            {
                var t = Type;

                // Anisotropy is fixed at 8 for every Type, while the filters, address modes,
                // border colour and animation filter depend on the flags.
                samplerPara.MaxAnisotropy = 8;

                // The filter mode comes from Type masked with 15, and a masked value that matches
                // none of the cases leaves all three filter fields unchanged. For example,
                // Anisotropic gives anisotropic min and max filtering with linear blending between
                // mip levels.
                switch (t & (SimpleSamplerType)15)
                {
                    case SimpleSamplerType.Point:
                        samplerPara.MaxFilter = Engine.TexFilter.Point;
                        samplerPara.MinFilter = Engine.TexFilter.Point;
                        samplerPara.MipFilter = Engine.TexFilter.Point;
                        break;
                    case SimpleSamplerType.BiLinear:
                        samplerPara.MaxFilter = Engine.TexFilter.Linear;
                        samplerPara.MinFilter = Engine.TexFilter.Linear;
                        // BiLinear still uses mipmaps but picks the nearest level instead of
                        // blending two.
                        samplerPara.MipFilter = Engine.TexFilter.Point;
                        break;
                    case SimpleSamplerType.TriLinear:
                        samplerPara.MaxFilter = Engine.TexFilter.Linear;
                        samplerPara.MinFilter = Engine.TexFilter.Linear;
                        samplerPara.MipFilter = Engine.TexFilter.Linear;
                        break;
                    case SimpleSamplerType.Anisotropic:
                        samplerPara.MaxFilter = Engine.TexFilter.Anisotropic;
                        samplerPara.MinFilter = Engine.TexFilter.Anisotropic;
                        samplerPara.MipFilter = Engine.TexFilter.Linear;
                        break;
                    case SimpleSamplerType.PointNoMipMap:
                        samplerPara.MaxFilter = Engine.TexFilter.Point;
                        samplerPara.MinFilter = Engine.TexFilter.Point;
                        // A mip filter of None means only the top mip level is sampled.
                        samplerPara.MipFilter = Engine.TexFilter.None;
                        break;
                }

                // The address mode comes from Type masked with these four flags and compared
                // against each case. A result that matches no case leaves the address fields and
                // the border colour unchanged.
                switch (t & (SimpleSamplerType.BorderBlack | SimpleSamplerType.BorderWhite | SimpleSamplerType.Wrap | SimpleSamplerType.Mirror))
                {
                    case SimpleSamplerType.BorderBlack:
                        samplerPara.AddressU = Engine.TexAddress.Border;
                        samplerPara.AddressV = Engine.TexAddress.Border;
                        samplerPara.AddressW = Engine.TexAddress.Border;
                        // Border colours are packed ARGB: 0xff000000 is opaque black, 0xffffffff
                        // is opaque white, and 0 is fully transparent black.
                        samplerPara.BorderColor = 0xff000000;
                        break;
                    case SimpleSamplerType.BorderWhite:
                        samplerPara.AddressU = Engine.TexAddress.Border;
                        samplerPara.AddressV = Engine.TexAddress.Border;
                        samplerPara.AddressW = Engine.TexAddress.Border;
                        samplerPara.BorderColor = 0xffffffff;
                        break;
                    case SimpleSamplerType.BorderTransparent:
                        samplerPara.AddressU = Engine.TexAddress.Border;
                        samplerPara.AddressV = Engine.TexAddress.Border;
                        samplerPara.AddressW = Engine.TexAddress.Border;
                        samplerPara.BorderColor = 0;
                        break;
                    case SimpleSamplerType.Wrap:
                        samplerPara.AddressU = Engine.TexAddress.Wrap;
                        samplerPara.AddressV = Engine.TexAddress.Wrap;
                        samplerPara.AddressW = Engine.TexAddress.Wrap;
                        // Modes that never sample the border still reset BorderColor to 0, so an
                        // earlier border colour is not carried over.
                        samplerPara.BorderColor = 0;
                        break;
                    case SimpleSamplerType.Clamp:
                        samplerPara.AddressU = Engine.TexAddress.Clamp;
                        samplerPara.AddressV = Engine.TexAddress.Clamp;
                        samplerPara.AddressW = Engine.TexAddress.Clamp;
                        samplerPara.BorderColor = 0;
                        break;
                    case SimpleSamplerType.WrapU_ClampV:
                        samplerPara.AddressU = Engine.TexAddress.Wrap;
                        samplerPara.AddressV = Engine.TexAddress.Clamp;
                        // In the two mixed modes W is clamped along with whichever of U or V is
                        // clamped.
                        samplerPara.AddressW = Engine.TexAddress.Clamp;
                        samplerPara.BorderColor = 0;
                        break;
                    case SimpleSamplerType.ClampU_WrapV:
                        samplerPara.AddressU = Engine.TexAddress.Clamp;
                        samplerPara.AddressV = Engine.TexAddress.Wrap;
                        samplerPara.AddressW = Engine.TexAddress.Clamp;
                        samplerPara.BorderColor = 0;
                        break;
                    case SimpleSamplerType.Mirror:
                        samplerPara.AddressU = Engine.TexAddress.Mirror;
                        samplerPara.AddressV = Engine.TexAddress.Mirror;
                        samplerPara.AddressW = Engine.TexAddress.Mirror;
                        samplerPara.BorderColor = 0;
                        break;
                    case SimpleSamplerType.MirrorOnce:
                        samplerPara.AddressU = Engine.TexAddress.MirrorOnce;
                        samplerPara.AddressV = Engine.TexAddress.MirrorOnce;
                        samplerPara.AddressW = Engine.TexAddress.MirrorOnce;
                        samplerPara.BorderColor = 0;
                        break;
                }

                // The animation filter comes from Type masked with 3840. Only an exact match with
                // AnimFilterLinear gives Linear, and every other result, including zero, gives
                // Point.
                var filter = t & (SimpleSamplerType)3840;
                if (filter == SimpleSamplerType.AnimFilterLinear)
                {
                    animFilter = Engine.TexFilter.Linear;
                }
                else
                {
                    animFilter = Engine.TexFilter.Point;
                }

                groups = groups | BGroup.pg;
            }
        }

        #endregion
    }
}
