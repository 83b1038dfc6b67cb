using System;
using System.Collections.Generic;
using System.Drawing;
using Atalasoft.Imaging;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Layers;
using Zalrafen.Kernel.Sys;
using Matrix = SlimDX.Matrix;
using Vector2 = SlimDX.Vector2;
using Vector3 = SlimDX.Vector3;
using D3DViewport = SlimDX.Direct3D9.Viewport;

namespace Zalrafen.Kernel.Gfx
{
	/// <summary>
	/// The render context of a frame: the Direct3D device, the render state stacks
	/// (<see cref="VRS"/>) and the engine's graphics state, the viewports of the render setup.
	/// </summary>
	public class VDevice : IDisposableEx
	{
		private readonly VRenderer renderer;
		private VRS vrs;
		private bool isDisposed;
		private Matrix world = Matrix.Identity, view = Matrix.Identity, projection = Matrix.Identity;
		private VTexture rootBackBuffer, rootDepthStencil;
		private CameraGrid cameraGrid;
		private int stencilValue;

		public VDevice(VRenderer renderer, SlimDX.Direct3D9.Device device)
		{
			this.renderer = renderer;
			Device = device;
			vrs = new VRS(this);
		}

		public VRenderer VRenderer { get { return renderer; } }

		/// <summary>The Direct3D device everything is drawn with.</summary>
		public SlimDX.Direct3D9.Device Device { get; private set; }

		/// <summary>The render state stacks (material, textures, transforms, ...).</summary>
		public VRS VRS { get { return vrs; } }

		/// <summary>The engine's state of the draw calls of the current node.</summary>
		public Zalrafen.Kernel.Engine.GfxState GfxState { get; set; } = new Zalrafen.Kernel.Engine.GfxState();

		/// <summary>What the nodes of the frame have set on the graphics state: clip plane and effect filters.</summary>
		public GfxStateTracker GfxStateTracker { get; } = new GfxStateTracker();

		/// <summary>The parameters the device was created with.</summary>
		public DevCreateParams CreateParams { get; set; } = new DevCreateParams();

		/// <summary>What the device can do (render API, texture sizes).</summary>
		public DeviceCaps Caps { get { return VDeviceCaps.Caps2; } }

		/// <summary>The context of the frame rendered now (its pipe); set by the renderer for each frame.</summary>
		public VRenderContext renderContext;

		/// <summary>Draws the gizmos (crosses, boxes, grids) of the frame.</summary>
		public GizmoRenderer gizmoRenderer;

		/// <summary>Builds the post-processing passes of the frame; <see cref="IppEngine"/> runs them.</summary>
		public IppBuilder IppBuilder { get; } = new IppBuilder();

		public IppEngine IppEngine { get; } = new IppEngine();

		/// <summary>The frame of the selected components in the editor.</summary>
		public SelectionHighlight SelectionHighlight { get; } = new SelectionHighlight();

		/// <summary>Size of the window rendered into.</summary>
		public Size RenderWindowSize { get; set; }

		public int SizeX { get { return RenderWindowSize.Width; } }
		public int SizeY { get { return RenderWindowSize.Height; } }

		/// <summary>True while a render target other than the back buffer is set.</summary>
		public bool InRenderTarget { get; set; }

		/// <summary>True while the render passes through filters (post processing).</summary>
		public bool IsFiltered { get; set; }

		/// <summary>Nodes render as if no filter were active.</summary>
		public bool RenderUnfiltered { get; set; }

		/// <summary>True while a layer or render target renders into a viewport of its own.</summary>
		public bool IsViewportNested { get; set; }

		/// <summary>The viewport the current layer renders its result into.</summary>
		public Engine.Viewport ResultViewport { get; set; }

		#region Render setup and viewports

		/// <summary>The render setup of the pipe rendered now, if any.</summary>
		internal VRenderSetup RenderSetup
		{
			get
			{
				MachineManagerInternal mm = MachineManager.LocalInternal;
				if (mm == null || mm.PipeCount == 0) return null;
				var pipe = mm[renderContext != null ? renderContext.PipeIndex : 0];
				return pipe != null ? pipe.RenderSetup : null;
			}
		}

		/// <summary>The whole window.</summary>
		public Engine.Viewport ScreenViewport
		{
			get { return new Engine.Viewport(0, 0, RenderWindowSize.Width, RenderWindowSize.Height); }
		}

		/// <summary>The viewport of the render setup (its design size), the window without one.</summary>
		public Engine.Viewport RenderSetupBaseViewport
		{
			get
			{
				VRenderSetup rs = RenderSetup;
				return rs != null ? rs.GetBaseViewport(this) : ScreenViewport;
			}
		}

