/*
 * Draws text from glyph images held in the textures of a VStyledTextureFont. On first use,
 * InitializeTextAll builds one shared geometry with a textured quad (4 vertices, 6 indices) for
 * each glyph, each quad being its own subset. DrawCharacters writes one instance record per
 * drawable character, holding its transform already combined with the world matrix plus its
 * colour. It opens a new multi-draw batch whenever the needed texture changes and draws everything
 * in one call over the shared quads. DrawText draws a prepared VResStaticFont by filling this
 * font's texture handles into its stored batches. lastTexStage and lastTexIndex track the current
 * batch texture and are cleared at the start of each DrawCharacters.
 */
using System;
using System.ComponentModel;

using SlimDX;
using SD = System.Drawing;

using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Sys;
using Engine = Zalrafen.Kernel.Engine;
using Gfx = Zalrafen.Kernel.Gfx;

namespace Zalrafen.Fonts
{
	/// <summary>
	/// A vector font that uses a texture to cover the unicode ranges
	/// </summary>
	[Localizable(false)]
	public class VTextureFontEx : VFont, IAbsWorld
	{
		/// <summary>
		/// Owned by this font and disposed along with it.
		/// </summary>
		VStyledTextureFont styledTextureFont;

		public VStyledTextureFont StyledTextureFont
		{
			get { return this.styledTextureFont; }
		}


		/// <summary>
		/// Indices of the two triangles (0,2,1) and (1,2,3) forming a glyph quad; for glyph n each
		/// value is offset by 4n, so glyph 2 gives 8,10,9,9,10,11.
		/// </summary>
		private static int[] Face = new int[] { 0, 2, 1, 1, 2, 3 };  // Front

		/// <summary>
		/// One instance record per character: three rows of the transform plus a packed colour,
		/// walked in steps of this struct after TryBeginLoad.
		/// </summary>
		struct ivertex
		{
			public Engine.Vector4 matx;
			public Engine.Vector4 maty;
			public Engine.Vector4 matz;
			public uint color;
		};

		/// <summary>
		/// Grown to the glyph count in InitializeTextAll and to the character range in
		/// DrawCharacters; never shrunk.
		/// </summary>
		Engine.MultiDrawBatch[] multiDrawBatch;
		int[] multiDrawSubset;

		/// <summary>
		/// Unlike the mesh font, the ratio is stored as given; ScaleToRef is VFONT_CHAR_SIZE_REF
		/// divided by it.
		/// </summary>
		internal VTextureFontEx(VStyledTextureFont styledTextureFont, float vFontToFontRatio)
		{
			if (styledTextureFont == null)
				throw new ArgumentNullException("styledTextureFont", "No StyledTextureFont specified!");

			this.styledTextureFont = styledTextureFont;
			this.VFontToFontRatio = vFontToFontRatio;
			this.ScaleToRef = VFont.VFONT_CHAR_SIZE_REF / this.VFontToFontRatio;
		}

		/// <summary>
		/// Disposes the styled font, destroys the shared glyph geometry, then lets the base class
		/// dispose.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if(styledTextureFont != null)
					styledTextureFont.Dispose();
				styledTextureFont = null;

				allcharsGeo.Destroy();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Set only at the end of InitializeTextAll; if the geometry cannot be mapped it stays
		/// false and the next draw tries again.
		/// </summary>
		bool initialized = false;
		Engine.GeometryHandle allcharsGeo;

