/*
 * Records where each laid-out run of text sits so runs can be sorted and later drawn or measured.
 * RunInfo holds the baseline origin and direction and orders runs by baseline, then by X.
 * GlyphRunInfo wraps a DirectWrite glyph run and, for right-to-left runs, keeps reversed copies of
 * indices, advances and offsets with the origin moved to the left edge, so glyphs can be walked
 * left to right either way. EmojiRunInfo records an inline emoji with its text span and placement;
 * TextLayoutRenderer creates both kinds while DirectWrite draws the layout.
 */
using System;
using System.Drawing;
using SharpDX.DirectWrite;
using WICFactory = SharpDX.WIC.ImagingFactory2;

namespace Zalrafen.Fonts
{
    class RunInfo : IComparable
    {
        /// <summary>
        /// Baselines closer than this count as the same line, so tiny float differences don't split
        /// a line.
        /// </summary>
        const float BASEDELTAMIN = 0.001f;

        public bool leftToRight { get; protected set; }
        public float BaselineOriginX { get; protected set; }
        public float BaselineOriginY { get; protected set; }
        public float BaselineYOffset { get; protected set; }

        public int BidiLevel { get; protected set; }

        internal RunInfo(float baselineOriginX, float baselineOriginY, bool rightToLeft = false)
        {
            leftToRight = !rightToLeft;
            BaselineOriginX = baselineOriginX;
            BaselineOriginY = baselineOriginY;
        }

        public int CompareTo(object obj)
        {
            RunInfo rundata = obj as RunInfo;
            if (rundata != null)
            {
                int baselineDif = 0;
                // The baseline gap (origin plus offset) is truncated to int, so a gap of 0.5 gives
                // 0 and falls back to X order, while a gap of 12.7 gives 12 and the run with the
                // larger Y sorts later.
                if (Math.Abs((rundata.BaselineOriginY + rundata.BaselineYOffset) - (BaselineOriginY + BaselineYOffset)) > BASEDELTAMIN)
                    baselineDif = (int)((BaselineOriginY + BaselineYOffset) - (rundata.BaselineOriginY + rundata.BaselineYOffset));
                if (baselineDif == 0)
                    return BaselineOriginX.CompareTo(rundata.BaselineOriginX);
                else
                    return baselineDif;
            }

            // This run sorts before anything that is not a RunInfo, null included.
            return -1;
        }
    }

    [System.Diagnostics.DebuggerDisplay("X: {BaselineOriginX} Y: {BaselineOriginY} Glyphs: {glyphRun.Indices.Length}")]
    class GlyphRunInfo : RunInfo
    {
        private GlyphRun glyphRun;
        private short[] indicesInv;
        private float[] advancesInv;
        private GlyphOffset[] glyphOffsetsInv;

        /// <summary>
        /// These choose the reversed copy for right-to-left runs, so entry 0 is always the leftmost
        /// glyph.
        /// </summary>
        public short[] Indices { get { return leftToRight ? glyphRun.Indices : indicesInv; } }
        public float[] Advances { get { return leftToRight ? glyphRun.Advances : advancesInv; } }
        public GlyphOffset[] GlyphOffsets { get { return leftToRight ? glyphRun.Offsets : glyphOffsetsInv; } }

        // from AdditionalEffects
        public Color Color { get { return color; } internal set { color = value; } }
        private Color color = Color.Empty;
        public float YOffset { get { return yoffset; } internal set { yoffset = value; } }
        private float yoffset = 0;
        public float Scaling { get { return glyphRun.FontSize / (VFontGeneratorMesh.FONT_POINTSIZE * VFontGeneratorMesh.FONT_SCALING); } } //this is scale of glyphRun as different than font's original scale - this will not include OversampleScale in it

        public int FontIndex { get; internal set; }

        public bool IsSideWays { get { return glyphRun.IsSideways; } }

        public int LastCharIndex { get; internal set; }


        internal GlyphRunInfo(float baselineOriginX, float baselineOriginY, GlyphRun glyphRun, int lastCharIndex)
            : base(baselineOriginX, baselineOriginY)
        {
            // Set again after the base constructor; for right-to-left runs X is moved further
            // below.
            this.BaselineOriginX = baselineOriginX; // Left or right side, depending on current direction
            this.BaselineOriginY = baselineOriginY;
            this.glyphRun = glyphRun;
            // Odd bidi levels are right-to-left, so level 1 gives leftToRight false and level 2
            // gives true.
            this.leftToRight = ((glyphRun.BidiLevel & 1) == 0);
            this.BidiLevel = glyphRun.BidiLevel;
            LastCharIndex = lastCharIndex;

            // Zero offsets keep GlyphOffsets non-null for callers and for the reversal below.
            if (glyphRun.Offsets == null) // default offsets
                glyphRun.Offsets = new GlyphOffset[glyphRun.Indices.Length];

            if (!leftToRight)
            {
                // Data structures to map x offsets to glyph indices.
                int numGlyphs = glyphRun.Indices.Length;
                indicesInv = new short[numGlyphs];
                for (int i = 0; i < numGlyphs; i++)
                {
                    indicesInv[i] = glyphRun.Indices[numGlyphs - 1 - i];
                }

                // Each array is reversed using its own length rather than the index count.
                numGlyphs = glyphRun.Advances.Length;
                advancesInv = new float[numGlyphs];
                // The ith x offset tells how far to advance the origin
                // after drawing the ith glyph.
                for (int i = 0; i < numGlyphs; i++)
                {
                    advancesInv[i] = glyphRun.Advances[numGlyphs - 1 - i];
                    // Subtracting every advance moves the origin from the right edge to the left
                    // edge: origin 100 with advances 10 and 20 ends at 70.
                    BaselineOriginX -= advancesInv[i];
                }

                numGlyphs = glyphRun.Offsets.Length;
                glyphOffsetsInv = new GlyphOffset[numGlyphs];
                // The ith x offset tells how far to advance the origin
                // after drawing the ith glyph.
                for (int i = 0; i < numGlyphs; i++)
                {
                    glyphOffsetsInv[i] = glyphRun.Offsets[numGlyphs - 1 - i];
                }
            }
        }
    }

    [System.Diagnostics.DebuggerDisplay("X: {BaselineOriginX} Y: {BaselineOriginY}")]
    class EmojiRunInfo : RunInfo
    {
        internal EmojiID Emoji { get; private set; }
        internal float YOffset { get; private set; }
        internal float SideBearing { get; private set; }
        internal int LastCharIndex { get; private set; }

        internal EmojiRunInfo(float baselineOriginX, float baselineOriginY, bool isRightToLeft, EmojiID emojiID, float yoffset) : base(baselineOriginX, baselineOriginY, isRightToLeft)
        {
            Emoji = emojiID;
            // Last character of the emoji's span: index 5 with length 2 gives 6.
            LastCharIndex = emojiID.TextIndex + emojiID.CharLength - 1;
            // CompareTo adds this to the origin, so emoji sort by origin plus their own baseline.
            BaselineYOffset = emojiID.Baseline;
            YOffset = yoffset;
            // Half the width added by SetSideBearing: width 1036.8 and height 864 give 86.4 on
            // each side.
            SideBearing = (emojiID.Width - emojiID.Height) / 2; // emoji are arranged from their pen baseline - drawn up
        }
    }
}
