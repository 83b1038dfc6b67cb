/*
 * Defines a shader node with a sheen colour and three float surface settings (edginess, roughness,
 * backscatter) as bindable properties, saves and loads them, and renders with vertex and pixel
 * shader source loaded from the Velvet resources. Each property wraps a value object that the
 * constructor creates and Deserialize replaces. ValidateComponent2 copies the current values into
 * plain fields when the CommonShaderParams group is being validated. Drawing goes through the
 * nested ABS node. Its Setup binds the compiled shader only when the owning node reports
 * shaderValid, and its Restore undoes that binding only if Setup made it.
 */
using System;
using System.Drawing;
using System.Drawing.Design;

using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;

namespace Zalrafen.Shader.Fabric
{
	[ClassIconAttribute("Icons.Scatter.png", "Zalrafen.Nodes.Design")]
	[VToolBoxItemAttribute("Scatter", "Scatter", "Icons.Scatter.png", "Zalrafen.Nodes.Design")]
	[System.ComponentModel.Category("Shader")]
	public class Scatter : ShaderBaseSingleLinkable, IManagedCategories
	{
		/// <summary>
		/// Backing value objects for the public properties, each tied to the Shader group and this
		/// node; each constructor default (Red, 20, 0.1, 0.1) matches the DefaultValue attribute on
		/// the matching property.
		/// </summary>
		Zalrafen.Kernel.CModel.VColor _Sheen;
		protected Zalrafen.Kernel.CModel.VSingle _Edginess;
		protected Zalrafen.Kernel.CModel.VSingle _Roughness;
		protected Zalrafen.Kernel.CModel.VSingle _Backscatter;
		
		public Scatter(Zalrafen.Kernel.CModel.VSite site, string name)
			: base(site, name)
		{
			this._Sheen = new VColor(BGroup.Shader, this, System.Drawing.Color.Red);
			this._Edginess = new VSingle(BGroup.Shader, this, 20f);
			this._Roughness = new VSingle(BGroup.Shader, this, 0.1f);
			this._Backscatter = new VSingle(BGroup.Shader, this, 0.1f);
			// Only Sheen is marked Favored; the three float values are not.
			_Sheen.Favored = true;
		}

