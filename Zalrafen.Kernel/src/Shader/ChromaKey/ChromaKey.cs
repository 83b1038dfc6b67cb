/*
 * Exposes three keying parameters (hue, range and bright clip) and turns them into pixel-shader
 * constants. When group A is validated, the edited values are stored as fractions of a full turn
 * (hue and range) or kept as entered (bright clip). The nested ABS class does the per-render work:
 * Setup checks the top texture, saves extra graphics state and installs the shader. ApplyShader
 * packs the texture mapping and key values into three Vector4 constants. Restore undoes Setup only
 * when setupDone shows that Setup completed. The three values are serialized under version 1 in a
 * fixed order.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Native;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Tools;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Engine;

namespace Zalrafen.Shader.ChromaKey
{
	[MetaData]
	public class ChromaKey : ShaderBaseSingleLinkable, IManagedCategories
	{
		#region Variables + Const

		/// <summary>
		/// Values as the user edits them: hue and range in degrees, bright clip on a 0 to 1 scale,
		/// all in group A.
		/// </summary>
		protected VSingle _Hue;
		protected VSingle _Range;
		protected VSingle _BrightClip;

		/// <summary>
		/// Shader-ready copies, refreshed by ValidateComponent2 and read by ABS.ApplyShader through
		/// its chroma reference.
		/// </summary>
		private float hue;
		private float range;
		private float brightClip;

		#endregion

		#region InputGroups

		protected override BGroup InputGroups
		{
			get
			{
				// Adds group A, the group all three key parameters are created in, to the base
				// input groups.
				return base.InputGroups | BGroup.A;
			}
		}

		#endregion

		#region Init / Serialization

		public ChromaKey(VSite site, string name)
			: base(site, name)
		{
			// These defaults (hue 120, range 10, bright clip 0) match the DefaultValue attributes
			// on the properties below.
			_Hue = new VSingle(BGroup.A, this, 120);
			_Range = new VSingle(BGroup.A, this, 10);
			_BrightClip = new VSingle(BGroup.A, this, 0);
			_Hue.Favored = true;
			_Range.Favored = true;
			_BrightClip.Favored = true;
		}

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			// The fields follow the version marker in a fixed order, and Deserialize must read
			// them back in the same order.
			serializer.WriteVersion(1);
			serializer.Write(_Hue);
			serializer.Write(_Range);
			serializer.Write(_BrightClip);
		}
		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);
			_Hue = (VSingle)deserializer.ReadObject();
			_Range = (VSingle)deserializer.ReadObject();
			_BrightClip = (VSingle)deserializer.ReadObject();
		}
		#endregion

		#region Public IProps

		[VCategory("Key"), DefaultValue(120.0f), MinMax(0f, 360f, 1f), Sort(1, 0)]
		public float Hue
		{
			get { return _Hue.Value; }
			set { _Hue.SetValue(value); }
		}

		[VCategory("Key"), DefaultValue(10.0f), MinMax(0f, 180f, 1f), Sort(2, 0)]
		public float Range
		{
			get { return _Range.Value; }
			set { _Range.SetValue(value); }
		}

		[VCategory("Key"), DefaultValue(0.0f), MinMax(0f, 1f, 0.1f), Sort(3, 0)]
		public float BrightClip
		{
			get { return _BrightClip.Value; }
			set { _BrightClip.SetValue(value); }
		}

		#endregion

		protected override Zalrafen.Kernel.CModel.BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			// Only a group A change recomputes the constants. For example, hue 120 and range 10
			// give hue 0.3333 and range 0.02778.
			if ((groups & Zalrafen.Kernel.CModel.BGroup.A) != 0)
			{
				hue = _Hue.Value / 360.0f;
				range = _Range.Value / 360.0f;
				brightClip = _BrightClip.Value;
			}

			return base.ValidateComponent2(renderer, device, groups);
		}

		#region VertexShader

		protected override string VertexShaderSource { get { return ShaderBase.GetSourceFromResource("Nodes.Shader.EdgeDetection.EdgeDetection." + "vsh"); } }
		protected override string VertexShaderEntry { get { return "main"; } }
		protected override Version VertexShaderVersion { get { return new Version(1, 1); } }
		protected override string VertexShaderProfile { get { return "vs_1_1"; } }

		#endregion

		#region PixelShaderFields

		protected override string PixelShaderSource { get { return ShaderBase.GetSourceFromResource("Nodes.Shader.ChromaKey.ChromaKey." + "psh"); } }
		protected override string PixelShaderEntry { get { return "main"; } }
		protected override Version PixelShaderVersion { get { return new Version(2, 0); } }
		protected override string PixelShaderProfile { get { return "ps_2_0"; } }

		#endregion

		protected override AbsNodeBase CreateAbsNode()
		{
			return base.CreateAbsNode();
		}

		protected override AbsShader CreateAbsShaderNode()
		{
			return new ABS(this);
		}

		#region ABSClass

		class ABS : AbsShader
		{
			ChromaKey chroma;
			bool setupDone;

			ExtraShaderPara oldExtra = new ExtraShaderPara();
			Vector4[] psdata = new Vector4[3];

			public ABS(ChromaKey chroma)
				: base(chroma)
			{
				this.chroma = chroma;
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
				// Cleared first so that every early return below leaves Restore, ApplyShader and
				// GetShaderType inactive.
				setupDone = false;

				if (Inactive) return true;
				// Without a simple texture on top of stage 0 the shader is skipped. Returning true
				// with setupDone false turns Restore and ApplyShader into no-ops and makes
				// GetShaderType report None.
				if (device.VRS.Texture.IsSimpleTextureOnTop(0) == false)
				{
					VLog.Debug((IVComponent)Linkable, "Shader can't be applied - Simple Texture required");
					return true;
				}

				// State is saved before it is changed so Restore can put it back; the same
				// oldExtra instance is reused each time.
				device.GfxState.SaveExtra(ref oldExtra);
				device.GfxState.ShaderControl = ShaderControlMode.UseCurrent;
				device.GfxState.SpecialShader = SpecialShaderMode.Tex0_copy;
				device.VRS.Shader.Setup(this);
				setupDone = true;

				return true;
			}

			protected override void Restore(VRenderer renderer, VDevice device, VRenderContext context)
			{
				// Undoes Setup only if Setup got past its early returns, because otherwise nothing
				// was saved.
				if (setupDone)
				{
					device.VRS.Shader.Restore();
					device.GfxState.RestoreExtra(ref oldExtra);
				}
			}

			protected override void ApplyShader(VDevice device)
			{
				if (setupDone)
				{
					var returnMat = device.VRS.Texture.GetTopMapping();
					// The first two constants hold the first and second columns of the top
					// texture's mapping matrix, each padded with a zero.
					psdata[0].Set(returnMat.M11, returnMat.M21, returnMat.M31, 0);
					psdata[1].Set(returnMat.M12, returnMat.M22, returnMat.M32, 0);
					// The third holds the upper and lower hue bounds plus bright clip. With the
					// defaults it is about (0.3611, 0.3056, 0, 0). The bounds are not wrapped, so
					// hue 5 with range 10 gives a lower bound of about -0.0139.
					psdata[2].Set(chroma.hue + chroma.range, chroma.hue - chroma.range, chroma.brightClip, 0);

					device.GfxState.SetExtraPara(psdata, 2, 1);
				}
			}

			#region IShaderElement stuff...

			protected override ShaderType GetShaderType
			{
				get
				{
					return setupDone ? ShaderType.VertexPixel : ShaderType.None;
				}
			}

			#endregion

		}

		#endregion

		#region IManagedCat
		public bool CanSort
		{
			get { return true; }
		}

		[Localizable(false)]
		static string[] SORTED = { "Key", "State" };
		public string[] GetDefaultCollapsed()
		{
			return null;
		}
		public string[] GetSortedCats()
		{
			return SORTED;
		}
		#endregion

	}
}
