using System;
using System.Drawing;
using Microsoft.DirectX;
using System.ComponentModel;

using Zalrafen.Kernel;
using Zalrafen.Kernel.Sys.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using System.Runtime.Serialization;
// This code is automatically generated, DO NOT EDIT
namespace Zalrafen.Shader
{
	/// <summary>
	/// A static overlay rectangle
	/// d3d:MP_VSSet VertexShader=null
	/// d3d:MP_PSSet PixelShader=null
	/// d3d:MP_VSDCl VertexDecl=null
	/// </summary>
	[VToolBoxItem("Overlay Rectangle", "Overlay", "Icons.OverlayRect.png", "Zalrafen.Nodes.Design")]
	[CategoryAttribute("Geometry")]
	[ClassIconAttribute("Icons.OverlayRect.png", "Zalrafen.Nodes.Design")]
	[SortAttribute(105)]
	public class OverlayRect : ShaderBaseIPP
	{
		/// <summary>
		/// Ctor
		/// </summary>
		/// <param name="site">Site</param>
		/// <param name="name">Name</param>
		public OverlayRect(VSite site, string name)
			: base(site, name)
		{
			this._AlphaMode = new VInt32(BGroup.MP_B0, this, 1);
			this._AlphaMode.Favored = true;
		}
		
		#region Serialization
		internal new const byte CLASS_VERSION = 1;
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(CLASS_VERSION);
			serializer.Write(_AlphaMode);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(CLASS_VERSION);
			_AlphaMode = (VInt32)deserializer.ReadObject();
		}
		#endregion
		
		#region MP_CLCLHV
		private VInt32 _AlphaMode = null;
		#endregion
		
		#region Groups
		protected override BGroup InputGroups
		{
			get
			{
				return base.InputGroups | BGroup.MP_B0;
			}
		}
		#endregion
		
		#region Props
		[DefaultValue(AlphaBlendingMode.AlphaBlended)]
		[CategoryAttribute("Overlay")]
		[VBindableAttribute()]
		public AlphaBlendingMode AlphaMode
		{
			get
			{
				return (AlphaBlendingMode)this._AlphaMode.Value;
			}
			set
			{
				this._AlphaMode.SetValue((int)value);
			}
		}
		#endregion

		#region Validates

		protected AlphaBlendingMode alphaMode;
		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if ((groups & BGroup.MP_B0) != 0)
			{
				alphaMode = (AlphaBlendingMode)this._AlphaMode.Value;
			}
			return base.ValidateComponent2(renderer, device, groups);
		}
		#endregion
		protected override ShaderBase.AbsShader CreateAbsShaderNode()
		{
			return new ABSOverlay(this);
		}
		protected override VVertexType VertexType
		{
			get { return VVertexType.None; }
		}

		protected override string PixelShaderSource
		{
			get { return null; }
		}
		protected override string PixelShaderEntry
		{
			get { return null; }
		}
		protected override string PixelShaderProfile
		{
			get { return null; }
		}
		protected override System.Version PixelShaderVersion
		{
			get { return null; }
		}

		protected override string VertexShaderSource
		{
			get { return null; }
		}
		protected override string VertexShaderEntry
		{
			get { return null; }
		}
		protected override string VertexShaderProfile
		{
			get { return null; }
		}
		protected override System.Version VertexShaderVersion
		{
			get { return null; }
		}


		class ABSOverlay : ShaderBaseIPP.ABS
		{
			OverlayRect overlay;
			public ABSOverlay(OverlayRect overlay)
				: base(overlay)
			{
				this.overlay = overlay;
			}
			protected override AlphaBlendingMode AlphaMode
			{
				get { return overlay.alphaMode; }
			}
			protected override ShaderType ApplyShader(VDevice device)
			{
				return this.Shader.ApplyShader(device);
			}
			protected override void OnTransformationChanged(SMT invalidSMT)
			{
			}
			protected override SMT RequiredTransformation
			{
				get { return SMT.None; }
			}
			protected override int TextureCoordinateCount()
			{
				return Shader.TextureCoordinateCount();
			}
		}
	}
}
