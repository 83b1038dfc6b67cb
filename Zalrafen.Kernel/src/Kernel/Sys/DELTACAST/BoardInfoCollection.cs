/*
 * Read-only, fixed-size list of BoardInfo snapshots with a range-checked indexer and enumeration
 * in array order.
 */
using System;
using System.Collections.Generic;
using System.Collections;

namespace Zalrafen.Kernel.Sys.DELTACAST
{
	class BoardInfoCollection : IEnumerable<BoardInfo>
	{
		BoardInfo[] boardInfos;

		public int Count { get { return boardInfos.Length; } }
		public BoardInfo this[int index]
		{
			get
			{
				// Out-of-range indexes, including any index on an empty collection, throw
				// IndexOutOfRangeException.
				if (index < 0 || index >= boardInfos.Length)
					throw new IndexOutOfRangeException("Invalid Board Index");
				return boardInfos[index];
			}
		}
		public BoardInfoCollection(BoardInfo[] boardInfos)
		{
			// A null array becomes an empty one, so Count and enumeration always work.
			this.boardInfos = boardInfos == null ? new BoardInfo[0] : boardInfos;
		}

		#region IEnumerable<BoardInfo> Members
		public IEnumerator<BoardInfo> GetEnumerator()
		{
			foreach (var b in boardInfos)
				yield return b;
		}
		#endregion

		#region IEnumerable Members
		IEnumerator IEnumerable.GetEnumerator()
		{
			foreach (var b in boardInfos)
				yield return b;
		}
		#endregion
	}
}
