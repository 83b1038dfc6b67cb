using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using Zalrafen.Kernel.Sys;
using SharpDX.DirectWrite;

namespace Zalrafen.Fonts
{
	/// <summary>
	/// The combination of properties and methods of the UnicodeBlockCollection class allow the collection of subsets of 
	/// available unicode glyph indices in the format VGlyphSet.
	/// Blocks may be split into further subsets as defined in the Unicode Standard.
	/// Target of use:
	/// Once each glyph in a VGlyphSet has been rasterized, the resulting glyph bitmaps are buffered by a VGlyphTextureCache.
	/// The Unicode Block Collection serves as a definition of packets of glyphs in a VGlyphSet. Each packet may be rasterized 
	/// into a single texture to organize the cache and keep management overhead and local translations to a minimum.
	/// Usage:
	/// Pass a reference to a VGlyphSet and maximum character count per block size (default is 256) to the static construction method. 
	/// Any blocks greater than the size indiicated are split into fragments of equal size until all characters are mapped.
	/// You may pass an additional Boolean flag to indicate whether the collection should be optimized. Optimization involves grouping 
	/// blocks together into matching groups such as arabic sections.
	/// </summary>
	[Localizable(false)]
	public class UnicodeBlockCollection
	{
		#region Fields

		/// <summary>
		/// This is set only by CreateUnicodeBlockCollection. ParseGlyphSet reads it.
		/// </summary>
		private VGlyphSet glyphSet;
		private List< UnicodeBlock > unicodeBlocks;
		private List< string > blockRequest; // Contains name keywords or:  "_Latin_, _CommonArabic_, _CommonIndic_, _Symbols_, _Special_, _SpecialLanguage1_, _SpecialLanguage2, _Extended_, _Greek_, _Cyrillic_ or _Latin_
		/// <summary>
		/// This is the block count after glyph set filtering and before any merge or split.
		/// </summary>
		private int originBlocks;
		private int charCount;
		/// <summary>
		/// This is updated only at the end of creation or recreation, not by Add, Merge or Remove.
		/// </summary>
		private int charsInLargestBlock;
        private int maxCharPerBlock = 256; // Default value - If larger sets amount of 16-bit unsigned integers to use as array size for glyph texture buffer
		/// <summary>
		/// Merged blocks may exceed maxCharPerBlock by 10%. This is kept below splitFactor so a
		/// merge is never undone by splitting.
		/// </summary>
		const float mergeFactor = 1.1f;
		/// <summary>
		/// Blocks up to 20% over maxCharPerBlock are not split.
		/// </summary>
		const float splitFactor = 1.2f;
		private bool optimize;
		/// <summary>
		/// This is captured before optimization and kept through RecreateUnicodeBlockCollection.
		/// </summary>
		private string[] blockNames;
        /// <summary>
        /// This is the full, never optimized or split block list from the embedded specification.
        /// </summary>
        private static UnicodeBlockCollection UBCComplete = null;

		// Unicode set keywords
		public static readonly string[] blockKeyWords = { "latin", "greek", "arabic", "cyrillic", "armenian", "hebrew", "syriac", "thaana", "devanagari", "bengali", "gurmukhi", "gujarati", "oriya",
			"tamil", "telugu", "kannada", "malayalam", "sinhala", "thai", "lao", "tibetan", "myanmar", "georgian", "hangul", "ethiopic", "cherokee", "ogham", "runic", "tagalog",
			"hanunoo", "buhid","tagbanwa", "khmer", "mongolian", "limbu", "tai le", "cjk", "hiragana", "katakana", "bopomofo", "kanbun", "yijing", "yi", "syllabary", "aegean", "old italic", "gothic", "ugaritic",
			"deseret", "shavian", "osmanya", "cypriot", "tai xuan jing", "spacing", "private", "surrogates", "mathematical", "form", "arrows", "specials", "musical" };

		// Latin script and according unicode blocks
		public static readonly string[] LatinScriptGroup = {"DFLT", "latn"};
		/// <summary>
		/// Group names are matched case-insensitively against names in the specification file, so
		/// the spelling must match the file.
		/// </summary>
		public static readonly string[] LatinGroup = {"basic latin", "latin-1 supplement", "latin extended-a", "latin extended-b",
														 "latin extended-c", "latin extended-d", "latin extended-e",  "latin extended additional"};

		// Greek script group
		public static readonly string[] GreekScriptGroup = {"grek", "copt"};
		public static readonly string[] GreekGroup = {"greek and coptic", "greek extended", "coptic"};

		// Cyrillic script group
		public static readonly string[] CyrillicScriptGroup = {"cyrl"};
		public static readonly string[] CyrillicGroup = {"cyrillic", "cyrillic supplement", "cyrillic extended-a", "cyrillic extended-b"};

		// Arabic script group
		public static readonly string[] ArabicScriptGroup = {"arab"};
		public static readonly string[] ArabicGroup = {"arabic", "arabic supplement","arabic extended-a", "arabic presentation forms-a",
														  "arabic presentation forms-b",}; // new unicode value

		// Common Indic group
		public static readonly string[] IndicScriptGroup = {"deva", "dev2", "beng", "bng2", "guru", "gur2", "gujr", "gjr2", "orya", "ory2",
                                                                "taml", "tml2", "telu", "tel2", "knda", "knd2", "mlym", "mlm2", "sinh", "thai", "lao", "tibt",
                                                                "mymr", "mym2", "brah"}; // new unicode value
		public static readonly string[] IndicGroup = {"devanagari", "devanagari extended", "bengali", "gurmukhi", 
														 "gujarati","oriya", "tamil", "telugu", "kannada", "malayalam", 
														 "sinhala", "thai", "lao", "tibetan", "myanmar",
														 "myanmar extended-a","myanmar extended-b",
														  "common indic number forms"}; // new unicode value

		// Special Language Area 1 (other complex scripts)
		public static readonly string[] SpecLangScriptGroup1 = {"armn", "hebr", "syrc", "thaa", "geor", "ethi", "cher", "cans", "ogam",
																   "runr", "tglg", "hano", "buhd", "tagb", "khmr", "mong", "limb", 
																   "tale", "talu", "lana", "tavt", "nko ", "samr", "mand", "bugi", 
																   "bali", "sund", "batk", "lepc", "olck", "glag", "tfng", "lisu", 
																   "vai ", "bamu", "sylo", "phag", "saur", "kali", "rjng", "java", 
																   "cham", "mtei"}; // new unicode values ("lana"[19], "tavt"[20], "nko " [21], "samr" [22], "mand" [23], "bugi", "bali", "sund", "batk", "lepc", "olck", "glag" , "tfng", "lisu", "vai ", "bamu", "sylo", "phag", "saur", "kali", "rjng", "java", "cham")

