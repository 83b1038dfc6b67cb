/*
 * Keeps an insertion-ordered set of VExternalCollection references in an ArrayList, ignoring nulls
 * and skipping items already present; enumeration walks the list directly.
 */
namespace Zalrafen.Kernel.CModel {
	using System;
	using System.Collections;

	public class VExternalCollectionCollection : IEnumerable {
		ArrayList				list = new ArrayList ();

		public VExternalCollectionCollection () {
		}

		public void Add (VExternalCollection ext) {
			// The duplicate check goes through ArrayList.Contains, so it uses the item's Equals.
			if (ext != null && !list.Contains (ext))
				list.Add (ext);
		}

		public void Remove (VExternalCollection ext) {
			if (ext != null)
				list.Remove (ext);
		}

		public void Clear () {
			list.Clear ();
		}

		public int Count { get { return list.Count; } }

		public IEnumerator GetEnumerator () {
			return list.GetEnumerator ();
		}

	}
}
