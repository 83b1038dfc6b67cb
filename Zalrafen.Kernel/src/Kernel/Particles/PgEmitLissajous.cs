/*
 * Emits a fixed set of particles along a three-axis Lissajous curve as one module of a particle
 * stream. Init registers the module, keeps a pointer to its parameter block and writes the up
 * vector and the path output once. Update rewrites the matrix, the simulation settings and the
 * curve values when a property or the incoming matrix changed, and on every call while the
 * transform asks for continuous updates. Before they reach the block, each axis's phase and
 * amplitude are combined with the shared PhaseAll and AmplitudeAll values.
 */
using System.Drawing;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Particles;

namespace Zalrafen.Kernel.Particles
{
    [MetaData]
    public unsafe class PgEmitLissajous : PgEmitFixed, IDynamicIcon
    {
        /// <summary>
        /// Written to Count on each Update that runs; the editor keeps it at 1 or more.
        /// </summary>
        [OrdinaryProperty(BGroup = BGroup.B, Sort = 10, Default = 100, Min = 1)]
        protected VInt32 ParticleCount;
        [OrdinaryProperty(BGroup = BGroup.B, Sort = 11, OldNames = "Position")]
        [PropertyGroupOption(typeof(PgRefMatrixIdentity),
            typeof(PgRefMatrixManual),
            typeof(PgRefMatrixSimpleScale),
            typeof(PgRefMatrixAnchor),
            typeof(PgRefMatrixTransform),
            typeof(PgRefMatrixProperty))]
        internal VGroupProperty<PgRefMatrix> Transform = null;
        /// <summary>
        /// Written only in Init, like PathOut, so later edits reach the block only if Init runs
        /// again.
        /// </summary>
        [OrdinaryProperty(BGroup = BGroup.A, Sort = 12, Default = ParaEmitLissajousUpVector.Z, PropertyType = typeof(ParaEmitLissajousUpVector))]
        protected VInt32 UpVector;
        [OrdinaryProperty(BGroup = BGroup.B, Sort = 13, Default = 0.00f, Step = 0.001f, Min = 0, Max = 0.5f)]
        protected VSingle Untangle;
        [OrdinaryProperty(BGroup = BGroup.A, Sort = 14, Default = PathDest.Tex0, PropertyType = typeof(PathDest))]
        protected VInt32 PathOut;
        /// <summary>
        /// The editor keeps each frequency at 1 or more; Update writes the three as one vector in
        /// X, Y, Z order.
        /// </summary>
        [OrdinaryProperty(BGroup = BGroup.B, Sort = 20, Group = 1, Default = 1f, Step = 1f, Min = 1f, Initial = 1f)]
        protected VSingle FrequencyX;
        [OrdinaryProperty(BGroup = BGroup.B, Sort = 21, Group = 1, Default = 1f, Step = 1f, Min = 1f, Initial = 2f)]
        protected VSingle FrequencyY;
        [OrdinaryProperty(BGroup = BGroup.B, Sort = 22, Group = 1, Default = 1f, Step = 1f, Min = 1f, Initial = 2f)]
        protected VSingle FrequencyZ;
        [OrdinaryProperty(BGroup = BGroup.B, Sort = 30, Group = 2, Default = 0.00f, Step = 0.001f)]
        protected VSingle PhaseX;
        [OrdinaryProperty(BGroup = BGroup.B, Sort = 31, Group = 2, Default = 0.00f, Step = 0.001f, Initial = 0.125f)]
        protected VSingle PhaseY;
        [OrdinaryProperty(BGroup = BGroup.B, Sort = 32, Group = 2, Default = 0.00f, Step = 0.001f)]
        protected VSingle PhaseZ;
        [OrdinaryProperty(BGroup = BGroup.B, Sort = 33, Group = 2, Default = 0.00f, Step = 0.001f)]
        protected VSingle PhaseAll;
        [OrdinaryProperty(BGroup = BGroup.B, Sort = 40, Group = 3, Default = 1.00f, Step = 0.01f)]
        protected VSingle AmplitudeX;
        [OrdinaryProperty(BGroup = BGroup.B, Sort = 41, Group = 3, Default = 1.00f, Step = 0.01f)]
        protected VSingle AmplitudeY;
        [OrdinaryProperty(BGroup = BGroup.B, Sort = 42, Group = 3, Default = 1.00f, Step = 0.01f)]
        protected VSingle AmplitudeZ;
        [OrdinaryProperty(BGroup = BGroup.B, Sort = 43, Group = 3, Default = 1.00f, Step = 0.01f)]
        protected VSingle AmplitudeAll;
        /// <summary>
        /// Para points into the block returned by AddModule; continuousUpdate is set by the
        /// transform preset and keeps Update writing on every call.
        /// </summary>
        private class Instance : ParticleModuleInstance
        {
            public ParaEmitLissajous* Para;
            public bool continuousUpdate = false;
        }

