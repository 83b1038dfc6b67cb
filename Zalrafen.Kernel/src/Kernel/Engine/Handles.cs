// The managed side of the engine's handles: a texture, a geometry, a shadow map are numbers the renderer
// hands out (0 is none). What the kernel asks of a handle goes through EngineApi to the renderer.
using System;
using System.Runtime.InteropServices;
using Zalrafen.Kernel.Native;

namespace Zalrafen.Kernel.Engine
{
    [StructLayout(LayoutKind.Sequential)]
    public partial struct TextureHandle : IEquatable<TextureHandle>
    {
        public uint Handle;

        public TextureHandle(uint handle) { Handle = handle; }

        public static readonly TextureHandle Null = new TextureHandle(0);

        /// <summary>The renderer's 1x1 placeholder texture, bound where a stage needs some texture.</summary>
        public static TextureHandle Dummy { get { return EngineApi.GetTexResource(DeviceTexResource.DefaultWhiteTexture); } }

        public bool IsNull { get { return Handle == 0; } }
        public bool IsValid { get { return Handle != 0 && NativeRenderer.IsAlive(Handle); } }
        public bool IsDummy { get { return Handle != 0 && Handle == Dummy.Handle; } }

        public int SizeX { get { return GetInfo().SizeX; } }
        public int SizeY { get { return GetInfo().SizeY; } }

        public CreateTexturePara GetInfo()
        {
            CreateTexturePara p = new CreateTexturePara();
            EngineApi.GetTextureInfo(this, ref p);
            return p;
        }

        public long CpuMemoryUsed() { return NativeRenderer.MemoryUsed(Handle); }
        public long GpuMemoryUsed() { return NativeRenderer.MemoryUsed(Handle); }

        public void Destroy()
        {
            EngineApi.DestroyTexture(this);
            Handle = 0;
        }

        public void Clear() { Handle = 0; }

        public bool Equals(TextureHandle o) { return Handle == o.Handle; }
        public override bool Equals(object obj) { return obj is TextureHandle && Equals((TextureHandle)obj); }
        public override int GetHashCode() { return (int)Handle; }
        public static bool operator ==(TextureHandle a, TextureHandle b) { return a.Handle == b.Handle; }
        public static bool operator !=(TextureHandle a, TextureHandle b) { return a.Handle != b.Handle; }
        public override string ToString() { return "Texture " + Handle; }
    }

    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct GeometryHandle : IEquatable<GeometryHandle>
    {
        public uint Handle;

        public GeometryHandle(uint handle) { Handle = handle; }

        public static readonly GeometryHandle Null = new GeometryHandle(0);

        public bool IsNull { get { return Handle == 0; } }
        public bool IsValid { get { return Handle != 0 && NativeRenderer.IsAlive(Handle); } }

        /// <summary>Sizes the geometry as the parameters say and hands out its buffers to fill; EndLoad
        /// finishes. False when this is no geometry.</summary>
        public bool TryBeginLoad(ref GeometryPara para, out void* vertices, out void* indices, out GeometrySubset* subsets)
        {
            void* v = null, i = null;
            GeometrySubset* s = null;
            bool ok = EngineApi.BeginLoadGeometry(this, ref para, &v, &i, &s) != 0;
            vertices = v; indices = i; subsets = s;
            return ok;
        }

        /// <summary>As the out form: the buffers are written where the pointers point (null: not wanted).</summary>
        public bool TryBeginLoad(ref GeometryPara para, void** vertices, void** indices = null, GeometrySubset** subsets = null)
        {
            return EngineApi.BeginLoadGeometry(this, ref para, vertices, indices, subsets) != 0;
        }

        public void BeginLoad(ref GeometryPara para, void** vertices, void** indices = null, GeometrySubset** subsets = null)
        {
            if (EngineApi.BeginLoadGeometry(this, ref para, vertices, indices, subsets) == 0)
                throw new InvalidOperationException("No geometry to load: " + Handle);
        }

        /// <summary>As BeginLoad, the buffers handed out as pointers of the vertex and index types.</summary>
        public void BeginLoad<TV, TI>(ref GeometryPara para, out TV* vertices, out TI* indices, out GeometrySubset* subsets) where TV : unmanaged where TI : unmanaged
        {
            void* v = null, i = null;
            GeometrySubset* s = null;
            BeginLoad(ref para, &v, &i, &s);
            vertices = (TV*)v; indices = (TI*)i; subsets = s;
        }

        /// <summary>Finishes a load; -1 keeps the counts given to BeginLoad.</summary>
        public void EndLoad(int vertexCount = -1, int indexCount = -1, int subsetCount = -1) { EngineApi.EndLoadGeometry(this); }

        /// <summary>Finishes a load and, when <paramref name="bounds"/> is given, writes the vertices' box there (minimum, maximum).</summary>
        public void EndLoad(int vertexCount, int indexCount, int subsetCount, Vector3* bounds)
        {
            EngineApi.EndLoadGeometry(this);
            if (bounds == null) return;
            int vc, ic, sc;
            IntPtr v, i, s;
            int stride = NativeRenderer.GetGeometryStride(Handle);
            if (!NativeRenderer.GetGeometry(Handle, out vc, out ic, out sc, out v, out i, out s) || vc <= 0 || stride < 12 || v == IntPtr.Zero)
            {
                bounds[0] = bounds[1] = new Vector3(0, 0, 0);
                return;
            }
            Vector3 min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), max = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            for (int n = 0; n < vc; n++)
            {
                float* p = (float*)((byte*)v + (long)n * stride);
                min = new Vector3(Math.Min(min.x, p[0]), Math.Min(min.y, p[1]), Math.Min(min.z, p[2]));
                max = new Vector3(Math.Max(max.x, p[0]), Math.Max(max.y, p[1]), Math.Max(max.z, p[2]));
            }
            bounds[0] = min;
            bounds[1] = max;
        }

