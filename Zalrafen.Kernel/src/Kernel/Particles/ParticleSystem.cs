/*
 * Runs a particle engine built from a list of particle stream property groups and draws it for
 * each node of the component. The engine is created lazily in the node's Setup, which sets the
 * frame time and builds every stream into it. After that, each frame computes a depth-sort plane
 * from the camera, updates the streams, advances the simulation by the elapsed cluster clock ticks
 * and renders. Validation with group A, and leaving the resource runlevel, tear the engine down so
 * the next Setup rebuilds it. Touch gestures on the node are turned into rays that are handed to
 * the engine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics.CodeAnalysis;

using Zalrafen.Kernel;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;

using Dx9 = SlimDX.Direct3D9;
using Dx11 = SlimDX.Direct3D11;

using Matrix = SlimDX.Matrix;
using Vector2 = SlimDX.Vector2;
using Vector3 = SlimDX.Vector3;
using Vector4 = SlimDX.Vector4;

using Math = System.Math;

using GS = Zalrafen.Kernel.Engine.GfxState;
using EngineMatrix44 = Zalrafen.Kernel.Engine.Matrix44;
using EngineMatrix44A = Zalrafen.Kernel.Engine.Matrix44A;
using EngineVector40 = Zalrafen.Kernel.Engine.Vector40;
using EngineVector41 = Zalrafen.Kernel.Engine.Vector41;
using EngineVector4 = Zalrafen.Kernel.Engine.Vector4;

using System.Runtime.Serialization;
using EngineGfxState = Zalrafen.Kernel.Engine.GfxState;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Engine;
using Zalrafen.Basics;
using static Zalrafen.Kernel.Tools.PerfMon;
using Zalrafen.Kernel.Input;

namespace Zalrafen.Kernel.Particles
{
    [MetaData]
    public class ParticleSystem : VSingleLinkable, IRunlevel, IUriLoader, IUriUpdate, IValueGenerator, IDoNotOptimize
    {

        [OrdinaryMethod]
        protected VMethod Reset;

        [OrdinaryProperty(null, BGroup = BGroup.a, Sort = 10)]
        protected VString DebugOut;

        /// <summary>
        /// Limited to 1..32 in the editor. It is passed with the frame duration to PSys.Update,
        /// both when the engine is built and when group C is validated.
        /// </summary>
        [OrdinaryProperty(null, Sort = 11, BGroup = BGroup.C, Default = 1, Min = 1, Max = 32)]
        protected VInt32 StepsPerFrame;

        [OrdinaryProperty(null, Sort = 21, BGroup = BGroup.D, Default = false)]
        protected VBoolean EnableFunctionalTimeOverride;

        /// <summary>
        /// Only used while EnableFunctionalTimeOverride is set. Negative values are clamped to 0
        /// before they reach Compute.
        /// </summary>
        [OrdinaryProperty(null, Sort = 22, BGroup = BGroup.D, Default = 0.0f, Min = 0.0f, Step = 0.02f)]
        protected VSingle FunctionalTimeOverride;



        /// <summary>
        /// Items are visited in list order for Init, AfterInit, Update, AfterUpdate and
        /// RenderGizmos, so the engine sees the streams in that order.
        /// </summary>
        [OrdinaryProperty(null, Sort = 30, BGroup = BGroup.A)]
        [PropertyGroupOption(new[] { typeof(PgParticleStreamInline), typeof(PgParticleStreamContent) }, Label = "Particle Stream")]
        internal VGroupPropertyList<PgParticleStream> Stream;

        protected override BGroup InputGroups => BGroup.A | BGroup.B | BGroup.C | BGroup.D | BGroup.E | BGroup.Z | BGroup.PG;

        /// <summary>
        /// Null until the first Setup and again after ExitSystem. Setup rebuilds it whenever it
        /// finds it null.
        /// </summary>
        private ParticleEngine PSys;
        /// <summary>
        /// Ensures Runlevels.Register runs only once, although InitSystem may run many times.
        /// </summary>
        private bool registeredRunlevel = false;
        /// <summary>
        /// Set after InitSystem writes DebugOut. ValidateComponent2 clears it under group Z and
        /// adds group a in its place.
        /// </summary>
        private bool updateOutputString;
        private float secondsPerFrame;

        private static Token ParticleCalcToken = new Token("ParticleCalc", 0xffa05000);
        public static Token ParticleRenderToken = new Token("ParticleRender", 0xffb04080);

        /// <summary>
        /// Starts every new component with one expanded inline stream, so it is never created with
        /// an empty list.
        /// </summary>
        public ParticleSystem(VSite site, string name) : base(site, name)
        {
            Stream.Add<PgParticleStreamInline>().Collapsed = false;
            Stream.Collapsed = false;
            __RefreshProperties();
        }

        protected override void Dispose(bool disposing)
        {
            // The engine is released before the base teardown, while the streams it was built from
            // still exist.
            ExitSystem();
            base.Dispose(disposing);
        }

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            // Only a version marker follows the base data. Deserialize must read the same marker
            // to keep the stream aligned.
            serializer.WriteVersion(1);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            int version = deserializer.ReadVersion(1);
        }

        protected override void OnDeserialization(object sender)
        {
            base.OnDeserialization(sender);
            // Repeats the constructor's property refresh once the deserialized values are in
            // place.
            __RefreshProperties();
        }

        /// <summary>
        /// Besides resetting the engine, clearing oldClusterclock makes the next OnFrame count
        /// exactly one tick instead of measuring from a stale frame number.
        /// </summary>
        private void OnReset(object sender, EventArgs e)
        {
            if (PSys != null)
            {
                PSys.Reset();
            }
            oldClusterclock = ulong.MaxValue;
        }

        /// <summary>
        /// Order matters here. Streams are initialised into the new engine before Prepare, the
        /// first Update fixes the time step (60 fps gives 1/60 ≈ 0.0167 s with StepsPerFrame
        /// steps), and AfterInit runs only once that is done. Any earlier engine is exited first,
        /// so calling this again replaces it.
        /// </summary>
        private void InitSystem(float framerate, VRenderer renderer, VDevice device)
        {
            
            if (!registeredRunlevel)
            {
                Runlevels.Register(this);
                registeredRunlevel = true;
            }

            ExitSystem();
            PSys = new ParticleEngine();
            foreach (var stream in Stream.Value.Items)
            {
                stream.Init(PSys, renderer, device);
            }
            secondsPerFrame = 1f / framerate;
            PSys.Prepare();

            PSys.Update(secondsPerFrame, StepsPerFrame.Value);
            foreach (var stream in Stream.Value.Items)
            {
                stream.AfterInit(PSys);
            }

            DebugOut.Value = PSys.DebugString();
            updateOutputString = true;
        }

        /// <summary>
        /// Safe to call repeatedly, because a null engine is skipped and the field always ends up
        /// null.
        /// </summary>
        private void ExitSystem()
        {
            if (PSys != null)
            {
                PSys.Exit();
            }
            PSys = null;
        }

        /// <summary>
        /// ulong.MaxValue means "no previous frame"; OnReset also sets it.
        /// </summary>
        private ulong oldClusterclock = ulong.MaxValue;
        /// <summary>
        /// -1 is kept when the functional time override is off; group D validation sets it
        /// otherwise.
        /// </summary>
        private float funcTime = -1;

        /// <summary>
        /// Needs PSys to exist; Setup guarantees this by calling InitSystem first.
        /// </summary>
        unsafe private void OnFrame(ulong clusterclock, GS gs, ref EngineMatrix44A ms2ws, bool matrixChanged, int absNodeId,VRenderer renderer, VDevice device, VRenderContext context,AbsNode absNode)
        {
            using (ParticleCalcToken.MeasureCpuAndGpuImportant)
            {
                // Ticks are the frame numbers elapsed since the last call. The first frame counts
                // as 1, and large gaps are capped at 100: going from frame 1000 to 1003 gives 3,
                // and going to 1500 gives 100.
                int clusterclockticks = 1;
                if (oldClusterclock != ulong.MaxValue)
                {
                    clusterclockticks = (int)(clusterclock - oldClusterclock);
                    clusterclockticks = Math.Min(clusterclockticks, 100);
                }
                oldClusterclock = clusterclock;

                // Zero ticks, as when Setup runs twice in one frame, skip the simulation but still
                // render below. In the default unchecked context a clock that moved backwards
                // gives a negative count and is skipped the same way.
                if (clusterclockticks > 0)
                {
                    EngineMatrix44 ws2cs = gs.MtxWs2Cs;
                    EngineMatrix44 ms2wsFull = new EngineMatrix44(ref ms2ws);
                    // The model-to-camera product is inverted. Its l and k vectors then supply the
                    // eye point and the direction that the engine sorts against.
                    EngineMatrix44 ms2cs = EngineMatrix44.Mul(ref ws2cs, ref ms2wsFull).Invert();
                    var eye = new EngineVector41(ms2cs.l.x, ms2cs.l.y, ms2cs.l.z);
                    var eyeDir = new EngineVector40(ms2cs.k.x, ms2cs.k.y, ms2cs.k.z);
                    // With w = -dot(eye, dir), the eye point itself lies on the sort plane.
                    var plane = new EngineVector4(eyeDir.x, eyeDir.y, eyeDir.z, -EngineVector4.Dot(ref eye, ref eyeDir));
                    PSys.SetSortPlane(ref plane, ref eye);

                    // Passed by reference, so each stream continues from the value the previous
                    // stream left. It is separate from the node's absNodeId.
                    int absnodeid = 1;
                    foreach (var stream in Stream.Value.Items)
                    {
                        stream.Update(ref ms2ws, matrixChanged, renderer, device, context, absNode, ref absnodeid);
                    }

                    // AfterUpdate runs only after every stream has been updated, and Compute only
                    // after that.
                    foreach (var stream in Stream.Value.Items)
                    {
                        stream.AfterUpdate();
                    }

                    PSys.Compute(clusterclock, clusterclockticks, funcTime);
                }
            }

            // Rendering happens every call, even when no ticks elapsed.
            using (ParticleRenderToken.MeasureCpuAndGpuImportant)
            {
                PSys.Render(gs, absNodeId);
            }
        }

        /// <summary>
        /// Each stream appends its own link names to the shared list, in stream order.
        /// </summary>
        public void AllLinkNames(List<string> names)
        {
            foreach(var stream in Stream.Value.Items)
            {
                stream.AllLinkNames(names);
            }
        }


        [MetaData]
        public class AliasParticleSystemTB : VComponentAlias<ParticleSystem>
        {
        }

        /// <summary>
        /// Adds an emit-source module and a sprite-render module to the first stream, but only when
        /// that stream is an inline one; otherwise nothing is added.
        /// </summary>
        [MetaData]
        public class AliasParticleSystemSourceSprite : VComponentAlias<ParticleSystem>
        {
            protected override void OnInstanceCreated(ParticleSystem p)
            {
                PgParticleStreamInline _stream = p.Stream.Value.FirstOrDefault()?.Value as PgParticleStreamInline;
                if (_stream != null)
                {
                    _stream.Modules.Add<PgEmitSource>();
                    _stream.Modules.Add<PgRenderSprites>();
                }
            }
        }


        #region Overrides of VComponentBase

        /// <summary>
        /// Returns the incoming groups plus any the steps below add. Group A drops the engine so
        /// the next Setup rebuilds it, group C re-applies the time step to a running engine, and
        /// group D recomputes funcTime.
        /// </summary>
        protected unsafe override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            bool changed = false;

            if ((groups & BGroup.Z) != 0)
            {
                // Every stream that asks for it updates its outputs, even after an earlier one has
                // already reported a change.
                foreach(var stream in Stream.Value.Items)
                {
                    if (stream.NeedUpdateOutputs)
                    {
                        if (stream.UpdateOutputs())
                            changed = true;
                    }
                }

                if (changed)
                {
                    groups |= BGroup.a | BGroup.pg;
                }

                if (updateOutputString)
                {
                    groups |= BGroup.a;
                    updateOutputString = false;
                }
            }

            if ((groups & BGroup.A) != 0)
            {
                ExitSystem();
                // Group a is raised because the debug text will change once the engine is rebuilt.
                groups |= BGroup.a;
            }

            if ((groups & BGroup.C) != 0)
            {
                // The time step comes from the renderer's current FPS. If there is no engine yet,
                // InitSystem applies the step later.
                if(PSys!=null)
                    PSys.Update(1f / renderer.ClusterClock.FPS, StepsPerFrame.Value);
            }

            if ((groups & BGroup.D) != 0)
            {
                funcTime = EnableFunctionalTimeOverride.Value ? Math.Max(0,FunctionalTimeOverride.Value) : -1;
            }

            return groups;
        }

        #endregion

        #region IRunlevel Members

        Runlevel IRunlevel.Filter
        {
            get { return Runlevel.Resource; }
        }

        RunlevelPriority IRunlevel.Priority
        {
            get { return RunlevelPriority.Normal; }
        }

        void IRunlevel.OnInit(Runlevel level)
        {
        }

        /// <summary>
        /// Leaving the resource runlevel drops the engine and invalidates group A, so it is rebuilt
        /// the next time the node is set up.
        /// </summary>
        bool IRunlevel.OnExit(Runlevel level)
        {
            Invalidate(BGroup.A);
            ExitSystem();
            return false;
        }

        #endregion

        protected override AbsNodeBase CreateAbsNode()
        {
            return new ABS(this);
        }

        #region AbsNode

        /// <summary>
        /// Node that carries the component into the scene. It forwards world and alpha queries,
        /// feeds touch rays to the engine, caches the world matrix during validation and drives the
        /// frame during Setup.
        /// </summary>
        private class ABS : AbsNode, IAbsWorld, IAbsGesture, IAbsAlpha
        {
            ParticleSystem root;

            public ABS(ParticleSystem _root)
                : base(_root)
            {
                root = _root;
            }

            Matrix IAbsWorld.WorldMatrix
            {
                get
                {
                    return World.WorldMatrix;
                }
            }

            /// <summary>
            /// No geo system is provided; this getter always returns null.
            /// </summary>
            GeoSystem IAbsWorld.GetGeoSystem
            {
                get
                {
                    return null;
                }
            }

            void IAbsWorld.ApplyWorld(VDevice device)
            {
                World.ApplyWorld(device);
            }

            #region Implementation of IAbsAlpha

            public bool AutoBlocked { get { return Alpha.AutoBlocked; } }
            public VRelation Relation { get { return Alpha.Relation; } }
            public float AlphaValue { get { return Alpha.AlphaValue; } }

            #endregion




            /// <summary>
            /// ID of the touch that steers the ray; null means no touch is bound. Only this touch's
            /// updates reach the engine.
            /// </summary>
            private string FirstTouch;

            GestureMappingType IAbsGesture.GetGestureMappingType()
            {
                return GestureMappingType.Ubiquitous;
            }

            // Query for touch - do we want to have a look at the touch?
            bool IAbsGesture.HasBoundTouch(Touch touch)
            {
                return false;
            }

            /// <summary>
            /// Sends the same "no touch" ray as HandleTouchRemove: an eye with NaN z, a zero
            /// direction, not pressed.
            /// </summary>
            void IAbsGesture.ReleaseAllTouches()
            {
                FirstTouch = null;
                var eye = new EngineVector41(0, 0, float.NaN);
                var eyeDir = new EngineVector40(0, 0, 0);
                if (root?.PSys != null)
                {
                    root.PSys.SetTouchRay(ref eye, ref eyeDir, false,1e30f);
                }
            }

            bool IAbsGesture.CanHandleTouchType(Touch.TouchType type, TouchGroup touchGroup, TouchMethodEnum touchMethod)
            {
                // Only down, move and up touches are accepted, whatever the group or method.
                return (type == Touch.TouchType.Down || type == Touch.TouchType.Move || type == Touch.TouchType.Up);
            }

            void IAbsGesture.HandleTouchBegin(VRenderer renderer, DeviceMultiTouch.TouchEventEntry te)
            {
                FirstTouch = te.Touch?.ID;
            }

            void IAbsGesture.HandleTouchUpdate(VRenderer renderer, DeviceMultiTouch.TouchEventEntry te)
            {
                // The first touch seen here is adopted if none was bound in HandleTouchBegin.
                // Updates from any other touch are ignored.
                FirstTouch = FirstTouch != null ? FirstTouch : te?.Touch?.ID;

                if (te.Touch != null && FirstTouch == te.Touch.ID)
                {
                    var m = RetrieveAbsoluteWorldMatrix(false);
                    var proj = RetrieveAbsoluteProjectionMatrix(false, renderer.Device, false);
                    var view = RetrieveAbsoluteViewMatrix(false);

                    // Normalised touch coordinates are scaled by the cluster viewport, which is
                    // the preview viewport in pinwheel preview. For example, X = 0.5 on a
                    // 1920-wide viewport gives 960. The touch only counts when it lands inside
                    // this node's own viewport.
                    if (te.IntersectMode == TouchMethodEnum.FlatDisplay)
                    {
                        var viewport = MachineManager.Local.RenderSetupMode == VRenderSetupMode.PinwheelPreview
                            ? MachineManager.Local.RenderSetup.ClusterPreviewViewport
                            : renderer.Device.RenderSetupClusterViewport;
                        var viewport2 = RetrieveAbsoluteViewport(false, renderer.Device, true);

                        var p = new Vector2(te.X * viewport.Width, te.Y * viewport.Height);

                        if (p.X >= viewport2.X && 
                            p.X <= viewport2.X + viewport2.Width && 
                            p.Y >= viewport2.Y && 
                            p.Y <= viewport2.Y + viewport2.Height)
                        {
                            // Unprojecting at depth 0 and depth 1 gives the near and far points.
                            // Their difference is used as the ray direction without normalising
                            // it.
                            var p1 = Zalrafen.Kernel.Tools.VMath.Unproject(new Vector3(p.X, p.Y, 0), viewport2, proj, view, m);
                            var p2 = Zalrafen.Kernel.Tools.VMath.Unproject(new Vector3(p.X, p.Y, 1), viewport2, proj, view, m);
                            p2 -= p1;

                            var pos = new EngineVector41(p1.X, p1.Y, p1.Z);
                            var dir = new EngineVector40(p2.X, p2.Y, p2.Z);
                            if (root?.PSys != null)
                            {
                                root.PSys.SetTouchRay(ref pos, ref dir, te.Pressure>0,1e30f);
                            }
                        }
                    }


                    if (te.IntersectMode == TouchMethodEnum.PlaneBeginZ 
                     || te.IntersectMode == TouchMethodEnum.PlaneEntireZ)
                    {
                        Vector3 p1, p2;
                        te.GetRayVectorsInObjectSpace(ref m, out p1, out p2);

                        var pos = new EngineVector41(p1.X, p1.Y, p1.Z);
                        var dir = new EngineVector40(p2.X, p2.Y, p2.Z);

                        // PlaneBeginZ limits the ray to te.Range; PlaneEntireZ leaves it
                        // effectively unlimited at 1e30.
                        var maxz = te.IntersectMode == TouchMethodEnum.PlaneBeginZ ? te.Range : 1e30f;

                        if (root?.PSys != null)
                        {
                            root.PSys.SetTouchRay(ref pos, ref dir, te.Pressure>0,maxz);
                        }
                    }

                    if (te.IntersectMode == TouchMethodEnum.RayGently)
                    {
                        Vector3 p1, p2;
                        te.GetRayVectorsInObjectSpace(ref m, out p1, out p2);

                        var pos = new EngineVector41(p1.X, p1.Y, p1.Z);
                        var dir = new EngineVector40(p2.X, p2.Y, p2.Z);
                        if (root?.PSys != null)
                        {
                            // This mode passes te.Range as an extra argument, with the usual 1e30
                            // limit.
                            root.PSys.SetTouchRay(ref pos, ref dir, te.Pressure > 0, 1e30f,te.Range);
                        }
                    }
                }
            }

            void IAbsGesture.HandleTouchRemove(VRenderer renderer, DeviceMultiTouch.TouchEventEntry te, bool isCanceled)
            {
                // Only the bound touch clears the ray. If both the touch ID and FirstTouch are
                // null, they also match and the ray is reset.
                if (FirstTouch == te.Touch?.ID)
                {
                    FirstTouch = null;
                    var eye = new EngineVector41(0, 0, float.NaN);
                    var eyeDir = new EngineVector40(0, 0, 0);
                    if (root?.PSys != null)
                    {
                        root.PSys.SetTouchRay(ref eye, ref eyeDir, false, 1e30f);
                    }
                }
            }
            #region Validate1/2 + Render overrides

            /// <summary>
            /// Set by Validate2 and cleared after one OnFrame, so the streams see a changed matrix
            /// only on the first frame after validation.
            /// </summary>
            bool matrixChanged;
            /// <summary>
            /// Index of this node in root.AbsNodes.Nodes. If the node is not found, the previous
            /// value (initially 0) stays.
            /// </summary>
            int absNodeId;
            unsafe protected override void Validate2(VRenderer renderer, VDevice device, bool manualBlocked)
            {
                if (!manualBlocked)
                {
                    matrixChanged = true;
                    var ww = World.WorldMatrix;
                    // The world matrix is cached here, so OnFrame works from the copy taken at
                    // validation time rather than reading World each frame.
                    ms2ws = EngineMatrix44A.FromSlim(ref ww);

                    for (int i = 0; i < root.AbsNodes.Nodes.Length; i++)
                    {
                        if (root.AbsNodes.Nodes[i] == this)
                        {
                            absNodeId = i;
                            break;
                        }
                    }
                }
            }

            EngineMatrix44A ms2ws;
            unsafe protected override bool Setup(VRenderer renderer, VDevice device, VRenderContext context)
            {
                if (root.PSys == null)
                {
                    // The engine's time step is taken from the renderer's FPS at the moment it is
                    // built.
                    root.InitSystem(renderer.ClusterClock.FPS, renderer, device);
                }

                device.VRS.Apply();

                // Returns the graphics state the node renders with; it is passed on to OnFrame and
                // PSys.Render.
                var gs = SetCached(device.GfxState, 0);
                root.OnFrame(renderer.ClusterClock.Frame, gs, ref ms2ws, matrixChanged, absNodeId, renderer, device, context, this);
                matrixChanged = false;

                // Stream gizmos are drawn only when the renderer's edit mode shows non-drawables.
                if (renderer.InRendererEditModeFlags.HasFlag(VRendererEditModeFlags.ShowNonDrawables))
                {
                    foreach (var gizmozo in root.Stream.Value.Items)
                    {
                        gizmozo.RenderGizmos(renderer, device, ref ms2ws);
                    }
                }
                return true;
            }


            #endregion

        }

        #endregion

        public bool SetNewUri(Uri newUri, Uri oldUri, bool test)
        {
            // In test mode nothing is replaced; either way the change is reported as accepted.
            if (!test)
                ReplaceURIsInPropertyGroups(oldUri, newUri);
            return true;
        }

        Uri[] IUriLoader.GetURIs(UriManager uriManager, object context)
        {
            // The property groups append their resource URIs into this list, which is returned as
            // an array.
            List<Uri> uris = new List<Uri>();
            GetResourceURIsFromPropertyGroups(uriManager, context, uris);
            return uris.ToArray();
        }

        void IUriUpdate.Reload()
        {
            ReloadPropertyGroupTextures();
        }

        public OptimzationBanReason GetReason()
        {
            // Always reports rendering as the reason this component is excluded from optimisation.
            return OptimzationBanReason.Rendering;
        }
    }
}
