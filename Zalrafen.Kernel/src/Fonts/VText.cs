#pragma warning disable 1591 // ignore missing xmldoc in public members

using System;
using System.Collections.Generic;
using System.ComponentModel;
using Zalrafen.Kernel.Sys;
using SlimDX;

namespace Zalrafen.Fonts
{
	/// <summary>
	/// Represents a String for rendering, which is a collection of display informations for each character in the string.
	/// </summary>
	/// <remarks>
	/// A VText object represents the result of the <see cref="VFont.TESS(System.String,Zalrafen.Kernel.Text.VWhiteSpace)">VFont.TESS</see> method.
	/// It mainly consists of an array of VChar: A VChar is an internal structure which contains all necessary information for rendering
	/// (glyph size, kerning, position ect.), but does not hold the glyph image itself. When it is calculated in "TESS" it also keeps trak
	/// of all pages of the VFont glyph atlases that will be used while rendering, but does not keep this informations on a per char basis.
	/// Instead it accumulates all atlas pages per VFont in a list ( one list per VFont ).
	/// </remarks>
	[Localizable( false )]
	public class VText : ICloneable
	{
		public struct Range
		{
			public int StartIndex;
			public int EndIndex;

			/// <summary>
			/// EndIndex is inclusive: StartIndex 2 and EndIndex 4 give Length 3.
			/// </summary>
			public int Length { get { return this.EndIndex - this.StartIndex + 1; } }

			public Range( int start, int end ) { this.StartIndex = start; this.EndIndex = end; }
		};

		internal AbsBoundingBoxType BBType = AbsBoundingBoxType.Rect;

		private VChar[] vChars;
		private int vCharCount;

		/// <summary>
		/// How many chars in the input string have been rendered
		/// </summary>
		private int consumedSourceChars;

		private List<VResFontMetrics> fontMetricsList;

		/// <summary>
		/// Contains an index range for each VChar -> to get the right FontMatrics
		/// </summary>
		private List<Range>[] fontIndexRanges;

		private bool sortedByFont;

		/// <summary>
		/// The lower left front corner of the Bounding Box containing 
		/// this VText in local 3D coordinates (resosition, rotation, scale)
		/// </summary>
		private Vector3 lowLeftFront;

		/// <summary>
		/// The upper right rear corner of the Bounding Box containing 
		/// this VText in local 3D coordinates (resosition, rotation, scale)
		/// </summary>
		private Vector3 upRightRear;

		internal bool BB_ZValueSet;

		private float followUpBaseline;

		/// <summary>
		/// True if this instance was creatd by TESS for rendering Text Elements
		/// </summary>
		private bool dynamic;

		private TextAttributes textAttribute;
		private VStringAlignment hAlign;
		private VerticalTextAlignment vAlign;

		private bool visible;
		private float textAlpha;

		private bool multiColored;
		private int charsInLongestLine;
		private int wordCount;
		private int lineCount;

		private int emojiCount;
		private int[] emojiIndices;

		public VText( VChar[] vChars, int vCharCount, int consumedChars, Vector3 lowLeftFront, Vector3 upRightRear, float followUpBase,
					 List<VResFontMetrics> fontMetricsList, TextAttributes attributes,
					 VStringAlignment hAlign, VerticalTextAlignment vAlign, int charsInLongestLine, int wordCount, int lineCount, 
					 bool checkColors, bool hasEmojis = false )
		{
			if( vChars != null && vChars.Length > 0 )
			{
				// Characters without any font metrics cannot be rendered, so a non-empty char
				// array needs at least one font.
				if( fontMetricsList == null || fontMetricsList.Count == 0 ) throw new ArgumentException( "The font list is empty" );
			}

			if( vCharCount < 0 ) throw new ArgumentException( "Total number of characters can´t be negative!", "vCharCount" );
			// vCharCount may be less than the array length, so the array can be reused as a
			// buffer; only the first vCharCount entries count.
			if( vChars != null && vCharCount > vChars.Length ) throw new ArgumentException( "Total number of characters is out of bounds!", "vCharCount" );

			this.vChars = vChars;

			if( this.vChars != null )
			{
				this.vCharCount = vCharCount;
			}
			else
			{
				this.vCharCount = 0;
			}

			this.consumedSourceChars = consumedChars;
			this.lowLeftFront = lowLeftFront;
			this.upRightRear = upRightRear;

			// The incoming baseline is multiplied by VFont.VFONT_CHAR_SIZE_REF;
			// MoveAllCharsVertical keeps the same scaled unit.
			this.followUpBaseline = followUpBase * VFont.VFONT_CHAR_SIZE_REF;
			this.fontMetricsList = fontMetricsList;
			this.textAttribute = attributes;
			this.hAlign = hAlign;
			this.vAlign = vAlign;

			this.visible = true;
			this.textAlpha = 1.0f;

			this.charsInLongestLine	= charsInLongestLine;
			this.wordCount			= wordCount;
			this.lineCount			= lineCount;

			// Emojis are searched before the font ranges are built, because CreateFontRanges needs
			// emojiCount to add the extra emoji range.
			if( hasEmojis ) this.SearchEmojis();

			// With one font and no emojis no ranges are built, and GetFontIndexRanges and
			// GetVCharsByFontIndex take their single-font shortcut instead.
			if( fontMetricsList.Count == 1 && !hasEmojis ) { this.sortedByFont = true; }
			else CreateFontRanges();

			if( checkColors ) this.multiColored = this.CheckMultiColor();
			else multiColored = false;
		}

