#region Imports

using System;
using System.ComponentModel;

using SlimDX;

using Atalasoft.Imaging;

using Zalrafen.Basics;
using Zalrafen.Shader;
using Zalrafen.ImageProc;

using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;

using Engine = Zalrafen.Kernel.Engine;
using IGlobalComponent = Zalrafen.Kernel.CModel.IGlobalComponent;

#endregion

namespace Zalrafen.Shader
{
	/// <summary>
	/// A simple blur (2 passes) shader based on the BlurTexture example.
	/// Variable bluring amount and configurable kernel size (up to 35 pixels).
	/// </summary>
	[MetaData]
	public class SimpleBlurTexture : Zalrafen.ImageProc.SetTexture, IGlobalComponent
	{
		#region definition structs

		private struct FilterKernelElement {
			public float delta;
			public float coef;
		};

		#endregion

		#region Gaussian filter

		// generates and contains the blur kernel.
		private class GaussianBlur {
			private int m_nGaussianSize;

			// true if the kernel consists of a single element with a hundred percent coefficient -> 25% coefficient after sampling due to 4 pixels.
			public bool isPassThrough;

			private FilterKernelElement[] m_vGaussian1D;

			public int Size {
				get { return m_vGaussian1D.Length; }
			}

			public FilterKernelElement this[int index] {
				get {
					// Any index at or past the requested kernel size reads as a zero element, so
					// padded slots contribute nothing to the blurred result.
					return (index >= 0 && index < m_nGaussianSize) ? m_vGaussian1D[index] : new FilterKernelElement();
				}
			}

			public GaussianBlur() {
			}

			/// <summary>
			/// Exactly four elements make one draw. RenderBlur then skips the second pass because
			/// isPassThrough is set.
			/// </summary>
			public void CalculatePassThroughFilter() {
				m_nGaussianSize = 4;
				m_vGaussian1D = new SimpleBlurTexture.FilterKernelElement[m_nGaussianSize];
				this.isPassThrough = true;
				for (int i = 0; i < m_nGaussianSize; i++) {
					FilterKernelElement element = new FilterKernelElement();
					element.coef = 0.25f;
					m_vGaussian1D[i] = element;
				}
			}

			/*!
				Makes a gaussian filter with determined mask size.
			*/
			public void CalculateGaussianFilter(int kernelSize) {
				m_nGaussianSize = kernelSize;
				// Padding makes the length a multiple of 4 because the renderer consumes the
				// kernel four taps per draw. For 15 taps it is 15 + (4 - 3) = 16 elements. An
				// exact multiple such as 16 still gets 4 more. The padded elements stay zero
				// (delta 0, coef 0), so they add nothing.
				m_vGaussian1D = new FilterKernelElement[m_nGaussianSize + (4 - m_nGaussianSize % 4)]; // fill the kernel with zero-elements so the size is a multiple of 4.
				isPassThrough = false;
				int halfKernelSize = kernelSize / 2;
				float sum = 0;

				FilterKernelElement element = new FilterKernelElement();
				element.coef = 1;
				element.delta = 0;
				// The centre tap has delta 0 and weight 1, and it sits at index kernelSize / 2.
				// That makes the kernel symmetric only for odd sizes, which the MinMax step of 2
				// from 5 keeps.
				m_vGaussian1D[halfKernelSize] = element;
				sum += 1;
				// calculate weights
				for (int i = 1; i < halfKernelSize + 1; i++) {
					// Taps are spread so the outermost one sits at 3 standard deviations. For
					// kernel size 15, half is 7, and i = 7 gives weight 3 and coefficient
					// exp(-4.5) ≈ 0.011 before normalising.
					double weight = 3 * i / (double) halfKernelSize;
					float w = (float) Math.Exp(-(weight * weight) / 2);
					element.delta = -i;
					element.coef = w;
					m_vGaussian1D[halfKernelSize - i] = element;
					element.delta = i;
					element.coef = w;
					m_vGaussian1D[halfKernelSize + i] = element;
					sum += 2 * w;
				}
				// normalize weights
				for (int i = 0; i < kernelSize; i++) {
					element = m_vGaussian1D[i];
					element.coef /= sum;
					m_vGaussian1D[i] = element;
				}
			}
		}

