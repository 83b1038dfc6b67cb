/*
 * Turns a string into a VText of positioned glyph and emoji characters by shaping it with
 * DirectWrite. GetVTextShaped builds a multi-font, wrapped layout. It either draws that layout
 * into the shared TextLayoutRenderer.SINGLETON or, for monospace text, flows it through a
 * FlowLayout into a sink. GetVTextLineShaped draws one unbounded line in a single font into the
 * same renderer. Both methods order the collected runs visually with ProduceBidiOrdering, then
 * walk them to build one translation matrix per character. Layout values are in DirectWrite units:
 * sizes are divided by SCALE on the way in and positions are multiplied by SCALE on the way out.
 */
using SlimDX;
using SharpDX.DirectWrite;
using Zalrafen.License;
using SD2 = System.Drawing;
using System;
using System.Collections.Generic;
using ComObject = SharpDX.ComObject;
using Matrix = SlimDX.Matrix;

namespace Zalrafen.Fonts
{
  class VTextFormatterDW
  {
    /// <summary>
    /// Conversion factor between layout units and output units. Widths and heights are divided by
    /// it before layout, and measured positions are multiplied by it afterwards.
    /// </summary>
    static readonly float SCALE = (VFontGeneratorMesh.REFERENCE_DPI / VFontGeneratorMesh.FONT_POINTSIZE);
    /// <summary>
    /// Stands in for an unbounded width when no width is given. Line alignment also compares
    /// against it to detect that case.
    /// </summary>
    static readonly float MAXWIDTH = 100000000;

