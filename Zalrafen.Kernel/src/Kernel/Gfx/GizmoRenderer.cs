/*
 * Draws helper shapes as instanced wireframe lines, through a batching pass. InitResource builds
 * one line-list mesh per ObjectId. Between BeginTarget and EndTarget, Render queues one transform
 * and colour per call into that shape's list. EndTarget then uploads each non-empty list into a
 * pooled dynamic instance buffer, issues one instanced draw per shape, and clears the lists.
 * Resources are rebuilt or released through the runlevel callbacks and Dispose.
 */
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Sys;
using System;
using System.Collections.Generic;

namespace Zalrafen.Kernel.Gfx
{
  /// <summary>
  /// Renders gizmos (helper shapes) as instanced wireframe line geometry.
  /// </summary>
  public class GizmoRenderer : IRunlevel, IDisposable
  {
    /// <summary>
    /// Max is not a shape but the count of shapes; it sizes Geos and Instances and bounds every
    /// per-shape loop, so new shapes must be added before it.
    /// </summary>
    public enum ObjectId
    {
      Cross,
      Box,
      Grid,

      Sphere,
      EndlessCylinder,
      Hemisphere,

      Max
    }

    bool inFrame = false;
    bool inTarget = false;           // true between begin & end of target
    bool ShowNonDrawables = false;

    /// <summary>
    /// Both lists are indexed by (int)ObjectId and only hold entries after InitResource has run;
    /// Render before that would index an empty list.
    /// </summary>
    List<List<InstanceData>> Instances = new List<List<InstanceData>>();                                         // Instances of each Object ID
    List<GeometryHandle> Geos = new List<GeometryHandle>();                                                // Geometries of each Object ID

    /// <summary>
    /// DrawData objects move from FreeDrawData to UsedDrawData while a target is drawn and are
    /// returned together by ResetDrawData, so the pool grows only to the largest number of shapes
    /// drawn in one target.
    /// </summary>
    List<DrawData> UsedDrawData = new List<DrawData>();
    List<DrawData> FreeDrawData = new List<DrawData>();                                                    // Draw Data of each Draw Type

    public GizmoRenderer()
    {
      Runlevels.Register(this);
      InitResource();
    }

    ~GizmoRenderer()
    {
      Dispose();
    }

    public void BeginFrame(bool showNonDrawables)
    {
      inFrame = true;
      ShowNonDrawables = showNonDrawables;
    }

    public void EndFrame()
    {
      inFrame = false;
    }

    public void BeginTarget()
    {
      inTarget = true;
    }

    public unsafe void EndTarget(GfxState state)
    {
      // Nothing is drawn or cleared unless BeginTarget was called first.
      if (inTarget)
      {
        inTarget = false;

        GeometryPara para = new GeometryPara();
        para.UpdatePattern = BufferUpdatePattern.Circular;
        para.Flags = GeometryParaFlags.DynamicVertexBuffer;
        para.Topology = Topology.LineList;
        para.VertexFormat = VertexFormat.VertexP3 | VertexFormat.InstColRGB | VertexFormat.InstX | VertexFormat.InstY | VertexFormat.InstZ;
        para.IndexFormat = IndexFormat.Short;

        for (int i = 0; i < (int)ObjectId.Max; i++)
        {
          var insts = Instances[i];
          if (insts.Count > 0)
          {
            // The queued lists are cleared whether or not they were drawn, so instances never
            // carry over into the next target.
            if (ShowNonDrawables)
            {
              DrawData drawData = GetDrawData(DrawDataType.Wireframe);
              drawData.State.MtxCs2Ss0 = state.MtxCs2Ss0;
              drawData.State.MtxCs2Ss1 = state.MtxCs2Ss1;
              drawData.State.MtxWs2Cs0 = state.MtxWs2Cs0;
              drawData.State.MtxWs2Cs1 = state.MtxWs2Cs1;
              drawData.State.Set();

              // VertexCount here is the instance count: each InstanceData becomes one element of
              // the per-instance stream described by the Inst* formats above.
              para.VertexCount = insts.Count;
              InstanceData* p;
              drawData.InstGeo.BeginLoad(ref para, (void**)&p);
              for (int vertexIndex = 0; vertexIndex < para.VertexCount; vertexIndex++)
                p[vertexIndex] = insts[vertexIndex];
              drawData.InstGeo.EndLoad();

              // Each shape gets its own DrawData, so five queued boxes and two spheres cost two
              // draw calls using two instance buffers.
              EngineApi.DrawInstanced(Geos[i], VertexFormat.VertexP3, drawData.InstGeo.Handle, 0, para.VertexCount, 0, 0f);
            }

            insts.Clear();
          }
        }

        ResetDrawData();
      }
    }

