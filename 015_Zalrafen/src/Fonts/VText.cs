using System;
using System.Collections;
using System.Drawing;

using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

using Zalrafen.Kernel.Sys;
using Zalrafen.Text;

namespace Zalrafen.Fonts
{	
	/// <summary>
	/// Identifies a font by family and style and carries the ascent and descent used for line
	/// metrics.
	/// </summary>
	public struct VFontID
	{
		private FontFamily			fontFamily;
		private FontStyle				fontStyle;
		private float						ascent;
		private float						descent;

		public VFontID(FontFamily fontFamily, FontStyle fontStyle, float ascent, float descent)
		{
			this.fontFamily = fontFamily;
			this.fontStyle = fontStyle;
			this.ascent = ascent;
			this.descent = descent;
		}

		public System.Drawing.FontFamily FontFamily
		{
			get { return fontFamily; }
		}

		public System.Drawing.FontStyle FontStyle
		{
			get { return fontStyle; }
		}

		public float Ascent
		{
			get { return ascent; }
		}

		public float Descent
		{
			get { return descent; }
		}
	}

	public struct VChar
	{
		#region "7.0" previous/original members

		private char					character;
		private int						fontIndex;			// reference to font
		private int						line;						// position
		private int						charInLineIndex;// char in line position

		private float					baseline;				// from baseline (origin)
		private float					baseToBase;			// to base of next line
		private float					size;						// Horizontal or vertical, depending on count set by custom size call.
		private float					width;
		private float					widthA;					// A - pre spacing
		private float					widthB;					// B - glyph width
		private float					widthBC;				// B + C: glyphwith + const. spacing
		private float					kernToLast;			// true spacing to last char [(d3dxMatrix.m11 - (D3DXGLYPHMETRICSFLOAT.outlineColum - 1)) * textSize]
		private float					depth;					// for linear vs. log font rendering
		#endregion


		#region "8.0" new members

		private Vector3				origin;					// position in space

		private	Matrix				transformation; // pos within text

		private ColorValue   foreColor;       // fore color for embed-letter rendering

		private float        alpha;				// 0= invisible, 1 = opaque ([0,1]-clamped!)

		private bool         visible;       // replaces *m22 > 0 checks, treats neg alpha as invisible

		#endregion


		private static ColorValue WHITE = ColorValue.FromColor(System.Drawing.Color.White);



		#region "7.0" properties

		public char Character
		{ get { return character; }
		}

		public float Size
		{	get { return this.size; }
			set { 
        // Negative sizes are rejected. Zero is allowed.
        if (value < 0.0f) throw new System.ArgumentException(
          "VChar size can´t be less zero!");
        this.size = value; 
      }
		}

		public float Width
		{	get { return this.width; }
			set { 
        if (value < 0.0f) throw new System.ArgumentException(
          "VChar width can´t be less zero!");
        this.width = value; 
      }
		}

		public float WidthA
		{	get { return this.widthA; }
		}

		public float WidthB
		{	get { return this.widthB; }
		}

		public float WidthBC
		{	get { return this.widthBC; }
		}

		public float KernToLast
		{	get { return this.kernToLast; }
		}

		public float Height
		{	get { return this.baseToBase; }
		}

		public float Depth
		{	get { return this.depth; }
		}

		public float Baseline
		{	get { return this.baseline; }
			set { this.baseline = value; }
		}

		public float BaseToBase
		{	get { return this.baseToBase; }
			set { this.baseToBase = value; }
		}
		
		public int FontIndex
		{ get { return this.fontIndex; }
		}

		public int Line
		{ get { return this.line; }
		}

		public int CharInLineIndex
		{ get { return this.charInLineIndex; }
		}
		#endregion


		#region "8.0" properties

		///<summary>upper left corner in scene pos</summary>
		public Vector3 Origin
		{	get { return origin; }
		}
		
		///<summary>The transformation matrix describes the char position.</summary>
		public Matrix Transformation
		{ get { return this.transformation; }
			set { this.transformation = value; }
		}