		public VChar[] VChars
		{
			get { return vChars; }
			set
			{
				vChars = value;
				// The font ranges are rebuilt for the new characters when next read.
				sortedByFont = false;
				if( vChars != null )
				{
					// Assigning an array resets the count to its full length, dropping any smaller
					// count.
					vCharCount = vChars.Length;
				}
				else
				{
					vCharCount = 0;
				}
			}
		}

		/// <summary>
		/// A fresh array is built on each read, so writing into it does not change this text.
		/// </summary>
		public VChar[] Emojis
		{
			get
			{
				VChar[] result = new VChar[ this.emojiCount ];
				for( int i = 0; i < this.emojiCount; i++ )
				{
					result[ i ] = this.vChars[ this.emojiIndices[ i ] ];
				}
				return result;
			}
		}

		internal int VCharCount
		{
			get { return vCharCount; }
			set
			{
				// Throws when no array is set, because vChars.Length is read first.
				if( value < 0 || value > vChars.Length ) throw new ArgumentOutOfRangeException( "vCharCount", "Array length out of bounds" );
				vCharCount = value;
			}
		}

		internal int ConsumedSourceChars { get { return this.consumedSourceChars; } }
		public List<VResFontMetrics> FontList { get { return this.fontMetricsList; } }
		public int FontListCount { get { return this.fontMetricsList.Count; } }

		/// <summary>
		/// Retuns the lower left front corner (local coordinates) of an imaginary rectangle which bounds this text 
		/// </summary>
		internal Vector3 LowLeftFront { get { return lowLeftFront; } }

		internal void SetLowLeftFront( float x, float y, float z ) { this.lowLeftFront.X = x; this.lowLeftFront.Y = y; this.lowLeftFront.Z = z; }
		internal void SetLowLeftFront( Vector3 lowLeftFront ) { this.lowLeftFront = lowLeftFront; }

		/// <summary>
		/// Retuns the upper right rear corner (local coordinates) of an imaginary rectangle which bounds this text 
		/// </summary>
		internal Vector3 UpRightRear { get { return upRightRear; } }

		internal void SetUpRightRear( float x, float y, float z ) { this.upRightRear.X = x; this.upRightRear.Y = y; this.upRightRear.Z = z; }
		internal void SetUpRightRear( Vector3 upRightRear ) { this.upRightRear = upRightRear; }

		public float FollowUpBaseLine { get { return followUpBaseline; } }

		/// <summary>
		/// True if this instance was creatd by TESS for rendering Text Elements
		/// </summary>
		public bool Dynamic
		{
			get { return dynamic; }
			set { dynamic = value; }
		}

		public bool IsBidi { get { return ( this.textAttribute & TextAttributes.BiDi ) != 0; } }
		public bool IsRTL { get { return ( this.textAttribute & TextAttributes.RTL ) != 0; } }
		public bool IsComplex { get { return ( this.textAttribute & TextAttributes.Complex ) != 0; } }

		public VStringAlignment HAlign { get { return hAlign; } }
		public VerticalTextAlignment VAlign { get { return vAlign; } }