		private GaussianBlur gaussianBlur = new GaussianBlur();

		#endregion

		#region Properties

		protected VInt32 _SizeWidth;
		protected VInt32 _SizeHeight;
		protected VInt32 _FilterSize;
		protected VSingle _Factor;

		protected override BGroup InputGroups
		{
			get { return base.InputGroups | BGroup.A | BGroup.C | BGroup.D | BGroup.E | BGroup.H; }
		}

		[VCategory("Size")]
		[DefaultValue(VRenderTargetSize.P512)]
		[Sort(10)]
		public VRenderTargetSize SizeWidth
		{
			get { return (Basics.VRenderTargetSize)_SizeWidth.Value; }
			set { _SizeWidth.SetValue((int)value); }
		}

		[VCategory("Size")]
		[DefaultValue(VRenderTargetSize.P512)]
		[Sort(20)]
		public VRenderTargetSize SizeHeight
		{
			get { return (Basics.VRenderTargetSize)_SizeHeight.Value; }
			set { _SizeHeight.SetValue((int)value); }
		}

		[VCategory("Blur")]
		[DefaultValue(15)]
		[MinMax(5, 33, 2)]
		public int FilterSize
		{
			get { return _FilterSize.Value; }
			set { _FilterSize.SetValue(value); }
		}

		// current kernel size.
		private int filterSize = 15;

		[VCategory("Blur")]
		[DefaultValue(100.0f)]
		[Percentage]
		[MinMax(0f, 100.0f, 0.1f)]
		public float Factor
		{
			get { return _Factor.Value; }
			set { _Factor.SetValue(value); }
		}

		// current blur factor: value between 0 and 1.
		private float blurFactor = 1.0f;

		#endregion

		public SimpleBlurTexture(VSite site, string name)
			: base(site, name)
		{
			_Factor = new VSingle(BGroup.H, this, 100.0f);
			_FilterSize = new VInt32(BGroup.C, this, 15);
			_SizeWidth = new VInt32(BGroup.A | BGroup.E, this, 512);
			_SizeHeight = new VInt32(BGroup.A | BGroup.E, this, 512);


			_FilterSize.Favored = true;
			_Factor.Favored = true;
			_Texture.Favored = true;

		}

		protected override void Serialize(
			Zalrafen.Kernel.IO.ISerializer serializer,
			System.Runtime.Serialization.StreamingContext context)
		{
			base.Serialize(serializer, context);

			// The version number and field order here must match Deserialize exactly. Stored files
			// depend on this order.
			serializer.WriteVersion(1);
			serializer.Write(_FilterSize);
			serializer.Write(_Factor);
			serializer.Write(_SizeWidth);
			serializer.Write(_SizeHeight);
		}


