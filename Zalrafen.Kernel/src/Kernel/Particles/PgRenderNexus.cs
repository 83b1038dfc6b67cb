/*
 * A particle renderer module that writes triangles, edges and points through one WriteNexus stream
 * module. Init registers that module, keeps a pointer to its parameter block and caches the three
 * chosen primitives in private fields. Update and SetupRestore read only those cached fields, so
 * Init must run first, and a primitive chosen later is seen only after the next Init. Update
 * refills each kind's sub-block when a property or the matrix changed. SetupRestore gives each
 * present kind a graphics state from its material and sets an absent kind's state to zero.
 */
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Sys;

using System;
using System.Drawing;

namespace Zalrafen.Kernel.Particles
{
    [MetaData]
    public unsafe class PgRenderNexus : PgParticleModule, IDynamicIcon
    {

        [OrdinaryProperty(BGroup = BGroup.A, Sort = 11, Group = 1)]
        [PropertyGroupOption(new[] { typeof(PgNexusPrimTri) })]
        protected VGroupProperty<PgNexusPrimTri> Triangles;
        /// <summary>
        /// Set in Init and read by Update and SetupRestore instead of Triangles.Value; it may be
        /// null when no triangle primitive is chosen.
        /// </summary>
        PgNexusPrim triangles;

        [OrdinaryProperty(BGroup = BGroup.A, Sort = 21, Group = 2)]
        [PropertyGroupOption(new[] { typeof(PgNexusPrimEdge) })]
        protected VGroupProperty<PgNexusPrimEdge> Edges;
        PgNexusPrim edges;

        [OrdinaryProperty(BGroup = BGroup.A, Sort = 31, Group = 3)]
        [PropertyGroupOption(new[] { typeof(PgNexusPrimVert) })]
        protected VGroupProperty<PgNexusPrimVert> Points;
        PgNexusPrim points;

        public override ParticleModuleType ModuleType { get { return ParticleModuleType.Renderer; } }

        public override string StaticName { get { return DN; } }

        public PgRenderNexus(CModel.IGroupProperty groupProperty, CModel.PropertyGroupPreset preset)
            : base(groupProperty, preset)
        {
            Triangles.SelectPreset<PgNexusPrimTri>(null);
            Edges.SelectPreset<PgNexusPrimEdge>(null);
            Points.SelectPreset<PgNexusPrimVert>(null);
        }

        class Instance : ParticleModuleInstance
        {
            /// <summary>
            /// Points into the parameter memory handed out by stream.AddModule; the Tri, Edge and
            /// Vert sub-blocks are written through it.
            /// </summary>
            public ParaWriteNexus* Para;
        }

        /// <summary>
        /// Registers the nexus renderer and takes the triangles, edges and points chosen now;
        /// SetupRestore builds their graphics states.
        /// </summary>
        internal override ParticleModuleInstance Init(ParticleStream stream, VRenderer renderer, VDevice device)
        {
            var inst = new Instance() { Pg = this };

            IntPtr par;
            // AddModule returns the module handle and, through the out parameter, the address of
            // its parameter block.
            inst.Module = stream.AddModule(ModuleName.WriteNexus, out par);
            inst.Para = (ParaWriteNexus*)par;

            triangles = Triangles.Value;
            edges = Edges.Value;
            points = Points.Value;
            // InitPara receives the cached primitive, which may be null, together with the address
            // of that kind's sub-block.
            PgNexusPrim.InitPara(triangles, &inst.Para->Tri);
            PgNexusPrim.InitPara(edges, &inst.Para->Edge);
            PgNexusPrim.InitPara(points, &inst.Para->Vert);
            return inst;
        }

        /// <summary>
        /// Writes each kind's settings and its selectors' blocks when a property or the matrix
        /// changed; an absent kind is switched off.
        /// </summary>
        internal override void Update(ParticleModuleInstance geninst, ref Zalrafen.Kernel.Engine.Matrix44A ms2ws, bool matrixchanged)
        {
            var inst = geninst as Instance;
            // Nothing is written when the stream module is missing. Otherwise a write happens only
            // when a property changed or the matrix moved, so a frame with neither leaves the
            // blocks as they were.
            if (inst.Module == null || !(changedFlag || matrixchanged))
                return;

            // The same model-to-world matrix goes to all three kinds.
            PgNexusPrim.UpdatePara(triangles, &inst.Para->Tri, ref ms2ws);
            PgNexusPrim.UpdatePara(edges, &inst.Para->Edge, ref ms2ws);
            PgNexusPrim.UpdatePara(points, &inst.Para->Vert, ref ms2ws);
        }


        internal override unsafe void SetupRestore(ParticleModuleInstance geninst,
            VRenderer renderer, VDevice device, VRenderContext context,
            AbsNode absNode, ref int cachedState)
        {
            var inst = geninst as Instance;

            // With no stream module there is no parameter block to write, so no graphics state is
            // built.
            if (inst.Module != null)
            {
                // cachedState is passed by ref through the triangle, edge and point calls in that
                // order.
                if (triangles != null)
                    inst.Para->Tri.GfxState = UpdateGfxState(triangles.material, renderer, device, context, absNode, ref cachedState, VertexFormatAttributes.None);
                else
                    inst.Para->Tri.GfxState = IntPtr.Zero;

                if (edges != null)
                    inst.Para->Edge.GfxState = UpdateGfxState(edges.material, renderer, device, context, absNode, ref cachedState, VertexFormatAttributes.None);
                else
                    inst.Para->Edge.GfxState = IntPtr.Zero;

                if (points != null)
                    inst.Para->Vert.GfxState = UpdateGfxState(points.material, renderer, device, context, absNode, ref cachedState, VertexFormatAttributes.None);
                else
                    inst.Para->Vert.GfxState = IntPtr.Zero;
            }
        }


        public System.Drawing.Image GetImage(CModel.IClassIconProvider classIconProvider, Gfx.VRenderer renderer)
        {
            // The icon depends only on the runtime type, so it does not change with this module's
            // settings.
            return classIconProvider.GetClassIcon(this.GetType());
        }

        /// <summary>
        /// Reports that this module provides SetupRestore, which fills the GfxState fields that
        /// Init leaves unset.
        /// </summary>
        internal override bool HasSetupRestore { get { return true; } }


    }
}
