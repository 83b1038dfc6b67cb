#pragma warning disable 1591 // ignore missing xmldoc in public members
using System;
using System.ComponentModel;
using SM = System.Math;
using System.Drawing;
using SlimDX;


namespace Zalrafen.Fonts
{
	/// <summary>
	/// A VChar is an internal structure which contains all necessary information for rendering
	/// (x/y position, position of the glyphs in the glyph atlas..), but does not hold the glyph image itself.
	/// </summary>
	[Localizable( false )]
	public struct VChar
	{
		/// <summary>
		/// Unicode which corresponds to this char
		/// </summary>
		internal char Character;

		/// <summary>
		/// width of "B" part.
		/// by using this seperation, it is possible to have an individual
		/// overlap for each glyph pair ( [left.C] + [right.B] )
		/// </summary>
		private float widthB;

		/// <summary>
		/// width of "C" part
		/// </summary>
		private float widthBC;

		/// <summary>
		/// Computed width of glyph = widthA + widthBC
		/// </summary>
		private float width;
		/// <summary>
		/// widthA is the advance to the next char origin; width is widthA plus widthBC.
		/// </summary>
		private float widthA;
		private float kernToLast;

		/// <summary>
		/// The distance between the baselines between two lines.
		/// If we render a string with several lines, the BaseLineDistance of all Chars
		/// of the first line are 0.0f.
		/// </summary>
		private float baseToBase;

		private Vector3 origin;

		private int fontIndex;
		private int line;
		private int charInLineIndex;

		internal Matrix Transformation;

		private Color4 foreColor;
		private bool hasColor;
		private float alpha;
		private bool visible;
		private bool isEmoji;

		public VChar( ushort glyph, int fontIndex, float widthA, float widthB, float widthBC, float kerning, float baseToBase,
					  Color foreColor, int line, int charInLineIndex, Matrix transformation, bool isEmoji = false )
		{
			// Emojis may carry a negative font index; VText.CreateFontRanges files those into the
			// extra last range list.
			if( !isEmoji && fontIndex < 0 ) throw new ArgumentException( "Font index must be greater or equal zero!", "fontIndex" );
			if( line < 0 ) throw new ArgumentException( "Line index must be greater or equal zero!", "line" );

			this.Character = (char)glyph;
			this.fontIndex = fontIndex;
			this.line = line;
			this.charInLineIndex = charInLineIndex;
			this.widthA = widthA;
			this.widthB = widthB;
			this.widthBC = widthBC;
			// Worked example: widthA 10 and widthBC 2 give width 12.
			this.width = this.widthA + this.widthBC;
			this.kernToLast = kerning;
			this.baseToBase = baseToBase;
			// The origin is the translation row of the matrix captured at construction; later
			// SetPosition and MovePosition calls change Transformation but not Origin.
			this.origin = new Vector3( transformation.M41, transformation.M42, transformation.M43 );
			this.Transformation = transformation;
			this.visible = true;
			this.alpha = 1.0f;
			// Color.Empty means no own colour, so the char falls back to white and HasColor stays
			// false; CheckMultiColor relies on this flag.
			if( foreColor != System.Drawing.Color.Empty )
			{
				// Like the other constructor, alpha is taken from the colour.
				this.foreColor = new Color4( foreColor );
				this.alpha = foreColor.A / 255.0f;
				this.hasColor = true;
			}
			else
			{
				this.foreColor = WHITE;
				this.hasColor = false;
			}
			this.isEmoji = isEmoji;
		}

		/// <summary>
		/// This overload is used for charCodes which represent some control characters (CR,BS..)
		/// </summary>
		public VChar( ushort glyph, int fontIndex, float widthB, float widthBC, float baseToBase, Color foreColor, int line,
					  int charInLineIndex, Matrix transformation, bool isEmoji = false )
		{
			if( !isEmoji && fontIndex < 0 ) throw new ArgumentException( "Font index must be greater or equal zero!", "fontIndex" );
			if( line < 0 ) throw new ArgumentException( "Line index must be greater or equal zero!", "line" );

			this.Character = (char)glyph;
			this.fontIndex = fontIndex;
			this.line = line;
			this.charInLineIndex = charInLineIndex;
			this.widthA = 0.0f;
			this.widthB = widthB;
			this.widthBC = widthBC;
			this.width = this.widthA + this.widthBC;
			this.kernToLast = 0.0f;
			this.baseToBase = baseToBase;
			this.origin = new Vector3( transformation.M41, transformation.M42, transformation.M43 );
			this.Transformation = transformation;
			this.visible = true;
			this.alpha = 1.0f;
			if( foreColor != System.Drawing.Color.Empty )
			{
				this.foreColor = new Color4( foreColor );
				// Alpha 128 gives 128 / 255, about 0.5.
				this.alpha = foreColor.A / 255.0f;	// SlimDX color4 is initialized with constructor Color4( Color color )  => alpha is just ignored, but not calculated from 'color'
				this.hasColor = true;
			}
			else
			{
				this.foreColor = WHITE;
				this.hasColor = false;
			}
			this.isEmoji = isEmoji;
		}

