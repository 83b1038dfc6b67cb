/*
 * Renders a specular lighting pass with a vertex and pixel shader pair loaded from embedded
 * resources. The outer node supplies the shader sources, entry points, profiles and versioned
 * serialization, and hands rendering to a nested ABS node. Setup saves the graphics state, enables
 * the shader and may push an override texture stage. ApplyShader then packs matrix, light and
 * material data into a constant array, and Restore undoes Setup. The setupDone flag ties the three
 * together, so Setup must run before the other two.
 */
using System.Drawing;
using SlimDX;
using System.Runtime.Serialization;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Remoting;
using Zalrafen.Kernel.Sys;
using System;
using Vector3 = Zalrafen.Kernel.Engine.Vector3;
using Vector4 = Zalrafen.Kernel.Engine.Vector4;

namespace Zalrafen.Shader.Lighting
{
#pragma warning disable 0169
#pragma warning disable 0649

	/// <remarks>
	/// <para>
	/// [Description of group Lighting/Functions]
	/// </para>
	/// </remarks>
	[Zalrafen.Kernel.MetaData]
	public class SpecularLighting : ShaderBaseSingleLinkable
	{
		/// <summary>
		/// Adds BGroup.A to whatever input groups the base class already accepts.
		/// </summary>
		protected override BGroup InputGroups { get { return base.InputGroups | BGroup.A; } }
 

		#region Construction/IO

