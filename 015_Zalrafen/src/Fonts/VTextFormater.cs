/*
 * Lays out a string as positioned glyphs (VChar) inside a VText, with a bounding box and the flags
 * that the shaping step reports. GetVTextShaped is the full path. It shapes the text through
 * VScript and, when a width limit is set, measures every word with GetMaxWordLength. It then
 * inserts line feeds with WrapWordsLTR or, for shaped text, WrapWordsRTL, and can compute
 * per-space justification offsets with GetJustifyOffsets. Finally it walks the characters,
 * advancing a pen, and aligns each finished line. GetVTextLineShaped is a single-line variant with
 * no wrapping. Seperate, SeperateAdvance and Tokenize split text into tokens whose order the
 * wrappers and width lists depend on.
 */
using System;
using System.Collections;

using Microsoft.DirectX;

namespace Zalrafen.Fonts
{
	/// <summary>
	/// The only state kept between calls is the fore colour; every buffer is built fresh inside
	/// each call, so one instance can format many strings in turn.
	/// </summary>
	public class VTextFormater
	{
		public VTextFormater( )
		{
		}

		/// <summary>
		/// Used only by WrapWordsBiDi. A Pseudo value marks an RTL word with no RTL word directly
		/// before it, and it is upgraded to RTL once a second RTL word follows.
		/// </summary>
		public enum DirectionContext
		{
			LTR,
			LTRPseudo,
			RTL,
			RTLPseudo,
			Space,
			CR,
		}

		#region Fields
		/// <summary>
		/// Copied into every VChar that either layout method builds.
		/// </summary>
		private System.Drawing.Color foreColor = System.Drawing.Color.White;
		#endregion Fields

		#region Properties
		public System.Drawing.Color ForeColor
		{
			get 
			{
				return this.foreColor;
			}
			set 
			{
				this.foreColor = value;
			}
		}
		#endregion Properties