		public bool IsVisible { get { return this.visible; } set { this.visible = value; } }

		public float TextAlpha
		{
			get { return this.textAlpha; }
			set
			{
				if( value < 0.0f )
				{
					textAlpha = 0.0f;
				}
				else if( value > 1.0f )
				{
					textAlpha = 1.0f;
				}
				else
				{
					textAlpha = value;
				}
			}
		}

		public bool IsMultiColored { get { return this.multiColored; } }
		public int CharsInLongestLine { get { return this.charsInLongestLine; } }
		internal int WordCount { get { return this.wordCount; } }
		internal int EmojiCount { get { return this.emojiCount; } }

		#region ICloneable Members
		object ICloneable.Clone() { return this.Clone(); }

		public VText Clone()
		{
			List<VResFontMetrics> fontList = null;
			if( this.fontMetricsList != null )
			{
				// The font list and char array are shallow copies; VChar is a struct, so the chars
				// themselves are copied by value.
				fontList = new List<VResFontMetrics>( this.fontMetricsList );
			}

			VChar[] vChars = null;
			if( this.vChars != null )
			{
				vChars = (VChar[])this.vChars.Clone();
			}

			// checkColors is false because multiColored is copied straight afterwards rather than
			// being recalculated.
			VText newVText = new VText( vChars, this.vCharCount, this.consumedSourceChars, this.lowLeftFront, this.upRightRear,
										this.followUpBaseline, fontList, this.textAttribute,
										this.hAlign, this.vAlign, charsInLongestLine, wordCount, lineCount, false, this.emojiCount > 0 );
			newVText.followUpBaseline = this.followUpBaseline;
			newVText.BBType = this.BBType;
			newVText.dynamic = this.dynamic;
			newVText.visible = this.visible;
			newVText.textAlpha = this.textAlpha;
			newVText.multiColored = this.multiColored;
			newVText.SearchEmojis();
			return newVText;
		}

		/// <summary>
		/// Reuses the target's array and font list when the array is big enough, to avoid
		/// allocating; otherwise it falls back to a full Clone.
		/// </summary>
		public VText Clone( VText target )
		{
			if( target != null && target.vChars != null
				&& target.vChars.Length >= this.vCharCount )
			{
				// The target list is cleared and filled in place, so any other holder of that list
				// sees the new fonts; a target sharing this text's list keeps it as it is.
				if( target.fontMetricsList != this.fontMetricsList )
				{
					target.fontMetricsList.Clear();
					target.fontMetricsList.AddRange( this.fontMetricsList );
				}

				if( this.vChars != null )
				{
					System.Array.Copy( this.vChars, 0, target.vChars, 0, this.vCharCount );
				}
				else
				{
					target.vChars = null;
				}

				VText newVText = new VText( target.vChars, this.vCharCount, this.consumedSourceChars, this.lowLeftFront, this.upRightRear,
											this.followUpBaseline, target.fontMetricsList, this.textAttribute,
											this.hAlign, this.vAlign, charsInLongestLine, wordCount, lineCount, false, this.emojiCount > 0 );
				newVText.followUpBaseline = this.followUpBaseline;
				newVText.BBType = this.BBType;
				newVText.dynamic = this.dynamic;
				newVText.visible = this.visible;
				newVText.textAlpha = this.textAlpha;
				newVText.multiColored = this.multiColored;
				newVText.SearchEmojis();
				return newVText;
			}
			else
			{
				return this.Clone();
			}
		}

		#endregion

		/// <summary>
		/// Returns a copy of the struct; changes to it take effect only when assigned back through
		/// the setter.
		/// </summary>
		internal VChar this[ int index ]
		{
			get
			{
				if( index < 0 || index > vCharCount - 1 )
					throw new System.IndexOutOfRangeException( "VChar index out of bounds" );

				return vChars[ index ];
			}
			set
			{
				if( index < 0 || index > vCharCount - 1 )
					throw new System.IndexOutOfRangeException( "VChar index out of bounds" );

				vChars[ index ] = value;
			}
		}

