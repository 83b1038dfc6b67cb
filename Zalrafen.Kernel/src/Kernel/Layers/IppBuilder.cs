/*
 * Assembles an ordered list of image-processing states for an IppEngine, drawing them from a
 * reusable pool. Each state has a head (the sampling stage), a list of tails (per-pixel process
 * steps) and an output. Current is the state being filled. The head and tail methods decide
 * whether Current can take the next stage; if it cannot, they chain a new state that reads the
 * previous one as its input. UV distortion mode, saved snapshots and the add list all work through
 * this same Current pointer. Begin resets the pool index, and End registers the used states with
 * the engine in creation order, followed by the camera overrides.
 */
using System;
using Zalrafen.Kernel.Engine;
using System.Collections.Generic;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Sys;
using Rect=Zalrafen.Kernel.Engine.Rect;

namespace Zalrafen.Kernel.Layers
{
	/// <summary>
	/// States come from StateCache and are cleared when handed out again, so an IppState obtained
	/// before a Begin is overwritten by later builds.
	/// </summary>
	public class IppBuilder
	{
		/// <summary>
		/// Chooses whether Downsample reads Diameter as a percentage of layout.clusterSizeX or as a
		/// pixel count.
		/// </summary>
		public enum DiameterUnitEnum
		{
			[DisplayName("In Percent")]InPercent,
			[DisplayName("In Pixels")]InPixels
		}
		/// <summary>
		/// Only the first UsedStates entries belong to the current build; later entries are kept so
		/// NewState can reuse them.
		/// </summary>
		private List<IppState> StateCache = new List<IppState>();
		/// <summary>
		/// Counts the states handed out since Begin, and is also the pool index of the next one.
		/// </summary>
		private int UsedStates;
		public IppState Current;
		/// <summary>
		/// True while a distortion head is open, so later NewUvTail calls append to that head
		/// instead of opening another; NewState, ClearState and EndUv reset it.
		/// </summary>
		private bool UvMode;
		/// <summary>
		/// OR-accumulated over NewUvTail calls and read only when a distortion head is opened.
		/// </summary>
		private bool UvDiscontinuity;
		/// <summary>
		/// The GBuffer precision given to every fresh state; Begin derives it from the machine's
		/// highest RGB format.
		/// </summary>
		public IppGBufferSpec DefaultColorBits = IppGBufferSpec.Color8;
		public bool IsHdr;
		public bool IsBranding;
		public LayerRank Rank;
		public int EyeCount = 1;
		public bool AddMarginBorder;

		/// <summary>
		/// Holds one set of camera matrices until End passes them to the engine.
		/// </summary>
		class CameraOverride
		{
			public Matrix44A ws2cs;
			public Matrix44 cs2ss;
			public Matrix33ST margin;
		}

		/// <summary>
		/// A camera override's position in this list is the id that AddCameraOverride returns.
		/// </summary>
		private List<CameraOverride> CamOverrides = new List<CameraOverride>();
		/// <summary>
		/// Sealed states collected between BeginAdd and EndAdd.
		/// </summary>
		private List<IppState> AddList = new List<IppState>();

		public IppBuilder()
		{
			Rect a = new Rect(0, 0, 1, 1);
			FRect f = new FRect(0, 0, 1, 1);
		}

		/// <summary>
		/// Must run before building. StateCache itself is not cleared, so its objects are reused.
		/// </summary>
		public void Begin()
		{
			CamOverrides.Clear();
			UsedStates = 0;
			Current = null;
			UvMode = false;
			UvDiscontinuity = false;

			// 8-bit formats, and any format not listed, give Color8. The 10- and 12-bit formats
			// give Color10 and Color12, and Integer16 gives Color16.
			switch (MachineManager.LocalInternal.HighestRgbFormat)
			{
				case PixelFormat.Integer8:
				case PixelFormat.Srgb8:
				default:
					DefaultColorBits = IppGBufferSpec.Color8;
					break;

				case PixelFormat.Integer10:
				case PixelFormat.Srgb10:
					DefaultColorBits = IppGBufferSpec.Color10;
					break;

				case PixelFormat.Integer12:
				case PixelFormat.Srgb12:
					DefaultColorBits = IppGBufferSpec.Color12;
					break;

				case PixelFormat.Integer16:
					DefaultColorBits = IppGBufferSpec.Color16;
					break;
			}
		}

