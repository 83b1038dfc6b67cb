/*
 * Drives a nexus modifier of kind Distance by writing its settings into a native module record.
 * Validate copies the editor properties into private fields in two batches. Group A holds the
 * flags and module flags, and group B holds amount, threshold and gamma. Init writes the kind and
 * flags into the record. Update writes the inverted transform and the group B numbers. Both groups
 * must have been validated before these calls, or the fields still hold their default zeros.
 */
using System;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;

using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Input;

namespace Zalrafen.Kernel.Particles
{
    [MetaData]
    public class PgNexusModDistance : PgNexusMod
    {
        /// <summary>
        /// Shown as a percentage. Validate divides it by 100 before storing it.
        /// </summary>
        [OrdinaryProperty(Sort = 11, Group = 1, BGroup = BGroup.B, Default = 100.0f, Min = 0.0f, Max = float.MaxValue, Step = 0.1f, Percentage = true)]
        protected VSingle Amount;
        float amount;
                
        [OrdinaryProperty(Sort = 22, Group = 2, BGroup = BGroup.A, Default = ParaWriteNexusDistanceFlags.Hypercube | ParaWriteNexusDistanceFlags.Gamma, PropertyType = typeof(ParaWriteNexusDistanceFlags))]
        protected VInt32 Flags;

        [OrdinaryProperty(Sort = 23, Group = 2, BGroup = BGroup.B, Default = 0.0f, Min = 0, Max = 1.0f, Step = 0.01f)]
        protected VSingle Threshold;
        float threshold;

        [OrdinaryProperty(Sort = 24, Group = 2, BGroup = BGroup.B, Default = 1.0f, Min = 0, Max = float.MaxValue, Step = 0.01f)]
        protected VSingle Gamma;
        float gamma;

        [OrdinaryProperty(Sort = 31, Group = 3, BGroup = BGroup.B, OldNames = "Position")]
        [PropertyGroupOption(
            typeof(PgRefMatrixIdentity),
            typeof(PgRefMatrixManual),
            typeof(PgRefMatrixSimpleScale),
            typeof(PgRefMatrixTransform),
            typeof(PgRefMatrixProperty)
        )]
        internal VGroupProperty<PgRefMatrix> Transform;

        public PgNexusModDistance(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset)
        {
            Transform.SelectPreset<PgRefMatrixIdentity>();
        }

        #region IClass

        public override string StaticName
        {
            get
            {
                return DN;
            }
        }

        #endregion IClass

        ParaWriteNexusDistanceFlags flags;

        public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
        {
            // The base runs first and can change groups before the checks below read it.
            base.Validate(renderer, device, ref groups);

            if (groups.HasFlag(BGroup.A))
            {
                flags = (ParaWriteNexusDistanceFlags)Flags.Value;
                modFlags = ParaWriteNexusModuleFlags.CheckBounds;
                // Adding BGroup.pg widens the groups value, which goes back to the caller by ref.
                groups |= BGroup.pg;
            }

            if (groups.HasFlag(BGroup.B))
            {
                // For example, 100 becomes 1.0 and 250 becomes 2.5.
                amount = Amount.Value/100.0f;
                threshold = Threshold.Value;
                gamma = Gamma.Value;
            }
        }

        ParaWriteNexusModuleFlags modFlags;

        unsafe internal override void Init(ParaWriteNexusModule* xmod)
        {
            // xmod is read as the larger distance record, so the caller must supply a block with
            // that layout.
            ParaWriteNexusModDistance* mod = (ParaWriteNexusModDistance*)xmod;
            mod->Base.Kind = ParaWriteNexusModuleKind.Distance;
            mod->Base.ModFlags = modFlags;
            mod->Flags = flags;
        }

        unsafe internal override void Update(ParaWriteNexusModule* xmod, ref Matrix44A ms2ws)
        {
            ParaWriteNexusModDistance* mod = (ParaWriteNexusModDistance*)xmod;

            bool useExternalMs2ws;
            var m = Transform.Value.GetMatrixDruingSetup(out useExternalMs2ws, ref ms2ws);
            // The inverse maps points from world space into the modifier's local space. A null
            // matrix is replaced with identity.
            mod->Transform = m.HasValue ? m.Value.Invert() : Matrix44A.Identity;

            // Copies the values cached by the last group B validation, not the live properties.
            mod->Base.Amount = amount;
            mod->Threshold = threshold;
            mod->Gamma = gamma;
        }
    }
}
