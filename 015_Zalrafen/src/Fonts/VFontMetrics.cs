using System;
using System.Drawing;
using Zalrafen.Kernel;

namespace Zalrafen.Fonts
{
    /// <summary>
    /// Will get Information about a Font
    /// </summary>
    public class VFontMetrics
    {
        private bool valid;

        private Graphics graphics;

        private Font font;

        private string fontName;

        private System.Drawing.FontStyle fontStyle;

        private FontFamily fontFamily;

        private float maxCharWidth;

        private Gdi32Font.OutlineTextMetric otMetric;

        private Gdi32Font.GlyphSet glyphSet;

        private Gdi32Font.KerningPair[] kerningPairs;

        private Gdi32Font.ABCFloat[] abcFloats;

        /// <summary>
        /// Font used for metrics computations
        /// </summary>
        public Font Font
        {
            get
            {
                return font;
            }
        }

        /// <summary>
        /// Font name used for metrics computations
        /// </summary>
        public string FontName
        {
            get
            {
                return fontName;
            }
        }

        /// <summary>
        /// Font style used for metrics computations
        /// </summary>
        public FontStyle FontStyle
        {
            get
            {
                return fontStyle;
            }
        }

        /// <summary>
        /// Font family used for metrics computations
        /// </summary>
        public FontFamily FontFamily
        {
            get
            {
                return fontFamily;
            }
        }


        private float texToFontRatio = 1.0f;

        private float meshToFontRatio = 1.0f;

        private float minVisCharBWidth = 2.0f;

        /// <summary>
        /// The FontMetrics class will get all Information with the FontFamily and the Style Bold, Italic or Regular.  
        /// </summary>
        /// <param name="fontFamily">family of the font</param>
        /// <param name="fontStyle">Bold, .., or Regular</param>
        /// <param name="chrSets">ChrSets selection object of Fontrenderer</param>
        public VFontMetrics(FontFamily fontFamily, System.Drawing.FontStyle fontStyle, Sys.CharacterSets chrSets)
        {
            // Any failure below is logged and swallowed, so a failed construction leaves Valid
            // false and whatever fields were set so far; callers must check Valid before using the
            // metrics.
            try
            {
                fontName = fontFamily.Name;
                this.fontStyle = fontStyle;
                this.fontFamily = fontFamily;

                // Metrics are taken at the generator's point size times its scaling factor, so
                // every width, kerning amount and outline metric is in that enlarged unit, not at
                // the final render size.
                float fontPointSize = VFontGenerator.FONT_POINTSIZE * VFontGenerator.FONT_SCALING;

                Font font = new Font(fontFamily, fontPointSize, fontStyle,System.Drawing.GraphicsUnit.Point);

                // A Graphics for window handle zero gives a screen device context, so DpiX is the
                // current screen DPI and is corrected to the reference DPI further down.
                Graphics graphics = Graphics.FromHwnd(new System.IntPtr(0));
                
                this.font = font;
                // GDI+ silently substitutes a fallback family when the requested one is missing;
                // comparing the resolved name case-insensitively turns that substitution into an
                // error instead of measuring the wrong face.
                if (!this.font.Name.ToLower().Equals(fontName.ToLower()))
                {
                    throw new Exception("Requested Font is Not installed");
                }

                this.graphics = graphics;

                kerningPairs = Gdi32Font.GetKerningPairs(graphics, font);
                // Sorting has to happen right after retrieval, because every GetKerningAmount
                // overload stops scanning as soon as it passes the requested first character.
                this.SortKerningPairs();

                otMetric = Gdi32Font.GetOutlineTextMetrics(graphics, font);
                glyphSet = Gdi32Font.GetFontUnicodeRanges(graphics, font);

                abcFloats = Gdi32Font.GetCharABCWidthsFloat(graphics, font);

                // Scaling runs only when the screen DPI differs from the reference DPI. For
                // example, a reference of 96 on a 144 DPI screen gives a factor of 96 / 144 =
                // 0.667, so a 30 unit width becomes 20.
                if (graphics.DpiX != VFontGenerator.REFERENCE_DPI)
                {
                    float dpiScale = VFontGenerator.REFERENCE_DPI / graphics.DpiX;

                    int count = kerningPairs.Length;
                    for (int i = 0; i < count; i++)
                    {
                        kerningPairs[i].Scale(dpiScale);
                    }

                    count = abcFloats.Length;
                    for (int i = 0; i < count; i++)
                    {
                        abcFloats[i].Scale(dpiScale);
                    }

                    otMetric.Scale(dpiScale);
                }

                // Order matters here. Widths outside the selected sets are cleared first, then
                // narrow glyph bodies are zeroed, and only then is the maximum width taken, so it
                // covers only the surviving characters.
                this.CleanUnusedCharRanges(chrSets);
                this.CheckMinCharBWidth();

                int maxCharIndex;
                maxCharWidth = GetCharMaxWidth(out maxCharIndex);

                valid = true;
            }
            catch (Exception ex)
            {
                VLog.Error("FontMetrics", "Failed to acquire Font metrics.", ex);
            }
        }