		///<summary>color of the rendered char</summary>
		public ColorValue Color
		{	get { return this.foreColor; }
			set { this.foreColor = value; }
		}

		///<summary>The alpha value describes the transparency of the rendered letter.</summary>
		///<remarks>0. = invisible letter, 1. = opaque letter. values outside [0., 1.] are clipped.</remarks>
		public float Alpha
		{	get { return this.alpha; }
			// Zero or a negative value hides the character. Any value above 0 makes it visible,
			// with values over 1 clamped to opaque. For example, 1.5 is stored as 1 and -0.2 as 0.
			set { 
				if (value <= 0.0f)
				{
					alpha = 0f; visible = false; 
				}
				else if (value > 1.0f)
				{
					alpha = 1f; visible = true;
				}
				else
				{ 
					alpha = value; visible = true;
				}
			}
		}

		///<summary>checks if a VChar is rendered visibly</summary>
		public bool IsVisible
		{ get { return this.visible; }
		}
		#endregion



		///<summary>
		///sets char position within text in 3D space 
		///<param name="x">x-coordinate</param>
		///<param name="y">y-coordinate</param>
		///<param name="z">z-coordinate</param>
		///</summary>
		public void SetPosition(float x, float y, float z)
		{
			// M41, M42 and M43 form the translation row of the Direct3D matrix. Only they change,
			// so any rotation or scale set in the matrix is kept.
			this.transformation.M41 = x;
			this.transformation.M42 = y;
			this.transformation.M43 = z;
		}


		///<summary>
		///sets char position within text X in 3D space 
		///<param name="x">x-coordinate</param>
		///</summary>
		public void SetPositionX(float x)
		{
			this.transformation.M41 = x;
		}


		///<summary>
		///sets char position within text Y in 3D space 
		///<param name="y">y-coordinate</param>
		///</summary>
		public void SetPositionY(float y)
		{
			this.transformation.M42 = y;
		}


		///<summary>
		///sets char position within text Z in 3D space 
		///<param name="z">z-coordinate</param>
		///</summary>
		public void SetPositionZ(float z)
		{
			this.transformation.M43 = z;
		}


		///<summary>
		///moves char position within text in 3D space 
		///<param name="dx">dx-coordinate</param>
		///<param name="dy">dy-coordinate</param>
		///<param name="dz">dz-coordinate</param>
		///</summary>
		public void MovePosition(float dx, float dy, float dz)
		{
			// Adds to the current translation instead of replacing it, so repeated calls add up.
			this.transformation.M41 += dx;
			this.transformation.M42 += dy;
			this.transformation.M43 += dz;
		}


		///<summary>
		///moves char position within text X in 3D space 
		///<param name="dx">dx-coordinate</param>
		///</summary>
		public void MovePositionX(float dx)
		{
			this.transformation.M41 += dx;
		}


		///<summary>
		///moves char position within text Y in 3D space 
		///<param name="dy">dy-coordinate</param>
		///</summary>
		public void MovePositionY(float dy)
		{
			this.transformation.M42 += dy;
		}


		///<summary>
		///moves char position within  text Z in 3D space 
		///<param name="dz">dz-coordinate</param>
		///</summary>
		public void MovePositionZ(float dz)
		{
			this.transformation.M43 += dz;
		}
	}

	public class VText : ICloneable
	{
		private VChar[]					vChars;
		private int							vCharCount;
		
		private ArrayList				fontList;
		
		private bool						sortedByFont = false;
		private int[]						fontIndexRanges;
		
		private Vector3					lowLeftFront;
		private Vector3					upRightRear;
			
		private float						followUpBaseline; 
		
		private TextAttributes	textAttribute;
		
		private VStringAlignment	hAlign;
		private VerticalTextAlignment vAlign;
		
		private bool visible;
		private float textAlpha;
			
