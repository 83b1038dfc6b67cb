using System;
using System.Runtime.Serialization;

using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Nodes.Material;

namespace Zalrafen.Kernel.Particles
{
    [MetaData]
    public abstract class PgNexusPrim : DeferrablePropertyGroup
    {
        string ErrorMsg;

        protected ParaWriteNexusPrimFlags flags;

        [OrdinaryProperty(Group = 1, Default = 100f, Min = 0f, Max = Single.MaxValue, Step = 0.1f, Sort = 12, Percentage = true, BGroup = BGroup.B)]
        protected VSingle Amount;
        protected float amount;

        [OrdinaryProperty(Group = 1, Default = 0f, Min = Single.MinValue, Max = Single.MaxValue, Step = 0.1f, Sort = 13, Percentage = true, Initial = 25f, BGroup = BGroup.B)]
        protected VSingle Bias;
        protected float bias;

        [OrdinaryProperty(Group = 1, Sort = 14, BGroup = BGroup.B)]
        [PropertyGroupOption(new Type[] { typeof(PgMaterialDefinition), typeof(PgMaterialDefinitionProperty) })]
        protected VGroupProperty<PgMaterialDefinitionSource> Material;

        internal IMaterialDefinition material;

        protected IGroupPropertyList<PgNexusMod> selectors;

        /// <summary>
        /// May receive null when no material source is set.
        /// </summary>
        protected abstract bool CheckMaterial(IMaterialDefinition mat);

        public override bool Grouped { get { return true; } }

        public override string DisplayName { get { return ErrorMsg; } }


        public PgNexusPrim(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset)
        {

        }

        public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
        {
            base.Validate(renderer, device, ref groups);
            // Changes in group A also raise pg.
            if (groups.HasFlag(BGroup.A))
            {
                groups |= BGroup.pg;
            }
            if (groups.HasFlag(BGroup.B))
            {
                var mat = Material.Value != null ? Material.Value.MaterialDefinition : null;

                // A material the derived type rejects counts as no material at all.
                if (!CheckMaterial(mat)) mat = null;

                // Raise pg only when the material appears or disappears. Swapping one accepted
                // material for another leaves the flag unchanged.
                if ((mat == null) != (material == null))
                    groups |= BGroup.pg;
                material = mat;

                // Percent to fraction, e.g. an Amount of 100 becomes 1.0 and a Bias of 25 becomes
                // 0.25.
                amount = Amount.Value / 100;
                bias = Bias.Value / 100;
            }
        }

        /// <summary>
        /// Writes a kind's flags, amount and bias. A missing or disabled kind is written as not
        /// active, so the renderer leaves it out.
        /// </summary>
        internal static unsafe void UpdatePara(PgNexusPrim prim, ParaWriteNexusPrim* para)
        {
            if (prim == null || !prim.IsEnabled)
            {
                para->Active = 0;
                return;
            }
            para->Active = 1;
            para->Flags = prim.flags;
            para->Amount = prim.amount;
            para->Bias = prim.bias;
        }

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            // The version written here must match the one ReadVersion expects in Deserialize.
            serializer.WriteVersion(0, Zalrafen6.V6_01, "Particle Nexus Triangles", false);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            deserializer.ReadVersion(0);
        }
    }
}
