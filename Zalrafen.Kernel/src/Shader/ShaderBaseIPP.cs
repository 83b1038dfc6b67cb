/*
 * Draws a screen-aligned rectangle with fixed transforms, as a base for image-processing shaders.
 * At component validation ShaderBaseIPP fetches a 1×1 centered rectangle mesh through the resource
 * manager. Its ABS node pins the world to identity, the camera to a fixed look-at and the
 * projection to an orthographic volume of x and y in −0.5..0.5, so the rectangle fills the
 * viewport. During Setup the node pushes world, view, projection, depth, material, culling and
 * blending state, draws the mesh and then restores that state, but only when the device is
 * filtered or renders unfiltered.
 */
using Zalrafen.Kernel;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Layers;

using SlimDX;
using Viewport = Zalrafen.Kernel.Engine.Viewport;
using Blending = Zalrafen.Kernel.Engine.Blending;
using TransformState = Zalrafen.Kernel.Engine.TransformState;

using Zalrafen.Basics;

namespace Zalrafen.Shader
{
	[MetaData]
	public abstract class ShaderBaseIPP : ShaderBase
	{
		/// <summary>
		/// Owned by the component and read by ABS through its shaderBaseIPP reference; it is passed
		/// back to GetResource so the manager can reuse it.
		/// </summary>
		private VResMesh resScreenAlignedRect;


		public ShaderBaseIPP(VSite site, string name) : base(site, name)
		{
		}


		protected override void ValidateOtherResources(VRenderer renderer, VDevice device)
		{
			// The rectangle is 1 by 1 and centered, matching the −0.5..0.5 orthographic volume so
			// it covers the whole viewport.
			resScreenAlignedRect = (VResMesh)renderer.ResourceManager.GetResource(this, resScreenAlignedRect, GeoGenerator.RectangleRG.SINGLETON, new GeoGenerator.RectanglePS(1, 1, VAlignmentX.Center, VAlignmentY.Center, 1, 1), device);
		}


		protected abstract class ABS : AbsShader, IAbsViewport
		{

			/// <summary>
			/// The initial value already maps x and y in −0.5..0.5 to the full clip range, with
			/// depth from 1 to 10000.
			/// </summary>
			protected Matrix projM = Matrix.OrthoRH(1, 1, 1, 10000);
			private ShaderBaseIPP shaderBaseIPP;

			//==========================================================
			// Constructor
			//----------------------------------------------------------

			public ABS(ShaderBaseIPP shaderBaseIPP) : base(shaderBaseIPP)
			{
				this.shaderBaseIPP = shaderBaseIPP;
			}


			//==========================================================
			// Protected for override
			//----------------------------------------------------------

			protected abstract AlphaBlendingMode AlphaMode { get; }


			//==========================================================
			// Overrides
			//----------------------------------------------------------

			protected static Vector3 viewD			= new Vector3(0, 0, -1);
			/// <summary>
			/// These fields are static and shared by every ABS instance. The camera sits at z = 30
			/// looking at the origin with +Y up, so the rectangle at z = 0 is 30 units away, inside
			/// the 1..10000 depth range; viewD matches this direction.
			/// </summary>
			protected static Vector3 viewP			= new Vector3(0, 0, 30);
			protected static Matrix viewM			= Matrix.LookAtRH(viewP, new Vector3(0, 0, 0), new Vector3(0, 1, 0));
			protected static Matrix worldM			= MatrixEx.Identity;

			/// <summary>
			/// Holds the culling flag saved by SetupRenderScreenAlignedRect until
			/// RestoreRenderScreenAlignedRect puts it back.
			/// </summary>
			bool oldFrustumCullEnable;


			protected override bool Setup(VRenderer renderer, VDevice device, VRenderContext context)
			{
				// The draw happens inside Setup; Setup returns false on every path.
				if (device.IsFiltered || device.RenderUnfiltered)
				{
					RenderScreenAlignedRect(renderer, device, AlphaMode);
				}
				return false;
			}


			protected override void Restore(VRenderer renderer, VDevice device, VRenderContext context)
			{
			}


