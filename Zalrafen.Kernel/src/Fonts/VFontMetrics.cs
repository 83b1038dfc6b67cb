/*
 * Measures a Windows font through DirectWrite and keeps the result as a cached resource.
 * VFontMetrics parses the font's GSUB, OS/2 and hhea tables, collects the glyphs covered by the
 * requested character sets, and scales design-unit metrics to the text format's size. A failure
 * anywhere in its constructor is logged and leaves Valid false. FontMetricsPS keys a font resource
 * plus character sets, and FontMetricsRG builds or refills a VResFontMetrics from such a key for
 * the resource manager. CharEnriched is a per-character style record with helpers to split,
 * replace and search arrays of them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;

using Zalrafen.Designer.Shared;

using SharpDX.DirectWrite;
using Zalrafen.FileFormat;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Tools;

namespace Zalrafen.Fonts
{
	#region class VFontMetrics

	/// <summary>
	/// Metrics for font.
	/// </summary>
	public class VFontMetrics
	{
		#region Fields

		/// <summary>
		/// Set only as the last step of the constructor, so any exception before it leaves this
		/// false.
		/// </summary>
		private bool valid;

		private VResWindowsFont winFontRes;
		private string fontName;
		/// <summary>
		/// Keeps this placeholder when the constructor fails before the style is read.
		/// </summary>
		private string fontStyle = "<null>";

		/// <summary>
		/// Distance from baseline to baseline.
		/// </summary>
		private float baseToBaseDW;
		/// <summary>
		/// Distance from baseline to Ascent of font.
		/// </summary>
		private float baselineDW;
		/// <summary>
		/// Distance from baseline to descent.
		/// </summary>
		private float descentDW;
		/// <summary>
		/// The recommended additional line spacing, if any, between lines.
		/// </summary>
		private float linegapDW;
		/// <summary>
		/// Width of space glyph.
		/// </summary>
		private float spaceWidthDW;
		private ushort spaceGlyphIndex;
		/// <summary>
		/// Scale factor to EmSize for measurements in em pixel.
		/// </summary>
		private float scaleToEM;
		/// <summary>
		/// Average character width from GDI.
		/// </summary>
		private float aveCharWidthGDI;

		private CharacterSets characterSets;

		/// <summary>
		/// Kept after parsing because CalculateCoveredGlyphs consults gsub, and
		/// GetBaseLineOffsetToDW and CalculateGDIAveCharWidth read OS/2 and hhea values.
		/// </summary>
		private GSubTable gsub;
		private OS2Table os2;
		private HheaTable hhea;
		/// <summary>
		/// Sorted, duplicate-free glyph indices from CalculateCoveredGlyphs; GetVisibleGlyphs hands
		/// out this same list.
		/// </summary>
		private List<ushort> availableGlyphs;
		/// <summary>
		/// Unicode ranges reported by the font, filled by GetUnicodeRages and used to build block
		/// collections.
		/// </summary>
		private VGlyphSet glyphSet;
		/// <summary>
		/// Set of included glyphs for digits 0 to 9.
		/// </summary>
		private SortedSet<ushort> digitSet;

		#endregion Fields

		#region Properties

		public VResWindowsFont WinFontResource
		{
			get
			{
				return winFontRes;
			}
		}

		public string FontName
		{
			get
			{
				return fontName;
			}
		}

		public string FontStyle
		{
			get
			{
				return fontStyle;
			}
		}

		/// <summary>
		/// Distance from baseline to baseline.
		/// </summary>
		public float BaseToBaseDW
		{
			get
			{
				return baseToBaseDW;
			}
		}
		/// <summary>
		/// Height of the face: ascent plus descent, the line distance without the line gap.
		/// </summary>
		public float FaceHeight
		{
			get
			{
				return baseToBaseDW - LinegapDW;
			}
		}
		/// <summary>
		/// Distance from baseline to Ascent of font.
		/// </summary>
		public float BaselineDW
		{
			get
			{
				return baselineDW;
			}
		}
		/// <summary>
		/// Distance from baseline to descent.
		/// </summary>
		public float DescentDW
		{
			get
			{
				return descentDW;
			}
		}
		/// <summary>
		/// The recommended additional line spacing, if any, between lines.
		/// </summary>
		public float LinegapDW
		{
			get
			{
				return linegapDW;
			}
		}
		/// <summary>
		/// Width of space glyph.
		/// </summary>
		public float SpaceWidthDW
		{
			get
			{
				return spaceWidthDW;
			}
		}
		/// <summary>
		/// Index of space glyph.
		/// </summary>
		public ushort SpaceGlyphIndex
		{
			get
			{
				return spaceGlyphIndex;
			}
		}
		/// <summary>
		/// Scale factor to EmSize for measurements in em pixel.
		/// </summary>
		public float ScaleToEM
		{
			get
			{
				return scaleToEM;
			}
		}
		/// <summary>
		/// Average character width from GDI.
		/// </summary>
		public float AverageCharWidth
		{
			get
			{
				return aveCharWidthGDI;
			}
		}

		public bool Valid
		{
			get
			{
				return valid;
			}
		}

		#endregion Properties

		#region Constructor

		/// <summary>
		/// Create font metrics from windows font.
		/// </summary>
		/// <param name="winFontRes"></param>
		/// <param name="chrSets"></param>
		public VFontMetrics(VResWindowsFont winFontRes, CharacterSets chrSets)
		{
			try
			{
				this.winFontRes = winFontRes;
				this.fontName = winFontRes.DirectWriteFont.FontFamily.FamilyNames.GetString(0);
				this.fontStyle = String.Format("{0}, {1}, {2}", winFontRes.DirectWriteFont.Style.ToString(), winFontRes.DirectWriteFont.Weight.ToString(), winFontRes.DirectWriteFont.Stretch.ToString());

				this.characterSets = chrSets;

				// Tables are parsed before the glyph calculations because CalculateCoveredGlyphs
				// checks gsub.HasTable.
				gsub = new GSubTable(winFontRes.DirectWriteFont);
				gsub.ParseTable();
				gsub.Dispose();

				os2 = new OS2Table(winFontRes.DirectWriteFont);
				os2.ParseTable();
				os2.Dispose();

				hhea = new HheaTable(winFontRes.DirectWriteFont);
				hhea.ParseTable();
				hhea.Dispose();
				
				// calculate coverage for font based on char sets and gsub table
				CalculateCoveredGlyphs();

				// calculate set of glyphs for digits
				CalculateDigitGlyphRange();

				// convert from DIP to emSize window font
				var metrics = winFontRes.DirectWriteFontface.Metrics;
				TextFormat textFormat = winFontRes.DirectWriteTextFormat;
				// Converts design units to text-format units: FontSize 16 with 2048 units per em
				// gives 0.0078125. It must be set before CalculateSpaceWidth and
				// CalculateGDIAveCharWidth, which multiply by it.
				scaleToEM = textFormat.FontSize / metrics.DesignUnitsPerEm;

				// calculat metrics for DirectWrite
				baseToBaseDW = (metrics.Ascent + metrics.Descent + metrics.LineGap) * scaleToEM;
				baselineDW = (metrics.Ascent + metrics.LineGap) * scaleToEM;
				descentDW = metrics.Descent * scaleToEM;
				linegapDW = metrics.LineGap * scaleToEM;

				CalculateSpaceWidth();
				CalculateGDIAveCharWidth();
				// Throws once the range capacity would exceed 65535, and the catch below then
				// leaves Valid false.
				GetUnicodeRages();

				valid = true;
			}
			catch (Exception ex)
			{
				VLog.Error(SR.FontMetrics_Module, SR.E21502, ex);
			}
		}

		#endregion Constructor

		#region Functions

		public uint GetMemoryUsage()
		{
			uint memoryUsage = 0;

			return memoryUsage;
		}


		public List<ushort> GetVisibleGlyphs()
		{
			return availableGlyphs;
		}

		private void GetUnicodeRages()
		{
            // Starts at 32 slots and doubles after each failed call: 32, 64 and so on up to 32768.
            // The next size, 65536, exceeds UInt16.MaxValue and throws.
            int maxNumRanges = 32;
            int actualNumRanges = 0;
			bool success = false;
			UnicodeRange[] ranges = new UnicodeRange[maxNumRanges];
			while (!success)
			{
				if (maxNumRanges > UInt16.MaxValue)
					throw new InvalidOperationException(SR.E21503);
				try
				{
					winFontRes.DirectWriteFont1.GetUnicodeRanges(maxNumRanges, ranges, out actualNumRanges);
					success = true;
				}
				catch
				{
					// Any exception from the call triggers a retry with a doubled array.
					maxNumRanges *= 2;
					ranges = new UnicodeRange[maxNumRanges];
				}
			}

			glyphSet = new VGlyphSet();
			// The array may be longer than the ranges returned; GlyphSetCount marks how many
			// entries are filled.
			glyphSet.Ranges = ranges;
			glyphSet.GlyphSetCount = actualNumRanges;
		}

		/// <summary>
		/// Takes the union of glyphs mapped from the character sets' code points and glyphs the
		/// GSUB table covers for the sets' script tags. The sorted set removes duplicates and
		/// orders indices ascending.
		/// </summary>
		private void CalculateCoveredGlyphs()
		{
			SortedSet<ushort> coveredGlyphs = new SortedSet<ushort>();

			List<ushort> unicodes = new List<ushort>();
			List<ushort> glyphIndices = new List<ushort>();

			unicodes = UnicodeBlockCollection.GetUnicodes(characterSets);
			// DirectWrite returns glyph 0 for code points the font does not map, so index 0 can
			// enter the set.
			glyphIndices = MapUnicodesToGlyphIndices(unicodes);

			foreach (ushort glyphIndex in glyphIndices)
			{
				coveredGlyphs.Add(glyphIndex);
			}

			if (gsub.HasTable)
			{
				// from gsub table
				List<string> scriptTags = UnicodeBlockCollection.GetAssociatedScriptTags(characterSets);
				glyphIndices = gsub.GetCoveredGlyphs(scriptTags.ToArray());
				foreach (ushort glyphIndex in glyphIndices)
				{
					coveredGlyphs.Add(glyphIndex);
				}
			}

			availableGlyphs = coveredGlyphs.ToList();
		}

		/// <summary>
		/// Widens each UTF-16 code unit to an int code point, so only Basic Multilingual Plane
		/// characters can be requested. The short results are cast to ushort, keeping indices above
		/// 32767 as their unsigned value.
		/// </summary>
		private List<ushort> MapUnicodesToGlyphIndices(List<ushort> unicodes)
		{
			List<ushort> glyphIndices = new List<ushort>();

			int[] codePoints = new int[unicodes.Count];
			for (int i = 0; i < unicodes.Count; i++)
			{
				codePoints[i] = unicodes[i];
			}
			short[] indices = winFontRes.DirectWriteFontface.GetGlyphIndices(codePoints);
			for (int i = 0; i < indices.Length; i++)
			{
				glyphIndices.Add((ushort)indices[i]);
			}
			return glyphIndices;
		}

		public ushort MapUnicodeToGlyphIndex(char unicode)
		{
			// Returns 0 for a character the font lacks.
			short[] indices = winFontRes.DirectWriteFontface.GetGlyphIndices(new int[] { unicode });
			return (ushort)indices[0];
		}

		private void CalculateDigitGlyphRange()
		{
			// Code points of the characters '0' through '9'.
			List<ushort> digits = new List<ushort>(new ushort[] { 48, 49, 50, 51, 52, 53, 54, 55, 56, 57 });
			List<ushort> digitsGlyph = MapUnicodesToGlyphIndices(digits);

			// When the mapping is empty, digitSet stays null and IsDigit answers false for every
			// glyph.
			if (digitsGlyph != null && digitsGlyph.Count > 0)
			{
				try
				{
					digitSet = new SortedSet<ushort>(digitsGlyph);
				}
				catch (Exception)
				{ }
			}
		}

		/// <summary>
		/// Determines if glyph contains a digit from 0 to 9.
		/// </summary>
		/// <param name="glyph"></param>
		/// <returns></returns>
		public bool IsDigit(ushort glyph)
		{
			if (digitSet != null && digitSet.Contains(glyph))
				return true;

			return false;
		}

		/// <summary>
		/// Rejects block sizes of zero or below. The other overload uses the constructor's
		/// character sets, no optimization and 65535 characters per block.
		/// </summary>
		public UnicodeBlockCollection GetUnicodeBlockCollection(bool optimizeBlocks, int maxCharPerBlock, CharacterSets chrSets)
		{
			if (maxCharPerBlock <= 0)
				throw new ArgumentException("Unicode blocks must have a size greater zero!");

			return UnicodeBlockCollection.CreateUnicodeBlockCollection(glyphSet, chrSets, optimizeBlocks, maxCharPerBlock);
		}

		public UnicodeBlockCollection GetUnicodeBlockCollection()
		{
			return UnicodeBlockCollection.CreateUnicodeBlockCollection(glyphSet, characterSets, false, UInt16.MaxValue);
		}

		public float GetBaseLineOffsetToDW()
		{
			// offset is how far the OS/2 Windows height exceeds the em. delta is the part of the
			// hhea line gap not covered by the OS/2 height over the hhea height. Example: 2048
			// units per em, WinAscent 1854, WinDescent 434, hhea Ascender 1854, Descender -434 and
			// LineGap 67 give offset 240 and delta max(0, 67 - (2288 - 2288)) = 67.
			float offset = (os2.WinAscent.Value + os2.WinDescent.Value) - WinFontResource.DirectWriteFontface.Metrics.DesignUnitsPerEm;
			float delta = Math.Max(0, hhea.LineGap.Value - ((os2.WinAscent.Value + os2.WinDescent.Value) - (hhea.Ascender.Value - hhea.Descender.Value)));
			float baseline = hhea.Ascender.Value + offset;

			// With no line gap, offset is removed again, leaving the hhea ascender. A gap equal to
			// delta adds offset when delta is larger, else subtracts the gap. In the example 67 is
			// not above 240, so the baseline becomes 1854 + 240 - 67 = 2027. Any other gap leaves
			// the baseline unchanged.
			float add = 0;
			if (hhea.LineGap == 0)
			{
				add = -offset;
			}
			else if (hhea.LineGap == delta)
			{
				if (delta > offset)
				{
					add = offset;
				}
				else
				{
					add = -hhea.LineGap.Value;
				}
			}

			baseline += add;

			var pos = WinFontResource.DirectWriteFontface.Metrics.Ascent + WinFontResource.DirectWriteFontface.Metrics.LineGap;
			
			// The result stays in design units and is not scaled by scaleToEM; with DirectWrite
			// Ascent 1854 and LineGap 67 the example returns (2027 - 1921) * 1.125 = 119.25.
			return (baseline - pos) * 1.125f;
		}

		private void CalculateSpaceWidth()
		{
			// The advance is read in design units and scaled, so 512 units at 0.0078125 give 4.
			spaceGlyphIndex = MapUnicodeToGlyphIndex(' ');
			GlyphMetrics[] glyphMetrics = winFontRes.DirectWriteFontface.GetDesignGlyphMetrics(new short[] { (short)spaceGlyphIndex }, true);
			spaceWidthDW = glyphMetrics[0].AdvanceWidth * scaleToEM;
		}

		/// <summary>
		/// Uses the advance of 'x', raised to the OS/2 average width when that is present; the two
		/// values are compared in the same scaled units.
		/// </summary>
		private void CalculateGDIAveCharWidth()
		{
			ushort glyphIndex = MapUnicodeToGlyphIndex('x');
			GlyphMetrics[] glyphMetrics = winFontRes.DirectWriteFontface.GetDesignGlyphMetrics(new short[] { (short)glyphIndex }, true);
			// For example, at scale 0.0078125 an 'x' advance of 1024 (8) against an average width
			// of 1100 (8.59375) yields 8.59375.
			if (os2.AvgCharWidth.HasValue)
				aveCharWidthGDI = Math.Max(glyphMetrics[0].AdvanceWidth * scaleToEM, os2.AvgCharWidth.Value * scaleToEM);
			else 
				aveCharWidthGDI = glyphMetrics[0].AdvanceWidth * scaleToEM;
		}

		#endregion Functions

		#region object overrides

		public override string ToString()
		{
			return $"Metrics {fontName},{fontStyle}";
		}

		#endregion object overrides
	}

	#endregion class VFontMetrics

	#region struct FontMetricsPS & class FontMetricsRG

	internal struct FontMetricsPS : IResourcePSName
	{
		public VResourceRef<VResWindowsFont> GdiFontResource;
		public CharacterSets CharSets;

		public FontMetricsPS(VResWindowsFont FontResource, CharacterSets CharSets)
		{
			GdiFontResource = new VResourceRef<VResWindowsFont>(FontResource);
			this.CharSets = CharSets;
		}

		public override int GetHashCode()
		{
			// Combines the resource reference hash with the character-set flags, in line with
			// Equals, which needs both the same resource reference and the same sets.
			return GdiFontResource.GetHashCode() ^ (int)CharSets;
		}


		public override bool Equals(object obj)
		{
			if (!(obj is FontMetricsPS))
				return false;
			FontMetricsPS p = (FontMetricsPS)obj;


			return p.GdiFontResource.Equals(GdiFontResource) && p.CharSets == CharSets;

		}

		public override string ToString()
		{
			string s = "<null>";
			// Reading the resource may throw, and the exception message is then shown instead of
			// the name.
			try
			{
				if (GdiFontResource.Resource != null)
					s = GdiFontResource.Resource.ToString();
			}
			catch (Exception ex)
			{
				s = ex.Message;
			}
			return string.Format("{0} Age: {1}", s, GdiFontResource.Generation);
		}

		public string GetResourcePSName()
		{
			if (GdiFontResource.Resource != null)
				return string.Format("Font Metrics: {0}", GdiFontResource.Resource);
			return "Font Metrics: <EMPTY>";
		}

	}

	[Localizable(false)]
	internal class FontMetricsRG : IResourceGenerator
	{
		/// <summary>
		/// The only instance, since the private constructor blocks others.
		/// </summary>
		public static readonly FontMetricsRG SINGLETON = new FontMetricsRG();

		private FontMetricsRG()
		{
		}

		#region IResourceGenerator Members

		/// <summary>
		/// Resources could be alive.
		/// </summary>
		public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device)
		{
			// A reuse candidate that is not a VResFontMetrics is ignored and a new resource is
			// made.
			VResFontMetrics fm = reuse as VResFontMetrics;

			// Throws InvalidCastException unless the parameter set is a FontMetricsPS.
			FontMetricsPS metricsPara = (FontMetricsPS)parameterSet;
			// Metrics are recomputed on every call, even when a resource is reused. A failed
			// computation still yields a resource, whose IsValid is false.
			VFontMetrics m = new VFontMetrics((VResWindowsFont)metricsPara.GdiFontResource, metricsPara.CharSets);

			// Reusable resource?
			if (fm != null)
			{
				// SetFontMetrics also advances the reused resource's generation.
				fm.SetFontMetrics(m);
				return fm;
			}

			VResFontMetrics metrics = new VResFontMetrics(manager, m);
			return metrics;
		}

		public MemoryPools ResourceMemoryPool
		{
			get { return MemoryPools.System; }
		}

		public Zalrafen.Kernel.Tools.PerfMon.Token PerformanceToken
		{
			get { return VResourceManager.VResTextToken; }
		}

		#endregion
	}

	#endregion  struct FontMetricsPS & class FontMetricsRG

	#region public class VResFontMetrics

	/// <summary>
	/// Resource for font metrics.
	/// </summary>

	[Description("Font Metrics")]
	public class VResFontMetrics : VResource
	{
		#region Fields

		/// <summary>
		/// Font Information.
		/// </summary>
		VFontMetrics fontMetrics;

		#endregion Fields

		#region Constructor

		public VResFontMetrics(VResourceManager resManager, VFontMetrics fontMetrics)
			: base(resManager, null)
		{
			SetFontMetrics(fontMetrics);
		}

		#endregion Constructor

		#region Properties

		/// <summary>
		/// Alive as soon as a metrics object is held, even one whose Valid is false; IsValid, and
		/// through it KeepAlive, also require Valid.
		/// </summary>
		public override bool IsAlive
		{
			get { return (fontMetrics != null); }
		}

		public override bool IsValid
		{
			get { return fontMetrics != null && fontMetrics.Valid; }
		}

		public override object Value
		{
			get { return fontMetrics; }
		}

		public override ResourceInfo ResourceInformation
		{
			get
			{
				string s = null;
				if (ParameterSet is IResourcePSName)
					s = ((IResourcePSName)ParameterSet).GetResourcePSName();

				return new ResourceInfo(ResourceCategories.TextFont, s);
			}
		}

		public override ResourceMemoryLoad ResourceMemoryUse
		{
			get
			{
				// Reports nothing when no metrics are held; otherwise the size goes into the first
				// MemoryUsage and the second is empty.
				if (fontMetrics == null)
					return ResourceMemoryLoad.None;

				uint size = fontMetrics.GetMemoryUsage();

				return new ResourceMemoryLoad(
					new MemoryUsage(size),
					MemoryUsage.None);
			}
		}

		#endregion Properties

		#region Public Functions

		public void SetFontMetrics(VFontMetrics fontMetrics)
		{
			this.fontMetrics = fontMetrics;
			// ClearIcon and the generation increment run on every metrics change, including the
			// first one from the constructor.
			ClearIcon();
			this.generation++;
		}

		public VFontMetrics FontMetrics
		{
			get { return fontMetrics; }
		}

		#endregion Public Functions

		#region Functions

		#region VResource Members

		protected override bool KeepAlive
		{
			get { return IsValid; }
		}

		#endregion

		#region object overrides

		public override string ToString()
		{
			if (!IsValid)
				return "Invalid";

			return fontMetrics.ToString();
		}

		protected override Bitmap CreateIcon(VRenderer renderer)
		{
			// Square icon at twice the standard size showing "Aa" in the font's typeface; null
			// while the metrics are invalid.
			var size = UIStyle.IconSize * 2;

			if (!IsValid)
				return null;

			return VTypeface2.DrawTextOnBitmap(null, fontMetrics.WinFontResource.Typeface, "Aa", 0, size, size);
		}

		#endregion object overrides

		#endregion Functions

	}

	#endregion public class VResFontMetrics

	#region struct CharEnriched

	/// <summary>
	/// One character with its font index, color, scale and vertical offset. The one-argument
	/// constructor marks the font as unset with -1 and Color.Empty, while NewLine and CR use font 0
	/// and white.
	/// </summary>
	public struct CharEnriched
	{
		public char Char;
		public int FontIndex;
		public Color Color;
		public float Scale;
		public float YOffset;

		public CharEnriched(char chr)
		{
			this.Char = chr;
			this.FontIndex = -1;
			this.Color = Color.Empty;
			this.Scale = 1;
			this.YOffset = 0;
		}

		public CharEnriched(char chr, int fontIndex, Color color)
		{
			this.Char = chr;
			this.FontIndex = fontIndex;
			this.Color = color;
			this.Scale = 1;
			this.YOffset = 0;
		}

		public CharEnriched(char chr, int fontIndex, Color color, float scale, float yOffset)
		{
			this.Char = chr;
			this.FontIndex = fontIndex;
			this.Color = color;
			this.Scale = scale;
			this.YOffset = yOffset;
		}

		public static CharEnriched NewLine
		{
			get { return new CharEnriched('\n', 0, Color.White); }
		}

		public static CharEnriched CR
		{
			get { return new CharEnriched('\r', 0, Color.White); }
		}

		/// <summary>
		/// Unlike the constructors, which store yOffset as given, this divides it by
		/// VFont.VFONT_CHAR_SIZE_REF.
		/// </summary>
		public void SetValues(char chr, int fontIndex, Color color, float scale, float yOffset)
		{
			Char = chr;
			FontIndex = fontIndex;
			Color = color;
			Scale = scale;
			// control by per machine scale
			YOffset = yOffset / VFont.VFONT_CHAR_SIZE_REF;
		}

		/// <summary>
		/// Null or empty text gives null, and no separators gives one piece that is the input array
		/// itself. Runs between separators become pieces and empty runs are dropped; with
		/// includeSeperators each separator becomes its own one-element piece. With ',', "ab,,c"
		/// yields ab and c without separators, and ab, ",", ",", c with them.
		/// </summary>
		public static CharEnriched[][] Split(CharEnriched[] text, bool includeSeperators, params char[] seperator)
		{
			if (text == null || text.Length == 0)
				return null;

			if (seperator == null || seperator.Length == 0)
				return new CharEnriched[][] { text };

			List<CharEnriched[]> result = new List<CharEnriched[]>();
			List<CharEnriched> cur = new List<CharEnriched>();
			int len = text.Length;
			for (int i = 0; i < len; i++)
			{
				cur.Clear();
				while (i < len)
				{
					if (Included(text[i].Char, seperator))
					{
						if (includeSeperators)
						{
							if (cur.Count > 0)
							{
								result.Add(cur.ToArray());
							}
							cur = new List<CharEnriched>(1);
							cur.Add(text[i]);
						}
						// The outer loop's increment then steps past the separator.
						break;
					}
					else
					{
						cur.Add(text[i++]);
					}
				}
				if (cur.Count > 0)
				{
					result.Add(cur.ToArray());
				}

			}
			return result.ToArray();
		}

		private static bool Included(char test, char[] list)
		{
			int len = list.Length;
			// Shortcut for a single separator; a match falls through to the loop below.
			if (len == 1)
			{
				if (test != list[0])
					return false;
			}
			for (int i = 0; i < len; i++)
			{
				if (test == list[i])
					return true;
			}
			return false;
		}

		/// <summary>
		/// Matches on Char only, left to right and without overlap. Each match is replaced by all
		/// newValue entries with their own styles, and scanning resumes after the matched span.
		/// Example: "aab" with "ab" replaced by "X" gives "aX". A match with a null newValue throws
		/// from AddRange.
		/// </summary>
		public static CharEnriched[] Replace(CharEnriched[] list, CharEnriched[] oldValue, CharEnriched[] newValue)
		{
			if (list == null || list.Length == 0)
				return list;
			if (oldValue == null || oldValue.Length == 0)
				return list;

			int len = list.Length;
			int i = 0;
			char testChar = oldValue[0].Char;
			bool found = false;
			List<CharEnriched> result = new List<CharEnriched>(len);
			for (; i < len; i++)
			{
				if (list[i].Char == testChar)
				{
					found = true;
					int j = 1;
					for (; j < oldValue.Length; j++)
					{
						if ((i + j) >= len || list[i + j].Char != oldValue[j].Char)
						{
							found = false;
							break;
						}
					}
					if (found)
					{
						result.AddRange(newValue);
						// Moves to the last matched index, and the loop increment then steps past
						// the match.
						i += j - 1;
					}
					else
					{
						result.Add(list[i]);
					}
				}
				else
				{
					result.Add(list[i]);
				}
			}
			return result.ToArray();
		}

		/// <summary>
		/// Returns the first index whose Char equals value, or -1 for null, empty or no match.
		/// </summary>
		public static int IndexOf(CharEnriched[] list, char value)
		{
			if (list == null || list.Length == 0)
				return -1;

			for (int len = list.Length, i = 0; i < len; i++)
			{
				if (list[i].Char == value)
					return i;
			}
			return -1;
		}

		[Localizable(false)]
		public override string ToString()
		{
			// Characters that are not symbols, punctuation, letters or digits show as a space,
			// followed by the code as four decimal digits.
			return String.Format("{0} ({1:0000}) {2} {3} {4}  {5}",
				char.IsSymbol(Char) || char.IsPunctuation(Char) || char.IsLetterOrDigit(Char) ? Char : ' ',
				(int)Char, Color, FontIndex, Scale, YOffset);
		}

		public static string ToString(CharEnriched[] chars)
		{
			if (chars == null || chars.Length == 0)
				return "";
			int len = chars.Length;
			System.Text.StringBuilder sb = new System.Text.StringBuilder(len);
			for (int i = 0; i < len; i++)
			{
				sb.Append(chars[i].Char);
			}
			return sb.ToString();
		}

		#region object overrides

		public override bool Equals(object obj)
		{
			if (obj == null || !(obj is CharEnriched))
				return false;
			CharEnriched ce = (CharEnriched)obj;
			// Uses System.Drawing.Color equality, which also compares name and state, so
			// Color.White and a FromArgb color of the same value differ.
			if (ce.Char != this.Char ||
				ce.FontIndex != this.FontIndex ||
				ce.Color != this.Color ||
				ce.Scale != this.Scale ||
				ce.YOffset != this.YOffset)
			{
				return false;
			}
			return true;
		}

		public override int GetHashCode()
		{
			// Leaves out Scale and YOffset, and the arithmetic wraps unchecked. Example: 'A' (65),
			// FontIndex 2 and Color.Empty (ARGB 0) give 2065.
			return this.Char + this.FontIndex * 1000 + Color.ToArgb() * 10000;
		}

		#endregion object overrides
	}

	#endregion

}