		protected override void Deserialize(
			Zalrafen.Kernel.IO.IDeserializer deserializer,
			System.Runtime.Serialization.StreamingContext context)
		{
			base.Deserialize(deserializer, context);

			deserializer.ReadVersion(1);
			_FilterSize = (VInt32)deserializer.ReadObject();
			_Factor = (VSingle)deserializer.ReadObject();
			_SizeWidth = (VInt32)deserializer.ReadObject();
			_SizeHeight = (VInt32)deserializer.ReadObject();

			// reset state
			gaussianBlur = new GaussianBlur();
		}

		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{

			if ((groups & BGroup.A) != 0) {
				SRC_Tex = _Texture.Value != null ? ((VResTexture)_Texture.Value).Texture : null;
			}

			if ((groups & BGroup.C) != 0) {

				this.filterSize = _FilterSize.Value;
				// clamp kernel size to supported number of texture fetches
				if (this.filterSize < 5) {
					this.filterSize = 5;
				} else if (this.filterSize > 35) {
					this.filterSize = 35;
				}

				// A zero factor picks the single-pass pass-through kernel even when only the size
				// changed. This keeps group C from replacing a pass-through kernel while strength
				// is 0.
				if (_Factor.Value != 0) {
					this.gaussianBlur.CalculateGaussianFilter(this.filterSize);
				} else {
					this.gaussianBlur.CalculatePassThroughFilter();
				}

			}

			if ((groups & BGroup.H) != 0) {

				// The percentage 0..100 maps to 0..1, so 100% uses the full kernel offsets.
				this.blurFactor = _Factor.Value / 100.0f; // calculate "alpha"

				if (this.blurFactor < 0) { // range checking: this never should happen because the UI does not allow it.
					this.blurFactor = 0;
				} else if (this.blurFactor > 100) {
					this.blurFactor = 100;
				}

				if (this.blurFactor == 0) { // if no blur use simple pass through that does only one pass.
					this.gaussianBlur.CalculatePassThroughFilter();
				} else if (this.gaussianBlur.isPassThrough) { // we were previously in passthrough mode: recalculate the gaussian filter
					this.gaussianBlur.CalculateGaussianFilter(this.filterSize);
				}
			}

			// Groups D and E (E covers the size properties) affect the target size, so the
			// viewport must be recomputed. That in turn reallocates TX1 and TX2.
			if (0 != (groups & BGroup.D) || 0 != (groups & BGroup.E)) {
				if (absNodes != null)
					absNodes.Invalidate(AbsGroup.Viewport);
			}

			return base.ValidateComponent2(renderer, device, groups);
		}

		private static string GetResourceString(string name)
		{
			var s = typeof(Zalrafen.Shader.BlurTexture).Assembly.GetManifestResourceStream(name);
			if (s == null)
				return null;
			using (var r = new System.IO.StreamReader(s))
				return r.ReadToEnd();
		}

		protected override VResTexture GetTextureToUse()
		{
			return this.DST_Tex;
		}

		private VResTextureDepthStencil DST_Tex;
		private VTexture SRC_Tex;

		protected override AbsNodeBase CreateAbsNode()
		{
			return new ABS(this);
		}

		#region ABS node

		private class ABS : AbsNode, IAbsViewport
		{

			public ABS(SimpleBlurTexture simpleBlur)
				: base(simpleBlur)
			{
				this.simpleBlur = simpleBlur;
			}

