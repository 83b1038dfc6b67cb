/*
 * Draws short status text using a small fixed glyph set rasterised from Lucida Console into one
 * texture atlas. The constructor first builds the atlas and the char2index/glyphInfos lookup, then
 * fills one vertex and one index buffer with a quad per glyph read from that lookup, so that order
 * is required. DrawInfo binds the atlas and buffers once, then draws each character's prebuilt
 * quad at a fixed advance by moving the world matrix. The atlas texture and texture state are
 * static, so creating or disposing any instance affects all others.
 */
using System;
using SlimDX;
using SlimDX.Direct3D9;
using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;

namespace Zalrafen.Kernel.Tools
{
    public class VInfoFont : IDisposable
    {
        #region Member variables

        /// <summary>
        /// Shared atlas: each constructor replaces it and any Dispose releases it. After a release,
        /// DrawInfo on every instance returns without drawing.
        /// </summary>
        private static Texture charTex = null;

        /// <summary>
        /// Must have even number of entries
        /// </summary>
        private static Int16[] face = { 0, 2, 1, 1, 2, 3 };

        Device device;
        VertexBuffer vb;
        IndexBuffer ib;

        private static VertexFormat vxFormat = Zalrafen.Kernel.Gfx.CustomVertex.PositionNormalTextured.Format;

        /// <summary>
        /// Character Width in pixel
        /// </summary>
        private float charWidth = 8.8f;

        /// <summary>
        /// Character Height in pixel
        /// </summary>
        private float charHeight = 14.8f;

        /// <summary>
        /// Static texture state, filled with AlphaMap shading by each constructor and passed to the
        /// stage setup in DrawInfo.
        /// </summary>
        private static VTextureState TS = new VTextureState();
        private static VTextureShading Alpha = new VTextureShading("AlphaMap");

        int numSymbols;

        /// <summary>
        /// Indexed by character code, giving that character's position in unicodes. Codes not in
        /// the set stay 0, which is the first glyph (',').
        /// </summary>
        int[] char2index;
        Fonts.VTextureGlyphInfo[] glyphInfos;

        /// <summary>
        /// Must stay sorted ascending, because the last entry ('z') sets char2index's length to
        /// 123. Each character's position here is its glyph index in both buffers.
        /// </summary>
        static ushort[] unicodes =
        {
            // Only a subset of glyphs is used
            ',', '-', '.', '/', '0', '1', '2', '3', '4', '5', '6', '7',
            '8', '9', ':', 'A', 'B', 'C', 'D', 'E', 'F', 'G', 'H', 'I',
            'J', 'K', 'L', 'M', 'N', 'O', 'P', 'Q', 'R', 'S', 'T', 'U',
            'V', 'W', 'X', 'Y', 'Z', 'a', 'b', 'c', 'd', 'e', 'f', 'g',
            'h', 'i', 'j', 'k', 'l', 'm', 'n', 'o', 'p', 'q', 'r', 's',
            't', 'u', 'v', 'w', 'x', 'y', 'z'
        };

        SlimDX.Matrix world = Zalrafen.Kernel.Gfx.MatrixEx.Identity;
        #endregion

        #region CTor, DTor and Init
        //CTor
        public VInfoFont(Device device)
        {
            this.device = device;

            if (this.device == null || this.device.Disposed)
                throw new ArgumentException("VInfoFont: D3D Device is null or disposed!");


            // The buffers hold 4 vertices and 6 16-bit indices per glyph, so the index buffer
            // takes 2 * 6 * numSymbols bytes.
            numSymbols = VInfoFont.unicodes.Length;

            //create vertex buffer
            this.vb = new VertexBuffer(device, 
                    4 * CustomVertex.PositionNormalTextured.StrideSize * numSymbols, 
                    Usage.WriteOnly, vxFormat, Pool.Managed);

            //create index buffer 
            this.ib = new IndexBuffer(device, 
                    2 * VInfoFont.face.Length * numSymbols, 
                    Usage.WriteOnly, Pool.Managed, true);

            // The atlas and lookup must exist before InitialiseBuffers, which reads glyphInfos
            // through char2index.
            CreateCharTexture();
            InitialiseBuffers();
            TS.FillShader(VInfoFont.Alpha);
        }

