/*
 * Defines the base class for mesh nodes. Its nested render node fetches and caches geometry, draws
 * it (with optional vertex skinning) and hit-tests it against screen positions and touch entries.
 * Geometry flows in one direction. ABS.Validate2 asks the outer node for geometry through
 * GetGeometry and stores it in the outer geometry field. UpdateMeshCache then copies that
 * reference into the render node and classifies it as a mesh or a primitive, and Setup, DrawMesh
 * and both FindIntersection overloads read only that copy. Subclasses steer generation, subset
 * choice, animation frame and pre/post render hooks through virtual methods, and GenerateMesh
 * builds a single-subset mesh from caller-filled Direct3D9 buffers. Streams older than version 4
 * carry a MeshTester object that is stashed during Deserialize and disposed in the final
 * deserialization callback.
 */
using System;
using System.Drawing;
using System.Drawing.Design;
using System.Runtime.Serialization;

using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Tools;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Input;

using SlimDX;

namespace Zalrafen.Basics
{
    /// <summary>
    /// Base mesh node: subclasses override GetGeometryUnchecked with a vertex type to produce
    /// geometry, and may override the subset, frame and render hook methods below.
    /// </summary>
    [MetaData]
    public class VMeshBase : VSingleLinkable, IDynamicIcon, IAbsBoundingBox, IFinalDeserializationCallback, IDoNotOptimize
    {
        /// <summary>
        /// Render-tree node created by CreateAbsNode; it keeps its own reference to the outer
        /// node's geometry and does the drawing and picking for it.
        /// </summary>
        public class ABS : AbsNode, IAbsGeometry, IRayIntersection, IAbsGesture, IAbsBaseExt
        {
            protected VMeshBase vMeshBase;
            /// <summary>
            /// Snapshot of the outer geometry taken in UpdateMeshCache; picking uses this copy, so
            /// it lags the outer field until UpdateMeshCache runs again.
            /// </summary>
            protected VResGeometry geometry;
            /// <summary>
            /// True only when the geometry is a VResMesh, or a VResPrimitive whose IsAlive is set;
            /// Setup and DrawMesh draw nothing while it is false.
            /// </summary>
            protected bool valid;

            // VResMesh and VResPrimitive are basically the same of the topmost level. This is just for the sake of a faster go.
            protected VResMesh useVResMesh;
            protected VResPrimitive useVResPrim;

            /// <summary>
            /// DrawMesh turns skinning on only when this is non-null, and passes its Length as the
            /// parameter count.
            /// </summary>
            protected Zalrafen.Kernel.Engine.Vector4[] skinMatrices = null;

            public ABS(VMeshBase vMeshBase)
                : base(vMeshBase)
            {
                this.vMeshBase = vMeshBase;
            }

            /// <summary>
            /// When manualBlocked is set, the invalid groups are left untouched, so the pending
            /// geometry work is retried on a later validation.
            /// </summary>
            protected override void Validate2(VRenderer renderer, VDevice device, bool manualBlocked)
            {
                if (manualBlocked)
                    return;

                if ((InvalidGroups & AbsGroup.Geometry) != 0)
                {
                    // The old geometry is handed in so a generator can reuse it; GetGeometry
                    // returns null on any exception, which then makes UpdateMeshCache clear valid.
                    vMeshBase.geometry = vMeshBase.GetGeometry(renderer, device, vMeshBase.geometry);
                    UpdateMeshCache();

                    if (vMeshBase.absNodes != null)
                        vMeshBase.absNodes.InvalidateRevNodes();


                    // The Geometry bit stays cleared until ValidateComponent2 sees input group A
                    // change and invalidates it again, so the geometry is not rebuilt on every
                    // pass.
                    InvalidGroups &= ~AbsGroup.Geometry;
                    InvalidateGeometry();
                }

            }

            /// <summary>
            /// Updates the local use*-vars for faster access
            /// </summary>
            public void UpdateMeshCache()
            {
                // valid is reset first so that a geometry that is neither kind (including null)
                // leaves it false. A mesh counts as valid without an alive check; DrawMesh checks
                // Geometry.IsValid on it later.
                valid = false;
                geometry = vMeshBase.geometry;
                VResMesh vresMesh = geometry as VResMesh;

                if (vresMesh != null)
                {
                    useVResMesh = vresMesh;
                    useVResPrim = null;
                    valid = true;
                }
                else
                {
                    useVResMesh = null;
                    // A primitive that exists but is not alive still sets useVResPrim, but valid
                    // stays false, so nothing is drawn from it.
                    useVResPrim = geometry as VResPrimitive;
                    valid = (useVResPrim != null) && useVResPrim.IsAlive;
                }
            }