		/// <summary>
		/// The engine is reset first, so states from an earlier build are dropped. States are then
		/// registered in creation order, which puts each chained state after the state it reads
		/// from.
		/// </summary>
		public void End(IppEngine engine)
		{
			engine.Reset();
			for (int i = 0; i < UsedStates; i++)
				engine.Register(StateCache[i]);
			foreach (var cam in CamOverrides)
				engine.AddCamOverride(ref cam.ws2cs, ref cam.cs2ss, ref cam.margin);
		}

		/// <summary>
		/// Returns the override's index, for example 0 for the first call after Begin.
		/// </summary>
		public int AddCameraOverride(ref Matrix44A ws2cs, ref Matrix44 cs2ss, ref Matrix33ST margin)
		{
			var cam = new CameraOverride();
			cam.ws2cs = ws2cs;
			cam.cs2ss = cs2ss;
			cam.margin = margin;
			int idx = CamOverrides.Count;
			CamOverrides.Add(cam);
			return idx;
		}

		/// <summary>
		/// Snapshots only Current and the UV flags, not UsedStates, so states created between
		/// SaveState and LoadState stay in the build.
		/// </summary>
		public void SaveState(out IppBuilderState state)
		{
			state = new IppBuilderState();
			state.Current = Current;
			state.UvMode = UvMode;
			state.UvDiscontinuity = UvDiscontinuity;
		}

		public void LoadState(ref IppBuilderState state)
		{
			Current = state.Current;
			UvMode = state.UvMode;
			UvDiscontinuity = state.UvDiscontinuity;
		}

		/// <summary>
		/// With Current null, the next NewHead or NewTail starts a state that has no input.
		/// </summary>
		public void ClearState()
		{
			Current = null;
			UvMode = false;
			UvDiscontinuity = false;
		}

		/// <summary>
		/// Adds a pool entry only when every cached entry is in use, then resets the state, gives
		/// it the default color bits and zero tail and texture counts, and closes UV mode.
		/// </summary>
		public void NewState()
		{
			if (UsedStates == StateCache.Count)
				StateCache.Add(new IppState());

			Current = StateCache[UsedStates++];
			Current.Clear();
			Current.GBuffer = DefaultColorBits;
			Current.UsedTails = 0;
			Current.UsedTextures = 0;
			UvMode = false;
			UvDiscontinuity = false;
		}

		public void ChainNewState()
		{
			ChainNewState(Current);
		}

		/// <summary>
		/// The new blit head reads the input at a 1:1 output scale and copies its scissor. Only the
		/// input's color bits are inherited, because the other GBuffer fields are masked off.
		/// UsedTextures is set to 1 for the input slot even when input is null.
		/// </summary>
		public void ChainNewState(IppState input)
		{
			NewState();
			Current.ModeBlit();
			Current.HeadDefault();
			Current.OutputSizeScaleHead(1, 1);
			if (input != null)
			{
				Current.OutputScissor(input);
				Current.HeadInput(input);
				Current.GBuffer = input.GBuffer & IppGBufferSpec.ColorMask;
			}
			Current.UsedTextures = 1;
		}