        /// <summary>
        /// true if every font information was successfully gathered
        /// </summary>
        public bool Valid
        {
            get
            {
                return valid;
            }
        }

        /// <summary>
        /// font height in EM
        /// </summary>
        public uint EMSquere
        {
            get
            {
                return this.otMetric.EMSquare;
            }
        }

        /// <summary>
        /// All Kerning pairs
        /// </summary>
        public Gdi32Font.KerningPair[] KerningPairs
        {
            get
            {
                return kerningPairs;
            }
        }

        /// <summary>
        /// All character widths in floating point
        /// </summary>
        public Gdi32Font.ABCFloat[] ABCFloats
        {
            get
            {
                return abcFloats;
            }
        }

        /// <summary>
        /// Outline text metrics of the font
        /// </summary>
        public Gdi32Font.OutlineTextMetric OTMetric
        {
            get
            {
                return otMetric;
            }
        }

        /// <summary>
        /// Get the widest character
        /// </summary>
        public float MaxCharWidth
        {
            get
            {
                return maxCharWidth;
            }
        }

        /// <summary>
        /// Unicode ranges supported by the font
        /// </summary>
        public Gdi32Font.GlyphSet GlyphSet
        {
            get
            {
                return glyphSet;
            }
        }

        /// <summary>
        /// Just keep Character width of every range selected in the ChrSet
        /// The rest will be set to 0 so it won´t be generated when 
        /// using UnicodeBlockCollection
        /// </summary>
        /// <param name="chrSets"></param>
        private void CleanUnusedCharRanges(Zalrafen.Kernel.Sys.CharacterSets chrSets)
        {
            // Just clean if it doesn´t include every CharacterSet
            if (chrSets == Sys.CharacterSets.All)
                return;

            // Blocks are requested unmerged with a block size of 0xffff, so splitting does not cut
            // blocks up and each kept range arrives whole.
            UnicodeBlockCollection ubc = this.GetUnicodeBlockCollection(false,0xffff, chrSets);

            UnicodeBlock[] ub = ubc.UnicodeBlocks;
            int ubCount = ubc.Count;
            
            // The kept blocks are turned into gaps. Position 0 holds 0 and the last position holds
            // the table length, so pair i runs from the previous block's end to the next block's
            // start. For example, kept blocks 32..126 and 160..255 give gaps 0..32, 127..160 and
            // 256..end, and those gaps are cleared.
            int[] blockRanges = new int[ubCount * 2 + 2];
            blockRanges[0] = 0;

            for (int i = 0; i < ubCount; i++)
            {
                blockRanges[(i*2)+1] = ub[i].BlockStart;
                blockRanges[(i*2)+2] = ub[i].BlockEnd + 1;
            }

            // This assumes the blocks come sorted ascending, do not overlap, and end within
            // abcFloats. Otherwise a gap would be inverted and skipped, or would index past the
            // table.
            blockRanges[blockRanges.Length - 1] = this.abcFloats.Length;

            // take out unused char widths

            for (int i = 0; i <= ubCount; i++)
            {
                int blockStart = blockRanges[i * 2];
                int blockEnd = blockRanges[(i * 2) + 1];

                // Zeroed A, B and C give a total width of 0, which later marks the character as
                // not to be generated.
                for (int j = blockStart; j < blockEnd; j++)
                {
                    this.abcFloats[j].abcfA = 0f;
                    this.abcFloats[j].abcfB = 0f;
                    this.abcFloats[j].abcfC = 0f;
                }
            }
        }

