using System;
using System.Collections;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Sys;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Zalrafen.Text;

namespace Zalrafen.Fonts
{
    /// <summary>
    /// Internal struct collecting character/texture indices.
    /// </summary>
    internal struct ChrTexIndex
    {
        /// <summary>
        /// Quad number inside the shared vertex and index buffers. It selects vertices ChrIndex*4
        /// and indices ChrIndex*6.
        /// </summary>
        internal int ChrIndex;
        /// <summary>
        /// Sheet number before it is multiplied by blurIndexOffset to reach the textures array.
        /// </summary>
        internal int TexIndex;

        internal ChrTexIndex(int chrIndex, int texIndex)
        {
            this.ChrIndex = chrIndex;
            this.TexIndex = texIndex;
        }
    }

    /// <summary>
    /// A vector font object based on precalculated texture data
    /// </summary>
	public partial class VTextureFont : VFont, IAbsWorld, IAbsBaseExt, IAbsBase
	{
        // Fields
        private Device device;
        /// <summary>
        /// Laid out in groups of blurIndexOffset per sheet, unblurred first: entry = sheet *
        /// blurIndexOffset + blurLevel. For example, sheet 2, offset 3 and blur 1 give entry 7.
        /// </summary>
        private Texture[] textures;
        private Hashtable locations;
        private float charHeight;
        private float blurOffset;
        /// <summary>
        /// Number of blur variants stored per sheet. Every blur level is clamped into
        /// 0..blurIndexOffset-1.
        /// </summary>
        private int blurIndexOffset;
        private float vFontToFontRatio;
        private float scaleToRef;
        private float baseLine;
        private VFontID vFontId;

        // Internals
        private Hashtable charTexIndices;
        /// <summary>
        /// A shared texture state for all texture fonts. Diffuse is modulated with the texture
        /// colour, so a material's colour and alpha tint the glyph.
        /// </summary>
        public static VTextureState TextureFontTS;
        private Matrix currentWorld;
        /// <summary>
        /// Cache for DrawCharacter. The scaling matrix is rebuilt only when the size changes
        /// between consecutive glyphs.
        /// </summary>
        private float lastScaling;
        private Matrix lastScalMatrix;

        static VTextureFont()
        {
            TextureFontTS = new VTextureState();
            TextureFontTS.ColorArg1 = TextureArgument.Diffuse;
            TextureFontTS.ColorArg2 = TextureArgument.TextureColor;
            TextureFontTS.ColorOp = TextureOperation.Modulate;
            TextureFontTS.AlphaArg1 = TextureArgument.Diffuse;
            TextureFontTS.AlphaArg2 = TextureArgument.TextureColor;
            TextureFontTS.AlphaOp = TextureOperation.Modulate;
        }

        private bool initialized = false;
        private VertexBuffer vbDyn = null;
        private IndexBuffer ibDyn = null;
        /// <summary>
        /// Two triangles per quad over its four corners, 0-2-1 and 1-2-3. This is why each glyph
        /// uses 4 vertices, 6 indices and 2 primitives.
        /// </summary>
        private short[] face = new short[] { 0, 2, 1, 1, 2, 3 };
        /// <summary>
        /// Last stage and texture entry bound by this font. They are used to skip redundant
        /// SetTexture calls. ResetLastSaved sets them back to -1 so the next draw binds again.
        /// </summary>
        private int lastTexStage = -1;
        private int lastTexIndex = -1;

