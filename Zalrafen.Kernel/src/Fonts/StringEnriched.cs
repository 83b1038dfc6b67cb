/*
 * Holds a raw string with a default font index and colour, plus two optional lists of
 * per-character style ranges: one supplies a scale and the other a vertical offset. The list
 * constructor clones every range and sorts both lists with CompareByStart. The lookups then scan
 * each list from the end, so a later entry wins wherever ranges overlap. Equality compares text,
 * font index, ARGB colour and both lists item by item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;

namespace Zalrafen.Fonts
{
	/// <summary>
	/// Consolidate the RAW string and all its extra formatting properties
	/// </summary>
	internal class StringEnriched
	{
		internal Color DefaultColor = Color.Empty;
		internal List<CharStyleRangeScale> ScaleRanges;
		internal List<CharStyleRangeMulti> MultiRanges;
		internal string RawText = String.Empty;
		internal int DefaultFontIndex;

		/// <summary>
		/// Just a raw string, no extra formatting
		/// </summary>
		/// <param name="rawText"></param>
		internal StringEnriched( string rawText )
		{
			// A null string keeps RawText empty, and both range lists stay null.
			if( rawText != null ) RawText = rawText;
		}

		internal StringEnriched( List<CharStyleRangeScale> scaleRanges, List<CharStyleRangeMulti> multiRanges, string rawText )
		{
			if( scaleRanges != null )
			{
				ScaleRanges = new List<CharStyleRangeScale>( scaleRanges.Count );
				foreach( CharStyleRangeScale r in scaleRanges )
				{
					// Cloning means later edits to the caller's ranges cannot change this instance
					// or its sort order.
					ScaleRanges.Add( (CharStyleRangeScale)r.Clone() );
				}
			}

			if( multiRanges != null )
			{
				MultiRanges = new List<CharStyleRangeMulti>( multiRanges.Count );
				foreach( CharStyleRangeMulti r in multiRanges )
				{
					MultiRanges.Add( (CharStyleRangeMulti)r.Clone() );
				}
			}

			if( rawText != null ) RawText = rawText;

			Sort();
		}

		public override bool Equals( object obj )
		{
			StringEnriched o = obj as StringEnriched;
			if( o != null
			   && string.Equals( this.RawText, o.RawText )
			   && this.DefaultFontIndex == o.DefaultFontIndex
			   && this.DefaultColor.ToArgb() == o.DefaultColor.ToArgb()
			   && ListEquals<CharStyleRangeScale>( this.ScaleRanges, o.ScaleRanges )
			   && ListEquals<CharStyleRangeMulti>( this.MultiRanges, o.MultiRanges ) )
			{
				return true;
			}
			return false;
		}

		public override int GetHashCode()
		{
			// The range lists are left out of the hash; objects that are Equal still share these
			// three values, so their hashes match.
			int x = DefaultFontIndex + DefaultColor.ToArgb();
			if( RawText != null ) x += RawText.GetHashCode();
			return x;
		}

		/// <summary>
		/// Sorts all StyleRanges according to the start index
		/// </summary>
		private void Sort()
		{
			if( ScaleRanges != null && ScaleRanges.Count > 1 )
				ScaleRanges.Sort( CharStyleRangeBase.CompareByStart );

			if( MultiRanges != null && MultiRanges.Count > 1 )
				MultiRanges.Sort( CharStyleRangeBase.CompareByStart );
		}

		private static bool ListEquals<T>( List<T> l1, List<T> l2 )
		{
			if( l1 == null && l2 == null ) return true;
			// A null list and an empty list count as different.
			if( ( l1 == null && l2 != null ) || ( l1 != null && l2 == null ) ) return false;
			if( l1.Count != l2.Count ) return false;
			int l1c = l1.Count;
			for( int x = 0; x < l1c; x++ )
			{
				if( !l1[ x ].Equals( l2[ x ] ) ) return false;
			}
			return true;
		}

		internal float GetScaleAt( int charIndex )
		{
			if( ScaleRanges != null && ScaleRanges.Count > 0 )
			{
				int n = ScaleRanges.Count;

				// Scanning backwards lets the later of two covering ranges win: with [0..9] at
				// scale 2 followed by [3..5] at scale 0.5, index 4 yields 0.5.
				for( int i = n - 1; i >= 0; i-- )
				{
					if( ScaleRanges[ i ].InsideRange( charIndex ) )
						return ScaleRanges[ i ].Scale;
				}
			}

			// With no covering range, the neutral scale 1 applies.
			return 1.0f;
		}

		internal float GetYOffsetAt( int charIndex )
		{
			if( MultiRanges != null && MultiRanges.Count > 0 )
			{
				int n = MultiRanges.Count;

				for( int i = n - 1; i >= 0; i-- )
				{
					if( MultiRanges[ i ].InsideRange( charIndex ) )
						return MultiRanges[ i ].YOffset;
				}
			}

			return 0.0f;
		}

		/// <summary>
		/// Sets the covered part of the raw text on each ScaleRange and MultiRange, for debugging
		/// </summary>
		internal void DUMP()
		{
			if( ScaleRanges != null )
			{
				foreach( CharStyleRangeScale s in ScaleRanges )
				{
					// End is inclusive: Start 2 and End 4 take 3 characters.
					s.SetText( RawText.Substring( s.Start, ( s.End - s.Start ) + 1 ) );
				}
			}

			if( MultiRanges != null )
			{
				foreach( CharStyleRangeMulti m in MultiRanges )
				{
					m.SetText( RawText.Substring( m.Start, ( m.End - m.Start ) + 1 ) );
				}
			}
		}

	}

}