        /// <summary>
        /// Any glyph body narrower than minVisCharBWidth (2 units at the scaled size) gets B set to
        /// 0, so near-invisible glyphs count as empty and never become the maximum width. A and C
        /// are left unchanged.
        /// </summary>
        private void CheckMinCharBWidth()
        {
            int acbCount = this.abcFloats.Length;
            for (int i = 0; i < acbCount; i++)
            {
                if (this.abcFloats[i].abcfB < this.minVisCharBWidth)
                {
                    this.abcFloats[i].abcfB = 0f;
                }
            }
        }

        /// <summary>
        /// Sorting is two-level. A quicksort by first character runs over the whole array, then
        /// each run of equal first characters is sorted by second character. The result is ordered
        /// by (first, second), which the early-exit lookups depend on.
        /// </summary>
        private void SortKerningPairs()
        {
            if (kerningPairs.Length > 0)
            {
                int start = 0;

                SortKernings(0, kerningPairs.Length - 1, true);

                for (int i = 0; i < kerningPairs.Length; i++)
                {
                    // A new first character closes the run start..i-1. The last run has no
                    // following change, so it is sorted after the loop.
                    if (kerningPairs[start].first != kerningPairs[i].first)
                    {
                            this.SortKernings(start, i - 1, false);
                            start = i;
                    }
                }
                SortKernings(start, kerningPairs.Length - 1, false);
            }
        }

        /// <summary>
        /// This is an in-place Hoare-style quicksort on the range lo..hi inclusive, using the
        /// middle element as pivot. The key is first when the flag is true, otherwise second. It is
        /// not stable.
        /// </summary>
        private void SortKernings(int lo, int hi, bool first)
        {
            int i = lo;
            int j = hi;

            double value;

            if (first == true)
            {
                // The pivot is copied as a value rather than kept as an index, so swaps during
                // partitioning cannot move it.
                value = kerningPairs[(lo + hi) / 2].first;
            }
            else
            {
                value = kerningPairs[(lo + hi) / 2].second;
            }

            do
            {
                if (first == true)
                {
                    while (kerningPairs[i].first < value)
                    {
                        ++i;
                    }
                    while (kerningPairs[j].first > value)
                    {
                        --j;
                    }
                }
                else
                {
                    while (kerningPairs[i].second < value)
                    {
                        ++i;
                    }
                    while (kerningPairs[j].second > value)
                    {
                        --j;
                    }
                }

                // mit der pivotierung nach links
                // wenn ein groesserer wert im array kam...
                if (i <= j)
                {
                    // neue variable erstellen
                    Gdi32Font.KerningPair tempPair = kerningPairs[i];

                    // weise von hinten nach vorn
                    kerningPairs[i] = kerningPairs[j];

                    // weise nun, mit der neu erstellten variable
                    kerningPairs[j] = tempPair;

                    i++;
                    j--;
                }
            } // ende do

            while (i <= j);

            // Recursion depth grows with the number of kerning pairs in unbalanced cases, though
            // the middle pivot keeps already sorted input balanced.
            if (lo < j) this.SortKernings(lo, j, first);
            if (i < hi) this.SortKernings(i, hi, first);
        }

        /// <summary>
        /// Returns all UnicodeBlocks of this specific Font
        /// can be used for better Layout control
        /// </summary>
        /// <param name="optimizeBlocks">force blockmerging</param>
        /// <param name="maxCharPerBlock">max character per block used for better timeslicing</param>
        /// <returns>all UnicodeBlocks</returns>
        public UnicodeBlockCollection GetUnicodeBlockCollection(bool optimizeBlocks, int maxCharPerBlock)
        {
            // A block size of zero or less is rejected because blocks are split to at most this
            // many characters.
            if (maxCharPerBlock <= 0)
            {
                throw new ArgumentException("Unicode blocks must have a size greater zero!");
            }
            return new UnicodeBlockCollection(glyphSet, font, optimizeBlocks, maxCharPerBlock);
        }

        public UnicodeBlockCollection GetUnicodeBlockCollection(bool optimizeBlocks, int maxCharPerBlock, Sys.CharacterSets chrSets)
        {
            if (maxCharPerBlock <= 0)
            {
                throw new ArgumentException("Unicode blocks must have a size greater zero!");
            }
            return new UnicodeBlockCollection(glyphSet, chrSets, font, optimizeBlocks, maxCharPerBlock);
        }

