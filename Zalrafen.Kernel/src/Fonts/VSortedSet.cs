using System;
using System.Collections.Generic;

namespace Zalrafen.Fonts
{
	/// <summary>
	/// A set kept in the items' own order (IComparable); items that compare equal are stored once. Used as the
	/// event queue of the sweep-line intersection search.
	/// </summary>
	public class VSortedSet<T> : SortedSet<T> where T : IComparable<T>
	{
		/// <summary>
		/// Removes the smallest item and returns it.
		/// </summary>
		public T RemoveFirst()
		{
			if (Count == 0)
				throw new InvalidOperationException("The set is empty.");
			T first = Min;
			Remove(first);
			return first;
		}
	}
}