		/// <summary>
		/// Collects the index ranges of the VChars per font index, so they may use different atlas textures
		/// </summary>
		public void CreateFontRanges()
		{
			if( !this.sortedByFont )
			{
				// One list per font, plus one more at the end for emojis when there are any.
				int rangeCount = this.fontMetricsList.Count + ( this.emojiCount > 0 ? 1 : 0 );
				this.fontIndexRanges = new List<Range>[ rangeCount ];
				if( rangeCount == 1 )
				{
					this.fontIndexRanges[ 0 ] = new List<Range>();
					this.fontIndexRanges[ 0 ].Add( new Range( 0, this.vCharCount - 1 ) );
					this.sortedByFont = true;
					return;
				}

				for( int i = 0; i < rangeCount; i++ )
				{
					this.fontIndexRanges[ i ] = new List<Range>();
				}

				// Each pass takes one run of consecutive chars with the same font index; fonts AAB
				// A yield ranges 0..1 and 3..3 for A and 2..2 for B.
				for( int range = 0, i = 0; i < this.vCharCount; )
				{
					range = i;
					int fontIndex = this.vChars[ i++ ].FontIndex;
					for( ; i < this.vCharCount && this.vChars[ i ].FontIndex == fontIndex; i++ ) { ; }

					// A negative font index marks an emoji run, which goes into the last list.
					if( fontIndex > -1 ) this.fontIndexRanges[ fontIndex ].Add( new Range( range, i - 1 ) );
					else this.fontIndexRanges[ rangeCount - 1 ].Add( new Range( range, i - 1 ) );
				}
				this.sortedByFont = true;
			}
		}

		/// <summary>
		/// Returns all Ranges of VChar indices which uses this fontIndex
		/// </summary>
		public Range[] GetFontIndexRanges( int fontIndex )
		{
			// With a single font and no emojis the whole text is one range whatever fontIndex is
			// asked for; with vCharCount 0 that range is 0..-1, Length 0.
			if( this.fontMetricsList.Count == 1 && this.emojiCount == 0 )
			{
				return new Range[] { new Range( 0, this.vCharCount - 1 ) };
			}

			// The emoji list at index fontMetricsList.Count cannot be reached here, and indices
			// past the fonts give null.
			CreateFontRanges();
			if( fontIndex < this.fontMetricsList.Count )
			{
				return this.fontIndexRanges[ fontIndex ].ToArray();
			}

			return null;
		}

		/// <summary>
		/// Returns all VChars which use this fontIndex
		/// </summary>
		public VChar[] GetVCharsByFontIndex( int fontIndex )
		{
			// A font index outside the list, or an empty text, gives null rather than an empty
			// array.
			if( fontIndex < 0 || fontIndex >= this.fontMetricsList.Count || this.vCharCount == 0 ) return null;

			VChar[] result = null;
			if( fontMetricsList.Count == 1 && this.emojiCount == 0 )
			{
				result = new VChar[ this.vCharCount ];
				Array.Copy( this.vChars, 0, result, 0, this.vCharCount );
			}
			else
			{
				CreateFontRanges();
				List<Range> fontRanges = this.fontIndexRanges[ fontIndex ];

				int sum = 0;
				int r = 0;
				// The total is counted first so that the result is allocated once at its exact
				// size.
				foreach( Range range in fontRanges ) { sum += range.Length; }
				result = new VChar[ sum ];
				foreach( Range range in fontRanges )
				{
					for( int i = range.StartIndex, end = range.EndIndex; i <= end; i++ )
					{
						result[ r++ ] = this.vChars[ i ];
					}
				}
			}
			return result;
		}

		internal void ClearEmojis()
		{
			this.emojiCount = 0;
			this.emojiIndices = null;
		}

		internal void SearchEmojis()
		{
			List<int> list = new List<int>();
			for( int i = 0; i < this.vCharCount; i++ ) { if( this.vChars[i].IsEmoji ) list.Add( i ); }
			this.emojiCount = list.Count;
			this.emojiIndices = list.ToArray();
		}

		//
		// Manipulator methods mainly used for Aligning Text
		//

		internal void MoveAllCharsVertical( float dy )
		{
			if( this.vChars == null || this.vCharCount == 0 || dy == 0 ) return; 

			for( int i = 0; i < this.vCharCount; i++ )
			{
				vChars[i].MovePositionY( dy );
			}

			this.lowLeftFront.Y += dy;
			this.upRightRear.Y += dy;
			// The baseline is kept in VFONT_CHAR_SIZE_REF units, so the move is scaled the same
			// way as in the constructor.
			this.followUpBaseline += dy * VFont.VFONT_CHAR_SIZE_REF;
		}

