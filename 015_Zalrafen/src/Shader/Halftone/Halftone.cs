/*
 * Defines a halftone shader node with float settings for dot size, stride, saturation and softness
 * and two switches for scaled and soft dots. All six are bindable through value objects and are
 * saved and loaded in a fixed order. ValidateComponent2 copies them into plain fields when
 * CommonShaderParams is validated, scaling dot size and stride down by 100. Drawing goes through
 * the nested ABS node. When the shader is valid, it clears texture stage 0 if that stage does not
 * hold a simple texture, then binds the shader. Restore undoes only the steps that Setup recorded.
 */
using System;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;

namespace Zalrafen.Shader.Halftone
{
	[ClassIconAttribute("Icons.HalfTone.png", "Zalrafen.Nodes.Design")]
	[VToolBoxItemAttribute("Halftone", "Halftone", "Icons.HalfTone.png", "Zalrafen.Nodes.Design")]
	[System.ComponentModel.Category("Shader")]
    public class Halftone : ShaderBaseSingleLinkable, IManagedCategories
	{
		/// <summary>
		/// Backing value objects. The constructor defaults match each property's DefaultValue;
		/// DotSize, Stride, ScaleDots and SoftDots are Favored, while Saturation and Softness are
		/// not.
		/// </summary>
		protected Zalrafen.Kernel.CModel.VSingle _DotSize;
		protected Zalrafen.Kernel.CModel.VSingle _Stride;
		protected Zalrafen.Kernel.CModel.VSingle _Saturation;
		protected Zalrafen.Kernel.CModel.VBoolean _ScaleDots;
		protected Zalrafen.Kernel.CModel.VBoolean _SoftDots;
		protected Zalrafen.Kernel.CModel.VSingle _Softness;

		public Halftone(VSite site, string name)
			: base(site, name)
		{
			this._DotSize = new VSingle(BGroup.Shader, this, 1f);
			this._Stride = new VSingle(BGroup.Shader, this, 2f);
			this._Saturation = new VSingle(BGroup.Shader, this, 1f);
			this._Softness = new VSingle(BGroup.Shader, this, 1f);
			this._ScaleDots = new VBoolean(BGroup.Shader, this, false);
			this._SoftDots = new VBoolean(BGroup.Shader, this, false);
			this._DotSize.Favored = true;
			this._Stride.Favored = true;
			this._ScaleDots.Favored = true;
			this._SoftDots.Favored = true;
		}

		protected override BGroup InputGroups
		{
			get
			{
				return base.InputGroups | ShaderBase.BGroup.CommonShaderParams;
			}
		}

		protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Serialize(serializer, context);
			// The write order (the four floats, then ScaleDots and SoftDots) differs from the
			// constructor's creation order, and it is the order Deserialize must follow.
			serializer.WriteVersion(1);
			serializer.Write(_DotSize);
			serializer.Write(_Stride);
			serializer.Write(_Saturation);
			serializer.Write(_Softness);
			serializer.Write(_ScaleDots);
			serializer.Write(_SoftDots);
		}
		protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			// Reads in exactly the Serialize order; a mismatch makes a VSingle cast meet a
			// VBoolean, or the reverse, and throw.
			deserializer.ReadVersion(1);
			this._DotSize = (Zalrafen.Kernel.CModel.VSingle)deserializer.ReadObject();
			this._Stride = (Zalrafen.Kernel.CModel.VSingle)deserializer.ReadObject();
			this._Saturation = (Zalrafen.Kernel.CModel.VSingle)deserializer.ReadObject();
			this._Softness = (Zalrafen.Kernel.CModel.VSingle)deserializer.ReadObject();
			this._ScaleDots = (Zalrafen.Kernel.CModel.VBoolean)deserializer.ReadObject();
			this._SoftDots = (Zalrafen.Kernel.CModel.VBoolean)deserializer.ReadObject();
		}

		/// <summary>
		/// DotSize and Stride are bounded below at 0; Sort sets their position within the Halftone
		/// category.
		/// </summary>
		[System.ComponentModel.Category("Halftone")]
		[Zalrafen.Kernel.CModel.MinMax(0f, float.MaxValue, 0.1f)]
		[Zalrafen.Kernel.CModel.Sort(1)]
		[System.ComponentModel.DefaultValue(1f)]
		public float DotSize
		{
			get
			{
				return _DotSize.Value;
			}
			set
			{
				this._DotSize.SetValue(value);
			}
		}
		[System.ComponentModel.Category("Halftone")]
		[Zalrafen.Kernel.CModel.MinMax(0f, float.MaxValue, 0.1f)]
		[Zalrafen.Kernel.CModel.Sort(2)]
		[System.ComponentModel.DefaultValue(2f)]
		public float Stride
		{
			get
			{
				return _Stride.Value;
			}
			set
			{
				this._Stride.SetValue(value);
			}
		}
		/// <summary>
		/// Saturation, unlike DotSize and Stride, has no lower bound of 0.
		/// </summary>
		[System.ComponentModel.Category("Halftone")]
		[Zalrafen.Kernel.CModel.MinMax(float.MinValue, float.MaxValue, 1f)]
		[Zalrafen.Kernel.CModel.Sort(3)]
		[System.ComponentModel.DefaultValue(1f)]
		public float Saturation
		{
			get
			{
				return _Saturation.Value;
			}
			set
			{
				this._Saturation.SetValue(value);
			}
		}
		
		/// <summary>
		/// The Softness category lists ScaleDots, SoftDots and Softness in Sort order 1 to 3.
		/// </summary>
		[System.ComponentModel.Category("Softness")]
		[Zalrafen.Kernel.CModel.Sort(1)]
		[System.ComponentModel.DefaultValue(false)]
		public bool ScaleDots
		{
			get
			{
				return _ScaleDots.Value;
			}
			set
			{
				this._ScaleDots.SetValue(value);
			}
		}
		[System.ComponentModel.Category("Softness")]
		[Zalrafen.Kernel.CModel.Sort(2)]
		[System.ComponentModel.DefaultValue(false)]
		public bool SoftDots
		{
			get
			{
				return _SoftDots.Value;
			}
			set
			{
				this._SoftDots.SetValue(value);
			}
		}
		[System.ComponentModel.Category("Softness")]
		[Zalrafen.Kernel.CModel.MinMax(float.MinValue, float.MaxValue, 0.1f)]
		[Zalrafen.Kernel.CModel.Sort(3)]
		[System.ComponentModel.DefaultValue(1f)]
		public float Softness
		{
			get
			{
				return _Softness.Value;
			}
			set
			{
				this._Softness.SetValue(value);
			}
		}

		/// <summary>
		/// Values copied by ValidateComponent2; dotSize and stride hold the scaled values, not the
		/// values shown in the properties.
		/// </summary>
		float dotSize;
		float stride;
		float saturation;
		float softness;
		bool scaleDots;
		bool softDots;
		
		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if((groups & ShaderBase.BGroup.CommonShaderParams) != 0)
			{
				// Dot size and stride are divided by 100, so the defaults of 1 and 2 become 0.01
				// and 0.02; the other four values are copied unchanged.
				this.dotSize = _DotSize.Value / 100;
				this.stride = _Stride.Value / 100;
				this.saturation = _Saturation.Value;
				this.softness = _Softness.Value;
				this.scaleDots = _ScaleDots.Value;
				this.softDots = _SoftDots.Value;
			}
			return base.ValidateComponent2(renderer, device, groups);
		}

		protected override VVertexType VertexType
		{
			get
			{
				return VVertexType.LaTc;
			}
		}

		protected override string VertexShaderSource
		{
			get
			{
				// The vertex shader comes from the EdgeDetection resource; the pixel shader comes
				// from the Halftone resource.
				return Zalrafen.Shader.Halftone.Halftone.GetSourceFromResource("Shader.EdgeDetection.EdgeDetection.vsh");
			}
		}
		protected override string VertexShaderEntry
		{
			get
			{
				return "main";
			}
		}
		protected override Version VertexShaderVersion
		{
			get
			{
				return new Version(1, 1);
			}
		}
		protected override string VertexShaderProfile
		{
			get
			{
				return "vs_1_1";
			}
		}

		protected override string PixelShaderSource
		{
			get
			{
				return Zalrafen.Shader.Halftone.Halftone.GetSourceFromResource("Shader.Halftone.Halftone.psh");
			}
		}
		protected override string PixelShaderEntry
		{
			get
			{
				return "main";
			}
		}
		protected override Version PixelShaderVersion
		{
			get
			{
				return new Version(2, 0);
			}
		}
		protected override string PixelShaderProfile
		{
			get
			{
				return "ps_2_0";
			}
		}

		/// <summary>
		/// Two four-float vectors, each filling one constant register.
		/// </summary>
		struct PS_CONSTANTS
		{
			public Microsoft.DirectX.Vector4 Parameter1;
			public Microsoft.DirectX.Vector4 Parameter2;
		}

		struct VS_CONSTANTS
		{
			public Microsoft.DirectX.Matrix WorldViewProj;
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
			PS_CONSTANTS psc = new PS_CONSTANTS();
			VS_CONSTANTS vsc = new VS_CONSTANTS();
			private Halftone halftone;

			public ABS(Halftone halftone)
				: base(halftone)
			{
				this.halftone = halftone;
			}

			protected override SMT RequiredTransformation
			{
				get
				{
					return SMT.None;
				}
			}
			protected override void OnTransformationChanged(SMT invalidSMT)
			{
			}
			protected override int TextureCoordinateCount()
			{
				// Requests one texture coordinate set, where Scatter requests two.
				return 1;
			}

			bool setupDone;
			bool textureReset;

			protected override bool Setup(VRenderer renderer, VDevice device, VRenderContext context)
			{
				// Both flags are cleared on every call, so Restore acts only on what this pass
				// changed.
				setupDone = false;
				textureReset = false;
				if (Inactive)
				{
					return true;
				}
				if (this.halftone.shaderValid)
				{
					// Texture stage 0 is set to null when it does not hold a simple texture, and
					// textureReset records this for Restore.
					if (!device.VRS.Texture.IsSimpleTextureOnTop(0))
					{
						device.VRS.Texture.Setup(0, null);
						textureReset = true;
					}

					// Setup returns true on every path; the shader is bound only when the owning
					// node reports shaderValid.
					device.VRS.Shader.Setup(this);
					setupDone = true;
				}
				else
				{
					return true;
				}
				return true;
			}

			/// <summary>
			/// Undoes the shader binding and, if Setup reset it, the texture stage.
			/// </summary>
			protected override void Restore(VRenderer renderer, VDevice device, VRenderContext context)
			{
				if (setupDone)
				{
					// The shader binding is undone first, then the texture stage is restored only
					// if Setup reset it.
					device.VRS.Shader.Restore();
					if (textureReset)
					{
						device.VRS.Texture.Restore();
					}
				}
			}
		}

		/// <summary>
		/// Category sorting is enabled, with no default-collapsed list; categories are ordered
		/// Halftone, Softness, then State.
		/// </summary>
		public bool CanSort
		{
			get
			{
				return true;
			}
		}

		public string[] GetDefaultCollapsed()
		{
			return null;
		}

		public string[] GetSortedCats()
		{
			return new string[]{
				"Halftone"
				, "Softness"
				, "State"
			};
		}
	}
    ;
}
