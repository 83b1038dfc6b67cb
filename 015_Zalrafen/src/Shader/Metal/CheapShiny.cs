/*
 * A shader node that draws normal-textured geometry with a vs_1_1 vertex shader and a ps_1_4 pixel
 * shader, both loaded from embedded resources. It exposes one float, Adjust, in the Input1 group.
 * Validation copies Adjust into a cached field when Input1 is flagged, and on every pass fetches a
 * generated default texture from the renderer's resource manager. The nested ABS object does the
 * per-draw work: Setup binds texture stage 0 and the shader, and Restore must follow it to undo
 * those bindings, guided by the setupDone and defaultTexSet flags that Setup leaves behind.
 */
namespace Zalrafen.Shader.Metal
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
	
	[ClassIcon("Icons.CheapShiny.png","Zalrafen.Nodes.Design")]
	[VToolBoxItem("CheapShiny", "CheapShiny", "Icons.CheapShiny.png", "Zalrafen.Nodes.Design")]
	[Category("Shader")]
	public class CheapShiny : ShaderBaseSingleLinkable
	{
		/// <summary>
		/// Adding Input1 lets changes to _Adjust, which is created in that group, reach
		/// ValidateComponent2 with the Input1 flag set.
		/// </summary>
		protected override BGroup InputGroups
		{ get { return base.InputGroups | BGroup.Input1;} }
		/// <summary>
		/// Passed back into GetResource on each validation and replaced by its result; ABS binds it
		/// to stage 0 when the default texture is on top.
		/// </summary>
		private VResTexture defaultTexture = null;
		protected VSingle _Adjust;
		public CheapShiny(VSite site, string name) : base(site, name)
		{
			// The 0.5 start value matches the DefaultValue attribute on Adjust.
			this._Adjust = new VSingle(BGroup.Input1, this, 0.5f);
			(this._Adjust as VProperty).Favored = true;
		}

		#region Serialization

		protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Serialize(serializer, context);
			// Deserialize reads version 1 and then the one object in this same order, so both
			// methods must change together.
			serializer.WriteVersion(1);
			serializer.Write(this._Adjust);
		}
		
		protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);
			this._Adjust	   = (VSingle)deserializer.ReadObject();
		}

		#endregion

		/// <summary>
		/// The editor bounds it to 0..1 in steps of 0.01; the setter goes through SetValue rather
		/// than writing the field.
		/// </summary>
		[DefaultValue(0.5f)]
		[Category("Shiny")]
		[MinMax(0f,1f,0.01f)]
		public float Adjust
		{ 
			get { return this._Adjust.Value; }
			set { this._Adjust.SetValue(value); ; }
		}
		/// <summary>
		/// Cached copy, refreshed only when validation carries the Input1 flag.
		/// </summary>
		float adjust;

		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if((groups & BGroup.Input1) != 0)
			{
				adjust = this._Adjust.Value;
			}
			// Runs on every validation, not just on Input1 changes.
			defaultTexture = (VResTexture)renderer.ResourceManager.GetResource(this, defaultTexture, DefaultShaderTexGenerator.Singleton, new ShaderBase.PS("Shader.Metal.cheapShiny.png"), device);
			return base.ValidateComponent2 (renderer, device, groups);
		}

		protected override VVertexType VertexType
		{
			get {return VVertexType.NormalTextured;}
		}

		protected override string VertexShaderSource
		{
			get {return GetSourceFromResource("Shader.Metal.CheapShiny.vsh");}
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
			get {return GetSourceFromResource("Shader.Metal.CheapShiny.psh");}

		}

		protected override string PixelShaderEntry
		{
			get {return "main";}
		}

		protected override Version PixelShaderVersion
		{
			get {return new Version(1 ,4);}
		}

		protected override string PixelShaderProfile
		{
			get {return "ps_1_4";}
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
	            public Microsoft.DirectX.Direct3D.ColorValue Emissive;
			}

			internal struct  VS_CONSTANTS 
			{
	            public Microsoft.DirectX.Matrix ViewProj;
	            public Microsoft.DirectX.Matrix View;
	            public float Adjust;
				/// <summary>
				/// The three pad floats extend Adjust to a full four-float group, making the block
				/// 64 + 64 + 16 = 144 bytes.
				/// </summary>
				private float unused_1;
				private float unused_2;
				private float unused_3;
			}
			
			private PS_CONSTANTS psc;
			private VS_CONSTANTS vsc;

			private CheapShiny cheapShiny;
			private bool setupDone = false;
			
			private bool defaultTexSet = false;

			public ABS(CheapShiny cheapShiny) : base(cheapShiny)
			{
				this.cheapShiny = cheapShiny;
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
				return 1;
			}

			protected override bool Setup(VRenderer renderer, VDevice device, VRenderContext context)
			{
				setupDone = false;
				// An inactive node returns true with setupDone still false, so Restore does
				// nothing.
				if(Inactive) return true;
				if(cheapShiny.shaderValid)
				{
					// When the default texture is on top, stage 0 gets the generated default
					// texture, or null if none exists. Otherwise stage 0 is cleared unless it
					// already holds a simple texture. Both paths set defaultTexSet so Restore pops
					// the texture.
					if(device.VRS.Texture.IsDefaultOnTop)
					{
						device.VRS.Texture.Setup(0, cheapShiny.defaultTexture!=null ? cheapShiny.defaultTexture.Texture : null);					
						defaultTexSet = true;
					}
					else if(!device.VRS.Texture.IsSimpleTextureOnTop(0))
					{
						device.VRS.Texture.Setup(0, null);					
						defaultTexSet = true;
					}
					
					device.VRS.Shader.Setup(this);
					setupDone = true;
				}
				// Returns true on every path, including when the shader is not valid and nothing
				// was bound.
				return true;
			}
			
			protected override void Restore(VRenderer renderer, VDevice device, VRenderContext context)
			{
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
