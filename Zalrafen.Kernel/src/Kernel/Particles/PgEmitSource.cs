/*
 * Spawns particles at a steady rate and in triggered bursts as the emitter module of a particle
 * stream. Init registers the module, keeps a pointer to its parameter block and writes the random
 * shapes and the SameRandom switch once. Update rewrites the position, speed, rate, lifetime and
 * seed values when a property or the incoming matrix changed, and on every call while the
 * transform asks for continuous updates. The trigger handlers only change TriggerEnabled or set a
 * one-shot burst flag, and the next Update that passes its check consumes that flag. AfterInit
 * records whether the module runs in a simulation; Hide uses that to show or hide the burst and
 * lifetime-randomness controls.
 */
using System;
using System.Drawing;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;

namespace Zalrafen.Kernel.Particles
{
    [MetaData]
    public unsafe class PgEmitSource : PgParticleModule, IDynamicIcon
    {
        /// <summary>
        /// A percentage from 0 to 100, written in those units (unlike RandomLifetime, it is not
        /// divided by 100), and replaced by 0 while TriggerEnabled is false.
        /// </summary>
        [OrdinaryProperty(BGroup = BGroup.B, Sort = 1, Default = 100f, Step = 1f, Min = 0, Max = 100, Percentage = true)]
        protected VSingle Amount;
        [OrdinaryProperty(BGroup = BGroup.B, Sort = 2, OldNames = "Position")]
        [PropertyGroupOption(typeof(PgRefMatrixIdentity),
            typeof(PgRefMatrixManual),
            typeof(PgRefMatrixSimpleScale),
            typeof(PgRefMatrixAnchor),
            typeof(PgRefMatrixTransform),
            typeof(PgRefMatrixProperty))]
        internal VGroupProperty<PgRefMatrix> Transform = null;
        [OrdinaryProperty(BGroup = BGroup.B, Sort = 10, Group = 1, Default = 0.00f, Step = 0.01f)]
        protected VSingle RandomPosX;
        [OrdinaryProperty(BGroup = BGroup.B, Sort = 11, Group = 1, Default = 0.00f, Step = 0.01f)]
        protected VSingle RandomPosY;
        [OrdinaryProperty(BGroup = BGroup.B, Sort = 12, Group = 1, Default = 0.00f, Step = 0.01f)]
        protected VSingle RandomPosZ;
        /// <summary>
        /// Written only in Init, together with RandomSpeedShape and SameRandom, so edits to these
        /// reach the block only if Init runs again.
        /// </summary>
        [OrdinaryProperty(BGroup = BGroup.A, Sort = 13, Group = 1, PropertyType = typeof(ParaEmitShape), Default = ParaEmitShape.Cube)]
        protected VInt32 RandomPosShape;
        [OrdinaryProperty(BGroup = BGroup.B, Sort = 20, Group = 2, Default = 0.00f, Step = 0.01f)]
        protected VSingle SpeedX;
        [OrdinaryProperty(BGroup = BGroup.B, Sort = 21, Group = 2, Default = 0.00f, Step = 0.01f, Initial = 1)]
        protected VSingle SpeedY;
        [OrdinaryProperty(BGroup = BGroup.B, Sort = 22, Group = 2, Default = 0.00f, Step = 0.01f)]
        protected VSingle SpeedZ;
        [OrdinaryProperty(BGroup = BGroup.B, Sort = 30, Group = 3, Default = 0.00f, Step = 0.01f, Min = 0)]
        protected VSingle RandomSpeedX;
        [OrdinaryProperty(BGroup = BGroup.B, Sort = 31, Group = 3, Default = 0.00f, Step = 0.01f, Min = 0)]
        protected VSingle RandomSpeedY;
        [OrdinaryProperty(BGroup = BGroup.B, Sort = 32, Group = 3, Default = 0.00f, Step = 0.01f, Min = 0)]
        protected VSingle RandomSpeedZ;
        /// <summary>
        /// Added to each of RandomSpeedX, RandomSpeedY and RandomSpeedZ in Update, so it widens all
        /// three at once.
        /// </summary>
        [OrdinaryProperty(BGroup = BGroup.B, Sort = 33, Group = 3, Default = 0.00f, Step = 0.01f, Min = 0, Initial = 0.2f)]
        protected VSingle RandomSpeedAll;
        [OrdinaryProperty(BGroup = BGroup.A, Sort = 34, Group = 3, PropertyType = typeof(ParaEmitShape), Default = ParaEmitShape.Cube)]
        protected VInt32 RandomSpeedShape;
        [OrdinaryProperty(BGroup = BGroup.A, Sort = 60, Group = 3, Default = false)]
        protected VBoolean SameRandom;
        [OrdinaryProperty(BGroup = BGroup.B, Sort = 40, Group = 4, Default = 100f, Step = 10f, Min = 0)]
        protected VSingle Rate;
        /// <summary>
        /// Shares Sort 40 with Rate; its value is sent only on the Update that follows
        /// TriggerBurst, and 0 is sent on the others.
        /// </summary>
        [OrdinaryProperty(BGroup = BGroup.B, Sort = 40, Group = 4, Default = 900, Step = 10, Min = 0, Max = Int32.MaxValue)]
        protected VInt32 Burst;
        [OrdinaryProperty(BGroup = BGroup.B, Sort = 41, Group = 4, Default = 2.00f, Step = 0.01f, Min = 0)]
        protected VSingle Lifetime;
        /// <summary>
        /// Shown as a percent and divided by 100 before it is written: 25 becomes 0.25.
        /// </summary>
        [OrdinaryProperty(BGroup = BGroup.B, Sort = 42, Group = 4, Default = 0f, Step = 1f, Min = 0, Max = 100, Percentage = true)]
        protected VSingle RandomLifetime;
        [OrdinaryProperty(BGroup = BGroup.B, Sort = 43, Group = 4, Default = 0f, Step = 0.002f, Min = 0, Max = 1)]
        protected VSingle Jitter;
        [OrdinaryProperty(BGroup = BGroup.B, Sort = 44, Group = 4, Default = 31, Min = 0, Max = 31)]
        protected VInt32 LimitRandom;
        [OrdinaryProperty(BGroup = BGroup.B, Sort = 45, Group = 4, Default = 0)]
        protected VInt32 RandomSeed;

