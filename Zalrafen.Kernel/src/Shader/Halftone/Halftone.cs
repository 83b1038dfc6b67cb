/*
 * Defines a halftone shader node with dot size, stride, saturation and softness values and two
 * switches, all kept as group A parameters, serialized in a fixed order and copied into plain
 * fields on group A validation. The nested render-side class always applies the halftone shader
 * when active; if texture stage 0 has no simple texture on top it first pushes an override stage
 * and records that in textureReset. ApplyShader packs the texture mapping and the parameters into
 * four vectors, and Restore undoes the extra state, the shader and, when recorded, the texture
 * stage. The vertex shader resource is the one the edge-detection node also loads.
 */
using System.Drawing;
using System.Runtime.Serialization;
using SlimDX;
using SD = System.Drawing;
using System.ComponentModel;

using Zalrafen.Kernel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Remoting;

using Vector4 = Zalrafen.Kernel.Engine.Vector4;

namespace Zalrafen.Shader.Halftone
{
	[MetaData]
	public class Halftone : ShaderBaseSingleLinkable, IManagedCategories
	{

#region Variables
		protected VSingle _DotSize = null;
		protected VSingle _Stride = null;
		protected VSingle _Saturation = null;

		protected VBoolean _ScaleDots = null;
		protected VBoolean _SoftDots = null;
		protected VSingle _Softness = null;

		float dotSize = 0;
		float stride = 0;
		float saturation = 0;

		/// <summary>
		/// Plain copies read by ApplyShader; dotSize and stride hold the scaled values, not the
		/// property values.
		/// </summary>
		float softness = 0;
		bool scaleDots = false;
		bool softDots = false;

		protected override BGroup InputGroups { get { return base.InputGroups | BGroup.A; } }
#endregion

#region Setup
		public Halftone(VSite site, string name) : base(site, name)
		{
			_DotSize = new VSingle(BGroup.A, this, 1f);
			_Stride = new VSingle(BGroup.A, this, 2f);
			_Saturation = new VSingle(BGroup.A, this, 1f);
			_Softness = new VSingle(BGroup.A, this, 1f);

			_ScaleDots = new VBoolean(BGroup.A, this, false);
			_SoftDots = new VBoolean(BGroup.A, this, false);

			_DotSize.Favored = true;
			_Stride.Favored = true;

			_ScaleDots.Favored = true;
			_SoftDots.Favored = true;
		}

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer,context);
			serializer.WriteVersion(1);
			serializer.Write(_DotSize);
			serializer.Write(_Stride);
			serializer.Write(_Saturation);

			// Softness is written before the two switches, unlike the field order; Deserialize
			// reads them in this same order.
			serializer.Write(_Softness);
			serializer.Write(_ScaleDots);
			serializer.Write(_SoftDots);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer,context);
			deserializer.ReadVersion(1);
			_DotSize =  (VSingle) deserializer.ReadObject();
			_Stride =  (VSingle) deserializer.ReadObject();
			_Saturation =  (VSingle) deserializer.ReadObject();

			_Softness =  (VSingle) deserializer.ReadObject();
			_ScaleDots =  (VBoolean) deserializer.ReadObject();
			_SoftDots =  (VBoolean) deserializer.ReadObject();
		}
#endregion

#region Property Provider
		/// <summary>
		/// Size of the dots
		/// </summary>
		[VCategory("Halftone"),System.ComponentModel.DefaultValue(1F), MinMax(0f,float.MaxValue,0.1f),Zalrafen.Kernel.CModel.Sort(1,0)]
		public float DotSize { get { return _DotSize.Value; } set { _DotSize.SetValue(value);} }

		/// <summary>
		/// Distance between dots
		/// </summary>
		[VCategory("Halftone"),System.ComponentModel.DefaultValue(2F), MinMax(0f,float.MaxValue,0.1f),Zalrafen.Kernel.CModel.Sort(2,0)]
		public float Stride { get { return _Stride.Value; } set { _Stride.SetValue(value);} }

		/// <summary>
		/// Color saturation
		/// </summary>
		[VCategory("Halftone"),System.ComponentModel.DefaultValue(1F), MinMax(float.MinValue,float.MaxValue,1),Zalrafen.Kernel.CModel.Sort(3,0)]
		public float Saturation { get { return _Saturation.Value; } set { _Saturation.SetValue(value);} }

		/// <summary>
		/// Should the dots be scaled
		/// </summary>
		[VCategory("Softness"),System.ComponentModel.DefaultValue(false),Zalrafen.Kernel.CModel.Sort(1,0)]
		public bool ScaleDots { get { return _ScaleDots.Value; } set { _ScaleDots.SetValue(value);} }

		/// <summary>
		/// Should the dots be soft
		/// </summary>
		[VCategory("Softness"),System.ComponentModel.DefaultValue(false),Zalrafen.Kernel.CModel.Sort(2,0)]
		public bool SoftDots { get { return _SoftDots.Value; } set { _SoftDots.SetValue(value);} }

		/// <summary>
		/// Softness of the dots
		/// </summary>
		[VCategory("Softness"),System.ComponentModel.DefaultValue(1F),MinMax(float.MinValue,float.MaxValue,0.1F),Zalrafen.Kernel.CModel.Sort(3,0)]
		public float Softness { get { return _Softness.Value; } set { _Softness.SetValue(value);} }