		public static readonly string[] SpecLangGroup1 = {"armenian", "hebrew", "syriac", "thaana", "georgian", "georgian supplement", "ethiopic", "ethiopic supplement",
															 "ethiopic extended", "ethiopic extended-a","cherokee","unified canadian aboriginal syllabics",
															 "unified canadian aboriginal syllabics extended", "ogham", "runic", "tagalog", "hanunoo",
															 "buhid", "tagbanwa", "khmer", "khmer symbols", "mongolian", "limbu", "tai le",
															 "new tai lue", "tai tham", "tai viet", "nko", "samaritan", "mandaic", "buginese","balinese","sundanese", 
                                                             "sundanese supplement","batak","lepcha", "ol chiki",	
															 "vedic extensions","glagolitic","tifinagh", "lisu","vai","bamum", "syloti nagri", "phags-pa",
															 "saurashtra", "kayah li", "rejang", "javanese", "cham", "meetei mayek", "meetei mayek extensions"}; // new unicode values ("new tai lue"[19], "tai tham"[20],"tai viet"[21], "nko "[22],"samaritan"[23],"mandaic"[24],"buginese", "balinese", "sundanese", "sundanese supplement", "batak", "lepcha", "ol chiki", "vedic extensions", "glagolitic" , "tifinagh", "lisu", "vai", "bamum", "syloti nagri", "phags-pa", "saurashtra", "kayah li", "rejang", "javanese", "cham", "meetei mayek", "meetei mayek extensions")

		// Special Language Area 2 (CJKV)
		public static readonly string[] SpecLangScriptGroup2 = {"hani", "hang", "jamo", "bopo", "kana", "hira", "yi  "}; //new unicode values ("hani", "hang", "jamo", "bopo", "kana", "yi ")

		public static readonly string[] SpecLangGroup2 = {"cjk radicals supplement", "kangxi radicals", "ideographic description characters",
															 "cjk symbols and punctuation", "hiragana", "katakana", "bopomofo", "hangul compatibility jamo",
															 "hangul jamo", "kanbun", "bopomofo extended", "katakana phonetic extensions","enclosed cjk letters and months",
															 "cjk compatibility", "cjk unified ideographs extension a", "yijing hexagram symbols",
															 "cjk unified ideographs", "yi syllables", "yi radicals", "hangul syllables",
															 "cjk compatibility ideographs", "cjk compatibility forms", "halfwidth and fullwidth forms",
															 "cjk strokes", "hangul jamo extended-a", "hangul jamo extended-b"}; // new unicode values ("cjk unified ideographs extension a", "yijing hexagram symbols","hangul jamo extended-a", "hangul jamo extended-b")

		// Special Characters
		public static readonly string[] SpecialScriptGroup = {"brai"};
		public static readonly string[] SpecialGroup = {"ipa extensions", "spacing modifier letters", "combining diacritical marks",
														   "combining diacritical marks extended","combining diacritical marks supplement", "phonetic extensions",
														   "general punctuation", "supplemental punctuation", "superscripts and subscripts", "currency symbols",
														   "combining diacritical marks for symbols", "letterlike symbols", "number forms", "arrows",
														   "mathematical operators", "miscellaneous technical", "control pictures",
														   "optical character recognition", "enclosed alphanumerics", "box drawing", "block elements",
														   "geometric shapes", "miscellaneous symbols", "dingbats", "miscellaneous mathematical symbols-a", "supplemental arrows-a",
														   "braille patterns", "supplemental arrows-b", "miscellaneous mathematical symbols-b",
														   "supplemental mathematical operators", "miscellaneous symbols and arrows", "high surrogates",
														   "high private use surrogates","low surrogates","private use area",
														   "alphabetic presentation forms","variation selectors","combining half marks",
														   "small form variants","phonetic extensions supplement", "specials","modifier tone letters", "vertical forms"}; // new unicode values

        //Extended Characters            
        public static readonly string[] ExtendScriptGroup = {"byzm", "cari", "cakm", "cprt", "dsrt", "egyp", "goth", "armi", "phli",
                                                                  "prti", "kthi", "khar", "linb", "lyci", "lydi", "math", "merc", "mero", "musc", "ital", "xpeo", "sarb", "orkh", "osma", "phnx",
                                                                   "shrd", "shaw", "sora", "xsux", "takr", "ugar"}; //new unicode scripts
														
		public static readonly string[] ExtendGroup = {"linear b syllabary", "linear b ideograms", "aegean numbers", "old italic", "gothic", 
														  "ugaritic", "deseret","shavian", "osmanya", "cypriot syllabary", "byzantine musical symbols", "musical symbols", "tai xuan jing symbols", 
														  "mathematical alphanumeric symbols", "cjk unified ideographs extension b", "cjk compatibility ideographs supplement",
														  "tags", "variation selectors supplement", "supplementary private use area-a", "supplementary private use area-b",
														  "ancient greek numbers", "ancient symbols", "phaistos disc", "lycian", "carian", "coptic epact numbers", "old permic", "old persian", "elbasan",
														  "caucasian albanian", "linear a", "imperial aramaic", "palmyrene", "nabataean", "phoenician", "lydian",  "meroitic hieroglyphs", "meroitic cursive", "kharoshthi",
														  "old south arabian", "old north arabian", "manichaean", "avestan", "inscriptional parthian", "inscriptional pahlavi", "psalter pahlavi", "old turkic", "rumi numeral symbols",
														  "brahmi", "kaithi", "sora sompeng", "chakma", "mahajani", "sharada", "sinhala archaic numbers", "khojki", "khudawadi", "grantha", "tirhuta",
														  "siddham", "modi", "takri", "warang citi", "pau cin hau", "cuneiform", "cuneiform numbers and punctuation", "egyptian hieroglyphs", "bamum supplement",
														  "mro", "bassa vah", "pahawh hmong", "miao", "kana supplement", "duployan", "shorthand format controls", "ancient greek musical notation",
														  "counting rod numerals", "mende kikakui", "arabic mathematical alphabetic symbols", "mahjong tiles", "domino tiles",
														  "playing cards", "enclosed alphanumeric supplement", "enclosed ideographic supplement", "miscellaneous symbols and pictographs", "emoticons",
														  "ornamental dingbats", "transport and map symbols", "alchemical symbols", "geometric shapes extended", "supplemental arrows-c",
														  "cjk unified ideographs extension c", "cjk unified ideographs extension d"}; // new unicode
		// Help block
		public static readonly string[] __HELP_Group__ = {"basic latin", "latin-1 supplement"}; // <== Just some simple portions for quick test