        /// <summary>
        /// Initializes a new instance of the VTextureFont class based on given data.
        /// </summary>
        /// <param name="device">Rendering device which is meant to use the texture font</param>
        /// <param name="textures">Textures containing the characters</param>
        /// <param name="blurOffset">Offset for geometry rendering of blurred texture</param>
        /// <param name="baseLine">Offset for base alignment</param>
        /// <param name="locations">Texture locations</param>
        /// <param name="blurIndexOffset">Index offset to line blurred versions of texture</param>
        /// <param name="vFontToFontRatio">Ratio between a zalrafen font setting of size 1.0 and the font source given (eg 50, 72, ...).</param>
        internal VTextureFont(Device device, VFontID vFontId, Texture[] textures, float blurOffset, float baseLine, Hashtable locations, int blurIndexOffset, float vFontToFontRatio)
		{
            if (device == null)
            {
                throw new ArgumentNullException("device", "Device must be specified!");
            }
            if (textures == null || textures.Length == 0)
            {
                throw new ArgumentNullException("textures", "Texture array is empty!");
            }
            if (locations == null || locations.Count == 0)
            {
                throw new ArgumentNullException("locations", "Unicode location information is missing!");
            }
            if (blurIndexOffset < 1)
            {
                throw new ArgumentException("Index offset to next unblurred texture must be greater than 0!");
            }
            if (vFontToFontRatio <= 0)
            {
                throw new ArgumentException("Texture font to original font ratio must be greater 0!", "texToFontRatio");
            }
            this.device = device;
            this.vFontId = vFontId;
            this.textures = textures;
            this.blurOffset = blurOffset;
            this.blurIndexOffset = blurIndexOffset;
            this.baseLine = baseLine;
            this.locations = locations;
            this.vFontToFontRatio = vFontToFontRatio;
            scaleToRef = VFONT_CHAR_SIZE_REF / vFontToFontRatio;
            // The glyph height comes from whichever entry the Hashtable yields first. Hashtable
            // order is not defined, so the value is only meaningful if all locations share one
            // height.
            IDictionaryEnumerator en = locations.GetEnumerator();
            en.MoveNext();
            // The blur margin is removed on both sides, then the result is converted to reference
            // size. For example, a height of 60 with blurOffset 5 gives 50 * scaleToRef.
            charHeight = ((UnicodeTexLocationF)en.Value).Location.Height - (blurOffset * 2);
            charHeight *= scaleToRef;
		}

        #region Public Methods / Properties
        /// <summary>
        /// Unique font id.
        /// </summary>
        public override VFontID VFontId
        {
            get { return this.vFontId;  }
        }

        /// <summary>
        /// Ratio between font size 1.0 in zalrafen font settings and font size 1.0 in original font.
        /// </summary>
        public override float VFontToFontRatio
        {
            get { return this.vFontToFontRatio; }
        }

        /// <summary>
        /// Locations and mapping information for meshes or textures!
        /// </summary>
        public override Hashtable Locations
        {
            get { return this.locations; }
        }

        /// <summary>
        /// Ratio for size 1.0 in zalrafen font settings scaling to reference size VFONT_CHAR_SIZE_REF.
        /// </summary>
        public override float ScaleToRef
        {
            get { return this.scaleToRef; }
        }

        /// <summary>
        /// Base line (for texture based glyphs).
        /// </summary>
        public override float BaseLine
        {
            get { return this.baseLine; }
        }

        /// <summary>
        /// Blur offset (for texture based glyphs).
        /// </summary>        
        public override float BlurOffset
        {
            get { return this.blurOffset; }
        }

        /// <summary>
        /// Disposes of all managed resources in this font object.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // cleanup managed resources.
                if (textures != null)
                {
                    for (int i = 0; i < textures.Length; i++)
                    {
                        if (textures[i] != null)
                        {
                            textures[i].Dispose();
                        }
                    }
                    textures = null;
                }

                if (this.vbDyn != null)
                {
                    this.vbDyn.Dispose();
                }
                this.vbDyn = null;

                if (this.ibDyn != null)
                {
                    this.ibDyn.Dispose();
                }
                this.ibDyn = null;

