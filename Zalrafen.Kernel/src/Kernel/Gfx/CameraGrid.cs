/*
 * Draws a camera-relative reference grid whose line spacing follows the camera's distance. Render
 * builds view and projection matrices from the camera node and picks a power-of-ten spacing from
 * the distance and the projection's vertical scale. It then draws the same geometry once at that
 * spacing and, when close enough, again at one tenth of it, cross-fading the two by alpha. Each
 * draw takes its own GfxState from a caller-owned cache that is reused across frames.
 */
using System;
using System.Collections.Generic;

using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Sys;

using M=Zalrafen.Kernel.Engine.Misc;
using V3=Zalrafen.Kernel.Engine.Vector3;
using V4=Zalrafen.Kernel.Engine.Vector4;
using M44=Zalrafen.Kernel.Engine.Matrix44;
using Color=System.Drawing.Color;
using Vertex=Zalrafen.Kernel.Engine.Vertex;

namespace Zalrafen.Kernel.Gfx
{
  public partial class CameraGrid
  {
    /// <summary>
    /// Shared by every draw in Render; ReleaseResources destroys it.
    /// </summary>
    GeometryHandle geo = GeometryHandle.Null;

    public CameraGrid()
    {
    }

    public void ReleaseResources()
    {
      geo.Destroy();
    }

    /// <summary>
    /// Hands out cached states in order and appends a new one with the grid's blend and depth
    /// settings once the index reaches the cache size, so each draw in a frame gets its own state
    /// object.
    /// </summary>
    static GfxState GetState(List<GfxState> stateCache, ref int stateIndex)
    {
      if (stateIndex == stateCache.Count)
      {
        stateCache.Add(new GfxState()
        {
          // Normal Defaults
          CullMode           = CullMode.CCW,
          LightingModel      = LightingModel.None,
          ShaderControl      = ShaderControlMode.Shader,
          VertexColorMode    = VertexColorMode.Pre,
          LightEnable        = false,

          // Non Default              
          BlendEnable        = true,
          BlendSeparate      = true,
          BlendColor         = Blending.Std,
          BlendAlpha         = Blending.AlphaMul,
          DepthTestEnable    = true,
          DepthWriteEnable   = false,
          DepthTestFunc      = CompareFunc.LessEqual,
          MtrlBase           = V3.MakeColor(0xFFFFFF),

          ReplayFilterValue  = ReplayFilter.Editor,
          ReplayFilterMask   = ReplayFilter.Editor,
        });
      }
      
      return stateCache[stateIndex++];
    }

    public void Render(VDevice device, AbsNode cameraAbsNode, List<GfxState> stateCache)
    {
      int stateIndex = 0;
      CreateResources(device);

      // View, Projection and Distance
      var mtxSlim = cameraAbsNode.RetrieveAbsoluteViewMatrix(false);
      M44 mtxView = M44.FromSlim(ref mtxSlim);
      mtxSlim = cameraAbsNode.RetrieveAbsoluteProjectionMatrix(false, device);
      M44 mtxProj = M44.FromSlim(ref mtxSlim);
      var vec = new V3(mtxView.l.x, mtxView.l.y, mtxView.l.z);
      // Camera distance, taken as the length of the view matrix translation.
      var dist = V3.Dist(ref vec);

      // Viewport height at world center
      float viewportHeight = mtxProj.j.y;
      // Parsed as (dist / viewportHeight) * 5; for example dist 30 and j.y 1.5 give 100.
      float worldHeight = dist / viewportHeight*5;

      // Grid Spacing (Log actually a bit overkill)
      int logExp = (int)Math.Log10(worldHeight);
      // The cast truncates toward zero, so 100 gives spacing 100 and 150 gives spacing 100 as
      // well.
      float gridSpacing = (float)Math.Pow(10.0f, logExp);

      // Rescales to the spacing unit, for example 150 becomes 1.5.
      worldHeight = worldHeight / gridSpacing;

      // Scaling
      Matrix44A mtxScale = Matrix44A.Identity;
      mtxScale.i.x = mtxScale.j.y = mtxScale.k.z = gridSpacing;

      // Position (World-Matrix)
      Matrix44A mtxPos = Matrix44A.FromSlim(ref device.VRenderer.CurrentRenderPointWorldMatrix).Invert();

      Matrix44A mtxWorld;
      GfxState state;

      state = GetState(stateCache, ref stateIndex);
      mtxWorld = Matrix44A.Mul(ref mtxPos, ref mtxScale);
      state.MtxMs2Ws = new M44(ref mtxWorld);
      state.MtxWs2Cs = mtxView;
      state.MtxCs2Ss = mtxProj;
      // Fades the coarse grid in as the normalized height rises from 1 to 1.2; at 1.5 alpha is
      // clamped to 1.
      state.MtrlAlpha = M.Clamp((worldHeight - 1) * 5, 0f, 1f);
      state.Set();

      geo.Draw(VertexFormat.XYZ_Diffuse, -1, 0 /* distance from cam*/);

      // The finer grid is drawn only below a normalized height of 2, and its alpha falls as the
      // coarse grid's rises; at 1.5 it is 0.5.
      if (worldHeight < 2)
      {
        state = GetState(stateCache, ref stateIndex);
        mtxScale.i.x = mtxScale.j.y = mtxScale.k.z = gridSpacing * 0.1f;
        mtxWorld = Matrix44A.Mul(ref mtxPos, ref mtxScale);
        state.MtxMs2Ws = new M44(ref mtxWorld);
        state.MtxWs2Cs = mtxView;
        state.MtxCs2Ss = mtxProj;
        state.MtrlAlpha = 2 - worldHeight;
        state.Set();

        geo.Draw(VertexFormat.XYZ_Diffuse, -1, 0 /* distance from cam*/);
      }
    }
  }
}