		/// <summary>The whole cluster's viewport of the render setup; the base viewport without a setup.</summary>
		public Engine.Viewport RenderSetupClusterViewport
		{
			get
			{
				VRenderSetup rs = RenderSetup;
				return rs != null && rs.RenderSetupConfig != null ? rs.ClusterViewport : RenderSetupBaseViewport;
			}
		}

		/// <summary>The cluster preview's viewport of the render setup; the base viewport without a setup.</summary>
		public Engine.Viewport RenderSetupClusterViewportP
		{
			get
			{
				VRenderSetup rs = RenderSetup;
				return rs != null && rs.RenderSetupConfig != null ? rs.ClusterPreviewViewport : RenderSetupBaseViewport;
			}
		}

		/// <summary>The viewport the engine renders into now.</summary>
		public D3DViewport RealRenderViewport
		{
			get
			{
				int x0, y0, x1, y1;
				Zalrafen.Kernel.Native.NativeRenderer.GetViewport(out x0, out y0, out x1, out y1);
				return new D3DViewport(x0, y0, x1 - x0, y1 - y0);
			}
		}

		/// <summary>The whole render window (the back buffer) as a viewport.</summary>
		public D3DViewport FullViewport
		{
			get { return new D3DViewport(0, 0, RenderWindowSize.Width, RenderWindowSize.Height); }
		}

		/// <summary>The viewport of the broadcast board's preview: the window.</summary>
		public D3DViewport BCPreviewViewport
		{
			get { return new D3DViewport(0, 0, RenderWindowSize.Width, RenderWindowSize.Height); }
		}

		/// <summary>
		/// Sets the viewport; with <paramref name="allowSetup"/> the render setup's current pass moves and
		/// scales it (and the projection modifiers by the two optional viewports).
		/// </summary>
		public void SetViewport(bool allowSetup, Engine.Viewport rootViewport, Engine.Viewport viewport, Engine.Viewport? baseProjMod = null, Engine.Viewport? subProjMod = null)
		{
			VRenderSetup rs = RenderSetup;
			if (rs != null)
			{
				rs.SetViewport(this, allowSetup, rootViewport, viewport, baseProjMod, subProjMod);
			}
			else
			{
				Engine.Rect rect = Engine.Rect.FromSize(viewport.X, viewport.Y, viewport.Width, viewport.Height);
				EngineApi.SetViewport(ref rect);
			}
		}

		#endregion

		#region Transforms

		/// <summary>The object to world matrix of the draw calls.</summary>
		public Matrix World
		{
			get { return world; }
			set { world = value; SetTransformRef(TransformState.World, RenderSetupManipulator.None, ref world); }
		}

		/// <summary>The world to camera matrix of the draw calls.</summary>
		public Matrix View
		{
			get { return view; }
			set { view = value; SetTransformRef(TransformState.View, RenderSetupManipulator.None, ref view); }
		}

		/// <summary>The camera to screen matrix of the draw calls.</summary>
		public Matrix Projection
		{
			get { return projection; }
			set { projection = value; SetTransformRef(TransformState.Projection, RenderSetupManipulator.None, ref projection); }
		}

		/// <summary>
		/// Sets a transform of the draw calls; the current pass of the render setup modifies it as far as
		/// <paramref name="allowedSetup"/> allows.
		/// </summary>
		public void SetTransformRef(TransformState t, RenderSetupManipulator allowedSetup, ref Matrix m)
		{
			VRenderSetup rs = RenderSetup;
			if (rs != null && rs.CurrentPass != null)
			{
				rs.SetTransformRef(this, t, allowedSetup, ref m);
				return;
			}
			if (GfxState == null) return;
			switch (t)
			{
				case TransformState.SlimDxProjection: GfxState.SetCs2Ss(ref m); break;
				case TransformState.SlimDxView: GfxState.SetWs2Cs(ref m); break;
				case TransformState.SlimDxWorld: GfxState.SetMs2Ws(ref m); break;
			}
		}

		/// <summary>The transform as the current pass of the render setup modifies it.</summary>
		public Matrix GetTransform(Matrix m, TransformState t, RenderSetupManipulator allowedSetup, Engine.Viewport? viewport)
		{
			VRenderSetup rs = RenderSetup;
			return rs != null ? rs.GetTransform(m, t, allowedSetup, viewport) : m;
		}

		#endregion

		#region Root surfaces and snapshots