		/// <summary>
		/// Current is reused only when it is an unsealed default blit with no tails, an output size
		/// equal to its head and a matching monochrome flag; in every other case a chained state is
		/// started. The sample mode then sets the texture count, and the blur modes seal the state.
		/// </summary>
		public void NewHead(IppSampleMode head, bool monochrome = false, bool highprec = false)
		{
			if (Current == null
				|| Current.Sealed
				|| !Current.IsBlitDefault
				|| Current.UsedTails != 0
				|| !Current.GetOutputSizeEqualsHead
				|| Current.GetMonochrome != monochrome)
			{
				// Read before chaining, because ChainNewState replaces Current. The monochrome
				// flag stays set if either the old state or the request is monochrome.
				bool oldMono = Current != null && Current.GetMonochrome;
				IppGBufferSpec g = Current != null ? Current.GBuffer & IppGBufferSpec.ColorMask : DefaultColorBits;

				ChainNewState();
				Current.ModeBlit();
				Current.Monochrome(monochrome || oldMono);

				// High precision raises Mono8 to Mono12 and Color8 or NotUsed to Color12; other
				// values are left alone, so Color10 stays Color10.
				if (highprec)
				{
					if (g == IppGBufferSpec.Mono8)
						g = IppGBufferSpec.Mono12;

					if (g == IppGBufferSpec.Color8 || g == IppGBufferSpec.NotUsed)
						g = IppGBufferSpec.Color12;
				}

				Current.GBuffer = g;

				// On a switch to monochrome the head converts, and the color bits map Color8→Mono8
				// and Color10 or Color12→Mono12. For example, Color8 with highprec becomes Color12
				// and then Mono12.
				if (monochrome && !oldMono)
				{
					Current.HeadConvertToMonochrome(true);

					switch (Current.GBuffer & IppGBufferSpec.ColorMask)
					{
						case IppGBufferSpec.Color8: Current.GBuffer = IppGBufferSpec.Mono8; break;
						case IppGBufferSpec.Color10: Current.GBuffer = IppGBufferSpec.Mono12; break;
						case IppGBufferSpec.Color12: Current.GBuffer = IppGBufferSpec.Mono12; break;
					}
				}
				else if (!monochrome && oldMono)
				{
					switch (Current.GBuffer & IppGBufferSpec.ColorMask)
					{
						case IppGBufferSpec.Mono8: Current.GBuffer = IppGBufferSpec.Color8; break;
						case IppGBufferSpec.Mono12: Current.GBuffer = IppGBufferSpec.Color12; break;
						case IppGBufferSpec.Mono16: Current.GBuffer = IppGBufferSpec.Color16; break;
					}
				}
			}

			// Most modes use one texture slot. Default uses none, ChromaticAberation and
			// Footprint1 use three, Effect4 uses four, and modes not listed use none. Only the
			// Blur group seals the state, which forces the next head or tail into a new state.
			int texcount = 0;
			bool seal = false;

			switch (head)
			{
				case IppSampleMode.Default:
					texcount = 0;
					seal = false;
					break;

				case IppSampleMode.Point:
					texcount = 1;
					seal = false;
					break;

				case IppSampleMode.Bilinear:
					texcount = 1;
					seal = false;
					break;

				case IppSampleMode.Catmull:
					texcount = 1;
					seal = false;
					break;

				case IppSampleMode.SharpBilinear:
					texcount = 1;
					seal = false;
					break;

				case IppSampleMode.BilinearClamp2:
					texcount = 1;
					seal = false;
					break;

				case IppSampleMode.BilinearOutside:
					texcount = 1;
					seal = false;
					break;

				case IppSampleMode.Blur:
				case IppSampleMode.BlurVertical:
				case IppSampleMode.BlurExtended:
				case IppSampleMode.BlurExtendedVertical:
				case IppSampleMode.BlurTable:
					texcount = 1;
					seal = true;
					break;

				case IppSampleMode.BlurExtendedTable:
					texcount = 1;
					seal = false;
					break;

				case IppSampleMode.ChromaticAberation:
					texcount = 3;
					seal = false;
					break;

				case IppSampleMode.ChromaticAberDistribution:
					texcount = 1;
					seal = false;
					break;

				case IppSampleMode.Effect4:
					texcount = 4;
					seal = false;
					break;

				case IppSampleMode.BlurTranslateMirrorTable:
					texcount = 1;
					seal = false;
					break;

				case IppSampleMode.Distort:
					texcount = 1;
					seal = false;
					break;

				case IppSampleMode.DistortDiscont:
					texcount = 1;
					seal = false;
					break;

				case IppSampleMode.DistortDiscontClamp:
					texcount = 1;
					seal = false;
					break;

				case IppSampleMode.DistortClamp:
					texcount = 1;
					break;

				case IppSampleMode.Downsample2:
				case IppSampleMode.Downsample4:
				case IppSampleMode.DownsampleBox:
					texcount = 1;
					seal = false;
					break;

				case IppSampleMode.Footprint1:
					texcount = 3;
					seal = false;
					break;

				case IppSampleMode.RgbScale:
					texcount = 1;
					seal = false;
					break;

				case IppSampleMode.RgbScaleGaussExtended:
					texcount = 1;
					seal = false;
					break;

				case IppSampleMode.DistortClampSimple:
				case IppSampleMode.DistortSimple:
					texcount = 1;
					seal = false;
					break;

				case IppSampleMode.MSAAResolve:
					texcount = 1;
					break;
                default:
                    break;
			}

			// Overwrites the input count that ChainNewState set, rather than adding to it.
			Current.UsedTextures = texcount;

			if (seal)
				Seal();
		}