		/// <summary>
		/// Defines association of Unicode Range Fields and Script tags.
		/// </summary>
		public static readonly Tuple<Zalrafen.Kernel.Sys.CharacterSets, string[], string[]>[] UnicodeRangeTagTuples =
			{
				new Tuple<Kernel.Sys.CharacterSets, string[], string[]>(CharacterSets.Latin, LatinGroup, LatinScriptGroup),
				new Tuple<Kernel.Sys.CharacterSets, string[], string[]>(CharacterSets.Greek, GreekGroup, GreekScriptGroup),
				new Tuple<Kernel.Sys.CharacterSets, string[], string[]>(CharacterSets.Cyrillic, CyrillicGroup, CyrillicScriptGroup),
				new Tuple<Kernel.Sys.CharacterSets, string[], string[]>(CharacterSets.Arabic, ArabicGroup, ArabicScriptGroup),
				new Tuple<Kernel.Sys.CharacterSets, string[], string[]>(CharacterSets.Indic, IndicGroup, IndicScriptGroup),
				new Tuple<Kernel.Sys.CharacterSets, string[], string[]>(CharacterSets.SpecialLanguages1, SpecLangGroup1, SpecLangScriptGroup1),
				new Tuple<Kernel.Sys.CharacterSets, string[], string[]>(CharacterSets.SpecialLanguages2, SpecLangGroup2, SpecLangScriptGroup2),
				new Tuple<Kernel.Sys.CharacterSets, string[], string[]>(CharacterSets.Symbols, SpecialGroup, SpecialScriptGroup),
				new Tuple<Kernel.Sys.CharacterSets, string[], string[]>(CharacterSets.Extended, ExtendGroup, ExtendScriptGroup)
			};

		#endregion Fields
		#region Constructors

		/* Initialize unicode block collection from file - use shared instance ....... */
		static UnicodeBlockCollection()
		{
			UnicodeBlockCollection.UBCComplete = null; // important, since it needs to be null before parse operation
			// The glyph set parsing, the subset builders and the char lookups all read this
			// shared, unfiltered list.
			UnicodeBlockCollection.UBCComplete = ParseUnicodeBlockSpecification();
		}

		private UnicodeBlockCollection() 
		{
			unicodeBlocks = new List<UnicodeBlock>();
		}
        #endregion Constructors

        #region Properties
        /// <summary>
        /// The number of unicode blocks currently in the collection
        /// </summary>
        public int	Count	    { get { return unicodeBlocks.Count; } }
		/// <summary>
		/// The amount of included chars/glyphs of all unicode blocks in the collection
		/// </summary>
		public int	CharCount	{ get { int count = 0; for(int i = 0; i < Count; i++)	{count += unicodeBlocks[i].CharCount;} return count; } }
		/// <summary>
		/// The amount of chars/glypsch of the largest blocks in the collection
		/// </summary>
		public int	CharsInLargestBlock	{ get	{ return this.charsInLargestBlock; } }
		/// <summary>
		/// States whether the blockcollection has been optimized or not
		/// </summary>
		public bool IsOptimized { get { return optimize; } }
		/// <summary>
		/// The number of blocks before any optimizations
		/// </summary>
		public int OriginBlocks { get { return this.originBlocks; } }

        /// <summary>
        /// The collection of unicode blocks
        /// </summary>
        public UnicodeBlock[] UnicodeBlocks {get { return unicodeBlocks.ToArray();}}
		/// <summary>
		/// The names of all blocks currently in the collection
		/// </summary>
		public string[] BlockNames { get { return blockNames; } }

		#endregion Properties
		#region Methods

		/// <summary>
		/// Step order matters. The request must be set before ParseGlyphSet filters by it. Names
		/// are saved before optimization, so BlockNames keeps unmerged spec names without commas.
		/// Splitting runs after merging so merged blocks are also bounded.
		/// </summary>
		public static UnicodeBlockCollection CreateUnicodeBlockCollection(VGlyphSet glyphSet, CharacterSets chrSets, bool optimize, int maxCharPerBlock)
		{
			// This gives a fresh instance. ParseGlyphSet replaces the blocks read here.
			UnicodeBlockCollection ubc = UnicodeBlockCollection.ParseUnicodeBlockSpecification();
			ubc.glyphSet = glyphSet;
			ubc.optimize = optimize;
			// maxCharPerBlock sets both limits: 256 gives a merge limit of 281 and a split limit
			// of 307.
			ubc.maxCharPerBlock = maxCharPerBlock;

            // Set Block Request:
            ubc.SetBlockRequest(chrSets);
            // Parse Glyph Set
            ubc.ParseGlyphSet();
            // Save Block Names
            ubc.SaveBlockNames();
            // Optimize
            if (optimize)
            {
                ubc.OptimizeBlockCollection();
            }
            // Split
            ubc.SplitOversizedBlocks();
            // Largest
            ubc.charsInLargestBlock = ubc.CharsInGreatestBlock();
			// Return
			return	ubc;
		}

		#region IList Implementation

		internal int Add(UnicodeBlock uBlock) 
		{
			unicodeBlocks.Add(uBlock); return unicodeBlocks.Count - 1;
		}
		internal int IndexOf(UnicodeBlock uBlock) 
		{
			return unicodeBlocks.IndexOf(uBlock);
		}
		public UnicodeBlock this[int index] 
		{
			get 
			{
				// Valid indices are 0 to Count - 1.
				if(index < 0 || index > unicodeBlocks.Count - 1) throw new System.IndexOutOfRangeException("UnicodeBlock index out of bounds");
				else return unicodeBlocks[index];
			}
		}
		private void Insert(int index, UnicodeBlock uBlock) 
		{
			if(unicodeBlocks == null) unicodeBlocks = new List<UnicodeBlock>(); 
			unicodeBlocks.Insert(index, uBlock);
		}
		private void RemoveAt(int index) 
		{
			if(index < 0 || index > unicodeBlocks.Count - 1) throw new System.IndexOutOfRangeException("UnicodeBlock index out of bounds");
			else unicodeBlocks.RemoveAt(index);
		}
		internal void Remove(UnicodeBlock uBlock) 
		{
			unicodeBlocks.Remove(uBlock);
		}
		internal bool Contains(UnicodeBlock uBlock) 
		{
			return unicodeBlocks.Contains(uBlock);
		}

