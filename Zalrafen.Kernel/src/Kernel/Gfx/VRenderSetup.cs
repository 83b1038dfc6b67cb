/*
 * Manages one render pipe's off-screen rendering. Scenes are drawn into a design-size colour
 * target between RenderBegin and RenderEnd. RenderFinalBlit then copies that image into a
 * production-size texture, per pass, through warp and mask shaping, or as one stretch. It stamps
 * licence branding and an optional progress display onto that texture and blits it, zoomed and
 * framed by a border colour, onto the viewport and preview targets. SetPassesFromConfig must run
 * first: it picks the technique, sizes both targets, builds the pass list and the cluster mask
 * overlay, and derives the factors the touch mappers use between machine and cluster coordinates.
 * While a pass is current, transform and viewport calls are routed through it.
 */
using SlimDX;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Sys;
using static Zalrafen.Kernel.Sys.MachineManagerInternal;
using ss = Zalrafen.Kernel.Sys.MachineManager;
using Zalrafen.Config;
using Zalrafen.Config.Shaping;
using Zalrafen.Kernel.Tools;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx.Tesselation;
using static Zalrafen.Kernel.Sys.AltonaLite;
using System.ComponentModel;
using Zalrafen.Kernel.Layers;
using static Zalrafen.Kernel.Input.DeviceMultiTouch;
using Zalrafen.Kernel.Input;
using System.Runtime.InteropServices;
using static Zalrafen.Kernel.Sys.ProjectConfig;
using Zalrafen.License;
using Zalrafen.License.Flow;
using System.Linq;
using Zalrafen.Kernel.IO;
using Zalrafen.Utilities;
using Zalrafen.Kernel.Gfx;
using static Zalrafen.Video.VideoPipe;
using Point = System.Windows.Point;
using Vector2 = SlimDX.Vector2;
using Vector4 = Zalrafen.Kernel.Engine.Vector4;

namespace Zalrafen.Kernel.Gfx
{
	[Localizable(false)]
	class VRenderSetup : IAbsViewport, IRunlevel
	{
		#region PerfMon Tokens

		static Tools.PerfMon.Token RenderSetupBeginToken = new Tools.PerfMon.Token("R:RenderSetupBegin", 0xff00bf60);
		static Tools.PerfMon.Token RenderSetupEndToken = new Tools.PerfMon.Token("R:RenderSetupEnd", 0xff60bf00);

		#endregion

		#region Local data

		/// <summary>
		/// Render device set through UpdateDevice; RenderBegin throws while it is still null.
		/// </summary>
		VDevice device;
		/// <summary>
		/// Device used for warp painting; it also owns the test pattern that UpdateDevice rebuilds
		/// whenever the device changes.
		/// </summary>
		Config.Shaping.wDevice shapingDevice;
		Config.Shaping.wTestPattern testPattern;
		Config.Shaping.wDocument activeShaping;
		/// <summary>
		/// One entry per pass definition of the active configuration, filled by SetPassesFromConfig
		/// through AddPass and emptied by Clear.
		/// </summary>
		List<IRenderSetupPass> passes = new List<IRenderSetupPass>();
		IRenderSetup activeRSConfig;
		/// <summary>
		/// Starts as NoSetup: in that state RenderBegin draws straight into the screen viewport and
		/// RenderFinalBlit only collects branding results. SetPassesFromConfig replaces it.
		/// </summary>
		VRenderSetupTechnique renderTech = VRenderSetupTechnique.kRSTechnique_NoSetup;
		VRenderSetupMode setupMode = VRenderSetupMode.kSetupMode_PrimaryScreenOnline;
		IRenderSetupPass currentPass;
		VRenderTouchSetup touchAreaSetup;
		/// <summary>
		/// When true, SetTransformRef and SetViewport bypass the current pass and set device state
		/// directly.
		/// </summary>
		bool autoSetupMode;
		/// <summary>
		/// Size of sfDesign. In PrimaryScreenMulti mode it is divided by the same power of two as
		/// the production size.
		/// </summary>
		int designResX;
		int designResY;
		int productionResX;
		int productionResY;
		/// <summary>
		/// Colour target the scene is drawn into between RenderBegin and RenderEnd; RenderFinalBlit
		/// copies it into rtProduction.
		/// </summary>
		VTexture sfDesign;
		/// <summary>
		/// Production-size texture that receives the copied or shaped design image, the branding
		/// and the progress display; it is the source of both final blits and of snapshots.
		/// </summary>
		VTexture rtProduction;
		/// <summary>
		/// Bytes added to the resource manager's count in InitD3D and subtracted again in
		/// DestroyD3D before being reset to zero.
		/// </summary>
		long gpuMemUsage;

		Engine.Viewport viewport; // in device pixel space, over design size

		static CustomVertex.PositionTextured[] quad = new CustomVertex.PositionTextured[4];
		/// <summary>
		/// Lazily built blit states shared by all instances and indexed by a BlitStateType flag
		/// mix; three flags give values 0 to 7, so eight slots cover every combination.
		/// </summary>
		static GfxState[] BlitState = new GfxState[8];
		/// <summary>
		/// Flag bits combined in BlitWithBorder to pick a BlitState slot; Max equals the slot
		/// count.
		/// </summary>
		[Flags]
		enum BlitStateType
		{
			None = 0,
			ShowAlpha = 1 << 0,
			FilterLinear = 1 << 1,
			Premultiply = 1 << 2,
			Max = 1 << 3,
		}
		public static PerfMon.Token BlitToken = new PerfMon.Token("!Blit", 0xff8080ff);

		/// <summary>
		/// Shared four-vertex quad reloaded on every BlitWithBorder call; it is created on first
		/// use and destroyed in DestroyD3D.
		/// </summary>
		static GeometryHandle BlitGeo;

		/// <summary>
		/// Zoom and translation written by UpdateViewportZooming and read by ScaleView. They are
		/// static, so the last update before a blit applies to every instance.
		/// </summary>
		static float ViewScaleX, ViewScaleY;
		static float ViewTransX, ViewTransY;

		// cluster to machinespace transformation (for touch)
		double m2cXScale = 1.0, m2cYScale = 1.0, m2cXOff, m2cYOff;
		/// <summary>
		/// Filled in SetPassesFromConfig. The offsets are divided by viewport widths and heights,
		/// so the mappings work on coordinates given as fractions of a viewport.
		/// </summary>
		double c2mXScale = 1.0, c2mYScale = 1.0, c2mXOff, c2mYOff;

		/// <summary>
		/// Describes rtProduction and its full rectangle; InitD3D sets its texture and
		/// SetPassesFromConfig its rectangle.
		/// </summary>
		BlitInfo biProduction = new BlitInfo();

		CustomVertex.PositionOnly[] tnAreaQuad = new CustomVertex.PositionOnly[4];
		/// <summary>
		/// Orthographic projections built in CreateOverlay: one over this machine's cluster
		/// rectangle, one over a 0 to 100 square for the thumbnail frame.
		/// </summary>
		Matrix overlayProj, thumbnailProj;
		GeometryHandle overlayGeo, thumbGeo;
		GfxState overlayState;

		/// <summary>
		/// Held by BlitTexture while it writes rtProduction and tried by ProvideSnapshot while it
		/// copies it, so a snapshot never sees a half-written frame.
		/// </summary>
		object SnapshotLock = new object();
		VTexture snapshotSf;

		#endregion

		/// <summary>
		/// Scales destRect into view space, clips it to the target size sx by sy and shrinks
		/// srcRect by the same proportion, so the visible part keeps its texel mapping. Nothing is
		/// drawn when the scaled rectangle is off target or empty after clipping.
		/// </summary>
		public static void StretchRectScale(TextureHandle src, Rect srcRect, TextureHandle dest, Rect destRect, int filter, int sx, int sy)
		{
			Rect da = ScaleView(destRect);
			Rect sa = srcRect;

			if (da.x1 <= 0 || da.y1 <= 0 || da.x0 >= sx || da.y0 >= sy)
			{
				return; // early exit, not visible
			}
			// Example: srcRect x 0 to 200 scaled to da x -100 to 300 (width 400). The 100 hidden
			// pixels are 100 * 200 / 400 = 50 source texels, so sa.x0 becomes 50 and da.x0 becomes
			// 0. Integer division truncates.
			if (da.x0 < 0)
			{
				sa.x0 = (0 - da.x0) * sa.SizeX / da.SizeX + srcRect.x0;
				da.x0 = 0;
			}
			// Here sx - da.x1 is negative, so the source right edge moves left by the proportional
			// amount of the overhang.
			if (da.x1 > sx)
			{
				sa.x1 = (sx - da.x1) * sa.SizeX / da.SizeX + srcRect.x1;
				da.x1 = sx;
			}

			if (da.y0 < 0)
			{
				sa.y0 = (0 - da.y0) * sa.SizeY / da.SizeY + srcRect.y0;
				da.y0 = 0;
			}
			if (da.y1 > sy)
			{
				sa.y1 = (sy - da.y1) * sa.SizeY / da.SizeY + srcRect.y1;
				da.y1 = sy;
			}
			// Clipping can leave a degenerate rectangle, which is skipped instead of being passed
			// to StretchRect.
			if (da.IsPositive)
			{
				EngineApi.StretchRect(src, sa, dest, da, filter);
			}
		}

		/// <summary>
		/// Builds the static view transform from the current zoom and scroll so that scaling
		/// happens about the centre of an sx by sy area.
		/// </summary>
		void UpdateViewportZooming(int sx, int sy)
		{
			ViewScaleX = Math.Max(0, ViewControl.ZoomX);

			if (SetupMode == VRenderSetupMode.kSetupMode_PrimaryScreenOnline)
			{
				ViewScaleY = Math.Max(0, ViewControl.ZoomY);
			}
			else
			{
				// Outside PrimaryScreenOnline mode the vertical zoom is divided by the local pixel
				// aspect, so non-square output pixels keep the image proportions.
				ViewScaleY = Math.Max(0, ViewControl.ZoomY / ss.Local.PixelAspectTemp);
			}

			ViewTransX = -ViewControl.ScrollX;
			ViewTransY = -ViewControl.ScrollY;

			// Centres the zoom. Example: sx 1000, scale 0.5, no scroll gives a translation of 250,
			// so x 0 to 1000 lands on 250 to 750.
			ViewTransX += (1 - ViewScaleX) * .5f * sx;
			ViewTransY += (1 - ViewScaleY) * .5f * sy;
		}

		/// <summary>
		/// Applies the static zoom and translation to each edge and rounds to whole pixels; the
		/// input rectangle itself is not changed.
		/// </summary>
		static Rect ScaleView(Rect a)
		{
			return new Rect()
			{
				x0 = (int)Math.Round((a.x0 * ViewScaleX + ViewTransX)),
				y0 = (int)Math.Round((a.y0 * ViewScaleY + ViewTransY)),
				x1 = (int)Math.Round((a.x1 * ViewScaleX + ViewTransX)),
				y1 = (int)Math.Round((a.y1 * ViewScaleY + ViewTransY))
			};
		}