        public void CancelLoad() { EngineApi.EndLoadGeometry(this); }

        public void GetPara(ref GeometryPara para)
        {
            int vc, ic, sc;
            IntPtr v, i, s;
            if (!NativeRenderer.GetGeometry(Handle, out vc, out ic, out sc, out v, out i, out s)) return;
            para.VertexCount = vc; para.IndexCount = ic; para.SubsetCount = sc;
        }

        public void Draw(VertexFormat format = VertexFormat.None, int subset = -1, int instances = 0) { EngineApi.Draw(this, format); }

        /// <summary>Draws with a depth bias (gizmos drawn over the scene).</summary>
        public void Draw(VertexFormat format, int subset, float depthBias) { EngineApi.Draw(this, format); }

        /// <summary>The box around the positions (the first three floats of each vertex) of a subset, or of all
        /// vertices for -1. False when there are none.</summary>
        public bool CalcBoundingBox(int subset, out Vector3 min, out Vector3 max)
        {
            min = max = new Vector3();
            int vc, ic, sc;
            IntPtr v, i, s;
            int stride = NativeRenderer.GetGeometryStride(Handle);
            if (!NativeRenderer.GetGeometry(Handle, out vc, out ic, out sc, out v, out i, out s) || vc == 0 || v == IntPtr.Zero || stride < 12) return false;
            int first = 0, count = vc;
            if (subset >= 0 && subset < sc && s != IntPtr.Zero)
            {
                GeometrySubset* ss = (GeometrySubset*)s;
                first = ss[subset].VertexFirst; count = ss[subset].VertexCount;
            }
            bool any = false;
            for (int n = first; n < first + count && n < vc; n++)
            {
                float* p = (float*)((byte*)v + (long)n * stride);
                if (!any) { min = max = new Vector3(p[0], p[1], p[2]); any = true; continue; }
                min = new Vector3(Math.Min(min.x, p[0]), Math.Min(min.y, p[1]), Math.Min(min.z, p[2]));
                max = new Vector3(Math.Max(max.x, p[0]), Math.Max(max.y, p[1]), Math.Max(max.z, p[2]));
            }
            return any;
        }