		public void Clear() 
		{
			unicodeBlocks.Clear();
		}

		/// <summary>
		/// Merge unicode block 1 and 2 (where 1 will contain the subblock listing of 2)
		/// </summary>
		/// <param name="uBlock1"></param>
		/// <param name="uBlock2"></param>
		internal void Merge(UnicodeBlock uBlock1, UnicodeBlock uBlock2)
		{
			if(uBlock1 == null) throw new NullReferenceException("Can´t merge with an Unicode block that is null!");
			uBlock1.MergeWith(uBlock2);
			// The second block is dropped from the collection after merging into the first.
			this.Remove(uBlock2);
		}

		/// <summary>
		/// Sorts the Unicode block collection according to the keys array index
		/// </summary>
		/// <param name="keys">The keys array of ints</param>
		/// <param name="ascending">Sort order</param>
		public void Sort(int[] keys, bool ascending)
		{
			UnicodeBlock[] bArray = unicodeBlocks.ToArray();
			// The keys array is sorted along with the blocks, in place. It must hold at least
			// Count entries.
			Array.Sort(keys, bArray, 0, this.Count);
			unicodeBlocks = new List<UnicodeBlock>(bArray);
			if(ascending == false)
			{
				// Both arrays are reversed together. With 5 blocks, 0 swaps with 4 and 1 with 3,
				// and 2 stays.
				for(int i = 0; i < Count / 2; i++)
				{
					UnicodeBlock tempBlock = unicodeBlocks[i];
					unicodeBlocks[i] = unicodeBlocks[Count - 1 - i];
					unicodeBlocks[Count - 1 - i] = tempBlock;
					object tempVal = keys.GetValue(i);
					keys.SetValue(keys.GetValue(Count - 1 - i), i);
					keys.SetValue(tempVal, Count - 1 - i);
				}
			}
		}

		/// <summary>
		/// Clear the collection and recreate it with the current glyph set after the maxCharPerBlock has been adjusted.
		/// </summary>
		/// <param name="maxCharPerBlock"></param>
		public void RecreateUnicodeBlockCollection(int maxCharPerBlock)
		{
			// ParseGlyphSet rebuilds from the full spec, so earlier merges, splits and commas are
			// discarded. The block request is reused, and BlockNames is not refreshed.
			this.maxCharPerBlock = maxCharPerBlock;
			// Parse Glyph Set
			ParseGlyphSet();
			//Optimize
			if(optimize == true) OptimizeBlockCollection(); 
			// Split
			SplitOversizedBlocks();
			// Largest
			charsInLargestBlock = CharsInGreatestBlock();
		}

		#endregion IList Implementation

		#region Subset Methods

		/// <summary>
		/// Get the according keyword array for this CharacterSet
		/// </summary>
		/// <param name="chrSet">Character set to get mapped keywords for</param>
		/// <returns>Array of keywords that the glyph sets one of its blocks have to contain at their name</returns>
		public static string[] GetRequestedUnicodeBlocks(CharacterSets chrSet)
		{
			// null, not an empty array, is returned for no flags.
			if(chrSet == 0) return null;
			List<string> blockRequest = new List<string>(); // Contains name keywords or:  "_Latin_, _CommonArabic_, _CommonIndic_, _Symbols_, _Special_, _SpecialLanguage1_, _SpecialLanguage2, _Extended_, _Greek_, _Cyrillic_ 
			if((chrSet & CharacterSets.Latin) != 0) blockRequest.AddRange(LatinGroup);
			if((chrSet & CharacterSets.Symbols) != 0) blockRequest.AddRange(SpecialGroup);
			if((chrSet & CharacterSets.Greek) != 0) blockRequest.AddRange(GreekGroup);
			if((chrSet & CharacterSets.Cyrillic) != 0) blockRequest.AddRange(CyrillicGroup);
			if((chrSet & CharacterSets.Arabic) != 0) blockRequest.AddRange(ArabicGroup);
			// Indic blocks are requested together with SpecialLanguages1. No request here tests
			// the Indic flag.
			if ((chrSet & CharacterSets.SpecialLanguages1) != 0) { blockRequest.AddRange(SpecLangGroup1); blockRequest.AddRange(IndicGroup); }
			if ((chrSet & CharacterSets.SpecialLanguages2) != 0) blockRequest.AddRange(SpecLangGroup2);
			if ((chrSet & CharacterSets.Extended) != 0) blockRequest.AddRange(ExtendGroup);
			// The help group replaces everything added above.
			if ((chrSet & CharacterSets.__HELP__) != 0) { blockRequest.Clear(); blockRequest.AddRange(__HELP_Group__); }
			return blockRequest.ToArray();
		}
		
		public UnicodeBlock GetUnicodeBlockByName(string name)
		{
			// A null or empty name returns null.
			if(name != null && name != "")
			{
				// Since we optimize blocks by simply merging unicode block names and characters, unicode ranges usually have the format seen in optimized unicode blocks: "cyrillic extended-a,cyrillic extended-b" - thats why we check for a "," at the end when looking for a unicode block if optimize is true..
				if(this.optimize == true && name.EndsWith(",") == false) name = name + ",";
				for(int i = 0; i < Count; i++)
				{
					string blockName = unicodeBlocks[i].BlockName;
					// Unoptimized names are single spec names and need a whole, case-insensitive
					// match.
					if(optimize == false)
					{
						if(blockName.Equals(name, StringComparison.InvariantCultureIgnoreCase)) return unicodeBlocks[i];
					}
					else if((", " + blockName).IndexOf(", " + name,0,StringComparison.InvariantCultureIgnoreCase) >= 0) return unicodeBlocks[i]; // Found
				}
			}
			return null; // Not found
		}

		public UnicodeBlock GetUnicodeBlockContainingName(string name)
		{
			// This is a substring match whatever the optimize flag, so "greek" finds "greek and
			// coptic". The first block in list order wins.
			if (name != null && name != "")
			{
				for (int i = 0; i < Count; i++)
				{
					string blockName = unicodeBlocks[i].BlockName;
					if (blockName.IndexOf(name, 0, StringComparison.InvariantCultureIgnoreCase) >= 0) return unicodeBlocks[i]; // Found
				}
			}
			return null; // Not found
		}