		/// <summary>
		/// Reads every layout setting from PS, builds one VChar per visible character and returns a
		/// VText whose box is either fixed by the width/height limits or measured from the laid-out
		/// lines.
		/// </summary>
		public VText GetVTextShaped(
			string inputText,
			Zalrafen.Text.BlockText.TextPS PS)
		{
			VFontMetrics vfMetrics			= PS.FontMetrics.FontMetrics;
			Zalrafen.Text.VStringAlignment vertAlign	= PS.LineAlignment;							// horiz alignment is vert here!
			Zalrafen.Text.VerticalTextAlignment horzAlign	= PS.TextAlignment;							// vert alignment is horiz here!
			float lineSpacing = PS.LineSpacing;
			float charSpacing = PS.CharSpacing;
			bool  useKerning  = PS.Kerning;									// useKerning is bool
			Zalrafen.Text.WrapType  wrapping    = PS.TextWrapping;							// wrapping is enum
			float limitWidth  = PS.Width;									// limitWidth is in Px
			float limitHeigth = PS.Height;									
			Zalrafen.Text.BoundingBoxDefinition bbDef = PS.BBDefinition;							// bounding box type
			bool  rightToLeft = PS.RightToLeft;							// rtol rendering
			Zalrafen.Text.MonospaceType monospace = PS.Monospace;
			float monospaceValue = PS.MonospaceWidth;

			//-----------------------------
			Gdi32Font.OutlineTextMetric otmetric = vfMetrics.OTMetric;
			Gdi32Font.TextMetric tmetric = otmetric.TextMetrics;
			// Monospace cell width as a percentage of the font's average character width, e.g.
			// MonospaceWidth 100 with aveCharWidth 12 gives (100 * 12) / 100 = 12.
			float avgCharWidth = (monospaceValue * tmetric.aveCharWidth) / 100;
			//-----------------------------
			char alignChr = PS.AlignCharacter;
			// With Character alignment, each line is later shifted so that the first occurrence of
			// AlignCharacter on it lands on x = 0.
			bool calcAlignCharOffset = false;
			bool foundAlignChar = false;
			if(vertAlign == Zalrafen.Text.VStringAlignment.Character)
				calcAlignCharOffset = true;
			float tempPositionX = 0;		// position of the alignment charactor in the previous line
			float tempExtentW1 = 0;			// extentW1 of the alignment charactor in the previous line
			float tempExtentW2 = 0;			// extentW2 of the alignment charactor in the previous line
			// Extra advance added after every glyph and counted into every word length, so
			// wrapping and placement agree.
			float lineExpand = charSpacing / (VFont.VFONT_CHAR_SIZE_REF * 10.0f);
			// textHeight starts as ascent plus internal leading. A macLineGap of 0 then removes
			// the internal leading. A gap equal to the external leading adds the internal leading
			// when the external one is larger, and otherwise subtracts the gap. Any other gap
			// leaves the height unchanged.
			float textHeight = (vfMetrics.OTMetric.macAscent + vfMetrics.OTMetric.TextMetrics.internalLeading);
			float lineGap = 0;
			if (vfMetrics.OTMetric.macLineGap == 0)
				lineGap = -vfMetrics.OTMetric.TextMetrics.internalLeading;
			else if (vfMetrics.OTMetric.macLineGap == (uint)vfMetrics.OTMetric.TextMetrics.externalLeading)
			{
				if (vfMetrics.OTMetric.TextMetrics.externalLeading > vfMetrics.OTMetric.TextMetrics.internalLeading)
					lineGap = vfMetrics.OTMetric.TextMetrics.internalLeading;
				else
					lineGap = -(float)vfMetrics.OTMetric.macLineGap;
			}
			textHeight += lineGap;

			// Vertical step between baselines, scaled by the LineSpacing factor; positionYGive
			// drops by this amount at each line feed.
			float lineSpace =
				(vfMetrics.OTMetric.macAscent 
				- vfMetrics.OTMetric.macDescent
				+ vfMetrics.OTMetric.macLineGap) * lineSpacing;
			// Advance used for every space character, including the spaces that justification
			// later stretches or collapses.
			float charLength = vfMetrics.GetCharWidth((uint) 32, monospace, avgCharWidth) + lineExpand;
	
			float textLength = 0;
			float positionYGive = 0;
			// For Top alignment the first baseline is pushed down by one text height; otherwise it
			// sits at y = 0.
			if( horzAlign == Zalrafen.Text.VerticalTextAlignment.Top )
			{
				positionYGive = -textHeight;
			}
			
			// Keeps the starting y so the height check at each line feed can measure how much
			// height has been used.
			float positionYGive2 = positionYGive;
			
			int lineStart = 0;
			float maxTextLength = 0;
			int maxCharInLine = 0;
			// Starts at -1 so that the first character counted on a line gets index 0.
			int numCharsInLine = -1;
			int nRunCount = 0;
						
			// Tabs become ten spaces before shaping, so all later width code only ever sees
			// spaces.
			if(inputText.IndexOf("\t",0) > -1)
			{
				inputText = inputText.Replace("\t", "          ");
			}

			bool shaped;
			string displayText;
			int[] advance;
			bool bidi;

			// shape the text
			shaped = VScript.ShapeText(inputText, vfMetrics, rightToLeft,
				out displayText, out advance, out bidi);
			// On success the shaped display text replaces the input, and advance holds one entry
			// per character of it; otherwise only CRLF pairs are reduced to LF.
			if(shaped) 
			{
				inputText = displayText;
			}
			else
			{
				inputText = inputText.Replace("\r\n", "\n");
			}
			char[] chars = inputText.ToCharArray();
			int numChars = chars.Length;
			// Sized from the unwrapped text. Wrapping only adds line feeds, which never get a
			// slot, and vCharBufferStart counts the slots actually filled.
			VChar[] vChars = new VChar[numChars];

			char vCharLast = '\0';

			ArrayList	vfIDs = new ArrayList(1);

			// A single font is used, so the VText receives exactly one font id.
			vfIDs.Add(new VFontID(vfMetrics.FontFamily, vfMetrics.FontStyle, vfMetrics.OTMetric.macAscent, vfMetrics.OTMetric.macDescent));

			int vCharBufferStart = 0;
			int numLinesPrinted = 0;
			
			float[] wordLengths = null;
			float spaceWidth = 0;
			// Receives the widest word's length, used by the early exit below; wordLengths gets
			// one width per word in text order.
			if (limitWidth > 0)
				spaceWidth = this.GetMaxWordLength(vfMetrics, inputText, lineExpand, useKerning, monospace, avgCharWidth, out wordLengths);

			limitWidth		   /= VFont.VFONT_CHAR_SIZE_REF;		// limitWidth is in Px, convert to charSize
			limitHeigth		   /= VFont.VFONT_CHAR_SIZE_REF;

			Vector3 posCorner   = new Vector3();
			Vector3 posExtent	= new Vector3();

			// True when the box comes from the width/height limits rather than from the measured
			// text; afterwards only its Y values are adjusted.
			bool flipExtent = false;

			if (limitWidth > 0 || limitHeigth > 0)
			{
				// A static box runs from (0, -limitHeight) to (limitWidth, 0). Center splits it
				// around x = 0 (a limit of 10 gives -5..5), while Far, or justified RTL text, puts
				// it entirely left of x = 0.
				if (bbDef == Zalrafen.Text.BoundingBoxDefinition.Static && !calcAlignCharOffset)
				{
					flipExtent = true;
			
					posCorner = new Vector3(0f, - limitHeigth, 0);
					posExtent  = new Vector3(limitWidth, 0, 0);

					if( vertAlign == Zalrafen.Text.VStringAlignment.Center )
					{
						posCorner.X = - limitWidth /2;
						posExtent.X = limitWidth /2;
					}
					else if( vertAlign == Zalrafen.Text.VStringAlignment.Far
						|| (rightToLeft && vertAlign == Zalrafen.Text.VStringAlignment.Justify) )
					{
						posCorner.X = - limitWidth;
						posExtent.X  = 0;
					}

				}
			}

			// stop creation of character meshes (performance), when lines too long/high
			if ((spaceWidth > limitWidth && limitWidth > 0 && wrapping == Zalrafen.Text.WrapType.Word) ||
				(lineSpace > limitHeigth && limitHeigth > 0))
			{
				// The VText returned here carries only the box and the font id, with no glyphs.
				return new Zalrafen.Fonts.VText(posCorner, posExtent, vfIDs);
			}

			if (limitWidth > 0) 
			{
				//-------------------------------------------------------------
				// wrap the text according to the algin-settings

				if (shaped) {
					// Shaped text is re-wrapped together with its advance array so both stay
					// index-aligned. A failed wrap leaves an empty array, and the glyph loop then
					// does nothing.
					if (!this.WrapWordsRTL(inputText, chars, advance, wordLengths, charLength, limitWidth, 
						out chars, out advance))
						chars = new char[0];
				}
				else {
					// In character wrapping this fails when a single character does not fit on an
					// empty line; the text is then dropped entirely.
					if (!this.WrapWordsLTR(inputText, chars, vfMetrics, wrapping, wordLengths, lineExpand, limitWidth, 
						monospace, avgCharWidth, out chars))
						chars = new char[0];
				}
				// Refreshed because wrapping inserted line feeds.
				numChars = chars.Length;
			}


			float[] justOffsets = null;
			int offsetIdx = 0;
			bool justifyActive = false;

			// Character wrapping splits words and RTL wrapping reorders them, so the word widths
			// are measured again from the wrapped text before the offsets are computed.
			if (vertAlign == Zalrafen.Text.VStringAlignment.Justify && limitWidth > 0) {
				if (wrapping == Zalrafen.Text.WrapType.Character || rightToLeft)
					this.GetMaxWordLength(vfMetrics, new String(chars), lineExpand, useKerning, monospace, avgCharWidth, out wordLengths);		
				justOffsets = this.GetJustifyOffsets(chars, wordLengths, charLength, limitWidth);		// compute the offsets
				// Offsets are consumed one per space in the loop below, through offsetIdx.
				if (justOffsets != null && justOffsets.Length > 0)
					justifyActive = true;
			}

			// Pen loop: textLength is the x position on the current line, and positionYGive is the
			// y position of the current baseline.
			for (int p = 0; p < numChars; p++)
			{
				char vCharID = chars[p];

				float charExtentX, charExtentW1, charExtentW2;
				// charExtentX is added before a glyph is placed, charExtentW2 after it, and
				// charExtentW1 is stored as the glyph width and used to detect glyphs the font
				// lacks.
				vfMetrics.GetCharWidthA_B_BC(vCharID, monospace, avgCharWidth, out charExtentX, out charExtentW1, out charExtentW2);

				// A character with zero width, other than a line feed, is laid out by the space
				// branch below.
				if (charExtentW1 == 0 && vCharID != '\n') {
					vCharID = ' ';

					charExtentW2 = vfMetrics.GetCharWidthBC((uint) vCharID, monospace, avgCharWidth);
				}
				//-------------------------

				if (shaped && advance[p] == 0)
					charExtentW2 = charExtentW1 = 0;

				// Records the centre of the first alignment character on the line: pen position
				// plus leading offset plus half its width, with kerning against the previous
				// character.
				if (calcAlignCharOffset && vCharID == alignChr && !foundAlignChar)
				{
					foundAlignChar = true;
					tempPositionX = textLength + charExtentX + charExtentW1/2;
					if(useKerning)
					{
						tempPositionX += vfMetrics.GetKerningAmount((uint) vCharLast, (uint) vCharID, monospace, avgCharWidth);
					}
				}

				// Example: pen at 0, X = 1, W2 = 8, lineExpand = 0.5 places the glyph at x = 1 and
				// leaves the pen at 9.5.
				if(vCharID > ' ') // If Char exists
				{
					numCharsInLine++;
					float kerningAmount = charExtentX;
					if(useKerning)
					{
						kerningAmount += vfMetrics.GetKerningAmount((uint) vCharLast, (uint) vCharID, monospace, avgCharWidth);
					}
					if (shaped && advance[p] == 0)
						kerningAmount = 0;
					textLength += kerningAmount;
										
					Vector3 vec3Trans  = new Vector3(textLength, positionYGive, 0);
					textLength += charExtentW2 + lineExpand;

					Matrix matTranslate = Matrix.Translation(vec3Trans);
					// Each VChar records its line index and its position within the line, and its
					// translation matrix holds the pen position.
					VChar vChar = new VChar(
						vCharID, 0, 1.0f,
						charExtentW1, charExtentW2,
						0, textHeight, lineSpace,
						foreColor, numLinesPrinted, numCharsInLine, matTranslate, true);

					vChars[vCharBufferStart++] = vChar;	// Add to BufferArray
					vCharLast = vCharID;	// Set as old Char
				}
				else if(vCharID == ' ')
				{
					// nRunCount counts words: it rises on a space after a visible character, on a
					// line feed after one (except in character wrapping), and once more at the end
					// of the text.
					if(vCharLast > ' ') {
						nRunCount++;
					}
					numCharsInLine++;
					textLength += charLength;
					vCharLast = vCharID;	// Set as old Char

					// Each space uses the next offset. A value of -spaceLen cancels the space
					// width just added, so leading and trailing spaces take no room.
					if (justifyActive) {
						if (justOffsets[offsetIdx] != 0)
							textLength += justOffsets[offsetIdx++];
						else
							offsetIdx++;
					}
				}
				else if(vCharID == '\n')
				{
					// When a justified line with a dynamic box ends on a space, one space width is
					// added back before the line is measured.
					if (justifyActive && vCharLast == ' ' && bbDef == Zalrafen.Text.BoundingBoxDefinition.Dynamic) {		//justify & dynamic BB
						textLength += charLength;
					}
					// For proportional fonts, removes the last character's trailing C width and
					// the final lineExpand, so the line length ends at the last glyph rather than
					// at the next pen position.
					if ((int)monospace == 0)
						textLength -= vfMetrics.GetCharWidthC((uint)vCharLast, monospace, avgCharWidth) + lineExpand;
					
					// maxCharInLine takes the character count of the widest line; +1 undoes the -1
					// start of numCharsInLine.
					if (textLength > maxTextLength)
					{
						maxTextLength = textLength;
						maxCharInLine = numCharsInLine + 1;
					}	
					// Far shifts the line left by its full length so it ends at x = 0, and Center
					// shifts it by half.
					if( vertAlign == Zalrafen.Text.VStringAlignment.Far
						|| (rightToLeft && vertAlign == Zalrafen.Text.VStringAlignment.Justify) )
					{
						for( int i = lineStart; i < vCharBufferStart; i++ )
							vChars[i].MovePositionX( -textLength );
					}
					else if ( vertAlign == Zalrafen.Text.VStringAlignment.Center )
					{
						textLength /= 2;
						for( int i = lineStart; i < vCharBufferStart; i++ )
							vChars[i].MovePositionX( -textLength );
					}
					else if ( calcAlignCharOffset )
					{
						// Example: a 20-wide line with its alignment character centred at 8 shifts
						// by -8, so tempExtentW1 becomes at least 8 and tempExtentW2 at least 12.
						// A line without the character is centred instead.
						float correctionOffset = 0;
						if (foundAlignChar)
							correctionOffset = tempPositionX;
						else
							correctionOffset = textLength/2;
						for( int j = lineStart; j < vCharBufferStart; j++ )
							vChars[j].MovePositionX( -correctionOffset );
						if (correctionOffset > tempExtentW1)
							tempExtentW1 = correctionOffset;
						if (textLength-correctionOffset > tempExtentW2)
							tempExtentW2 = textLength-correctionOffset;
					}
					if (vCharLast > ' ' && wrapping != Zalrafen.Text.WrapType.Character)
						nRunCount++;

					// Resets the per-line state; vCharLast = 0 means the next line's first glyph
					// is kerned against nothing.
					numLinesPrinted++;
					positionYGive -= lineSpace;
					textLength = 0;
					vCharLast = (char) 0;
					lineStart = vCharBufferStart;
					numCharsInLine = -1;
					
					foundAlignChar = false;
					
					// Stops when one more line would pass the height limit, undoing the last step
					// and dropping the remaining characters. Example: lineSpace 10, limit 25:
					// after the second line feed 20 + 10 = 30 > 25.
					if(limitHeigth > 0 && -positionYGive + positionYGive2 + lineSpace > limitHeigth)	// if height exceeds no more Characters
					{
						positionYGive += lineSpace;
						break;
					}
				}// ASCII linefeed

			}// for --

			// Finishes the last line when it has stored glyphs and no trailing line feed, using
			// the same measuring and alignment steps.
			if(chars.Length > 0 && lineStart != vCharBufferStart)
			{
				if(vCharLast > ' ')
				{
					nRunCount++;
				}

				if ((int)monospace == 0)
					textLength -= vfMetrics.GetCharWidthC((uint)vCharLast, monospace, avgCharWidth) + lineExpand;

				if (textLength > maxTextLength)
				{
					maxTextLength = textLength;
					maxCharInLine = numCharsInLine + 1;
				}	
				if( vertAlign == Zalrafen.Text.VStringAlignment.Far
					|| (rightToLeft && vertAlign == Zalrafen.Text.VStringAlignment.Justify) )
				{
					for( int i = lineStart; i < vCharBufferStart; i++ )
						vChars[i].MovePositionX( -textLength );
				}
				else if( vertAlign == Zalrafen.Text.VStringAlignment.Center )
				{
					textLength /= 2;
					for( int i = lineStart; i < vCharBufferStart; i++ )
						vChars[i].MovePositionX( -textLength );
				}
				else if ( calcAlignCharOffset )
				{
					float correctionOffset = 0;
					if (foundAlignChar)
						correctionOffset = tempPositionX;
					else
						correctionOffset = textLength/2;
					for( int j = lineStart; j < vCharBufferStart; j++ )
						vChars[j].MovePositionX( -correctionOffset );
					if (correctionOffset > tempExtentW1)
						tempExtentW1 = correctionOffset;
					if (textLength-correctionOffset > tempExtentW2)
						tempExtentW2 = textLength-correctionOffset;
				}
			}

			// Measured box: the corner sits at the last baseline, lowered by descent and leading
			// terms, and the extent follows the widest line and the chosen horizontal alignment.
			if (!flipExtent)
			{
				// calculate bounding box offset
				float positionYOffset = vfMetrics.OTMetric.macDescent
					- (vfMetrics.OTMetric.macLineGap - vfMetrics.OTMetric.TextMetrics.internalLeading) // line gap does not count to not baseline aligned text
					+ lineGap;				
			
				posCorner = new Vector3(0, positionYGive + positionYOffset, 0);
				posExtent = new Vector3(maxTextLength, 0, 0);

				if( vertAlign == Zalrafen.Text.VStringAlignment.Far 
					|| (rightToLeft && vertAlign == Zalrafen.Text.VStringAlignment.Justify) ) 
				{
					posCorner = new Vector3(-maxTextLength, positionYGive + positionYOffset, 0);
					posExtent = new Vector3(0, 0, 0);
				}
				else if( vertAlign == Zalrafen.Text.VStringAlignment.Center )
				{
					posCorner = new Vector3(-maxTextLength / 2, positionYGive + positionYOffset, 0);
					posExtent = new Vector3(maxTextLength / 2, 0, 0);
				}
				else if ( calcAlignCharOffset )
				{
					posCorner = new Vector3(-tempExtentW1, positionYGive + positionYOffset, 0);
					posExtent = new Vector3(tempExtentW2, 0, 0);
				}
				// Except for Top alignment, the top edge is raised by one ascent plus internal
				// leading above the first baseline.
				if ( horzAlign != Zalrafen.Text.VerticalTextAlignment.Top )
					posExtent.Y += vfMetrics.OTMetric.macAscent + vfMetrics.OTMetric.TextMetrics.internalLeading;		// not for VerticalTextAlignment.Top
			}
			else
			{
				if ( horzAlign != Zalrafen.Text.VerticalTextAlignment.Top )
				{
					posCorner.Y += vfMetrics.OTMetric.macAscent + vfMetrics.OTMetric.TextMetrics.internalLeading;		// not for VerticalTextAlignment.Top
					posExtent.Y += vfMetrics.OTMetric.macAscent + vfMetrics.OTMetric.TextMetrics.internalLeading;		// not for VerticalTextAlignment.Top
				}
			}

			// Passes on what shaping reported: BiDi content, RTL base direction and Complex for
			// shaped text.
			TextAttributes attributes = TextAttributes.Default;
			if (bidi)
				attributes |= TextAttributes.BiDi;
			if (rightToLeft)
				attributes |= TextAttributes.RTL;
			if (shaped)
				attributes |= TextAttributes.Complex;

			// Only the first vCharBufferStart entries of vChars are filled; positionYGive -
			// lineSpace is the baseline one step below the last line.
			VText vText = new VText(vChars, vCharBufferStart, posCorner, 
				posExtent, (positionYGive - lineSpace),
				vfIDs,	attributes,
				vertAlign,
				horzAlign,
				maxCharInLine,
				nRunCount);

			// LastLine moves the last baseline to y = 0; Bottom and Center shift the whole block
			// by the amounts below, after the box has been built.
			if( horzAlign == Zalrafen.Text.VerticalTextAlignment.LastLine )
			{
				vText.MoveAllCharsVertical( -positionYGive );
			}
			else if( horzAlign == Zalrafen.Text.VerticalTextAlignment.Bottom )
			{
				vText.MoveAllCharsVertical( -(positionYGive-(lineSpace-textHeight * lineSpacing)) );
			}
			else if( horzAlign == Zalrafen.Text.VerticalTextAlignment.Center )
			{
				vText.MoveAllCharsVertical( -(positionYGive + vfMetrics.OTMetric.macDescent + vfMetrics.OTMetric.macAscent)/2  );
			}
			return vText;
		}