            /// <summary>
            /// Renders the Mesh
            /// </summary>
            protected override bool Setup(VRenderer renderer, VDevice device, VRenderContext context)
            {
                // The filter check comes before the validity check, so a filtered-out device
                // returns false, while a device that passes with invalid geometry returns true
                // without drawing.
                if (!device.IsFiltered && !device.RenderUnfiltered)
                    return false;

                if (!valid)
                {
                    return true;
                }

                // Order is fixed: the subclass pre-render hook runs, then the device render state
                // is applied, then the mesh is drawn, then the post-render hook runs.
                vMeshBase.PreviousRenderMesh(device, context);

                device.VRS.Apply();

                DrawMesh(device);
                
                vMeshBase.AfterRenderMesh(device, context);

                return true;
            }

            /// <summary>
            /// gfxStateCacheSlot defaults to -1 and is passed straight to SetCached.
            /// UpdateMeshCache sets at most one of useVResMesh and useVResPrim, so only one of the
            /// two draw branches below runs.
            /// </summary>
            public void DrawMesh(VDevice device, int gfxStateCacheSlot = -1)
            {
                if (!valid)
                    return;

                bool rm = useVResMesh != null && useVResMesh.Geometry.IsValid;
                bool rp = useVResPrim != null;

                if (!rm && !rp)
                    return;

                // Skinning needs all three: vertex-and-pixel shader mode, skin matrices present,
                // and a mesh flagged as skinned.
                bool skinning = device.GfxState.ShaderControl == Zalrafen.Kernel.Engine.ShaderControlMode.VertexAndPixelShader && this.skinMatrices != null && useVResMesh.IsSkinned == true;

                if (skinning == true)
                {
                    // Skinning and its matrices are set on the device state before SetCached is
                    // called, so the state used for RequiredVertexFormat is taken with skinning
                    // already enabled.
                    device.GfxState.VertexSkinning = true;
                    device.GfxState.SetExtraPara(this.skinMatrices, this.skinMatrices.Length, 0); 
                }


                var gfxstate = this.SetCached(device.GfxState, gfxStateCacheSlot);


                // The base IsSingleSubset always reports subset 0, so by default only subset 0 is
                // drawn; the per-subset loop with ShouldRenderSubset runs only when a subclass
                // returns false. The frame from GetFrameToRender (0 in the base) is used for every
                // subset.
                if (rm)
                {
                    int subSetToRender = 0;
                    float frameToRender = vMeshBase.GetFrameToRender();
                    if (vMeshBase.IsSingleSubset(ref subSetToRender))
                    {
                        useVResMesh.DrawSubset(subSetToRender, gfxstate.RequiredVertexFormat, frameToRender);
                    }
                    else
                    {
                        for (int i = 0; i < useVResMesh.SubSetCount; i++)
                        {
                            if (vMeshBase.ShouldRenderSubset(i))
                            {
                                useVResMesh.DrawSubset(i, gfxstate.RequiredVertexFormat, frameToRender);
                            }
                        }
                    }
                }
                if (rp)
                {
                    useVResPrim.Geometry.Draw(gfxstate.RequiredVertexFormat, -1, 0);
                }

                // Skinning is switched off and the matrix count reset to 0 after drawing, so later
                // draws on the same device state do not inherit it.
                if (skinning == true)
                {
                    device.GfxState.SetExtraPara(this.skinMatrices, 0, 0);
                    device.GfxState.VertexSkinning = false;
                }
            }

            protected override void Restore(VRenderer renderer, VDevice device, VRenderContext context)
            {
            }