		/// <summary>
		/// Adds CommonShaderParams to the base groups; ValidateComponent2 tests for that flag
		/// before copying the property values.
		/// </summary>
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
			// The version marker is written after the base data and before the four values,
			// matching where Deserialize reads it.
			serializer.WriteVersion(1);
			serializer.Write(_Sheen);
			serializer.Write(_Edginess);
			serializer.Write(_Roughness);
			serializer.Write(_Backscatter);
		}
		protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			// Values are read in the order Serialize wrote them (Sheen, Edginess, Roughness,
			// Backscatter); changing either order makes a direct cast meet the wrong object type
			// and throw.
			deserializer.ReadVersion(1);
			// Replaces the objects the constructor created, so after loading, the properties
			// return the stored values rather than the defaults.
			this._Sheen = (Zalrafen.Kernel.CModel.VColor)deserializer.ReadObject();
			this._Edginess = (Zalrafen.Kernel.CModel.VSingle)deserializer.ReadObject();
			this._Roughness = (Zalrafen.Kernel.CModel.VSingle)deserializer.ReadObject();
			this._Backscatter = (Zalrafen.Kernel.CModel.VSingle)deserializer.ReadObject();
		}

		/// <summary>
		/// Exposed without alpha; the setter goes through SetValue rather than assigning Value
		/// directly.
		/// </summary>
		[System.ComponentModel.Category("Surface")]
		[Zalrafen.Kernel.CModel.VBindable]
		[System.ComponentModel.DefaultValue(typeof(System.Drawing.Color), "Red")]
		[Zalrafen.Kernel.CModel.WithAlpha(false)]
		public System.Drawing.Color Sheen
		{
			get
			{
				return this._Sheen.Value;
			}
			set
			{
				this._Sheen.SetValue(value);
			}
		}
		
	    /// <summary>
	    /// The MinMax bounds of float.MinValue and float.MaxValue leave Edginess, Roughness and
	    /// Backscatter unbounded.
	    /// </summary>
	    [System.ComponentModel.Category("Surface")]
		[Zalrafen.Kernel.CModel.MinMax(float.MinValue, float.MaxValue, 1f)]
		[System.ComponentModel.DefaultValue(20f)]
		public float Edginess
		{
			get
			{
				return _Edginess.Value;
			}
			set
			{
				this._Edginess.SetValue(value);
			}
		}
		[System.ComponentModel.Category("Surface")]
		[Zalrafen.Kernel.CModel.MinMax(float.MinValue, float.MaxValue, 0.01f)]
		[System.ComponentModel.DefaultValue(0.1f)]
		public float Roughness
		{
			get
			{
				return _Roughness.Value;
			}
			set
			{
				this._Roughness.SetValue(value);
			}
		}
		[System.ComponentModel.Category("Surface")]
		[Zalrafen.Kernel.CModel.MinMax(float.MinValue, float.MaxValue, 0.01f)]
		[System.ComponentModel.DefaultValue(0.1f)]
		public float Backscatter
		{
			get
			{
				return _Backscatter.Value;
			}
			set
			{
				this._Backscatter.SetValue(value);
			}
		}

		/// <summary>
		/// Copies filled by ValidateComponent2, with the sheen converted to a Direct3D ColorValue.
		/// </summary>
		Microsoft.DirectX.Direct3D.ColorValue sheen;
		float edginess;
		float roughness;
		float backscatter;
		
		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			// When the CommonShaderParams bit is absent the copies keep their earlier values; the
			// base call always runs with the same groups, and its result is returned.
			if((groups & ShaderBase.BGroup.CommonShaderParams) != 0)
			{
				this.sheen = ColorValue.FromColor(this._Sheen.Value);
				this.edginess = this._Edginess.Value;
				this.roughness = this._Roughness.Value;
				this.backscatter = this._Backscatter.Value;
			}
			return base.ValidateComponent2(renderer, device, groups);
		}

	    #region 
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
				// Both shader stages load their source from the Velvet resources, not from
				// resources named after this class.
				return Zalrafen.Shader.Fabric.Scatter.GetSourceFromResource("Shader.Fabric.Velvet.vsh");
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
				// The version and the profile string describe the same target (1.1 with vs_1_1,
				// and 2.0 with ps_2_0 below), so change them together.
				return new System.Version(1, 1);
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
				return Zalrafen.Shader.Fabric.Scatter.GetSourceFromResource("Shader.Fabric.Velvet.psh");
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
				return new System.Version(2, 0);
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
		/// Each private float pads the Vector3 before it to four floats, so the next member starts
		/// on a four-float boundary.
		/// </summary>
		struct PS_CONSTANTS
		{
			public Vector3 LightPos;
			private float _LightPos1;
			public ColorValue LightColor;
			public ColorValue Shiny;
			public ColorValue Sheen;
			public Vector3 Surface;
			private float _Surface;
		}
		struct VS_CONSTANTS
		{
			public Matrix WorldView;
			public Matrix WorldViewProj;
		}

		#endregion
		
		protected override AbsNodeBase CreateAbsNode()
		{
			return base.CreateAbsNode();
		}
		protected override AbsShader CreateAbsShaderNode()
		{
			return new ABS(this);
		}

		/// <summary>
		/// Per-node render object that binds and unbinds this node's shader around drawing.
		/// </summary>
		class ABS : AbsShader
		{
			PS_CONSTANTS psc = new PS_CONSTANTS();
			VS_CONSTANTS vsc = new VS_CONSTANTS();
			private Scatter scatter;

			public ABS(Scatter scatter)
				: base(scatter)
			{
				this.scatter = scatter;
			}

			protected override SMT RequiredTransformation
			{
				get
				{
					// Needs no transformation, so OnTransformationChanged has nothing to react to.
					return SMT.None;
				}
			}
			protected override void OnTransformationChanged(SMT invalidSMT)
			{
			}
			protected override int TextureCoordinateCount()
			{
				// Requests two texture coordinate sets.
				return 2;
			}

			bool setupDone;

			protected override bool Setup(VRenderer renderer, VDevice device, VRenderContext context)
			{
				// Cleared on every call so that Restore after an inactive or invalid pass does not
				// unbind a shader it never bound.
				setupDone = false;
				if (Inactive)
				{
					return true;
				}
				// Every path returns true; only the shaderValid branch binds the shader and
				// records that fact.
				if (this.scatter.shaderValid)
				{
					device.VRS.Shader.Setup(this);
					setupDone = true;
				}
				else
				{
					return true;
				}
				return true;
			}

			protected override void Restore(VRenderer renderer, VDevice device, VRenderContext context)
			{
				if (setupDone)
				{
					device.VRS.Shader.Restore();
				}
			}
		}

		/// <summary>
		/// Lets the property categories be sorted; GetSortedCats lists Surface before State, and
		/// GetDefaultCollapsed returns null.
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
				"Surface"
				, "State"
			};
		}

	}
}
