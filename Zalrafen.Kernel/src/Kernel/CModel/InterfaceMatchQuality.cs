/*
 * Holds three 16-bit counts (matches, non-matches and total), exposes them as ints, and derives a
 * match ratio and emptiness tests from them; Empty is the all-zero default value.
 */
using System.Runtime.InteropServices;

namespace Zalrafen.Kernel.CModel
{
	[StructLayout(LayoutKind.Sequential)]
	public struct InterfaceMatchQuality
	{
		private ushort matches;
		private ushort nomatches;
		private ushort count;

		public int Matches
		{
			get { return matches; }
		}

		public int NoMatches
		{
			get { return nomatches; }
		}

		public int Count
		{
			get { return count; }
		}

		/// <summary>
		/// Matches divided by Count, so 3 of 4 gives 0.75; a zero count yields 0 instead of
		/// dividing.
		/// </summary>
		public float MatchQuality
		{
			get
			{
				if (count == 0) return 0;
				return (float)matches / count;
			}
		}

		public bool AnyMatch
		{
			get
			{
				if (count > 0) return matches > 0;
				else return false;
			}
		}

		public bool IsEmpty
		{
			get
			{
				// NoMatches plays no part here; only a zero count with zero matches counts as
				// empty.
				if (count == 0) return matches == 0;
				else return false;
			}
		}

		public InterfaceMatchQuality(ushort matches, ushort nomatches, ushort count)
		{
			this.matches = matches;
			this.nomatches = nomatches;
			this.count = count;
		}

		public static InterfaceMatchQuality Empty = new InterfaceMatchQuality();

	}
}