		/// <summary>
		/// Finds the unicode block associated with the specified char
		/// </summary>
		/// <param name="charUnicode">Char/Unicode to receive block of</param>
		/// <returns></returns>
		public UnicodeBlock GetUnicodeBlockByChar(uint charUnicode)
		{
			// The name comes from the full spec, so it is the unmerged name. In an optimized
			// collection, GetUnicodeBlockByName finds the merged block that contains it.
			string name = GetUnicodeBlockName(charUnicode);
			if(name != null)
			{
				// FIND BLOCK MATCHING NAME
				UnicodeBlock block = GetUnicodeBlockByName(name);
				if(block != null && block.BlockFragment)
				{
					// FIND BLOCK FRAGMENT CONTAINING CHAR
					int index = IndexOf(block);
					// The scan starts at the first block carrying the name. Fragments of one block
					// sit next to each other with their lower ranges first, because
					// SplitOversizedBlocks inserts each fragment before its remainder.
					for(int i = index; i < Count; i++)
					{
						// for each fragment(subblock) until found or block fragment not available anymore
						if(unicodeBlocks[i].BlockStartEffectiv <= charUnicode && charUnicode <= unicodeBlocks[i].BlockEndEffectiv)
						{
							UnicodeBlock ubWithCharUniFirstIteration = unicodeBlocks[i];
							for (int j = 0; j < ubWithCharUniFirstIteration.Count; j++)
							{
								if (ubWithCharUniFirstIteration[j].SubBlockStart <= charUnicode && charUnicode <= ubWithCharUniFirstIteration[j].SubBlockEnd)
								{
									return ubWithCharUniFirstIteration;
								}
							}
							// This is reached when the char lies inside the fragment's effective
							// span but in a gap between its subblocks.
							return null; // actually unicode should really not be null here, because even if it does not fit current script, there should be room in the other subscripts/half scripts!
						}
					}
				}
				// For a block that is not a fragment, the subblocks are not checked. This is null
				// when no block carries the name.
				return block;
			}
			return null; 
		}

		public string GetUnicodeBlockName(uint charUnicode)
		{
			// FIND BLOCK MATCHING NAME
			for(int i = 0; i < UBCComplete.Count; i++)
			{
				// The char is looked up in the full spec, so the result does not depend on this
				// collection. The first containing block wins, and null means no block covers the
				// char.
				if ((UBCComplete[i].BlockStart <= charUnicode && charUnicode <= UBCComplete[i].BlockEnd)) return UBCComplete[i].BlockName;
			}
			return null; 
		}

		public List<UInt16> GetAvailableUnicodes()
		{
			List<UInt16> availableGlyphUnicodeList = new List<UInt16>();
			for (int blockIndex = 0; blockIndex < Count; blockIndex++)
			{
				UnicodeBlock currentBlock = unicodeBlocks[blockIndex];
				// This covers the whole spec range of each block, including chars with no
				// subblock.
				for (int unicodeValue = currentBlock.BlockStart; unicodeValue <= currentBlock.BlockEnd && unicodeValue <= UInt16.MaxValue; unicodeValue++)
				{
					// Code points above 0xFFFF do not fit a UInt16 and are not listed.
					availableGlyphUnicodeList.Add((UInt16)unicodeValue);
				}
			}
			return availableGlyphUnicodeList;
		}

		public List<UInt16> GetAvailableUnicodesEffective()
		{
            List<UInt16> availableGlyphUnicodeList = new List<UInt16>();
            for (int blockIndex = 0; blockIndex < Count; blockIndex++)
			{
                UnicodeBlock currentBlock = unicodeBlocks[blockIndex];
				// The effective span still includes gaps between subblocks.
				for (int unicodeValue = currentBlock.BlockStartEffectiv; unicodeValue <= currentBlock.BlockEndEffectiv; unicodeValue++)
				{
					availableGlyphUnicodeList.Add((UInt16)unicodeValue);
				}
			}
			return availableGlyphUnicodeList;
		}

		/// <summary>
		/// Called by static method when scriptindex target wish so
		/// </summary>
		/// <param name="charSets"></param>
		/// <returns></returns>
		public static List<string> GetAssociatedScriptTags(CharacterSets charSets)
		{
			// A charSets value of 0 makes GetRequestedUnicodeBlocks return null, which the subset
			// builder rejects with ArgumentException.
			UnicodeBlockCollection ubRequested = UnicodeBlockCollection.GetUnicodeBlockCollectionSubset(UnicodeBlockCollection.GetRequestedUnicodeBlocks(charSets));
			return ubRequested.GetAssociatedScriptTags();
		}

		/// <summary>
		/// For script message index in blob
		/// </summary>
		/// <returns></returns>
		public List<string> GetAssociatedScriptTags()
		{
			// ---\\\--- WHICH SCRIPTS ARE CONTAINED IN THIS UnicodeBlock COLLECTION AS SUBSET ---///\\\---
			List<string> availableScriptIndizes = new List<string>();
			// A group's script tags are added at most once, as soon as any of its block names is
			// found. Matching follows the optimize rules of GetUnicodeBlockByName.
			foreach (Tuple<Zalrafen.Kernel.Sys.CharacterSets, string[], string[]> ranges in UnicodeRangeTagTuples)
			{
				foreach (string unicoderangename in ranges.Item2)
				{
					if (GetUnicodeBlockByName(unicoderangename) != null)
					{
						availableScriptIndizes.AddRange(ranges.Item3);
						break;
					}
				}
			}
			return availableScriptIndizes;
		}

		public static List<ushort> GetUnicodes(CharacterSets charSet)
		{
			UnicodeBlockCollection ubRequested = UnicodeBlockCollection.GetUnicodeBlockCollectionSubset(UnicodeBlockCollection.GetRequestedUnicodeBlocks(charSet));
			return ubRequested.GetAvailableUnicodes();
		}

		#endregion Subset Methods