		/// <summary>
		/// Builds one unwrapped, unaligned line. Spaces become glyphs too, and the box runs from
		/// the descent to the letter height.
		/// </summary>
		public VText GetVTextLineShaped (VFontMetrics vfMetrics, string inputText, bool useKerning, float charSpacing, bool rightToLeft)
		{
			float textLength = 0;

			int textHeight = vfMetrics.OTMetric.macAscent;
			float letterHeight = textHeight + vfMetrics.OTMetric.TextMetrics.internalLeading;
			float lineHeight = (vfMetrics.OTMetric.macAscent - vfMetrics.OTMetric.macDescent + vfMetrics.OTMetric.lineGap);
			float lineExpand = charSpacing / (VFont.VFONT_CHAR_SIZE_REF * 10.0f);

			bool shaped;
			string displayText;
			int[] advanceBuffer;
			bool bidi;

			// shape the text
			shaped = VScript.ShapeText(inputText, vfMetrics, rightToLeft,
				out displayText, out advanceBuffer, out bidi);
			if (shaped) {
				// the lines get reversed and joined into one line
				string[] texts = displayText.Split(new char[] {'\n'});
				if (texts.Length > 1) {
					int pos = texts.Length - 1;
					displayText = texts[pos--];
					while (pos >= 0) {
						displayText += " ";
						displayText += texts[pos--];
					}
				}
				else
					displayText = (string)displayText;
			}
			else
			{
				// Line feeds do not break lines here: a zero-width one turns into a space, and
				// anything else below a space is skipped by the check below.
				displayText = inputText;
				displayText = displayText.Replace("\r\n", "\n");
			}
			char[] textArray = displayText.ToCharArray();

			char vCharLast = '\0';
			ArrayList vfIDs = new ArrayList(1);
			vfIDs.Add(new VFontID(vfMetrics.FontFamily, vfMetrics.FontStyle, vfMetrics.OTMetric.macAscent, vfMetrics.OTMetric.macDescent));

			int vCharBufferStart = 0;

			VChar[] vChars = new VChar[textArray.Length];

			// Counts words: it rises each time a visible character follows a space, a control
			// character or the start of the text.
			int vCharKernProp = 0;

			int numChars = textArray.Length;
			for (int i = 0; i < numChars; i++) 
			{
				char vCharID = textArray[i];

				// Uses the font's own widths with no monospace arguments; lineExpand is then added
				// to every advance.
				float width = vfMetrics.GetCharWidthBC((uint)vCharID);
				if (width == 0.0) {
					vCharID = ' ';
					width = vfMetrics.GetCharWidthBC((uint) vCharID);
				}
				width += lineExpand;

				// Unlike the main method, spaces pass this test and are stored as VChars.
				if(vCharID >= ' ')
				{
					float kerningAmount = 0;
					
					if(useKerning)
					{
						kerningAmount = vfMetrics.GetKerningAmount((uint) vCharLast, (uint) vCharID);
					}
					float vcharBBX = kerningAmount;
					float charExtentX = vfMetrics.GetCharWidthA(vCharID);
					vcharBBX += charExtentX;

					textLength += vcharBBX;

					// Translation
					Vector3 vec3Trans  = new Vector3(textLength, 0, 0);
					textLength += width;

					Matrix matTrans = Matrix.Translation(vec3Trans);

					// Add Chars to vChars Buffer
					VChar vChar = new VChar(
						vCharID, 0, 1.0f,
						charExtentX, vfMetrics.GetCharWidthB(vCharID), width, kerningAmount,
						0, letterHeight, lineHeight,
						foreColor, 0, vCharBufferStart, matTrans, true);

					vChars[vCharBufferStart++] = vChar;	// Add to BufferArray

					if(vCharLast < '!' && vCharID > ' ')	// wordCounter
					{
						vCharKernProp++;
					}
					vCharLast = vCharID;	// Set as old Char

				}
			} // for End

			// The box spans the full pen length horizontally and runs vertically from the descent
			// to ascent plus internal leading.
			Vector3 posCorner1 = new Vector3(0, (float) vfMetrics.OTMetric.macDescent, 0);
			Vector3 posCorner2 = new Vector3(textLength, letterHeight, 0);
			
			TextAttributes attributes = TextAttributes.Default;
			if (bidi)
				attributes |= TextAttributes.BiDi;
			if (rightToLeft)
				attributes |= TextAttributes.RTL;
			if (shaped)
				attributes |= TextAttributes.Complex;
				

			// Every stored glyph counts as one line's characters, so maxCharInLine equals the
			// glyph count.
			return new VText(vChars, vCharBufferStart, posCorner1, posCorner2, -lineHeight, vfIDs, attributes, Zalrafen.Text.VStringAlignment.Near, Zalrafen.Text.VerticalTextAlignment.FirstLine, vCharBufferStart, vCharKernProp);

		}


