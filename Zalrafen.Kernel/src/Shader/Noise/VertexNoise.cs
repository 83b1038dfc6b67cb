/*
 * Defines a shader graph node exposing per-axis noise frequency and amplitude, a sensitivity and a
 * time value, plus its render-time companion ABS. ABS feeds those values, with lighting and
 * material data, to a vertex and a pixel shader from embedded resources. Validation converts the
 * eight parameters into cached vectors and scalars, and Setup saves extra graphics state, switches
 * to the VertexNoise special mode and pushes the shader. ApplyShader packs matrices, noise
 * parameters, light and material colors into fifteen constant vectors, and Restore undoes Setup.
 * ApplyShader and Restore do nothing unless the preceding Setup completed.
 */
using System;
using System.Runtime.Serialization;
using SlimDX;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine; using Zalrafen.Kernel.Gfx; using Zalrafen.Kernel.IO; using Zalrafen.Kernel.Sys;
using Vector4 = Zalrafen.Kernel.Engine.Vector4;

namespace Zalrafen.Shader.Noise
{
	[MetaData]
	public class VertexNoise : ShaderBaseSingleLinkable, IManagedCategories
	{
		protected VSingle _FrequencyX;
		protected VSingle _FrequencyY;
		protected VSingle _FrequencyZ;
		protected VSingle _AmplitudeX;
		protected VSingle _AmplitudeY;
		protected VSingle _AmplitudeZ;
		protected VSingle _Sensitivity;
		protected VSingle _Time;
		protected override BGroup InputGroups { get { return base.InputGroups | BGroup.A; } }
		
		public VertexNoise(VSite site, string name)
			: base(site, name)
		{
			// Every parameter belongs to BGroup A, which InputGroups adds to the inherited groups.
			// Frequencies, amplitudes and sensitivity default to 1 and Time to 0, matching their
			// DefaultValue attributes; only Time is marked Favored.
			_FrequencyX = new VSingle(BGroup.A, this, 1);
			_FrequencyY = new VSingle(BGroup.A, this, 1);
			_FrequencyZ = new VSingle(BGroup.A, this, 1);
			_AmplitudeX = new VSingle(BGroup.A, this, 1);
			_AmplitudeY = new VSingle(BGroup.A, this, 1);
			_AmplitudeZ = new VSingle(BGroup.A, this, 1);
			_Sensitivity = new VSingle(BGroup.A, this, 1);
			_Time = new VSingle(BGroup.A, this, 0);
			_Time.Favored = true;

		}
		
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize (serializer, context);

			// Version 1 layout is the base data, then the eight values in this fixed order.
			// Deserialize reads them back in the same order, so reordering just one of the two
			// methods would load values into the wrong fields.
			serializer.WriteVersion(1);
			serializer.Write(_FrequencyX);
			serializer.Write(_FrequencyY);
			serializer.Write(_FrequencyZ);
			serializer.Write(_AmplitudeX);
			serializer.Write(_AmplitudeY);
			serializer.Write(_AmplitudeZ);
			serializer.Write(_Sensitivity);
			serializer.Write(_Time);
		}
		
		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize (deserializer, context);