			protected override void Validate2(VRenderer renderer, VDevice device, bool manualBlocked)
			{
				if (!manualBlocked && (InvalidGroups & AbsGroup.Viewport) != 0) {
					Engine.Viewport root;
					Engine.Viewport cds;

					// Init shaders
					if (!AllOK()) {

						// clear data
						this.GeoRes = null;
						GfxStates[0] = null;
						GfxStates[1] = null;

						try {
							// try to load the shaders.
							this.GeoRes = (VResPrimitive)renderer.ResourceManager.GetResource(
								simpleBlur, 
								GeoRes, 
								BlurTexture.GEORG.SINGLETON, 
								default(BlurTexture.GEOPS), device);
							

							for (int i = 0; i < 2; i++) {
								// create graphic state that controls passthrough and blending with the texture (within the target)
								if (GfxStates[i] == null) {
									GfxStates[i] = new Engine.GfxState();
									GfxStates[i].CullMode = Engine.CullMode.None;
									GfxStates[i].LightEnable = false;
									// State 0 has blending off so the first draw overwrites the
									// target. State 1 has blending on so it accumulates the
									// remaining tap groups.
									GfxStates[i].BlendEnable = i == 1;
									GfxStates[i].BlendColor = Engine.Blending.Add;
									GfxStates[i].BlendAlpha = Engine.Blending.Add;
									GfxStates[i].DepthTestEnable = false;
									GfxStates[i].DepthWriteEnable = false;
									GfxStates[i].AlphaTestEnable = false;
									GfxStates[i].ShaderControl = Engine.ShaderControlMode.Auto;
									GfxStates[i].SpecialShader = Engine.SpecialShaderMode.Custom;
									GfxStates[i].SetTexture(0, Zalrafen.Kernel.Engine.TextureHandle.Dummy);
									GfxStates[i].SetSamMinFilter(0, Zalrafen.Kernel.Engine.TexFilter.Linear);
									GfxStates[i].SetSamMaxFilter(0, Zalrafen.Kernel.Engine.TexFilter.Linear);
									// Linear min/mag filtering lets fractional tap offsets blend
									// neighbouring texels, which matters when blurFactor is below
									// 1.
									GfxStates[i].SetSamMipFilter(0, Zalrafen.Kernel.Engine.TexFilter.Nearest);
								}


							}
						} catch (Exception ex) {
							string errorMsg = "Could not initialize shaders for Blur: " + ex.Message;
							VLog.Error(simpleBlur, errorMsg, VPopup.Never);
						}
					}

					// ----- calculate viewport -----
					root = device.RenderSetupBaseViewport;
					cds = Viewport.GetViewport(device);
					cds = MachineManager.LocalInternal
						[simpleBlur.Site.PipeIndexPositive]
						.GetVisualViewport(root, cds);
					// An empty visual viewport would give a zero-sized render target, so the
					// device base viewport is used instead.
					if (cds.Width == 0 || cds.Height == 0) {
						cds = root; // soft landing - we could not get valid viewport so we just use the device viewport
					}
					// and make it rendertarget size

					currentSize = Zalrafen.Basics.RenderTarget.RG.GetSize(simpleBlur.SizeWidth, simpleBlur.SizeHeight, root, cds);

					// calculate position offset: we need half pixel offset to align the fragments according to the textures.
					if (device.Caps.Api == Engine.RenderApi.D3D9) {
						// Under D3D9, pixel centres and texel centres differ by half a pixel. In
						// clip space that shift is 1/width, e.g. -1/512 ≈ -0.00195 in x for a
						// 512-wide target. Other APIs need no shift.
						posOffset = new Vector4(-1.0f / currentSize.Width, 1.0f / currentSize.Height, 0.0f, 0.0f);
					} else {
						posOffset = new Vector4(0.0f, 0.0f, 0.0f, 0.0f);
					}

					// ----- get textures for rendering from the pool -----
					TX1 = null;
					TX2 = null;

					this.texture1 = (VResTextureDepthStencil)renderer.ResourceManager.GetResource(
						simpleBlur, 
						this.texture1, 
						BlurTexture.TextureRG.SINGLETON,
						new BlurTexture.TexturePS(1,currentSize.Width, currentSize.Height,false),
						device
						);
					if (texture1.IsAlive) {
						TX1 = texture1.Texture;
					}

					// Distinct TexturePS ids (1 and 2) keep the pool from handing both passes the
					// same texture.
					simpleBlur.DST_Tex = (VResTextureDepthStencil)renderer.ResourceManager.GetResource(
						simpleBlur, 
						simpleBlur.DST_Tex, 
						BlurTexture.TextureRG.SINGLETON,
						new BlurTexture.TexturePS(2,currentSize.Width, currentSize.Height,false),
						device
						);
					if (simpleBlur.DST_Tex.IsAlive) {
						TX2 = simpleBlur.DST_Tex.Texture;
					}

					// The output texture may have been reallocated, so group A is invalidated to
					// re-read the source and notify users of the result.
					simpleBlur.Invalidate(BGroup.A);
					InvalidateViewport();
					// allOK is refreshed only here. Setup and Restore skip all rendering until the
					// shaders, states and both textures exist and are not disposed.
					allOK = AllOK();
				}
			}

			protected override bool Setup(VRenderer renderer, VDevice device, VRenderContext context)
			{

				// The source is re-read every frame, because the bound texture may have been
				// disposed or swapped since validation.
				simpleBlur.SRC_Tex  = simpleBlur._Texture.Value != null ? ((VResTexture)simpleBlur._Texture.Value).Texture : null;
				// if the shaders are loaded make the two blur passes.
				if (allOK && simpleBlur.SRC_Tex != null && !simpleBlur.SRC_Tex.Disposed) {
					RenderBlur(device);
					return base.Setup(renderer, device, context);
				}

				// Returning true without drawing leaves DST_Tex unchanged when the source or the
				// resources are missing.
				return true;
			}

			protected override void Restore(VRenderer renderer, VDevice device, VRenderContext context)
			{
				if (allOK && simpleBlur.SRC_Tex != null && !simpleBlur.SRC_Tex.Disposed)
					base.Restore(renderer, device, context);
			}