		void UpdateRootSurfaces()
		{
			int sx = Math.Max(1, RenderWindowSize.Width), sy = Math.Max(1, RenderWindowSize.Height);
			if (rootBackBuffer != null && rootBackBuffer.SizeX == sx && rootBackBuffer.SizeY == sy) return;
			rootBackBuffer?.Dispose();
			rootDepthStencil?.Dispose();
			CreateTexturePara c = new CreateTexturePara(CreateTextureFlag.RenderTargetColor, sx, sy, Engine.PixelFormat.A8R8G8B8);
			rootBackBuffer = new VTexture(ref c, IntPtr.Zero, 0);
			CreateTexturePara d = new CreateTexturePara(CreateTextureFlag.RenderTargetDepthStencil, sx, sy, Engine.PixelFormat.D24X8);
			rootDepthStencil = new VTexture(ref d, IntPtr.Zero, 0);
		}

		/// <summary>The back buffer and depth buffer of the window (made at the window's size).</summary>
		public void GetRootSurfaces(out VTexture renderTarget, out VTexture depthStencil)
		{
			UpdateRootSurfaces();
			renderTarget = rootBackBuffer;
			depthStencil = rootDepthStencil;
		}

		public VTexture GetRootBackBuffer()
		{
			UpdateRootSurfaces();
			return rootBackBuffer;
		}

		/// <summary>Raised before the frame is presented (snapshots read the back buffer then).</summary>
		public event EventHandler BeforeDevicePresent;

		public void OnBeforeDevicePresent() { BeforeDevicePresent?.Invoke(this, EventArgs.Empty); }

		/// <summary>
		/// A copy of the last frame: the production target of the render setup of <paramref name="pipeIndex"/>
		/// (or of the current pipe), else the window's back buffer.
		/// </summary>
		public AtalaImage SnapshotAI(int? pipeIndex = null)
		{
			int width, height;
			byte[] pixels = SnapshotPixels(out width, out height, pipeIndex);
			unsafe
			{
				fixed (byte* p = pixels)
					return new AtalaImage((IntPtr)p, width, height, Atalasoft.Imaging.PixelFormat.Pixel32bppBgra);
			}
		}

		/// <summary>The pixels of the last frame (see <see cref="SnapshotAI"/>): rows of 32-bit BGRA, top to bottom.</summary>
		public byte[] SnapshotPixels(out int width, out int height, int? pipeIndex = null)
		{
			VTexture source = null;
			MachineManagerInternal mm = MachineManager.LocalInternal;
			if (mm != null && mm.PipeCount > 0)
			{
				var pipe = mm[pipeIndex ?? (renderContext != null ? renderContext.PipeIndex : 0)];
				if (pipe != null && pipe.RenderSetup != null) source = pipe.RenderSetup.GetLastFrameSnapshot();
			}
			if (source == null || !source.IsValid) source = GetRootBackBuffer();

			width = source.SizeX;
			height = source.SizeY;
			byte[] pixels = new byte[width * height * 4];
			unsafe
			{
				fixed (byte* p = pixels)
					EngineApi.ReadTextureUnorm8(source.Handle, (IntPtr)p, width * 4, width, height);
			}
			return pixels;
		}

		#endregion

		#region Drawing helpers

		/// <summary>Each call gives the next stencil reference value (1..255, then 1 again).</summary>
		public int GetNextStencilValue()
		{
			stencilValue = stencilValue % 255 + 1;
			return stencilValue;
		}

		/// <summary>Draws a line of text at a pixel position of the current target, colour as ARGB.</summary>
		public void DrawText(string text, int x, int y, int argb)
		{
			if (string.IsNullOrEmpty(text)) return;
			EngineApi.DrawText(text, x, y, (uint)argb);
		}

		/// <summary>Draws the text for the left eye at (x0, y0) and, in stereo, for the right eye at (x1, y1).</summary>
		public void DrawTextStereo(string text, int x0, int y0, int x1, int y1, int argb)
		{
			DrawText(text, x0, y0, argb);
			if (IppBuilder.EyeCount > 1) DrawText(text, x1, y1, argb);
		}

		/// <summary>Draws the learning edition's mark: the unit square moved and scaled by <paramref name="m"/> in the base viewport.</summary>
		public void DrawPLE(Matrix m)
		{
			Engine.Viewport vp = RenderSetupBaseViewport;
			Vector3 a = Vector3.TransformCoordinate(new Vector3(-1, 1, 0), m);
			Vector3 b = Vector3.TransformCoordinate(new Vector3(1, -1, 0), m);
			int x0 = vp.X + (int)((a.X + 1) * 0.5f * vp.Width), y0 = vp.Y + (int)((1 - a.Y) * 0.5f * vp.Height);
			int x1 = vp.X + (int)((b.X + 1) * 0.5f * vp.Width), y1 = vp.Y + (int)((1 - b.Y) * 0.5f * vp.Height);
			FillRect(new Engine.Rect(Math.Min(x0, x1), Math.Min(y0, y1), Math.Max(x0, x1), Math.Max(y0, y1)), 0x40FFFFFF);
			DrawText("ZALRAFEN PLE", (x0 + x1) / 2 - 40, (y0 + y1) / 2 - 6, Color.White.ToArgb());
		}

