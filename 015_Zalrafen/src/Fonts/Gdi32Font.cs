using System;
using System.Runtime.InteropServices;
using System.Drawing;

namespace Zalrafen.Fonts
{
    public class Gdi32Font
    {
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
            public void Scale(float factor)
            {
                // Each metric is rounded to the nearest integer by adding 0.5 before the cast
                // truncates. This rounds halves up only for non-negative values: with factor 1.5,
                // a height of 11 gives 16.5+0.5 = 17, while a descent of -3 gives -4.5+0.5 = -4.
                this.height = (int)((float)this.height*factor + 0.5f);
                this.ascent = (int)((float)this.ascent*factor + 0.5f);
                this.descent = (int)((float)this.descent*factor + 0.5f);
                this.internalLeading = (int)((float)this.internalLeading*factor + 0.5f);
                this.externalLeading = (int)((float)this.externalLeading*factor + 0.5f);
                this.aveCharWidth = (int)((float)this.aveCharWidth*factor + 0.5f);
                this.maxCharWidth = (int)((float)this.maxCharWidth*factor + 0.5f);
                this.overhang = (int)((float)this.overhang*factor + 0.5f);
            }
        }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WCRange
        {
            public char wcLow;
            public ushort glyphs;
        }
        public struct Panose
        {
            public Byte familyType;
            public Byte serifStyle;
            public Byte weight;
            public Byte proportion;
            public Byte contrast;
            public Byte strokeVariation;
            public Byte armStyle;
            public Byte letterform;
            public Byte midline;
            public Byte xHeight;
        }
        public struct GlyphSet
        {
            public int size;
            public int flAccel;
            public int cGlyphsSupported;
            public int cRanges;
            public WCRange[] ranges;
        }
        /// <summary>
        /// The fixed-size header of GLYPHSET without its trailing variable-length range array, so
        /// it can be marshalled with PtrToStructure.
        /// </summary>
        private struct _GlyphSet
        {
            public int size;
            public int flAccel;
            public int cGlyphsSupported;
            public int cRanges;
        }
        public struct ABC
        {
            public int abcA;
            public uint abcB;
            public int abcC;
            public void Scale(float factor)
            {
                this.abcA = (int)((float)this.abcA*factor + 0.5f);
                // The value is converted to uint after scaling, so a negative factor gives an
                // out-of-range result rather than a negative width.
                this.abcB = (uint)((float)this.abcB*factor + 0.5f);
                this.abcC = (int)((float)this.abcC*factor + 0.5f);
            }
        }
        public struct ABCFloat
        {
            public float abcfA;
            public float abcfB;
            public float abcfC;
            public void Scale(float factor)
            {
                this.abcfA *= factor;
                this.abcfB *= factor;
                this.abcfC *= factor;
            }
        }
        public struct KerningPair
        {
            public Int16 first;
            public Int16 second;
            public int kernAmount;
            public void Scale(float factor)
            {
                this.kernAmount = (int)((float)this.kernAmount*factor + 0.5f);
            }
        }
        public struct KerningPairF
        {
            public Int16 first;
            public Int16 second;
            public float kernAmount;
            public void Scale(float factor)
            {
                this.kernAmount *= factor;
            }
        }
        public struct OutlineTextMetric
        {
            public UInt32 size;
            public TextMetric TextMetrics;
            public Byte filler;
            public Panose panoseNumber;
            public UInt32 selection;
            public UInt32 type;
            public Int32 charSlopeRise;
            public Int32 charSlopeRun;
            public Int32 italicAngle;
            public UInt32 EMSquare;
            public Int32 ascent;
            public Int32 descent;
            public UInt32 lineGap;
            public UInt32 capEmHeight;
            public UInt32 xHeight;
            public Rectangle fontBox;
            public Int32 macAscent;
            public Int32 macDescent;
            public UInt32 macLineGap;
            public UInt32 minimumPPEM;
            public Point subscriptSize;
            public Point subscriptOffset;
            public Point superscriptSize;
            public Point superscriptOffset;
            public UInt32 strikeoutSize;
            public Int32 strikeoutPosition;
            public Int32 underscoreSize;
            public Int32 underscorePosition;