		public SpecularLighting(VSite site, String name) : base(site, name) 
		{
		}

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			// The version is written after the base data, and Deserialize must read it back in the
			// same order.
			serializer.WriteVersion(1);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);
		}
		#endregion Construction/IO


		protected override string VertexShaderSource { get { return GetSourceFromResource("Nodes.Shader.Lighting.SpecularLight.vsh"); } }
		protected override string VertexShaderEntry { get { return "main"; } }
		protected override Version VertexShaderVersion { get { return new Version(1, 1); } }
		protected override string VertexShaderProfile { get { return "vs_1_1"; } }

		protected override string PixelShaderSource { get { return GetSourceFromResource("Nodes.Shader.Lighting.SpecularLight.psh"); } }
		protected override string PixelShaderEntry { get { return "main"; } }
		/// <summary>
		/// Each version must match the profile string beside it, as with 1.1 and vs_1_1.
		/// </summary>
		protected override Version PixelShaderVersion { get { return new Version(2, 0); } }
		protected override string PixelShaderProfile { get { return "ps_2_0"; } }

		protected override Zalrafen.Kernel.Sys.AbsNodeBase CreateAbsNode()
		{
			return base.CreateAbsNode();
		}

		/// <exclude />
		protected override ShaderBase.AbsShader CreateAbsShaderNode()
		{
			// Each node gets its own ABS, so setupDone, defaultTexSet and oldExtra are per
			// instance.
			return new ABS(this);
		}

		private class ABS : AbsShader 
		{
			public ABS(SpecularLighting specLight) : base(specLight) { }

			protected override SMT RequiredTransformation { get { return SMT.None; } }

			protected override void OnTransformationChanged(SMT invalidSMT, VDevice device){ }

			/// <summary>
			/// This flag gates ApplyShader, Restore and GetShaderType.
			/// </summary>
			private bool setupDone = false;
			private bool defaultTexSet = false;

			protected override bool Setup(VRenderer renderer, VDevice device, VRenderContext context)
			{
				// Clearing the flag first means an inactive node reports no shader and skips
				// Restore.
				setupDone = false;
				if (Inactive) return true;

				// Store old values
				device.GfxState.SaveExtra(ref this.oldExtra);
				device.GfxState.ShaderControl = ShaderControlMode.Enabled;
				device.GfxState.SpecialShader = SpecialShaderMode.SpecularOnTop;

				// The override stage is pushed only when the top texture is not simple.
				// defaultTexSet records this so that Restore pops it exactly once.
				if (! device.VRS.Texture.IsSimpleTextureOnTop(0)) 
				{
					device.VRS.Texture.Setup(VTextureStage.Override);
					defaultTexSet = true;
				}

				device.VRS.Shader.Setup(this);
				setupDone = true;

				return true;
			}

			protected override void Restore(VRenderer renderer, VDevice device, VRenderContext context)
			{
				// Restore runs in the reverse order of Setup: texture first, then shader, then the
				// saved extra parameters.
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



			// Params
			ExtraShaderPara   oldExtra = new ExtraShaderPara();
			/// <summary>
			/// Entries 0–6 hold matrix and mapping data, and entries 7–14 hold light and material
			/// data.
			/// </summary>
			Vector4[]   psdata = new Vector4[15];

			// Pixel Shader Only
			protected override void ApplyShader(VDevice device)
			{
				if (! setupDone) return;

				var absV = AbsShader.GetCurrentAbsMatrix(SMT.WorldView, device); // From World (or Object) space to View space
				var texMap = device.VRS.Texture.GetTopMapping();

				// Each entry collects one column index of the matrix, for example (M11, M21, M31,
				// M41). The three entries together carry the first three columns.
				psdata[0].Set(absV.M11, absV.M21, absV.M31, absV.M41);		// Row 1 of absV
				psdata[1].Set(absV.M12, absV.M22, absV.M32, absV.M42);		// Row 2 of absV
				psdata[2].Set(absV.M13, absV.M23, absV.M33, absV.M43);		// Row 3 of absV

				// The fourth component is zeroed, so only the first three mapping terms reach the
				// shader.
				psdata[3].Set(texMap.M11, texMap.M21, texMap.M31, 0.0f);	// Row 1 of uvTrans
				psdata[4].Set(texMap.M12, texMap.M22, texMap.M32, 0.0f);	// Row 2 of uvTrans
				psdata[5].Set(0, 0, 0, 0);				
				psdata[6].Set(0, 0, 0, 0);

				// Get the specular teerm from the current material and light
				Vector3 lColor = default(Vector3), lSpeColor = default(Vector3), lAmbiColor = default(Vector3);

				Vector3 lightDir = default(Vector3);
				// Without a light, the fallback points along (0,0,1) with white diffuse and
				// ambient color. The specular light color keeps its default.
				if (! device.VRS.Lights.GetTopLightColorAndDir(ref lColor, ref lSpeColor, ref lAmbiColor, ref lightDir)) 
				{
					lightDir.Set(0, 0, 1);
					lColor = Color.White;
					lAmbiColor = Color.White;
				}
				// TransformNormal ignores translation, so only the view rotation is applied.
				// Negating the result reverses the light direction.
				Vector3 lightInVCSDiff = SlimDX.Vector3.TransformNormal(lightDir.ToSlim(), AbsShader.GetCurrentAbsMatrix(SMT.View, device)) * -1;

				Color4 mDiffColor = default(Color4), mAmbiColor = default(Color4), mSpeColor = default(Color4), mEmiColor = default(Color4);
				float trans, specularPowerWeird = 0; 

				bool hasMat = device.VRS.Material.GetTopMaterial(ref mDiffColor, ref mAmbiColor, ref mSpeColor, ref mEmiColor, ref specularPowerWeird);
				float mDiffAlpha = device.VRS.Material.GetTopAlpha();

				// -1 marks specular as off. Otherwise the power is divided by 5, so a power of 20
				// gives 4, which is stored in the w of entry 11.
				if (!hasMat || !device.VRS.MaterialOptions.TopSpecularEnabled())
					trans = -1;
				else
					trans = specularPowerWeird / 5f;

				psdata[7].Set(ref lightInVCSDiff, 0);		// The light direction in View
				psdata[8].Set(ref mSpeColor, 0);
				psdata[9].Set(ref mAmbiColor, mDiffAlpha);
				psdata[10].Set(ref mDiffColor, 0);
				psdata[11].Set(ref mEmiColor, trans);
				psdata[12].Set(ref lSpeColor, 0.0f);
				psdata[13].Set(ref lColor, 0);
				psdata[14].Set(ref lAmbiColor, 0);

				// The array is rebuilt on every call, so stack changes take effect at the next
				// ApplyShader.
				device.GfxState.SetExtraPara(psdata, 7, 8);
			}

			/// <summary>
			/// Reports VertexPixel only after Setup has completed.
			/// </summary>
			protected override ShaderType GetShaderType { get { return setupDone ? ShaderType.VertexPixel : ShaderType.None; } }
		}
	}
}