    /// <summary>
    /// Every entry of PS.FontMetrices must carry a resource with FontMetrics, and
    /// textEnriched.DefaultFontIndex and the range font indices index into that same array.
    /// </summary>
    internal static VText GetVTextShaped(StringEnriched textEnriched, BlockTextEnriched.TextAdvPS PS)
    {
      int FONT_COUNT = PS.FontMetrices.Length;
      VStringAlignment lineAlignment = PS.LineAlignment;
      VerticalTextAlignment textAlignment = PS.TextAlignment;
      float lineSpacing = PS.LineSpacing;
      float charSpacing = PS.CharSpacing;
      bool kerning = PS.Kerning;
      WrapType textWrapping = PS.TextWrapping;
      float width = PS.Width;
      float height = PS.Height;
      BoundingBoxDefinition definition = PS.BBDefinition;
      bool rightToLeft = PS.RightToLeft;
      MonospaceType monospace = PS.Monospace;
      char ch = PS.AlignCharacter;

      string inputText = textEnriched.RawText;
      VFontMetrics[] fontMetricses = new VFontMetrics[FONT_COUNT];
      FontFace[] dwFonts = new FontFace[FONT_COUNT];
      bool anyProject = false;
      for (int i = 0; i < FONT_COUNT; i++)
      {
        // A single missing metrics entry aborts the whole layout with an exception.
        if (PS.FontMetrices[i].Resource == null || PS.FontMetrices[i].Resource.FontMetrics == null)
        {

          throw new Exception("Missing Font Metrics");

        }

        else 
        {
          fontMetricses[i] = PS.FontMetrices[i].Resource.FontMetrics;
          dwFonts[i] = fontMetricses[i].WinFontResource.DirectWriteFontface;
        }
        if (fontMetricses[i].WinFontResource.HasProjectFont)
        {
          anyProject = true;
        }
      }

      // Once any font is a project font, every other font face is added to the custom collection.
      // The text format below is then built against the project collection, so all fonts resolve
      // from one place.
      if (anyProject)
      {
        for (int i = 0; i < FONT_COUNT; i++)
        {
          fontMetricses[i] = PS.FontMetrices[i].Resource.FontMetrics;
          if (!fontMetricses[i].WinFontResource.HasProjectFont)
          {
            DirectWrite.AddFontToCustomFontCollection(dwFonts[i]);
          }
        }
      }

      // Averages the per-font monospace cell width over all fonts. Example: with two fonts of
      // average width 100 and 140 and MonospaceWidth 1, the result is (100+140)/100/2, 1.2.
      float monospaceWidth = PS.MonospaceWidth * fontMetricses[0].AverageCharWidth / 100f;
      for (int i = 1; i < FONT_COUNT; i++)
      {
        monospaceWidth += PS.MonospaceWidth * fontMetricses[i].AverageCharWidth / 100f;
      }
      monospaceWidth /= FONT_COUNT;
      bool hasEmojis = false;

      // Converts the requested box into layout units. Zero then means "no limit": width becomes
      // MAXWIDTH and height becomes float.MaxValue.
      width /= VFont.VFONT_CHAR_SIZE_REF;
      height /= VFont.VFONT_CHAR_SIZE_REF;

      if (width == 0)
        width = MAXWIDTH;
      if (height == 0)
        height = float.MaxValue;

      // Justify needs a finite line width, so unbounded text falls back to Near.
      if (lineAlignment == VStringAlignment.Justify && width.Equals(MAXWIDTH))
        lineAlignment = VStringAlignment.Near;

      // Character spacing arrives in caller units and is brought down to layout units the same way
      // as the box size.
      charSpacing = charSpacing / (VFont.VFONT_CHAR_SIZE_REF * 10) / SCALE;
      float baseToBase = fontMetricses[0].BaseToBaseDW;
      float baseline = fontMetricses[0].BaselineDW;
      float linegap = fontMetricses[0].LinegapDW;
      float descent = fontMetricses[0].DescentDW;

      // The default font supplies the base text format. Other fonts are applied per range later.
      VFontMetrics emphMetric = fontMetricses[textEnriched.DefaultFontIndex];

      TextFormat tf = emphMetric.WinFontResource.DirectWriteTextFormat; 
      if (anyProject)
      {
        tf = DirectWrite.GetTextFormat(emphMetric.WinFontResource.DirectWriteFont, DirectWrite.ProjectFontCollection);
      }
      TextLayout tl = new TextLayout(DirectWrite.Factory, inputText, tf, width / SCALE, height / SCALE);
      // TextLayout1 wraps the same native layout to reach the extended calls (pair kerning,
      // character spacing), so both objects describe one layout.
      TextLayout1 tl1 = new TextLayout1(tl.NativePointer);
      tl1.TextAlignment = (DirectWrite.GetDWTextAlignment(lineAlignment));
      if (!rightToLeft)
        tl1.ReadingDirection = (ReadingDirection.LeftToRight);

      else
        tl1.ReadingDirection = (ReadingDirection.RightToLeft);
      tl1.SetPairKerning(kerning, new TextRange(0, inputText.Length));
      if (textWrapping == WrapType.Word)
      {
        tl1.WordWrapping = (WordWrapping.Wrap);
      }
      if (charSpacing != 0)
        tl1.SetCharacterSpacing(charSpacing, 0, 0, new TextRange(0, inputText.Length));

      // Character wrapping is set only on systems newer than Windows 7. Elsewhere a Character
      // request leaves DirectWrite's default wrapping in place.
      if (LicInfo.OS.OperatingSystem > OS.Windows7 && textWrapping == WrapType.Character)
        tl1.WordWrapping = (WordWrapping.Character);

      // With uniform spacing each line is baseToBase*lineSpacing apart while the baseline stays
      // fixed. For example, baseToBase 20 and lineSpacing 1.5 give 30 per line.
      if (lineSpacing != 1)
        tl1.SetLineSpacing(LineSpacingMethod.Uniform, baseToBase * lineSpacing, baseline);

      tl1.IncrementalTabStop = (10.0f * fontMetricses[0].SpaceWidthDW);

      List<RunInfo> glyphRunInfos = null;
      TextMetrics textMetrics;
      List<ComObject> customDrawingEffects = new List<ComObject>();
      // Default path: style ranges become DirectWrite drawing effects and font properties, and the
      // layout is drawn into the shared renderer, which records the glyph runs.
      if (monospace == MonospaceType.Default)
      {
        int defaultColor = textEnriched.DefaultColor.ToArgb();
        // Compared by ARGB value, so a color equal to Color.Empty in ARGB means no default color.
        // Otherwise the whole text gets one effect, and later ranges override it.
        if (defaultColor != SD2.Color.Empty.ToArgb())
        {
          MultiDrawingEffect colorEffect = new MultiDrawingEffect(textEnriched.DefaultColor, 0, textEnriched.DefaultFontIndex);
          customDrawingEffects.Add(colorEffect);
          tl1.SetDrawingEffect(colorEffect, new TextRange(0, textEnriched.RawText.Length));
        }


        if (textEnriched.MultiRanges != null && textEnriched.MultiRanges.Count > 0)
        {
          int _dfi = textEnriched.DefaultFontIndex;
          foreach (CharStyleRangeMulti charStyle in textEnriched.MultiRanges)
          {
            ComObject drawingEffect = charStyle.GetDrawingEffect();
            customDrawingEffects.Add(drawingEffect);
            int fontIndex = charStyle.FontIndex;
            TextRange r = charStyle.GetTextRange();
            tl1.SetDrawingEffect(drawingEffect, r);

            // Ranges on the default font only get their drawing effect. Other fonts also switch
            // family name, stretch, weight and style for the range, taken from that font's
            // DirectWrite font.
            if (fontIndex != _dfi)
            {
              Font font = fontMetricses[fontIndex].WinFontResource.DirectWriteFont;
              string fontName = fontMetricses[fontIndex].FontName;

              tl1.SetFontFamilyName(fontName, r);
              tl1.SetFontStretch(font.Stretch, r);
              tl1.SetFontWeight(font.Weight, r);
              tl1.SetFontStyle(font.Style, r);
              fontIndex = _dfi;
            }

          }
        }

        if (textEnriched.ScaleRanges != null && textEnriched.ScaleRanges.Count > 0)
        {
          foreach (CharStyleRangeScale scaleStyle in textEnriched.ScaleRanges)
          {
            // Each scale range sets its font size as the scale times the reference point size and
            // font scaling. For example, a scale of 2 doubles the base size for that range.
            tl1.SetFontSize(scaleStyle.Scale * VFontGeneratorMesh.FONT_POINTSIZE * VFontGeneratorMesh.FONT_SCALING,
                                    scaleStyle.GetTextRange());
          }
        }

        if (PS.HandleEmojis)
        {
          List<EmojiID> emojis = UnicodeEmojiCollection.GetEmojisInText(inputText);
          if (emojis != null && emojis.Count > 0)
          {
            foreach (EmojiID emoji in emojis)
            {
              TextRange r = emoji.GetTextRange();

              // Multiplies the configured emoji size by the value PS.Text.GetScaleAt gives at the
              // emoji's first character. For example, 1.5 times 2 gives 3. Only a product other
              // than 1 rescales the emoji.
              float emojiSize = PS.EmojiSize * PS.Text.GetScaleAt(r.StartPosition);
              if (emojiSize != 1.0f)
              {
                emoji.ScaleSize(emojiSize);
              }
              if (PS.EmojiSideBearing != 0.0f)
              {
                emoji.SetSideBearing(PS.EmojiSideBearing);
              }
              float yOffset = PS.EmojiYOffset + PS.Text.GetYOffsetAt(r.StartPosition);
              EmojiDrawingEffect draweff = new EmojiDrawingEffect(emoji, yOffset, 1f);
              // The emoji is placed as an inline object, so the layout reserves its box. The
              // drawing effect carries the y offset to the renderer.
              tl1.SetInlineObject(emoji, r);
              tl1.SetDrawingEffect(draweff, r);
              customDrawingEffects.Add(draweff);
            }
            hasEmojis = true;
          }
        }

        // The renderer is a single shared instance. BeforeDrawGlyphRun must hand it the font faces
        // and default index before Draw, and GetGlyphRunInfos then reads what that Draw collected,
        // so these calls keep this order.
        TextLayoutRenderer.SINGLETON.BeforeDrawGlyphRun(dwFonts, textEnriched.DefaultFontIndex);
        tl1.Draw(TextLayoutRenderer.SINGLETON, 0.0f, 0.0f);

        textMetrics = tl1.Metrics;
        glyphRunInfos = TextLayoutRenderer.SINGLETON.GetGlyphRunInfos();
      }
      else
      {
        // Flow Layout (Monospace)

        float fWidth = width * (1f / SCALE);
        float fHeight = height * (1f / SCALE);

        // Monospace path: the source and sink get the same box in layout units as the layout, and
        // the sink collects the glyph runs.
        FlowLayoutSource source = new FlowLayoutSource(fWidth, fHeight);
        FlowLayoutSink sink = new FlowLayoutSink();

        // Each monospace cell is the averaged monospace width plus the converted character
        // spacing.
        FlowLayout tly = new FlowLayout(tl1, fontMetricses, fWidth, fHeight, monospace, monospaceWidth + charSpacing);
        tly.SetDefaultTextColor(textEnriched.DefaultColor);
        tly.SetDefaultFontIndex(textEnriched.DefaultFontIndex);
        if (textEnriched.MultiRanges != null && textEnriched.MultiRanges.Count > 0)
        {
          foreach (CharStyleRangeMulti charStyle in textEnriched.MultiRanges)
          {
            tly.SetDrawingEffect(charStyle);
          }
        }
        if (textEnriched.ScaleRanges != null && textEnriched.ScaleRanges.Count > 0)
        {
          foreach (CharStyleRangeScale scaleStyle in textEnriched.ScaleRanges)
          {
            tly.SetFontSize(scaleStyle);
          }
        }
        // Analysis must run before flowing, because FlowText consumes the analyzed text.
        tly.AnalyzeText(inputText);
        tly.FlowText(source, sink);

        textMetrics = tly.Metrics;
        glyphRunInfos = sink.GetGlyphRunInfos();
      }


      int runCount = 0;
      if (glyphRunInfos != null)
        runCount = glyphRunInfos.Count;

      int charCount = 0; // VChar Count Return Array Overallsize
      int vcLastCharIndex = 0;

      List<VResFontMetrics> resFontMetrics = new List<VResFontMetrics>(1);
      for (int i = 0; i < FONT_COUNT; i++)
        resFontMetrics.Add((VResFontMetrics)PS.FontMetrices[i]);
      int maxCharCountDepthLine = 0;
      int charCountDepth = 0;
      TextAttributes textAttributes = TextAttributes.Default;
      // A reordering depth above 1 means the layout mixed directions, so the text is flagged BiDi.
      if (textMetrics.MaxBidiReorderingDepth > 1)
        textAttributes = textAttributes | TextAttributes.BiDi;
      if (rightToLeft)
        textAttributes = textAttributes | TextAttributes.RTL;

      int lineCount = 3;
      float xOffset = 0;
      float xAdvanceOffset = 0;
      // Far (left-to-right) and Center measure without trailing whitespace, so trailing spaces
      // don't shift the line; other alignments include it. For example, Left 0, Width 40 and a
      // trailing-inclusive width of 46 give 40 for Center and 46 for Near.
      if ((lineAlignment == VStringAlignment.Far && !rightToLeft) || lineAlignment == VStringAlignment.Center)
      {
        xAdvanceOffset = (textMetrics.Left + textMetrics.Width);
      }
      else
      {
        xAdvanceOffset = (textMetrics.Left + textMetrics.WidthIncludingTrailingWhitespace);
      }
      // Moves the origin to the alignment point. For Far left-to-right and for Near or Justify
      // right-to-left it goes to the right end (-xAdvanceOffset*SCALE, e.g. -40*SCALE). For Center
      // and Character it goes to the middle (-(Left+Width/2)*SCALE, e.g. -20*SCALE). Otherwise it
      // stays at 0.
      if ((lineAlignment == VStringAlignment.Far && !rightToLeft) || (lineAlignment == VStringAlignment.Near && rightToLeft || lineAlignment == VStringAlignment.Justify && rightToLeft))
      {
        xOffset = -xAdvanceOffset * SCALE;
      }
      else if (lineAlignment == VStringAlignment.Center || lineAlignment == VStringAlignment.Character)
      {
        xOffset = -(textMetrics.Left + textMetrics.Width / 2) * SCALE;
      }

      // First font's offset between its baseline and the layout's top origin. It is subtracted
      // from each y translation and added back by the vertical alignment moves.
      float BaseLineToD2DStartPos = fontMetricses[0].GetBaseLineOffsetToDW();
      float fMinX = 0;
      float fMaxX = 0;
      float fMinY = 0;
      float fMaxY = 0;
      // Static boxes use the fixed size where one was given, already divided by
      // VFONT_CHAR_SIZE_REF, and measured extents for a zero size. Other definitions always
      // measure. fMaxY stays 0, so the box reaches downward from the origin to a negative fMinY.
      if (definition == BoundingBoxDefinition.Static)
      {
        if (PS.Width == 0)
        {
          fMinX = (textMetrics.Left) * SCALE + xOffset;
          fMaxX = (xAdvanceOffset) * SCALE + xOffset;
        }
        else
        {
          fMinX = xOffset;
          fMaxX = (width) + xOffset;
        }
        if (PS.Height == 0)
        {
          fMinY = -(textMetrics.Height + (baseToBase - baseToBase * lineSpacing)) * SCALE;
        }
        else
        {
          fMinY = -height;
        }
      }
      else
      {
        fMinX = (textMetrics.Left) * SCALE + xOffset;
        fMaxX = (xAdvanceOffset) * SCALE + xOffset;
        fMinY = -(textMetrics.Height - (baseToBase - baseToBase * lineSpacing)) * SCALE;
      }

      Vector3 bbMin = new Vector3(fMinX, fMinY, 0f);
      Vector3 bbMax = new Vector3(fMaxX, fMaxY, 0f);

      if (hasEmojis)
        glyphRunInfos.Sort();

      bool reordered;
      // runs[i] is the index in glyphRunInfos of the i-th run in visual order. reordered tells the
      // loop whether that order differs from layout order.
      int[] runs = ProduceBidiOrdering(glyphRunInfos, out reordered);


      List<VChar> vchars = new List<VChar>();
      int lineNumer = -1;
      int charsInLineIndex = 0;
      int EmojicharCount = 0;
      // float.MinValue matches no real baseline, so the first run always opens a line and raises
      // lineNumer from -1 to 0.
      float baselineOriginYLastRun = float.MinValue;
      float baselineOriginXRunning = 0;
      float advanceLast = 0;
      float baselineOriginX = 0;
      float baselineOriginYRunning = 0;
      float advanceRunning = 0;
      float maxWidthPerLine = 0;
      // Line distance handed to every VChar: baseToBase scaled by lineSpacing, in output units.
      float LineSpaceConversion = baseToBase * lineSpacing * SCALE;
      for (int i = 0; i < runCount; i++)
      {

        GlyphRunInfo glyphRun = glyphRunInfos[runs[i]] as GlyphRunInfo; // Standard Glyph

        if (glyphRun != null) // Standardglyph Abarbeitung
        {
          int fontIndex = glyphRun.FontIndex;
          float scaling = glyphRun.Scaling;
          float yOffset = glyphRun.YOffset / VFont.VFONT_CHAR_SIZE_REF;
          float scaleToEM = fontMetricses[fontIndex].ScaleToEM;
          short[] indices = glyphRun.Indices;
          GlyphOffset[] glyphOffsets = glyphRun.GlyphOffsets;

          // RTL: Mirrored Lines
          float mirror = 1.0f;
          // An odd bidi level marks a right-to-left run, so the glyph's advance offset is applied
          // with its sign flipped.
          if ((glyphRun.BidiLevel % 2) != 0)
          {
            mirror = -1.0f;
          }

          // Design metrics are multiplied by scaleToEM and SCALE below to reach output units. Run
          // advances and offsets need only SCALE.
          GlyphMetrics[] designMetrics = fontMetricses[fontIndex].WinFontResource.DirectWriteFontface.GetDesignGlyphMetrics(indices, glyphRun.IsSideWays);
          int count = indices.Length;

          baselineOriginX = glyphRun.BaselineOriginX;
          baselineOriginYRunning = glyphRun.BaselineOriginY;
          // break WordWraping
          if (baselineOriginYLastRun != baselineOriginYRunning)
          {
            // break height overflow
            // last ratation baseline           + descent
            if (baselineOriginYRunning * SCALE + BaseLineToD2DStartPos + fontMetricses[fontIndex].DescentDW > height)
            {
              // A run on a new baseline whose line bottom (baseline plus descent) passes the
              // height overflows. Without reordering, runs come line by line, so the loop stops.
              // After reordering, the run is skipped and the loop goes on.
              if (!reordered)
              {
                break;
              }
              else
              {
                baselineOriginYLastRun = baseline;
                continue;
              }
            }
            else
            {

              // Opening a line resets the in-line index, moves the pen to the run's baseline
              // origin plus the alignment offset, and closes the previous line's width tracking.
              baselineOriginYLastRun = baselineOriginYRunning;
              charsInLineIndex = 0;
              baselineOriginXRunning = (baselineOriginX * SCALE) + xOffset;
              advanceLast = 0;
              // Keeps the widest line's advance and its glyph count, spaces included. For example,
              // lines of 80 and 120 leave maxWidthPerLine at 120, with that line's count in
              // maxCharCountDepthLine.
              if (advanceRunning > maxWidthPerLine)
              {
                maxCharCountDepthLine = charCountDepth;
                maxWidthPerLine = advanceRunning;
              }
              charCountDepth = 0;
              advanceRunning = 0;
              lineNumer++;
            }
          }

          // Without reordering this ends as one past the last character of the final run
          // processed. With reordering it keeps the value from the first run that set it.
          if (!reordered)
          {
            vcLastCharIndex = glyphRun.LastCharIndex + 1;
          }
          else
          {
            if (vcLastCharIndex == 0)
            {
              vcLastCharIndex = glyphRun.LastCharIndex + 1;
            }

          }
          for (int k = 0; k < count; k++)
          {
            GlyphMetrics glyphMetric = designMetrics[k];
            float shift = 0;
            // Ink width is the advance minus both side bearings. For example, 600 - (50 + 30) =
            // 520 design units.
            float charWidth = glyphMetric.AdvanceWidth - (glyphMetric.LeftSideBearing + glyphMetric.RightSideBearing);
            charCountDepth++;
            // shift is the horizontal glyph correction in design units: normally the left side
            // bearing, or the gap that centers the ink in a monospace cell. For example, a cell of
            // 600 (monospaceWidth / scaleToEM) and ink width 520 give (600-520)/2 = 40.
            if (monospace == MonospaceType.Default)
              shift = glyphMetric.LeftSideBearing;
            else if (monospace == MonospaceType.AllCharacters)
              shift = (monospaceWidth / scaleToEM - charWidth) / 2.0f;
            else if (monospace == MonospaceType.DigitsOnly)
            {
              // The digit test looks up the glyph index in the first font's metrics, whatever font
              // the run uses.
              if (fontMetricses[0].IsDigit((ushort)indices[k]))
                shift = ((monospaceWidth / scaleToEM) - charWidth) / 2.0f;
              else
                shift = glyphMetric.LeftSideBearing;
            }

            // The pen moves by the previous glyph's advance before placing this one. The first
            // glyph of a line therefore sits at the line start, and each advance lands one glyph
            // later.
            baselineOriginXRunning += advanceLast;
            advanceLast = glyphRun.Advances[k] * SCALE;
            advanceRunning += advanceLast;
            // CharMatrix
            Matrix charMatrix = Matrix.Identity;

            // Baseline Position + Glyph Corection + Offsets (copied from DWRITE Demo, not yet fully undersand its necessity, but it perfectly fits)
            charMatrix.M41 = (baselineOriginXRunning) + (shift * scaleToEM + glyphOffsets[k].AdvanceOffset * mirror) * SCALE;
            charMatrix.M42 = (-baselineOriginYRunning + glyphOffsets[k].AscenderOffset) * SCALE - BaseLineToD2DStartPos + yOffset;
            // The scaling is multiplied in before the translation, so the glyph scales about its
            // own origin and its placed position stays the same.
            if (scaling != 1)
            {
              // Scale Matrix around center point/ origin
              charMatrix = Matrix.Multiply(Matrix.Scaling(scaling, scaling, scaling), charMatrix);
            }

            ushort idx = (ushort)indices[k];
            // Space glyphs produce no VChar but still advance the pen and charsInLineIndex, so
            // later glyphs keep their slot numbers.
            if (idx != fontMetricses[fontIndex].SpaceGlyphIndex)
            {
              charCount++;
              VChar vchar = new VChar(idx, fontIndex, charWidth * SCALE * scaleToEM, (glyphMetric.AdvanceWidth - glyphMetric.LeftSideBearing) * SCALE * scaleToEM, LineSpaceConversion, glyphRun.Color, lineNumer, charsInLineIndex, charMatrix, false);
              vchars.Add(vchar);
            }
            charsInLineIndex++;
          }
        }
        else // EmojiRun
        {
          // Any run that is not a GlyphRunInfo is handled as an emoji run.
          EmojiRunInfo emojiRun = glyphRunInfos[runs[i]] as EmojiRunInfo;
          EmojiID emojiID = emojiRun.Emoji;
          float yOffset = emojiRun.YOffset / VFont.VFONT_CHAR_SIZE_REF;
          float sideBearing = emojiRun.SideBearing;
          float emojiWidth = emojiID.BlackboxWidth;

          baselineOriginX = emojiRun.BaselineOriginX;
          baselineOriginYRunning = emojiRun.BaselineOriginY;




          // break WordWraping
          if (baselineOriginYLastRun != baselineOriginYRunning)
          {
            // break height overflow
            // last ratation baseline           + descent
            if ((baselineOriginYRunning + emojiID.Height) * SCALE + BaseLineToD2DStartPos + fontMetricses[0].DescentDW > height)
            {
              // Same overflow rule as for glyph runs, but the line bottom adds the emoji height
              // and always uses the first font's descent.
              if (!reordered)
              {
                break;
              }
              else
              {
                baselineOriginYLastRun = baseline;
                continue;
              }
            }
            else
            {

              baselineOriginYLastRun = baselineOriginYRunning;
              charsInLineIndex = 0;
              baselineOriginXRunning = (baselineOriginX * SCALE) + xOffset;
              advanceLast = 0;
              if (advanceRunning > maxWidthPerLine)
              {
                maxCharCountDepthLine = charCountDepth;
                maxWidthPerLine = advanceRunning;
              }
              charCountDepth = 0;
              advanceRunning = 0;
              lineNumer++;

            }
          }

          if (!reordered)
          {
            vcLastCharIndex = emojiRun.LastCharIndex + 1;
          }
          else
          {
            if (vcLastCharIndex == 0)
            {
              vcLastCharIndex = emojiRun.LastCharIndex + 1;
            }

          }

          // An emoji counts as one character of its line, like a single glyph.
          charCountDepth++;


          baselineOriginXRunning += advanceLast;
          // The pen advances by the emoji's layout width. Its black-box width is what the VChar
          // stores as its width.
          advanceLast = emojiID.Width * SCALE;
          advanceRunning += advanceLast;
          // CharMatrix
          Matrix charMatrix = Matrix.Identity;

          // Baseline Position + Glyph Corection + Offsets (copied from DWRITE Demo, not yet fully undersand its necessity, but it perfectly fits)
          charMatrix.M41 = (baselineOriginXRunning) + (sideBearing) * SCALE;
          charMatrix.M42 = (-baselineOriginYRunning - emojiID.Height) * SCALE - BaseLineToD2DStartPos + yOffset;

          charCount++;
          // Emojis become VChars with font index -1, the emoji flag set, emojiID.MapX as the glyph
          // id and no color.
          VChar vchar = new VChar((ushort)emojiID.MapX, -1, emojiWidth * SCALE, (emojiWidth + sideBearing) * SCALE, LineSpaceConversion, SD2.Color.Empty, lineNumer, charsInLineIndex, charMatrix, true);
          vchars.Add(vchar);
          EmojicharCount++;
          charsInLineIndex++;
        }
      }
      // The last line never meets a following baseline change, so its width is compared here.
      if (advanceRunning > maxWidthPerLine)
      {
        maxCharCountDepthLine = charCountDepth;
        maxWidthPerLine = advanceRunning;
      }
      // lineNumer+1 is the number of lines opened. The bottom value is the last recorded baseline
      // plus descent, negated and scaled.
      VText vtext = new VText(vchars.ToArray(), charCount, vcLastCharIndex, bbMin, bbMax, -(baselineOriginYLastRun + descent) * SCALE, resFontMetrics, textAttributes, lineAlignment, textAlignment, maxCharCountDepthLine, lineCount, lineNumer + 1, true, EmojicharCount > 0);

      if (lineAlignment == VStringAlignment.Character)
      {
        // Character alignment lines the characters up on the first font's glyph for
        // PS.AlignCharacter.
        vtext.AlignCharsToGlyph(fontMetricses[0].MapUnicodeToGlyphIndex(ch));
      }

      // Each vertical alignment shifts all characters by an amount from its reference. For
      // example, LastLine with baseline 16, baseToBase 20, lineSpacing 1 and 3 layout lines shifts
      // by (16 + 40)*SCALE + BaseLineToD2DStartPos. Other values leave the characters in place.
      if (textAlignment == VerticalTextAlignment.FirstLine)
        vtext.MoveAllCharsVertical((baseline + linegap) * SCALE + BaseLineToD2DStartPos);
      else if (textAlignment == VerticalTextAlignment.LastLine)
        vtext.MoveAllCharsVertical((baseline + baseToBase * lineSpacing * (textMetrics.LineCount - 1)) * SCALE + BaseLineToD2DStartPos);
      else if (textAlignment == VerticalTextAlignment.Bottom)
        vtext.MoveAllCharsVertical(textMetrics.Height * SCALE);
      else if (textAlignment == VerticalTextAlignment.Center)
        vtext.MoveAllCharsVertical(textMetrics.Height * SCALE / 2.0f + BaseLineToD2DStartPos);

      // The drawing effects made for this layout are released only after its runs have been turned
      // into VChars.
      if (customDrawingEffects.Count > 0)
      {
        try
        {
          foreach (ComObject comObject in customDrawingEffects)
          {
            comObject.Dispose();
          }
          customDrawingEffects.Clear();
        }
        catch (Exception ex)
        {
        }
      }
      // The layout is disposed last, after its metrics and runs have been read.
      tl1.Dispose();
      return vtext;
    }

