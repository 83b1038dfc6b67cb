using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Drawing;
using System.Drawing.Text;

using SlimDX;

namespace Zalrafen.Fonts
{
	public class VTextFormater
	{
		public enum DirectionContext
		{
			LTR,
			LTRPseudo,
			RTL,
			RTLPseudo,
			Space,
			CR
		}

		private VTextFormater()
		{
		}
#if !CAFE
		public static VText GetVTextShaped(string inputText, BlockText.TextPS PS)
		{
			VFontMetrics vfMetrics = PS.FontMetrics.Resource.FontMetrics;

			VStringAlignment LineAlignment = PS.LineAlignment;
			VerticalTextAlignment TextAlignment = PS.TextAlignment;
			float LineSpacing = PS.LineSpacing;
			float CharSpacing = PS.CharSpacing;
			bool Kerning = PS.Kerning;
			WrapType textWrap = PS.TextWrapping;
			float width = PS.Width;
			float height = PS.Height;
			BoundingBoxDefinition Boundigbox = PS.BBDefinition;
			bool rtl = PS.RightToLeft;
			MonospaceType monospace = PS.Monospace;
			float monospaceValue = (PS.MonospaceWidth * vfMetrics.OTMetric.TextMetrics.aveCharWidth) / 100f;
			char alignChar = PS.AlignCharacter;

			if (!vfMetrics.HasKerningPairs)
				Kerning = false;

			bool hasAlignAsChar = false, hasAlignChar = false;
			if (LineAlignment == VStringAlignment.Character)
				hasAlignAsChar = true;

			float alignCharPos = 0, maxTextMargin = 0, maxTextMarginRight = 0, realMaxWidth = 0;

			float charSpacingValue = CharSpacing / (VFont.VFONT_CHAR_SIZE_REF * 10f);

			float baseline = vfMetrics.OTMetric.macAscent + vfMetrics.OTMetric.TextMetrics.internalLeading;
			float vertAlignOffset = 0F;
			if (vfMetrics.OTMetric.macLineGap == 0)
				vertAlignOffset = -vfMetrics.OTMetric.TextMetrics.internalLeading;
			else if (vfMetrics.OTMetric.macLineGap == vfMetrics.OTMetric.TextMetrics.externalLeading)
			{
				if (vfMetrics.OTMetric.TextMetrics.externalLeading > vfMetrics.OTMetric.TextMetrics.internalLeading)
					vertAlignOffset = vfMetrics.OTMetric.TextMetrics.internalLeading;
				else
					vertAlignOffset = -(float)vfMetrics.OTMetric.macLineGap;
			}

			baseline += vertAlignOffset;

			float baseToBase = (vfMetrics.OTMetric.macAscent - vfMetrics.OTMetric.macDescent + vfMetrics.OTMetric.macLineGap) * LineSpacing;

			float charSpace = vfMetrics.GetCharWidth(32, monospace, monospaceValue) + charSpacingValue;

			float xPos = 0F;

			float vertAlignOffsetY = 0f;
			if (TextAlignment == VerticalTextAlignment.Top)
				vertAlignOffsetY = -baseline;
			float vertAlignOffsetYold = vertAlignOffsetY;


			int start = 0;
			int widthCharCount = 0;



			int wordCount = 0;

			int lineIndex = -1;




			if (inputText.IndexOf("\t") > -1)
				inputText = inputText.Replace("\t", "          ");

			inputText = inputText.Replace("\r\n", "\n");

			string processed_text;
			int[] Advance;

			bool hasComplexScript, hasBiDi, RTL;

			WrapType textWrapping = textWrap;

			bool useSCRIPTFunctions = VScript.ShapeText(inputText, vfMetrics, rtl, out processed_text, out Advance, out hasBiDi, out RTL, out hasComplexScript);

			string textToWork;
			if (useSCRIPTFunctions)
				textToWork = processed_text;
			else
				textToWork = inputText;

			List<VResFontMetrics> vfm = new List<VResFontMetrics>(1);
			vfm.Add((VResFontMetrics)PS.FontMetrics);

			int charId = 0, lineNumber = 0;


			width /= VFont.VFONT_CHAR_SIZE_REF;
			height /= VFont.VFONT_CHAR_SIZE_REF;

			float[] wordLens = null;
			float maxWordLength = 0;
			if (width > 0)
			{
				if (textWrap == WrapType.Word)
					maxWordLength = GetMaxWordLength(vfMetrics, ref textToWork, charSpacingValue, Kerning, monospace, monospaceValue,
						width, out wordLens);
				else
					maxWordLength = GetMaxWordLength(vfMetrics, ref textToWork, charSpacingValue, Kerning, monospace, monospaceValue,
						Single.MaxValue, out wordLens);
			}

#region New Static Bounding Box Calculation
			Vector3 bbOffset = Zalrafen.Kernel.Gfx.Vector3Ex.Empty;
			Vector3 bbSize = Zalrafen.Kernel.Gfx.Vector3Ex.Empty;
			bool bbProvidesLocalBounds = false;
			if (width > 0 || height > 0)
			{
				if (Boundigbox == BoundingBoxDefinition.Static && !hasAlignAsChar)
				{
					bbProvidesLocalBounds = true;
					bbOffset = new Vector3(0, -height, 0f);
					bbSize = new Vector3(width, 0f, 0f);
					if (LineAlignment == VStringAlignment.Center)
					{
						bbOffset.X = -width / 2;
						bbSize.X = width / 2;
					}
					else if (LineAlignment == VStringAlignment.Far || (rtl && LineAlignment == VStringAlignment.Justify))
					{
						bbOffset.X = -width;
						bbSize.X = 0;
					}
				}
			}
#endregion


			if (((maxWordLength > width) && (width > 0) && (textWrap == WrapType.Word)) || ((baseToBase > height) && (height > 0)))
				return new VText(bbOffset, bbSize, vfm);

			char[] chars = textToWork.ToCharArray();
			int charCount = chars.Length;
			VChar[] newChars = new VChar[charCount];

			char lastCharVis = '\0';


			if (width > 0)
			{
				if (rtl && hasComplexScript)
				{
					if (!WrapWordsRTL(textToWork, chars, Advance, useSCRIPTFunctions, wordLens, charSpace,
						width, out chars, out Advance))
						chars = new char[0];
				}
				else if (!WrapWordsLTR(textToWork, chars, Advance, Kerning, useSCRIPTFunctions, vfMetrics, textWrapping, wordLens, charSpacingValue,
					width, monospace, monospaceValue, out chars, out Advance))
					chars = new char[0];

				charCount = chars.Length;
			}

			float[] justifyOffsets = null;
			int j_offsetIndex = 0;
			bool useJustifyOffset = false;
			if (LineAlignment == VStringAlignment.Justify)
			{
				if (width > 0)
				{
					if (textWrapping == WrapType.Character || rtl)
					{
						string wrappedText = new string(chars);
						if (textWrapping == WrapType.Word)
							GetMaxWordLength(vfMetrics, ref wrappedText, charSpacingValue, Kerning, monospace, monospaceValue,
							width, out wordLens);
						else
							GetMaxWordLength(vfMetrics, ref wrappedText, charSpacingValue, Kerning, monospace, monospaceValue,
							Single.MaxValue, out wordLens);
						chars = wrappedText.ToCharArray();
					}
					justifyOffsets = GetJustifyOffsets(chars, wordLens, charSpace, width);
					if (justifyOffsets != null && justifyOffsets.Length > 0)
						useJustifyOffset = true;
				}
			}

			for (int i = 0; i < charCount; i++)
			{
				char c = chars[i];

				vfMetrics.GetCharWidthA_B_BC(c, monospace, monospaceValue, out float A, out float B, out float BC);
				if ((B == 0) && (c != '\n') && (c != '\r'))
				{
					c = ' ';
					BC = vfMetrics.GetCharWidthBC(c, monospace, monospaceValue);
				}
				//check is to avoid to count control characters than\newly inserted whitspaces
				if (useSCRIPTFunctions && Advance[i] == 0)
					B = BC = 0f;


				if ((hasAlignAsChar) && (c == alignChar) && (!hasAlignChar))
				{
					hasAlignChar = true;
					alignCharPos = xPos + A + (B / 2);
					if (Kerning)
						alignCharPos += vfMetrics.GetKerningAmount(lastCharVis, c, monospace, monospaceValue);
				}

				if (c > ' ')
				{
					lineIndex++;

					//A can be negative in which case the char image needs to be moved
					//we subtract the negative value from the horizontal position, so the charimage will be moved left.
					//A needs to be added to the bounding box width - further down
					float xOverhang = A;

					if (Kerning)
						xOverhang += vfMetrics.GetKerningAmount(lastCharVis, c, monospace, monospaceValue);

					if (useSCRIPTFunctions && Advance[i] == 0)
						xOverhang = 0f;


					xPos += xOverhang;
					Vector3 matPos = new Vector3(xPos, vertAlignOffsetY, 0);
					xPos += BC + charSpacingValue;

					Matrix mat = Matrix.Translation(matPos);
					newChars[charId++] = new VChar(
						c, 0, B, BC, baseline, baseToBase,
						System.Drawing.Color.Empty,
						lineNumber, lineIndex, mat, true);

					//save the char to calculate kerning pairs
					lastCharVis = c;
				}
				else if (c == ' ')
				{
					if (lastCharVis > ' ')
						wordCount++;
					lineIndex++;
					xPos += charSpace;
					lastCharVis = c;

					/// need additional width setting if the word is longer then the bounding box,
					/// but for justify only:
					/// first, test for next, and end of line
					///	Second, if both are found, remember the gap for this line. The arrays justifyOffsets[] contains
					///		the value for the gap for each line.
					///	Third: - add the separation value, to xPos.
					if (useJustifyOffset)
					{
						if ((j_offsetIndex < justifyOffsets.Length) && (justifyOffsets[j_offsetIndex] != 0))
						{
							xPos += justifyOffsets[j_offsetIndex];
						}
						j_offsetIndex++;
					}
				}
				else if ((c == '\n') || (c == '\r'))
				{
					if (useJustifyOffset && (lastCharVis == ' ') && (Boundigbox == BoundingBoxDefinition.Dynamic))
					{
						xPos += charSpace;
					}

					//correct the chars that produce overhang at the end of a line
					if (monospace == MonospaceType.Off)
						xPos -= vfMetrics.GetCharWidthC(lastCharVis, monospace, monospaceValue) + charSpacingValue;

					if (xPos > realMaxWidth)
					{
						realMaxWidth = xPos;
						widthCharCount = lineIndex + 1;
					}

					if ((LineAlignment == VStringAlignment.Far) || (rtl && (LineAlignment == VStringAlignment.Justify)))
					{
						for (int m = start; m < charId; m++)
							newChars[m].MovePositionX(-xPos);
					}
					else if (LineAlignment == VStringAlignment.Center)
					{
						xPos /= 2.0f;
						for (int m = start; m < charId; m++)
							newChars[m].MovePositionX(-xPos);
					}
					else if (hasAlignAsChar)
					{
						float localAlignCharPos = 0;
						if (hasAlignChar)
							localAlignCharPos = alignCharPos;
						else
							localAlignCharPos = xPos / 2;

						for (int m = start; m < charId; m++)
							newChars[m].MovePositionX(-localAlignCharPos);
						if (localAlignCharPos > maxTextMargin)
							maxTextMargin = localAlignCharPos;
						if (xPos - localAlignCharPos > maxTextMarginRight)
							maxTextMarginRight = xPos - localAlignCharPos;
					}

					if ((lastCharVis > ' ') && (textWrapping != WrapType.Character))
						wordCount++;

					lineNumber++;
					vertAlignOffsetY -= baseToBase;

					xPos = 0f;
					lastCharVis = '\0';

					start = charId;
					lineIndex = -1;

					hasAlignChar = false;

					if (height > 0)
					{
						float dummy = -vertAlignOffsetY + vertAlignOffsetYold + baseToBase;
						if (dummy > height)
						{
							vertAlignOffsetY += baseToBase;

							break;
						}
					}
				}
			}

			if ((chars.Length > 0) && (start != charId))
			{
				if (lastCharVis > ' ')
					wordCount++;

				if (monospace == MonospaceType.Off)
					xPos -= vfMetrics.GetCharWidthC(lastCharVis, monospace, monospaceValue) + charSpacingValue;

				if (xPos > realMaxWidth)
				{
					realMaxWidth = xPos;
					widthCharCount = lineIndex + 1;
				}

				if ((LineAlignment == VStringAlignment.Far) || (rtl && (LineAlignment == VStringAlignment.Justify)))
				{
					for (int i = start; i < charId; i++)
						newChars[i].MovePositionX(-xPos);
				}
				else if (LineAlignment == VStringAlignment.Center)
				{
					xPos /= 2.0f;
					for (int i = start; i < charId; i++)
						newChars[i].MovePositionX(-xPos);
				}
				else if (hasAlignAsChar)
				{
					float localAlignCharPos = 0;
					if (hasAlignChar)
						localAlignCharPos = alignCharPos;
					else
						localAlignCharPos = xPos / 2;

					for (int i = start; i < charId; i++)
						newChars[i].MovePositionX(-localAlignCharPos);
					if (localAlignCharPos > maxTextMargin)
						maxTextMargin = localAlignCharPos;
					if (xPos - localAlignCharPos > maxTextMarginRight)
						maxTextMarginRight = xPos - localAlignCharPos;
				}
			}


#region New Dynamic Bounding Box Results
			if (!bbProvidesLocalBounds)
			{
				float bbAdjustment = vfMetrics.OTMetric.macDescent - vfMetrics.OTMetric.macLineGap + vfMetrics.OTMetric.TextMetrics.internalLeading + vertAlignOffset;
				bbOffset = new Vector3(0f, vertAlignOffsetY + bbAdjustment, 0f);
				bbSize = new Vector3(realMaxWidth, 0f, 0f);
				if ((LineAlignment == VStringAlignment.Far) || (rtl && (LineAlignment == VStringAlignment.Justify)))
				{
					bbOffset = new Vector3(-realMaxWidth, vertAlignOffsetY 
						+ bbAdjustment,
						0);
					bbSize = new Vector3(0, 0f, 0f);
				}
				else if (LineAlignment == VStringAlignment.Center)
				{
					bbOffset = new Vector3(-realMaxWidth / 2, vertAlignOffsetY +bbAdjustment, 0);
					bbSize = new Vector3(realMaxWidth / 2, 0f, 0f);
				}
				else if (hasAlignAsChar)
				{
					bbOffset = new Vector3(-maxTextMargin,vertAlignOffsetY + bbAdjustment, 0);
					bbSize = new Vector3(maxTextMarginRight, 0f, 0f);
				}

				if (TextAlignment != VerticalTextAlignment.Top)
					bbSize.Y += vfMetrics.OTMetric.macAscent + vfMetrics.OTMetric.TextMetrics.internalLeading;
			}
			else
			{
				if (TextAlignment != VerticalTextAlignment.Top)
				{
					bbOffset.Y += vfMetrics.OTMetric.macAscent + vfMetrics.OTMetric.TextMetrics.internalLeading;
					bbSize.Y += vfMetrics.OTMetric.macAscent + vfMetrics.OTMetric.TextMetrics.internalLeading;
				}
			}
#endregion

			TextAttributes formatAttrs = TextAttributes.Default;
			if (hasBiDi)
				formatAttrs |= TextAttributes.BiDi;
			if (rtl)
				formatAttrs |= TextAttributes.RTL;
			if (useSCRIPTFunctions)
				formatAttrs |= TextAttributes.Complex;

			VText rv = new VText(newChars, charId, bbOffset, bbSize, vertAlignOffsetY - baseToBase, vfm, formatAttrs, LineAlignment, TextAlignment, widthCharCount, wordCount, false);

			if (TextAlignment == VerticalTextAlignment.LastLine)
				rv.MoveAllCharsVertical(-vertAlignOffsetY);
			else if (TextAlignment == VerticalTextAlignment.Bottom)
				rv.MoveAllCharsVertical(-(vertAlignOffsetY - (baseToBase - (baseline * LineSpacing))));
			else if (TextAlignment == VerticalTextAlignment.Center)
				rv.MoveAllCharsVertical(((-vertAlignOffsetY) - vfMetrics.OTMetric.macDescent - vfMetrics.OTMetric.macAscent) / 2f);

			return rv;
		}