		/// <summary>
		/// Draws src scaled into dst.Rect of dst's texture after view zooming, fills the area
		/// around it with the border colour, and picks a cached blit state matching the alpha,
		/// filter and premultiply needs. It returns without drawing when dst or its texture is
		/// missing or invalid, or the rectangle has no height.
		/// </summary>
		static unsafe void BlitWithBorder(
			VRenderer renderer,
			VRenderContext context, 
			BlitInfo src, 
			BlitInfo dst, 
			Color4? borderColor, 
			bool showAlpha, 
			bool preview)
		{
			if (dst == null) return;
			if (dst.Texture == null || !dst.Texture.IsValid) return;
			if (dst.Rect.Width < 0 || dst.Rect.Height <= 0) return;

			Rect vrect = ScaleView(new Rect(dst.Rect));

			// Four bands are filled: full-width strips above and below the image, and left and
			// right strips limited to the image's visible height so no corner is filled twice.
			// Bands that are empty after zooming are skipped.
			if (borderColor != null)
			{
				uint c = (uint)borderColor.Value.ToArgb();
				int sx = dst.Texture.SizeX;
				int sy = dst.Texture.SizeY;

				// Clamps the side strips to the texture so a zoomed image that extends past the
				// top or bottom does not give them negative size.
				int iymin = Math.Max(0, vrect.y0);
				int iymax = Math.Min(sy, vrect.y1);

				Rect r0 = new Rect(0, 0, sx, vrect.y0);
				Rect r1 = new Rect(0, vrect.y1, sx, sy);
				Rect r2 = new Rect(0, iymin, vrect.x0, iymax);
				Rect r3 = new Rect(vrect.x1, iymin, sx, iymax);

				EngineApi.BeginColorFill(dst.Texture.Handle);
				if(r0.IsPositive) EngineApi.DoColorFill(r0, c);
				if (r1.IsPositive) EngineApi.DoColorFill(r1, c);
				if (r2.IsPositive) EngineApi.DoColorFill(r2, c);
				if (r3.IsPositive) EngineApi.DoColorFill(r3, c);
				EngineApi.EndColorFill();
			}

			BlitStateType blitStateType = BlitStateType.None;

			if (showAlpha)
			{
				blitStateType = BlitStateType.ShowAlpha;
			}

			// Sampling is linear while the relative zoom is 1 or less and point-sampled when
			// magnified, so enlarged pixels stay sharp.
			if (ViewControl.ZoomXRel <= 1)
			{
				blitStateType |= BlitStateType.FilterLinear;
			}

			// Premultiplication is applied only to the preview blit and only when this pipe's
			// video output is configured for premultiplied graphics alpha.
			if (preview && ss.LocalInternal[context.PipeIndex].GetVideoOut().GetAlphaOutput() == StreamInfo.AlphaOutputEnum.Graphics_premult)
			{
				blitStateType |= BlitStateType.Premultiply;
			}


			if (BlitGeo.IsNull) BlitGeo = EngineApi.CreateGeometry();

			// The state for this flag combination is built once; later calls only swap the texture
			// and set it.
			if (BlitState[(int)blitStateType] == null)
			{
				var s = new GfxState();
				BlitState[(int)blitStateType] = s;

				s.DepthTestEnable = false;
				s.DepthWriteEnable = false;
				s.CullMode = CullMode.None;

				s.SetTexture(0, TextureHandle.Dummy);

				s.BlendEnable = false;
				s.AlphaTestEnable = false;
				s.LightEnable = false;

				// Alpha display uses a special shader; otherwise a fixed stage replaces the colour
				// with the texture, optionally premultiplied.
				if ((blitStateType & BlitStateType.ShowAlpha) != 0)
				{
					s.ShaderControl = ShaderControlMode.Special;
					s.SpecialShader = SpecialShaderMode.Show_Alpha;
				}
				else
				{
					TexturePara tex = new TexturePara()
					{
						ColorOp = TexOperation.Replace,
						ColorTarget = TexTarget.Current,
						AlphaTarget = TexTarget.Diffuse,
						Type = TexType.Dim2D
					};

					if ((blitStateType & BlitStateType.Premultiply) != 0)
					{
						tex.ColorPrep = TexPreparation.Premul;
					}

					s.ShaderControl = ShaderControlMode.Fixed;
					s.SetTextureStages(0, ref tex);
				}

				// Inside this block ss is the local sampler settings, not the MachineManager
				// alias.
				SamplerPara ss = new SamplerPara();

				ss.Init();

				ss.AddressU = ss.AddressV = TexAddress.Clamp;
				// Clamp addressing stops edge texels from wrapping in from the opposite side.
				ss.MinFilter = ss.MaxFilter = (blitStateType & BlitStateType.FilterLinear) != 0 ? TexFilter.Linear : TexFilter.Point;

				s.SetSampler(0, ref ss);

				s.MtxMs2Ws = Matrix44.Identity;
				s.MtxWs2Cs = Matrix44.Identity;
				s.MtxCs2Ss = Matrix44.Identity;
			}

			// The render target viewport spans the whole destination texture; placement comes from
			// the vertex positions, not from the viewport.
			TargetPara tp = new TargetPara();

			tp.ColorBuffer0 = dst.Texture.Handle;
			tp.Viewport = new Rect(0, 0, dst.Texture.SizeX, dst.Texture.SizeY);

			EngineApi.BeginTarget(ref tp);

			// The cached state is shared, so its texture slot is overwritten with this call's
			// source before Set.
			BlitState[(int)blitStateType].SetTexture(0, src.Texture.Handle);
			BlitState[(int)blitStateType].Set();

			GeometryPara gp = new GeometryPara();

			gp.UpdatePattern = BufferUpdatePattern.Dynamic_StaticDraw;
			gp.Flags = GeometryParaFlags.Initial;
			gp.Topology = Topology.TriangleStrip;
			gp.VertexFormat = BlitState[(int)blitStateType].RequiredVertexFormat;
			gp.VertexCount = 4;

			// Converts pixel edges to clip space, where the texture width spans 2 units.
			float onePixelX = 1.0f / dst.Texture.SizeX;
			float onePixelY = 1.0f / dst.Texture.SizeY;

			FRect r = new FRect();

			// Example: dst 1000 by 500 and vrect 0,0,1000,500 give r x -1 to 1 and r.y0 =
			// 500/500*2-1 = 1, r.y1 = -1. Storing y1 in r.y0 and negating later puts the pixel top
			// at clip-space top.
			r.x0 = vrect.x0 * onePixelX * 2 - 1f;
			r.y0 = vrect.y1 * onePixelY * 2 - 1f;
			r.x1 = vrect.x1 * onePixelX * 2 - 1f;
			r.y1 = vrect.y0 * onePixelY * 2 - 1f;

			// One texel is 1/size in these units, which is half a pixel because the clip range
			// spans 2.
			if (renderer.Device.Caps.Api == Engine.RenderApi.kRenderApi_D3D9)
			{
				// d3d9 needs a texel adjustment to get pixel accurate blitting
				r.x0 -= onePixelX;
				r.y0 -= onePixelY;
				r.x1 -= onePixelX;
				r.y1 -= onePixelY;
			}

			// The vertex layout follows what the cached state requires; any other format leaves
			// the geometry unloaded.
			switch (gp.VertexFormat)
			{
				case VertexFormat.PositionTextured:
					{
						VertexPT* v;
						BlitGeo.BeginLoad(ref gp, (void**)&v, null, null);
						// Strip order is bottom-left, bottom-right, top-left, top-right, which is
						// why v[3] and v[2] are written out of sequence; texture v is 1 at the
						// bottom.
						v[0].Set(r.x0, -r.y0, 0.5f, 0, 1);
						v[1].Set(r.x1, -r.y0, 0.5f, 1, 1);
						v[3].Set(r.x1, -r.y1, 0.5f, 1, 0);
						v[2].Set(r.x0, -r.y1, 0.5f, 0, 0);
						BlitGeo.EndLoad();
					}
					break;

				case VertexFormat.PositionNormalTextured:
					{
						VertexPNT* v;
						BlitGeo.BeginLoad(ref gp, (void**)&v, null, null);
						v[0].Set(r.x0, -r.y0, 0.5f, 0, 0, 1, 0, 1);
						v[1].Set(r.x1, -r.y0, 0.5f, 0, 0, 1, 1, 1);
						v[3].Set(r.x1, -r.y1, 0.5f, 0, 0, 1, 1, 0);
						v[2].Set(r.x0, -r.y1, 0.5f, 0, 0, 1, 0, 0);
						BlitGeo.EndLoad();
					}
					break;
			}

			BlitGeo.Draw();

			EngineApi.EndTarget();
		}