		internal AbsBoundingBoxType BBType = AbsBoundingBoxType.Custom;	
		internal bool BB_ZValueSet = false;
		private bool dynamic = false;
		private int charsInLongestLine = 0; // controls 2D spacing adjustment
		
		private int wordCount = 0;

		public VText(VChar[] vChars, 
			int vCharCount, 
			Vector3 lowLeftFront,
			Vector3 upRightRear,
			float followUpBase, 	
			ArrayList fontList, 	
			TextAttributes attributes,
			VStringAlignment hAlign,
			VerticalTextAlignment vAlign,
			int charsInLongestLine,
			int wordCount)
		{
			//	Check if vChar is valid
			if (vChars != null && vChars.Length > 0)
			{
				// Characters refer to fonts by index, so a non-empty character array needs at
				// least one font.
				if ((fontList == null) || (fontList.Count == 0))
					throw new System.ArgumentException("The font list is empty");
			}

			if (vCharCount < 0)
				throw new System.ArgumentException("Total number of characters can´t be negative!", "vCharCount");			
			// VCharCount may be smaller than the array. Slots beyond it are ignored by the
			// indexer, the sort and the vertical moves.
			if ((vChars != null) && (vCharCount > vChars.Length))
				throw new System.ArgumentException("Total number of characters is out of bounds!", "vCharCount");

			//	VChar array
			this.vChars = vChars;
			
			//	Number of characters. Must be less than or equal to the length of the VChar array	
			if (this.vChars != null)
				this.vCharCount = vCharCount;
			else
				this.vCharCount = 0;
			
			//	Text bounding box
			this.lowLeftFront = lowLeftFront;
			this.upRightRear = upRightRear;

			//	Text followup baseline			
			this.followUpBaseline = followUpBase * VFont.VFONT_CHAR_SIZE_REF;
			
			//	Text font list
			this.fontList = fontList;
			
			//	textAttributes(BiDi and Complex, RTL)
			this.textAttribute = attributes;
			
			//	Horizontal and Vertical alignment
			this.hAlign = hAlign;
			this.vAlign = vAlign;
			
			visible = true;
			
			textAlpha = 1f;
			
			this.charsInLongestLine = charsInLongestLine;
			this.wordCount = wordCount;

			//	If text has only one font, sort by font is not necessary
			if (fontList.Count == 1)
			{
				sortedByFont = true; 
				fontIndexRanges = new int[] {0, this.vCharCount};
			}
			else
				SortCharsByFontIndex();
		}


		public VText(Vector3 lowLeftFront, Vector3 upRightRear, ArrayList fontList)
		{
			vChars = null;
			vCharCount = 0;
					
			this.lowLeftFront = lowLeftFront;
			this.upRightRear = upRightRear;
					
			this.followUpBaseline = 0;
			this.fontList = fontList;
			textAttribute = TextAttributes.Default;
			visible = true;
			textAlpha = 1f;
			charsInLongestLine = 0;	
			wordCount = 0;		

			//	If text has only one font, sort by font is not necessary
			if (fontList.Count == 1)
			{
				sortedByFont = true; 
				fontIndexRanges = new int[] {0, vCharCount};
			}
		}


		#region "7.0" properties

		///<summary>
		/// VChar array.
		/// The array´s length must be larger than or equal to VCharCount
		///</summary> 
		/// 
		public VChar[] VChars
		{	
			get { return this.vChars; }
			// Assigning a new array resets the count to the full array length.
			set { 
				this.vChars = value;
				this.sortedByFont = false;
				if (vChars != null)
					this.vCharCount = vChars.Length; 
				else
					this.vCharCount = 0;
			}
		}

		///<summary>
		/// number of characters in the VChar array.
		/// The array´s length has to be larger than or equal to VCharCount
		///</summary> 
		internal int VCharCount
		{
			get 
			{ 
				return vCharCount; 
			}	
			set 
			{ 
				// The count can only shrink or grow within the current array.
				if ((value < 0) || (value > vChars.Length))
					throw new System.ArgumentOutOfRangeException("vCharCount", "Array length out of bounds");	

				this.vCharCount = value; 
			} 
		}

