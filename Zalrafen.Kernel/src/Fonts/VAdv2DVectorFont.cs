/*
 * Draws text as extruded 3D glyphs by instancing prebuilt glyph meshes. The constructor uploads
 * each pair of vertex and index byte buffers into its own engine geometry page. It writes each
 * glyph's subset position back into its GlyphInfo and builds a lookup from glyph id to GlyphInfo.
 * SetShaders sets the device's font mode and texture switch. DrawCharacters groups the requested
 * characters by geometry page, writes one instance record per drawable glyph into a temporary
 * geometry, and issues one multi-draw batch per run of glyphs that share a page. The IAbsWorld
 * members report an identity world and no dependencies.
 */
namespace Zalrafen.Fonts
{
    using System;
    using System.Collections.Generic;
    using System.Windows.Media;
    using System.ComponentModel;
    using Zalrafen.Basics;
    using Zalrafen.Kernel;
    using Zalrafen.Kernel.Engine;
    using Zalrafen.Kernel.Gfx;
    using Zalrafen.Kernel.Sys;

    [Localizable(false)]
    public class VAdv2DVectorFont : VFont, IAbsWorld
    {
        /// <summary>
        /// The geometry handles of geometry containing the extruded glyphs
        /// </summary>
        private GeometryHandle[] geometries = null;

        /// <summary>
        /// The advanced font mode needed for chracter drawing
        /// </summary>
        private AdvancedFontMode fontMode;

        /// <summary>
        /// The global glyph type face of this font
        /// </summary>
        private GlyphTypeface glyphTypeface;

        /// <summary>
        /// Information about the glyphs for rendering
        /// </summary>
        private NativeFontGen.GlyphInfo[] glyphInfos;

        /// <summary>
        /// This is the combination of flags stores in the vertices besides position, normal and color
        /// </summary>
        public VertexFormat VertexFormat;

        /// <summary>
        /// The multi draw buffers for vertex base rendering where all needed data must fit into the vertices
        /// </summary>
        private MultiDrawBatch[] multiDrawBatch;

        /// <summary>
        /// The multi draw buffers subset for vertex base rendering where all needed data must fit into the vertices
        /// </summary>
        private int[] multiDrawSubset;

        /// <summary>
        /// Describes the shader and all its parameters
        /// </summary>
        public class VecShaderParams : IShaderParams
        {
            /// <summary>
            /// Bit values that can be combined into ShaderId; the three flags together give 7, one
            /// below ShaderMax.
            /// </summary>
            public const int ShaderFat = 1;
            public const int ShaderTexture = 2;
            public const int ShaderLight = 4;
            public const int ShaderMax = 8;

            public SlimDX.Color4 Color;
            /// <summary>
            /// World-space offset for the text; DrawCharacters turns it into model space and adds
            /// it to every glyph's translation.
            /// </summary>
            public SlimDX.Vector3 Position;
            public int ShaderId;
            /// <summary>
            /// A value of None makes SetShaders turn off font textures on the device.
            /// </summary>
            public VAdv2DTextureFont.Texturing TextureMode;
        }