		public static VText GetVTextShaped(CharEnriched[] inputText, BlockTextEnriched.TextAdvPS PS)
		{
			int nrOfFonts = PS.FontMetrices.Length;

			VStringAlignment LineAlignment = PS.LineAlignment;
			VerticalTextAlignment TextAlignment = PS.TextAlignment;
			float LineSpacing = PS.LineSpacing;
			float CharSpacing = PS.CharSpacing;
			bool Kerning = PS.Kerning;
			WrapType textWrap = PS.TextWrapping;
			float width = PS.Width;
			float height = PS.Height;
			BoundingBoxDefinition Boundigbox = PS.BBDefinition;
			bool rtl = PS.RightToLeft;
			MonospaceType monospace = PS.Monospace;
			char alignChar = PS.AlignCharacter;

			VFontMetrics[] vfMetrices = new VFontMetrics[nrOfFonts];
			for (int i = 0; i < nrOfFonts; i++)
			{
				if (PS.FontMetrices[i].Resource == null || PS.FontMetrices[i].Resource.FontMetrics == null)
					throw new Exception("Missing Font Metrics");
				vfMetrices[i] = PS.FontMetrices[i].Resource.FontMetrics;
			}

			float monospaceValue = PS.MonospaceWidth * vfMetrices[0].OTMetric.TextMetrics.aveCharWidth / 100f;
			for (int i = 1; i < nrOfFonts; i++)
				monospaceValue += PS.MonospaceWidth * vfMetrices[i].OTMetric.TextMetrics.aveCharWidth / 100f;
			monospaceValue /= nrOfFonts;

			bool hasAlignAsChar = false, hasAlignChar = false;
			if (LineAlignment == VStringAlignment.Character)
				hasAlignAsChar = true;

			float alignCharPos = 0, maxTextMargin = 0, maxTextMarginRight = 0, realMaxWidth = 0;

			float charSpacingValue = CharSpacing / (VFont.VFONT_CHAR_SIZE_REF * 10f);

			float baseToBase, ascent, descent, baseline, vertAlignOffset,lineGap, internalLeading;
			GetFontHeightParams(vfMetrices, out baseToBase, out baseline, out vertAlignOffset,
				out ascent, out descent, out lineGap, out internalLeading);

			baseToBase *= LineSpacing;

			float[] charWidths = new float[nrOfFonts];
			for (int i = 0; i < nrOfFonts; i++)
			{
				charWidths[i] = vfMetrices[i].GetCharWidth(32, monospace, monospaceValue) + charSpacingValue;
			}

			float xPos = 0F;

			float vertAlignOffsetY = 0f;
			if (TextAlignment == VerticalTextAlignment.Top)
				vertAlignOffsetY = -baseline;
			float vertAlignOffsetYold = vertAlignOffsetY;


			int start = 0;
			int widthCharCount = 0;
			int lastCharFontIndexVis = 0;



			int wordCount = 0;

			int lineIndex = -1;


			char altTabChar = '\t';
			int altTabCharPos = CharEnriched.IndexOf(inputText, altTabChar);
			if (altTabCharPos > -1)
			{
				int newFontIndex = inputText[altTabCharPos].FontIndex;
				CharEnriched[] altTabCharEnriched = new CharEnriched[10];
				for (int i = 0; i < 10; i++)
					altTabCharEnriched[i] = new CharEnriched(' ', newFontIndex, System.Drawing.Color.White);
				inputText = CharEnriched.Replace(inputText, new CharEnriched[] { inputText[altTabCharPos] }, altTabCharEnriched);
			}

			inputText = CharEnriched.Replace(inputText, new CharEnriched[] { new CharEnriched('\r'), new CharEnriched('\n') }, new CharEnriched[] { new CharEnriched('\n') });




			int[] Advance;

			bool hasComplexScript, hasBiDi, RTL;

			WrapType textWrapping = textWrap;

			bool useSCRIPTFunctions = VScript.ShapeText(inputText, vfMetrices, rtl, out CharEnriched[] processed_text, out Advance, out hasBiDi, out RTL, out hasComplexScript);

			CharEnriched[] textToWork;
			if (useSCRIPTFunctions)
				textToWork = processed_text;
			else
				textToWork = inputText;

			List<VResFontMetrics> vfm = new List<VResFontMetrics>(nrOfFonts);
			for (int i = 0; i < nrOfFonts; i++)
				vfm.Add(PS.FontMetrices[i].Resource);

			int charId = 0, lineNumber = 0;


			width /= VFont.VFONT_CHAR_SIZE_REF;
			height /= VFont.VFONT_CHAR_SIZE_REF;

			float[] wordLens = null;
			float maxWordLength = 0;
			if (width > 0)
			{
				if (textWrap == WrapType.Word)
					maxWordLength = GetMaxWordLength(vfMetrices, ref textToWork, charSpacingValue, Kerning, monospace, monospaceValue,
						width, out wordLens);
				else
					maxWordLength = GetMaxWordLength(vfMetrices, ref textToWork, charSpacingValue, Kerning, monospace, monospaceValue,
						Single.MaxValue, out wordLens);
			}

			#region New Static Bounding Box Calculation
			Vector3 bbOffset = Zalrafen.Kernel.Gfx.Vector3Ex.Empty;
			Vector3 bbSize = Zalrafen.Kernel.Gfx.Vector3Ex.Empty;
			bool bbProvidesLocalBounds = false;
			if (width > 0 || height > 0)
			{
				if (Boundigbox == BoundingBoxDefinition.Static && !hasAlignAsChar)
				{
					bbProvidesLocalBounds = true;
					bbOffset = new Vector3(0, -height, 0f);
					bbSize = new Vector3(width, 0f, 0f);
					if (LineAlignment == VStringAlignment.Center)
					{
						bbOffset.X = -width / 2;
						bbSize.X = width / 2;
					}
					else if (LineAlignment == VStringAlignment.Far || (rtl && LineAlignment == VStringAlignment.Justify))
					{
						bbOffset.X = -width;
						bbSize.X = 0;
					}
				}
			}
			#endregion

			if (((maxWordLength > width) && (width > 0) && (textWrap == WrapType.Word)) || ((baseToBase > height) && (height > 0)))
				return new VText(bbOffset, bbSize, vfm);

			char lastCharVis = '\0';

			if (width > 0)
			{
				if (rtl && hasComplexScript)
				{
					if (!WrapWordsRTL(textToWork, Advance, useSCRIPTFunctions, wordLens, charWidths,
						width, out textToWork, out Advance))
						textToWork = new CharEnriched[0];
				}
				else if (!WrapWordsLTR(textToWork, Advance, Kerning, useSCRIPTFunctions, vfMetrices, textWrapping, wordLens, charSpacingValue,
					width, monospace, monospaceValue, out textToWork, out Advance))
					textToWork = new CharEnriched[0];
			}

			float[] justifyOffsets = null;
			int j_offsetIndex = 0;
			bool useJustifyOffset = false;
			if (LineAlignment == VStringAlignment.Justify)
			{
				if (width > 0)
				{
					if (textWrapping == WrapType.Character || rtl)
					{
						if (textWrapping == WrapType.Word)
							GetMaxWordLength(vfMetrices, ref textToWork, charSpacingValue, Kerning, monospace, monospaceValue,
							width, out wordLens);
						else
							GetMaxWordLength(vfMetrices, ref textToWork, charSpacingValue, Kerning, monospace, monospaceValue,
							Single.MaxValue, out wordLens);
					}
					justifyOffsets = GetJustifyOffsets(textToWork, wordLens, charWidths, width);
					if (justifyOffsets != null && justifyOffsets.Length > 0)
						useJustifyOffset = true;
				}
			}

			int charCount = textToWork.Length;
			VChar[] newChars = new VChar[charCount];

			char lastCharChr;
			int lastCharFontChar = 0;

			for (int i = 0; i < charCount; i++)
			{
				lastCharChr = textToWork[i].Char;
				lastCharFontChar = textToWork[i].FontIndex;
				if (lastCharFontChar < 0)
					lastCharFontChar = lastCharFontIndexVis;

				vfMetrices[lastCharFontChar].GetCharWidthA_B_BC(lastCharChr, monospace, monospaceValue,
					out float A, out float B, out float BC);
				if (B == 0 && lastCharChr != '\n' && lastCharChr != '\r')
				{
					lastCharChr = ' ';
					BC = vfMetrices[lastCharFontChar].GetCharWidthBC(lastCharChr, monospace, monospaceValue);
				}
				//check is to avoid to count control characters than\newly inserted whitspaces
				if (useSCRIPTFunctions && Advance[i] == 0)
					B = BC = 0f;


				if (hasAlignAsChar && lastCharChr == alignChar && !hasAlignChar)
				{
					hasAlignChar = true;
					alignCharPos = xPos + A + (B / 2);
					if (Kerning)
						alignCharPos += vfMetrices[lastCharFontChar].GetKerningAmount(lastCharVis, lastCharChr, monospace, monospaceValue);
				}

				if (lastCharChr > ' ')
				{
					lineIndex++;

					//A can be negative in which case the char image needs to be moved
					//we subtract the negative value from the horizontal position, so the charimage will be moved left.
					//A needs to be added to the bounding box width - further down
					float xOverhang = A;

					if (Kerning)
						xOverhang += vfMetrices[lastCharFontChar].GetKerningAmount(lastCharVis, lastCharChr, monospace, monospaceValue);

					if (useSCRIPTFunctions && Advance[i] == 0)
						xOverhang = 0;
					float incScale = textToWork[i].Scale;

					if (xOverhang != 0 && incScale != 1.0f)
						xOverhang *= incScale;

					xPos += xOverhang;
					Vector3 matPos = new Vector3(xPos, vertAlignOffsetY + textToWork[i].YOffset, 0);
					xPos += (BC + charSpacingValue) * incScale;

					Matrix mat = Matrix.Translation(matPos);
					if (incScale != 1.0f)
						mat = Matrix.Multiply(Matrix.Scaling(incScale, incScale, incScale), mat);

					newChars[charId++] = new VChar(
						lastCharChr, lastCharFontChar, B, BC, baseline, baseToBase,
						textToWork[i].Color,
						lineNumber, lineIndex, mat, true);

					//save the char to calculate kerning pairs
					lastCharVis = lastCharChr;
					lastCharFontIndexVis = lastCharFontChar;
				}
				else if (lastCharChr == ' ')
				{
					if (lastCharVis > ' ')
						wordCount++;
					lineIndex++;
					xPos += charWidths[lastCharFontChar] * textToWork[i].Scale;
					lastCharVis = lastCharChr;
					lastCharFontIndexVis = lastCharFontChar;

					/// need additional width setting if the word is longer then the bounding box,
					/// but for justify only:
					/// first, test for next, and end of line
					///	Second, if both are found, remember the gap for this line. The arrays justifyOffsets[] contains
					///		the value for the gap for each line.
					///	Third: - add the separation value, to xPos.
					if (useJustifyOffset)
					{
						if (j_offsetIndex < justifyOffsets.Length && justifyOffsets[j_offsetIndex] != 0)
						{
							xPos += justifyOffsets[j_offsetIndex];
						}
						j_offsetIndex++;
					}
				}
				else if ((lastCharChr == '\n') || (lastCharChr == '\r'))
				{
					if (useJustifyOffset && lastCharVis == ' ' && Boundigbox == BoundingBoxDefinition.Dynamic)
					{
						xPos += charWidths[lastCharFontChar];
					}

					//correct the chars that produce overhang at the end of a line
					if (monospace == MonospaceType.Off)
						xPos -= vfMetrices[lastCharFontChar].GetCharWidthC(lastCharVis, monospace, monospaceValue) + charSpacingValue;

					if (xPos > realMaxWidth)
					{
						realMaxWidth = xPos;
						widthCharCount = lineIndex + 1;
					}

					if ((LineAlignment == VStringAlignment.Far) || (rtl && (LineAlignment == VStringAlignment.Justify)))
					{
						for (int m = start; m < charId; m++)
							newChars[m].MovePositionX(-xPos);
					}
					else if (LineAlignment == VStringAlignment.Center)
					{
						xPos /= 2.0f;
						for (int m = start; m < charId; m++)
							newChars[m].MovePositionX(-xPos);
					}
					else if (hasAlignAsChar)
					{
						float localAlignCharPos = 0;
						if (hasAlignChar)
							localAlignCharPos = alignCharPos;
						else
							localAlignCharPos = xPos / 2;

						for (int m = start; m < charId; m++)
							newChars[m].MovePositionX(-localAlignCharPos);
						if (localAlignCharPos > maxTextMargin)
							maxTextMargin = localAlignCharPos;
						if (xPos - localAlignCharPos > maxTextMarginRight)
							maxTextMarginRight = xPos - localAlignCharPos;
					}

					if ((lastCharVis > ' ') && (textWrapping != WrapType.Character))
						wordCount++;

					lineNumber++;
					vertAlignOffsetY -= baseToBase;

					xPos = 0f;
					lastCharVis = '\0';
					lastCharFontIndexVis = lastCharFontChar;

					start = charId;
					lineIndex = -1;

					hasAlignChar = false;

					if (height > 0)
					{
						float dummy = -vertAlignOffsetY + vertAlignOffsetYold + baseToBase;
						if (dummy > height)
						{
							vertAlignOffsetY += baseToBase;

							break;
						}
					}
				}
			}

			if (textToWork.Length > 0 && start != charId)
			{
				if (lastCharVis > ' ')
					wordCount++;

				if (monospace == MonospaceType.Off)
					xPos -= vfMetrices[lastCharFontChar].GetCharWidthC(lastCharVis, monospace, monospaceValue) + charSpacingValue;

				if (xPos > realMaxWidth)
				{
					realMaxWidth = xPos;
					widthCharCount = lineIndex + 1;
				}

				if ((LineAlignment == VStringAlignment.Far) || (rtl && (LineAlignment == VStringAlignment.Justify)))
				{
					for (int i = start; i < charId; i++)
						newChars[i].MovePositionX(-xPos);
				}
				else if (LineAlignment == VStringAlignment.Center)
				{
					xPos /= 2.0f;
					for (int i = start; i < charId; i++)
						newChars[i].MovePositionX(-xPos);
				}
				else if (hasAlignAsChar)
				{
					float localAlignCharPos = 0;
					if (hasAlignChar)
						localAlignCharPos = alignCharPos;
					else
						localAlignCharPos = xPos / 2;

					for (int i = start; i < charId; i++)
						newChars[i].MovePositionX(-localAlignCharPos);
					if (localAlignCharPos > maxTextMargin)
						maxTextMargin = localAlignCharPos;
					if (xPos - localAlignCharPos > maxTextMarginRight)
						maxTextMarginRight = xPos - localAlignCharPos;
				}
			}


			#region New Dynamic Bounding Box Results
			if (!bbProvidesLocalBounds)
			{
				float bbAdjustment = descent - (lineGap - internalLeading) + vertAlignOffset;
				bbOffset = new Vector3(0f, vertAlignOffsetY + bbAdjustment, 0f);
				bbSize = new Vector3(realMaxWidth, 0f, 0f);
				if (LineAlignment == VStringAlignment.Far || (rtl && LineAlignment == VStringAlignment.Justify))
				{
					bbOffset = new Vector3(-realMaxWidth, vertAlignOffsetY + bbAdjustment,
						0);
					bbSize = new Vector3(0, 0f, 0f);
				}
				else if (LineAlignment == VStringAlignment.Center)
				{
					bbOffset = new Vector3(-realMaxWidth / 2, vertAlignOffsetY + bbAdjustment, 0);
					bbSize = new Vector3(realMaxWidth / 2, 0f, 0f);
				}
				else if (hasAlignAsChar)
				{
					bbOffset = new Vector3(-maxTextMargin, vertAlignOffsetY + bbAdjustment, 0);
					bbSize = new Vector3(maxTextMarginRight, 0f, 0f);
				}

				if (TextAlignment != VerticalTextAlignment.Top)
					bbSize.Y += ascent + internalLeading;
			}
			else
			{
				if (TextAlignment != VerticalTextAlignment.Top)
				{
					bbOffset.Y += ascent + internalLeading;
					bbSize.Y += ascent + internalLeading;
				}
			}
			#endregion

			TextAttributes formatAttrs = TextAttributes.Default;
			if (hasBiDi)
				formatAttrs |= TextAttributes.BiDi;
			if (rtl)
				formatAttrs |= TextAttributes.RTL;
			if (useSCRIPTFunctions)
				formatAttrs |= TextAttributes.Complex;

			VText rv = new VText(newChars, charId, bbOffset, bbSize, vertAlignOffsetY - baseToBase, vfm, formatAttrs, LineAlignment, TextAlignment, widthCharCount, wordCount, true);

			if (TextAlignment == VerticalTextAlignment.LastLine)
				rv.MoveAllCharsVertical(-vertAlignOffsetY);
			else if (TextAlignment == VerticalTextAlignment.Bottom)
				rv.MoveAllCharsVertical(-(vertAlignOffsetY - (baseToBase - (baseline * LineSpacing))));
			else if (TextAlignment == VerticalTextAlignment.Center)
				rv.MoveAllCharsVertical(((-vertAlignOffsetY) - descent - ascent) / 2f);

			return rv;
		}