        /// <summary>
        /// Initialise and fill objects
        /// </summary>
        void InitialiseBuffers()
        {
            try
            {
                //set index data		
                int faceSize = VInfoFont.face.Length;
                int cSymbols = VInfoFont.unicodes.Length;
                UInt16[] indices = new UInt16[VInfoFont.face.Length * cSymbols];
                for (int i = 0; i < cSymbols; ++i)
                {
                    for (int j = 0; j < faceSize; ++j)
                    {
                        // Each glyph reuses the quad pattern shifted by its four vertices; for
                        // example, glyph 2 gets 8,10,9,9,10,11.
                        indices[i * faceSize + j] = (UInt16)(VInfoFont.face[j] + i * 4);
                    }
                }

                CustomVertex.SetData(ib, indices, LockFlags.None);

                //set up verticies
                CustomVertex.PositionNormalTextured[] v = new CustomVertex.PositionNormalTextured[4 * cSymbols];

                for (int i = 0; i < cSymbols; ++i)
                {
                    UInt16 ch = VInfoFont.unicodes[i];
                    // char2index maps back to position i, so glyph i's quad takes its coordinates
                    // from its own atlas entry.
                    Fonts.VTextureGlyphInfo x = glyphInfos[this.char2index[ch]];

                    int j = i << 2;
                    // Quad size is the glyph's UV span scaled by 240 and 120; a U span of 0.04
                    // yields width 9.6. The quad hangs down and right from its origin, so the draw
                    // position is the glyph's top-left corner.
                    float width = (x.U2 - x.U1) * 240;
                    float height = (x.V2 - x.V1) * 120;
                    v[j++] = new CustomVertex.PositionNormalTextured(0, 0, 0, 0, 0, -1.0f, x.U1, x.V1);
                    v[j++] = new CustomVertex.PositionNormalTextured(0, -height, 0, 0, 0, -1.0f, x.U1, x.V2);
                    v[j++] = new CustomVertex.PositionNormalTextured(width, 0, 0, 0, 0, -1.0f, x.U2, x.V1);
                    v[j++] = new CustomVertex.PositionNormalTextured(width, -height, 0, 0, 0, -1.0f, x.U2, x.V2);
                }

                CustomVertex.SetData(vb, v, LockFlags.None);
            }
            catch (Exception e)
            {
                // Any failure is only logged, including missing glyph data after a failed
                // CreateCharTexture.
                string msg = string.Format("Buffer creation failed: {0}", e.Message);
                VLog.Warning("VFontInfo", msg, VPopup.Never);
            }
        }

        /// <summary>
        /// Creates a texture with all characters needed
        /// </summary>
        void CreateCharTexture()
        {
            try
            {
                // Create font
                System.Windows.Media.Typeface wpfTypeface =
                    new System.Windows.Media.Typeface("Lucida Console");

                System.Windows.Media.GlyphTypeface wpfGlyphTypeface = null;

                wpfTypeface.TryGetGlyphTypeface(out wpfGlyphTypeface);

                Fonts.VTypeface2 wpfTypeface2 = new Fonts.VTypeface2(wpfTypeface);

                Fonts.VTextureFontSharpEffect effect = new Fonts.VTextureFontSharpEffect();
                Fonts.VStyledTextureFont font = Fonts.VStyledTextureFont.Get
                    (wpfTypeface2, wpfGlyphTypeface, this.device,
                    Fonts.VFontQuality.Internal, effect, false, 256, VInfoFont.unicodes, null);

                // Only texture page 0 is bound when drawing.
                VInfoFont.charTex = (Texture)font.GetTexture(0);

                Fonts.VTextureGlyphInfo[] infos = font.GlyphInfos;

                int u, v;

                int numSigns = VInfoFont.unicodes.Length;
                this.glyphInfos = new Fonts.VTextureGlyphInfo[numSigns];
                char2index = new int[VInfoFont.unicodes[numSigns - 1] + 1];
                for (int i = 0; i < numSigns; ++i)
                {
                    char c = (char)VInfoFont.unicodes[i];

                    // The second output indexes font.GlyphInfos. A character that is not found
                    // keeps char2index 0 and a default glyphInfos entry.
                    if(font.TryGetTextureIndex(c, out u, out v))
                    {
                        this.char2index[c] = i;
                        this.glyphInfos[i] = infos[v];
                    }
                }
            }
            catch (Exception e)
            {
                // On failure char2index may remain null, and DrawInfo then returns without
                // drawing.
                string msg = string.Format("Texture creation failed: {0}", e.Message);
                VLog.Warning("VFontInfo", msg, VPopup.Never);
            }

        }
        #endregion

