/*
 * Defines a shader graph node with one tunable Adjust value, and its render-time companion ABS,
 * which drives a vertex and pixel shader pair loaded from embedded resources. Validation copies
 * Adjust into a cached float and fetches a default texture. Setup switches the device to the
 * CheapShiny special mode and pushes the shader, ApplyShader packs matrices, Adjust and material
 * color into six constant vectors, and Restore unwinds what Setup changed.
 */
using System;
using System.Runtime.Serialization;
using SlimDX;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine; using Zalrafen.Kernel.Gfx; using Zalrafen.Kernel.IO; using Zalrafen.Kernel.Sys;
using Vector4 = Zalrafen.Kernel.Engine.Vector4;

namespace Zalrafen.Shader.Metal
{
	[MetaData]
	public class CheapShiny : ShaderBaseSingleLinkable
	{
		/// <summary>
		/// Backing value for Adjust, kept in BGroup A, the group this node adds to its inherited
		/// InputGroups.
		/// </summary>
		protected VSingle _Adjust;
		protected override BGroup InputGroups { get { return base.InputGroups | BGroup.A; } }

		[VCategory("Shiny")]
		[System.ComponentModel.DefaultValue(0.5f), MinMax(0f, 1f, 0.01f)]
		public float Adjust
		{
			get { return _Adjust.Value; }
			set { _Adjust.SetValue(value); }
		}
		
		public CheapShiny(VSite site, string name)
			: base(site, name)
		{
			// The default of 0.5 matches the DefaultValue attribute on Adjust.
			_Adjust = new VSingle(BGroup.A, this, 0.5f);
			_Adjust.Favored = true;
		}
		
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize (serializer, context);

			// Version 1 data is the Adjust value after the base data; Deserialize must read the
			// same version and objects in the same order.
			serializer.WriteVersion(1);
			serializer.Write(_Adjust);
		}
		
		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize (deserializer, context);

			deserializer.ReadVersion(1);
			_Adjust = (VSingle)deserializer.ReadObject();
		}
		
		/// <summary>
		/// Snapshot of Adjust taken during validation; ApplyShader reads this copy, so a new value
		/// shows only after BGroup A is validated again.
		/// </summary>
		private float adjust;
		
		private VResTexture defaultTexture;
		
		protected override BGroup ValidateComponent2 (VRenderer renderer, VDevice device, BGroup groups)
		{
			if( (groups & BGroup.A)!=0 )
			{
				adjust = _Adjust.Value;
			}

			// Runs on every validation, not only for group A, and passes the currently held
			// texture back to the resource manager.
			defaultTexture = (VResTexture)renderer.ResourceManager.GetResource(this, defaultTexture, DefaultShaderTexGenerator.Singleton, new PS("Nodes.Shader.Metal.cheapShiny.png"), device);

			return base.ValidateComponent2 (renderer, device, groups);
		}

		protected override string VertexShaderSource { get { return GetSourceFromResource("Nodes.Shader.Metal.CheapShiny.vsh"); } }
		protected override string VertexShaderEntry { get { return "main"; } }
		protected override Version VertexShaderVersion { get { return new Version(1, 1); } }
		protected override string VertexShaderProfile { get { return "vs_1_1"; } }
		
		protected override string PixelShaderSource { get { return GetSourceFromResource("Nodes.Shader.Metal.CheapShiny.psh"); } }
		protected override string PixelShaderEntry { get { return "main"; } }
		protected override Version PixelShaderVersion { get { return new Version(2, 0); } }
		protected override string PixelShaderProfile { get { return "ps_2_0"; } }
		
		protected override AbsNodeBase CreateAbsNode ()
		{
			return base.CreateAbsNode ();
		}

		protected override AbsShader CreateAbsShaderNode()
		{
			return new ABS(this);
		}

		#region Inner Class ABS
		private class ABS : AbsShader
		{
			CheapShiny cheapShiny;
			public ABS(CheapShiny cheapShiny)
				: base(cheapShiny)
			{
				this.cheapShiny = cheapShiny;
			}

			protected override SMT RequiredTransformation
			{
				get { return SMT.None; }
			}

			protected override void OnTransformationChanged(SMT invalidSMT, VDevice device)
			{
			}

			/// <summary>
			/// setupDone records that Setup got past the Inactive check, and Restore, ApplyShader
			/// and GetShaderType key off it; defaultTexSet records that a texture override stage
			/// was pushed and must be popped.
			/// </summary>
			bool setupDone;
			bool defaultTexSet;
			ExtraShaderPara oldExtra = new ExtraShaderPara();
			protected override bool Setup(VRenderer renderer, VDevice device, VRenderContext context)
			{
				setupDone = false;

				if (Inactive)
					return true;

				// oldExtra keeps the extra parameters that ApplyShader later overwrites, so
				// Restore can put them back.
				device.GfxState.SaveExtra(ref oldExtra);
				device.GfxState.ShaderControl = ShaderControlMode.Full;
				device.GfxState.SpecialShader = SpecialShaderMode.CheapShiny;

				// If the default texture is on top, the override stage gets this node's fallback
				// texture, or null if none was loaded. If stage 0 holds no simple texture, a bare
				// override stage is pushed. Otherwise the existing texture stays.
				if (device.VRS.Texture.IsDefaultOnTop)
				{
					device.VRS.Texture.Setup(VTextureStage.Override, cheapShiny.defaultTexture != null ? cheapShiny.defaultTexture.Texture : null);
					defaultTexSet = true;
				}
				else if (!device.VRS.Texture.IsSimpleTextureOnTop(0))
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
				// Undo order: texture override, then saved extras, then shader.
				if (setupDone)
				{
					if (defaultTexSet)
					{
						device.VRS.Texture.Restore();
						defaultTexSet = false;
					}
					device.GfxState.RestoreExtra(ref oldExtra);
					device.VRS.Shader.Restore();
				}
			}

			/// <summary>
			/// Six constant vectors, reused on every call.
			/// </summary>
			Vector4[] psdata = new Vector4[6];
			protected override void ApplyShader(VDevice device)
			{
				if (setupDone)
				{
					// special shader mode
					Matrix worldView = GetCurrentAbsMatrix(SMT.WorldView, device);
					Matrix textureMapping = device.VRS.Texture.GetTopMapping();

					float adjust = cheapShiny.adjust;

					Color4 color = device.VRS.Material.GetTopColor();
					float alpha = device.VRS.Material.GetTopAlpha();

					// Rows 0 to 2 are the columns of the world-view 3x3 part, without translation.
					// Rows 3 and 4 are the texture mapping's first two columns, with Adjust in the
					// w of row 3. Row 5 is the top material color and alpha.
					psdata[0].Set(worldView.M11, worldView.M21, worldView.M31, 0);
					psdata[1].Set(worldView.M12, worldView.M22, worldView.M32, 0);
					psdata[2].Set(worldView.M13, worldView.M23, worldView.M33, 0);
					psdata[3].Set(textureMapping.M11, textureMapping.M21, textureMapping.M31, adjust);
					psdata[4].Set(textureMapping.M12, textureMapping.M22, textureMapping.M32, 0);
					psdata[5].Set(color.Red, color.Green, color.Blue, alpha);

					device.GfxState.SetExtraPara(psdata, 1 * 5, 1);
				}
			}
			protected override ShaderType GetShaderType
			{
				// Reports no shader when Setup returned early for an Inactive node.
				get { return setupDone ? ShaderType.VertexPixel : ShaderType.None; }
			}
		}
		#endregion
	}
}
