/*
 * Compiles and applies one shader pass inside the node graph by splitting the work between a
 * component and its rendering node. ShaderBase is the component: at validation it first calls the
 * ValidateOtherResources hook and then the base validation, and it builds its node through the
 * CreateAbsShaderNode factory. AbsShader is the node: it forwards world, view, projection and
 * render-setup queries to the inherited World, View, Projection and RenderSetup members. Whenever
 * a world, view or projection group is invalid it reports the changed transforms to the subclass,
 * then passes the invalidation on. DefaultShaderTexGenerator builds or refills texture resources
 * from PNG resources named by a PS parameter set.
 */
using System;
using System.ComponentModel;

using Zalrafen.Kernel;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Layers;
using Viewport = Zalrafen.Kernel.Engine.Viewport;
using Zalrafen.Basics;

using SlimDX;

namespace Zalrafen.Shader
{
	/// <summary>
	/// Subclasses supply the shader sources, profiles and entry points through the abstract
	/// properties, and their node through CreateAbsShaderNode.
	/// </summary>
	[MetaData]
	public abstract class ShaderBase : VLinkable
	{

		//==========================================================
		// Properties
		//----------------------------------------------------------

		protected abstract System.Version VertexShaderVersion { get; }
		protected abstract System.Version PixelShaderVersion { get; }

		/// <summary>
		/// Absolute path to the VS Source or null to not use one
		/// </summary>
		/// <example>c:/texture/tex2.fx</example>
		[Localizable(false)]
		protected abstract string VertexShaderSource { get; }

		/// <summary>
		/// Absolute path to the PS Source or null to not use one
		/// </summary>
		/// <example>c:/texture/tex2.fx</example>
		[Localizable(false)]
		protected abstract string PixelShaderSource { get; }

		/// <summary>
		/// The entrance profile of the VS Source or null to not use one
		/// </summary>
		/// <example>vs_1_1, vs_2_0, vs_3_sw, vs_2_x</example>
		[Localizable(false)]
		protected abstract string VertexShaderProfile { get; }

		/// <summary>
		/// The entrance profile of the PS Source or null to not use one
		/// </summary>
		[Localizable(false)]
		protected abstract string PixelShaderProfile { get; }

		/// <summary>
		/// The entrance method of the VS Source
		/// </summary>
		/// <example>Texture</example>
		[Localizable(false)]
		protected abstract string VertexShaderEntry { get; }

		/// <summary>
		/// The entrance method of the PS Source or null to not use one
		/// </summary>
		[Localizable(false)]
		protected abstract string PixelShaderEntry { get; }

		protected override BGroup InputGroups
		{
			get { return BGroup.G; }
		}

		//==========================================================
		// Protected for override
		//----------------------------------------------------------

		protected abstract AbsShader CreateAbsShaderNode();


		//==========================================================
		// Constructor
		//----------------------------------------------------------

		public ShaderBase(VSite site, string name) : base(site, name)
		{

		}


		//==========================================================
		// Overrides
		//----------------------------------------------------------

		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			// The resource hook runs on every call, before base validation and whatever groups are
			// passed in, so subclass resources are fetched or refreshed before the base logic
			// runs.
			ValidateOtherResources(renderer, device);
			return base.ValidateComponent2(renderer, device, groups);
		}

		/// <summary>
		/// The default does nothing; ShaderBaseIPP overrides it to obtain its screen-aligned
		/// rectangle mesh.
		/// </summary>
		protected virtual void ValidateOtherResources(VRenderer renderer, VDevice device)
		{
			
		}


		protected override void OnDeserialization(object sender)
		{
			base.OnDeserialization(sender);
		}


		/// <summary>
		/// Reads from the assembly that contains BlurTexture, so name must be that assembly's full
		/// manifest resource name; an unknown name returns null rather than throwing.
		/// </summary>
		protected static string GetSourceFromResource([Localizable(false)] string name)
		{
			var stream = typeof(BlurTexture).Assembly.GetManifestResourceStream(name);
			if (stream == null) return null;

            // Disposing the reader also closes the manifest stream.
            using (var reader = new System.IO.StreamReader(stream))
			{
				return reader.ReadToEnd();
			}
		}
		

