/*
 * Builds and caches glyph-atlas textures for a WPF GlyphTypeface. Get first tries to load a
 * matching atlas from a cache folder keyed by typeface, version, quality, pixel format, texture
 * size and effect. If none matches, CreateGlyphInfoTable marks every glyph unplaced, then
 * CreateTexture is called repeatedly: it lays glyphs out in rows with CreateDrawingVisual, renders
 * every mip level through a RenderTargetBitmap, converts the pixels to A8 or A8L8 bytes and
 * uploads them through EngineApi. glyphInfos and sortedGlyphIndices share one ordering, which
 * glyphToGlyphInfoMap maps font glyph indices into, and the cache file stores the same layout.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Markup;
using System.Windows.Media.Imaging;
using System.Runtime.InteropServices;
using Zalrafen.Utilities;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Animation;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Engine;
using Zalrafen.FileFormat;
using Size = System.Drawing.Size;
using PixelFormat = Zalrafen.Kernel.Engine.PixelFormat;
using Rect = System.Windows.Rect;

namespace Zalrafen.Fonts
{
    [System.ComponentModel.Localizable(false)]
    public sealed class VStyledTextureFont : IDisposable
    {
        /// <summary>
        /// Public constant; nothing in this class reads it.
        /// </summary>
        public const float CONST_TEXTURE_FONT_RATIO = 4.0604e-05f;
        /// <summary>
        /// Default upper bound for an atlas side in pixels; Get lowers it to the device maximum
        /// when that is smaller.
        /// </summary>
        public const int TEX_SIZE = 2048;

        // just a shortcut for standard screen resolution, 96dpi
        public static double BaseEmSize = 96;

        /// <summary>
        /// Source of glyph outlines, side bearings, line height and baseline used during layout.
        /// </summary>
        GlyphTypeface glyphTypeface;
        /// <summary>
        /// Maps a font glyph index to its position in sortedGlyphIndices, which is also its slot in
        /// glyphInfos.
        /// </summary>
        Dictionary<ushort, ushort> glyphToGlyphInfoMap;
        /// <summary>
        /// Em size of the glyphs rendered into level 0; set by Get after each texture is created or
        /// read back from the cache file.
        /// </summary>
        double emSize;

        /// <summary>
        /// Parallel to textureInfos; both grow together in AddCreatedTexture and are replaced
        /// together on a cache load.
        /// </summary>
        VTexture[] textures;
        VTextureFontTextureInfo[] textureInfos;

        /// <summary>
        /// One entry per glyph in sorted order, holding its texture index and UV rectangle; entries
        /// whose outline is empty are VTextureGlyphInfo.Empty.
        /// </summary>
        VTextureGlyphInfo[] glyphInfos;
        /// <summary>
        /// Ascending font glyph indices; the order in which glyphs are laid out and written to the
        /// cache file.
        /// </summary>
        ushort[] sortedGlyphIndices;

        /// <summary>
        /// Sums the GPU memory reported by each texture handle; returns 0 before any texture
        /// exists.
        /// </summary>
        public ulong GetMemoryUsage()
        {
            uint sum = 0;
            if (textures != null)
                for (int i = 0; i < textures.Length; i++)
                    sum += (uint)textures[i].Handle.GpuMemoryUsed();

            return sum;
        }

        public double EmSize
        {
            get { return emSize; }
            set { emSize = value; }
        }

        public VTexture[] Textures
        {
            get { return textures; }
        }

        public VTextureFontTextureInfo[] TextureInfos
        {
            get { return textureInfos; }
        }

        /// <summary>
        /// Resolves a font glyph index to its atlas slot. Glyph 0 (the .notdef glyph in
        /// TrueType/OpenType) is always rejected, and glyphs recorded with an empty outline report
        /// false even though they have a glyphInfoIndex.
        /// </summary>
        public bool TryGetTextureIndex(ushort glyphIndex, out int textureIndex, out int glyphInfoIndex)
        {
            textureIndex = -1;
            glyphInfoIndex = -1;
            if (glyphIndex == 0) return false;
            ushort si;
            if (glyphToGlyphInfoMap.TryGetValue(glyphIndex, out si))
            {
                glyphInfoIndex = si;
                textureIndex = glyphInfos[glyphInfoIndex].TextureIndex;
                // EmptyIndex marks a glyph that has an info entry but nothing drawn in any
                // texture.
                if (textureIndex == VTextureGlyphInfo.EmptyIndex) return false;
                return true;
            }
            return false;
        }

        public VTextureGlyphInfo[] GlyphInfos
        {
            get { return glyphInfos; }
        }

        public VTexture GetTexture(ushort texIndex)
        {
            return textures[texIndex];
        }

        /// <summary>
        /// index is a position in the sorted order, not a font glyph index.
        /// </summary>
        public ushort GetGlyphIndexByIndex(int index)
        {
            return sortedGlyphIndices[index];
        }

        public int GlyphCount
        {
            get { return glyphToGlyphInfoMap.Count; }
        }

        public GlyphTypeface GlyphTypeface
        {
            get { return glyphTypeface; }
        }

        /// <summary>
        /// Builds the glyph lookup from a possibly repeated glyph list. For glyphs [40, 7, 40, 12]
        /// the first pass keeps {40, 7, 12}; after sorting to [7, 12, 40] the second pass rewrites
        /// the map to {7:0, 12:1, 40:2}, so each map value is the glyph's position in
        /// sortedGlyphIndices.
        /// </summary>
        private VStyledTextureFont(GlyphTypeface glyphTypeface, List<ushort> glyphs)
        {
            this.glyphTypeface = glyphTypeface;
            glyphToGlyphInfoMap = new Dictionary<ushort, ushort>();
            ushort si = 0;
            for (int i = 0; i < glyphs.Count; i++)
            {
                ushort gi = glyphs[i];
                if (!glyphToGlyphInfoMap.ContainsKey(gi))
                {
                    glyphToGlyphInfoMap[gi] = si++;
                }
            }

            // The map keys are already unique, so this array has no duplicates.
            sortedGlyphIndices = new ushort[glyphToGlyphInfoMap.Count];
            glyphToGlyphInfoMap.Keys.CopyTo(sortedGlyphIndices, 0);
            Array.Sort(sortedGlyphIndices);
            for (int i = 0; i < sortedGlyphIndices.Length; i++)
                glyphToGlyphInfoMap[sortedGlyphIndices[i]] = (ushort)i;
        }

        /// <summary>
        /// The Direct3D9 form of the info font: the engine makes the textures, so the device is not needed.
        /// </summary>
        public static VStyledTextureFont Get(VTypeface2 vTypeface, GlyphTypeface glyphTypeface, SlimDX.Direct3D9.Device device, VFontQuality quality, ITextureFontEffect effect, bool useCache, int forceTexSize, ushort[] glyphs, VRenderer renderer)
        {
            // The device argument is not used; the glyph array is copied into a new list and
            // passed on.
            return Get(vTypeface, glyphTypeface, quality, effect, useCache, forceTexSize, new List<ushort>(glyphs), renderer);
        }

        /// <summary>
        /// Returns a font whose textures cover every requested glyph, either read from the cache or
        /// freshly generated. On any exception the partly built font is disposed, a full collection
        /// is forced to release render buffers and textures, and the exception is rethrown.
        /// </summary>
        public static VStyledTextureFont Get(VTypeface2 vTypeface, GlyphTypeface glyphTypeface, VFontQuality quality, ITextureFontEffect effect, bool useCache, int forceTexSize, List<ushort> glyphs, VRenderer renderer)
        {
            var ticks = PerformanceTimerHard.Now;

            VStyledTextureFont template;

            DeviceCaps dC = default(DeviceCaps);
            EngineApi.GetDeviceCaps(ref dC);

            // A positive forceTexSize is used as is; otherwise the side is the smaller of TEX_SIZE
            // and the device limit, e.g. 2048 for a device limit of 4096 and 1024 for a limit of
            // 1024.
            var texSize = forceTexSize;
            if (forceTexSize <= 0)
            {
                texSize = Math.Min(VStyledTextureFont.TEX_SIZE, dC.MaxTextureSize);
            }

            // NOTE: XP versions on no-vista drivers will break if A8 is used without pow2, so this must stay like this...
            // this will slightly lower the performance and debordering on slighty slower machines
            bool needPow2 = true;

            // A8 is preferred; A8L8 is the fallback and doubles the bytes per texel in
            // CreateTexture.
            var canA8 = dC.CanTexture(PixelFormat.A8);
            if (!canA8 && !dC.CanTexture(PixelFormat.A8L8)) throw new Exception("Direct3D device neither supports A8 nor A8L8 texture format for texture fonts");

            // The folder name depends on everything that changes texture content, so a cache built
            // with other settings is never found here.
            string folderName = GetFolderName(vTypeface, quality, effect, texSize, canA8, needPow2, glyphTypeface.Version);

            template = new VStyledTextureFont(glyphTypeface, glyphs);

            try
            {
                int Levels = 4;
                int effectFrame = 0;
                int spacing = 0;
                double emSize = 0;

                // Levels is only passed on to LoadIfMatches; CreateTexture reads the level count
                // from the quality table itself.
                GetQualityParams(quality, ref emSize, ref effectFrame, ref spacing, ref Levels);

                // With useCache false the cache is neither read nor written.
                if (!useCache || !template.LoadIfMatches(folderName, Levels, renderer))
                {
                    // Bitmap effects can only be rendered on an STA thread, so this is checked
                    // before any rendering begins.
                    if (effect.HasBitmapEffect && Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
                        throw new STAThreadException();

                    if (renderer != null && renderer.Progress != null) renderer.Progress.Message("Generating Texture Font: {0}", glyphTypeface);

                    // Must run before CreateTexture, which only fills glyph info entries still
                    // holding the unplaced sentinel.
                    template.CreateGlyphInfoTable();
                    var glyphCount = template.GlyphCount;
                    var localProgress = false;
                    // When the renderer has no progress item, a local one is created and finished
                    // in the finally block; otherwise the existing one is extended by the glyph
                    // count.
                    if (renderer != null)
                    {
                        if (renderer.Progress == null)
                        {
                            renderer.Progress = new ProgressItem("Creating Texture Font", Zalrafen.Kernel.ProgressType.Percentage, glyphCount);
                            localProgress = true;
                        }
                        else
                            renderer.Progress.Max += glyphCount + 1;
                    }

                    try
                    {
                        if (useCache) Directory.CreateDirectory(folderName);

                        int count = 0;
                        int texCount = 0;
                        // texCount is the number of glyphs already placed; CreateTexture advances
                        // it through ref by however many fit into each new texture, and count is
                        // the index of the texture being built.
                        while (texCount < glyphCount)
                        {
                            Size textureSize;
                            int loc_effectSize;
                            double loc_emSize;

                            var tex = CreateTexture(template,
                                quality, effect, ref texCount, count, texSize, texSize,
                                canA8, needPow2,
                                out textureSize, out loc_effectSize, out loc_emSize,
                                renderer, (useCache) ? folderName : null, count);

                            VTextureFontTextureInfo info = new VTextureFontTextureInfo();
                            info.Width = (ushort)textureSize.Width;
                            info.Height = (ushort)textureSize.Height;
                            info.EffectSize = (ushort)loc_effectSize;

                            template.AddCreatedTexture(tex, info);

                            // Every texture reports the same level-0 em size, so the last
                            // assignment wins without changing the value.
                            template.EmSize = loc_emSize;

                            count++;
                        }

                        ProgressItem save = null;
                        if (renderer != null && renderer.Progress != null)
                        {
                            // Extends the progress range by the number of textures before Save.
                            renderer.Progress.Max += template.Textures.Length;
                            save = renderer.Progress;
                        }
                        if (useCache) template.Save(folderName, save);
                        if (VLog.IsDebugLevel)
                        {
                            string log = string.Format("Generated Texture Font for {0} successfully!", vTypeface.ToString());
                            VLog.Debug("VFontGenerator", log);
                        }
                    }
                    finally
                    {
                        if (localProgress && renderer != null && renderer.Progress != null)
                        {
                            renderer.Progress.Finish();
                            renderer.Progress = null;
                        }
                    }
                }

                return template;
            }
            catch
            {
                try
                {
                    template.Dispose();
                }
                catch
                {
                }
                GC.Collect(2);

                throw;
            }
        }

        /// <summary>
        /// Creates one texture holding as many glyphs as fit from position count onward, with
        /// numLevels mip levels. Level 0 is laid out and sized once; each further level re-renders
        /// the same visual at half the previous scale into half-size pixels, so all levels hold the
        /// same glyphs at the same UVs. The out values are reset to zero if anything throws.
        /// </summary>
        public unsafe static VTexture CreateTexture(VStyledTextureFont template,
            VFontQuality quality, ITextureFontEffect drawEffect,
            ref int count, int texIndex, int width, int height, bool A8, bool needPow2,
            out Size textureSize, out int effectSize, out double usedEmSize,
            VRenderer renderer, string saveFolder, int saveIndex)
        {
            // Keyed by pixel size; a level whose size was already used reuses and clears that
            // bitmap instead of allocating a new one.
            var renderTargetCache = new Dictionary<Size, RenderTargetBitmap>();

            try
            {
                var result = (VTexture)null;

                effectSize = 0;

                // Defaults used only when the quality value is not in GetQualityParams' table.
                int numLevels = 4;
                int effectFrame = 8;
                int spacing = 8;
                double emSize = BaseEmSize;

                GetQualityParams(quality, ref emSize, ref effectFrame, ref spacing, ref numLevels);

                Size actualRenderingSize = Size.Empty;

                textureSize = actualRenderingSize;
                effectSize = effectFrame;
                usedEmSize = emSize;

                DrawingVisual visual = null;

                int numGlyphs = 0;

                double scale = 1.0;

                ////////////////////////////////////////////////////////////////////////
                byte[] textureData = null;
                long textureDataSize = 0;
                int textureDataPos = 0;

                for (int l = 0; l < numLevels; l++)
                {
                    if (l == 0)
                    {
                        int origCount = count;
                        // Layout runs on a copy so the caller's counter only advances after the
                        // texture has been uploaded.
                        int tempCount = count;

                        visual = CreateDrawingVisual(drawEffect, template,
                            ref tempCount, texIndex, width, height,
                            emSize, effectFrame, spacing, out actualRenderingSize, renderer);

                        // The effect is attached once at level 0 and stays on the visual for all
                        // later levels.
                        visual.BitmapEffect = drawEffect.GetBitmapEffect(effectFrame / 16.0);

                        int foo;

                        // Power-of-two rounding: a layout width of 700 becomes 1024. The other
                        // branch rounds up to a multiple of 64, so 700 becomes 704.
                        if (needPow2)
                        {
                            for (foo = 1; foo < actualRenderingSize.Width; foo = foo << 1) ;
                            actualRenderingSize.Width = foo;
                            for (foo = 1; foo < actualRenderingSize.Height; foo = foo << 1) ;
                            actualRenderingSize.Height = foo;
                        }
                        else
                        {
                            actualRenderingSize.Width = (actualRenderingSize.Width + 63) & ~63;
                            actualRenderingSize.Height = (actualRenderingSize.Height + 63) & ~63;
                        }

                        numGlyphs = tempCount - origCount;

                        // NOTE: Don't bother applying texture to the template...
                        template.NormalizeUV(origCount, numGlyphs, actualRenderingSize);

                        // Total bytes for all levels, halving each side per level. For 1024x512
                        // with 4 levels: 524288 + 131072 + 32768 + 8192 = 696320 bytes in A8,
                        // twice that in A8L8.
                        textureDataSize = 0;
                        {
                            long w = actualRenderingSize.Width;
                            long h = actualRenderingSize.Height;
                            for (int i = 0; i < numLevels; i++)
                            {
                                textureDataSize += w * h;
                                w >>= 1;
                                h >>= 1;
                            }
                            if (!A8) textureDataSize *= 2;
                        }

                        textureData = new byte[textureDataSize];
                        textureSize = actualRenderingSize;
                    }
                    else
                    {
                        // Halving matches the size sum above, so the levels fill textureData
                        // exactly.
                        actualRenderingSize.Width >>= 1;
                        actualRenderingSize.Height >>= 1;
                    }

                    // At level 0 scale is 1; each later level halves it, shrinking the whole
                    // visual including the bitmap effect.
                    visual.Transform = new ScaleTransform(scale, scale);

                    RenderTargetBitmap rtb;
                    if (!renderTargetCache.TryGetValue(actualRenderingSize, out rtb))
                    {
                        rtb = new RenderTargetBitmap(
                            actualRenderingSize.Width, actualRenderingSize.Height, 96, 96, PixelFormats.Pbgra32);
                        renderTargetCache.Add(actualRenderingSize, rtb);
                    }
                    else
                    {
                        rtb.Clear();
                    }

                    rtb.Render(visual);

                    // Unmanaged buffer for 4-byte Pbgra32 pixels, freed in the finally block.
                    var data = Marshal.AllocCoTaskMem(actualRenderingSize.Width * actualRenderingSize.Height * 4);
                    try
                    {
                        rtb.CopyPixels(new Int32Rect(0, 0, actualRenderingSize.Width, actualRenderingSize.Height),
                            data, actualRenderingSize.Width * actualRenderingSize.Height * 4, 4 * actualRenderingSize.Width);

                        fixed (byte* texBuffer = textureData)
                        {
                            if (A8)
                            {
                                // On a little-endian machine the low byte of each Pbgra32 pixel
                                // read as uint is its blue byte; that byte becomes the single A8
                                // texel.
                                var rPtr = (uint*)data.ToPointer();
                                var wPtr = texBuffer + textureDataPos;
                                var len = actualRenderingSize.Width * actualRenderingSize.Height;
                                for (var i = 0; i < len; i++)
                                {
                                    *wPtr++ = (byte)((*rPtr++) & 0xFFu);
                                }
                                textureDataPos += len;
                            }
                            else
                            {
                                // Keeps the low 16 bits, the blue and green bytes, as one A8L8
                                // texel.
                                var rPtr = (uint*)data.ToPointer();
                                var wPtr = (ushort*)(texBuffer + textureDataPos);
                                var len = actualRenderingSize.Width * actualRenderingSize.Height;
                                for (var i = 0; i < len; i++)
                                {
                                    *wPtr++ = (ushort)((*rPtr++) & 0xFFFFu);
                                }
                                textureDataPos += len * 2;
                            }
                        }
                    }
                    finally
                    {
                        Marshal.FreeCoTaskMem(data);
                    }

                    rtb = null;

                    // Forces release of the render buffers between levels.
                    GC.Collect(2);

                    effectFrame >>= 1;
                    spacing >>= 1;
                    emSize /= 2;
                    height >>= 1;
                    width >>= 1;
                    scale /= 2;


                }

                // A mismatch would mean the level sizes disagree with the byte total computed at
                // level 0.
                if (textureDataPos != textureDataSize) throw new Exception();

                // Advances the caller's glyph counter only after every level has rendered.
                count += numGlyphs;

                fixed (byte* texPtr = textureData)
                {
                    // All mip levels are supplied in one buffer, in the order they were written
                    // above.
                    var texPara = new CreateTexturePara()
                    {
                        Flags = CreateTextureFlag.NoStreaming,
                        SizeX = textureSize.Width,
                        SizeY = textureSize.Height,
                        Format = (A8) ? PixelFormat.A8 : PixelFormat.A8L8,
                        Mipmaps = numLevels,
                        UploadFlags = UploadTextureFlag.HasAllMipmaps,
                        Gamma = default(GammaEnum),
                    };
                    var tex = EngineApi.CreateTexture(ref texPara, new IntPtr(texPtr), textureDataSize);
                    if (tex.IsNull) throw new Exception();

                    result = new VTexture(tex);

                    // When caching, the same buffer is also written uncompressed to the numbered
                    // texture file that LoadIfMatches reads back by index.
                    if (saveFolder != null)
                        using (var doc = new Document())
                        {
                            doc.AddTexture(ref texPara, new IntPtr(texPtr), textureDataSize, true, sPixelCompression.eNone);
                            if (!doc.Write(GetTextureFilename(saveFolder, saveIndex)))
                                throw new Exception();
                        }
                }
                return result;
            }
            catch
            {
                textureSize = new Size(0, 0);
                effectSize = 0;
                usedEmSize = 0;
                throw;
            }
        }

        /// <summary>
        /// Fills the layout parameters for a quality level; an unlisted value leaves the caller's
        /// values untouched. Internal yields a single level; VeryHigh uses a larger em size and
        /// five mip levels.
        /// </summary>
        static void GetQualityParams(VFontQuality quality, ref double emSize, ref int effectFrame, ref int spacing, ref int numLevels)
        {
            switch (quality)
            {
                case VFontQuality.Internal:
                    emSize = 13;
                    effectFrame = 2;
                    spacing = 2;
                    numLevels = 1;
                    break;
                case VFontQuality.Low:
                    emSize = 64;
                    effectFrame = 6;
                    spacing = 6;
                    numLevels = 4;
                    break;
                case VFontQuality.Medium:
                    emSize = 96;
                    effectFrame = 8;
                    spacing = 8;
                    numLevels = 4;
                    break;
                case VFontQuality.High:
                    emSize = 128;
                    effectFrame = 12;
                    spacing = 12;
                    numLevels = 4;
                    break;
                case VFontQuality.VeryHigh:
                    emSize = 192;
                    effectFrame = 16;
                    spacing = 16;
                    numLevels = 5; // {6414} - added another mipmap level 
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Lays out glyphs left to right in rows starting at position count and records each placed
        /// glyph's pixel rectangle in glyphInfos. Stops when a glyph's row would exceed height;
        /// count then points at that glyph, which becomes the first glyph of the next texture.
        /// maxSize returns the extent actually used.
        /// </summary>
        static DrawingVisual CreateDrawingVisual(ITextureFontEffect effect, VStyledTextureFont template,
            ref int count, int texIndex, int width, int height, double emSize, int effectFrame, int spacing,
            out Size maxSize, VRenderer renderer)
        {
            maxSize = Size.Empty;

            DrawingVisual visual = new DrawingVisual();
            DrawingContext context = visual.RenderOpen();

            // The first cell is inset by spacing plus the effect margin from the top-left corner.
            double x = spacing + effectFrame;
            double y = spacing + effectFrame;




            int cnt = template.GlyphCount;
            while (count < cnt)
            {
                // Maximum reached
                if (y < 0) break;

                ushort g_index = template.GetGlyphIndexByIndex(count);
                Geometry g = template.GlyphTypeface.GetGlyphOutline(g_index, emSize, 1);

                //this can happen when the font was provided SVG data
                if (g.IsEmpty())
                {
                    // A glyph with no outline is recorded as empty and takes no space; x is not
                    // advanced.
                    template.glyphInfos[count] = VTextureGlyphInfo.Empty;
                }
                else
                {


                    // The bearing is in em units, so it is multiplied by emSize below to give
                    // pixels.
                    double lsb = template.GlyphTypeface.LeftSideBearings[g_index];

                    Rect r;
                    double dx;

                    int total_x, total_y;
                    for (; ; )
                    {
                        // Get bounds and offset X & Y.
                        r = g.Bounds;
                        // Shifts the outline bounds so the glyph's left bearing starts at the
                        // current pen position.
                        r.X += x - lsb * emSize;

                        // Snaps the left edge down to a whole pixel and widens the rect by the
                        // removed fraction so the outline stays inside it.
                        dx = r.X - Math.Floor(r.X);
                        r.X -= dx;
                        r.Y = y;

                        // Every cell uses the full line height, so all glyphs in a row share one
                        // height and the next row starts below the tallest.
                        r.Height = Math.Ceiling(emSize * template.GlyphTypeface.Height);
                        r.Width = Math.Ceiling(r.Width + dx);

                        // Right edge of the cell including both effect margins and spacing,
                        // rounded up to a multiple of effectFrame. Example: x = 16, width 50,
                        // effectFrame 8, spacing 8 gives 16 + 50 + 16 + 8 = 90, rounded to 96.
                        total_x = (int)x + (int)r.Width + 2 * effectFrame + spacing;
                        total_x = (total_x + effectFrame - 1) / effectFrame * effectFrame;
                        total_y = (int)y + (int)r.Height + 2 * effectFrame + spacing;
                        total_y = (total_y + effectFrame - 1) / effectFrame * effectFrame;

                        // If the cell overflows the width, the loop starts a new row below the
                        // current one and recomputes the bounds there.
                        if (total_x <= width) break;

                        y = total_y;
                        x = spacing + effectFrame;
                    }

                    // Update Max Width & Height

                    if (total_x > maxSize.Width) maxSize.Width = total_x;

                    // The glyph does not fit vertically. count is stepped back so the count++ at
                    // the end of the loop leaves it on this glyph, and y = -1 ends the loop at the
                    // next check.
                    if (total_y > height)
                    {
                        y = -1;
                        count--;
                    }
                    else
                    {
                        if (total_y > maxSize.Height) maxSize.Height = total_y;

                        context.PushTransform(new TranslateTransform(0, y));

                        // The stored rectangle includes the effect margin on every side, so glow
                        // or shadow pixels fall within the glyph's UVs.
                        r.Inflate(effectFrame, effectFrame);

                        // Only an entry still holding the sentinel from CreateGlyphInfoTable is
                        // filled.
                        if (template.glyphInfos[count].TextureIndex == ushort.MaxValue)
                            template.glyphInfos[count] = new VTextureGlyphInfo(texIndex, r);

                        if (effect != null)
                        {
                            // Draw glyph

                            context.PushTransform(new TranslateTransform(x - lsb * emSize, emSize * template.GlyphTypeface.Baseline));
                            // The glyph is drawn from its baseline, offset by the bearing so its
                            // left edge matches the rect computed above.
                            effect.DrawGeometry(context, g, effectFrame / 16.0);
                            context.Pop();
                        }

                        context.Pop();

                        x = total_x;

                        if (renderer != null && renderer.Progress != null)
                        {
                            // Progress advances in steps of 10 glyphs.
                            if ((count + 1) % 10 == 0)
                                renderer.Progress.Increase(10, "Create Glyph Texture #{0}/{1}", count + 1, cnt);
                        }
                    }
                }

                count++;
            }

            context.Close();
            return visual;
        }

        /// <summary>
        /// Allocates one info per glyph and marks each as unplaced with ushort.MaxValue in
        /// TextureIndex, the sentinel CreateDrawingVisual checks.
        /// </summary>
        internal void CreateGlyphInfoTable()
        {
            int count = GlyphCount;

            glyphInfos = new VTextureGlyphInfo[count];

            for (int i = 0; i < count; i++)
                glyphInfos[i].TextureIndex = ushort.MaxValue;
        }

        /// <summary>
        /// Converts the pixel rectangles of glyphs index to index + length - 1 into coordinates
        /// relative to a texture of the given size.
        /// </summary>
        void NormalizeUV(int index, int length, Size size)
        {
            float width = size.Width;
            float height = size.Height;

            for (int i = 0; i < length; i++)
                glyphInfos[index + i].NormalizeUV(width, height);
        }

        /// <summary>
        /// Grows both parallel arrays by one and appends, copying all existing entries each time.
        /// </summary>
        void AddCreatedTexture(VTexture texture, VTextureFontTextureInfo texinfo)
        {
            int length = (textures != null) ? textures.Length : 0;

            VTexture[] newTextures = new VTexture[length + 1];

            var newInfos = new VTextureFontTextureInfo[length + 1];

            if (length > 0)
            {
                Array.Copy(textures, 0, newTextures, 0, length);
                Array.Copy(textureInfos, 0, newInfos, 0, length);
            }

            textures = newTextures;
            textureInfos = newInfos;

            textures[length] = texture;
            textureInfos[length] = texinfo;
        }

        /// <summary>
        /// Builds the cache folder from typeface, three-decimal typeface version in invariant
        /// culture, quality, format, texture size, a _P2 suffix when power-of-two sizes are forced,
        /// and the effect's string form. Example: Medium, A8, 2048 and pow2 give the segment
        /// Medium_A8_2048_P2.
        /// </summary>
        static string GetFolderName(VTypeface2 vTypeface, VFontQuality quality, ITextureFontEffect effect,
            int texSize, bool A8, bool needPow2,
            double glyphTypefaceVersion)
        {
            string folder = Zalrafen.Kernel.IO.IOConstants.FONTS;

            folder = System.IO.Path.Combine(folder, vTypeface.ToString("f", null));
            folder = System.IO.Path.Combine(folder, string.Format("V{0}", glyphTypefaceVersion.ToString("0.000", CultureInfo.InvariantCulture)));
            folder = System.IO.Path.Combine(folder, "Texture");
            folder = System.IO.Path.Combine(folder, string.Format("{0}_{1}_{2}" + (needPow2 ? "_P2" : ""), quality, A8 ? "A8" : "A8L8", texSize));
            folder = System.IO.Path.Combine(folder, effect.ToString());

            return folder;
        }

        static string GetFontFilename(string folder)
        {
            return System.IO.Path.Combine(folder, "font.vzf");
        }

        static string GetTextureFilename(string folder, int index)
        {
            // Two-digit texture index: 0 gives 00.ddz and 12 gives 12.ddz.
            return System.IO.Path.Combine(folder, string.Format("{0:00}.ddz", index));
        }


        /// <summary>
        /// Thrown by Get when a bitmap effect is needed and the calling thread is not STA.
        /// </summary>
        public class STAThreadException : Exception
        {
            public STAThreadException() : base("calling thread is not STA") { }
        }

        /// <summary>
        /// Replaces this font's data with a cached atlas if the cache fits the requested glyphs;
        /// any failure, including a missing file, bad header, duplicate glyph or unreadable
        /// texture, returns false after disposing textures loaded so far. textures, glyphInfos, the
        /// map and the sorted list are swapped in together only after every texture loads.
        /// </summary>
        bool LoadIfMatches(string folder, int levels, VRenderer renderer)
        {
            VTexture[] textures = null;

            if (renderer != null && renderer.Progress != null)
                renderer.Progress.Message("Loading Texture Font", glyphTypeface.ToString());

            try
            {
                using (var stream = System.IO.File.OpenRead(GetFontFilename(folder)))
                using (var reader = new BinaryReader(stream))
                {
                    // The header is the four bytes V, T, F, I, then format version 4, matching
                    // Save.
                    if (reader.ReadByte() != 'V') throw new IOException("bad magic");
                    if (reader.ReadByte() != 'T') throw new IOException("bad magic");
                    if (reader.ReadByte() != 'F') throw new IOException("bad magic");
                    if (reader.ReadByte() != 'I') throw new IOException("bad magic");

                    var version = reader.ReadByte();
                    if (version != 4) throw new IOException("unknown stream version");

                    double glyphTypefaceVersion = reader.ReadDouble();
                    // The exact version double must match; any other version is treated as a
                    // different font.
                    if (glyphTypefaceVersion != glyphTypeface.Version) throw new IOException("typeface version mismatch");

                    // emSize and textureInfos go straight into fields as they are read, before the
                    // glyph checks.
                    emSize = reader.ReadDouble();

                    int texCount = reader.ReadUInt16();
                    int glyphCount = reader.ReadUInt16();

                    textureInfos = new VTextureFontTextureInfo[texCount];
                    for (int i = 0; i < texCount; i++)
                        textureInfos[i].Read(reader);

                    ushort[] sgi = new ushort[glyphCount];
                    Dictionary<ushort, ushort> gti = new Dictionary<ushort, ushort>();
                    for (int i = 0; i < glyphCount; i++)
                    {
                        sgi[i] = reader.ReadUInt16();
                        // Add throws on a repeated glyph index, which the outer catch turns into
                        // false.
                        gti.Add(sgi[i], (ushort)i);
                    }

                    // If the number of glyphs is way off, we reject the font
                    if (gti.Count > 32 && sortedGlyphIndices.Length > 32 &&
                        (float)gti.Count / (float)sortedGlyphIndices.Length > 1.50f)
                        throw new IOException("too many unnecessary glyphs in cached font");

                    // Every requested glyph must be present in the cache.
                    for (int i = 0; i < sortedGlyphIndices.Length; i++)
                        if (!gti.ContainsKey(sortedGlyphIndices[i]))
                            throw new IOException("insufficient glyphs");

                    VTextureGlyphInfo[] gi = new VTextureGlyphInfo[glyphCount];
                    for (int i = 0; i < glyphCount; i++)
                        gi[i].Read(reader);

                    bool localProgress = false;
                    if (renderer != null)
                    {
                        if (renderer.Progress == null)
                        {
                            renderer.Progress = new ProgressItem(
                                "Loading Texture Font",
                                Zalrafen.Kernel.ProgressType.Percentage, texCount);
                            localProgress = true;
                        }
                        else
                            renderer.Progress.Max += texCount;
                    }

                    try
                    {
                        textures = new VTexture[texCount];

                        for (int i = 0; i < texCount; i++)
                        {
                            if (renderer != null && renderer.Progress != null)
                                renderer.Progress.Increase("Loading Texture Font #{0}/{1}", i + 1, texCount);

                            using (Document doc = new Document())
                            {
                                doc.Read(
                                    GetTextureFilename(folder, i),
                                    sObjectType.eTexture, false);

                                // Each texture file holds a single root texture object, which is
                                // uploaded to the engine.
                                TextureHandle tex = doc.CreateTexture(doc.FindRootObject(sObjectType.eTexture, 0));
                                if (tex.IsNull) throw new Exception();

                                textures[i] = new VTexture(tex);
                            }
                        }

                        this.textures = textures;
                        this.glyphInfos = gi;
                        // After a load, GlyphCount and lookups reflect the cached glyph set, which
                        // may contain more glyphs than were requested.
                        this.glyphToGlyphInfoMap = gti;
                        this.sortedGlyphIndices = sgi;
                    }
                    finally
                    {
                        if (localProgress && renderer != null && renderer.Progress != null)
                        {
                            renderer.Progress.Finish();
                            renderer.Progress = null;
                        }
                    }

                    if (VLog.IsDebugLevel)
                    {
                        string log = string.Format("Loaded Texture Font from {0} successfully!", folder);
                        VLog.Debug("VFontGenerator", log);
                    }

                    return true;
                }
            }
            catch
            {
                if (textures != null)
                {
                    for (int i = 0; i < textures.Length; i++)
                        if (textures[i] != null)
                            try { textures[i].Dispose(); }
                            catch { }
                }

                return false;
            }
        }

        /// <summary>
        /// Writes the header, texture infos, sorted glyph list and glyph infos in exactly the order
        /// LoadIfMatches reads them; the texture pixels were already written by CreateTexture.
        /// </summary>
        void Save(string folder, ProgressItem progress)
        {
            using (var stream = System.IO.File.Create(GetFontFilename(folder)))
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write((byte)'V');
                writer.Write((byte)'T');
                writer.Write((byte)'F');
                writer.Write((byte)'I');

                writer.Write((byte)4);

                writer.Write(glyphTypeface.Version);

                writer.Write(emSize);

                // Counts are stored as 16-bit values.
                writer.Write((ushort)textures.Length);
                writer.Write((ushort)sortedGlyphIndices.Length);

                for (int i = 0; i < textures.Length; i++)
                    textureInfos[i].Write(writer);

                for (int i = 0; i < sortedGlyphIndices.Length; i++)
                    writer.Write(sortedGlyphIndices[i]);

                for (int i = 0; i < sortedGlyphIndices.Length; i++)
                    glyphInfos[i].Write(writer);
            }
        }

        /// <summary>
        /// Disposes and clears each texture entry; the arrays themselves remain, and null entries
        /// are skipped on a second call.
        /// </summary>
        public void Dispose()
        {
            if (textures != null)
                for (int i = 0; i < textures.Length; i++)
                {
                    if (textures[i] != null) textures[i].Dispose();
                    textures[i] = null;
                }
        }
    }
}
