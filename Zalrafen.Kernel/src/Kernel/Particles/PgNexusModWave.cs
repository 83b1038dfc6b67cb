/*
 * Drives a nexus modifier of kind Wave by writing its settings into a native module record.
 * Validate caches the editor properties. Group A gives the wave flags and the module flags, and
 * group B gives amount, frequency, phase, pulse width and gamma. Init stamps the kind, module
 * flags and wave flags onto the record, and Update writes the inverted transform and the group B
 * numbers. Only Init writes the flags, so a later group A change reaches the record only if Init
 * runs again.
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
    public class PgNexusModWave : PgNexusMod
    {
        [OrdinaryProperty(Sort = 11, Group = 1, BGroup = BGroup.B, Default = 100.0f, Min = 0.0f, Max = float.MaxValue, Step = 0.1f, Percentage = true)]
        protected VSingle Amount;
        float amount;

        /// <summary>
        /// By default the flags combine gamma, circular invert, static width and sine shape.
        /// </summary>
        [OrdinaryProperty(Sort = 22, Group = 2, BGroup = BGroup.A, Default = ParaWriteNexusWaveFlags.Gamma | ParaWriteNexusWaveFlags.CircInvert | ParaWriteNexusWaveFlags.StaticWidth | ParaWriteNexusWaveFlags.Sinus, PropertyType = typeof(ParaWriteNexusWaveFlags))]
        protected VInt32 Flags;
        ParaWriteNexusWaveFlags flags;

        // frequency
        [OrdinaryProperty(Sort = 23, Group = 2, BGroup = BGroup.B, Default = 1.0f, Min = 0, Max = float.MaxValue, Step = .002f)]
        protected VSingle Frequency;
        float frequency;

        [OrdinaryProperty(Sort = 24, Group = 2, BGroup = BGroup.B, Default = 0.0f, Min = -float.MaxValue, Max = float.MaxValue, Step = 0.002f)]
        protected VSingle Phase;
        float phase;

        /// <summary>
        /// Pulse width stays between 0 and 1. It is copied without scaling.
        /// </summary>
        [OrdinaryProperty(Sort = 25, Group = 2, BGroup = BGroup.B, Default = 0.5f, Min = 0.0f , Max = 1.0f , Step = .001f)]
        protected VSingle Pulsewidth;
        float pulsewidth;

        [OrdinaryProperty(Sort = 26, Group = 2, BGroup = BGroup.B, Default = 1.0f, Min = 0, Max = float.MaxValue, Step = .01f)]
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

        public PgNexusModWave(IGroupProperty groupProperty, PropertyGroupPreset preset)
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


        public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
        {
            base.Validate(renderer, device, ref groups);

            // Group A changes refresh both flag fields. Adding BGroup.pg passes the widened set
            // back to the caller.
            if (groups.HasFlag(BGroup.A))
            {
                flags = (ParaWriteNexusWaveFlags)Flags.Value;
                modFlags = ParaWriteNexusModuleFlags.CheckBounds;
                groups |= BGroup.pg;
            }

            if (groups.HasFlag(BGroup.B))
            {
                // Amount is converted from a percentage to a factor, so 100 becomes 1.0. Phase,
                // frequency, pulse width and gamma are copied as entered.
                amount = Amount.Value / 100.0f;
                phase = Phase.Value;
                frequency = Frequency.Value;
                pulsewidth = Pulsewidth.Value;
                gamma = Gamma.Value;
            }

        }

        ParaWriteNexusModuleFlags modFlags;

        unsafe internal override void Init(ParaWriteNexusModule* xmod)
        {
            // xmod is read as a wave record. The caller must supply a block with that layout.
            ParaWriteNexusModWave* mod = (ParaWriteNexusModWave*)xmod;
            mod->Base.Kind = ParaWriteNexusModuleKind.Wave;
            mod->Base.ModFlags = modFlags;
            mod->Flags = flags;
        }

        /// <summary>
        /// As in the distance modifier: the inverse transform takes points into the wave's local
        /// space, and the numeric settings from group B follow.
        /// </summary>
        unsafe internal override void Update(ParaWriteNexusModule* xmod, ref Matrix44A ms2ws)
        {
            // Unlike the Perlin4 modifier, this method does not write Flags. Only the transform
            // and the numeric values are refreshed here.
            ParaWriteNexusModWave* mod = (ParaWriteNexusModWave*)xmod;

            bool useExternalMs2ws;
            var m = Transform.Value.GetMatrixDruingSetup(out useExternalMs2ws, ref ms2ws);
            mod->Transform = m.HasValue ? m.Value.Invert() : Matrix44A.Identity;

            mod->Base.Amount = amount;
            mod->Frequency = frequency;
            mod->Phase = phase;
            mod->Pulsewidth = pulsewidth;
            mod->Gamma = gamma;
        }
    }
}