		#region Bidi Stuff

		/// <summary>
		/// Tokenizes the text, reverses word order within each line, greedily inserts breaks
		/// against maxWidth, reverses each new line back, and then rebuilds the characters and
		/// advances. Each inserted break gets an advance of -1.
		/// </summary>
		private bool WrapWordsRTL(string text, char[] chars, int[] advance, float[] wordLens, 
			float spaceLen, float maxWidth, 
			out char[] newChars, out int[] newAdvance)
		{
			if (text == null || text == "" || chars == null || advance == null) 
			{
				newChars = null;
				newAdvance = null;
				return false;
			}

			string[] sep = Seperate(text);
			ArrayList words = new ArrayList(sep);
			// One int[] per token, in the same order as sep, because both split on the same space
			// and line-feed rules.
			ArrayList wordAdvance = SeperateAdvance(chars, advance);
			int cnt = words.Count;

			// Width per token. wordLens holds only the words, so space and line-feed widths are
			// inserted at their token positions; this needs wordLens in the same word order as the
			// text.
			ArrayList tmp = new ArrayList(wordLens);	
			int i;
			for (i = 0; i < cnt; i ++) 
			{
				if (sep[i] == " ")
					tmp.Insert(i, spaceLen);
				else if (sep[i] == "\n")
					tmp.Insert(i, (float)0);
			}

			// separated text in lines, now reverse the order of the words in each line
			int m, j;
			bool useNonBreak;
			object ttmp;

			j = 0;
			i = 0;
			// Example of one pass: [A, " ", B, "\n", C] becomes [B, " ", A, "\n", C]. The loop
			// swaps token m with token i - (m - j) from the middle of the segment down to j.
			while (j < cnt) 
			{
				while (i < cnt && (string)words[i] != "\n")
					i ++;
				if (i == cnt)
					 i --;
				if (i == j && (string)words[i] == "\n")
				{
					j = i = i + 1;
					continue;
				}
				useNonBreak = false;
				if ((string)words[i] == "\n") 
				{
					i --;
					useNonBreak = true;
				}

				for (m = j + (i - j) / 2; m >= j; m --) 
				{
					ttmp = words[m];
					words[m] = words[i - (m - j)];
					words[i - (m - j)] = ttmp;

					ttmp = tmp[m];
					tmp[m] = tmp[i - (m - j)];
					tmp[i - (m - j)] = ttmp;

					ttmp = wordAdvance[m];
					wordAdvance[m] = wordAdvance[i - (m - j)];
					wordAdvance[i - (m - j)] = ttmp;
				}
				i ++;
				if (useNonBreak)
					i ++;
				j = i;
			}

			// now find the longest possible line
			int wLen = 0, wIdx = 0;
			float lineWidth = 0;
			// wLen indexes words and wIdx indexes tmp, which never receives the inserted breaks.
			// The ++ and -- steps keep them on the same token after each insertion.
			while (wLen < words.Count) 
			{
				if ((string)words[wLen] == "\n") 
				{
					lineWidth = 0;
					wIdx ++;
					wLen ++;
				}
				if (wIdx < tmp.Count)
					lineWidth += (float)tmp[wIdx ++];
				wLen ++;
				// if longer than allowed - wrap it - seperator (\n) between space and previous word
				if (lineWidth > maxWidth && ((string)words[wLen - 1] == " " || (wLen > 1 && (string)words[wLen - 2] != "\n"))) 
				{
					if ((string)words[wLen - 1] == " ") 
					{
						words.Insert(wLen, "\n");
						wordAdvance.Insert(wLen, new int[] {-1});
						wIdx ++;
						wLen ++;
					}
					else 
					{
						words.Insert(wLen - 1, "\n");
						wordAdvance.Insert(wLen - 1, new int[] {-1});
					}
					lineWidth = 0;
					wIdx --;
				}
			}
			// go an turn one more time - text changed
			cnt = words.Count;

			// Reverses each line back into display order; tmp is not swapped because the widths
			// are no longer needed.
			j = 0;
			i = 0;
			while (j < cnt) 
			{
				while (i < cnt && (string)words[i] != "\n")
					i ++;
				if (i == cnt)
					i --;
				if (i == j && (string)words[i] == "\n")
				{
					j = i = i + 1;
					continue;
				}
				useNonBreak = false;
				if ((string)words[i] == "\n") 
				{
					i --;
					useNonBreak = true;
				}

				for (m = j + (i - j) / 2; m >= j; m --) 
				{
					ttmp = words[m];
					words[m] = words[i - (m - j)];
					words[i - (m - j)] = ttmp;

					ttmp = wordAdvance[m];
					wordAdvance[m] = wordAdvance[i - (m - j)];
					wordAdvance[i - (m - j)] = ttmp;

				}
				i ++;
				if (useNonBreak)
					i ++;
				j = i;
			}

			string joinString = "";
			for (i = 0; i < cnt; i ++) 
			{
				joinString += (string)words[i];
			}

			newChars = joinString.ToCharArray();
			newAdvance = new int[newChars.Length];

			// Flattens the per-token advance arrays in final token order, so newAdvance stays
			// index-aligned with newChars.
			int runLength = 0;
			for (i = 0; i < cnt; i ++) 
			{
				int[] wordAdv = (int[])wordAdvance[i];
				for (int k = 0; k < wordAdv.Length; k++)
				{
					newAdvance[runLength++] = wordAdv[k];
				}
			}
			return true;
		}