		//Values returned are unscaled
		static bool GetFontHeightParams(VFontMetrics[] metrices,
			out float baseToBase,
			out float baseline, out float vertAlignOffset,
			out float ascent, out float descent,
			out float lineGap, out float internalLeading)
		{
			baseToBase = 0F;
			baseline = 0f;
			vertAlignOffset = 0f;

			ascent = 0;
			descent = 0;
			lineGap = 0;
			internalLeading = 0;

			int nrOfFonts = metrices.Length;
			int ind = 0;
			for (int i = 0; i < nrOfFonts; i++)
			{
				if ((metrices[i].OTMetric.macAscent - metrices[i].OTMetric.macDescent +
					metrices[i].OTMetric.macLineGap) > baseToBase)
				{
					baseToBase = metrices[i].OTMetric.macAscent - metrices[i].OTMetric.macDescent +
					metrices[i].OTMetric.macLineGap;
					ind = i;
				}
			}

			if (metrices[ind].OTMetric.macLineGap == 0)
				vertAlignOffset = -metrices[ind].OTMetric.TextMetrics.internalLeading;
			else if (metrices[ind].OTMetric.macLineGap == metrices[ind].OTMetric.TextMetrics.externalLeading)
			{
				if (metrices[ind].OTMetric.TextMetrics.externalLeading > metrices[ind].OTMetric.TextMetrics.internalLeading)
					vertAlignOffset = metrices[ind].OTMetric.TextMetrics.internalLeading;
				else
					vertAlignOffset = -(float)metrices[ind].OTMetric.macLineGap;
			}

			baseline = metrices[ind].OTMetric.macAscent + metrices[ind].OTMetric.TextMetrics.internalLeading;
			baseline += vertAlignOffset;

			ascent = metrices[ind].OTMetric.macAscent;
			descent = metrices[ind].OTMetric.macDescent;
			lineGap = metrices[ind].OTMetric.macLineGap;
			internalLeading = metrices[ind].OTMetric.TextMetrics.internalLeading;

			return true;
		}