			/// <summary>
			/// check if the texture and the shader are alive that we need to apply the blur shader.
			/// </summary>
			/// <returns>returns true if everything is OK to apply the blur shader.</returns>
			private bool AllOK()
			{
				return (
						GeoRes != null
					 &&
						GfxStates[0] != null
					 &&
						GfxStates[1] != null
					 &&
						TX1 != null && !TX1.Disposed
					 &&
						TX2 != null && !TX2.Disposed
					);
			}

			/// <summary>
			/// Render
			/// </summary>
			private void RenderBlur(VDevice device)
			{
				using (PerfToken.MeasureGpu) {
					// In pass-through mode only one pass runs, and it writes straight into TX2
					// (DST_Tex), which is the texture handed on by GetTextureToUse. The blur path
					// renders horizontally into TX1, then vertically from TX1 into TX2.
					bool FirstPass = !simpleBlur.gaussianBlur.isPassThrough;

					// two "user space" to texel space
					float s = (1.0f / (currentSize.Width) * 2.0f); // filter step size
					float t = (1.0f / (currentSize.Height) * 2.0f); // "pixel texel size" (uv space per pixel in x,y direction)
					int resultSize = simpleBlur.gaussianBlur.Size;

					// scale and translate the full screen fragment onto the texture space of the first pass/ second pass texture. 
					// The y-axis has to be flipped so the rendered frame has the correct orientation (see render target commands: zalrafen/kernel/design/designcommands.api.cs)
					this.vsdata = Engine.Matrix44.Identity;
					vsdata.l.x = posOffset.X;
					vsdata.l.y = posOffset.Y;

					Engine.TargetPara tp;
					tp = new Engine.TargetPara();
					tp.Viewport = new Engine.Rect(0, 0, currentSize.Width, currentSize.Height);
					tp.ColorBuffer0 = FirstPass ? TX1.Handle : TX2.Handle;

					Engine.EngineApi.BeginTarget(ref tp);

					this.GfxStates[0].SetTexture(0, simpleBlur.SRC_Tex.Handle);
					this.GfxStates[1].SetTexture(0, simpleBlur.SRC_Tex.Handle);

					int cache_index = 0;
					for (int i = 0; i < resultSize; i += 4) {
						for (int j = 0; j < 4; j++) {
							FilterKernelElement p = simpleBlur.gaussianBlur[i + j];
							// The tap offset is scaled by blurFactor. At 50% strength a delta of 7
							// on a 512-wide target moves 3.5 pixels instead of 7, which narrows
							// the blur without changing the weights.
							psdata[j].Set(s * p.delta * simpleBlur.blurFactor, 0, p.coef, 0);
						}

						// Each group of four taps is one draw. The first draw of a pass uses state
						// 0, which has blending off, to overwrite the target. Later draws use
						// state 1, which has blending on, to add to it.
						Engine.GfxState gs = this.GfxStates[(i == 0) ? 0 : 1]; // Blend Off for the very first pass and On for the rest
						gs.SetExtraPara(this.psdata, 0, 4); // uniform ps_3_0 float4 popparam[4]
						gs.MtxMs2Ws = this.vsdata;

						// cache_index keeps counting across both passes so every draw in the frame
						// gets its own cached state slot.
						this.SetCached(gs, cache_index++); // add the graphics state to the cached states.
						this.GeoRes.Geometry.Draw(Engine.VertexFormat.Xyzrhw, -1);
					}

					Engine.EngineApi.EndTarget();

					if (FirstPass) {
						tp.ColorBuffer0 = TX2.Handle;
						Engine.EngineApi.BeginTarget(ref tp);

						// Second Pass
						GfxStates[0].SetTexture(0, TX1.Handle);
						GfxStates[1].SetTexture(0, TX1.Handle);

						for (int i = 0; i < resultSize; i += 4) {

							for (int j = 0; j < 4; j++) {
								FilterKernelElement p = simpleBlur.gaussianBlur[i + j];
								psdata[j].Set(0, t * p.delta * simpleBlur.blurFactor, p.coef, 0);
							}

							Engine.GfxState gs = this.GfxStates[(i == 0) ? 0 : 1]; // Blend Off for the very first pass and On for the rest
							gs.SetExtraPara(this.psdata, 0, 4); // uniform ps_3_0 float4 popparam[4]
							gs.MtxMs2Ws = this.vsdata;

							this.SetCached(gs, cache_index++); // add the graphics state to the cached states.
							this.GeoRes.Geometry.Draw(Engine.VertexFormat.Xyzrhw, -1);
						}

						Engine.EngineApi.EndTarget();
					}

					// The states are rebound to the dummy texture so they do not keep handles to
					// the source or to TX1 after the frame.
					this.GfxStates[0].SetTexture(0, Zalrafen.Kernel.Engine.TextureHandle.Dummy);
					this.GfxStates[1].SetTexture(0, Zalrafen.Kernel.Engine.TextureHandle.Dummy);

					// Forcing the render target and viewport back restores the device state that
					// BeginTarget changed for the nodes rendered after this one.
					device.VRS.RenderTarget.ApplyForced();

					device.VRS.Viewport.Setup(null);
					device.VRS.Viewport.Restore();
					device.VRS.Viewport.Apply(true);

				}
			}