		/// <summary>
		/// Fills rtProduction from sfDesign for the active setup and stamps branding on each
		/// written region. Without a setup it only brands the whole production texture. Exceptions
		/// are caught and dropped, so the frame continues without this step.
		/// </summary>
		void BlitTexture(BrandingControl brandingControl)
		{
			try
			{
				if (activeRSConfig != null && renderTech != VRenderSetupTechnique.kRSTechnique_NoSetup)
				{
					// Held while rtProduction is written so ProvideSnapshot cannot copy it at the
					// same time.
					Monitor.Enter(SnapshotLock);
					try
					{
						// Only multipass setups on the primary screen copy pass by pass or shape;
						// every other case is one full-texture stretch.
						if (renderTech == VRenderSetupTechnique.kRSTechnique_MultiPass && setupMode == VRenderSetupMode.kSetupMode_PrimaryScreenOnline)
						{
							// Applying the device render state and registering the shaping
							// document prepares the shaping device before ShapeTexture paints.
							if (ShapingConfig != null)
							{
								Device.VRS.Apply();
								shapingDevice.RegisterDeviceUser(ShapingConfig);
							}

							System.Collections.Generic.List<VRenderPassDefinition> productionPassDefinitions = activeRSConfig.ProductionPassDefinitions;
							VRenderPassDefinition designPassDefiniton = activeRSConfig.DesignPassDefinitions[0];

							int dspx = designPassDefiniton.PassPositionX;
							int dspy = designPassDefiniton.PassPositionY;

							if (productionPassDefinitions != null)
							{
								// Shaping handles every pass it matches; the plain per-pass copy
								// runs only when ShapeTexture reports that nothing was shaped.
								if (!ShapeTexture(productionPassDefinitions, designPassDefiniton))
								{
									foreach (VRenderPassDefinition productionPassDef in productionPassDefinitions)
									{
										// Disabled passes are neither copied nor branded, so their
										// production area keeps earlier content.
										if (productionPassDef.Disabled) continue;

										// Both rectangles are relative to the first design pass.
										// The design region sits at the pass position; the
										// production region is shifted back by the pass offset.
										// Example: position 1920, offset 100, design pass at 0
										// copies design x 1920 to production x 1820.
										Rect da = Rect.FromSize(
											productionPassDef.PassPositionX - dspx,
											productionPassDef.PassPositionY - dspy,
											productionPassDef.PassResolutionX,
											productionPassDef.PassResolutionY);

										Rect sa = Rect.FromSize(
											productionPassDef.PassPositionX - productionPassDef.PassOffsetX - dspx,
											productionPassDef.PassPositionY - productionPassDef.PassOffsetY - dspy,
											productionPassDef.PassResolutionX,
											productionPassDef.PassResolutionY);

										EngineApi.StretchRect(sfDesign.Handle, da, rtProduction.Handle, sa);

										brandingControl.BrandScreen(rtProduction, sa);
									}
								}
							}
						}
						else
						{
							// Both textures are stretched whole; branding below only runs when a
							// brand is needed.
							EngineApi.StretchRect(sfDesign.Handle, rtProduction.Handle);

							if (brandingControl.NeedBranding)
							{
								System.Collections.Generic.List<VRenderPassDefinition> productionPassDefinitions = activeRSConfig.ProductionPassDefinitions;
								VRenderPassDefinition designPassDefiniton = activeRSConfig.DesignPassDefinitions[0];

								int dspx = designPassDefiniton.PassPositionX;
								int dspy = designPassDefiniton.PassPositionY;

								if (productionPassDefinitions != null)
								{
									foreach (VRenderPassDefinition productionPassDef in productionPassDefinitions)
									{
										Rect r = Rect.FromSize(
											productionPassDef.PassPositionX - dspx,
											productionPassDef.PassPositionY - dspy,
											productionPassDef.PassResolutionX,
											productionPassDef.PassResolutionY);

										brandingControl.BrandScreen(rtProduction, r);
									}
								}
								else
								{
									// Without pass definitions an empty rectangle is passed, which
									// BrandScreen widens to the whole texture.
									brandingControl.BrandScreen(rtProduction, new Rect());
								}
							}
						}
					}
					finally
					{
						Monitor.Exit(SnapshotLock);
					}
				}
				else
				{
					// No active setup: only branding over the full production texture.
					brandingControl.BrandScreen(rtProduction, new Rect());
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Paints each pass that has a matching shaping output with warp groups: the design region
		/// is copied into a temporary texture, warp groups draw it into the pass's production
		/// region, and optional test pattern and editor overlay are added. Returns true if any
		/// output was painted, false when shaping is off, unlicensed or matches nothing.
		/// </summary>
		bool ShapeTexture(System.Collections.Generic.List<VRenderPassDefinition> passDefs, VRenderPassDefinition dsgnPass)
		{
			// Shaping is skipped entirely unless at least one of warp, mask, edge or test pattern
			// is enabled.
			if (ShapingConfig == null || 
				(!ShapingConfig.WarpEnable && !ShapingConfig.MaskEnable && !ShapingConfig.EdgeEnable && !ShapingConfig.TestPattern.Enable))
			{
				return false;
			}

			MachineManagerInternal mm = ss.LocalInternal;

			// Both the warp and edge licence checks must report working; otherwise the caller
			// falls back to plain copying.
			if (!mm.UpdateIsWorking(LicDetail.Warp) || !mm.UpdateIsWorking(LicDetail.Edge))
			{
				return false;
			}

			if (ShapingConfig.TestPattern.Enable)
			{
				testPattern.Update(ShapingConfig.TestPattern, Zalrafen.Kernel.Sys.MachineManager.LocalInternal.Renderer.ClusterFrameCounter);
			}

			ShapingConfig.ShapeEditorFrameWatchdog();

			bool shaped = false;

			// Source and destination rectangles are derived as in BlitTexture: design region at
			// the pass position, production region shifted back by the pass offset.
			foreach (VRenderPassDefinition pdef in passDefs)
			{
				Rect pdrect = Rect.FromSize(
					pdef.PassPositionX - dsgnPass.PassPositionX,
					pdef.PassPositionY - dsgnPass.PassPositionY,
					pdef.PassResolutionX,
					pdef.PassResolutionY);

				Rect pcsrect = Rect.FromSize(
					pdef.PassPositionX - pdef.PassOffsetX - dsgnPass.PassPositionX,
					pdef.PassPositionY - pdef.PassOffsetY - dsgnPass.PassPositionY,
					pdef.PassResolutionX,
					pdef.PassResolutionY);

				foreach (wOutput output in ShapingConfig.Outputs)
				{
                    // Outputs are matched to passes by GUID; an output without warp groups leaves
                    // the pass to the plain copy only if no other pass is shaped.
                    if (output.WarpGroups.Count > 0 && output.GUID == pdef.GUID)
                    {
                        shaped = true;

                        wDocument dc = ShapingConfig;
                        bool gui = dc.ShapeEditorConnection;

                        // if the editor was closed, reload renderSetup
                        if (!gui && lastEditor)
                        {
                            // Set on the first shaped frame after the editor connection drops from
                            // true to false; lastEditor keeps the previous frame's state for this
                            // comparison.
                            ss.LocalInternal.RequireRenderSetupReload = true;
                        }

                        lastEditor = gui;

                        // Editor graphics are suppressed on outputs whose projector GUI is
                        // disabled, even while the editor is connected.
                        if (!output.EnableProjectorGui)
                        {
                            gui = false;
                        }

                        foreach (wGroup g in output.WarpGroups)
                        {
                            g.Update(shapingDevice, false);
                        }

                        // When the machine's highest RGB format is not 8-bit ARGB, the
                        // intermediate texture uses a 16-bit linear format and warp groups are
                        // told to force RGB.
                        TexFlags texFlags = 0;
                        Boolean forcedRgb = false;

                        if (ss.LocalInternal.HighestRgbFormat != PixelFormat.A8R8G8B8)
                        {
                            texFlags = TexFlags.Linear16;
                            forcedRgb = true;
                        }

                        Rect outputSize = new Rect(0, 0, output.Pos.SizeX, output.Pos.SizeY);

                        // A temporary render target the size of the output receives this pass's
                        // design region scaled to fit; it is recycled at the end of the loop.
                        TextureHandle th = shapingDevice.CreateTexture(output.Pos.SizeX, output.Pos.SizeY, TexFlags.RenderTarget | texFlags);
                        EngineApi.StretchRect(sfDesign.Handle, pdrect, th, outputSize);

                        if (dc.TestPattern.Enable & gui)
                        {
                            testPattern.Paint(th, output);
                        }

                        // Warp painting is skipped only when solo mode is on, this output is not
                        // the current one, the editor GUI is active and the HUD is shown; any of
                        // these being false allows it.
                        bool allowWarpPaint = !dc.SoloEnable || dc.CurrentOutput == output || !gui || !dc.GuiHud;

                        // The production region is cleared to white only when the white background
                        // option, painting and the HUD are all on; otherwise to opaque black.
                        Vector4 clr = (dc.WhiteBackground & allowWarpPaint) && dc.GuiHud ? new Vector4(1, 1, 1, 1) : new Vector4(0, 0, 0, 1);

                        shapingDevice.BeginTarget(rtProduction.Handle, pcsrect, clr);

                        if (allowWarpPaint)
                        {
                            // Groups are painted from last to first, each with its camera
                            // projection applied to the shaping device first.
                            for (int i = output.WarpGroups.Count - 1; i >= 0; i--)
                            {
                                wGroup g = output.WarpGroups[i];

                                Matrix p = g.GetCamProjectionMatrix();
                                shapingDevice.TransformMatrix(ref p);

                                g.Paint(th, false, forcedRgb);
                            }
                        }

                        if (dc.CurrentLayer != null & gui && dc.GlobalProjectorGui != wDocument.ProjectorGui.None &&
                            dc.CurrentLayer.Group.Output == output && dc.GuiHud)
                        {
                            // Maps clip space to pixels of the pass region. Example: SizeX 1920
                            // maps x -1 to 0 and x 1 to 1920; y is flipped so y 1 becomes 0 and y
                            // -1 becomes SizeY.
                            Matrix off = Matrix.Identity;

                            off.M11 = pcsrect.SizeX * 0.5f;
                            off.M41 = pcsrect.SizeX * 0.5f;
                            off.M22 = -pcsrect.SizeY * 0.5f;
                            off.M42 = pcsrect.SizeY * 0.5f;

                            shapingDevice.TransformPixel();

                            var p = dc.CurrentLayer.Group.GetCamProjectionMatrix();
                            dc.CurrentLayer.PaintGui(shapingDevice, false, p * off);
                        }

                        shapingDevice.EndTarget();

                        brandingControl.BrandScreen(rtProduction, pcsrect);

                        // Returned after branding, as the temporary texture is needed only for
                        // this output.
                        EngineApi.RecycleTexture(th);
                    }
                }
            }

            return shaped;
		}

		#region BrandingControl

		/// <summary>
		/// Holds per-frame branding flags and references between Begin and End, and stamps the
		/// required watermarks onto any texture region handed to BrandScreen.
		/// </summary>
		class BrandingControl
		{
            private CFG_Logo logoConfig;
            private VRenderSetup renderSetup;
            private VRenderer renderer;
            private bool useShaderBranding;

            private int Eye;
            private int EyeCount;
            private bool brandCommunity;
			private bool brandExceeded;
            private bool brandPle;
            private bool brandingFailed;

            /// <summary>
            /// True when any of the community, exceeded or PLE marks is due; the shaped and
            /// unshaped paths both test it before branding.
            /// </summary>
            internal bool NeedBranding
            {
                get { return brandCommunity || brandExceeded || brandPle; }
            }


            /// <summary>
            /// Reads the logo configuration and licence state once per frame and resets the failure
            /// flag; must precede BrandScreen, which uses the cached configuration and renderer.
            /// </summary>
            internal void Begin(VRenderSetup renderSetup_, VRenderer renderer_, bool useShaderBranding_, int eye_, int eyecount_)
            {
                logoConfig = renderer_.UriManager.GetProjectFile().Config.Logo;

                renderSetup = renderSetup_;
                renderer = renderer_;
                useShaderBranding = useShaderBranding_;
                Eye = eye_;
                EyeCount = eyecount_;

                brandingFailed = false;

				// Community branding is due when the licence detail says so or the project's logo
				// is set to show.
				brandCommunity = IInfoExtensions.IsLicensed(LicDetail.NoLicensePipeTable) || logoConfig.Show;
				brandExceeded = IInfoExtensions.IsActive(LicSymptom.Machine1);

				brandPle = IInfoExtensions.IsLicensed(LicDetail.UnknownlicensePLE);
			}

            /// <summary>
            /// Drops the frame's references and reports whether any BrandScreen call this frame
            /// failed to draw a mark.
            /// </summary>
            internal bool End()
            {
                logoConfig = null;
                renderSetup = null;
                renderer = null;

                return brandingFailed;
            }

            /// <summary>
            /// Draws each due mark into rect of vtex. A failed community or PLE mark is replaced by
            /// the exceeded mark unless shader branding is used; the frame counts as failed if that
            /// replacement also fails or cannot be drawn.
            /// </summary>
            internal void BrandScreen(VTexture vtex, Rect rect)
			{
				if (NeedBranding)
				{
					bool failed = false;

					// An empty rectangle stands for the whole texture, which is what the no-setup
					// and no-pass callers rely on.
					if (rect.IsEmpty())
					{
						rect = new Rect(0, 0, vtex.SizeX, vtex.SizeY);
					}


					TargetPara tp = new TargetPara(vtex.SizeX, vtex.SizeY, 0, 0, vtex.Handle, TextureHandle.Null);
					EngineApi.BeginTarget(ref tp);

					if (brandCommunity)
					{
						// Logo positions not handled by the switch fall back to the jumping
						// position.
						BrandingPos p = BrandingPos.Jump;

						switch (logoConfig.LogoPosition)
						{
							case CFG_Logo.Position.TL:
								p = BrandingPos.TopLeft; break;
							case CFG_Logo.Position.TR:
								p = BrandingPos.TopRight; break;
							case CFG_Logo.Position.BL:
								p = BrandingPos.BottomLeft; break;
							case CFG_Logo.Position.BR:
								p = BrandingPos.BottomRight; break;
						}

						if (!renderSetup.DrawBranding(
							rect, vtex.SizeX, vtex.SizeY,
							logoConfig.MarginH, logoConfig.MarginV, logoConfig.Style,
							BrandingMode.Community, p,
							renderer.ClusterFrameCounter, Eye, EyeCount))
						{
							failed = true;
						}
					}

					if (brandPle)
					{
						if (!renderSetup.DrawBranding(rect, vtex.SizeX, vtex.SizeY, 0, 0, 0,
							BrandingMode.Ple, BrandingPos.Jump, renderer.ClusterFrameCounter, Eye, EyeCount))
						{
							failed = true;
						}
					}

					if ((brandExceeded || failed) && !useShaderBranding)
					{
						if (!renderSetup.DrawBranding(rect, vtex.SizeX, vtex.SizeY, 0, 0, 0,
							BrandingMode.Exceeded, BrandingPos.Jump, renderer.ClusterFrameCounter, Eye, EyeCount))
						{
							failed = true;
						}
						else
						{
							// A successful exceeded mark clears an earlier community or PLE
							// failure for this call.
							failed = false;
						}
					}

					if (failed)
					{
						brandingFailed = true;
					}

					EngineApi.EndTarget();
				}
			}
		}
		#endregion

		#region BrandingInfo

		/// <summary>
		/// Max is not a mode; it sizes the BrandingInfos array.
		/// </summary>
		public enum BrandingMode { Exceeded, Ple, Community, Max };
		public enum BrandingPos { TopLeft, TopRight, BottomLeft, BottomRight, Jump, Center, Fullscreen };

		// Shaderseed based branding
		class BrandingInfo : IDisposable
		{
			/// <summary>
			/// Texture, state and quad created once in the constructor and released only through
			/// Dispose.
			/// </summary>
			GfxState State;
			TextureHandle Texture;
			int TexSizeX, TexSizeY;
			GeometryHandle Geo;

			/// <summary>
			/// Stays false when the image cannot be loaded or any step throws, so Draw returns
			/// false and the caller counts the mark as failed.
			/// </summary>
			public bool IsInitialized = false;

			/// <summary>
			/// Cluster frame of the last position change for the jumping mark; JumpX and JumpY are
			/// fractions of the free space.
			/// </summary>
			ulong LastJumpClock = 0;
			Random JumpRng = null;

			float JumpX = 0.1f;
			float JumpY = 0.1f;

			uint Seed;
			uint ShaderSeed;

			/// <summary>
			/// Counter mixed into the shader constant and parameters; Draw advances it modulo 1024
			/// at growing intervals.
			/// </summary>
			uint TimedSeed = 0;
			ulong nextChangeClusterClock = 0;
			uint nextChangeTimer = 0;
			uint framerate;

			/// <summary>
			/// Constant block handed to the shader through SetExtraPara.
			/// </summary>
			PsData[] psdata = new PsData[1];

			/// <summary>
			/// Eight 4-byte fields, 32 bytes in all, passed with a count of 2; the two pad fields
			/// fill out the second group of four.
			/// </summary>
			unsafe struct PsData
			{
				public float tsx;
				public float tsy;
				public float ofx;
				public float ofy;

				public uint seed;
				public uint timedSeed;
				public uint pad2;
				public uint pad3;
			}

			/// <summary>
			/// Loads the mark image, XORs every pixel with a seeded pseudo-random sequence, uploads
			/// it, and builds a blend state whose special shader receives the same seeds.
			/// </summary>
			public unsafe BrandingInfo(string texturename, BrandingMode mode, uint seed_, uint shaderseed_)
			{
				// A fixed seed under testing makes jump positions repeat between runs.
				if (UserStartupOptions.Testing)
				{
					JumpRng = new Random(42);
				}
				else
				{
					JumpRng = new Random();
				}

				// Display rate as a whole number, clamped to 24 to 90; it spaces the timed seed
				// changes in Draw.
				framerate = (uint)(ss.LocalInternal.DisplayRateNum / ss.LocalInternal.DisplayRateDen);
				framerate = Misc.Clamp(framerate, 24u, 90u);

				LoadImageResultStb lir = new LoadImageResultStb();

				// One linear congruential step on the given seed.
				Seed = seed_ * 1664525u + 1013904223u;
				// Keeps the low 28 bits of the shader seed and forces the top bit on.
				ShaderSeed = shaderseed_ & 0x0fffffffu | 0x80000000;

				try
				{
					// The PLE mark comes from the style's branding data when one is set; all
					// others come from an embedded resource named by texturename.
					using (var stream = (mode == BrandingMode.Ple && DataPoolManager.CStyle?.Branding != null)
						? Style.GetDataStream(DataPoolManager.CStyle.Branding)
						: typeof(VDevice).Assembly.GetManifestResourceStream(texturename))
					{
						long length = stream.Length;
						byte[] iconbuf = new byte[length];
						stream.Read(iconbuf, 0, (int)length);

						// The image is decoded into 4-byte pixels; the loop below and the upload
						// size rely on that.
						if (!LoadImageStb(iconbuf, true, ref lir))
						{
							return; // Image loading failed, no branding.
						}
					}

					TexSizeX = lir.SizeX;
					TexSizeY = lir.SizeY;


					CreateTexturePara ctp = new CreateTexturePara();

					ctp.Flags = CreateTextureFlag.Dynamic;
					ctp.SizeX = lir.SizeX;
					ctp.SizeY = lir.SizeY;
					ctp.Format = PixelFormat.SA8L8;
					ctp.Mipmaps = 1;
					ctp.Gamma = GammaEnum.Linear;
					ctp.UploadFlags = UploadTextureFlag.DiscardMipmaps;

					unsafe
					{
						// Kill Luminance

						uint* data = (uint*)lir.Data;

						// Each 32-bit pixel is XORed with a value from Seed, its x and y, and
						// ShaderSeed, run through several linear congruential steps, so the
						// uploaded texture differs per seed.
						for (uint y = 0; y < TexSizeY; y++)
							for (uint x = 0; x < TexSizeX; x++)
							{
								uint lcg = Seed ^ x;
								lcg = lcg * 1664525u + 1013904223u;
								lcg ^= y;
								lcg ^= ShaderSeed;
								lcg = lcg * 1664525u + 1013904223u;
								lcg = lcg * 1664525u + 1013904223u;
								(*data) ^= lcg;

								data++;
							}

						// Upload size is width times height times 4 bytes.
						Texture = EngineApi.CreateTexture(ref ctp, lir.Data, ctp.SizeX * (long)ctp.SizeY * 4);
					}

				}
				catch
				{
					// Any failure leaves IsInitialized false; the finally block still frees the
					// decoded image.
					return;
				}
				finally
				{
					FreeImageStb(ref lir);
				}

				TexturePara tp = new TexturePara();

				tp.Type = TexType.Dim2D;
				tp.UvSource = TexUvSource.UV0;
				tp.ColorTarget = TexTarget.Current;
				tp.ColorOp = TexOperation.ModulateAdd;
				// PLE takes alpha from the vertex colour; other modes take it from the texture.
				tp.AlphaTarget = (mode == BrandingMode.Ple) ? TexTarget.Diffuse : TexTarget.Texture;

				SamplerPara sp = new SamplerPara();

				sp.AddressU = sp.AddressV = sp.AddressW = TexAddress.Clamp;
				sp.MaxFilter = sp.MinFilter = TexFilter.Point;
				sp.MipFilter = TexFilter.None;

				State = new GfxState();
				State.Clear(GfxStatePreset.Blit);
				State.DepthTestEnable = false;
				State.DepthWriteEnable = false;
				State.CullMode = CullMode.None;

				// Colour blends as premultiplied over (source plus destination times one minus
				// source alpha); alpha adds source weighted by one minus destination alpha.
				State.BlendEnable = true;
				State.BlendColor = Zalrafen.Kernel.Engine.EngineApi.CreateBlending(Blending.One, Blending.InvSrcAlpha, Blending.Add);
				State.BlendAlpha = Zalrafen.Kernel.Engine.EngineApi.CreateBlending(Blending.InvDestAlpha, Blending.One, Blending.Add);
				State.AlphaTestEnable = false;

				State.MtxMs2Ws = Matrix44.Identity;
				State.MtxWs2Cs = Matrix44.Identity;
				State.MtxCs2Ss = Matrix44.Identity;

				State.ShaderControl = ShaderControlMode.Special;
				State.SpecialShader = SpecialShaderMode.SeedCheck;

				State.EffectMode = 0;
				// The shader receives the shader seed here; Draw later XORs in the timed seed.
				State.PatchConst = ShaderSeed;

				State.SetTexture(0, Texture);

				State.SetTextureStages(0, ref tp);
				State.SetSampler(0, ref sp);

				psdata = new PsData[1];

				psdata[0].tsx = TexSizeX;
				psdata[0].tsy = TexSizeY;
				psdata[0].ofx = 0.5f / TexSizeX;
				psdata[0].ofy = 0.5f / TexSizeY;

				psdata[0].seed = Seed;
				psdata[0].timedSeed = TimedSeed;
				psdata[0].pad2 = 0;
				psdata[0].pad3 = 0;
				// The struct is pinned only for the call that copies it into the state.
				fixed (void* p = psdata) State.SetExtraPara(p, 0, 2);

				Geo = EngineApi.CreateGeometry();

				IsInitialized = true;
			}

			/// <summary>
			/// Advances the timed seed when due, sizes the mark from the texture and rect, places
			/// it by pos, converts it to clip space against the full target, and draws one quad.
			/// Returns false when not initialized or when the geometry cannot be loaded.
			/// </summary>
			public unsafe bool Draw(Rect rect, int fullSizeX, int fullSizeY, int marginx, int marginy, BrandingPos pos, ulong clusterclock, int eye, int eyecount, BrandingMode mode)
			{
				if (!IsInitialized) return false;

				// The wait grows by one step per change up to 60 steps. Example: framerate 60
				// gives changes 3600, then 7200 frames later, and so on up to 216000.
				if (clusterclock > nextChangeClusterClock)
				{
					nextChangeTimer = Math.Min(60u, nextChangeTimer + 1);
					nextChangeClusterClock = clusterclock + framerate * nextChangeTimer * 60;

					TimedSeed = (TimedSeed + 1) & 1023;

					psdata[0].timedSeed = TimedSeed;
					State.PatchConst = ShaderSeed ^ TimedSeed;

					fixed (void* p = psdata) State.SetExtraPara(p, 0, 2);
				}

				bool doESR = false;
				float effectOffset = 0;

				// With two eyes and tracking data the mark is enlarged, scaled down in clip space
				// and shifted by the tracked eye offset.
				if (eyecount == 2)
				{
					bool trackingStatus, trackingVendor;
					ss.LocalInternal.GetTrackingVendor(out trackingStatus, out trackingVendor);

					if (trackingVendor && ss.LocalInternal.GetTrackingData(out _, out Matrix44 eyeOffset, out _, out _, eye))
					{
						doESR = true;
						effectOffset = -eyeOffset.k.x * 1.25f;
					}
				}

				Rect br = new Rect();
				int sx = rect.SizeX;
				int sy = rect.SizeY;
				int ox, oy, marx, mary;

				// Textures wider than 16:9 scale with the rect height against 2160, others with
				// its width against 3840. Example: a 400 by 100 texture in a rect 1080 high gives
				// 200 by 50; margins are clamped to 0 to 200 first.
				if (TexSizeX * 9 > TexSizeY * 16)
				{
					// Tall Image, scale to height
					ox = TexSizeX * sy / 2160;
					oy = TexSizeY * sy / 2160;
					marx = Misc.Clamp(marginx, 0, 200);
					mary = Misc.Clamp(marginy, 0, 200);
					marx = marx * sy / 2160;
					mary = mary * sy / 2160;
				}
				else
				{
					// Wide Image, scale to width
					ox = TexSizeX * sx / 3840;
					oy = TexSizeY * sx / 3840;
					marx = Misc.Clamp(marginx, 0, 200);
					mary = Misc.Clamp(marginy, 0, 200);
					marx = marx * sx / 3840;
					mary = mary * sx / 3840;
				}

				// PLE marks are drawn at double size; with the eye effect they grow a further
				// half, three times in all.
				if (mode == BrandingMode.Ple)
				{
					ox *= 2;
					oy *= 2;
				}

				if (doESR)
				{
					// Ple Branding 3D special
					ox = ox * 3 / 2;
					oy = oy * 3 / 2;
				}

				switch (pos)
				{
					case BrandingPos.TopLeft:
						br = new Rect(marx, mary, ox + marx, oy + mary);
						break;
					case BrandingPos.TopRight:
						br = new Rect(sx - ox - marx, mary, sx - marx, oy + mary);
						break;
					case BrandingPos.BottomLeft:
						br = new Rect(marx, sy - oy - mary, ox + marx, sy - mary);
						break;
					case BrandingPos.BottomRight:
						br = new Rect(sx - ox - marx, sy - oy - mary, sx - marx, sy - mary);
						break;
					case BrandingPos.Center:
						br = new Rect(sx / 2 - ox / 2, sy / 2 - oy / 2, sx / 2 + ox / 2, sy / 2 + oy / 2);
						break;
					case BrandingPos.Fullscreen:
						br = new Rect(0, 0, sx, sy);
						break;
					case BrandingPos.Jump:
					default:
						// The jumping mark moves to a new random spot every 60 cluster frames; in
						// between it stays put.
						if (clusterclock >= LastJumpClock + 60)
						{
							LastJumpClock = clusterclock;
							JumpX = (float)JumpRng.NextDouble();
							JumpY = (float)JumpRng.NextDouble();
						}

						// JumpX and JumpY are fractions of the free space, so the mark stays fully
						// inside the rect.
						br.x0 = (int)((sx - ox) * JumpX);
						br.y0 = (int)((sy - oy) * JumpY);
						br.x1 = br.x0 + ox;
						br.y1 = br.y0 + oy;
						break;
				}

				// Positions above are relative to rect; this moves them into the target texture.
				br.Move(rect.x0, rect.y0);

				// Maps target pixels to clip space with y flipped. Example: fullSizeX 1920 puts x
				// 0 at -1 and 1920 at 1.
				float scaex = 2f / fullSizeX;
				float scaey = -2f / fullSizeY;
				FRect r = new FRect();

				r.x0 = br.x0 * scaex - 1.0f;
				r.y0 = br.y0 * scaey + 1.0f;
				r.x1 = br.x1 * scaex - 1.0f;
				r.y1 = br.y1 * scaey + 1.0f;

				float z = 0.5f;

				if (doESR)
				{
					r.Scale(0.4f, 0.4f);
					r.Move(effectOffset, 0);
				}

				GeometryPara gp = new GeometryPara();

				gp.UpdatePattern = BufferUpdatePattern.Dynamic_StaticDraw;
				gp.Flags = GeometryParaFlags.Initial;
				gp.Topology = Topology.TriangleStrip;
				gp.VertexFormat = VertexFormat.PositionTextured;
				gp.IndexFormat = IndexFormat.None;
				gp.VertexCount = 4;

				VertexPT* v;

				// A zero return means the vertex buffer could not be mapped; the mark then counts
				// as not drawn.
				if (EngineApi.BeginLoadGeometry(Geo, ref gp, (void**)&v, null, null) == 0)
				{
					return false;
				}

				// Texture v is 0 at the top edge because y0 is the upper edge after the flip.
				v[0].Set(r.x0, r.y0, z, 0, 0);
				v[1].Set(r.x1, r.y0, z, 1, 0);
				v[2].Set(r.x0, r.y1, z, 0, 1);
				v[3].Set(r.x1, r.y1, z, 1, 1);

				EngineApi.EndLoadGeometry(Geo);

				State.Set();
				EngineApi.Draw(Geo, gp.VertexFormat);

				return true;
			}


			#region IDisposable Support

			bool disposedValue = false;
			/// <summary>
			/// GPU objects are released only on the explicit Dispose path; the finalizer path just
			/// marks the object disposed.
			/// </summary>
			protected virtual void Dispose(bool disposing)
			{
				if (!disposedValue)
				{
					if (disposing)
					{
						EngineApi.DestroyGeometry(Geo);
						EngineApi.DestroyTexture(Texture);

						State?.Destroy();
						State = null;
					}

					disposedValue = true;
				}
			}

			~BrandingInfo()
			{
			   Dispose(false);
			}

			public void Dispose()
			{
				Dispose(true);
				GC.SuppressFinalize(this);
			}
			#endregion
		}
		#endregion

		/// <summary>
		/// One lazily created mark per BrandingMode, cleared in DestroyD3D.
		/// </summary>
		BrandingInfo[] BrandingInfos = new BrandingInfo[(int)BrandingMode.Max];
		BrandingControl brandingControl = new BrandingControl();

		/// <summary>
		/// Returns the cached mark for mode, creating it on first use or when the community image
		/// index changes, and draws it.
		/// </summary>
		bool DrawBranding(Rect rect, int fullSizeX, int fullSizeY, int marginx, int marginy, int imageIndex, BrandingMode mode, BrandingPos pos, ulong clusterclock, int eye, int eyecount)
		{
			int index = (int)mode;

			// The seed source is created once from the timestamp; each mark takes two values from
			// it.
			if (XorSeed == null)
			{
				XorSeed = new System.Random((int)Stopwatch.GetTimestamp());
			}

			// Indexes 0 to 4 pick the dark and 5 to 9 the light image family.
			imageIndex = Misc.Clamp(imageIndex, 0, 9);

			// CommunityBrandingImageIndex records the index used at the last creation of any mark;
			// a different index here rebuilds the community mark.
			if (CommunityBrandingImageIndex != imageIndex && mode == BrandingMode.Community)
			{
				BrandingInfos[index]?.Dispose();
				BrandingInfos[index] = null;
			}

			if (BrandingInfos[index] == null)
			{
				string texturename = null;

				switch (mode)
				{
					case BrandingMode.Community:
						// Example: imageIndex 7 gives the light family with number 02.
						texturename = string.Format("Gfx.ComWM.community_watermark_{0}_{1:00}.png", imageIndex >= 5 ? "light" : "dark", imageIndex % 5);
						break;
					case BrandingMode.Exceeded:
						texturename = "Gfx.ZALRAFEN_WATERMARK_EXCEEDED.png";
						break;
					case BrandingMode.Ple:
						texturename = "Gfx.ZALRAFEN_PLE.png";
						break;
				}

				BrandingInfos[index] = new BrandingInfo(texturename, mode, (uint)XorSeed.Next(), (uint)XorSeed.Next());
				CommunityBrandingImageIndex = imageIndex;
			}

			return BrandingInfos[index].Draw(rect, fullSizeX, fullSizeY, marginx, marginy, pos, clusterclock, eye, eyecount, mode);
		}

		#region Internal methods

		public IRenderSetup RenderSetupConfig
		{
			get { return activeRSConfig; }
		}

		public Config.Shaping.wDocument ShapingConfig
		{
			get { return activeShaping; }
		}

		public VRenderSetupMode SetupMode
		{
			get { return setupMode; }
		}

		// Pixelcount of production render size
		internal int PixelCount
		{
			get { return productionResX * productionResY; }
		}

		// Info of production render size
		public BlitInfo BlitInfoVP { get; set; }
		// Info of design render size
		public BlitInfo BlitInfoDX { get; set; }
		
		internal Engine.Viewport ClusterViewport { get; private set; } // this is undefined if no setup has been set
		internal Engine.Viewport MachineViewport { get; private set; } // this is undefined if no setup has been set

		internal Engine.Viewport ClusterPreviewViewport { get; private set; }

		// Pipeindex, similar to RendererIndex
		internal int pipeIndex { get; private set; }

		Color4 baseColor = new Color4(Color.Black);
		Color4 fillColor = new Color4(Color.White);
		int progRectSize = 120;

		/// <summary>
		/// Registers with the runlevel system so OnExit can release GPU resources.
		/// </summary>
		public VRenderSetup(int pipeIndex)
		{
			biProduction = new BlitInfo();
			this.pipeIndex = pipeIndex;

			Runlevels.Register(this);
		}

		/// <summary>
		/// Sets the viewport to the design size; RootViewport and the viewport getters use it only
		/// while the setup is active.
		/// </summary>
		internal void Activate()
		{
			viewport = new Engine.Viewport(0, 0, designResX, designResY);
			setupActive = true;
		}

		internal void Deactivate()
		{
			setupActive = false;
		}

		/// <summary>
		/// Returns rendertarget <c>true</c> if succeeded.
		/// </summary>
		internal bool RenderBegin(VRenderer renderer, VRenderContext context)
		{
			// Returns true once the design target is bound; a second call before RenderEnd returns
			// at once because initSucceeded is still set. Returns false after logging when texture
			// creation or setup throws.
			using (RenderSetupBeginToken.MeasureCpuAndGpu)
			{
				EngineApi.SetClusterClock(renderer.ClusterFrameCounter);

				if (device == null)
				{
					throw new NullReferenceException("VDevice is null!");
				}
				if (!EngineApi.DeviceReady())
				{
					throw new ArgumentException("D3D Device is null or disposed!");
				}

				// Without a setup the screen viewport is used and nothing is bound.
				if (renderTech == VRenderSetupTechnique.kRSTechnique_NoSetup)
				{
					viewport = device.ScreenViewport;
					cleared = false;
					return initSucceeded = true;
				}

				try
				{
					// Creates sfDesign and rtProduction only when missing or disposed.
					InitD3D();

					if (initSucceeded)
					{
						return true;
					}

					if (passes != null)
					{
						foreach (IRenderSetupPass rsPass in passes)
						{
							// Projection modifiers from the last frame are cleared before passes
							// are activated again.
							rsPass.ClearSubViewportProjectionModifiers();
						}
					}

					cleared = false;
					initSucceeded = true;

					// The design target and this object's viewport replace the current ones;
					// RenderEnd restores them.
					device.VRS.RenderTarget.Setup(sfDesign);
					device.VRS.RenderTarget.Apply();

					device.VRS.Viewport.Setup(this);

					// Flushing keeps cached engine state from skipping the changed target and
					// viewport.
					EngineApi.FlushStateCache(FlushFlags.All);

					return true;
				}
				catch (Exception e)
				{
					VLog.Error("Zalrafen Render Setup", "Init. of Zalrafen Render Setup failed.", e);
					initSucceeded = false;
					return false;
				}
			}
		}

		internal void RenderEnd(VRenderer renderer, VRenderContext context)
		{
			// Without a setup, RenderBegin set up no target and no viewport to restore.
			if (initSucceeded && renderTech != VRenderSetupTechnique.kRSTechnique_NoSetup)
			{
				// Cleared so the next RenderBegin binds the design target again.
				initSucceeded = false;
				device.VRS.RenderTarget.Restore();
				device.VRS.RenderTarget.Apply();

				device.VRS.Viewport.Restore();
			}
		}

		/// <summary>
		/// Composes the final image: stats and diagnostics into the design surface, design into
		/// production with branding and progress, then bordered blits to the viewport and preview
		/// targets, overlays, and edit-mode frame. brandingFailed reports whether any mark failed
		/// this frame.
		/// </summary>
		internal void RenderFinalBlit(VRenderer renderer, VRenderContext context, int eye, int eyecount, bool useShaderBranding, out bool brandingFailed)
		{
			using (RenderSetupEndToken.MeasureCpuAndGpu)
			{
				// Must run before any BrandScreen call; End at each exit returns the failure flag.
				brandingControl.Begin(this, renderer, useShaderBranding, eye, eyecount);

				ss.LocalInternal.UpdateIsWorking(LicDetail.Warp);
				ss.LocalInternal.UpdateIsWorking(LicDetail.Edge);

				// Without a setup, no production blit happens (and the stats have no design image
				// to go into), but branding results are still collected.
				if (renderTech == VRenderSetupTechnique.kRSTechnique_NoSetup)
				{
					brandingFailed = brandingControl.End();
					return;
				}

				int fc = ss.LocalInternal.Options.RenderFrameCount;
				bool dontScaleStats = (ss.LocalInternal.Options.RenderFlags & VRenderFlags.StatsScaleToPreview) == 0;

				VInputManager vim = device.VRenderer.InputManager;

				brandingFailed = false;

				// Project branding and diagnostics are drawn into the design image only when
				// diagnostics are shown or stats go to the design image; both then reach every
				// output through the production copy.
				if (vim.ShowInputDiagnostics || dontScaleStats)
				{
					TargetPara tp = new TargetPara(sfDesign.SizeX, sfDesign.SizeY, 0, 0, sfDesign.Handle, TextureHandle.Null);
					EngineApi.BeginTarget(ref tp);

					context.RenderProjectBranding(device.VRenderer);

					if (vim.ShowInputDiagnostics && eye == 0)
					{
						vim.RenderDiagnostics(device, device.VRenderer);
					}

					if (dontScaleStats)
					{
						int sizeX = viewport.Width;
						int sizeY = viewport.Height;

						bool showPointers = renderer.RenderFlags.HasFlag(VRenderFlags.ShowStats)
								|| renderer.RenderFlags.HasFlag(VRenderFlags.InputDiag);
						bool showExtendedDiag = renderer.InRendererEditModeFlags.HasFlag(VRendererEditModeFlags.EditModeActive);

						Tools.PerfMon.Render(TextureHandle.Null, sizeX, sizeY, fc, showPointers, showExtendedDiag, eye, eyecount, 1);

						if (!showPointers && showExtendedDiag)
						{
							Zalrafen.Kernel.Tools.PerfMon.RenderMouseHover(TextureHandle.Null, sizeX, sizeY, 1);
						}
					}
					EngineApi.EndTarget();
				}


				BlitTexture(brandingControl);

				// The progress display is painted after branding, so it lies on top of the
				// production image.
				if (progressVisRunning) PaintProgress();

				// final blit
				uint videoBorderColor = (uint)ss.LocalInternal[pipeIndex].GetVideoOut().BorderColor;
				// Reverses the byte order of the border colour. Example: 0xAABBCCDD becomes
				// 0xDDCCBBAA.
				uint color = (videoBorderColor & 0x000000FF) << 24 | (videoBorderColor & 0x0000FF00) << 8
					| (videoBorderColor & 0x00FF0000) >> 8 | (videoBorderColor & 0xFF000000) >> 24;

				Color4 borderColor = new Color4((int)color);

				bool showAlph = ss.LocalInternal.Options.RenderFlags.HasFlag(VRenderFlags.ShowAlpha);


				///////////////////////////////////////////////
				// Perf Mon 

				if (BlitInfoVP != null)
				{
					// The zoom transform must match the target about to be blitted, so it is
					// recomputed before each blit.
					UpdateViewportZooming(BlitInfoVP.Rect.Width, BlitInfoVP.Rect.Height);
				}

				BlitWithBorder(renderer, context, biProduction, BlitInfoVP, borderColor, showAlph, false);

				// The preview blit is skipped while the application is minimized, and for the
				// second eye.
				if (BlitInfoVP == null || !renderer.ApplicationMinimized)
				{
					if (eye == 0)
					{
						if (BlitInfoDX != null)
						{
							UpdateViewportZooming(BlitInfoDX.Texture.SizeX, BlitInfoDX.Texture.SizeY);
						}

						BlitWithBorder(renderer, context, biProduction, BlitInfoDX, borderColor, showAlph, true);
					}
				}

				// Needs to be drawn after BlitWithBorder -doThumbnails needs "biProduction"
				RenderOverlay(renderer, BlitInfoVP, borderColor,biProduction);

				///////////////////////////////////////////////

				if (BlitInfoDX != null && eye == 0)
				{
					RenderOverlay(renderer, BlitInfoDX, borderColor, biProduction);

					if (!dontScaleStats)
					{
						VTexture vtUU = BlitInfoDX.Texture;

						int sizeX = vtUU.SizeX;
						int sizeY = vtUU.SizeY;

						bool showPointers = renderer.RenderFlags.HasFlag(VRenderFlags.ShowStats)
								|| renderer.RenderFlags.HasFlag(VRenderFlags.InputDiag);
						bool showExtendedDiag = renderer.InRendererEditModeFlags.HasFlag(VRendererEditModeFlags.EditModeActive);

						Tools.PerfMon.Render(vtUU.Handle, sizeX, sizeY, fc, showPointers, showExtendedDiag, eye, eyecount, BlitInfoDX.UIScale);

						if (!showPointers && showExtendedDiag)
						{
							Zalrafen.Kernel.Tools.PerfMon.RenderMouseHover(vtUU.Handle, sizeX, sizeY, BlitInfoDX.UIScale);
						}
					}

					// border editor mode
					if (renderer.InRendererEditModeFlags.HasFlag(VRendererEditModeFlags.EditModeActive))
					{
						// A fixed colour for the 2-pixel frame drawn inside the preview rectangle
						// in edit mode.
						uint color2 = 0xFFFF8000;
						VTexture rtUU = BlitInfoDX.Texture;
						System.Drawing.Rectangle r = BlitInfoDX.Rect;

						// ignore to small textures
						if (r.Width >= 2 && r.Height >= 2 && rtUU.Handle.IsValid)
						{
							EngineApi.BeginColorFill(rtUU.Handle);
							EngineApi.DoColorFill(new Rect(r.X, r.Y, r.X + 2, r.Bottom), color2);
							EngineApi.DoColorFill(new Rect(r.Right - 2, r.Y, r.Right, r.Bottom), color2);
							EngineApi.DoColorFill(new Rect(r.X, r.Y, r.Right, r.Y + 2), color2);
							EngineApi.DoColorFill(new Rect(r.X, r.Bottom - 2, r.Right, r.Bottom), color2);
							EngineApi.EndColorFill();
						}
					}
				}

				brandingFailed = brandingControl.End();
			}
		}

		/// <summary>
		/// Rebuilds both targets when either is missing or disposed, in this pipe's video output
		/// format. DestroyD3D runs first, so every other GPU resource of this object is released as
		/// well.
		/// </summary>
		void InitD3D()
		{
			if (sfDesign == null || sfDesign.Disposed
				|| rtProduction == null || rtProduction.Disposed)
			{
				DestroyD3D();

				PixelFormat fmt = ss.LocalInternal[pipeIndex].GetVideoOut().D3DFormat;

				sfDesign = VTexture.CreateColorTarget(designResX, designResY, fmt, 0, 0, EngineApi.GuessGamma(fmt), true);
				rtProduction = VTexture.CreateRenderTexture(productionResX, productionResY, fmt, false, EngineApi.GuessGamma(fmt));
				biProduction.Texture = rtProduction;

				// Both textures' usage is reported to the resource manager so it can be subtracted
				// exactly in DestroyD3D.
				gpuMemUsage = sfDesign.Info.GpuMemoryUsage;
				gpuMemUsage += rtProduction.Info.GpuMemoryUsage;
				device.VRenderer.ResourceManager.UpdateGPUDefaultMemoryValue(gpuMemUsage);

				ReCreateOverlay();
			}
		}

		/// <summary>
		/// Releases every GPU resource held here, including the static blit states and quad shared
		/// by all instances, which are rebuilt on next use. Exceptions are caught and dropped.
		/// </summary>
		public void DestroyD3D()
		{
			initSucceeded = false;
			setupActive = false;

			try
			{
				device?.VRenderer?.ResourceManager?.UpdateGPUDefaultMemoryValue(gpuMemUsage, true);
				gpuMemUsage = 0;

				if (sfDesign != null) sfDesign.Dispose();
				sfDesign = null;

				if (rtProduction != null) rtProduction.Dispose();
				rtProduction = null;

				overlayGeo.Destroy();
				thumbGeo.Destroy();
				BlitGeo.Destroy();

				// Destroyed states are nulled so BlitWithBorder rebuilds them on demand.
				for (int i = 0; i < BlitState.Count(); i++)
				{
					if (BlitState[i] != null)
					{
						BlitState[i].Destroy();
						BlitState[i] = null;
					}
				}

				overlayState = null;

				if (snapshotSf != null) snapshotSf.Dispose();
				snapshotSf = null;

				for (int i=0;i<BrandingInfos.Length;i++)
				{
					if (BrandingInfos[i] != null)
					{
						BrandingInfos[i].Dispose();
						BrandingInfos[i] = null;
					}
				}
			}
			catch
			{
			}
		}

		#endregion

		#region Zalrafen Runlevel

		void IRunlevel.OnInit(Runlevel level)
		{
		}

		/// <summary>
		/// GPU resources are released on leaving the screen-size runlevel.
		/// </summary>
		bool IRunlevel.OnExit(Runlevel level)
		{
			DestroyD3D();

			return false;
		}

		Runlevel IRunlevel.Filter
		{
			get { return Runlevel.ScreenSize; }
		}

		RunlevelPriority IRunlevel.Priority
		{
			get { return RunlevelPriority.Normal; }
		}

		#endregion

		/// <summary>
		/// Nothing happens when the same device is passed again; otherwise the test pattern is
		/// rebuilt for the new shaping device, or dropped when there is none.
		/// </summary>
		public void UpdateDevice(VDevice device, wDevice shapingDevice_)
		{
			if (this.device != device)
			{
				this.device = device;
				shapingDevice = shapingDevice_;

				if (testPattern != null)
				{
					testPattern.Dispose();
					testPattern = null;
				}

				if (shapingDevice != null)
				{
					testPattern = new wTestPattern(shapingDevice);
				}
			}
		}

		public VDevice Device
		{
			get { return device; }
		}

		public wDevice ShapingDevice
		{
			get { return shapingDevice; }
		}

		#region Touch

		bool lastEditor;

		System.Random XorSeed = null;
		int CommunityBrandingImageIndex = 0;

		/// <summary>
		/// Applies a render setup: picks technique and target sizes per mode, builds passes from
		/// the matching definitions, sets viewports, shaping and overlay, and derives the touch
		/// mapping factors. Returns false and falls back to no setup when rsConfig is null, and
		/// false after logging when any step throws.
		/// </summary>
		internal bool SetPassesFromConfig(IRenderSetup rsConfig, VRenderSetupMode setupMode,
			IRenderSetup cluster, bool autoSetupMode, bool multiMachineSetup, Config.Shaping.wDocument shaping, VRenderTouchSetup touchSetup)
		{
			if (cluster == null)
			{
				throw new NullReferenceException("Specified IRenderSetup cluster parameter is null.");
			}

			Rectangle? channelRR = null;
			this.autoSetupMode = autoSetupMode;

			// A null configuration releases GPU resources and switches to no setup without
			// clearing the pass list.
			if (rsConfig == null)
			{
				DestroyD3D();
				renderTech = VRenderSetupTechnique.kRSTechnique_NoSetup;
				return false;
			}
			// Old passes and GPU resources are dropped before new ones are built; InitD3D
			// recreates the targets at the next RenderBegin.
			Clear();
			DestroyD3D();

			touchAreaSetup = touchSetup;

			try
			{
				int k = 0;

				// Multipass on the primary screen uses design passes and separate design and
				// production sizes; every other technique renders directly at production size.
				if (setupMode == VRenderSetupMode.kSetupMode_PrimaryScreenOnline)
				{
					renderTech = rsConfig.SetupTechnique;

					switch (renderTech)
					{
						case VRenderSetupTechnique.kRSTechnique_MultiPass:
							foreach (VRenderPassDefinition passDef in rsConfig.DesignPassDefinitions)
							{
								AddPass(new VRenderSetupPass(RenderChannel.All, passDef, k++, channelRR));
							}

							this.designResX = rsConfig.DesignResolutionX;
							this.designResY = rsConfig.DesignResolutionY;
							this.productionResX = rsConfig.ProductionResolutionX;
							this.productionResY = rsConfig.ProductionResolutionY;

							biProduction.Rect = new Rectangle(0, 0, productionResX, productionResY);

							VLog.Debug("RenderSetup", $"Machine Production RenderTarget Size = {designResX} x {designResY}");

							break;
						default:
							foreach (VRenderPassDefinition passDef in rsConfig.ProductionPassDefinitions)
							{
								AddPass(new VRenderSetupPass(RenderChannel.All, passDef, k++, channelRR));
							}

							this.designResX = rsConfig.ProductionResolutionX;
							this.designResY = rsConfig.ProductionResolutionY;
							this.productionResX = rsConfig.ProductionResolutionX;
							this.productionResY = rsConfig.ProductionResolutionY;

							biProduction.Rect = new Rectangle(0, 0, productionResX, productionResY);

							break;
					}

				}
				else if (setupMode == VRenderSetupMode.kSetupMode_PreviewDesign)
				{
					renderTech = rsConfig.SetupTechnique;

					foreach (VRenderPassDefinition passDef in rsConfig.DesignPassDefinitions)
					{
						AddPass(new VRenderSetupPass(RenderChannel.All, passDef, k++, channelRR));
					}

					// Preview mode renders at design size for both targets.
					this.designResX = rsConfig.DesignResolutionX;
					this.designResY = rsConfig.DesignResolutionY;
					this.productionResX = rsConfig.DesignResolutionX;
					this.productionResY = rsConfig.DesignResolutionY;

					biProduction.Rect = new Rectangle(0, 0, productionResX, productionResY);

					VLog.Debug("RenderSetup", $"Machine Preview RenderTarget Size = {designResX} x {designResY}");
				}
				else if (setupMode == VRenderSetupMode.kSetupMode_PrimaryScreenMulti)
				{
					renderTech = rsConfig.SetupTechnique;

					// Halves the size until the design width fits 4096. Example: width 10000 gives
					// 2, then 4 (2500), so all sizes are divided by 4.
					int sizeReduction = 1;
					if (multiMachineSetup)
					{
						while (rsConfig.DesignResolutionX / sizeReduction > 4096)
						{
							sizeReduction *= 2;
						}
					}

					designResX = rsConfig.DesignResolutionX / sizeReduction;
					designResY = rsConfig.DesignResolutionY / sizeReduction;
					productionResX = rsConfig.ProductionResolutionX / sizeReduction;
					productionResY = rsConfig.ProductionResolutionY / sizeReduction;

					biProduction.Rect = new Rectangle(0, 0, productionResX, productionResY);

					VLog.Debug("RenderSetup", $"Cluster Preview RenderTarget Size = {designResX} x {designResY}");

					foreach (VRenderPassDefinition passDef in rsConfig.DesignPassDefinitions)
					{
						AddPass(new VRenderSetupPass(RenderChannel.All, passDef, k++, channelRR, sizeReduction));
					}
				}
				// The preview viewport has the possibly reduced design size; the cluster and
				// machine viewports use the full resolutions.
				ClusterPreviewViewport = new Engine.Viewport(0, 0, designResX, designResY);
				ClusterViewport = new Engine.Viewport(0, 0, cluster.DesignResolutionX, cluster.DesignResolutionY);
				MachineViewport = new Engine.Viewport(rsConfig.LocationX, rsConfig.LocationY, rsConfig.DesignResolutionX, rsConfig.DesignResolutionY);

				activeRSConfig = rsConfig;

				// The previous shaping document is cleared before the new one replaces it.
				if (activeShaping != null) activeShaping.Clear();
				activeShaping = shaping;

				this.setupMode = setupMode;

				// Needs activeRSConfig and setupMode assigned above; it remembers the cluster for
				// later rebuilds.
				CreateOverlay(cluster);

				// Example: cluster 4000 wide, machine at x 1000 and 2000 wide give m2cXScale 0.5
				// and m2cXOff 0.25, so machine 0.5 maps to cluster 0.5; c2mXScale 2 and c2mXOff
				// 0.5 map it back.
				m2cXScale = (double)MachineViewport.Width / ClusterViewport.Width;
				m2cYScale = (double)MachineViewport.Height / ClusterViewport.Height;

				m2cXOff = (double)MachineViewport.X / ClusterViewport.Width;
				m2cYOff = (double)MachineViewport.Y / ClusterViewport.Height;

				c2mXScale = (double)ClusterViewport.Width / MachineViewport.Width;
				c2mYScale = (double)ClusterViewport.Height / MachineViewport.Height;

				c2mXOff = (double)MachineViewport.X / MachineViewport.Width;
				c2mYOff = (double)MachineViewport.Y / MachineViewport.Height;
			}
			catch (Exception e)
			{
				VLog.Error("RenderSetup", $"Failed to set RenderPasses from RenderSetup Config: {e.Message}", VPopup.Never);
				return false;
			}

			return true;
		}


		Vector4[] overlayPara = new Vector4[1];

		/// <summary>
		/// BlitInfo vioeport space to production space mapping
		/// </summary>
		private unsafe void RenderOverlay(VRenderer renderer, BlitInfo blitInfo, Color4 color, BlitInfo production)
		{
			// Draws into blitInfo's rectangle the mask over areas outside this machine's cluster
			// region and, in Multi mode, a frame around the thumbnail area. Returns at once when
			// neither can be drawn.
			var tnailObj = renderer.ThumbnailObject;
			if (overlayGeo.IsNull && (tnailObj == null || !tnailObj.Available || !tnailObj.ShowThumbnailArea))
			{
				return;
			}

			if (blitInfo == null || blitInfo.Texture == null || !blitInfo.Texture.IsValid || blitInfo.Rect.Width <= 0 || blitInfo.Rect.Height <= 0)
			{
				return;
			}

			// The overlay state is built once and reused for both the mask and the thumbnail
			// frame.
			if (overlayState == null)
			{
				overlayState = new GfxState();

				overlayState.DepthTestEnable = false;
				overlayState.DepthWriteEnable = false;
				overlayState.CullMode = CullMode.None;

				overlayState.SetTexture(0, TextureHandle.Dummy);

				overlayState.BlendEnable = true;
				overlayState.BlendSeparate = false;
				overlayState.BlendColor = EngineApi.CreateBlending(Blending.SrcAlpha, Blending.InvSrcAlpha, Blending.Add);
				overlayState.AlphaTestEnable = true;

				overlayState.ShaderControl = ShaderControlMode.Special;
				overlayState.SpecialShader = SpecialShaderMode.SolidColorMultiply;

				overlayState.MtxMs2Ws = Matrix44.Identity;
				overlayState.MtxWs2Cs = Matrix44.Identity;
				overlayState.MtxCs2Ss = Matrix44.Identity;
			}

			try
			{
				TargetPara tp = new TargetPara();


				tp.ColorBuffer0 = blitInfo.Texture.Handle;
				tp.Viewport = new Rect(blitInfo.Rect.Left, blitInfo.Rect.Top, blitInfo.Rect.Right, blitInfo.Rect.Bottom);


				EngineApi.BeginTarget(ref tp);

				if (overlayGeo.IsValid)
				{
					// Ratios between the production size and the target texture, used to scale the
					// scroll offsets.
					float prodXS = (float)production.Rect.Width / blitInfo.Texture.SizeX;
					float prodYS = (float)production.Rect.Height / blitInfo.Texture.SizeY;

					Matrix44 camera = Matrix44.Identity;
					camera.i.x = ViewControl.ZoomX;
					camera.j.y = ViewControl.ZoomY;

					// Zoom goes into the diagonal and scroll into translation; the y scroll has
					// the opposite sign because clip-space y points up.
					camera.l.x = -ViewControl.ScrollXRel * prodXS * ViewControl.ZoomXRel * 2;
					camera.l.y = ViewControl.ScrollYRel * prodYS * ViewControl.ZoomYRel * 2;

					// Shifts by half a pixel in clip space, as in BlitWithBorder.
					if(device.Caps.Api == RenderApi.kRenderApi_D3D9)
					{
						camera.l.x -= 1f / tp.Viewport.SizeX;
						camera.l.y += 1f / tp.Viewport.SizeY;
					}

					// The camera is applied after the overlay projection.
					Matrix44 mm44 = Matrix44.FromSlim(ref overlayProj);
					mm44 = Matrix44.Mul(ref camera, ref mm44);

					overlayPara[0].Set(ref color);

					overlayState.SetExtraPara(overlayPara, 0, 1);

					overlayState.MtxCs2Ss = mm44;
					overlayState.Set();

					overlayGeo.Draw();

				}

				if (tnailObj != null && tnailObj.Available && tnailObj.ShowThumbnailArea && SetupMode == VRenderSetupMode.kSetupMode_PrimaryScreenMulti)
				{
					if (thumbGeo.IsNull)
					{
						thumbGeo = EngineApi.CreateGeometry();
					}

					GeometryPara gp = new GeometryPara();

					gp.UpdatePattern = BufferUpdatePattern.Dynamic_StaticDraw;
					gp.Flags = GeometryParaFlags.Initial;
					gp.Topology = Topology.LineList;
					gp.VertexFormat = VertexFormat.Position;
					// Up to four sides with four vertices each, 16 in all; EndLoad receives the
					// count actually written.
					gp.VertexCount = 16;

					overlayPara[0].Set(1.0f, 1.0f, 1.0f, 0.5f);
					overlayState.SetExtraPara(overlayPara, 0, 1);
					overlayState.SetCs2Ss(ref thumbnailProj);
					overlayState.Set();

					var rect = tnailObj.ThumbnailArea;

					// Nothing is drawn when the thumbnail covers everything or nothing.
					if (!rect.IsFull && !rect.IsEmpty)
					{
						VertexP* v = null;
						thumbGeo.BeginLoad(ref gp, (void**)&v, null, null);

						int index = 0;

						if (rect.Left > 0)
						{
							v[index++].Set(0.0f, 0.0f, 2.0f);
							v[index++].Set((float)rect.Left, 0.0f, 2.0f);
							v[index++].Set((float)rect.Left, 100.0f, 2.0f);
							v[index++].Set(0.0f, 100.0f, 2.0f);
						}

						if (rect.Right < 100)
						{
							v[index++].Set((float)rect.Right, 0.0f, 2.0f);
							v[index++].Set(100.0f, 0.0f, 2.0f);
							v[index++].Set(100.0f, 100.0f, 2.0f);
							v[index++].Set((float)rect.Right, 100.0f, 2.0f);
						}

						if (rect.Top > 0)
						{
							v[index++].Set((float)rect.Left, 0.0f, 2.0f);
							v[index++].Set((float)rect.Right, 0.0f, 2.0f);
							v[index++].Set((float)rect.Right, (float)rect.Top, 2.0f);
							v[index++].Set((float)rect.Left, (float)rect.Top, 2.0f);
						}

						if (rect.Bottom < 100)
						{
							v[index++].Set((float)rect.Left, (float)rect.Bottom, 2.0f);
							v[index++].Set((float)rect.Right, (float)rect.Bottom, 2.0f);
							v[index++].Set((float)rect.Right, 100.0f, 2.0f);
							v[index++].Set((float)rect.Left, 100.0f, 2.0f);
						}

						thumbGeo.EndLoad(index);
						thumbGeo.Draw();
					}
				}

				EngineApi.EndTarget();
				// Forced reapply puts the device's own render target back after drawing through
				// the engine target.
				device.VRS.RenderTarget.ApplyForced();
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Rebuilds the overlay for the cluster passed last; CreateOverlay returns early while the
		/// geometry still exists.
		/// </summary>
		void ReCreateOverlay()
		{
			CreateOverlay(lastOverlayCluster);
		}

		IRenderSetup lastOverlayCluster;

		/// <summary>
		/// Tesselates a large rectangle around the cluster with a hole per relevant machine
		/// rectangle and stores the triangles as static geometry masking everything outside them.
		/// Built only outside PrimaryScreenOnline mode and only when no overlay geometry exists
		/// yet.
		/// </summary>
		unsafe void CreateOverlay(IRenderSetup cluster)
		{
			lastOverlayCluster = cluster;

			if (cluster == null || activeRSConfig == null || setupMode == VRenderSetupMode.kSetupMode_PrimaryScreenOnline)
				return;

			if (overlayGeo.IsValid)
				return;

			Size clusterOrgSize = cluster.GetSize(VRenderSetupMode.kSetupMode_PrimaryScreenMulti);

			// Create render rectangles
			overlayProj = Matrix.OrthoOffCenterLH(
				activeRSConfig.LocationX, activeRSConfig.LocationX + activeRSConfig.DesignResolutionX,
				-activeRSConfig.LocationY - activeRSConfig.DesignResolutionY, -activeRSConfig.LocationY, 1f, 1000f);

			// Maps the thumbnail's 0 to 100 coordinates to the full target, with y 0 at the top.
			thumbnailProj = Matrix.OrthoOffCenterLH(0, 100, 100, 0, 1f, 1000f);

			// New vertices from the tesselator go into the same list through the handler, so its
			// returned indices stay valid.
			Tesselator tesselation = new Tesselator(_CreateVertexHandler, WindingRule.Positive);

			List<CustomVertex.PositionOnly> NewPositions = new List<CustomVertex.PositionOnly>();
			tesselation.Tag = NewPositions;

			tesselation.BeginPolygon();

			CustomVertex.PositionOnly NewVertex;

			// The outer contour extends 1000 units past every side of the cluster, so the mask
			// reaches beyond any zoomed view.
			int Extend = 1000;

			NewVertex = new CustomVertex.PositionOnly(-Extend, Extend, 2f);
			NewPositions.Add(NewVertex);
			tesselation.AddVertex((uint)(NewPositions.Count - 1), NewVertex.X, NewVertex.Y);

			NewVertex = new CustomVertex.PositionOnly(clusterOrgSize.Width + Extend, Extend, 2f);
			NewPositions.Add(NewVertex);
			tesselation.AddVertex((uint)(NewPositions.Count - 1), NewVertex.X, NewVertex.Y);

			NewVertex = new CustomVertex.PositionOnly(clusterOrgSize.Width + Extend, -clusterOrgSize.Height - Extend, 2f);
			NewPositions.Add(NewVertex);
			tesselation.AddVertex((uint)(NewPositions.Count - 1), NewVertex.X, NewVertex.Y);

			NewVertex = new CustomVertex.PositionOnly(-Extend, -clusterOrgSize.Height - Extend, 2f);
			NewPositions.Add(NewVertex);
			tesselation.AddVertex((uint)(NewPositions.Count - 1), NewVertex.X, NewVertex.Y);

			bool bValidGeo = false;

			// holes
			foreach (SetupRectangle sr in cluster.Rectangles)
			{
				// Rectangles with machine ID 0 are skipped; a machine setup only cuts out its own
				// rectangles.
				if (sr.MachineID == 0) continue;
				if (activeRSConfig is VRenderMachineSetup
					&& (activeRSConfig as VRenderMachineSetup).MachineID != sr.MachineID) continue;

				bValidGeo = true;
				tesselation.NextContour(ContourType.Interior);

				// Y is negated, matching the negated y range of overlayProj.
				NewVertex = new CustomVertex.PositionOnly(sr.Rect.Left, -sr.Rect.Bottom, 2f);
				NewPositions.Add(NewVertex);
				tesselation.AddVertex((uint)(NewPositions.Count - 1), NewVertex.X, NewVertex.Y);

				NewVertex = new CustomVertex.PositionOnly(sr.Rect.Right, -sr.Rect.Bottom, 2f);
				NewPositions.Add(NewVertex);
				tesselation.AddVertex((uint)(NewPositions.Count - 1), NewVertex.X, NewVertex.Y);

				NewVertex = new CustomVertex.PositionOnly(sr.Rect.Right, -sr.Rect.Top, 2f);
				NewPositions.Add(NewVertex);
				tesselation.AddVertex((uint)(NewPositions.Count - 1), NewVertex.X, NewVertex.Y);

				NewVertex = new CustomVertex.PositionOnly(sr.Rect.Left, -sr.Rect.Top, 2f);
				NewPositions.Add(NewVertex);
				tesselation.AddVertex((uint)(NewPositions.Count - 1), NewVertex.X, NewVertex.Y);
			}

			// Without any hole there is nothing to mask, and no geometry is created. The unfinished polygon is
			// deleted now: deleting it from the tesselator's finalizer calls back into handlers already collected.
			if (!bValidGeo)
			{
				tesselation.Dispose();
				return;
			}

			var Indices = tesselation.EndPolygon();

			if (Indices.Length != 0)
			{
				overlayGeo = EngineApi.CreateGeometry();

				GeometryPara gp = new GeometryPara();

				gp.UpdatePattern = BufferUpdatePattern.Static;
				gp.Topology = Topology.TriangleList;
				gp.VertexFormat = VertexFormat.Position;
				// Indices are declared as 16-bit and written through a ushort pointer.
				gp.IndexFormat = IndexFormat._16BitIndices;
				// Includes any vertices added by the tesselator during EndPolygon.
				gp.VertexCount = NewPositions.Count;
				gp.IndexCount = Indices.Length;

				CustomVertex.PositionOnly* v;
				ushort* index;

				overlayGeo.BeginLoad(ref gp, (void**)&v, (void**)&index, null);

				for (int i = 0; i < gp.VertexCount; i++)
				{
					v[i] = NewPositions[i];
				}

				for (int i = 0; i < gp.IndexCount; i++)
				{
					// Indices are narrowed to 16 bits, matching the declared index format.
					index[i] = (ushort)Indices[i];
				}

				overlayGeo.EndLoad();
			}
		}

		/// <summary>
		/// Appends the tesselator's new vertex to the list in Tag and returns its index.
		/// </summary>
		private uint _CreateVertexHandler(Tesselator tesselation, double x, double y, double z, VertexWeight[] weights)
		{
			List<CustomVertex.PositionOnly> v = tesselation.Tag as List<CustomVertex.PositionOnly>;
			CustomVertex.PositionOnly NewVertex = new CustomVertex.PositionOnly((float)x, (float)y, 2f);
			v.Add(NewVertex);

			return (uint)(v.Count - 1);
		}

		#endregion

		// Multipass API

		internal void AddPass(IRenderSetupPass renderSetupPass) { passes.Add(renderSetupPass); }
		public List<IRenderSetupPass> AllPasses { get { return passes; } }
		/// <summary>
		/// Drops all passes and the current pass without notifying it.
		/// </summary>
		internal void Clear()
		{
			passes.Clear();
			currentPass = null;
		}
		public IRenderSetupPass CurrentPass { get { return currentPass; } }
		public int CurrentPassIndex
		{
			get
			{
				if (passes != null)
					return passes.IndexOf(currentPass);
				return -1;
			}
		}

		/// <summary>
		/// Makes a pass current if it serves pipeIndex; the previous pass is notified of
		/// deactivation in every case. Returns null for an index out of range, false when the pass
		/// does not serve this pipe, otherwise the pass's own activation result.
		/// </summary>
		internal bool? SetCurrentPass(int pass, out bool viewportModified, int pipeIndex)
		{
			if (pass < 0 || pass >= passes.Count)
			{
				if (currentPass != null)
					currentPass.NotifyPassDeactivated(this);
				currentPass = null;
				viewportModified = false;
				return null;
			}

			// Each pipe has one channel bit. Example: pipe 2 tests bit value 4.
			RenderChannel renderChannel = (RenderChannel)(1 << pipeIndex);

			if ((passes[pass].Channels & renderChannel) != 0)
			{
				if (currentPass != null)
					currentPass.NotifyPassDeactivated(this);
				currentPass = passes[pass];
				viewportModified = currentPass.IsViewportModified();

				// viewportModified is set from the new pass before activation.
				return currentPass.NotifyPassActivated(this);
			}
			else
			{
				if (currentPass != null)
					currentPass.NotifyPassDeactivated(this);
				currentPass = null;
				viewportModified = false;

				return false;
			}
		}

		/// <summary>
		/// With a current pass and no auto setup the pass handles the matrix; otherwise it is set
		/// straight into the graphics state.
		/// </summary>
		internal void SetTransformRef(VDevice vDevice, TransformState t, RenderSetupManipulator allowedSetup, ref SlimDX.Matrix m)
		{
			if (currentPass != null && !autoSetupMode)
			{
				currentPass.SetTransformRef(vDevice, t, allowedSetup, ref m);
			}
			else
			{
				switch (t)
				{
					case TransformState.Ws2Cs:
						vDevice.GfxState.SetWs2Cs(ref m);
						break;
					case TransformState.Cs2Ss:
						vDevice.GfxState.SetCs2Ss(ref m);
						break;
					default:
						// Any other transform kind is logged as an error and ignored.
						if (t == TransformState.Ms2Ws)
						{
							vDevice.GfxState.SetMs2Ws(ref m);
						}
						else
						{
							VLog.Error("Engine5", "SlimdX matrix set", VPopup.Always);
						}

						return;
				}
			}
		}

		/// <summary>
		/// The pass modifies the transform only when allowedSetup includes every projection
		/// modifier bit.
		/// </summary>
		internal SlimDX.Matrix GetTransform(SlimDX.Matrix baseTransform, TransformState t, RenderSetupManipulator allowedSetup, Zalrafen.Kernel.Engine.Viewport? viewport)
		{
			if (currentPass != null && ((allowedSetup & RenderSetupManipulator.ProjectionModifiers) == RenderSetupManipulator.ProjectionModifiers))
			{
				return currentPass.GetTransform(baseTransform, t, viewport);
			}
			else
			{
				return baseTransform;
			}
		}

		internal SlimDX.Matrix GetTransform(SlimDX.Matrix baseTransform, TransformState t)
		{
			if (currentPass != null)
				return currentPass.GetTransform(baseTransform, t, null);
			else
				return baseTransform;
		}

		/// <summary>
		/// Only a current pass with modifiers and no auto setup takes part; otherwise the viewport
		/// is set unchanged.
		/// </summary>
		internal void SetViewport(VDevice vDevice, bool allowSetup, Engine.Viewport baseVP, Engine.Viewport vp, Engine.Viewport? baseProjMod = null, Engine.Viewport? subProjMod = null)
		{
			if (currentPass != null && !autoSetupMode && currentPass.HasModifiers)
			{
				// baseMod is true when neither modifier viewport is given; otherwise both must be
				// given, as both values are read below.
				bool baseMod = !baseProjMod.HasValue && !subProjMod.HasValue;
				if (allowSetup)
					currentPass.SetViewport(vDevice, baseVP, vp, allowSetup, baseMod);
				else
				{
					Engine.Rect rect = Engine.Rect.FromSize(vp.X, vp.Y, vp.Width, vp.Height);
					EngineApi.SetViewport(ref rect);
				}
				if (!baseMod)
					currentPass.ModifyProjectionModifiers(baseProjMod.Value, subProjMod.Value);
			}
			else
			{
				Engine.Rect rect = Engine.Rect.FromSize(vp.X, vp.Y, vp.Width, vp.Height);
				EngineApi.SetViewport(ref rect);
			}
		}

		internal Engine.Viewport GetBaseViewport(VDevice vDevice)
		{
			return ((IAbsViewport)this).GetViewport(vDevice,false);
		}

		/// <summary>
		/// Multi mode uses cluster coordinates directly; otherwise cluster fractions are scaled and
		/// shifted into machine fractions.
		/// </summary>
		internal Vector2 MapClusterInPointToMachineInPoint(double x, double y)
		{
			if (setupMode == VRenderSetupMode.kSetupMode_PrimaryScreenMulti )
			{
				return new Vector2((float)x, (float)y);
			}

			return new Vector2((float)((x * c2mXScale) - c2mXOff), (float)(y * c2mYScale - c2mYOff));
		}

		internal Vector2? MapClusterInTouchToMachineInPoint(Touch2D touch)
		{
			Point? p = null;
            
            // In Multi mode, or for touches not from an external source, only the touchable area
            // mapping applies and no cluster to machine conversion happens. A touch outside the
            // area returns null.
            if (setupMode == VRenderSetupMode.kSetupMode_PrimaryScreenMulti || !touch.ExternalSource)
            {
                if (touchAreaSetup != null && !touchAreaSetup.IsFullClusterTouchable)
                {
                    p = touchAreaSetup.MapInputToTouchableArea(touch.X, touch.Y, touch.ExternalSource);

                    if (p != null)
                    {
                        return new Vector2((float)(p.Value.X), (float)(p.Value.Y));
                    }
                    return null;
                }
                else
                {
                    return new Vector2(touch.X, touch.Y);
                }
            }

			// External touches outside Multi mode are mapped to the touchable area first and then
			// converted from cluster to machine.
			if (touchAreaSetup != null && !touchAreaSetup.IsFullClusterTouchable)
			{
				p = touchAreaSetup.MapInputToTouchableArea(touch.X, touch.Y,touch.ExternalSource);
			}
			else
			{
				p = new Point(touch.X, touch.Y);
			}

			if (p == null)
				return null;

			return MapClusterInPointToMachineInPoint(p.Value.X, p.Value.Y);
		}

		/// <summary>
		/// A touch that cannot be mapped keeps its position but loses all touch groups.
		/// </summary>
		internal void MapMachineTouchToClusterTouch(Touch2D touch)
		{
			Point? p = MapMachineToClusterCore(touch.X, touch.Y, touch.ExternalSource);

			if (p != null)
			{
				touch.X = (float)p.Value.X;
				touch.Y = (float)p.Value.Y;
			}
			else
			{
                touch.TouchGroups = 0;
			}
		}

		internal RawTouchEvent MapMachineTouchToClusterTouch(RawTouchEvent entry)
		{
			Point? p = MapMachineToClusterCore(entry.position.X, entry.position.Y, entry.ExternalSource);

			if (p != null)
			{
				entry.position.X = (float)p.Value.X;
				entry.position.Y = (float)p.Value.Y;
				return entry;
			}
			else
			{
				// Unmappable raw events are moved to float.MaxValue, far outside any area.
				entry.position.X = float.MaxValue;
				entry.position.Y = float.MaxValue;
				return entry;

			}
		}

		internal Vector2? MapMachineTouchToClusterTouch(TouchEventEntry entry)
		{
			Point? p = MapMachineToClusterCore(entry.X, entry.Y, entry.ExternalSource);

			if (p != null)
			{
				return new Vector2((float)p.Value.X, (float)p.Value.Y);
			}
			else
				return null;
		}

		/// <summary>
		/// Returns the zero vector when no mapping exists.
		/// </summary>
		internal Vector2 MapMachineToClusterCoordinate(double x, double y)
		{
			Point? p = MapMachineToClusterCore(x, y);

			if (p != null)
			{
				return new Vector2((float)p.Value.X, (float)p.Value.Y);
			}

			return Vector2.Zero;
		}

		/// <summary>
		/// Converts machine coordinates to cluster coordinates for the current mode; returns null
		/// when the touchable area rejects the point or when in online mode during design.
		/// </summary>
		Point? MapMachineToClusterCore(double x, double y, bool isExternal = false)
		{
            // In Multi mode, and for external input, points are already in cluster space; only the
            // touchable area is applied.
            if (setupMode == VRenderSetupMode.kSetupMode_PrimaryScreenMulti || isExternal)
            {
                if (touchAreaSetup != null && !touchAreaSetup.IsFullClusterTouchable)
                {
                    return touchAreaSetup.MapInputToTouchableArea(x, y,isExternal);
                }
                return new Point(x, y);
            }
            
			if (setupMode == VRenderSetupMode.kSetupMode_PreviewDesign || (setupMode == VRenderSetupMode.kSetupMode_PrimaryScreenOnline && !VRenderer.DesignMode))
			{
				Point? p = null;

				if (touchAreaSetup != null && !touchAreaSetup.IsFullClusterTouchable)
				{
					p = touchAreaSetup.MapInputToTouchableArea(x, y,isExternal);
				}
				else
				{
					p = new Point(x, y);
				}

				if (p == null)
					return null;

				// Uses the factors from SetPassesFromConfig, treating x and y as fractions of the
				// machine viewport.
				x = (p.Value.X * m2cXScale) + m2cXOff;
				y = (p.Value.Y * m2cYScale) + m2cYOff;

				return new Point(x, y);
			}
			
			return null;
		}

		#region IAbsRenderSetup

		/// <summary>
		/// The setup reports no dependencies.
		/// </summary>
		public AbsNodeList DepBlocking { get { return null; } }
		public AbsNodeList DepWorld { get { return null; } }
		public AbsNodeList DepView { get { return null; } }
		public AbsNodeList DepProjection { get { return null; } }
		public AbsNodeList DepViewport { get { return null; } }
		public AbsNodeList DepRenderPass { get { return null; } }
		public AbsNodeList DepShader { get { return null; } }
		public AbsNodeList DepAlpha { get { return null; } }
		public AbsNodeList DepGesture { get { return null; } }
		public AbsNodeList DepRenderSetup { get { return null; } }
		public AbsNodeList DepCamera { get { return null; } }
		/// <summary>
		/// While the setup is active the design viewport is returned, otherwise the device's screen
		/// viewport.
		/// </summary>
		public Engine.Viewport RootViewport { get { return setupActive ? viewport : device.ScreenViewport; } }
		public Engine.Viewport ViewportD3D { get { return setupActive ? viewport : device.ScreenViewport; } }

		Engine.Viewport IAbsViewport.GetViewport(VDevice device, bool inClusterSpace)
		{
			return setupActive ? viewport : device.ScreenViewport;
		}

		#endregion

		bool cleared = false;
		bool initSucceeded = false;
		bool setupActive = false;

		/// <summary>
		/// Sets the current viewport and clears it the first time per frame. Without a completed
		/// init only colour is cleared and cleared stays false, so it clears again on the next
		/// call. Nothing is cleared while progress is shown.
		/// </summary>
		public void ApplyViewport(VDevice device)
		{
			Engine.Viewport vp = setupActive ? viewport : device.ScreenViewport;
			SetViewport(device, true, vp, vp);

			if (!cleared && !progressVisRunning)
			{
				if (initSucceeded)
				{
					EngineApi.ClearViewport(TargetFlag.Color | TargetFlag.ZBuffer | TargetFlag.Stencil, 0, 1, 0);
					cleared = true;
				}
				else
					EngineApi.ClearViewport(TargetFlag.Color, 0, 1, 0);
			}
		}


		public bool Cleared
		{
			get { return cleared; }
			set { cleared = value; }
		}

		Layers.LayoutEngine _layoutEngine = new Layers.LayoutEngine();

		/// <summary>
		/// Each access resets the shared layout engine, so callers always get it in its initial
		/// state.
		/// </summary>
		public Zalrafen.Kernel.Layers.LayoutEngine Layoutengine { get { _layoutEngine.Reset(); return _layoutEngine; } }

		#region Snapshot

		// Required for LivePrev Preview Texture acccess
		internal VTexture GetLastFrameSnapshot()
		{
			// Returns a copy of the last production image, or null when unavailable.
			return ProvideSnapshot(rtProduction);
		}

		/// <summary>
		/// Copies snapshotSource into one reused texture and returns it. Returns null when the
		/// source is missing or disposed, the device test fails, the lock is not free within 20 ms,
		/// or the copy throws.
		/// </summary>
		private VTexture ProvideSnapshot(VTexture snapshotSource)
		{
			if (snapshotSource != null && snapshotSource.Disposed == false && Zalrafen.Kernel.Engine.EngineApi.TestDevice() != 0)
			{
				try
				{
					if (Monitor.TryEnter(SnapshotLock, 20))
					{
						try
						{
							// The copy texture is created at the source size on first use and
							// reused until DestroyD3D disposes it.
							if (snapshotSf == null || snapshotSf.Disposed)
							{
								Zalrafen.Kernel.Engine.CreateTexturePara ctp = new CreateTexturePara(CreateTextureFlag.RenderTarget | CreateTextureFlag.RenderSys,
									snapshotSource.SizeX, snapshotSource.SizeY, PixelFormat.A8R8G8B8, 1);

								snapshotSf = new VTexture(ref ctp);
							}

							EngineApi.StretchRect(snapshotSource.Handle, snapshotSf.Handle, 0, 1);

							// Each call returns the same texture object, overwritten by the next
							// snapshot.
							return snapshotSf;
						}
						finally
						{
							Monitor.Exit(SnapshotLock);
						}
					}
				}
				catch (Exception e)
				{
					VLog.Error("VRenderSetup", "Creating Snapshot failed", e);
				}
			}
			return null;
		}

		public VTexture ProductionTarget
		{
			get
			{
				return rtProduction;
			}
		}

		#endregion

		#region Progress Visualization

		bool progressVisRunning = false;
		float progressValue = 0.0f;

		bool customBaseColor = false;

		/// <summary>
		/// Starts the progress display with the stored colours and a default configuration when
		/// none exists. Throws when already running or in design mode.
		/// </summary>
		internal void ProgressVisualBegin()
		{
			if (progressVisRunning) throw new InvalidOperationException("Progress visualization already running!");

			if (VRenderer.DesignMode) throw new InvalidOperationException("Progress visualization only allowed in Runtime mode!");

			if (cProgress == null) cProgress = new Config.MachineConfigFile.CProgress();

			progressVisRunning = true;
		}

		Config.MachineConfigFile.CProgress cProgress;

		/// <summary>
		/// Throws when already running, in design mode, with a rect size under 40 or with equal
		/// colours. A non-black base colour makes PaintProgress fill the whole texture first.
		/// </summary>
		internal void ProgressVisualBegin(System.Drawing.Color baseColor, System.Drawing.Color fillColor, Config.MachineConfigFile.CProgress cProgress, int rectSize = 120)
		{
			if (progressVisRunning) throw new InvalidOperationException("Progress visualization already running!");

			if (VRenderer.DesignMode) throw new InvalidOperationException("Progress visualization only allowed in Runtime mode!");

			if (rectSize < 40) throw new ArgumentException("Progress rect size to small");

			if (baseColor.Equals(fillColor)) throw new ArgumentException("Progress base and fill color are the same");

			progRectSize = rectSize;
			this.baseColor = (Color4)baseColor;
			this.fillColor = (Color4)fillColor;
			this.cProgress = cProgress ?? new Config.MachineConfigFile.CProgress();

			if (!baseColor.Equals(System.Drawing.Color.Black))
			{
				customBaseColor = true;
			}

			progressVisRunning = true;
		}

		/// <summary>
		/// Values are clamped to 0 to 1 and shown at the next PaintProgress.
		/// </summary>
		internal void ProgressVisualIncrease(float progress)
		{
			if (!progressVisRunning) throw new InvalidOperationException("Progress visualization not started yet!");

			if (progress < 0.0f) progress = 0.0f;
			if (progress > 1.0f) progress = 1.0f;

			progressValue = progress;
		}

		/// <summary>
		/// Clears the production texture to black unless the API is GL core; exceptions are
		/// ignored.
		/// </summary>
		internal void ProgressVisualEnd()
		{
			progressVisRunning = false;

			if (rtProduction != null && !rtProduction.Disposed)
			{
                try
                {
                    if (device.Caps.Api != RenderApi.kRenderApi_GLcore)
                    {
                        EngineApi.ColorFill(rtProduction.Handle, 0xFF000000); // Black
                    }
                }
                catch (Exception)
                {
                    
                }
                
			}
		}

		/// <summary>
		/// Paints the progress display onto rtProduction in the configured style. Exceptions are
		/// swallowed and the color fill is always ended.
		/// </summary>
		private void PaintProgress()
		{
			if (!progressVisRunning) return;

			VTexture tex = rtProduction;

			if (tex != null && !tex.Disposed)
			{
				try
				{
					int width = tex.SizeX;
					int height = tex.SizeY;

					if (customBaseColor)
					{
						EngineApi.ColorFill(tex.Handle, (uint)baseColor.ToArgb());
					}



					EngineApi.BeginColorFill(tex.Handle);

					// Without colour encoding the fill is opaque white.
					uint argb = cProgress.ColorEncoded ? (uint)fillColor.ToArgb() : 0xFFFFFFFF;

					switch (cProgress.ProgressType)
					{
						case Config.MachineConfigFile.CProgress.CProgressType.Type1_Smallbox:
							{
								// Squares grow from the cell centres. Example: rect size 120 and
								// progress 0.5 give 60-pixel squares with a 30-pixel border.
								int stepSize = progRectSize;

								int xNumfull = width / stepSize;
								int yNumfull = height / stepSize;

								int size =(int)(stepSize * progressValue);

								if (size == 0) size = 1;

								int border = (progRectSize - size) / 2;


								for (int y = 0; y < yNumfull; y++)
								{
									for (int x = 0; x < xNumfull; x++)
									{
										EngineApi.DoColorFill(Rect.FromSize(x * stepSize + border, y * stepSize + border, size, size), argb);
									}
								}

								// The partial column is drawn only where it overlaps the next
								// square. Example: width 1000 leaves 40 pixels past 960; the
								// square at 990 overlaps x 990 to 1000.
								int restx = width % progRectSize;

								if (restx != 0 && restx > (progRectSize - size) / 2)
								{
									Rectangle logicalPartDrawRect = new Rectangle(width - restx, 0, restx, height);
									Rectangle restrect = new Rectangle(xNumfull * stepSize + border, border, size, size);

									if (logicalPartDrawRect.IntersectsWith(restrect))
									{
										Rectangle isect = Rectangle.Intersect(logicalPartDrawRect, restrect);

										for (int y = 0; y < yNumfull; y++)
										{
											EngineApi.DoColorFill(new Rect(isect), argb);
											isect.Y += stepSize;
										}
									}
								}

								// The same rule for the partial row at the bottom.
								int resty = height % progRectSize;

								if (resty != 0 && resty > (progRectSize - size) / 2)
								{
									Rectangle logicalPartDrawRect = new Rectangle(0, height - resty, width, resty);
									Rectangle restrect = new Rectangle(border, yNumfull * stepSize + border, size, size);

									if (logicalPartDrawRect.IntersectsWith(restrect))
									{
										Rectangle isect = Rectangle.Intersect(logicalPartDrawRect, restrect);

										for (int x = 0; x < xNumfull; x++)
										{
											EngineApi.DoColorFill(new Rect(isect), argb);
											isect.X += stepSize;
										}
									}
								}
								// The corner cell is drawn only when both a partial column and a
								// partial row reach a square.
								if (restx != 0 && restx > (progRectSize - size) / 2 && resty != 0 && resty > (progRectSize - size) / 2)
								{
									Rectangle logicalPartDrawRect = new Rectangle(width - restx, height - resty, restx, resty);
									Rectangle restrect = new Rectangle(xNumfull * stepSize + border, yNumfull * stepSize + border, size, size);

									if (logicalPartDrawRect.IntersectsWith(restrect))
									{
										Rectangle isect = Rectangle.Intersect(logicalPartDrawRect, restrect);
										EngineApi.DoColorFill(new Rect(isect), argb);
									}
								}
							}
							break;
						case Config.MachineConfigFile.CProgress.CProgressType.Type2_Linear:
							{
								// a small bar growing up from 0% to 100%

								int h = Math.Min(height, 8);

								int x = (int)(width * progressValue);

								if (x > 0)
								{
									EngineApi.DoColorFill(Rect.FromSize(0, height - h, x, h), argb);
								}
							}
							break;
					}
				}
				catch (Exception)
				{
				}
				finally
				{
					EngineApi.EndColorFill();
				}
			}
		}

		#endregion
	}
}
