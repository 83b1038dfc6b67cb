/*
 * Shrinks a laid-out text so that it fits within a set width and height. It can keep the
 * proportions, hold a minimum scale, and tighten character spacing before scaling. The settings
 * live in V-typed value holders built in the constructor. Serialize and Deserialize write and read
 * them in one fixed order, and GetParameterSet copies them into a normalised PS value.
 * GenerateResource2 takes that PS with a source and a destination text. It moves and scales the
 * destination's characters, then rewrites the destination's bounding box from its alignment and
 * the BoundingBox setting.
 */
using System;
using System.ComponentModel;
using Microsoft.DirectX;
using System.Runtime.Serialization;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Fonts;
namespace Zalrafen.Text
{
	#region --- TextEffectShrinkToFit ---

	[
	VToolBoxItem("ShrinkToFit Effect", "Shrink2Fit", "Icons.TextFXShrink2fit.png", "Zalrafen.Nodes.Design", BaseItem=typeof(TextEffectBase), ParentItem=typeof(TextEffectBase)),
	ClassIcon("Icons.TextFXShrink2fit.png", "Zalrafen.Nodes.Design"),
	Category("Text")
	]
	public class TextEffectShrinkToFit: TextEffectBase
	{
		#region --- Constructor ---

		public TextEffectShrinkToFit(VSite site, string name) : base(site, name)
		{
			this._Width = new VSingle(BGroup.Versatile, this, 4.0f);
			this._Height = new VSingle(BGroup.Versatile, this, 4.0f);
			// BoundingBox is kept as a raw int and cast to BoundingBoxDefinition by the property;
			// Deserialize builds the same default, 2, for streams that lack it.
			this._BoundingBox = new VInt32(BGroup.Versatile, this, 2);
			this._Active = new VBoolean(BGroup.Versatile, this, true);
			this._Proportional = new VBoolean(BGroup.Versatile, this, true);
			this._ReduceCharSpacing = new VBoolean(BGroup.Versatile, this, false);
			this._MindSizeLimit = new VBoolean(BGroup.Versatile, this, false);
			// MinWidth and MinHeight are percentages from 0 to 100; the PS constructor turns them
			// into fractions.
			this._MinWidth = new VSingle(BGroup.Versatile, this, 50);
			this._MinHeight = new VSingle(BGroup.Versatile, this, 50);
			// The spacing is meant to be zero or negative; PS clamps any positive value to 0.
			this._CharSpacing = new VSingle(BGroup.Versatile, this, -0.04f);
		}

		#endregion


		#region --- Serialize / Deserialize ---

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);

			// Deserialize must read the fields back in exactly this order; BoundingBox comes last
			// so that version 1 data, which ends before it, still lines up.
			serializer.WriteVersion(2);

			serializer.Write(this._Width);
			serializer.Write(this._Height);
			serializer.Write(this._Active);
			serializer.Write(this._Proportional);
			serializer.Write(this._MindSizeLimit);
			serializer.Write(this._ReduceCharSpacing);
			serializer.Write(this._MinWidth);
			serializer.Write(this._MinHeight);
			serializer.Write(this._CharSpacing);