            /// <summary>
            /// x and y are fractions of the cluster viewport. A hit must fall inside this node's
            /// viewport, pass a sphere or bounding-box test and, unless onlyBoundingVolumes is set,
            /// an exact mesh test, with a projected depth no greater than closestFoundZ or 1. On a
            /// miss the outputs are NaN; if an exception occurs they are zero.
            /// </summary>
            public bool FindIntersection(VDevice device, float x, float y, float closestFoundZ, bool onlyBoundingVolumes, out float zDepth, out Vector3 worldPosition)
            {
                Vector3 posVector = new Vector3(Single.NaN, Single.NaN, Single.NaN);
                zDepth = Single.NaN;
                worldPosition = new Vector3(Single.NaN, Single.NaN, Single.NaN);

                if (this.geometry == null || this.geometry.IsValid == false)
                    return (false);

                posVector = new Vector3(Single.NaN, Single.NaN, Single.NaN);
                zDepth = Single.NaN;
                try
                {
                    var worldMatrix = this.RetrieveAbsoluteWorldMatrix(false);

                    //Unproject does not like normalized matrices...
                    var projectionMatrix = this.RetrieveAbsoluteProjectionMatrix(false, device, false, null);
                    var viewMatrix = this.RetrieveAbsoluteViewMatrix(false);


                    Zalrafen.Kernel.Engine.Viewport renderSetupClusterViewport;
                    // In preview render-setup mode the scale comes from the render setup's cluster
                    // preview viewport; otherwise it comes from the device's cluster viewport.
                    if (MachineManager.LocalInternal[vMeshBase.Site.PipeIndexPositive].RenderSetupMode == VRenderSetupMode.Preview)
                    {
                        renderSetupClusterViewport = MachineManager.LocalInternal[vMeshBase.Site.PipeIndexPositive].RenderSetup.ClusterPreviewViewport;
                    }
                    else
                    {
                        renderSetupClusterViewport = device.RenderSetupClusterViewport;
                    }




                    var viewport = this.RetrieveAbsoluteViewport(false, device, true);
                    
                    // Example: x=0.5, y=0.25 on a 1920x1080 cluster viewport gives (960, 270).
                    // With a node viewport at 0,0 sized 960x540 this counts as inside, because the
                    // edge comparisons are strict.
                    var mousePos = new Vector2(x*renderSetupClusterViewport.Width, y*renderSetupClusterViewport.Height);
                    if ((mousePos.X < viewport.X) ||
                        (mousePos.X > viewport.X + viewport.Width) ||
                        (mousePos.Y < viewport.Y) ||
                        (mousePos.Y > viewport.Y + viewport.Height))
                    {
                        return (false);
                    }

                    // The world matrix is included in the unprojection, so the ray comes out in
                    // the mesh's local space. That is why the bounding box below is the
                    // untransformed geometry box, and why the final hit is transformed by
                    // worldMatrix.
                    var rayPointNear = VMath.Unproject(new Vector3(mousePos.X, mousePos.Y, 0f), viewport, projectionMatrix,
                                                       viewMatrix, worldMatrix);
                    var rayPointFar = VMath.Unproject(new Vector3(mousePos.X, mousePos.Y, 1f), viewport, projectionMatrix,
                                                      viewMatrix, worldMatrix);

                    var rayDir = rayPointFar - rayPointNear;
                    rayDir.Normalize();

                    var intersectionDistance = -1f;


                    // Hack für spehere -----

                    var sphere = (vMeshBase as Zalrafen.Basics.GeoRenderer)?.GeometryProperty.Value as PgSphere;
                    Vector3 posVector_intersectionPoint;
                    if (sphere != null)
                    {
                        // Sphere primitives get an analytic test instead of the bounding box. A
                        // size below 1e-05 on any axis is treated as a miss, since the ray is
                        // divided by these sizes next.
                        float w = sphere.SizeX.Value;
                        float h = sphere.SizeY.Value;
                        float d = sphere.SizeZ.Value;

                        if (Math.Abs(w) < 1e-05f || Math.Abs(h) < 1e-05f || Math.Abs(d) < 1e-05f)
                        {
                            posVector = new Vector3(Single.NaN, Single.NaN, Single.NaN);
                            worldPosition = new Vector3(Single.NaN, Single.NaN, Single.NaN);
                            return (false);
                        }

                        // Dividing by the sizes turns the ellipsoid into a sphere of radius 0.5 at
                        // the origin, tested below; the alignment switches shift the ray start by
                        // half a unit on aligned axes.
                        Vector3 rayStartScaled = new Vector3(rayPointNear.X / w, rayPointNear.Y / h, rayPointNear.Z / d);
                        Vector3 rayDirScaled = new Vector3(rayDir.X / w, rayDir.Y / h, rayDir.Z / d);

                        Vector3 fittedRayStart = rayStartScaled;
                        switch ((VAlignmentX)sphere.AlignX.Value)
                        {
                            case VAlignmentX.Left:
                                fittedRayStart.X -= 0.5f;
                                break;
                            case VAlignmentX.Right:
                                fittedRayStart.X += 0.5f;
                                break;
                        }
                        switch ((VAlignmentY)sphere.AlignY.Value)
                        {
                            case VAlignmentY.Bottom:
                                fittedRayStart.Y -= 0.5f;
                                break;
                            case VAlignmentY.Top:
                                fittedRayStart.Y += 0.5f;
                                break;
                        }
                        switch ((VAlignmentZ)sphere.AlignZ.Value)
                        {
                            case VAlignmentZ.Front:
                                fittedRayStart.Z -= 0.5f;
                                break;
                            case VAlignmentZ.Rear:
                                fittedRayStart.Z += 0.5f;
                                break;
                        }

                        if (!BoundingSphere.Intersects(new BoundingSphere(Vector3.Zero, 0.5f), new Ray(fittedRayStart, rayDirScaled), out intersectionDistance))
                        {
                            posVector = new Vector3(Single.NaN, Single.NaN, Single.NaN);
                            worldPosition = new Vector3(Single.NaN, Single.NaN, Single.NaN);
                            return (false);
                        }
                        // The distance is divided by the scaled direction's length before stepping
                        // along rayDirScaled. For example, with all sizes 2, a unit rayDir scales
                        // to length 0.5, so the distance is doubled.
                        intersectionDistance /= rayDirScaled.Length();

                        posVector_intersectionPoint = rayStartScaled + rayDirScaled * intersectionDistance;
                        
                        // Multiplying by the sizes takes the hit point back from unit-sphere space
                        // to object units, and the distance is then re-measured from the near
                        // point in those units.
                        posVector_intersectionPoint.X *= w;
                        posVector_intersectionPoint.Y *= h;
                        posVector_intersectionPoint.Z *= d;
                        
                        intersectionDistance = (Vector3.Distance(rayPointNear, posVector_intersectionPoint));
                    }
                    else
                    {
                        Vector3 bbmin;
                        Vector3 bbmax;

                        int subSetToRender = 0;
                        // A single chosen subset is tested against its own box; otherwise the
                        // whole geometry's box is used.
                        if (this.vMeshBase.IsSingleSubset(ref subSetToRender))
                        {
                            this.geometry.GetBoundingBox(subSetToRender, out bbmin, out bbmax);
                        }
                        else
                        {
                            this.geometry.GetBoundingBox(out bbmin, out bbmax);
                        }



                        if (!BoundingBox.Intersects(new BoundingBox(bbmin, bbmax), new Ray(rayPointNear, rayDir),
                                                    out intersectionDistance))
                        {
                            posVector = new Vector3(Single.NaN, Single.NaN, Single.NaN);
                            worldPosition = new Vector3(Single.NaN, Single.NaN, Single.NaN);
                            return (false);
                        }

                        // z-Distance =  firstDistance / Range can be found  in (0..1)
                        intersectionDistance /= rayDir.Length();
                        posVector_intersectionPoint = rayPointNear + rayDir * intersectionDistance;

                    }

                    // den z-wert, von der position holen.

                    var tmatrix = Matrix.Multiply(worldMatrix, Matrix.Multiply(viewMatrix, projectionMatrix));

                    posVector = Vector3.Project(posVector_intersectionPoint, viewport.X, viewport.Y,
                                                              viewport.Width, viewport.Height, 0f, 1f, tmatrix);


                    // The hit is rejected if it lies behind a previously found hit or past the far
                    // plane. For example, with closestFoundZ 0.4 a hit at depth 0.6 is dropped.
                    if (posVector.Z > closestFoundZ || posVector.Z > 1.0f)
                    {
                        posVector = new Vector3(Single.NaN, Single.NaN, Single.NaN);
                        worldPosition = new Vector3(Single.NaN, Single.NaN, Single.NaN);
                        return (false);
                    }


                    // The exact mesh test uses the chosen subset, or -1 when no single subset
                    // applies, mirroring the box choice above. Depth is then recomputed and
                    // rechecked, since the surface can lie behind the box face.
                    if (onlyBoundingVolumes == false)
                    {
                        int subSetToRender = 0;
                        if (this.vMeshBase.IsSingleSubset(ref subSetToRender))
                        {
                            if (this.geometry.MeshSubsetIntersected(rayPointNear, rayDir, subSetToRender, vMeshBase.GetFrameToRender(), out intersectionDistance) == false)
                            {
                                posVector = new Vector3(Single.NaN, Single.NaN, Single.NaN);
                                worldPosition = new Vector3(Single.NaN, Single.NaN, Single.NaN);
                                return (false);
                            }
                        }
                        else
                        {
                            if (this.geometry.MeshSubsetIntersected(rayPointNear, rayDir, -1, vMeshBase.GetFrameToRender(), out intersectionDistance) == false)
                            {
                                posVector = new Vector3(Single.NaN, Single.NaN, Single.NaN);
                                worldPosition = new Vector3(Single.NaN, Single.NaN, Single.NaN);
                                return (false);
                            }
                        }


                        posVector_intersectionPoint = rayPointNear + rayDir * intersectionDistance;

                        posVector = Vector3.Project(posVector_intersectionPoint, viewport.X, viewport.Y,
                                                                  viewport.Width, viewport.Height, 0f, 1f, tmatrix);

                        if (posVector.Z > closestFoundZ || posVector.Z > 1.0f)
                        {
                            posVector = new Vector3(Single.NaN, Single.NaN, Single.NaN);
                            worldPosition = new Vector3(Single.NaN, Single.NaN, Single.NaN);
                            return (false);
                        }
                    }


                    // zDepth is the projected 0..1 depth, and worldPosition is the local hit point
                    // carried back through the world matrix.
                    zDepth = posVector.Z;
                    worldPosition = Vector3.TransformCoordinate(posVector_intersectionPoint, worldMatrix);
                }
                catch (Exception ex)
                {
                    // On an exception the outputs are zero rather than NaN, and zDepth keeps its
                    // NaN.
                    string message = string.Format("Intersection test for {0} failed: {1}", Linkable.Name, ex.Message);
                    VLog.Error(string.Empty, message, VPopup.Never);
                    posVector = Vector3.Zero;
                    worldPosition = Vector3.Zero;
                    return (false);
                }
                return (true);
            }