        /// <summary>
        /// Constructs the font from prebuilt glyph vertex and index buffers
        /// </summary>
        internal VAdv2DVectorFont(byte[][] vertexbuffers, byte[][] indexbuffers, NativeFontGen.GlyphInfo[] nGlyphInfos, GlyphTypeface glyphTypeface, bool exteriorMode, float vFontToFontRatio)
        {
            // The constructor needs non-empty, matching arrays, where vertexbuffers[k] and
            // indexbuffers[k] together form geometry page k.
            if (vertexbuffers == null || vertexbuffers.Length == 0)
            {
                throw new ArgumentNullException("vertexbuffers", "VertexBuffers for 2D Font must be specified!");
            }
            if (indexbuffers == null || indexbuffers.Length == 0)
            {
                throw new ArgumentNullException("indexbuffers", "IndexBuffers for 2D Font must be specified!");
            }
            if (indexbuffers.Length != vertexbuffers.Length)
            {
                throw new ArgumentNullException("indexbuffers", "IndexBuffer and VertexBuffer count for 2D Font does not match!");
            }
            if (nGlyphInfos == null || nGlyphInfos.Length == 0)
            {
                throw new ArgumentNullException("nativeGlyphInfos", "Glyph information for 2D Font must be specified!");
            }
            if (glyphTypeface == null)
            {
                throw new ArgumentNullException("glyphTypeface", "GlyphTypeface for 2D Font must be specified!");
            }

            // Each geometry page gets one engine geometry, so geometries[k] is the mesh that
            // GlyphInfo.GeometryPage k refers to.
            int geometriesCount = vertexbuffers.Length;
            geometries = new GeometryHandle[geometriesCount];

            // A single list is reused for every page and is cleared at the start of each one.
            var subsets = new List<GeometrySubset>();
            for (int geoIndex = 0; geoIndex < geometriesCount; geoIndex++)
            {
                subsets.Clear();
                // Counts the glyphs placed on this page, in GlyphInfo order, so glyphs on pages
                // 0,1,0 get subsets 0, 0 and 1.
                int glyphRunInGeometry = 0;
                for (int glyphInfoIndex = 0, glyphInfoCount = nGlyphInfos.Length; glyphInfoIndex < glyphInfoCount; glyphInfoIndex++)
                {
                    if(nGlyphInfos[glyphInfoIndex].GeometryPage == geoIndex)
                    {
                        GeometrySubset subset;
                        subset.IndexFirst = nGlyphInfos[glyphInfoIndex].FirstIndex;
                        // LastIndex is treated as exclusive, so FirstIndex 30 and LastIndex 66
                        // give 36 indices, or 12 triangles.
                        subset.IndexCount = nGlyphInfos[glyphInfoIndex].LastIndex - nGlyphInfos[glyphInfoIndex].FirstIndex;
                        subset.VertexFirst = nGlyphInfos[glyphInfoIndex].FirstVertex;
                        subset.VertexCount = nGlyphInfos[glyphInfoIndex].VertexCount;
                        // Writes the subset number back into the caller's GlyphInfo array;
                        // DrawCharacters later reads it from the same array as the subset to draw
                        // for that glyph.
                        nGlyphInfos[glyphInfoIndex].GeometrySubset = glyphRunInGeometry++;
                        subsets.Add(subset);
                    }
                }

                GeometryPara para = new GeometryPara();
                para.UpdatePattern = BufferUpdatePattern.Dynamic;
                para.Flags = GeometryParaFlags.Indexed;

                // exteriorMode picks both the vertex layout and the font mode; every page gets the
                // same values, so the last pass leaves them as the result.
                if (exteriorMode)
                {
                    para.VertexFormat = VertexFormat.Position | VertexFormat.Normal | VertexFormat.TexCoord0 | VertexFormat.Color;
                    fontMode = AdvancedFontMode.ExteriorExtrusion;
                }
                else
                {
                    para.VertexFormat = VertexFormat.Position | VertexFormat.Normal | VertexFormat.Wedge;
                    fontMode = AdvancedFontMode.Extrusion;
                }

                // UserBlock0 is added in both modes; the final format is kept in the public
                // VertexFormat field and later handed to the multi-draw as its format.
                para.VertexFormat |= VertexFormat.UserBlock0;
                this.VertexFormat = para.VertexFormat;
                para.IndexFormat = IndexFormat.U16;

                // The vertex count comes from the byte length over the stride, so 4800 bytes at a
                // stride of 48 gives 100 vertices.
                para.VertexCount = vertexbuffers[geoIndex].Length / EngineApi.GetVertexStride(para.VertexFormat);
                // U16 indices take two bytes each, so a 720-byte buffer holds 360 indices; 16-bit
                // indices cap one page at 65536 addressable vertices.
                para.IndexCount = indexbuffers[geoIndex].Length / 2;
                para.SubsetCount = glyphRunInGeometry;
                para.Topology = Topology.TriangleList;
                // This assignment adds the Interleaved flag to the Indexed flag set above.
                para.Flags |= GeometryParaFlags.Interleaved;
                geometries[geoIndex] = EngineApi.CreateGeometry();

                unsafe
                {
                    void* maybeVertexBuffer = null;
                    void* maybeIndexBuffer = null;
                    GeometrySubset* maybeSubsets = null;

                    // TryBeginLoad hands back writable pointers for vertex, index and subset
                    // storage; if it returns false, nothing is copied and the page stays created
                    // but empty.
                    if (geometries[geoIndex].TryBeginLoad(ref para, &maybeVertexBuffer, &maybeIndexBuffer, &maybeSubsets))
                    {
                        try
                        {
                            // Copies whole byte arrays straight into engine memory, which the
                            // engine sized from VertexCount and IndexCount set above.
                            System.Runtime.InteropServices.Marshal.Copy(vertexbuffers[geoIndex], 0, new IntPtr(maybeVertexBuffer), vertexbuffers[geoIndex].Length);
                            System.Runtime.InteropServices.Marshal.Copy(indexbuffers[geoIndex], 0, new IntPtr(maybeIndexBuffer), indexbuffers[geoIndex].Length);

                            GeometrySubset* subsetptr = maybeSubsets;
                            // Subsets are written in the order they were collected, so slot n
                            // matches the GeometrySubset value n recorded on the glyph.
                            for (int subsetIndex = 0; subsetIndex < para.SubsetCount; subsetIndex++)
                            {
                                subsetptr[subsetIndex] = subsets[subsetIndex];
                            }
                        }
                        catch
                        {
                            // A failed copy cancels the load; EndLoad still runs afterwards on
                            // both paths.
                            geometries[geoIndex].CancelLoad();
                        }
                        geometries[geoIndex].EndLoad();
                    }
                }
            }

            // The ratio is scaled by 128/96, so an input of 0.75 becomes 1.0; ScaleToRef then
            // divides VFONT_CHAR_SIZE_REF by this result.
            this.VFontToFontRatio = (vFontToFontRatio) * 128.0f / 96.0f;
            this.ScaleToRef = VFONT_CHAR_SIZE_REF / this.VFontToFontRatio;

            this.glyphTypeface = glyphTypeface;
            this.glyphInfos = nGlyphInfos;

            // Maps a glyph id to its position in glyphInfos; Dictionary.Add throws if two
            // GlyphInfos share an Id.
            glyphToGlyphInfoMap = new Dictionary<int, int>();
            for (int glyphInfoIndex = 0, glyphInfoCount = nGlyphInfos.Length; glyphInfoIndex < glyphInfoCount; glyphInfoIndex++)
            {
                glyphToGlyphInfoMap.Add(glyphInfos[glyphInfoIndex].Id, glyphInfoIndex);
            }
        }