		//==========================================================
		// Abs Component
		//----------------------------------------------------------

		protected override AbsNodeBase CreateAbsNode()
		{
			// Every shader node comes from the subclass factory, so each shader decides its own
			// AbsShader type.
			return CreateAbsShaderNode();
		}


		/// <summary>
		/// Each transform accessor is virtual and by default forwards to the inherited World, View
		/// or Projection member, so a subclass can pin fixed matrices by overriding them, as
		/// ShaderBaseIPP.ABS does.
		/// </summary>
		protected abstract class AbsShader : AbsNode, IAbsShader, IAbsWorld, IAbsView, IAbsProjection, IAbsRenderSetup
		{

			/// <summary>
			/// World, View and Projection pick matrices to multiply; Inverse and Transpose modify
			/// the product. The named combinations are the bitwise ORs, e.g. WorldViewProjection =
			/// 1|2|4 = 7.
			/// </summary>
			[Flags]
			protected enum SMT
			{
				None	= 0,
				World	= 1,
				View	= 2,
				Projection	= 4,
				Inverse = 8,
				Transpose = 16,

				WorldView = 3,
				ViewProjection = 6,
				WorldViewProjection = 7,
			}
		
			/// <summary>
			/// Covers the same three groups that Validate2 tests inline.
			/// </summary>
			protected const AbsGroup TRANSFORMATION = AbsGroup.World | AbsGroup.View | AbsGroup.Projection;

			//==========================================================
			// Local Vars
			//----------------------------------------------------------

			private ShaderBase shaderBase;



			//==========================================================
			// Constructor
			//----------------------------------------------------------

			public AbsShader(ShaderBase shaderBase) : base(shaderBase)
			{
				this.shaderBase = shaderBase;
			}

			//==========================================================
			// Properties
			//----------------------------------------------------------

			public virtual RenderSetupManipulator RenderSetupFlags(RenderSetupManipulator currentFlags = (RenderSetupManipulator)0)
			{
				// The default of 0 passes no starting flags to RenderSetup.
				return RenderSetup.RenderSetupFlags(currentFlags);
			}

			protected abstract ShaderType GetShaderType { get; }


			public virtual SlimDX.Matrix WorldMatrix
			{
				get { return World.WorldMatrix; }
			}

			public GeoSystem GetGeoSystem
			{
				get { return World.GetGeoSystem; }
			}

			public virtual void ApplyWorld(VDevice device)
			{
				World.ApplyWorld(device);
			}



			public virtual Matrix GetProjectionMatrix(VDevice device, RenderSetupManipulator allowedSetup, Viewport? viewport)
			{
				return Projection.GetProjectionMatrix(device, allowedSetup, viewport);
			}

			public virtual void ApplyProjection(VDevice device, RenderSetupManipulator allowedSetup)
			{
				Projection.ApplyProjection(device, allowedSetup);
			}



			public virtual Matrix ViewMatrix
			{
				get { return View.ViewMatrix; }
			}

			public virtual Vector3 ViewDirection
			{
				get { return View.ViewDirection; }
			}

			public virtual Vector3 ViewPosition
			{
				get { return View.ViewPosition; }
			}

			public virtual Matrix ViewOrigin
			{
				get { return View.ViewOrigin; }
			}


			public virtual void ApplyView(VDevice device, RenderSetupManipulator allowedSetup)
			{
				View.ApplyView(device, allowedSetup);
			}			




			/// <summary>
			/// The explicit interface member reports what the protected GetShaderType override
			/// returns.
			/// </summary>
			ShaderType IAbsShader.GetShaderType
			{
				get { return GetShaderType; }
			}


			/// <summary>
			/// The protected abstract ApplyShader is reached from outside only through this
			/// explicit IAbsShader member.
			/// </summary>
			void IAbsShader.ApplyShader(VDevice device)
			{
				ApplyShader(device);
			}


			//==========================================================
			// Validate
			//----------------------------------------------------------