		/// <summary>
		/// Classifies each token's direction. Spaces do not change prevCtxt, so direction carries
		/// across them, while a line feed resets it. Tokens that get no script analysis keep the
		/// default LTR value; both out arrays are set to null.
		/// </summary>
		private bool WrapWordsBiDi(string text, char[] chars, int[] advance, float[] wordLens,
			float spaceLen, float maxWidth, bool baseIsLTR,
			out char[] newChars, out int[] newAdvance)
		{

			if (text == null || text == "" || chars == null || advance == null) 
			{
				newChars = null;
				newAdvance = null;
				return false;
			}

			string[] sep = Seperate(text);
			int cnt = sep.Length;
			DirectionContext[] ctxt = new  DirectionContext[cnt];
			DirectionContext prevCtxt = DirectionContext.CR;
			SCRIPT_ANALYSIS[] scriptAnalysis = null;

			for (int i = 0; i < cnt; i ++)
			{
				if (sep[i] == " ")
					ctxt[i] = DirectionContext.Space;
				else if (sep[i] == "\n")
				{
					ctxt[i] = DirectionContext.CR;
					prevCtxt = ctxt[i];
				}
				else 
				{
					scriptAnalysis = VScript.AnalyseScript(sep[i]);
					if (scriptAnalysis != null && scriptAnalysis.Length > 0)
					{
						bool layoutRTL = (scriptAnalysis[0]).LayoutRTL;
						if (layoutRTL == true)
						{
							if (prevCtxt == DirectionContext.RTL)
							{
								ctxt[i] = DirectionContext.RTL;
							}
							else if (prevCtxt == DirectionContext.RTLPseudo) 
							{
								ctxt[i] = DirectionContext.RTL;
								ctxt[i - 1] = DirectionContext.RTL;
							}
							else
							{
								ctxt[i] = DirectionContext.RTLPseudo;
							}
						}
						else
						{
							ctxt[i] = DirectionContext.LTR;
						}
					}
					prevCtxt = ctxt[i];
				}
			}

			newChars = null;
			newAdvance = null;
			return true;
		}
		#endregion Bidi Stuff

