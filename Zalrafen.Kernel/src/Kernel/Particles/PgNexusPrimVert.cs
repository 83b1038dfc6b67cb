/*
 * Sets up the point primitive of a particle nexus renderer. Its selector list leaves out
 * PgNexusModSize, which the triangle and edge kinds offer. The constructor picks the nexus vertex
 * material preset. Validate runs when group A changed: it copies the flags and selectors into the
 * base class fields and adds BGroup.pg to the caller's groups. CheckMaterial accepts only
 * PgDrawingSprites materials.
 */
using System;
using Zalrafen.Kernel.CModel;

namespace Zalrafen.Kernel.Particles
{
    [MetaData]
    public class PgNexusPrimVert : PgNexusPrim
    {

        [Flags]
        enum PrimFlags
        {
            None = 0,

            [GroupFlags(2, false, DisplayName = "Selection to Color")]
            AmountToColor = 2,
            [GroupFlags(4, false, DisplayName = "Select Points from Edges")]
            SelectPointsFromEdges = 4,

            [GroupFlags(8, false, DisplayName = "Disable Rendering")]
            DisableRendering = 8
        }


        /// <summary>
        /// The default is AmountToColor | SelectPointsFromEdges, 2 | 4, so a new point primitive
        /// stores 6.
        /// </summary>
        [OrdinaryProperty(BGroup = CModel.BGroup.A, Sort = 11, Group = 1,
            Default = PrimFlags.AmountToColor | PrimFlags.SelectPointsFromEdges,
            PropertyType = typeof(PrimFlags))]
        protected CModel.VInt32 Flags;

        /// <summary>
        /// This is the same option list as the other kinds minus PgNexusModSize.
        /// </summary>
        [OrdinaryProperty(BGroup = CModel.BGroup.A, Sort = 15, Group = 1, OldNames = "Modules")]
        [CModel.PropertyGroupOption(new[] {
            typeof (PgNexusModPerlin4),
            typeof (PgNexusModDistance),
            typeof (PgNexusModRandom),
            typeof (PgNexusModWave),
        }, Label = "Selector", NoIcons = true)]
        internal CModel.VGroupPropertyList<PgNexusMod> Selectors;

        public override string StaticName { get { return DN; } }

        public PgNexusPrimVert(CModel.IGroupProperty groupProperty, CModel.PropertyGroupPreset preset) : base(groupProperty, preset)
        {
            Material.SelectPreset<Nodes.Material.PgMaterialDefinition>(Nodes.Material.PgMaterialDefinition.PRESET_NEXUS_VERT).MaterialDefinition.IconType = Tools.MaterialIconType.Quad;
        }


        public override void Validate(Gfx.VRenderer renderer, Gfx.VDevice device, ref CModel.BGroup groups)
        {
            base.Validate(renderer, device, ref groups);

            if (groups.HasFlag(CModel.BGroup.A))
            {
                // The stored integer is cast unmasked, so each PrimFlags value must equal the
                // matching ParaWriteNexusPrimFlags bit.
                flags = (ParaWriteNexusPrimFlags)Flags.Value;
                selectors = Selectors.Value;
                groups = groups | CModel.BGroup.pg;
            }
        }

        protected override bool CheckMaterial(Nodes.Material.IMaterialDefinition material)
        {
            // A null material returns false before GetMaterialDefinition is called.
            return material != null && material.GetMaterialDefinition().Drawing.Value is Nodes.Material.PgDrawingSprites;
        }


    }
}