			protected override void Validate2(VRenderer renderer, VDevice device, bool manualBlocked)
			{
				// A manual block skips everything, including the invalidation at the end.
				if (manualBlocked) return;
				
				if ((InvalidGroups & (AbsGroup.World | AbsGroup.View | AbsGroup.Projection)) != 0)
				{
					if (!Inactive)
					{
						// Only transforms that are both required and currently invalid trigger the
						// callback. Example: required WorldViewProjection (7) with only the View
						// group invalid gives triggeredTrans = View (2).
						var requiredTrans = RequiredTransformation;
						if (requiredTrans != SMT.None)
						{
							SMT triggeredTrans = SMT.None;
							if (((requiredTrans & SMT.World) != 0) && ((InvalidGroups & AbsGroup.World) != 0))
								triggeredTrans |= SMT.World;

							if (((requiredTrans & SMT.View) != 0) && ((InvalidGroups & AbsGroup.View) != 0))
								triggeredTrans |= SMT.View;

							if (((requiredTrans & SMT.Projection) != 0) && ((InvalidGroups & AbsGroup.Projection) != 0))
								triggeredTrans |= SMT.Projection;

							// If the required and invalid sets don't overlap, no callback is made,
							// but the invalid groups are still invalidated below.
							if (triggeredTrans != SMT.None)
								OnTransformationChanged(triggeredTrans, device);
						}
					}

					// Invalidation happens after the callback and also for inactive nodes, so
					// dependent nodes are invalidated either way.
					if ((InvalidGroups & AbsGroup.World) != 0) InvalidateWorld();
					if ((InvalidGroups & AbsGroup.View) != 0) InvalidateView();
					if ((InvalidGroups & AbsGroup.Projection) != 0) InvalidateProjection();
				}
			}

			/// <summary>
			/// Combines this node's own inputs in World, View, Projection order. Example: mType =
			/// WorldViewProjection | Transpose (23) yields Transpose(World × View × Projection);
			/// Inverse alone (8) inverts the identity and returns identity.
			/// </summary>
			protected Matrix GetLocalAbsMatrix(SMT mType, VDevice device)
			{
				Matrix matrix = MatrixEx.Identity;
				bool matrixOperation = false;

				if ((mType & SMT.World) != 0)
				{
					matrix			= World.WorldMatrix;
					matrixOperation = true;
				}

				if ((mType & SMT.View) != 0)
				{
					if (!matrixOperation)	matrix = View.ViewMatrix;
					else					matrix = Matrix.Multiply(matrix, View.ViewMatrix);
					matrixOperation = true;
				}

				if ((mType & SMT.Projection) != 0)
				{
					// The projection is always taken unmanipulated and without a viewport, so
					// render-setup flags don't affect the result.
					if (!matrixOperation)	matrix = Projection.GetProjectionMatrix(device, RenderSetupManipulator.AlwaysUnmanipulated, null);
					else					matrix = Matrix.Multiply(matrix, Projection.GetProjectionMatrix(device, RenderSetupManipulator.AlwaysUnmanipulated, null));
				}

				// Inverse is applied to the combined product, before any transpose.
				if ((mType & SMT.Inverse) != 0)
				{
					matrix.Invert();
				}

				if ((mType & SMT.Transpose) != 0)
				{
					matrix = Matrix.Transpose(matrix);
				}

				return matrix;
			}

			/// <summary>
			/// Same combination as GetLocalAbsMatrix, but it reads the top World, View and
			/// Projection entries of the device's VRS, i.e. the current device state rather than
			/// this node's inputs.
			/// </summary>
			protected static Matrix GetCurrentAbsMatrix(SMT mType, VDevice device)
			{
				Matrix matrix = MatrixEx.Identity;
				bool matrixOperation = false;

				if ((mType & SMT.World) != 0)
				{
					matrix			= device.VRS.World.Top.WorldMatrix;
					matrixOperation = true;
				}

				if ((mType & SMT.View) != 0)
				{
					if (!matrixOperation)	matrix = device.VRS.View.Top.ViewMatrix;
					else					matrix = Matrix.Multiply(matrix, device.VRS.View.Top.ViewMatrix);
					matrixOperation = true;
				}

				if ((mType & SMT.Projection) != 0)
				{
					if (!matrixOperation)	matrix = device.VRS.Projection.Top.GetProjectionMatrix(device, RenderSetupManipulator.AlwaysUnmanipulated, null);
					else					matrix = Matrix.Multiply(matrix, device.VRS.Projection.Top.GetProjectionMatrix(device, RenderSetupManipulator.AlwaysUnmanipulated, null));
				}

				if ((mType & SMT.Inverse) != 0)
				{
					matrix.Invert();
				}

				if ((mType & SMT.Transpose) != 0)
				{
					matrix = Matrix.Transpose(matrix);
				}

				return matrix;
			}


