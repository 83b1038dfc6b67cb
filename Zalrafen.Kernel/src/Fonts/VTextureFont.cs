/*
 * Draws text from glyphs packed into texture pages by instancing one static quad per glyph.
 * InitializeTextAll builds a single geometry once, with one subset per glyph: four vertices of a
 * unit square whose UVs cover the glyph's rectangle on its page. DrawCharacters builds that
 * geometry lazily on first use. It then fills a fresh instance buffer with a 3x4 transform and a
 * colour for each visible character, groups consecutive characters on the same page into batches,
 * issues one DrawMulti and recycles the buffer. DrawText instead replays batches prepared by a
 * VResStaticFont, patching in this font's texture handles. The world matrix of the last character
 * drawn is kept in currentWorld, where the IAbsWorld members read it.
 */
using System;
using System.ComponentModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel;
using SlimDX;
using Zalrafen.Kernel.Gfx;
using Zalrafen.FileFormat;
using Zalrafen.Kernel.Sys;
using System.Runtime.CompilerServices;
using Vector4 = Zalrafen.Kernel.Engine.Vector4;

namespace Zalrafen.Fonts
{
    [Localizable(false)]
    public class VTextureFont : VFont, IAbsWorld, IAbsBaseExt, IAbsBase
    {
        /// <summary>
        /// Per-instance record written into the buffer created with VERTEXFORMAT_BLENDINSTANCEDATA,
        /// so its field order is that buffer's layout. matx, maty and matz hold the first, second
        /// and third columns of the character's world matrix, each with its translation in w.
        /// </summary>
        private struct ivertex
        {
            public Vector4 matx;
            public Vector4 maty;
            public Vector4 matz;
            public uint color;
        }

        /// <summary>
        /// Two triangles of a quad in local vertex numbers. Vertex 0 is top-left (0,1), 1 is
        /// bottom-left (0,0), 2 is top-right (1,1) and 3 is bottom-right (1,0).
        /// </summary>
        private static int[] Face =
            new int[]
            {
                0,2,1, 1,2,3
            };
                       
        /// <summary>
        /// Set only after InitializeTextAll gets past TryBeginLoad, so a failed load is retried on
        /// the next draw.
        /// </summary>
        private bool initialized = false;
        private GeometryHandle allcharsGeo;

        /// <summary>
        /// Scratch arrays reused across calls; they grow when too small and are never shrunk.
        /// multiDrawSubset holds one glyph id per instance.
        /// </summary>
        private MultiDrawBatch[] multiDrawBatch;
        private int[] multiDrawSubset;

        private VTexture[] textures;

        /// <summary>
        /// World matrix of the most recent character handled by DrawCharacters, exposed through
        /// IAbsWorld.
        /// </summary>
        private Matrix currentWorld;

        #region Properties
        public Zalrafen.FileFormat.sTextureFontGlyph[] TextureGlyphs { get; private set; }
        public CreateTexturePara[] TextureParas { get; private set; }
        #endregion

        /// <summary>
        /// Texture stage and page of the batch currently being filled; -1 forces the first visible
        /// glyph to open a new batch.
        /// </summary>
        private int lastTexStage = -1, lastTexIndex=-1;

        /// <summary>
        /// Null or empty texture and glyph arrays both throw ArgumentNullException. The texture
        /// array becomes owned by this font and is disposed with it.
        /// </summary>
        internal VTextureFont(VTexture[] textures, sTextureFontGlyph[] glyphInfos, CreateTexturePara[] texParas, float vFontToFontRatio)
        {
            if (textures == null || textures.Length==0)
                throw new ArgumentNullException("textures", "No Textures specified!");

            if (glyphInfos == null || glyphInfos.Length == 0)
                throw new ArgumentNullException("glyphInfos", "No Glyph Infos specified!");

            this.TextureGlyphs = glyphInfos;
            this.VFontToFontRatio = vFontToFontRatio;
            this.textures = textures;
            this.TextureParas = texParas;
            this.ScaleToRef = VFont.VFONT_CHAR_SIZE_REF;
        }