		///<summary>
		///list of fonts used to write this text (note: depends on both text input and font library content)
		///</summary>
		public ArrayList FontList
		{ get { return this.fontList; }
		}

		///<summary>
		///Number of fonts contained in the font list
		///</summary>
		public int FontListCount
		{	get { return fontList.Count; }
		}

		///<summary>
		/// lower left corner of bounding box
		///</summary>
		internal Vector3 LowLeftFront
		{	get { 
				return lowLeftFront;
			}
		}

		///<summary>
		/// Set lower left corner of bounding box
		///</summary>
		internal void SetLowLeftFront(float x, float y, float z)
		{
			lowLeftFront.X = x;
			lowLeftFront.Y = y;
			lowLeftFront.Z = z;
		}
		
		///<summary>
		/// Set lower left corner of bounding box
		///</summary>
		internal void SetLowLeftFront(Vector3 lowLeftFront)
		{
			this.lowLeftFront = lowLeftFront;
		}



		///<summary>
		/// upper right corner of bounding box
		///</summary>
		internal Vector3 UpRightRear
		{	get { 
				return upRightRear; 
			}
		}

		///<summary>
		/// Set upper right corner of bounding box
		///</summary>
		internal void SetUpRightRear(float x, float y, float z)
		{
			upRightRear.X = x;
			upRightRear.Y = y;
			upRightRear.Z = z;
		}
		
		///<summary>
		/// Set upper right corner of bounding box
		///</summary>
		internal void SetUpRightRear(Vector3 upRightRear)
		{
			this.upRightRear = upRightRear;
		}

	
		///<summary>
		/// followup text org baseline
		///</summary>
		public float FollowUpBaseLine
		{
			get { return this.followUpBaseline; }
		}

		///<summary>
		///is true if VText has been created dynamically for VNxtNode::dynamicText
		///</summary>
		public bool Dynamic
		{
			get { return this.dynamic; }
			set { this.dynamic = value; }
		}

		///<summary>
		///returns true if text contains words with BiDi characters
		///</summary>
		public bool IsBidi
		{
			get { return ((this.textAttribute & TextAttributes.BiDi) !=0); }
		}
			
		///<summary>
		///returns true if text contains words with RTL characters
		///</summary>
		public bool IsRTL
		{
			get { return ((this.textAttribute & TextAttributes.RTL) !=0);}
		}
		
		///<summary>
		///returns true if text contains some RTL and BiDi characters or some characters that fall outside the standard latin code page, such as hebrew, arabic, thai..
		///</summary>
		public bool IsComplex
		{
			get { return ((this.textAttribute & TextAttributes.Complex) !=0);}
		}


		///<summary> defines the horizontal alignment of the text, i.e. left, centered or right</summary>
		public VStringAlignment HAlign
		{
			get { return this.hAlign; }
		}

		///<summary> defines the vertical alignment of the text, i.e. top, center or bottom</summary>
		public VerticalTextAlignment VAlign
		{
			get { return this.vAlign; }
		}

		///<summary>check if VText is visible.</summary>
		public bool IsVisible
		{
			get { return visible; }
			set { this.visible = value; }
		}		


		///<summary>
		/// text transparency
		///</summary>
		/// <value>	0 = transparent, 1 = opaque </value>
		public float TextAlpha
		{	
			get { return this.textAlpha; }

			// Values are clamped to [0,1]. Unlike VChar.Alpha, a value of 0 does not change
			// IsVisible.
			set {
				if (value < 0.0f)
					this.textAlpha = 0.0f;
				else if (value > 1.0f)
					this.textAlpha = 1.0f;
				else
					this.textAlpha = value;
			}
		}