        /// <summary>
        /// Draws text with the first character's top-left at (xPos, yPos) in the given colour; each
        /// new line lowers y.
        /// </summary>
        public void DrawInfo(VRenderer renderer, string text, float xPos, float yPos, SlimDX.Color4 color)
        {
            if (text == null || text.Length == 0 || renderer == null)
                return;

            // Returns silently when the atlas, buffers or lookup are missing or disposed.
            if (VInfoFont.charTex == null || VInfoFont.charTex.Disposed
                || this.vb == null || this.vb.Disposed || this.ib == null
                || this.ib.Disposed || this.char2index == null)
                return;

            Device d = renderer.Device.Device;  // 3D Device

            // The stage is set up with a null texture. The atlas is then bound directly on the
            // device after the Apply calls and unbound before Restore.
            renderer.Device.VRS.Texture
                        .Setup(VTextureStage.Next, (BaseTexture)null, VInfoFont.TS,
                        VRSTexture.Default_SamplerState, Zalrafen.Kernel.Gfx.MatrixEx.Identity);

            renderer.Device.VRS.Material.Setup(1.0f,
                        VRelation.Absolute, color);

            renderer.Device.VRS.Texture.Apply(false);
            renderer.Device.VRS.Material.Apply(false);

            d.SetTexture(0, VInfoFont.charTex);

            d.VertexFormat = vxFormat;
            d.SetStreamSource(0, this.vb, 0, CustomVertex.PositionNormalTextured.StrideSize);
            d.Indices = this.ib;

            float x = xPos;
            float y = yPos;
            int len = text.Length;
            char[] chars = text.ToCharArray();

            for (int i = 0; i < len; ++i)
            {
                char c = chars[i];
                // Codes past the table advance like a space without drawing. Codes inside the
                // table but outside the set draw glyph 0.
                int idx = c < this.char2index.Length ? this.char2index[c] : 0;

                if(c == ' ' || c >= this.char2index.Length)
                {
                    x += charWidth;
                    continue;
                }
                else if (c == 10)
                {
                    // A newline (10) returns to xPos and moves one charHeight (14.8) down.
                    x = xPos;
                    y -= charHeight;
                    continue;
                }

                // Only the translation changes, since every glyph quad is prebuilt at the origin.
                this.world.M41 = x;
                this.world.M42 = y;
                renderer.Device.World = this.world;


                // Indices are already offset per glyph, so the base vertex is 0. For example,
                // glyph 2 uses start index 12 and vertices 8..11.
                d.DrawIndexedPrimitives(PrimitiveType.TriangleList,
                    0, idx * 4, 4, idx * 6, 2);

                // The advance is a fixed 8.8 regardless of the quad's width, so text sits on a
                // monospace grid.
                x += charWidth;
            }

            d.SetTexture(0, null);
            renderer.Device.VRS.Texture.Restore();
            renderer.Device.VRS.Material.Restore();
        }

        public void Dispose()
        {
            if (this.vb != null)
                this.vb.Dispose();
            this.vb = null;

            if (this.ib != null)
                this.ib.Dispose();
            this.ib = null;

            // Releases the static atlas that other instances also use.
            if (VInfoFont.charTex != null)
                VInfoFont.charTex.Dispose();
            VInfoFont.charTex = null;
        }
    }
}
