namespace Zalrafen.Fonts {
    using System;
    using System.Collections;

    /// <summary>
    /// Instances of this class represent a Unicode sub block. This class is required since
    /// Unicode blocks can gather or scatter over the 16 bit UTF16 space. This class
    /// stores a unicode sub block as a single continuous range. The smallest
    /// character mapped by this sub block is stored in subBlockStart, the
    /// greatest value in subBlockEnd.
    /// It is assumed that the unicode block which decomposes
    /// to this sub block has start and end values greater or equal then
    /// subBlockStart and subBlockEnd.
    /// This class stores also the parent unicode block.
    /// </summary>
    public class UnicodeSubBlock {
        /// <summary>
        /// The parent unicode block of which this instance is a sub block.
        /// </summary>
        private UnicodeBlock uBlock;
        /// <summary>
        /// The smallest value of this sub block. It is assumed to be greater or equal 
        /// than the smallest value of the parent unicode block.
        /// </summary>
        private int subBlockStart;
        /// <summary>
        /// The greatest value of this sub block. It is assumed to be smaller or equal 
        /// than the largest value of the parent unicode block. The subBlockEnd 
        /// stores the largest value mapped by this sub block.
        /// </summary>
        private int subBlockEnd;
        /// <summary>
        /// Default constructor.
        /// </summary>
        /// <param name="uBlock">
        /// The unicode block of which this instance is a sub block.
        /// </param>
        /// <param name="subBlockStart">
        /// The smallest value in this sub block.
        /// </param>
        /// <param name="subBlockEnd">
        /// The greatest value in this sub block.
        /// </param>
        public UnicodeSubBlock(UnicodeBlock uBlock, int subBlockStart, int subBlockEnd) {
            if (uBlock == null) {
                throw new ArgumentNullException("UnicodeBlock is null!");
            }
            // Both bounds must lie within the parent's BlockStart..BlockEnd. Start greater than
            // end is not rejected here; Add checks that.
            if (subBlockStart < uBlock.BlockStart || subBlockStart > uBlock.BlockEnd) {
                throw new ArgumentException("Invalid parameters for UnicodeSubBlock!", "subBlockStart");
            }
            if (subBlockEnd < uBlock.BlockStart || subBlockEnd > uBlock.BlockEnd) {
                throw new ArgumentException("Invalid parameters for UnicodeSubBlock!", "subBlockEnd");
            }
            this.uBlock = uBlock;
            this.subBlockStart = subBlockStart;
            this.subBlockEnd = subBlockEnd;
        }
        /// <summary>
        /// Accessor the the unicode block to which this sub block belongs.
        /// </summary>
        /// <value>
        /// The unicode block to which this sub block belongs.
        /// </value>
        public UnicodeBlock UnicodeBlock {
            get {
                return this.uBlock;
            }
        }
        /// <summary>
        /// This function assigns a new parent unicode block to this sub block.
        /// </summary>
        /// <param name="parent">
        /// The unicode block to which this instance shall belong. This value can´t be null!
        /// </param>
        internal void SetUnicodeBlock(UnicodeBlock parent) {
            this.uBlock = parent;
        }
        /// <summary>
        /// Accessor to read or write the smallest value of this unicode subblock.
        /// </summary>
        /// <value>
        /// The smallest value of this sub block.
        /// </value>
        internal int SubBlockStart {
            get {
                return this.subBlockStart;
            }
            set {
                // Only the lower bound is checked; the new start may exceed SubBlockEnd, which
                // makes Length zero or negative.
                if (value < this.uBlock.BlockStart) {
                    throw new ArgumentException("Subblock start must not be smaller than parent unicode block start!");
                }
                this.subBlockStart = value;
            }
        }
        /// <summary>
        /// Accessor to read or write the greatest value of this unicode subblock.
        /// </summary>
        /// <value>
        /// The greatest value of this sub block.
        /// </value>
        internal int SubBlockEnd {
            get {
                return this.subBlockEnd;
            }
            set {
                if (value > this.uBlock.BlockEnd) {
                    throw new ArgumentException("Subblock end must not be greater than parent unicode block end!");
                }
                this.subBlockEnd = value;
            }
        }
        /// <summary>
        /// Accessor to read the amount of chars covered by this unicode sub block.
        /// </summary>
        public int Length {
            get {
                // The range is inclusive: 0x0041..0x005A gives 26.
                return subBlockEnd - subBlockStart + 1;
            }
        }
    }

