/*
 * A shader node for geometry carrying normals, drawn with a vs_1_1 vertex shader and a ps_2_0
 * pixel shader loaded from embedded resources. It exposes a single Reflectivity percentage in the
 * Input1 group and serializes it under version 1. The nested ABS declares the constant layouts for
 * both shaders and holds one clamp-addressed sampler shared by every instance. Per draw, Setup
 * binds stage 0 and the shader, and Restore undoes them using the flags Setup set.
 */
namespace Zalrafen.Shader.Reflections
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
	[ClassIcon("Icons.SimpleReflection.png","Zalrafen.Nodes.Design")]
	[VToolBoxItem("SimpleReflection", "SimpleReflect", "Icons.SimpleReflection.png", "Zalrafen.Nodes.Design")]
	[Category("Shader")]
	[EditorBrowsable(EditorBrowsableState.Advanced)]
	public class SimpleReflection : ShaderBaseSingleLinkable
	{
		protected override BGroup InputGroups
		{ get { return base.InputGroups | BGroup.Input1;} }
		protected VSingle _Reflectivity;
		
		public SimpleReflection(VSite site, string name) : base(site, name)
		{
			// Starts at 50, matching DefaultValue; the editor bounds it to 0..100 in steps of 1
			// and shows it as a percentage.
			this._Reflectivity = new VSingle(BGroup.Input1, this, 50f);
			(this._Reflectivity as VProperty).Favored = true;
		}

		#region Serialization

		protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(1);
			// Deserialize reads version 1 and then this single value in the same order, so the two
			// methods must change together.
			serializer.Write(this._Reflectivity);
		}
		
		protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);
			this._Reflectivity	   = (VSingle)deserializer.ReadObject();
		}

		#endregion

		[Category("Reflectivity")]
		[DefaultValue(50f)]
		[MinMax(0f,100f,1f)]
		[Percentage()]
		public float Reflectivity
		{ 
			get { return this._Reflectivity.Value; }
			set { this._Reflectivity.SetValue(value); ; }
		}
		Microsoft.DirectX.Vector4 reflectivity;

		protected override VVertexType VertexType
		{
			get {return VVertexType.Normal;}
		}

		protected override string VertexShaderSource
		{
			get {return GetSourceFromResource("Shader.Reflections.SimpleReflection.vsh");}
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
			get {return GetSourceFromResource("Shader.Reflections.SimpleReflection.psh");}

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
	            public Microsoft.DirectX.Direct3D.ColorValue Diffuse;
	            /// <summary>
	            /// Reflectivity takes a whole Vector4, so the pixel block is two four-float groups,
	            /// 32 bytes.
	            /// </summary>
	            public Microsoft.DirectX.Vector4 Reflectivity;
			}

			internal struct VS_CONSTANTS 
			{
	            public Microsoft.DirectX.Matrix World;
	            public Microsoft.DirectX.Matrix WorldViewProj;
	            /// <summary>
	            /// CameraPos is padded with a private float to a full four-float group, making the
	            /// block 64 + 64 + 16 = 144 bytes.
	            /// </summary>
	            public Microsoft.DirectX.Vector3 CameraPos;
				private float _CameraPos;
			}
			
			/// <summary>
			/// Static, so one clamp-addressed sampler state is shared by all ABS instances.
			/// </summary>
			private static VSamplerState sampler = new VSamplerState {Address = TextureAddress.Clamp};

			private PS_CONSTANTS psc;
			private VS_CONSTANTS vsc;

			private SimpleReflection reflect;
			private bool setupDone = false;
			
			private bool defaultTexSet = false;

			public ABS(SimpleReflection reflect) : base(reflect)
			{
				this.reflect = reflect;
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
				return 2;
			}

			protected override bool Setup(VRenderer renderer, VDevice device, VRenderContext context)
			{
				setupDone = false;
				// An inactive node returns true with setupDone false, so Restore skips all undo
				// work.
				if(Inactive) return true;
				if(reflect.shaderValid)
				{
					// Stage 0 is kept when the default texture is on top or when it already holds
					// a cube texture. Anything else is cleared, and defaultTexSet tells Restore to
					// pop it.
					if(!device.VRS.Texture.IsDefaultOnTop && !device.VRS.Texture.IsCubeTextureOnTop(0))
					{
						device.VRS.Texture.Setup(0, null);					
						defaultTexSet = true;
					}
					
					
					device.VRS.Shader.Setup(this);
					setupDone = true;
				}
				return true;
			}
			
			protected override void Restore(VRenderer renderer, VDevice device, VRenderContext context)
			{
				// Pops the texture only if Setup pushed one, then restores the shader; when Setup
				// stopped early nothing is touched.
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