		/// <summary>
		/// Texture slots a tail type consumes: two for DrawOffAir2, one for Blend, Add and
		/// DrawOffAir, and none for every other type.
		/// </summary>
		int GetTailTextureCount(IppProcessType tail)
		{
			switch (tail)
			{
				case IppProcessType.Blend: return 1;
                case IppProcessType.Add: return 1;
                case IppProcessType.DrawOffAir: return 1;
                case IppProcessType.DrawOffAir2: return 2;
			}

			return 0;
		}

		/// <summary>
		/// True means a new state is needed: there is no state, it is sealed, it is not a blit, or
		/// the new tail would pass 8 tails or 8 textures. For example, 7 used textures plus
		/// DrawOffAir2's 2 gives 9, which forces a chain.
		/// </summary>
		public bool CheckNewTail(IppProcessType tail)
		{
			if (Current == null || Current.Sealed || !Current.IsBlit || Current.UsedTails + 1 > 8 || Current.UsedTextures + GetTailTextureCount(tail) > 8)
				return true;

			return false;
		}

		/// <summary>
		/// Returns the tail's index within Current, which is 0 right after a chain.
		/// </summary>
		public int NewTail(IppProcessType tail)
		{
			if (CheckNewTail(tail))
				ChainNewState();

			Current.UsedTextures += GetTailTextureCount(tail);

			return Current.UsedTails++;
		}

		/// <summary>
		/// Makes the next NewUvTail open a fresh distortion head.
		/// </summary>
		public void EndUv()
		{
			UvMode = false;
			UvDiscontinuity = false;
		}

		/// <summary>
		/// The first call opens a distortion head with output size rsx×rsy. A non-identity margin
		/// adds a Project2d tail first and sets start to 1. Later calls chain only when the tail no
		/// longer fits. The requested tail is added last, and MoveProcess is applied from tailidx-1
		/// down to start, so the returned start is the new tail's slot: 1 after Project2d on a
		/// first call with a margin, and 0 otherwise.
		/// </summary>
		public int NewUvTail(IppProcessType tail, int rsx, int rsy, Matrix33ST margin, bool notail = false, IppSamplerType sampler = IppSamplerType.Linear, bool discontinuity = false, bool fullSource = false, bool offscreenClusterAdjust = false, bool doClamp = true)
		{
			// Accumulated before the check, so a flag passed on the call that opens the head still
			// applies to it.
			UvDiscontinuity |= discontinuity;

			int tailidx = 0;
			int start = 0;

			if (!UvMode)
			{
				// Captured before NewHead, because chaining inside it runs NewState, which clears
				// UvDiscontinuity.
				bool discont = UvDiscontinuity;
				NewHead(doClamp ? IppSampleMode.DistortClamp : IppSampleMode.Distort);

				if (margin.IsIdentity)
				{
					Current.HeadDistort(sampler, discont, false, Vector2.One, Vector2.Zero);
				}
				else
				{
					start = 1;
					Current.HeadDistort(sampler, discont, !fullSource, margin.s, margin.t);
					tailidx = NewTail(IppProcessType.Project2d);

					// When rendering smaller cluster into larger target, distortion is executed with offscreen adjusted uv.
					// Do not apply again our margin->uv mapping on binding 1.

					if (!offscreenClusterAdjust)
						Current.TailUvClusterAdjust(tailidx, margin);
				}

				Current.OutputSizeAbs(rsx, rsy);
			}
			else if (!notail && CheckNewTail(tail))
				ChainNewState();

			// With notail set, the head is opened (or nothing happens if UV mode is already on),
			// UV mode is marked and -1 is returned without adding a tail.
			if (notail)
			{
				UvMode = true;

				//  UvMode==1 because tails will be added afterward into a new state.
				return -1;
			}

			tailidx = NewTail(tail);

			for (int i = tailidx - 1; i >= start; i--)
				Current.MoveProcess(i + 1, i);

			UvMode = true;
			return start;
		}