    /// <summary>
    /// Instances of this class represent an decomposed unicode block consisting of
    /// several unicode sub blocks. This class also implements the ilist interface to be
    /// accessible in a list to access the subblocks this decomposed unicode block 
    /// consists of.
    /// A unicode block holds information about the start and end of block space mapping it.
    /// Since the decomposition process can run over the 16 bit UTF16 spaces, it may happen
    /// that the unicode block starts in another unicode block than it ends. To hold the effectiv
    /// mapped space, this class also holds additional values for the effective block start and end.
    /// </summary>
    public class UnicodeBlock : IList, ICollection, IEnumerable {
        /// <summary>
        /// The start value of the temporary unicode block. It describes the smallest value
        /// which can be mapped in a 16 bit UTF16 space. It is the main value for merging
        /// and sorting.
        /// </summary>
        private int blockStart;
        /// <summary>
        /// The end value of the temporary unicode block. It describes the greatest value
        /// which can be mapped in a 16 bit UTF16 space. It is the main value for merging
        /// and sorting.
        /// The block end value must never be smaller than the start value.
        /// </summary>
        private int blockEnd;
        /// <summary>
        /// -1 marks "not yet calculated". The getters compute lazily on first read. With no sub
        /// blocks, CalculateEffectiveBounds leaves -1 in place, so the getters return -1.
        /// </summary>
        private int effectivBlockStart = -1;
        private int effectivBlockEnd = -1;
        /// <summary>
        /// -1 marks an uncalculated count. It is cached, and it is not refreshed by Add, Insert or
        /// Remove, only by MergeWith or by calling CalculateCharCount again.
        /// </summary>
        private int charCount = -1;
        private string blockName = null;
        private bool blockFragment = false;
        private int originBlocks;
        private UnicodeSubBlock[] subBlocks;
        private int subBlockCount = 0;

        /// <summary>
        /// Default constructor.
        /// </summary>
        /// <param name="start">
        /// The smallest value of the temporary unicode block.
        /// </param>
        /// <param name="end">
        /// The greatest value of the temporary unicode block.
        /// </param>
        /// <param name="name">
        /// The name of the unicode block.
        /// </param>
        public UnicodeBlock(int start, int end, string name) {
            if (end < start) {
                throw new ArgumentException("Block ranges are invalid!");}
            if (name == null || name == "") {
                throw new ArgumentException("Name must be specified for an Unicode block");
            }
            this.blockStart = start;
            this.blockEnd = end;
            this.blockName = name;
            this.originBlocks = 1;
        }