        /// <summary>
        /// Textures and the glyph geometry are released only on an explicit dispose, not from a
        /// finalizer path.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if( disposing )
            {
                if (textures!=null)
                    foreach (var t in textures)
                        t.Dispose();
                textures = null;                            
                allcharsGeo.Destroy();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the shared glyph geometry once. Glyph i becomes subset i, with vertices 4i..4i+3
        /// and indices 6i..6i+5.
        /// </summary>
        private unsafe void InitializeTextAll()
        {
            if (initialized) 
                return;

            int glyphCount = TextureGlyphs.Length;

            if (allcharsGeo.IsNull) 
                allcharsGeo = EngineApi.CreateGeometry();

            GeometryPara gbp = new GeometryPara();

            gbp.UpdatePattern = BufferUpdatePattern.Static;
            // A 16-bit index buffer is used while glyphCount*4 stays below 65535. For example,
            // 16383 glyphs need 65532 vertices and fit, but 16384 glyphs need 65536 and switch to
            // 32-bit.
            var indexFmt = ((glyphCount*4) < 65535) ? IndexFormat.I16 : IndexFormat.I32;
            gbp.Flags =  GeometryParaFlags.None;
            gbp.VertexFormat = VertexFormat.GPosNormTex1;
            gbp.IndexFormat = indexFmt;
            gbp.VertexCount = glyphCount * 4;
            gbp.IndexCount = glyphCount * 6;
            // One subset per glyph lets DrawCharacters select a glyph simply by its character
            // code.
            gbp.SubsetCount = glyphCount;
            gbp.SubsetIndexCount = 6;
            gbp.SubsetVertexCount = 4;
            gbp.Topology = Topology.TriangleList;
            CustomVertex.PositionNormalTextured* vbuffer=null;
            uint* ibuffer32=null;
            UInt16* ibuffer16=null;
            bool success = false;
            if( indexFmt == IndexFormat.I16 )
            {
                success = this.allcharsGeo.TryBeginLoad(ref gbp, (void**)&vbuffer, (void**)&ibuffer16, null);
            }
            else
            {
                success = this.allcharsGeo.TryBeginLoad(ref gbp, (void**)&vbuffer, (void**)&ibuffer32, null);                
            }
            // Returning here leaves initialized false, so the build is attempted again later.
            if (!success)
                return;
            try{
                if (multiDrawBatch == null || multiDrawBatch.Length < glyphCount)
                {
                    multiDrawBatch = new MultiDrawBatch[glyphCount];
                    multiDrawSubset = new int[glyphCount];
                }
                // Compile the true chars according to the texture packed data.
                //
                // to render the truechars, we have two issues to solve...
                // 1. Sizing: the characters should be rendered in such a way, so that the size is still
                //    default like.
                // 2. Texture scaling: since the texture is shared amongst all characters (although there
                //    may be multiple sharing texture units, the characters are not rendered into a 1:1 
                //    relationship to the texture.... the texture is scaled to comsume the full quad!!

                for (int i = 0; i < glyphCount; i++)
                {
                    // First vertex of glyph i, for example 12 for glyph 3.
                    int index = i << 2;

                    sTextureFontGlyph def = TextureGlyphs[i];

                    // check for invalid TexturePage != 65535 is used to mark non-existant characters.
                    if (def.TexturePage != 65535)
                    {
                        // Page size in texels turns the glyph's pixel rectangle into 0..1 texture
                        // coordinates. For example, PosX 64 and SizeX 32 on a 256-wide page give u
                        // from 0.25 to 0.375.
                        float fu = TextureParas[def.TexturePage].SizeX;
                        float fv = TextureParas[def.TexturePage].SizeY;

                        float x = 1f;

                        float y = 1f;

                        float nb = (def.PosX / fu);
                        float nj = (def.PosY / fv);
                        float nh = ((def.PosX + def.SizeX) / fu);
                        float nl = ((def.PosY + def.SizeY) / fv);

                        // The quad is a unit square facing -Z, and its size comes from the
                        // instance transform. The top edge (y=1) takes the rectangle's top row
                        // (nj) and the bottom edge takes nl, so v grows downward.
                        vbuffer[index] = new CustomVertex.PositionNormalTextured(
                            0, y, 0, 0, 0, -1,
                            nb, nj
                            );
                        vbuffer[1 + index] = new CustomVertex.PositionNormalTextured(
                            0, 0, 0, 0, 0, -1,
                            nb, nl
                            );
                        vbuffer[2 + index] = new CustomVertex.PositionNormalTextured(
                            x, y, 0, 0, 0, -1,
                            nh, nj
                            );
                        vbuffer[3 + index] = new CustomVertex.PositionNormalTextured(
                            x, 0, 0, 0, 0, -1,
                            nh, nl
                            );
                    }
                }

                int n = Face.Length;


                // Face is offset by 4i so each glyph's six indices point at its own vertices;
                // glyph 2, for example, gets 8,10,9,9,10,11.
                if (indexFmt == IndexFormat.I16)
                {
                    UInt16* idx = ibuffer16;
                    for (int i = 0; i < glyphCount; i++)
                        for (int j = 0; j < n; j++)
                            idx[(i*n)+j] = (UInt16)(Face[j] + (i << 2));
                }
                else
                {
                    uint* idx = ibuffer32;
                    for (int i = 0; i < glyphCount; i++)
                        for (int j = 0; j < n; j++)
                            idx[(i*n)+j] = (UInt32)(Face[j] + (i << 2));
                }
              }
              catch
              {
                  allcharsGeo.CancelLoad();
              }
              allcharsGeo.EndLoad(-1, -1, -1);

            initialized = true;
        }
        
        /// <summary>
        /// Forces the next drawn glyph to start a new batch.
        /// </summary>
        public override void ResetLastSaved()
        {
            lastTexStage = -1;
            lastTexIndex = -1;
        }

        /// <summary>
        /// Draws the characters from minCharIndex up to, but not including, maxCharIndex in one
        /// instanced multi-draw. Each visible glyph adds one instance, and batches split wherever
        /// the texture page changes.
        /// </summary>
        public override unsafe void DrawCharacters(AbsNodeBase cacheNode, ref int cacheIndex, VText textToRender, int minCharIndex, int maxCharIndex, int texStage, VDevice vDevice, Matrix world, int blurLevel, bool allowVertexColor, IShaderParams dfsParams)
        {
            if (!initialized)
                InitializeTextAll();

            // No characters means no draw and no state changes.
            if (textToRender.EmojiCount<=0)
                return;

            ResetLastSaved();
            
            VChar c;
            Matrix m;

            int cid = 0;
            int tpid = 0;
            int count = maxCharIndex-minCharIndex;

            // Scratch arrays are sized to the number of characters in the range.
            if (multiDrawBatch == null || multiDrawBatch.Length < count)
            {
                multiDrawBatch = new MultiDrawBatch[count];
                multiDrawSubset = new int[count];
            }

            // CPU-written instance buffer with room for maxCharIndex entries; only vertexCount of
            // them are committed at EndLoad.
            GeometryPara geoDesc = new GeometryPara();
            geoDesc.UpdatePattern = BufferUpdatePattern.CpuDWrite;
            geoDesc.Flags = GeometryParaFlags.InstanceData;
            geoDesc.VertexFormat = EngineApi.VERTEXFORMAT_BLENDINSTANCEDATA;
            geoDesc.IndexFormat = IndexFormat.None;
            geoDesc.VertexCount = maxCharIndex;
            
            ivertex* block = null;

            // Obtain dynamic geometry from engine
            var instanceGeo = EngineApi.CreateGeometry();           
            // Begin loading of instance data
            if ( ! instanceGeo.TryBeginLoad(ref geoDesc, (void**)&block, null, null))
            {
                // Without an instance buffer nothing is drawn, and the geometry handle is released
                // immediately.
                instanceGeo.Destroy();
                return;
            }

            int vertexCount = 0;
            int jparams = 0;
            
            
            try
            {
                VChar[] _e = textToRender.Emojis;
                for (int x = minCharIndex; (x < maxCharIndex); x++)
                {
                    c = _e[x];

                    if (!c.IsVisible) 
                        continue;

                    // Character codes beyond the glyph table are skipped.
                    if (c.Character >= TextureGlyphs.Length )
                        continue;

                    cid = c.Character;
                    sTextureFontGlyph def = TextureGlyphs[cid];

                    tpid = def.TexturePage;

                    // TexturePage 65535 marks non-existant characters, which have no texture.
                    if (tpid == 65535)
                        continue;

                    // Texture has been changed, so restart a new MultiDrawBatchPara...
                    if (texStage != lastTexStage || tpid != lastTexIndex)
                    {
                        lastTexStage     = texStage;
                        lastTexIndex     = tpid;
                        multiDrawBatch[jparams].GeometryHandle = allcharsGeo.Handle;
                        multiDrawBatch[jparams].FirstSubset = vertexCount;
                        multiDrawBatch[jparams].FirstInstance = vertexCount;
                        multiDrawBatch[jparams].Count = 0;
                        // Note: Because of basic design decision in zalrafen.core, to rebind the texture
                        //       the render state is committed for every texture change, such
                        //       that the engine, when multi-draw, does one multi-draw call per
                        //       texture.

                        multiDrawBatch[jparams].Texture = textures[lastTexIndex].Handle.Handle;
                        jparams++;
                    }

                    // The translation is scaled by VFONT_CHAR_SIZE_REF, and the 3x3 part by WidthB
                    // times that reference, so the unit quad grows to the character's size. For
                    // example, WidthB 0.5 makes the quad half the reference size on each side.
                    m      = c.Transformation;
                    m.M41 *= VFont.VFONT_CHAR_SIZE_REF;
                    m.M42 *= VFont.VFONT_CHAR_SIZE_REF;
                    m.M43 *= VFont.VFONT_CHAR_SIZE_REF;
                    float fj = c.WidthB * VFont.VFONT_CHAR_SIZE_REF;
                    m.M11 *= fj;
                    m.M12 *= fj;
                    m.M13 *= fj;
                    m.M21 *= fj;
                    m.M22 *= fj;
                    m.M23 *= fj;
                    m.M31 *= fj;
                    m.M32 *= fj;
                    m.M33 *= fj;
                    // SlimDX uses row vectors, so the character transform is applied before the
                    // caller's world matrix.
                    Matrix.Multiply(ref m, ref world, out currentWorld);

                    block[vertexCount].matx.Set(currentWorld.M11, currentWorld.M21, currentWorld.M31, currentWorld.M41);
                    block[vertexCount].maty.Set(currentWorld.M12, currentWorld.M22, currentWorld.M32, currentWorld.M42);
                    block[vertexCount].matz.Set(currentWorld.M13, currentWorld.M23, currentWorld.M33, currentWorld.M43);

                    Vector4 ccc = new Vector4();
                    // Characters with their own colour keep it with their alpha, while the rest
                    // are white at their alpha.
                    if (c.HasColor)
                    {
                        SlimDX.Color4 col = c.Color;
                        ccc.Set(ref col, c.Alpha);
                    }
                    else
                        ccc.Set(1, 1, 1, c.Alpha);
                    block[vertexCount].color = ccc.GetColor();

                    // The glyph id doubles as the subset number in allcharsGeo, which picks the
                    // quad with this glyph's UVs.
                    multiDrawSubset[vertexCount] = cid;  // Cache character number
                    
                    vertexCount++;  // Count up on per vertex data...

                    // jparams-1 is the batch opened for the current page, which is never below
                    // zero because a batch is opened before the first counted glyph.
                    multiDrawBatch[jparams-1].Count++;
                }
            }
            catch
            {
                instanceGeo.CancelLoad();
            }
            instanceGeo.EndLoad(vertexCount, -1, -1);

            // Each instance carries its full world transform, so the model-to-world matrix is set
            // to identity while instancing is on.
            vDevice.GfxState.InstanceMatrix = InstanceMatrixMode.Instance3x3;
            vDevice.GfxState.InstanceColor = true;
            vDevice.GfxState.MtxMs2Ws = Matrix44.Identity;

            // The cached state returned by SetCached supplies the vertex format the multi-draw
            // must use.
            var gs = cacheNode.SetCached(vDevice.GfxState, cacheIndex++);

            // Pinning keeps the batch and subset arrays fixed in memory while the native
            // multi-draw reads them.
            fixed (MultiDrawBatch* pBatch = multiDrawBatch)
            {
                fixed (Int32* pSubset = multiDrawSubset)
                {
                    MultiDrawPara drawPara = new MultiDrawPara();
                    drawPara.BatchCount = jparams;
                    drawPara.InstanceGeometry = instanceGeo.Handle;
                    drawPara.TextureSlot = texStage;
                    drawPara.Format = gs.RequiredVertexFormat;
                    drawPara.DrawMulti(pBatch, pSubset);
                }
            }   
            // Restores non-instanced drawing and sets model-to-world back to the caller's world
            // matrix.
            vDevice.GfxState.InstanceMatrix = InstanceMatrixMode.NoInstancing;
            vDevice.GfxState.InstanceColor = false;
            vDevice.GfxState.MtxMs2Ws = Matrix44.FromSlim(ref world);
            EngineApi.RecycleGeometry(instanceGeo);
        }

        /// <summary>
        /// Replays a VResStaticFont's prepared batches. TexIndices maps batch i to a texture page
        /// of this font, and the handles are written just before drawing. A null subset pointer is
        /// passed, so the batches must already describe what they draw.
        /// </summary>
        public override unsafe void DrawText(AbsNodeBase cacheNode, ref int cacheIndex, int texStage, VDevice vDevice, VResStaticFont staticFont, Matrix world, IShaderParams dfsParams)
        {
            if( !staticFont.IsValid )
                return;

            vDevice.GfxState.SetMs2Ws(ref world);

            staticFont.multiDrawPara.Format = cacheNode.SetCached(vDevice.GfxState, cacheIndex++).RequiredVertexFormat;

            // Fix up the texture index in the walk...
            var tmap = staticFont.TexIndices;
            for (int i = 0; i < staticFont.multiDrawPara.BatchCount; i++)
			{
                staticFont.multiDrawBatches[i].Texture = textures[tmap[i]].Handle.Handle;
            }

            staticFont.multiDrawPara.TextureSlot = texStage;

            fixed (MultiDrawBatch* b = staticFont.multiDrawBatches)
            {
                staticFont.multiDrawPara.DrawMulti(b, null);
            }            
        }

        public override uint GetMemoryUsage()
        {
            long dev = 0;
            return (uint)Math.Min(dev ,UInt32.MaxValue);
        }

        #region IAbsWorld Members

        /// <summary>
        /// Applies the world matrix of the last character processed by DrawCharacters.
        /// </summary>
        void IAbsWorld.ApplyWorld(VDevice device)
        {
            device.GfxState.SetMs2Ws(ref currentWorld);
        }

        public Zalrafen.Basics.GeoSystem GetGeoSystem
        {
            get { return null; }
        }
        Matrix IAbsWorld.WorldMatrix
        {
            get
            {
                return currentWorld;
            }
        }

        #endregion

        #region IAbsBaseExt Members

        /// <summary>
        /// These dependency lists, and DepBlocking below, all return null.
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

        AbsNodeList IAbsBaseExt.DepGesture
        {
            get { return null; }
        }

        AbsNodeList IAbsBaseExt.DepRenderSetup
        {
            get { return null; }
        }

        AbsNodeList IAbsBaseExt.DepCamera
        {
            get { return null; }
        }

        AbsNodeList Zalrafen.Kernel.Sys.IAbsBase.DepBlocking
        {
            get { return null; }
        }

        #endregion
    }
}
