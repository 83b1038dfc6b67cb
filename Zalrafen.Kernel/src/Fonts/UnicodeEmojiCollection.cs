/*
 * Builds a lookup of emoji code point sequences from a texture font's code list and uses it to
 * find emojis in text, reporting each hit with its UTF-16 offset, length and map position. Init
 * fills the static state in a fixed order: the joiner codes, then the reference sequences parsed
 * from an embedded resource while their dictionary is empty, then one VEmoji trie per first code
 * point in EMOJI_LIST, and optionally fallback entries for skin modifiers taken from a second
 * resource. Font sequences that match a reference with its variation selectors removed are stored
 * under their fully qualified form. GetEmojisInText walks a string's code points through these
 * tries, takes the longest matching path, and splits that path into single emojis when its last
 * node has no map position. Init must run before GetEmojisInText, which returns null while
 * EMOJI_LIST is empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Zalrafen.FileFormat;
using System.Text;
using Zalrafen.Kernel;
using System.Linq;

namespace Zalrafen.Fonts
{
    /// <summary>
    /// All members are static, so every caller shares one emoji table; a second Init rebuilds
    /// EMOJI_LIST but reuses the already parsed resource data.
    /// </summary>
    [System.ComponentModel.Localizable(false)]
    static class UnicodeEmojiCollection
    {
        #region deployment - just for debug and to verify the usability of our implementation

        /// <summary>
        /// Sample rows for TEST: the first code of each row becomes a root key in EMOJI_LIST and
        /// the remaining codes become a chain of child nodes under it, with no map position.
        /// </summary>
        private static int[][] EMOJICODES_SAMPLE =
        {
            //      Examples minimally qualified (RGI)
            new int[]{ 0x261D }, // Code Point
            new int[]{ 0x26F9 }, // Code Point
            new int[]{ 0x1F46E, 0x1F3FE }, // Code Point with modifier
            new int[]{ 0x1F46E, 0x1F3FF }, // Code Point with modifier
            new int[]{ 0x1F441, 0x200D, 0x1F5E8 }, // sequence with ZWJ
                                                //      
                                                //      Examples fully-qualified (RGI) VS16 means "render as emoji"
            new int[] { 0x1F468, 0x200D, 0x2764, 0xFE0F, 0x200D, 0x1F468 },
            new int[] { 0x1F468, 0x200D, 0x2764, 0xFE0F, 0x200D, 0x1F48B, 0x200D, 0x1F468 },
            new int[] { 0x1F468, 0x200D, 0x1F468, 0x200D, 0x1F466 },
            new int[] { 0x1F468, 0x200D, 0x1F468, 0x200D, 0x1F466, 0x200D, 0x1F466 },
            new int[] { 0x1F468, 0x200D, 0x1F468, 0x200D, 0x1F467 },
            new int[] { 0x1F468, 0x200D, 0x1F468, 0x200D, 0x1F467, 0x200D, 0x1F466 },
            new int[] { 0x1F468, 0x200D, 0x1F468, 0x200D, 0x1F467, 0x200D, 0x1F467 },
            new int[] { 0x1F468, 0x200D, 0x1F469, 0x200D, 0x1F466 },
            new int[] { 0x1F468, 0x200D, 0x1F469, 0x200D, 0x1F466, 0x200D, 0x1F466 },
            new int[] { 0x1F468, 0x200D, 0x1F469, 0x200D, 0x1F467 },
            new int[] { 0x1F468, 0x200D, 0x1F469, 0x200D, 0x1F467, 0x200D, 0x1F466 },
            new int[] { 0x1F468, 0x200D, 0x1F469, 0x200D, 0x1F467, 0x200D, 0x1F467 },
            new int[] { 0x1F469, 0x200D, 0x2764, 0xFE0F, 0x200D, 0x1F468 },
            new int[] { 0x1F469, 0x200D, 0x2764, 0xFE0F, 0x200D, 0x1F469 },
            new int[] { 0x1F469, 0x200D, 0x2764, 0xFE0F, 0x200D, 0x1F48B, 0x200D, 0x1F468 },
            new int[] { 0x1F469, 0x200D, 0x2764, 0xFE0F, 0x200D, 0x1F48B, 0x200D, 0x1F469 },
            new int[] { 0x1F469, 0x200D, 0x1F469, 0x200D, 0x1F466 },
            new int[] { 0x1F469, 0x200D, 0x1F469, 0x200D, 0x1F466, 0x200D, 0x1F466 },
            new int[] { 0x1F469, 0x200D, 0x1F469, 0x200D, 0x1F467 },
            new int[] { 0x1F469, 0x200D, 0x1F469, 0x200D, 0x1F467, 0x200D, 0x1F466 },
            new int[] { 0x1F469, 0x200D, 0x1F469, 0x200D, 0x1F467, 0x200D, 0x1F467 }
        };
        #endregion

        #region member
        /// <summary>
        /// Root nodes keyed by the first code point of a sequence; the SortedList gives a
        /// binary-search lookup by code, and each node's EmojiSeq holds the codes that may follow
        /// it. MapX carries the font map index, and a node counts as a valid emoji only when MapX
        /// is above -1.
        /// </summary>
        internal static SortedList<int, VEmoji> EMOJI_LIST = new SortedList<int, VEmoji>();
        /// <summary>
        /// Base codes parsed from the modifier resource, each with child nodes for the modifier
        /// codes that may follow it; filled only while empty and read only when Init is asked to
        /// remap missing skin modifiers.
        /// </summary>
        internal static SortedList<int, VEmoji> EMOJI_MOD_SEQ = new SortedList<int, VEmoji>();
        /// <summary>
        /// Maps each fully qualified reference sequence, and each variant with FE0F removed, to the
        /// fully qualified code array. Keys compare by sequence only, so a lookup matches whatever
        /// qualification the stored key has.
        /// </summary>
        static Dictionary<SequenceID, int[]> EMOJI_DICT_REF = new Dictionary<SequenceID, int[]>();

        /// <summary>
        /// Used as a set (key equals value) of codes that the text scan absorbs into the emoji
        /// before them instead of treating them as separate characters.
        /// </summary>
        static Dictionary<int, int> JoinerCodes = new Dictionary<int, int>();

        // add this code if a skin modifier code has no valid representation
        const int SKINMODFALLBACK = 0x1F3FD;

        // an exception to the missing map rule about joiner codes
        const int VAR_SELECTOR1 = 0xFE0F;
        #endregion

        #region TEST
        /// <summary>
        /// Debug helper: registers the sample rows without map positions and then looks up the
        /// longest sample through the trie built for its first code.
        /// </summary>
        static void TEST()
        {
            foreach (int[] seq in UnicodeEmojiCollection.EMOJICODES_SAMPLE)
            {
                UnicodeEmojiCollection.AddEmoji(seq);
            }

            // Index 6 is the eight-code row; its first code selects the root node and the walk
            // below starts at its second code.
            int[] longestSeq = UnicodeEmojiCollection.EMOJICODES_SAMPLE[6];
            VEmoji em;

            EMOJI_LIST.TryGetValue(longestSeq[0], out em);
            if (em != null)
            {
                // GetEmojiFromSequence follows one child per code from offset 1 and returns the
                // node for the last code, or null as soon as a code has no child.
                VEmoji seq = em.GetEmojiFromSequence(longestSeq, 1);
            }
        }

        /// <summary>
        /// Debug copy of the scanning loop in GetEmojisInText: it follows the same trie walk but
        /// only counts UTF-16 characters and collects the matched nodes; it needs EMOJI_LIST to be
        /// filled by Init first.
        /// </summary>
        internal static void TEST1()
        {
            // create a string with unicode chars
            const string NoEng = "A𠈓C／𪚲𮢋";
            byte[] bytes = Encoding.UTF32.GetBytes(NoEng);  // this will return unicode codepoints
                                                            // Encoding.Unicode will result to UTF16 codes with surrogate pairs
                                                            // Encoding.UTF8 would decode to UTF8 Byte Code points with 1 to 4 bytes. 
                                                            // Something like: "41-F0 A0 88 93-43-EF BC 8F-F0 AA 9A B2-F0 AE A2 8B" 
                                                            // that you indeed need to decode yourself!

            int[] codes = new int[bytes.Length / 4];
            // Encoding.UTF32 writes little-endian 4-byte groups, so on a little-endian machine
            // each group copies into one int holding a code point.
            Buffer.BlockCopy(bytes, 0, codes, 0, bytes.Length);

            int end = codes.Length;
            int charCount = 0;

            for (int i = 0; i < end; i++)
            {
                VEmoji vemo;
                int code = codes[i];
                // One unit per code point, plus a second unit below for codes of 0xFFFF and above,
                // which gives the string's UTF-16 length.
                charCount += 1;

                // This is only to check if we have surrogates (runs with 2 characters
                if (code >= 0xFFFF) charCount++;

                EMOJI_LIST.TryGetValue(code, out vemo);

                // Only a root with children can start a multi-code match, and there must be a
                // following code to test.
                if (vemo != null && vemo.HasSequence && i + 1 < end)
                {
                    int nxCode = codes[i + 1];
                    bool b;
                    VEmoji nextVemo = vemo.GetNextCodeEmoji(nxCode, out b);
                    if (nextVemo != null)
                    {
                        charCount += 1;
                        if (nxCode >= 0xFFFF) charCount++;
                        i += 1;

                        System.Collections.Generic.List<VEmoji> seqDebug = new List<VEmoji>();
                        seqDebug.Add(vemo);
                        seqDebug.Add(nextVemo);


                        // Keeps consuming codes while the current node has a child for the next
                        // code, so the longest matching path wins.
                        while (i + 1 < end)
                        {
                            nxCode = codes[i + 1];
                            nextVemo = nextVemo.GetNextCodeEmoji(nxCode, out b);
                            if (nextVemo == null) break;
                            charCount++;
                            if (nxCode >= 0xFFFF) charCount++;
                            i += 1;
                            seqDebug.Add(nextVemo);
                        }
                        foreach (VEmoji emo in seqDebug)
                        {
                        }
                    }
                }
            }
        }
        #endregion

        #region public methods

        /// <summary>
        /// True once Init has registered at least one root code; a failed or skipped Init leaves it
        /// false.
        /// </summary>
        internal static bool HasEmojisDefined
        {
            get
            {
                return UnicodeEmojiCollection.EMOJI_LIST.Count > 0;
            }
        }

        /// <summary>
        /// Reads the font's code list, in which code points are followed by a marker entry with the
        /// top bit set whose lower 31 bits are the map index for those codes. Any exception is
        /// logged and stops the build, leaving EMOJI_LIST partly filled.
        /// </summary>
        internal static void Init(TextureFont tf, EmojiFlags emojiFlags, bool remapMissingSkinMods)
        {
            try
            {
                // Cleared first because Dictionary.Add throws on a key that is already present,
                // which would happen on a second Init call.
                JoinerCodes.Clear();
                JoinerCodes.Add(VAR_SELECTOR1, VAR_SELECTOR1);
                JoinerCodes.Add(0xfe0e, 0xfe0e);
                JoinerCodes.Add(0x200D, 0x200D);

                // Only the font table is rebuilt here; EMOJI_DICT_REF and EMOJI_MOD_SEQ keep their
                // entries because the parse methods are called with force set to false and reparse
                // only an empty collection.
                UnicodeEmojiCollection.EMOJI_LIST.Clear();

                // this is important: we need the emoji reference sequences as specified by the Unicode Consortium
                UnicodeEmojiCollection.ParseUnicodeEmojiReferenceSequences(false, UnicodeEmojiCollection.EMOJI_DICT_REF);

                // Masks out the top bit: an entry of 0x80000005 is above this value and gives map
                // index 0x80000005 & 0x7fffffff = 5, while every plain code point lies at or below
                // it.
                uint utf8MaxID = 0x7fffffff; // codes above this value carry the map index of the preceding code sequence

                // Null when no flags are set, which skips the exclusion test below.
                SortedSet<int> exclude = UnicodeEmojiCollection.CreateExcludeList(emojiFlags);

                uint[] unicodes = tf.Unicodes;
                sTextureFontGlyph[] glyphs = tf.Glyphs;
                int end = unicodes.Length;

                List<int> emojiSeq = new List<int>();

                for (int i = 0; i < end; i++)
                {
                    uint cp = unicodes[i];
                    // A plain code point is collected; codes accumulate until the next marker
                    // entry closes the sequence.
                    if (cp <= utf8MaxID)
                    {
                        // ADD A NORMAL WORKING SINGLE RUN CHARACTER    
                        // in case of emojis this could be an emoji container character
                        // like 0x1F1DC or 0x1F1F8, see: http://www.unicode.org/Public/emoji/11.0/emoji-data.txt
                        emojiSeq.Add((int)cp);
                    }
                    else
                    {
                        // test if the found glyph is excluded by user flags, e.g. no1BitASCII etc.
                        if (exclude != null && emojiSeq.Count == 1 && exclude.Contains(emojiSeq[0]))
                        {
                            // Exclusion applies only to single-code sequences, so an excluded code
                            // still counts when it starts a longer sequence; the collected codes
                            // are dropped together with their marker.
                            emojiSeq.Clear();
                            continue; // ignore this glyph
                        }

                        // ADD A NEW SEQUENCE TO THE MAPPING
                        SequenceID seqId = new SequenceID(emojiSeq.ToArray(), SequenceQualification.None);
                        // Scanning the keys returns the stored key itself, and with it the
                        // qualification it was parsed with, which a value lookup alone would not
                        // give. On a miss FirstOrDefault yields default(SequenceID), whose
                        // Qualification is None, so the test below leaves the sequence unchanged.
                        SequenceID hit = UnicodeEmojiCollection.EMOJI_DICT_REF.Keys.FirstOrDefault(e => e.Equals(seqId));
                        // Only FullyQualified and MinimallyQualified keys are stored, so this
                        // matches a variant with FE0F removed. Example: a font sequence 1F468 200D
                        // 2764 200D 1F468 matches the variant of 1F468 200D 2764 FE0F 200D 1F468
                        // and is replaced by that longer form.
                        if (hit.Qualification != SequenceQualification.None && hit.Qualification != SequenceQualification.FullyQualified)
                        {
                            int[] fullQualifiedSeq;
                            if (UnicodeEmojiCollection.EMOJI_DICT_REF.TryGetValue(hit, out fullQualifiedSeq))
                            {
                                // From here on the map index is stored on the fully qualified
                                // path, so text containing the FE0F form reaches this glyph.
                                emojiSeq = new List<int>(fullQualifiedSeq);
                            }
                        }
                        // Now Add the full qualified code sequence as comming from unicode to our emoji hashmap with the corresponding map code
                        UnicodeEmojiCollection.AddEmoji(((int)(cp & utf8MaxID)), emojiSeq.ToArray());
                        // Cleared so the next marker entry only sees the codes that follow this
                        // one.
                        emojiSeq.Clear();
                    }
                }

                // do remap skin color modifier if choosen
                if (remapMissingSkinMods)
                {
                    // after parsing the emoji reference sequences we can remap the emoji with missing references to generic skin fallbacks
                    UnicodeEmojiCollection.ParseUnicodeEmojiModifierSequences(false, UnicodeEmojiCollection.EMOJI_MOD_SEQ);
                    // Each entry is a base code whose children are the modifier codes listed for
                    // it in the resource.
                    foreach (var emoji in EMOJI_MOD_SEQ)
                    {
                        VEmoji modEmoji = emoji.Value;
                        // IndexOfKey returns -1 when the font has no entry for this base code,
                        // which skips it.
                        int index = UnicodeEmojiCollection.EMOJI_LIST.IndexOfKey(modEmoji.EmojiCode);
                        if (index > -1)
                        {
                            // the emoji exists
                            var registerdEmoji = UnicodeEmojiCollection.EMOJI_LIST[modEmoji.EmojiCode];
                            // MapX and MapY of the base become the fallback position for any
                            // modifier the font does not supply.
                            int mapX = registerdEmoji.MapX;
                            int mapY = registerdEmoji.MapY;

                            // iterate the modifier sequences
                            foreach (var mod in modEmoji.EmojiSeq)
                            {
                                int modifyEmoji = mod.Value.EmojiCode;
                                // With a one-element array this returns the direct child for that
                                // modifier code, or null when the base has no children or no such
                                // child.
                                VEmoji missingSeq = registerdEmoji.GetEmojiFromSequence(new int[] { modifyEmoji }, 0);
                                if (missingSeq == null)
                                {
                                    // append this unresolved sequence
                                    registerdEmoji.AppandSequence(new VEmoji(modifyEmoji, mapX, mapY));
                                }
                            }

                            // A base with children but MapX of -1 has no glyph of its own, so a
                            // lone base in text would render nothing.
                            if (registerdEmoji.HasSequence && !registerdEmoji.IsValidEmoji)
                            {
                                // if there is some error in the reference emojis we need to fix it here:
                                VEmoji skinFallback = registerdEmoji.GetEmojiFromSequence(new int[] { UnicodeEmojiCollection.SKINMODFALLBACK }, 0);
                                if (skinFallback != null)
                                {
                                    registerdEmoji.MapX = skinFallback.MapX;
                                    registerdEmoji.MapY = skinFallback.MapY;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is logged without a popup and not rethrown, so callers continue with
                // whatever entries were registered before the failure.
                VLog.Error("UnicodeEmojiCollection", string.Format("Could not parse emoji mapping from Zalrafen font file: {0}", ex.Message), VPopup.Never);
            }
        }

        /// <summary>
        /// Returns null for null, empty or whitespace text and when no emojis are loaded; otherwise
        /// returns a list, empty when nothing matches. Offsets and lengths count UTF-16 units of
        /// the input string, so a code at or above 0xFFFF takes two positions: in "A" followed by
        /// one supplementary emoji, the emoji has offset 1 and length 2.
        /// </summary>
        static internal System.Collections.Generic.List<EmojiID> GetEmojisInText(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return null;

            if (UnicodeEmojiCollection.EMOJI_LIST.Count == 0)
                return null;

            System.Collections.Generic.List<EmojiID> foundEmojis = new System.Collections.Generic.List<EmojiID>();
            try
            {
                // Same code point conversion as in TEST1: each 4-byte group becomes one int.
                byte[] bytes = Encoding.UTF32.GetBytes(text);
                int[] codes = new int[bytes.Length / 4];
                Buffer.BlockCopy(bytes, 0, codes, 0, bytes.Length);
                int end = codes.Length;
                int offset = 0;
                int oldOffset = 0;
                // Set when an emoji has just been added and cleared by any code that is neither in
                // EMOJI_LIST nor a joiner; while set, a joiner code is handed to the last found
                // emoji.
                bool hasNormalChars = false;

                for (int i = 0; i < end; i++)
                {
                    VEmoji vemo;
                    int code = codes[i];
                    // oldOffset marks where the current code starts; offset moves past it and past
                    // every code later absorbed into the same match.
                    oldOffset = offset;
                    offset++;
                    if (code >= 0xFFFF)
                        offset++;

                    UnicodeEmojiCollection.EMOJI_LIST.TryGetValue(code, out vemo);
                    if (vemo != null)
                    {
                        // A root that is the last code of the text has no next code to test and
                        // falls to the single-code branch below.
                        if (vemo.HasSequence && i + 1 < end)
                        {
                            int nxCode = codes[i + 1];
                            bool isEmoji;
                            // On a miss, isEmoji reports whether the root itself has a map
                            // position; on a hit it reports whether the matched child has one.
                            VEmoji nextVemo = vemo.GetNextCodeEmoji(nxCode, out isEmoji);
                            if (nextVemo == null)
                            {
                                // The next code does not continue any sequence, so only the root
                                // is reported if it is drawable; the next code is scanned normally
                                // in the following iteration.
                                if (isEmoji)
                                {
                                    foundEmojis.Add(new EmojiID(code, oldOffset, offset - oldOffset, vemo.MapX, vemo.MapY));
                                    hasNormalChars = true;
                                }
                            }
                            else
                            {
                                // The matched second code is consumed: offset and i move past it
                                // so the loop does not scan it again.
                                offset += 1;
                                if (nxCode >= 0xFFFF)
                                    offset += 1;
                                i += 1;

                                List<int> seqAccepted = new List<int>();
                                seqAccepted.Add(vemo.EmojiCode);
                                seqAccepted.Add(nextVemo.EmojiCode);
                                vemo = nextVemo;

                                // chop the whole sequence until we find a character that is not in the sequence list
                                // or there are no further characters
                                while (i + 1 < end)
                                {
                                    nxCode = codes[i + 1];
                                    // vemo always ends as the deepest matched node, whose map
                                    // position describes the whole sequence.
                                    vemo = nextVemo;
                                    // When the deepest node has no children, GetNextCodeEmoji sets
                                    // isEmoji to true before returning null; otherwise isEmoji is
                                    // that node's own MapX test.
                                    nextVemo = nextVemo.GetNextCodeEmoji(nxCode, out isEmoji);
                                    if (nextVemo == null)
                                        break;
                                    offset += 1;
                                    if (nxCode >= 0xFFFF)
                                        offset += 1;
                                    i += 1;
                                    seqAccepted.Add(nextVemo.EmojiCode);
                                    isEmoji = nextVemo.IsValidEmoji;
                                    vemo = nextVemo;
                                }

                                if (isEmoji)
                                {
                                    // Example: codes 1F468 200D 1F468 200D 1F466 that form a
                                    // registered path are reported as one EmojiID of 2+1+2+1+2 = 8
                                    // UTF-16 units at the map position of the 1F466 node.
                                    foundEmojis.Add(new EmojiID(seqAccepted, oldOffset, offset - oldOffset, vemo.MapX, vemo.MapY));
                                    hasNormalChars = true;
                                }
                                else
                                {
                                    // the accepted Characters are no valid emoji sequences
                                    // we have to check all these characters and of it the individual 
                                    // characters have valid map positions
                                    int baseOffset = oldOffset;
                                    // relOffset runs through the accepted codes and baseOffset
                                    // marks where each single emoji starts, both counted in UTF-16
                                    // units from the start of the match.
                                    int relOffset = oldOffset;
                                    int seqCount = seqAccepted.Count;
                                    for (int j = 0; j < seqCount; j++)
                                    {
                                        code = seqAccepted[j];
                                        baseOffset = relOffset;
                                        relOffset++;
                                        if (code >= 0xFFFF)
                                            relOffset++;

                                        UnicodeEmojiCollection.EMOJI_LIST.TryGetValue(code, out vemo);
                                        // A joiner right after a code is folded into that emoji
                                        // and skipped; it adds one unit because FE0F, FE0E and
                                        // 200D are all single UTF-16 units. Example: accepted
                                        // 1F468 200D 1F469 gives 1F468 with length 3 and 1F469
                                        // with length 2, each reported only if it has its own
                                        // valid entry.
                                        if (j + 1 < seqCount && UnicodeEmojiCollection.JoinerCodes.ContainsKey(seqAccepted[j + 1]))
                                        {
                                            relOffset++;
                                            j++;
                                        }
                                        // Codes without a valid entry are not reported, but their
                                        // units have already been counted, so later offsets stay
                                        // aligned with the text.
                                        if (vemo != null && vemo.IsValidEmoji)
                                        {
                                            foundEmojis.Add(new EmojiID(code, baseOffset, relOffset - baseOffset, vemo.MapX, vemo.MapY));
                                            hasNormalChars = true;
                                        }
                                    }
                                }
                            }
                        }
                        else if (vemo.IsValidEmoji)
                        {
                            // A single emoji absorbs one following joiner, e.g. 2764 followed by
                            // FE0F is reported as one EmojiID of length 2.
                            if (i + 1 < end && UnicodeEmojiCollection.JoinerCodes.ContainsKey(codes[i + 1]))
                            {
                                offset += 1;
                                i += 1;
                            }
                            foundEmojis.Add(new EmojiID(code, oldOffset, offset - oldOffset, vemo.MapX, vemo.MapY));
                            hasNormalChars = true;
                        }
                    }
                    else
                    {
                        // check if it is a JoinerCharacter
                        if (UnicodeEmojiCollection.JoinerCodes.ContainsKey(code) && hasNormalChars)
                        {
                            // A joiner after a found emoji is passed to the last EmojiID through
                            // ConsumeCharacter instead of starting a new match.
                            if (foundEmojis.Count > 0)
                                foundEmojis[foundEmojis.Count - 1].ConsumeCharacter();
                        }
                        else
                            hasNormalChars = false;
                    }

                } // end for (int i = 0; i < end; i++)
            }
            catch (Exception ex)
            {
                // Exceptions are rethrown, so unlike Init this method leaves failure handling to
                // its caller.
                throw ex;
            }
            return foundEmojis;
        }
        #endregion


        #region private class IntArrayEqualityComparer
        /// <summary>
        /// Compares int arrays by content: equal length and equal elements in the same order.
        /// </summary>
        public class IntArrayEqualityComparer : IEqualityComparer<int[]>
        {
            public bool Equals(int[] x, int[] y)
            {
                // Different lengths are never equal, which also keeps the element loop within both
                // arrays.
                if (x.Length != y.Length)
                {
                    return false;
                }
                for (int i = 0; i < x.Length; i++)
                {
                    if (x[i] != y[i])
                    {
                        return false;
                    }
                }
                return true;
            }
            public int GetHashCode(int[] obj)
            {
                // Hash of 17 multiplied by 23 and added to each element in turn: [1, 2] gives
                // (17*23+1)*23+2 = 9018. In the default unchecked context large inputs wrap around
                // instead of throwing.
                int code = 17;
                for (int i = 0; i < obj.Length; ++i)
                {
                    code *= 23;
                    code += obj[i];
                }
                return code;
            }
        }
        #endregion

        #region private struct sequence id
        /// <summary>
        /// None is the default value of the enum, which is also what a default SequenceID returned
        /// on a failed search carries. The names are what Enum.TryParse must find in the second
        /// field of a reference line.
        /// </summary>
        internal enum SequenceQualification : int { None, FullyQualified, MinimallyQualified, Unqualified, Component};

        [System.Diagnostics.DebuggerDisplay("SEQ: {sequence[0]} Qual: {Qualification}")]
        internal struct SequenceID
        {
            /// <summary>
            /// The code array is stored by reference and not copied, so changing the array later
            /// changes the key.
            /// </summary>
            private int[] sequence;

            internal SequenceQualification Qualification { get; private set; }

            internal SequenceID(int[] seq, SequenceQualification sq)
            {
                this.sequence = seq;
                this.Qualification = sq;
            }

            // only the sequence takes part in the comparison, the qualification does not
            public override bool Equals(object obj)
            {
                // The cast throws InvalidCastException for any object that is not a SequenceID.
                SequenceID other = (SequenceID)obj;
                // Two keys with null sequences are equal; a default SequenceID therefore equals
                // only another key without a sequence.
                if (other.sequence == null && this.sequence == null) return true;
                if ((other.sequence == null && this.sequence != null) || (other.sequence != null && this.sequence == null)) return false;
                if (this.sequence.Length != other.sequence.Length) return false;
                for (int i = 0; i < this.sequence.Length; i++)
                {
                    if (this.sequence[i] != other.sequence[i]) return false;
                }
                return true;
            }
            public override int GetHashCode()
            {
                // Uses the same 17/23 formula as IntArrayEqualityComparer so that keys equal by
                // sequence get equal hashes whatever their qualification.
                if (this.sequence == null)
                    return 0;
                int code = 17;
                for (int i = 0; i < this.sequence.Length; ++i)
                {
                    code *= 23;
                    code += this.sequence[i];
                }
                return code;
            }
        }
        #endregion

        #region private methods
        /// <summary>
        /// Returns true and fills sequences when sourceSeq contains FE0F; only the first two FE0F
        /// positions are used. Example: [A, FE0F, 200D, B, FE0F] has selectors at 1 and 4 and
        /// yields [A, 200D, B, FE0F], [A, FE0F, 200D, B] and [A, 200D, B].
        /// </summary>
        static bool HasLessQualifiedSequences(int[] sourceSeq, out List<int[]> sequences)
        {
            // The out list is created before the early return, so callers always get a non-null
            // list even when false is returned.
            sequences = new List<int[]>();

            if (sourceSeq == null || sourceSeq.Length == 0)
                return false;

            List<int> fullQSeq = new List<int>(sourceSeq);
            List<int> selField = new List<int>();

            for (int i = 0; i < fullQSeq.Count; i++)
            {
                if (fullQSeq[i] == VAR_SELECTOR1)
                    selField.Add(i);
            }

            if (selField?.Count > 0)
            {
                List<int> less = new List<int>(sourceSeq);
                less.RemoveAt(selField[0]);
                sequences.Add(less.ToArray());

                if (selField.Count > 1)
                {
                    // we might need to remove more than one selector field as some of the sequences contain two of them
                    less = new List<int>(sourceSeq);
                    // Removes only the second selector, giving the variant where just the first
                    // one stays.
                    less.RemoveAt(selField[1]);
                    sequences.Add(less.ToArray());

                    less = new List<int>(sourceSeq);
                    // The higher index is removed first so the lower index still points at the
                    // first selector; the reverse order would remove the wrong element.
                    less.RemoveAt(selField[1]);
                    less.RemoveAt(selField[0]);
                    sequences.Add(less.ToArray());
                }
                return true;
            }
            return false;
        }

        private static void ParseUnicodeEmojiModifierSequences(bool force, SortedList<int, VEmoji> list)
        {
            // Parses only into an empty list unless forced; the non-short-circuit | evaluates both
            // operands, which has no side effect here.
            if (list.Count == 0 | force)
            {
                var assembly = typeof(UnicodeEmojiCollection).Assembly;
                string resFile = "Fonts.UnicodeEmojiModSeq.txt";
                // GetManifestResourceStream returns null when no resource has exactly this name;
                // the parser then throws ArgumentNullException, which reaches the catch in Init.
                Stream stream = assembly.GetManifestResourceStream(resFile);
                ParseUnicodeEmojiSpecification(stream, list);
            }
        }

        private static void ParseUnicodeEmojiReferenceSequences(bool force, Dictionary<SequenceID, int[]> dict)
        {
            // Same guard as for the modifier list: an already filled dictionary is reused by every
            // later Init call.
            if (dict.Count == 0 | force)
            {
                var assembly = typeof(UnicodeEmojiCollection).Assembly;
                string resFile = "Fonts.UnicodeEmojiSequences.txt";
                Stream stream = assembly.GetManifestResourceStream(resFile);
                ParseUnicodeEmojiSpecification(stream, dict);
            }
        }

        /// <summary>
        /// Convert a Unicode Specification text file into our list structure
        /// </summary>
        /// <param name="stream"></param>
        /// <param name="list"></param>
        private static void ParseUnicodeEmojiSpecification(Stream stream, SortedList<int, VEmoji> list)
        {
            // Lines hold either a hex range "X..Y" or space-separated hex codes, with text after
            // '#' ignored. A range adds one node per code, e.g. 10..12 adds three; a code list
            // adds its first code as root and the rest as a chain without map positions, e.g.
            // 1F46E 1F3FE adds 1F3FE under 1F46E.
            if (stream == null)
                throw new System.ArgumentNullException("Stream is null!");

            // Cleared so a forced reparse does not mix old and new entries.
            list.Clear();

            using (StreamReader reader = new StreamReader(stream))
            {
                int end;
                int code;
                // Counts lines read before the current one, so in the error message it is the
                // zero-based number of the failing line.
                int counter = 0;
                string line = null;
                try
                {
                    line = reader.ReadLine();

                    while (line != null)
                    {
                        if (line.StartsWith("#") || string.IsNullOrWhiteSpace(line))
                        {
                            line = reader.ReadLine();
                            counter++;
                            continue;
                        }
                        //clear comments from string after #
                        int x = line.IndexOf("#", 0);
                        // Drops a trailing comment and trailing spaces so the hex parsing below
                        // sees only codes.
                        line = (x > -1 ? line.Substring(0, x) : line).TrimEnd(' ');
                        string[] codeSections = line.Split(new string[] { ".." }, StringSplitOptions.RemoveEmptyEntries);
                        end = -1;
                        if (codeSections.Length == 2)
                        {
                            code = System.Convert.ToInt32(codeSections[0], 16);
                            end = System.Convert.ToInt32(codeSections[1], 16);
                            for (int i = code; i <= end; i++)
                            {
                                VEmoji v;
                                // A range code already present keeps its existing node and any
                                // children.
                                if (!list.TryGetValue(i, out v))
                                    list.Add(i, new VEmoji(i));
                            }
                        }
                        else
                        {
                            string[] codeStrings = codeSections[0].Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                            int[] codes = new int[codeStrings.Length];

                            for (int k = 0; k < codeStrings.Length; k++)
                            {
                                codes[k] = System.Convert.ToInt32(codeStrings[k], 16);
                            }

                            if (codes.Length > 1)
                            {
                                VEmoji v;
                                // Reuses the existing root so several sequences with the same
                                // first code share one tree.
                                if (!list.TryGetValue(codes[0], out v))
                                {
                                    v = new VEmoji(codes[0]);
                                    list.Add(codes[0], v);
                                }
                                v.AppandSequence(new ArraySegment<int>(codes, 1, codes.Length - 1));
                            }
                            else
                            {
                                VEmoji v;
                                if (!list.TryGetValue(codes[0], out v))
                                    list.Add(codes[0], new VEmoji(codes[0]));
                            }
                        }
                        line = reader.ReadLine();
                        counter++;
                    }
                }
                catch (Exception ex)
                {
                    // A malformed line is logged and ends the loop; entries from earlier lines
                    // remain in the list.
                    VLog.Error("Unicode Emojis", String.Format("Error reading Unicode Emoji definition in line {0}: {1} ", counter, ex.Message), VPopup.Never);
                }
            }
        }

        /// <summary>
        /// Reads semicolon-separated lines where the first field holds hex codes and the second the
        /// qualification; only FullyQualified lines are stored.
        /// </summary>
        private static void ParseUnicodeEmojiSpecification(Stream stream, Dictionary<SequenceID, int[]> dict)
        {
            if (stream == null)
                throw new System.ArgumentNullException("Stream is null!");

            dict.Clear();

            using (StreamReader reader = new StreamReader(stream))
            {
                int counter = 0;
                string line = null;
                try
                {
                    line = reader.ReadLine();

                    while (line != null)
                    {
                        if (line.StartsWith("#") || string.IsNullOrWhiteSpace(line))
                        {
                            line = reader.ReadLine();
                            counter++;
                            continue;
                        }
                        //clear comments from string after #
                        int x = line.IndexOf("#", 0);
                        line = (x > -1 ? line.Substring(0, x) : line).TrimEnd(' ');
                        // A line without a second field makes segment[1] throw
                        // IndexOutOfRangeException, which the empty catch below turns into a
                        // silent end of parsing.
                        string[] segment = line.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
                        // When TryParse fails, seqQ is left at its default None and the line is
                        // skipped.
                        Enum.TryParse(segment[1], out SequenceQualification seqQ); // for emoji-sequences.txt only interesting FullyQualified
                        if (seqQ == SequenceQualification.FullyQualified)
                        {
                            string[] codeStrings = segment[0].Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                            int[] codes = new int[codeStrings.Length];

                            for (int k = 0; k < codeStrings.Length; k++)
                            {
                                codes[k] = System.Convert.ToInt32(codeStrings[k], 16);
                            }

                            if (codes.Length > 1)
                            {
                                SequenceID seqID = new SequenceID(codes, seqQ);
                                // Add throws ArgumentException when an equal sequence is already a
                                // key, since Equals ignores qualification; the empty catch then
                                // stops parsing of all later lines.
                                dict.Add(seqID, codes);

                                if (HasLessQualifiedSequences(codes, out List<int[]> lessSequences))
                                {
                                    foreach (int[] seq in lessSequences)
                                    {
                                        // Each variant maps to the full codes, which is what lets
                                        // Init replace a font sequence that lacks FE0F with its
                                        // fully qualified form.
                                        dict.Add(new SequenceID(seq, SequenceQualification.MinimallyQualified), codes);
                                    }
                                }
                            }
                            else
                            {
                                SequenceID seqID = new SequenceID(codes, seqQ);
                                // A single code is stored too; Init can only find it as
                                // FullyQualified, which leaves the font sequence unchanged.
                                dict.Add(seqID, codes);
                            }
                        }
                        line = reader.ReadLine();
                        counter++;
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Add a complete emoji sequence definition to the list without any check if already existing!
        /// </summary>
        /// <param name="codeSeq"></param>
        /// <returns></returns>
        private static VEmoji AddEmoji(params int[] codeSeq)
        {
            // Registers codeSeq without any map position: the root gets MapX -1 and the tail
            // becomes a chain of nodes whose MapX is -1, as used by TEST.
            VEmoji seq = null;
            if (codeSeq == null || codeSeq.Length == 0)
                return seq;

            int key = codeSeq[0];

            if (!UnicodeEmojiCollection.EMOJI_LIST.TryGetValue(key, out seq))
            {
                seq = new VEmoji(key);
                UnicodeEmojiCollection.EMOJI_LIST.Add(key, seq);
            }
            // A single code gives an empty segment, which AppandSequence ignores, so only the root
            // is created.
            UnicodeEmojiCollection.EMOJI_LIST[key].AppandSequence(new ArraySegment<int>(codeSeq, 1, codeSeq.Length - 1));
            return seq;
        }

        private static VEmoji AddEmoji(int mapIndex, int[] codeSeq)
        {
            VEmoji seq = null;
            if (codeSeq == null || codeSeq.Length == 0)
                return seq;

            int key = codeSeq[0];

            // has this emoji already a map position?
            if (!UnicodeEmojiCollection.EMOJI_LIST.TryGetValue(key, out seq))
            {
                // A new single-code root gets the map index directly; a new root of a longer
                // sequence stays without position until its own single-code entry appears.
                if (codeSeq.Length == 1)
                    seq = new VEmoji(key, mapIndex);
                else
                    seq = new VEmoji(key);
                UnicodeEmojiCollection.EMOJI_LIST.Add(key, seq);
            }
            else if (codeSeq.Length == 1 && mapIndex > -1)
            {
                // A later single-code entry for an existing root, e.g. one first created by a
                // longer sequence, sets its map position afterwards.
                seq.MapX = mapIndex;
            }

            // build up the sequence definition
            if (codeSeq.Length > 1)
            {
                // The map index goes to the node of the last code; nodes along the path that
                // already exist keep their positions.
                seq.AppandSequence(new ArraySegment<int>(codeSeq, 1, codeSeq.Length - 1), mapIndex);
            }
            return seq;
        }

        /// <summary>
        /// Creates a set of codes that should be excluded from the unicode map
        /// </summary>
        /// <param name="excludeFlags"></param>
        /// <returns></returns>
        static SortedSet<int> CreateExcludeList(EmojiFlags excludeFlags)
        {
            // Null means nothing is excluded; a value with other flags but none of the three below
            // returns an empty set instead.
            if (excludeFlags == EmojiFlags.None)
                return null;

            SortedSet<int> list = new SortedSet<int>();

            if (excludeFlags.HasFlag(EmojiFlags.No8BitASCII))
            {
                // Covers 0x20 through 0xFF, 224 codes.
                for (int i = 0x20; i <= 0xFF; i++)
                {
                    list.Add(i);
                }
            }
            // The digit range 0x30–0x39 is already part of the range above, so it is added only
            // when that range was not.
            if (excludeFlags.HasFlag(EmojiFlags.NoDigits) && !excludeFlags.HasFlag(EmojiFlags.No8BitASCII))
            {
                for (int i = 0x30; i <= 0x39; i++)
                {
                    list.Add(i);
                }
            }
            if (excludeFlags.HasFlag(EmojiFlags.NoTrademark))
            {
                list.Add(0x2122);
            }
            return list;
        }
        #endregion
    }
}