		///<summary>
		/// the maximum count of characters in one line.
		/// This property is only set in case of usage in KineticText nodes
		/// Note: charsInLongestLine depends on font only
		///</summary>
		public int CharsInLongestLine
		{
			get {return this.charsInLongestLine; }
		}

		
		///<summary>
		/// the maximum count of words in a text.
		/// Note: wordCount depends on input only
		///</summary>
		internal int WordCount
		{
			get {return this.wordCount; }
		}
		#endregion




		#region 	Cloning
		
		object ICloneable.Clone()
		{
			return this.Clone();
		}
				

		///<summary>
		/// Creates a deep copy of the text including a cloned char array.
		/// A VText object created with this method will also be safe against changes
		/// in the font library (compare to Clone(target))
		///</summary>
		public VText Clone()
		{
			ArrayList tmpFL = null;
			if (fontList != null)
			{
				tmpFL = (ArrayList) fontList.Clone();
			}

			VChar[]	tmpVChars = null;
			if(vChars != null)
			{
				tmpVChars = (VChar[]) vChars.Clone();
			}

			VText copy = new VText(tmpVChars, vCharCount, lowLeftFront, 
				upRightRear, followUpBaseline, tmpFL,	textAttribute,
				hAlign, vAlign, charsInLongestLine, wordCount);
			// The constructor does not take these fields, so they are copied separately. Without
			// this, the copy would fall back to the constructor defaults: visible, alpha 1 and not
			// dynamic.
			copy.BBType = BBType;
			copy.dynamic = dynamic;
			copy.visible = visible;
			copy.textAlpha = textAlpha;		
			
			return copy;
		}
		
	
		///<summary>
		/// Deep copy of the text into another VText object by using cloning of char array and all
		/// internally used values. If param is not initialized or array is too short a new VText copy
		/// will be created (compare new VText.Clone())
		///</summary>
		public VText Clone(VText target)
		{
			// The target is reused only if its array can hold VCharCount characters. Otherwise a
			// fresh Clone() is returned.
			if ((target != null) && (target.vChars != null) && (target.vChars.Length >= vCharCount))
			{
				// The target's font list is refilled in place, so anything else that holds that
				// list sees the new contents.
				if (target.fontList != fontList)
				{
					target.fontList.Clear();
					target.fontList.AddRange(fontList);
				}
						
				if (vChars != null)
				{
						// VChar is a struct, so Array.Copy copies each character's values into the
						// target array.
						Array.Copy(vChars, target.vChars, vCharCount);
				}
				else
				{
					target.vChars = null;
				}
			
				// The returned object shares the target's array and font list. The target's other
				// fields stay as they were. The new constructor sorts the shared array by font in
				// place unless there is only one font.
				VText copy = new VText(
					target.vChars,
					vCharCount,
					lowLeftFront, 
					upRightRear, 
					followUpBaseline, 
					target.fontList,
					textAttribute,
					hAlign, 
					vAlign,
					charsInLongestLine,
					wordCount);
				
				copy.BBType = BBType;
				copy.dynamic = dynamic;
				copy.visible = visible;
				copy.textAlpha = textAlpha;		
			
				return copy;
			}
			else
			{
				return this.Clone();
			}

		}
	
		#endregion		
		
		
		
		#region "7.0" methods
		/// <summary>
		/// Bounds are checked against VCharCount, not the array length, so spare slots cannot be
		/// read or written.
		/// </summary>
		internal VChar this[int index]
		{
			get 
			{	if ((index < 0) || (index > vCharCount-1))
					throw new System.IndexOutOfRangeException("VChar index out of bounds");

				return vChars[index]; 
			}	


			set 
			{	if ((index < 0) || (index > vCharCount-1))
					throw new System.IndexOutOfRangeException("VChar index out of bounds");

				vChars[index] = value; 
			}	
		}