		void FillRect(Engine.Rect r, uint argb)
		{
			VTexture target = vrs.RenderTarget.GetTopRenderTarget() ?? GetRootBackBuffer();
			EngineApi.BeginColorFill(target.Handle);
			EngineApi.DoColorFill(r, argb);
			EngineApi.EndColorFill();
		}

		/// <summary>Marks the touch points of the frame: end of frame white, intermediate yellow, missing red, extrapolated blue.</summary>
		public void DrawTouchDiagnostics(List<Vector2> endFramePoints, List<Vector2> intermediatePoints, List<Vector2> missingPoints, List<Vector2> extrapolatedPoints)
		{
			Engine.Viewport vp = RenderSetupBaseViewport;
			DrawPoints(vp, endFramePoints, 0xFFFFFFFF);
			DrawPoints(vp, intermediatePoints, 0xFFFFFF00);
			DrawPoints(vp, missingPoints, 0xFFFF0000);
			DrawPoints(vp, extrapolatedPoints, 0xFF0000FF);
		}

		void DrawPoints(Engine.Viewport vp, List<Vector2> points, uint argb)
		{
			if (points == null) return;
			foreach (Vector2 p in points)
			{
				// Touch positions are relative (0..1) to the viewport.
				int x = vp.X + (int)(p.X * vp.Width), y = vp.Y + (int)(p.Y * vp.Height);
				FillRect(new Engine.Rect(x - 2, y - 2, x + 3, y + 3), argb);
			}
		}

		/// <summary>Draws the bounding box of every node below <paramref name="absNode"/> as a gizmo box.</summary>
		public void RenderAbsBoundingBoxes(VDevice device, IAbsBase absNode)
		{
			AbsNodeBase node = absNode as AbsNodeBase;
			if (node == null || gizmoRenderer == null) return;
			SlimDX.BoundingBox? box = AbsNodeBase.CalculateAABBBoundingBox(node);
			if (box == null) return;
			Vector3 size = box.Value.Maximum - box.Value.Minimum;
			Vector3 center = (box.Value.Maximum + box.Value.Minimum) * 0.5f;
			Matrix m = Matrix.Scaling(size * 0.5f) * Matrix.Translation(center);
			Matrix44A m44 = Matrix44A.FromSlim(ref m);
			gizmoRenderer.Render(GizmoRenderer.ObjectId.Box, ref m44, 0xFFFFFF00);
		}

		/// <summary>In the editor: frames the selected components over the layer of <paramref name="absNode"/>.</summary>
		public void RenderSceneEditingOverlay(IAbsBase absNode)
		{
			IAbsViewport viewport = absNode as IAbsViewport;
			if (viewport != null) SelectionHighlight.Render(this, viewport);
		}

		/// <summary>Draws the horizon grid of the free flight camera.</summary>
		public void RenderCameraGrid(VRenderer renderer, AbsNode cameraAbsNode, List<GfxState> stateCache)
		{
			if (cameraGrid == null) cameraGrid = new CameraGrid();
			cameraGrid.Render(this, cameraAbsNode, stateCache);
		}

		#endregion

		public event EventHandler DeviceLost;
		public event EventHandler DeviceReset;
		public event EventHandler DeviceDestroyed;

		public void OnDeviceLost() { DeviceLost?.Invoke(this, EventArgs.Empty); }
		public void OnDeviceReset() { vrs.Reset(true); DeviceReset?.Invoke(this, EventArgs.Empty); }

		public bool IsDisposed { get { return isDisposed; } }
		public event EventHandler Disposed;

		public void Dispose()
		{
			if (isDisposed) return;
			isDisposed = true;
			DeviceDestroyed?.Invoke(this, EventArgs.Empty);
			cameraGrid?.ReleaseResources();
			gizmoRenderer?.Dispose();
			IppEngine.Destroy();
			rootBackBuffer?.Dispose();
			rootDepthStencil?.Dispose();
			Device?.Dispose();
			Disposed?.Invoke(this, EventArgs.Empty);
		}
	}
}
