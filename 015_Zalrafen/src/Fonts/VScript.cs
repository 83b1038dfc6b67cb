/*
 * Wraps Uniscribe and a few GDI calls in static methods that turn text into shaped glyphs and then
 * back into a string of display characters in visual order. Most public methods share one pattern:
 * they take an HDC from a Graphics, select a GDI font made from a System.Drawing.Font, and create
 * an empty script cache. They then make one Uniscribe call, free the cache, restore the old font,
 * delete the new one and release the HDC. ShapeText drives the pipeline: it splits text into
 * lines, itemizes each line into runs, resolves run directions in GetItemInfo, then gets, shapes
 * and places glyphs per run and reorders them per line. Glyph ids go back to characters through a
 * table built by GetGlyphToUnicodeMapping, while per-glyph advances are gathered alongside, with
 * -1 marking each line break.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections;
using Gdi32Font.Enumerations;
using Gdi32Font.Structs;

namespace Zalrafen.Fonts
{
    /// <summary>
	/// VScript Class. This Class encapsulates all the necessary Uniscribe functions required
	/// for displaying Complex Script like Arabic & Hebrew text. It offers all the
	/// necessary function for script detection, glyph shaping, placing, layout, etc..	
	/// 
	/// This Class isn't a Complete Library but it's just a portion pertinent to this project.
	/// It return it's results into .NET standard structures so it's a lot easier to use it in .NET   
	/// </summary>

	internal sealed class VScript
    {
        #region PlatformInvoke
        /// <summary>
        /// Together with the next declaration, supplies the locale id that RecordDigitSubstitution
        /// hands to ScriptRecordDigitSubstitution.
        /// </summary>
        [DllImport("kernel32.dll")]
        static extern uint GetSystemDefaultLCID();
        
        [DllImport("kernel32.dll")]
        static extern uint GetUserDefaultLCID();
        
        [DllImport("Usp10.dll")]
        extern static int ScriptApplyLogicalWidth(
            [In][MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] int[] piDx,
            int cChars, int cGlyphs,
            [In][MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] short[] pwLogClust,
            [In][MarshalAs(UnmanagedType.LPStruct)]SCRIPT_VISATTR psva,
            [In][MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] int[] piAdvance,
            [In][MarshalAs(UnmanagedType.LPStruct)]SCRIPT_ANALYSIS psa,
            ref Gdi32Font.ABC pABC,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)]int[] piJustify);

        /// <summary>
        /// Used by GetGlyphABCWidth; the cache is passed by ref so Uniscribe can fill an empty
        /// handle.
        /// </summary>
        [DllImport("usp10.dll")]
        extern static int ScriptGetGlyphABCWidth(IntPtr hdc, ref IntPtr scriptCache,
            ushort glyph, out Gdi32Font.ABC abc);

        [DllImport("Usp10.dll")]
        extern static int ScriptBreak(
            [In][MarshalAs(UnmanagedType.LPWStr)] string pwcChars,
            int cChars,
            [In][MarshalAs(UnmanagedType.LPStruct)]SCRIPT_ANALYSIS psa,
            out SCRIPT_LOGATTR psla);

        /// <summary>
        /// Returns an HRESULT rather than a bool; IsComplex turns it into a bool by testing for
        /// zero.
        /// </summary>
        [DllImport("Usp10.dll")]
        extern static int ScriptIsComplex(
            [In][MarshalAs(UnmanagedType.LPWStr)] string pwcChars,
            int cChars, IsComplexFlags flags);
        
        /// <summary>
        /// Fills a caller-supplied SCRIPT_FONTPROPERTIES for the font currently selected into the
        /// HDC.
        /// </summary>
        [DllImport("Usp10.dll")]
        extern static int ScriptGetFontProperties(
            IntPtr hdc, ref IntPtr scriptCache, ref SCRIPT_FONTPROPERTIES fontProps);

        [DllImport("usp10.dll")]
        extern static int ScriptRecordDigitSubstitution(
            uint Locale, out SCRIPT_DIGITSUBSTITUTE digitSubs);

        /// <summary>
        /// Two overloads of the same entry point: one passes recorded settings by ref, the other a
        /// raw pointer so a null pointer can be sent.
        /// </summary>
        [DllImport("Usp10.dll")]
        extern static int ScriptApplyDigitSubstitution(ref SCRIPT_DIGITSUBSTITUTE psds,
            out SCRIPT_CONTROL control, out SCRIPT_STATE state);

        [DllImport("usp10.dll")]
        extern static int ScriptApplyDigitSubstitution(IntPtr digitSubs,
            out SCRIPT_CONTROL control, out SCRIPT_STATE state);

        /// <summary>
        /// Declared with a uint return so its HRESULT compares directly with the uint values of
        /// UniscribeErrors, which Itemize needs for its E_OUTOFMEMORY retry loop.
        /// </summary>
        [DllImport("usp10.dll")]
        extern static uint ScriptItemize(
            [In][MarshalAs(UnmanagedType.LPWStr)] string text, int cInChars,
            int maxItems, ref SCRIPT_CONTROL control, ref SCRIPT_STATE state,
            [Out][MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)]SCRIPT_ITEM[] items,
            ref int nItems);

        /// <summary>
        /// Maps characters straight to default glyph ids of the selected font, one glyph per
        /// character, with no shaping.
        /// </summary>
        [DllImport("usp10.dll")]
        extern static int ScriptGetCMap(IntPtr hdc, ref IntPtr scriptCache,
            [In][MarshalAs(UnmanagedType.LPWStr)] string text, int cInChars, uint flags,
            [Out][MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] ushort[] glyphs);

        /// <summary>
        /// Produces an opaque analysis handle in stringAnalysis, which is returned to the caller of
        /// StringAnalyse.
        /// </summary>
        [DllImport("usp10.dll")]
        extern static int ScriptStringAnalyse(IntPtr hdc,
            [In][MarshalAs(UnmanagedType.LPWStr)] string text, int cInChars,
            int cGlyphs, int charSet, int flags, int reqWidth,
            ref SCRIPT_CONTROL control, ref SCRIPT_STATE state,
            [Out][MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] int[] dx,
            ref SCRIPT_TABDEF tabDef,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] byte[] inClass,
            out IntPtr stringAnalysis);

        /// <summary>
        /// Also returns uint so Shape can compare the result against UniscribeErrors.E_OUTOFMEMORY
        /// and grow its buffers.
        /// </summary>
        [DllImport("usp10.dll")]
        extern static uint ScriptShape(IntPtr hdc, ref IntPtr scriptCache,
            [In][MarshalAs(UnmanagedType.LPWStr)] string text, int cInChars, int maxGlyphs,
            ref SCRIPT_ANALYSIS analysis,
            [Out][MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] ushort[] glyphs,
            [Out][MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] ushort[] logClust,
            [Out][MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] SCRIPT_VISATTR[] visAttr,
            ref int nGlyphs);

        /// <summary>
        /// Fills one advance width and one GOFFSET per glyph, plus the ABC widths of the whole run.
        /// </summary>
        [DllImport("usp10.dll")]
        extern static int ScriptPlace(IntPtr hdc, ref IntPtr scriptCache,
            [In][MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] ushort[] glyphs, int cGlyphs,
            [In][MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] SCRIPT_VISATTR[] visAttr,
            [In][MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] SCRIPT_ANALYSIS[] analysis,
            [Out][MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] int[] advance,
            [Out][MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] GOFFSET[] Goffset,
            out Gdi32Font.ABC abc);     // pABC 

        /// <summary>
        /// Converts per-run embedding levels into visual-to-logical and logical-to-visual index
        /// maps.
        /// </summary>
        [DllImport("usp10.dll")]
        extern static int ScriptLayout(int cRuns,
            [In][MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] byte[] levels,
            [Out][MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] int[] visToLog,
            [Out][MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] int[] logToVis);

        /// <summary>
        /// Every method here that creates a script cache passes it to this call before returning,
        /// so no cache lives beyond a single method call.
        /// </summary>
        [DllImport("Usp10.dll")]
        extern static int ScriptFreeCache(ref IntPtr scriptCache);

        #endregion

        #region Constructor
        /// <summary>
        /// Private so the class is only reached through its static members.
        /// </summary>
        private VScript() { }
        #endregion
        
        #region Public Static Methods

        public static bool IsComplex(string str)
        {
            // Uses IsComplexFlags.COMPLEX as the default flag set.
            return IsComplex(str, IsComplexFlags.COMPLEX);
        }

        public static bool IsComplex(string str, IsComplexFlags flags)
        {
            // Each CRLF pair becomes one space before the check, so the length passed on shrinks
            // by one per line break; a bare CR or LF is left in place.
            str = str.Replace("\r\n", " ");

            int hr = ScriptIsComplex(str, str.Length, flags);
            // ScriptIsComplex reports complex text with S_OK, which is zero, so every other
            // result, failures included, reads as not complex.
            return (hr == 0);
        }

        
        public static bool GetFontProperties(System.Drawing.Graphics graphics,
            System.Drawing.Font font, ref SCRIPT_FONTPROPERTIES sfp)
        {            
            // While the HDC from GetHdc is held the Graphics must not be used for drawing, so
            // ReleaseHdc closes the method after every GDI and Uniscribe step.
            IntPtr hdc = graphics.GetHdc();
            IntPtr hFont = font.ToHfont();
            // The previously selected font is kept so it can be put back before the new GDI font
            // is deleted, since a font still selected into a DC should not be deleted.
            IntPtr oldFont = Gdi32Font.SelectObject(hdc, hFont);

            // A zero cache handle lets Uniscribe allocate a fresh cache for the selected font; it
            // is freed right after the single call.
            IntPtr scriptCache = new IntPtr();

            // On success sfp holds the font's script properties; on failure the method returns
            // false and sfp keeps whatever the call left in it.
            int hr = ScriptGetFontProperties(hdc, ref scriptCache, ref sfp);
            ScriptFreeCache(ref scriptCache);
            Gdi32Font.SelectObject(hdc, oldFont);
            
            Gdi32Font.DeleteObject(hFont);
            graphics.ReleaseHdc(hdc);

            return (hr == 0);                 
        }

        public static bool RecordDigitSubstitution(out SCRIPT_DIGITSUBSTITUTE digitSubs)
        {
            // Initialised before the call because out parameters must be assigned on every path.
            digitSubs = new SCRIPT_DIGITSUBSTITUTE();
            uint localeId = GetUserDefaultLCID();
            // The value from GetUserDefaultLCID is replaced here, so the system default locale is
            // the one whose digit settings get recorded.
            localeId = GetSystemDefaultLCID();

            int hr = ScriptRecordDigitSubstitution(localeId, out digitSubs);

            return (hr == 0);
        }

        /// <summary>
        /// Turns recorded digit substitution settings into the SCRIPT_CONTROL and SCRIPT_STATE that
        /// Itemize consumes; the out parameters are ordered state first, then control, the reverse
        /// of the native call.
        /// </summary>
        public static bool ApplyDigitSubstitution(SCRIPT_DIGITSUBSTITUTE digitSubs,
            out SCRIPT_STATE state, out SCRIPT_CONTROL control)
        {
            control = new SCRIPT_CONTROL();
            state = new SCRIPT_STATE();

            int hr = ScriptApplyDigitSubstitution(ref digitSubs, out control, out state);

            return (hr == 0);
        }

        /// <summary>
        /// Sends a null pointer instead of a recorded structure, so Uniscribe falls back to its
        /// default digit substitution settings.
        /// </summary>
        public static bool ApplyDigitSubstitution(out SCRIPT_STATE state, out SCRIPT_CONTROL control)
        {
            control = new SCRIPT_CONTROL();
            state = new SCRIPT_STATE();

            int hr = ScriptApplyDigitSubstitution(IntPtr.Zero, out control, out state);

            return (hr == 0);
        }

        /// <summary>
        /// Splits text into runs of uniform script and direction; on success items holds every run
        /// plus one terminating entry.
        /// </summary>
        public static bool Itemize(string inputText, SCRIPT_CONTROL control, SCRIPT_STATE state,
            out SCRIPT_ITEM[] items)
        {
            items = null;

            // Null or empty text returns false and leaves items null, so callers that read
            // items.Length need a non-empty string.
            if (inputText == null) return false;

            if (inputText.Length == 0)
            {
                return false;
            }
            
            uint hr = 0;
            int nCount = inputText.Length;
            // Starts with one slot per character plus one; for 10 characters that is 11 slots,
            // growing to 22, 44 and so on while Uniscribe reports E_OUTOFMEMORY.
            int maxItems = nCount + 1;
            int numItems = 0;
            SCRIPT_ITEM[] itemsArray = new SCRIPT_ITEM[maxItems];

            // The whole call is repeated with a new, larger array each time the buffer is too
            // small; control and state go by ref on every attempt.
            while (((uint)(hr = ScriptItemize(inputText, nCount, maxItems,
                ref control, ref state, itemsArray, ref numItems))) ==
                (uint)UniscribeErrors.E_OUTOFMEMORY)
            {
                maxItems <<= 1;
                itemsArray = new SCRIPT_ITEM[maxItems];
            }

            // Any result other than S_OK and E_OUTOFMEMORY falls through to return false with
            // items still null.
            if (hr == (uint)UniscribeErrors.S_OK)
            {
                // Uniscribe writes an extra item after the last real one whose CharPos equals the
                // text length, so numItems + 1 entries are copied; GetItemInfo uses it as items[i
                // + 1].CharPos to find where each run ends, and loops only to Length - 1.
                items = new SCRIPT_ITEM[numItems + 1];
                Array.Copy(itemsArray, 0, items, 0, numItems + 1);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Looks up the default glyph of each character in the font, one-to-one and without any
        /// contextual shaping.
        /// </summary>
        public static bool GetCMap(System.Drawing.Graphics graphics, System.Drawing.Font font,
            string text, out ushort[] glyphs)
        {
            glyphs = null;

            // Null or empty text returns false before any HDC is taken, leaving glyphs null.
            if (text == null || text.Length == 0)
                return false;

            IntPtr hdc = graphics.GetHdc();
            IntPtr hFont = font.ToHfont();
            IntPtr oldFont = Gdi32Font.SelectObject(hdc, hFont);

            IntPtr scriptCache = new IntPtr();

            int nInChars = text.Length;
            // One glyph per character, so on return glyphs.Length always equals text.Length.
            glyphs = new ushort[nInChars];

            // A nonzero HRESULT makes the method return false, yet glyphs stays allocated with
            // whatever the call wrote into it.
            int hr = ScriptGetCMap(hdc, ref scriptCache, text, nInChars, 1, glyphs);
            ScriptFreeCache(ref scriptCache);
            Gdi32Font.SelectObject(hdc, oldFont);

            Gdi32Font.DeleteObject(hFont);
            graphics.ReleaseHdc(hdc);              

            return (hr == 0);               
        }

        /// <summary>
        /// Shapes one run into glyph ids and visual attributes using the item's analysis; on
        /// success both arrays are trimmed to the real glyph count.
        /// </summary>
        public static bool Shape(System.Drawing.Graphics graphics, System.Drawing.Font font,
            string runString, SCRIPT_ITEM item, out ushort[] glyphs,
            out SCRIPT_VISATTR[] visAttr)
        {
            glyphs = null;
            visAttr = null;

            // An empty or null run returns false before touching the HDC, leaving glyphs and
            // visAttr null.
            if (runString == null || runString.Length == 0)
                    return false;

            uint hr = 0;
            IntPtr hdc = graphics.GetHdc();
            IntPtr hFont = font.ToHfont();
            IntPtr oldFont = Gdi32Font.SelectObject(hdc, hFont);

            IntPtr scriptCache = new IntPtr();

            int nGlyphs = 0;
            int nInChars = runString.Length;
            // Initial glyph capacity is twice the character count plus 16, so a 10-character run
            // starts with room for 36 glyphs; the capacity doubles on each E_OUTOFMEMORY.
            int maxGlyphs = nInChars * 2 + 16;

            glyphs = new ushort[maxGlyphs];
            //empty logClust array
            ushort[] logClust = new ushort[maxGlyphs];
            // glyphs, the local logClust and visAttr share one capacity and are replaced together
            // whenever the buffer grows.
            visAttr = new SCRIPT_VISATTR[maxGlyphs];

            // item.Analysis is passed by ref as ScriptShape requires; nGlyphs receives the count
            // of glyphs actually produced.
            while ((hr = ScriptShape(hdc, ref scriptCache, runString, nInChars,
                maxGlyphs, ref item.Analysis, glyphs, logClust, visAttr, ref nGlyphs)) ==
                (uint)UniscribeErrors.E_OUTOFMEMORY)
            {
                maxGlyphs *= 2;
                glyphs = new ushort[maxGlyphs];
                logClust = new ushort[maxGlyphs];
                visAttr = new SCRIPT_VISATTR[maxGlyphs];
            }
            
            if (hr == (uint)UniscribeErrors.S_OK)
            {
                // Trimming to nGlyphs makes Length equal the glyph count, which Place relies on
                // when it sizes its outputs from glyphs.Length; on failure the untrimmed buffers
                // stay in the out parameters.
                ushort[] glyphsBis = new ushort[nGlyphs];
                ushort[] logClustBis = new ushort[nGlyphs];
                SCRIPT_VISATTR[] visAttrBis = new SCRIPT_VISATTR[nGlyphs];
                Array.Copy(glyphs, 0, glyphsBis, 0, nGlyphs);
                Array.Copy(logClust, 0, logClustBis, 0, nGlyphs);
                Array.Copy(visAttr, 0, visAttrBis, 0, nGlyphs);

                glyphs = glyphsBis;
                logClust = logClustBis;
                visAttr = visAttrBis;
            }
            // Cleanup runs on success and failure alike, so the cache, font and HDC are never left
            // behind.
            ScriptFreeCache(ref scriptCache);
            Gdi32Font.SelectObject(hdc, oldFont);
            
            Gdi32Font.DeleteObject(hFont);
            
            graphics.ReleaseHdc(hdc);

            return (hr == (uint)UniscribeErrors.S_OK);            
        }

        /// <summary>
        /// Computes per-glyph advances and offsets for glyphs already shaped; glyphs and visAttr
        /// are expected to be the arrays Shape returned, and ShapeText passes a one-element array
        /// holding the run's analysis.
        /// </summary>
        public static bool Place(System.Drawing.Graphics graphics, System.Drawing.Font font,
            ushort[] glyphs, SCRIPT_VISATTR[] visAttr, SCRIPT_ANALYSIS[] analysis,
            out int[] advance, out GOFFSET[] gOffs, out Gdi32Font.ABC abc)
        {

            IntPtr hdc = graphics.GetHdc();
            IntPtr hFont = font.ToHfont();
            IntPtr oldFont = Gdi32Font.SelectObject(hdc, hFont);

            IntPtr scriptCache = new IntPtr();

            // Outputs are sized from glyphs.Length, giving exactly one advance and one offset per
            // glyph.
            advance = new int[glyphs.Length];
            gOffs = new GOFFSET[glyphs.Length];
            abc = new Gdi32Font.ABC();

            int hr = ScriptPlace(hdc, ref scriptCache, glyphs, glyphs.Length, visAttr,
                analysis, advance, gOffs, out abc);
            ScriptFreeCache(ref scriptCache);
            Gdi32Font.SelectObject(hdc, oldFont);
            
            Gdi32Font.DeleteObject(hFont);
            
            graphics.ReleaseHdc(hdc);

            return (hr == (uint)UniscribeErrors.S_OK);
        }

        /// <summary>
        /// Maps run order between logical and visual for runs with the given embedding levels; for
        /// levels {0,1,1} the two odd runs swap, so visToLog and logToVis both come out as {0,2,1}.
        /// </summary>
        public static bool Layout(int runs, byte[] levels, out int[] visToLog, out int[] logToVis)
        {
            visToLog = null;
            logToVis = null;

            // Fewer than one run or missing levels returns false with both maps null; levels is
            // expected to hold at least runs entries.
            if (runs < 1 || levels == null || levels.Length == 0)
                return false;

            visToLog = new int[runs];
            logToVis = new int[runs];

            int hr = ScriptLayout(runs, levels, visToLog, logToVis);
            return (hr == (uint)UniscribeErrors.S_OK);
        }

        /// <summary>
        /// Runs the string-level analysis for the whole text and hands back the resulting handle;
        /// no script cache is involved here.
        /// </summary>
        public static bool StringAnalyse(System.Drawing.Graphics graphics,
            System.Drawing.Font font, string text, int reqWidth, SCRIPT_CONTROL control,
            SCRIPT_STATE state, int[] dx, SCRIPT_TABDEF tabDef, byte[] inClass,
            out IntPtr stringAnalysis)
        {
            stringAnalysis = IntPtr.Zero;

            // Null or empty text returns false with stringAnalysis left as IntPtr.Zero.
            if (text == null || text.Length == 0)
                    return false;

            IntPtr hdc = graphics.GetHdc();
            IntPtr hFont = font.ToHfont();
            IntPtr oldFont = Gdi32Font.SelectObject(hdc, hFont);    

            // The glyph buffer size is 1.5 times the text length plus one, truncated, so 10
            // characters give 16; charset -1 and a required width of -1 are passed as fixed
            // values.
            int hr = ScriptStringAnalyse(hdc, text, text.Length,
                (int)((double)text.Length * 1.5) + 1, -1,
                128, -1, ref control, ref state,
                dx, ref tabDef, inClass, out stringAnalysis);
            // The analysis handle now belongs to the caller and is not freed here; only the font
            // and HDC are restored and released.
            Gdi32Font.SelectObject(hdc, oldFont);
            
            Gdi32Font.DeleteObject(hFont);
            
            graphics.ReleaseHdc(hdc);
                    
            return (hr == (int)UniscribeErrors.S_OK);
        }

        /// <summary>
        /// Reads the ABC widths of one glyph id under the given font.
        /// </summary>
        public static bool GetGlyphABCWidth(System.Drawing.Graphics graphics,
            System.Drawing.Font font, ushort glyphID, out Gdi32Font.ABC abc)
        {
            IntPtr hdc = graphics.GetHdc();
            IntPtr hFont = font.ToHfont();
            IntPtr oldFont = Gdi32Font.SelectObject(hdc, hFont);

            IntPtr scriptCache = new IntPtr();

            int hr = ScriptGetGlyphABCWidth(hdc, ref scriptCache, glyphID,
                out abc);
            ScriptFreeCache(ref scriptCache);
            Gdi32Font.SelectObject(hdc, oldFont);

            Gdi32Font.DeleteObject(hFont);
            graphics.ReleaseHdc(hdc);

            return (hr == 0);
        }

        /// <summary>
        /// Records the system digit substitution settings, applies them, itemizes the text and
        /// returns the analysis of every item.
        /// </summary>
        public static SCRIPT_ANALYSIS[] AnalyseScript(string text)
        {
            SCRIPT_DIGITSUBSTITUTE digitSubs;
            VScript.RecordDigitSubstitution(out digitSubs);

            SCRIPT_CONTROL control;
            SCRIPT_STATE state;
            VScript.ApplyDigitSubstitution(digitSubs, out state, out control);

            SCRIPT_ITEM[] items;
            VScript.Itemize(text, control, state, out items);

            // Includes the terminating item, so the array has one more entry than there are runs;
            // the script id methods below read only entry 0.
            int numItems = items.Length;

            SCRIPT_ANALYSIS[] scriptAnal = new SCRIPT_ANALYSIS[numItems];

            for (int i = 0; i < numItems; i++)
            {
                scriptAnal[i] = items[i].Analysis;
            }

            return scriptAnal;
        }

        /// <summary>
        /// Itemizes a fixed sample of letters and returns the script id of the first item;
        /// GetItemInfo compares each run's script against this id.
        /// </summary>
        public static int GetArabicScriptID()
        {
            char[] chars = new char[5];
            chars[0] = 'ش';
            chars[1] = 'م';
            chars[2] = 'م';
            chars[3] = 'ث';
            chars[4] = 'س';

            SCRIPT_ANALYSIS[] sa = VScript.AnalyseScript(new String(chars));

            return sa[0].Script;
        }

        /// <summary>
        /// Same approach with a different fixed letter sample; GetItemInfo treats runs with this
        /// script id like the Arabic ones.
        /// </summary>
        public static int GetHebrewScriptID()
        {
            char[] chars = new char[5];
            chars[0] = 'ה';
            chars[1] = 'מ';
            chars[2] = 'א';
            chars[3] = 'ו';
            chars[4] = 'ת';

            SCRIPT_ANALYSIS[] sa = VScript.AnalyseScript(new String(chars));

            return sa[0].Script;
        }

        /// <summary>
        /// Same approach with a short lowercase Latin sample; runs with this script id become
        /// strong LTR in GetItemInfo.
        /// </summary>
        public static int GetLatinScriptID()
        {
            char[] chars = new char[6];
            chars[0] = 'v';
            chars[1] = 'e';
            chars[2] = 'n';
            chars[3] = 't';
            chars[4] = 'u';
            chars[5] = 'z';

            SCRIPT_ANALYSIS[] sa = VScript.AnalyseScript(new String(chars));

            return sa[0].Script;
        }

        /// <summary>
        /// Same approach with brackets, a space and an exclamation mark; the result is computed in
        /// GetItemInfo alongside the other ids.
        /// </summary>
        public static int GetSymbolScriptID()
        {
            char[] chars = new char[4];
            chars[0] = '(';
            chars[1] = ' ';
            chars[2] = '!';
            chars[3] = ')';

            SCRIPT_ANALYSIS[] sa = VScript.AnalyseScript(new String(chars));

            return sa[0].Script;
        }

        /// <summary>
        /// Same approach with the digits 1 to 4; runs with this script id are classed as Digit in
        /// GetItemInfo.
        /// </summary>
        public static int GetDigitScriptID()
        {
            char[] chars = new char[4];
            chars[0] = '1';
            chars[1] = '2';
            chars[2] = '3';
            chars[3] = '4';

             SCRIPT_ANALYSIS[] sa = VScript.AnalyseScript(new String(chars));

             return sa[0].Script;
       }

        /// <summary>
        /// Builds a reverse table from glyph id to character by mapping every character in the
        /// font's glyph set ranges one at a time; the returned flags report collisions and failures
        /// found on the way.
        /// </summary>
        public static GlyphMappingResult GetGlyphToUnicodeMapping (System.Drawing.Font font,
            System.Drawing.Graphics graphics, Gdi32Font.GlyphSet glyphSet,
            out int[] glyph2unicode)
        {
            // Indexed by glyph id; an entry of 0 means no character has claimed that glyph yet,
            // and glyph ids reached by no character stay 0.
            glyph2unicode = new int[65535];
            IntPtr hdc = graphics.GetHdc();
            IntPtr hFont = font.ToHfont();
            IntPtr oldFont = Gdi32Font.SelectObject(hdc, hFont);

            int rangeCount = glyphSet.ranges.Length;
            // Output buffer reused for every lookup; the glyph for each single-character call is
            // read from index 0.
            ushort[] glyphCount = new ushort[3];
            IntPtr scriptCache = new IntPtr();
            GlyphMappingResult mappingResult = GlyphMappingResult.OK;

            for (int i = 0; i < rangeCount; i++)
            {
                // Each range covers its glyph count of consecutive code points from wcLow; wcLow
                // 0x41 with 26 glyphs covers 'A' through 'Z' and stops before 0x5B.
                char glyphIdx = glyphSet.ranges[i].wcLow;
                char glyphHighThreshold = (char)(glyphIdx + glyphSet.ranges[i].glyphs);
                for (char unicode = glyphIdx; unicode < glyphHighThreshold; unicode++)
                {
                    string uniStr = unicode.ToString();
                    // One character per call, so each lookup yields exactly one default glyph.
                    int hr1 = ScriptGetCMap(hdc, ref scriptCache, uniStr, 1, 1, glyphCount);
                    if (hr1 == 0)
                    {
                        int glyph = (int)glyphCount[0];
                        // The first character met that maps to a glyph is the one kept; if two
                        // characters both yield glyph 5, the second only raises
                        // MultiUnicodesToSingleGlyph and the table keeps the first.
                        if (glyph2unicode[glyph] == 0)
                        {
                            glyph2unicode[glyph] = unicode;
                            //situation where 2 glyphs are represented by the same code may come from ligatures
                            //if we are not treating right to left text, or from vowels, 
                            //or diacritics in Arabic, Hebrew whose default Char representations shouldn't ever map on read anyway 
                           if (glyphCount[1] != 0)
                               mappingResult |= GlyphMappingResult.MultiGlyphsToSingleUnicode;
                        }
                        else
                        {
                            //the same glyph being referenced by another unicode indicates a mapping that does not give the same result on read 
                            mappingResult |= GlyphMappingResult.MultiUnicodesToSingleGlyph;
                        }

                    }
                    else
                    {
                        // A failed lookup sets Error but the scan continues, so the result can
                        // combine several flags at once.
                        mappingResult |= GlyphMappingResult.Error;
                    }

                }
            }

            //dispose of the hdc
            ScriptFreeCache(ref scriptCache);
            // The cache is freed before the old font is reselected and the new one deleted,
            // following the same cleanup order as the other methods.
            Gdi32Font.SelectObject(hdc, oldFont);
            Gdi32Font.DeleteObject(hFont);

            graphics.ReleaseHdc(hdc);

            return mappingResult;
        }



        #endregion

        /// <summary>
        /// Converts complex text into a string of display characters in visual order, per line,
        /// with one advance per glyph and -1 per line break; bidiText reports whether any strong
        /// run opposes the base direction.
        /// </summary>
        public static bool ShapeText(string text, VFontMetrics fontMetrics, bool rightToLeft,
            out string shapedText, out int[] advance, out bool bidiText)
        {
            shapedText = null;
            advance = null;
            bidiText = false;

            // Non-complex text skips all work and returns false with shapedText and advance null
            // and bidiText false.
            if (IsComplex(text))
            {
                
                //*********************  Font Properties  ******************
                System.Drawing.Font           wingdingsFont = fontMetrics.Font;
                // A Graphics for window handle zero, used only to obtain a device context for font
                // measurement and shaping.
                System.Drawing.Graphics graphics = System.Drawing.Graphics.FromHwnd(new System.IntPtr());

                
                
                
                //create glyph-to-unicode mapping table

                int[] glyph2unicode;

                // The glyph-to-character table is built once per call and shared by every line.
                GetGlyphToUnicodeMapping(wingdingsFont, graphics, fontMetrics.GlyphSet,
                   out glyph2unicode);

                SCRIPT_FONTPROPERTIES sfp = new SCRIPT_FONTPROPERTIES();
                // Fills sfp from the font; nothing later in this method reads it.
                GetFontProperties(graphics, wingdingsFont, ref sfp);
                // Glyph id treated as the space glyph when the run edges are examined below.
                const ushort space_glyph = 3;
                                
            


                SCRIPT_DIGITSUBSTITUTE digitSubs;
                VScript.RecordDigitSubstitution(out digitSubs);

                SCRIPT_CONTROL control;
                SCRIPT_STATE state;
                // The same control and state from digit substitution are used to itemize every
                // line.
                VScript.ApplyDigitSubstitution(digitSubs, out state, out control);

                shapedText = "";

                string originalRun; 
                //ushort is same as unsigned short.
                //can't use uint instead since glyph2unicode needs indices of size 65535.
                ushort[] glyphs;
                ushort[] origGlyphs;

                
                SCRIPT_ITEM[] items;
                SCRIPT_VISATTR[] visAttr;
                //contains the unshaped contextual features for a run.
                SCRIPT_ANALYSIS[] analysis;
                int numItems;

                string runString;

                //used to cumulatively store advance info 
                ArrayList advanceArr = new ArrayList();

                //used as record keeping to (1) mark newlines in the advance array with -1s, 
                //and (2) overwrite previously inserted advance information. 
                int advCount = 0;
                ArrayList glyphsArr;

                int[] runAdvArr;
                // Insertion point inside glyphsArr for runs that must keep their order after an
                // earlier block; reset to 0 at the start of each line.
                int glyphsArrOffset;

                // CRLF becomes LF before splitting, so both line-end forms give the same lines; a
                // trailing newline yields a final empty line.
                text = text.Replace("\r\n", "\n");
                string[] lines = text.Split('\n');
                
                for (int lineIndex = 0; lineIndex < lines.Length; lineIndex++)
                {
                   

                    runString = lines[lineIndex];
                    glyphsArrOffset = 0;

                    // An empty line adds no glyphs or advances, only the separator handled further
                    // down.
                    if (runString != "")
                    {
                        // Fresh per line and filled in display order by the placement rules below.
                        glyphsArr = new ArrayList(runString.Length + 4);

                        //*********************  Script Itemize  ******************
                        VScript.Itemize(runString, control, state, out items);

                        // One ItemInfo per real item, with directions and SOIR/EOIR flags resolved
                        // for the whole line.
                        ItemInfo[] itemInfo = GetItemInfo(items, runString, rightToLeft);

                        numItems = items.Length;

                        analysis = new SCRIPT_ANALYSIS[numItems];
                        for (int i = 0; i < numItems; i++)
                        {
                            analysis[i] = items[i].Analysis;
                        }


                        // Stops before the terminating item, which has no run text.
                        for (int i = 0; i < numItems - 1; i++)
                        {

                            originalRun = itemInfo[i].RunText;

                            // Only strong runs count: bidiText becomes true when a run's resolved
                            // character direction opposes the base direction of the line.
                            if (itemInfo[i].OrigChrLayout != VisualLayout.Neutral)
                            {
                                if ((rightToLeft && itemInfo[i].ChrLayout == VisualLayout.LTR) ||
                                    (!rightToLeft && itemInfo[i].ChrLayout == VisualLayout.RTL))
                                    bidiText = true;
                            }

                            // if on an RTL line
                            if (items[i].Analysis.LayoutRTL || !rightToLeft)
                                items[i].Analysis.ScriptState.InhibitSymSwap = true;

                            //***********************  Get Glyphs  ********************
                            VScript.GetCMap(graphics, wingdingsFont, originalRun, out glyphs);

                            // The unshaped cmap glyphs are kept so they can replace the shaped
                            // ones for neutral runs placed LTR.
                            origGlyphs = glyphs;

                            //****************  Script Shape  *************************
                            if (!VScript.Shape(graphics, wingdingsFont, originalRun,
                                items[i], out glyphs, out visAttr))
                                continue;
                   
                            //********************  Script Place  ***********************
                            GOFFSET[] gOffs;
                            Gdi32Font.ABC abc;

                            // In RTL mode each run's advances are inserted at advCount, the start
                            // of the current line's segment, so later runs land before earlier
                            // ones; runs A with 3 advances and then B with 2 give B1 B2 A1 A2 A3.
                            // In LTR mode they are appended in run order.
                            VScript.Place(graphics, wingdingsFont, glyphs,
                                visAttr, new SCRIPT_ANALYSIS[] { items[i].Analysis }, out runAdvArr, out gOffs, out abc);

                            //accumulate advance info
                            if (rightToLeft)
                                advanceArr.InsertRange(advCount, runAdvArr);
                            else
                                advanceArr.AddRange(runAdvArr);
                                                
                            //get the original Font-specific "Glyphs" glyphCodes for the run for vertical offsets spacing
                            if (itemInfo[i].OrigChrLayout == VisualLayout.Neutral && itemInfo[i].ItemLayout == VisualLayout.LTR)
                            {
                                // Neutral runs whose item layout is LTR use the unshaped cmap
                                // glyphs instead of the shaped ones.
                                glyphs = origGlyphs;
                            }

                            // *******************  Word Wrap  ***********************

                            if (numItems == 2)
                            {
                                // A line with a single run, plus the terminator, is copied as
                                // shaped with no reordering.
                                glyphsArr.AddRange(glyphs);
                            }
                            else if (rightToLeft)
                            {
                                // Part 7b
                                if (itemInfo[i].ItemLayout == VisualLayout.RTL)
                                {
                                    // Part 7b
                                    if (itemInfo[i].ChrLayout == VisualLayout.RTL)
                                    {
                                        // BidiLevel holds only the parity. At even parity the
                                        // glyphs go in one by one at index 0, which reverses them
                                        // so g1 g2 g3 become g3 g2 g1; at odd parity the block
                                        // goes in at 0 in the order Shape gave. Either way the run
                                        // lands to the left of earlier runs.
                                        if (itemInfo[i].BidiLevel != 1)
                                        {
                                            for (int j = 0; j < glyphs.Length; j++)
                                                glyphsArr.Insert(0, glyphs[j]);
                                        }
                                        else
                                        {
                                            glyphsArr.InsertRange(0, glyphs);
                                        }
                                    }
                                    // Part 7a
                                    else if (itemInfo[i].ChrLayout == VisualLayout.LTR)
                                    {
                                        // Whether the run begins or ends with the space glyph;
                                        // together with SOIR and EOIR this decides which side the
                                        // space ends up on.
                                        bool oirStart = (glyphs[0] == space_glyph);
                                        bool oirEnd = (glyphs[glyphs.Length - 1] == space_glyph);
                                        if (itemInfo[i].SOIR && itemInfo[i].EOIR
                                            && oirStart != false && oirEnd != false)
                                        {
                                            // Both flags set and both edges are spaces: the run
                                            // goes in whole at 0 and the offset points just past
                                            // it.
                                            glyphsArr.InsertRange(0, glyphs);
                                            glyphsArrOffset = glyphs.Length;
                                        }
                                        else if (itemInfo[i].SOIR && oirStart != false)
                                        {
                                            // The leading space moves to the right of the run: for
                                            // sp a b the space goes in at 0 first and a b in front
                                            // of it, giving a b sp ahead of earlier runs, with the
                                            // offset covering a b only.
                                            glyphsArr.Insert(0, space_glyph);
                                            ushort[] tempGlyphs = new ushort[glyphs.Length - 1];
                                            Array.Copy(glyphs, 1, tempGlyphs, 0, (glyphs.Length - 1));
                                            glyphsArr.InsertRange(0, tempGlyphs);
                                            glyphsArrOffset = glyphs.Length - 1;
                                        }
                                        else if (itemInfo[i].EOIR && oirEnd != false)
                                        {
                                            // The trailing space moves to the left: a b sp becomes
                                            // sp a b ahead of earlier runs, and the offset points
                                            // past all three glyphs.
                                            ushort[] tempGlyphs = new ushort[glyphs.Length - 1];
                                            Array.Copy(glyphs, 0, tempGlyphs, 0, (glyphs.Length - 1));
                                            glyphsArr.InsertRange(0, tempGlyphs);
                                            glyphsArr.Insert(0, space_glyph);
                                            glyphsArrOffset = glyphs.Length;
                                        }
                                        else
                                        {
                                            // No space handling applies, so the run goes in at 0
                                            // unchanged and the offset points just past it.
                                            glyphsArr.InsertRange(0, glyphs);
                                            glyphsArrOffset = glyphs.Length;
                                        }
                                    }
                                }
                                // Part 7c
                                else if (itemInfo[i].ItemLayout == VisualLayout.LTR)
                                {
                                    // LTR-placed runs go in at glyphsArrOffset, right after the
                                    // earlier LTR block, so consecutive LTR runs keep reading
                                    // order inside an RTL line.
                                    bool oirEnd = (glyphs[glyphs.Length - 1] == space_glyph);
                                    if (itemInfo[i].EOIR && oirEnd != false)
                                    {
                                        // With EOIR and a trailing space, the body goes in at the
                                        // offset while the space goes to index 0, the far left of
                                        // the line; the offset is then set to the run length
                                        // rather than advanced.
                                        ushort[] tempGlyphs = new ushort[glyphs.Length - 1];
                                        Array.Copy(glyphs, 0, tempGlyphs, 0, (glyphs.Length - 1));
                                        glyphsArr.InsertRange(glyphsArrOffset, tempGlyphs);
                                        glyphsArr.Insert(0, space_glyph);
                                        glyphsArrOffset = glyphs.Length;
                                    }
                                    else
                                    {
                                        // Otherwise the run goes in at the offset and the offset
                                        // moves past it, so an offset of 2 with a 3-glyph run
                                        // becomes 5.
                                        glyphsArr.InsertRange(glyphsArrOffset, glyphs);
                                        glyphsArrOffset += glyphs.Length;
                                    }
                                }
                            }
                            else
                            {
                                if (itemInfo[i].ItemLayout == VisualLayout.LTR)
                                {
                                    //Part 7a
                                    if (itemInfo[i].ChrLayout == VisualLayout.LTR)
                                    {
                                        // LTR base with LTR characters: runs are appended in
                                        // logical order.
                                        glyphsArr.AddRange(glyphs);
                                    }
                                    // Part 7b
                                    else
                                    {
                                        // A run with LTR item layout but other characters records
                                        // where it starts, so later RTL-placed runs are inserted
                                        // at that point.
                                        glyphsArrOffset = glyphsArr.Count;
                                        glyphsArr.AddRange(glyphs);
                                    }
                                }
                                else if (itemInfo[i].ItemLayout == VisualLayout.RTL)
                                {
                                    // Each RTL-placed run goes in at the same offset, before the
                                    // ones already there, so consecutive runs R1 then R2 end up as
                                    // R2 R1.
                                    glyphsArr.InsertRange(glyphsArrOffset, glyphs);
                                }
                            }
                        }


                        // Glyph ids are turned back into characters through the reverse table,
                        // giving display characters in visual order.
                        shapedText += CreateStringFromGlyphs(glyphsArr, glyph2unicode);

                    }

                    // Every line but the last is followed by LF in the text and -1 in the
                    // advances, so the advance list holds one entry per placed glyph plus one per
                    // separator.
                    if (lineIndex < lines.Length - 1)
                    {
                        shapedText += "\n";
                        advanceArr.Add(-1);
                    }

                    // Marks where the next line's advances begin, which the RTL insertion at
                    // advCount depends on.
                    advCount = advanceArr.Count;

                }

                //update with the accumulated advance info
                advance = (int[])advanceArr.ToArray(typeof(int));

                // Returns true once every line has been processed, even if individual runs failed
                // to shape and were skipped.
                return true;

            }//if (VScript.IsComplex(text))

            return false;
        }



        /// <summary>
        /// Resolves, for each real item, a character direction, a placement direction and SOIR/EOIR
        /// flags in several passes named after bidi rules in the comments. Returns null for null or
        /// empty items.
        /// </summary>
        private static ItemInfo[] GetItemInfo(SCRIPT_ITEM[] items, string text,
            bool baseRtl)
        {

            if (items == null || items.Length == 0)
                return null;

            // One entry fewer than items, because the terminating item has no run of its own.
            ItemInfo[] itemInfo = new ItemInfo[items.Length - 1];
            VisualLayout winTextLayout, origTextLayout;
            int winTextLayoutLevel;
            
            // winTextLayout is the base direction, origTextLayout its opposite, and
            // winTextLayoutLevel the level parity that matches the base.
            if (baseRtl)
            {
                winTextLayout = VisualLayout.RTL;
                origTextLayout = VisualLayout.LTR;
                winTextLayoutLevel = 1;
            }
            else
            {
                winTextLayout = VisualLayout.LTR;
                origTextLayout = VisualLayout.RTL;
                winTextLayoutLevel = 0;
            }

            // Script ids are found by itemizing sample strings each call; Hebrew runs are treated
            // as strong RTL like Arabic.
            int arabScriptID = VScript.GetArabicScriptID();
            int hebrewScriptID = VScript.GetHebrewScriptID();
            int latinScriptID = VScript.GetLatinScriptID();
            int symbolScriptID = VScript.GetSymbolScriptID();
            int digitScriptID = VScript.GetDigitScriptID();

            int numItems = items.Length - 1;

            for (int i = 0; i < numItems; i++)
            {
                itemInfo[i] = new ItemInfo();

                // Each run spans from its item's CharPos to the next item's; the terminator
                // supplies the end of the last run.
                itemInfo[i].RunText = text.Substring(items[i].CharPos,
                    items[i + 1].CharPos - items[i].CharPos);
                // Only the low bit is kept, so levels 1 and 3 both become 1 and levels 0 and 2
                // become 0.
                itemInfo[i].BidiLevel = items[i].Analysis.ScriptState.BidiLevel & 0x001;

                // Classifies by script id: digits, Arabic or Hebrew as strong RTL, Latin as strong
                // LTR, everything else neutral.
                if ((items[i].Analysis.Script) == digitScriptID)
                {
                    itemInfo[i].ChrLayout = VisualLayout.Digit;
                    itemInfo[i].IsStrongChar = true;
                    itemInfo[i].OrigChrLayout = VisualLayout.Digit;
                }
                else if ((items[i].Analysis.Script) == arabScriptID ||
                    (items[i].Analysis.Script) == hebrewScriptID)
                {
                    itemInfo[i].ChrLayout = VisualLayout.RTL;
                    itemInfo[i].IsStrongChar = true;
                    itemInfo[i].OrigChrLayout = VisualLayout.RTL;
                }
                else if ((items[i].Analysis.Script) == latinScriptID)
                {
                    itemInfo[i].ChrLayout = VisualLayout.LTR;
                    itemInfo[i].IsStrongChar = true;
                    itemInfo[i].OrigChrLayout = VisualLayout.LTR;
                }
                else
                {
                    //if first character of string has neutral layout, use
                    //the base text layout
                    if (i == 0)
                    {
                        itemInfo[i].ChrLayout = winTextLayout;
                    }
                    else
                    {
                        // Later neutral items stay unresolved until the passes below.
                        itemInfo[i].ChrLayout = VisualLayout.Neutral;
                    }

                    // OrigChrLayout keeps the class before resolution; ShapeText reads it to
                    // detect opposing runs and neutral runs.
                    itemInfo[i].OrigChrLayout = VisualLayout.Neutral;
                }
            }

            //******Apply Rule N0: Assign Nx IF next Strong layout if found IF a 
            //strong char (Latin ,Arabic, or Hebrew) exists.

            VisualLayout nextStrongLayout = VisualLayout.Neutral;
            // Backward pass: each item records the nearest strong item after it, never itself,
            // since the fields are set before the tracker takes in the current item. For Latin,
            // space, Arabic, the space and the Latin item get RTL at index 2, while the Arabic
            // item gets Neutral and -1.
            int nextStrongIndex = -1;

            int i1;
            for (i1 = numItems - 1; i1 >= 0; i1--)
            {
                itemInfo[i1].NextStrongLayout = nextStrongLayout;
                itemInfo[i1].NextStrongIndex = nextStrongIndex;

                //latin states
                if (itemInfo[i1].IsStrongChar && itemInfo[i1].ChrLayout != VisualLayout.Digit)
                {
                    // Strong non-digit items update the look-ahead tracker with their own
                    // direction.
                    nextStrongLayout = itemInfo[i1].ChrLayout;
                    nextStrongIndex = i1;
                }
                else if (itemInfo[i1].ChrLayout == VisualLayout.Digit)
                {
                    //Fix for digits following Hebrew (or Arabic?) set to the right
                    if (items[i1].Analysis.LayoutRTL)
                    {
                        // Digits also count as strong for look-ahead, with the direction Uniscribe
                        // gave them; RTL digits additionally get odd parity.
                        nextStrongLayout = VisualLayout.RTL;
                        itemInfo[i1].BidiLevel = 0x001;
                    }
                    else
                    {
                        nextStrongLayout = VisualLayout.LTR;
                    }

                    nextStrongIndex = i1;
                }
            }//for (int i = numItems - 1; i >= 0; i--)

            //*Apply Rule N1 + Rule N2
            //if last item has no strong layout, assume text layout

            VisualLayout prevLayout = itemInfo[0].ChrLayout;

            //resolve start of text 
            if (prevLayout == VisualLayout.Neutral)
            {
                // A neutral first item resolves its tracker to the base direction.
                prevLayout = winTextLayout;
            }
            else if (prevLayout == VisualLayout.Digit)
            {
                // A leading digit item becomes strong LTR, while the tracker falls back to the
                // base direction.
                itemInfo[0].ChrLayout = VisualLayout.LTR;
                itemInfo[0].IsStrongChar = true;

                prevLayout = winTextLayout;
            }

            //start with i = 1 to search for layout pairs for Part 4 & 5
            for (int i = 1; i < numItems; i++)
            {
                // A neutral between two equal directions takes that direction, otherwise the base;
                // with base RTL, Latin, space, Latin gives the space LTR, while Latin, space,
                // Arabic gives it RTL.
                if (itemInfo[i].ChrLayout == VisualLayout.Neutral)
                {
                    //if current char is neutral & the already assigned prev is the same as
                    //the next strong layout, assign the location
                    if (prevLayout == itemInfo[i].NextStrongLayout)
                    {
                        itemInfo[i].ChrLayout = prevLayout;
                    }
                    else
                    {
                        itemInfo[i].ChrLayout = winTextLayout;
                    }
                }
                else if (itemInfo[i].ChrLayout == VisualLayout.Digit)
                {
                    //change digits in an RTL run from a Bidi class EN to class L
                    itemInfo[i].ChrLayout = VisualLayout.LTR;

                    // Digits become LTR here and count as strong only when the last strong
                    // direction is the opposite of the base, such as after a Latin run in an RTL
                    // line.
                    if (prevLayout == origTextLayout)
                        itemInfo[i].IsStrongChar = true;
                }
                else
                {
                    // Only strong non-digit items move the tracker, so neutrals and digits never
                    // change prevLayout in this pass.
                    prevLayout = itemInfo[i].ChrLayout;
                }
            }

            //***Apply Rule L1 & L2

            //no need to check for element 0 since it doesn't have a previous element..
            itemInfo[0].ItemLayout = winTextLayout;
           
            // Item 0's item layout is the base; the tracker is seeded from item 0 only when it is
            // strong and not a digit.
            if (itemInfo[0].IsStrongChar && itemInfo[0].ChrLayout != VisualLayout.Digit)
            {
                prevLayout = itemInfo[0].ChrLayout;
            }
            else
            {
                prevLayout = winTextLayout;
            }

            //changed for() loop to start with i = 1;
            for (int i = 1; i < numItems; i++)
            {
                //*******Latin state
                if (items[i].Analysis.Script == latinScriptID)
                {
                    // Latin runs are placed LTR when the base or the preceding strong run is LTR,
                    // otherwise RTL; either way the tracker becomes LTR.
                    if ((winTextLayout == VisualLayout.LTR)
                        || (prevLayout == VisualLayout.LTR))
                    {
                        itemInfo[i].ItemLayout = VisualLayout.LTR;
                    }
                    else
                    {
                        itemInfo[i].ItemLayout = VisualLayout.RTL;
                    }

                    prevLayout = VisualLayout.LTR;
                }
                //******Arabic state
                else if ((items[i].Analysis.Script == arabScriptID) ||
                    (items[i].Analysis.Script == hebrewScriptID))
                {
                    // Arabic and Hebrew runs are placed RTL when the base or the preceding strong
                    // run is RTL, otherwise LTR; the tracker becomes RTL.
                    if ((winTextLayout == VisualLayout.RTL) || (prevLayout == VisualLayout.RTL))
                    {
                        itemInfo[i].ItemLayout = VisualLayout.RTL;
                    }
                    else
                    {
                        itemInfo[i].ItemLayout = VisualLayout.LTR;
                    }

                    prevLayout = VisualLayout.RTL;
                }
                else if (items[i].Analysis.Script == digitScriptID)
                {
                    // Digits take the tracker's direction as item layout and read LTR; the tracker
                    // itself is not moved.
                    itemInfo[i].ItemLayout = prevLayout;
                    itemInfo[i].ChrLayout = VisualLayout.LTR;
                }
                else
                {
                    // Other items keep the base when the tracker equals it, take the opposite
                    // direction when the next strong item has it, and otherwise end up with the
                    // base direction.
                    if (prevLayout == winTextLayout)
                    {
                        itemInfo[i].ItemLayout = winTextLayout;
                    }
                    else if (itemInfo[i].NextStrongLayout == origTextLayout)
                    {
                        itemInfo[i].ItemLayout = origTextLayout;
                    }
                    else
                    {
                        if (winTextLayout == VisualLayout.RTL)
                            itemInfo[i].ItemLayout = VisualLayout.RTL;
                        else //winTextLayout == VisualLayout.LTR)
                            itemInfo[i].ItemLayout = VisualLayout.LTR;
                    }
                }
            }


            /*- This is a tentative phase.  It is referring to
             * the possible analysis made for look ahead - */
            itemInfo[0].SOIR = true;
            // SOIR and EOIR are set where bidi parity changes between neighbouring strong items,
            // or where a strong item off the base level borders a neutral whose nearest strong
            // item on the far side is at base level or absent.
            int prevBidiLevel = itemInfo[0].BidiLevel;
            int prevStrongIndex = -1;

            if (numItems == 1)
            {
                // A single item both starts and ends its stretch.
                itemInfo[0].EOIR = true;
            }
            else
            {
                if (itemInfo[0].IsStrongChar)
                {
                    nextStrongIndex = itemInfo[0].NextStrongIndex;
                    // A strong item 0 gets EOIR when the next item is strong at a different
                    // parity, or when item 0 is off the base level, the next item is neutral, and
                    // the next strong item is at base level or absent.
                    if ((prevBidiLevel != itemInfo[1].BidiLevel &&
                        itemInfo[1].IsStrongChar) ||
                        ((prevBidiLevel != winTextLayoutLevel) &&
                        (!itemInfo[1].IsStrongChar) &&
                        ((nextStrongIndex == -1) ||
                        (nextStrongIndex > -1 && itemInfo[nextStrongIndex].BidiLevel ==
                            winTextLayoutLevel))))
                    {
                        itemInfo[0].EOIR = true;
                    }
                    prevStrongIndex = 0;
                }
                else if (itemInfo[1].BidiLevel != winTextLayoutLevel)
                {
                       // A non-strong item 0 gets EOIR when item 1 sits off the base level.
                       itemInfo[0].EOIR = true;
                }

                //start with i = 1 to look at pairs
                for (int i = 1; i < numItems; i++)
                {
                    // A strong item gets SOIR when the previous strong neighbour has a different
                    // parity, or when it is off the base level after a neutral whose prior strong
                    // item is at base level or absent.
                    if (itemInfo[i].IsStrongChar)
                    {
                        if ((itemInfo[i - 1].IsStrongChar &&
                            (prevBidiLevel != itemInfo[i].BidiLevel)) ||
                            ((itemInfo[i].BidiLevel != winTextLayoutLevel) &&
                            (!itemInfo[i - 1].IsStrongChar) &&
                            ((prevStrongIndex == -1) || prevStrongIndex > -1 &&
                            itemInfo[prevStrongIndex].BidiLevel ==
                            winTextLayoutLevel)))
                        {
                            itemInfo[i].SOIR = true;
                        }
                    }
                    else if (i < (numItems - 1))
                    {
                        // A neutral item in the middle gets SOIR when it follows a strong item off
                        // the base level and the next strong item is at base level or absent.
                        nextStrongIndex = itemInfo[i].NextStrongIndex;
                        if (itemInfo[i - 1].IsStrongChar &&
                            (prevBidiLevel != winTextLayoutLevel) &&
                            ((nextStrongIndex == -1)
                            || (nextStrongIndex > -1 &&
                            itemInfo[nextStrongIndex].BidiLevel ==
                            winTextLayoutLevel)))
                        {
                            itemInfo[i].SOIR = true;
                        }
                    }
                    else if (itemInfo[i - 1].IsStrongChar &&
                        (prevBidiLevel != winTextLayoutLevel))
                    {
                        // The last item, if neutral, gets SOIR when it follows a strong item off
                        // the base level.
                        itemInfo[i].SOIR = true;
                    }

                    if (itemInfo[i].IsStrongChar)
                    {
                        if (i < (numItems - 1))
                        {
                            nextStrongIndex = itemInfo[i].NextStrongIndex;
                            // A strong middle item gets EOIR by the mirror of the SOIR test,
                            // looking at the next item and the next strong item.
                            if ((itemInfo[i + 1].IsStrongChar &&
                                (itemInfo[i].BidiLevel !=
                                itemInfo[i + 1].BidiLevel)) ||
                                ((itemInfo[i].BidiLevel != winTextLayoutLevel)
                                && (!itemInfo[i + 1].IsStrongChar) &&
                                ((nextStrongIndex == -1) ||
                                (nextStrongIndex > -1 &&
                                itemInfo[nextStrongIndex].BidiLevel ==
                                winTextLayoutLevel))))
                            {
                                itemInfo[i].EOIR = true;
                            }
                        }
                        else
                        {
                            // The last item always gets EOIR, whether strong or not.
                            itemInfo[i].EOIR = true;
                        }

                        prevStrongIndex = i;
                    }
                    else if (i < (numItems - 1))
                    {
                        // A neutral middle item gets EOIR when the next item is strong, off the
                        // base level, and of a different parity from the last strong item seen.
                        if ((itemInfo[i + 1].IsStrongChar) &&
                            (itemInfo[i + 1].BidiLevel != winTextLayoutLevel) &&
                            ((prevStrongIndex == -1) || (prevStrongIndex > -1 &&
                            itemInfo[prevStrongIndex].BidiLevel !=
                            itemInfo[i + 1].BidiLevel)))
                        {
                            itemInfo[i].EOIR = true;
                        }
                    }
                    else
                    {
                        itemInfo[i].EOIR = true;
                    }

                    // Carries the current item's parity and item layout into the next iteration's
                    // comparisons.
                    prevBidiLevel = itemInfo[i].BidiLevel;
                    prevLayout = itemInfo[i].ItemLayout;
                }//for (int i = 1; i < numItems; i++)

            }//else for (numItems == 1)

            return itemInfo;
        }

        /// <summary>
        /// Maps each glyph id through the table to a character; ids never claimed by any character
        /// become char 0.
        /// </summary>
        private static string CreateStringFromGlyphs(ArrayList gList, int[] glyphToUnicode)
        {
            int Len = gList.Count;
            ushort[] gs = new ushort[Len];
            char[] cs = new char[Len];

            // CopyTo into a ushort array needs every element to be a boxed ushort, which holds for
            // glyphsArr since it receives only ushort arrays and the ushort space constant.
            gList.CopyTo(gs, 0);

            for (int i = 0; i < Len; i++)
            {
                cs[i] = (char)glyphToUnicode[gs[i]];
            }

            return new string(cs);

        }
    } 
}