            public string familyName;
            public string faceName;
            public string styleName;
            public string fullName;
            public void Scale(float factor)
            {
                this.TextMetrics.Scale(factor);
                // Every length field is scaled, but the slope, italic angle, EM square, PPEM and
                // panose values are left in their native units.
                this.filler = (byte)(this.filler * factor + 0.5f);
                this.charSlopeRise = (int)(this.charSlopeRise * factor + 0.5f);
                this.charSlopeRun = (int)(this.charSlopeRun * factor + 0.5f);
                this.ascent = (int)(this.ascent*factor + 0.5f);
                this.descent = (int)(this.descent*factor + 0.5f);
                this.lineGap = (uint)(this.lineGap*factor + 0.5f);
                this.capEmHeight = (uint)(this.capEmHeight * factor + 0.5f);
                this.xHeight = (uint)(this.xHeight * factor + 0.5f);
                this.fontBox.X = (int)(this.fontBox.X*factor + 0.5f);
                this.fontBox.Y = (int)(this.fontBox.Y*factor + 0.5f);
                this.fontBox.Width = (int)(this.fontBox.Width*factor + 0.5f);
                this.fontBox.Height = (int)(this.fontBox.Height*factor + 0.5f);
                this.macAscent = (int)(this.macAscent*factor + 0.5f);
                this.macDescent = (int)(this.macDescent*factor + 0.5f);
                this.macLineGap = (uint)(this.macLineGap*factor + 0.5f);
                this.subscriptSize.X = (int)(this.subscriptSize.X*factor + 0.5f);
                this.subscriptSize.Y = (int)(this.subscriptSize.Y*factor + 0.5f);
                this.subscriptOffset.X = (int)(this.subscriptOffset.X * factor + 0.5f);
                this.subscriptOffset.Y = (int)(this.subscriptOffset.Y*factor + 0.5f);
                this.superscriptSize.X = (int)(this.superscriptSize.X*factor + 0.5f);
                this.superscriptSize.Y = (int)(this.superscriptSize.Y*factor + 0.5f);
                this.superscriptOffset.X = (int)(this.superscriptOffset.X*factor + 0.5f);
                this.superscriptOffset.Y = (int)(this.superscriptOffset.Y*factor + 0.5f);
                this.strikeoutSize = (uint)(this.strikeoutSize*factor + 0.5f);
                this.strikeoutPosition = (int)(this.strikeoutPosition*factor + 0.5f);
                this.underscoreSize = (int)(this.underscoreSize*factor + 0.5f);
                this.underscorePosition = (int)(this.underscorePosition*factor + 0.5f);
            }
        }
        private struct _OutlineTextMetric
        {
            public UInt32 size;
            public TextMetric textMetrics;
            public Byte filler;
            public Panose panoseNumber;
            public UInt32 selection;
            public UInt32 type;
            public Int32 charSlopeRise;
            public Int32 charSlopeRun;
            public Int32 italicAngle;
            public UInt32 EMSquare;
            public Int32 ascent;
            public Int32 descent;
            public UInt32 lineGap;
            public UInt32 capEmHeight;
            public UInt32 xHeight;
            public Rectangle fontBox;
            public Int32 macAscent;
            public Int32 macDescent;
            public UInt32 macLineGap;
            public UInt32 minimumPPEM;
            public Point subscriptSize;
            public Point subscriptOffset;
            public Point superscriptSize;
            public Point superscriptOffset;
            public UInt32 strikeoutSize;
            public Int32 strikeoutPosition;
            public Int32 underscoreSize;
            public Int32 underscorePosition;

