/*
 * Provides an edge detection shader node with editable scale, pixel size and edge colour, all in
 * Group1. ValidateComponent2 turns them into plain fields, dividing pixel size by 1000, and then
 * lets the base class build the vertex and pixel shaders. The nested ABS node needs no
 * transformation. Its Setup binds the shader, clearing texture stage 0 when no simple texture is
 * on top. Flags record what was pushed, so Restore pops exactly that. The IManagedCategories
 * members give the editor's category order.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Runtime.Serialization;

using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

using Zalrafen.Kernel;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.CModel;

namespace Zalrafen.Shader.EdgeDetection
{
    [VToolBoxItem("Edge Detection", "Edge", "Icons.EdgeDetection.png", "Zalrafen.Nodes.Design")]
    [ClassIcon("Icons.EdgeDetection.png", "Zalrafen.Nodes.Design")]
    [Category("Shader")]
    public class EdgeDetection : ShaderBaseSingleLinkable, IManagedCategories
    {

        #region Implementation

        protected VSingle		_Scale;
        protected VSingle       _Pixelsize;
        private VColor			_EdgeColor;

        float scale;
        float pixelsize;
        ColorValue edgeColor;

        protected override Zalrafen.Kernel.CModel.BGroup InputGroups
        {
            get { return base.InputGroups | Zalrafen.Kernel.CModel.BGroup.Group1; }
        }

        public EdgeDetection(VSite site, String name)
			: base(site, name)
		{
			_Scale             = new VSingle(BGroup.Group1, this, 4.0f);
            // The default 3 is stored as 3.0f and becomes 0.003 in ValidateComponent2.
            _Pixelsize         = new VSingle(BGroup.Group1, this, 3);
			_EdgeColor		   = new VColor(BGroup.Group1, this, Color.White);

            _Scale.Favored = true;
            _Pixelsize.Favored = true;
            _EdgeColor.Favored = true;
		}

		/// <summary>
		/// Deserialize reads these three values back in the same order; there is only version 1, so
		/// adding a value means a new version and a conditional read.
		/// </summary>
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(1);
			serializer.Write(_Scale);
            serializer.Write(_Pixelsize);
			serializer.Write(_EdgeColor);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);                                 
            deserializer.ReadVersion(1);
            _Scale = (VSingle)deserializer.ReadObject();
            _Pixelsize = (VSingle)deserializer.ReadObject();
            _EdgeColor = (VColor)deserializer.ReadObject();
		}

		/// <summary>
		/// Unlike Corona's values, the range allows negative numbers.
		/// </summary>
		[DefaultValue(4.0f)]
		[MinMax(Single.MinValue, Single.MaxValue, 1.0f)]
		[Category("Edge")]
		public float Scale
		{
			get { return this._Scale.Value; }
			set { this._Scale.SetValue(value); }
		}

		[DefaultValue(3.0f)]
		[MinMax(Single.MinValue, Single.MaxValue, 1.0f)]
		[Category("Edge")]
		public float Pixelsize
		{
			get { return this._Pixelsize.Value; }
			set { this._Pixelsize.SetValue(value); }
		}

		[Category("Edge")]
		[DefaultValue(typeof(Color), "White")]
		[WithAlpha(false)]
  		[VBindable]
		public System.Drawing.Color EdgeColor
		{
			get { return _EdgeColor.Value; }
			set { _EdgeColor.SetValue(value); }
		}

		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if ((groups & BGroup.Group1) != 0)
			{
				scale = _Scale.Value;
                // The edited pixel size is scaled down by 1000, so the default 3 becomes 0.003 and
                // 10 becomes 0.01.
                pixelsize = _Pixelsize.Value / 1000.0f;
                edgeColor = ColorValue.FromColor(_EdgeColor.Value);
			}

            // now let our base class generate the shaders
            return base.ValidateComponent2(renderer, device, groups);
		}

        #endregion

        #region ShaderBase

        protected override VVertexType VertexType
        {
            get { return VVertexType.PositionTexture; }
        }

        protected override string VertexShaderSource
        {
            get { return ShaderBase.GetSourceFromResource("Shader.EdgeDetection.EdgeDetection.vsh"); }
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
			get { return ShaderBase.GetSourceFromResource("Shader.EdgeDetection.EdgeDetection.psh"); }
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

			internal struct PS_CONSTANTS
			{
				/// <summary>
				/// Parameter plus the private filler float make up four floats, so EdgeColor starts
				/// on the next group of four.
				/// </summary>
				public Vector3		Parameter;
				private float		_Parameter;				
                public ColorValue   EdgeColor;
			}

			internal struct	VS_CONSTANTS
			{
				public Matrix		WorldViewProj;
			}			

			#endregion

			PS_CONSTANTS psc;

			VS_CONSTANTS vsc;

			EdgeDetection edge;

			bool setupDone = false;

			bool textureSetup = false;

			public ABS(EdgeDetection edge)
				: base(edge)
			{
				this.edge = edge;	

				psc = new PS_CONSTANTS();
				vsc = new VS_CONSTANTS();
			}

			/// <summary>
			/// No transformation is requested, so OnTransformationChanged has nothing to recompute.
			/// </summary>
			protected override SMT RequiredTransformation { get { return SMT.None; } }

			protected override void OnTransformationChanged(SMT invalidSMT)
			{
			}

            protected override int TextureCoordinateCount()
            {
                return 1;
            }

			protected override bool Setup(Zalrafen.Kernel.Gfx.VRenderer renderer, Zalrafen.Kernel.Gfx.VDevice device, Zalrafen.Kernel.Gfx.VRenderContext context)
			{
				// Both flags are reset on every call, so Restore never pops state left over from
				// an earlier pass. Setup returns true on every path, including the inactive one.
				setupDone = false;
				textureSetup = false;

                if (Inactive)
					return true;

				if (edge.shaderValid)
				{
					// Stage 0 is cleared only when the top of the texture stack is not a simple
					// texture on stage 0, and textureSetup records that push.
					if (!device.VRS.Texture.IsSimpleTextureOnTop(0))
					{
						device.VRS.Texture.Setup(Zalrafen.Kernel.Gfx.VTextureStage.Stage0, (BaseTexture)null);
						textureSetup = true;
					}

					device.VRS.Shader.Setup(this);

					setupDone = true;
				}

				return true;
			}

			protected override void Restore(Zalrafen.Kernel.Gfx.VRenderer renderer, Zalrafen.Kernel.Gfx.VDevice device, Zalrafen.Kernel.Gfx.VRenderContext context)
			{
				// The texture pushed in Setup is popped here along with the shader.
				if (setupDone)
					device.VRS.Shader.Restore();
				// The texture flag is cleared after popping, while setupDone is reset by the next
				// Setup.
				if (textureSetup)
				{
					device.VRS.Texture.Restore();
					textureSetup = false;
				}
            }
		}
        #endregion

        #region IManagedCategories Members
        public bool CanSort
        {
            get	{return true;}
        }

        public string[] GetDefaultCollapsed()
        {
            return null;
        }

        /// <summary>
        /// Categories are listed in this order. Null from GetDefaultCollapsed means no category
        /// list is given for collapsing.
        /// </summary>
        public string[] GetSortedCats()
        {
            return new String[] { "Edge", "State" };
        }
        
        #endregion
    }
}