		/// <summary>
		/// Builds the shared glyph geometry once. Subset n holds the quad built from GlyphInfos[n],
		/// with positions already sized by ScaleToRef so that instance transforms need no extra
		/// scaling.
		/// </summary>
		unsafe void InitializeTextAll()
		{
			if (initialized) return;
			int nGlyphPa = styledTextureFont.GlyphCount;

			if (allcharsGeo.IsNull)
				allcharsGeo = Engine.EngineApi.CreateGeometry();

			Engine.GeometryPara geopara = new Engine.GeometryPara();

			geopara.UpdatePattern = Engine.BufferUpdatePattern.Dynamic;
			geopara.Flags = Engine.GeometryParaFlags.None;

			geopara.VertexFormat = Engine.EngineApi.VERTEXFORMAT_POSITIONNORMALTEXTURED;
			// 16-bit indices are used while the vertex count stays below 65535: 16000 glyphs give
			// 64000 vertices and 16-bit, and 16384 glyphs give 65536 and 32-bit.
			geopara.IndexFormat = nGlyphPa * 4 < 65535 ? Engine.IndexFormat._16Bit : Engine.IndexFormat._32Bit;

			geopara.VertexCount = nGlyphPa * 4;
			geopara.IndexCount = nGlyphPa * 6;

			geopara.SubsetCount = nGlyphPa;
			geopara.SubsetIndexCount = 6;
			geopara.SubsetVertexCount = 4;

			geopara.Topology = Engine.Topology.TriangleList;

			CustomVertex.PositionNormalTextured* arrgeoBack = null;
			uint* arrgeoIndexBack = null;
			ushort* arrgeoIndexBack16 = null;

			bool hasLock;

			if(geopara.IndexFormat == Engine.IndexFormat._16Bit)
				hasLock = allcharsGeo.TryBeginLoad(ref geopara, (void**)&arrgeoBack, (void**)&arrgeoIndexBack16, null);
			else
				hasLock = allcharsGeo.TryBeginLoad(ref geopara, (void**)&arrgeoBack, (void**)&arrgeoIndexBack, null);

			// Without a mapped buffer the method returns early, leaving initialized false.
			if (!hasLock) return;

            try
            {
                if (multiDrawBatch == null || multiDrawBatch.Length < nGlyphPa)
                {
                    multiDrawBatch = new Engine.MultiDrawBatch[nGlyphPa];
                    multiDrawSubset = new int[nGlyphPa];
                }

                // Relates the texture resolution to the font's EmSize; it equals 1 when EmSize is
                // BaseEmSize.
                float resolution = (float)VStyledTextureFont.BaseEmSize / (float)styledTextureFont.EmSize;
                VTextureFontTextureInfo[] textureinfo = styledTextureFont.TextureInfos;
                for (int cIdx = 0; cIdx < nGlyphPa; cIdx++)
                {
                    // First of the four vertices belonging to glyph cIdx.
                    int i = cIdx << 2;

                    VTextureGlyphInfo resglyphInfo = styledTextureFont.GlyphInfos[cIdx];

                    // Glyphs whose TextureIndex is 65535 are skipped, and their four vertices are
                    // not written.
                    if (resglyphInfo.TextureIndex != 65535)
                    {
                        // the factor to apply to get the right relative size to the EmSize
                        // -> get the real size of the character.
                        float width_factor = ((float)textureinfo[resglyphInfo.TextureIndex].Width / 1024.0f) * resolution * this.ScaleToRef;
                        float height_factor = ((float)textureinfo[resglyphInfo.TextureIndex].Height / 1024.0f) * resolution * this.ScaleToRef;

                        float u_offset = ((float)textureinfo[resglyphInfo.TextureIndex].EffectOffsetU) * width_factor;
                        float v_offset = ((float)textureinfo[resglyphInfo.TextureIndex].EffectOffsetV) * height_factor;

                        // The font baseline is scaled by EmSize over the texture height and then
                        // into units by height_factor, and shifted by the effect offset so quads
                        // line up on a common baseline.
                        float baseline = (float)(styledTextureFont.GlyphTypeface.Baseline * styledTextureFont.EmSize / (float)textureinfo[resglyphInfo.TextureIndex].Height) * height_factor + v_offset;

                        // the size of the character
                        float CHAR_CROP_WIDTH = (resglyphInfo.U2 - resglyphInfo.U1) * width_factor;
                        float CHAR_CROP_HEIGHT = (resglyphInfo.V2 - resglyphInfo.V1) * height_factor;

                        // Vertex order is left-top, left-bottom, right-top, right-bottom, shifted
                        // left by u_offset, matching the index pattern in Face.
                        arrgeoBack[i + 0] = new CustomVertex.PositionNormalTextured(-u_offset, baseline, 0, 0, 0, -1, resglyphInfo.U1, resglyphInfo.V1);
                        arrgeoBack[i + 1] = new CustomVertex.PositionNormalTextured(-u_offset, baseline - CHAR_CROP_HEIGHT, 0, 0, 0, -1, resglyphInfo.U1, resglyphInfo.V2);
                        arrgeoBack[i + 2] = new CustomVertex.PositionNormalTextured(CHAR_CROP_WIDTH - u_offset, baseline, 0, 0, 0, -1, resglyphInfo.U2, resglyphInfo.V1);
                        arrgeoBack[i + 3] = new CustomVertex.PositionNormalTextured(CHAR_CROP_WIDTH - u_offset, baseline - CHAR_CROP_HEIGHT, 0, 0, 0, -1, resglyphInfo.U2, resglyphInfo.V2);
                    }
                }

                int faceLength = Face.Length;
                // Uses the same threshold as the index format chosen above, so the filled pointer
                // is the one that was mapped.
                if (nGlyphPa * 4 < 65535)
                {
                    ushort* back = arrgeoIndexBack16;
                    for (int i = 0; i < nGlyphPa; ++i)
                        for (int j = 0; j < faceLength; ++j)
                            back[i * faceLength + j] = (ushort)(Face[j] + i * 4);
                }
                else
                {
                    uint* back = arrgeoIndexBack;
                    for (int i = 0; i < nGlyphPa; ++i)
                        for (int j = 0; j < faceLength; ++j)
                            back[i * faceLength + j] = (uint)(Face[j] + i * 4);
                }
            }
            catch
			{
				allcharsGeo.CancelLoad();
			}

			allcharsGeo.EndLoad();

			initialized = true;
		}