		/// <summary>
		/// Word mode breaks at token boundaries using the precomputed word widths. Character mode
		/// measures each character with kerning and breaks between characters.
		/// </summary>
		private bool WrapWordsLTR(
			string text, char[] chars, VFontMetrics vfMetrics, Zalrafen.Text.WrapType wrapping,
			float[] wordLens, float spaceExpand,
			float maxWidth, Zalrafen.Text.MonospaceType monospace, float monospaceValue, 
			out char[] newChars)
		{
			if (text == null || text == "" || chars == null || chars.Length == 0) 
			{
				newChars = null;
				return false;
			}

			// figure some stuff out
			float spaceLen = vfMetrics.GetCharWidth((uint) 32, monospace, monospaceValue) + spaceExpand;

			if(wrapping == Zalrafen.Text.WrapType.Word)
			{
				ArrayList words = new ArrayList(Seperate(text));
				int tokens = words.Count;

				int pos = 0, len = 0;
				float lineWidth = 0;
				string txt;

				// After a break before a word, --len makes the same width be added again when that
				// word is read on the new line.
				while (pos < words.Count) 
				{
					txt = (string)words[pos ++];
					if (txt == "\n") 
						lineWidth = 0;
					else if (txt == " ")
						lineWidth += spaceLen;
					else if (len < wordLens.Length)
						lineWidth += wordLens[len ++];
					if (lineWidth > maxWidth) 
					{
						if (txt == " ") 
						{
							words.Insert(pos, "\n");
							++pos;
						}
						else 
						{
							words.Insert(pos - 1, "\n");
							--len;
						}
						lineWidth = 0;
					}
				}

				string joinString = "";
				tokens = words.Count;
				for (int i = 0; i < tokens; i ++) 
				{
					joinString += (string)words[i];
				}
				newChars = joinString.ToCharArray();
				return true;
			}
			else
			{
				ArrayList words = new ArrayList(chars);

				int pos = 0;
				float lineWidth = 0;
				char txt;
				char lastTxt = (char) 0;
				// True at the start of each line. An overflow then means a single character is
				// wider than maxWidth, which aborts the wrap.
				bool useNonBreak = true;
				while (pos < words.Count) 
				{
					txt = (char) words[pos ++];

					if (txt == '\n') 
					{
						lineWidth = 0;
						useNonBreak = true;
					}
					else if (txt == ' ')
						lineWidth += spaceLen;
					else 
						lineWidth += vfMetrics.GetCharWidth((uint) txt, monospace, monospaceValue) 
							+ vfMetrics.GetKerningAmount(lastTxt, txt, monospace, monospaceValue) + spaceExpand;
					if (lineWidth > maxWidth) 
					{
						if (useNonBreak)
							break;
						if (txt == ' ') 
						{
							words.Insert(pos, '\n');
							++pos;
						}
						else 
						{
							words.Insert(pos - 1, '\n');
						}
						lineWidth = 0;
						useNonBreak = true;
					}
					else
						useNonBreak = false;
					lastTxt = txt;
				}
				// Reached only through that abort; the caller then lays out no text.
				if (useNonBreak && pos < words.Count) 
				{
					newChars = null;
					return false;
				}

				newChars = (char[])words.ToArray(typeof(char));

				return true;
			}
		}
	