		/// <summary>
		/// Groups the first VCharCount characters by font so each font's characters form one
		/// contiguous run, and records where each run starts and ends. The work is done once; later
		/// calls return at once because sortedByFont stays true.
		/// </summary>
		public  void SortCharsByFontIndex()
		{
			if (!sortedByFont)
			{
				int [] tempFontList = new int[vCharCount];

				//	Get FontIndex from vChar
				for(int i=0; i < vCharCount; i++)
					tempFontList[i] = vChars[i].FontIndex;

				// Sorts the font-index keys and reorders vChars the same way. Array.Sort is not
				// stable, so characters that share a font may lose their original text order
				// within the run.
				Array.Sort(tempFontList, vChars);
				
				// The ranges start at 0, get one entry for every further font index, and end
				// with VCharCount. For example, sorted font indices 0,0,1,1,1 give {0,2,5}, so
				// font 0 covers [0,2) and font 1 covers [2,5). A font without characters gets
				// an empty run.
				ArrayList ranges = new ArrayList();
				ranges.Add(0);
				// Starts at font 0, so a run that begins with font 0 adds no boundary. If all
				// characters use font 1, the ranges are {0,0,n}, which leaves an empty run for
				// font 0.
				int i1 = 0;

				for(int i2=0; i2 < vCharCount; i2++)
				{
					while (vChars[i2].FontIndex > i1)
					{
						i1++;
						ranges.Add(i2);
					}
				}
				while (i1 < fontList.Count - 1)
				{
					i1++;
					ranges.Add(vCharCount);
				}
				ranges.Add(vCharCount);
				fontIndexRanges = (int[])(ranges.ToArray(typeof(int)));

				sortedByFont = true;
			}
		}

		public int[] GetFontIndexRanges()
		{
			// With one font there is no sorting, and the whole text is one range.
			if (fontList.Count == 1)
			{
				return new int[] {0, vCharCount};
			}
			else
			{
				SortCharsByFontIndex();
				return fontIndexRanges;
			}
		}

		/// <summary>
		/// Returns a new array holding the characters of one font, or null if the index is outside
		/// the font list or the text is empty. This may reorder vChars as a side effect.
		/// </summary>
		public VChar[]  GetVCharsByFontIndex(int fontIndex)
		{
			if ((fontIndex < 0) || (fontIndex >= fontList.Count) || (vCharCount == 0))
				return null;

			SortCharsByFontIndex();

			// Run length comes from two neighbouring boundaries. For example, with ranges {0,2,5},
			// font 1 gives 5 - 2 = 3 characters.
			int length = fontIndexRanges[fontIndex+1] - fontIndexRanges[fontIndex];
			VChar [] tempVChar= new VChar[length];

			Array.Copy(	vChars, fontIndexRanges[fontIndex], 
									tempVChar, 0, length);

			return tempVChar;
		}

		/// <summary>
		/// Shifts every character, the bounding box and the follow-up baseline together so they
		/// stay consistent. A zero shift or an empty text does nothing.
		/// </summary>
		internal void MoveAllCharsVertical(float dy)
		{
			if( (vChars == null) || (vCharCount == 0) || (dy == 0))
                return;

			for (int i=0; i < vCharCount; i++)
			{
				vChars[i].MovePositionY(dy);
			}
			lowLeftFront.Y += dy;
			upRightRear.Y += dy;
			// The baseline is kept in scaled units, so the shift is scaled by the same factor as
			// in the constructor.
			followUpBaseline += dy * VFont.VFONT_CHAR_SIZE_REF;
		}
		
		/// <summary>
		/// Returns 0 for a font index outside the list instead of throwing.
		/// </summary>
		public float GetAscent(int fontIndex)
		{
			if ((fontIndex < 0) || (fontIndex >= fontList.Count))
				return 0f;
			
			return ((VFontID)fontList[fontIndex]).Ascent;
		}

		/// <summary>
		/// Returns 0 for a font index outside the list instead of throwing.
		/// </summary>
		public float GetDescent(int fontIndex)
		{
			if ((fontIndex < 0) || (fontIndex >= fontList.Count))
				return 0f;
			
			return ((VFontID)fontList[fontIndex]).Descent;
		}
		#endregion
	}
}