		public static VText GetVTextLineShaped(ScrollText.TextPS PS, string inputText)
		{
			VFontMetrics vfMetrics = PS.FontMetrics.Resource.FontMetrics;

			bool hasKerning = PS.Kerning;
			float charSpacing = PS.CharSpacing;
			bool rtl = PS.RightToLeft;

			float xPos = 0F;

			float baseline = vfMetrics.OTMetric.macAscent + vfMetrics.OTMetric.TextMetrics.internalLeading;
			float baseToBase = (vfMetrics.OTMetric.macAscent - vfMetrics.OTMetric.macDescent + vfMetrics.OTMetric.lineGap);
			float charSpaceValue = charSpacing / (VFont.VFONT_CHAR_SIZE_REF * 10f);

			inputText = inputText.Replace("\r\n", "\n");

			string processed_text;
			int[] Advance;
			bool hasBiDi, RTL, hasComplexScript;

			bool useSCRIPTFunctions = VScript.ShapeText(inputText, vfMetrics, rtl, out processed_text, out Advance, out hasBiDi, out RTL, out hasComplexScript);

			char[] chars;
			if (useSCRIPTFunctions)
			{
				string[] strarray = processed_text.Split(new char[] { '\n' });
				if (strarray.Length > 1)
				{
					int index = strarray.Length - 1;
					string res = strarray[index--];
					while (index >= 0)
					{
						res += " ";
						res += strarray[index--];
					}
					chars = res.ToCharArray();
				}
				else
					chars = processed_text.ToCharArray();
			}
			else
				chars = inputText.ToCharArray();

			VChar[] newChars = new VChar[chars.Length];


			char lastCharVis = '\0';

			List<VResFontMetrics> vfm = new List<VResFontMetrics>(1);
			vfm.Add((VResFontMetrics)PS.FontMetrics);


			int widthCharCount = 0;
			int charId = 0;


			int charCount = chars.Length;
			for (int i = 0; i < charCount; i++)
			{
				char c = chars[i];

				float incWidth = vfMetrics.GetCharWidthBC(c) + charSpaceValue;
				if (incWidth == 0)
				{
					c = ' ';
					incWidth = vfMetrics.GetCharWidthBC(c) + charSpaceValue;
				}

				if (c > ' ' - 1)
				{
					float kernInc;
					if (hasKerning)
						kernInc = vfMetrics.GetKerningAmount(lastCharVis, c);
					else
						kernInc = 0.0f;


					float xOverhang = kernInc + vfMetrics.GetCharWidthA(c);

					xPos += xOverhang;

					Vector3 matPos = new Vector3(xPos, 0, 0);
					xPos += incWidth;

					Matrix mat = Matrix.Translation(matPos);
					newChars[charId++] = new VChar(
						c, 0, vfMetrics.GetCharWidthA(c), vfMetrics.GetCharWidthB(c), incWidth, kernInc,
						baseline, baseToBase, System.Drawing.Color.Empty, 0, charId, mat, true);

					if ((lastCharVis < '!') && (c > ' '))
						widthCharCount++;

					lastCharVis = c;
				}
			}

			Vector3 realBBOffset = new Vector3(0, vfMetrics.OTMetric.macDescent, 0);
			Vector3 realBBSize = new Vector3(xPos, baseline, 0);

			TextAttributes formatAttrs = TextAttributes.Default;
			if (hasBiDi)
				formatAttrs |= TextAttributes.BiDi;
			if (rtl)
				formatAttrs |= TextAttributes.RTL;
			if (useSCRIPTFunctions)
				formatAttrs |= TextAttributes.Complex;

			return new VText(newChars, charId,
						realBBOffset, realBBSize,
						-baseToBase,
						vfm,
						formatAttrs,
						VStringAlignment.Near, VerticalTextAlignment.FirstLine, charId, widthCharCount, false);
		}




		static bool WrapWordsRTL(string text, char[] chars, int[] advance, bool complex, float[] wordLens, float spaceLen, float maxWidth, out char[] newChars, out int[] newAdvance)
		{
			if (text == null || text == "" || chars == null)
			{
				newChars = null;
				newAdvance = null;
				return false;
			}

			newAdvance = advance;

			string[] parts = Seperate(text);
			List<string> textWords = new List<string>(parts);

			List<int[]> wordAdv = null;
			if (complex)
				wordAdv = SeperateAdvance(chars, advance);

			int cc = textWords.Count;
			ArrayList lens = new ArrayList(wordLens);
			for (int i = 0; i < cc; i++)
			{
				if (parts[i] == " ")
					lens.Insert(i, spaceLen);
				else if (parts[i] == "\n")
					lens.Insert(i, 0F);
			}

			int start = 0, end = 0;
			bool endsWithR;
			string word;

			do
			{
				while ((end < cc) && (!(textWords[end] == "\n")))
					end++;
				if (end == cc)
					end--;

				endsWithR = false;
				if (textWords[end] == "\n")
				{
					end--;
					endsWithR = true;
				}

				for (int i = start, mid = start + (end - start) / 2, other = mid; start <= end && i <= mid; i++)
				{
					other = (end - (i - start));

					word = textWords[i];
					textWords[i] = textWords[other];
					textWords[other] = word;

					object temp = lens[i];
					lens[i] = lens[other];
					lens[other] = temp;

					if (complex)
					{
						int[] temparr = wordAdv[i];
						wordAdv[i] = wordAdv[other];
						wordAdv[other] = temparr;
					}
				}

				end++;
				if (endsWithR)
					end++;
				start = end;
			}
			while (start < cc);


			int wordPos = 0, lenCount = 0;
			float wordLen = 0F;
			while (wordPos < textWords.Count)
			{
				if (textWords[wordPos] == "\n")
				{
					wordLen = 0F;
					lenCount++;
					wordPos++;
				}
				if (lenCount < lens.Count)
					wordLen += (float)lens[lenCount++];
				wordPos++;

				if (wordLen > maxWidth)
				{
					if (textWords[wordPos - 1] == " ")
					{
						textWords.Insert(wordPos, "\r");
						if (complex)
							wordAdv.Insert(wordPos, new int[] { -1 });
						lenCount++;
						wordPos++;
					}
					else
					{
						textWords.Insert(wordPos - 1, "\r");
						if (complex)
							wordAdv.Insert(wordPos - 1, new int[] { -1 });
					}

					wordLen = 0F;
					lenCount--;
				}
			}

			cc = textWords.Count;
			start = 0;
			end = 0;
			do
			{
				while ((end < cc) && (!((textWords[end] == "\n") || (textWords[end] == "\r"))))
					end++;
				if (end == cc)
					end--;

				endsWithR = false;
				if ((textWords[end] == "\n") || (textWords[end] == "\r"))
				{
					end--;
					endsWithR = true;
				}

				for (int ii = start, mid = start + (end - start) / 2, ind = mid; start <= end && ii <= mid; ii++)
				{
					ind = (end - (ii - start));
					word = textWords[ii];
					textWords[ii] = textWords[ind];
					textWords[ind] = word;
					if (complex)
					{
						int[] temparr = wordAdv[ii];
						wordAdv[ii] = wordAdv[ind];
						wordAdv[ind] = temparr;
					}

				}

				end++;
				if (endsWithR)
					end++;
				start = end;
			}
			while (start < cc);

			word = "";
			for (wordPos = 0; wordPos < cc; wordPos++)
				word += textWords[wordPos];

			newChars = word.ToCharArray();

			if (complex)
			{
				newAdvance = new int[newChars.Length];

				start = 0;
				for (int ii = 0; ii < cc; ii++)
				{
					int lenOS = wordAdv[ii].Length;
					for (int iii = 0; iii < lenOS; iii++)
						newAdvance[start++] = wordAdv[ii][iii];
				}
			}
			return true;
		}