        [OrdinaryProperty(BGroup = BGroup.b, Sort = 60, Category = "Trigger", Default = true)]
        protected VBoolean TriggerEnabled;
        [OrdinaryMethod(Category = "Trigger")]
        protected VMethod TriggerEnable;
        [OrdinaryMethod(Category = "Trigger")]
        protected VMethod TriggerDisable;
        /// <summary>
        /// One-shot request set by OnTriggerBurst; Update clears it only after its change check
        /// passes, so a request can wait across several calls.
        /// </summary>
        protected bool burstEnabled;
        [OrdinaryMethod(Category = "Trigger")]
        protected VMethod TriggerBurst;
        
        /// <summary>
        /// InSimulation is filled in AfterInit and decides which controls Hide shows; Para and
        /// continuousUpdate play the same roles as in the grid and Lissajous emitters.
        /// </summary>
        private class Instance : ParticleModuleInstance
        {
            public ParaEmitSource* Para;
            public bool InSimulation;
            public bool continuousUpdate = false;
        }

        public override ParticleModuleType ModuleType
        {
            get
            {
                return ParticleModuleType.Emitter;
            }
        }

        public override string StaticName
        {
            get { return DN; }
        }

        private void OnTriggerEnable(object sender, System.EventArgs e)
        {
            // Only the property changes; the block gets Amount or 0 on a later Update that runs.
            TriggerEnabled.Value = true;
        }

        private void OnTriggerDisable(object sender, System.EventArgs e)
        {
            TriggerEnabled.Value = false;
        }

        private void OnTriggerBurst(object sender, System.EventArgs e)
        {
            // Nothing is written to the block here; the burst is sent by the next Update that
            // passes its change check.
            burstEnabled = true;
        }

        public PgEmitSource(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset)
        {
            // Transform's null initializer runs before the base constructor, so this call relies
            // on the base constructor leaving the field non-null.
            Transform.SelectPreset<PgRefMatrixIdentity>();
        }

        internal override ParticleModuleInstance Init(ParticleStream stream, VRenderer renderer, VDevice device)
        {
            var ginst = new Instance();
            ginst.Pg = this;

            IntPtr ptr;
            // AddModule returns the module and, through ptr, the address of its parameter block.
            ginst.Module = stream.AddModule(ModuleName.Emit, out ptr);
            ginst.Para = (ParaEmitSource*)ptr;

            ginst.Para->RandomPosShape = (ParaEmitShape)this.RandomPosShape.Value;
            ginst.Para->RandomSpeedShape = (ParaEmitShape)this.RandomSpeedShape.Value;

            ginst.Para->SameRandom = SameRandom.Value ? 1 : 0;

            return ginst;
        }

        internal override void AfterInit(ParticleModuleInstance ginst)
        {
            Instance inst = ginst as Instance;
            // Any nonzero Simulation value counts as being in a simulation.
            inst.InSimulation = (uint)(int)inst.Pg.ModuleInfo.Simulation != 0;
            Hide(inst);
        }