        /// <summary>
        /// The texture stage and the texture index plus blur level of the current batch; -1 means
        /// no batch is open.
        /// </summary>
        private int lastTexStage = -1;
        private int lastTexIndex = -1;
        /// <summary>
        /// Clearing both guarantees that the next drawable character opens a new batch.
        /// </summary>
        public override void ResetLastSaved()
        {
            lastTexStage = -1;
            lastTexIndex = -1;
        }

		public unsafe override void DrawCharacters(Zalrafen.Kernel.Sys.AbsNodeBase cacheNode, ref int cacheIndex, VText textToRender, int minCharIndex, int maxCharIndex, int texStage, VDevice vDevice, Matrix world, int blurLevel, bool allowVertexColor, IShaderParams dfsParams)
		{
			if (!this.initialized) this.InitializeTextAll();
			// Needed because multiDrawBatch[multibatches - 1] is incremented for every character,
			// which requires a batch to be opened first.
			this.ResetLastSaved();

			VChar ch;

			int subsetIndex = 0;
            int textureIndex = 0;
            int multibatches = 0;
            int charsInBatch = 0;

            int charDrawn = maxCharIndex - minCharIndex;
            
            if (multiDrawBatch == null || multiDrawBatch.Length < charDrawn)
            {
                multiDrawBatch = new Engine.MultiDrawBatch[charDrawn];
                multiDrawSubset = new int[charDrawn];
            }

            Engine.GeometryPara geopara = new Engine.GeometryPara();

            geopara.UpdatePattern = Engine.BufferUpdatePattern.Volatile;
            geopara.Flags = Engine.GeometryParaFlags.NoIndices;
            geopara.VertexFormat = Engine.EngineApi.VERTEXFORMAT_BLENDINSTANCEDATA | Engine.VertexFormat.BlendColorFactor | Engine.VertexFormat.Position;
            geopara.IndexFormat = default(Engine.IndexFormat);
            // Sized to maxCharIndex rather than the range length; EndLoad receives the number of
            // records actually written.
            geopara.VertexCount = maxCharIndex;

            ivertex* arr = null;

            Engine.GeometryHandle geometry = Engine.EngineApi.CreateGeometry();
            if (!geometry.TryBeginLoad(ref geopara, (void**)&arr, (void**)null, null))
            {
                geometry.Destroy();
                return;
            }
            
            try
            {
                for (int i = minCharIndex; i < maxCharIndex; i++)
                {
                    ch = textToRender[i];

                    if (!ch.IsVisible)
                        continue;

                    // Characters the styled font cannot map are skipped and use no instance slot.
                    if (!styledTextureFont.TryGetTextureIndex(ch.Character, out textureIndex, out subsetIndex))
                        continue;

                    // Store texture handles -> Reduce GfxState managment
                    
                    if(texStage != lastTexStage || textureIndex + blurLevel != lastTexIndex)
                    {
                        lastTexStage = texStage;
                        lastTexIndex = textureIndex + blurLevel;

                        // Backup last bnatch
                        multiDrawBatch[multibatches].GeometryHandle = allcharsGeo.Handle;
                        multiDrawBatch[multibatches].FirstSubset = charsInBatch;
                        multiDrawBatch[multibatches].FirstInstance = charsInBatch;
                        multiDrawBatch[multibatches].Count = 0;
                        multiDrawBatch[multibatches].Texture = this.styledTextureFont.Textures[lastTexIndex].Handle.Handle;
                        multibatches++;
                    }
                    
                    var charWorld = ch.Transformation;
                    // Only the translation is scaled; glyph size already comes from the quad
                    // vertices.
                    charWorld.M41 *= VFont.VFONT_CHAR_SIZE_REF;
                    charWorld.M42 *= VFont.VFONT_CHAR_SIZE_REF;
                    charWorld.M43 *= VFont.VFONT_CHAR_SIZE_REF;
                    
                    // The world matrix is folded into each instance here, which is why the
                    // model-to-world matrix is set to identity below.
                    Matrix.Multiply(ref charWorld, ref world, out currentWorld);

                    arr[charsInBatch].matx.Set(currentWorld.M11, currentWorld.M21, currentWorld.M31, currentWorld.M41);
                    arr[charsInBatch].maty.Set(currentWorld.M12, currentWorld.M22, currentWorld.M32, currentWorld.M42);
                    arr[charsInBatch].matz.Set(currentWorld.M13, currentWorld.M23, currentWorld.M33, currentWorld.M43);

                    Engine.Vector4 color = new Engine.Vector4();
                    // Character alpha alone sets the colour alpha; characters without a colour get
                    // white.
                    if (ch.HasColor)
                    {
                        var newcolor = ch.Color;
                        color.Set(ref newcolor, ch.Alpha);
                    }
                    else
                        color.Set(1.0f, 1.0f, 1.0f, ch.Alpha);
                    
                    arr[charsInBatch].color = color.GetColor();

                    multiDrawSubset[charsInBatch] = subsetIndex;
                    charsInBatch++;

                    multiDrawBatch[multibatches - 1].Count++;
                }
            }
            catch
            {
                geometry.CancelLoad();
            }
            
            geometry.EndLoad(charsInBatch);

			vDevice.GfxState.InstanceMatrix = Zalrafen.Kernel.Engine.InstanceMatrixMode.Simple;
			vDevice.GfxState.InstanceColor = true;
            vDevice.GfxState.MtxMs2Ws = Zalrafen.Kernel.Engine.Matrix44.Identity;    // No world transformation needed, all characters are rendered within worldspace

			// The whole call takes a single cache slot.
			var cachestate = cacheNode.SetCached(vDevice.GfxState, cacheIndex++);

            Engine.MultiDrawPara drawpara = new Engine.MultiDrawPara();

            drawpara.BatchCount = multibatches;

            drawpara.InstanceGeometry = geometry.Handle;
            // All batches bind their texture in the stage passed by the caller.
            drawpara.TextureSlot = texStage;
            
            drawpara.Format = cachestate.RequiredVertexFormat;

            fixed (Engine.MultiDrawBatch* multi_draw = multiDrawBatch)
                fixed(int* multi_subset = multiDrawSubset)
                    drawpara.DrawMulti(multi_draw, multi_subset);
            
			vDevice.GfxState.InstanceMatrix = Zalrafen.Kernel.Engine.InstanceMatrixMode.Off;
			vDevice.GfxState.InstanceColor = false;

            // Left set to the world matrix of this call, not to the value it had before.
            vDevice.GfxState.MtxMs2Ws = Engine.Matrix44.FromSlim(ref world);
            
            // Recycling handle for later use
            Engine.EngineApi.RecycleGeometry(geometry);
        }