		#region UnicodeRangeTagTuples
		internal static Tuple<Zalrafen.Kernel.Sys.CharacterSets, string[], string[]> GetUnicodeRangeTagTuple(CharacterSets charSet)
		{
			foreach(Tuple<Kernel.Sys.CharacterSets, string[], string[]> range in UnicodeRangeTagTuples)
			{
				if(range.Item1 == charSet)
				{
					return range;
				}
			}
			return null;
		}
		internal static Tuple<Zalrafen.Kernel.Sys.CharacterSets, string[], string[]> GetUnicodeRangeTagTuple(UInt32 character)
		{
			UnicodeBlock ub = UBCComplete.GetUnicodeBlockByChar(character);
			if(ub != null)
			{
				foreach (Tuple<Zalrafen.Kernel.Sys.CharacterSets, string[], string[]> range in UnicodeRangeTagTuples)
				{
					foreach (string unicoderangename in range.Item2)
					{
						// The length check is a cheap pre-filter before the case-insensitive
						// comparison. UBCComplete names are never merged, so exact equality
						// applies.
						if (unicoderangename.Length == ub.BlockName.Length &&
							unicoderangename.Equals(ub.BlockName, StringComparison.InvariantCultureIgnoreCase))
						{
							return range;
						}
					}
				}
			}
			return null;
		}
		internal static Tuple<Zalrafen.Kernel.Sys.CharacterSets, string[], string[]> GetUnicodeRangeTagTuple(string scriptTag)
		{
			if(scriptTag != null)
			{
				foreach(Tuple<Zalrafen.Kernel.Sys.CharacterSets, string[], string[]> range in UnicodeRangeTagTuples)
				{
					foreach(string scriptname in range.Item3)
					{
						// Tags are four characters, some padded with spaces ("nko ", "yi  "), so
						// an unpadded "nko" does not match.
						if(scriptname.Equals(scriptTag, StringComparison.InvariantCultureIgnoreCase))
						{
							return range;
						}
					}
				}
			}
			return null;
		}

		#endregion UnicodeRangeTagTuples
		#region Private supporting methods - (1) Specification parsing, (2) Subset composing, (3) GlyphSet parsing, (4) Optimization, (5) Oversized block splitting

		internal static UnicodeBlockCollection ParseUnicodeBlockSpecification(string path)
		{
			// The stream is closed when the reader is closed at the end of parsing.
			Stream stream = new FileStream(path, FileMode.Open);
			return ParseUnicodeBlockSpecification(stream); 
		}

		/* This method is static so that we only read from file once at start ... */
		internal static UnicodeBlockCollection ParseUnicodeBlockSpecification()
		{
			string resourceName = "Fonts.UnicodeBlocks.txt";
			// The name must match the embedded resource's manifest name. GetManifestResourceStream
			// returns null when it does not, and the StreamReader constructor then throws.
			Stream stream = typeof(UnicodeBlockCollection).Assembly.GetManifestResourceStream(resourceName);
			return ParseUnicodeBlockSpecification(stream);
		}
		private static UnicodeBlockCollection ParseUnicodeBlockSpecification(Stream stream)
		{
			StreamReader rd = new StreamReader(stream);
			UnicodeBlockCollection UCB = new UnicodeBlockCollection();

			// function vars:
			string line, start, end, name; int charStart, charEnd; bool specFound = false;

			// Find block specification start line "Blocks.txt" then start loop
			line = rd.ReadLine();
			// Leading comment and blank lines are skipped. The first other line is parsed by the
			// loop below.
			while(line != null && specFound == false)
			{
				// Check for comment or empty line
				if(line.StartsWith("#") || line == "")
				{
					specFound = false;
					// Go to next line, loop
					line = rd.ReadLine();
				}
				else
				{
					// Is the first valid line = specification start line?
					specFound = true;
				}
			}

			// Parse specification text into unicode block subsets
			int delimiterA = 0, delimiterB = 0;
			while(line != null)
			{
				// Read delimiter position and cutend to receive only the comparable unicode values and the block name
				delimiterA = line.IndexOf("..", 0);
				// Any line without ".." is ignored, including later comments and blank lines.
				if(delimiterA > -1) // Skip eventually trailing comments or empty lines
				{
					// Get Blockname and 
					start = line.Substring(0, delimiterA);
					delimiterB = line.IndexOf(";", 0);
					// For "0370..03FF; Greek and Coptic", delimiterA is 4 and delimiterB is 10.
					// The end is Substring(6, 4), "03FF", and the name is Substring(12), which
					// assumes one space after the semicolon.
					end = line.Substring(delimiterA + 2, delimiterB - (delimiterA + 2));
					name = line.Substring(delimiterB + 2);
					// Parse ranges to Int32
					charStart = Convert.ToInt32(start, 16);
					charEnd = Convert.ToInt32(end, 16);
					// Store unicode block
					UCB.Add(new UnicodeBlock(charStart, charEnd, name));
				}
				// Read next specification line
				line = rd.ReadLine();
			}

			// Close
			rd.Close();
			return UCB;
		}
		internal static UnicodeBlockCollection GetUnicodeBlockCollectionSubset(string[] unicodeBlockGroupNames)
		{
			// Compose block request into a new unicode block collection
			if(unicodeBlockGroupNames == null || unicodeBlockGroupNames.Length == 0)
				throw new ArgumentException("Invalid Unicode Block Group Name parameter", "unicodeBlockGroupNames");
			UnicodeBlockCollection UBCSubset = new UnicodeBlockCollection();

			// See if any of the blocks are completelly covered, if so add the unsplitted block 
			for (int i = 0; i < UBCComplete.Count; i++)
			{
				UnicodeBlock tempBlock = new UnicodeBlock(UBCComplete[i].BlockStart, UBCComplete[i].BlockEnd, UBCComplete[i].BlockName);
				// true means the block is kept. It becomes false only while a name list is being
				// checked, and true again on a match.
				bool skipBlock = true;
				if (unicodeBlockGroupNames != null && unicodeBlockGroupNames.Length != 0)
				{
					string blockname = tempBlock.BlockName;
					skipBlock = false;
					foreach (string blockName in unicodeBlockGroupNames)
					{
						if (String.Compare(blockName, blockname, StringComparison.InvariantCultureIgnoreCase) == 0)
						{
							skipBlock = true;
							break;
						}
					}
				}
				if (skipBlock)
					UBCSubset.Add(tempBlock);
			}
			return UBCSubset;
		}
		internal static UnicodeBlockCollection GetUnicodeBlockCollectionSubset(List<UnicodeRange> unicodeRanges)
		{
			if(unicodeRanges == null || unicodeRanges.Count == 0)
				throw new ArgumentException("Invalid UnicodeRanges parameter", "unicodeRanges");
            // Compose block request into a new unicode block collection
            UnicodeBlockCollection UBCSubset = new UnicodeBlockCollection();
			// The SortedSet orders blocks by UnicodeBlock's own comparison and drops repeats.
			// Several ranges starting in one block therefore give one entry.
			SortedSet<UnicodeBlock> foundBlocks = new SortedSet<UnicodeBlock>();
			foreach (UnicodeRange range in unicodeRanges)
			{
				// Only the first code point of each range is looked up. A range that spans several
				// blocks adds only the block its start lies in.
				UnicodeBlock ublock = UBCComplete.GetUnicodeBlockByChar((uint)range.First);
				if (ublock != null) foundBlocks.Add(ublock);
			}
			// These are the block objects held by UBCComplete, not copies.
			UBCSubset.unicodeBlocks = foundBlocks.ToList();
			UBCSubset.SaveBlockNames();
			return UBCSubset;
		}

