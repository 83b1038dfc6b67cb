/*
 * Sets up the triangle primitive of a particle nexus renderer. The constructor picks the nexus
 * triangle material preset. Validate runs when group A changed: it copies the flags and selectors
 * into the base class fields and adds BGroup.pg to the caller's groups. CheckMaterial accepts only
 * PgDrawingSolid materials. Unlike the edge and point kinds, this one has no flag for selecting
 * from another kind.
 */
using System;
using Zalrafen.Kernel.CModel;

namespace Zalrafen.Kernel.Particles
{
    [MetaData]
    public class PgNexusPrimTri : PgNexusPrim
    {

        [Flags]
        enum PrimFlags
        {
            None = 0,

            [GroupFlags(2, false, DisplayName = "Selection to Color")]
            AmountToColor = 2,

            [GroupFlags(8, false, DisplayName = "Disable Rendering")]
            DisableRendering = 8
        }


        /// <summary>
        /// The default is AmountToColor alone, so a new triangle primitive stores 2.
        /// </summary>
        [OrdinaryProperty (BGroup = CModel.BGroup.A, Sort = 11, Group = 1,
            Default = PrimFlags.AmountToColor,
            PropertyType = typeof (PrimFlags))]
        protected CModel.VInt32 Flags;

        [OrdinaryProperty(BGroup = CModel.BGroup.A, Sort = 15, Group = 1, OldNames = "Modules")]
        [CModel.PropertyGroupOption(new[] {
            typeof (PgNexusModPerlin4),
            typeof (PgNexusModDistance),
            typeof (PgNexusModSize),
            typeof (PgNexusModRandom),
            typeof (PgNexusModWave),
        }, Label = "Selector", NoIcons = true)]
        internal CModel.VGroupPropertyList<PgNexusMod> Selectors;

        public override string StaticName { get { return DN; } }

        public PgNexusPrimTri(CModel.IGroupProperty groupProperty, CModel.PropertyGroupPreset preset) : base(groupProperty, preset)
        {
            Material.SelectPreset<Nodes.Material.PgMaterialDefinition>(Nodes.Material.PgMaterialDefinition.PRESET_NEXUS_TRI).MaterialDefinition.IconType = Tools.MaterialIconType.Quad;
        }


        public override void Validate(Gfx.VRenderer renderer, Gfx.VDevice device, ref CModel.BGroup groups)
        {
            base.Validate(renderer, device, ref groups);

            // The raw integer is cast unmasked to ParaWriteNexusPrimFlags, so the enum values
            // above must match that type's bits. The pg group is OR-ed into the ref argument and
            // reaches the caller.
            if (groups.HasFlag(CModel.BGroup.A))
            {
                flags = (ParaWriteNexusPrimFlags)Flags.Value;
                selectors = Selectors.Value;
                groups = groups | CModel.BGroup.pg;
            }
        }

        protected override bool CheckMaterial(Nodes.Material.IMaterialDefinition material)
        {
            // A null material returns false before its definition is read.
            return material != null && material.GetMaterialDefinition().Drawing.Value is Nodes.Material.PgDrawingSolid;
        }


    }
}
