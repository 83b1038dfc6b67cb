/*
 * A shader node that displaces normal-textured geometry in a vs_1_1 vertex shader. The
 * displacement is driven by per-axis frequency and amplitude, a sensitivity and a time value, and
 * the geometry is shaded with a ps_2_0 pixel shader taken from the lighting resources. The eight
 * values live in VSingle properties. Serialization writes them in a fixed order, and validation
 * scales them into cached fields whenever Input1 is flagged. The node also gives the property grid
 * its category order. The nested ABS declares the constant layouts for both shaders; per draw,
 * Setup binds texture stage 0 and the shader, and Restore then undoes them using the flags Setup
 * set.
 */
namespace Zalrafen.Shader.Noise
{
	#region Using Directives
	
	using System;
	using System.ComponentModel;
	using System.Drawing.Imaging;
	using System.Runtime.Serialization;

	using Microsoft.DirectX;
	using Microsoft.DirectX.Direct3D;

	using Zalrafen.Kernel;
	using Zalrafen.Kernel.CModel;
	using Zalrafen.Kernel.IO;
	using Zalrafen.Kernel.Mth;
	using Zalrafen.Kernel.Sys;
	using Zalrafen.Kernel.Gfx;

	#endregion
	
	[ClassIcon("Icons.VertexNoise.png","Zalrafen.Nodes.Design")]
	[VToolBoxItem("VertexNoise", "VertexNoise", "Icons.VertexNoise.png", "Zalrafen.Nodes.Design")]
	[Category("Shader")]
	public class VertexNoise : ShaderBaseSingleLinkable, Zalrafen.Kernel.CModel.IManagedCategories
	{
		/// <summary>
		/// With GetDefaultCollapsed and GetSortedCats this answers the property grid: sorting is
		/// enabled, GetDefaultCollapsed returns null, and GetSortedCats gives the category order,
		/// which matches the Category attributes on the properties below.
		/// </summary>
		public bool CanSort { get {return true;} }

		public string[] GetDefaultCollapsed()
		{
			return null;
		}

		public string[] GetSortedCats()
		{
			return new string[] { "Frequency", "Amplitude", "Sensitivity", "Time", "State" };
		}

		/// <summary>
		/// Adding Input1 lets ValidateComponent2 see that flag in its groups and recompute the
		/// cached values.
		/// </summary>
		protected override BGroup InputGroups
		{ get { return base.InputGroups | BGroup.Input1;} }
		protected VSingle _FrequencyX;
		protected VSingle _FrequencyY;
		protected VSingle _FrequencyZ;
		protected VSingle _AmplitudeX;
		protected VSingle _AmplitudeY;
		protected VSingle _AmplitudeZ;
		protected VSingle _Sensitivity;
		protected VSingle _Time;

		#region Serialization

		protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Serialize(serializer, context);
			// The eight values follow version 1 in frequency, amplitude, sensitivity, time order.
			// Deserialize reads them back in exactly that order, so a reordering in one method
			// must be mirrored in the other.
			serializer.WriteVersion(1);
			serializer.Write(this._FrequencyX);
			serializer.Write(this._FrequencyY);
			serializer.Write(this._FrequencyZ);
			serializer.Write(this._AmplitudeX);
			serializer.Write(this._AmplitudeY);
			serializer.Write(this._AmplitudeZ);
			serializer.Write(this._Sensitivity);
			serializer.Write(this._Time);
		}
		
		protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);
			this._FrequencyX	   = (VSingle)deserializer.ReadObject();
			this._FrequencyY	   = (VSingle)deserializer.ReadObject();
			this._FrequencyZ	   = (VSingle)deserializer.ReadObject();
			this._AmplitudeX	   = (VSingle)deserializer.ReadObject();
			this._AmplitudeY	   = (VSingle)deserializer.ReadObject();
			this._AmplitudeZ	   = (VSingle)deserializer.ReadObject();
			this._Sensitivity	   = (VSingle)deserializer.ReadObject();
			this._Time	   = (VSingle)deserializer.ReadObject();
		}

		#endregion

		[DefaultValue(1f)]
		[Category("Frequency")]
		public float FrequencyX
		{ 
			get { return this._FrequencyX.Value; }
			set { this._FrequencyX.SetValue(value); ; }
		}

		[DefaultValue(1f)]
		[Category("Frequency")]
		public float FrequencyY
		{ 
			get { return this._FrequencyY.Value; }
			set { this._FrequencyY.SetValue(value); ; }
		}

		[DefaultValue(1f)]
		[Category("Frequency")]
		public float FrequencyZ
		{ 
			get { return this._FrequencyZ.Value; }
			set { this._FrequencyZ.SetValue(value); ; }
		}

		[DefaultValue(1f)]
		[Category("Amplitude")]
		public float AmplitudeX
		{ 
			get { return this._AmplitudeX.Value; }
			set { this._AmplitudeX.SetValue(value); ; }
		}

		[DefaultValue(1f)]
		[Category("Amplitude")]
		public float AmplitudeY
		{ 
			get { return this._AmplitudeY.Value; }
			set { this._AmplitudeY.SetValue(value); ; }
		}

		[DefaultValue(1f)]
		[Category("Amplitude")]
		public float AmplitudeZ
		{ 
			get { return this._AmplitudeZ.Value; }
			set { this._AmplitudeZ.SetValue(value); ; }
		}

		[DefaultValue(1f)]
		[Category("Sensitivity")]
		public float Sensitivity
		{ 
			get { return this._Sensitivity.Value; }
			set { this._Sensitivity.SetValue(value); ; }
		}
		/// <summary>
		/// Cached shader-ready copies, filled by ValidateComponent2 rather than on each property
		/// change.
		/// </summary>
		Microsoft.DirectX.Vector3 frequency;
		Microsoft.DirectX.Vector3 amplitude;
		float sensitivity;

		[DefaultValue(0f)]
		[Category("Time")]
		public float Time
		{ 
			get { return this._Time.Value; }
			set { this._Time.SetValue(value); ; }
		}
		float time;
		const float pi2 = (float)(Math.PI * 2);

		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if((groups & BGroup.Input1) != 0)
			{
				frequency.X = this._FrequencyX.Value;
				frequency.Y = this._FrequencyY.Value;
				frequency.Z = this._FrequencyZ.Value;
				// Amplitudes are divided by 10 before caching, so an AmplitudeX of 1 becomes 0.1
				// and an AmplitudeX of 5 becomes 0.5.
				amplitude.X = this._AmplitudeX.Value / 10.0f;
				amplitude.Y = this._AmplitudeY.Value / 10.0f;
				amplitude.Z = this._AmplitudeZ.Value / 10.0f;
				sensitivity = this._Sensitivity.Value;
				// Time is multiplied by 2π: Time 0.5 gives about 3.1416 and Time 1 gives about
				// 6.2832.
				time = this._Time.Value * pi2;
			}
			return base.ValidateComponent2 (renderer, device, groups);
		}

		protected override VVertexType VertexType
		{
			get {return VVertexType.NormalTextured;}
		}

		protected override string VertexShaderSource
		{
			get {return GetSourceFromResource("Shader.Noise.VertexNoise.vsh");}
		}

		protected override string VertexShaderEntry
		{
			get {return "main";}
		}

		protected override Version VertexShaderVersion
		{
			get {return new Version(1 ,1);}
		}

		protected override string VertexShaderProfile
		{
			get {return "vs_1_1";}
		}

		protected override string PixelShaderSource 
		{
			// The pixel shader source is the lighting resource, not one stored under the Noise
			// folder.
			get {return GetSourceFromResource("Shader.Lighting.SpecularLight.psh");}

		}

		protected override string PixelShaderEntry
		{
			get {return "main";}
		}

		protected override Version PixelShaderVersion
		{
			get {return new Version(2 ,0);}
		}

		protected override string PixelShaderProfile
		{
			get {return "ps_2_0";}
		}

		protected override AbsNodeBase CreateAbsNode()
		{
			return base.CreateAbsNode();
		}

		protected override AbsShader CreateAbsShaderNode()
		{
			return new ABS(this);
		}

		class ABS : AbsShader
		{
			internal struct PS_CONSTANTS 
			{
	            public Microsoft.DirectX.Direct3D.ColorValue MaterialAmbient;
	            public Microsoft.DirectX.Direct3D.ColorValue MaterialDiffuse;
	            public Microsoft.DirectX.Direct3D.ColorValue MaterialEmmisive;
	            public Microsoft.DirectX.Direct3D.ColorValue MaterialSpecular;

	            public Microsoft.DirectX.Direct3D.ColorValue LightAmbient;
	            public Microsoft.DirectX.Direct3D.ColorValue LightDiffuse;
	            public Microsoft.DirectX.Direct3D.ColorValue LightSpecular;
				/// <summary>
				/// Seven four-float colors take 112 bytes, and SpecSharpness, withTexture and the
				/// two dummies fill one last four-float group, for 128 bytes in all.
				/// </summary>
				public float SpecSharpness;
				
				private float withTexture;

				/// <summary>
				/// Write-only; it stores the flag as 1 or 0 in a float because the block carries
				/// only floats.
				/// </summary>
				public bool WithTexture { set { this.withTexture = value ? 1 : 0; } }

				private float _dummy1;
				private float _dummy2;

			}

			internal struct VS_CONSTANTS 
			{
	            public Microsoft.DirectX.Matrix WorldView;
	            public Microsoft.DirectX.Matrix WorldViewProj;
	            /// <summary>
	            /// Each Vector3 is followed by a private float, so Frequency, Amplitude and
	            /// LightDirection each fill a four-float group. Time, Sensitivity and the two extra
	            /// floats fill one more group, giving 128 + 48 + 16 = 192 bytes.
	            /// </summary>
	            public Microsoft.DirectX.Vector3 Frequency;
	            private float _Frequency;
	            public Microsoft.DirectX.Vector3 Amplitude;
	            private float _Amplitude;
	            public Microsoft.DirectX.Vector3 LightDirection;
	            private float _LightDirection;
				public float Time;
				public float Sensitivity;
				
				private float _Time2;
				private float _Time3;

				/// <summary>
				/// Transforms LightDirection in place by m as a direction, ignoring translation,
				/// and then negates it; with m the identity, (0, -1, 0) becomes (0, 1, 0).
				/// </summary>
				public void TransformLightDirection(Microsoft.DirectX.Matrix m)
				{
					this.LightDirection.TransformNormal(m);
					this.LightDirection *= -1;
				}
			}
			
			private PS_CONSTANTS psc;
			private VS_CONSTANTS vsc;

			private VertexNoise vertexNoise;
			private bool setupDone = false;
			
			private bool defaultTexSet = false;

			public ABS(VertexNoise vertexNoise) : base(vertexNoise)
			{
				this.vertexNoise = vertexNoise;
				psc = new PS_CONSTANTS();
				vsc = new VS_CONSTANTS();
			}

			protected override SMT RequiredTransformation
			{
				get {return SMT.None;}
			}
			
			protected override void OnTransformationChanged(SMT invalidSMT)
			{
			}
			
			protected override int TextureCoordinateCount()
			{
				return 5;
			}

			protected override bool Setup(VRenderer renderer, VDevice device, VRenderContext context)
			{
				setupDone = false;
				// An inactive node returns true with setupDone false, so Restore does nothing.
				if(Inactive) return true;
				if(vertexNoise.shaderValid)
				{
					// No default texture is bound here. Stage 0 is cleared unless it already holds
					// a simple texture, and defaultTexSet tells Restore to pop that change.
					if(!device.VRS.Texture.IsSimpleTextureOnTop(0))
					{
						device.VRS.Texture.Setup(0, null);					
						defaultTexSet = true;
					}
					
					device.VRS.Shader.Setup(this);
					setupDone = true;
				}
				// Returns true on every path, even when the shader is not valid.
				return true;
			}
			
			protected override void Restore(VRenderer renderer, VDevice device, VRenderContext context)
			{
				// Undoes only what Setup did: nothing if Setup stopped early, the texture only if
				// Setup pushed one, and then the shader.
				if(setupDone)
				{
					if(defaultTexSet)
					{
						device.VRS.Texture.Restore();					
						defaultTexSet = false;
					}
					device.VRS.Shader.Restore();
				}
			}

		}
		
	}
}