		private void ParseGlyphSet()
		{
			UnicodeBlockCollection tempCollection = new UnicodeBlockCollection();
			UnicodeBlock ub; int first,last; bool added = false;
			for(int i = 0; i < UBCComplete.Count; i++)
			{
				// See if any of the blocks are completelly covered, if so add the unsplitted blocks
				added = false;
				// This is a copy, so adding subblocks never changes the shared full list.
				ub = new UnicodeBlock(UBCComplete[i].BlockStart, UBCComplete[i].BlockEnd, UBCComplete[i].BlockName);
				bool skipBlock = true;
				// A null or empty request keeps every block. The name skipBlock is inverted: true
				// means the block is kept.
				if(blockRequest != null && blockRequest.Count > 0)
				{
					string blockname = ub.BlockName;
					skipBlock = false;
					foreach(string blockName in blockRequest)
					{
						if(String.Compare(blockName, blockname, StringComparison.InvariantCultureIgnoreCase) == 0)
						{
							skipBlock = true;
							break;
						}
					}
				}

				if(skipBlock)
				{
					tempCollection.Add(ub);
					// The break below assumes the glyph set ranges are sorted by First in
					// ascending order.
					for(int glyphsetpos = 0; glyphsetpos < glyphSet.GlyphSetCount; glyphsetpos++)
					{
						first = glyphSet.Ranges[glyphsetpos].First;
						last = glyphSet.Ranges[glyphsetpos].Last;
						// see if superordinated block- if so add and break since the sets are ordered by first value
						if(first > UBCComplete[i].BlockEnd)
						{
							break;
						}
						// see if block covered completely - if so add subblock and break since a block spans the size of its subblocks
						else if(first <= UBCComplete[i].BlockEnd && last >= UBCComplete[i].BlockStart)
						{
							added = true;
							// Check values against block range - chars may extend block (below) check them bilateral
							if(first < UBCComplete[i].BlockStart) first = UBCComplete[i].BlockStart;
							if(last > UBCComplete[i].BlockEnd) last = UBCComplete[i].BlockEnd;
							ub.Add(new UnicodeSubBlock(ub,first,last));
						}
					}
					// if no chars have been added, clear block
					if(!added)
					{
						// Blocks the glyph set does not reach at all are dropped.
						tempCollection.Remove(ub);
					}

				}
			}

			// Set collection
			this.unicodeBlocks = tempCollection.unicodeBlocks;
			// Get unoptimized unicode block count
			originBlocks = tempCollection.Count;
			// Now set the bounds of the effective characters and the character count
			CalculateEffectiveBlockBounds();
		}

		// ----------------------------------------------\\ O P T I M I Z E //---------------------------------------------- //

		private void SetBlockRequest(CharacterSets chrSet)
		{
			// Request all subsets by default "_Full_"
			if(chrSet == CharacterSets.All || chrSet == 0) return;

			// Clear
			blockRequest = new List<string>(); 

			// Compose unicode block names requested
			if((chrSet & CharacterSets.Latin) != 0) blockRequest.AddRange(LatinGroup);
			if((chrSet & CharacterSets.Symbols) != 0) blockRequest.AddRange(SpecialGroup);
			if((chrSet & CharacterSets.Greek) != 0) blockRequest.AddRange(GreekGroup);
			if((chrSet & CharacterSets.Cyrillic) != 0) blockRequest.AddRange(CyrillicGroup);
			if((chrSet & CharacterSets.Arabic) != 0) blockRequest.AddRange(ArabicGroup);
			if((chrSet & CharacterSets.SpecialLanguages1) != 0) {blockRequest.AddRange(SpecLangGroup1); blockRequest.AddRange(IndicGroup);}
			if((chrSet & CharacterSets.SpecialLanguages2) != 0) blockRequest.AddRange(SpecLangGroup2);
			if((chrSet & CharacterSets.Extended) != 0) blockRequest.AddRange(ExtendGroup);
			if((chrSet & CharacterSets.__HELP__) != 0) {blockRequest.Clear(); blockRequest.AddRange(__HELP_Group__);}
		}

		/// <summary>
		/// After merging, every block name gets a trailing comma. GetUnicodeBlockByName depends on
		/// this when optimize is true.
		/// </summary>
		private void OptimizeBlockCollection()
		{
			// Set holder id and counter
			UnicodeBlock curBlock;
			string curBlockName;
			int holderID = 0, nmrMerged = 0;
			// Iterate block set for each keyword
			for(int k = 0; k < blockKeyWords.Length; k++)
			{
				// Each keyword pass starts with no holder. holderID moves the search start up by
				// one per pass. If more than one merge was refused, the same keyword runs again
				// from there so a later block can become a holder.
				curBlock = null;
				// Merge all available blocks with key word into one block where possible
				for(int i = holderID; i < Count; i++)
				{
					curBlockName = unicodeBlocks[i].BlockName;
					// Keywords match anywhere in the name, so "latin" collects "basic latin" and
					// "latin extended-a". A matching block merges into the first match (the
					// holder) only while the sum stays within (int)(maxCharPerBlock * 1.1), for
					// example 281 for 256. After a merge, i steps back because the merged block
					// was removed.
					if(curBlockName.IndexOf(blockKeyWords[k], 0, StringComparison.InvariantCultureIgnoreCase) != -1)
					{
						// Merge/check key name found
						if(curBlock == null)
						{
							// Initialize block for further merging if curblock not yet existent
							curBlock = unicodeBlocks[i];
						}
						else
						{
							// Merge matching blocks if merged limit not exceeded
							if((curBlock.CharCount + unicodeBlocks[i].CharCount) <= (int) (this.maxCharPerBlock * mergeFactor) )
							{
								// Merge matching block into holder block and remove from index
								Merge(curBlock, unicodeBlocks[i]);
								// iterate i one back
								i--;
							}
							else
							{
								// block exists + char limit exceeded disabling fine limit
								nmrMerged++;
							}
						}
					}
				}

				// iterate holder id
				holderID++;
				// set fine limit 1 to last index, since the second block might already accumulate characters
				// and select a larger set of characters - another block may then be appended after that determined
				// by yet another keyword
				if(nmrMerged > 1) k--;
				// reset fine limit
				nmrMerged = 0;
			}

			// Now try merging all blocks where possible to a 2n char size limit and then 4n, 16n
			int fraction = 4;
			// The three passes use maxCharPerBlock / 4, / 2 and / 1, which is 64, 128 and 256 for
			// 256. Small blocks are merged together first, whatever their script.
			for(int limit = 0; limit < 3; limit++)
			{
				for(int upper = 0; upper < Count; upper++)
				{
					// get base block
					curBlock = unicodeBlocks[upper];
					// search for other blocks
					for(int lower = upper + 1; lower < Count; lower++)
					{
						// Integer division is used and mergeFactor does not apply here.
						if((curBlock.CharCount + unicodeBlocks[lower].CharCount) <= (maxCharPerBlock / fraction) )
						{
							// merge based blocks with matching limit
							Merge(curBlock, unicodeBlocks[lower]);
							// Merge removed the block at lower, so the next block shifted into
							// that index.
							lower--;
						}
					}
				}
				fraction = fraction / 2;
			}
			// Append Comma to merged blocks
			for(int i = 0; i < Count; i++)
			{ unicodeBlocks[i].BlockName = unicodeBlocks[i].BlockName + ","; }
		}