		static bool WrapWordsRTL(CharEnriched[] text, int[] advance, bool complex, float[] wordLens, float[] spaceLen, float maxWidth, out CharEnriched[] newChars, out int[] newAdvance)
		{
			if (text == null || text.Length == 0 || advance == null)
			{
				newChars = null;
				newAdvance = null;
				return false;
			}

			newAdvance = advance;

			CharEnriched[][] parts = Seperate(text);
			List<CharEnriched[]> textWords = new List<CharEnriched[]>(parts.Length);
			textWords.AddRange(parts);

			List<int[]> wordAdv = null;
			if (complex)
				wordAdv = SeperateAdvance(text, advance);

			int cc = textWords.Count;
			ArrayList lens = new ArrayList(wordLens);
			for (int i = 0; i < cc; i++)
			{
				if (parts[i].Length == 1)
				{
					if (parts[i][0].Char == ' ')
						lens.Insert(i, spaceLen[parts[i][0].FontIndex]);
					else if (parts[i][0].Char == '\n')
						lens.Insert(i, 0F);
				}
			}

			int start = 0, end = 0;
			bool endsWithR;
			CharEnriched[] word;

			do
			{
				while ((end < cc) && (!(textWords[end].Length == 1 && textWords[end][0].Char == '\n')))
					end++;
				if (end == cc)
					end--;

				endsWithR = false;
				if (textWords[end].Length == 1 && textWords[end][0].Char == '\n')
				{
					end--;
					endsWithR = true;
				}

				for (int i = start, mid = start + (end - start) / 2, other = mid; start <= end && i <= mid; i++)
				{
					other = (end - (i - start));

					word = textWords[i];
					textWords[i] = textWords[other];
					textWords[other] = word;

					object temp = lens[i];
					lens[i] = lens[other];
					lens[other] = temp;

					if (complex)
					{
						int[] temparr = wordAdv[i];
						wordAdv[i] = wordAdv[other];
						wordAdv[other] = temparr;
					}
				}

				end++;
				if (endsWithR)
					end++;
				start = end;
			}
			while (start < cc);


			int wordPos = 0, lenCount = 0;
			float wordLen = 0F;
			while (wordPos < textWords.Count)
			{
				if (textWords[wordPos].Length == 1 && textWords[wordPos][0].Char == '\n')
				{
					wordLen = 0F;
					lenCount++;
					wordPos++;
				}
				if (lenCount < lens.Count)
					wordLen += (float)lens[lenCount++];
				wordPos++;

				if (wordLen > maxWidth)
				{
					if (textWords[wordPos - 1].Length == 1 && textWords[wordPos - 1][0].Char == ' ')
					{
						textWords.Insert(wordPos, new CharEnriched[] { CharEnriched.CR });
						if (complex)
							wordAdv.Insert(wordPos, new int[] { -1 });
						lenCount++;
						wordPos++;
					}
					else
					{
						textWords.Insert(wordPos - 1, new CharEnriched[] { CharEnriched.CR });
						if (complex)
							wordAdv.Insert(wordPos - 1, new int[] { -1 });
					}

					wordLen = 0F;
					lenCount--;
				}
			}

			cc = textWords.Count;
			start = 0;
			end = 0;
			do
			{
				while ((end < cc) && (!(textWords[end].Length == 1 && (textWords[end][0].Char == '\n' || textWords[end][0].Char == '\r'))))
					end++;
				if (end == cc)
					end--;

				endsWithR = false;
				if (textWords[end].Length == 1 && (textWords[end][0].Char == '\n' || textWords[end][0].Char == '\r'))
				{
					end--;
					endsWithR = true;
				}

				for (int ii = start, mid = start + (end - start) / 2, ind = mid; start <= end && ii <= mid; ii++)
				{
					ind = (end - (ii - start));
					word = textWords[ii];
					textWords[ii] = textWords[ind];
					textWords[ind] = word;
					if (complex)
					{
						int[] temparr = wordAdv[ii];
						wordAdv[ii] = wordAdv[ind];
						wordAdv[ind] = temparr;
					}

				}

				end++;
				if (endsWithR)
					end++;
				start = end;
			}
			while (start < cc);

			List<CharEnriched> res = new List<CharEnriched>();
			for (wordPos = 0; wordPos < cc; wordPos++)
				res.AddRange(textWords[wordPos]);

			newChars = res.ToArray();

			if (complex)
			{
				newAdvance = new int[newChars.Length];

				start = 0;
				for (int ii = 0; ii < cc; ii++)
				{
					int[] adv = wordAdv[ii];
					int lenOS = adv.Length;
					for (int iii = 0; iii < lenOS; iii++)
						newAdvance[start++] = adv[iii];
				}
			}
			return true;
		}

		static bool WrapWordsLTR(string text, char[] chars, int[] advance, bool useKerning, bool complex, VFontMetrics vfMetrics, WrapType wrapping, float[] wordLens, float spaceExpand, float maxWidth, MonospaceType monospace, float monospaceValue, out char[] newChars, out int[] newAdvance)
		{
			if (text == null || text == "" || chars == null || chars.Length == 0)
			{
				newChars = null;
				newAdvance = null;
				return false;
			}

			newAdvance = advance;

			float spaceLen = vfMetrics.GetCharWidth(32, monospace, monospaceValue) + spaceExpand;
			int cc;
			if (wrapping == WrapType.Word)
			{
				List<int[]> wordAdv = null;
				if (complex)
					wordAdv = SeperateAdvance(chars, advance);

				List<string> textWords = new List<string>(Seperate(text));
				cc = textWords.Count;
				int start = 0, wordIndex = 0;
				float totalWordLen = 0F;
				while (start < textWords.Count)
				{
					string word = textWords[start++];

					if (word[0] > ' ')
					{
						if (wordIndex < wordLens.Length)
							totalWordLen += wordLens[wordIndex++];
					}
					else if (word[0] == ' ')
					{
						totalWordLen += spaceLen;
					}
					else if (word[0] == '\n')
					{
						totalWordLen = 0F;
					}

					if (totalWordLen > maxWidth)
					{
						if (word == " ")
						{
							textWords.Insert(start, "\r");
							if (complex)
								wordAdv.Insert(start, new int[] { -1 });
							start++;
						}
						else
						{
							textWords.Insert(start - 1, "\r");
							if (complex)
								wordAdv.Insert(start - 1, new int[] { -1 });
							wordIndex--;
						}
						totalWordLen = 0F;
					}
				}

				StringBuilder retora = new StringBuilder();
				cc = textWords.Count;
				for (int i = 0; i < cc; i++)
					retora.Append(textWords[i]);

				newChars = retora.ToString().ToCharArray();

				if (complex)
				{
					newAdvance = new int[newChars.Length];

					start = 0;
					for (int i = 0; i < cc; i++)
					{
						int lenOS = wordAdv[i].Length;
						for (int iii = 0; iii < lenOS; iii++)
							newAdvance[start++] = wordAdv[i][iii];
					}
				}
				return true;
			}
			else
			{
				List<char> textWordChars = new List<char>(chars);
				List<int> wordAdv = null;
				if (complex)
					wordAdv = new List<int>(advance);

				int start = 0;
				float totalWordLen = 0F;
				char lastc = '\0';
				bool lastWasCr = true;
				while (start < textWordChars.Count)
				{
					char c = textWordChars[start++];

					if (c > ' ')
					{
						totalWordLen += vfMetrics.GetCharWidth((uint)c, monospace, monospaceValue) + spaceExpand;
						if (useKerning)
							totalWordLen += vfMetrics.GetKerningAmount(lastc, c, monospace, monospaceValue);
					}
					else if (c == ' ')
					{
						totalWordLen += spaceLen;
					}
					else if (c == '\n')
					{
						totalWordLen = 0F;
						lastWasCr = true;
					}
					if (totalWordLen > maxWidth)
					{
						if (lastWasCr)
							break;


						if (c == ' ')
						{
							textWordChars.Insert(start, '\r');
							if (complex)
								wordAdv.Insert(start, -1);

							start++;
						}
						else
						{
							textWordChars.Insert(start - 1, '\r');
							if (complex)
								wordAdv.Insert(start - 1, -1);
						}

						totalWordLen = 0F;
						lastWasCr = true;
					}
					else
						lastWasCr = false;
					lastc = c;
				}

				if (lastWasCr && start < textWordChars.Count)
				{
					newChars = null;
					return false;
				}

				newChars = textWordChars.ToArray();
				if (complex)
					newAdvance = wordAdv.ToArray();

				return true;
			}
		}

