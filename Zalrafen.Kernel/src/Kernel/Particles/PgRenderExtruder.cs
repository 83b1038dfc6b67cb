/*
 * A renderer particle module that adds an extruder module to a particle stream and fills that
 * module's parameter block through a raw pointer. Validate copies property values into fields in
 * two groups. Switching any sub-object selected in group B also invalidates group A. Update
 * rewrites the block only when the module has changed or continuous updates were requested, and it
 * delegates to the slicer, the profile and the first, middle and last mesh slots. The materials
 * those slots return are kept in fields. SetupRestore later converts them, together with the
 * standard profile's materials, into graphics states, so it depends on Update having run first.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Design;

using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Nodes;
using Zalrafen.Kernel.Nodes.Material;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Sys;
using System.ComponentModel;
using Zalrafen.Basics;
namespace Zalrafen.Kernel.Particles
{
    [MetaData]
    public class PgRenderExtruder : Particles.PgParticleModule, IDynamicIcon
    {
        /// <summary>
        /// Per-stream state. Para is the parameter block pointer that stream.AddModule returned,
        /// and every later write goes through it.
        /// </summary>
        private class Instance : ParticleModuleInstance
        {
            public unsafe ParaWriteExtruder* Para;
            public Instance()
            {
            }
        }

        [OrdinaryProperty(BGroup = BGroup.B, Sort = 11, Group = 01, Min = 1, Max = 65536, Default = 100, Step = 1)]
        protected VInt32 Tesselate;
        int tesselate;

        [OrdinaryProperty(BGroup = BGroup.B, Sort = 12, Group = 01, Min = 1, Max = 65536, Default = 1000, Step = 10)]
        protected VInt32 MaxSegment;
        int maxSegments;

        /// <summary>
        /// The selected value is stored as an int and copied as-is into the block's Interpolation
        /// field.
        /// </summary>
        protected enum InterpolationEnum : int { Linear = 0, Cubic = 1 }
        [OrdinaryProperty(BGroup = BGroup.A, Sort = 13, Group = 01, PropertyType = typeof(InterpolationEnum), Default = InterpolationEnum.Linear)]
        protected VInt32 Interpolation;
        int interpolation;

        [OrdinaryProperty(BGroup = BGroup.A, Sort = 14, Group = 01, Default = false)]
        protected VBoolean TwirlFromAmount;
        bool twirlFromAmount;



        [OrdinaryProperty(BGroup = BGroup.A, Sort = 21, Group = 02, Default = "")]
        [System.ComponentModel.Editor("Zalrafen.Designer.ParticleStreamNameTypeEditor, Zalrafen.Designer", typeof(UITypeEditor))]
        protected VString Repeater;
        string repeater;



        [OrdinaryProperty(BGroup = BGroup.B, Sort = 31, Group = 03)]
        [PropertyGroupOption(
            typeof(PgExtruderSlicerNone),
            typeof(PgExtruderSlicerStandard)
        )]
        protected VGroupProperty<PgExtruderSlicer> Slicer;
        PgExtruderSlicer slicer;

        [OrdinaryProperty(BGroup = BGroup.B, Sort = 32, Group = 03)]
        [PropertyGroupOption(
            typeof(PgExtruderProfileNone),
            typeof(PgExtruderProfileStandard)
        )]
        protected VGroupProperty<PgExtruderProfile> Profile;
        PgExtruderProfile profile;


        [OrdinaryProperty(BGroup = BGroup.B, Sort = 51, Group = 04)]
        [PropertyGroupOption(
            typeof(PgExtruderMeshNone),
            typeof(PgExtruderMeshMiddle)
        )]
        protected VGroupProperty<PgExtruderMesh> MiddleMesh;
        PgExtruderMesh middleMesh;

        [OrdinaryProperty(BGroup = BGroup.B, Sort = 52, Group = 04)]
        [PropertyGroupOption(
            typeof(PgExtruderMeshNone),
            typeof(PgExtruderMeshStandard)
        )]
        protected VGroupProperty<PgExtruderMesh> FirstMesh;
        PgExtruderMesh firstMesh;

        [OrdinaryProperty(BGroup = BGroup.B, Sort = 53, Group = 04)]
        [PropertyGroupOption(
            typeof(PgExtruderMeshNone),
            typeof(PgExtruderMeshStandard)
        )]
        protected VGroupProperty<PgExtruderMesh> LastMesh;
        PgExtruderMesh lastMesh;

        /// <summary>
        /// Mesh slots may assign this through their ref parameter during UpdateProperties. Whatever
        /// value the last assignment leaves decides whether later Update calls keep rewriting the
        /// block even when nothing changed.
        /// </summary>
        bool continuousUpdate;
        /// <summary>
        /// Captured from the mesh slots in UpdateProperties and consumed by SetupRestore. A
        /// disabled slot leaves null here.
        /// </summary>
        IMaterialDefinition FirstMtrl;
        IMaterialDefinition MiddleMtrl;
        IMaterialDefinition LastMtrl;


        public override ParticleModuleType ModuleType { get { return ParticleModuleType.Renderer; } }

        public override string StaticName { get { return DN; } }

        public PgRenderExtruder(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset)
        {
            // Only the profile gets an active preset by default. The slicer and all three mesh
            // slots start with their none options.
            Slicer.SelectPreset<PgExtruderSlicerNone>();
            Profile.SelectPreset<PgExtruderProfileStandard>();
            MiddleMesh.SelectPreset<PgExtruderMeshNone>();
            FirstMesh.SelectPreset<PgExtruderMeshNone>();
            LastMesh.SelectPreset<PgExtruderMeshNone>();
        }

        public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
        {
            if (groups.HasFlag(BGroup.A))
            {
                interpolation = Interpolation.Value;
                twirlFromAmount = TwirlFromAmount.Value;
                repeater = Repeater.Value;
            }
            if (groups.HasFlag(BGroup.B))
            {
                tesselate = Tesselate.Value;
                maxSegments = MaxSegment.Value;

                // The comparisons are by reference, so only selecting a different sub-object
                // counts as a change. Editing properties of the same object does not.
                bool changeA = false;
                if (slicer != Slicer.Value)
                    changeA = true;
                if (profile != Profile.Value)
                    changeA = true;
                if (middleMesh != MiddleMesh.Value)
                    changeA = true;
                if (firstMesh != FirstMesh.Value)
                    changeA = true;
                if (lastMesh != LastMesh.Value)
                    changeA = true;

                if (changeA)
                {
                    // Group A is invalidated before the fields are overwritten, because the
                    // comparisons above need the old references.
                    Component.Invalidate(BGroup.A);
                }
                slicer = Slicer.Value;
                profile = Profile.Value;
                middleMesh = MiddleMesh.Value;
                firstMesh = FirstMesh.Value;
                lastMesh = LastMesh.Value;
            }

            base.Validate(renderer, device, ref groups);
        }

        /// <summary>
        /// Registers the extruder module; interpolation and twirl are set here only, the rest in
        /// Update.
        /// </summary>
        internal override unsafe ParticleModuleInstance Init(ParticleStream stream, VRenderer renderer, VDevice device)
        {
            var inst = new Instance() { Pg = this };

            IntPtr par;
            // AddModule returns both the module handle and a pointer to its parameter block. The
            // pointer is cast to the extruder layout so fields can be written directly.
            inst.Module = stream.AddModule(ModuleName.PKSYS_MODID_EMITSPLINE, out par);
            inst.Para = (ParaWriteExtruder*)par;
            (*inst.Para).Interpolation = interpolation;
            (*inst.Para).TwirlFromAmount = twirlFromAmount ? 1 : 0;
            return inst;
        }

        internal override unsafe void Update(ParticleModuleInstance geninst, ref Matrix44A ms2ws, bool matrixchanged)
        {
            Instance inst = geninst as Instance;
            if (inst.Module != null)
            {
                // The block is left untouched while neither changedFlag nor continuousUpdate is
                // set. The middle mesh step is always written as 1 here.
                if (changedFlag || continuousUpdate)
                {
                    (*inst.Para).MaxSegments = maxSegments;
                    (*inst.Para).PathTesselate = tesselate;
                    (*inst.Para).MiddleMeshStep = 1;
                    UpdateProperties(inst, ref ms2ws);
                }
            }
        }

        unsafe void UpdateProperties(Instance inst, ref Matrix44A ms2ws)
        {
            // An absent or disabled slicer writes EnableSlicer as 0. An enabled one fills its own
            // fields through the pointer. The profile below follows the same pattern with
            // EnableExtruder.
            if (slicer != null && slicer.IsEnabled)
            {
                slicer.Update(inst.Para);
            }
            else
            {
                (*inst.Para).EnableSlicer = 0;
            }
            if (profile != null && profile.IsEnabled)
            {
                profile.Update(inst.Para);
            }
            else
            {
                (*inst.Para).EnableExtruder = 0;
            }


            // Each enabled slot writes its mesh handle and matrix straight into the block and
            // returns its material into a field. A disabled slot gets handle 0 and a null
            // material. After all three slots, their graphics-state pointers are cleared until
            // SetupRestore assigns them.
            if (middleMesh != null && middleMesh.IsEnabled)
            {
                middleMesh.Update(inst.Para, out (*inst.Para).MiddleMesh, out (*inst.Para).MiddleMatrix,
                    out MiddleMtrl, ref continuousUpdate, ref ms2ws);
            }
            else
            {
                (*inst.Para).MiddleMesh = 0;
                MiddleMtrl = null;
            }

            if (firstMesh != null && firstMesh.IsEnabled)
            {
                firstMesh.Update(inst.Para, out (*inst.Para).FirstMesh, out (*inst.Para).FirstMatrix,
                    out FirstMtrl, ref continuousUpdate, ref ms2ws);
            }
            else
            {
                (*inst.Para).FirstMesh = 0;
                FirstMtrl = null;
            }

            if (lastMesh != null && lastMesh.IsEnabled)
            {
                lastMesh.Update(inst.Para, out (*inst.Para).LastMesh, out (*inst.Para).LastMatrix,
                    out LastMtrl, ref continuousUpdate, ref ms2ws);
            }
            else
            {
                (*inst.Para).LastMesh = 0;
                LastMtrl = null;
            }

            (*inst.Para).FirstGfxState = IntPtr.Zero;
            (*inst.Para).MiddleGfxState = IntPtr.Zero;
            (*inst.Para).LastGfxState = IntPtr.Zero;

        }

        internal unsafe override void SetupRestore(ParticleModuleInstance geninst, VRenderer renderer, VDevice device, VRenderContext context, AbsNode absNode, ref int cachedState)
        {
            Instance inst = geninst as Instance;
            if (inst.Module != null)
            {
                // Only the standard profile carries tube and cap materials; any other profile
                // leaves both states zero. The cap state is built with the tube output attributes,
                // not the mesh ones.
                PgExtruderProfileStandard pro = profile as PgExtruderProfileStandard;
                if (pro != null)
                {
                    (*inst.Para).GfxStateTube = UpdateGfxState(pro.material, renderer, device, context, absNode, ref cachedState, (*inst.Para).OutAttributesTube);
                    (*inst.Para).GfxStateCap = UpdateGfxState(pro.capMaterial, renderer, device, context, absNode, ref cachedState, (*inst.Para).OutAttributesTube);
                }
                else
                {
                    (*inst.Para).GfxStateTube = IntPtr.Zero;
                    (*inst.Para).GfxStateCap = IntPtr.Zero;
                }

                (*inst.Para).FirstGfxState = UpdateGfxState(FirstMtrl, renderer, device, context, absNode, ref cachedState, (*inst.Para).OutAttributesMesh);
                (*inst.Para).MiddleGfxState = UpdateGfxState(MiddleMtrl, renderer, device, context, absNode, ref cachedState, (*inst.Para).OutAttributesMesh);
                (*inst.Para).LastGfxState = UpdateGfxState(LastMtrl, renderer, device, context, absNode, ref cachedState, (*inst.Para).OutAttributesMesh);
            }
        }

        /// <summary>
        /// Returns true, so this module is reported as having SetupRestore work to do.
        /// </summary>
        internal override bool HasSetupRestore { get { return true; } }

        internal override void AllLinkNames(List<string> names)
        {
            // Reads the property directly rather than the cached repeater field. Only null is
            // filtered out, and a disabled module reports no name.
            string rn = Repeater.Value;
            if (IsEnabled && rn != null)
            {
                names.Add(rn);
            }
        }

        #region IDynamicIcon Members

        /// <summary>
        /// Returns the same class icon whatever the renderer.
        /// </summary>
        public Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
        {
            return classIconProvider.GetClassIcon(typeof(PgRenderExtruder));
        }

        #endregion
    }
}