		#region Justify

		/// <summary>
		/// Returns one offset per space, in text order, for the main loop to add. Example: maxWidth
		/// 100, "ab cd ef" with 20-wide words and spaceLen 5: lineWidth is 70 and x ends at 2, so
		/// each of the two spaces gets (100 - 70) / 2 = 15 extra.
		/// </summary>
		private float[] GetJustifyOffsets( char[] text, float[] wordLens, float spaceLen, float maxWidth) 
		{
			if (text == null || text.Length == 0 || wordLens == null || wordLens.Length == 0 || maxWidth <= 0) 
			{
				return null;			
			}

			// 0 = inital space, 1 = norm. space, 2 = expand space, -1 = eol
			ArrayList spaceSeq = new ArrayList(wordLens.Length * 2);
			ArrayList spaceSeq2 = new ArrayList();
			int numCh = text.Length;
			int x,y;
			int pos1 = 0;
			float lineWidth = 0;
			int wordIdx = 0;
			bool checkBackW2L = false;

			while (pos1 < numCh) 
			{
				lineWidth = 0;
				x = 0; y = 0;

				// reset lineSeq
				spaceSeq2.Clear();
				checkBackW2L = false;

				while (pos1 < numCh) 
				{
					// line finsihed
					if (text[pos1] == '\n')
					{
						// minus last space
						if (pos1 > 0) 
						{
							if (checkBackW2L)
							{
								// line finishes, last char was not a space!
								if (text[pos1 - 1] != ' ') 
								{
									lineWidth += wordLens[wordIdx];
									wordIdx ++;
									x ++;
								}
								else
								{
									lineWidth -= y * spaceLen;
									spaceSeq2.RemoveRange(spaceSeq2.Count - y, y);
									for (int i = 0; i < y; i ++) 
										spaceSeq2.Add(-1);
								}
							}
						}

						checkBackW2L = false;
						++pos1;
						break;
					}
					// start or spaces within words
					else if (text[pos1] == ' ')
					{
						// space after expandable word
						if (pos1 > 0 && text[pos1 - 1] != '\n' && text[pos1 - 1] != ' ') 
						{
							spaceSeq2.Add(2);
							lineWidth += wordLens[wordIdx];
							wordIdx ++;
							x ++;
						}
						// start spaces are not expandable
						if (checkBackW2L)
						{
							// space = inital space
							if (pos1 > 0 && text[pos1 - 1] == ' ')
								spaceSeq2.Add(0);

							lineWidth += spaceLen;
							y ++;
						}
						else
						{
							spaceSeq2.Add(-1);
						}
						++pos1;
					}
					else 
					{
						checkBackW2L = true;
						y = 0;
						++pos1;
					}
				}

				// line of words
				if (checkBackW2L == true && x > 0)
				{
					if (text[pos1 - 1] != ' ') 
					{
						lineWidth += wordLens[wordIdx];
						wordIdx ++;
						x ++;
					}
					else
					{
						// sychro text/seq
						lineWidth -= y * spaceLen;
						spaceSeq2.RemoveRange(spaceSeq2.Count - y, y);
						for (int i = 0; i < y; i ++) 
							spaceSeq2.Add(-1);
					}
				}

				// output for indizes
				x --;

				if (spaceSeq2.Count > 0) 
				{
					int curSpace = 0, spaceCnt = spaceSeq2.Count;
					float normIncrease = 0;

					if (x > 0) 
						normIncrease = ((float)maxWidth - lineWidth) / (float) x;

					for (int i = 0; i < spaceCnt; i ++) 
					{
						curSpace = (int) spaceSeq2[i];
						if (curSpace == -1) 
							spaceSeq.Add((float) -spaceLen);
						else if (curSpace == 0)
							spaceSeq.Add((float) 0);
						else if (curSpace == 1)
							spaceSeq.Add((float) spaceLen);
						else if (curSpace == 2)
							spaceSeq.Add((float) normIncrease);
					}
				}
			}
			return (float[])spaceSeq.ToArray(typeof (float));
		}
		#endregion Justify

		#region WordLength