        private Dictionary<int, int> glyphToGlyphInfoMap;

        /// <summary>
        /// Destroys the glyph geometries.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Geometries are destroyed only on an explicit dispose; setting the field to null
            // makes a second call do nothing and makes GetMemoryUsage report zero.
            if (disposing)
            {
                if (geometries != null)
                {
                    foreach (var geo in geometries)
                    {
                        geo.Destroy();
                    }
                }
                geometries = null;
            }
        }

        /// <summary>
        /// Set all shaders and constant for prepared drawing
        /// </summary>
        public override void SetShaders(VDevice device, IShaderParams shaderParams, ref SlimDX.Matrix MS2WS, VText textToRender)
        {
            // The as-cast expects a VecShaderParams, whose TextureMode decides whether font
            // textures are turned off.
            VecShaderParams dfsParams = shaderParams as VecShaderParams;

            // The font mode was fixed in the constructor by exteriorMode.
            device.GfxState.FontMode = fontMode;
            device.GfxState.FontDisableTextures = dfsParams.TextureMode == VAdv2DTextureFont.Texturing.None;
        }

        #region Vertex Structure
        /// <summary>
        /// Per-instance record written through the pointer from TryBeginLoad: three transposed rows
        /// of the glyph's affine transform, a packed color, and the font texture offset.
        /// </summary>
        struct ivertex
        {
            public Vector4 matx;
            public Vector4 maty;
            public Vector4 matz;
            public uint color;
            public Vector2 fontTex;
        }
        #endregion

