using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Zalrafen.Fonts
{
    /// <summary>
    /// Defines a Unicode Emoji Character including its possible emoji sequence formed following
    /// the rules given in [ UTR#51 ] http://www.unicode.org/reports/tr51/#emoji_sequences
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("Code: {EmojiCode} XY: {MapX} / {MapY}")]
    [System.ComponentModel.Localizable(false)]
    class VEmoji : IComparer
    {
        /// <summary>
        /// The first code point of the emoji, or of this step in a sequence; it is the key under
        /// which the parent's EmojiSeq stores this node.
        /// </summary>
        internal int EmojiCode { get; set; } = 0;

        // defines the XY index within the emoji map that visualizes the emoji
        internal int MapX { get; set; } = 0;
        internal int MapY { get; set; } = 0;

        internal bool HasSequence { get { return this.EmojiSeq != null; } }
        /// <summary>
        /// Only MapX is tested, so a node whose MapX was set while MapY stayed -1 still counts as
        /// valid. The font loader sets MapX alone.
        /// </summary>
        internal bool IsValidEmoji { get { return this.MapX > -1; } }

        /// <summary>
        /// Child nodes keyed by the next code point, which makes this a trie. Null means a leaf,
        /// and HasSequence depends on that null, so an empty list is never treated as "no
        /// sequence".
        /// </summary>
        internal SortedList<int, VEmoji> EmojiSeq { get; set; } = null;

        /// <summary>
        /// The defaults of -1 mark a node that only carries a path through a sequence and has no
        /// glyph of its own.
        /// </summary>
        internal VEmoji(int code, int mapX = -1, int mapY = -1)
        {
            this.EmojiCode = code;
            this.MapX = mapX;
            this.MapY = mapY;
        }

        /// <summary>
        /// Append an emoji sequence (starting with a character code) to this emoji and
        /// set the visualization mapping index if specified by mapping params
        /// </summary>
        internal void AppandSequence(IList<int> codes, int mapX = -1, int mapY = -1)
        {
            // A null or empty code list adds nothing and leaves EmojiSeq as it is.
            if (codes == null || codes.Count == 0)
                return;

            // This allocation makes HasSequence true even when every code already exists under the
            // root.
            if (this.EmojiSeq == null)
                this.EmojiSeq = new SortedList<int, VEmoji>();

            VEmoji parent = this;
            VEmoji child = null;
            int counter = -1;
            foreach (int c in codes)
            {
                counter++;
                // Nodes that already exist are reused, so sequences with a shared prefix (for
                // example 1F468 200D ...) share one path.
                if (parent.EmojiSeq != null && parent.EmojiSeq.TryGetValue(c, out child))
                {
                    // the LAST char in the emoji sequence defines the visualization
                    parent = child;
                    // Re-adding a sequence that already exists overwrites the mapping of its last
                    // node, so the last definition wins. Nodes along the way keep their own
                    // mapping.
                    if (counter == codes.Count -1)
                    {
                        child.MapX = mapX;
                        child.MapY = mapY;
                    }
                }
                else
                {
                    // Only the final code gets the map position. Nodes created in between stay at
                    // -1 until another sequence ends on them.
                    if (counter < codes.Count - 1)
                        child = new VEmoji(c, -1, -1);
                    else
                        child = new VEmoji(c, mapX, mapY);
                    parent.AppandSequence(child);
                    parent = child;
                }
            }
        }

        internal void AppandSequence(VEmoji emoji)
        {
            if (this.EmojiSeq == null)
                this.EmojiSeq = new SortedList<int, VEmoji>();
            // SortedList.Add throws on a duplicate code. Callers check with TryGetValue or
            // GetEmojiFromSequence first.
            this.EmojiSeq.Add(emoji.EmojiCode, emoji);
        }

        /// <summary>
        /// Iterate the code sequence to find the emoji -if defined, from teh emoji-sequence- that match the code sequence
        /// </summary>
        /// <param name="fullSequence"></param>
        /// <param name="offset"></param>
        /// <param name="acceptSingleCode">If true, single valid emojicodes are returned, otherwise null</param>
        /// <returns>the emoji when found, otherwise <code>null</code></returns>
        internal VEmoji GetEmojiFromSequence(int[] fullSequence, int offset, bool acceptSingleCode = false)
        {
            // The path has reached a leaf. With acceptSingleCode false even a valid leaf returns
            // null, which callers read as "no match".
            if (this.EmojiSeq == null || this.EmojiSeq.Count == 0)
            {
                if (acceptSingleCode && this.IsValidEmoji)
                    return this;
                else 
                    return null;
            }
            VEmoji nextEmoji;
            // Reads fullSequence[offset] with no bounds check, so the caller must pass offset <
            // fullSequence.Length.
            if (this.EmojiSeq.TryGetValue(fullSequence[offset], out nextEmoji))
            {
                // The node for the last code is returned even if its MapX is -1, so the caller
                // must still check IsValidEmoji.
                if (offset + 1 < fullSequence.Length)
                    return nextEmoji.GetEmojiFromSequence(fullSequence, offset + 1, acceptSingleCode);
                else
                    return nextEmoji;
            }
            else
                return null;
        }

        /// <summary>
        /// Gets the sequence to first child emoji that defines a valid mapping position
        /// </summary>
        /// <returns></returns>
        internal int[] GetSequenceToFirstValidEmoji()
        {
            // Returns null for an invalid leaf but an empty array for an invalid inner node with
            // no valid descendant, so callers must handle both.
            if (this.EmojiSeq == null || this.EmojiSeq.Count == 0)
            {
                if (this.IsValidEmoji)
                    return new int[] { this.EmojiCode };
                else
                    return null;
            }

            List<int> sequence = new List<int>();
            // A node with its own mapping is preferred over any longer sequence under it.
            if (this.IsValidEmoji)
            {
                sequence.Add(this.EmojiCode);
                return sequence.ToArray();
            }
            else if (this.HasSequence)
            {
                sequence.Add(this.EmojiCode);
                bool firstFound = false;
                foreach (KeyValuePair<int, VEmoji> kvp in this.EmojiSeq)
                {
                    // Children are visited in ascending code order, so the first valid path is the
                    // one with the lowest codes at each level.
                    firstFound = HasSequenceToFirstValidEmoji(kvp.Value, sequence);
                    if (firstFound)
                        break;
                }
                if (!firstFound)
                    sequence = new List<int>();
            }
            return sequence.ToArray();
        }

        /// <summary>
        /// Searches one level breadth-first (direct children) before descending depth-first, so a
        /// shallow valid child beats a deeper one that sorts earlier. Codes are appended while
        /// descending and removed again when a branch fails. The caller still resets the list when
        /// nothing is found.
        /// </summary>
        static private bool HasSequenceToFirstValidEmoji(VEmoji vEmo, List<int> sequence)
        {
            if (vEmo.IsValidEmoji)
            {
                sequence.Add(vEmo.EmojiCode);
                return true;
            }
            else if (vEmo.HasSequence)
            {
                sequence.Add(vEmo.EmojiCode);
                foreach (KeyValuePair<int, VEmoji> kvp in vEmo.EmojiSeq)
                {
                    if (kvp.Value.IsValidEmoji)
                    {
                        sequence.Add(kvp.Value.EmojiCode);
                        return true;
                    }
                }

                foreach (KeyValuePair<int, VEmoji> kvp in vEmo.EmojiSeq)
                {
                    if (HasSequenceToFirstValidEmoji(kvp.Value, sequence))
                        return true;
                }
                sequence.RemoveAt(sequence.Count - 1);
            }
            return false;
        }

        /// <summary>
        /// Gets the next emoji code in the sequence and returns if this code specifies an emoji defining a valid mapping position
        /// </summary>
        /// <param name="code"></param>
        /// <param name="isEmoji"></param>
        /// <returns></returns>
        internal VEmoji GetNextCodeEmoji(int code, out bool isEmoji)
        {
            // A node without children reports isEmoji true together with a null result.
            // GetEmojisInText only calls this on nodes where HasSequence is true, so this branch
            // matters only for an empty list.
            isEmoji = true;
            if (this.EmojiSeq == null || this.EmojiSeq.Count == 0)
                return null;

            // If the next code is not found, isEmoji tells whether this node, which is the end of
            // the run, can be drawn by itself.
            isEmoji = this.MapX > -1;
            VEmoji ret;
            if (this.EmojiSeq.TryGetValue(code, out ret))
            {
                isEmoji = ret.MapX > -1;
                return ret;
            }
            return null;
        }

        #region IComparer
        /// <summary>
        /// Orders by EmojiCode. Non-VEmoji arguments compare as equal. Codes are at most 0x10FFFF,
        /// so the subtraction cannot overflow.
        /// </summary>
        public int Compare(object x, object y)
        {
            VEmoji xE = x as VEmoji;
            VEmoji yE = y as VEmoji;

            if (xE != null && yE != null)
                return xE.EmojiCode - yE.EmojiCode;

            return 0;
        }
        #endregion
    }
}
