/*
 * Blurs a source texture on the GPU in two shader passes and hands the result on as the texture
 * this SetTexture node applies. ValidateComponent2 copies the settings into clamped fields and
 * builds a GaussianBlur tap list for each direction. It also fetches the shaders, a vertex
 * declaration, a full-target quad and two 512×512 render targets through the resource manager, and
 * sets allOK only when every handle came back. On each SetupAbs, RenderBlur draws the source into
 * texture1 with horizontal offsets, then draws texture1 into texture2 with the offsets turned
 * vertical, four taps per draw. GetTextureToUse then returns texture2, or null while allOK is
 * false.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Collections;
using System.Drawing;
using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Sys;
using Zalrafen.ImageProc;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace Zalrafen.Shader
{
	/// <summary>
	/// Blur component, smoothEdges, Shader-Version
	/// </summary>
	[ClassIcon("Icons.BlurTexture.png", "Zalrafen.Nodes.Design")]
	[Sort(210)]
	[VToolBoxItem("BlurTexture", "", "Icons.BlurTexture.png", "Zalrafen.Nodes.Design")]
    [Category("Texture")]
	public class BlurTexture : SetTexture
	{
		/// <summary>
		/// Lists the property categories in the order given; the Mode, BlurH and BlurV entries
		/// match the categories used by this class's own properties.
		/// </summary>
		public override string[] GetSortedCats() { return new string[] { "Texture", "Mode", "BlurH", "BlurV", "Filter", "Bump" , "Advanced", "State" }; }

        #region properties

        /// <summary>
        /// Adds the three groups ValidateComponent2 handles: Byte1 re-reads the source texture,
        /// Byte2 the blur settings and Byte3 the GPU resources.
        /// </summary>
        protected override BGroup InputGroups
		{
            get { return base.InputGroups | BGroup.Byte1 | BGroup.Byte2 | BGroup.Byte3; }
		}

		/// <summary>
		/// When false, the vertical pass copies every horizontal setting and the BlurV properties
		/// are not read; see the Byte2 branch of ValidateComponent2.
		/// </summary>
		protected VBoolean _HVSeparate;
		[DefaultValue(false)]
		[Category("Mode")]
		public bool HVSeparate
		{
			get { return _HVSeparate.Value; }
			set { _HVSeparate.SetValue(value); }
		}

		/// <summary>
		/// Chooses the blend of the horizontal pass: true combines with One and One, false with One
		/// and InvSourceColor.
		/// </summary>
		protected VBoolean _AddSmooth;
		[DefaultValue(true)]
        [Category("BlurH")]
        public bool AddSmooth
		{
			get { return _AddSmooth.Value; }
			set { _AddSmooth.SetValue(value); }
		}

		/// <summary>
		/// Multiplies the tap weights of the horizontal pass; ValidateComponent2 clamps it to
		/// 0..100 before use.
		/// </summary>
		protected VSingle _Intensity;
		[DefaultValue(1f)]
        [Category("BlurH")]
        [MinMax(0f, 100f, 0.1f)]
		[Percentage]
        public float Intensity
		{
			get { return _Intensity.Value; }
			set { _Intensity.SetValue(value); }
		}

		/// <summary>
		/// Percentage of blur: RenderBlur divides it by 100 and scales both tap offsets and tap
		/// weights by that fraction, giving the remainder to an even weight of 1/n per tap.
		/// </summary>
		protected VSingle _Factor;
		[DefaultValue(100f)]
        [Category("BlurH")]
        [MinMax(0f, 100f, 0.1f)]
		[Percentage]
        public float Factor
		{
			get { return _Factor.Value; }
			set { _Factor.SetValue(value); }
		}

		/// <summary>
		/// Selects one of the eight kernel shapes in GaussianBlur.SetFlareLook; ValidateComponent2
		/// reduces it modulo 8.
		/// </summary>
		protected VInt32 _Technique;
		[DefaultValue(0f)]
        [Category("BlurH")]
        [MinMax(0,7)]
        public int Technique
		{
			get { return _Technique.Value; }
			set { _Technique.SetValue(value); }
		}

		/// <summary>
		/// This and the three properties below are the vertical-pass counterparts of AddSmooth,
		/// Intensity, Factor and Technique, read only when HVSeparate is true.
		/// </summary>
		protected VBoolean _BlurVAddSmooth;
		[DefaultValue(true)]
        [Category("BlurV")]
        public bool BlurVAddSmooth
		{
			get { return _BlurVAddSmooth.Value; }
			set { _BlurVAddSmooth.SetValue(value); }
		}

		protected VSingle _BlurVIntensity;
		[DefaultValue(1f)]
        [Category("BlurV")]
        [MinMax(0f, 100f, 0.1f)]
		[Percentage]
        public float BlurVIntensity
		{
			get { return _BlurVIntensity.Value; }
			set { _BlurVIntensity.SetValue(value); }
		}

		protected VSingle _BlurVFactor;
		[DefaultValue(100f)]
        [Category("BlurV")]
        [MinMax(0f, 100f, 0.1f)]
		[Percentage]
        public float BlurVFactor
		{
			get { return _BlurVFactor.Value; }
			set { _BlurVFactor.SetValue(value); }
		}

		protected VInt32 _BlurVTechnique;
		[DefaultValue(0f)]
        [Category("BlurV")]
        [MinMax(0, 7)]
        public int BlurVTechnique
		{
			get { return _BlurVTechnique.Value; }
			set { _BlurVTechnique.SetValue(value); }
		}

        #endregion properties

		/// <summary>
		/// Parameter set for the quad vertex buffer; it carries no data, as VBRG builds the same
		/// quad for every request.
		/// </summary>
		private struct VBPS
		{
			public int dummy;
			public VBPS(int dummy)
			{
				this.dummy = dummy;
			}
		}

		private class VBRG : IResourceGenerator
		{
			private VBRG()
			{
			}

            /// <summary>
            /// Creates a managed, write-only buffer of six PositionTextured vertices forming two
            /// triangles over -1..1 in X and Y, with V flipped so Y = 1 maps to Tv = 0. Exceptions
            /// during creation or locking are swallowed, so the wrapper may hold a null buffer;
            /// ValidateComponent2 checks IsAlive before using it.
            /// </summary>
            public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, System.ValueType parameterSet, VDevice device)
			{
				VertexBuffer vb = null;
				
				try
				{
					vb = new VertexBuffer(typeof(CustomVertex.PositionTextured), 6, device.Device,
						Usage.WriteOnly, VertexFormats.PositionTextured, Pool.Managed);

					// Locking from offset 0 with no flags returns the buffer contents as an array
					// of the vertex type given to the constructor, so the writes below land in the
					// six vertices.
					CustomVertex.PositionTextured[] verts = (CustomVertex.PositionTextured[])vb.Lock(0, 0);

					// Vertices 0 to 2 form the triangle (1,-1), (-1,-1), (1,1); vertices 3 to 5
					// form (-1,-1), (-1,1), (1,1).
					verts[0].X = 1f;
					verts[0].Y = -1f;
					verts[0].Z = 0;
					verts[0].Tu = 1;
					verts[0].Tv = 1;
					verts[1].X = -1f;
					verts[1].Y = -1f;
					verts[1].Z = 0;
					verts[1].Tu = 0;
					verts[1].Tv = 1;
					verts[2].X = 1f;
					verts[2].Y = 1f;
					verts[2].Z = 0;
					verts[2].Tu = 1;
					verts[2].Tv = 0;
					verts[3].X = -1f;
					verts[3].Y = -1f;
					verts[3].Z = 0;
					verts[3].Tu = 0;
					verts[3].Tv = 1;
					verts[4].X = -1f;
					verts[4].Y = 1f;
					verts[4].Z = 0;
					verts[4].Tu = 0;
					verts[4].Tv = 0;
					verts[5].X = 1f;
					verts[5].Y = 1f;
					verts[5].Z = 0;
					verts[5].Tu = 1;
					verts[5].Tv = 0;

					// The writes are committed when the buffer is unlocked; it cannot be drawn
					// while locked.
					vb.Unlock();
				}
				catch (Exception)
				{
				}

				// When the manager passes the previous wrapper as reuse, that wrapper is kept and
				// only its buffer is replaced.
				if (reuse != null)
				{
					VVertexBuffer rr = (VVertexBuffer)reuse;
					rr.SetVertexBuffer(vb);
					return rr;
				}
				else
				{
					return new VVertexBuffer(manager, device, vb);
				}
			}

            public static VBRG SINGLETON = new VBRG();
		}

		/// <summary>
		/// Parameter set for the blur targets; ID keeps the texture1 and texture2 requests
		/// distinct, and WithDepth is stored as 0 or 1.
		/// </summary>
		private struct TexturePS
		{
			public int ID;
			public int Width;
			public int Height;
			public int WithDepth;
			public TexturePS(int ID, int Width, int Height, bool withDepth)
			{
				this.ID = ID;
				this.Width = Width;
				this.Height = Height;
				this.WithDepth = withDepth ? 1 : 0;
			}
		}

		/// <summary>
		/// Creates the render-target textures and the optional depth surface, and drops and
		/// recreates them around device loss.
		/// </summary>
		private class TextureRG : IResourceGeneratorEx
		{
			private TextureRG()
			{
			}

			#region IResourceGeneratorEx Members

            /// <summary>
            /// Rebuilds the surfaces in place from the parameter set stored on the resource; with
            /// no creator passed, the name keeps its initial value.
            /// </summary>
            public void DeviceReset(VResourceManager manager, VDevice vDevice, VResource res)
			{
                GenerateResource(null, manager, res, res.ParameterSet, vDevice);
			}

            /// <summary>
            /// Releases all surfaces, as default-pool resources must be freed before a Direct3D
            /// device can be reset.
            /// </summary>
            public void DeviceLost(VResourceManager manager, VDevice vDevice, VResource res)
			{
                ((VResTextureDepthStencil)res).Set((Texture)null, (Surface)null, (Surface)null, (string)null);
			}

			#endregion

			#region IVResourceGenerator Members

            public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, System.ValueType parameterSet, VDevice device)
			{
				// The TexturePS handed to GetResource; ValidateComponent2 requests 512×512 for
				// both targets.
				TexturePS para = (TexturePS)parameterSet;
				Texture nt = null;
				Surface nd = null;
				string name = "";
				// The name is only a label built from the source texture's name and needs a
				// BlurTexture creator with a texture.
				BlurTexture bt = creator as BlurTexture;
				if (bt != null && bt.Texture != null)
					name = bt.Texture.Name + " BlurTexture";

				try
				{
					// One-level A8R8G8B8 render target in the default pool; the depth surface is
					// D24S8, not multisampled, with discard set to true.
					nt = new Texture(device.Device, para.Width, para.Height, 1, Usage.RenderTarget, Format.A8R8G8B8, Pool.Default);
					if (para.WithDepth != 0)
						nd = device.Device.CreateDepthStencilSurface(para.Width, para.Height, DepthFormat.D24S8, MultiSampleType.None, 0, true);
				}
				catch (Exception)
				{
				}

				// Failures above leave nt or nd null; the wrapper is still returned, and
				// ValidateComponent2 tests IsAlive and the individual surfaces.
				if (reuse != null)
				{
                    VResTextureDepthStencil rr = (VResTextureDepthStencil)reuse;
					rr.Set(nt, nd, null, name);
					return rr;
				}
				else
				{
                    return new VResTextureDepthStencil(manager, device, nt, nd, null, name);
				}
			}
			#endregion
            public static TextureRG SINGLETON = new TextureRG();
		}
		
		//---------------------------------------------------------------
		const int NUM_TECH = 8;

		/// <summary>
		/// One tap: du and dv are offsets in texel units before RenderBlur scales them, and coef is
		/// the tap's weight.
		/// </summary>
		private struct FilterKernelElement
		{
			public float du, dv, coef;
		};

		/// <summary>
		/// Builds a one-dimensional list of taps for one technique, padded with zero-weight taps to
		/// a multiple of four because each draw in RenderBlur consumes four taps.
		/// </summary>
		private class GaussianBlur
		{
			/// <summary>
			/// Technique the kernel was built for; ValidateComponent2 compares it to decide whether
			/// to rebuild.
			/// </summary>
			public int Technique;
			private System.Collections.ArrayList m_vGaussian1D = new System.Collections.ArrayList();
			private int m_nGaussianSize;
			private int m_nNumGaussiansInSingleBlur;
			private float m_fColorAtten = 1.0f;
			private float m_fTemp = 0.0f;
			/// <summary>
			/// With this set, taps whose weight is 0.01 or less are left out of the kernel.
			/// </summary>
			private bool m_bElimSmallContributors = true;
			private GaussianProp[] m_pGaussianProp = new GaussianProp[2];

			/// <summary>
			/// Tap count including padding, a multiple of four once the constructor returns.
			/// </summary>
			public int Size { get { return m_vGaussian1D.Count; } }
			public float ColorAtten { get { return m_fColorAtten; } }

			public FilterKernelElement this[int index]
			{
				get { return (FilterKernelElement)m_vGaussian1D[index]; }
			}

			/// <summary>
			/// Taps start one texel apart around the centre. For technique 0, size 27 gives halfx
			/// 13, so du runs from -13 to 13. x is du²/halfx², which is 1 at the ends and 0 at the
			/// centre, and each Gaussian contributes amp·e^(−x·radius_scale); at the centre that
			/// sums to 0.06 + 0.11 = 0.17.
			/// </summary>
			public GaussianBlur(int flareNumber)
			{
				this.Technique = flareNumber;
				SetFlareLook(flareNumber);

				m_vGaussian1D.Clear();
				FilterKernelElement kernelElement;

				kernelElement = new FilterKernelElement();
				{
					float x, amp;
					float halfx = (m_nGaussianSize - 1.0f) / 2.0f;
					for(int i=0; i<m_nGaussianSize; i++)
					{
						kernelElement.du = i - halfx + m_fTemp;
						kernelElement.dv = 0.0f;
						// x comes from the unscaled du, so the spreading applied in the branches
						// below moves where taps sample but not their weights.
						x = ((kernelElement.du) * (kernelElement.du)) / (halfx * halfx);
						// Technique 2 spaces taps three texels apart and shifts them by 0, 2 or 4
						// by index: with size 28 and halfx 13.5, i = 0, 1, 2 give du = -40.5,
						// -39.5, -38.5.
						if(flareNumber == 2)
						{
							kernelElement.du *= 3.0f;
							if(i % 3 == 1) kernelElement.du -= 2.0f;
							if(i % 3 == 2) kernelElement.du -= 4.0f;
							kernelElement.coef = 0.0f;
							for(int j=0; j<m_nNumGaussiansInSingleBlur; j++)
							{
								amp = x * m_pGaussianProp[j].radius_scale;
								
								amp = (float)(1.0d / System.Math.Exp((double)amp));
								kernelElement.coef = amp * m_pGaussianProp[j].amp;
							}
						}
						else if(flareNumber == 7)
						{
							// Technique 7 spaces taps six texels apart and shifts them by 0 to 8
							// in steps of two, chosen by the index modulo 5.
							kernelElement.du *= 6.0f;
							if(i % 5 == 1) kernelElement.du -= 2.0f;
							if(i % 5 == 2) kernelElement.du -= 4.0f;
							if(i % 5 == 3) kernelElement.du -= 6.0f;
							if(i % 5 == 4) kernelElement.du -= 8.0f;
							kernelElement.coef = 0.0f;
							for(int j=0; j<m_nNumGaussiansInSingleBlur; j++)
							{
								amp = x * m_pGaussianProp[j].radius_scale;
								amp = (float)(1.0d / System.Math.Exp((double)amp));
								kernelElement.coef = amp * m_pGaussianProp[j].amp;
							}
						}
						else
						{
							// Every other technique sums all configured Gaussians for the tap.
							kernelElement.coef = 0.0f;							
							for(int j=0; j<m_nNumGaussiansInSingleBlur; j++)
							{
								amp = x * m_pGaussianProp[j].radius_scale;
								amp = (float)(1.0d / System.Math.Exp((double)amp));
								kernelElement.coef += (amp * m_pGaussianProp[j].amp);
							}
						}
						
						// Keeps the tap when its weight exceeds 0.01, or in every case when
						// elimination is off.
						if((kernelElement.coef > 0.01f && m_bElimSmallContributors) || !m_bElimSmallContributors) 
							m_vGaussian1D.Add(kernelElement);
					}
				}

				// Padding taps have zero offset and zero coef; RenderBlur still gives them the
				// kontrast weight, sampling at the unshifted position.
				kernelElement.du = 0.0f;
				kernelElement.dv = 0.0f;
				kernelElement.coef = 0.0f;
				// Example: 13 kept taps give 13 % 4 = 1, then (4 − 1) % 4 = 3 pads, for 16 in
				// total; a count already divisible by four gets (4 − 0) % 4 = 0 pads.
				int padCount = m_vGaussian1D.Count % 4;
				padCount = (4 - padCount) % 4;
				for(int i=0; i<padCount; i++)
				{
					m_vGaussian1D.Add(kernelElement);
				}
				// Guards RenderBlur's four-at-a-time indexing, which reads i + j up to the next
				// multiple of four.
				if((m_vGaussian1D.Count % 4) != 0) throw new Exception(); //verify if kernel size is n*4 
			}

			/// <summary>
			/// Sets the Gaussian count, their radius scales and amplitudes, the tap count and the
			/// colour attenuation for one of eight looks; the constructor reads only the first
			/// m_nNumGaussiansInSingleBlur entries of m_pGaussianProp.
			/// </summary>
			private void SetFlareLook(int flareNumber)
			{
			    // For non-negative values the modulo maps any technique number onto cases 0 to 7.
			    switch(flareNumber % NUM_TECH)
				{
				case 0:
					m_nNumGaussiansInSingleBlur = 2;
					m_pGaussianProp[0].radius_scale = 0.18f;
					m_pGaussianProp[0].amp = 0.06f;
					m_pGaussianProp[1].radius_scale = 4.5f;
					m_pGaussianProp[1].amp = 0.11f;
						
					m_nGaussianSize = 27;

					m_fColorAtten = 0.9f;
					break;
								
				case 1:
					m_nNumGaussiansInSingleBlur = 2;
					m_pGaussianProp[0].radius_scale = 0.25f;
					m_pGaussianProp[0].amp = 0.06f;
					m_pGaussianProp[1].radius_scale = 3.0f;
					m_pGaussianProp[1].amp = 0.15f;
											
					m_nGaussianSize = 17;
						
					m_fColorAtten = 1.6f;
					break;
								
				case 2:
					m_nNumGaussiansInSingleBlur = 1;
					m_pGaussianProp[0].radius_scale = 0.5f;
					m_pGaussianProp[0].amp = 0.55f;
						
					m_nGaussianSize = 28;

					m_fColorAtten = 0.379f;
					break;
								
				case 3:
					m_nNumGaussiansInSingleBlur = 2;
					m_pGaussianProp[0].radius_scale = 0.18f;
					m_pGaussianProp[0].amp = 0.24f;
					m_pGaussianProp[1].radius_scale = 4.5f;
					m_pGaussianProp[1].amp = 0.41f;
						
					m_nGaussianSize = 44;
						
					m_fColorAtten = 0.20f;

					break;
								
				case 4:
					m_nNumGaussiansInSingleBlur = 1;
					m_pGaussianProp[0].radius_scale = 0.2f;
					m_pGaussianProp[0].amp = 0.3f;
					m_pGaussianProp[1].radius_scale = 4.5f;
					m_pGaussianProp[1].amp = 0.11f;
						
					m_nGaussianSize = 28;
						
					m_fColorAtten = 0.33f;
					break;
								
				case 5:
					m_nNumGaussiansInSingleBlur = 2;
					m_pGaussianProp[0].radius_scale = 0.11f;
					m_pGaussianProp[0].amp = 0.1f;
					m_pGaussianProp[1].radius_scale = 4.5f;
					m_pGaussianProp[1].amp = 0.11f;
							
					m_nGaussianSize = 21;
							
					m_fColorAtten = 0.9f;
					break;
								
				case 6:
					m_nNumGaussiansInSingleBlur = 1;
					m_pGaussianProp[0].radius_scale = 0.09f;
					m_pGaussianProp[0].amp = 0.3f;
					m_pGaussianProp[1].radius_scale = 4.5f;
					m_pGaussianProp[1].amp = 0.11f;
							
					m_nGaussianSize = 28;
							
					m_fColorAtten = 0.9f;
					break;
								
				case 7:
					m_nNumGaussiansInSingleBlur = 1;
					m_pGaussianProp[0].radius_scale = 0.5f;
					m_pGaussianProp[0].amp = 0.55f;
						
					m_nGaussianSize = 28;

					m_fColorAtten = 0.379f;
					break;
				}
			}

		}

		/// <summary>
		/// Parameters of one Gaussian: radius_scale multiplies the normalized squared distance in
		/// the exponent, and amp scales the result.
		/// </summary>
		struct GaussianProp
		{
			public float 	radius_scale;
			public float 	amp;
		};
		
		//---------------------------------------------------------------
		static VertexElement[] decl = new VertexElement[4] 
		{ 
			new VertexElement(0, 0, DeclarationType.Float3, DeclarationMethod.Default, DeclarationUsage.Position, 0),
			new VertexElement(0, (short) 12, DeclarationType.Float3, DeclarationMethod.Default, DeclarationUsage.Normal, 0),
			new VertexElement(0, (short) 24, DeclarationType.Float2, DeclarationMethod.Default, DeclarationUsage.TextureCoordinate, 0),
			VertexElement.VertexDeclarationEnd
		};

		/// <summary>
		/// Resource wrappers obtained from the resource manager in ValidateComponent2 and handed
		/// back in Dispose.
		/// </summary>
		private VResVertexShader resShaderVS = null;
		private VResPixelShader resShaderPS = null;
		private VResVertexDecl vertexDecl = null;
		private VResTextureDepthStencil texture1 = null;
		private VResTextureDepthStencil texture2 = null;
		private VVertexBuffer vertexBuffer = null;

		private static string src_AddFourSamples; //AddFourSamples shader
		private static string src_TexCoord4Offset; //TexCoord4Offset shader

		/// <summary>
		/// Source texture, read from the Texture property in ValidateComponent2 and again on every
		/// SetupAbs.
		/// </summary>
		private Microsoft.DirectX.Direct3D.Texture SRC = null;

		/// <summary>
		/// Raw Direct3D objects taken from the wrappers during Byte3 validation; RenderBlur works
		/// only with these.
		/// </summary>
		private VertexShader VS = null;
		private ConstantTable VSct = null;
		
		private PixelShader PS = null;
		private ConstantTable PSct = null;
		
		private VertexDeclaration VTXDCL = null;
		private Microsoft.DirectX.Direct3D.Texture TX1 = null;
		private Microsoft.DirectX.Direct3D.Texture TX2 = null;
		
		/// <summary>
		/// SF1 and SF2 are the render surfaces of TX1 and TX2; DEPTH1 is the only depth surface and
		/// serves both passes.
		/// </summary>
		private Microsoft.DirectX.Direct3D.Surface SF1 = null;
		private Microsoft.DirectX.Direct3D.Surface SF2 = null;
		private Microsoft.DirectX.Direct3D.Surface DEPTH1 = null;
		
		private Microsoft.DirectX.Direct3D.VertexBuffer VB = null;

		/// <summary>
		/// True only when shaders, declaration, quad, both targets and the depth surface are all
		/// present; it gates RenderBlur and GetTextureToUse.
		/// </summary>
		private bool allOK = false;

		/// <summary>
		/// Constant handles for WorldViewProj, the per-stage offsets T0 to T3 and the weights
		/// Weight0 to Weight3.
		/// </summary>
		private Microsoft.DirectX.Direct3D.EffectHandle hWorldViewProj = null;
		private Microsoft.DirectX.Direct3D.EffectHandle hT0_offset = null;
		private Microsoft.DirectX.Direct3D.EffectHandle hT1_offset = null;
		private Microsoft.DirectX.Direct3D.EffectHandle hT2_offset = null;
		private Microsoft.DirectX.Direct3D.EffectHandle hT3_offset = null;
		private Microsoft.DirectX.Direct3D.EffectHandle hW0 = null;
		private Microsoft.DirectX.Direct3D.EffectHandle hW1 = null;
		private Microsoft.DirectX.Direct3D.EffectHandle hW2 = null;
		private Microsoft.DirectX.Direct3D.EffectHandle hW3 = null;

        /// <summary>
        /// Shared by all instances: clamped addressing and linear filtering for the four source
        /// stages, set once in the static constructor.
        /// </summary>
        private static VSamplerState samplerState;
        private static VTextureState textureState;

		/// <summary>
		/// Whether adapter 0's hardware device reports pixel and vertex shader 1.1; checked
		/// statically and again on each Deserialize.
		/// </summary>
		private static bool supportsShader;
		/// <summary>
		/// Records whether the unsupported-shader message has already been logged.
		/// </summary>
		private static bool infoDisplayed;

		/// <summary>
		/// Working copies of the settings prepared in ValidateComponent2; gaussianBlurV is the same
		/// object as gaussianBlurH unless HVSeparate is on.
		/// </summary>
		private bool hvSeparate;
		private GaussianBlur gaussianBlurH;
		private GaussianBlur gaussianBlurV;

		/// <summary>
		/// Runs once before the class is first used. It checks shader support and logs once if
		/// support is missing, loads the two shader sources from embedded resources, and fills the
		/// shared sampler and texture states.
		/// </summary>
		static BlurTexture()
		{
			supportsShader = CheckShaderCaps(new Version(1, 1), new Version(1, 1));

			if (!supportsShader)
			{
                VLog.Info("Blur", "Your graphics card doesn´t support shader PS 1.1 or VS 1.1\nthat are necessary for the BlurTexture component!", VPopup.Error);
				infoDisplayed = true;
			}

			// read shaders
			if (src_AddFourSamples == null)
			{
				// GetResourceString yields null when the named manifest resource is absent.
				src_AddFourSamples = GetResourceString("Shader.Blur.GaussianBlur.psh");
				src_TexCoord4Offset = GetResourceString("Shader.Blur.GaussianBlur.vsh");
			}

			// setup states
			samplerState.Usage = VStructUsage.RenderSetup;
			samplerState.AddressU = TextureAddress.Clamp;
			samplerState.AddressV = TextureAddress.Clamp;
			samplerState.AddressW = TextureAddress.Clamp;
			samplerState.MipFilter = VTextureFilterMip.Linear;
			samplerState.MinFilter = VTextureFilterMin.Linear;
			samplerState.MagFilter = VTextureFilterMag.Linear;
			samplerState.MaxAnisotropy = 1;

			// Starts from the library's default texture state, with texture coordinate transforms
			// disabled.
			textureState = VRSTexture.Default_TextureState_Others;
			textureState.Usage = VStructUsage.RenderSetup;
			textureState.TransformFlags = TextureTransform.Disable;
		}

		/// <summary>
		/// Initial values, used until the first Byte2 validation replaces them.
		/// </summary>
		private bool addSmoothH = false;
		private float intensityH = 1.0f;
		private float blurFactorH = 100f;

		private bool addSmoothV = false;
		private float intensityV = 1.0f;
		private float blurFactorV = 100f;


		public BlurTexture(VSite site, string name)
			:
			base(site, name)
		{
			// Logs the unsupported-shader message here only if the static constructor has not
			// already done so.
			if (!supportsShader && !infoDisplayed)
			{
                VLog.Info("Blur", "Your graphics card doesn´t support shader PS 1.1 or VS 1.1\nthat are necessary for the BlurTexture component!", VPopup.Error);
			}
			else if (!supportsShader)
			{
				infoDisplayed = false;
			}

			// Every blur property is created with BGroup.Byte2, the group whose branch in
			// ValidateComponent2 copies the settings into the working fields.
			this._HVSeparate = new VBoolean(BGroup.Byte2,this, false);
			this._AddSmooth = new VBoolean(BGroup.Byte2, this, true);
			this._Intensity = new VSingle(BGroup.Byte2, this, 1);
			this._Factor = new VSingle(BGroup.Byte2, this, 100);
			this._Technique = new VInt32(BGroup.Byte2, this, 0);
			
			((VProperty)this._AddSmooth).Favored = true; 
			((VProperty)this._Intensity).Favored = true; 
			((VProperty)this._Factor).Favored = true;
			((VProperty)this._Technique).Favored = true;

			// The vertical-pass properties get the same defaults as their horizontal counterparts.
			_BlurVAddSmooth = new VBoolean(BGroup.Byte2, this, true);
			_BlurVIntensity = new VSingle(BGroup.Byte2, this, 1);
			_BlurVFactor = new VSingle(BGroup.Byte2, this, 100);
			_BlurVTechnique = new VInt32(BGroup.Byte2, this, 0);

			//modify texture
			((VProperty)this._Texture).Favored = true;
		}

		/// <summary>
		/// Writes format version 2: the four horizontal settings first, then HVSeparate and the
		/// four vertical settings; Deserialize reads them back in exactly this order.
		/// </summary>
		protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(2);
			serializer.Write(this._AddSmooth);
			serializer.Write(this._Intensity);
			serializer.Write(this._Factor);
			serializer.Write(this._Technique);
			serializer.Write(this._HVSeparate);
			serializer.Write(this._BlurVAddSmooth);
			serializer.Write(this._BlurVIntensity);
			serializer.Write(this._BlurVFactor);
			serializer.Write(this._BlurVTechnique);
		}

		protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{ 
			// Rechecks shader support when a scene is loaded and warns if it is missing; loading
			// continues either way.
			supportsShader = CheckShaderCaps(new Version(1, 1), new Version(1, 1));

			if(!supportsShader)
			{
                VLog.Info("Blur", "This Scene requires Pixelshader 1.1 and Vertexshader 1.1\nYour graphics card does not support them.\nThis Scene will not be rendered properly!", VPopup.Warning);
			}
			base.Deserialize(deserializer, context); 
			// Version 1 data holds only the first four settings; the else branch fills the rest
			// with the constructor's defaults.
			short v = deserializer.ReadVersion(2);
			this._AddSmooth = (VBoolean)deserializer.ReadObject();
			this._Intensity = (VSingle)deserializer.ReadObject();
			this._Factor = (VSingle)deserializer.ReadObject();
			this._Technique = (VInt32)deserializer.ReadObject();
			
			if (v >= 2)
			{
				this._HVSeparate = (VBoolean)deserializer.ReadObject();
				this._BlurVAddSmooth = (VBoolean)deserializer.ReadObject();
				this._BlurVIntensity = (VSingle)deserializer.ReadObject();
				this._BlurVFactor = (VSingle)deserializer.ReadObject();
				this._BlurVTechnique = (VInt32)deserializer.ReadObject();
			}
			else
			{
				this._HVSeparate = new VBoolean(BGroup.Byte2, this, false);

				this._BlurVAddSmooth = new VBoolean(BGroup.Byte2, this, true);
				this._BlurVIntensity = new VSingle(BGroup.Byte2, this, 1);
				this._BlurVFactor = new VSingle(BGroup.Byte2, this, 100);
				this._BlurVTechnique = new VInt32(BGroup.Byte2, this, 0);
			}
		}

		/// <summary>
		/// Returns every resource this component obtained to its manager before the base class
		/// disposes.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (this.resShaderVS != null)
				this.resShaderVS.ResourceManager.UngetResource(this, this.resShaderVS);
			if (this.resShaderPS != null)
				this.resShaderPS.ResourceManager.UngetResource(this, this.resShaderPS);
			if (this.vertexDecl != null)
				this.vertexDecl.ResourceManager.UngetResource(this, this.vertexDecl);
			if (this.texture1 != null)
				this.texture1.ResourceManager.UngetResource(this, this.texture1);
			if (this.texture2 != null)
				this.texture2.ResourceManager.UngetResource(this, this.texture2);
			if (this.vertexBuffer != null)
				this.vertexBuffer.ResourceManager.UngetResource(this, this.vertexBuffer);
			base.Dispose(disposing);
		}

        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			// Without shader support nothing is prepared, allOK stays false, and the groups are
			// returned unchanged without calling the base validation.
			if (!supportsShader)
			{
				return groups;
			}

			if ((groups & BGroup.Byte1) == BGroup.Byte1)
			{
				// Takes the underlying Direct3D texture of the source; no source, or a texture of
				// another kind, gives null, which SetupAbs treats as nothing to blur.
				this.SRC = this._Texture.Value == null ? null : ((VResTexture)this._Texture.Value).Texture as Microsoft.DirectX.Direct3D.Texture;
			}

			if ((groups & BGroup.Byte2) == BGroup.Byte2)
			{
				hvSeparate = _HVSeparate.Value;

				intensityH = _Intensity.Value;
				// Clamps to 0..100 whatever value is stored; 150, for instance, becomes 100.
				if (intensityH < 0)
					intensityH = 0;
				else if (intensityH > 100)
					intensityH = 100;
				blurFactorH = _Factor.Value;
				if (blurFactorH < 0)
					blurFactorH = 0;
				else if (blurFactorH > 100)
					blurFactorH = 100;

				// Technique 9 gives 9 % 8 = 1. The kernel is rebuilt only when the reduced value
				// changes, so changes to other settings reuse it.
				int t = _Technique.Value % NUM_TECH;
				if (gaussianBlurH == null || gaussianBlurH.Technique != t)
				{
					gaussianBlurH = new GaussianBlur(t);
				}
				addSmoothH = _AddSmooth.Value;

				if (hvSeparate)
				{
					intensityV = _BlurVIntensity.Value;
					if (intensityV < 0)
						intensityV = 0;
					else if (intensityV > 100)
						intensityV = 100;
					blurFactorV = _BlurVFactor.Value;
					if (blurFactorV < 0)
						blurFactorV = 0;
					else if (blurFactorV > 100)
						blurFactorV = 100;

					t = _BlurVTechnique.Value % NUM_TECH;
					if (gaussianBlurV == null || gaussianBlurV.Technique != t)
					{
						gaussianBlurV = new GaussianBlur(t);
					}
					addSmoothV = _BlurVAddSmooth.Value;
				}
				else
				{
					// Clone
					intensityV = intensityH;
					blurFactorV = blurFactorH;
					// Shares the horizontal kernel object instead of building a second one.
					gaussianBlurV = gaussianBlurH;
					addSmoothV = addSmoothH;
				}
			}

			if ((groups & BGroup.Byte3) == BGroup.Byte3)
			{
				// Clears every cached Direct3D object first, so a failure below leaves the fields
				// null rather than pointing at earlier objects.
				this.VS = null;
				this.PS = null;
				this.VTXDCL = null;
				this.TX1 = null;
				this.TX2 = null;
				this.SF1 = null;
				this.SF2 = null;
				this.DEPTH1 = null;
				this.VB = null;
				this.allOK = false;

				// Each GetResource call passes the previous wrapper so the manager can reuse it;
				// an exception aborts the remaining requests and leaves their fields null.
				try
				{
					this.vertexDecl = (VResVertexDecl)renderer.ResourceManager.GetResource(this, this.vertexDecl, VResVertexDecl.RG.SINGLETON, new VResVertexDecl.PS(BlurTexture.decl), device);
					if (this.vertexDecl.IsAlive)
					{
						this.VTXDCL = this.vertexDecl.VertexDecl;
					}

					// Requests the vertex shader compiled as vs_1_1 with entry Main and looks up
					// its constants; when the resource is invalid, every handle is null.
					this.resShaderVS = (VResVertexShader)renderer.ResourceManager.GetResource(this, this.resShaderVS, VResVertexShader.RG.SINGLETON, new VResVertexShader.PS(BlurTexture.src_TexCoord4Offset, "vs_1_1", "Main"), device);
					this.VS = this.resShaderVS.IsValid ? this.resShaderVS.Shader : null;
					this.VSct = this.resShaderVS.IsValid ? this.resShaderVS.ConstantTable : null;
					this.hWorldViewProj = this.resShaderVS.IsValid ? this.resShaderVS.ConstantTable.GetConstant(null, "WorldViewProj") : null;
					this.hT0_offset = this.resShaderVS.IsValid ? this.VSct.GetConstant(null, "T0_Offset") : null;
					this.hT1_offset = this.resShaderVS.IsValid ? this.VSct.GetConstant(null, "T1_Offset") : null;
					this.hT2_offset = this.resShaderVS.IsValid ? this.VSct.GetConstant(null, "T2_Offset") : null;
					this.hT3_offset = this.resShaderVS.IsValid ? this.VSct.GetConstant(null, "T3_Offset") : null;

					// The same for the pixel shader, compiled as ps_1_1, with its four weight
					// constants.
					this.resShaderPS = (VResPixelShader)renderer.ResourceManager.GetResource(this, this.resShaderPS, VResPixelShader.RG.SINGLETON, new VResPixelShader.PS(BlurTexture.src_AddFourSamples, "ps_1_1", "Main"), device);
					this.PS = this.resShaderPS.IsValid ? this.resShaderPS.Shader : null;
					this.PSct = this.resShaderPS.IsValid ? this.resShaderPS.ConstantTable : null;
					this.hW0 = this.resShaderPS.IsValid ? this.PSct.GetConstant(null, "Weight0") : null;
					this.hW1 = this.resShaderPS.IsValid ? this.PSct.GetConstant(null, "Weight1") : null;
					this.hW2 = this.resShaderPS.IsValid ? this.PSct.GetConstant(null, "Weight2") : null;
					this.hW3 = this.resShaderPS.IsValid ? this.PSct.GetConstant(null, "Weight3") : null;
					
					// Only texture1 gets a depth surface; the second pass draws into texture2 with
					// DEPTH1, and both targets are requested at the same 512×512 size.
					this.texture1 = (VResTextureDepthStencil)renderer.ResourceManager.GetResource(this, this.texture1, TextureRG.SINGLETON, new TexturePS(1, 512, 512, true), device);
					if (this.texture1.IsAlive)
					{
						this.TX1 = (Microsoft.DirectX.Direct3D.Texture)this.texture1.Texture;
						this.SF1 = this.texture1.RenderTarget;
						this.DEPTH1 = this.texture1.DepthStencil;
					}
					this.texture2 = (VResTextureDepthStencil)renderer.ResourceManager.GetResource(this, this.texture2, TextureRG.SINGLETON, new TexturePS(2, 512, 512, false), device);
					if (this.texture2.IsAlive)
					{
						this.TX2 = (Microsoft.DirectX.Direct3D.Texture)this.texture2.Texture;
						this.SF2 = this.texture2.RenderTarget;
					}
					
					this.vertexBuffer = (VVertexBuffer)renderer.ResourceManager.GetResource(this, this.vertexBuffer, VBRG.SINGLETON, new BlurTexture.VBPS(), device);
					if (this.vertexBuffer.IsAlive)
					{
						this.VB = vertexBuffer.VertexBuffer;
					} 
				}
				catch (Exception)
				{ 
				}

				// Any missing piece keeps allOK false, which disables RenderBlur and makes
				// GetTextureToUse return null.
				this.allOK = this.VS != null && this.PS != null && this.VB != null && this.VTXDCL != null && this.TX1 != null &&
					this.TX2 != null && this.SF1 != null && this.SF2 != null && this.DEPTH1 != null; 
			}

			return base.ValidateComponent2(renderer, device, groups);
		}

		
		/// <summary>
		/// Reads an embedded resource of this assembly as text and returns null if no resource has
		/// that name; the reader and stream are disposed afterwards.
		/// </summary>
		private static string GetResourceString(string name)
		{
			System.IO.Stream s = typeof(BlurTexture).Assembly.GetManifestResourceStream(name);
			if (s != null)
			{
				using (StreamReader sr = new StreamReader(s))
					return sr.ReadToEnd();
			}
			else
				return null;
		}

		/// <summary>
		/// Hands out texture2, the result of the vertical pass, or null while resources are
		/// incomplete.
		/// </summary>
		protected override VResTexture GetTextureToUse()
		{
			if (!this.allOK)
				return null;
			return texture2;
		}

		/// <summary>
		/// Re-reads the source on every call so the current underlying texture is used, blurs only
		/// when there is a source and all resources are present, and then continues with the base
		/// setup.
		/// </summary>
		public override bool SetupAbs(AbsNodeBase absNode, VRenderer renderer, VDevice device, VRenderContext context)
		{
			this.SRC = this._Texture.Value == null ? null : ((VResTexture)this._Texture.Value).Texture as Microsoft.DirectX.Direct3D.Texture;

			if (allOK && SRC != null)
			{
				RenderBlur(device, context);
			}

			return base.SetupAbs(absNode, renderer, device, context);
		}

		/// <summary>
		/// Runs two passes over a quad that fills the target. The first pass reads SRC in all four
		/// texture stages and writes TX1; the second reads TX1 and writes TX2 with the offsets
		/// turned vertical. Each draw samples four taps, one per stage, shifted by vertex shader
		/// constants and weighted by pixel shader constants. Every VRS Setup is paired with a later
		/// Restore.
		/// </summary>
		private void RenderBlur(VDevice device, VRenderContext context)
		{
			// get device
			Device dev = device.Device;

			// prepare render settings
			device.VRS.ZFunction.Setup(YesNo.No, YesNo.No);
			// Depth testing, depth writing and the alpha test are turned off for both passes and
			// restored only at the very end.
			device.VRS.AlphaFunction.Setup(YesNo.No);

			// ping pong target
			device.VRS.RenderTarget.Setup(this.SF1, this.DEPTH1);

			// setup textures
            device.VRS.Texture.Setup(VTextureStage.Texture1, SRC, textureState, samplerState, Matrix.Identity);
            device.VRS.Texture.Setup(VTextureStage.Texture2, SRC, textureState, samplerState, Matrix.Identity);
            device.VRS.Texture.Setup(VTextureStage.Texture3, SRC, textureState, samplerState, Matrix.Identity);
            device.VRS.Texture.Setup(VTextureStage.Texture4, SRC, textureState, samplerState, Matrix.Identity);

			// setup blending mode
			if (addSmoothH)
				device.VRS.AlphaBlending.Setup(YesNo.No, YesNo.No, Blend.One, Blend.One, Microsoft.DirectX.Direct3D.BlendOperation.Add, Blend.One, Blend.Zero, Microsoft.DirectX.Direct3D.BlendOperation.Add);
			else
                device.VRS.AlphaBlending.Setup(YesNo.No, YesNo.No, Blend.One, Blend.InvSourceColor, Microsoft.DirectX.Direct3D.BlendOperation.Add, Blend.One, Blend.Zero, Microsoft.DirectX.Direct3D.BlendOperation.Add);
			
			// Marks that the extra blend state pushed from the second batch on needs its own
			// Restore.
			bool blendOptim = false;
			
			// apply render stuff
			device.VRS.Apply();

			// setup texcoords
			device.VRS.Texture.EnsureTextureCoordinateIndex(4);
			
			// setup shaders
			VSct.SetValue(dev, this.hWorldViewProj, Matrix.Identity);
			// With WorldViewProj set to identity above, the quad's -1..1 corners fill the whole
			// target.
			dev.VertexDeclaration = VTXDCL;
			dev.VertexShader = VS;
			dev.PixelShader = PS;
			// The stride is the PositionTextured size, matching the quad buffer built by VBRG.
			dev.SetStreamSource(0, this.VB, 0, VertexInformation.GetFormatSize(VertexFormats.PositionTextured));
			dev.VertexFormat = VertexFormats.PositionTextured;

			// Each unit of du or dv moves a tap by 1/256 in texture coordinates.
			float ru = 1/256.0f;		// inverted resolution of target texture
			float rv = 1/256.0f;		// inverted resolution of target texture

			// Four float4 constants each: per tap, the weight repeated in all four components, and
			// the UV offset with zero z and w.
			float[] factors = new float[4*4];
			float[] offsets = new float[4*4];

			{
				// At Factor 100, blurFact is 1 and kontrast is 0, so the weights are
				// coef·ColorAtten·Intensity. At Factor 0, every offset is zero and each of the n
				// taps gets weight 1/n, summing to 1. At Factor 50 with n = 16, kontrast is 0.5/16
				// = 0.03125.
				int n = gaussianBlurH.Size;
				float blurFact = blurFactorH/100.0f;
				float kontrast = (1.0f-blurFact)*(1.0f/n);
				float brightness = gaussianBlurH.ColorAtten*intensityH*blurFact;

				// n is a multiple of four, so i + j stays inside the kernel.
				for (int i=0; i < n; i+=4)
				{
					// The first batch is drawn with the blend setup chosen above; from the second
					// batch on, Setup(YesNo.Yes) is pushed and applied so later batches blend with
					// what earlier ones wrote.
					if (i == 4)
					{
						device.VRS.AlphaBlending.Setup(YesNo.Yes);
						device.VRS.AlphaBlending.Apply(false);
						blendOptim = true;
					}

					for (int j=0; j < 4; j++)
					{
						FilterKernelElement elem = gaussianBlurH[i+j];

						factors[j*4+0] = elem.coef*brightness + kontrast;
						factors[j*4+1] = elem.coef*brightness + kontrast;
						factors[j*4+2] = elem.coef*brightness + kontrast;
						factors[j*4+3] = elem.coef*brightness + kontrast;

						float du = ru * elem.du;
						float dv = rv * elem.dv;

						offsets[j*4+0] = du*blurFact;
						offsets[j*4+1] = dv*blurFact;
						offsets[j*4+2] = 0;
						offsets[j*4+3] = 0;
					}

					// constants
					dev.SetPixelShaderConstant(0, factors);
					dev.SetVertexShaderConstant(4, offsets);
					// Two triangles, the six-vertex quad.
					dev.DrawPrimitives(PrimitiveType.TriangleList, 0, 2);
				}
			}

			// restore states
			device.VRS.RenderTarget.Restore();
            // One Restore for each of the four texture stages set up for this pass.
            device.VRS.Texture.Restore();
            device.VRS.Texture.Restore();
            device.VRS.Texture.Restore();
            device.VRS.Texture.Restore();
			// Pops the blend state chosen for the pass; the if below pops the one pushed at the
			// second batch.
			device.VRS.AlphaBlending.Restore();
			if (blendOptim)
				device.VRS.AlphaBlending.Restore();

			// ping pong back
            device.VRS.RenderTarget.Setup(this.SF2, this.DEPTH1);

			// setup textures
            device.VRS.Texture.Setup(VTextureStage.Texture1, TX1, textureState, samplerState, Matrix.Identity);
            device.VRS.Texture.Setup(VTextureStage.Texture2, TX1, textureState, samplerState, Matrix.Identity);
            device.VRS.Texture.Setup(VTextureStage.Texture3, TX1, textureState, samplerState, Matrix.Identity);
            device.VRS.Texture.Setup(VTextureStage.Texture4, TX1, textureState, samplerState, Matrix.Identity);

			// setup blending mode
			if (addSmoothV)
                device.VRS.AlphaBlending.Setup(YesNo.No, YesNo.No, Blend.One, Blend.One, Microsoft.DirectX.Direct3D.BlendOperation.Add, Blend.One, Blend.Zero, Microsoft.DirectX.Direct3D.BlendOperation.Add);
			else
                device.VRS.AlphaBlending.Setup(YesNo.No, YesNo.No, Blend.One, Blend.InvSourceColor, Microsoft.DirectX.Direct3D.BlendOperation.Add, Blend.One, Blend.Zero, Microsoft.DirectX.Direct3D.BlendOperation.Add);
			// Reset so the vertical pass tracks its own extra blend state.
			blendOptim = false;

			// apply render stuff
			device.VRS.Apply();

			// setup texcoords
			device.VRS.Texture.EnsureTextureCoordinateIndex(4);

			// setup shaders
			dev.VertexDeclaration = VTXDCL;
			dev.VertexShader = VS;
			dev.PixelShader = PS;
			dev.SetStreamSource(0, this.VB, 0, VertexInformation.GetFormatSize(VertexFormats.PositionTextured));
			dev.VertexFormat = VertexFormats.PositionTextured;

			{
				// Same weighting as the horizontal pass, using the vertical settings, which equal
				// the horizontal ones when HVSeparate is off.
				int n = gaussianBlurV.Size;
				float blurFact = blurFactorV/100.0f;
				float kontrast = (1.0f-blurFact)*(1.0f/n);
				float brightness = gaussianBlurV.ColorAtten*intensityV*blurFact;

				for (int i=0; i < n; i+=4)
				{
					if (i == 4)
					{
						device.VRS.AlphaBlending.Setup(YesNo.Yes);
						device.VRS.AlphaBlending.Apply(false);
						blendOptim = true;
					}

					for (int j=0; j < 4; j++)
					{
						FilterKernelElement elem = gaussianBlurV[i+j];

						factors[j*4+0] = elem.coef*brightness + kontrast;
						factors[j*4+1] = elem.coef*brightness + kontrast;
						factors[j*4+2] = elem.coef*brightness + kontrast;
						factors[j*4+3] = elem.coef*brightness + kontrast;

						// du and dv are swapped, so a kernel of horizontal offsets with dv = 0
						// samples along V: a tap with du = -13 shifts V by -13/256 times blurFact.
						float du = ru * elem.dv;
						float dv = rv * elem.du;

						offsets[j*4+0] = du*blurFact;
						offsets[j*4+1] = dv*blurFact;
						offsets[j*4+2] = 0;
						offsets[j*4+3] = 0;
					}

					// constants
					dev.SetPixelShaderConstant(0, factors);
					dev.SetVertexShaderConstant(4, offsets);
					dev.DrawPrimitives(PrimitiveType.TriangleList, 0, 2);
				}
			}	

			// restore states
			device.VRS.RenderTarget.Restore();
            device.VRS.Texture.Restore();
            device.VRS.Texture.Restore();
            device.VRS.Texture.Restore();
            device.VRS.Texture.Restore();
			device.VRS.AlphaBlending.Restore();
			if (blendOptim)
				device.VRS.AlphaBlending.Restore();
			// The depth and alpha-test states set at the start are popped only now, after both
			// passes.
			device.VRS.AlphaFunction.Restore();
			device.VRS.ZFunction.Restore();

			// Reapplies the restored render target, switching back to the target in use before the
			// blur.
			device.VRS.RenderTarget.Apply(true);

			// restore settings
			device.VRS.Viewport.Setup(null);
			// Sets, pops and reapplies the viewport state so later draws use the restored
			// viewport.
			device.VRS.Viewport.Restore();
			device.VRS.Viewport.Apply(true);

			// restore shaders
			dev.VertexShader = null;
			// Both shaders are unbound, leaving the device in fixed-function mode for whatever
			// renders next.
			dev.PixelShader = null;
		}

		/// <summary>
		/// Compares the shader versions reported for adapter 0's hardware device with the minimums
		/// and fails if either is lower; with Version comparison, 1.1 passes against 1.1, and 2.0
		/// passes as well.
		/// </summary>
		static bool CheckShaderCaps(Version psVers, Version vsVers)
		{
			Caps caps = Manager.GetDeviceCaps(0, DeviceType.Hardware);

			Version pixelShaderVersion = caps.PixelShaderVersion;
			if (pixelShaderVersion < psVers)
				return false;

			Version vertexShaderVersion = caps.VertexShaderVersion;
			if (vertexShaderVersion < vsVers)
				return false;

			return true;
		}
	}
}