        /// <summary>Whether the ray hits the geometry's bounding box, with the distance along the ray.</summary>
        public bool RayIntersect(int subset, float minDistance, Vector3 rayPos, Vector3 rayDir, out float distance)
        {
            distance = 0;
            Vector3 min, max;
            if (!CalcBoundingBox(subset, out min, out max)) return false;
            SlimDX.BoundingBox box = new SlimDX.BoundingBox(min.ToSlim(), max.ToSlim());
            SlimDX.Ray ray = new SlimDX.Ray(rayPos.ToSlim(), rayDir.ToSlim());
            float d;
            if (!SlimDX.Ray.Intersects(ray, box, out d) || d < minDistance) return false;
            distance = d;
            return true;
        }

        public long MemoryUsed() { return NativeRenderer.MemoryUsed(Handle); }
        public long CpuMemoryUsed() { return NativeRenderer.MemoryUsed(Handle); }
        public long GpuMemoryUsed() { return NativeRenderer.MemoryUsed(Handle); }

        public void Destroy()
        {
            EngineApi.DestroyGeometry(this);
            Handle = 0;
        }

        /// <summary>Empties the geometry; the handle stays, so it can be loaded again.</summary>
        public void Reset() { IntPtr v, i, s; NativeRenderer.LoadGeometry(Handle, 0, 0, 0, 0, 0, 0, out v, out i, out s); }
        public void Clear() { Handle = 0; }

        public bool Equals(GeometryHandle o) { return Handle == o.Handle; }
        public override bool Equals(object obj) { return obj is GeometryHandle && Equals((GeometryHandle)obj); }
        public override int GetHashCode() { return (int)Handle; }
        public static bool operator ==(GeometryHandle a, GeometryHandle b) { return a.Handle == b.Handle; }
        public static bool operator !=(GeometryHandle a, GeometryHandle b) { return a.Handle != b.Handle; }
    }

    /// <summary>A light's shadow map; its parameters are kept with it.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct ShadowHandle
    {
        public uint Handle;

        public static readonly ShadowHandle Null = new ShadowHandle();

        public static ShadowHandle Create() { return new ShadowHandle { Handle = NativeRenderer.Create((int)EngineApi.ObjectKind.Shadow) }; }

        public bool IsNull { get { return Handle == 0; } }
        public bool IsValid { get { return Handle != 0 && NativeRenderer.IsAlive(Handle); } }

        public ShadowPara Get()
        {
            ShadowPara p = new ShadowPara();
            NativeRenderer.GetBlock(Handle, (IntPtr)(&p), sizeof(ShadowPara));
            return p;
        }

        public void Set(ref ShadowPara para)
        {
            fixed (ShadowPara* p = &para) NativeRenderer.SetBlock(Handle, (IntPtr)p, sizeof(ShadowPara));
        }

        /// <summary>Asks for the shadow map to be rendered once more.</summary>
        public void TriggerRenderOnce() { NativeRenderer.SetValue(Handle, "renderOnce", 1); }

        public void Destroy()
        {
            NativeRenderer.Destroy(Handle);
            Handle = 0;
        }
    }

    /// <summary>An effect layer's recording of draws, with the target it renders into.</summary>
    public partial class RecordingHandleWrapper
    {
        public readonly uint Handle;
        public BeginRecordingPara Para;

        public RecordingHandleWrapper(uint handle) { Handle = handle; }

        /// <summary>The index of the layer's scene among the recordings of the frame (the IPP passes name it).</summary>
        public int UserSceneId;

        /// <summary>Gives the recording back to the engine (at the end of the frame).</summary>
        public void Recycle() { NativeRenderer.Destroy(Handle); }

        public void Begin() { EngineApi.BeginRecording(Handle, ref Para); }

        public void End() { EngineApi.EndRecording(Handle); }
    }
}