			/// <summary>
			/// Reached only through IAbsShader.ApplyShader.
			/// </summary>
			protected abstract void ApplyShader(VDevice device);

			/// <summary>
			/// Receives only the intersection of RequiredTransformation and the invalid groups,
			/// never None.
			/// </summary>
			protected abstract void OnTransformationChanged(SMT invalidSMT, VDevice device);

			/// <summary>
			/// Returning None means Validate2 never calls OnTransformationChanged.
			/// </summary>
			protected abstract SMT RequiredTransformation { get; }
		}



		//==========================================================
		// Resource
		//----------------------------------------------------------

		protected struct PS : IResourcePSName
		{
			//------------------------------------------------------
			// Fields / Props
			//------------------------------------------------------
			public string TextureName;

			//------------------------------------------------------
			// Constructor
			//------------------------------------------------------

			public PS(string textureName)
			{
				// Holds the resource name that DefaultShaderTexGenerator loads; null or empty
				// means no texture.
				this.TextureName = textureName;
			}

			//------------------------------------------------------
			// Methods
			//------------------------------------------------------

			public override string ToString()
			{
				// A null name is shown as "<null>", while GetResourcePSName formats null as an
				// empty string.
				return string.Format("PS DefaultShaderTex: {0} ",
					(this.TextureName != null) ? this.TextureName : "<null>");
			}

			public string GetResourcePSName()
			{
				return string.Format("Default Shader Texture: {0}", this.TextureName);
			}

			//------------------------------------------------------
		}



		//==========================================================
		// Resource Generator
		//----------------------------------------------------------

		internal class DefaultShaderTexGenerator : IResourceGenerator
		{
			//------------------------------------------------------
			// Singleton
			//------------------------------------------------------
			public static DefaultShaderTexGenerator Singleton = new DefaultShaderTexGenerator();
			

			//------------------------------------------------------
			// Methods
			//------------------------------------------------------
			public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device)
			{
				// parameterSet must be a boxed PS; any other type throws InvalidCastException.
				var resource = (PS)parameterSet;

				VTexture tex = null;
				string name = "";
				// A null or empty name leaves tex null and name empty, so the resource ends up
				// holding no texture.
				if (resource.TextureName != null && resource.TextureName != "")
				{
					try
					{
						// name is assigned before loading, so after a failed load the resource
						// keeps the requested name but a null texture.
						name = resource.TextureName;
						tex = VTexture.FromPngResource(name);
					}
					catch (Exception ex)
					{
						// Load failures are logged with the creator and not rethrown.
						VLog.Error(creator, SR.E20812, ex, VPopup.DesignOnly);
					}
				}

				// A reused resource is assumed to be a VResTexture and has its texture replaced in
				// place; otherwise a new one is created.
				if (reuse != null)
				{
					((VResTexture)reuse).SetTexture(tex, name);
					return reuse;
				}

				var texture = new VResTexture(manager, device, tex, name);
				return texture;
			}

			public MemoryPools ResourceMemoryPool
			{
				// Generated textures are counted in the video memory pool.
				get { return MemoryPools.Video; }
			}


			public Zalrafen.Kernel.Tools.PerfMon.Token PerformanceToken
			{
				// Shares the texture performance token kept by VResourceManager.
				get { return VResourceManager.VResTextureToken; }
			}
			//------------------------------------------------------
		}



	}
}