			protected override void Validate2(VRenderer renderer, VDevice device, bool manualBlocked)
			{
				if (manualBlocked) return;
				// The projection is rebuilt only when both the InactiveViewport and Viewport
				// groups are invalid.
				if ((InvalidGroups & AbsGroup.InactiveViewport) != 0 && (InvalidGroups & AbsGroup.Viewport) != 0)
				{
					var vp = Viewport.GetViewport(device, false);

					float width = vp.Width;
					float height = vp.Height;

					// ProjectionMatrix

					float clipSpaceLeft      = -0.5f;
					float clipSpaceRight     = 0.5f;
					float clipSpaceBottom    = -0.5f;
					float clipSpaceTop       = 0.5f;
					
					// 1 2D unit
					projM				= Matrix.OrthoOffCenterRH(clipSpaceLeft, clipSpaceRight, clipSpaceBottom, clipSpaceTop, 1, 10000);
					// After projM is replaced, projection and viewport are invalidated;
					// base.Validate2 then handles the world, view and projection groups, including
					// OnTransformationChanged.
					InvalidateProjection();

					InvalidateViewport();
				}
				base.Validate2(renderer, device, manualBlocked);
			}


			//==========================================================
			// Custom Methods
			//----------------------------------------------------------

			protected void RenderScreenAlignedRect(VRenderer renderer, VDevice device, AlphaBlendingMode alphaMode)
			{
				// The order matters: setup pushes state, the draw relies on it, and restore undoes
				// each push.
				SetupRenderScreenAlignedRect(renderer, device, alphaMode);
				PureRenderScreenAlignedRect(renderer, device);
				RestoreRenderScreenAlignedRect(renderer, device, alphaMode);
			}


			protected virtual void SetupRenderScreenAlignedRect(VRenderer renderer, VDevice device, AlphaBlendingMode alphaMode)
			{
				// Passes this node as the world, view and projection source, so the fixed matrices
				// overridden below are used for the draw.
				device.VRS.World.Setup(this);
				device.VRS.View.Setup(this);
				device.VRS.Projection.Setup(this);
				device.VRS.ZFunction.Setup(YesNo.No, YesNo.No);
				device.VRS.Material.Setup(1, VRelation.Relative, new Color4(-1));
				device.VRS.MaterialOptions.Setup(false);

				// Frustum culling is turned off for the draw, and the previous setting is saved
				// for restore.
				oldFrustumCullEnable = device.GfxState.FrustumCullEnable;
				device.GfxState.FrustumCullEnable = false;

				// Only Overwrite also sets the alpha function; a mode not listed sets no blending,
				// and the restore switch mirrors this case by case.
				switch (alphaMode)
				{
					case AlphaBlendingMode.AlphaBlended:
						device.VRS.AlphaBlending.Setup(YesNo.Yes, YesNo.No, Blending.SourceAlphaInvSourceAlpha, Blending.SourceAlphaInvSourceAlpha);	
						break;
					case AlphaBlendingMode.Additive:
						device.VRS.AlphaBlending.Setup(YesNo.Yes, YesNo.No, Blending.SourceAlphaOne, Blending.SourceAlphaOne);
						break;
					case AlphaBlendingMode.Overwrite:
						device.VRS.AlphaFunction.Setup(YesNo.No);
						device.VRS.AlphaBlending.Setup(YesNo.Yes, YesNo.No, Blending.Source, Blending.Source);
						break;
					case AlphaBlendingMode.PreMultAlpha:
	                    device.VRS.AlphaBlending.Setup(YesNo.Yes, YesNo.No, Blending.OneInvSourceAlpha, Blending.OneInvSourceAlpha);
	                    break;
				}
			}


			protected virtual void PureRenderScreenAlignedRect(VRenderer renderer, VDevice device)
			{
				// If the mesh is missing or invalid, nothing is drawn and state is neither applied
				// nor cached.
				if (shaderBaseIPP.resScreenAlignedRect != null && shaderBaseIPP.resScreenAlignedRect.IsValid)
				{
					// The VRS state is applied and cached in GfxState before the mesh is drawn.
					device.VRS.Apply();
					SetCached(device.GfxState);

					shaderBaseIPP.resScreenAlignedRect.Draw();
				}
			}