			deserializer.ReadVersion(1);
			_FrequencyX = (VSingle)deserializer.ReadObject();
			_FrequencyY = (VSingle)deserializer.ReadObject();
			_FrequencyZ = (VSingle)deserializer.ReadObject();
			_AmplitudeX = (VSingle)deserializer.ReadObject();
			_AmplitudeY = (VSingle)deserializer.ReadObject();
			_AmplitudeZ = (VSingle)deserializer.ReadObject();
			_Sensitivity = (VSingle)deserializer.ReadObject();
			_Time = (VSingle)deserializer.ReadObject();
		}
		
		[VCategory("Frequency")]
		[System.ComponentModel.DefaultValue(1.0f)]
		public float FrequencyX
		{
			get { return _FrequencyX.Value; }
			set { _FrequencyX.SetValue(value); }
		}
		
		[VCategory("Frequency")]
		[System.ComponentModel.DefaultValue(1.0f)]
		public float FrequencyY
		{
			get { return _FrequencyY.Value; }
			set { _FrequencyY.SetValue(value); }
		}
		
		[VCategory("Frequency")]
		[System.ComponentModel.DefaultValue(1.0f)]
		public float FrequencyZ
		{
			get { return _FrequencyZ.Value; }
			set { _FrequencyZ.SetValue(value); }
		}
		
		[VCategory("Amplitude")]
		[System.ComponentModel.DefaultValue(1.0f)]
		public float AmplitudeX
		{
			get { return _AmplitudeX.Value; }
			set { _AmplitudeX.SetValue(value); }
		}
		
		[VCategory("Amplitude")]
		[System.ComponentModel.DefaultValue(1.0f)]
		public float AmplitudeY
		{
			get { return _AmplitudeY.Value; }
			set { _AmplitudeY.SetValue(value); }
		}
		
		[VCategory("Amplitude")]
		[System.ComponentModel.DefaultValue(1.0f)]
		public float AmplitudeZ
		{
			get { return _AmplitudeZ.Value; }
			set { _AmplitudeZ.SetValue(value); }
		}
		
		[VCategory("Sensitivity")]
		[System.ComponentModel.DefaultValue(1.0f)]
		public float Sensitivity
		{
			get { return _Sensitivity.Value; }
			set { _Sensitivity.SetValue(value); }
		}
		
		[VCategory("Time")]
		[System.ComponentModel.DefaultValue(0.0f)]
		public float Time
		{
			get { return _Time.Value; }
			set { _Time.SetValue(value); }
		}
		
		/// <summary>
		/// Shader-ready copies of the parameters, filled by ValidateComponent2 and read by
		/// ABS.ApplyShader.
		/// </summary>
		private SlimDX.Vector3 frequency = Zalrafen.Kernel.Gfx.Vector3Ex.Empty;
		private SlimDX.Vector3 amplitude = Zalrafen.Kernel.Gfx.Vector3Ex.Empty;
		private float sensitivity;
		private float time;
		private const float pi2 = (float)(Math.PI * 2);
		protected override BGroup ValidateComponent2 (VRenderer renderer, VDevice device, BGroup groups)
		{
			// Conversion runs only when BGroup A is validated. Amplitudes are divided by 10 and
			// Time is scaled by 2π, so Amplitude 1 becomes 0.1 and Time 0.5 becomes about 3.1416;
			// frequency and sensitivity pass through unchanged.
			if( (groups & BGroup.A)!=0 )
			{
				frequency.X = _FrequencyX.Value;
				frequency.Y = _FrequencyY.Value;
				frequency.Z = _FrequencyZ.Value;
				amplitude.X = _AmplitudeX.Value/10;
				amplitude.Y = _AmplitudeY.Value/10;
				amplitude.Z = _AmplitudeZ.Value/10;
				sensitivity = _Sensitivity.Value;
				time = _Time.Value * pi2;
			}
			
			return base.ValidateComponent2 (renderer, device, groups);
		}
		
		protected override string VertexShaderSource { get { return GetSourceFromResource("Nodes.Shader.Noise.VertexNoise.vsh"); } }
		protected override string VertexShaderEntry { get { return "main"; } }
		protected override Version VertexShaderVersion { get { return new Version(1, 1); } }
		protected override string VertexShaderProfile { get { return "vs_1_1"; } }

		/// <summary>
		/// The pixel stage uses the SpecularLight pixel shader resource.
		/// </summary>
		protected override string PixelShaderSource { get { return GetSourceFromResource("Nodes.Shader.Lighting.SpecularLight.psh"); } }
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
			VertexNoise vertexNoise;
			public ABS(VertexNoise vertexNoise)
				: base(vertexNoise)
			{
				this.vertexNoise = vertexNoise;
			}

			protected override SMT RequiredTransformation
			{
				get { return SMT.None; }
			}

			protected override void OnTransformationChanged(SMT invalidSMT, VDevice device)
			{
			}

			/// <summary>
			/// setupDone marks a Setup that got past the Inactive check; defaultTexSet marks an
			/// override texture stage that Restore must pop.
			/// </summary>
			bool setupDone;
			bool defaultTexSet;
			ExtraShaderPara oldExtra = new ExtraShaderPara();
			protected override bool Setup(VRenderer renderer, VDevice device, VRenderContext context)
			{
				setupDone = false;

				if (Inactive)
					return true;

				device.GfxState.SaveExtra(ref oldExtra);
				device.GfxState.ShaderControl = ShaderControlMode.Full;
				device.GfxState.SpecialShader = SpecialShaderMode.VertexNoise;

				// An override stage is pushed only when stage 0 holds no simple texture; there is
				// no default-texture branch here.
				if (!device.VRS.Texture.IsSimpleTextureOnTop(0))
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
				// Runs only after a completed Setup; the shader is popped before the saved extra
				// parameters are put back.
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

			/// <summary>
			/// Fifteen constant vectors reused on every call: rows 0 to 6 carry transform and noise
			/// data, rows 7 to 14 lighting and material.
			/// </summary>
			Vector4[] psdata = new Vector4[15];
			protected override void ApplyShader(VDevice device)
			{
				if (setupDone)
				{
					// special shader mode
					Matrix worldView = GetCurrentAbsMatrix(SMT.WorldView, device);
					Matrix textureMapping = device.VRS.Texture.GetTopMapping();

					// Rows 0 to 2 are the world-view columns with translation in w (M41 to M43).
					// Rows 3 and 4 hold only the 3x3 part of the texture mapping's first two
					// columns.
					psdata[0].Set(worldView.M11, worldView.M21, worldView.M31, worldView.M41);
					psdata[1].Set(worldView.M12, worldView.M22, worldView.M32, worldView.M42);
					psdata[2].Set(worldView.M13, worldView.M23, worldView.M33, worldView.M43);

					psdata[3].Set(textureMapping.M11, textureMapping.M21, textureMapping.M31, 0);
					psdata[4].Set(textureMapping.M12, textureMapping.M22, textureMapping.M32, 0);

					// Row 5 is frequency with sensitivity in w; row 6 is the scaled amplitude with
					// the 2π-scaled time in w.
					psdata[5].Set(ref vertexNoise.frequency, vertexNoise.sensitivity);
					psdata[6].Set(ref vertexNoise.amplitude, vertexNoise.time);

					Zalrafen.Kernel.Engine.Vector3 cDiffuse = new Zalrafen.Kernel.Engine.Vector3(), cAmbient = new Zalrafen.Kernel.Engine.Vector3(), cSpecular = new Zalrafen.Kernel.Engine.Vector3(), lightDir = new Zalrafen.Kernel.Engine.Vector3();
					// With no light on top, direction (0, 0, 1) with white diffuse and specular is
					// used instead.
					if (!device.VRS.Lights.GetTopLightColorAndDir(ref cDiffuse, ref cAmbient, ref cSpecular, ref lightDir))
					{
						lightDir.Set(0, 0, 1);
						cDiffuse = cSpecular = System.Drawing.Color.White;
					}
					// The light direction is transformed as a normal by the view matrix, so
					// translation is ignored, and then negated.
					SlimDX.Vector3 worldLightDir = SlimDX.Vector3.TransformNormal(lightDir.ToSlim(), GetCurrentAbsMatrix(SMT.View, device)) * -1;

					Color4 cEmissive = new Color4(), cAmbientMat = new Color4(), cDiffuseMat = new Color4(), cSpecularMat = new Color4();
					float Power = 0;
					bool hasMat = device.VRS.Material.GetTopMaterial(ref cEmissive, ref cAmbientMat, ref cDiffuseMat, ref cSpecularMat, ref Power);
					float matAlpha = device.VRS.Material.GetTopAlpha();

					// Power doubles as a flag. It is -1 when there is no material or specular is
					// disabled on top; otherwise it is the material power divided by 5, so 20
					// becomes 4.
					if (!hasMat || !device.VRS.MaterialOptions.TopSpecularEnabled())
						Power = -1;
					else
						Power = Power / 5;

					// Rows 7 to 14 hold light direction, material diffuse, material ambient with
					// material alpha in w, emissive, material specular with Power in w, then light
					// ambient, diffuse and specular.
					psdata[7].Set(ref worldLightDir, 0);
					psdata[8].Set(ref cDiffuseMat, 0);
					psdata[9].Set(ref cAmbientMat, matAlpha);
					psdata[10].Set(ref cEmissive, 0);
					psdata[11].Set(ref cSpecularMat, Power);
					psdata[12].Set(ref cAmbient, 0);
					psdata[13].Set(ref cDiffuse, 0);
					psdata[14].Set(ref cSpecular, 0);

					device.GfxState.SetExtraPara(psdata, 7, 8);
				}
			}
			protected override ShaderType GetShaderType
			{
				// Reports no shader when Setup returned early for an Inactive node.
				get { return setupDone ? ShaderType.VertexPixel : ShaderType.None; }
			}
		}
		#endregion

		#region IManagedCategories Members
		/// <summary>
		/// Listing order of the property categories; GetSortedCats returns this same shared array
		/// each time.
		/// </summary>
		[System.ComponentModel.Localizable(false)]
		static readonly string[] SORTED = new[] { "Frequency", "Amplitude", "Sensitivity", "Time", "State" };

		public bool CanSort
		{
			get { return true; }
		}

		public string[] GetSortedCats()
		{
			return SORTED;
		}

		public string[] GetDefaultCollapsed()
		{
			return null;
		}
		#endregion
	}
}
