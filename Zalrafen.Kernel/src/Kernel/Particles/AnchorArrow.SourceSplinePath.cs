/*
 * Supplies arrow shafts from a spline path resource instead of anchors. Validate resolves the path
 * when group A changes. Update turns the path into per-segment float data for a spline emitter
 * module, and into tip matrices at the shaft length when a tip mesh is set. It returns the segment
 * count, which the owner uses to size the extruder. The subdivided path is cached and rebuilt only
 * when the resolved path object changes.
 */
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;

namespace Zalrafen.Kernel.Particles
{
    public partial class AnchorArrow
    {
        [MetaData]
        protected class PgArrowSourceSplinePath : PgArrowSourceBase
        {
            [PropertyGroupOption(typeof(Basics.PgSplinePathProperty), typeof(Basics.PgSplinePathLoader))]
            [OrdinaryProperty(Category = "Setup", BGroup = BGroup.A)]
            protected VGroupProperty<Basics.PgSplinePathBase> Path;

            /// <summary>
            /// Resolved path resource; its previous value is handed back to GetPath on the next
            /// resolve.
            /// </summary>
            VResSplinePath path;
            /// <summary>
            /// Remembers which path object subdividedPath was built from.
            /// </summary>
            SplinePath origPath = null;
            SplinePath subdividedPath = null;
            ParticleModule Emitter;
            unsafe ParaEmitSplinePath* EmitterPara;
            float[] EmitterData;

            public PgArrowSourceSplinePath(IGroupProperty groupProperty, PropertyGroupPreset preset)
                : base(groupProperty, preset)
            {
                Path.SelectPreset<Basics.PgSplinePathLoader>().Collapsed = false;
                this.Collapsed = false;
            }

            public override string StaticName
            {
                get
                {
                    return DN;
                }
            }

            public override string DisplayName
            {
                get
                {
                    return null;
                }
            }

            public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
            {
                if ((groups & BGroup.A) != 0)
                {
                    path = Path.Value?.GetPath(renderer, device, path);
                    // Invalidating the owner's group A makes its validation rebuild the whole
                    // particle system around the new path.
                    Component.Invalidate(BGroup.A);
                }
            }


            public override unsafe void CreateParticleStream(ParticleStream stream)
            {
                AnchorArrow thiz = (AnchorArrow)Component;
                System.IntPtr dataptr;
                Emitter = stream.AddModule(ModuleName.PKSYS_MODID_EMITSPLINE2, out dataptr);
                EmitterPara = (ParaEmitSplinePath*)dataptr;
                EmitterPara->Ms2Ws = Zalrafen.Kernel.Engine.Matrix44A.Identity;
                EmitterPara->Attrs = ParaEmitSplinePathAttr.DefaultAttributeFlags;
                // Provisional count; Update replaces it with tesselate times the segment count
                // once the path is known.
                EmitterPara->Count = thiz.tesselate + 1;
                EmitterPara->Extent = 1.0f;
                EmitterPara->Mid = 0.5f;
                EmitterPara->Jitter = 0.0f;
                EmitterPara->PathOut = PathDest.Point;
                EmitterPara->Sim.EmitterMode = SimEmitterMode.Constant;
                EmitterPara->Sim.AutoKill = 0;
                EmitterPara->Sim.TriggerOnReset = 1;
            }

            public override unsafe void SetExtruderPara(ParaWriteExtruder* para)
            {
                // Overrides the 2 that InitSystem writes; the owner calls this again after every
                // data update.
                para->Interpolation = 1;
            }

            public override unsafe int Update(ref Matrix44A ms2ws)
            {
                int segmentCount = 0;
                SplinePath path = this.path?.Path;
                // Compared by reference, so the subdivision runs only when a different path object
                // arrives, not every frame.
                if (path != origPath)
                {
                    origPath = path;
                    // Paths with two or more segments are subdivided to equal counts; a
                    // single-segment path is used as is, and a null path leaves both fields null.
                    if (origPath?.SegmentCount > 1)
                    {
                        subdividedPath = origPath?.SubdivideToEqualCount();
                    }
                    else
                    {
                        subdividedPath = origPath;
                    }
                }

                // With no path or an empty one the method returns zero and leaves the emitter data
                // and tip matrices as they were; the owner clears the tips on a zero count.
                if (subdividedPath != null && !subdividedPath.IsEmpty)
                {
                    AnchorArrow thiz = (AnchorArrow)Component;
                    Matrix44A invWs = ms2ws.Invert();
                    // Only the float array of the engine data is used.
                    var egine = subdividedPath.GetEngineData(-1);
                    EmitterData = egine.Item1;
                    segmentCount = subdividedPath.SegmentCount;

                    if (thiz.tipMesh != null)
                    {
                        // The tip array is reallocated only when the segment count changes.
                        if (thiz.TipMatrices == null || segmentCount != thiz.TipMatrices.Length)
                        {
                            thiz.TipMatrices = new Matrix44A[segmentCount];
                        }
                    }
                    else
                    {
                        thiz.TipMatrices = null;
                    }

                    (*EmitterPara).Count = thiz.tesselate * segmentCount;
                    (*EmitterPara).PathCount = segmentCount;

                    for (int i = 0; i < segmentCount; i++)
                    {
                        if (thiz.TipMatrices != null)
                        {
                            // Each tip sits at shaftLength percent along its segment; 50 evaluates
                            // the middle of segment i.
                            float position = thiz.shaftLength / 100.0f;
                            var resultAtCurvePos = subdividedPath.Eval(i, position);
                            Matrix44A mtr = default(Matrix44A);
                            mtr.l = resultAtCurvePos.position;
                            mtr.k = Vector40.Normalize(ref resultAtCurvePos.forward);
                            // The side axis comes from the path's own up vector rather than the
                            // fixed world up that the anchor source uses.
                            Vector40 sideways = Vector40.Cross(ref resultAtCurvePos.up, ref resultAtCurvePos.forward);
                            mtr.i = Vector40.Normalize(ref sideways);
                            Vector40 upwards = Vector40.Cross(ref mtr.k, ref mtr.i);
                            mtr.j = Vector40.Normalize(ref upwards);
                            thiz.TipMatrices[i] = mtr;
                        }
                    }

                    fixed (float* pointer = EmitterData)
                    {
                        // Byte size is four per float.
                        Emitter.SetExtraData(4 * EmitterData.Length, (System.IntPtr)pointer);
                    }
                }

                return segmentCount;
            }
        }
    }
}
