/*
 * Drives a particle module that remaps colour channels between a chosen source and destination
 * attribute. Init registers the module with the stream and copies the source and destination into
 * the native parameter block the stream returns. Update then writes the channel mapping through
 * that pointer, passing the block to the selected pattern.
 */
using System;

using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;

namespace Zalrafen.Kernel.Particles
{
    [MetaData]
    public class PgAnimSwizzle : PgParticleModule, IDynamicIcon
    {

        [OrdinaryProperty(null, Default=ParaAnimSwizzleAttr.Default, PropertyType=typeof (ParaAnimSwizzleAttr), BGroup=BGroup.A, Group=1, Sort=11)]
        protected VInt32 Source;

        [OrdinaryProperty(null, Default=ParaAnimSwizzleAttr.Default, PropertyType=typeof (ParaAnimSwizzleAttr), BGroup=BGroup.A, Group=1, Sort=12)]
        protected VInt32 Dest;

        [OrdinaryProperty(null, BGroup = BGroup.B, Group = 2, Sort = 21)]
        [PropertyGroupOption(new Type[] { typeof(PgAnimSwizzlePatternSimple), typeof(PgAnimSwizzlePatternAdvanced) })]
        protected VGroupProperty<PgAnimSwizzlePattern> Pattern;




        public override string StaticName { get { return DN; } }

        public PgAnimSwizzle(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset)
        {
            // The simple pattern starts out selected, so Update normally passes the block to a
            // pattern and does not use the identity fallback.
            Pattern.SelectPreset<PgAnimSwizzlePatternSimple>(null);
        }

        class Instance : ParticleModuleInstance
        {
            /// <summary>
            /// Points into memory handed back by stream.AddModule; this instance never allocates
            /// it.
            /// </summary>
            public unsafe ParaAnimSwizzle* Para;
        }


        internal override unsafe ParticleModuleInstance Init(ParticleStream stream, VRenderer renderer, VDevice device)
        {
            Instance inst = new Instance();

            inst.Pg = this;

            IntPtr po = IntPtr.Zero;
            // AddModule returns the module handle and fills po with the address of its parameter
            // block, so po must be set before Para is dereferenced below.
            inst.Module = stream.AddModule(ModuleName.AnimSwizzle, ref po);
            inst.Para = (ParaAnimSwizzle*)po;

            inst.Para->Source = (ParaAnimSwizzleAttr) Source.Value;
            inst.Para->Dest = (ParaAnimSwizzleAttr) Dest.Value;

            return inst;
        }

        internal override unsafe void Update(ParticleModuleInstance geninst, ref Engine.Matrix44A ms2ws, bool matrixchanged)
        {
            Instance inst = geninst as Instance;

            // Channels are rewritten only when the module exists and changedFlag is set, so frames
            // with no change skip the write.
            if (inst.Module != null && changedFlag)
            {
                var p = Pattern.Value;
                if(p != null)
                {
                    p.Modify(inst.Para);
                }
                else
                {
                    // With no pattern chosen, each channel maps to itself.
                    inst.Para->Red = ParaAnimSwizzleChannel.Red;
                    inst.Para->Green = ParaAnimSwizzleChannel.Green;
                    inst.Para->Blue = ParaAnimSwizzleChannel.Blue;
                    inst.Para->Alpha = ParaAnimSwizzleChannel.Alpha;
                }
            }
        }

        public System.Drawing.Image GetImage(IClassIconProvider classIconProvider, Gfx.VRenderer renderer)
        {
            return classIconProvider.GetClassIcon(typeof(PgAnimSwizzle));
        }
    }
}