		/// <summary>
		/// Draws only a valid static font. Batch k gets the handle of Textures[TexIndices[k]],
		/// resolved at each draw. An invalid font draws nothing and does not advance cacheIndex.
		/// </summary>
		public unsafe override void DrawText(Zalrafen.Kernel.Sys.AbsNodeBase cacheNode, ref int cacheIndex, int texStage, VDevice vDevice, VResStaticFont staticFont, Matrix world, IShaderParams dfsParams)
		{
			if (staticFont.IsValid)
			{
                vDevice.GfxState.SetMs2Ws(ref world);
                
                var cachestate = cacheNode.SetCached(vDevice.GfxState, cacheIndex++);

                staticFont.multiDrawPara.Format = cachestate.RequiredVertexFormat;

                var resolveIndices = staticFont.TexIndices;
                for (int i = 0; i < staticFont.multiDrawPara.BatchCount; ++i)
                    staticFont.multiDrawBatches[i].Texture = this.styledTextureFont.Textures[resolveIndices[i]].Handle.Handle;

                staticFont.multiDrawPara.TextureSlot = texStage;

                fixed (Engine.MultiDrawBatch* multi_draw = staticFont.multiDrawBatches)
                    staticFont.multiDrawPara.DrawMulti(multi_draw);
            }
		}


