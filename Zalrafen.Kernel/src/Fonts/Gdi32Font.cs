/*
 * Reads font metrics through GDI for a `System.Drawing` font: kerning pairs, outline text metrics,
 * the Unicode ranges the font covers, and per-character ABC widths. Each public reader follows the
 * same steps. It takes the HDC from the `Graphics`, creates an HFONT and selects it into the DC.
 * It calls the GDI function once to learn the count or byte size, then again to fill a buffer.
 * Finally it restores the old font, deletes the HFONT and releases the HDC.
 * `GetCharABCWidthsFloat` builds on `GetFontUnicodeRanges` to know which code points to query. The
 * nested structs mirror the native layouts, and most have `Scale` methods that rescale the metrics
 * by a factor.
 */
using System;
using System.Drawing;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Tools.Native;
using System.Runtime.InteropServices;

// native imports

namespace Zalrafen.Fonts
{
	public class Gdi32Font
	{
		#region gdi32.dll stuff

        /// <summary>
        /// Count-only overload: with `cPairs` 0 and a zero in place of the array pointer, GDI
        /// returns the number of kerning pairs instead of filling a buffer.
        /// </summary>
        [DllImport("gdi32.dll", EntryPoint = "GetKerningPairsW")]
		private static extern int GetKerningPairsAl(IntPtr hDC, int cPairs, int dummy);

        /// <summary>
        /// Fill overload: writes up to `cPairs` entries into `lpkrnpair` and returns how many were
        /// written, or 0 on failure.
        /// </summary>
        [DllImport("gdi32.dll", EntryPoint = "GetKerningPairsW")]
		private static extern int GetKerningPairsAl(IntPtr hDC,
			int cPairs,
			[MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1), Out] KerningPair[] lpkrnpair);

