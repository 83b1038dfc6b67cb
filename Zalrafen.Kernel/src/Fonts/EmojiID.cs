/*
 * Describes one emoji placed inline in text: the code points it stands for, where it sits in the
 * text, and where it is found in a map, either as a glyph index in MapX alone or as an X/Y texture
 * cell. It acts as a DirectWrite inline object whose metrics live in a cached InlineObjectMetrics
 * struct, and each method that changes size calls UpdateMetrics so Metrics stays in step. Draw
 * does nothing; the renderer records the emoji's position and draws it elsewhere.
 */
using System;
using System.Collections.Generic;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.DirectWrite;
using WICFactory = SharpDX.WIC.ImagingFactory2;

namespace Zalrafen.Fonts
{
    [System.Diagnostics.DebuggerDisplay("Index: {TextIndex} Length: {CharLength} XY: {MapX} / {MapY}")]
    class EmojiID : InlineObject, ICallbackable
    {
        /// <summary>
        /// Unscaled width, height and baseline; ScaleSize multiplies each of these, and Width
        /// equals Height until a side bearing is added.
        /// </summary>
        internal const float WIDTH_Default    = 1728;
        internal const float HEIGHT_Default   = 1728;
        internal const float BASELINE_Default = 1600;

        internal List<int> EmojiSequence { get; private set; }
        internal int TextIndex { get; private set; }
        internal int CharLength { get; private set; }
        internal int MapX { get; private set; }
        internal int MapY { get; private set; }
        /// <summary>
        /// Valid only when MapY is -1; then MapX holds the glyph index, otherwise this throws.
        /// </summary>
        internal int GlyphIndex { get { if (MapY > -1) throw new InvalidOperationException("Emojis indexed by texture XY lookup!"); return MapX; } }

        internal float Width { get; private set; }
        /// <summary>
        /// The drawn box is square, so its width comes from Height, which SetSideBearing never
        /// changes.
        /// </summary>
        internal float BlackboxWidth { get { return Height; } }
        internal float Height { get; private set; }
        internal float Baseline { get; private set; }

        InlineObjectMetrics iom;
        IDisposable shadow;

        internal EmojiID(int emoCode, int indexInText, int codeCharLength, int mapX = -1, int mapY = -1)
            : this(new List<int> { emoCode }, indexInText, codeCharLength, mapX, mapY) { }

        internal EmojiID(List<int> emoSeq, int indexInText, int codeCharLength, int mapX = -1, int mapY = -1)
        {
            // MapX must be zero or above; mapY may stay -1 to mean glyph-index lookup.
            if (mapX < 0) throw new ArgumentOutOfRangeException("Invalid Emoji mapping in X");

            EmojiSequence = emoSeq;
            TextIndex = indexInText;
            CharLength = codeCharLength;
            MapX = mapX;
            MapY = mapY;
            Width = WIDTH_Default;
            Height = HEIGHT_Default;
            Baseline = BASELINE_Default;

            // Copies the default size into the metrics struct that DirectWrite reads.
            UpdateMetrics();
        }

        internal TextRange GetTextRange() { return new TextRange(TextIndex, CharLength); }

        /// <summary>
        /// Scales from the defaults, not the current size, so repeated calls don't compound and an
        /// earlier side bearing is dropped; scale 0.5 gives 864 by 864 with baseline 800.
        /// </summary>
        internal void ScaleSize(float scale)
        {
            // we are assuming the scale is done around the baseline, not at the top.
            Width = WIDTH_Default * scale;
            Height = HEIGHT_Default * scale;
            Baseline = BASELINE_Default * scale;
            UpdateMetrics();
        }

        internal void SetSideBearing(float bearing)
        {
            // The bearing is a fraction of width added on each side: width 864 and bearing 0.1
            // give 864 + 172.8 = 1036.8. Repeated calls compound.
            Width += Width * 2 * bearing;
            UpdateMetrics();
        }

        /// <summary>
        /// Widens the text span by one character, so GetTextRange and an EmojiRunInfo's
        /// LastCharIndex cover it.
        /// </summary>
        internal void ConsumeCharacter() { CharLength++; }

        public void Draw(
            object clientDrawingContext,
            SharpDX.DirectWrite.TextRenderer renderer,
            float originX,
            float originY,
            bool isSideways,
            bool isRightToLeft,
            ComObject clientDrawingEffect) { /* Nothing here */    }

        // Could also engage context-depending line-breaking logic here
        public void GetBreakConditions(out SharpDX.DirectWrite.BreakCondition breakConditionBefore, out SharpDX.DirectWrite.BreakCondition breakConditionAfter)
        {
            breakConditionBefore = BreakCondition.CanBreak;   // could be more context dependent
            breakConditionAfter = BreakCondition.CanBreak;   // could be more context dependent
        }

        private void UpdateMetrics()
        {
            iom.Width = Width;
            iom.Height = Height;
            iom.Baseline = Baseline;
        }

        public InlineObjectMetrics Metrics { get { return iom; } }
        /// <summary>
        /// Reports all-zero overhang, so only the box in Metrics counts.
        /// </summary>
        public OverhangMetrics OverhangMetrics { get { return default(OverhangMetrics); } }

        public IDisposable Shadow { get { return shadow; } set { shadow = value; } }
        public void Dispose() { }
    }
}