    internal static VText GetVTextLineShaped(ScrollText.TextPS PS, string inputText)
    {
      VFontMetrics fontMetrics = PS.FontMetrics.Resource.FontMetrics;
      FontFace fontFace = fontMetrics.WinFontResource.DirectWriteFontface;
      FontMetrics fontMetricsDW = fontFace.Metrics;
      float charSpacing = PS.CharSpacing;

      bool kerning = PS.Kerning;
      bool rightToLeft = PS.RightToLeft;


      // A project font needs its text format from the project font collection.
      bool anyProject = fontMetrics.WinFontResource.HasProjectFont;
      // CRLF is replaced before a lone LF so each line break becomes exactly one space. For
      // example, "a\r\nb" gives "a b" rather than keeping the carriage return.
      inputText = inputText.Replace("\r\n", " ");
      inputText = inputText.Replace("\n", " ");

      VStringAlignment lineAlignment = VStringAlignment.Near;
      VerticalTextAlignment textAlignment = VerticalTextAlignment.FirstLine;

      // An unbounded box keeps the layout on one line unless the text itself breaks it.
      float width = MAXWIDTH;
      float height = float.MaxValue;

      charSpacing = charSpacing / (VFont.VFONT_CHAR_SIZE_REF * 10) / SCALE;

      float baseToBase = fontMetrics.BaseToBaseDW;
      float baseline = fontMetrics.BaselineDW;
      float linegap = fontMetrics.LinegapDW;
      float descent = fontMetrics.DescentDW;


      float scaleToEM = fontMetrics.ScaleToEM;

      bool hasEmojis = false;

      TextFormat tf = fontMetrics.WinFontResource.DirectWriteTextFormat;
      if (anyProject)
      {
        tf = DirectWrite.GetTextFormat(fontMetrics.WinFontResource.DirectWriteFont, DirectWrite.ProjectFontCollection);
      }
      TextLayout tl = new TextLayout(DirectWrite.Factory, inputText, tf, width / SCALE, height / SCALE);
      TextLayout1 tl1 = new TextLayout1(tl.NativePointer);

      if (!rightToLeft)
        tl1.ReadingDirection = (ReadingDirection.LeftToRight);

      else
        tl1.ReadingDirection = (ReadingDirection.RightToLeft);
      tl1.SetPairKerning(kerning, new TextRange(0, inputText.Length));

      if (charSpacing != 0)
        tl1.SetCharacterSpacing(charSpacing, 0, 0, new TextRange(0, inputText.Length));

      tl1.IncrementalTabStop = (10.0f * fontMetrics.SpaceWidthDW);


      List<RunInfo> glyphRunInfos = null;

      List<ComObject> customDrawingEffects = new List<ComObject>();

      // Emoji size here is PS.EmojiSize alone, with no text scale, and the y offset is
      // PS.EmojiYOffset alone.
      if (PS.HandleEmojis)
      {
        List<EmojiID> emojis = UnicodeEmojiCollection.GetEmojisInText(inputText);
        if (emojis != null && emojis.Count > 0)
        {
          foreach (EmojiID emoji in emojis)
          {
            TextRange r = emoji.GetTextRange();
            if (PS.EmojiSize != 1f)
            {
              emoji.ScaleSize(PS.EmojiSize);
            }
            if (PS.EmojiSideBearing != 0.0f)
            {
              emoji.SetSideBearing(PS.EmojiSideBearing);
            }
            EmojiDrawingEffect draweff = new EmojiDrawingEffect(emoji, PS.EmojiYOffset, 1f);
            tl1.SetInlineObject(emoji, r);
            tl1.SetDrawingEffect(draweff, r);
            customDrawingEffects.Add(draweff);
          }
          hasEmojis = true;
        }
      }


      // No font faces are passed to the shared renderer. It is still prepared, drawn into and read
      // in that order.
      TextLayoutRenderer.SINGLETON.BeforeDrawGlyphRun(null, 0);
      tl1.Draw(TextLayoutRenderer.SINGLETON, 0.0f, 0.0f);

      TextMetrics textMetrics = tl1.Metrics;
      glyphRunInfos = TextLayoutRenderer.SINGLETON.GetGlyphRunInfos();


      int runCount = 0;
      if (glyphRunInfos != null)
        runCount = glyphRunInfos.Count;

      int charCount = 0; // VChar Count Return Array Overallsize


      List<VResFontMetrics> resFontMetrics = new List<VResFontMetrics>(1);
      resFontMetrics.Add((VResFontMetrics)PS.FontMetrics);
      TextAttributes textAttributes = TextAttributes.Default;
      if (textMetrics.MaxBidiReorderingDepth > 1)
        textAttributes = textAttributes | TextAttributes.BiDi;
      if (rightToLeft)
        textAttributes = textAttributes | TextAttributes.RTL;

      int maxCharCountPerLine = 10;
      int linCount = 3;
      float BaseLineToD2DStartPos = fontMetrics.GetBaseLineOffsetToDW();

      float minX = 0;
      float maxX = 0;
      float minY = 0;
      float maxY = 0;
      // The box is fixed from layout metrics: the full width including trailing whitespace, and a
      // top that matches the baseline-plus-linegap shift built into each glyph's y translation.
      minX = (textMetrics.Left) * SCALE;
      maxX = (textMetrics.Left + textMetrics.WidthIncludingTrailingWhitespace) * SCALE;
      minY = -(textMetrics.Height - baseline + linegap) * SCALE + BaseLineToD2DStartPos;
      maxY = ((baseline + linegap)) * SCALE + BaseLineToD2DStartPos;


      Vector3 bbMin = new Vector3(minX, minY, 0f);
      Vector3 bbMax = new Vector3(maxX, maxY, 0f);

      if (hasEmojis) // Mixed Unicode and Emojis need to be sorted, since we not use Direct2D Layouting latter its not handled there
        glyphRunInfos.Sort();
      bool reordered;
      int[] runs = ProduceBidiOrdering(glyphRunInfos, out reordered);


      List<VChar> vchars = new List<VChar>();

      float xOffset = 0;
      float baselineOriginX = 0;
      float baselineOriginXRunning = 0;
      float baselineOriginYRunning = 0;
      float advanceLast = 0;
      int EmojicharCount = 0;
      for (int i = 0; i < runCount; i++)
      {
        GlyphRunInfo glyphRun = glyphRunInfos[runs[i]] as GlyphRunInfo; // Standard Glyph

        if (glyphRun != null) // Standardglyph Abarbeitung
        {
          short[] indices = glyphRun.Indices;
          GlyphOffset[] glyphOffsets = glyphRun.GlyphOffsets;


          // RTL: Mirrored Lines
          float mirror = 1.0f;
          if ((glyphRun.BidiLevel % 2) != 0)
          {
            mirror = -1.0f;
          }

          GlyphMetrics[] designMetrics = fontFace.GetDesignGlyphMetrics(indices, glyphRun.IsSideWays); ;
          int count = indices.Length;
          baselineOriginX = glyphRun.BaselineOriginX;
          baselineOriginYRunning = glyphRun.BaselineOriginY;

          // The pen restarts at each glyph run's own origin. xOffset stays 0 because alignment is
          // always Near.
          baselineOriginXRunning = (baselineOriginX * SCALE) + xOffset;
          advanceLast = 0;

          for (int k = 0; k < count; k++)
          {
            GlyphMetrics glyphMetric = designMetrics[k];
            float shift = 0;
            float charWidth = glyphMetric.AdvanceWidth - (glyphMetric.LeftSideBearing + glyphMetric.RightSideBearing);
            shift = glyphMetric.LeftSideBearing;


            baselineOriginXRunning += advanceLast;
            advanceLast = glyphRun.Advances[k] * SCALE;
            // CharMatrix
            Matrix charMatrix = Matrix.Identity;

            // Baseline Position + Glyph Corection + Offsets (copied from DWRITE Demo, not yet fully undersand its necessity, but it perfectly fits)
            charMatrix.M41 = (baselineOriginXRunning) + (shift * scaleToEM + glyphOffsets[k].AdvanceOffset * mirror) * SCALE;
            // The baseline-plus-linegap term applies inline the same shift that FirstLine
            // alignment applies afterwards in the wrapped path.
            charMatrix.M42 = (-baselineOriginYRunning + glyphOffsets[k].AscenderOffset + baseline + linegap) * SCALE;


            // Every glyph, spaces included, becomes a VChar on font 0, and charCount doubles as
            // its index in the line.
            VChar vchar = new VChar(((ushort)indices[k]), 0, shift * SCALE * scaleToEM, charWidth * SCALE * scaleToEM, (glyphMetric.AdvanceWidth - glyphMetric.LeftSideBearing) * SCALE * scaleToEM, 0, baseToBase * SCALE, SD2.Color.Empty, 0, charCount, charMatrix, false);
            vchars.Add(vchar);
            charCount++;
          }
        }
        else // EmojiRun
        {
          EmojiRunInfo emojiRun = glyphRunInfos[runs[i]] as EmojiRunInfo;
          EmojiID emojiID = emojiRun.Emoji;
          float yOffset = emojiRun.YOffset / VFont.VFONT_CHAR_SIZE_REF;
          float sideBearing = emojiRun.SideBearing;
          float emojiWidth = emojiID.BlackboxWidth;

          baselineOriginX = emojiRun.BaselineOriginX;
          baselineOriginYRunning = emojiRun.BaselineOriginY;

          // Emoji runs continue from the running pen instead of restarting at their own origin.
          baselineOriginXRunning += advanceLast;
          advanceLast = emojiID.Width * SCALE;
          // CharMatrix
          Matrix charMatrix = Matrix.Identity;

          // Baseline Position + Glyph Corection + Offsets (copied from DWRITE Demo, not yet fully undersand its necessity, but it perfectly fits)
          charMatrix.M41 = (baselineOriginXRunning) + (sideBearing) * SCALE;
          charMatrix.M42 = (-baselineOriginYRunning - emojiID.Height + baseline + linegap) * SCALE - BaseLineToD2DStartPos + yOffset;

          VChar vchar = new VChar((ushort)emojiID.MapX, -1, sideBearing * SCALE, emojiWidth * SCALE, (emojiWidth + sideBearing) * SCALE, 0, baseToBase * SCALE, SD2.Color.Empty, 0, charCount, charMatrix, true);
          vchars.Add(vchar);
          charCount++;
          EmojicharCount++;
        }
      }

      // Built as one line with a last-char index of 0 and the emoji flag set when any emoji was
      // placed.
      VText vtext = new VText(vchars.ToArray(), charCount, 0, bbMin, bbMax, -(baselineOriginYRunning + descent) * SCALE, resFontMetrics, textAttributes, lineAlignment, textAlignment, maxCharCountPerLine, linCount, 1, false, EmojicharCount > 0);

      if (customDrawingEffects.Count > 0)
      {
        try
        {
          foreach (ComObject comObject in customDrawingEffects)
          {
            comObject.Dispose();
          }
          customDrawingEffects.Clear();
        }
        catch (Exception ex)
        {
        }
      }
      tl1.Dispose();
      return vtext;

    }