        public override string StaticName
        {
            get { return DN; }
        }

        public PgEmitLissajous(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset)
        {
            // Transform's null initializer runs before the base constructor, so this call relies
            // on the base constructor leaving the field non-null.
            Transform.SelectPreset<PgRefMatrixIdentity>();
        }

        /// <summary>
        /// Registers the Lissajous emitter; the up vector and the path output are set here only.
        /// </summary>
        internal override ParticleModuleInstance Init(ParticleStream stream, VRenderer renderer, VDevice device)
        {
            var inst = new Instance() { Pg = this };

            System.IntPtr par;
            // AddModule hands back the module and the address of its parameter block through par.
            inst.Module = stream.AddModule(ModuleName.EmitLissajous, out par);
            inst.Para = (ParaEmitLissajous*)par;
            inst.Para->UpVector = (ParaEmitLissajousUpVector)UpVector.Value;
            inst.Para->PathOut = (PathDest)PathOut.Value;
            return inst;
        }

        /// <summary>
        /// Writes the curve when a property or the matrix changed. PhaseAll is added to each
        /// axis' phase and AmplitudeAll scales each amplitude.
        /// </summary>
        internal override void Update(ParticleModuleInstance ginst, ref Matrix44A ms2ws, bool matrixchanged)
        {
            var inst = ginst as Instance;
            // With no module there is no block to write; when nothing changed, the previous values
            // stay in place.
            if (inst.Module == null || !(changedFlag || matrixchanged || inst.continuousUpdate))
                return;

            // With no preset selected, the call is skipped, continuousUpdate keeps its old value
            // and identity is written.
            var m = Transform.Value?.GetMatrixDruingSetup(out inst.continuousUpdate, ref ms2ws);
            inst.Para->Ms2Ws = m ?? Matrix44A.Identity;
            Control.Value?.Update(&inst.Para->Sim);

            // All curve values are rewritten together on each pass that runs, even if only one
            // property changed.
            inst.Para->Count = ParticleCount.Value;
            inst.Para->Untangle = Untangle.Value;
            inst.Para->Frequency.Set(FrequencyX.Value, FrequencyY.Value, FrequencyZ.Value);
            var phase = PhaseAll.Value;
            // Example: PhaseY 0.125 with PhaseAll 0.25 writes 0.375 for Y, and PhaseX 0 becomes
            // 0.25.
            inst.Para->Phase.Set(PhaseX.Value + phase, PhaseY.Value + phase, PhaseZ.Value + phase);
            var amplitude = AmplitudeAll.Value;
            // Example: AmplitudeX 2 with AmplitudeAll 0.5 writes 1 for X; an AmplitudeAll of 0
            // sets all three axes to 0.
            inst.Para->Amplitude.Set(AmplitudeX.Value * amplitude, AmplitudeY.Value * amplitude, AmplitudeZ.Value * amplitude);
        }

        internal override void AfterInit(ParticleModuleInstance ginst)
        {
            // Any nonzero Simulation value passes true to Hide2.
            Hide2((uint)(int)(ginst as Instance).Pg.ModuleInfo.Simulation != 0);
        }

        public Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
        {
            return classIconProvider.GetClassIcon(typeof(PgEmitLissajous));
        }
    }
}