            /// <summary>
            /// Touch picking by mode: Off never hits; ObjectExact and ObjectNearVicinity cast a ray
            /// in object space; Boing samples an arc; any other mode tests whether the controller
            /// position lies inside the box. zDepth here is a ray distance or a local depth, not a
            /// projected depth.
            /// </summary>
            public bool FindIntersection(VDevice device, DeviceMultiTouch.TouchEventEntry teEntry, float closestFoundZ, bool onlyBoundingVolumes, out float zDepth, out Vector3 worldPosition)
            {
                worldPosition = Vector3.Zero;
                zDepth = Single.NaN;

                if (teEntry.IntersectMode == TouchMethodEnum.Off)
                    return (false);

                if (this.geometry == null || this.geometry.IsValid == false)
                    return (false);


                var worldMatrix = this.RetrieveAbsoluteWorldMatrix(false);
                
                Vector3 bbmin;
                Vector3 bbmax;
                int subSetToRender = 0;
                if (this.vMeshBase.IsSingleSubset(ref subSetToRender))
                {
                    this.geometry.GetBoundingBox(subSetToRender, out bbmin, out bbmax);
                }
                else
                {
                    this.geometry.GetBoundingBox(out bbmin, out bbmax);
                }



                if ((teEntry.IntersectMode == TouchMethodEnum.ObjectExact) ||
                    (teEntry.IntersectMode == TouchMethodEnum.ObjectNearVicinity))
                {
                    Vector3 rayPointNear = new Vector3();
                    Vector3 rayDir = new Vector3();
                    // The entry supplies the ray already converted into object space, so the
                    // untransformed bounding box can be tested directly.
                    teEntry.GetRayVectorsInObjectSpace(ref worldMatrix, ref rayPointNear, ref rayDir);

                    float intersectionDistance;
                    if (!BoundingBox.Intersects(new BoundingBox(bbmin, bbmax), new Ray(rayPointNear, rayDir), out intersectionDistance))
                    {
                        return (false);
                    }

                    if (onlyBoundingVolumes == false)
                    {
                        if (this.vMeshBase.IsSingleSubset(ref subSetToRender))
                        {
                            if (this.geometry.MeshSubsetIntersected(rayPointNear, rayDir, subSetToRender, vMeshBase.GetFrameToRender(), out intersectionDistance) == false)
                            {
                                return (false);
                            }
                        }
                        else
                        {
                            if (this.geometry.MeshSubsetIntersected(rayPointNear, rayDir, -1, vMeshBase.GetFrameToRender(), out intersectionDistance) == false)
                            {
                                return (false);
                            }
                        }
                    }

                    // z-Distance =  firstDistance / Range can be found  in (0..1)
                    intersectionDistance /= rayDir.Length();

                    // Near-vicinity mode drops hits beyond the entry's Range. The distance is
                    // compared to closestFoundZ directly, unlike the projected depth in the
                    // screen-space overload.
                    if (teEntry.IntersectMode == TouchMethodEnum.ObjectNearVicinity && intersectionDistance > teEntry.Range)
                        return (false);

                    if (intersectionDistance > closestFoundZ)
                        return (false);

                    zDepth = intersectionDistance;
                    Vector3 worldScreenPosition = rayPointNear + rayDir * intersectionDistance;

                    worldPosition = Vector3.TransformCoordinate(worldScreenPosition, worldMatrix);
                    return (true);
                }

                // The arc is sampled as a parabola: the point at s is origin + direction*range*s
                // with Y lowered by Gravity*range²*s². Example: range 2, Gravity 0.5 gives gravity
                // -2, so at s=0.5 the point is 1 unit along and 0.5 lower, and at s=1 it is 2
                // along and 2 lower.
                if (teEntry.IntersectMode == TouchMethodEnum.Boing)
                {
                    var segmentEntry = new DeviceMultiTouch.TouchEventEntry(teEntry.Touch, teEntry.State);
                    var tmpMatrix = segmentEntry.TouchMatrix;
                    // Row 4 of the touch matrix holds the origin and row 3 the direction; each
                    // segment rewrites these rows and limits the ray to the segment length.
                    var origin = new Vector3(tmpMatrix.M41, tmpMatrix.M42, tmpMatrix.M43);
                    var direction = new Vector3(tmpMatrix.M31, tmpMatrix.M32, tmpMatrix.M33);
                    float range = teEntry.Range;
                    float gravity = -teEntry.Gravity * range * range;

                    const int segments = 64;

                    for (int i = 0; i < segments; i++)
                    {
                        float s0 = i/(float)segments;
                        float s1 = (i+1)/(float) segments;

                        var ss = origin + direction*range*s0;
                        ss.Y += gravity*s0*s0;

                        var ee = origin + direction*range*s1;
                        ee.Y += gravity*s1*s1;

                        var ddir = ee - ss;
                        float len = ddir.Length();
                        ddir = Vector3.Normalize(ee - ss);
                        tmpMatrix.M41 = ss.X;
                        tmpMatrix.M42 = ss.Y;
                        tmpMatrix.M43 = ss.Z;

                        tmpMatrix.M31 = ddir.X;
                        tmpMatrix.M32 = ddir.Y;
                        tmpMatrix.M33 = ddir.Z;

                        segmentEntry.MakeLimitedRay(ref tmpMatrix, len);
                        // Segments are tried in order from the origin, so the first hit along the
                        // arc wins. Its zDepth is replaced by the straight-line distance from the
                        // origin to the world hit. If none of the 64 segments hits, the method
                        // returns false.
                        if (FindIntersection(device, segmentEntry, closestFoundZ, onlyBoundingVolumes, out zDepth,
                                                           out worldPosition))
                        {
                            ddir = worldPosition - origin;
                            zDepth = ddir.Length();
                            return (true);
                        }
                    }
                    return (false);
                }

                // worldPosition is the controller's own world position; the inverse world matrix
                // brings it into local space for the inside-box test, and it is reset to zero on a
                // miss.
                var worldPos = teEntry.ControllerPosition;
                worldPosition = worldPos;
                var tmpM = worldMatrix;
                tmpM.Invert();
                worldPos = Vector3.TransformCoordinate(ref worldPos, ref tmpM);

                float localz;
                bool isInside = BoxIntersect.IsInside(bbmin, bbmax, worldPos, out localz);
                if (!isInside)
                {
                    worldPosition = Vector3.Zero;

                    return (false);
                }

                if (localz > closestFoundZ)
                    return (false);

                zDepth = localz;
                return (true);
            }

