using System.Collections.Generic;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.DirectWrite;
using WICFactory = SharpDX.WIC.ImagingFactory2;

namespace Zalrafen.Fonts
{
    // Class to flatten the text layout for our renering purposes
    class TextLayoutRenderer : TextRendererBase
    {
        /// <summary>
        /// One shared instance holding per-layout state, so only one layout can be collected at a
        /// time.
        /// </summary>
        internal static readonly TextLayoutRenderer SINGLETON = new TextLayoutRenderer();

        List<RunInfo> glyphRunInfoList;
        FontFace[] fontFacesInUse;
        int defaultFontIndex;

        private TextLayoutRenderer()
        {
            glyphRunInfoList = new List<RunInfo>();
        }

        /// <summary>
        /// Must run before each layout draw: it clears the previous runs and sets the font index
        /// for runs without a MultiDrawingEffect.
        /// </summary>
        internal void BeforeDrawGlyphRun(FontFace[] fontFaces = null, int defaultFontIndex = 0)
        {
            glyphRunInfoList.Clear();
            fontFacesInUse = fontFaces;
            this.defaultFontIndex = defaultFontIndex;
        }

        // Actual rendering code
        // There are two customized methods: DrawGlyphRun and DrawInlineObject.
        // Everything else are callbacks that redirect back to TextLayout. TextLayout will
        // break runs into glyph cluster sub-runs at certain points, and callback to the
        // renderer to issue the draw call for each sub-runs. You don't need to worry about what
        // the sub-run breaks are, the essential part is these callbacks recombines the pieces and
        // draws them correctly. Here we track the origin as the glyph pieces is enumerated.

        public override Result DrawGlyphRun(
            object clientDrawingContext,
            float baselineOriginX,
            float baselineOriginY,
            MeasuringMode measuringMode,
            GlyphRun glyphRun,
            GlyphRunDescription glyphRunDescription,
            ComObject clientDrawingEffect)
        {
            // Empty runs are skipped so every stored run has at least one glyph.
            if (glyphRun.Indices.Length == 0) return Result.Ok;

            // Add run info for creating the font atlas later and also for measuring
            GlyphRunInfo newGlyphRunInfo = new GlyphRunInfo(baselineOriginX, baselineOriginY, glyphRun,
                glyphRunDescription.TextPosition + glyphRunDescription.Text.Length - 1); // text length is difference between this and prevRunInfo

            glyphRunInfoList.Add(newGlyphRunInfo);
            // The default is set first; a MultiDrawingEffect below overrides it.
            newGlyphRunInfo.FontIndex = defaultFontIndex;

            if (clientDrawingEffect is MultiDrawingEffect)
            {
                MultiDrawingEffect param = clientDrawingEffect as MultiDrawingEffect;
                newGlyphRunInfo.Color = param.Color;
                newGlyphRunInfo.YOffset = param.YOffset;
                newGlyphRunInfo.FontIndex = param.FontIndex;
            }

            return Result.Ok;
        }

        public override Result DrawInlineObject(
            object clientDrawingContext,
            float originX,
            float originY,
            InlineObject inlineObject,
            bool isSideways,
            bool isRightToLeft,
            ComObject clientDrawingEffect)
        {
            // Inline objects without an EmojiDrawingEffect leave no run.
            if (clientDrawingEffect is EmojiDrawingEffect)
            {
                EmojiDrawingEffect de = clientDrawingEffect as EmojiDrawingEffect;
                glyphRunInfoList.Add(new EmojiRunInfo(originX, originY, isRightToLeft, de.Emoji, de.YOffset));
            }

            return Result.Ok;
        }

        /// <summary>
        /// Returns the live list, which the next BeforeDrawGlyphRun clears; copy it to keep it.
        /// </summary>
        internal List<RunInfo> GetGlyphRunInfos() { return glyphRunInfoList; }
    }
}