			public Zalrafen.Kernel.Engine.Viewport RootViewport
			{
				get { return this.Viewport.RootViewport; }
			}

			public Zalrafen.Kernel.Engine.Viewport ViewportD3D
			{
				get { return this.Viewport.ViewportD3D; }
			}

			public Zalrafen.Kernel.Engine.Viewport GetViewport(Kernel.Gfx.VDevice device, bool inClusterSpace = false)
			{
				return this.Viewport.GetViewport(device, inClusterSpace);
			}

			public void ApplyViewport(Kernel.Gfx.VDevice device)
			{
				this.Viewport.ApplyViewport(device);
			}

			public bool Cleared
			{
				get { return this.Viewport.Cleared; }
				set { this.Viewport.Cleared = value; }
			}

			public Zalrafen.Kernel.Layers.LayoutEngine Layoutengine
			{
				get { return this.Viewport.Layoutengine; }
			}

			public Kernel.Gfx.RenderSetupManipulator RenderSetupFlags(Kernel.Gfx.RenderSetupManipulator currentFlags = Kernel.Gfx.RenderSetupManipulator.None)
			{
				return this.RenderSetup.RenderSetupFlags(currentFlags);
			}

			private System.Drawing.Size currentSize;
			private SlimDX.Vector4 posOffset;
			private Zalrafen.Kernel.Engine.GfxState[] GfxStates = new Zalrafen.Kernel.Engine.GfxState[2];
			Zalrafen.Kernel.Engine.Matrix44 vsdata;
			Zalrafen.Kernel.Engine.Vector4[] psdata = new Zalrafen.Kernel.Engine.Vector4[4];

			private bool allOK = false;
			private Zalrafen.Kernel.Gfx.VTexture TX1, TX2;
			private Zalrafen.Kernel.Gfx.VResTextureDepthStencil texture1;

			private Zalrafen.Kernel.Gfx.VResPrimitive GeoRes = null;
			private SimpleBlurTexture simpleBlur;

			private static readonly Zalrafen.Kernel.Tools.PerfMon.Token PerfToken =
				new Zalrafen.Kernel.Tools.PerfMon.Token("BlurTextureSimple", 0xFF80FF00u);
		}
		#endregion

		#region IGlobalComponent Members

		public void Deactivate() { }

		public void DeviceReset(VRenderer renderer) { }

		public void DeviceCreated(VRenderer renderer) { }

		public void Activate(VRenderer renderer, int delay) { }

		public void SceneHierarchyModified() { }

		[Localizable(false)]
		private static string[] SORTED = new string[]
			{
				 "Texture",
				 "Mode",
				 "Size",
				 "Blur",
				 "Filter",
				 "Bump",
				 "Advanced",
				 "State",
			};
		public override string[] GetSortedCats() { return SORTED; }

		#endregion
	}
}