		/// <summary>
		/// Fills one `ABCFloat` per code point from `firstChar` through `lastChar` inclusive, and
		/// returns nonzero on success.
		/// </summary>
		[DllImport("gdi32.dll", EntryPoint = "GetCharABCWidthsFloatW")]
		private static extern int GetCharABCWidthsFloatAl(IntPtr hDC, uint firstChar, uint lastChar,
			[MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1), Out] ABCFloat[] abcFloats);

        /// <summary>
        /// Size query: with a zero buffer, GDI returns the number of bytes the full metric block
        /// needs, including the name strings stored after the fixed part.
        /// </summary>
        [DllImport("gdi32.dll", EntryPoint = "GetOutlineTextMetricsW")]
		private static extern uint GetOutlineTextMetricsAl(IntPtr hDC, uint metricDataSize, uint dummy);

        [DllImport("gdi32.dll", EntryPoint = "GetOutlineTextMetricsW")]
		private static extern uint GetOutlineTextMetricsAl(IntPtr hDC, uint metricDataSize, IntPtr otMetric);

        /// <summary>
        /// With `IntPtr.Zero` for `glyphSet`, this returns the size in bytes of the GLYPHSET block;
        /// with a buffer of that size, it fills the block.
        /// </summary>
        [DllImport("gdi32.dll", EntryPoint = "GetFontUnicodeRanges")]
		private static extern int GetFontUnicodeRangesAl(IntPtr hDC, IntPtr glyphSet);

		#endregion

		/// <summary>
		/// liefert die Kerning-Paare der entsprechenden Schrift
		/// </summary>
		/// <param name="graphics">das Graphics-Objekt, das sich für die Schrift qualifiziert hat</param>
		/// <param name="font">System.Drawing.Font, Schriftart</param>
		/// <returns>Array von KerningPair</returns>
		public static KerningPair[] GetKerningPairs(System.Drawing.Graphics graphics, System.Drawing.Font font)
		{
         // The `Graphics` stays locked until `ReleaseHdc`, so every path out of this method has to
         // release the HDC.
         IntPtr hDC = graphics.GetHdc();
         IntPtr hFont = font.ToHfont();

         // `SelectObject` returns the previously selected font, which is put back before the HFONT
         // is deleted.
         IntPtr hOldFont = Gdi32.SelectObject(hDC, hFont);

         // First call: yields only the pair count, which sizes the array for the second call.
         int i = GetKerningPairsAl(hDC, 0,0);

         KerningPair[] retPairs = new KerningPair[i];
         int retrieved = GetKerningPairsAl(hDC, i, retPairs);

         // A font that reports pairs but cannot deliver them is only logged; the array is still
         // returned with default (all-zero) entries.
         if (i>0 && retrieved == 0)
         {
            VLog.Error("Font Metrics", string.Format("Could not retrieve the Kerning table for Font {0} even though it contains one. Most probably it contains an invalid glyph pair.", font.Name), VPopup.Never);
         }

         // The old font is restored first because a GDI object should not be deleted while it is
         // still selected into a DC.
         Gdi32.SelectObject(hDC, hOldFont);
         Gdi32.DeleteObject(hFont);
         graphics.ReleaseHdc(hDC);

         return retPairs;


		}



		/// <summary>
		/// liefert metrische Informationen der Schrift
		/// </summary>
		/// <param name="graphics">das Graphics-Objekt, das sich für die Schrift qualifiziert hat</param>
		/// <param name="font">System.Drawing.Font, Schriftart</param>
		/// <returns></returns>
		public static OutlineTextMetric GetOutlineTextMetrics(System.Drawing.Graphics graphics, System.Drawing.Font font)
		{
         IntPtr hDC = graphics.GetHdc();
         IntPtr hFont = font.ToHfont();

         IntPtr hOldFont = Gdi32.SelectObject(hDC, hFont);

         int OTMsize = (int)GetOutlineTextMetricsAl(hDC, 0, 0);
         // The buffer comes from the COM task allocator and must be freed with `FreeCoTaskMem`,
         // which happens only after all four name strings have been copied out.
         IntPtr OTMptr = Marshal.AllocCoTaskMem(OTMsize);

         GetOutlineTextMetricsAl(hDC, (uint)OTMsize, OTMptr);

			// Marshals only the fixed part; the name strings follow it inside the same buffer.
			_OutlineTextMetric OTM = (_OutlineTextMetric)Marshal.PtrToStructure(OTMptr, typeof(_OutlineTextMetric));

			// Each `*_offset` field is a byte offset from the start of the buffer, so the string
			// address is buffer base plus offset.
			string faceName = Marshal.PtrToStringAuto(new IntPtr(OTMptr.ToInt64() + OTM.faceName_offset.ToInt64()));
			string familyName = Marshal.PtrToStringAuto(new IntPtr(OTMptr.ToInt64() + OTM.familyName_offset.ToInt64()));
			string styleName = Marshal.PtrToStringAuto(new IntPtr(OTMptr.ToInt64() + OTM.styleName_offset.ToInt64()));
			string fullName = Marshal.PtrToStringAuto(new IntPtr(OTMptr.ToInt64() + OTM.fullName_offset.ToInt64()));
         Marshal.FreeCoTaskMem(OTMptr);

         Gdi32.SelectObject(hDC, hOldFont);
         Gdi32.DeleteObject(hFont);
         graphics.ReleaseHdc(hDC);

			// The fields are copied into the public struct, which holds managed strings instead of
			// offsets into freed native memory.
			OutlineTextMetric retOTM = new OutlineTextMetric();
			retOTM.size = OTM.size;
			retOTM.TextMetrics = OTM.textMetrics;
			retOTM.filler = OTM.filler;
			retOTM.panoseNumber = OTM.panoseNumber;
			retOTM.selection = OTM.selection;
			retOTM.type = OTM.type;
			retOTM.charSlopeRise = OTM.charSlopeRise;
			retOTM.charSlopeRun = OTM.charSlopeRun;
			retOTM.italicAngle = OTM.italicAngle;
			retOTM.EMSquare = OTM.EMSquare;
			retOTM.ascent = OTM.ascent;
			retOTM.descent = OTM.descent;
			retOTM.lineGap = OTM.lineGap;
			retOTM.capEmHeight = OTM.capEmHeight;
			retOTM.xHeight = OTM.xHeight;
			retOTM.fontBox = OTM.fontBox;
			retOTM.macAscent = OTM.macAscent;
			retOTM.macDescent = OTM.macDescent;
			retOTM.macLineGap = OTM.macLineGap;
			retOTM.minimumPPEM = OTM.minimumPPEM;
			retOTM.subscriptSize = OTM.subscriptSize;
			retOTM.subscriptOffset = OTM.subscriptOffset;
			retOTM.superscriptSize = OTM.superscriptSize;
			retOTM.superscriptOffset = OTM.superscriptOffset;
			retOTM.strikeoutSize = OTM.strikeoutSize;
			retOTM.strikeoutPosition = OTM.strikeoutPosition;
			retOTM.underscoreSize = OTM.underscoreSize;
			retOTM.underscorePosition = OTM.underscorePosition;
			retOTM.faceName = faceName;
			retOTM.familyName = familyName;
			retOTM.styleName = styleName;
			retOTM.fullName = fullName;

			return retOTM;
		}

		/// <summary>
		/// gibt alle Unicode-Bereiche in denen ein Font Glyphen definiert
		/// </summary>
		/// <param name="graphics"></param>
		/// <param name="font"></param>
		/// <returns></returns>
		public static GlyphSet GetFontUnicodeRanges(System.Drawing.Graphics graphics, System.Drawing.Font font)
		{
         IntPtr hDC = graphics.GetHdc();
         IntPtr hFont = font.ToHfont();

         IntPtr hOldFont = Gdi32.SelectObject(hDC, hFont);

         // The first call with `IntPtr.Zero` returns the number of bytes needed for the header
         // plus all WCRANGE entries.
         int size = GetFontUnicodeRangesAl(hDC, IntPtr.Zero);
         IntPtr glyphSetPtr;
         glyphSetPtr = Marshal.AllocCoTaskMem(size);
         size = GetFontUnicodeRangesAl(hDC, glyphSetPtr);

         _GlyphSet nativeGS = new _GlyphSet();
         nativeGS = (_GlyphSet)Marshal.PtrToStructure(glyphSetPtr, typeof(_GlyphSet));

         // The range array starts directly after the 16-byte header of four `Int32`. With 4-byte
         // `WCRange` entries, range 2 lies at base + 16 + 8.
         long arrayPointer = glyphSetPtr.ToInt64() + Marshal.SizeOf(typeof(_GlyphSet));
         int sizeWCRange = Marshal.SizeOf(typeof(WCRange));

         GlyphSet retGlyphSet = new GlyphSet();

         // `cRanges` from the native header decides how many entries are read out of the buffer.
         retGlyphSet.ranges = new WCRange[nativeGS.cRanges];

         for (int i = 0; i < nativeGS.cRanges; i++)
         {
            retGlyphSet.ranges[i] = (WCRange)Marshal.PtrToStructure(new IntPtr(arrayPointer + i * sizeWCRange), typeof(WCRange));
         }


			retGlyphSet.cGlyphsSupported = nativeGS.cGlyphsSupported;
			retGlyphSet.cRanges = nativeGS.cRanges;
			retGlyphSet.flAccel = nativeGS.flAccel;
			retGlyphSet.size = nativeGS.size;

			// All data has been copied into managed structs, so the native block can be freed
			// here.
			Marshal.FreeCoTaskMem(glyphSetPtr);

         Gdi32.SelectObject(hDC, hOldFont);
         Gdi32.DeleteObject(hFont);
         graphics.ReleaseHdc(hDC);




			return retGlyphSet;
		
		}

		/// <summary>
		/// liefert die ABC-Widths der einzelnen Glyphen der Schrift
		/// </summary>
		/// <param name="graphics"></param>
		/// <param name="font"></param>
		/// <returns>die ABC-Widths als ABCFloat-Array</returns> 
		public static ABCFloat[] GetCharABCWidthsFloat(System.Drawing.Graphics graphics, System.Drawing.Font font)
		{
			// holen der Unicode-Bereiche

			GlyphSet glyphSet = Gdi32Font.GetFontUnicodeRanges(graphics, font);
			// A `size` of 0 is taken as a failure of the range query, and the method stops before
			// taking the HDC.
			if (glyphSet.size == 0)
			{
				throw new NullReferenceException("GetFontUnicodeRanges method failed!");
			}

         IntPtr hDC = graphics.GetHdc();
         IntPtr hFont = font.ToHfont();

         IntPtr hOldFont = Gdi32.SelectObject(hDC, hFont);

         // The highest code point is the end of the last range: for example, `wcLow` 65 with 26
         // glyphs gives 65 + 26 − 1 = 90.
         int maxUnicode = glyphSet.ranges[glyphSet.cRanges-1].wcLow + glyphSet.ranges[glyphSet.cRanges-1].glyphs - 1;

         int numberOfGlyphs;
			int firstChar;
         int unsuccessfulCounter = 0;

			ABCFloat[] tmpABC;
         // Indexed directly by code point, so `maxUnicode` 90 gives 91 entries. Code points
         // outside every range, or in a range whose query failed, keep all-zero widths.
         ABCFloat[] abcFloat = new ABCFloat[maxUnicode + 1];

         for (int i = 0; i < glyphSet.cRanges; i++)
         {
            numberOfGlyphs = glyphSet.ranges[i].glyphs;
            firstChar = glyphSet.ranges[i].wcLow;
            tmpABC = new ABCFloat[numberOfGlyphs];
            // `lastChar` is inclusive, so the span is `firstChar + numberOfGlyphs - 1`, matching
            // the `numberOfGlyphs` slots of `tmpABC`.
            int retval = GetCharABCWidthsFloatAl(hDC, (uint)firstChar, (uint)(firstChar + numberOfGlyphs - 1), tmpABC);

            if (retval != 0)   // success in retrieving ABC
            {
               for (int k = firstChar; k < firstChar + numberOfGlyphs; k++)
               {
                  // `tmpABC` is zero-based for the range, so code point `k` maps to slot `k -
                  // firstChar`.
                  abcFloat[k] = tmpABC[k - firstChar];
               }
            }
            else
            {
               unsuccessfulCounter++;
               VLog.Info("FontMetrics", string.Format("Failed to retrieve ABC values for unicodes {0} - {1}", firstChar, firstChar + numberOfGlyphs - 1), VPopup.Never);
            }
         }
         // The method throws only when every range failed. A partial failure still returns the
         // array, with zeros for the ranges that failed.
         if (unsuccessfulCounter == glyphSet.cRanges)
         {
            // The GDI state has to be restored before throwing, otherwise the HFONT would stay
            // selected and the HDC would stay locked.
            Gdi32.SelectObject(hDC, hOldFont);
            Gdi32.DeleteObject(hFont);
            graphics.ReleaseHdc(hDC);
            throw new System.ArgumentException("Retrieving ABC Values failed!");
         }

         Gdi32.SelectObject(hDC, hOldFont);
         Gdi32.DeleteObject(hFont);
         graphics.ReleaseHdc(hDC);


			return abcFloat;
		}

		/// <summary>
		/// Reverses all four bytes: the byte-swapped high half moves to the low 16 bits and the
		/// byte-swapped low half moves up. For example, 0x11223344 becomes 0x44332211.
		/// </summary>
		public static int SwapInt(int val)
		{
			return SwapShort((ushort)(val >> 16)) | SwapShort((ushort)val) << 16;
		}

		/// <summary>
		/// Swaps the two bytes: 0x1234 becomes 0x3412. The `ushort` cast drops the bits that `val
		/// &lt;&lt; 8` pushed above bit 15.
		/// </summary>
		public static ushort SwapShort(ushort val)
		{
			return (ushort)(val >> 8 | val << 8);
		}

		#region datatypes copied from Windows header files

		/// <summary>
		/// Same field order as the native KERNINGPAIR. `first` and `second` are the two character
		/// codes, and `kernAmount` is the adjustment between them.
		/// </summary>
		public struct KerningPair
		{
			public Int16 first;
			public Int16 second;
			public Int32 kernAmount;
			public void Scale(float factor)
			{
				// Adds 0.5 and truncates toward zero: 7 × 0.5 = 3.5 gives 4, and −7 × 0.5 = −3.5
				// gives −3.
				kernAmount = (int)(kernAmount * factor + .5f);
			}
		}

		/// <summary>
		/// Float counterpart of `KerningPair`; `Scale` multiplies without rounding.
		/// </summary>
		public struct KerningPairF
		{
			public Int16 first;
			public Int16 second;
			public float kernAmount;
			public void Scale(float factor)
			{
				kernAmount = kernAmount * factor;
			}
		}

		/// <summary>
		/// Integer GDI ABC widths: A is the space before the glyph, B the width of its black part,
		/// and C the space after it. `Scale` rounds each value like `KerningPair.Scale`.
		/// </summary>
		public struct ABC
		{
			public Int32 abcA;
			public UInt32 abcB;
			public Int32 abcC;
			public void Scale(float factor)
			{
				abcA = (int)(abcA * factor + .5f);
				abcB = (uint)(abcB * factor + .5f);
				abcC = (int)(abcC * factor + .5f);
			}
		}

		/// <summary>
		/// Float ABC widths, as filled by `GetCharABCWidthsFloatAl`; scaled without rounding.
		/// </summary>
		public struct ABCFloat
		{
			public float abcfA;
			public float abcfB;
			public float abcfC;
			public void Scale(float factor)
			{
				abcfA = abcfA * factor;
				abcfB = abcfB * factor;
				abcfC = abcfC * factor;
			}
		}

		// quasi-Strukturnachbildung des .net-eigenen TextMetric-structs
		// aufgrund von Layout-Konflikten im C#-Compiler
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct TextMetric
		{
			public Int32 height;
			public Int32 ascent;
			public Int32 descent;
			public Int32 internalLeading;
			public Int32 externalLeading;
			public Int32 aveCharWidth;
			public Int32 maxCharWidth;
			public Int32 weight;
			public Int32 overhang;
			public Int32 digitizedAspectX;
			public Int32 digitizedAspectY;
			public Char firstChar;
			public Char lastChar;
			public Char defaultChar;
			public Char breakChar;
			public Byte italic;
			public Byte underlined;
			public Byte struckOut;
			public Byte pitchAndFamily;
			public Byte charSet;
			/// <summary>
			/// Only the size fields are scaled; `weight`, the digitized aspect values, the
			/// characters and the style bytes are left unchanged.
			/// </summary>
			public void Scale(float factor)
			{
				height = (int)(height * factor + .5f);
				ascent = (int)(ascent * factor + .5f);
				descent = (int)(descent * factor + .5f);
				internalLeading = (int)(internalLeading * factor + .5f);
				externalLeading = (int)(externalLeading * factor + .5f);
				aveCharWidth = (int)(aveCharWidth * factor + .5f);
				maxCharWidth = (int)(maxCharWidth * factor + .5f);
				overhang = (int)(overhang * factor + .5f);
			}
		}


		/// <summary>
		/// Public form of the outline metrics: same field order as `_OutlineTextMetric`, but with
		/// the four names already read out as strings.
		/// </summary>
		public struct OutlineTextMetric
		{
			public UInt32 size;
			public TextMetric TextMetrics;
			public byte filler;
			public Panose panoseNumber;

			/* end of structure part 1 */

			public UInt32 selection;
			public UInt32 type;
			public int charSlopeRise;
			public int charSlopeRun;
			public int italicAngle;
			public UInt32 EMSquare;
			public int ascent;
			public int descent;
			public UInt32 lineGap;
			public UInt32 capEmHeight;
			public UInt32 xHeight;
			public Rectangle fontBox;
			public int macAscent;
			public int macDescent;
			public UInt32 macLineGap;
			public UInt32 minimumPPEM;
			public Point subscriptSize;
			public Point subscriptOffset;
			public Point superscriptSize;
			public Point superscriptOffset;
			public UInt32 strikeoutSize;
			public int strikeoutPosition;
			public int underscoreSize;
			public int underscorePosition;
			public string familyName;
			public string faceName;
			public string styleName;
			public string fullName;

			/* end of structure part 2 */

			public void Scale(float factor)
			{
				// `EMSquare`, `minimumPPEM`, `italicAngle`, `selection`, `type` and `panoseNumber`
				// are not scaled; the integer fields round like `KerningPair.Scale`.
				TextMetrics.Scale(factor);
				filler = (byte)(filler * factor + .5f);
				charSlopeRise = (int)(charSlopeRise * factor + .5f);
				charSlopeRun = (int)(charSlopeRun * factor + .5f);
				ascent = (int)(ascent * factor + .5f);
				descent = (int)(descent * factor + .5f);
				lineGap = (uint)(lineGap * factor + .5f);
				capEmHeight = (uint)(capEmHeight * factor + .5f);
				xHeight = (uint)(xHeight * factor + .5f);
				fontBox.X = (int)(fontBox.X * factor + .5f);
				fontBox.Y = (int)(fontBox.Y * factor + .5f);
				fontBox.Width = (int)(fontBox.Width * factor + .5f);
				fontBox.Height = (int)(fontBox.Height * factor + .5f);
				macAscent = (int)(macAscent * factor + .5f);
				macDescent = (int)(macDescent * factor + .5f);
				macLineGap = (uint)(macLineGap * factor + .5f);
				subscriptSize.X = (int)(subscriptSize.X * factor + .5f);
				subscriptSize.Y = (int)(subscriptSize.Y * factor + .5f);
				subscriptOffset.X = (int)(subscriptOffset.X * factor + .5f);
				subscriptOffset.Y = (int)(subscriptOffset.Y * factor + .5f);
				superscriptSize.X = (int)(superscriptSize.X * factor + .5f);
				superscriptSize.Y = (int)(superscriptSize.Y * factor + .5f);
				superscriptOffset.X = (int)(superscriptOffset.X * factor + .5f);
				superscriptOffset.Y = (int)(superscriptOffset.Y * factor + .5f);
				strikeoutSize = (uint)(strikeoutSize * factor + .5f);
				strikeoutPosition = (int)(strikeoutPosition * factor + .5f);
				underscoreSize = (int)(underscoreSize * factor + .5f);
				underscorePosition = (int)(underscorePosition * factor + .5f);
			}
		}

		// die Angaben zum Glyphenset
		public struct GlyphSet
		{
			public Int32 size;
			public Int32 flAccel;
			public Int32 cGlyphsSupported;
			public Int32 cRanges;
			public WCRange[] ranges;
		}

		public struct Panose
		{
			public byte familyType;
			public byte serifStyle;
			public byte weight;
			public byte proportion;
			public byte contrast;
			public byte strokeVariation;
			public byte armStyle;
			public byte letterform;
			public byte midline;
			public byte xHeight;
		}

		/// <summary>
		/// Sequential layout with two 2-byte fields gives 4 bytes per entry, which is the stride
		/// used when walking the native range array.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct WCRange
		{
			public char wcLow;
			public ushort glyphs;
		}

		/// <summary>
		/// Header-only view of the native GLYPHSET; `Marshal.SizeOf` of this struct gives the
		/// offset at which the range array starts.
		/// </summary>
		private struct _GlyphSet
		{
			public Int32 size;
			public Int32 flAccel;
			public Int32 cGlyphsSupported;
			public Int32 cRanges;
			// follows the array of ranges
		}

		// Die letzten vier Elemente sind Offsets auf Strings
		// Die Offsetangaben sind aber notwendig, 
		// weil die Strings an anderer Stelle erst ausgepackt und zu .net-strings gemacht werden.
		private struct _OutlineTextMetric
		{
			public UInt32 size;
			public TextMetric textMetrics;
			public byte filler;
			public Panose panoseNumber;

			/* end of structure part 1 */

			public UInt32 selection;
			public UInt32 type;
			public int charSlopeRise;
			public int charSlopeRun;
			public int italicAngle;
			public UInt32 EMSquare;
			public int ascent;
			public int descent;
			public UInt32 lineGap;
			public UInt32 capEmHeight;
			public UInt32 xHeight;
			public Rectangle fontBox;
			public int macAscent;
			public int macDescent;
			public UInt32 macLineGap;
			public UInt32 minimumPPEM;
			public Point subscriptSize;
			public Point subscriptOffset;
			public Point superscriptSize;
			public Point superscriptOffset;
			public UInt32 strikeoutSize;
			public int strikeoutPosition;
			public int underscoreSize;
			public int underscorePosition;
			public IntPtr familyName_offset;
			public IntPtr faceName_offset;
			public IntPtr styleName_offset;
			public IntPtr fullName_offset;

			/* end of structure part 2 */

		}
		#endregion
	}
}