        /// <summary>
        /// Accessor to the smallest value of the temporary unicode block. The
        /// accessor is read only since it is the main sorting attribute of the arraylist.
        /// </summary>
        /// <value>
        /// The smallest value of the temporary unicode block.
        /// </value>
        public int BlockStart {
            get {
                return this.blockStart;
            }
        }
        /// <summary>
        /// Accessor to the greatest value of the temporary unicode block. The
        /// accessor is read only since it is the main sorting attribute of the arraylist.
        /// </summary>
        /// <value>
        /// The greatest value of the temporary unicode block.
        /// </value>
        public int BlockEnd {
            get {
                return this.blockEnd;
            }
        }
        /// <summary>
        /// Accessor to read or write the effective start of the mapped block space.
        /// </summary>
        /// <value>
        /// The effective block start.
        /// </value>
        public int BlockStartEffectiv {
            get {
                // The cache is not invalidated when sub blocks are added or removed later, so this
                // value can be stale until CalculateEffectiveBounds runs again.
                if (this.effectivBlockStart == -1) {
                    CalculateEffectiveBounds();
                }
                return this.effectivBlockStart;
            }
            set {
                // Only the lower bound is checked. The value is not compared with the effective
                // end or with the sub block ranges.
                if (value < this.blockStart) {
                    throw new ArgumentException("Effectiv block start must not be smaller than unicode block start!");
                }
                this.effectivBlockStart = value;
            }
        }
        /// <summary>
        /// Accessor to read or write the effective end of the mapped block space.
        /// </summary>
        /// <value>
        /// The effective block end.
        /// </value>
        public int BlockEndEffectiv {
            get {
                if (this.effectivBlockEnd == -1) {
                    CalculateEffectiveBounds();
                }
                return this.effectivBlockEnd;
            }
            set {
                if (value > this.blockEnd) {
                    throw new ArgumentException("Effectiv block end must not be greater than unicode block end!");
                }
                this.effectivBlockEnd = value;
            }
        }
        /// <summary>
        /// Accessor to read the amount of different chars mapped by this unicode block.
        /// </summary>
        /// <value>
        /// The effective char count.
        /// </value>
        public int CharCount {
            get {
                if (this.charCount == -1) {
                    CalculateCharCount();
                }
                return this.charCount;
            }
        }
        /// <summary>
        /// Accessor to set and read the name of this unicode block.
        /// </summary>
        /// <value>
        /// The name of the unicode block.
        /// </value>
        public string BlockName {
            get {
                return blockName;
            }
            set {
                if (value == null || value == "") {
                    throw new ArgumentException("Unicode block name can´t be null or empty");
                }
                blockName = value;
            }
        }
        /// <summary>
        /// Accessor to read or write the attribute that this unicode block
        /// is a fragment of other unicode blocks.
        /// </summary>
        public bool BlockFragment {
            get {
                return blockFragment;
            }
            set {
                blockFragment = value;
            }
        }
        public int OriginBlocks {
            get {
                return originBlocks;
            }
        }

        #region IList Members

        public bool IsReadOnly {
            get {
                return false;
            }
        }