        /// <summary>
        /// Get the widest character witin the selected Charset
        /// </summary>
        /// <param name="index">index of the character</param>
        /// <returns>max character width in pixels</returns>
        public float GetCharMaxWidth(out int index)
        {
            // If every B width is 0 or less, for example after all ranges were cleared, this
            // returns 0 with index -1.
            index = -1;

            float maxChar = 0;

            int count = this.abcFloats.Length;

            for (int i = 0; i < count; i++)
            {
                if (this.abcFloats[i].abcfB > maxChar)
                {
                    maxChar = this.abcFloats[i].abcfB;
                    index = i;
                }
            }

            return maxChar;
        }


        /// <summary>
        /// GetKerningAmount searches for a kerning pair and returns its amount if it is found. otherwise returns 0.
        /// </summary>
        /// <param name="first">Character in which the kerning happens</param>
        /// <param name="second">Character which triggers the kerning of the first</param>
        /// <returns>kerning amount</returns>
        public int GetKerningAmount(char first, char second)
        {
           return GetKerningAmount((uint) first, (uint) second);
        }

        /// <summary>
        /// GetKerningAmount searches for a kerning pair unsigned integer  field values and returns its amount if it is found. otherwise returns 0.
        /// characters
        /// </summary>
        /// <param name="first">Character in which the kerning happens</param>
        /// <param name="second">Character which triggers the kerning of the first</param>
        /// <returns>kerning amount</returns> 
        public int GetKerningAmount(uint first,uint second)
        {
            int count = kerningPairs.Length;

            // This is a linear scan over pairs sorted by first character. Setting i to count stops
            // the loop once first is exceeded, so a missing pair costs at most the pairs up to
            // that point.
            for (int i = 0; i < count; i++)
            {
                if ((kerningPairs[i].first == first) && (kerningPairs[i].second == second))
                {
                    return kerningPairs[i].kernAmount;
                } else
                {
                    if (kerningPairs[i].first > first)
                    {
                        i = count;
                    }
                }
            }
            return 0;
        }

