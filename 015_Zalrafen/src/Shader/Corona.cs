/*
 * Draws a camera-facing glow as a textured unit rectangle, with size, strength, exponent and blend
 * mode set from the node's editable values. The constructor creates these values in Group1.
 * ValidateComponent2 copies them into plain fields, loads the default texture and lets the base
 * class build the shaders, and ValidateOtherResources loads the rectangle mesh. The nested ABS
 * node recomputes glow and size whenever the transformation changes. Its Setup pushes texture,
 * blend, cull, depth and shader state, applies it and draws the mesh. Restore pops that state
 * under the same conditions, so each push is paired with a pop.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Runtime.Serialization;

using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace Zalrafen.Shader
{
    [Category("Shader")]
    [Zalrafen.Kernel.CModel.ClassIcon("Icons.Corona.png", "Zalrafen.Nodes.Design")]
    [Zalrafen.Kernel.CModel.VToolBoxItem("Corona", "Corona", "Icons.Corona.png", "Zalrafen.Nodes.Design")]	
    public class Corona : ShaderBase
    {
        #region Variables

        protected Zalrafen.Kernel.CModel.VSingle		_Size;
        protected Zalrafen.Kernel.CModel.VSingle		_Strength;
        protected Zalrafen.Kernel.CModel.VSingle		_Exponent;
        protected Zalrafen.Kernel.CModel.VInt32		_AlphaMode;
        
        float strength;
		float exponent;
		float size;
        AlphaBlendingMode alphaMode;

        Zalrafen.Kernel.Gfx.VResTexture defaultTexture = null;
        Zalrafen.Kernel.Gfx.VResMesh resMesh;
        #endregion

        #region Implementation

        /// <summary>
        /// Adds Group1, the group every value in the constructor is created in, to the base groups;
        /// ValidateComponent2 copies the values only when that bit arrives set.
        /// </summary>
        protected override Zalrafen.Kernel.CModel.BGroup InputGroups
        {
            get { return base.InputGroups | Zalrafen.Kernel.CModel.BGroup.Group1; }
        }

		[Category("Corona")]
        [DefaultValue(10.0f)]
		[Zalrafen.Kernel.CModel.MinMax(0.0f, Single.MaxValue, 1.0f)]
		[Zalrafen.Kernel.CModel.Sort(1)]
        public float Size
        {
            get { return _Size.Value; }
            set { _Size.SetValue(value); }
        }
        
		[Category("Corona")]
        [DefaultValue(2.5f)]
		[Zalrafen.Kernel.CModel.MinMax(0.0f, Single.MaxValue, 0.1f), Zalrafen.Kernel.CModel.Sort(2)]
        public float Strength
        {
            get { return _Strength.Value; }
            set { _Strength.SetValue(value); }
        }

		[Category("Corona")]
        [DefaultValue(5.0f)]
		[Zalrafen.Kernel.CModel.MinMax(0.0f, Single.MaxValue, 0.1f), Zalrafen.Kernel.CModel.Sort(3)]
        public float Exponent
        {
            get { return _Exponent.Value; }
            set { _Exponent.SetValue(value); }
        }

		[Category("Alpha")]
        [DefaultValue(AlphaBlendingMode.Additive)]
		[Zalrafen.Kernel.CModel.VBindable]
		public AlphaBlendingMode AlphaMode
        {
            get { return (AlphaBlendingMode)_AlphaMode.Value; }
            set { _AlphaMode.SetValue((Int32)value); }
        }		

        /// <summary>
        /// The defaults given here match the DefaultValue attributes on the properties (10, 2.5, 5,
        /// Additive); keep both in step when changing one.
        /// </summary>
        public Corona(Zalrafen.Kernel.CModel.VSite site, String name)
			: base(site, name)
		{
			_Strength			= new Zalrafen.Kernel.CModel.VSingle(Zalrafen.Kernel.CModel.BGroup.Group1, this, 2.5f);
			_Exponent			= new Zalrafen.Kernel.CModel.VSingle(Zalrafen.Kernel.CModel.BGroup.Group1, this, 5.0f);
			_Size				= new Zalrafen.Kernel.CModel.VSingle(Zalrafen.Kernel.CModel.BGroup.Group1, this, 10.0f);
			_AlphaMode			= new Zalrafen.Kernel.CModel.VInt32(Zalrafen.Kernel.CModel.BGroup.Group1, this, (Int32)AlphaBlendingMode.Additive);

			_Strength.Favored = true;
			_Exponent.Favored = true;
            _Size.Favored = true;
		}

		/// <summary>
		/// The write order (Strength, Exponent, Size, AlphaMode) is the read order Deserialize
		/// expects; adding a value means raising the version and reading it conditionally there.
		/// </summary>
		protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(2);
 
			serializer.Write(_Strength);
			serializer.Write(_Exponent);
            serializer.Write(_Size);
            serializer.Write(_AlphaMode);
		}

		protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);

            // Files written as version 1 stop after Size, so for them AlphaMode is rebuilt with
            // the same Additive default the constructor uses.
            short version = deserializer.ReadVersion(2);
            _Strength = (Zalrafen.Kernel.CModel.VSingle)deserializer.ReadObject();
            _Exponent = (Zalrafen.Kernel.CModel.VSingle)deserializer.ReadObject();
            _Size = (Zalrafen.Kernel.CModel.VSingle)deserializer.ReadObject();

			if (version >= 2)
				_AlphaMode = (Zalrafen.Kernel.CModel.VInt32)deserializer.ReadObject();
			else
                _AlphaMode = new Zalrafen.Kernel.CModel.VInt32(Zalrafen.Kernel.CModel.BGroup.Group1, this, (Int32)AlphaBlendingMode.Additive);
        }

		/// <summary>
		/// The plain copies taken here are what ABS reads while drawing, for example
		/// corona.alphaMode in Setup and Restore.
		/// </summary>
		protected override Zalrafen.Kernel.CModel.BGroup ValidateComponent2(Zalrafen.Kernel.Gfx.VRenderer renderer, Zalrafen.Kernel.Gfx.VDevice device, Zalrafen.Kernel.CModel.BGroup groups)
		{
			if ((groups & Zalrafen.Kernel.CModel.BGroup.Group1) != 0)
			{
				strength = _Strength.Value;
				exponent = _Exponent.Value;
                size = _Size.Value;
                alphaMode = (AlphaBlendingMode)_AlphaMode.Value;
			}

            // The previous texture reference is passed in and the returned resource replaces it;
            // the Corona.png resource is only what ABS binds when the default texture is on top of
            // the texture stack.
            defaultTexture = (Zalrafen.Kernel.Gfx.VResTexture)renderer.ResourceManager.GetResource(this, defaultTexture, ShaderBase.DefaultShaderTexGenerator.Singleton, new PS("Shader.Corona.Corona.png"), device);

            // now let our base class generate the shaders
            return base.ValidateComponent2(renderer, device, groups);
		}

        protected override void ValidateOtherResources(Zalrafen.Kernel.Gfx.VRenderer renderer, Zalrafen.Kernel.Gfx.VDevice device)
        {
            // A 1 by 1 rectangle aligned top-left, which Setup draws with DrawSubset(0); Setup and
            // Restore skip all drawing while this mesh is not valid.
            resMesh = (Zalrafen.Kernel.Gfx.VResMesh)renderer.ResourceManager.GetResource(this, resMesh,
                                        Zalrafen.Basics.VRectangle.RG.SINGLETON,
                                        new Zalrafen.Basics.VRectangle.ParameterSet(1, 1, Zalrafen.Kernel.Gfx.VAlignmentX.Left, 
                                                                Zalrafen.Kernel.Gfx.VAlignmentY.Top, 1, 1, false), device);
        }
        #endregion

        #region ShaderBase

        protected override Zalrafen.Kernel.Gfx.VVertexType VertexType
        {
            get { return Zalrafen.Kernel.Gfx.VVertexType.PositionTexture; }
        }

        protected override string VertexShaderSource
        {
            get { return ShaderBase.GetSourceFromResource("Shader.Corona.Corona.vsh"); }
        }

        protected override string VertexShaderEntry
        {
            get { return "main"; }
        }

        protected override Version VertexShaderVersion
        {
            get { return new Version(1, 1); }
        }

        protected override string VertexShaderProfile
        {
            get { return "vs_1_1"; }
        }

        protected override string PixelShaderSource
        {
            get { return ShaderBase.GetSourceFromResource("Shader.Corona.Corona.psh"); }
        }

        protected override string PixelShaderEntry
        {
            get { return "main"; }
        }

        protected override Version PixelShaderVersion
        {
            get { return new Version(2, 0); }
        }

        protected override string PixelShaderProfile
        {
            get { return "ps_2_0"; }
        }

		protected override Zalrafen.Kernel.Sys.AbsNodeBase CreateAbsNode()
        {
			return base.CreateAbsNode();
        }

		protected override AbsShader CreateAbsShaderNode() { return new ABS(this); }

		class ABS : AbsShader
		{
			#region Constants

			/// <summary>
			/// Corona_Exp and Corona_Strg sit next to Glow, and Glow is the field
			/// OnTransformationChanged fills in.
			/// </summary>
			internal struct PS_CONSTANTS
			{
				public ColorValue	Color;

				public float		Alpha_0, Alpha_1, Alpha_2, Alpha_3;

				public float		Corona_Exp, Corona_Strg;
				public float		Glow;
			}

			internal struct	VS_CONSTANTS
			{
				public Matrix		ViewProj;
				public Matrix		View;
				/// <summary>
				/// Each private filler float rounds Corona_Pos or Corona_Size out to four floats,
				/// so the following field starts on the next group of four.
				/// </summary>
				public Vector3		Corona_Pos;
				private float		Corona_Pos_;
				public float		Corona_Size;
				private float		Corona_Size_1, Corona_Size_2, Corona_Size_3;
			}			

			#endregion

			PS_CONSTANTS psc;

			VS_CONSTANTS vsc;

			Corona corona;

			/// <summary>
			/// Clamped to 0..1; when it is 0 the corona is neither drawn nor restored.
			/// </summary>
			float glow;
			float alpha;
			float size;

			bool defaultTexSet;

			public ABS(Corona corona)
				: base(corona)
			{
				this.corona = corona;	

				psc = new PS_CONSTANTS();
				vsc = new VS_CONSTANTS();
			}

			protected override SMT RequiredTransformation { get { return SMT.WorldViewProjection; } }

			/// <summary>
			/// Each block runs only when its flag is set in invalidSMT, so only the parts that
			/// changed are recomputed.
			/// </summary>
			protected override void OnTransformationChanged(SMT invalidSMT)
			{
				if ((invalidSMT & SMT.View) != 0)
				{
					vsc.View = GetLocalAbsMatrix(SMT.View);
				}

				if ((invalidSMT & SMT.ViewProjection) != 0)
				{
					vsc.ViewProj = GetLocalAbsMatrix(SMT.ViewProjection);
				}

				if ((invalidSMT & SMT.WorldView) != 0)
				{
					// The translation row of the world matrix gives the object's world position.
					Matrix Local2Screen = GetLocalAbsMatrix(SMT.World);

					vsc.Corona_Pos.X = Local2Screen.M41;
					vsc.Corona_Pos.Y = Local2Screen.M42;
					vsc.Corona_Pos.Z = Local2Screen.M43;

					// Transforming the local +Z point and subtracting the position leaves the
					// direction the object's Z axis points in world space.
					Vector3 normal = new Vector3(0.0f, 0.0f, 1.0f);

					normal.TransformCoordinate(Local2Screen);

					normal.Subtract(vsc.Corona_Pos);

					normal.Normalize();

					Vector3 source = vsc.Corona_Pos;

					// Unit vector from the view position toward the object; the dot product with
					// the facing direction is 1 when the two line up and 0 or less when they are
					// at right angles or facing away.
					source.Subtract(View.ViewPosition);
					source.Normalize();

					glow = Vector3.Dot(normal, source);

					if (glow < 0.0f)
						glow = 0.0f;
					else if (glow > 1.0f)
						glow =1.0f;

					psc.Glow = glow;

					// The local corner (1,1,1) has length √3, so dividing the transformed length
					// by 1.7320508 gives the world scale. With a uniform scale of 2 the corner
					// goes to (2,2,2), length 3.464, and 3.464 / 1.7320508 = 2.
					Vector3 maxy = new Vector3(1.0f, 1.0f, 1.0f);
					maxy.TransformCoordinate(Local2Screen);
					maxy.Subtract(vsc.Corona_Pos);

					size = maxy.Length() / (1.7320508f);
				}
			}

            protected override int TextureCoordinateCount()
            {
                return 1;
            }

			protected override bool Setup(Zalrafen.Kernel.Gfx.VRenderer renderer, Zalrafen.Kernel.Gfx.VDevice device, Zalrafen.Kernel.Gfx.VRenderContext context)
			{
				if (Inactive)
					return false;

				// Both early exits here must match the checks in Restore, because Restore pops
				// only what was pushed here.
				alpha = device.VRS.Material.GetTopAlpha();

				if (glow == 0.0f || alpha == 0.0f)
					return false;

				if (corona.shaderValid && corona.resMesh.IsValid)
				{	
					// When the default texture is on top, the corona's own texture is bound
					// instead. If no simple texture is on stage 0, stage 0 is cleared. In either
					// case defaultTexSet tells Restore to pop the texture stack.
					if (device.VRS.Texture.IsDefaultOnTop)
					{
						// The assert acts only in debug builds; otherwise a missing texture falls
						// through to binding null.
						System.Diagnostics.Debug.Assert(corona.defaultTexture != null);

						device.VRS.Texture.Setup(Zalrafen.Kernel.Gfx.VTextureStage.Stage0, 
							corona.defaultTexture != null ? corona.defaultTexture.Texture : null);

						defaultTexSet = true;
					}
					else if (!device.VRS.Texture.IsSimpleTextureOnTop(0))
					{
						device.VRS.Texture.Setup(Zalrafen.Kernel.Gfx.VTextureStage.Stage0,
							(BaseTexture)null);

						defaultTexSet = true;
					}

					// AlphaBlended gives src·a + dst·(1−a), Additive gives src + dst, PreMultAlpha
					// gives src + dst·(1−a), and Overwrite gives src·1 + dst·0 with the alpha
					// function turned off. A mode not listed here sets no blend state.
					switch (corona.alphaMode)
					{
						case AlphaBlendingMode.AlphaBlended:
							device.VRS.AlphaBlending.Setup(Zalrafen.Kernel.YesNo.Yes, Zalrafen.Kernel.YesNo.No, Blend.SourceAlpha, Blend.InvSourceAlpha, BlendOperation.Add, Blend.SourceAlpha, Blend.InvSourceAlpha, BlendOperation.Add);
							break;
						case AlphaBlendingMode.Additive:
							device.VRS.AlphaBlending.Setup(Zalrafen.Kernel.YesNo.Yes, Zalrafen.Kernel.YesNo.No, Blend.One, Blend.One, BlendOperation.Add, Blend.One, Blend.One, BlendOperation.Add);
							break;
						case AlphaBlendingMode.Overwrite:
							device.VRS.AlphaFunction.Setup(Zalrafen.Kernel.YesNo.No);
							device.VRS.AlphaBlending.Setup(Zalrafen.Kernel.YesNo.Yes, Zalrafen.Kernel.YesNo.No, Blend.One, Blend.Zero, BlendOperation.Add, Blend.One, Blend.Zero, BlendOperation.Add);
							break;
						case AlphaBlendingMode.PreMultAlpha:
							device.VRS.AlphaBlending.Setup(Zalrafen.Kernel.YesNo.Yes, Zalrafen.Kernel.YesNo.No, Blend.One, Blend.InvSourceAlpha, BlendOperation.Add, Blend.One, Blend.InvSourceAlpha, BlendOperation.Add);
							break;
					}

					// With culling off, the rectangle shows whichever way it is wound on screen.
					device.VRS.RenderOptions.Setup(Microsoft.DirectX.Direct3D.Cull.None);
					device.VRS.ZFunction.Setup(Zalrafen.Kernel.YesNo.No, Zalrafen.Kernel.YesNo.No);
	 				device.VRS.Shader.Setup(this);

					// The pushed state must be applied before the mesh is drawn, because the draw
					// happens here inside Setup and not in a later pass.
					device.VRS.Apply();
					corona.resMesh.Mesh.DrawSubset(0);
				}
	
				return false;
			}

			protected override void Restore(Zalrafen.Kernel.Gfx.VRenderer renderer, Zalrafen.Kernel.Gfx.VDevice device, Zalrafen.Kernel.Gfx.VRenderContext context)
			{
				if (Inactive)
					return;

				if (glow == 0.0f || alpha == 0.0f)
					return;

				if (corona.shaderValid && corona.resMesh.IsValid)
				{ 
					// Cleared after popping so that a later pass which pushes no texture does not
					// pop one.
					if (defaultTexSet)
					{
						device.VRS.Texture.Restore();

						defaultTexSet = false;
					}

					device.VRS.Shader.Restore();
					device.VRS.ZFunction.Restore();
					device.VRS.RenderOptions.Restore();

					// Overwrite is the only mode that pushed the alpha function in Setup, so it is
					// the only one that pops it here.
					switch (corona.alphaMode)
					{
						case AlphaBlendingMode.AlphaBlended:
						case AlphaBlendingMode.Additive:
						case AlphaBlendingMode.PreMultAlpha:
							device.VRS.AlphaBlending.Restore();
							break;
						case AlphaBlendingMode.Overwrite:
							device.VRS.AlphaBlending.Restore();
							device.VRS.AlphaFunction.Restore();
							break;
					}
				}
			}
		}
        #endregion
    }
}
