/*
 * Describes inclusive character ranges of a text that each carry one style (a font index, a scale,
 * or a combined color, vertical offset and font) and can give DirectWrite a drawing effect for
 * their span. A range is created with only a start index, and SetEnd must run before IsValid or
 * GetTextRange give a usable span. Each subclass adds its own value to equality, hashing and
 * cloning. The base class handles sorting, overlap tests and disposing any held effect.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;

using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.DirectWrite;
using SharpDX.Mathematics.Interop;

using FontStyle = SharpDX.DirectWrite.FontStyle;
using Color = System.Drawing.Color;

namespace Zalrafen.Fonts
{
	#region internal class CharStyleRangeBase

	internal abstract class CharStyleRangeBase : IDisposable, ICloneable
	{
		internal string ID;
		internal string _ElementTag;
		protected string _Text;
		/// <summary>
		/// Holds the effect that Dispose releases; only the combined-style subclass caches into it,
		/// and clones share the same instance.
		/// </summary>
		protected SharpDX.ComObject effect;

		public abstract ComObject GetDrawingEffect();
		public abstract object Clone();

		/// <summary>
		/// Inclusive start index.
		/// </summary>
		internal int Start = -1;

		/// <summary>
		/// Inclusive endindex.
		/// </summary>
		internal int End = -1;

		/// <summary>
		/// Counts both ends because End is inclusive: Start 2 and End 5 give 4.
		/// </summary>
		internal int Length
		{
			get { return End - Start + 1; }
		}

		internal CharStyleRangeBase(int start, string elementTag = null)
		{
			Start = start;
			_ElementTag = elementTag;
		}

		/// <summary>
		/// Rejects an end before Start, so a one-character range has End equal to Start.
		/// </summary>
		internal void SetEnd(int end)
		{
			if (end < Start)
				throw new ArgumentException("end value below Start value!");
			End = end;
		}

		internal void SetText(string text)
		{
			_Text = text;
		}

		internal void SetElementTag(string tag)
		{
			_ElementTag = tag;
		}

		internal bool IsValid()
		{
			return Start >= 0 && End >= 0 && Start <= End;
		}

		/// <summary>
		/// Converts the inclusive pair into the start-and-length form DirectWrite takes, so [3,7]
		/// becomes start 3, length 5.
		/// </summary>
		internal TextRange GetTextRange()
		{
			return new TextRange(Start, Length);
		}

		/// <summary>
		/// Yields false when either range is null; otherwise it compares the starts, and each End
		/// is tested with strict less-than.
		/// </summary>
		internal static bool HaveOverlapRange(CharStyleRangeBase r1, CharStyleRangeBase r2)
		{
			if (r1 == null || r2 == null)
				return false;
			return (r1.Start <= r2.Start && r2.Start < r1.End) || (r2.Start >= r1.Start && r1.Start < r2.End);
		}

		internal bool InsideRange(int charIndex)
		{
			return Start <= charIndex && charIndex <= End;
		}

		/// <summary>
		/// Orders null first, then by ascending Start; on equal starts the larger End comes first,
		/// so [2,9] sorts before [2,4].
		/// </summary>
		internal static int CompareByStart(CharStyleRangeBase csr1, CharStyleRangeBase csr2)
		{
			if (csr1 == null)
			{
				if (csr2 == null)
					return 0;
				return -1;
			}
			else if (csr2 == null)
			{
				return 1;
			}
			int val = csr1.Start.CompareTo(csr2.Start);
			if (val == 0)
				return csr2.End.CompareTo(csr1.End);
			return val;
		}

		public override bool Equals(object obj)
		{
			var csr = obj as CharStyleRangeBase;
			if (csr != null)
			{
				if (this.Start == csr.Start && this.End == csr.End)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Combines the two bounds arithmetically, so [3,7] hashes to 703; ranges that are equal
		/// under Equals always hash alike.
		/// </summary>
		public override int GetHashCode()
		{
			return this.Start + 100 * this.End;
		}

		public override string ToString()
		{
			return string.Format("{0} [{1} - {2}] : {3}", ID, Start, End, _Text);
		}

		#region IDisposable Members

		/// <summary>
		/// Releases a held effect and clears the field, so a second call does nothing.
		/// </summary>
		public void Dispose()
		{
			if (this.effect != null)
				this.effect.Dispose();
			this.effect = null;
		}

		#endregion

	}

	#endregion

	#region internal class CharStyleRangeFont

	internal class CharStyleRangeFont : CharStyleRangeBase
	{
		internal int FontIndex;

		internal CharStyleRangeFont(int start, int fontIndex, int end = -1, string id = null)
			: base(start, null)
		{
			FontIndex = fontIndex;
			this.ID = id;
			if (end >= 0)
				SetEnd(end);
		}

		/// <summary>
		/// Builds a new effect on every call instead of caching it in the effect field.
		/// </summary>
		public override ComObject GetDrawingEffect()
		{
			return new FontRangeEffect(this.FontIndex);
		}

		public override bool Equals(object obj)
		{
			var csr = obj as CharStyleRangeFont;
			if (csr != null)
			{
				if (csr.FontIndex == this.FontIndex && base.Equals(csr))
				{
					return true;
				}
			}
			return false;
		}

		public override int GetHashCode()
		{
			return base.GetHashCode() + FontIndex * 10000;
		}

		public override object Clone()
		{
			// The copy refers to the same effect object as the original rather than a new one.
			var other = new CharStyleRangeFont(this.Start, this.FontIndex, this.End, this.ID);
			other._ElementTag = _ElementTag;
			other._Text = _Text;
			other.effect = effect;
			return other;
		}
	}

	#endregion internal class CharStyleRangeFont

	#region internal class CharStyleRangeScale

	internal class CharStyleRangeScale : CharStyleRangeBase
	{
		internal float Scale;

		internal CharStyleRangeScale(int start, float scale, int end = -1, string id = null)
			: base(start, null)
		{
			Scale = scale;
			this.ID = id;
			if (end >= 0)
				SetEnd(end);
		}

		/// <summary>
		/// Returns null because a scale range carries no drawing effect.
		/// </summary>
		public override ComObject GetDrawingEffect()
		{
			return null;
		}

		public override bool Equals(object obj)
		{
			var csr = obj as CharStyleRangeScale;
			if (csr != null)
			{
				if (csr.Scale == this.Scale && base.Equals(csr))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// The cast applies before the multiply, so Scale 1.5 adds 1 * 10000.
		/// </summary>
		public override int GetHashCode()
		{
			return base.GetHashCode() + (int)Scale * 10000;
		}

		public override object Clone()
		{
			var other = new CharStyleRangeScale(this.Start, this.Scale, this.End, this.ID);
			other._ElementTag = _ElementTag;
			other._Text = _Text;
			other.effect = this.effect;
			return other;
		}
	}

	#endregion internal class CharStyleRangeScale

	#region internal class CharStyleRangeMulti

	internal class CharStyleRangeMulti : CharStyleRangeBase
	{
		internal float YOffset;
		internal Color Color;
		internal int FontIndex;

		internal CharStyleRangeMulti(int start, Color color, float yOffset, int fontIndex, int end, string id)
			: base(start, null)
		{
			Color = color;
			YOffset = yOffset;
			FontIndex = fontIndex;
			this.ID = id;
			if (end >= 0)
				SetEnd(end);
		}

		/// <summary>
		/// Creates the effect on first use and returns the same cached instance afterwards; Dispose
		/// releases it.
		/// </summary>
		public override ComObject GetDrawingEffect()
		{
			if (this.effect == null)
				this.effect = new MultiDrawingEffect(Color, YOffset, FontIndex);
			return this.effect;
		}

		/// <summary>
		/// Compares YOffset, the ARGB value of Color and the bounds; FontIndex takes no part in
		/// equality.
		/// </summary>
		public override bool Equals(object obj)
		{
			var csr = obj as CharStyleRangeMulti;
			if (csr != null)
			{
				if (csr.YOffset == this.YOffset && csr.Color.ToArgb() == this.Color.ToArgb() && base.Equals(csr))
				{
					return true;
				}
			}
			return false;
		}

		public override int GetHashCode()
		{
			return base.GetHashCode() + Color.ToArgb() + (int)YOffset * 1000;
		}

		public override object Clone()
		{
			var other = new CharStyleRangeMulti(this.Start, this.Color, this.YOffset, this.FontIndex, this.End, this.ID);
			other._ElementTag = _ElementTag;
			other._Text = _Text;
			other.effect = this.effect;
			return other;
		}
	}

	#endregion internal class CharStyleRangeMulti
}