        internal override void Update(ParticleModuleInstance ginst, ref Matrix44A ms2ws, bool matrixchanged)
        {
            Instance inst = ginst as Instance;
            if (inst.Module == null) return;

            // When no property changed, the matrix is unchanged and the transform asks for no
            // continuous update, every write is skipped and the previous block stays as it was.
            if (changedFlag || matrixchanged || inst.continuousUpdate)
            {
                // Unlike the fixed emitters, the preset (possibly null) is passed to GetMatrix,
                // whose out argument always assigns continuousUpdate.
                inst.Para->Ms2Ws = GetMatrix(this.Transform.Value, out inst.continuousUpdate, ref ms2ws);

                inst.Para->RandomPos.Set(this.RandomPosX.Value, this.RandomPosY.Value, this.RandomPosZ.Value);
                inst.Para->Speed.Set(this.SpeedX.Value, this.SpeedY.Value, this.SpeedZ.Value);
                var ras = RandomSpeedAll.Value;
                // Example: RandomSpeedX 0.1 with RandomSpeedAll 0.2 gives 0.3 on X, and Y and Z,
                // left at 0, still get 0.2 each.
                inst.Para->RandomSpeed.Set(this.RandomSpeedX.Value + ras,
                    this.RandomSpeedY.Value + ras,
                    this.RandomSpeedZ.Value + ras);

                inst.Para->Rate = this.Rate.Value;
                inst.Para->Lifetime = this.Lifetime.Value;
                inst.Para->LifetimeRand = this.RandomLifetime.Value / 100;
                inst.Para->Jitter = this.Jitter.Value;
                inst.Para->LimitRandom = this.LimitRandom.Value;
                inst.Para->BaseSeed = this.RandomSeed.Value;

                inst.Para->Amount = TriggerEnabled.Value ? Amount.Value : 0;

                // The burst count is sent for this pass only; clearing the flag makes the next
                // pass that runs write 0.
                inst.Para->Burst = burstEnabled ? Burst.Value : 0;
                burstEnabled = false;
            }
        }

        private void Hide(Instance inst)
        {
            // Controls are hidden outside a simulation; all three are compared first, so editors
            // refresh only when visibility actually changes.
            bool hide = !inst.InSimulation;
            if (this.RandomLifetime.Hidden != hide
                || Burst.Hidden != hide
                || TriggerBurst.Hidden != hide)
            {
                this.RandomLifetime.Hidden = hide;
                this.Burst.Hidden = hide;
                this.TriggerBurst.Hidden = hide;
                // One refresh is requested, through RandomLifetime; it is skipped when
                // GLOBALBRIDGE is null.
                Global.GLOBALBRIDGE?.RefreshEditors(this.RandomLifetime);
            }
        }

        internal override void RenderGizmos(ParticleModuleInstance ginst, VRenderer renderer, VDevice device, ref Matrix44A ms2ws)
        {
            Instance inst = ginst as Instance;
            Matrix44A matrix = Matrix44A.Identity;
            matrix.l = new Vector41(0, 0, 0);

            var s = new Vector40(SpeedX.Value, SpeedY.Value, SpeedZ.Value);
            // The squared length is compared against 1e-20, so a zero or near-zero speed leaves
            // the local frame as identity.
            if (Vector40.Dot(s, s) > 0.00000000000000000001f)
            {
                matrix.k = Vector40.Normalize(s);
                matrix.j.Set(0, 1, 0);
                matrix.i = Vector40.Cross(matrix.j, matrix.k);

                // A speed parallel to Y makes j × k vanish, so i falls back to (1, 0, 0) and j,
                // then i, are rebuilt from k. Example: speed (0, 2, 0) gives k (0, 1, 0), j (0, 0,
                // -1), i (1, 0, 0).
                if (Vector40.Dot(matrix.i, matrix.i) < 0.00000000000000000001f)
                {
                    matrix.i.Set(1, 0, 0);
                    var tmp = Vector40.Cross(matrix.k, matrix.i);
                    matrix.j = Vector40.Normalize(tmp);
                    tmp = Vector40.Cross(matrix.j, matrix.k);
                    matrix.i = Vector40.Normalize(tmp);
                }
                else
                {
                    // In the usual case, normalizing i and taking j = k × i gives three mutually
                    // perpendicular unit vectors with k along the speed.
                    matrix.i = Vector40.Normalize(matrix.i);
                    var tmp = Vector40.Cross(matrix.k, matrix.i);
                    matrix.j = Vector40.Normalize(tmp);
                }
            }

            // The local frame is combined first with the Ms2Ws that Update stored in the block,
            // then with ms2ws.
            matrix = Matrix44A.Mul(ref inst.Para->Ms2Ws, ref matrix);
            matrix = Matrix44A.Mul(ref ms2ws, ref matrix);

            device.gizmoRenderer.Render(GizmoRenderer.ObjectId.Cross, ref matrix, 0xFFFFFFFF);
        }

        public Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
        {
            // The icon is the static class icon; the renderer is not used.
            return classIconProvider.GetClassIcon(typeof(PgEmitSource));
        }
    }
}
