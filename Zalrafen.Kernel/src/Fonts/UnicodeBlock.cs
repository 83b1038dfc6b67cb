namespace Zalrafen.Fonts
{
	using System;
	using System.Collections;
	using System.ComponentModel;

	/// <summary>
	/// Describes an unicode block as specified in drawing/UNidraft.pdf of the Unicode 3.0 standard
	/// </summary>
	[Localizable(false)]
	public class UnicodeBlock: IList, ICollection, IEnumerable, IComparable
	{
		/// <summary>
		/// First codepoint of Unicode block
		/// </summary>
		private Int32 blockStart;

		/// <summary>
		/// Last codepoint of Unicode block
		/// </summary>
		private Int32 blockEnd;

		/// <summary>
		/// Unicode block name (normative)
		/// </summary>
		private String blockName;

		/// <summary>
		/// Contains unassigned codepoints of this unicode block 
		/// </summary>
		private bool blockFragment;

		/// <summary>
		/// Describes how many blocks were merged to this block
		/// </summary>
		private Int32 originBlocks;

		/// <summary>
		/// Array of unicode subblocks for this unicode block
		/// </summary>
		private UnicodeSubBlock[] subBlocks;

		/// <summary>
		/// Number of subblocks
		/// </summary>
		private Int32 subBlockCount;

		/// <summary>
		/// Contains the first effectiv (assigned) codepoint of this unicode block
		/// </summary>
		private Int32 effectivBlockStart = -1;

		/// <summary>
		/// Contains the last effectiv (assigned) codepoint of this unicode block
		/// </summary>
		private Int32 effectivBlockEnd = -1;

		/// <summary>
		/// Contains the number of actual defined chars in font for this unicode block
		/// </summary>
		private Int32 charCount = -1;

		/// <summary>
		/// Initializes a new instance of the <see cref="T:Zalrafen.Fonts.UnicodeBlock"></see> class.
		/// </summary>
		/// <param name="start">First codepoint of unicode block</param>
		/// <param name="end">Last codepoint of unicode block</param>
		/// <param name="name">Name of unicode block</param>
		public UnicodeBlock(Int32 start, Int32 end, String name)
		{
			if(end < start)
				throw(new System.ArgumentException("Block ranges are invalid!"));
			if(name == null || name == "")
				throw(new System.ArgumentException("Name must be specified for an Unicode block"));

			blockStart = start;
			blockEnd = end;
			blockName = name;
			originBlocks = 1;
		}

		/// <summary>
		/// Gets the first codepoint of unicode block
		/// </summary>
		public Int32 BlockStart { get { return blockStart; } }

		/// <summary>
		/// Gets the last codepoint of unicode block
		/// </summary>
		public Int32 BlockEnd { get { return blockEnd; } }

		/// <summary>
		/// Gets and Sets the first effectiv (assigned) codepoint of this unicode block
		/// </summary>
		public Int32 BlockStartEffectiv
		{
			get
			{
				// -1 means "not yet computed". With no sub-blocks, CalculateEffectiveBounds leaves
				// it at -1, so every read recomputes and returns -1.
				if(effectivBlockStart == -1)
					this.CalculateEffectiveBounds();
				return effectivBlockStart;
			}
			set
			{
				// Only the lower bound is checked here. The upper bound is checked only by
				// BlockEndEffectiv.
				if(value < blockStart)
					throw(new System.ArgumentException("Effectiv block start must not be smaller than unicode block start!"));
				effectivBlockStart = value;
			}
		}

		/// <summary>
		/// Gets and Sets the last effectiv (assigned) codepoint of this unicode block
		/// </summary>
		public Int32 BlockEndEffectiv
		{
			get
			{
				if(effectivBlockEnd == -1)
					this.CalculateEffectiveBounds();
				return effectivBlockEnd;
			}
			set
			{
				if(value > blockEnd)
					throw(new System.ArgumentException("Effectiv block end must not be greater than unicode block end!"));
				effectivBlockEnd = value;
			}
		}

		/// <summary>
		/// Gets the number of characters of unicode block which are defined in the partcular font
		/// </summary>
		public Int32 CharCount
		{
			get
			{
				// Computed once on first read. Later Add or Remove calls leave it unchanged until
				// CalculateCharCount runs again.
				if(charCount == -1)
					this.CalculateCharCount();
				return charCount;
			}
		}

		/// <summary>
		/// Gets and Sets the name of this unicode block
		/// </summary>
		public String BlockName
		{
			get	{ return blockName; }
			set
			{
				if(value == null || value == "")
					throw(new System.ArgumentException("Unicode block name can´t be null or empty"));
				blockName = value;
			}
		}

		/// <summary>
		/// Gets and Sets the bool, if unicode block contains unassigned codepoints
		/// </summary>
		public Boolean BlockFragment
		{
			get { return blockFragment;	}
			set { blockFragment = value;}
		}

		/// <summary>
		/// Gets the number of origin unicode blocks
		/// </summary>
		public Int32 OriginBlocks
		{
			get	{ return this.originBlocks;	}
		}
		
		/// <summary>
		/// Gets a bool if IList is read only 
		/// </summary>
		public Boolean IsReadOnly
		{
			get	{ return false;	}
		}
		object IList.this[int index]
		{
			get { return this[index];	}
			set { throw new System.NotSupportedException();	}
		}
		/// <summary>
		/// Gets the UnicodeSubBlock of this unicode block
		/// </summary>
		public UnicodeSubBlock this[int index]
		{
			get
			{
				if(index < 0 || index > subBlockCount-1)
					throw new System.IndexOutOfRangeException("UnicodeSubBlock index out of bounds");
				return subBlocks[index];
			}
		}

		void IList.Insert(int index, object value) { this.Insert(index, (UnicodeSubBlock)value); }
		private void Insert(int index, UnicodeSubBlock uSubBlock)
		{
			// Capacity starts at 4 and doubles when full, so the Array.Copy below always has room
			// for the shifted tail.
			if(subBlocks == null)
				subBlocks = new UnicodeSubBlock[4];
			else if (subBlockCount == subBlocks.Length)
			{
				UnicodeSubBlock[] newItems = new UnicodeSubBlock[subBlocks.Length*2];
				System.Array.Copy(subBlocks, 0, newItems, 0, subBlocks.Length);
				subBlocks = newItems;
			}
			// Shifts the tail one slot right to free the slot at index. When index equals
			// subBlockCount, nothing is moved.
			System.Array.Copy(subBlocks, index, subBlocks, index + 1, subBlockCount - index);
			subBlockCount++;
			subBlocks[index] = uSubBlock;
		}
		/// <summary>
		/// Adds uSubBlock to this SubBlocks
		/// </summary>
		/// <param name="value">The UnicodeSubBlock to add</param>
		/// <returns>The index where the UnicodeSubBlock was inserted</returns>
		int IList.Add(object value) 
		{
			return this.Add((UnicodeSubBlock)value); 	
		}
		internal Int32 Add(UnicodeSubBlock uSubBlock) 
		{
			if(uSubBlock == null)
				throw(new System.ArgumentNullException("uSubBlock", "UnicodeSubBlock can´t be null!"));
			// Rejects reversed ranges and sub-blocks with no overlap with this block. A sub-block
			// that only partly overlaps is accepted.
			if(	uSubBlock.SubBlockStart > uSubBlock.SubBlockEnd || 
				uSubBlock.SubBlockStart > blockEnd || 
				uSubBlock.SubBlockEnd < blockStart)
				throw(new System.ArgumentException("UnicodeSubBlock arguments don´t match with parent UnicodeBlock!"));
			this.Insert(subBlockCount, uSubBlock);
			// Appends only, so the new sub-block always sits at the last index.
			return subBlockCount-1;
		}

		private Int32 AddToMerge(UnicodeSubBlock uSubBlock) 
		{
			if(uSubBlock == null)
				throw(new System.ArgumentNullException("uSubBlock", "UnicodeSubBlock can´t be null!"));
			this.Insert(subBlockCount, uSubBlock);
			return subBlockCount-1;
		}

		void IList.Remove(object value) { this.Remove((UnicodeSubBlock) value); }
		internal void Remove(UnicodeSubBlock uSubBlock) 
		{
			Int32 index = this.IndexOf(uSubBlock);
			if(index >= 0)
				RemoveAt(index);
		}

		void IList.RemoveAt(Int32 index) { RemoveAt(index); }
		private void RemoveAt(int index)
		{
			if(index < 0 || index >= subBlockCount)
				throw new System.IndexOutOfRangeException("UnicodeSubBlock index out of bounds");
			System.Array.Copy(subBlocks, index + 1, subBlocks, index, subBlockCount - index - 1);			
			// Clears the vacated last slot. An empty block drops its array, so the next Insert
			// allocates a new one of size 4.
			subBlocks[--subBlockCount] = null;
			if(subBlockCount == 0)
				subBlocks = null;
		}

		bool IList.Contains(object value) { return Contains((UnicodeSubBlock)value); }
		internal bool Contains(UnicodeSubBlock uSubBlock) 
		{
			if(this.IndexOf(uSubBlock) >= 0)
				return true;
			return false;
		}

		int IList.IndexOf(object value) { return IndexOf((UnicodeSubBlock)value); }
		internal int IndexOf(UnicodeSubBlock uSubBlock) 
		{
			for (int i = 0; i < subBlockCount; i++)
				if (subBlocks[i].Equals(uSubBlock))
					return i;
			return -1;
		}
		
		/// <summary>
		/// Removes all subblocks from this UnicodeBlock
		/// </summary>
		public void Clear()
		{
			while (subBlockCount > 0)
				RemoveAt(subBlockCount - 1);
			subBlocks = null;
			subBlockCount = 0;
		}
		/// <summary>
		/// Gets a bool if IList is fixed size
		/// </summary>
		public Boolean IsFixedSize
		{
			get	{ return false;	}
		}

		/// <summary>
		/// Method to merge two UnicodeBlocks if they have the same blockname and are next to each other
		/// </summary>
		/// <param name="uBlock">UnicodeBlock to merge into this block</param>
		internal void MergeWith(UnicodeBlock uBlock)
		{
			// Merging a block into itself would append to the same array it is iterating over, so
			// the loop would never reach its end.
			if(this.Equals(uBlock))
				throw(new System.ArgumentException("Can´t merge block with itself!"));
			if(uBlock != null)
			{
				// Sub-blocks are re-parented and appended before blockEnd is widened, so
				// AddToMerge is used because Add's range check would reject ranges beyond the
				// current end.
				for(int i = 0; i < uBlock.subBlockCount; i++)
				{
					uBlock.subBlocks[i].SetUnicodeBlock(this);
					AddToMerge(uBlock.subBlocks[i]);
				}

				if(this.blockName != uBlock.blockName)
				{
					// Keeps the separator at exactly ", ", which GetOriginUnicodeBlockNames
					// depends on when it splits the name again.
					if(this.blockName.EndsWith(","))
						this.blockName = this.blockName + " " + uBlock.blockName;
					else
						this.blockName = this.blockName + ", " + uBlock.blockName;
				}

				if(uBlock.blockEnd > this.blockEnd)
				{
					this.blockEnd = uBlock.blockEnd;
					// Kept only as a fallback: when the merged block has sub-blocks,
					// CalculateEffectiveBounds below replaces this value.
					this.effectivBlockEnd = uBlock.effectivBlockEnd;
				}

				this.originBlocks += uBlock.originBlocks;

				this.blockFragment = this.blockFragment || uBlock.blockFragment;

				// Both cached values are rebuilt from the combined sub-block list, because the
				// cached values from before the merge no longer apply.
				this.CalculateCharCount();
				this.CalculateEffectiveBounds();
			}
		}

		/// <summary>
		/// Gets a bool if IList is synchronized
		/// </summary>
		public Boolean IsSynchronized
		{
			get	{ return false;	}
		}

		/// <summary>
		/// Gets the number of UnicodeSubBlocks in this UnicodeBlock
		/// </summary>
		public Int32 Count
		{
			get	{ return subBlockCount;	}
		}

		/// <summary>
		/// Copies the subblocks of this unicode block to an Array, starting at a particular Array index.
		/// </summary>
		/// <param name="array">Array to copy to</param>
		/// <param name="index">index to start</param>
		public void CopyTo(Array array, Int32 index)
		{
			if (subBlockCount > 0)
				System.Array.Copy(subBlocks, 0, array, index, subBlockCount);
		}

		/// <summary>
		/// Gets the SyncRoot
		/// </summary>
		public Object SyncRoot
		{
			get	{ return null; }
		}

		/// <summary>
		/// Gets an enumerator for UnicodeBlockEnumerator
		/// </summary>
		IEnumerator IEnumerable.GetEnumerator() { return new UnicodeBlockEnumerator(this); }

		/// <summary>
		/// Gets an enumerator for UnicodeBlockEnumerator
		/// </summary>
		public UnicodeBlockEnumerator GetEnumerator() { return new UnicodeBlockEnumerator(this); }

		/// <summary>
		/// Method to determine if a particular character is contained in this block
		/// </summary>
		/// <param name="c">char codepoint</param>
		/// <returns>bool if char is contained in this block, also if it´s unassigned</returns>
		public bool ContainsChar(uint c)
		{
			// Tests only the sub-block ranges, not blockStart to blockEnd, so codepoints in gaps
			// between sub-blocks return false.
			for (int i = 0; i < subBlockCount; i++)
				if(subBlocks[i].SubBlockStart <= c && c <= subBlocks[i].SubBlockEnd)
					return true;
			return false;
		}

		/// <summary>
		/// Method to get the names of the originating unicode blocks
		/// </summary>
		/// <returns>array of names</returns>
		public String[] GetOriginUnicodeBlockNames()
		{
			Int32 index;
			Int32 names = -1;
			String strBlockNames = this.blockName;
			// Sized by originBlocks, which grows by one for each block merged in, so each joined
			// name gets its own slot.
			String [] res = new String[this.originBlocks];
			while(strBlockNames.Length > 0)
			{
				index = strBlockNames.IndexOf(",", 0);
				if(index < 0)
					index = strBlockNames.Length;

				// Splits on "," and drops the ", " separator that MergeWith inserts. For "Latin,
				// Greek", index is 5, "Latin" is taken, seven characters are removed and "Greek"
				// is left for the next pass.
				res[++names] = strBlockNames.Substring(0, index);
				
				if((index+2) < strBlockNames.Length)
					strBlockNames = strBlockNames.Remove(0, index+2);
				else if(index < strBlockNames.Length)
					strBlockNames = strBlockNames.Remove(0, index+1);
				else
					strBlockNames = String.Empty;
			}

			System.Array.Resize(ref res, names + 1);

			return res;
		}

		/// <summary>
		/// Method to calculate the charcount of one block
		/// </summary>
		internal void CalculateCharCount()
		{
			int count = 0;
			for (int i = 0; i < subBlockCount; i++)
				count += subBlocks[i].SubBlockEnd - subBlocks[i].SubBlockStart + 1;
			this.charCount = count;
		}

		/// <summary>
		/// Method to calculate the effective bounds of one block
		/// </summary>
		internal void CalculateEffectiveBounds()
		{
			Int32 tmpBlockStart = System.Int32.MaxValue;
			Int32 tmpBlockEnd = System.Int32.MinValue;

			// With no sub-blocks the fields keep their earlier values, so MaxValue and MinValue
			// are never stored.
			if(this.subBlockCount > 0)
			{
				for(int i=0; i < this.subBlockCount; i++)
				{
					if(this.subBlocks[i].SubBlockStart < tmpBlockStart)
						tmpBlockStart = this.subBlocks[i].SubBlockStart;
					if(this.subBlocks[i].SubBlockEnd > tmpBlockEnd)
						tmpBlockEnd = this.subBlocks[i].SubBlockEnd;
				}
				this.effectivBlockStart = tmpBlockStart;
				this.effectivBlockEnd = tmpBlockEnd;
			}
		}

		/// <summary>
		/// Method to determine which block has greater index 
		/// </summary>
		/// <param name="obj">Block to compare with</param>
		/// <returns>int bigger 0 if this block starts after obj block, smaller 0 if it starts before or obj is no block, 0 if equal</returns>
		public int CompareTo(object obj)
		{
			UnicodeBlock tmpobj = obj as UnicodeBlock;
			if(tmpobj != null)
				return this.blockStart - tmpobj.blockStart;
			return -1;
		}

		/// <summary>
		/// Unicode block enumerator
		/// </summary>
		public class UnicodeBlockEnumerator : IEnumerator
		{
			UnicodeSubBlock[] items;
			Int32 itemCount;
			Int32 pos = -1;

			/// <summary>
			/// Initializes a new instance of the <see cref="T:Zalrafen.Fonts.UnicodeBlock.UnicodeBlockEnumerator"></see> class.
			/// </summary>
			/// <param name="uBlock">UnicodeBlock to enumerate</param>
			public UnicodeBlockEnumerator(UnicodeBlock uBlock)
			{
				// Takes the count and a copy of the array at construction, so later Add or Remove
				// calls on the block do not affect an enumeration already running. The sub-block
				// objects themselves are shared.
				this.itemCount = uBlock.subBlockCount;
				if(uBlock.subBlocks != null)
					items = (UnicodeSubBlock[])uBlock.subBlocks.Clone();
			}

			/// <summary>
			/// Resets the enumeration
			/// </summary>
			public void Reset() { pos = -1; }

			/// <summary>
			/// Gets the current item of enumeration
			/// </summary>
			public Object Current
			{ 
				get 
				{
					// Current is invalid before the first MoveNext and after MoveNext has returned
					// false.
					if (pos < 0 || pos >= itemCount)
						throw new System.IndexOutOfRangeException();
					return items[pos];
				}
			}

			/// <summary>
			/// Go to next item from enumeration
			/// </summary>
			public Boolean MoveNext() { return ++pos < itemCount; }
		}
	}
}