#endregion

#region Input Validation
		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if((groups & BGroup.A) != 0)
			{
				// Dot size and stride are divided by 100, so the defaults 1 and 2 reach the shader
				// as 0.01 and 0.02; saturation and softness pass unchanged.
				dotSize = _DotSize.Value / 100f;
				stride =  _Stride.Value / 100f;
				saturation = _Saturation.Value;
				softness = _Softness.Value;
				scaleDots = _ScaleDots.Value;
				softDots = _SoftDots.Value;


			}

			return base.ValidateComponent2(renderer, device, groups);
		}
#endregion

#region Shader
		/// <summary>
		/// Loads the vertex shader from the edge-detection resource, paired with a halftone pixel
		/// shader.
		/// </summary>
		protected override string VertexShaderSource { get { return ShaderBase.GetSourceFromResource("Nodes.Shader.EdgeDetection.EdgeDetection.vsh"); } }
		protected override string VertexShaderEntry { get { return "main";}}
		protected override System.Version VertexShaderVersion { get { return new System.Version(1,1);}}
		protected override string VertexShaderProfile { get { return "vs_1_1";}}

		protected override string PixelShaderSource { get { return ShaderBase.GetSourceFromResource("Nodes.Shader.Halftone.Halftone.psh"); } }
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
		private static string[] SORTED = new string[] { "Halftone", "Softness", "State" };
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
			private Halftone halftone;

			public ABS(Halftone halftone) : base(halftone)
			{
				this.halftone = halftone;
			}

			protected override SMT RequiredTransformation { get { return SMT.None;}}

			protected override void OnTransformationChanged(SMT invalidSMT, VDevice device){}

			ExtraShaderPara oldExtra = new ExtraShaderPara();

			/// <summary>
			/// Four vectors: two texture mapping columns, the four scalar values, then the two
			/// switches as 1 or 0.
			/// </summary>
			Vector4[] psdata = new Vector4[4];

			private bool setupDone = false;
			/// <summary>
			/// Set when Setup pushes the override texture stage; Restore pops that stage only when
			/// setup completed and this is set, then clears it.
			/// </summary>
			private bool textureReset = false;

			protected override bool Setup(VRenderer renderer, VDevice device, VRenderContext context)
			{
				setupDone = false;

				if(Inactive)
					return true;

				// If stage 0 does not have a simple texture on top, an override stage is pushed,
				// which Restore pops, and the shader runs either way.
				if(!device.VRS.Texture.IsSimpleTextureOnTop(0))
				{
					device.VRS.Texture.Setup(VTextureStage.Override);
					textureReset = true;
				}

				// Saved after any texture override is pushed and before the shader mode is
				// changed.
				device.GfxState.SaveExtra(ref oldExtra);
				device.GfxState.ShaderControl = ShaderControlMode.Shader;
				device.GfxState.SpecialShader = SpecialShaderMode.VS1_TransformTextureGenerateCoordinatesFromPositionPS2_Halftone;

				device.VRS.Shader.Setup(this);

				setupDone = true;
				return true;
			}

			protected override void Restore(VRenderer renderer, VDevice device, VRenderContext context)
			{
				if(setupDone)
				{
					// The texture stage is popped last, after the extra state and the shader are
					// restored.
					device.GfxState.RestoreExtra(ref oldExtra);
					device.VRS.Shader.Restore();
					if(textureReset)
					{
						device.VRS.Texture.Restore();
						textureReset = false;
					}
				}
			}

			protected override void ApplyShader(VDevice device)
			{
				if(setupDone)
				{
					Matrix m = device.VRS.Texture.GetTopMapping();

					// Only the first three entries of the first two mapping columns are used, each
					// with a zero fourth component.
					psdata[0].Set(m.M11, m.M21, m.M31, 0);
					psdata[1].Set(m.M12, m.M22, m.M32, 0);

					psdata[2].Set(halftone.dotSize, halftone.stride, halftone.saturation, halftone.softness);
					// The booleans become 1 or 0 so they can travel in a float vector; for example
					// ScaleDots on and SoftDots off gives (1, 0, 0, 0).
					psdata[3].Set(halftone.scaleDots?1:0, halftone.softDots?1:0, 0, 0);

					// The counts 2 and 2 match the two mapping vectors and the two parameter
					// vectors.
					device.GfxState.SetExtraPara(psdata, 2, 2);
				}
			}

			protected override ShaderType GetShaderType
			{
				get
				{
					// Reports no shader unless the last Setup ran to completion, so an inactive
					// node takes no shader path.
					if(!setupDone)
						return ShaderType.None;

					return ShaderType.VertexPixel;
				}
			}
		}
#endregion

	}
}