            /// <summary>
            /// This node takes part in touch picking but handles no gestures: it reports no mapping
            /// and no bound touches, accepts every touch type, and ignores begin, update and remove
            /// events.
            /// </summary>
            public Zalrafen.Basics.GestureMappingType GetGestureMappingType()
            {
                return Zalrafen.Basics.GestureMappingType.None;
            }

            public bool HasBoundTouch(Zalrafen.Kernel.Input.Touch touch)
            {
                return false;

            }

            public void ReleaseAllTouches()
            {
                return;
            }

            public bool CanHandleTouchType(Zalrafen.Kernel.Input.Touch.TouchType type, Zalrafen.Basics.TouchGroup touchGroup, Zalrafen.Kernel.Input.TouchMethodEnum touchMethod)
            {
                return (true);
            }

            public void HandleTouchBegin(Zalrafen.Kernel.Gfx.VRenderer renderer, Zalrafen.Kernel.Input.DeviceMultiTouch.TouchEventEntry tEventEntry)
            {
                return;
            }

            public void HandleTouchUpdate(Zalrafen.Kernel.Gfx.VRenderer renderer, Zalrafen.Kernel.Input.DeviceMultiTouch.TouchEventEntry tEventEntry)
            {
                return;
            }

            public void HandleTouchRemove(Zalrafen.Kernel.Gfx.VRenderer renderer, Zalrafen.Kernel.Input.DeviceMultiTouch.TouchEventEntry tEventEntry, bool isCanceled)
            {
            }
        }

