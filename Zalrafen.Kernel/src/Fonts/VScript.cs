namespace Zalrafen.Fonts
{
	using System;
	using System.Collections;
	using System.Runtime.InteropServices;
	using Zalrafen.Kernel;
	using Zalrafen.Kernel.Tools.Native;

	internal sealed class VScript {
		[DllImport("kernel32.dll")] private static extern uint GetSystemDefaultLCID ();
		[DllImport("kernel32.dll")] private static extern uint GetUserDefaultLCID ();

		[DllImport("Usp10.dll")]
		private static extern int ScriptApplyLogicalWidth(
			[In()] int[] piDx,
			int cChars,
			int cGlyphs,
			[In()] short[] pwLogClust,
			[In(), MarshalAs(UnmanagedType.LPStruct)] SCRIPT_VISATTR psva,
			int[] piAdvance,
			[In(), MarshalAs(UnmanagedType.LPStruct)] SCRIPT_ANALYSIS psa,
			ref Gdi32Font.ABC pABC,
			int[] piJustify);

		[DllImport("usp10.dll")]
		private static extern int ScriptGetGlyphABCWidth(
			IntPtr hdc,
			ref IntPtr scriptCache,
			[In()] ushort glyph,
			out Gdi32Font.ABC abc);

		[DllImport("Usp10.dll")]
		private static extern int ScriptBreak(
			[In(), MarshalAs(UnmanagedType.LPWStr)] string pwcChars,
			int cChars,
			[In(), MarshalAs(UnmanagedType.LPStruct)] SCRIPT_ANALYSIS psa,
			out SCRIPT_LOGATTR psla);

		[DllImport("Usp10.dll")]
		private static extern int ScriptIsComplex(
			[In(), MarshalAs(UnmanagedType.LPWStr)] string pwcChars,
			int cChars,
			IsComplexFlags flags);

		[DllImport("Usp10.dll")]
		private static extern int ScriptGetFontProperties(
				IntPtr hdc, 
				ref IntPtr scriptCache, 
				ref SCRIPT_FONTPROPERTIES fontProps);

		[DllImport("usp10.dll")]
		private static extern int ScriptRecordDigitSubstitution(
			uint Locale, 
			out SCRIPT_DIGITSUBSTITUTE digitSubs);

		[DllImport("Usp10.dll")]
		private static extern int ScriptApplyDigitSubstitution(
			ref SCRIPT_DIGITSUBSTITUTE psds, 
			out SCRIPT_CONTROL control, 
			out SCRIPT_STATE state);
		[DllImport("usp10.dll")]
		private static extern int ScriptApplyDigitSubstitution(
			IntPtr digitSubs, 
			out SCRIPT_CONTROL control, 
			out SCRIPT_STATE state);//first param == null accepted

		[DllImport("usp10.dll")]
		private static extern uint ScriptItemize(
			[In(), MarshalAs(UnmanagedType.LPWStr)] string text,
			int cInChars,
			int maxItems,
			ref SCRIPT_CONTROL control,
			ref SCRIPT_STATE state,
			[MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1), Out()] SCRIPT_ITEM[] items,
			ref int nItems);

		[DllImport("usp10.dll")]
		private static extern int ScriptGetCMap(
			IntPtr hdc,
			ref IntPtr scriptCache,
			[In(), MarshalAs(UnmanagedType.LPWStr)] string text,
			int cInChars,
			uint flags,
			[Out(), MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] ushort[] glyphs);

		[DllImport("usp10.dll")]
		private static extern int ScriptStringAnalyse(
			IntPtr hdc,
			[In(), MarshalAs(UnmanagedType.LPWStr)] string text,
			int cInChars,
			int cGlyphs,
			int charSet,
			int flags,
			int reqWidth,
			ref SCRIPT_CONTROL control,
			ref SCRIPT_STATE state,
			[Out(), MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] int[] dx,
			ref SCRIPT_TABDEF tabDef,
			[In(), MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] byte[] inClass,
			out IntPtr stringAnalysis);

		[DllImport("usp10.dll")]
		private static extern uint ScriptShape(
			IntPtr hdc,
			ref IntPtr scriptCache,
			[In(), MarshalAs(UnmanagedType.LPWStr)] string text,
			int cInChars,
			int maxGlyphs,
			ref SCRIPT_ANALYSIS analysis,
			[Out(), MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] ushort[] glyphs,
			[Out(), MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] ushort[] logClust,
			[Out(), MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] SCRIPT_VISATTR[] visAttr,
			ref int nGlyphs);

		[DllImport("usp10.dll")]
		private static extern int ScriptPlace(
			IntPtr hdc,
			ref IntPtr scriptCache,
			[In(), MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] ushort[] glyphs,
			int cGlyphs,
			[In(), MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] SCRIPT_VISATTR[] visAttr,
			[In(), MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] SCRIPT_ANALYSIS[] analysis,
			[Out(), MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] int[] advance,
			[Out(), MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] GOFFSET[] Goffset,
			out Gdi32Font.ABC abc);

		[DllImport("usp10.dll")]
		private static extern int ScriptLayout(
			int cRuns,
			[In(), MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] byte[] levels,
			[Out(), MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] int[] visToLog,
			[Out(), MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] int[] logToVis);

		[DllImport("Usp10.dll")]
		private static extern int ScriptFreeCache(
			ref IntPtr scriptCache);

		private VScript()
		{
		}

		/***********************************************************************/
		public static bool IsComplex(string str)
		{
			return IsComplex(str, IsComplexFlags.COMPLEX);
		}

		public static bool IsComplex(string str, IsComplexFlags flags)
		{
			// Newlines are replaced with spaces before the complexity check, so that a line break
			// on its own does not decide the result.
			str = str.Replace("\n", " ");
			int hr = ScriptIsComplex(str, str.Length, flags);
			// Only S_OK counts as complex. Any other return, including S_FALSE for text that is
			// not complex, returns false.
			return hr == 0;
		}

		public static bool GetFontProperties(
            System.Drawing.Graphics graphics, System.Drawing.Font font, 
            ref SCRIPT_FONTPROPERTIES sfp) 
		{
			// Each helper selects a newly created HFONT into the HDC and deletes it afterwards.
			// The script cache is created again on every call and is not shared between calls.
			IntPtr hdc = graphics.GetHdc();
			//select the font into the device context for the API call
			IntPtr hFont = font.ToHfont();
			IntPtr oldFont = Gdi32.SelectObject(hdc, hFont);
			IntPtr scriptCache = new IntPtr(0);
			int hr = ScriptGetFontProperties(hdc, ref scriptCache, ref sfp);
			//free resources
			ScriptFreeCache(ref scriptCache);
			Gdi32.SelectObject(hdc, oldFont);
			Gdi32Font.DeleteObject(hFont);
			graphics.ReleaseHdc(hdc);
			return hr == 0;
		}

		public static bool RecordDigitSubstitution(out SCRIPT_DIGITSUBSTITUTE digitSubs)
		{
			digitSubs = new SCRIPT_DIGITSUBSTITUTE();
			uint locale = GetUserDefaultLCID();
			// The system locale replaces the user locale read on the line above, so digit
			// substitution follows the system default.
			locale = GetSystemDefaultLCID();
			int hr = VScript.ScriptRecordDigitSubstitution(locale, out digitSubs);
			return hr == 0;
		}

		public static bool ApplyDigitSubstitution(SCRIPT_DIGITSUBSTITUTE digitSubs, out SCRIPT_STATE state, out SCRIPT_CONTROL control)
		{
			control = new SCRIPT_CONTROL();
			state = new SCRIPT_STATE();
			int hr = ScriptApplyDigitSubstitution(ref digitSubs, out control, out state);
			return hr == 0;
		}

		public static bool ApplyDigitSubstitution(out SCRIPT_STATE state, out SCRIPT_CONTROL control)
		{
			control = new SCRIPT_CONTROL();
			state = new SCRIPT_STATE();
			//NULL = default substitution is "neutral script digits"
			int hr = ScriptApplyDigitSubstitution(IntPtr.Zero, out control, out state);
			return hr == 0;
		}

		public static bool Itemize(string inputText, SCRIPT_CONTROL control, SCRIPT_STATE state, out SCRIPT_ITEM[] items)
		{
			items = null;
			if(inputText == null || inputText.Length == 0) return false;
			int nInput = inputText.Length;
			int maxItems = nInput + 1;
			int nItems = 0;
			SCRIPT_ITEM[] itemArray = new SCRIPT_ITEM[maxItems];
			uint HrScriptItemize = unchecked((uint)Constants.E_OUTOFMEMORY);
			while(HrScriptItemize == unchecked((uint)Constants.E_OUTOFMEMORY))
			{
				HrScriptItemize = ScriptItemize(inputText, nInput, maxItems, ref control, ref state, itemArray, ref nItems);
				if(HrScriptItemize == unchecked((uint)Constants.E_OUTOFMEMORY))
				{
					maxItems = maxItems * 2; //redo the calculation...
					itemArray = new SCRIPT_ITEM[maxItems];
				}
			}
			if(HrScriptItemize == Constants.S_OK)
			{
				// The array keeps nItems + 1 entries because the extra trailing item marks the end
				// of the last run. Its CharPos gives the length of that run, for example "abc" as
				// one item gives two entries with CharPos 0 and 3.
				items = new SCRIPT_ITEM[nItems + 1];
				Array.Copy(itemArray, 0, items, 0, nItems + 1);
				return true;
			}
			return false;
		}

		public static bool GetCMap(System.Drawing.Graphics graphics, System.Drawing.Font font,
			string text, out ushort[] glyphs)	 
		{
			glyphs = null;
			if(text == null || text.Length == 0) return false;
			IntPtr hdc = graphics.GetHdc();
			//select the font into the device context for the API call
			IntPtr hFont = font.ToHfont();
			IntPtr oldFont = Gdi32.SelectObject(hdc, hFont);
			int nInput = text.Length;
			IntPtr scriptCache = new IntPtr(0);
			glyphs = new ushort[nInput];
			int hr = ScriptGetCMap(
				hdc,					// Input DC.
				ref scriptCache,		// [in/out] Output cached - IMT_SCRIPT_CACHE.
				text,					// [in] Pointer to Unicode string for CMAP query.
				nInput,					// [in] Number of characters in the Unicode string.
				(uint)CmapFlags.DEFAULT,// [in] Glyph characterization or CMAP translation mode.
				glyphs					// [out] Glyph indices.
				);

			//free resources
			ScriptFreeCache(ref scriptCache);
			Gdi32.SelectObject(hdc, oldFont);
			Gdi32Font.DeleteObject(hFont);
			graphics.ReleaseHdc(hdc);
			return hr == 0;
		}

		public static bool Shape(System.Drawing.Graphics graphics, System.Drawing.Font font, string runString,
			SCRIPT_ITEM item, out ushort[] glyphs, out SCRIPT_VISATTR[] visAttr)
		{
			glyphs = null;
			visAttr = null;
			if(runString == null || runString.Length == 0) return false;
			IntPtr hdc = graphics.GetHdc();
			//select the font into the device context for the API call
			IntPtr hFont = font.ToHfont();
			IntPtr oldFont = Gdi32.SelectObject(hdc, hFont);
			IntPtr scriptCache = new IntPtr(0);
			int nGlyphs = 0;
			int runLen = runString.Length;
			// Reserves twice the run length plus 16 glyph slots, more than the usual estimate of
			// 1.5 times the characters plus 16. The retry loop doubles all three buffers while
			// E_OUTOFMEMORY is returned.
			int maxGlyphs = runLen*2+16; //more than the usual rule maxGlyphs = 1.5 * cInChars + 16
			glyphs = new ushort[maxGlyphs];
			ushort[] logClust = new ushort[maxGlyphs];
			visAttr = new SCRIPT_VISATTR[maxGlyphs];
			uint hr = unchecked((uint)Constants.E_OUTOFMEMORY);
			while(hr == unchecked((uint)Constants.E_OUTOFMEMORY))
			{
				hr = ScriptShape(
					hdc,						// Input DC.
					ref scriptCache,			// [in/out] Pointer to Opentype cache - returned from ScriptGetCMap.
					runString,					// String to convert to glyphs.
					runLen,						// Length of the string lpString.
					maxGlyphs,					// glyph buffer size. 
					ref item.Analysis,			// [in] Analysis of string lpString.
					glyphs,						// [out] Output glyph buffer of size cMaxGlyphs. Given in visual order.
					logClust,					// [out] These are logical cluster indexes of the glyph string.
					visAttr,					// [out] Output glyph attributes. Given in visual order.
					ref nGlyphs					// [out] Count of glyphs generated.
					);

				if(hr == unchecked((uint)Constants.E_OUTOFMEMORY))
				{
					maxGlyphs = maxGlyphs * 2; //redo the calculation...
					glyphs = new ushort[maxGlyphs];
					logClust = new ushort[maxGlyphs];
					visAttr = new SCRIPT_VISATTR[maxGlyphs];
				}
			}

			//truncate the results to the number of glyphs returned
			if(hr == Constants.S_OK)
			{
				ushort[] tempGlyphs = new ushort[nGlyphs];
				ushort[] tempClust = new ushort[nGlyphs];
				SCRIPT_VISATTR[] tempVisAttr = new SCRIPT_VISATTR[nGlyphs];
				System.Array.Copy(glyphs, 0, tempGlyphs, 0, nGlyphs);
				System.Array.Copy(logClust, 0, tempClust, 0, nGlyphs);
				System.Array.Copy(visAttr, 0, tempVisAttr, 0, nGlyphs);
				glyphs = tempGlyphs;
				logClust = tempClust;
				visAttr = tempVisAttr;
			}

			//free resources
			ScriptFreeCache(ref scriptCache);
			Gdi32.SelectObject(hdc, oldFont);
			Gdi32Font.DeleteObject(hFont);
			graphics.ReleaseHdc(hdc);
			return hr == Constants.S_OK;
		}

		public static bool Place(System.Drawing.Graphics graphics, System.Drawing.Font font, 
			ushort[] glyphs, SCRIPT_VISATTR[] visAttr, SCRIPT_ANALYSIS[] analysis,
			out int[] advance, out GOFFSET[] gOffs, out Gdi32Font.ABC abc)
		{
			IntPtr hdc = graphics.GetHdc();
			//select the font into the device context for the API call
			IntPtr hFont = font.ToHfont();
			IntPtr oldFont = Gdi32.SelectObject(hdc, hFont);
			IntPtr scriptCache = new IntPtr(0);
			advance = new int[glyphs.Length];
			gOffs = new GOFFSET[glyphs.Length];
			abc = new Gdi32Font.ABC();
			int hr = ScriptPlace(
				hdc,				// [in] Device context for font selection, may be NULL, see Remarks.
				ref scriptCache,	// [in/out] Opentype cache pointer (This is a IMT_SCRIPT_CACHE*), see Remarks.
				glyphs,				// [in] glyphs being measured.
				glyphs.Length,		// [in] number of glyphs.
				visAttr,			// [in] visual attribute buffer, returned by ScriptShape.
				analysis,			// [in] Script item analysis, retrieved from ScriptItemize
				advance,			// [out] Advance with for each glyph as offsets from previous glyphs.
				gOffs,				// [out] Glyph offset.
				out abc);			// [out] Total width of all glyphs together and side bearings. can be NULL
			//free resources
			ScriptFreeCache(ref scriptCache);
			Gdi32.SelectObject(hdc, oldFont);
			Gdi32Font.DeleteObject(hFont);
			graphics.ReleaseHdc(hdc);
			return hr == Constants.S_OK;
		}

		public static bool Layout(int runs, byte[] levels, out int[] visToLog, out int[] logToVis)	 
		{
			visToLog = null;
			logToVis = null;
			// visToLog and logToVis are sized by runs, so levels must hold at least runs entries.
			if(runs < 1 || levels == null || levels.Length == 0) return false;
			visToLog = new int[runs];
			logToVis = new int[runs];
			int hr = ScriptLayout(
				runs,					// [in] number of runs being laid out.
				levels,					// [in] An array of the resolved level of each run.
				visToLog,				// [out] The visual order of the runs.
				logToVis				// [out] The internal logical order of the runs.
				);

			return hr == 0;
		}

		public static bool StringAnalyse(System.Drawing.Graphics graphics, System.Drawing.Font font,
			string text, int reqWidth, SCRIPT_CONTROL control, SCRIPT_STATE state, int[] dx, SCRIPT_TABDEF tabDef, byte[] inClass, out IntPtr stringAnalysis)	 
		{
			stringAnalysis = IntPtr.Zero;
			if(text == null || text.Length == 0) return false;
			IntPtr hdc = graphics.GetHdc();
			//select the font into the device context for the API call
			IntPtr hFont = font.ToHfont();
			IntPtr oldFont = Gdi32.SelectObject(hdc, hFont);
			// Room for 1.5 glyphs per character plus one, for example 10 characters give 16
			// glyphs.
			const double glyphMultiplier = 1.5;
			int hr = ScriptStringAnalyse(
				hdc,					// [in] Optional hdc. If this parameter is null,
										// then the bGlyphs flag must be set in the dwFlags parameter. The two exceptions to this rule are:
										// 1) analysing Devanagari script using SSA_FALLBACK
										// 2) analysing any script using SSA_GLYPHS | SSA_FALLBACK
				text,					// [in, size_is(cString)] String to analyse.
				text.Length,			// [in] Number of characters in the string to be analysed. Must not be zero.
				(int)(text.Length * glyphMultiplier) + 1, // [in] Number of glyphs that would correspond to the input string.
										// In the Roman script, this corresponds exactly to the number of characters in the string (that is, 1 Glyph per 1 unicode character).
										// In the Arabic and Hebrew scripts, normally correspond exactly to the number of unicode characters in the string (that is, 1 Glyph per 1 unicode character).
										// In Indian scripts, the number of unicode characters in the analysed string can vary.
										// Therefore the only way to assure that the analyser will not run out of room is to assume that
										// there will be roughly cString * 1.5 glyphs, where cString is the number of characters in the analysed string.
				-1,						// [in] Charset identifier. The fourth parameter, cGlyphs, is now calculated as
										// cGlyphs = (int) (cString * 1.5) + 1 where cString is the number of characters in the analyzed string.
				//This can be used to force Latin fallback.
				128,					// [in] Scripts supported SSA_GLYPHS flag.
										// After the call to ScriptStringAnalyse, then the pwOutGlyphs parameter to ScriptStringOut
										// must point to an array of cGlyphs WORDs not cString WORDs.
				-1,						// [in] Width that ScriptStringOut will request to fit the string into.
										// A value of -1 is a meaningless number but avoids any string truncation by ScriptStringOut,
										// and is therefore useful in combination with SSA_CLIP for complex characters that overflow their advance widths.
				ref control,			// [in, out] Options to include when processing complex scripts, see SCRIPT_CONTROL structure.
										// The input for this member should conform to Unicode 3.0, which is available from
										// http://www.unicode.org.
				ref state,				// [in, out] Options to include when processing complex scripts, see SCRIPT_STATE structure.
										// The input for this member should conform to Unicode 3.0, which is available from
										// http://www.unicode.org.
				dx,						// [in] Optional (NULL may be passed). If supplied this parameter represents the
										// distances in pixels between the left side of each character cell and the left side
										// of the next character cell along the baselineʹs in the string to the right.
										// This is typically the unspaced advance widths of the complex characters in the string.
										// Used to calculate snapping widths in the analysis.
				ref tabDef,				// [in] Number of letters in a tab stop.
				inClass,				// [in] Character shape direction, each member is essentially a WORD.
										// If this parameter is set to NULL then the default Unicode Shaping Engine behavior is
										// that of ATM_NOTINCLASS
										// see winnt.h for details
				out stringAnalysis);	// [out] The address of a pointer that receives a pointer to an SSA (string analyser) structure for this string.
										// The structure is used as an input to the subsequent ScriptStringOut and ScriptString_pLogAttr functions.
			//free resources
			Gdi32.SelectObject(hdc, oldFont);
			Gdi32Font.DeleteObject(hFont);
			graphics.ReleaseHdc(hdc);
			return hr == Constants.S_OK;
		}

		public static bool GetGlyphABCWidth(
					  System.Drawing.Graphics graphics,
				System.Drawing.Font font,
				ushort glyphID,
				out Gdi32Font.ABC abc)	 
		{
			IntPtr hdc = graphics.GetHdc();
			//select the font into the device context for the API call
			IntPtr hFont = font.ToHfont();
			IntPtr oldFont = Gdi32.SelectObject(hdc, hFont);
			
			IntPtr scriptCache = new IntPtr(0);
			int hr = ScriptGetGlyphABCWidth(hdc, ref scriptCache, glyphID, out abc);
			//free resources
			ScriptFreeCache(ref scriptCache);
			Gdi32.SelectObject(hdc, oldFont);
			Gdi32Font.DeleteObject(hFont);
			graphics.ReleaseHdc(hdc);
			return hr == Constants.S_OK;
		}

		public static SCRIPT_ANALYSIS[] AnalyseScript(string text)
		{
			//1. RecordDigitSubstitution
			SCRIPT_DIGITSUBSTITUTE digitSubs; 
			RecordDigitSubstitution(out digitSubs);
			//2. ApplyDigitSubstitution
			SCRIPT_CONTROL control; SCRIPT_STATE state;
			ApplyDigitSubstitution(digitSubs, out state, out control);
			//3. Itemize
			SCRIPT_ITEM[] items; 
			Itemize(text, control, state, out items);
			// Itemize leaves items null for empty or null text, so AnalyseScript needs non-empty
			// input. The result also contains the trailing end-marker analysis.
			int nItems = items.Length;
			SCRIPT_ANALYSIS[] analysis = new SCRIPT_ANALYSIS[nItems];
			for (int i=0; i<nItems; i++)
				analysis[i] = items[i].Analysis;
			return analysis;
		}

		public static int GetArabicScriptID()
		{
			char[] buf = new char[5];
			buf[0] = 'ش'; buf[1] = 'م'; buf[2] = 'م'; buf[3] = 'ث'; buf[4] = 'س';
			SCRIPT_ANALYSIS[] a = AnalyseScript(new string(buf)); 
			// The sample text is used only for its script id, which is read from the first item.
			return a[0].Script;
		}

		public static int GetHebrewScriptID()
		{
			char[] buf = new char[5];
			buf[0] = 'ה'; buf[1] = 'מ'; buf[2] = 'א'; buf[3] = 'ו'; buf[4] = 'ת';
			SCRIPT_ANALYSIS[] a = AnalyseScript(new string(buf)); 
			return a[0].Script;
		}

		public static int GetLatinScriptID()
		{
			char[] buf = new char[6];
			buf[0] = 's'; buf[1] = 'a'; buf[2] = 'm'; buf[3] = 'p'; buf[4] = 'l'; buf[5] = 'e';
			SCRIPT_ANALYSIS[] a = AnalyseScript(new string(buf)); 
			return a[0].Script;
		}

		public static int GetSymbolScriptID()
		{
			char[] buf = new char[4];
			buf[0] = '('; buf[1] = ' '; buf[2] = '!'; buf[3] = ')';
			SCRIPT_ANALYSIS[] a = AnalyseScript(new string(buf)); 
			return a[0].Script;
		}

		public static int GetDigitScriptID()
		{
			char[] buf = new char[4];
			buf[0] = '1'; buf[1] = '2'; buf[2] = '3'; buf[3] = '4';
			SCRIPT_ANALYSIS[] a = AnalyseScript(new string(buf)); 
			return a[0].Script;
		}

		public static GlyphMappingResult GetGlyphToUnicodeMapping(
				System.Drawing.Font font,
			System.Drawing.Graphics graphics,
			Gdi32Font.GlyphSet glyphSet,
			out int[] glyph2unicode)	 
		{
			// Indexed by glyph id, one slot for each value below 65535. A value of 0 means no
			// character has been mapped to that glyph yet.
			glyph2unicode = new int[65535];
			IntPtr hdc = graphics.GetHdc();
			//select the font into the device context for the API call
			IntPtr hFont = font.ToHfont();
			IntPtr oldFont = Gdi32.SelectObject(hdc, hFont);
			int ranges = glyphSet.ranges.Length;
			ushort[] glyphs = new ushort[3];
			IntPtr scriptCache = new IntPtr(0);
			GlyphMappingResult glyphMapResult = GlyphMappingResult.OK;
			for(int range=0; range < ranges; range++)
			{
				//the range in the array
				char lowChar = glyphSet.ranges[range].wcLow;
				// The range covers wcLow up to but not including wcLow + glyphs. For example,
				// wcLow 0x20 with 3 glyphs maps 0x20, 0x21 and 0x22.
				char highChar = (char)(glyphSet.ranges[range].wcLow + glyphSet.ranges[range].glyphs);
				for(char uni = lowChar; uni < highChar; uni++)
				{
					int hr = ScriptGetCMap(hdc, ref scriptCache, uni.ToString(), 1, (uint)CmapFlags.DEFAULT, glyphs);
					if(hr == 0)
					{
						int pos = glyphs[0];
						// The first character found for a glyph wins, and later characters that
						// map to the same glyph only set the MultiUnicodesToSingleGlyph flag. The
						// comparison with 0 also means glyph slot 0 can be overwritten until it
						// holds a non-zero character.
						if(glyph2unicode[pos] == 0)
						{
							glyph2unicode[pos] = uni;
							// glyphs has three elements but only one character is queried. A
							// non-zero second element is treated as the character producing more
							// than one glyph.
							if(glyphs[1] != 0)
								glyphMapResult |= GlyphMappingResult.MultiGlyphsToSingleUnicode;
						}
						else
							glyphMapResult |= GlyphMappingResult.MultiUnicodesToSingleGlyph;
					}
					else
					{
						glyphMapResult |= GlyphMappingResult.Error;
					}
				}//for uni
			} //for ranges

			ScriptFreeCache(ref scriptCache);
			Gdi32.SelectObject(hdc, oldFont);
			Gdi32Font.DeleteObject(hFont);
			graphics.ReleaseHdc(hdc);
			return glyphMapResult;
		}

		public static bool ShapeText(string text, VFontMetrics fontMetrics, bool rightToLeft,
			out string shapedText, out int[] advance, out bool bidiText, out bool firstItemIsRTL, out bool hasRTLItems)
		{
			shapedText	= null;
			advance		= null;
			bidiText	= false;
			firstItemIsRTL = false;
			hasRTLItems	= false;
			
			/********************************************************************************
			 * check if text is "complex" - if not: return false - no shaping is necessary  *
			 * ******************************************************************************/
			if(!IsComplex(text))
				return false;

			System.Drawing.Font font = fontMetrics.Font;
			// A Graphics object for the screen (hwnd 0) is used only for measuring. Each helper
			// takes its own HDC from it and releases it again.
			System.Drawing.Graphics	graphics = System.Drawing.Graphics.FromHwnd(new IntPtr(0));
			
			/********************************************************************************
			 * get the mapping of glyphs to unicode characters in the specified font -> map *
			 * ******************************************************************************/
			int[] charGlyphMapping;
			GetGlyphToUnicodeMapping(font, graphics, fontMetrics.GlyphSet,
					/* return */		out charGlyphMapping);

			/********************************************************************************
			 * determine Font properties                                                    *
			 * ******************************************************************************/
			SCRIPT_FONTPROPERTIES sfp = new SCRIPT_FONTPROPERTIES();
			GetFontProperties(graphics, font, ref sfp);

			//RTL orientation
			SCRIPT_DIGITSUBSTITUTE digitSubs; 
			SCRIPT_CONTROL control; SCRIPT_STATE state;

			//1. RecordDigitSubstitution
			RecordDigitSubstitution(out digitSubs);
			//2. ApplyDigitSubstitution
			ApplyDigitSubstitution(digitSubs, out state, out control);
			//and  DON'T touch the DIGITSUBSTITUTE struct

			shapedText = "";

			//get runs of the same language
			string[] segments;
			string currSegment;
			ArrayList advanceArray = new ArrayList();
			int oldcnt = 0;
			text = text.Replace("\r\n", "\n");
			segments = text.Split('\n');
			for(int s=0; s < segments.Length; s++)
			{
				currSegment = segments[s];
				int	offset = 0;
				if(currSegment != "")
				{
					ArrayList glyphArray = new ArrayList(currSegment.Length + 4); //just reserve sufficient capacity
					/********************************************************************************
					 * Itemize - for each run (possible different language) that comprises the text *
					 * call ScriptItemize - thus languages are detected                             *
					 * ******************************************************************************/
					SCRIPT_ITEM[] items;
					Itemize(currSegment, control, state, out items);
					
					/********************************************************************************
					 * now we know the script languages of each run used in the text                *
					 * we can set up ItemInfo structures and laying them                            *
					 * ******************************************************************************/
					ItemInfo[] itemLanguage = GetItemInfo(items, currSegment, rightToLeft);

					//itemcount==anzahl der runs oder unterschiedl. sprachen in der string.
					int	itemCount = items.Length;	//number of runs
					if(s == 0)
						firstItemIsRTL = itemLanguage[0].OrigChrLayout == VisualLayout.RTL;

					/********************************************************************************
					 * glyphRun == the sum of the glyphs of all the RUNS in the text                *
					 * ******************************************************************************/
					int itemRuns = items.Length;
					// Stops before the last item, which only marks the end of the text. itemCount
					// == 2 therefore means a single real run.
					for (int run=0; run < itemRuns - 1; run++)
					{
						string runString = itemLanguage[run].RunText;
						
						if (itemLanguage[run].OrigChrLayout != VisualLayout.Neutral)
							if (rightToLeft && itemLanguage[run].ChrLayout == VisualLayout.LTR)
								bidiText = true;
							else if (!rightToLeft && itemLanguage[run].ChrLayout == VisualLayout.RTL)
								bidiText = true;
						hasRTLItems = hasRTLItems || (itemLanguage[run].OrigChrLayout == VisualLayout.RTL);
						
						// InhibitSymSwap stops mirrored symbols such as brackets from being
						// swapped. It is set for every run when the base direction is left to
						// right, and for runs whose analysis is already right to left.
						if (items[run].Analysis.LayoutRTL || !rightToLeft) 
						{
							items[run].Analysis.ScriptState.InhibitSymSwap = true;
						}
						/********************************************************************************
						 * only get CMAP -> charGlyphMapping (necessary for proper analysis)            *
						 * note that the layout has already been determined before                      *
						 * ******************************************************************************/
						ushort[] tmpGlyphs;
						GetCMap(graphics, font, runString, out tmpGlyphs);
						ushort[] tmpGlyphs2 = tmpGlyphs;

						//Get the glyphs for the text
						//provide the analysis for the shaping!
						ushort[] glyphs;
						SCRIPT_VISATTR[] visAttr = null;
						Shape(graphics, font, runString, items[run], out glyphs, out visAttr);

						int[] glyphAdvanceWidths;
						GOFFSET[] gOffs = null;
						Gdi32Font.ABC abc;
						//glyphAdvanceWidths == advance of each glyph as offsets from previous glyphs
						Place(graphics, font, glyphs, visAttr, new SCRIPT_ANALYSIS[] { items[run].Analysis }, out glyphAdvanceWidths, out gOffs, out abc);

						// For a right-to-left base, each run's advances are inserted at oldcnt, the
						// count recorded after the previous line, so runs of the same line are
						// stacked in reverse run order at that position. Otherwise they are appended.
						if (rightToLeft)
							advanceArray.InsertRange(oldcnt, glyphAdvanceWidths);
						else
							advanceArray.AddRange(glyphAdvanceWidths);

						//neutral items laid out left to right keep the glyphs of the CMAP
						if (itemLanguage[run].OrigChrLayout == VisualLayout.Neutral && itemLanguage[run].ItemLayout == VisualLayout.LTR)
							glyphs = tmpGlyphs2;
						
						// When there is a single real run, its glyphs are appended in the order
						// ScriptShape gave them, with no bidi reordering.
						if (itemCount == 2) 
						{
							//one language in run -> workaround for CJK languages + symbols/e.g. "顕" ,"！"
							glyphArray.AddRange(glyphs);
						}
						else if (rightToLeft)
						{	//right to left
							if (itemLanguage[run].ItemLayout == VisualLayout.RTL)
							{
								if (itemLanguage[run].ChrLayout == VisualLayout.RTL)
								{
									if(itemLanguage[run].BidiLevel != 1)
									{
										// Inserting one glyph at a time at index 0 reverses the
										// run. InsertRange(0, …) in the other branch keeps the
										// run's order and only places it in front.
										for(int j=0; j<glyphs.Length; j++)
											glyphArray.Insert(0, glyphs[j]);
									}
									else
										glyphArray.InsertRange(0, glyphs);
								}
								else if (itemLanguage[run].ChrLayout == VisualLayout.LTR)
								{
									// Glyph index 0x03 is tested at the start and end of the run.
									// Depending on the SOIR/EOIR flags, that glyph is moved to the
									// front separately, so it lands on the opposite side from the
									// rest of the run.
									bool isBrace = glyphs[0] == 0x03;
									bool isBrace2 = glyphs[glyphs.Length-1] == 0x03;
									if(itemLanguage[run].SOIR && itemLanguage[run].EOIR && isBrace && isBrace2)
									{
										glyphArray.InsertRange(0, glyphs);
										// offset remembers how many glyphs now sit at the front of
										// the line, so the left-to-right runs that follow are
										// inserted after them and keep their reading order.
										offset = glyphs.Length;
									}
									else if(itemLanguage[run].SOIR && isBrace)
									{
										glyphArray.Insert(0, (ushort)0x03);
										ushort[] tmpGlyphArray = new ushort[glyphs.Length-1];
										System.Array.Copy(glyphs, 1, tmpGlyphArray, 0, glyphs.Length-1);
										glyphArray.InsertRange(0, tmpGlyphArray);
										offset = glyphs.Length-1;
									}
									else if(itemLanguage[run].EOIR && isBrace2)
									{
										ushort[] tmpGlyphArray = new ushort[glyphs.Length-1];
										System.Array.Copy(glyphs, 0, tmpGlyphArray, 0, glyphs.Length-1);
										glyphArray.InsertRange(0, tmpGlyphArray);
										glyphArray.Insert(0, (ushort)0x03);
										offset = glyphs.Length;
									}
									else
									{
										glyphArray.InsertRange(0, glyphs);
										offset = glyphs.Length;
									}
								}
							}
							else if (itemLanguage[run].ItemLayout == VisualLayout.LTR)
							{ //LTR
								bool isBrace = glyphs[glyphs.Length-1] == 0x03;
								if (itemLanguage[run].EOIR && isBrace)
								{
									ushort[] tmpGlyphArray = new ushort[glyphs.Length-1];
									System.Array.Copy(glyphs, 0, tmpGlyphArray, 0, glyphs.Length-1);
									glyphArray.InsertRange(offset, tmpGlyphArray);
									glyphArray.Insert(0, (ushort)0x03);
									offset = glyphs.Length;
								}
								else
								{
									glyphArray.InsertRange(offset, glyphs);
									offset = offset + glyphs.Length; //insert at end
								}
							} //LTR
						} //RTL
						else //left to right
						{
							if (itemLanguage[run].ItemLayout == VisualLayout.LTR)
							{
								if (itemLanguage[run].ChrLayout == VisualLayout.LTR)
								{
									glyphArray.AddRange(glyphs);
								}
								else
								{
									// offset is set to the current end, so a following item with
									// RTL ItemLayout is inserted at this position, ahead of the
									// glyphs appended here.
									offset = glyphArray.Count; //insert at beginning
									glyphArray.AddRange(glyphs);
								}
							}
							else if (itemLanguage[run].ItemLayout == VisualLayout.RTL)
							{	//insert at end
								glyphArray.InsertRange(offset, glyphs);
							}
						} //LTR
					} //for glyphruns

					/********************************************************************************
					 * from Glyphs back to a string                                                 *
					 * ******************************************************************************/
					shapedText = shapedText + CreateStringFromGlyphs(glyphArray, charGlyphMapping);
				}
				if(s < segments.Length-1)
				{
					//append carriage return
					shapedText = shapedText + "\n";
					// -1 marks the position of a line break in the advance list. The overload for
					// CharEnriched text uses the same value for strings that were not shaped.
					advanceArray.Add(-1);
				}
				// Records where the next line's advances start, so the inserts for that line stay
				// behind all earlier lines.
				oldcnt = advanceArray.Count;
			}//for segments

			//advance widths of all glyphs
			advance = (int[])advanceArray.ToArray(typeof(int));

			return true;
		}


		public static bool ShapeText(CharEnriched[] text, VFontMetrics[] fontMetrices,
			bool rightToLeft, out CharEnriched[] shapedText, out int[] advance,
			out bool bidiText, out bool firstItemIsRTL, out bool hasRTLItems)
		{
			shapedText	= null;
			advance		= null;
			bidiText	= false;
			firstItemIsRTL = false;
			hasRTLItems	= false;

			if( text==null   || text.Length==0 ||
				fontMetrices==null || fontMetrices.Length==0)
				return false;
				
			bool shaped=false;
			System.Collections.Generic.List<CharEnriched> shapedCharList=new System.Collections.Generic.List<CharEnriched>(text.Length);
			System.Collections.Generic.List<int> advanceList=new System.Collections.Generic.List<int>(text.Length);

			bool tmpShaped=false;
			string tmpText=null;
			int[] tmpAdvance=null;

			bool tmpBidi=false;
			bool tmpFirstItemIsRTL=false;
			bool tmpHasRTLItems=false;

			StringEnriched[] stringList=StringEnriched.BuildStringList(text);

			int stringCount=stringList.Length;
            for (int i = 0; i < stringCount; i++)
            {
                // Each string of uniform font is shaped with the metrics selected by its
                // FontIndex. fontMetrices must therefore contain every index that BuildStringList
                // produces.
                tmpShaped = ShapeText(stringList[i].String, fontMetrices[stringList[i].FontIndex], rightToLeft,
                                      out tmpText, out tmpAdvance,
                                      out tmpBidi, out tmpFirstItemIsRTL, out tmpHasRTLItems);

                bidiText = bidiText || tmpBidi;
                hasRTLItems = hasRTLItems || tmpHasRTLItems;   

                // Only the first string decides firstItemIsRTL. bidiText and hasRTLItems are
                // combined across all strings with OR.
                if (i == 0)
                    firstItemIsRTL = tmpFirstItemIsRTL;
                
                // When shaping happened, the string is replaced by the shaped text, so ToCharArray
                // yields one entry per shaped character and the advances stay aligned with them.
                if (tmpShaped)
                    stringList[i].String = tmpText; //we need the shaped string to know how may CharEnriched objects we get back again
                else
                {
                    int length2 = stringList[i].String.Length;
                    // Unshaped strings get -1 for each character, which keeps advance the same
                    // length as shapedText.
                    tmpAdvance = new int[length2];
                    for (int k = 0; k < length2; k++)
                        tmpAdvance[k] = -1;
                }

                shapedCharList.AddRange(stringList[i].ToCharArray());
                advanceList.AddRange(tmpAdvance);

                shaped = shaped || tmpShaped;
            }

            shapedText = shapedCharList.ToArray();
			advance = advanceList.ToArray();

			return shaped;
		}

		/***********************************************************************/
		//use runs for itemcount
		private static ItemInfo[] GetItemInfo(SCRIPT_ITEM[] items, string text, bool baseRtl)
		{
			if(items == null || items.Length == 0) return null;
			// One fewer entry than items, because the final SCRIPT_ITEM only marks the end
			// position and has no run of its own.
			ItemInfo[] info = new ItemInfo[items.Length-1];
			// Despite the names, rtl holds the base direction and ltr holds the opposite
			// direction.
			VisualLayout rtl = baseRtl ? VisualLayout.RTL : VisualLayout.LTR;
			VisualLayout ltr = baseRtl ? VisualLayout.LTR : VisualLayout.RTL;
			// runCount is the low bit of the base embedding level: 1 for a right-to-left base and
			// 0 for a left-to-right base. It is compared with BidiLevel throughout the SOIR/EOIR
			// rules.
			int runCount = baseRtl? 1: 0;

			int arabic_script = GetArabicScriptID();
			int latin_script  = GetLatinScriptID();
			// The result is not kept, so every item that is not digit, Arabic or Latin, including
			// symbol items, falls through to the neutral branch.
			GetSymbolScriptID();
			int digit_script  = GetDigitScriptID();

			int l = items.Length-1;

			//set the basic/strong layout - decisions are made later on
			for(int t=0; t<l; t++)
			{
				info[t] = new ItemInfo();
				// A run's length is the next item's CharPos minus its own. This only works because
				// items carries the extra trailing entry produced by Itemize.
				info[t].RunText = text.Substring(items[t].CharPos, items[t+1].CharPos - items[t].CharPos);
				// Keeps only the low bit of the embedding level, so 0 means even (left to right)
				// and 1 means odd (right to left). Levels 2 and 4 both become 0.
				info[t].BidiLevel = items[t].Analysis.ScriptState.BidiLevel & 1; //even or odd
				if(items[t].Analysis.Script == digit_script)
				{
					info[t].ChrLayout = VisualLayout.Digit; //place holder until further determination - always left to right
					info[t].IsStrongChar = true;
					info[t].OrigChrLayout = VisualLayout.Digit;
				}
				else if(items[t].Analysis.Script == arabic_script)
				{
					info[t].ChrLayout = VisualLayout.RTL;
					info[t].IsStrongChar = true; 
					info[t].OrigChrLayout = VisualLayout.RTL;
				}
				else if (items[t].Analysis.Script == latin_script)
				{
					info[t].ChrLayout = VisualLayout.LTR;
					info[t].IsStrongChar = true; 
					info[t].OrigChrLayout = VisualLayout.LTR;
				}
				else 
				{
					//Neutral
					if(t == 0)
						info[t].ChrLayout = rtl;
					else
						info[t].ChrLayout = VisualLayout.Neutral;
					//all other layouts "NEUTRAL" or "STRONG/AMBIGUOUS"
					info[t].OrigChrLayout = VisualLayout.Neutral;
				}
			}

			//look ahead analysis - for every text ---------------------------------
			VisualLayout nextStrongLayout = VisualLayout.Neutral; 
			int nextStrongIndex = -1;
			// Walks backwards so that each item records the nearest strong item after it. The
			// item's own direction is recorded before it is considered, so an item never points to
			// itself.
			for(int t=l-1; t>=0; t--)
			{
				info[t].NextStrongLayout = nextStrongLayout;
				info[t].NextStrongIndex = nextStrongIndex;
				//was item layout STRONG/AMBIGUOUS
				if(info[t].IsStrongChar && info[t].ChrLayout != 		VisualLayout.Digit)
				{
					nextStrongLayout = info[t].ChrLayout;
					nextStrongIndex = t;
				}
				else if (info[t].ChrLayout == VisualLayout.Digit)
				{
					//we got a weak character - decide based on the closest strong character
					if(items[t].Analysis.LayoutRTL)
					{
						nextStrongLayout = VisualLayout.RTL;
						// A digit run inside right-to-left analysis is forced to level 1 and acts
						// as a right-to-left strong neighbour for the items before it.
						info[t].BidiLevel = 1;
					}
					else
						nextStrongLayout = VisualLayout.LTR; //the neighbours may be RTL but since EN are weak this experiment was conducted
					nextStrongIndex = t;
				}
			} 
			//----------------------------------------------------------------------

			//look behind analysis - for every neutral or weak character ---------------------------------
			VisualLayout leftStrongLayout = info[0].ChrLayout;
			//new settings for the first character - decided above since we needed the following analysis
			if(leftStrongLayout == VisualLayout.Neutral)
				leftStrongLayout = rtl;
			else if(leftStrongLayout == VisualLayout.Digit)
			{
				//digit arabic, pashto numbers always LTR display in Arabic script
				info[0].ChrLayout = VisualLayout.LTR;
				info[0].IsStrongChar = true;
				leftStrongLayout = rtl;
			}

			//LTR und RTL need to be resolved
			for(int t=1; t<l; t++)
			{
				if(info[t].ChrLayout == VisualLayout.Neutral)
				{
					// A neutral takes the direction of its neighbours only when the strong items
					// on both sides agree. Otherwise it takes the base direction.
					if(leftStrongLayout == info[t].NextStrongLayout)
						info[t].ChrLayout = leftStrongLayout;
					else
						info[t].ChrLayout = rtl;
				}
				else if(info[t].ChrLayout == VisualLayout.Digit)
				{
					//Arabic Number support
					info[t].ChrLayout = VisualLayout.LTR;
					if(leftStrongLayout == ltr)
						info[t].IsStrongChar = true;
				}
				else
				{
					leftStrongLayout = info[t].ChrLayout;
				}
			}
			//---------------------------------------------------------------------------

			//first strong - shape to right or left? = workarray determining the location of neut run
			info[0].ItemLayout = rtl;
			if(info[0].IsStrongChar && info[0].ChrLayout != VisualLayout.Digit)
				leftStrongLayout = info[0].ChrLayout;
			else
				leftStrongLayout = rtl;

			//set the layout for each run LTR or RTL - run == part of a text in a specific script
			for(int t=1; t<l; t++)
			{
				if(items[t].Analysis.Script == latin_script)
				{
					if(rtl == VisualLayout.LTR || leftStrongLayout == VisualLayout.LTR )
						info[t].ItemLayout = VisualLayout.LTR;
					else
						info[t].ItemLayout = VisualLayout.RTL;
					leftStrongLayout = VisualLayout.LTR;
				}
				else if (items[t].Analysis.Script == arabic_script)
				{
					if(rtl == VisualLayout.RTL || leftStrongLayout == VisualLayout.RTL)
						info[t].ItemLayout = VisualLayout.RTL;
					else
						info[t].ItemLayout = VisualLayout.LTR;
					leftStrongLayout = VisualLayout.RTL;
				}
				else if(items[t].Analysis.Script == digit_script)
				{
					//arabic, hindi, pashto digits
					info[t].ItemLayout = leftStrongLayout; //inherits direction (vor- or nachher)
					info[t].ChrLayout = VisualLayout.LTR;
				}
				else //could be every other script than LTR or RTL 
				{
					if (leftStrongLayout == rtl)
					{
						info[t].ItemLayout = rtl;
					}
					else
					{
						if(info[t].NextStrongLayout == ltr)
						{
							info[t].ItemLayout = ltr;
						}
						else
						{
							info[t].ItemLayout = rtl;
						}
					}
				}
			}

			//Set Interchange  Rule Flags according to statefullnes of BidiLevel
			info[0].SOIR = true; //first would be true anyway but...
			// priorBidiLevel holds the level of the item before t. A change of level between
			// strong items starts a new run (SOIR) or ends one (EOIR).
			int priorBidiLevel = info[0].BidiLevel;

			int lastIndex = -1; //last index of a strong character
			// With a single real run, that run both starts and ends an interchange sequence.
			if(l == 1)
				//Only ONE Language - ONE Text - SOIR and EOIR are TRUE...
				info[0].EOIR = true;
			else
			{
				//special rules for texts longer than one character = > more than one language or an old style Language one language
				if(info[0].IsStrongChar)
				{
					nextStrongIndex = info[0].NextStrongIndex;
					//character strong? if BidiLevel changes EOIR is true for both glyph.runs (where different Bidilevels actually occur)
					//rule if the last string != first string and the next strong character != first strong = EOIR is true; SAME LOGIC IS APPLIED for SOIR (in scond part) 
					if(priorBidiLevel != info[1].BidiLevel && info[1].IsStrongChar || priorBidiLevel != runCount 
						&& !info[1].IsStrongChar && (nextStrongIndex == -1 || 
						(nextStrongIndex > -1 && info[nextStrongIndex].BidiLevel == runCount)))
					{
						info[0].EOIR = true;
					}

					lastIndex = 0;
				}
				//not important for first case but set the last index anyway - for next iteration
				else if(info[1].BidiLevel != runCount)
				{
					info[0].EOIR = true;
				}

				//strong char or not - covers all cases - look ahead what is there and decide EOIR or not EOL?
				for(int t=1; t<l; t++)
				{
					if(info[t].IsStrongChar)
					{
						//character strong? then SOIR is true for both glyph.runs (where different Bidilevels actually occur)
						if((info[t-1].IsStrongChar  && priorBidiLevel != info[t].BidiLevel) || 
							info[t].BidiLevel != runCount
							&& !info[t-1].IsStrongChar && (lastIndex == -1 || lastIndex > -1 && info[lastIndex].BidiLevel == runCount))
						{	
							info[t].SOIR = true;
						}
					}
					else if(t < l-1)
					{
						nextStrongIndex = info[t].NextStrongIndex;

						//this is another item, surrounded by characters - set both TRUE
						if(info[t-1].IsStrongChar && priorBidiLevel != runCount && (nextStrongIndex == -1 ||
							(nextStrongIndex > -1 && info[nextStrongIndex].BidiLevel == runCount)))
						{
							info[t].SOIR = true;
						}
					}
					else //the item is last and previous valid
					{
						if(info[t-1].IsStrongChar && priorBidiLevel != runCount)
						{
							info[t].SOIR = true;
						}
					}

					if(info[t].IsStrongChar)
					{
						// next item != current bidilevel - EOIR is true
						if(t < l-1)
						{
							nextStrongIndex = info[t].NextStrongIndex;

							if(info[t+1].IsStrongChar && info[t].BidiLevel != info[t+1].BidiLevel ||
								info[t].BidiLevel != runCount 
								&& !info[t+1].IsStrongChar && (nextStrongIndex == -1 ||
								(nextStrongIndex > -1 && info[nextStrongIndex].BidiLevel == runCount)))
							{
								info[t].EOIR = true;
							}
						}
						else //next item is the last: EOIR is true
						{
							info[t].EOIR = true;
						}
						lastIndex = t;
					}
					else if(t < l-1)
					{
						//does not explicitly say to set EOIR - but if the next is valid and the last not valid(-1) then EOIR next and and last valid
						if(info[t+1].IsStrongChar && info[t+1].BidiLevel != runCount && 
							(lastIndex == -1 || lastIndex > -1 && info[lastIndex].BidiLevel != info[t+1].BidiLevel))
						{
							info[t].EOIR = true;
						}
					}
					else //last item is weak: EOIR is true
					{
						info[t].EOIR = true;
					}

					priorBidiLevel = info[t].BidiLevel;
				} //for each item
			} //only one char

			return info; //positions of glyphs
		}

		/***********************************************************************/
		private static string CreateStringFromGlyphs(ArrayList gList, int[] glyphToUnicode)
		{
			int gLength = gList.Count;
			ushort[] glyphs = new ushort[gLength];
			char[] unicode = new char[gLength];

			//pull the ushort from ArrayList
			gList.CopyTo(glyphs, 0);

			//convert glyph to unicode
			for(int i=0; i<gLength; i++)
				unicode[i] = (char)glyphToUnicode[glyphs[i]];

			return new String(unicode);
		}
	}
}