		/// <summary>
		/// Adds the styled font's usage and the shared geometry's memory; an exception leaves the
		/// sum as far as it got, clamped to uint.MaxValue.
		/// </summary>
		public override uint GetMemoryUsage()
		{
			long vMemory = 0;
			try
			{
				if (this.styledTextureFont != null)
				{
                    vMemory += (uint)this.styledTextureFont.GetMemoryUsage();

                    var graphcount = styledTextureFont.GlyphCount;
                    if (!allcharsGeo.IsNull)
                        vMemory += allcharsGeo.MemoryUsed();
				}
			}
			catch
			{ }
			return (uint)Math.Min(vMemory, 0xffffffffL);
		}


        /// <summary>
        /// Holds the last combined character-times-world matrix from DrawCharacters and is returned
        /// by ApplyWorld and WorldMatrix.
        /// </summary>
        Matrix currentWorld;
        void IAbsWorld.ApplyWorld(Gfx.VDevice device)
		{
            device.GfxState.SetMs2Ws(ref currentWorld);
		}

        /// <summary>
        /// This font has no geo system.
        /// </summary>
        public Zalrafen.Basics.GeoSystem GetGeoSystem
        {
            get
            {
                return null;
            }
        }

        Matrix IAbsWorld.WorldMatrix
        {
            get
            {
                return currentWorld;
            }
        }

        /// <summary>
        /// This node reports no dependency lists; every one returns null.
        /// </summary>
        Kernel.Sys.AbsNodeList Kernel.Sys.IAbsBaseExt.DepProjection { get { return null; } }
        Kernel.Sys.AbsNodeList Kernel.Sys.IAbsBaseExt.DepViewport { get { return null; } }
        Kernel.Sys.AbsNodeList Kernel.Sys.IAbsBaseExt.DepRenderPass { get { return null; } }
        Kernel.Sys.AbsNodeList Kernel.Sys.IAbsBaseExt.DepShader { get { return null; } }
        Kernel.Sys.AbsNodeList Kernel.Sys.IAbsBaseExt.DepWorld { get { return null; } }
        Kernel.Sys.AbsNodeList Kernel.Sys.IAbsBaseExt.DepView { get { return null; } }
        Kernel.Sys.AbsNodeList Kernel.Sys.IAbsBaseExt.DepAlpha { get { return null; } }
        Kernel.Sys.AbsNodeList Kernel.Sys.IAbsBaseExt.DepGesture { get { return null; } }
        Kernel.Sys.AbsNodeList Kernel.Sys.IAbsBaseExt.DepRenderSetup { get { return null; } }
        Kernel.Sys.AbsNodeList Kernel.Sys.IAbsBaseExt.DepCamera { get { return null; } }
        Kernel.Sys.AbsNodeList Kernel.Sys.IAbsBase.DepBlocking { get { return null; } }
    }
}