        /// <summary>
        /// Draws a range in the text using an vertex based font with instancing
        /// </summary>
        /// <param name="cacheNode">Node for caching</param>
        /// <param name="cacheIndex">Index in the cache</param>
        /// <param name="textToRender">The text to render</param>
        /// <param name="minCharIndex">Start index</param>
        /// <param name="maxCharIndex">End index</param>
        /// <param name="texStage">Stage in which to draw the text </param>
        /// <param name="vDevice">The VDevice in which to draw the text </param>
        /// <param name="world">The world matrix to use during draw </param>
        /// <param name="blurLevel">The blur level to use for drawing</param>
        /// <param name="allowVertexColor">Defines if the text is allowed to use per character colors</param>
        /// <param name="dfsParams">Parameters for the Shader</param>
        unsafe public override void DrawCharacters(AbsNodeBase cacheNode, ref int cacheIndex, VText textToRender, int minCharIndex, int maxCharIndex, int texStage, VDevice vDevice, SlimDX.Matrix world, int blurLevel, bool allowVertexColor, IShaderParams dfsParams)
        {

            // An empty or inverted range returns before any geometry is created.
            if (minCharIndex >= maxCharIndex)
            {
                return;
            }

            int charCount = maxCharIndex - minCharIndex;

            // Copies the range together with each character's geometry page; characters with no
            // glyph get page int.MaxValue, so sorting moves them to the end.
            VChar[] sortVChars = new VChar[charCount];
            int[] geometryIndizes = new int[charCount];
            int writeIndex = 0;
            bool needSort = false;
            int lastGeometryPage = -1;
            for (int i = minCharIndex; i < maxCharIndex; i++)
            {
                VChar currentChar = textToRender[i];
                sortVChars[writeIndex] = currentChar;
                int index;
                if (!glyphToGlyphInfoMap.TryGetValue((int)currentChar.Character, out index))
                {
                    index = int.MaxValue;
                }

                if (index != int.MaxValue)
                {
                    geometryIndizes[writeIndex] = glyphInfos[index].GeometryPage;
                }
                else
                {
                    geometryIndizes[writeIndex] = int.MaxValue;
                }

                // test if VChar should be sorted
                if (lastGeometryPage != geometryIndizes[writeIndex])
                {
                    if (lastGeometryPage != -1)
                    {
                        needSort = true;
                    }

                    lastGeometryPage = geometryIndizes[writeIndex];
                }

                writeIndex++;
            }

            if (needSort)
            {
                // Sorts the characters by page so that each page forms one contiguous run;
                // Array.Sort is not stable, so order within a page can change, but each instance
                // carries its own transform.
                Array.Sort(geometryIndizes, sortVChars);
            }

            // The scratch arrays only grow and are reused across calls; charCount is enough
            // because each character adds at most one instance and one batch.
            if (multiDrawBatch == null || multiDrawBatch.Length < charCount)
            {
                multiDrawBatch = new MultiDrawBatch[charCount];
                multiDrawSubset = new int[charCount];
            }

            GeometryHandle tempGeo;
            {
                // A per-call instance geometry that is returned through RecycleGeometry once the
                // draw is done.
                tempGeo = EngineApi.CreateGeometry();
                // With specular on, the diffuse color becomes the material color and the diffuse
                // slot is later set to white; otherwise the emissive color and slot are used. Both
                // colors are restored after drawing.
                bool specular = vDevice.VRS.Material.GetTopWithSpecular();
                SlimDX.Color4 topColor = vDevice.VRS.Material.GetTopDiffuse();
                Vector3 diffuse = new Vector3(ref topColor);
                topColor = vDevice.VRS.Material.GetTopEmissive();
                Vector3 emissive = new Vector3(ref topColor);
                Vector3 materialColor = specular ? diffuse : emissive;
                Vector40 posAdd = new Vector40();

                // Only the 3x3 part of the inverted world is applied to Position, so the offset is
                // mapped as a direction. Under a world that scales by 2, Position (4,0,0) gives
                // posAdd (2,0,0).
                Matrix44 ws2ms = Matrix44.FromSlim(ref world);
                ws2ms = ws2ms.Invert();
                SlimDX.Vector3 ls2ws = ((VecShaderParams)dfsParams).Position;
                if (ls2ws.X != 0 || ls2ws.Y != 0 || ls2ws.Z != 0)
                {
                    // world to model space
                    posAdd.x = (ws2ms.i.x * ls2ws.X)
                             + (ws2ms.j.x * ls2ws.Y)
                             + (ws2ms.k.x * ls2ws.Z);

                    posAdd.y = (ws2ms.i.y * ls2ws.X)
                             + (ws2ms.j.y * ls2ws.Y)
                             + (ws2ms.k.y * ls2ws.Z);

                    posAdd.z = (ws2ms.i.z * ls2ws.X)
                             + (ws2ms.j.z * ls2ws.Y)
                             + (ws2ms.k.z * ls2ws.Z);
                }
                
                ivertex* p;

                GeometryPara para = new GeometryPara();
                para.UpdatePattern = BufferUpdatePattern.DiscardBuffer;
                para.Flags = GeometryParaFlags.Write;
                // Room is reserved for one instance per character; EndLoad later commits only the
                // number actually written.
                para.VertexFormat = VertexFormat.InstanceColor | VertexFormat.InstanceTransform;
                para.VertexCount = charCount;

                {
                    int vertexIndex = 0;
                    int indexCount = 0;
                    // Reset so the first drawable glyph always opens a new batch.
                    lastGeometryPage = -1;

                    // If the instance buffer cannot be opened, the temporary geometry is destroyed
                    // and nothing is drawn.
                    if (tempGeo.TryBeginLoad(ref para, (void**)&p, null, null))
                    {
                        try
                        {
                            for (int i = 0; i < charCount; i++)
                            {
                                VChar visualChar = sortVChars[i];
                                // Invisible characters, emoji and characters with no glyph produce
                                // no instance and no batch.
                                if (!visualChar.IsVisible || visualChar.IsEmoji)
                                {
                                    continue;
                                }

                                int index;
                                if (!glyphToGlyphInfoMap.TryGetValue((int)visualChar.Character, out index))
                                {
                                    continue;
                                }

                                NativeFontGen.GlyphInfo glyphInfo = glyphInfos[index];
                                // A page change opens a new batch. FirstSubset and FirstInstance
                                // both point at the current instance, so pages 0,0,1 give batch 0
                                // (start 0, count 2) and batch 1 (start 2, count 1).
                                if (lastGeometryPage != glyphInfo.GeometryPage)
                                {
                                    lastGeometryPage = glyphInfo.GeometryPage;
                                    multiDrawBatch[indexCount].GeometryHandle = geometries[lastGeometryPage].Handle;
                                    multiDrawBatch[indexCount].FirstSubset = vertexIndex;
                                    multiDrawBatch[indexCount].FirstInstance = vertexIndex;
                                    multiDrawBatch[indexCount].Count = 0;
                                    multiDrawBatch[indexCount].Texture = 0;
                                    indexCount++;
                                }

                                SlimDX.Matrix transformation = visualChar.Transformation;
                                // The rotation and scale part is scaled by ScaleToRef, while the
                                // translation is scaled by VFONT_CHAR_SIZE_REF and then shifted by
                                // the model-space offset.
                                transformation.M11 *= ScaleToRef;
                                transformation.M12 *= ScaleToRef;
                                transformation.M13 *= ScaleToRef;
                                transformation.M21 *= ScaleToRef;
                                transformation.M22 *= ScaleToRef;
                                transformation.M23 *= ScaleToRef;
                                transformation.M31 *= ScaleToRef;
                                transformation.M32 *= ScaleToRef;
                                transformation.M33 *= ScaleToRef;
                                transformation.M41 = transformation.M41 * VFONT_CHAR_SIZE_REF + posAdd.x;
                                transformation.M42 = transformation.M42 * VFONT_CHAR_SIZE_REF + posAdd.y;
                                transformation.M43 = transformation.M43 * VFONT_CHAR_SIZE_REF + posAdd.z;

                                // The offset of this character's origin from the origin of the
                                // text's first VChar, not the first in the range. It is stored as
                                // the texture offset with Y flipped as 1 - y.
                                SlimDX.Vector3 stretch = (visualChar.Origin - textToRender.VChars[0].Origin) * VFONT_CHAR_SIZE_REF;

                                Vector4 color;
                                // Per-character color wins over the material color; alpha is the
                                // character alpha times the text alpha, so 0.5 and 0.8 give 0.4.
                                if (visualChar.HasColor)
                                {
                                    color = new Vector4(visualChar.Color.Red, visualChar.Color.Green, visualChar.Color.Blue, visualChar.Alpha * textToRender.TextAlpha);
                                }
                                else
                                {
                                    color = new Vector4(ref materialColor, visualChar.Alpha * textToRender.TextAlpha);
                                }

                                // Each row takes one column of the SlimDX matrix (M11, M21, M31,
                                // M41), which turns the row-vector matrix into rows usable as a
                                // 3x4 column-vector transform.
                                p[vertexIndex].matx.Set(
                                    transformation.M11,
                                    transformation.M21,
                                    transformation.M31,
                                    transformation.M41);
                                p[vertexIndex].maty.Set(
                                    transformation.M12,
                                    transformation.M22,
                                    transformation.M32,
                                    transformation.M42);
                                p[vertexIndex].matz.Set(
                                    transformation.M13,
                                    transformation.M23,
                                    transformation.M33,
                                    transformation.M43);
                                p[vertexIndex].color = color.GetColor();
                                p[vertexIndex].fontTex.Set(
                                    stretch.X,
                                    1 - stretch.Y);

                                // The subset table runs parallel to the instances, so instance n
                                // draws subset multiDrawSubset[n] of its batch's page.
                                multiDrawSubset[vertexIndex] = glyphInfo.GeometrySubset;
                                vertexIndex++;
                                // The current batch is always the last one opened, at indexCount -
                                // 1.
                                multiDrawBatch[indexCount - 1].Count++;
                            }
                        }
                        catch
                        {
                            tempGeo.CancelLoad();
                        }
                        // Commits only the instances actually written, which may be fewer than
                        // charCount.
                        tempGeo.EndLoad(vertexIndex);
                    }
                    else
                    {
                        tempGeo.Destroy();
                        return;
                    }

                    MultiDrawPara multiDrawPara = new MultiDrawPara();
                    // One batch per page run that was opened above.
                    multiDrawPara.BatchCount = indexCount;
                    multiDrawPara.InstanceGeometry = tempGeo.Handle;
                    multiDrawPara.TextureSlot = -1;
                    multiDrawPara.Format = VertexFormat;


                    // All instancing state is set before SetCached, so the cached state for this
                    // cacheIndex includes it; the index then moves on for the next cached draw.
                    vDevice.GfxState.FontTexScale = ScaleToRef;

                    // extruded font  
                    vDevice.GfxState.InstanceMatrix = InstanceMatrixMode.Ellipsoid;
                    vDevice.GfxState.InstanceColor = true;
                    vDevice.GfxState.FontTexInstance = true;
                    // The chosen material slot is set to white so that the per-instance color
                    // alone decides the glyph's color.
                    if (specular)
                    {
                        vDevice.GfxState.MtrlDiffuse = new Vector3(1.0f, 1.0f, 1.0f);
                    }
                    else
                    {
                        vDevice.GfxState.MtrlEmissive = new Vector3(1.0f, 1.0f, 1.0f);
                    }

                    cacheNode.SetCached(vDevice.GfxState, cacheIndex++);
                    fixed (MultiDrawBatch* maybeBatch = multiDrawBatch)
                    {
                        fixed (int* maybeSubsets = multiDrawSubset)
                        {
                            multiDrawPara.DrawMulti(maybeBatch, maybeSubsets);
                        }
                    }
                    // Resets the instancing switches and restores both material colors read at the
                    // start, so later draws see the earlier state.
                    vDevice.GfxState.InstanceMatrix = InstanceMatrixMode.None;
                    vDevice.GfxState.InstanceColor = false;
                    vDevice.GfxState.FontTexInstance = false;
                    vDevice.GfxState.MtrlDiffuse = diffuse;
                    vDevice.GfxState.MtrlEmissive = emissive;

                    // Hands the temporary instance geometry back to the engine once drawing is
                    // done.
                    EngineApi.RecycleGeometry(tempGeo);
                }
            }
        }