        /// <summary>
        /// Set by ABS.Validate2 and read by GetBoundingBoxData and InvalidateResource; render nodes
        /// work from their own copy.
        /// </summary>
        protected VResGeometry geometry;

        protected override BGroup InputGroups
        {
            get
            {
                // A change in group A is turned into a geometry rebuild by ValidateComponent2.
                return (BGroup.A | BGroup.B);
            }
        }


        public VMeshBase(VSite site, string name)
            : base(site, name)
        {
            // Bounding boxes are reported as axis-aligned boxes; Deserialize sets this again after
            // reading.
            this.bbType = AbsBoundingBoxType.Box;
        }

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            // Version 4 writes nothing beyond the base data.
            serializer.WriteVersion(4);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            var ver = deserializer.ReadVersion(4);

            if (ver < 4)
            {
                // Pre-4 streams contain a MeshTester controller; it is read to keep the stream in
                // step and kept as late data for the final callback.
                deserializer.AddLateData(this, "MeshTester", (VController<IMeshTester>)deserializer.ReadObject());
            }


            this.bbType = AbsBoundingBoxType.Box;
        }


        void IFinalDeserializationCallback.OnDeserialization(object sender, StreamingContext context)
        {
            IDeserializer ds = sender as IDeserializer;

            VController<IMeshTester> mtester = null;
            bool deprecated = false;
            // The deprecated flag is stored per type on the deserializer, so only the first
            // affected node in a load shows a popup and later ones log silently. The controller is
            // disposed whether or not it was bound.
            if (ds != null && ds.TryGetLateData(this, "MeshTester", ref mtester) && mtester != null)
            {
                if (mtester.IsBound || mtester.IsExposed)
                {
                    bool warn = !ds.TryGetLateData(typeof(VMeshBase), "deprecated", ref deprecated);
                    ds.AddLateData(typeof(VMeshBase), "deprecated", true);
                    VLog.Warning(this, "Deprecated MeshTester property, its bindings and its exposings removed.", warn ? VPopup.Once : VPopup.Never);
                }

                mtester.Dispose();
            }
        }