    public void Render(ObjectId id, ref Matrix44A m, uint color = 0xFFFFFFFF)
    {
      if (ShowNonDrawables)
      {
        InstanceData data = new InstanceData();
        // The matrix is regrouped by component: x gathers the x parts of the i, j, k axes and of
        // l, putting the translation in w. This gives the three rows of a 3x4 affine transform,
        // matching InstX, InstY and InstZ.
        data.x.Set(m.i.x, m.j.x, m.k.x, m.l.x);
        data.y.Set(m.i.y, m.j.y, m.k.y, m.l.y);
        data.z.Set(m.i.z, m.j.z, m.k.z, m.l.z);
        data.Color = color;

        Instances[(int)id].Add(data);
      }
    }

    DrawData GetDrawData(DrawDataType type)
    {
      // Returning straight after Remove ends the foreach before the changed list is enumerated
      // again, so the enumerator is never advanced over a modified collection.
      foreach (var drawData in FreeDrawData)
      {
        if (drawData.Type == type)
        {
          FreeDrawData.Remove(drawData);
          UsedDrawData.Add(drawData);
          return drawData;
        }
      }

      // If no free entry of the requested type exists, a new wireframe state with white material
      // and per-instance colour and matrix is created, so the instance colour alone sets the line
      // colour.
      var newDrawData = new DrawData();
      newDrawData.State = new GfxState();
      newDrawData.State.Clear();
      newDrawData.State.ReplayFilterMask |= ReplayFilter.UseWireframe;
      newDrawData.State.ReplayFilterValue |= ReplayFilter.UseWireframe;
      newDrawData.State.InstanceColor = true;
      newDrawData.State.InstanceMatrix = InstanceMatrixMode.InstanceMatrix;
      newDrawData.State.MtrlBase = new Vector3(1, 1, 1);
      newDrawData.State.MtrlDiffuse = new Vector3(1, 1, 1);

      newDrawData.InstGeo = EngineApi.CreateGeometry();
      newDrawData.Type = type;
      UsedDrawData.Add(newDrawData);

      return newDrawData;
    }


    void ResetDrawData()
    {
      foreach (var drawData in UsedDrawData)
        FreeDrawData.Add(drawData);

      UsedDrawData.Clear();
    }

    void DisposeDrawData()
    {
      // Used entries are moved to the free list first so that both sets are destroyed in the loop
      // below.
      ResetDrawData();

      foreach (var drawData in FreeDrawData)
      {
        drawData.State.Destroy();
        EngineApi.DestroyGeometry(drawData.InstGeo);
      }

      FreeDrawData.Clear();
    }