		static bool WrapWordsLTR(CharEnriched[] text, int[] advance, bool useKerning, bool complex, VFontMetrics[] vfMetrices, WrapType wrapping, float[] wordLens, float spaceExpand, float maxWidth, MonospaceType monospace, float monospaceValue, out CharEnriched[] newChars, out int[] newAdvance)
		{
			if (text == null || text.Length == 0)
			{
				newChars = null;
				newAdvance = null;
				return false;
			}

			newAdvance = advance;

			int nrOfFonts = vfMetrices.Length;
			float[] spaceLen = new float[nrOfFonts];
			for (int i = 0; i < nrOfFonts; i++)
				spaceLen[i] = vfMetrices[i].GetCharWidth(32, monospace, monospaceValue) + spaceExpand;

			int cc;
			if (wrapping == WrapType.Word)
			{
				List<CharEnriched[]> textWords = new List<CharEnriched[]>();
				textWords.AddRange(Seperate(text));

				List<int[]> wordAdv = null;
				if (complex)
					wordAdv = SeperateAdvance(text, advance);

				cc = textWords.Count;
				int start = 0;
				int wordIndex = 0;
				float totalWordLen = 0F;
				while (start < textWords.Count)
				{
					CharEnriched[] word = textWords[start++];

					if (word[0].Char > ' ')
					{
						if (wordIndex < wordLens.Length)
							totalWordLen += wordLens[wordIndex++];
					}
					else if (word[0].Char == ' ')
					{
						totalWordLen += spaceLen[word[0].FontIndex];
					}
					else if (word[0].Char == '\n')
					{
						totalWordLen = 0F;
					}

					if (totalWordLen > maxWidth)
					{
						if (word[0].Char == ' ')
						{
							textWords.Insert(start, new CharEnriched[] { CharEnriched.CR });
							if (complex)
								wordAdv.Insert(start, new int[] { -1 });
							start++;
						}
						else
						{
							textWords.Insert(start - 1, new CharEnriched[] { CharEnriched.CR });
							if (complex)
								wordAdv.Insert(start - 1, new int[] { -1 });
							wordIndex--;
						}
						totalWordLen = 0F;
					}
				}

				List<CharEnriched> res = new List<CharEnriched>();
				cc = textWords.Count;
				for (int i = 0; i < cc; i++)
					res.AddRange(textWords[i]);
				newChars = res.ToArray();

				if (complex)
				{
					newAdvance = new int[newChars.Length];

					start = 0;
					for (int i = 0; i < cc; i++)
					{
						int[] adv = wordAdv[i];
						int lenOS = adv.Length;
						for (int iii = 0; iii < lenOS; iii++)
							newAdvance[start++] = adv[iii];
					}
				}
				return true;
			}
			else
			{
				List<CharEnriched> textWordChars = new List<CharEnriched>();
				textWordChars.AddRange(text);
				List<int> wordAdv = null;
				if (complex)
					wordAdv = new List<int>(advance);

				int start = 0;
				float totalWordLen = 0F;
				char lastc = '\0';
				bool lastWasCr = true;
				while (start < textWordChars.Count)
				{
					int charFontIndex = textWordChars[start].FontIndex;

					char c = textWordChars[start++].Char;

					if (c > ' ')
					{
						float incLen = vfMetrices[charFontIndex].GetCharWidth((uint)c, monospace, monospaceValue) + spaceExpand;
						if (useKerning)
							incLen += vfMetrices[charFontIndex].GetKerningAmount(lastc, c, monospace, monospaceValue);

						if ((monospace == MonospaceType.Off) ||
							((monospace == MonospaceType.DigitsOnly) && !Char.IsDigit(c)))
							incLen *= (textWordChars[start - 1].Scale);

						totalWordLen += incLen;
					}
					else if (c == ' ')
					{
						totalWordLen += spaceLen[charFontIndex];
					}
					else if (c == '\n')
					{
						totalWordLen = 0F;
						lastWasCr = true;
					}
					if (totalWordLen > maxWidth)
					{
						if (lastWasCr)
							break;


						if (c == ' ')
						{
							textWordChars.Insert(start, CharEnriched.CR);
							if (complex)
								wordAdv.Insert(start, -1);

							start++;
						}
						else
						{
							textWordChars.Insert(start - 1, CharEnriched.CR);
							if (complex)
								wordAdv.Insert(start - 1, -1);
						}
						totalWordLen = 0F;
						lastWasCr = true;
					}
					else
						lastWasCr = false;
					lastc = c;
				}

				if (lastWasCr && start < textWordChars.Count)
				{
					newChars = null;
					return false;
				}

				newChars = textWordChars.ToArray();
				if (complex)
					newAdvance = wordAdv.ToArray();

				return true;
			}
		}

		static bool WrapWordsBiDi(string text, char[] chars, int[] advance, float[] wordLens, float spaceLen, float maxWidth, bool baseIsLTR, out char[] newChars, out int[] newAdvance)
		{
			if (text == null || text == "" || chars == null || advance == null)
			{
				newChars = null;
				newAdvance = null;
				return false;
			}

			string[] parts = Seperate(text);

			int pc = parts.Length;

			DirectionContext[] cdir = new DirectionContext[pc];

			DirectionContext last = DirectionContext.CR;
			SCRIPT_ANALYSIS[] sa = null;
			for (int i = 0; i < pc; i++)
			{
				if (parts[i] == " ")
				{
					cdir[i] = DirectionContext.Space;
				}
				else if (parts[i] == "\n")
				{
					cdir[i] = DirectionContext.CR;
					last = cdir[i];
				}
				else
				{
					sa = VScript.AnalyseScript(parts[i]);
					if ((sa != null) && (sa.Length > 0))
					{
						bool isRTL = sa[0].LayoutRTL;
						if (isRTL)
						{
							if (last == DirectionContext.RTL)
								cdir[i] = DirectionContext.RTL;
							else if (last == DirectionContext.RTLPseudo)
							{
								cdir[i] = DirectionContext.RTL;
								cdir[i - 1] = DirectionContext.RTL;
							}
							else
								cdir[i] = DirectionContext.RTLPseudo;
						}
						else
						{
							cdir[i] = DirectionContext.LTR;
						}
					}// script analysis done...
					last = cdir[i];
				}
			}

			newChars = null;
			newAdvance = null;
			return true;
		}


		static float[] GetJustifyOffsets(char[] text, float[] wordLens, float spaceLen, float maxWidth)
		{
			if (text == null || text.Length == 0 || wordLens == null || wordLens.Length == 0 || maxWidth <= 0f)
				return null;

			List<float> result = new List<float>(wordLens.Length * 2);
			List<float> temparray = new List<float>();
			int textLen = text.Length;
			int word_lencounter = 0, spaceCount = 0, lenCount = 0;
			float wordLen = 0F;
			int i = 0;
			bool flagOfHasChar = false, flagAfterLBreak = false;
			for (;i < textLen;)
			{
				wordLen = 0F;
				word_lencounter = 0;
				spaceCount = 0;
				temparray.Clear();
				flagOfHasChar = false;
				flagAfterLBreak = false;

				for (; i < textLen;)
				{
					if (text[i] > ' ')
					{
						flagOfHasChar = true;
						spaceCount = 0;
						i++;
					}
					else if (text[i] == ' ')
					{
						if (i > 0 && text[i - 1] != '\n' && text[i - 1] != '\r' && text[i - 1] != ' ')
						{
							temparray.Add(Single.NaN);
							wordLen += wordLens[lenCount++];
							word_lencounter++;
						}									

						if (flagOfHasChar)
						{
							if (i > 0 && text[i - 1] == ' ')
								temparray.Add(0F);
							
							wordLen += spaceLen;
							spaceCount++;
						}
						else
							temparray.Add(float.MinValue);


						i++;
					}
					else if ((text[i] == '\n') || (text[i] == '\r'))
					{
						if (i > 0 && flagOfHasChar == true)
						{							
							if (text[i - 1] != ' ')
							{
								wordLen += wordLens[lenCount++];
								word_lencounter++;
							}
							else
							{
								wordLen -= (spaceCount * spaceLen);
								temparray.RemoveRange(temparray.Count - spaceCount, spaceCount);
								for (int j = 0; j < spaceCount; j++)
									temparray.Add(float.MinValue);
							}
						}
						
						if (text[i] == '\n')
							flagAfterLBreak = true;

						flagOfHasChar = false;
						i++;
						break;
					}
				}

				if (flagOfHasChar == true && word_lencounter > 0)
				{
					if (text[i - 1] != ' ')
					{
						wordLen += wordLens[lenCount++];
						word_lencounter++;
					}
					else
					{
						wordLen -= (spaceCount * spaceLen);
						temparray.RemoveRange(temparray.Count - spaceCount, spaceCount);
						for (int j = 0; j < spaceCount; j++)
							temparray.Add(float.MinValue);
					}
					flagAfterLBreak = true;
				}

				if (temparray.Count > 0)
				{
					int tempysize = temparray.Count;

					if (!flagAfterLBreak)
					{
						word_lencounter--;
						float spaceoffset = 0f;
						if (word_lencounter > 0)
						{
							spaceoffset = (maxWidth - wordLen) / (word_lencounter);
						}

						for (int j = 0; j < tempysize; j++)
						{
							float val = temparray[j];
							if (val == Single.MinValue)
								result.Add(-spaceLen);
							else if (val == 0F)
								result.Add(0F);
							else if (val == Single.MaxValue)
								result.Add(spaceLen);
							else if (Single.IsNaN(val))
								result.Add(spaceoffset);
						}
					}
					else
					{
						for (int j = 0; j < tempysize; j++)
							if (temparray[j] == Single.MinValue)
								result.Add(-spaceLen);
							else
								result.Add(0F);
					}
				}
			}

			return result.ToArray();
		}

