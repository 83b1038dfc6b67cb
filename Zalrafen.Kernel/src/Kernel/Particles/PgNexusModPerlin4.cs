/*
 * Drives a nexus modifier of kind Perlin4, a layered noise whose settings go into a native module
 * record. Validate caches the editor properties in private fields. Group A supplies the noise
 * flags and the module flags, and group B supplies amount, bias, octaves, falloff, phase and
 * gamma. Init stamps the kind and flags onto the record. Update writes the inverted transform, the
 * cached numbers and the flags again. Update therefore reads whatever the last validation stored.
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
    public class PgNexusModPerlin4 : PgNexusMod
    {
        [ OrdinaryProperty(Sort = 11, Group = 1, BGroup = BGroup.B, Default = 100.0f, Min = 0.0f, Max = float.MaxValue, Step = 0.1f, Percentage = true)]
        protected VSingle Amount;
        float amount;

        /// <summary>
        /// The range allows negative values. Like Amount, it is divided by 100, so -50 becomes
        /// -0.5.
        /// </summary>
        [OrdinaryProperty(Sort = 12, Group = 1, BGroup = BGroup.B, Default = 0.0f, Min = float.MinValue, Max = float.MaxValue, Step = 0.1f, Percentage = true)]
        protected VSingle Bias;
        float bias;

        [OrdinaryProperty(Sort = 21, Group = 2, BGroup = BGroup.A, Default = ParaWriteNexusModPerlin4Flags.BlendLinear, PropertyType = typeof(ParaWriteNexusModPerlin4Flags))]
        protected VInt32 Flags;

        /// <summary>
        /// Octave count is limited to 1 through 16. It is passed through unchanged.
        /// </summary>
        [OrdinaryProperty(Sort = 23, Group = 2, BGroup = BGroup.B, Default = 4, Min = 1, Max = 16)]
        protected VInt32 Octaves;
        int octaves;

        [OrdinaryProperty(Sort = 23, Group = 2, BGroup = BGroup.B, Default = 0.5f, Min = 0, Max = float.MaxValue, Step = .01f)]
        protected VSingle Falloff;
        float falloff;

        [OrdinaryProperty(Sort = 24, Group = 2, BGroup = BGroup.B, Default = 0.0f, Min = -float.MaxValue, Max = float.MaxValue, Step = 0.01f)]
        protected VSingle Phase;
        float phase;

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

        public PgNexusModPerlin4(IGroupProperty groupProperty, PropertyGroupPreset preset)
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

        ParaWriteNexusModPerlin4Flags flags;
        public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
        {
            base.Validate(renderer, device, ref groups);

            if (groups.HasFlag(BGroup.A))
            {
                modFlags = ParaWriteNexusModuleFlags.CheckBounds;
                flags = (ParaWriteNexusModPerlin4Flags)Flags.Value;
                // Adding BGroup.pg returns a widened groups value to the caller through the ref
                // parameter.
                groups |= BGroup.pg;
            }

            if (groups.HasFlag(BGroup.B))
            {
                amount = Amount.Value / 100.0f;
                // Bias is also a percentage. For example, 25 becomes 0.25.
                bias = Bias.Value / 100.0f;
                octaves = Octaves.Value;
                falloff = Falloff.Value;
                phase = Phase.Value;
                gamma = Gamma.Value;
            }
        }

        ParaWriteNexusModuleFlags modFlags;
        
        unsafe internal override void Init(ParaWriteNexusModule* xmod)
        {
            // xmod is read as a Perlin4 record. The caller must supply a block with that layout.
            ParaWriteNexusModPerlin4* mod = (ParaWriteNexusModPerlin4*)xmod;
            mod->Base.Kind = ParaWriteNexusModuleKind.Perlin4;
            mod->Base.ModFlags = modFlags;
            mod->Flags = flags;
        }

        unsafe internal override void Update(ParaWriteNexusModule* xmod, ref Matrix44A ms2ws)
        {
            ParaWriteNexusModPerlin4* mod = (ParaWriteNexusModPerlin4*)xmod;
            mod->Base.Amount = amount; ;
            mod->Base.Bias = bias; ;

            bool useExternalMs2ws;
            var m = Transform.Value.GetMatrixDruingSetup(out useExternalMs2ws, ref ms2ws);
            // The inverted matrix takes points into the noise's local space. A null matrix becomes
            // identity.
            mod->Transform = m.HasValue ? m.Value.Invert() : Matrix44A.Identity;

            // Flags are written here as well as in Init. A group A change validated after Init
            // therefore reaches the record on the next Update.
            mod->Flags = flags;
            mod->Octaves = octaves;
            mod->Falloff = falloff;
            mod->Phase = phase;
            // PhaseAnim is reset to zero on every Update. The user's offset lives only in Phase.
            mod->PhaseAnim = 0.0f;
            mod->Gamma = gamma;
        }
    }
}