        /// <summary>
        /// Exceptions from generation are logged and yield null, not the old geometry, so a failed
        /// build leaves the node with nothing to draw.
        /// </summary>
        protected VResGeometry GetGeometry(VRenderer renderer, VDevice device, VResGeometry oldGeometry)
        {
            VResGeometry rGeom = null;
            try
            {
                rGeom = GetGeometryUnchecked(renderer, device, oldGeometry);
            }
            catch (Exception ex)
            {
                VLog.Error(this, SR.E20267, ex, VPopup.Never);
            }
            return rGeom;
        }
        protected virtual VResGeometry GetGeometryUnchecked(VRenderer renderer, VDevice device, VResGeometry oldGeometry)
        {
            // Clearing haveBB makes the next GetBoundingBoxData read the box from the new
            // geometry; the default vertex layout is position-normal-texture.
            haveBB = false;
            
			if (absNodes != null)
                absNodes.InvalidateRevNodes();

            return GetGeometryUnchecked(renderer, device, oldGeometry, VVertexType.PosNormTex);
        }

        /// <summary>
        /// Nodes whose generator keys its parameter set on the vertex layout build their geometry
        /// here; the base returns the old geometry unchanged.
        /// </summary>
        protected virtual VResGeometry GetGeometryUnchecked(VRenderer renderer, VDevice device, VResGeometry oldGeometry, VVertexType vertexType)
        {
            return oldGeometry;
        }

        /// <summary>
        /// Fills Direct3D9 vertex and index buffers (16-bit indices).
        /// </summary>
        protected delegate void FillBuffers(SlimDX.Direct3D9.VertexBuffer vb, SlimDX.Direct3D9.IndexBuffer ib, out Vector3 bbc1, out Vector3 bbc2);