		static float[] GetJustifyOffsets(CharEnriched[] text, float[] wordLens, float[] spaceLen, float maxWidth)
		{
			if (text == null || text.Length == 0 || wordLens == null || wordLens.Length == 0 || maxWidth <= 0f)
				return null;

			List<float> result = new List<float>(wordLens.Length * 2);
			List<float> temparray = new List<float>();
			int textLen = text.Length;
			int word_lencounter = 0, spaceCount = 0, lenCount = 0;
			float wordLen = 0F;
			int i = 0;
			bool flagOfHasChar = false, flagAfterLBreak = false;
			for (; i < textLen; )
			{
				wordLen = 0F;
				word_lencounter = 0;
				spaceCount = 0;
				temparray.Clear();
				flagOfHasChar = false;
				flagAfterLBreak = false;

				for (; i < textLen; )
				{
					if (text[i].Char > ' ')
					{
						flagOfHasChar = true;
						spaceCount = 0;
						i++;
					}
					else if (text[i].Char == ' ')
					{
                        if (i > 0 && text[i - 1].Char != '\n' && text[i - 1].Char != '\r' && text[i - 1].Char != ' ')
						{
							temparray.Add(Single.NaN);
							wordLen += wordLens[lenCount++];
							word_lencounter++;
						}

						if (flagOfHasChar)
						{
							if (i > 0 && text[i - 1].Char == ' ')
								temparray.Add(0F);

							wordLen += spaceLen[text[i - 1].FontIndex];						
							spaceCount++;
						}
						else
							temparray.Add(-spaceLen[text[i].FontIndex]);								
						i++;
					}
					else if ((text[i].Char == '\n') || (text[i].Char == '\r'))
					{
						if (i > 0 && flagOfHasChar == true)
						{
							if (text[i - 1].Char != ' ')
							{
								wordLen += wordLens[lenCount++];
								word_lencounter++;
							}
							else
							{
								temparray.RemoveRange(temparray.Count - spaceCount, spaceCount);
								for (int j = 0; j < spaceCount; j++)
								{
									float sLen = spaceLen[text[i - spaceCount + j].FontIndex];
									wordLen -= sLen;
									temparray.Add(-sLen);
								}
							}
						}

						if (text[i].Char == '\n')
							flagAfterLBreak = true;

						flagOfHasChar = false;
						i++;
						break;
					}
				}

				if (flagOfHasChar == true && word_lencounter > 0)
				{
					if (text[i - 1].Char != ' ')
					{
						wordLen += wordLens[lenCount++];
						word_lencounter++;
					}
					else
					{
						temparray.RemoveRange(temparray.Count - spaceCount, spaceCount);
						for (int j = 0; j < spaceCount; j++)
						{
							float sLen = spaceLen[text[i - spaceCount + j].FontIndex];
							wordLen -= sLen;
							temparray.Add(-sLen);
						}
					}
					flagAfterLBreak = true;
				}

				if (temparray.Count > 0)
				{
					int tempysize = temparray.Count;

					if (!flagAfterLBreak)
					{
						word_lencounter--;
						float spaceoffset = 0f;
						if (word_lencounter > 0)
						{
							spaceoffset = (maxWidth - wordLen) / (word_lencounter);
						}

						for (int j = 0; j < tempysize; j++)
						{
							if (float.IsNaN(temparray[j]))
								result.Add(spaceoffset);
							else
								result.Add(temparray[j]);
						}
					}
					else
					{
						for (int j = 0; j < tempysize; j++)
							if (float.IsNaN(temparray[j]))
								result.Add(0F);
							else
								result.Add(temparray[j]);
					}
				}
			}

			return result.ToArray();
		}


		static float GetMaxWordLength(VFontMetrics vfMetrics, ref string text, float chrSpaceExpand, bool useKerning, MonospaceType monospace, float monospaceValue, float maxWidth, out float[] wordLengths)
		{
			float maxWordLength = 0;
			float wordLength = 0;
			string copyText = text;
			string[] words = Tokenize(copyText, ' ', '\r', '\n');
			int wordC = words.Length;
			wordLengths = new float[wordC];
			if (monospace == MonospaceType.Off)
			{
				for (int i = 0; i < wordC; i++)
				{
					wordLength = PreCalcWordLength(vfMetrics, words[i], chrSpaceExpand, useKerning);
					wordLengths[i] = wordLength;
					if (wordLength > maxWordLength)
						maxWordLength = wordLength;
				}
			}
			else
			{
				for (int i = 0; i < wordC; i++)
				{
					wordLength = PreCalcWordLengthMonospace(vfMetrics, words[i], chrSpaceExpand, useKerning, monospace, monospaceValue);
					wordLengths[i] = wordLength;
					if (wordLength > maxWordLength)
						maxWordLength = wordLength;
				}
			}

			if (maxWordLength > maxWidth)
			{
				try
				{
					StringBuilder sb = new StringBuilder(text);
					float newMaxWordLength = 0F;

					for (int i = 0; i < wordC; i++)
					{
						if (wordLengths[i] > maxWidth)
						{
							string newWord = ReduceWordlengthToWidth(words[i], maxWidth, vfMetrics, chrSpaceExpand, useKerning, monospace, monospaceValue, out wordLength);
							sb = sb.Replace(words[i], newWord);
							wordLengths[i] = wordLength;
							if (wordLength > newMaxWordLength)
								newMaxWordLength = wordLength;
						}
					}

					text = sb.ToString();
					maxWordLength = newMaxWordLength;
				}
				catch
				{
				}
			}

			return maxWordLength;
		}

		static float GetMaxWordLength(VFontMetrics[] vfMetrices, ref CharEnriched[] text, float chrSpaceExpand, bool useKerning, MonospaceType monospace, float monospaceValue, float maxWidth, out float[] wordLengths)
		{
			float maxWordLength = 0;
			float wordLength = 0;
			CharEnriched[][] words = Tokenize(text, ' ', '\r', '\n');
			int wordC = words.Length;
			wordLengths = new float[wordC];
			if (monospace == MonospaceType.Off)
			{
				for (int i = 0; i < wordC; i++)
				{
					wordLength = PreCalcWordLength(vfMetrices, words[i], chrSpaceExpand, useKerning);
					wordLengths[i] = wordLength;
					if (wordLength > maxWordLength)
						maxWordLength = wordLength;
				}
			}
			else
			{
				for (int i = 0; i < wordC; i++)
				{
					wordLength = PreCalcWordLengthMonospace(vfMetrices, words[i], chrSpaceExpand, useKerning, monospace, monospaceValue);
					wordLengths[i] = wordLength;
					if (wordLength > maxWordLength)
						maxWordLength = wordLength;
				}
			}

			if (maxWordLength > maxWidth)
			{
				try
				{
					float newMaxWordLength = 0F;

					for (int i = 0; i < wordC; i++)
					{
						if (wordLengths[i] > maxWidth)
						{
							CharEnriched[] newWord = ReduceWordlengthToWidth(words[i], maxWidth, vfMetrices, chrSpaceExpand, useKerning, monospace, monospaceValue, out wordLength);
							text = CharEnriched.Replace(text, words[i], newWord);
							wordLengths[i] = wordLength;
							if (wordLength > newMaxWordLength)
								newMaxWordLength = wordLength;
						}
					}

					maxWordLength = newMaxWordLength;
				}
				catch
				{
				}
			}

			return maxWordLength;
		}

		static float PreCalcWordLength(VFontMetrics vfMetrics, string text, float chrSpaceExpand, bool useKerning)
		{
			float length = 0F;

			char[] ch = text.ToCharArray();
			int ccount = ch.Length;
			char c, last = '\0';
			if (useKerning)
			{
				for (int i = 0; i < ccount; i++)
				{
					c = ch[i];
					length += (vfMetrics.GetCharWidth(c) + (vfMetrics.GetKerningAmount(last, c) + chrSpaceExpand));
					last = c;
				}
			}
			else
			{
				for (int i = 0; i < ccount; i++)
					length += (vfMetrics.GetCharWidth(ch[i]) + chrSpaceExpand);
			}

			return length;
		}

		static float PreCalcWordLength(VFontMetrics[] vfMetrices, CharEnriched[] text, float chrSpaceExpand, bool useKerning)
		{
			float length = 0F;

			int ccount = text.Length;
			char c, last = '\0';
			if (useKerning)
			{
				for (int i = 0; i < ccount; i++)
				{
					c = text[i].Char;
					length += ((vfMetrices[text[i].FontIndex].GetCharWidth(c) + (vfMetrices[text[i].FontIndex].GetKerningAmount(last, c))) * text[i].Scale + chrSpaceExpand);
					last = c;
				}
			}
			else
			{
				for (int i = 0; i < ccount; i++)
				{
					c = text[i].Char;
					length += (vfMetrices[text[i].FontIndex].GetCharWidth(c) * text[i].Scale + chrSpaceExpand);
				}
			}

			return length;
		}

		static float PreCalcWordLengthMonospace(VFontMetrics vfMetrics, string text, float chrSpaceExpand, bool useKerning, MonospaceType monospace, float monospaceValue)
		{
			if (monospace == MonospaceType.Off)
				return PreCalcWordLength(vfMetrics, text, chrSpaceExpand, useKerning);

			float length = 0F;

			float len = 0F;

			char[] ch = text.ToCharArray();
			int ccount = ch.Length;
			char c, last = '\0';
			for (int i = 0; i < ccount; i++)
			{
				c = ch[i];
				if (!(char.IsDigit(c)))
				{
					if (monospace == MonospaceType.DigitsOnly)
					{
						len = vfMetrics.GetCharWidth(c);
						if (useKerning)
							len += vfMetrics.GetKerningAmount(last, c);
						length += (len + chrSpaceExpand);
						last = c;
					}
					else
						length += (monospaceValue + chrSpaceExpand);
				}
				else
					length += (monospaceValue + chrSpaceExpand);
			}

			return length;
		}

		static float PreCalcWordLengthMonospace(VFontMetrics[] vfMetrices, CharEnriched[] text, float chrSpaceExpand, bool useKerning, MonospaceType monospace, float monospaceValue)
		{
			if (monospace == MonospaceType.Off)
				return PreCalcWordLength(vfMetrices, text, chrSpaceExpand, useKerning);

			float length = 0F;

			float len = 0F;

			int ccount = text.Length;
			char c, last = '\0';
			for (int i = 0; i < ccount; i++)
			{
				c = text[i].Char;
				if (!(char.IsDigit(c)))
				{
					if (monospace == MonospaceType.DigitsOnly)
					{
						len = vfMetrices[text[i].FontIndex].GetCharWidth(c);
						if (useKerning)
							len += vfMetrices[text[i].FontIndex].GetKerningAmount(last, c);
						length += (len * text[i].Scale + chrSpaceExpand);
						last = c;
					}
					else
						length += (monospaceValue + chrSpaceExpand);
				}
				else
					length += (monospaceValue + chrSpaceExpand);
			}

			return length;
		}

