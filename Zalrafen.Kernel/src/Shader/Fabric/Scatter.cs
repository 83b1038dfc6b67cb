/*
 * Defines a fabric shading node whose sheen colour, edginess, roughness and backscatter are kept
 * as group A parameters, serialized in a fixed order and copied into plain fields on group A
 * validation. Its nested render-side class switches the device to its shader on every active
 * Setup, with no texture check, saving the extra shader state first. ApplyShader then feeds the
 * shader eight vectors built from the world-view matrix, the top light, the top material and the
 * node's parameters, and Restore reverses the shader setup and restores the saved state. The
 * setupDone flag keeps an inactive node from applying, restoring or reporting a shader.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.Serialization;

using SlimDX;

using Zalrafen.Kernel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Remoting;

using SD = System.Drawing;
using Vector3 = Zalrafen.Kernel.Engine.Vector3;
using Vector4 = Zalrafen.Kernel.Engine.Vector4;

namespace Zalrafen.Shader.Fabric
{
	[MetaData]
	public class Scatter : ShaderBaseSingleLinkable, IManagedCategories
	{

#region Variables
		/// <summary>
		/// Only the sheen parameter is marked favored; the other three are plain group A
		/// parameters.
		/// </summary>
		private VColor _Sheen = null;

		protected VSingle _Edginess = null;
		protected VSingle _Roughness = null;
		protected VSingle _Backscatter = null;

		/// <summary>
		/// Copies taken in ValidateComponent2 so ApplyShader reads plain values; they keep their
		/// initial values until group A has been validated once.
		/// </summary>
		Color4 sheen;

		float edginess = 0;
		float roughness = 0;
		float backscatter = 0;

		protected override BGroup InputGroups { get { return base.InputGroups | BGroup.A; } }
#endregion

#region Setup
		public Scatter(VSite site, string name) : base(site, name)
		{
			_Sheen = new VColor(BGroup.A, this, SD.Color.Red);
			// Defaults are a red sheen, edginess 20, roughness and backscatter 0.1, matching the
			// DefaultValue attributes of the properties.
			_Edginess = new VSingle(BGroup.A, this, 20);
			_Roughness = new VSingle(BGroup.A, this, 0.1f);
			_Backscatter = new VSingle(BGroup.A, this, 0.1f);

			_Sheen.Favored = true;
		}

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer,context);
			// Deserialize reads the four objects back in this same order after checking version 1.
			serializer.WriteVersion(1);
			serializer.Write(_Sheen);
			serializer.Write(_Edginess);
			serializer.Write(_Roughness);
			serializer.Write(_Backscatter);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer,context);
			deserializer.ReadVersion(1);
			_Sheen =  (VColor) deserializer.ReadObject();
			_Edginess =  (VSingle) deserializer.ReadObject();
			_Roughness =  (VSingle) deserializer.ReadObject();
			_Backscatter =  (VSingle) deserializer.ReadObject();
		}
#endregion

#region Property Provider
		/// <summary>
		/// The material's sheen color
		/// </summary>
		[VCategory("Surface"),System.ComponentModel.DefaultValue(typeof(SD.Color), "Red"),WithAlpha(false),VBindable]
		public SD.Color Sheen { get { return _Sheen.Value; } set { _Sheen.SetValue(value);} }

		/// <summary>
		/// The material's edginess
		/// </summary>
		[VCategory("Surface"),System.ComponentModel.DefaultValue(20.0f), MinMax(float.MinValue,float.MaxValue,1)]
		public float Edginess { get { return _Edginess.Value; } set { _Edginess.SetValue(value);} }

		/// <summary>
		/// The material's roughness
		/// </summary>
		[VCategory("Surface"),System.ComponentModel.DefaultValue(0.1f), MinMax(float.MinValue,float.MaxValue,0.01f)]
		public float Roughness { get { return _Roughness.Value; } set { _Roughness.SetValue(value);} }

		/// <summary>
		/// The material's Backscattering
		/// </summary>
		[VCategory("Surface"),System.ComponentModel.DefaultValue(0.1f), MinMax(float.MinValue,float.MaxValue,0.01f)]
		public float Backscatter { get { return _Backscatter.Value; } set { _Backscatter.SetValue(value);} }
#endregion

#region Input Validation
		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if((groups & BGroup.A) != 0)
			{
				sheen= new Color4(_Sheen.Value);
				edginess = _Edginess.Value;
				roughness = _Roughness.Value;
				backscatter = _Backscatter.Value;
			}

			return base.ValidateComponent2(renderer, device, groups);
		}
#endregion

#region Shader
		protected override string VertexShaderSource { get { return ShaderBase.GetSourceFromResource("Nodes.Shader.Fabric.Velvet.vsh"); } }
		protected override string VertexShaderEntry { get { return "main";}}
		protected override System.Version VertexShaderVersion { get { return new System.Version(1,1);}}
		protected override string VertexShaderProfile { get { return "vs_1_1";}}

		protected override string PixelShaderSource { get { return ShaderBase.GetSourceFromResource("Nodes.Shader.Fabric.Velvet.psh"); } }
		protected override string PixelShaderEntry { get { return "main";}}
		protected override System.Version PixelShaderVersion { get { return new System.Version(2,0);}}
		protected override string PixelShaderProfile { get { return "ps_2_0";}}
#endregion

#region Managed Categories
		public bool CanSort { get { return true; } }

		public string[] GetDefaultCollapsed()
		{
			return null;
		}

		public string[] GetSortedCats()
		{
			return SORTED;
		}

		[Localizable(false)]
		private static string[] SORTED = new string[] { "Surface", "State" };
#endregion

#region Abs Node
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
			private Scatter scatter;


			public ABS(Scatter scatter) : base(scatter)
			{
				this.scatter = scatter;
			}

			protected override SMT RequiredTransformation { get { return SMT.None;}}

			protected override void OnTransformationChanged(SMT invalidSMT, VDevice device){}

			ExtraShaderPara oldExtra = new ExtraShaderPara();

			/// <summary>
			/// Eight vectors: three world-view columns, light direction, light colour, material
			/// colour with alpha, sheen, and the three scalar parameters.
			/// </summary>
			Vector4[] psdata = new Vector4[8];

			private bool setupDone = false;

			protected override bool Setup(VRenderer renderer, VDevice device, VRenderContext context)
			{
				// Cleared first so an inactive pass does not inherit the flag from an earlier
				// pass.
				setupDone = false;

				if(Inactive)
					return true;

				// The current extra shader state is saved before it is changed, and Restore puts
				// it back only when this setup completed.
				device.GfxState.SaveExtra(ref oldExtra);
				device.GfxState.ShaderControl = ShaderControlMode.Shader;
				device.GfxState.SpecialShader = SpecialShaderMode.VS1_TransformGenerateNormalsPS2_Velvet;

				device.VRS.Shader.Setup(this);

				setupDone = true;
				return true;
			}

			protected override void Restore(VRenderer renderer, VDevice device, VRenderContext context)
			{
				if(setupDone)
				{
					device.VRS.Shader.Restore();
					device.GfxState.RestoreExtra(ref oldExtra);
				}
			}

			protected override void ApplyShader(VDevice device)
			{
				if(setupDone)
				{
					// Each of the first three vectors holds one full column of the world-view
					// matrix, M41 to M43 included as the fourth components.
					Matrix mWV = GetCurrentAbsMatrix(AbsShader.SMT.WorldView, device);

					psdata[0].Set(mWV.M11, mWV.M21, mWV.M31, mWV.M41);
					psdata[1].Set(mWV.M12, mWV.M22, mWV.M32, mWV.M42);
					psdata[2].Set(mWV.M13, mWV.M23, mWV.M33, mWV.M43);

					Vector3 lightDir = new Vector3();
					device.VRS.Lights.GetTopLightPos(ref lightDir);
					Vector3 lightColor = device.VRS.Lights.GetTopLightDiffuseColor();

					Color4 ambient = device.VRS.Material.GetTopColor();
					float alpha = device.VRS.Material.GetTopAlpha();

					// Direction and colour get a zero w; the material colour carries the material
					// alpha as its fourth component.
					psdata[3].Set(ref lightDir, 0);
					psdata[4].Set(ref lightColor, 0);
					psdata[5].Set(ref ambient, alpha);
					psdata[6].Set(ref scatter.sheen);
					// Packed as backscatter, edginess, roughness, which differs from the order of
					// the properties.
					psdata[7].Set(scatter.backscatter, scatter.edginess, scatter.roughness, 0);

					// The counts 3 and 5 match the three matrix vectors and the five lighting,
					// material and parameter vectors that follow.
					device.GfxState.SetExtraPara(psdata, 3, 5);
				}
			}

			protected override ShaderType GetShaderType
			{
				get
				{
					if(!setupDone)
						return ShaderType.None;

					return ShaderType.VertexPixel;
				}
			}
		}
#endregion

	}
}
