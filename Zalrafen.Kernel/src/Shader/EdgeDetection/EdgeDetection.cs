/*
 * Defines an edge-detection shader node whose scale, pixel size and edge colour are kept as group
 * A parameters, saved and loaded in a fixed order, and copied into plain fields when group A is
 * validated. A nested render-side class reads those fields. Its Setup switches the device to the
 * edge shader only when texture stage 0 has a simple texture on top, ApplyShader then packs the
 * texture mapping and the parameters into four vectors, and Restore undoes the setup. The
 * setupDone flag, cleared at the start of each Setup, gates ApplyShader, Restore and the reported
 * shader type, so an inactive node or a stage without a simple texture renders without the shader.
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

namespace Zalrafen.Shader.EdgeDetection
{
	[MetaData]
	public class EdgeDetection : ShaderBaseSingleLinkable, IManagedCategories
	{

#region Variables
		/// <summary>
		/// Parameter objects registered under group A; Deserialize replaces the instances the
		/// constructor creates here.
		/// </summary>
		protected VSingle _Scale = null;
		protected VSingle _Pixelsize = null;
		private VColor _EdgeColor = null;

		/// <summary>
		/// Plain copies refreshed by ValidateComponent2 and read by the nested class during
		/// ApplyShader, so a parameter change only reaches the shader after group A has been
		/// validated.
		/// </summary>
		float scale = 0;
		float pixelsize = 0;
		Color4 edgeColor;

		protected override BGroup InputGroups { get { return base.InputGroups | BGroup.A; } }
#endregion

#region Setup
		public EdgeDetection(VSite site, string name) : base(site, name)
		{
			_Scale = new VSingle(BGroup.A, this, 4f);
			_Pixelsize = new VSingle(BGroup.A, this, 3);
			_EdgeColor = new VColor(BGroup.A, this, Color.White);

			_Scale.Favored = true;
			_Pixelsize.Favored = true;
			_EdgeColor.Favored = true;
		}

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer,context);
			// The version and the three writes must stay in the order Deserialize reads them back.
			serializer.WriteVersion(1);
			serializer.Write(_Scale);
			serializer.Write(_Pixelsize);
			serializer.Write(_EdgeColor);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer,context);
			deserializer.ReadVersion(1);
			_Scale =  (VSingle) deserializer.ReadObject();
			_Pixelsize =  (VSingle) deserializer.ReadObject();
			_EdgeColor =  (VColor) deserializer.ReadObject();
		}
#endregion

#region Property Provider
		/// <summary>
		/// Edge Scale
		/// </summary>
		[VCategory("Edge"),DefaultValue(4f), MinMax(float.MinValue,float.MaxValue,1)]
		public float Scale { get { return _Scale.Value; } set { _Scale.SetValue(value);} }

		/// <summary>
		/// Pixelsize
		/// </summary>
		[VCategory("Edge"),DefaultValue(3f), MinMax(float.MinValue,float.MaxValue,1)]
		public float Pixelsize { get { return _Pixelsize.Value; } set { _Pixelsize.SetValue(value);} }

		/// <summary>
		/// EdgeColor.
		/// </summary>
		[VCategory("Edge"),DefaultValue(typeof(System.Drawing.Color), "White"),WithAlpha(false),VBindable]
		public System.Drawing.Color EdgeColor { get { return _EdgeColor.Value; } set { _EdgeColor.SetValue(value);} }
#endregion

#region Input Validation
		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if((groups & BGroup.A) != 0)
			{
				scale = _Scale.Value;
				// The stored value is divided by 1000 before it reaches the shader, so the default
				// 3 becomes 0.003.
				pixelsize = _Pixelsize.Value/1000F;
				edgeColor = new Color4(_EdgeColor.Value);
			}

			return base.ValidateComponent2(renderer, device, groups);
		}
#endregion

#region Shader
		protected override string VertexShaderSource { get { return ShaderBase.GetSourceFromResource("Nodes.Shader.EdgeDetection.EdgeDetection.vsh"); } }
		protected override string VertexShaderEntry { get { return "main";}}
		protected override System.Version VertexShaderVersion { get { return new System.Version(1,1);}}
		protected override string VertexShaderProfile { get { return "vs_1_1";}}

		protected override string PixelShaderSource { get { return ShaderBase.GetSourceFromResource("Nodes.Shader.EdgeDetection.EdgeDetection.psh"); } }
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
		private static string[] SORTED = new string[] { "Edge", "State" };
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
			private EdgeDetection edge;


			public ABS(EdgeDetection edge) : base(edge)
			{
				this.edge = edge;
			}

			protected override SMT RequiredTransformation { get { return SMT.None;}}

			protected override void OnTransformationChanged(SMT invalidSMT, VDevice device){}

			ExtraShaderPara oldExtra = new ExtraShaderPara();

			/// <summary>
			/// Four constant vectors rebuilt on every ApplyShader: two mapping columns, the edge
			/// colour, then scale and pixel size.
			/// </summary>
			Vector4[] psdata = new Vector4[4];

			private bool setupDone = false;

			protected override bool Setup(VRenderer renderer, VDevice device, VRenderContext context)
			{
				setupDone = false;

				if(Inactive)
					return true;

				// Without a simple texture on stage 0 nothing is changed and Setup still returns
				// true, so rendering goes on without the effect.
				if(device.VRS.Texture.IsSimpleTextureOnTop(0))
				{
					device.GfxState.SaveExtra(ref oldExtra);
					device.GfxState.ShaderControl = ShaderControlMode.Shader;
					device.GfxState.SpecialShader = SpecialShaderMode.VS1_TransformTextureGenerateCoordinatesFromPositionPS2_Edge;

					device.VRS.Shader.Setup(this);

					setupDone = true;
				}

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
					Matrix m = device.VRS.Texture.GetTopMapping();

					// Each vector takes one column of the top texture mapping, first three entries
					// only, with a zero fourth component.
					psdata[0].Set(m.M11, m.M21, m.M31, 0);
					psdata[1].Set(m.M12, m.M22, m.M32, 0);
					psdata[2].Set(ref edge.edgeColor);
					psdata[3].Set(edge.scale, edge.pixelsize, 0, 0);

					// The two counts, 2 and 2, match the two mapping vectors followed by the two
					// parameter vectors.
					device.GfxState.SetExtraPara(psdata, 2, 2);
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
