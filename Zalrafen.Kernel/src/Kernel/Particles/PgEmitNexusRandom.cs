/*
 * Sets up a particle emitter that scatters points at random inside a chosen shape and can link
 * them with nexus connections. Init adds a native module to the stream and fills its parameter
 * block once with the shape, seed, point count, minimum distance and connection settings. Update
 * later rewrites only the model-to-world matrix and the simulation control in that same block. The
 * private Instance holds the raw pointer to the block, so for each instance Init must run before
 * Update or AfterInit.
 */
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;

using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Engine;
using System.Drawing;

namespace Zalrafen.Kernel.Particles
{
    [MetaData]
    public class PgEmitNexusRandom : PgEmitFixed, IDynamicIcon
    {
        /// <summary>
        /// Per-stream state. Para points into the parameter block that belongs to the stream
        /// module. continuousUpdate stores the flag the transform reported on its last evaluation.
        /// </summary>
        private class Instance : ParticleModuleInstance
        {
            public unsafe ParaEmitNexusRandom* Para;

            public bool continuousUpdate = false;

        }

        [OrdinaryProperty(Sort = 11, Group = 1, BGroup = BGroup.A)]
        [PropertyGroupOption(
            typeof(PgRandomShapeBox),
            typeof(PgRandomShapeSphere),
            typeof(PgRandomShapeBubble),
            typeof(PgRandomShapeDisk),
            typeof(PgRandomShapeRing)
        )]
        internal VGroupProperty<PgRandomShape> RandomShape;

        /// <summary>
        /// The editor range is 0 to ushort.MaxValue, so the cast to uint in Init receives only
        /// non-negative values from the editor.
        /// </summary>
        [OrdinaryProperty(Sort = 21, Group = 2, BGroup = BGroup.A, Default = 0, Min = 0, Max = ushort.MaxValue, Step = 1)]
        protected VInt32 Seed;

        /// <summary>
        /// Limited to 1 through 65536 points. The value is copied unchanged into PointCount.
        /// </summary>
        [OrdinaryProperty(Sort = 22, Group = 2, BGroup = BGroup.A, Min = 1, Max = 65536, Default = 1024 )]
        protected VInt32 PointCount;

        [OrdinaryProperty(Sort = 23, Group = 2, BGroup = BGroup.A, Default = 0f, Min = 0f, Max = float.MaxValue, Step = 0.01f)]
        protected VSingle MinDist;

        /// <summary>
        /// Choosing "None" leaves Nexus.Value null, and Init handles that case.
        /// </summary>
        [OrdinaryProperty(Sort = 50, Group = 3, BGroup = BGroup.A)]
        [PropertyGroupOption("None", typeof(PgNexusRandom))]
        internal VGroupProperty<PgNexusConnections> Nexus;

        [OrdinaryProperty(Sort = 110, Group = 5, BGroup = BGroup.B)]
        [PropertyGroupOption(
            typeof(PgRefMatrixIdentity),
            typeof(PgRefMatrixManual),
            typeof(PgRefMatrixSimpleScale),
            typeof(PgRefMatrixAnchor),
            typeof(PgRefMatrixTransform),
            typeof(PgRefMatrixProperty)
        )]
        internal VGroupProperty<PgRefMatrix> Transform;

        #region IClass

        public override string StaticName
        {
            get
            {
                return DN;
            }
        }

        #endregion IClass

        /// <summary>
        /// A new emitter starts with a sphere shape, an identity transform and random connections,
        /// so connections are enabled by default.
        /// </summary>
        public PgEmitNexusRandom(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset)
        {
            RandomShape.SelectPreset<PgRandomShapeSphere>();
            Transform.SelectPreset<PgRefMatrixIdentity>();
            Nexus.SelectPreset<PgNexusRandom>();
        }

        /// <summary>
        /// Registers the random nexus emitter. Shape, seed, point count, minimum distance and the
        /// connections are all set up here.
        /// </summary>
        internal override unsafe ParticleModuleInstance Init(ParticleStream stream, VRenderer renderer, VDevice device)
        {
            var inst = new Instance() { Pg = this };

            System.IntPtr par;
            // AddModule returns the address of the module's parameter block through par. Every
            // later write in this class goes through that pointer.
            inst.Module = stream.AddModule(ModuleName.EmitNexusRandom, out par);
            inst.Para = (ParaEmitNexusRandom*)par;

            // If no shape is selected, the shape fields keep whatever values the module gave them.
            RandomShape.Value?.Update(inst.Para);
            inst.Para->Seed = (uint)Seed.Value;
            inst.Para->PointCount = PointCount.Value;
            inst.Para->MinDist = MinDist.Value;

            // "None" leaves the emitter without connections.
            var nexus = Nexus.Value;
            if (nexus != null)
                nexus.SetPara(inst.Para);
            else
                inst.Para->NexusConnectEnable = 0;
            return inst;
        }

        internal override unsafe void Update(ParticleModuleInstance geninst, ref Matrix44A ms2ws, bool matrixchanged)
        {
            var inst = geninst as Instance;
            // Returns early unless a property changed, the matrix changed, or the transform last
            // asked for continuous updates. While continuousUpdate is true, every call passes this
            // check.
            if (inst.Module == null || !(changedFlag || matrixchanged || inst.continuousUpdate))
                return;

            // The out argument refreshes continuousUpdate for the next call. A null
            // Transform.Value leaves the flag unchanged and makes m null.
            var m = Transform.Value?.GetMatrixDruingSetup(out inst.continuousUpdate, ref ms2ws);
            // A null matrix falls back to identity, so Ms2Ws always holds a valid matrix.
            inst.Para->Ms2Ws = m ?? Matrix44A.Identity;
            // Passes the address of the Sim field so that the control writes its settings into the
            // block itself.
            Control.Value?.Update(&inst.Para->Sim);
        }

        internal override void AfterInit(ParticleModuleInstance geninst)
        {
            var instance = geninst as Instance;
            // Passes true to Hide2 when the module info's Simulation value is nonzero, and false
            // when it is zero.
            Hide2((uint)instance.Pg.ModuleInfo.Simulation == 0 ? false : true);
        }

        public Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
        {
            // Looks up the icon by the runtime type, so each subclass gets its own class icon.
            return classIconProvider.GetClassIcon(GetType());
        }
    }
}
