/*
 * Places particles on a regular grid as one module of a particle stream, with an optional texture
 * as a source. Init registers the module, keeps a pointer to its parameter block and writes the
 * path destinations and the alpha kill switch once. Update rewrites the rest of the block when a
 * property or the incoming matrix changed, and on every call while the transform asks for
 * continuous updates.
 */
using System.Drawing;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Nodes.Material;

namespace Zalrafen.Kernel.Particles
{
    [MetaData]
    public unsafe class PgEmitGrid : PgEmitFixed, IDynamicIcon
    {
        [OrdinaryProperty(BGroup = BGroup.B, Sort = 11, OldNames = "Position")]
        [PropertyGroupOption(typeof(PgRefMatrixIdentity),
            typeof(PgRefMatrixManual),
            typeof(PgRefMatrixSimpleScale),
            typeof(PgRefMatrixAnchor),
            typeof(PgRefMatrixTransform),
            typeof(PgRefMatrixProperty))]
        internal VGroupProperty<PgRefMatrix> Transform = null;
        /// <summary>
        /// Stored as an integer and edited as a PathDest; Init casts it back when it writes the
        /// parameter block.
        /// </summary>
        [OrdinaryProperty(BGroup = BGroup.A, Sort = 12, Default = PathDest.Tex0, PropertyType = typeof(PathDest))]
        protected VInt32 PathOutX;
        [OrdinaryProperty(BGroup = BGroup.A, Sort = 13, Default = PathDest.Tex1, PropertyType = typeof(PathDest))]
        protected VInt32 PathOutY;
        /// <summary>
        /// The editor keeps each count between 1 and 65536; Update copies it into the block
        /// unchanged.
        /// </summary>
        [OrdinaryProperty(BGroup = BGroup.B, Sort = 20, Group = 1, Default = 4, Step = 1, Min = 1, Max = 65536)]
        protected VInt32 CountX;
        [OrdinaryProperty(BGroup = BGroup.B, Sort = 21, Group = 1, Default = 4, Step = 1, Min = 1, Max = 65536)]
        protected VInt32 CountY;
        [OrdinaryProperty(BGroup = BGroup.B, Sort = 22, Group = 2, Default = 0.0f, Step = 0.01f, Min = 0, Max = 1)]
        protected VSingle JitterX;
        [OrdinaryProperty(BGroup = BGroup.B, Sort = 23, Group = 2, Default = 0.0f, Step = 0.01f, Min = 0, Max = 1)]
        protected VSingle JitterY;
        [OrdinaryProperty(BGroup = BGroup.B, Sort = 24, Group = 3, Default = 1.0f, Step = 0.01f, Min = 0)]
        protected VSingle SizeX;
        [OrdinaryProperty(BGroup = BGroup.B, Sort = 25, Group = 3, Default = 1.0f, Step = 0.01f, Min = 0)]
        protected VSingle SizeY;
        /// <summary>
        /// Read only in Init, so toggling it later does not reach the block through Update.
        /// </summary>
        [OrdinaryProperty(BGroup = BGroup.A, Sort = 31, Group = 4, Default = true)]
        protected VBoolean AlphaKillEnable;
        [OrdinaryProperty(BGroup = BGroup.B, Sort = 41, Group = 4, Default = 0.0f, Step = 0.001f)]
        protected VSingle AlphaKillThreshold;
        [OrdinaryProperty(BGroup = BGroup.A, Sort = 10)]
        [PropertyGroupOption("None",
            typeof(PgTextureLoader),
            typeof(PgTextureProperty),
            typeof(PgGradient1D),
            typeof(PgSvgFileLoaderWS),
            typeof(PgSvgTextLoaderWS)
            )]
        internal VGroupProperty<PgTextureSource> Texture = null;
        /// <summary>
        /// Held on the property group rather than on the instance, so every Instance created from
        /// this group shares the handle that the latest Update fetched.
        /// </summary>
        private TextureHandle TexHnd;
        /// <summary>
        /// Per-stream state: Para points into the block returned by AddModule, and continuousUpdate
        /// records whether the transform needs rewriting on every call.
        /// </summary>
        private class Instance : ParticleModuleInstance
        {
            public ParaEmitGrid* Para;
            public bool continuousUpdate = false;
        }
        public override string StaticName
        {
            get { return DN; }
        }

        public PgEmitGrid(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset)
        {
            // Transform's null initializer runs before the base constructor, so this call relies
            // on the base constructor leaving the field non-null.
            Transform.SelectPreset<PgRefMatrixIdentity>();
        }

        /// <summary>
        /// Registers the grid emitter; the path outputs and the alpha kill switch are set here
        /// only.
        /// </summary>
        internal override ParticleModuleInstance Init(ParticleStream stream, VRenderer renderer, VDevice device)
        {
            var inst = new Instance() { Pg = this };

            System.IntPtr par;
            // AddModule returns the module and, through par, the address of its parameter block;
            // every later write goes through that address.
            inst.Module = stream.AddModule(ModuleName.EmitGrid, out par);
            inst.Para = (ParaEmitGrid*)par;
            inst.Para->PathOutX = (PathDest)PathOutX.Value;
            inst.Para->PathOutY = (PathDest)PathOutY.Value;
            inst.Para->AlphaKillEnable = AlphaKillEnable.Value ? 1 : 0;
            return inst;
        }

        /// <summary>
        /// Writes the placement, the grid and the texture when a property or the matrix changed,
        /// and on every frame while the transform follows something that moves.
        /// </summary>
        internal override void Update(ParticleModuleInstance ginst, ref Matrix44A ms2ws, bool matrixchanged)
        {
            var inst = ginst as Instance;
            if (inst.Module == null || !(changedFlag || matrixchanged || inst.continuousUpdate))
                return;

            // With no transform preset selected, the null-conditional skips the call,
            // continuousUpdate keeps its previous value and the identity matrix is written.
            var m = Transform.Value?.GetMatrixDruingSetup(out inst.continuousUpdate, ref ms2ws);
            inst.Para->Ms2Ws = m ?? Matrix44A.Identity;
            Control.Value?.Update(&inst.Para->Sim);

            inst.Para->CountX = CountX.Value;
            inst.Para->CountY = CountY.Value;
            inst.Para->JitterX = JitterX.Value;
            inst.Para->JitterY = JitterY.Value;
            inst.Para->SizeX = SizeX.Value;
            inst.Para->SizeY = SizeY.Value;
            inst.Para->AlphaKillThreshold = AlphaKillThreshold.Value;

            // The handle is kept so the texture written into Para stays referenced.
            TexHnd = Texture.Value?.GetTextureHandle() ?? TextureHandle.Null;
            // Written on every pass, so the block never keeps the handle of a texture source that
            // was deselected.
            inst.Para->TexHandle = TexHnd.Handle;
        }

        internal override void AfterInit(ParticleModuleInstance ginst)
        {
            // The Simulation value is compared as an unsigned integer, so any nonzero value passes
            // true to Hide2.
            Hide2((uint)(int)(ginst as Instance).Pg.ModuleInfo.Simulation != 0);
        }

        public Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
        {
            return classIconProvider.GetClassIcon(typeof(PgEmitGrid));
        }
    }
}
