/*
 * Groups one state object per rendering topic (material, blending, texture, stencil, lights,
 * transforms, viewport, shader and more), all built over the same device and linked back to this
 * VRS. The state objects set the shared applyNeeded flag when state is pushed or popped; Apply
 * then lets each one apply its own changes, with the shader applied last and always forced.
 * Reset(true) returns every object to its default state and forces it onto the device.
 */
using Zalrafen.Kernel.IO;
using SlimDX;
using SlimDX.Direct3D11;
using D3D = SlimDX.Direct3D11.Device;

namespace Zalrafen.Kernel.Gfx
{
	/// <summary>
	/// We use several VRS classes for good/cleaner separtion of
	/// general topics, e.g. texturing, light handling, etc.
	/// </summary>
	public sealed class VRS
	{
		/// <summary>
		/// Is set by all *Base sub-classes when a setting has changed.
		/// </summary>
		internal bool applyNeeded;

		public VRSMaterial Material;
		public VRSMaterialOptions MaterialOptions;
		public VRSAlphaBlending AlphaBlending;
		public VRSAlphaFunction AlphaFunction;
		public VRSTexture Texture;
		public VRSStencil Stencil;
		public VRSZFunction ZFunction;
		public VRSRenderOptions RenderOptions;
		public VRSLight Lights;
		public VRSPoints Points;
		public VRSRenderTarget RenderTarget;
		public VRSWorld World;
		public VRSView View;
		public VRSProjection Projection;
		public VRSViewport Viewport;
		public VRSShader Shader;

		private VDevice vDevice;

		public ShaderType ShaderApplied { get { return Shader.ShaderApplied; } }

		/// <summary>
		/// Each state object gets this VRS so it can raise applyNeeded, and reads GfxState from dev
		/// in its base constructor, so dev must not be null.
		/// </summary>
		public VRS(VDevice dev)
		{

			vDevice = dev;

			Material = new VRSMaterial(this, vDevice);
			MaterialOptions = new VRSMaterialOptions(this, vDevice);
			AlphaBlending = new VRSAlphaBlending(this, vDevice);
			AlphaFunction = new VRSAlphaFunction(this, vDevice);
			Texture = new VRSTexture(this, vDevice);
			Stencil	= new VRSStencil(this, vDevice);
			ZFunction = new VRSZFunction(this, vDevice);
			RenderOptions = new VRSRenderOptions(this, vDevice);
			Lights = new VRSLight(this, vDevice);
			Points = new VRSPoints(this, vDevice);
			Viewport = new VRSViewport(this, vDevice);
			RenderTarget = new VRSRenderTarget(this, vDevice);
			World = new VRSWorld(this, vDevice);
			View = new VRSView(this, vDevice);
			Projection = new VRSProjection(this, vDevice);
			Shader = new VRSShader(this, vDevice);
		}

		public void Reset(bool all)
		{
			// Without all, no stack is reset; only the lights are cleaned up.
			if (all)
			{
				Shader.Reset();
				Texture.Reset();
				Material.Reset();
				MaterialOptions.Reset();
				AlphaBlending.Reset();
				AlphaFunction.Reset();
				Stencil.Reset();
				ZFunction.Reset();
				RenderOptions.Reset();
				Points.Reset();
				Viewport.Reset();
				RenderTarget.Reset();
				Lights.Reset();
				World.Reset();
				View.Reset();
				Projection.Reset();
			}
			else
			{
				Lights.CleanUp();
			}
		}

		public void Apply()
		{
			// The shader type is updated before either branch, so the forced shader apply below
			// sees the current type.
			Shader.UpdateShaderType();
			// If no state object flagged a change, only the shader is reapplied.
			if (!applyNeeded)
			{
				Shader.Apply(true);
			}
			else
			{
				applyNeeded = false;

				// With force false, an object whose own flag is clear returns at once unless it
				// has alwaysApply set.
				Material.Apply(false);
				MaterialOptions.Apply(false);
				AlphaBlending.Apply(false);
				AlphaFunction.Apply(false);
				Texture.Apply(false);
				Stencil.Apply(false);
				ZFunction.Apply(false);
				RenderOptions.Apply(false);
				Lights.Apply(false);
				Points.Apply(false);
				RenderTarget.Apply(false);
				Viewport.Apply(false);
				World.Apply(false);
				View.Apply(false);
				Projection.Apply(false);
				Shader.Apply(true);
			}
		}

	}
}