		static string ReduceWordlengthToWidth(string word, float maxWidth, VFontMetrics vfMetrics, float chrSpaceExpand, bool useKerning, MonospaceType monospace, float monospaceValue, out float newLength)
		{
			newLength = 0F;

			if (word == null || word.Length == 0)
				return word;

			StringBuilder sr = new StringBuilder();
			char[] ch = word.ToCharArray();
			float currentLength = 0F;
			int ccount = 0, c_end = ch.Length;
			char c, last = '\0';

			if (useKerning)
			{
				if (monospace == MonospaceType.Off)
				{
					c = ch[ccount++];
					currentLength += vfMetrics.GetCharWidth(c) + vfMetrics.GetKerningAmount(last, c) + chrSpaceExpand;
					if (currentLength > maxWidth)
					{
						newLength = 0F;
						return "";
					}
					if (c_end == 1)
						sr.Append(c);
					last = c;
					while ((currentLength < maxWidth) && (ccount < c_end))
					{
						c = ch[ccount++];
						newLength = currentLength;
						currentLength += vfMetrics.GetCharWidth(c) + vfMetrics.GetKerningAmount(last, c) + chrSpaceExpand;
						sr.Append(last);
						last = c;
					}
				}
				else
				{
					c = ch[ccount++];
					if (!(char.IsDigit(c)) && (monospace == MonospaceType.DigitsOnly))
						currentLength += vfMetrics.GetCharWidth(c) + vfMetrics.GetKerningAmount(last, c) + chrSpaceExpand;
					else
						currentLength += monospaceValue + chrSpaceExpand;
					if (currentLength > maxWidth)
					{
						newLength = 0F;
						return "";
					}
					if (c_end == 1)
						sr.Append(c);
					last = c;
					while ((currentLength < maxWidth) && (ccount < c_end))
					{
						c = ch[ccount++];
						newLength = currentLength;
						if (!(char.IsDigit(c)) && (monospace == MonospaceType.DigitsOnly))
							currentLength += vfMetrics.GetCharWidth(c) + vfMetrics.GetKerningAmount(last, c) + chrSpaceExpand;
						else
							currentLength += monospaceValue + chrSpaceExpand;
						sr.Append(last);
						last = c;
					}
				}
			}
			else
			{
				if (monospace == MonospaceType.Off)
				{
					c = ch[ccount++];
					currentLength += (vfMetrics.GetCharWidth(c) + chrSpaceExpand);
					if (currentLength > maxWidth)
					{
						newLength = 0F;
						return "";
					}
					if (c_end == 1)
						sr.Append(c);
					last = c;
					while ((currentLength < maxWidth) && (ccount < c_end))
					{
						c = ch[ccount++];
						newLength = currentLength;
						currentLength += (vfMetrics.GetCharWidth(c) + chrSpaceExpand);
						sr.Append(last);
						last = c;
					}
				}
				else
				{
					c = ch[ccount++];
					if (!(char.IsDigit(c)) && (monospace == MonospaceType.DigitsOnly))
						currentLength += (vfMetrics.GetCharWidth(c) + chrSpaceExpand);
					else
						currentLength += (monospaceValue + chrSpaceExpand);
					if (currentLength > maxWidth)
					{
						newLength = 0F;
						return "";
					}
					if (c_end == 1)
						sr.Append(c);
					last = c;
					while ((currentLength < maxWidth) && (ccount < c_end))
					{
						c = ch[ccount++];
						newLength = currentLength;
						if ((monospace == MonospaceType.DigitsOnly) && !(char.IsDigit(c)))
							currentLength += (vfMetrics.GetCharWidth(c) + chrSpaceExpand);
						else
							currentLength += (monospaceValue + chrSpaceExpand);
						sr.Append(last);
						last = c;
					}
				}
			}

			return sr.ToString();
		}

		static CharEnriched[] ReduceWordlengthToWidth(CharEnriched[] word, float maxWidth, VFontMetrics[] vfMetrices, float chrSpaceExpand, bool useKerning, MonospaceType monospace, float monospaceValue, out float newLength)
		{
			newLength = 0F;

			if (word == null || word.Length == 0)
				return word;

			List<CharEnriched> retarray = new List<CharEnriched>();
			float currentLength = 0F;
			int ccount = 0, c_end = word.Length;
			CharEnriched c = new CharEnriched(), last = new CharEnriched();

			if (useKerning)
			{
				if (monospace == MonospaceType.Off)
				{
					c = word[ccount++];
					currentLength += (vfMetrices[c.FontIndex].GetCharWidth(c.Char) + vfMetrices[c.FontIndex].GetKerningAmount(last.Char, c.Char)) * word[0].Scale + chrSpaceExpand;
					if (currentLength > maxWidth)
					{
						newLength = 0F;
						return new CharEnriched[0];
					}
					if (c_end == 1)
						retarray.Add(c);
					last = c;
					while ((currentLength < maxWidth) && (ccount < c_end))
					{
						c = word[ccount++];
						newLength = currentLength;
						currentLength += (vfMetrices[c.FontIndex].GetCharWidth(c.Char) + vfMetrices[c.FontIndex].GetKerningAmount(last.Char, c.Char)) * word[ccount - 1].Scale + chrSpaceExpand;
						retarray.Add(last);
						last = c;
					}
				}
				else
				{
					c = word[ccount++];
					if (!(Char.IsDigit(c.Char)) && (monospace == MonospaceType.DigitsOnly))
						currentLength += (vfMetrices[c.FontIndex].GetCharWidth(c.Char) + vfMetrices[c.FontIndex].GetKerningAmount(last.Char, c.Char)) * word[0].Scale + chrSpaceExpand;
					else
						currentLength += monospaceValue + chrSpaceExpand;
					if (currentLength > maxWidth)
					{
						newLength = 0F;
						return new CharEnriched[0];
					}
					if (c_end == 1)
						retarray.Add(c);
					last = c;
					while ((currentLength < maxWidth) && (ccount < c_end))
					{
						c = word[ccount++];
						newLength = currentLength;
						if (!(Char.IsDigit(c.Char)) && (monospace == MonospaceType.DigitsOnly))
							currentLength += (vfMetrices[c.FontIndex].GetCharWidth(c.Char) + vfMetrices[c.FontIndex].GetKerningAmount(last.Char, c.Char)) * word[ccount - 1].Scale + chrSpaceExpand;
						else
							currentLength += monospaceValue + chrSpaceExpand;
						retarray.Add(last);
						last = c;
					}
				}
			}
			else
			{
				if (monospace == MonospaceType.Off)
				{
					c = word[ccount++];
					currentLength += (vfMetrices[c.FontIndex].GetCharWidth(c.Char) * word[0].Scale + chrSpaceExpand);
					if (currentLength > maxWidth)
					{
						newLength = 0F;
						return new CharEnriched[0];
					}
					if (c_end == 1)
						retarray.Add(c);
					last = c;
					while ((currentLength < maxWidth) && (ccount < c_end))
					{
						c = word[ccount++];
						newLength = currentLength;
						currentLength += (vfMetrices[c.FontIndex].GetCharWidth(c.Char) * word[ccount - 1].Scale + chrSpaceExpand);
						retarray.Add(last);
						last = c;
					}
				}
				else
				{
					c = word[ccount++];
					if (!(Char.IsDigit(c.Char)) && (monospace == MonospaceType.DigitsOnly))
						currentLength += (vfMetrices[c.FontIndex].GetCharWidth(c.Char) * word[0].Scale + chrSpaceExpand);
					else
						currentLength += (monospaceValue + chrSpaceExpand);
					if (currentLength > maxWidth)
					{
						newLength = 0F;
						return new CharEnriched[0];
					}
					if (c_end == 1)
						retarray.Add(c);
					last = c;
					while ((currentLength < maxWidth) && (ccount < c_end))
					{
						c = word[ccount++];
						newLength = currentLength;
						if ((monospace == MonospaceType.DigitsOnly) && !(Char.IsDigit(c.Char)))
							currentLength += (vfMetrices[c.FontIndex].GetCharWidth(c.Char) * word[ccount - 1].Scale + chrSpaceExpand);
						else
							currentLength += (monospaceValue + chrSpaceExpand);
						retarray.Add(last);
						last = c;
					}
				}
			}

			return retarray.ToArray();
		}



		internal static string[] Tokenize(string text, params char[] seperators)
		{
			string[] inarray = text.Split(seperators);
			int slen = inarray.Length;

			int i;
			int nullWordcount = 0;

			for (i = 0; i < slen; i++)
			{
				if (inarray[i].Length == 0)
					nullWordcount++;
			}

			string[] outarray = new string[slen - nullWordcount];

			nullWordcount = 0;
			for (i = 0; i < slen; i++)
			{
				if (inarray[i].Length != 0)
					outarray[nullWordcount++] = inarray[i];
			}

			return outarray;
		}

		internal static CharEnriched[][] Tokenize(CharEnriched[] text, params char[] seperators)
		{
			return CharEnriched.Split(text, false, seperators);
		}

		static string[] Seperate(string text)
		{
			ArrayList parts = new ArrayList();

			int len, pos, start;
			len = text.Length;
			pos = start = 0;

			while (pos < len)
			{
				while (((pos < len) && !((text[pos] == ' ') || (text[pos] == '\n'))))
					pos++;

				if (pos == len)
					parts.Add(text.Substring(start, pos - start));
				else
				{
					if (pos > start)
						parts.Add(text.Substring(start, pos - start));

					parts.Add(text[pos].ToString());
				}
				start = ++pos;
			}
			return (string[])parts.ToArray(typeof(string));
		}

		static CharEnriched[][] Seperate(CharEnriched[] text)
		{
			return CharEnriched.Split(text, true, new char[] { ' ', '\n' });
		}

		static List<int[]> SeperateAdvance(char[] chars, int[] advance)
		{

			List<int[]> parts = new List<int[]>();
			int[] s_a = null;

			int len, pos, start, s_a_i;
			len = chars.Length;
			pos = start = 0;
			s_a_i = 0;

			while (pos < len)
			{
				while (((pos < len) && !((chars[pos] == ' ') || (chars[pos] == '\n'))))
					pos++;

				if (pos == len)
				{
					s_a_i = 0;
					s_a = new int[pos - start];
					for (int i = start; i < pos; i++)
						s_a[s_a_i++] = advance[i];
					parts.Add(s_a);
				}
				else
				{
					if (pos > start)
					{
						s_a_i = 0;
						s_a = new int[pos - start];
						for (int i = start; i < pos; i++)
							s_a[s_a_i++] = advance[i];
						parts.Add(s_a);

					}

					parts.Add(new int[] { advance[pos] });
				}
				start = ++pos;
			}
			return parts;
		}

		static List<int[]> SeperateAdvance(CharEnriched[] chars, int[] advance)
		{

			List<int[]> parts = new List<int[]>();
			int[] s_a = null;

			int len = chars.Length, pos = 0, start =0, s_a_i = 0;
			while (pos < len)
			{
				while (((pos < len) && !((chars[pos].Char == ' ') || (chars[pos].Char == '\n'))))
					pos++;

				if (pos == len)
				{
					s_a_i = 0;
					s_a = new int[pos - start];
					for (int i = start; i < pos; i++)
						s_a[s_a_i++] = advance[i];
					parts.Add(s_a);
				}
				else
				{
					if (pos > start)
					{
						s_a_i = 0;
						s_a = new int[pos - start];
						for (int i = start; i < pos; i++)
							s_a[s_a_i++] = advance[i];
						parts.Add(s_a);

					}

					parts.Add(new int[] { advance[pos] });
				}
				start = ++pos;
			}
			return parts;
		}
#endif
	}
}