		/// <summary>
		/// Returns the words pre-calc width
		/// </summary>
		/// <param name="text"></param>
		/// <returns>max-width of all words</returns>
		float GetMaxWordLength( VFontMetrics vfMetrics, string text, float chrSpaceExpand, bool useKerning, 
			Zalrafen.Text.MonospaceType monospace, float monospaceValue, out float[] wordLengths ) 
		{
			float maxL = 0;
			float cL = 0;
			string[] words = Tokenize(text, ' ', '\r', '\n');
			int tokens = words.Length;

			wordLengths = new float[tokens];

			if ( (int)monospace == 0) 
			{
				for (int i = 0; i < tokens; i ++) 
				{
					cL = PreCalcWordLength(vfMetrics, words[i], chrSpaceExpand, useKerning);
					wordLengths[i] = cL;
					if (cL > maxL) 
						maxL = cL;
				}
			} 
			else 
			{
				for (int i = 0; i < tokens; i ++) 
				{
					cL = PreCalcWordLengthMonospace(vfMetrics, words[i], chrSpaceExpand, useKerning, monospace, monospaceValue);
					wordLengths[i] = cL;
					if (cL > maxL) 
						maxL = cL;
				}
			}
			return maxL;
		}

		/// <summary>
		/// Sum over characters of width, optional kerning against the previous character, and
		/// chrSpaceExpand. Example: widths 10 and 12 with expand 1 give 24.
		/// </summary>
		float PreCalcWordLength( VFontMetrics vfMetrics, string text, float chrSpaceExpand , bool useKerning) 
		{
			float totalL = 0;
			float charW = 0;

			char[] chars = text.ToCharArray();
			int numChars = chars.Length;

			char c, prev = (char) 0;

			// Pre-calculate the length for the word
			for (int i = 0; i < numChars; i ++) 
			{
				c = chars[i];
				charW = vfMetrics.GetCharWidth((uint) c);
				if (useKerning) 
					charW += vfMetrics.GetKerningAmount(prev, c);

				// expand to next charachter for smoothness
				totalL += charW + chrSpaceExpand;
				prev = c;
			}
			return totalL;
		}

		/// <summary>
		/// DigitsOnly gives digits the fixed monospaceValue and measures other characters
		/// proportionally; other monospace types fix every character. Kerning only tracks
		/// characters from the proportional branch.
		/// </summary>
		private float PreCalcWordLengthMonospace( VFontMetrics vfMetrics, string text, 
			float chrSpaceExpand, bool useKerning, Zalrafen.Text.MonospaceType monospace, float monospaceValue) 
		{
			if ( (int) monospace == 0) 
				return PreCalcWordLength(vfMetrics, text, chrSpaceExpand, useKerning);

			float totalL = 0;
			float charW = 0;

			char[] chars = text.ToCharArray();
			int numChars = chars.Length;

			char c, prev = (char) 0;

			// Pre-calculate the length for the word
			for (int i = 0; i < numChars; i ++) 
			{
				c = chars[i];
				if (!char.IsDigit(c) && monospace == Zalrafen.Text.MonospaceType.DigitsOnly) 
				{
					charW = vfMetrics.GetCharWidth((uint) c);
					if (useKerning) 
						charW += vfMetrics.GetKerningAmount(prev, c);

					// expand to next charachter for smoothness
					totalL += charW + chrSpaceExpand;
					prev = c;
				} 
				else 
				{
					totalL += monospaceValue + chrSpaceExpand;
				}
			}
			return totalL;
		}

		#endregion WordLength

		#region Helper
		/// <summary>
		/// Tokenize remove all empty tokens (all sequences which are bigger than one delimiter)
		/// </summary>
		/// <param name="text"></param>
		/// <param name="seperators"></param>
		/// <returns></returns>
		internal static string[] Tokenize(string text, params char[] seperators) 
		{
			// remove all empty tokens
			string[] tmp = text.Split(seperators);
			int cnt = tmp.Length;
			int emptyCnt = 0;
			for (int i = 0; i < cnt; i ++)
				if (tmp[i].Length == 0)
					emptyCnt ++;
			string[] retS = new string[cnt - emptyCnt];
			emptyCnt = 0;
			for (int i = 0; i < cnt; i ++)
				if (tmp[i].Length != 0)
					retS[emptyCnt ++] = tmp[i];
			return retS;
		}

		/// <summary>
		/// Seperate the text into words and single space/linefeed tokens
		/// </summary>
		/// <param name="text"></param>
		/// <returns></returns>
		string[] Seperate(string text) 
		{
			ArrayList sep = new ArrayList();

			int tokens = text.Length;
			int istok = 0, pos = 0;

			// look for words
			while (pos < tokens) 
			{
				while (pos < tokens && text[pos] != ' ' && text[pos] != '\n') 
					pos ++;
				if (pos == tokens) 
				{
					sep.Add(text.Substring( istok, pos - istok));
					break;
				}
				if (pos > istok) 
					sep.Add(text.Substring(istok, pos - istok));
				sep.Add(text[pos].ToString());
				pos ++;
				istok = pos;
			}

			return (string[]) sep.ToArray(typeof(string));
		}

		/// <summary>
		/// Mirrors Seperate over chars, returning one advance array per token: a word's advances,
		/// or a single entry for a space or line feed.
		/// </summary>
		ArrayList SeperateAdvance( char[] chars, int[] advance) 
		{
			ArrayList seperated = new ArrayList();

			int[] temp = null;

			int len = chars.Length;
			int pos = 0, istok = 0, newLen = 0;
			// look for words
			while (pos < len) 
			{
				while (pos < len && chars[pos] != ' ' && chars[pos] != '\n') 
					pos ++;
				if (pos == len) 
				{
					newLen = 0;
					temp = new int[pos - istok];
					for (int i = istok; i < pos; i ++)
						temp[newLen ++] = advance[i];
					seperated.Add(temp);
					break;
				}
				if (pos > istok) 
				{
					newLen = 0;
					temp = new int[pos - istok];
					for (int i = istok; i < pos; i ++)
						temp[newLen ++] = advance[i];
					seperated.Add(temp);
				}
				seperated.Add(new int[]{advance[pos]});
				pos ++;
				istok = pos;
			}
			return seperated;
		}
		#endregion Helper
	}
}