			protected virtual void RestoreRenderScreenAlignedRect(VRenderer renderer, VDevice device, AlphaBlendingMode alphaMode)
			{
				switch (alphaMode)
				{
					case AlphaBlendingMode.AlphaBlended:
						device.VRS.AlphaBlending.Restore();	
						break;
					case AlphaBlendingMode.Additive:
						device.VRS.AlphaBlending.Restore();
						break;
					case AlphaBlendingMode.Overwrite:
						device.VRS.AlphaBlending.Restore();
						device.VRS.AlphaFunction.Restore();
						break;
					case AlphaBlendingMode.PreMultAlpha:
						device.VRS.AlphaBlending.Restore();
						break;
				}


				// The culling flag is restored before the VRS entries are popped, undoing the push
				// in setup.
				device.GfxState.FrustumCullEnable = oldFrustumCullEnable;

				device.VRS.MaterialOptions.Restore();
				device.VRS.Material.Restore();
				device.VRS.ZFunction.Restore();
				device.VRS.World.Restore();
				device.VRS.View.Restore();
				device.VRS.Projection.Restore();
			}

			//==========================================================
			// Transformation Interfaces
			//----------------------------------------------------------

			public override void ApplyWorld(VDevice device)
			{
				// The model-to-world transform is always identity for this node.
				device.GfxState.SetMs2Ws(ref worldM);
			}

			public override Matrix WorldMatrix
			{
				get { return ShaderBaseIPP.ABS.worldM; }
			}



			public override Matrix GetProjectionMatrix(VDevice device, RenderSetupManipulator allowedSetup, Viewport? viewport)
			{
				// Without a device the raw projM is returned. The Ignore flag replaces the
				// caller's allowedSetup with this node's own RenderSetupFlags().
				return device != null 
					? allowedSetup.HasFlag(RenderSetupManipulator.Ignore) 
						? device.GetTransform(projM, TransformState.Projection, RenderSetupFlags(), viewport) 
						: device.GetTransform(projM, TransformState.Projection, allowedSetup, viewport) 
					: projM;
			}

			public override void ApplyProjection(VDevice device, RenderSetupManipulator allowedSetup)
			{
				if (allowedSetup.HasFlag(RenderSetupManipulator.Ignore))
				{
					// Same Ignore rule as GetProjectionMatrix: the node's own render-setup flags
					// replace the passed ones.
					device.SetTransformRef(TransformState.Projection, RenderSetupFlags(), ref projM);
				} 
				else
				{
					device.SetTransformRef(TransformState.Projection, allowedSetup, ref projM);
				}
			}


			public override Matrix ViewMatrix
			{
				get { return ShaderBaseIPP.ABS.viewM; }
			}

			public override Vector3 ViewPosition
			{
				get { return ShaderBaseIPP.ABS.viewP; }
			}

			public override void ApplyView(VDevice device, RenderSetupManipulator allowedSetup)
			{
				if (allowedSetup.HasFlag(RenderSetupManipulator.Ignore))
				{
					// Same Ignore substitution, applied to the fixed view matrix.
					device.SetTransformRef(TransformState.View, RenderSetupFlags(), ref viewM);
				} 
				else
				{
					device.SetTransformRef(TransformState.View, allowedSetup, ref viewM);
				}
			}

			public override Vector3 ViewDirection
			{
				get { return ShaderBaseIPP.ABS.viewD; }
			}

			public override Matrix ViewOrigin
			{
				// The view origin is identity regardless of the fixed camera position.
				get { return Matrix.Identity; }
			}

			public Viewport RootViewport
			{
				// This and the IAbsViewport members below forward unchanged to the inherited
				// Viewport.
				get { return Viewport.RootViewport; }
			}

			public void ApplyViewport(VDevice device)
			{
				Viewport.ApplyViewport(device);
			}

			public Viewport GetViewport(VDevice device, bool inClusterSpace = false)
			{
				return Viewport.GetViewport(device, inClusterSpace);
			}

			public bool Cleared
			{
				get { return Viewport.Cleared; }
				set { Viewport.Cleared = value; }
			}

			public Viewport ViewportD3D
			{
				get { return Viewport.ViewportD3D; }
			}

			public LayoutEngine Layoutengine
			{
				get { return Viewport.Layoutengine; }
			}
		}


	}
}