			serializer.Write(this._BoundingBox);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);

			short version = deserializer.ReadVersion(2);

			this._Width = (VSingle)deserializer.ReadObject();
			this._Height = (VSingle)deserializer.ReadObject();
			this._Active = (VBoolean)deserializer.ReadObject();
			this._Proportional = (VBoolean)deserializer.ReadObject();
			this._MindSizeLimit = (VBoolean)deserializer.ReadObject();
			this._ReduceCharSpacing = (VBoolean)deserializer.ReadObject();
			this._MinWidth = (VSingle)deserializer.ReadObject();
			this._MinHeight = (VSingle)deserializer.ReadObject();
			this._CharSpacing = (VSingle)deserializer.ReadObject();

			// Only version 2 or later streams hold a BoundingBox value.
			if (version >= 2)
			{
				this._BoundingBox = (VInt32)deserializer.ReadObject();
			}
			else

			{
				this._BoundingBox = new VInt32(BGroup.Versatile, this, 2);
			}
		}

		#endregion

		#region --- Members ---

		protected VSingle _Width;
		protected VSingle _Height;
		protected VInt32 _BoundingBox;
		protected VBoolean _Active;
		protected VBoolean _Proportional;
		protected VBoolean _MindSizeLimit;
		protected VBoolean _ReduceCharSpacing;

		protected VSingle _MinWidth;
		protected VSingle _MinHeight;

		protected VSingle _CharSpacing;

		#endregion

		#region --- Parameters ---

		[
		Sort(1),
		MinMax(0),
		DefaultValue(4.0f),
		Category("Shrink to Fit")
		]
		public float Width
		{
			get
			{
				return _Width.Value;
			}
			set
			{
				_Width.SetValue(value);
			}
		}

		[
		Sort(2),
		MinMax(0),
		DefaultValue(4.0f),
		Category("Shrink to Fit")
		]
		public float Height
		{
			get
			{
				return _Height.Value;
			}
			set
			{
				_Height.SetValue(value);
			}
		}

		[
		Sort(3),
		DefaultValue(BoundingBoxDefinition.Static), 
		Category("Shrink to Fit")
		]
		public BoundingBoxDefinition BoundingBox
		{
			get
			{
				return (BoundingBoxDefinition)_BoundingBox.Value;
			}
			set
			{
				_BoundingBox.SetValue((int)value);
			}
		}

		[
		Sort(4),
		DefaultValue(true), 
		Category("Shrink to Fit")
		]
		public bool Active
		{
			get
			{
				return _Active.Value;
			}

			set
			{
				_Active.SetValue(value);
			}
		}

		[
		Sort(1),
		DefaultValue(true),
		Category("Scaling")
		]
		public bool Proportional
		{
			get
			{
				return _Proportional.Value;
			}
			
			set
			{
				_Proportional.SetValue(value);
			}
		}

		[
		Sort(2),
		DefaultValue(false),
		Category("Scaling")
		]
		public bool MindSizeLimit
		{
			get
			{
				return _MindSizeLimit.Value;
			}

			set
			{
				_MindSizeLimit.SetValue(value);
			}
		}

		[
		Sort(3),
		DefaultValue(false),
		Category("Scaling")
		]
		public bool ReduceCharSpacing
		{
			get
			{
				return _ReduceCharSpacing.Value;
			}
			
			set
			{
				_ReduceCharSpacing.SetValue(value);
			}
		}

		[
		Sort(1),
		MinMax(0f, 100f, 1f),
		Percentage,
		DefaultValue(50f),
		Category("Limits")
		]
		public float MinWidth
		{
			get
			{
				return _MinWidth.Value;
			}
			set
			{
				_MinWidth.SetValue(value);
			}
		}

		[
		Sort(1),
		MinMax(0f, 100f, 1f),
		Percentage,
		DefaultValue(50f),
		Category("Limits")
		]
		public float MinHeight
		{
			get
			{
				return _MinHeight.Value;
			}
			set
			{
				_MinHeight.SetValue(value);
			}
		}

		[
		Sort(3),
		MinMax(-3.4028235E+38f, 0f, 0.01f),
		DefaultValue(-0.04f),
		Category("Limits")
		]
		public float CharSpacing
		{
			get
			{
				return _CharSpacing.Value;
			}
			
			set
			{
				_CharSpacing.SetValue(value);
			}
		}
		#endregion


		#region --- Render Method Overrides ---
		// ---------------------------------------------------------------------
		// -- Render Method Overrides ------------------------------------------
		// ---------------------------------------------------------------------

		protected override ValueType GetParameterSet()
		{
			// _TextSource is the base class's text source; the values are captured here so
			// GenerateResource2 works on a fixed snapshot.
			return new PS(
				(VResText)this._TextSource.Value,
				this._Width.Value,
				this._Height.Value,
				this._Active.Value,
				this._Proportional.Value,
				this._MindSizeLimit.Value,
				this._ReduceCharSpacing.Value,
				this._MinWidth.Value,
				this._MinHeight.Value,
				this._CharSpacing.Value,
				this._BoundingBox.Value);
		}

		/// <summary>
		/// PS normalises settings: width and height become at least 0, minimum scales become
		/// fractions clamped to 0..1, and spacing is clamped to at most 0. Example: MinWidth 50
		/// gives 0.5, 150 gives 1.
		/// </summary>
		private struct PS
		{
			public VResText SourceText;

			public float Width;
			public float Height;
			public bool  Active;
			public bool  Proportional;
			public bool  MindSizeLimit;
			public bool  ReduceCharSpacing;
			public float MinWidthScale;
			public float MinHeightScale;
			public float CharSpacing;
			public int   BoundingBox;

			public override bool Equals (object obj)
			{
				if (! (obj is PS)) return false;

				PS ps = (PS)obj;

				// A null text on only one side means unequal; when both are null, the texts count
				// as the same.
				if ((ps.SourceText == null && this.SourceText != null) ||
					(ps.SourceText != null && this.SourceText == null)) return false;

				bool bSame=false;

				if (ps.SourceText != null)
				{
					bSame = ps.SourceText.Equals(this.SourceText);
				}
				else
				{
					bSame = true;
				}

				return bSame
					&&	ps.Width == this.Width
					&&	ps.Height == this.Height
					&&	ps.Active == this.Active
					&&	ps.Proportional == this.Proportional
					&&	ps.MindSizeLimit == this.MindSizeLimit
					&&	ps.ReduceCharSpacing == this.ReduceCharSpacing
					&&	ps.MinWidthScale == this.MinWidthScale
					&&	ps.MinHeightScale == this.MinHeightScale
					&&	ps.CharSpacing == this.CharSpacing
					&&	ps.BoundingBox == this.BoundingBox;
			}

			public override int GetHashCode ()
			{
				int iHash = 0;

				if (this.SourceText != null) iHash += this.SourceText.GetHashCode();

				// The hash uses only SourceText, Width, Height and MinWidthScale, all of which
				// Equals compares, so equal values hash alike. Example: 4, 4, 0.5 gives 400 + 4000
				// + 5000 = 9400, plus the text's hash.
				return iHash + (int)(Width*100 + Height*1000 + MinWidthScale*10000);
			}

			public PS (
				VResText SourceText, 
				float Width, 
				float Height, 
				bool Active,
				bool Proportional,
				bool MindSizeLimit,
				bool ReduceCharSpacing,
				float MinWidthScale,
				float MinHeightScale,
				float CharSpacing,
				int BoundingBox)
			{
				this.SourceText = SourceText;

				this.Width = Width;
				if(this.Width < 0f) this.Width = 0f;

				this.Height = Height;
				if(this.Height < 0f) this.Height = 0f;

				this.Active = Active;
				this.Proportional = Proportional;
				this.MindSizeLimit = MindSizeLimit;
				this.ReduceCharSpacing = ReduceCharSpacing;

				this.MinWidthScale = MinWidthScale / 100f;
				if (this.MinWidthScale < 0f) this.MinWidthScale = 0f;
				else if (this.MinWidthScale > 1f) this.MinWidthScale = 1f;

				this.MinHeightScale = MinHeightScale / 100f;
				if (this.MinHeightScale < 0f) this.MinHeightScale = 0f;
				else if (this.MinHeightScale > 1f) this.MinHeightScale = 1f;

				this.CharSpacing = CharSpacing;
				this.BoundingBox = BoundingBox;
				if (this.CharSpacing > 0) this.CharSpacing = 0;
			}
		}
		
		protected override void GenerateResource2(VResourceManager manager, VText srcText, VText dstText, ValueType ps_vt)
		{
			PS ps = (PS)ps_vt;
			
			// An inactive effect leaves dstText untouched, bounding box included.
			if (!ps.Active) return;

			// The limits are divided by VFONT_CHAR_SIZE_REF so they can be compared with srcText's
			// bounds below.
			float maxWidth = ps.Width / VFont.VFONT_CHAR_SIZE_REF;
			float maxHeight = ps.Height / VFont.VFONT_CHAR_SIZE_REF;
	
			// A scale of 1 means no change; these values also feed the bounding box step after
			// this block.
			float maxWidthScale = 1f;
			float maxHeightScale = 1f;
			float charSpacingVal = 0.0f;

			// Shrink2fit
			// No Shrink2Fit effect, if both limits are 0!
			if(maxWidth > 0 || maxHeight > 0)
			{
				// Firstly compute the unscaled texture's bounding box
				bool bRightAlign = false;
				if(srcText.HAlign == VStringAlignment.Far) { bRightAlign = true;}

				Vector3 lowLeftFront = srcText.LowLeftFront;
				Vector3 upRightRear = srcText.UpRightRear;

				float originalWidth = (upRightRear.X - lowLeftFront.X);
				float originalHeight = (upRightRear.Y - lowLeftFront.Y);

				// Compute effective scaling
				maxWidthScale = maxWidth / originalWidth;
				// Example: a limit of 2 and a text width of 4 give a scale of 0.5.
				maxHeightScale = maxHeight / originalHeight;
				
				// If max width/height is 0, then don't resize by this dimension!
				if(maxWidthScale > 1.0f || maxWidthScale == 0f) maxWidthScale = 1f;
				// A scale above 1 (the text already fits) or exactly 0 (a limit of 0) is reset to
				// 1, so the text only shrinks and a zero limit ignores that dimension.
				if(maxHeightScale > 1.0f || maxHeightScale == 0f) maxHeightScale = 1f;

				bool bScaleXDown=false, bScaleYDown=false;

				// Minimum size limit reached?
				if(ps.MindSizeLimit == true)
				{
					// A scale below the minimum is raised to it, and maxWidth becomes the width
					// actually reached. Example: minimum 0.5 on width 4 gives maxWidth 2.
					// bScaleXDown marks the width as pinned, so the proportional step will not
					// lower it.
					if(maxWidthScale < ps.MinWidthScale)
					{
						maxWidthScale = ps.MinWidthScale;
						maxWidth = originalWidth * ps.MinWidthScale;

						bScaleXDown = true;
					}
					if(maxHeightScale < ps.MinHeightScale)
					{
						maxHeightScale = ps.MinHeightScale;
						maxHeight = originalHeight * ps.MinHeightScale;

						bScaleYDown = true;
					}
				}
				
				// Characters are changed only if at least one dimension still has to shrink.
				if(maxWidthScale < 1f || maxHeightScale < 1f)
				{
					// Shrink char array
					VChar[] chars = srcText.VChars;
					VChar[] shrinkChars = dstText.VChars;
					int lastIdx = srcText.VCharCount; // backup of used chars, cause chars array could be bigger

					
					// --- Reduce Char Spacing if enabled
					if (ps.ReduceCharSpacing == true &&
						ps.CharSpacing < 0f && // Only reduce spacing!
						maxWidth > 0)
					{
						// Only reduce char spacing if width scaling would be more agressive than the height scaling
						if(!(maxHeightScale < maxWidthScale && ps.Proportional==true)) // If height scales more up than width, no need to use spacing
						{
							// Compute the new spacing (pt)
							charSpacingVal = ps.CharSpacing / VFont.VFONT_CHAR_SIZE_REF;

							// Compute text width in points, with new spacing
							if (originalWidth + charSpacingVal * ( srcText.CharsInLongestLine - 1) < maxWidth)	// Space is already big enough without?
							{
								// If full negative spacing would make the text narrower than the
								// limit, the spacing is cut to the gap that remains. Example:
								// width 4, limit 3.8, 11 characters, spacing -0.05 gives 3.5 <
								// 3.8, so the spacing becomes (3.8 - 4) / 10 = -0.02.
								charSpacingVal = ( maxWidth - originalWidth ) / ( srcText.CharsInLongestLine - 1 ); // The space remaining for spacing
							}

							if (charSpacingVal < 0)	// Reducing spacing?
							{
								float scaleBackUp = maxWidthScale;
								// The width scale is worked out again against the spaced width; in
								// the example, 3.8 / (4 - 0.2) = 1, so no width scaling is left.
								maxWidthScale = maxWidth / ( originalWidth + charSpacingVal * ( srcText.CharsInLongestLine - 1 ) ); // Unscaled width / Scaled width

								if(ps.Proportional == true && maxWidthScale > maxHeightScale)
								{
									maxWidthScale = maxHeightScale;

									// Recompute Spacing
									charSpacingVal = (maxWidth - maxWidthScale*originalWidth) / ( maxWidthScale * (srcText.CharsInLongestLine - 1) );
								}

								if(charSpacingVal < 0)
								{
									float xModifier = 0;		// Modifies the left and right boundaries for cases in which an additional downscaling might be exhibited (e.g. right aligned text = right boundary error gets larger)

									if (srcText.HAlign == VStringAlignment.Center)
									{
										// Centred text gets a shift of half the removed spacing
										// across the line, so the line stays about centred.
										xModifier = ( -charSpacingVal * srcText.CharsInLongestLine ) / 2f;
									}

									if(bRightAlign == false) // Left anchor
									{
										// Update positions
										for(int charIdx = 0; charIdx < lastIdx; charIdx++)
										{
											// Each character moves by the spacing times its index
											// in the line, so the first character stays put.
											// Example: spacing -0.02 at index 5 moves it by -0.1.
											shrinkChars[charIdx].MovePositionX(charSpacingVal * shrinkChars[charIdx].CharInLineIndex + xModifier);
										}
									}
									else // Right anchor (very computational - has to iterate backwards!) - Here be dragons
									{
										// lineMaxCharWidth holds the current line's last index;
										// the backward walk meets each line's last character
										// first.
										int lineMaxCharWidth = 0, prevCharInLineIndex = 0;

										// Update positions
										for(int charIdx = lastIdx - 1; charIdx >= 0; charIdx--)
										{
											// Update pos
											if (shrinkChars[charIdx].CharInLineIndex > prevCharInLineIndex)
											{ 
												// A rise in the index over the character just
												// handled means a new line has begun, and this is
												// its last character.
												lineMaxCharWidth = shrinkChars[charIdx].CharInLineIndex;
											}
											
											// Each character moves right by the spacing times its
											// distance from the line's last character, so the last
											// character stays put. Example: last index 4, spacing
											// -0.02, index 1 moves +0.06.
											shrinkChars[charIdx].MovePositionX(-charSpacingVal * (lineMaxCharWidth - shrinkChars[charIdx].CharInLineIndex) + xModifier);

											// Save Char line index of current char for comparison with next (as here iterated backwards!) 
											prevCharInLineIndex = shrinkChars[charIdx].CharInLineIndex;
										}
									}
								}
								else // (charSpacingVal < 0)	// Reducing spacing?
								{
									maxWidthScale = scaleBackUp; // use the backed up scale val, as the Spacing ends up being 0, leading to huge maxWidthScale
								}
							}
						}
					}

					// If scaling proportionally, use the same scale for both dimensions
					// Otherwise independent - could lead to deformation (a square could be scaled to a rectangle)
					if(ps.Proportional == true)
					{ 
						// Both scales end up at the smaller one, unless the smaller dimension is
						// pinned at its minimum; then the other is raised to it. Example: 0.4 and
						// 0.8 give 0.4 for both, or 0.5 for both if MinHeightScale is 0.5 with
						// limits on.
						if(maxWidthScale < maxHeightScale && bScaleYDown == false)
						{
							maxHeightScale = maxWidthScale;

							if(ps.MindSizeLimit == true && maxHeightScale < ps.MinHeightScale)
							{
								maxHeightScale = ps.MinHeightScale;
								maxWidthScale  = maxHeightScale;
							}
						}
						else if (maxWidthScale < maxHeightScale)
						{
							maxWidthScale = maxHeightScale;
						}

						// This is the mirror case for a height scale that is smaller than the
						// width scale, clamped against MinWidthScale.
						if (maxHeightScale < maxWidthScale && bScaleXDown == false)
						{
							maxWidthScale = maxHeightScale;

							if(ps.MindSizeLimit == true && maxWidthScale < ps.MinWidthScale)
							{
								maxWidthScale  = ps.MinWidthScale;
								maxHeightScale = maxWidthScale;
							}
						}
						else if (maxHeightScale < maxWidthScale)
						{
							maxHeightScale = maxWidthScale;
						}
					}
					else	// Scale each dimension independently, but not below the minimum scale
					{
						// Without proportional scaling, each dimension is clamped only to its own
						// minimum.
						if(ps.MindSizeLimit == true)
						{
							if(maxWidthScale < ps.MinWidthScale)
							{
								maxWidthScale = ps.MinWidthScale;
							}
							if(maxHeightScale < ps.MinHeightScale)
							{
								maxHeightScale = ps.MinHeightScale;
							}
						}
					}
				
					if(maxWidthScale < 1)
					{
						for(int charIdx = 0; charIdx < lastIdx; charIdx++)
						{
							Matrix trans = shrinkChars[charIdx].Transformation;

							// With DirectX's row-vector matrices, x' = x*M11 + y*M21 + z*M31 +
							// M41. Scaling this column scales both the glyph and its x position
							// about x = 0.
							trans.M11 *= maxWidthScale;
							trans.M21 *= maxWidthScale;
							trans.M31 *= maxWidthScale;
							trans.M41 *= maxWidthScale;

							shrinkChars[charIdx].Transformation = trans;
						}
					}	
				
					if(maxHeightScale < 1)
					{
						for(int charIdx = 0; charIdx < lastIdx; charIdx++)
						{
							Matrix trans = shrinkChars[charIdx].Transformation;

							// The second column is scaled the same way, for y.
							trans.M12 *= maxHeightScale;
							trans.M22 *= maxHeightScale;
							trans.M32 *= maxHeightScale;
							trans.M42 *= maxHeightScale;

							shrinkChars[charIdx].Transformation = trans;
						}
					
					}
					
					dstText.Dynamic = true;
				}
			}

			// With a static box, the limits themselves (raised to the reached size by the minimum
			// clamp) become the box size.
			float bbWidth = maxWidth;
			float bbHeight = maxHeight;
			
			Vector3 lowLeftFrontResult = dstText.LowLeftFront;
			Vector3 upRightRearResult = dstText.UpRightRear;
			
			if(this._BoundingBox.Value == (int)BoundingBoxDefinition.Dynamic)
			{

				// Positive spacing never widens the measured box.
				if (charSpacingVal > 0) charSpacingVal = 0;
				// A dynamic box measures dstText's bounds, adds the removed spacing across the
				// longest line, and applies the scales.
				bbWidth = (upRightRearResult.X - lowLeftFrontResult.X + charSpacingVal * ( srcText.CharsInLongestLine - 1))*maxWidthScale;
				bbHeight = (upRightRearResult.Y - lowLeftFrontResult.Y)*maxHeightScale;
			}

			// Now move the text to the new bounding box
			if (dstText.HAlign == VStringAlignment.Far)
			{
				// Far-aligned text keeps its right edge at x = 0 and extends left; Near or Justify
				// text extends right from 0; any other alignment is centred. Example: a width of
				// 3, centred, spans -1.5 to 1.5.
				lowLeftFrontResult.X = -bbWidth;
			}
			else if (dstText.HAlign == VStringAlignment.Near || dstText.HAlign == VStringAlignment.Justify)
			{
				upRightRearResult.X = bbWidth;
			}
			else
			{
				lowLeftFrontResult.X = -bbWidth / 2f;
				upRightRearResult.X = bbWidth / 2f;
			}

			// A vertical alignment places the box in the same way, relative to y = 0.
			if(dstText.VAlign == VerticalTextAlignment.Top)
			{
				lowLeftFrontResult.Y = -bbHeight;
			}
			else if (dstText.VAlign == VerticalTextAlignment.Bottom)
			{
				upRightRearResult.Y = bbHeight;
			}
			else if (dstText.VAlign == VerticalTextAlignment.Center)
			{
				lowLeftFrontResult.Y = -bbHeight/2f;
				upRightRearResult.Y = bbHeight/2f;
			}
			else if (dstText.VAlign == VerticalTextAlignment.Baseline)
			{
				// On the baseline, the top is scaled with the text and the bottom is set bbHeight
				// below it.
				upRightRearResult.Y *= maxHeightScale;
				lowLeftFrontResult.Y = upRightRearResult.Y - bbHeight; // Aligns top of the text
			}
			else
			{
				// For any other vertical alignment, the bottom is scaled and the top is set
				// bbHeight above it.
				lowLeftFrontResult.Y *= maxHeightScale;
				upRightRearResult.Y = lowLeftFrontResult.Y + bbHeight;
			}

			// Both corners are written back, even when no character was scaled.
			dstText.SetLowLeftFront(lowLeftFrontResult);
			dstText.SetUpRightRear(upRightRearResult);
		}

		#endregion

		public override string[] GetSortedCats()
		{
			// Lists the three Category names used above, followed by "Text".
			return new string[]{"Shrink to Fit", "Scaling", "Limits", "Text"};
		}
	}


	#endregion
	
}
