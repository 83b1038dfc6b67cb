using System;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

using Zalrafen.Kernel;
using Zalrafen.Kernel.Sys.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Sys;
// This code is automatically generated, DO NOT EDIT
namespace Zalrafen.Shader
{
	/// <summary>
	/// d3d:superclass
	/// </summary>
	public abstract class ShaderBaseIPP : ShaderBase
	{
		Zalrafen.Kernel.Gfx.VResMesh resScreenAlignedRect = null;
		
		/// <summary>
		/// Ctor
		/// </summary>
		/// <param name="site">Site</param>
		/// <param name="name">Name</param>
		public ShaderBaseIPP(Zalrafen.Kernel.CModel.VSite site, string name)
			: base(site, name)
		{
		}
		protected override void ValidateOtherResources(Zalrafen.Kernel.Gfx.VRenderer renderer, Zalrafen.Kernel.Gfx.VDevice device)
		{
			resScreenAlignedRect = (Zalrafen.Kernel.Gfx.VResMesh)renderer.ResourceManager.GetResource(this, resScreenAlignedRect, Zalrafen.Basics.VRectangle.RG.SINGLETON, new Zalrafen.Basics.VRectangle.ParameterSet(1, 1, VAlignmentX.Left, VAlignmentY.Bottom, 1, 1, true), device);
		}
		protected abstract class ABS : Zalrafen.Shader.ShaderBase.AbsShader, IAbsViewport, IAbsBaseExt, IAbsBase
		{
			#region Ctor
			
			ShaderBaseIPP shaderBaseIPP;
			public ABS(ShaderBaseIPP shaderBaseIPP)
				: base(shaderBaseIPP)
			{
				this.shaderBaseIPP = shaderBaseIPP;
			}
			
			#endregion
			protected abstract AlphaBlendingMode AlphaMode
			{
				get;
			}

			protected override bool Setup(VRenderer renderer, VDevice device, VRenderContext context)
			{
				RenderScreenAlignedRect(renderer, device, AlphaMode);
				return false;
			}
			
			protected override void Restore(VRenderer renderer, VDevice device, VRenderContext context)
			{
			}

			protected static Vector3 viewD;
			protected static Vector3 viewP;
			protected static Matrix viewM;
			protected static Matrix worldM;
			protected Matrix projM;
			
			protected override void Validate2(VRenderer renderer, VDevice device, bool manualBlocked)
			{
				if (!manualBlocked)
				{
					if ((InvalidGroups & (P.G.Transformation | P.G.Viewport)) != 0)
					{
						if ((InvalidGroups & P.G.Viewport) != 0)
						{
							Microsoft.DirectX.Direct3D.Viewport d3dVP = Viewport.GetViewport(device);
							float width = d3dVP.Width;
							float height = d3dVP.Height;
							float left = -0.5f + (width > 0 ? (0.5f / width) : 0);
							float right = 0.5f + (width > 0 ? (0.5f / width) : 0);
							float top = -0.5f - (height > 0 ? (0.5f / height) : 0);
							float bottom = 0.5f - (height > 0 ? (0.5f / height) : 0);

							projM = Matrix.OrthoOffCenterRH(left, right, top, bottom, 1.0f, 10000.0f);
							InvalidateProjection();
							InvalidateViewport();
						}
					}
				}
				
				base.Validate2(renderer, device, manualBlocked);
			}
			protected void RenderScreenAlignedRect(VRenderer renderer, VDevice device, AlphaBlendingMode alphaMode)
			{
				SetupRenderScreenAlignedRect(renderer, device, alphaMode);
				PureRenderScreenAlignedRect(renderer, device);
				RestoreRenderScreenAlignedRect(renderer, device, alphaMode);
			}
			protected virtual void SetupRenderScreenAlignedRect(VRenderer renderer, VDevice device, AlphaBlendingMode alphaMode)
			{
				device.VRS.World.Setup(this);
				device.VRS.View.Setup(this);
				device.VRS.Projection.Setup(this);
				device.VRS.ZFunction.Setup(Zalrafen.Kernel.YesNo.No, Zalrafen.Kernel.YesNo.No);
				device.VRS.Material.Setup(1, Zalrafen.Kernel.Gfx.VRelation.Replace, Microsoft.DirectX.Direct3D.ColorValue.FromArgb(-1));
				switch (alphaMode)
				{
					case AlphaBlendingMode.AlphaBlended:
						device.VRS.AlphaBlending.Setup(YesNo.Yes, YesNo.No, Blend.SourceAlpha, Blend.InvSourceAlpha, BlendOperation.Add, Blend.SourceAlpha, Blend.InvSourceAlpha, BlendOperation.Add);
						break;
					case AlphaBlendingMode.Additive:
						device.VRS.AlphaBlending.Setup(YesNo.Yes, YesNo.No, Blend.One, Blend.One, BlendOperation.Add, Blend.One, Blend.One, BlendOperation.Add);
						break;
					case AlphaBlendingMode.Overwrite:
						device.VRS.AlphaFunction.Setup(Zalrafen.Kernel.YesNo.No);
						device.VRS.AlphaBlending.Setup(YesNo.Yes, YesNo.No, Blend.One, Blend.Zero, BlendOperation.Add, Blend.One, Blend.Zero, BlendOperation.Add);
						break;
					case AlphaBlendingMode.PreMultAlpha:
						device.VRS.AlphaBlending.Setup(YesNo.Yes, YesNo.No, Blend.One, Blend.InvSourceAlpha, BlendOperation.Add, Blend.One, Blend.InvSourceAlpha, BlendOperation.Add);
						break;
				}
			}
			