    /// <summary>
    /// Returns run indices in visual order by reversing, for each resolved bidi level, every
    /// maximal stretch of runs at or above that level. reordered reports whether any reversal
    /// happened. For example, levels [0,1,1,0] give [0,2,1,3].
    /// </summary>
    protected static int[] ProduceBidiOrdering(List<RunInfo> glyphRunInfos, out bool reordered)
    { // based on http://www.unicode.org/reports/tr9/#Reordering_Resolved_Levels + http://www.sumatrapdfreader.org/docs/Permanent-design-notes.html#text-flow-and-layout
      reordered = false;
      int begin = 0;
      int end = glyphRunInfos.Count;
      int[] runs = new int[end];
      int runStart;
      for (int i = 0; i < end; ++i)
      {
        runs[i] = begin + i;
      }
      // Zero or one run needs no reordering and returns the identity order.
      if (end <= 1)
      {
        return runs;
      }
      int lastLevel;
      runStart = 0;
      lastLevel = glyphRunInfos[begin].BidiLevel;
      for (int i = 0; i < end; ++i)
      {
        // Past the last run the next level counts as 0, so every open stretch is closed at the
        // end.
        int nextLevel = (i + 1 < end) ? glyphRunInfos[runs[i + 1]].BidiLevel : 0;
        // When the level rises, a new stretch starts at the next run. An equal level just extends
        // the current stretch.
        if (lastLevel <= nextLevel)
        {
          if (lastLevel < nextLevel)
          {
            lastLevel = nextLevel;
            runStart = i + 1;
          }
        }
        else
        {
          // On a level drop, walk back from runStart while the runs stay at or above lastLevel to
          // find where the stretch starts and the level just before it (0 at the list start).
          do
          {
            int from = 0;
            for (; runStart > 0; --runStart)
            {
              from = glyphRunInfos[runs[runStart - 1]].BidiLevel;
              if (from < lastLevel)
              {
                break;
              }
            }
            if (runStart == 0)
            {
              from = 0;
            }
            // set reOrder if any(min(lastLevel - from, lastLevel - to) is odd)
            if (((Math.Min(lastLevel - nextLevel, lastLevel - from) & 1) != 0) && (i + 1 - runStart > 1))
            {
              // Reverses only when the smaller level gap is odd, because an even number of nested
              // reversals cancels out. Trace for [0,1,1,0] at i=2: runStart 1, from 0, next 0,
              // min(1,1)=1 is odd and the span is 2, so runs 1 and 2 swap. With [0,2,2,0] the gap
              // is 2 and the order stays.
              Array.Reverse(runs, runStart, i + 1 - runStart);
              reordered = true;
            }
            // The level drops to the higher neighbouring level and the loop repeats until it
            // reaches nextLevel, so nested levels close one step at a time.
            lastLevel = Math.Max(nextLevel, from);
          }
          while (lastLevel > nextLevel);
        }
      }

      return runs;
    }


  }
}
