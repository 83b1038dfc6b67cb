/*
 * Sets up the edge primitive of a particle nexus renderer. The constructor picks the lines
 * material preset. Validate runs when property group A changed: it copies the flag bits and the
 * selector list into the base class fields and adds BGroup.pg to the caller's groups.
 * CheckMaterial accepts a material only when its drawing is PgDrawingLines.
 */
using System;
using Zalrafen.Kernel.CModel;

namespace Zalrafen.Kernel.Particles
{
    [MetaData]
    public class PgNexusPrimEdge : PgNexusPrim
    {
        [Flags]
        enum PrimFlags
        {
            None = 0,

            /// <summary>
            /// Validate casts the stored integer straight to ParaWriteNexusPrimFlags, so these
            /// values must keep matching the bits of that type; no member here uses bit 1.
            /// </summary>
            [GroupFlags(2, false, DisplayName = "Selection to Color")]
            AmountToColor = 2,
            [GroupFlags(4, false, DisplayName = "Select Edges from Triangles")]
            SelectEdgesFromTriangles = 4,

            [GroupFlags(8, false, DisplayName = "Disable Rendering")]
            DisableRendering = 8
        }


        /// <summary>
        /// The default is AmountToColor | SelectEdgesFromTriangles, 2 | 4, so a new edge primitive
        /// stores 6.
        /// </summary>
        [OrdinaryProperty(BGroup = CModel.BGroup.A, Sort = 11, Group = 1,
            Default = PrimFlags.AmountToColor | PrimFlags.SelectEdgesFromTriangles,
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

        public PgNexusPrimEdge(CModel.IGroupProperty groupProperty, CModel.PropertyGroupPreset preset) : base(groupProperty, preset)
        {
            Material.SelectPreset<Nodes.Material.PgMaterialDefinition>(Nodes.Material.PgMaterialDefinition.PRESET_LINES).MaterialDefinition.IconType = Tools.MaterialIconType.Quad;
        }


        public override void Validate(Gfx.VRenderer renderer, Gfx.VDevice device, ref CModel.BGroup groups)
        {
            base.Validate(renderer, device, ref groups);

            // The other properties are read only when group A is flagged. The cast does not mask,
            // so a stored 6 passes both bits. The groups value is passed by ref, so adding pg
            // widens the set the caller goes on with.
            if (groups.HasFlag(CModel.BGroup.A))
            {
                flags = (ParaWriteNexusPrimFlags)Flags.Value;
                selectors = Selectors.Value;
                groups = groups | CModel.BGroup.pg;
            }
        }

        protected override bool CheckMaterial(Nodes.Material.IMaterialDefinition material)
        {
            // A null material returns false before GetMaterialDefinition is called.
            return material != null && material.GetMaterialDefinition().Drawing.Value is Nodes.Material.PgDrawingLines;
        }


    }
}
