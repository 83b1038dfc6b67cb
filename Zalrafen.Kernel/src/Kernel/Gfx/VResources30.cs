/*
 * Wraps engine GPU objects as managed resources: a mesh with whole-mesh and per-subset bounds, a
 * primitive loaded through raw buffer pointers, a render-target texture with optional
 * depth-stencil and multisampled target, and a shader effect. Each class reports its validity,
 * category and memory use to the resource manager, increments generation when its content is
 * replaced, and releases what it holds in DisposeResourceInternal. In both geometry classes the
 * bounding sphere is always derived from the stored box corners, so the box must be settled before
 * the sphere is computed. A mesh's bounds follow its loaded geometry only when SetGeo or
 * UpdateGeometry runs after loading.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Design;

using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Tools;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Effect11Wrapper;

using SlimDX;
using Vector3 = SlimDX.Vector3;

namespace Zalrafen.Kernel.Gfx
{
    /// <summary>
    /// Holds one engine geometry handle plus a copy of its GeometryPara, a whole-mesh box and
    /// sphere, and optional per-subset boxes and spheres; hasSubsetBBs decides whether per-subset
    /// lookups use the dictionaries or fall back to the whole mesh.
    /// </summary>
    public class VResMesh : VResGeometry
    {
        // Variable into which geometry gets loaded
        GeometryHandle GeometryOnGpu = GeometryHandle.Null;

        // Actual info on the geometry
        GeometryPara GeoPara = new GeometryPara();

        // Bounding box
        Vector3 bbc1;
        /// <summary>
        /// bbc1 is the minimum corner and bbc2 the maximum; they come from the caller in SetGeo,
        /// from the engine in CalculateBoundingBox, or from the ±10000 default in SetMesh.
        /// </summary>
        Vector3 bbc2;

        // Bounding sphere
        float boundSphereRadius = 0;
        /// <summary>
        /// Derived from bbc1/bbc2 by CalculateBoundingSphere, so it encloses the whole box rather
        /// than fitting the vertices.
        /// </summary>
        Vector3 boundSphereCenter = Vector3Ex.Empty;

        // Bounding box & sphere per subset
        Dictionary<Int32, BoundingBox> bbcSubset = null;
        /// <summary>
        /// Keyed by subset index, holding only subsets whose engine box calculation succeeded, so
        /// keys can have gaps.
        /// </summary>
        Dictionary<Int32, BoundingSphere> boundSphereSubset = null;
        /// <summary>
        /// True only when at least one subset box was computed; while false, every per-subset
        /// getter answers with the whole-mesh bounds.
        /// </summary>
        bool hasSubsetBBs = false;

        #region Construction

        /// <summary>
        /// Calls SetMesh so a new mesh already has a handle and the large default bounds before any
        /// geometry is loaded.
        /// </summary>
        public VResMesh(VResourceManager resManager, VDevice device)
            : base(resManager, device)
        {
            // Init empty mesh
            SetMesh();
        }

        /// <summary>
        /// Raises OnDisposeResource while the handle is still intact, then destroys it and clears
        /// hasSubsetBBs so later per-subset queries fall back to whole-mesh bounds.
        /// </summary>
        protected override void DisposeResourceInternal()
        {
            if (OnDisposeResource != null)
                OnDisposeResource(this);

            GeometryOnGpu.Destroy();
            hasSubsetBBs = false;

            base.DisposeResourceInternal();
        }

        /// <summary>
        /// Optional listener, called with this mesh just before its geometry is destroyed.
        /// </summary>
        public Action<VResMesh> OnDisposeResource = null;

        #endregion

        /// <summary>
        /// Passes -1, which selects the whole mesh as in the draw and intersection calls.
        /// </summary>
        protected override System.Drawing.Bitmap CreateIcon(VRenderer renderer)
        {
            return Icons.FromMesh(this, renderer, -1);
        }

        public System.Drawing.Bitmap GetIcon(VRenderer renderer, int subSet)
        {
            return Icons.FromMesh(this, renderer, subSet);
        }

        #region Properties

        /// <summary>
        /// Both properties depend only on the engine handle, so a mesh is alive exactly as long as
        /// its geometry handle is valid.
        /// </summary>
        public override bool IsAlive { get { return GeometryOnGpu.IsValid; } }
        public override bool IsValid { get { return GeometryOnGpu.IsValid; } }

        /// <summary>
        /// Reads the vertex count cached in GeoPara, which is refreshed only by SetGeo, SetGeometry
        /// and UpdateGeometry, not queried live.
        /// </summary>
        public bool IsEmpty { get { return GeoPara.VertexCount == 0; } }

        /// <summary>
        /// Topology of the Vertices (usually triangle list)
        /// </summary>
        public Topology Topology { get { return GeoPara.Topology; } }

        /// <summary>
        /// The resource name is filled only when ParameterSet implements IResourcePSName; otherwise
        /// it stays null.
        /// </summary>
        public override ResourceInfo ResourceInformation
        {
            get
            {
                string psn = null;

                if (ParameterSet is IResourcePSName)
                    psn = ((IResourcePSName)ParameterSet).GetResourcePSName();

                return new ResourceInfo(ResourceCategories.Geometry | ResourceCategories.Polygon |
                                        ResourceCategories.GPUMemDefault | ResourceCategories.GPUMemSystem |
                                        ResourceCategories.MemoryCritical, psn);
            }
        }

        /// <summary>
        /// Reports only the pools enabled in Generator.ResourceMemoryPool; e.g. with only Video
        /// set, system use stays MemoryUsage.None and video use is GpuMemoryUsed().
        /// </summary>
        public override ResourceMemoryLoad ResourceMemoryUse
        {
            get
            {
                MemoryUsage mSystem = MemoryUsage.None;
                MemoryUsage mVideo = MemoryUsage.None;

                MemoryPools pool = Generator.ResourceMemoryPool;

                if ((pool & MemoryPools.System) != 0)
                    mSystem = new MemoryUsage(GeometryOnGpu.CpuMemoryUsed());

                if ((pool & MemoryPools.Video) != 0)
                    mVideo = new MemoryUsage(GeometryOnGpu.GpuMemoryUsed());

                return new ResourceMemoryLoad(mSystem, mVideo);
            }
        }

        public override object Value { get { return GeometryOnGpu; } }

        public GeometryHandle Geometry { get { return GeometryOnGpu; } }

        /// <summary>
        /// Never below 1, so a mesh whose GeoPara has SubsetCount 0 still counts as one subset; 3
        /// stays 3.
        /// </summary>
        public int SubSetCount
        {
            get
            {
                return Math.Max(1, GeoPara.SubsetCount);
            }
        }

        #region Bounding Box

        /// <summary>
        /// Returns the stored corners only while the handle is valid; otherwise Empty corners and
        /// false.
        /// </summary>
        public override bool GetBoundingBox(out Vector3 bbMin, out Vector3 bbMax)
        {
            if (IsAlive)
            {
                bbMin = bbc1;
                bbMax = bbc2;
                return true;
            }
            else
            {
                bbMin = Vector3Ex.Empty;
                bbMax = Vector3Ex.Empty;
                return false;
            }
        }

        /// <summary>
        /// Subset -1, or no subset boxes at all, gives the whole-mesh box; a subset id missing from
        /// the dictionary gives Empty corners and false, not the whole box.
        /// </summary>
        public override bool GetBoundingBox(Int32 subsetID, out Vector3 bbMin, out Vector3 bbMax)
        {
            // Default bounding box
            if ((subsetID == -1) || !hasSubsetBBs)
                return GetBoundingBox(out bbMin, out bbMax);

            if (IsAlive && bbcSubset != null)
            {
                BoundingBox bb;
                if (bbcSubset.TryGetValue(subsetID, out bb))
                {
                    bbMin = bb.Minimum;
                    bbMax = bb.Maximum;
                    return true;
                }
            }

            bbMin = Vector3Ex.Empty;
            bbMax = Vector3Ex.Empty;
            return false;
        }

        /// <summary>
        /// Same liveness rule as GetBoundingBox; a dead mesh yields a zero centre and zero radius.
        /// </summary>
        public override bool GetBoundingSphere(out Vector3 center, out float radius)
        {
            if (IsAlive)
            {
                center = boundSphereCenter;
                radius = boundSphereRadius;
                return true;
            }
            else
            {
                center = new Vector3();
                radius = 0;
                return false;
            }
        }

        /// <summary>
        /// Uses the same fallback rules as the per-subset GetBoundingBox, reading from
        /// boundSphereSubset instead.
        /// </summary>
        public override bool GetBoundingSphere(Int32 subsetID, out Vector3 center, out float radius)
        {
            // Default bounding sphere
            if ((subsetID == -1) || !hasSubsetBBs)
                return GetBoundingSphere(out center, out radius);

            if (IsAlive && boundSphereSubset != null)
            {
                BoundingSphere bs;
                if (boundSphereSubset.TryGetValue(subsetID, out bs))
                {
                    center = bs.Center;
                    radius = bs.Radius;
                    return true;
                }
            }

            center = new Vector3();
            radius = 0;
            return false;
        }

        /// <summary>
        /// Resets both corners to Empty first, so a dead handle or a failed engine calculation
        /// leaves Empty corners; -1 asks the engine for the whole geometry, and the engine vector
        /// is copied into a SlimDX one.
        /// </summary>
        void CalculateBoundingBox()
        {
            bbc1 = Vector3Ex.Empty;
            bbc2 = Vector3Ex.Empty;

            if (IsAlive)
            {
                Engine.Vector3 mini, maxi;
                if (GeometryOnGpu.CalcBoundingBox(-1, out mini, out maxi))
                {
                    bbc1 = new Vector3(mini.x, mini.y, mini.z);
                    bbc2 = new Vector3(maxi.x, maxi.y, maxi.z);
                }
            }
        }

        /// <summary>
        /// Loops over GeoPara.SubsetCount, so GeoPara must already hold the current geometry's
        /// data; with zero subsets the dictionary is empty and false is returned.
        /// </summary>
        bool CalculateBoundingBoxPerSubset()
        {
            bbcSubset = null;
            hasSubsetBBs = false;
            Int32 i;

            if (IsAlive)
            {
                bbcSubset = new Dictionary<Int32, BoundingBox>(GeoPara.SubsetCount);
                for (i = 0; i < GeoPara.SubsetCount; i++)
                {
                    Engine.Vector3 mini, maxi;
                    if (GeometryOnGpu.CalcBoundingBox(i, out mini, out maxi))
                    {
                        BoundingBox bb = new BoundingBox(new Vector3(mini.x, mini.y, mini.z),
                                                         new Vector3(maxi.x, maxi.y, maxi.z));
                        bbcSubset.Add(i, bb);
                        hasSubsetBBs = true; // at least from one subset there is a valid BB
                    }
                }
            }

            return hasSubsetBBs;
        }

        /// <summary>
        /// Centre is the box midpoint and radius half the diagonal; e.g. corners (0,0,0) and
        /// (2,2,2) give centre (1,1,1) and radius √3 ≈ 1.732.
        /// </summary>
        void CalculateBoundingSphere()
        {
            boundSphereCenter = bbc1 + bbc2;
            boundSphereCenter *= 0.5f;
            Vector3 vec = boundSphereCenter - bbc1;
            boundSphereRadius = vec.Length();
        }

        /// <summary>
        /// Applies the same midpoint and half-diagonal rule to each subset box, keeping the subset
        /// keys; nothing is built when no subset box exists.
        /// </summary>
        void CalculateBoundingSpherePerSubset()
        {
            if (bbcSubset != null && bbcSubset.Count > 0)
            {
                Int32 numSubsets = bbcSubset.Count;
                boundSphereSubset = new Dictionary<Int32, BoundingSphere>(numSubsets);

                Vector3 center, tmp_vec;
                foreach (KeyValuePair<Int32, BoundingBox> kvp in bbcSubset)
                {
                    center = Vector3.Multiply(kvp.Value.Minimum + kvp.Value.Maximum, 0.5f);
                    tmp_vec = center - kvp.Value.Minimum;
                    boundSphereSubset.Add(kvp.Key, new BoundingSphere(center, tmp_vec.Length()));
                }
            }
        }

        #endregion

        #region Mesh Intersections

        /// <summary>
        /// The engine tests the ray against the real geometry for the whole mesh (-1) at frame 0
        /// and the hit distance is discarded; VResPrimitive by contrast tests only its box.
        /// </summary>
        public override bool MeshIntersected(Vector3 rayPos, Vector3 rayDir)
        {
            float distance;
            return (GeometryOnGpu.RayIntersect(-1, 0f, rayPos, rayDir, out distance));
        }

        public override bool MeshIntersected(Vector3 rayPos, Vector3 rayDir, out float distance)
        {
            return (GeometryOnGpu.RayIntersect(-1, 0f, rayPos, rayDir, out distance));
        }

        /// <summary>
        /// subsetID and frame go to the engine unchanged.
        /// </summary>
        public override bool MeshSubsetIntersected(Vector3 rayPos, Vector3 rayDir, Int32 subsetID, float frame, out float distance)
        {
            return GeometryOnGpu.RayIntersect(subsetID, frame, rayPos, rayDir, out distance);
        }

        #endregion

        #region Settings Geometry, Sizes, Bounding Boxes

        /// <summary>
        /// Reuses the existing handle by resetting it, or creates one if none exists, so the handle
        /// returned has the same Handle value as GeometryOnGpu and SetGeo will not destroy it.
        /// </summary>
        public GeometryHandle GetGeo()
        {
            if (GeometryOnGpu.IsNull)
                GeometryOnGpu = EngineApi.CreateGeometry();
            else
                GeometryOnGpu.Reset();

            return GeometryOnGpu;
        }

        /// <summary>
        /// Destroys the current handle only when geo has a different Handle, then copies geo's
        /// parameters, clears the cached icon and marks the resource memory-critical.
        /// </summary>
        public void SetGeo(GeometryHandle geo, Vector3 bbc1, Vector3 bbc2, bool calcBBPerSubset = false)
        {
            if (GeometryOnGpu.Handle != geo.Handle)
            {
                GeometryOnGpu.Destroy();
                GeometryOnGpu = geo;
            }

            geo.GetPara(ref GeoPara);
            ClearIcon();
            isMemoryCritical = true;

            // Equal corners mean no box was supplied; UpdateGeometry passes two zero vectors, so
            // the engine computes the box instead.
            if (!bbc1.Equals(bbc2))
            {
                this.bbc1 = bbc1;
                this.bbc2 = bbc2;
            }
            else
            {
                CalculateBoundingBox();
            }

            // Check bounding box and calc bounding sphere for each of the subsets
            if (calcBBPerSubset && CalculateBoundingBoxPerSubset())
            {
                CalculateBoundingSpherePerSubset();
            }

            // Runs after the box is settled because the whole-mesh sphere is derived from
            // bbc1/bbc2.
            CalculateBoundingSphere();

            generation++;
        }

        /// <summary>
        /// Returns the mesh to an empty state: disposes a valid handle (firing OnDisposeResource)
        /// and clears the icon, makes sure a handle exists, sets the default box, then rebuilds
        /// subset bounds from the current GeoPara.
        /// </summary>
        public void SetMesh()
        {
            if (GeometryOnGpu.IsValid)
            {
                DisposeResource();
                ClearIcon();
            }

            // Avoid assert from CalculateBoundingBox
            if (GeometryOnGpu.IsNull)
                GeometryOnGpu = EngineApi.CreateGeometry();

            // Initialize bounding boxes w/o geometry to a large default box
            bbc1 = new Vector3(-10000f, -10000f, -10000f);
            // With these corners the sphere becomes centre (0,0,0) and radius √3·10000 ≈ 17320.5.
            bbc2 = new Vector3(10000f, 10000f, 10000f);
            // Check bounding box and calc bounding sphere for each of the subsets
            if (CalculateBoundingBoxPerSubset())
            {
                CalculateBoundingSpherePerSubset();
            }
            CalculateBoundingSphere();
            generation++;
        }

        /// <summary>
        /// Resets or creates the handle via GetGeo, lets srcGeo fill it and GeoPara, then SetGeo
        /// with zero corners so the whole-mesh and per-subset bounds are computed by the engine.
        /// </summary>
        public void UpdateGeometry(SourceGeometry srcGeo, bool animcpu)
        {
            GeometryHandle geo = GetGeo();

            srcGeo.UpdateEngineGeometry(geo, ref GeoPara, animcpu: animcpu);

            SetGeo(geo, new Vector3(), new Vector3(), true);

            // Flash the geometry sources
            foreach (Object inst in this.Creators)
            {
                // Creators that are not VComponent are skipped; each VComponent is flashed and its
                // site marked as needing a save.
                VComponent vcomp = inst as VComponent;
                if (vcomp != null)
                {
                    vcomp.Flash();
                    vcomp.Site.NeedSave = true;
                }
            }
        }

        /// <summary>
        /// Ignores invalid handles. Reads parameters first, then SetMesh disposes the current
        /// geometry and sets the ±10000 default box, and only then is the new handle adopted; the
        /// bounds are not recomputed for it here.
        /// </summary>
        public void SetGeometry(GeometryHandle newGeo)
        {
            // Check input data - valid handle?
            if (newGeo.IsValid)
            {
                // Get parameter set from engine
                newGeo.GetPara(ref GeoPara);

                SetMesh();

                if (!newGeo.Equals(GeometryOnGpu))
                {
                    GeometryOnGpu.Destroy();
                    GeometryOnGpu = newGeo;
                }
            }
        }

        #endregion

        #region Exposed Functions

        /// <summary>
        /// Draws every subset (-1) with the vertex format chosen automatically.
        /// </summary>
        public void Draw()
        {
            GeometryOnGpu.Draw(VertexFormat.Auto, -1);
        }

        public void DrawSubset(int subset, float frame = 0)
        {
            GeometryOnGpu.Draw(VertexFormat.Auto, subset, frame);
        }

        public void DrawSubset(int subset, VertexFormat fmt, float frame = 0)
        {
            GeometryOnGpu.Draw(fmt, subset, frame);
        }

        /// <summary>
        /// True when the cached vertex format has any joint-index or joint-weight bit set.
        /// </summary>
        public bool IsSkinned { get { return (GeoPara.VertexFormat & (VertexFormat.JointIndexMask | VertexFormat.JointWeightMask)) != 0; } }

        #endregion

        #endregion
    }

    /// <summary>
    /// Geometry written by the caller through BeginLoad/EndLoad, with bounds supplied through
    /// SetPrimitive rather than computed; it has no per-subset bounds, and ray tests use only the
    /// box.
    /// </summary>
    public class VResPrimitive : VResGeometry
    {
        // Variable into which geometry gets loaded
        GeometryHandle geometry;

        // Actual data in geometry
        GeometryPara para = new GeometryPara();

        // Bounding box
        Vector3 bbc1;
        Vector3 bbc2;

        // Bounding sphere
        float boundSphereRadius = 0;
        Vector3 boundSphereCenter = Vector3Ex.Empty;

        #region Properties

        /// <summary>
        /// IsValid simply forwards to IsAlive, which depends only on the handle.
        /// </summary>
        public override bool IsAlive { get { return geometry.IsValid; } }
        public override bool IsValid { get { return IsAlive; } }

        public override object Value { get { return geometry; } }

        public override ResourceInfo ResourceInformation
        {
            get
            {
                string psn = null;

                if (ParameterSet is IResourcePSName)
                    psn = ((IResourcePSName)ParameterSet).GetResourcePSName();

                return new ResourceInfo(ResourceCategories.Geometry | ResourceCategories.Polygon |
                                        ResourceCategories.GPUMemDefault | ResourceCategories.GPUMemSystem |
                                        ResourceCategories.MemoryCritical, psn);
            }
        }

        /// <summary>
        /// Returns ResourceMemoryLoad.None for an invalid handle; otherwise reports only the pools
        /// enabled in Generator.ResourceMemoryPool, as VResMesh does.
        /// </summary>
        public override ResourceMemoryLoad ResourceMemoryUse
        {
            get
            {
                if (!IsValid)
                    return ResourceMemoryLoad.None;

                MemoryUsage mSystem = MemoryUsage.None;
                MemoryUsage mVideo = MemoryUsage.None;

                MemoryPools pool = Generator.ResourceMemoryPool;

                if ((pool & MemoryPools.System) != 0)
                    mSystem = new MemoryUsage(geometry.CpuMemoryUsed());

                if ((pool & MemoryPools.Video) != 0)
                    mVideo = new MemoryUsage(geometry.GpuMemoryUsed());

                return new ResourceMemoryLoad(mSystem, mVideo);
            }
        }

        public GeometryHandle Geometry { get { return geometry; } }

        /// <summary>
        /// Counts every three indices as one face with integer division; e.g. 300 indices give 100
        /// faces, and so do 301.
        /// </summary>
        public Int32 NumberVertices { get { return para.VertexCount; } }

        public Int32 NumberFaces { get { return para.IndexCount / 3; } }

        /// <summary>
        /// Return the raw stored corners even when the handle is invalid, unlike GetBoundingBox.
        /// </summary>
        public Vector3 BBC1 { get { return bbc1; } }
        public Vector3 BBC2 { get { return bbc2; } }

        #endregion

        #region Bounding Box & Sphere

        /// <summary>
        /// Midpoint and half-diagonal of the stored box, the same rule as in VResMesh.
        /// </summary>
        void CalculateBoundingSphere()
        {
            boundSphereCenter = bbc1 + bbc2;
            boundSphereCenter *= 0.5f;
            Vector3 vec = boundSphereCenter - bbc1;
            boundSphereRadius = vec.Length();
        }

        public override bool GetBoundingBox(out Vector3 bbMin, out Vector3 bbMax)
        {
            if (IsAlive)
            {
                bbMin = bbc1;
                bbMax = bbc2;
                return true;
            }
            else
            {
                bbMin = Vector3Ex.Empty;
                bbMax = Vector3Ex.Empty;
                return false;
            }
        }

        /// <summary>
        /// subsetID is ignored; every subset reports the whole box.
        /// </summary>
        public override bool GetBoundingBox(Int32 subsetID, out Vector3 bbMin, out Vector3 bbMax)
        {
            return GetBoundingBox(out bbMin, out bbMax);
        }

        public override bool GetBoundingSphere(out Vector3 center, out float radius)
        {
            if (IsAlive)
            {
                center = boundSphereCenter;
                radius = boundSphereRadius;
                return true;
            }
            else
            {
                center = new Vector3();
                radius = 0;
                return false;
            }
        }

        public override bool GetBoundingSphere(Int32 subsetID, out Vector3 center, out float radius)
        {
            return GetBoundingSphere(out center, out radius);
        }

        #endregion

        #region Mesh Intersections

        /// <summary>
        /// Tests the ray against the axis-aligned box only, so a ray through an empty corner of the
        /// box counts as a hit.
        /// </summary>
        public override bool MeshIntersected(Vector3 rayPos, Vector3 rayDir)
        {
            float distance;
            return (BoundingBox.Intersects(new BoundingBox(bbc1, bbc2), new Ray(rayPos, rayDir), out distance));
        }

        public override bool MeshIntersected(Vector3 rayPos, Vector3 rayDir, out float distance)
        {
            return (BoundingBox.Intersects(new BoundingBox(bbc1, bbc2), new Ray(rayPos, rayDir), out distance));
        }

        /// <summary>
        /// subSetID and frame are ignored; the result is the same box test.
        /// </summary>
        public override bool MeshSubsetIntersected(Vector3 rayPos, Vector3 rayDir, Int32 subSetID, float frame, out float distance)
        {
            return (BoundingBox.Intersects(new BoundingBox(bbc1, bbc2), new Ray(rayPos, rayDir), out distance));
        }

        #endregion

        #region Construction

        public VResPrimitive(VResourceManager resManager, VDevice device)
            : base(resManager, device)
        {
        }

        /// <summary>
        /// Keeps the parameters, throws away a valid handle when UpdatePattern is Never so a fresh
        /// one is created, then hands vb, ib and sb to the handle's BeginLoad; EndLoad must follow
        /// once the data is written.
        /// </summary>
        public unsafe void BeginLoad(ref GeometryPara _para, void** vb, void** ib, GeometrySubset** sb)
        {
            para = _para;

            // If we wanna destroy - do that here
            if (geometry.IsValid && para.UpdatePattern == BufferUpdatePattern.Never)
            {
                EngineApi.DestroyGeometry(geometry);
                geometry.Clear();
            }

            if (geometry.IsNull)
                geometry = EngineApi.CreateGeometry();

            geometry.BeginLoad(ref para, vb, ib, sb);
        }

        /// <summary>
        /// The -1 defaults are passed to the engine unchanged.
        /// </summary>
        public void EndLoad(Int32 vc = -1, Int32 ic = -1, Int32 sc = -1)
        {
            geometry.EndLoad(vc, ic, sc);
        }

        /// <summary>
        /// Does nothing when there is no valid handle.
        /// </summary>
        public void Reset()
        {
            if (geometry.IsValid)
                geometry.Reset();
        }

        /// <summary>
        /// Stores Empty corners; the sphere is then derived from them.
        /// </summary>
        public void SetPrimitive()
        {
            SetPrimitive(Vector3Ex.Empty, Vector3Ex.Empty);
        }

        /// <summary>
        /// Stores the corners exactly as given with no engine calculation, increments generation
        /// and recomputes the sphere from them.
        /// </summary>
        public void SetPrimitive(Vector3 bbc1, Vector3 bbc2)
        {
            this.bbc1 = bbc1;
            this.bbc2 = bbc2;
            isMemoryCritical = true;
            generation++;

            CalculateBoundingSphere();
        }

        #endregion

        #region Dispose

        /// <summary>
        /// Destroys the engine handle before the base class finishes disposal.
        /// </summary>
        protected override void DisposeResourceInternal()
        {
            geometry.Destroy();
            base.DisposeResourceInternal();
        }

        #endregion

        #region Drawing

        /// <summary>
        /// Draws the whole geometry only while the handle is valid.
        /// </summary>
        void Draw()
        {
            if (geometry.IsValid)
                geometry.Draw(VertexFormat.Auto, -1);
        }

        #endregion

        public bool IsSkinned { get { return (para.VertexFormat & (VertexFormat.JointIndexMask | VertexFormat.JointWeightMask)) != 0; } }
    }

    /// <summary>
    /// Exposes a colour texture through the base class, with a render target that is either that
    /// same texture or a separate multisampled one, plus an optional depth-stencil. When
    /// multisampled, reading Texture resolves the target into the colour texture if NeedCopy is
    /// set.
    /// </summary>
    public class VResTextureDepthStencil : VResTexture
    {
        protected bool renderTargetIsMultisampled = false;
        /// <summary>
        /// Full size of the multisampled target, used as both source and destination area of the
        /// resolve; set only on the multisampled path.
        /// </summary>
        Rect rect;

        protected VTexture renderTarget = null;
        protected VTexture depthStencil = null;
        bool needCopy = false;
        /// <summary>
        /// Starts at DateTime.MinValue, so the first GetIcon call always clears the cached icon.
        /// </summary>
        protected DateTime lastIconUpdate;

        public VTexture RenderTarget { get { return renderTarget; } }
        public VTexture DepthStencil { get { return depthStencil; } }

        /// <summary>
        /// Runs CopyNow before returning, so a pending resolve is done before the texture is read.
        /// </summary>
        public override VTexture Texture
        {
            get
            {
                CopyNow();
                return base.Texture;
            }
        }

        /// <summary>
        /// Copies only when a copy is pending, the target is multisampled, both textures exist and
        /// the destination is valid; needCopy is cleared only after the copy, so otherwise the
        /// request stays pending for the next read.
        /// </summary>
        private void CopyNow()
        {
            if (needCopy)
            {
                if (renderTargetIsMultisampled && texture != null && renderTarget != null)
                {
                    if (texture.IsValid)
                    {
                        EngineApi.StretchRect(renderTarget.Handle, rect, texture.Handle, rect, VFilter.None);
                        needCopy = false;
                    }
                }
            }
        }

        /// <summary>
        /// Setting true requests a resolve on the next Texture read; CopyNow sets it back to false.
        /// </summary>
        public bool NeedCopy
        {
            set { needCopy = value; }
            get { return needCopy; }
        }

        public override ResourceInfo ResourceInformation
        {
            get
            {
                string psn = null;

                if (ParameterSet is IResourcePSName)
                    psn = ((IResourcePSName)ParameterSet).GetResourcePSName();

                return new ResourceInfo(ResourceCategories.ImageTexture | ResourceCategories.Texture | ResourceCategories.GPUMemDefault |
                                              ResourceCategories.MemoryCritical, psn);

            }
        }

        /// <summary>
        /// Reports no system memory; video use is the base texture's plus the depth-stencil's plus,
        /// only when multisampled, the separate render target's. Without multisampling the render
        /// target is the base texture, so it is not counted twice.
        /// </summary>
        public override ResourceMemoryLoad ResourceMemoryUse
        {
            get
            {
                ResourceMemoryLoad small_mem_load = base.ResourceMemoryUse;

                uint lmem = 0;
                if (depthStencil != null)
                {
                    lmem += depthStencil.Info.GpuMemoryUsage;
                }

                if (renderTargetIsMultisampled)
                {
                    lmem += renderTarget.Info.GpuMemoryUsage;
                }

                return new ResourceMemoryLoad(MemoryUsage.None, small_mem_load.MemoryLoad_VIDEO + new MemoryUsage(lmem));
            }
        }

        #region Set

        /// <summary>
        /// Registers the colour texture with the base, selects the render target (the colour
        /// texture itself when multisamplingRT is null), and stores depthStencil, which may be
        /// null.
        /// </summary>
        public void Set(VTexture texture, VTexture depthStencil, VTexture multisamplingRT, string name)
        {
            SetTexture(texture, name);

            if (multisamplingRT == null)
            {
                this.renderTarget = texture;
                this.renderTargetIsMultisampled = false;
            }
            else
            {
                this.renderTarget = multisamplingRT;
                this.renderTargetIsMultisampled = true;
                this.rect = new Rect(0, 0, this.renderTarget.SizeX, this.renderTarget.SizeY);
            }
            this.depthStencil = depthStencil;
            isMemoryCritical = true;
            generation++;
        }

        /// <summary>
        /// Creates the colour texture as a never-disposed render target, adding ShaderResource when
        /// the format is not None and GenerateMipMap when mipmaps is not 1. Sample type and quality
        /// are set only after it exists, so only the depth-stencil and multisampled target are
        /// multisampled.
        /// </summary>
        public void Set(Int32 sx, Int32 sy, Int32 mipmaps, Byte mstype, Byte msquality, PixelFormat colorFmt, PixelFormat depthFmt, string name, GammaEnum gamma)
        {
            VTexture texture = null;
            VTexture depthStencil = null;
            VTexture multisamplingRT = null;

            CreateTexturePara p = new CreateTexturePara();
            p.SizeX = sx;
            p.SizeY = sy;
            p.Format = colorFmt;
            p.Mipmaps = mipmaps;
            p.Gamma = gamma;

            p.Flags = CreateTextureFlag.NeverDispose;
            p.Flags |= CreateTextureFlag.RenderTarget;

            if (p.Format != PixelFormat.None)
                p.Flags |= CreateTextureFlag.ShaderResource;

            if (mipmaps != 1)
                p.Flags |= CreateTextureFlag.GenerateMipMap;

            texture = new VTexture(ref p);

            p.MsType = mstype;
            p.MsQuality = msquality;

            if (depthFmt != PixelFormat.Invalid) // PixelFormat.None IS a valid depth stencil format
            {
                // Flags are replaced outright, so the depth-stencil gets neither NeverDispose nor
                // RenderTarget; the COM pointers are zeroed so the reused parameter block carries
                // nothing from the previous creation.
                p.Flags = CreateTextureFlag.DepthStencil;
                p.Format = depthFmt;
                p.ComSurface = p.ComTexture = IntPtr.Zero;

                depthStencil = new VTexture(ref p);
            }

            // An mstype of 0 creates no multisampled target, and Set then uses the colour texture
            // as the render target.
            if (mstype != 0)
            {
                p.Flags = CreateTextureFlag.RenderTarget;
                p.Format = colorFmt;
                p.ComSurface = p.ComTexture = IntPtr.Zero;

                multisamplingRT = new VTexture(ref p);
            }

            Set(texture, depthStencil, multisamplingRT, name);
        }

        #endregion

        #region Construction

        /// <summary>
        /// The base constructor receives the texture, and Set then registers it again and fills in
        /// the render target and depth-stencil.
        /// </summary>
        public VResTextureDepthStencil(VResourceManager resManager, VDevice device, VTexture texture, VTexture depthStencil, VTexture multisamplingRT, string name)
            : base(resManager, device, texture, name)
        {
            Set(texture, depthStencil, multisamplingRT, name);
        }

        /// <summary>
        /// Base disposal runs first, then the render target and depth-stencil are disposed and
        /// cleared.
        /// </summary>
        protected override void DisposeResourceInternal()
        {
            base.DisposeResourceInternal();

            if (renderTarget != null)
            {
                renderTarget.Dispose();
                renderTarget = null;
            }

            if (depthStencil != null)
            {
                depthStencil.Dispose();
                depthStencil = null;
            }
        }

        #endregion

        #region Exposed Functions

        /// <summary>
        /// Clears the cached icon when more than one second has passed since the last clear, so the
        /// base regenerates it; calls within that second return the cached icon.
        /// </summary>
        public override System.Drawing.Bitmap GetIcon(VRenderer renderer)
        {
            // Only update the icon once a second, max
            if ((DateTime.Now - lastIconUpdate).TotalSeconds > 1)
            {
                ClearIcon();
                lastIconUpdate = DateTime.Now;
            }

            return base.GetIcon(renderer);
        }

        protected override bool IconWithChecker
        {
            get
            {
                return false;
            }
        }

        #endregion
    }

    #region VResShader

    /// <summary>
    /// Wraps one Effect and a list of technique names; the resource is alive only while the effect
    /// exists and is not disposed.
    /// </summary>
    public class VResShader : VResource
    {
        Effect effect = null;

        public override bool IsAlive
        {
            get { return effect != null && !effect.Disposed; }
        }

        public override bool IsValid
        {
            get { return effect != null && !effect.Disposed; }
        }

        public override object Value
        {
            get { return effect; }
        }

        public override ResourceInfo ResourceInformation
        {
            get
            {
                string psn = null;

                if (ParameterSet is IResourcePSName)
                    psn = ((IResourcePSName)ParameterSet).GetResourcePSName();

                return new ResourceInfo(ResourceCategories.Misc, psn);
            }
        }

        /// <summary>
        /// Uses a fixed figure of 2084 for each enabled pool, whatever the effect's real size; no
        /// effect means no load.
        /// </summary>
        public override ResourceMemoryLoad ResourceMemoryUse
        {
            get
            {
                if (effect == null)
                    return ResourceMemoryLoad.None;

                UInt32 elmem = 2084;

                MemoryUsage mSystem = MemoryUsage.None;
                MemoryUsage mVideo = MemoryUsage.None;

                MemoryPools pool = Generator.ResourceMemoryPool;

                if ((pool & MemoryPools.System) != 0)
                {
                    mSystem = new MemoryUsage(elmem);
                }

                if ((pool & MemoryPools.Video) != 0)
                {
                    mVideo = new MemoryUsage(elmem);
                }

                return new ResourceMemoryLoad(mSystem, mVideo);
            }
        }

        public virtual Effect Effect { get { return effect; } }

        /// <summary>
        /// Disposes the resource before taking a different effect; passing the same effect skips
        /// disposal but still increments generation and clears the icon.
        /// </summary>
        public void SetEffect(Effect effect)
        {
            if (this.effect != effect)
            {
                DisposeResource();
            }

            this.effect = effect;
            generation++;
            base.ClearIcon();
        }

        public virtual List<string> Techniques { get { return techniques; } }

        /// <summary>
        /// Stores the given list reference as it is, without copying.
        /// </summary>
        public void SetTechniques(List<string> techs)
        {
            techniques = techs;
        }

        /// <summary>
        /// Starts empty; the constructor replaces it with the list it receives.
        /// </summary>
        List<string> techniques = new List<string>();
        /// <summary>
        /// Sets the effect before the techniques.
        /// </summary>
        public VResShader(VResourceManager resManager, VDevice device, Effect effect, List<string> techniques)
            : base(resManager, device)
        {
            SetEffect(effect);
            SetTechniques(techniques);
        }

        /// <summary>
        /// Disposes the effect and nulls it, so IsAlive and IsValid become false and memory use
        /// reports None.
        /// </summary>
        protected override void DisposeResourceInternal()
        {
            if (effect != null)
            {
                effect.Dispose();
                effect = null;
            }

            base.DisposeResourceInternal();
        }
    }

    #endregion
}
