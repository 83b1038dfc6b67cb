/*
 * Base for particle property groups that turns amount, bias and an optional material into values
 * for a native renderer struct. Validate converts the percentage properties and keeps the material
 * that CheckMaterial accepts. InitPara copies the enabled selectors into one unmanaged buffer of
 * fixed-size blocks and points the struct at it. UpdatePara then writes flags, amount and bias and
 * updates those same blocks, indexing the list InitPara built, so InitPara must run first on the
 * same struct. The buffer is reused while it is large enough and is freed in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;

using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Nodes.Material;

namespace Zalrafen.Kernel.Particles
{
    [MetaData]
    public abstract class PgNexusPrim : DeferrablePropertyGroup
    {
        string ErrorMsg;

        /// <summary>
        /// Copied unchanged into the struct's Flags by UpdatePara.
        /// </summary>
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

        /// <summary>
        /// Null when no material is set or CheckMaterial rejected it.
        /// </summary>
        internal IMaterialDefinition material;

        protected IGroupPropertyList<PgNexusMod> selectors;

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
            // A change in group A also marks the pg group.
            if (groups.HasFlag(BGroup.A))
            {
                groups |= BGroup.pg;
            }
            if (groups.HasFlag(BGroup.B))
            {
                var mat = Material.Value != null ? Material.Value.MaterialDefinition : null;

                // A rejected material is handled the same as having none.
                if (!CheckMaterial(mat)) mat = null;

                // Only a switch between having and lacking a material marks pg; replacing one
                // material with another does not.
                if ((mat == null) != (material == null))
                    groups |= BGroup.pg;
                material = mat;

                // Percentages become fractions: the default Amount of 100 gives 1.0, and the
                // initial Bias of 25 gives 0.25.
                amount = Amount.Value / 100;
                bias = Bias.Value / 100;
            }
        }

        /// <summary>
        /// The selectors' blocks as the renderer reads them: one block of ModuleStride bytes per
        /// enabled selector, in list order. Allocated when the renderer starts, freed with the
        /// group.
        /// </summary>
        IntPtr modules;
        int moduleCapacity;
        List<PgNexusMod> activeSelectors = new List<PgNexusMod>();

        /// <summary>
        /// The largest of the five module structs, so any selector kind fits in one slot and block
        /// i starts at i * ModuleStride.
        /// </summary>
        static readonly unsafe int ModuleStride = Math.Max(Math.Max(sizeof(ParaWriteNexusModRandom), sizeof(ParaWriteNexusModSize)),
            Math.Max(Math.Max(sizeof(ParaWriteNexusModDistance), sizeof(ParaWriteNexusModPerlin4)), sizeof(ParaWriteNexusModWave)));

        /// <summary>
        /// Hands a kind's enabled selectors to the renderer and lets each set up its block. A
        /// missing or disabled kind gets no blocks.
        /// </summary>
        internal static unsafe void InitPara(PgNexusPrim prim, ParaWriteNexusPrim* para)
        {
            // Reset before the early return so a missing or disabled kind leaves the struct with
            // no blocks.
            para->Modules = IntPtr.Zero;
            para->ModuleCount = 0;
            para->ModuleStride = ModuleStride;
            if (prim == null || !prim.IsEnabled)
                return;

            prim.activeSelectors.Clear();
            if (prim.selectors != null)
                foreach (var mod in prim.selectors.Items)
                    if (mod != null && mod.IsEnabled)
                        prim.activeSelectors.Add(mod);

            int count = prim.activeSelectors.Count;
            // The buffer only grows: with capacity 3, a count of 2 reuses it, while a count of 5
            // frees it and allocates 5 * ModuleStride bytes. Old contents are not kept, because
            // every block is initialised again below.
            if (count > prim.moduleCapacity)
            {
                if (prim.modules != IntPtr.Zero)
                    Marshal.FreeHGlobal(prim.modules);
                prim.modules = Marshal.AllocHGlobal(count * ModuleStride);
                prim.moduleCapacity = count;
            }
            for (int i = 0; i < count; i++)
                prim.activeSelectors[i].Init((ParaWriteNexusModule*)(prim.modules + i * ModuleStride));

            para->Modules = prim.modules;
            para->ModuleCount = count;
        }

        /// <summary>
        /// Writes a kind's flags, amount and bias and lets its selectors update their blocks. A
        /// missing or disabled kind is written as not active, so the renderer leaves it out.
        /// </summary>
        internal static unsafe void UpdatePara(PgNexusPrim prim, ParaWriteNexusPrim* para, ref Matrix44A ms2ws)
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
            // The bound is the ModuleCount set by InitPara, which is 0 if the kind was disabled
            // then, so activeSelectors is only read up to the count InitPara filled.
            for (int i = 0; i < para->ModuleCount; i++)
                prim.activeSelectors[i].Update((ParaWriteNexusModule*)(prim.modules + i * ModuleStride), ref ms2ws);
        }

        protected override void Dispose(bool disposing)
        {
            // Pointer and capacity are cleared so a repeated Dispose does not free the buffer
            // twice.
            if (modules != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(modules);
                modules = IntPtr.Zero;
                moduleCapacity = 0;
            }
            base.Dispose(disposing);
        }

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            // Writes a version-0 marker after the base data; Deserialize reads it back in the same
            // order.
            serializer.WriteVersion(0, Zalrafen6.V6_01, "Particle Nexus Triangles", false);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            deserializer.ReadVersion(0);
        }
    }
}