		/// <summary>
		/// If the open UV head's first tail already applies this margin's cluster adjustment, it is
		/// reset to identity and no stage is added. Otherwise a distortion head is opened with no
		/// tail and with offscreenClusterAdjust set, so TailUvClusterAdjust is not called.
		/// </summary>
		public void RendertargetClusterAdjust(Matrix33ST margin, int rsx, int rsy)
		{
			if (UvMode && Current.TailIsUvClusterAdjust(0, margin))
			{
				Current.TailUvClusterAdjust(0, Matrix33ST.Identity);
				return;
			}

			NewUvTail(IppProcessType.FirstUnload, rsx, rsy, margin, true, IppSamplerType.Linear, false, false, true);
		}

		/// <summary>
		/// Chains when there is no state, the state is neither a blit nor a render, branding is
		/// requested on a non-blit, or the output is sized to the full output layer. Branding is
		/// written only on blit states.
		/// </summary>
		public void FinalOutput(TextureHandle handle)
		{
			if (Current == null
				|| (!Current.IsBlit && !Current.IsRender)
				|| (!Current.IsBlit && IsBranding)
				|| Current.GetOutputSizeMode == IppOutputSizeMode.FullOutputLayer)
				ChainNewState();

			if (IsBranding && Current.IsBlit)
				Current.OutputBranding();

			Current.OutputFinal(handle);
		}

		/// <summary>
		/// Per-eye variant with the same chaining rule except the branding check, and it never
		/// writes branding.
		/// </summary>
		public void FinalOutput(TextureHandle[] handles)
		{
			if (Current == null
				|| (!Current.IsBlit && !Current.IsRender)
				|| Current.GetOutputSizeMode == IppOutputSizeMode.FullOutputLayer)
				ChainNewState();

			Current.OutputFinal(handles);
		}

		public void Seal()
		{
			Current.Sealed = true;
		}

		/// <summary>
		/// Besides sealing, marks the state with DoNotMerge.
		/// </summary>
		public void SealDoNotMerge()
		{
			Current.Sealed = true;
			Current.DoNotMerge = true;
		}

		/// <summary>
		/// Creates a texture-source state without disturbing Current or the UV flags. It still
		/// counts in UsedStates, so End registers it.
		/// </summary>
		public IppState MakeTexture(TextureHandle handle)
		{
			IppBuilderState state;
			SaveState(out state);
			NewState();
			Current.ModeTexture(handle);
			IppState ipp = Current;
			LoadState(ref state);
			return ipp;
		}

		public IppState MakeTexture(TextureHandle[] handles)
		{
			IppBuilderState state;
			SaveState(out state);
			NewState();
			Current.ModeTexturePerEye(handles);
			IppState ipp = Current;
			LoadState(ref state);
			return ipp;
		}