        public int GetKerningAmount(uint first, uint second, Zalrafen.Text.MonospaceType monospace, float monoValue)
        {
            int count = kerningPairs.Length;
            if (monospace == Zalrafen.Text.MonospaceType.None)
            {
                for (int i = 0; i < count; i++)
                {
                    if ((kerningPairs[i].first == first) && (kerningPairs[i].second == second))
                    {
                        return kerningPairs[i].kernAmount;
                    }
                    else
                    {
                        if (kerningPairs[i].first > first)
                        {
                            break;
                        }
                    }
                }
                return 0;
            }
            // In digit-only monospace mode kerning is dropped only when the second character is a
            // digit. In all-character mode kerning is dropped for every pair, so fixed advances
            // stay fixed.
            if ((Char.IsDigit((char) second)) || (monospace == Zalrafen.Text.MonospaceType.AllCharacters))
                return 0;

            for (int i = 0; i < count; i++)
            {
                if ((kerningPairs[i].first == first) && (kerningPairs[i].second == second))
                {
                    return kerningPairs[i].kernAmount;
                }
                else
                {
                    if (kerningPairs[i].first > first)
                    {
                        break;
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Sets the mixing value which is required because texture and font are sometimes not
        /// representing the same size
        /// </summary>
        /// <param name="ratio">FonttoTex ratio</param>
        public void SetTexToFontRatio(float ratio)
        {
            if (ratio <= 0)
            {
                throw new ArgumentException("Texture to font ratio can´t be less or equal zero!");
            }
            this.texToFontRatio = ratio;
        }

        /// <summary>
        /// Sets the mixing value which is required because mesh and font are sometimes not
        /// representing the same size
        /// </summary>
        /// <param name="ratio">FonttoMesh ratio</param>
        public void SetMeshToFontRatio(float ratio)
        {
            if (ratio <= 0)
            {
                throw new ArgumentException("Font to mesh ratio can´t be less or equal zero!");
            }
            this.meshToFontRatio = ratio;
        }

        /// <summary>
        /// Get the combined character width, depending on its abc values
        /// </summary>
        /// <param name="chr">character to get the size from</param>
        /// <returns>size in floats</returns>
        public float GetCharWidth(uint chr)
        {

            // chr indexes abcFloats directly, so a value at or beyond its length throws
            // IndexOutOfRangeException. The Valid flag does not guard this.
            return abcFloats[chr].abcfA + abcFloats[chr].abcfB + abcFloats[chr].abcfC;
        }

        /// <summary>
        /// Get the combined character width, depending on its abc values
        /// </summary>
        /// <param name="chr">character to get the size from</param>
        /// <returns>size in floats</returns>
        public float GetCharWidth(uint chr, Zalrafen.Text.MonospaceType monospace, float monoValue)
        {
            if (monospace == Zalrafen.Text.MonospaceType.None)
            {
                return abcFloats[chr].abcfA + abcFloats[chr].abcfB + abcFloats[chr].abcfC;
            }
            // In monospace mode the whole advance becomes monoValue, whatever the glyph's own A, B
            // and C are.
            if ((Char.IsDigit((char)chr)) || (monospace == Zalrafen.Text.MonospaceType.AllCharacters))
            {
                return monoValue;
            } else
            {
                return abcFloats[chr].abcfA + abcFloats[chr].abcfB + abcFloats[chr].abcfC;
            }
        }

        public float GetCharWidthBC(uint chr)
        {

            return abcFloats[chr].abcfB + abcFloats[chr].abcfC;
        }

        public float GetCharWidthBC(uint chr, Zalrafen.Text.MonospaceType monospace, float monoValue)
        {
            if (monospace == Zalrafen.Text.MonospaceType.None)
            {
                return abcFloats[chr].abcfB + abcFloats[chr].abcfC;
            }
            
            if ((Char.IsDigit((char)chr)) || (monospace == Zalrafen.Text.MonospaceType.AllCharacters))
            {
                // The glyph is centred in the fixed cell: B plus half of the leftover space. For
                // example, monoValue 10 and B 6 give 6 + 2 = 8.
                return abcFloats[chr].abcfB + ((monoValue - abcFloats[chr].abcfB)/2.0f);
            }
            else
            {
                return abcFloats[chr].abcfB + abcFloats[chr].abcfC;
            }
        }

        /// <summary>
        /// Get the A spacing of the character, the space before the glyph
        /// </summary>
        /// <param name="chr">character to get the size from</param>
        /// <returns>size in floats</returns>
        public float GetCharWidthA(uint chr)
        {
            return abcFloats[chr].abcfA;
        }

        /// <summary>
        /// Get the B spacing of the character, the width of the glyph itself
        /// </summary>
        /// <param name="chr">character to get the size from</param>
        /// <returns>size in floats</returns>
        public float GetCharWidthB(uint chr)
        {
            return abcFloats[chr].abcfB;
        }

        /// <summary>
        /// Get the C spacing of the character, the space after the glyph
        /// </summary>
        /// <param name="chr">character to get the size from</param>
        /// <returns>size in floats</returns>
        public float GetCharWidthC(uint chr)
        {
            return abcFloats[chr].abcfC;
        }

        public float GetCharWidthC(uint chr, Zalrafen.Text.MonospaceType monospace, float monoValue)
        {
            if (monospace == Text.MonospaceType.None)
            {
                return abcFloats[chr].abcfC;
            }
            else
            {
                if ((Char.IsDigit((char)chr) || (monospace == Text.MonospaceType.AllCharacters)))
                {
                    // The trailing space is half of the cell left over after the glyph body,
                    // matching the centring used in GetCharWidthBC. It goes negative when B is
                    // larger than monoValue.
                    return (monoValue - abcFloats[chr].abcfB) / 2.0f;
                } else
                {
                    return abcFloats[chr].abcfC;
                }
            }
        }

        public void GetCharWidthA_B_BC(uint chr, Zalrafen.Text.MonospaceType monospace, float monoValue, out float widthA, out float widthB, out float widthBC)
        {
            if (monospace == Text.MonospaceType.None)
            {
                widthA = abcFloats[chr].abcfA;
                widthB = abcFloats[chr].abcfB;
                widthBC = widthB + abcFloats[chr].abcfC;
                return;
            }

            if ((Char.IsDigit((char)chr) || (monospace == Text.MonospaceType.AllCharacters)))
            {
                widthB = abcFloats[chr].abcfB;
                // A and C both become the same centring margin, so A + BC adds up to monoValue.
                // For example, monoValue 10 and B 4 give A = 3 and BC = 7.
                widthA = (monoValue - widthB) / 2.0f;
                
                widthBC = widthB + widthA;
                return;
            }
            
            widthA = abcFloats[chr].abcfA;
            widthB = abcFloats[chr].abcfB;
            widthBC = widthB + abcFloats[chr].abcfC;
        }

        public override string ToString()
        {
            return String.Format("Metrics {0},{1}", fontName, fontStyle);
        }
    } // end class
} // end namespace