    public unsafe void InitResource()
    {
      // Releasing first lets InitResource run again, from the constructor and from OnInit, without
      // leaking meshes or doubling the per-shape lists.
      ExitResource();

      // Init Instances & Geos
      GeometryPara para;
      GeometryHandle geo;

      for (int i = 0; i < (int)ObjectId.Max; i++)
      {
        Geos.Add(GeometryHandle.Null);
        Instances.Add(new List<InstanceData>());
      }

      para = new GeometryPara();
      para.UpdatePattern = BufferUpdatePattern.Dynamic;
      para.Flags = GeometryParaFlags.StaticIndexBuffer;
      para.Topology = Topology.LineList;
      para.VertexFormat = VertexFormat.VertexP3;
      para.IndexFormat = IndexFormat.Short;

      // Cross
      para.VertexCount = 6;
      para.IndexCount = 6;
      geo = EngineApi.CreateGeometry();

      VertexP* pv;
      ushort* pi;
      geo.BeginLoad(ref para, (void**)&pv, (void**)&pi);
      // Three segments from -1 to 1, one along each axis, giving a cross spanning two units.
      pv[0].Set(-1, 0, 0); pv[1].Set(1, 0, 0);
      pv[2].Set(0, -1, 0); pv[3].Set(0, 1, 0);
      pv[4].Set(0, 0, -1); pv[5].Set(0, 0, 1);
      pi[0] = 0; pi[1] = 1; pi[2] = 2; pi[3] = 3; pi[4] = 4; pi[5] = 5;
      geo.EndLoad();

      Geos[(int)ObjectId.Cross] = geo;

      // Box
      para.VertexCount = 8;
      para.IndexCount = 24;
      geo = EngineApi.CreateGeometry();

      geo.BeginLoad(ref para, (void**)&pv, (void**)&pi);
      // Corner k has bit 0 choosing x, bit 1 y and bit 2 z; for example, 5 is (1, -1, 1). Indices
      // 0-7 loop the z = -1 face, 8-15 the z = 1 face, and 16-23 join the two faces.
      pv[0].Set(-1, -1, -1); pv[1].Set(1, -1, -1); pv[2].Set(-1, 1, -1); pv[3].Set(1, 1, -1);
      pv[4].Set(-1, -1, 1); pv[5].Set(1, -1, 1); pv[6].Set(-1, 1, 1); pv[7].Set(1, 1, 1);
      pi[0] = 0; pi[1] = 1; pi[2] = 1; pi[3] = 3; pi[4] = 3; pi[5] = 2; pi[6] = 2; pi[7] = 0;
      pi[8] = 4; pi[9] = 5; pi[10] = 5; pi[11] = 7; pi[12] = 7; pi[13] = 6; pi[14] = 6; pi[15] = 4;
      pi[16] = 4; pi[17] = 0; pi[18] = 5; pi[19] = 1; pi[20] = 6; pi[21] = 2; pi[22] = 7; pi[23] = 3;
      geo.EndLoad();

      Geos[(int)ObjectId.Box] = geo;

      // Grid
      para.VertexCount = 84;
      para.IndexCount = 84;
      geo = EngineApi.CreateGeometry();

      VertexP* gpv;
      ushort* gpi;
      geo.BeginLoad(ref para, (void**)&gpv, (void**)&gpi);
      // 21 steps give 4 vertices each, 84 in total, drawing lines at x = -10..10 and z = -10..10,
      // one unit apart.
      for (int i = 0; i <= 20; i++)
      {
        float value = i;
        *gpv++ = new VertexP(value - 10, 0, -10);
        *gpv++ = new VertexP(value - 10, 0, 10);
        *gpv++ = new VertexP(-10, 0, value - 10);
        *gpv++ = new VertexP(10, 0, value - 10);
      }
      // Vertices were already written in pairs, so an identity index list turns each consecutive
      // pair into one line.
      for (int i = 0; i < para.IndexCount; i++)
      {
        *gpi++ = (ushort)i;
      }
      geo.EndLoad();

      Geos[(int)ObjectId.Grid] = geo;

      // Sphere
      para.VertexCount = 3 * 64;
      para.IndexCount = 3 * 64 * 2;
      geo = EngineApi.CreateGeometry();

      VertexP* spv;
      ushort* spi;
      geo.BeginLoad(ref para, (void**)&spv, (void**)&spi);
      // Three circles of radius 0.5 are built, in the XY, YZ and ZX planes, each with 64 vertices.
      // Ring v starts at vertex v * 64 and at index v * 128.
      for (int i = 0; i < 64; i++)
      {
        var a = i / 64.0f * Constants.Pi2;
        var x = Misc.Sin(a) * 0.5f;
        var y = Misc.Cos(a) * 0.5f;
        spv[i].Set(x, y, 0);
        spv[i + 64].Set(0, x, y);
        spv[i + 128].Set(y, 0, x);

        for (int v = 0; v < 3; v++)
        {
          spi[v * 64 * 2 + i * 2 + 0] = (ushort)(v * 64 + i);
          // The modulo closes each ring: for v = 1 and i = 63, indices 127 and 64 join the last
          // vertex back to the first.
          spi[v * 64 * 2 + i * 2 + 1] = (ushort)(v * 64 + (i + 1) % 64);
        }
      }
      geo.EndLoad();

      Geos[(int)ObjectId.Sphere] = geo;

      // EndlessCylinder
      para.VertexCount = 64 + 2 * 6;
      para.IndexCount = 2 * 64 + 2 * 6;
      geo = EngineApi.CreateGeometry();

      VertexP* cpv;
      ushort* cpi;
      geo.BeginLoad(ref para, (void**)&cpv, (void**)&cpi);
      for (int i = 0; i < 64; i++)
      {
        var a = i / 64.0f * Constants.Pi2;
        var x = Misc.Sin(a) * 0.5f;
        var y = Misc.Cos(a) * 0.5f;
        cpv[i].Set(y, 0, x);
        cpi[i * 2 + 0] = (ushort)(i);
        cpi[i * 2 + 1] = (ushort)((i + 1) % 64);
      }
      for (int i = 0; i < 6; i++)
      {
        var a = i / 6.0f * Constants.Pi2;
        var x = Misc.Sin(a) * 0.5f;
        var y = Misc.Cos(a) * 0.5f;
        cpv[64 + i * 2 + 0].Set(y, -2, x);
        cpv[64 + i * 2 + 1].Set(y, +2, x);
        // Vertical line indices start at 128, right after the ring's 64 segments of two indices
        // each.
        cpi[128 + i * 2 + 0] = (ushort)(64 + i * 2 + 0);
        cpi[128 + i * 2 + 1] = (ushort)(64 + i * 2 + 1);
      }
      geo.EndLoad();

      Geos[(int)ObjectId.EndlessCylinder] = geo;

      // Hemisphere: the equator ring (radius 0.5, in XZ) and two upper half circles (in XY and YZ);
      // 64 + 2 * 33 vertices, 128 + 2 * 64 indices.
      para.VertexCount = 64 + 2 * 33;
      para.IndexCount = 2 * 64 + 2 * 2 * 32;
      geo = EngineApi.CreateGeometry();

      VertexP* hpv;
      ushort* hpi;
      geo.BeginLoad(ref para, (void**)&hpv, (void**)&hpi);
      for (int i = 0; i < 64; i++)
      {
        var a = i / 64.0f * Constants.Pi2;
        hpv[i].Set(Misc.Cos(a) * 0.5f, 0, Misc.Sin(a) * 0.5f);
        hpi[i * 2 + 0] = (ushort)i;
        hpi[i * 2 + 1] = (ushort)((i + 1) % 64);
      }
      for (int h = 0; h < 2; h++)
      {
        // Inclusive bounds give 33 points from angle 0 to pi, so each half circle has both
        // endpoints on the equator and 32 segments.
        for (int i = 0; i <= 32; i++)
        {
          var a = i / 32.0f * Constants.Pi;
          var c = Misc.Cos(a) * 0.5f;
          var y = Misc.Sin(a) * 0.5f;
          if (h == 0) hpv[64 + i].Set(c, y, 0);
          else hpv[64 + 33 + i].Set(0, y, c);
          if (i < 32)
          {
            // For h = 1 and i = 0, the segment is stored at index 192 and starts at vertex 97,
            // right after the first half circle.
            hpi[128 + h * 64 + i * 2 + 0] = (ushort)(64 + h * 33 + i);
            hpi[128 + h * 64 + i * 2 + 1] = (ushort)(64 + h * 33 + i + 1);
          }
        }
      }
      geo.EndLoad();

      Geos[(int)ObjectId.Hemisphere] = geo;
    }