		private void SplitOversizedBlocks()
		{
			// Split oversized blocks* until all characters are mapped
			// here: by merge factor

			// Get size to check agains
			int sizeLimit = (int) (maxCharPerBlock * splitFactor);

			// The subblock array needs to be split into fragments of sizes below maximum
			UnicodeBlock oldBlock, newBlock;
			UnicodeSubBlock sub;
			// This counts the chars placed in the fragment being built. It is reset for each
			// oversized block.
			int availableSpace = 0; // block space
			// Count grows with each inserted fragment. The loop therefore reaches every remainder
			// and splits again until each block holds at most sizeLimit chars.
			for(int i = 0; i < Count; i++)
			{
				// With maxCharPerBlock 256, sizeLimit is 307. Blocks of up to 307 chars stay
				// whole, so blocks merged under the 281 limit are never split.
				if(unicodeBlocks[i].CharCount > sizeLimit)
				{
					// reset local space
					availableSpace = 0;
					// create block
					oldBlock = unicodeBlocks[i];
					// create new block
					newBlock = new UnicodeBlock(oldBlock.BlockStart, oldBlock.BlockEnd, oldBlock.BlockName);
					// throw into
					newBlock.BlockFragment = true;
					// Both parts are flagged because GetUnicodeBlockByChar only searches
					// neighbouring fragments when BlockFragment is set. A new fragment keeps the
					// spec bounds and name of its source.
					oldBlock.BlockFragment = true;
					// iterate subblocks and excess
					for(int j = 0; j < oldBlock.Count; j++)
					{
						sub = oldBlock[j];
						//if subblock length < block capacity add to fragment
						if(sub.Length + availableSpace > sizeLimit)
						{
                            // Trim sub char count and start the new sub block in "trim chars" offset from the oldBlock.sub.start
                            // Trim this block to max-block size length as to the new block occupy one size (maxCharPerBlock is new sizeLimit / splitFactor)
                            newBlock.Add( new UnicodeSubBlock(newBlock, sub.SubBlockStart, sub.SubBlockStart + (this.maxCharPerBlock - availableSpace) - 1));
							// set localspace to fragment
							sub.SubBlockStart += (this.maxCharPerBlock - availableSpace);
                            // This sets availableSpace to exactly maxCharPerBlock, so the check
                            // below always closes the fragment after a cut.
                            availableSpace += (this.maxCharPerBlock - availableSpace);
						}
						// if subblock is added to the fragment the select m and reset local space to fragment size to allow enlargement by following subblocks
						else
						{
							// Add subblock to block and remove it from the origin
							newBlock.Add(sub);
							// The moved subblock must point to its new parent before it is removed
							// from the old block.
							sub.SetUnicodeBlock(newBlock);
							oldBlock.Remove(sub);
							// Removal shifts the next subblock into index j, so j steps back to
							// visit it.
							j--;
							// adjust local space
							availableSpace += sub.Length;
						}
						// Block is full -> defer remaining chars (from this block) to the following fragment
						if(availableSpace >= maxCharPerBlock)
						{
							// Setting j to Count ends the subblock loop. Inserting at i puts the
							// fragment before the remainder, which moves to i + 1. The outer loop
							// then rechecks the remainder, so a 1000-char block with
							// maxCharPerBlock 256 becomes fragments of 256, 256 and 256, then a
							// 232-char remainder below 307.
							j = oldBlock.Count;
							// Save new block to index where it was split off from
							Insert(i,newBlock);
						}
					}
					// Calculate effective bounds and amount of chars
					oldBlock.CalculateEffectiveBounds();
					// The subblocks were moved or trimmed, so both fragments recompute their
					// bounds and counts from what they now hold.
					oldBlock.CalculateCharCount();
					newBlock.CalculateEffectiveBounds();
					newBlock.CalculateCharCount();
				}
			}
		}

		// ----------------------------------------------\\ H E L P E R S //---------------------------------------------- //

		private void CalculateEffectiveBlockBounds()
		{
			// charCount is rebuilt from scratch. The CharCount property sums the blocks itself and
			// does not read this field.
			charCount = 0;
			for(int i = 0; i < Count; i++)
			{
				unicodeBlocks[i].CalculateCharCount();
				unicodeBlocks[i].CalculateEffectiveBounds();
				charCount += unicodeBlocks[i].CharCount;
			}
		}

		/// <summary>
		/// This returns 0 for an empty collection.
		/// </summary>
		private int CharsInGreatestBlock()
		{
			int charsLargestBlock = 0;
			for(int i = 0; i < Count; i++)
			{
				if(unicodeBlocks[i].CharCount > charsLargestBlock) charsLargestBlock = unicodeBlocks[i].CharCount;
			}
			return charsLargestBlock;
		}

		/// <summary>
		/// This runs before any comma is appended, so names stay as in the spec.
		/// </summary>
		private void SaveBlockNames()
		{
			blockNames = new string[Count];
			for(int i = 0; i < Count; i++) blockNames[i] = unicodeBlocks[i].BlockName;
		}
		#endregion Private support methods - (1) Optimization, (2) Block spec requesting, (3) Oversized block splitting

		#endregion Methods
	}
}