        /// <summary>
        /// This font draws only through DrawCharacters; calling DrawText throws
        /// NotImplementedException.
        /// </summary>
        public override void DrawText(AbsNodeBase cacheNode, ref int cacheIndex, int texStage, VDevice vDevice, VResStaticFont staticFont, SlimDX.Matrix world, IShaderParams dfsParams)
        {
            throw new NotImplementedException("Use only with Texture Text!");
        }

        /// <summary>
        /// Adds up the memory of every page. Any exception stops the sum at what was counted so
        /// far, and the total is clamped to the uint range.
        /// </summary>
        public override uint GetMemoryUsage()
        {
            long usage = 0;
            try
            {
                if (geometries != null)
                {
                    foreach (var geo in geometries)
                    {
                        usage += geo.MemoryUsed();
                    }
                }
            }
            catch { /* handles might have been destroyed without update !*/}
            return (uint)Math.Min(usage, UInt32.MaxValue);
        }

        #region Implement IAbsWorld

        /// <summary>
        /// The IAbsWorld members describe an identity world with no geo system, an empty ApplyWorld
        /// and null dependency lists, except DepBlocking, which throws.
        /// </summary>
        public SlimDX.Matrix WorldMatrix
        {
            get
            {
                return SlimDX.Matrix.Identity;
            }
        }

        public GeoSystem GetGeoSystem
        {
            get
            {
                return null;
            }
        }

        public void ApplyWorld(VDevice device)
        {
        }

        public AbsNodeList DepWorld
        {
            get
            {
                return null;
            }
        }

        public AbsNodeList DepView
        {
            get
            {
                return null;
            }
        }

        public AbsNodeList DepProjection
        {
            get
            {
                return null;
            }
        }

        public AbsNodeList DepViewport
        {
            get
            {
                return null;
            }
        }

        public AbsNodeList DepRenderPass
        {
            get
            {
                return null;
            }
        }

        public AbsNodeList DepShader
        {
            get
            {
                return null;
            }
        }

        public AbsNodeList DepAlpha
        {
            get
            {
                return null;
            }
        }

        public AbsNodeList DepGesture
        {
            get
            {
                return null;
            }
        }

        public AbsNodeList DepRenderSetup
        {
            get
            {
                return null;
            }
        }

        public AbsNodeList DepCamera
        {
            get
            {
                return null;
            }
        }

        public AbsNodeList DepBlocking
        {
            get { throw new NotImplementedException(); }
        }
        #endregion
    }
}
