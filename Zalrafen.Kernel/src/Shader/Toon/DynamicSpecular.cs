/*
 * Provides a toon shader node with a vertex shader (vs_1_1) and a pixel shader (ps_2_0), both
 * loaded from embedded source resources. Validation loads a default texture resource into a field
 * that the nested ABS class reads while rendering. ABS.Setup may bind that texture to the override
 * stage, saves the extra graphics state and installs the shader. ApplyShader packs the world
 * matrix, light direction, texture mapping and material color into seven vectors. Restore undoes
 * Setup, and the setupDone flag gates Restore, ApplyShader and GetShaderType, so all three depend
 * on Setup having finished.
 */
using System;
using SlimDX;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Vector3 = Zalrafen.Kernel.Engine.Vector3;
using Vector4 = Zalrafen.Kernel.Engine.Vector4;

namespace Zalrafen.Shader.Toon
{
	[MetaData]
	public class DynamicSpecular : ShaderBaseSingleLinkable
	{

		Zalrafen.Kernel.Gfx.VResTexture defaultTexture = null;


		protected override BGroup InputGroups
		{
			get
			{
				// Adds group A to whatever input groups the base class declares.
				return base.InputGroups | BGroup.A;
			}
		}


		public DynamicSpecular(VSite site, string name)
			: base(site, name)
		{

		}

		protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Serialize(serializer, context);
			// The version written here must match the ReadVersion(1) check in Deserialize.
			serializer.WriteVersion(1);
		}

		protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);
		}


		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			// The result replaces the field on each validation; ABS.Setup reads it and binds null
			// if no texture was produced.
			defaultTexture = (VResTexture) renderer.ResourceManager.GetResource(this, defaultTexture, ShaderBase.DefaultShaderTexGenerator.Singleton, 
				new ShaderBase.PS ( "Nodes.Shader.NPR.DynSpecToon.png" ), device);

			return base.ValidateComponent2(renderer, device, groups);
		}


		protected override string VertexShaderSource
		{
			get { return ShaderBase.GetSourceFromResource("Nodes.Shader.NPR.ToonDynSpec.vsh"); }
		}

		protected override string VertexShaderEntry
		{
			get { return "main"; }
		}

		protected override Version VertexShaderVersion
		{
			get { return new Version(1, 1); }
		}
		protected override string VertexShaderProfile
		{
			get { return "vs_1_1"; }
		}


		protected override string PixelShaderSource
		{
			get { return ShaderBase.GetSourceFromResource("Nodes.Shader.NPR.ToonDynSpec.psh"); }
		}

		protected override string PixelShaderEntry
		{
			get { return "main"; }
		}

		protected override Version PixelShaderVersion
		{
			get { return new Version(2, 0); }
		}
		protected override string PixelShaderProfile
		{
			get { return "ps_2_0"; }
		}

		protected override AbsNodeBase CreateAbsNode()
		{
			return base.CreateAbsNode();
		}

		protected override ShaderBase.AbsShader CreateAbsShaderNode()
		{
			return new ABS ( this );
		}

		class ABS : ShaderBase.AbsShader
		{
			/// <summary>
			/// Shared by every ABS instance; the static constructor sets border addressing on U and
			/// V once.
			/// </summary>
			static VSamplerState sampler = new VSamplerState(VStructUsage.Custom);

			static ABS()
			{
				sampler.AddressU = TexAddress.Border;
				sampler.AddressV = TexAddress.Border;
			}

			DynamicSpecular dynSpec;
			ExtraShaderPara oldExtra = new ExtraShaderPara();
			/// <summary>
			/// Filled by ApplyShader: slots 0–2 hold the world matrix, slot 3 the light direction,
			/// slots 4–5 the texture mapping and slot 6 the material color and alpha.
			/// </summary>
			Vector4[] psdata = new Vector4[7];

			bool setupDone = false;

			bool defaultTexSet = false;


			public ABS(DynamicSpecular dynSpec)
				: base(dynSpec)
			{
				this.dynSpec = dynSpec;
			}

			protected override SMT RequiredTransformation
			{
				get { return SMT.None; }
			}

			protected override void OnTransformationChanged(SMT invalidSMT, VDevice device)
			{

			}

			protected override bool Setup(VRenderer renderer, VDevice device, VRenderContext context)
			{
				// Cleared first so that an early return for an inactive node leaves Restore,
				// ApplyShader and GetShaderType treating the pass as not set up.
				setupDone = false;

				if (Inactive)
					return true;

				// If the default texture is on top, the node's own default texture goes on the
				// override stage. Otherwise, if stage 0 is not a simple texture, the stage is
				// overridden with no texture. In both cases defaultTexSet tells Restore to undo
				// the change.
				if (device.VRS.Texture.IsDefaultOnTop)
				{
					device.VRS.Texture.Setup(VTextureStage.Override, ((dynSpec.defaultTexture != null) ? dynSpec.defaultTexture.Texture : null), sampler);
					defaultTexSet = true;
				}
				else if (!device.VRS.Texture.IsSimpleTextureOnTop(0))
				{
					device.VRS.Texture.Setup(VTextureStage.Override) ;
					defaultTexSet = true;
				}

				// Saved before ShaderControl and SpecialShader change so that Restore can put them
				// back.
				device.GfxState.SaveExtra(ref oldExtra);
				device.GfxState.ShaderControl = ShaderControlMode.Simple1PPass;
				device.GfxState.SpecialShader = SpecialShaderMode.EffectSDS;

				device.VRS.Shader.Setup(this);
				setupDone = true;

				return true;
			}


			protected override void Restore(VRenderer renderer, VDevice device, VRenderContext context)
			{
				if (setupDone)
				{
					if (defaultTexSet)
					{
						device.VRS.Texture.Restore();
						defaultTexSet = false;
					}
					device.VRS.Shader.Restore();
					device.GfxState.RestoreExtra(ref oldExtra);
				}
			}


			protected override void ApplyShader(VDevice device)
			{
				if (setupDone)
				{
					var modelWorld = GetCurrentAbsMatrix(SMT.World, device);

					Matrix texMat = device.VRS.Texture.GetTopMapping();

					Vector3 lightDir = new Vector3();
					// Falls back to the direction (0, 0, 1) when there is no top light.
					if (!device.VRS.Lights.GetTopLightDir(ref lightDir))
						lightDir = new Vector3(0, 0, 1);

					var matColor = device.VRS.Material.GetTopColor();
					float matAlpha = device.VRS.Material.GetTopAlpha();

					// Each vector holds one column of the world matrix, such as M11, M21, M31,
					// M41, so the first three columns go out as rows.
					psdata[0].Set(modelWorld.M11, modelWorld.M21, modelWorld.M31, modelWorld.M41);
					psdata[1].Set(modelWorld.M12, modelWorld.M22, modelWorld.M32, modelWorld.M42);
					psdata[2].Set(modelWorld.M13, modelWorld.M23, modelWorld.M33, modelWorld.M43);
					psdata[3].Set(ref lightDir, 0);

					// Only the first two columns of the texture mapping are sent, with w set to
					// zero.
					psdata[4].Set(texMat.M11, texMat.M21, texMat.M31, 0.0f);
					psdata[5].Set(texMat.M12, texMat.M22, texMat.M32, 0.0f);
					psdata[6].Set(ref matColor, matAlpha);

					device.GfxState.SetExtraPara(psdata, 6, 1);
				}
			}


			protected override ShaderType GetShaderType
			{
				get
				{
					// Reports no shader when Setup was skipped or returned early.
					if (!setupDone)
						return ShaderType.None;
					return ShaderType.VertexPixel;
				}
			}
		}

	}
}