			protected virtual void PureRenderScreenAlignedRect(VRenderer renderer, VDevice device)
			{
				if (shaderBaseIPP.resScreenAlignedRect != null && shaderBaseIPP.resScreenAlignedRect.IsValid)
				{
					Microsoft.DirectX.Direct3D.Mesh mesh = shaderBaseIPP.resScreenAlignedRect.Mesh as Microsoft.DirectX.Direct3D.Mesh;
					if (mesh != null)
					{
						device.VRS.Apply();
						mesh.DrawSubset(0);
					}
				}
			}
			
			protected virtual void RestoreRenderScreenAlignedRect(VRenderer renderer, VDevice device, AlphaBlendingMode alphaMode)
			{
				switch (alphaMode)
				{
					case AlphaBlendingMode.AlphaBlended:
					case AlphaBlendingMode.Additive:
					case AlphaBlendingMode.PreMultAlpha:
						device.VRS.AlphaBlending.Restore();
						break;
					case AlphaBlendingMode.Overwrite:
						device.VRS.AlphaBlending.Restore();
						device.VRS.AlphaFunction.Restore();
						break;
				}
				device.VRS.Material.Restore();
				device.VRS.ZFunction.Restore();
				device.VRS.World.Restore();
				device.VRS.View.Restore();
				device.VRS.Projection.Restore();
			}

			public override void ApplyWorld(Zalrafen.Kernel.Gfx.VDevice device)
			{
				device.Device.Transform.World = worldM;
			}

			public override Microsoft.DirectX.Matrix WorldMatrix
			{
				get { return worldM; }
			}

			public override Microsoft.DirectX.Matrix ProjectionMatrix
			{
				get { return projM; }
			}

			public override void ApplyProjection(Zalrafen.Kernel.Gfx.VDevice device)
			{
				device.Device.Transform.Projection = projM;
			}

			public override Microsoft.DirectX.Matrix ViewMatrix
			{
				get { return viewM; }
			}
			public override Microsoft.DirectX.Vector3 ViewPosition
			{
				get { return viewP; }
			}
			public override void ApplyView(Zalrafen.Kernel.Gfx.VDevice device)
			{
				device.Device.Transform.View = viewM;
			}
			public override Microsoft.DirectX.Vector3 ViewDirection
			{
				get { return viewD; }
			}

			public void ApplyViewport(VDevice device)
			{
				Viewport.ApplyViewport(device);
			}
			public Microsoft.DirectX.Direct3D.Viewport GetViewport(VDevice device)
			{
				return Viewport.GetViewport(device);
			}
			public bool IsRenderTargetRoot
			{
				get { return Viewport.IsRenderTargetRoot; }
			}
			public bool Cleared
			{
				get { return Viewport.Cleared; }
				set { Viewport.Cleared = value; }
			}
			public Microsoft.DirectX.Direct3D.Viewport ViewportD3D
			{
				get { return Viewport.ViewportD3D; }
			}
		}

	}
}