        object IList.this[int index] {
            get {
                return this[index];
            }
            set {
                // Sub blocks cannot be replaced by index; only insert, add and remove change the
                // list.
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Indexer used to access the sub blocks of this instance. The indexer is read only.
        /// </summary>
        /// <value>
        /// A reference to the unicode sub block corresponding to the passed index.
        /// </value>
        public UnicodeSubBlock this[int index] {
            get {
                // Only the first subBlockCount slots are live. The rest of the array is spare
                // capacity and may hold null.
                if (index < 0 || index > subBlockCount - 1)
                    throw new IndexOutOfRangeException("UnicodeSubBlock index out of bounds");
                return subBlocks[index];
            }
        }

        void IList.Insert(int index, object value) {
            Insert(index, (UnicodeSubBlock) value);
        }
        /// <summary>
        /// Insert a unicode sub block in the array of sub blocks.
        /// </summary>
        /// <param name="index">
        /// The position where the subblock shall be inserted.
        /// </param>
        /// <param name="uSubBlock">
        /// The unicode sub block which ahll be inserted.
        /// </param>
        private void Insert(int index, UnicodeSubBlock uSubBlock) {
            // The array starts with four slots and doubles when full, so the fifth insert grows it
            // to 8.
            if (subBlocks == null) {
                subBlocks = new UnicodeSubBlock[4];
            }
            else if (subBlockCount == subBlocks.Length) {
                UnicodeSubBlock[] newList = new UnicodeSubBlock[subBlocks.Length * 2];
                Array.Copy(subBlocks, 0, newList, 0, subBlocks.Length);
                subBlocks = newList;
            }
            // Shifts the tail right by one to open a slot at index. The index is not range
            // checked, so values outside 0..subBlockCount make Array.Copy throw.
            Array.Copy(subBlocks, index, subBlocks, index + 1, subBlockCount - index);
            subBlockCount++;
            subBlocks[index] = uSubBlock;
            return;
        }

        int IList.Add(object value) {
            return Add((UnicodeSubBlock) value);
        }
        /// <summary>
        /// Add a unicode sub block to this instance. Adding a null reference 
        /// will result in an ArgumentNullException.
        /// Adding a unicode sub block which don´t match this instance (start value is greater
        /// than end value or the range of the unicode sub block surpasses the range of this instance)
        /// will result in an ArgumentException.
        /// </summary>
        /// <param name="uSubBlock">
        /// The unicode sub block which shall be added.
        /// </param>
        /// <returns>
        /// The index of the added entry. 
        /// </returns>
        internal int Add(UnicodeSubBlock uSubBlock) {
            if (uSubBlock == null) {
                throw new ArgumentNullException("UnicodeSubBlock can´t be null!");
            }
            // Only requires that the sub block overlaps this block's range at all. The sub block
            // constructor already enforces full containment against its own parent, which may be a
            // different block.
            if (uSubBlock.SubBlockStart > uSubBlock.SubBlockEnd || uSubBlock.SubBlockStart > blockEnd ||
                uSubBlock.SubBlockEnd < blockStart) {
                throw new ArgumentException("UnicodeSubBlock arguments don´t match with parent UnicodeBlock!");
            }
            Insert(subBlockCount, uSubBlock);
            return subBlockCount - 1;
        }
        /// <summary>
        /// Helper method which adds a unicode block without checking for arithmetic errors.
        /// Error checking blocks doesn´t work since we could have an unicode block with start
        /// 0x2FAF and end 0x3000 decomposed into subblocks 0x0000 - 0x0001, 0x2FAF - 0x2FAF 
        /// and 0x3000 - 0x3000. Adding the subblock 0x0000 - 0x0001 to a unicode block with
        /// start 0x2FAF and end 0x3000 would result in an ArgumentException!
        /// </summary>
        /// <param name="uSubBlock">
        /// The reference to the unicode subblock to be added.
        /// </param>
        /// <returns>
        /// The index at which the unicode subblock is to be added.
        /// </returns>
        private int AddToMerge(UnicodeSubBlock uSubBlock) {
            if (uSubBlock == null) {
                throw new ArgumentNullException("UnicodeSubBlock can´t be null!");
            }
            Insert(subBlockCount, uSubBlock);
            return subBlockCount - 1;
        }

        void IList.Remove(object value) {
            Remove((UnicodeSubBlock) value);
        }
        /// <summary>
        /// Removes a unicode sub block from this instance.
        /// </summary>
        /// <param name="uSubBlock">
        /// The unicode sub block which shall be removed.
        /// </param>
        internal void Remove(UnicodeSubBlock uSubBlock) {
            int i = IndexOf(uSubBlock);
            if (i >= 0) {
                RemoveAt(i);
            }
        }

        void IList.RemoveAt(int index) {
            RemoveAt(index);
        }

        private void RemoveAt(int index) {
            if (index < 0 || index >= subBlockCount)
                throw new IndexOutOfRangeException("UnicodeSubBlock index out of bounds");
            Array.Copy(subBlocks, index + 1, subBlocks, index, subBlockCount - index - 1);
            // Clears the freed slot so the array does not keep a reference to the removed sub
            // block. When the last one goes, the array is released and the next Insert reallocates
            // four slots.
            subBlocks[--subBlockCount] = null;
            if (subBlockCount == 0)
                subBlocks = null;
        }

        bool IList.Contains(object value) {
            return Contains((UnicodeSubBlock) value);
        }
        /// <summary>
        /// Determine if a unicode sub block is placed in the array of this unicode block.
        /// </summary>
        /// <param name="uSubBlock">
        /// The unicode block which shall be checked.
        /// </param>
        /// <returns>
        /// true if the unicode sub block is found, false otherwise.
        /// </returns>
        internal bool Contains(UnicodeSubBlock uSubBlock) {
            if (IndexOf(uSubBlock) >= 0)
                return true;
            return false;
        }

        int IList.IndexOf(object value) {
            return IndexOf((UnicodeSubBlock) value);
        }
        /// <summary>
        /// Index a unicode block within this class. Finding the unicode sub block 
        /// will result in the returned index, not finding it -1.
        /// </summary>
        /// <param name="uSubBlock">
        /// The unicode sub block which shall be searched.
        /// </param>
        /// <returns>
        /// The index of the unicode sub block, -1 if not found.
        /// </returns>
        internal int IndexOf(UnicodeSubBlock uSubBlock) {
            for (int i = 0; i < subBlockCount; i++) {
                // Equals is called on the stored element, which is never null within the live
                // range. Searching for null therefore returns -1 instead of throwing.
                if (subBlocks[i].Equals(uSubBlock)) {
                    return i;
                }
            }
            return -1;
        }
        /// <summary>
        /// Clearing this unicode block will result in releasing all references to sub blcoks and
        /// its memory. The subBlockCount will be set to 0.
        /// </summary>
        public void Clear() {
            // Removing from the end avoids shifting the remaining elements on each step.
            while (subBlockCount > 0) {
                RemoveAt(subBlockCount - 1);
            }
            subBlocks = null;
            subBlockCount = 0;
        }
        public bool IsFixedSize {
            get {
                return false;
            }
        }
        /// <summary>
        /// Merging two unicode blocks will result in this temporary unicode block
        /// including the sub blocks of the to be merged block. Merging a block 
        /// with itself raises an ArgumentException.
        /// </summary>
        /// <param name="uBlock">
        /// The unicode block to be merged with this instance.
        /// </param>
        internal void MergeWith(UnicodeBlock uBlock) {
            // Equals is reference equality unless overridden, so merging a block with itself would
            // add its sub blocks while looping over them. A null argument is silently ignored.
            if (uBlock != null && uBlock.Equals(this)) {
                throw new ArgumentException("Can´t merge block with itself!");
            }
            if (uBlock != null) {
                for (int i = 0; i < uBlock.subBlockCount; i++) {
                    // The sub block is reparented before it is added, so its UnicodeBlock property
                    // points at the merged block. uBlock's own array still holds these same
                    // references afterwards; it is not cleared.
                    uBlock.subBlocks[i].SetUnicodeBlock(this);
                    // AddToMerge skips the range check in Add because merged sub blocks may lie
                    // outside this block's BlockStart..BlockEnd.
                    this.AddToMerge(uBlock.subBlocks[i]);
                }
                // Names are joined only when they differ, but originBlocks is still summed below.
                // Merging two blocks with equal names therefore counts two origins for one name,
                // and GetOriginUnicodeBlockNames leaves the last array slot null.
                if (this.blockName != uBlock.blockName) {
                    // If this name already ends in a comma, only a space is added. For example
                    // "Latin," merged with "Greek," gives "Latin, Greek,".
                    if (this.blockName.EndsWith(",")) {
                        this.blockName = this.blockName + " " + uBlock.blockName;
                    }
                    else {
                        this.blockName = this.blockName + ", " + uBlock.blockName;
                    }
                }
                // Only the end can grow, never the start, so merging relies on the caller passing
                // blocks in ascending start order. The effective end copied here is overwritten by
                // CalculateEffectiveBounds below whenever sub blocks exist.
                if (uBlock.blockEnd > this.blockEnd) {
                    this.blockEnd = uBlock.blockEnd;
                    this.effectivBlockEnd = uBlock.effectivBlockEnd;
                }
                originBlocks += uBlock.originBlocks;
                blockFragment = (blockFragment || uBlock.blockFragment);
                // Both cached values are recomputed here because the set of sub blocks has
                // changed.
                CalculateCharCount();
                CalculateEffectiveBounds();
            }
        }

        #endregion

        #region ICollection Members

        public bool IsSynchronized {
            get {
                return false;
            }
        }

        public int Count {
            get {
                return subBlockCount;
            }
        }

        /// <summary>
        /// Copies only the live entries. With none, the target array is left untouched and is not
        /// validated.
        /// </summary>
        public void CopyTo(Array array, int index) {
            if (subBlockCount > 0) {
                Array.Copy(subBlocks, 0, array, index, subBlockCount);
            }
        }


        /// <summary>
        /// Returns null, so callers cannot lock on SyncRoot; this collection provides no
        /// synchronization.
        /// </summary>
        public object SyncRoot {
            get {
                return null;
            }
        }

        #endregion

        #region IEnumerable Members

        IEnumerator IEnumerable.GetEnumerator() {
            return new UnicodeBlockEnumerator(this);
        }

        public UnicodeBlockEnumerator GetEnumerator() {
            return new UnicodeBlockEnumerator(this);
        }

        #endregion

        #region IUnicodeBlock Members

        /// <summary>
        /// Tests if a char value is placed in the mapping space of this class.
        /// </summary>
        /// <param name="c">
        /// The char value which shall be tested for containing.
        /// </param>
        /// <returns>
        /// true if the char value is mapped by this class, false otherwise.
        /// </returns>
        public bool ContainsChar(uint c) {
            for (int i = 0; i < subBlockCount; i++) {
                // A uint is compared with int bounds, so both are widened to long. Negative bounds
                // therefore never match.
                if (subBlocks[i].SubBlockStart <= c && c <= subBlocks[i].SubBlockEnd
                    ) {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Returns all unicode block names which belong to the unicode block consisting of
        /// the object which calls this method. The origin unicode blocks are separated
        /// with a comma.
        /// </summary>
        /// <returns>
        /// A string array consisting of all base unicode blocks.
        /// </returns>
        public string[] GetOriginUnicodeBlockNames() {
            int index;
            int i = 0;
            // Each name is taken up to the next comma, so this loop relies on blockName ending in
            // ",": a name with no trailing comma makes IndexOf return -1 and Substring throw. The
            // result array holds originBlocks entries, one per merged block.
            string blks = blockName;
            string[] result = new string[originBlocks];
            while (blks.Length > 0) {
                index = blks.IndexOf(",", 0);
                result[i++] = blks.Substring(0, index);
                // Skips the comma and the following space that MergeWith inserts between names; at
                // the tail only the comma is left to drop, which empties blks and ends the loop.
                if (index + 2 < blks.Length) {
                    blks = blks.Remove(0, index + 2);
                }
                else {
                    blks = blks.Remove(0, index + 1);
                }
            }
            return result;
        }
        #endregion

        #region internal Methods
        internal void CalculateCharCount() {
            int cCount = 0;
            for (int i = 0; i < subBlockCount; i++) {
                // Sub blocks are summed without removing overlaps, so overlapping ranges count
                // shared characters twice. For example 0x41-0x43 and 0x43-0x44 give 3 + 2 = 5.
                cCount += subBlocks[i].SubBlockEnd - subBlocks[i].SubBlockStart + 1;
            }
            charCount = cCount;
        }

        internal void CalculateEffectiveBounds() {
            int minValue = Int32.MaxValue;
            int maxValue = Int32.MinValue;
            // With no sub blocks, the effective fields keep their previous values instead of
            // taking the Int32 sentinels.
            if (subBlockCount > 0) {
                for (int i = 0; i < subBlockCount; i++) {
                    if (subBlocks[i].SubBlockStart < minValue) {
                        minValue = subBlocks[i].SubBlockStart;
                    }
                    if (subBlocks[i].SubBlockEnd > maxValue) {
                        maxValue = subBlocks[i].SubBlockEnd;
                    }
                }
                effectivBlockStart = minValue;
                effectivBlockEnd = maxValue;
            }
        }

        #endregion

        #region UnicodeBlockEnumerator
        public class UnicodeBlockEnumerator : IEnumerator {
            private UnicodeSubBlock[] items;
            private int itemCount;
            private int pos = -1;

            public UnicodeBlockEnumerator(UnicodeBlock uBlock) {
                // The enumerator works on a snapshot: the array is cloned, so later changes to the
                // block do not affect an enumeration in progress. Elements are the same sub block
                // references, not copies.
                this.itemCount = uBlock.subBlockCount;
                // With no sub blocks the array is null, but itemCount is 0, so MoveNext returns
                // false before items is read.
                if (uBlock.subBlocks != null) {
                    this.items = (UnicodeSubBlock[]) uBlock.subBlocks.Clone();
                }
            }

            #region IEnumerator Member

            public void Reset() {
                pos = -1;
            }

            public object Current {
                get {
                    if (pos < 0 || pos >= itemCount)
                        throw new IndexOutOfRangeException();
                    return items[pos];
                }
            }

            public bool MoveNext() {
                // pos keeps increasing past the end on repeated calls; Current then throws until
                // Reset.
                return (++pos < itemCount);
            }

            #endregion
        }
        #endregion
    }
}