		/// <summary>
		/// Hard core BIDI support:
		/// if every line needs to be aligned right by the y-position of a specific glyph
		/// </summary>
		/// <param name="alignGlyph">Glyph used for alignment</param>
		internal void AlignCharsToGlyph( ushort alignGlyph )
		{
			// lineCount must cover every char's Line value, or indexing pos by Line throws.
			List<List<int>> pos = new List<List<int>>( lineCount );					// all char indices for each line
			for( int i = 0; i < this.lineCount; i++) { pos.Add( new List<int>() ); }

			List<int> glyphOrigins = new List<int>( lineCount );					// x-indices of given align glyph for each line
			for( int i = 0; i < this.lineCount; i++ ) { glyphOrigins.Add( -1 ); }
			
			int n = 0;
			// Walks only the first vCharCount entries of the array.
			for( int j = 0; j < this.vCharCount; j++ )
			{
				VChar c = vChars[ j ];
				pos[ c.Line ].Add( n );
				// Only the first matching glyph of each line is used as its anchor.
				if( c.Character == alignGlyph && glyphOrigins[ c.Line ] == -1 )
					glyphOrigins[ c.Line ] = n;
				n++;
			}

			for( int i = 0; i < lineCount; i++ )
			{
				List<int> indices = pos[ i ];
				if( glyphOrigins[ i ] != -1 )
				{
					// Moves the line so the horizontal centre of the anchor glyph lands on x = 0;
					// a glyph at x 40 with WidthB 10 gives dx = -45. Lines without the glyph stay
					// put.
					float dx = -1.0f * ( vChars[ glyphOrigins[ i ] ].Transformation.M41 + vChars[ glyphOrigins[ i ] ].WidthB / 2.0f );
					foreach( int k in indices )
						vChars[ k ].MovePositionX( dx );
				}
			}

			// just to put new bounding properties ( after moving chars around )
			CalculateTextBoundingsX();
		}

		private void CalculateTextBoundingsX()
		{
			float totalXMin = float.MaxValue;
			float totalXMax = float.MinValue;

			for( int i = 0; i < vCharCount; i++ )
			{
				VChar c = vChars[ i ];
				float charXMin = c.Transformation.M41;
				// This uses the full Width (widthA + widthBC) measured from the char's x position.
				float charXMax = c.Width;		// DX

				if( charXMin < totalXMin ) totalXMin = charXMin;
				if( charXMin + charXMax > totalXMax ) totalXMax = charXMin + charXMax;
			}

			// An empty text collapses the whole box to the origin, including Y and Z, while
			// otherwise only X is updated.
			if( this.vCharCount == 0 )
			{
				this.lowLeftFront = new Vector3( 0.0f, 0.0f, 0.0f );
				this.upRightRear = new Vector3( 0.0f, 0.0f, 0.0f );
			}
			else
			{
				this.lowLeftFront.X = totalXMin;
				this.upRightRear.X = totalXMax;
			}
		}

		public float GetAscent( int fontIndex )
		{
			if( fontIndex < 0 || fontIndex >= this.fontMetricsList.Count ) return 0.0f;
			return this.fontMetricsList[ fontIndex ].FontMetrics.BaselineDW;
		}

		public float GetDescent( int fontIndex )
		{
			if( fontIndex < 0 || fontIndex >= this.fontMetricsList.Count ) return 0.0f;
			return fontMetricsList[ fontIndex ].FontMetrics.DescentDW;
		}

		private bool CheckMultiColor()
		{
			if( vChars == null || vCharCount == 0 ) return false;

			for( int i = 0; i < this.vCharCount; i++ )
			{
				if( vChars[ i ].HasColor ) return true;
			}
			return false;
		}

		/// <summary>
		/// The text-wide alpha is checked first; after that any of the first vCharCount chars below
		/// full alpha counts.
		/// </summary>
		public bool HasAlpha()
		{
			if( this.textAlpha < 1f ) return true;

			for( int i = 0; i < this.vCharCount; i++ ) { if( this.vChars[ i ].Alpha < 1f ) return true; }
			return false;
		}
	}
}

#pragma warning restore 1591 // ignore missing xmldoc in public members