                this.locations = null;
                this.charTexIndices = null;
            }
            // Unlike VMeshFont, this also hands disposal on to the base class.
            base.Dispose(disposing);
        }

        /// <summary>
        /// Reset last saved states like texture index etc.
        /// </summary>
        public override void ResetLastSaved()
        {
            // Call this whenever other code may have changed the bound texture. Otherwise the next
            // glyph can skip SetTexture and draw with the wrong sheet.
            this.lastTexStage = -1;
            this.lastTexIndex = -1;
        }

        /// <summary>
        /// Draws serveral characters of a zalrafen text.
        /// </summary>
        /// <param name="textToRender">Text to render</param>
        /// <param name="minCharIndex">First character to draw</param>
        /// <param name="maxCharIndex">Last character to draw (last character +1)</param>
        /// <param name="texStage">Texture stage to use with texture</param>
        /// <param name="vDevice">Rendering device to use</param>
        /// <param name="ratios">Ratios depending on fontsizes and fontsources</param>
        /// <param name="world">original world from FontGeometry</param>
        /// <param name="blurLevel">Blur level to be used for shadow rendering</param>
        public override void DrawCharacters(VText textToRender, int minCharIndex, int maxCharIndex, int texStage, VDevice vDevice, float[] ratios, Matrix world, int blurLevel)
        {
            // The shared quad buffers are built lazily on first draw and must exist before they
            // are bound below.
            if (!this.initialized)
            {
                this.InitializeTextAll();
            }


            //	Define the source data
            device.VertexFormat = (VertexFormats.Position | VertexFormats.Normal | VertexFormats.Texture1);
            // The dynamic buffers are bound once for the whole range. Every visible glyph then
            // draws from them with only the texture and world changing.
            device.SetStreamSource(0, vbDyn, 0);
            device.Indices = ibDyn;

            VChar chr;
            float ratio;
            Matrix localTrans;
            int chrIndex = 0;
            int texIndex = 0;

            // maxCharIndex is exclusive. Characters that are not visible change no state.
            for (int i = minCharIndex; i < maxCharIndex; i++)
            {
                chr = textToRender[i];
                if (chr.IsVisible)
                {
                    if (chr.Alpha < 1.0f)
                    {
                        vDevice.VRS.Material.Setup(chr.Alpha);
                        vDevice.VRS.Material.Apply();
                    }
                    ratio = ratios[chr.FontIndex];
                    localTrans = chr.Transformation;
                    localTrans.M41 *= ratio;
                    localTrans.M42 *= ratio;
                    localTrans.M43 *= ratio;
                    // The clamp runs per glyph but only changes the value on the first pass; later
                    // glyphs see the clamped level.
                    if (blurLevel < 0)
                    {
                        blurLevel = 0;
                    }
                    else if (blurLevel >= blurIndexOffset)
                    {
                        blurLevel = blurIndexOffset - 1;
                    }
                    // Every drawn character must have an entry. The lookup result is unboxed
                    // directly, so a missing key does not fall through to the else branch.
                    if (charTexIndices != null)
                    {
                        ChrTexIndex cti = ((ChrTexIndex)charTexIndices[chr.Character]);
                        chrIndex = cti.ChrIndex;
                        texIndex = cti.TexIndex * blurIndexOffset;
                    }
                    else
                    {
                        return;
                    }
                    float size = chr.Size * scaleToRef;
                    // The texture is rebound only when the stage or the final entry (sheet *
                    // blurIndexOffset + blurLevel) differs from the last bind.
                    if (texStage != this.lastTexStage || texIndex + blurLevel != this.lastTexIndex)
                    {
                        this.lastTexStage = texStage;
                        this.lastTexIndex = texIndex + blurLevel;
                        vDevice.Device.SetTexture(this.lastTexStage, textures[this.lastTexIndex]);
                    }

                    // Equivalent to localTrans * Matrix.Scaling(size). The translation therefore
                    // ends up scaled by ratio * size.
                    localTrans.M11 *= size; localTrans.M12 *= size; localTrans.M13 *= size;
                    localTrans.M21 *= size; localTrans.M22 *= size; localTrans.M23 *= size;
                    localTrans.M31 *= size; localTrans.M32 *= size; localTrans.M33 *= size;
                    localTrans.M41 *= size; localTrans.M42 *= size; localTrans.M43 *= size;
                    // always store full world / localTransformation
                    this.currentWorld = Matrix.Multiply(localTrans, world);

                    vDevice.Device.Transform.World = this.currentWorld;
                    // Draws quad chrIndex only. For example, chrIndex 5 uses vertices 20 to 23 and
                    // indices 30 to 35 as 2 triangles.
                    device.DrawIndexedPrimitives(PrimitiveType.TriangleList,
                            0,
                            chrIndex * 4,
                            4,
                            chrIndex * 6,
                            2);
                    // The material is restored under the same alpha test as its setup, so
                    // translucent glyphs stay paired.
                    if (chr.Alpha < 1.0f)
                    {
                        vDevice.VRS.Material.Restore();
                        vDevice.VRS.Material.Apply();
                    }
                }
            }
        }

        /// <summary>
        /// Draws a singe character.
        /// </summary>
        /// <param name="texStage">Texture stage to use for rendering</param>
        /// <param name="vDevice">RenderingDevice to use</param>
        /// <param name="ratio">Fontsize to font original font (depending on mesh font) ratio</param>
        /// <param name="vChar">Character incl. settings and matrix containing the glyph</param>
        /// <param name="world">Original matrix from FontGeometry without any transformation!</param>
        /// <param name="blurLevel">Blur level to use for rendering</param>
        public override void DrawCharacter(int texStage, VDevice vDevice, float ratio, VChar vChar, Matrix world, int blurLevel)
        {
            if (!this.initialized)
            {
                this.InitializeTextAll();
            }

            Matrix localTrans = vChar.Transformation;
            char c = vChar.Character;
            localTrans.M41 *= ratio;
            localTrans.M42 *= ratio;
            localTrans.M43 *= ratio;
            // This clamp keeps the index within the current sheet's blur group, so one sheet's
            // variants never reach into the next sheet's group.
            if (blurLevel < 0)
            {
                blurLevel = 0;
            }
            else if (blurLevel >= blurIndexOffset)
            {
                blurLevel = blurIndexOffset - 1;
            }
            int chrIndex = 0;
            int texIndex = 0;
            if (charTexIndices != null)
            {
                ChrTexIndex cti = ((ChrTexIndex)charTexIndices[c]);
                chrIndex = cti.ChrIndex;
                texIndex = cti.TexIndex * blurIndexOffset;
            }
            else
            {
                return;
            }

            //	Define the source data
            device.VertexFormat = (VertexFormats.Position | VertexFormats.Normal | VertexFormats.Texture1);
            device.SetStreamSource(0, vbDyn, 0);
            device.Indices = ibDyn;
            // lastScaling starts at 0. Consecutive glyphs of equal size reuse the cached scaling
            // matrix.
            float scaling = vChar.Size * scaleToRef;           
            if (scaling != this.lastScaling)
            {
                this.lastScaling = scaling;
                this.lastScalMatrix = Matrix.Scaling(this.lastScaling, this.lastScaling, this.lastScaling);
            }
            // The order is local, then scale, then world. Scaling after the local transform also
            // multiplies the translation, as the explicit row scaling in DrawCharacters does.
            this.currentWorld = Matrix.Multiply(Matrix.Multiply(localTrans, this.lastScalMatrix), world);

            // The state is recorded after SetTexture, so the cache only reflects a bind that was
            // actually issued.
            if (texStage != this.lastTexStage || texIndex + blurLevel != this.lastTexIndex)
            {
                vDevice.Device.SetTexture(texStage, textures[texIndex + blurLevel]);
                this.lastTexStage = texStage;
                this.lastTexIndex = texIndex + blurLevel;
            }

            vDevice.Device.Transform.World = this.currentWorld;
            device.DrawIndexedPrimitives(PrimitiveType.TriangleList,
                    0,
                    chrIndex * 4,
                    4,
                    chrIndex * 6,
                    2);
        }

        /// <summary>
        /// Draws Text using the resource data.
        /// </summary>
        /// <param name="texStage">target texure stage</param>
        /// <param name="vDevice">device to use for rendering</param>
        /// <param name="staticFont">static font resource containing text</param>
        /// <param name="world">world matrix used for transformation</param>
        /// <param name="blurLevel">blur index to use</param>
        public override void DrawText(int texStage, VDevice vDevice, VResStaticFont staticFont, Matrix world, int blurLevel)
        {
            // A static font without both buffers draws nothing and leaves all device state
            // untouched.
            if (staticFont.VertexBuffer != null && staticFont.IndexBuffer != null)
            {
                if (blurLevel < 0)
                {
                    blurLevel = 0;
                }
                else if (blurLevel >= blurIndexOffset)
                {
                    blurLevel = blurIndexOffset - 1;
                }

                // Render states are applied before the buffers are bound, so the draws below run
                // under the current state set.
                vDevice.VRS.Apply();
                device.VertexFormat = staticFont.VertexFormats;
                device.SetStreamSource(0, staticFont.VertexBuffer, 0);
                device.Indices = staticFont.IndexBuffer;

                vDevice.World = world;
                int[] texIndices = staticFont.TexIndices;
                // texRanges must hold texIndices.Length + 1 entries. Range i covers quads
                // texRanges[i] up to texRanges[i+1]-1, which all use texIndices[i].
                int[] texRanges = staticFont.TexRanges;

                PrimitiveType pt = staticFont.PrimitiveType;
                
                for (int i = 0; i < texIndices.Length; i++)
                {
                    // Calculate texture index including blur index offset!
                    int texIndex = texIndices[i] * blurIndexOffset + blurLevel;

                    // Draw textures using tex ranges!
                    int minVertexIndex = texRanges[i];
                    // Counted in quads. For example, ranges {0, 10, 15} draw 10 quads (40
                    // vertices, 20 triangles) from the first sheet, then 5 quads starting at
                    // vertex 40 and index 60.
                    int numVertices = texRanges[i + 1] - minVertexIndex;
                    // Bound unconditionally, bypassing the lastTexIndex cache.
                    vDevice.Device.SetTexture(texStage, textures[texIndex]);
                    device.DrawIndexedPrimitives(pt,
                            0,
                            minVertexIndex * 4,
                            numVertices * 4,
                            minVertexIndex * 6,
                            numVertices * 2);
                }
                // Unbinds the glyph sheet so later drawing on this stage does not inherit it. The
                // lastTexStage and lastTexIndex fields are reset so the next glyph binds again.
                vDevice.Device.SetTexture(texStage, null);
                this.ResetLastSaved();
            }
        }

        #endregion

        #region IAbsWorld Members

        void IAbsWorld.ApplyWorld(VDevice device)
        {
            // Applies the matrix last composed in DrawCharacter or DrawCharacters.
            device.Device.Transform.World = this.currentWorld;
        }

        Matrix IAbsWorld.WorldMatrix
        {
            get { return this.currentWorld; }
        }

        #endregion
        #region IAbsBaseExt Members

        /// <summary>
        /// As with VMeshFont, no render-state dependencies are declared.
        /// </summary>
        AbsNodeList IAbsBaseExt.DepProjection
        {
            get { return null; }
        }

        AbsNodeList IAbsBaseExt.DepViewport
        {
            get { return null; }
        }

        AbsNodeList IAbsBaseExt.DepRenderPass
        {
            get { return null; }
        }

        AbsNodeList IAbsBaseExt.DepShader
        {
            get { return null; }
        }

        AbsNodeList IAbsBaseExt.DepWorld
        {
            get { return null; }
        }

        AbsNodeList IAbsBaseExt.DepView
        {
            get { return null; }
        }

        AbsNodeList IAbsBaseExt.DepAlpha
        {
            get { return null; }
        }

        #endregion

        #region IAbsBase Members

        AbsNodeList IAbsBase.DepBlocking
        {
            get { return null; }
        }
        #endregion
    }
}