    public void ExitResource()
    {
      DisposeDrawData();

      // Geos is swapped for an empty list before the handles are destroyed, so the field never
      // holds handles that have already been destroyed.
      var disposeGeos = Geos;
      Geos = new List<GeometryHandle>();
      foreach (GeometryHandle geo in disposeGeos)
        geo.Destroy();

      Instances.Clear();
    }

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
      // Once disposed, the renderer ignores later resource init so that released meshes are not
      // recreated.
      if (disposedValue)
        return;

      InitResource();
    }

    bool IRunlevel.OnExit(Runlevel level)
    {
      ExitResource();
      // Resources are freed on every exit, and the result tells the runlevel system whether the
      // object is already disposed.
      return disposedValue;
    }

    enum DrawDataType
    {
      Wireframe
    }

    class DrawData
    {
      public GeometryHandle InstGeo;
      public GfxState State;
      public DrawDataType Type;
    }

    /// <summary>
    /// Field order gives the three transform rows followed by the colour, and it must line up with
    /// the instance vertex format set in EndTarget.
    /// </summary>
    struct InstanceData
    {
      public Vector4 x;
      public Vector4 y;
      public Vector4 z;
      public uint Color;
    }

    #region IDisposable Support
    private bool disposedValue = false; // To detect redundant calls

    protected virtual void Dispose(bool disposing)
    {
      // The flag makes repeated Dispose calls, including the finaliser's, release resources only
      // once.
      if (!disposedValue)
      {
        ExitResource();
        disposedValue = true;
      }
    }

    public void Dispose()
    {
      Dispose(true);
    }
    #endregion
  }
}