		/// <summary>
		/// Works out blur diameters in pixels and returns false when they are too small to be worth
		/// downsampling. Otherwise it chains downsample stages, and on return sx and sy hold the
		/// reduced size while diax and diay are rescaled to it. For example, Aspect 1 with
		/// pixelAspect 1 gives par=1.414, so diax=1.414·b and diay=b/1.414. In percent mode,
		/// Diameter 10 on a cluster 1920 wide gives b=192.
		/// </summary>
		public bool Downsample(DiameterUnitEnum DiameterUnit, float Diameter, float Aspect, float DownsamplingQuality, LayoutEngine layout, out float diax, out float diay, out int sx, out int sy, float amount = 1f, bool gray = false, bool highprec = false)
		{
			float par = (float)Misc.Pow(1.4142135f, Aspect) / (float)Misc.Sqrt(layout.pixelAspect);

			float basesize = Diameter;
			if (DiameterUnit == DiameterUnitEnum.InPercent) basesize = basesize * layout.clusterSizeX / 100;
			basesize *= amount;

			diax = basesize * par;
			diay = basesize / par;

			Rect sr = layout.renderRect;
			sx = sr.SizeX;
			sy = sr.SizeY;

			// Below half a pixel on both axes nothing is built, and sx and sy stay at the render
			// size.
			if (diax < 0.5f && diay < 0.5f)
				return false;

			float dx, dy;

			const float maxsize = 16384;

			dx = Misc.Clamp(diax, basesize, maxsize);
			dy = Misc.Clamp(diay, basesize, maxsize);

			// The quality is raised to at least 2. Diameters under 1.5·q on both axes, for
			// instance under 3 pixels with q=2, need no downsampling.
			float q = Math.Max(2, DownsamplingQuality);

			if (dx < q * 1.5f && dy < q * 1.5f)
				return false;

			// rx and ry hold the remaining reduction ratio. Fixed 4x steps run while the ratio is
			// above 12 and both sizes divide by 4, then 2x steps while it is above 6 and both
			// sizes are even.
			float rx = dx / q, ry = dy / q;

			while (rx > 12 && (sx & 3) == 0 && ry > 12 && ((sy & 3) == 0))
			{
				rx *= 0.25f;
				ry *= 0.25f;

				sx = sx / 4;
				sy = sy / 4;

				NewHead(IppSampleMode.Downsample4, gray, highprec);
				Current.HeadDownsample4();
				Current.OutputSizeAbs(sx, sy);
			}

			while (rx > 6 && (sx & 1) == 0 && ry > 6 && ((sy & 1) == 0))
			{
				rx *= 0.5f;
				ry *= 0.5f;

				sx = sx / 2;
				sy = sy / 2;

				NewHead(IppSampleMode.Downsample2, gray, highprec);
				Current.HeadDownsample2();
				Current.OutputSizeAbs(sx, sy);
			}

			{
				// The final size is recomputed from the render size scaled by q/d and rounded up
				// to even unless it equals the full size. For example, 1920 with dx=40 and q=4
				// gives 192, and diax=40 becomes 4.
				float ex = q / dx, ey = q / dy;
				sx = Misc.Clamp((int)(layout.renderRect.SizeX * ex), 1, layout.renderRect.SizeX);
				if (sx < layout.renderRect.SizeX && (sx & 1) != 0) sx++;
				sy = Misc.Clamp((int)(layout.renderRect.SizeY * ey), 1, layout.renderRect.SizeY);
				if (sy < layout.renderRect.SizeY && (sy & 1) != 0) sy++;

				diax = diax * sx / layout.renderRect.SizeX;
				diay = diay * sy / layout.renderRect.SizeY;
			}

			// depth is the power of two still needed while the ratio is above 6. The box filter
			// outputs sx·depth, and the 4x and 2x steps then bring it down to sx×sy. For example,
			// rx=20 halves to 10 and then 5, so depth=4, giving a box at 4·sx followed by one
			// Downsample4.
			int depth = 1;

			while (rx > 6 && ry > 6)
			{
				rx *= 0.5f;
				ry *= 0.5f;
				depth *= 2;
			}

			NewHead(IppSampleMode.DownsampleBox, gray, highprec);
			Current.HeadDownsampleBox();
			Current.OutputSizeAbs(sx * depth, sy * depth);

			while (depth >= 4)
			{
				depth /= 4;
				NewHead(IppSampleMode.Downsample4, gray, highprec);
				Current.HeadDownsample4();
				Current.OutputSizeAbs(sx * depth, sy * depth);
			}
			while (depth >= 2)
			{
				depth /= 2;
				NewHead(IppSampleMode.Downsample2, gray, highprec);
				Current.HeadDownsample2();
				Current.OutputSizeAbs(sx * depth, sy * depth);
			}

			return true;
		}