        /// <summary>
        /// Builds a one-subset triangle-list mesh, position-normal(-textured), through buffers that
        /// <paramref name="fill"/> writes, for the resource generators that fill Direct3D9 buffers.
        /// A VResMesh passed in as reuse is refilled. With zero counts the mesh is left empty; a
        /// generation failure is logged and the mesh still returned.
        /// </summary>
        protected static unsafe VResMesh GenerateMesh(VResourceManager manager, VDevice device, VResource reuse, bool textured, int vertexCount, int indexCount, FillBuffers fill)
        {
            // A reuse resource that is not a VResMesh is ignored and a new mesh is created. The
            // corners start as Empty, so a zero count or a failure hands an empty box to SetGeo.
            VResMesh mesh = reuse as VResMesh ?? new VResMesh(manager, device);
            Vector3 bbc1 = Vector3Ex.Empty, bbc2 = Vector3Ex.Empty;
            Zalrafen.Kernel.Engine.GeometryHandle h = mesh.GetGeo();
            try
            {
                if (vertexCount > 0 && indexCount > 0)
                {
                    int stride = textured ? CustomVertex.PositionNormalTextured.StrideSize : CustomVertex.PositionNormal.StrideSize;
                    var fvf = textured ? CustomVertex.PositionNormalTextured.Format : CustomVertex.PositionNormal.Format;
                    // Buffer sizes are in bytes: vertexCount times stride, and two bytes per index
                    // (for example, 36 indices take 72 bytes). Both live in system memory and are
                    // only used as a source for the copy below.
                    using (var vb = new SlimDX.Direct3D9.VertexBuffer(device.Device, vertexCount * stride, SlimDX.Direct3D9.Usage.None, fvf, SlimDX.Direct3D9.Pool.SystemMemory))
                    using (var ib = new SlimDX.Direct3D9.IndexBuffer(device.Device, indexCount * 2, SlimDX.Direct3D9.Usage.None, SlimDX.Direct3D9.Pool.SystemMemory, true))
                    {
                        fill(vb, ib, out bbc1, out bbc2);

                        Zalrafen.Kernel.Engine.GeometryPara para = new Zalrafen.Kernel.Engine.GeometryPara();
                        para.UpdatePattern = Zalrafen.Kernel.Engine.BufferUpdatePattern.WriteOnly;
                        para.Topology = Zalrafen.Kernel.Engine.Topology.TriangleList;
                        para.VertexFormat = textured ? Zalrafen.Kernel.Engine.VertexFormat.PositionNormalTextured : Zalrafen.Kernel.Engine.VertexFormat.PositionNormal;
                        para.IndexFormat = Zalrafen.Kernel.Engine.IndexFormat.U16;
                        para.VertexCount = vertexCount;
                        para.IndexCount = indexCount;
                        para.SubsetCount = 1;

                        void* vptr;
                        void* iptr;
                        Zalrafen.Kernel.Engine.GeometrySubset* subset;
                        // BeginLoad supplies destination pointers for vertices, indices and the
                        // single subset; EndLoad sits in a finally block so the handle is closed
                        // even if a copy throws.
                        h.BeginLoad(ref para, &vptr, &iptr, &subset);
                        try
                        {
                            CopyBuffer(vb.Lock(0, 0, SlimDX.Direct3D9.LockFlags.ReadOnly), (IntPtr)vptr, vertexCount * stride);
                            vb.Unlock();
                            CopyBuffer(ib.Lock(0, 0, SlimDX.Direct3D9.LockFlags.ReadOnly), (IntPtr)iptr, indexCount * 2);
                            ib.Unlock();
                            // The one subset covers every index and vertex from zero.
                            subset->IndexFirst = 0;
                            subset->IndexCount = indexCount;
                            subset->VertexFirst = 0;
                            subset->VertexCount = vertexCount;
                        }
                        finally
                        {
                            h.EndLoad(-1, -1, -1);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                VLog.Error(SR.Mesh_Module, SR.E20076, ex, VPopup.Never);
            }
            // SetGeo runs even after a logged failure, so the caller always gets a mesh object
            // back.
            mesh.SetGeo(h, bbc1, bbc2, false);
            return mesh;
        }

        static void CopyBuffer(System.IO.Stream source, IntPtr target, int count)
        {
            // The stream is read into a managed array first, then marshalled to the unmanaged
            // target.
            byte[] bytes = new byte[count];
            source.Read(bytes, 0, count);
            System.Runtime.InteropServices.Marshal.Copy(bytes, 0, target, count);
        }

        public void InvalidateResource()
        {
            // The old geometry is marked for recreation and disposed, while the field keeps the
            // reference.
            var oldGeometry = geometry;
            if (oldGeometry != null)
            {
                oldGeometry.ForceRecreation();
                oldGeometry.Dispose();
            }
        }

        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            // Group A marks the render nodes' geometry invalid, which the next ABS.Validate2 turns
            // into a GetGeometry call.
            if ((groups & BGroup.A) != 0)
            {
                if (absNodes != null)
                {
                    absNodes.Invalidate(AbsGroup.Geometry);
                    absNodes.InvalidateRevNodes();
                }
            }
            return groups;
        }

       

        protected override AbsNodeBase CreateAbsNode()
        {
            return new ABS(this);
        }

        protected virtual void PreviousRenderMesh(VDevice device, VRenderContext context)
        {
        }

        protected virtual void AfterRenderMesh(VDevice device, VRenderContext context)
        {
        }

        protected virtual bool ShouldRenderSubset(int id)
        {
            return (true);
        }

        /// <summary>
        /// The base always picks subset 0; overrides return false to let DrawMesh filter subsets
        /// with ShouldRenderSubset and let picking use the whole geometry.
        /// </summary>
        protected virtual bool IsSingleSubset(ref int subsetToRender)
        {
            subsetToRender = 0;
            return true;
        }
      
        /// <summary>
        /// Used by GetBoundingBoxData, where a negative value selects the whole geometry's box
        /// instead of one subset.
        /// </summary>
        protected virtual int GetSubsetToRender()
        {
            return 0;
        }

        public int GetActiveSubset()
        {
            return GetSubsetToRender();
        }

        /// <summary>
        /// Frame passed to subset drawing and mesh intersection; 0 in the base.
        /// </summary>
        protected virtual float GetFrameToRender()
        {
            return 0;
        }

        public override bool CanCollapseContent { get { return true; } }


        public virtual Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
        {
            return classIconProvider.GetClassIcon(GetType());
        }

        /// <summary>
        /// Cached box corners; they are only refreshed while haveBB is false.
        /// </summary>
        private Vector3 bbMin = new Vector3();
        private Vector3 bbMax = new Vector3();

        protected bool haveBB;
     
        protected AbsBoundingBoxType bbType = AbsBoundingBoxType.Box;


        /// <summary>
        /// While blocked, the cache is cleared and an empty result is returned. Otherwise the box
        /// is computed once per geometry build. When there is no geometry the type is None, but V1
        /// and V2 still carry the last cached corners.
        /// </summary>
        public bool GetBoundingBoxData(ref BBData bbData)
        {  
            if (__blocked)
            {
                haveBB = false;
                bbData = new BBData();

                return false;
            }

            bool ret = false;

            bbData.V3 = Vector3Ex.Empty;

            if (!haveBB)
            {
                if (geometry != null)
                {
                    int subSetToRender = GetSubsetToRender();

                    if (subSetToRender < 0)
                        ret = geometry.GetBoundingBox(out bbMin, out bbMax);
                    else
                        ret = geometry.GetBoundingBox(subSetToRender, out bbMin, out bbMax);
                }

                haveBB = ret;
            }
            else
            {
                ret = true;
            }

            bbData.V1 = bbMin;
            bbData.V2 = bbMax;

            if (ret)
                bbData.Type = bbType;
            else
                bbData.Type = AbsBoundingBoxType.None;

            return ret;
        }



        /// <summary>
        /// Rendering is given as the reason this node must not be optimized away.
        /// </summary>
        public OptimzationBanReason GetReason()
        {
            return OptimzationBanReason.Rendering;
        }
    }
}