            /// <summary>
            /// Byte offsets from the start of the returned buffer to each name string. They are
            /// resolved by GetOutlineTextMetrics.
            /// </summary>
            public int familyName_offset;
            public int faceName_offset;
            public int styleName_offset;
            public int fullName_offset;
        }        
        #region Dll Imports
        /// <summary>
        /// The SelectObject function selects an object into the specified device context (DC)
        /// http://msdn.microsoft.com/library/default.asp?url=/library/en-us/gdi/gdiobj_69wd.asp
        /// </summary>
        /// <param name="hDC">Pointer to DC</param>
        /// <param name="objct">HANDLE to GDI object</param>
        /// <returns>new object: HANDLE to object BMP</returns>
        [DllImport("gdi32.dll")]
        public static extern IntPtr SelectObject(IntPtr hDC, IntPtr objct);
        /// <summary>
        /// The DeleteObject function deletes a logical pen, brush, font, bitmap, region, or palette, freeing all system resources associated with the object.
        /// http://msdn.microsoft.com/library/default.asp?url=/library/en-us/gdi/gdiobj_5wgs.asp
        /// </summary>
        /// <param name="objct"></param>
        /// <returns></returns>
        [DllImport("gdi32.dll")]
        public static extern int DeleteObject(IntPtr objct);
        /// <summary>
        /// The CreateFont function creates a logical font with the specified characteristics.
        /// http://msdn.microsoft.com/library/default.asp?url=/library/en-us/gdi/fontrefe_1371.asp
        /// </summary>
        /// <returns>
        /// </returns>
        [DllImport("gdi32.dll")]
        public static extern IntPtr CreateFont(
            int Height, // logical height of font
            int Width, // logical average character width
            int Escapement, // angle of escapement
            int Orientation, // base-line orientation angle
            int Weight, // font weight
            bool Italic, // italic attribute flag
            bool Underline, // underline attribute flag
            bool StrikeOut, // strikeout attribute flag
            uint CharSet, // character set identifier
            uint OutputPrecision, // output precision
            uint ClipPrecision, // clipping precision
            uint Quality, // output quality
            uint PitchAndFamily, // pitch and family
            string FaceName // pointer to typeface name string
        );
        /// <summary>
        /// The GetFontData function retrieves font metric data for a TrueType font
        /// http://msdn.microsoft.com/library/default.asp?url=/library/en-us/sdkintro/sdkintro/font_metrics.asp
        /// </summary>
        /// <param name="hDC"></param>
        /// <param name="table"></param>
        /// <param name="offset"></param>
        /// <param name="buffer"></param>
        /// <param name="bufLength"></param>
        /// <returns></returns>
        [DllImport("gdi32.dll", EntryPoint = "GetFontData")]
        private static extern int GetFontDataAl(IntPtr hDC, int table, int offset, [Out] byte[] buffer, int bufLength);
        /// <summary>
        /// Retrieves the kerning pairs for the currently selected font from a device context (DC). 
        /// </summary>
        /// <param name="hdc">
        /// Identifies the device context (DC) from which the font kerning pairs are to be retrieved. 
        /// This device context must not be an information context.
        /// If this parameter is NULL, GetKerningPairsW returns information for the screen font (for operations on the screen).</param>
        /// <param name="cPairs">Number of paires to get</param>
        /// <param name="dummy">NULL to get number of pairs</param>
        /// <returns>Number of pairs</returns>
        [DllImport("gdi32.dll", EntryPoint = "GetKerningPairsW")]
        private static extern int GetKerningPairsAl(IntPtr hDC, int cPairs, int dummy);
        /// <summary>
        /// Retrieves the kerning pairs for the currently selected font from a device context (DC). 
        /// </summary>
        /// <param name="hdc">
        /// Identifies the device context (DC) from which the font kerning pairs are to be retrieved. 
        /// This device context must not be an information context.
        /// If this parameter is NULL, GetKerningPairsW returns information for the screen font (for operations on the screen).</param>
        /// <param name="cPairs">Number of paires to get</param>
        /// <param name="lpkrnpair">Pointer to a buffer that receives an array of KERNINGPAIR structures.</param>
        /// <returns>Number of pairs</returns>
        [DllImport("gdi32.dll", EntryPoint = "GetKerningPairsW")]
        private static extern int GetKerningPairsAl(IntPtr hDC, int cPairs, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] KerningPair[] lpkrnpair);
        /// <summary>
        /// The GetCharWidthFloat function retrieves the fractional widths for a consecutive run of characters from the current font. 
        /// </summary>
        /// <param name="hDC"></param>
        /// <param name="firstChar"></param>
        /// <param name="lastChar"></param>
        /// <param name="advance"></param>
        /// <returns></returns>
        [DllImport("gdi32.dll", EntryPoint = "GetCharWidthFloatW")]
        private static extern int GetCharWidthFloatAl(IntPtr hDC, UInt32 firstChar, UInt32 lastChar, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] float[] advance);
        /// <summary>
        /// The GetCharABCWidthsFloat function retrieves the widths, in logical units, of consecutive characters from a TrueType font with floating-point accuracy. 
        /// </summary>
        /// <param name="hDC"></param>
        /// <param name="firstChar"></param>
        /// <param name="lastChar"></param>
        /// <param name="abcFloats"></param>
        /// <returns></returns>
        [DllImport("gdi32.dll", EntryPoint = "GetCharABCWidthsFloatW")]
        private static extern int GetCharABCWidthsFloatAl(IntPtr hDC, UInt32 firstChar, UInt32 lastChar, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] ABCFloat[] abcFloats);
        /// <summary>
        /// The GetCharABCWidths function retrieves the widths, in logical units, of consecutive characters from a TrueType font.
        /// </summary>
        /// <param name="hDC"></param>
        /// <param name="firstChar"></param>
        /// <param name="lastChar"></param>
        /// <param name="abcs"></param>
        /// <returns></returns>
        [DllImport("gdi32.dll", EntryPoint = "GetCharABCWidthsW")]
        private static extern int GetCharABCWidthsAl(IntPtr hDC, UInt32 firstChar, UInt32 lastChar, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] ABC[] abcs);
        /// <summary>
        /// The GetOutlineTextMetrics function retrieves metrics for TrueType fonts.
        /// </summary>
        /// <param name="hDC">DC to retrieve metrics for</param>
        /// <param name="metricDataSize"></param>
        /// <param name="dummy"></param>
        /// <returns></returns>
        [DllImport("gdi32.dll", EntryPoint = "GetOutlineTextMetricsW")]
        private static extern UInt32 GetOutlineTextMetricsAl(IntPtr hDC, UInt32 metricDataSize, UInt32 dummy);
        /// <summary>
        /// The GetOutlineTextMetrics function retrieves metrics for TrueType fonts.
        /// </summary>
        /// <param name="hDC">DC to retrieve metrics for</param>
        /// <param name="metricDataSize"></param>
        /// <param name="otMetric"></param>
        /// <returns></returns>
        [DllImport("gdi32.dll", EntryPoint = "GetOutlineTextMetricsW")]
        private static extern UInt32 GetOutlineTextMetricsAl(IntPtr hDC, UInt32 metricDataSize, IntPtr otMetric);
        /// <summary>
        /// The GetFontUnicodeRanges function returns information about the Unicode subranges that are enumerated by a font. 
        /// </summary>
        /// <param name="hDC"></param>
        /// <returns></returns>
        [DllImport("gdi32.dll", EntryPoint = "GetFontUnicodeRanges")]
        private static extern Int32 GetFontUnicodeRangesAl(IntPtr hDC, UInt32 dummy);
        /// <summary>
        /// The GetFontUnicodeRanges function returns information about the Unicode subranges that are enumerated by a font. 
        /// </summary>
        /// <param name="hDC"></param>
        /// <param name="glyphSet"></param>
        /// <returns></returns>
        [DllImport("gdi32.dll", EntryPoint = "GetFontUnicodeRanges")]
        private static extern Int32 GetFontUnicodeRangesAl(IntPtr hDC, IntPtr glyphSet);
        /// <summary>
        /// Adds the font resource from the specified file to the system font table.
        /// </summary>
        /// <param name="fileName">Pointer to 
        /// A string containing the name of the font file
        /// or the name of a resource file containing one or more font files.
        /// You can specify any file name extension, but the font files must have a .FON, .FNT, .TTF, or .FOT name extension. </param>
        /// <returns>Greater than zero (> 0) if succesfull otherwise Zero (0). </returns>
        [DllImport("gdi32.dll", EntryPoint = "AddFontResourceW", CharSet = CharSet.Auto)]
        private static extern Int32 AddFontResourceAl(String fileName);
        /// <summary>
        /// The RemoveFontResource function removes the fonts in the specified file from the Windows font table.
        /// </summary>
        /// <param name="fileName">Pointer to a string that contains the name of the font file. The following file name extensions are supported: .fon, .fnt, .ttf, .ttc and .otf. </param>
        /// <returns>If the function succeeds, the return value is true (TRUE).</returns>
        [DllImport("gdi32.dll", EntryPoint = "RemoveFontResourceW", CharSet = CharSet.Auto)]
        private static extern Int32 RemoveFontResourceAl(String fileName);
        /// <summary>
        /// The CreateScalableFontResource function creates a font resource file for a scalable font.
        /// The font resource file created by this function identifies the file that contains the actual font data.
        /// If the fontResource parameter already contains a valid path, it overrides the fontFile and fontPath parameters.
        /// If fontResource contains only a file name, the operating system uses the following guidelines to determine the path:
        /// If the fontPath parameter is valid, the operating system adds the font resource file to the directory specified by fontPath.
        /// If fontPath is NULL, the operating system uses the directory specified by fontFile.
        /// If fontFile also contains only a file name, the operating system checks for the directory of the executable in which the call originated. 
        /// If the operating system does not find the file there, it checks the current working directory.
        /// </summary>
        /// <param name="hidden">Specifies whether or not the font is hidden.
        /// If this parameter is nonzero, other applications cannot enumerate or use the font.
        /// If this parameter is zero, other applications can enumerate and use the font.
        /// Use the AddFontResource and RemoveFontResource functions to add and remove hidden fonts.</param>
        /// <param name="fontRes">Pointer to a string that contains the path and file name for the font resource file.
        /// If the path is not specified, the operating system uses the guidelines shown in the Remarks section below.
        /// The file name must have a .fot extension. This parameter cannot be NULL.</param>
        /// <param name="fontFile">Pointer to a string that contains the path and file name of the scalable font file that contains the font data.
        /// This parameter cannot be NULL. If the fontRes parameter contains a valid path, this parameter is ignored.
        /// If the driver can distinguish the style of the font (italic, oblique, bold, or normal) through the file data,
        /// the driver selects the correct style for the font. Otherwise, the style is normal.</param>
        /// <param name="fontPath">Pointer to a string that contains the path of the font file specified by fontFile.
        /// If fontPath is valid and fontFile specifies only a file name,
        /// the operating system assumes that the font file is in the directory given by fontPath.
        /// If the specified directory is not valid, the operating system uses the directory of the executable in which the call originated,
        /// and then the current working directory, to locate the font file specified by fontFile.
        /// This parameter is used only if the fontRes parameter does not contain a valid path name. It can be set to NULL.</param>
        /// <returns></returns>
        [DllImport("gdi32.dll", EntryPoint = "CreateScalableFontResource", CharSet = CharSet.Auto)]
        private static extern Int32 CreateScalableFontResourceAl(
            UInt32 hidden,
            String fontRes,
            String fontFile,
            String fontPath
        );
        #endregion
        /// <summary>
        /// The CreateAndAddFontResource function creates a font resource file for a scalable font and adds the font resource from the specified file to the system font table.
        /// With this function the Fonts can be places somewhere where only the current user has acces to.
        /// Thats is where not all SystemFont functions fail!
        /// </summary>
        /// <param name="hidden">System font functions will not be able to identify this font!</param>
        /// <param name="fontResource"></param>
        /// <param name="fileName"></param>
        /// <param name="filePath"></param>
        /// <returns>Non zero if succesfull </returns>
        public static int CreateAndAddFontResource(bool hidden, string fontResource, string fileName, string filePath)
        {
            if (fontResource == null || fontResource == "")
                throw new System.ArgumentException("Name for the font resource file must be specified!");
            if (fileName == null || fileName == "")
                throw new System.ArgumentException("The font file must be specified!");
            // The native flag is an unsigned int, and any nonzero value hides the font from
            // enumeration by other applications.
            uint hiddenuInt = 0;
            if (hidden)
                hiddenuInt = 1;
            // The .fot extension is appended here, so callers pass the resource name without it.
            // The result of the creation call is ignored, and only AddFontResource decides the
            // return value.
            CreateScalableFontResourceAl(hiddenuInt, fontResource + ".fot", fileName, filePath);
            return AddFontResourceAl(fontResource + ".fot");
        }
        /// <summary>
        /// The AddFontResource function adds the font resource from the specified file to the system font table. 
        /// The font can subsequently be used by any Windows-based application.
        /// </summary>
        /// <param name="fileName">Pointer to a string that contains the name of the font resource file. Windows searches for the file in the system font directory (typically, the WINDOWS\SYSTEM directory). 
        /// If not found, it then searches in the current directory. 
        /// This parameter can also specify the name of a .FON font resource file or a Windows-based application executable file (.EXE file) that contains font resources in its resource table. 
        /// This value cannot be NULL. 
        /// A .FON font resource file or a Windows-based application executable file (.EXE file) can contain more than one font resource. The type and name of the font resources can vary. 
        /// An application executable file can have several different font resources.</param>
        /// <returns>True if the function succeeds.</returns>
        public static bool AddFontResource(string fileName)
        {
            // A null or empty name returns false without calling GDI. Any nonzero count of added
            // fonts counts as success.
            if (fileName == null || fileName == "")
                return false;
            int ret = AddFontResourceAl(fileName);
            if (ret != 0)
                return true;
            return false;
        }
        /// <summary>
        /// The RemoveFontResource function removes the fonts in the specified file from the Windows font table.
        /// If the function succeeds, the font is removed and can no longer be used by Windows applications. 
        /// If the font is being used, its resources are not freed until it is no longer in use.
        /// </summary>
        /// <param name="fileName">Pointer to a string that contains the name of the font file. The following file name extensions are supported: .fon, .fnt, .ttf, .ttc and .otf. </param>
        /// <returns>If the function succeeds, the return value is true (TRUE).</returns>
        public static bool RemoveFontResource(string fileName)
        {
            if (fileName == null || fileName == "")
                return false;
            int ret = RemoveFontResourceAl(fileName);
            if (ret != 0)
                return true;
            return false;
        }
        /// <summary>
        /// Retrieves the kerning pairs for the currently selected font from a device context (DC). 
        /// </summary>
        /// <param name="graphics">Graphics object</param>
        /// <param name="font">The current font</param>
        /// <returns>A pointer to a list of KERNINGPAIR structures. The structure contains the pair of characters and the kerning amount</returns>
        public static KerningPair[] GetKerningPairs(Graphics graphics, Font font)
        {
            IntPtr pDC = graphics.GetHdc();
            IntPtr hFont = font.ToHfont();
            IntPtr hOldFont = SelectObject(pDC, hFont);
            // Passing zero pairs with a null buffer returns only the pair count. The array is then
            // sized to it and filled by the second call.
            int number = GetKerningPairsAl(pDC, 0, 0);
            KerningPair[] kernPairs = new Zalrafen.Fonts.Gdi32Font.KerningPair[number];
            GetKerningPairsAl(pDC, number, kernPairs);
            // ToHfont creates a new GDI font each call. The previous selection is restored
            // first, as a font still selected into a DC is not deleted.
            SelectObject(pDC, hOldFont); // restore the DC's font
            DeleteObject(hFont); // delete the font
            graphics.ReleaseHdc(pDC); // release the HDC
            return kernPairs;
        }
        /// <summary>
        /// The GetOutlineTextMetrics function retrieves metrics for TrueType fonts.
        /// </summary>
        /// <param name="graphics">Graphics object</param>
        /// <param name="font">The current font</param>
        /// <returns> An OutlineTextMetrics structure. </returns>
        public static OutlineTextMetric GetOutlineTextMetrics(Graphics graphics, Font font)
        {
            IntPtr pDC = graphics.GetHdc();
            IntPtr hFont = font.ToHfont();
            IntPtr hOldFont = SelectObject(pDC, hFont);
            // The first call with a zero size returns the number of bytes needed. The structure is
            // followed by the name strings, so a fixed-size marshal is not enough.
            UInt32 size = GetOutlineTextMetricsAl(pDC, 0, 0);
            IntPtr ptr = System.Runtime.InteropServices.Marshal.AllocCoTaskMem((int)size);
            GetOutlineTextMetricsAl(pDC, size, ptr);
            // The fixed part is read into the private twin struct. Its four int fields are byte
            // offsets from the start of the buffer to each name string.
            _OutlineTextMetric tmpOTM = (_OutlineTextMetric)System.Runtime.InteropServices.Marshal.PtrToStructure(ptr, typeof(_OutlineTextMetric));
            // Each name is read at buffer start plus its offset, using 64-bit address arithmetic.
            // The strings have to be read before the FreeCoTaskMem below.
            string faceName = System.Runtime.InteropServices.Marshal.PtrToStringAuto(new IntPtr(ptr.ToInt64() + tmpOTM.faceName_offset));
            string familyName = System.Runtime.InteropServices.Marshal.PtrToStringAuto(new IntPtr(ptr.ToInt64() + tmpOTM.familyName_offset));
            string styleName = System.Runtime.InteropServices.Marshal.PtrToStringAuto(new IntPtr(ptr.ToInt64() + tmpOTM.styleName_offset));
            string fullName = System.Runtime.InteropServices.Marshal.PtrToStringAuto(new IntPtr(ptr.ToInt64() + tmpOTM.fullName_offset));
            System.Runtime.InteropServices.Marshal.FreeCoTaskMem(ptr);
            SelectObject(pDC, hOldFont); // restore the DC's font
            DeleteObject(hFont); // delete the font
            graphics.ReleaseHdc(pDC); // release the HDC
            // The public struct swaps the offset fields for managed strings. The field order must
            // stay aligned with _OutlineTextMetric for this copy to stay complete.
            OutlineTextMetric _OutlineTextMetric = new Zalrafen.Fonts.Gdi32Font.OutlineTextMetric();
            _OutlineTextMetric.size = tmpOTM.size;
            _OutlineTextMetric.TextMetrics = tmpOTM.textMetrics;
            _OutlineTextMetric.filler = tmpOTM.filler;
            _OutlineTextMetric.panoseNumber = tmpOTM.panoseNumber;
            _OutlineTextMetric.selection = tmpOTM.selection;
            _OutlineTextMetric.type = tmpOTM.type;
            _OutlineTextMetric.charSlopeRise = tmpOTM.charSlopeRise;
            _OutlineTextMetric.charSlopeRun = tmpOTM.charSlopeRun;
            _OutlineTextMetric.italicAngle = tmpOTM.italicAngle;
            _OutlineTextMetric.EMSquare = tmpOTM.EMSquare;
            _OutlineTextMetric.ascent = tmpOTM.ascent;
            _OutlineTextMetric.descent = tmpOTM.descent;
            _OutlineTextMetric.lineGap = tmpOTM.lineGap;
            _OutlineTextMetric.capEmHeight = tmpOTM.capEmHeight;
            _OutlineTextMetric.xHeight = tmpOTM.xHeight;
            _OutlineTextMetric.fontBox = tmpOTM.fontBox;
            _OutlineTextMetric.macAscent = tmpOTM.macAscent;
            _OutlineTextMetric.macDescent = tmpOTM.macDescent;
            _OutlineTextMetric.macLineGap = tmpOTM.macLineGap;
            _OutlineTextMetric.minimumPPEM = tmpOTM.minimumPPEM;
            _OutlineTextMetric.subscriptSize = tmpOTM.subscriptSize;
            _OutlineTextMetric.subscriptOffset = tmpOTM.subscriptOffset;
            _OutlineTextMetric.superscriptSize = tmpOTM.superscriptSize;
            _OutlineTextMetric.superscriptOffset = tmpOTM.superscriptOffset;
            _OutlineTextMetric.strikeoutSize = tmpOTM.strikeoutSize;
            _OutlineTextMetric.strikeoutPosition = tmpOTM.strikeoutPosition;
            _OutlineTextMetric.underscoreSize = tmpOTM.underscoreSize;
            _OutlineTextMetric.underscorePosition = tmpOTM.underscorePosition;

            _OutlineTextMetric.faceName = faceName;
            _OutlineTextMetric.familyName = familyName;
            _OutlineTextMetric.styleName = styleName;
            _OutlineTextMetric.fullName = fullName;
            return _OutlineTextMetric;
        }
        /// <summary>
        /// The GetFontUnicodeRanges function returns information about the Unicode subranges that are enumerated by a font. 
        /// </summary>
        /// <param name="graphics">Graphics object</param>
        /// <param name="font">The current font</param>
        /// <returns></returns>
        public static GlyphSet GetFontUnicodeRanges(Graphics graphics, Font font)
        {
            IntPtr pDC = graphics.GetHdc();
            IntPtr hFont = font.ToHfont();
            IntPtr hOldFont = SelectObject(pDC, hFont);
            // The first call passes a null buffer only to learn the byte size of the
            // variable-length GLYPHSET. The second call fills a buffer of that size.
            int size = GetFontUnicodeRangesAl(pDC, IntPtr.Zero);
            IntPtr ptr = System.Runtime.InteropServices.Marshal.AllocCoTaskMem(size);
            size = GetFontUnicodeRangesAl(pDC, ptr);
            _GlyphSet tmp = new Gdi32Font._GlyphSet();
            tmp = (_GlyphSet)System.Runtime.InteropServices.Marshal.PtrToStructure(ptr, typeof(_GlyphSet));
            // The WCRange array follows the fixed header directly, so the ranges are read from
            // after the header size. The address is computed as a 64-bit value so it holds for
            // any pointer width.
            long ptrInt = ptr.ToInt64() + System.Runtime.InteropServices.Marshal.SizeOf(typeof(_GlyphSet));
            int tmpSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(WCRange));
            GlyphSet rangeSet = new GlyphSet();
            rangeSet.ranges = new WCRange[tmp.cRanges];
            for (int x = 0; x < tmp.cRanges; ++x)
            {
                // Each range is read at a stride of the marshalled WCRange size, not
                // sizeof(char)+sizeof(ushort) chosen by hand.
                rangeSet.ranges[x] = (WCRange)System.Runtime.InteropServices.Marshal.PtrToStructure(new IntPtr(ptrInt + (x * tmpSize)), typeof(WCRange));
            }
            rangeSet.cGlyphsSupported = tmp.cGlyphsSupported;
            rangeSet.cRanges = tmp.cRanges;
            rangeSet.flAccel = tmp.flAccel;
            rangeSet.size = tmp.size;
            // Everything has been copied into managed structs before the unmanaged buffer is
            // freed. Nothing may read ptr after this line.
            System.Runtime.InteropServices.Marshal.FreeCoTaskMem(ptr);
            SelectObject(pDC, hOldFont); // restore the DC's font
            DeleteObject(hFont); // delete the font
            graphics.ReleaseHdc(pDC); // release the HDC
            return rangeSet;
        }
        /// <summary>
        /// The GetCharWidthFloat function retrieves the fractional widths for a consecutive run of characters from the current font. 
        /// </summary>
        /// <param name="graphics">Graphics object</param>
        /// <param name="font">The current font</param>
        /// <returns>Floating-point widths are in logical coordinates.</returns>
        public static float[] GetCharWidthFloat(Graphics graphics, Font font)
        {
            GlyphSet rangeSet = GetFontUnicodeRanges(graphics, font);
            // A size of zero means the two-call range query returned nothing usable, so there is
            // no range to index and the method throws before touching the DC.
            if (rangeSet.size == 0)
                throw new System.NullReferenceException("GetFontUnicodeRanges method failed!");
            IntPtr DC = graphics.GetHdc();
            IntPtr hFont = font.ToHfont();
            IntPtr hOldFont = SelectObject(DC, hFont);
            // Only the last range sets the array length, so the result is indexed directly by
            // character code. Example: a last range at 0x0100 with 0x80 glyphs gives lastIndex
            // 0x017F and 384 entries; codes in gaps between ranges stay zero.
            int lastIndex = rangeSet.ranges[rangeSet.cRanges - 1].wcLow + rangeSet.ranges[rangeSet.cRanges - 1].glyphs - 1;
            int count, wcLow;
            // The array is sized lastIndex + 1 so that index lastIndex, the highest covered
            // character code, is itself a valid slot.
            float[] floatBuffer = new float[lastIndex + 1];
            float[] buffer;
            for (int i = 0; i < rangeSet.cRanges; ++i)
            {
                count = rangeSet.ranges[i].glyphs;
                wcLow = rangeSet.ranges[i].wcLow;
                buffer = new float[count];
                GetCharWidthFloatAl(DC, (uint)(wcLow), (uint)(wcLow + count - 1), buffer);
                for (int j = wcLow; j < wcLow + count; ++j)
                {
                    // The range-local index j - wcLow maps to the shared array slot j, so each
                    // character's width lands at its own code.
                    floatBuffer[j] = buffer[j - wcLow];
                }
            }
            SelectObject(DC, hOldFont); // restore the DC's font
            DeleteObject(hFont); // delete the font
            graphics.ReleaseHdc(DC); // release the HDC
            return floatBuffer;
        }
        /// <summary>
        /// The GetCharABCWidths function retrieves the widths, in logical units, of consecutive characters from a TrueType font with floating-point accuracy. 
        /// </summary>
        /// <param name="graphics">Graphics object</param>
        /// <param name="font">The current font</param>
        /// <returns></returns>
        public static ABCFloat[] GetCharABCWidthsFloat(Graphics graphics, Font font)
        {
            GlyphSet rangeSet = GetFontUnicodeRanges(graphics, font);
            if (rangeSet.size == 0)
                throw new System.NullReferenceException("GetFontUnicodeRanges method failed!");
            IntPtr DC = graphics.GetHdc();
            IntPtr hFont = font.ToHfont();
            IntPtr hOldFont = SelectObject(DC, hFont);
            // As in GetCharWidthFloat, the result is indexed by character code, and its length
            // comes from the end of the last range.
            int lastIndex = rangeSet.ranges[rangeSet.cRanges - 1].wcLow + rangeSet.ranges[rangeSet.cRanges - 1].glyphs - 1;
            int count, wcLow;
            ABCFloat[] floatBuffer = new ABCFloat[lastIndex + 1];
            ABCFloat[] buffer;
            for (int i = 0; i < rangeSet.cRanges; ++i)
            {
                count = rangeSet.ranges[i].glyphs;
                wcLow = rangeSet.ranges[i].wcLow;
                buffer = new ABCFloat[count];
                // Unlike GetCharWidthFloat, a zero return here throws. It throws before the font
                // is deleted and the HDC released, so the Graphics keeps its HDC.
                int ret = GetCharABCWidthsFloatAl(DC, (uint)(wcLow), (uint)(wcLow + count - 1), buffer);
                if (ret == 0)
                    throw new System.Exception("Retrieving ABC Values failed!");
                for (int j = wcLow; j < wcLow + count; ++j)
                {
                    floatBuffer[j] = buffer[j - wcLow];
                }
            }
            SelectObject(DC, hOldFont); // restore the DC's font
            DeleteObject(hFont); // delete the font
            graphics.ReleaseHdc(DC); // release the HDC
            return floatBuffer;
        }
        /// <summary>
        /// The GetCharABCWidths function retrieves the widths, in logical units, of consecutive characters from a TrueType font.
        /// </summary>
        /// <param name="graphics">Graphics object</param>
        /// <param name="font">The current font</param>
        /// <returns>Array of ABC structs</returns>
        public static ABC[] GetCharABCWidths(Graphics graphics, Font font)
        {
            GlyphSet rangeSet = GetFontUnicodeRanges(graphics, font);
            if (rangeSet.size == 0)
                throw new System.NullReferenceException("GetFontUnicodeRanges method failed!");
            IntPtr DC = graphics.GetHdc();
            IntPtr hFont = font.ToHfont();
            IntPtr hOldFont = SelectObject(DC, hFont);
            // The same character-code indexing holds here with integer ABC widths.
            int lastIndex = rangeSet.ranges[rangeSet.cRanges - 1].wcLow + rangeSet.ranges[rangeSet.cRanges - 1].glyphs - 1;
            int count, wcLow;
            ABC[] floatBuffer = new ABC[lastIndex + 1];
            ABC[] buffer;
            for (int i = 0; i < rangeSet.cRanges; i++)
            {
                count = rangeSet.ranges[i].glyphs;
                wcLow = rangeSet.ranges[i].wcLow;
                buffer = new ABC[count];
                // A failed call throws while the HDC is still held and the HFONT has not been
                // deleted.
                int ret = GetCharABCWidthsAl(DC, (uint)(wcLow), (uint)(wcLow + count - 1), buffer);
                if (ret == 0)
                    throw new System.Exception("Retrieving ABC Values failed!");
                for (int j = wcLow; j < wcLow + count; j++)
                {
                    floatBuffer[j] = buffer[j - wcLow];
                }
            }
            SelectObject(DC, hOldFont); // restore the DC's font
            DeleteObject(hFont); // delete the font
            graphics.ReleaseHdc(DC); // release the HDC
            return floatBuffer;
        }

        #region helper functions
        /// <summary>
        /// Gets the number of glyphs in the TrueType font
        /// </summary>
        /// <param name="graphics">Graphics object</param>
        /// <param name="font">The current font</param>
        /// <returns>Number of glyphs in the TrueType font</returns>
        public static int GetGlyphCount(Graphics graphics, Font font)
        {
            IntPtr pDC = graphics.GetHdc();
            IntPtr hFont = font.ToHfont();
            IntPtr hOldFont = SelectObject(pDC, hFont);
            byte[] maxpBuffer = new Byte[2];
            // This builds the four-character table tag with 'm' in the high byte. SwapInt then
            // reverses the bytes so that the little-endian int holds the tag in file byte order.
            int maxpTag = (int)'m' << 24 | (int)'a' << 16 | (int)'x' << 8 | (int)'p';
            maxpTag = SwapInt(maxpTag);
            // Jump to the 4th byte in to the maxpTag (which is numOfGlyphs) and take 2 bytes
            int ret = GetFontDataAl(pDC, maxpTag, 4, maxpBuffer, 2);
            SelectObject(pDC, hOldFont); // restore the DC's font
            DeleteObject(hFont); // delete the font
            graphics.ReleaseHdc(pDC); // release the HDC
            if (ret == -1)
                return -1;
            return ((int)maxpBuffer[0] << 8 | (int)maxpBuffer[1]);
        }
        /// <summary>
        /// Changes the Edian Order of the Integer
        /// </summary>
        /// <param name="val">Tag or Offset</param>
        /// <returns>New Intel Edian Order</returns>
        public static int SwapInt(int val)
        {
            // This reverses all four bytes. It swaps the bytes within each 16-bit half and also
            // swaps the halves. Example: 0x6D617870 becomes 0x7078616D.
            return (SwapShort((ushort)(val >> 16)) | (int)SwapShort((ushort)(val)) << 16);
        }
        /// <summary>
        /// Changes the Edian Order of the Short
        /// </summary>
        /// <param name="val">Tag or Offset</param>
        /// <returns>New Intel Edian Order</returns>
        public static ushort SwapShort(ushort val)
        {
            // Truncation to ushort drops the bits shifted above 16. Example: 0x1234 becomes
            // 0x3412.
            return (ushort)(((int)val >> 8) | ((int)val << 8));
        }
        #endregion
    }
}