		/// <summary>
		/// Separable blur: a horizontal pass, then a vertical pass, each sealed and marked
		/// DoNotMerge. The gain is split as its square root per pass, so gain 4 becomes 2 per pass.
		/// Table heads, used below a 252-pixel diameter, take the gain directly. Extended heads cap
		/// the diameter at 4096 and apply the gain through a Color tail. Each head gets a quarter
		/// of the diameter as its first parameter.
		/// </summary>
		public void Blur(LayoutEngine layout, float dx, float dy, int sx, int sy, float gain, bool gray = false, bool highprec = false)
		{
			float gpass;
			bool blurgain = false;

			gpass = gain;
			if (gpass != 1)
			{
				gpass = (float)System.Math.Sqrt(gpass);
			}
			blurgain = (gpass != 1);
			
			if (dx < 252)
			{
				NewHead(IppSampleMode.BlurTable, gray, highprec);
				Current.HeadBlurGaussTable(dx / 4, dx, gpass, false);
				blurgain = false;
			}
			else
			{
				NewHead(IppSampleMode.BlurExtended, gray, highprec);
				Current.HeadBlurGauss(dx / 4, System.Math.Min(dx, 4096), false);
			}

			Current.OutputSizeAbs(sx, sy);

			if (blurgain)
			{
				int tailidx = NewTail(IppProcessType.Color);
				Current.TailColorMul(tailidx, new Vector4(gpass, gpass, gpass, gpass));
			}

			SealDoNotMerge();

			blurgain = (gpass != 1);

			if (dy < 252)
			{
				NewHead(IppSampleMode.BlurTable, gray, highprec);
				Current.HeadBlurGaussTable(dy / 4, dy, gpass, true);
				blurgain = false;
			}
			else
			{
				NewHead(IppSampleMode.BlurExtended, false, highprec);
				Current.HeadBlurGauss(dy / 4, Math.Min(dy, 4096), true);
			}

			Current.OutputSizeAbs(sx, sy);

			if (blurgain)
			{
				int tailidx = NewTail(IppProcessType.Color);
				Current.TailColorMul(tailidx, new Vector4(gpass, gpass, gpass, gpass));
			}

			// Only the second pass's state gets SuggestDither.
			Current.SuggestDither = true;
			SealDoNotMerge();
		}

		/// <summary>
		/// For multisampled GBuffers with 8-bit color or mono, built-in resolve is disabled on the
		/// current state before an MSAAResolve head is added. That order matters because NewHead
		/// may chain a new state. Depth20 depth and any render channel are then passed through.
		/// </summary>
		public void CustomResolve()
		{
			IppGBufferSpec g = Current.GlobalPara.GBufferSpec;

			if ((g & IppGBufferSpec.AASampleMask) != IppGBufferSpec.NoAA)
			{
				IppGBufferSpec c = g & IppGBufferSpec.ColorMask;
				IppGBufferSpec d = g & IppGBufferSpec.DepthMask;
				IppGBufferSpec r = g & IppGBufferSpec.RenderMask;

				if (c == IppGBufferSpec.Color8 || c == IppGBufferSpec.Mono8)
				{
					Current.DisableResolve();
					NewHead(IppSampleMode.MSAAResolve);
					Current.HeadResolveMSAA();


					if (d == IppGBufferSpec.Depth20)
						Current.SetDepthPassThrough();
					
					if (r != IppGBufferSpec.NotUsed)
						Current.SetRenderPassThrough();
				}
			}
		}

		public bool AddIsEmpty
		{
			get
			{
				return AddList.Count == 0;
			}
		}

		public void BeginAdd()
		{
			AddList.Clear();
		}

		/// <summary>
		/// Sealing makes the next tail or head start a new state, so the collected state is left
		/// unchanged.
		/// </summary>
		public void Add()
		{
			Seal();
			AddList.Add(this.Current);
		}

		/// <summary>
		/// Hands back the single collected state and clears the list. With zero or several states
		/// it returns null and keeps the list.
		/// </summary>
		public IppState EndAddSingle()
		{
			IppState result = null;

			if (AddList.Count == 1)
			{
				result = AddList[0];
				AddList.Clear();
			}

			return result;
		}

		/// <summary>
		/// Because the last added state is sealed, the first NewTail chains a state that reads it.
		/// Each other collected state is then blended in with one Add tail of one texture, chaining
		/// again when the limit of 8 is reached.
		/// </summary>
		public void EndAdd()
		{
			foreach (IppState s in AddList)
			{
				int tail = NewTail(IppProcessType.Add);
				Current.TailBlend(tail, s, IppBlendMode.Normal, 1, IppSamplerType.Linear, false, false);
			}
			AddList.Clear();
		}
	}
}