		/// <summary>
		/// The width of the VChar = widthA + widthBC.
		/// </summary>
		public float Width
		{
			get { return width; }

			set
			{
				// Setting a negative width throws ArgumentException, while the constructors accept
				// any sum.
				if( value < 0 )
				{
					throw new ArgumentException( "VChar width can´t be less zero!" );
				}
				width = value;
			}
		}

		/// <summary>
		/// The width advancement to correctly position the next char 
		/// in AbstractGPText.OnRender()
		/// </summary>
		public float WidthA
		{
			get { return widthA; }
			set { widthA = value; }
		}

		/// <summary>
		/// The width glyph
		/// </summary>
		public float WidthB
		{
			get { return widthB; }
		}

		/// <summary>
		/// The 'right side bearing'. Width left of the next char origin
		/// </summary>
		public float WidthBC
		{
			get { return widthBC; }
		}

		public float KernToLast
		{
			get { return kernToLast; }
		}

		/// <summary>
		/// The height advance.
		/// </summary>
		public float BaseToBase
		{
			get { return baseToBase; }
			set { this.baseToBase = value; }
		}

		public int FontIndex
		{
			get { return fontIndex; }
		}

		public int Line
		{
			get { return line; }
		}

		public int CharInLineIndex
		{
			get { return charInLineIndex; }
		}

		public SlimDX.Vector3 Origin
		{
			get { return origin; }
		}

		public bool HasColor
		{
			get { return hasColor; }
		}

		public Color4 Color
		{
			get { return foreColor; }
			set
			{
				foreColor = value;
			}
		}

		public float Alpha
		{
			get
			{
				return alpha;
			}

			set
			{
				// Zero or less also hides the char; values above 1 clamp to 1, and any positive
				// value makes it visible again.
				if( value <= 0.0f )
				{
					alpha = 0.0f;
					visible = false;
				}
				else if( value > 1.0f )
				{
					alpha = 1.0f;
					visible = true;
				}
				else
				{
					alpha = value;
					visible = true;
				}
			}
		}

		public bool IsVisible
		{
			get { return visible; }
		}

		public bool IsEmoji
		{
			get { return isEmoji; }
		}

		/// <summary>
		/// Changing these fields writes into this struct, so when it is read through a copy, such
		/// as the VText indexer, the move is lost unless the copy is stored back.
		/// </summary>
		public void SetPosition( float x, float y, float z )
		{
			Transformation.M41 = x;
			Transformation.M42 = y;
			Transformation.M43 = z;
		}

		public void SetPositionX( float x )
		{
			Transformation.M41 = x;
		}

		public void SetPositionY( float y )
		{
			Transformation.M42 = y;
		}

		public void SetPositionZ( float z )
		{
			Transformation.M43 = z;
		}

		public void MovePosition( float dx, float dy, float dz )
		{
			Transformation.M41 += dx;
			Transformation.M42 += dy;
			Transformation.M43 += dz;
		}

		public void MovePositionX( float dx )
		{
			Transformation.M41 += dx;
		}

		public void MovePositionY( float dy )
		{
			Transformation.M42 += dy;
		}

		public void MovePositionZ( float dz )
		{
			Transformation.M43 += dz;
		}

		/// <summary>
		/// The high byte of the char code is x and the low byte is y; 0x0305 gives x 3 and y 5.
		/// </summary>
		public void GetEmojiXYMapping( out int x, out int y )
		{
			x = (int)Character >> 8;
			y = (int)Character & 0xff;
		}

		public override string ToString()
		{
			if( !isEmoji )
			{
				return String.Format( "{0} ({1}) [{2} , {3}] (A:{4} B:{5} BC:{6})", 
					Character, (ushort)Character, origin.X, origin.Y, this.WidthA, this.WidthB, this.widthBC );
			}
			else
			{
				return String.Format( "{0} <{1}> [{2} , {3}] (A:{4} B:{5} BC:{6}) {7}",
					Character, (ushort)Character, origin.X, origin.Y, this.WidthA, this.WidthB, this.widthBC, " :) " );
			}
		}

		/// <summary>
		/// Static, so the no-colour branch of every constructor reuses one shared value.
		/// </summary>
		private static Color4 WHITE = new Color4( System.Drawing.Color.White );

	}
}

#pragma warning restore 1591 // ignore missing xmldoc in public members
