/*
 * Builds the flat triangle mesh of a rounded rectangle into vertex and index buffers passed as raw
 * pointers, and declares the CubePS parameter struct. FillVertexAndIndexBuffer resolves alignment
 * and rounding mode from a RoundedRectanglePS and returns the bounding box. It then appends either
 * one plain rectangle or up to nine patches in a fixed clockwise order: top-left corner, top
 * strip, top-right corner, right strip, bottom-right corner, bottom strip, bottom-left corner,
 * left strip and inner area. Each patch is written by CreateRectangle, CreateRoundedCorner or
 * CreateSharpCorner, which all advance the same vertex and triangle counters passed by ref, so
 * patches land one after another and never share vertices. Texture coordinates depend on the mode:
 * Wrap runs u once around the border and v from inner to outer edge, Stretch2x2 and Stretch4x4
 * give a nine-slice layout, and other modes project every vertex onto the bounding box.
 */
using System;
using SlimDX;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.IO;
using Vector2 = SlimDX.Vector2;
using Vector3 = SlimDX.Vector3;

namespace Zalrafen.Basics
{
	#region GeoGenerator
	public static partial class GeoGenerator
	{
		#region RoundedRectangleRG
		public partial class RoundedRectangleRG : IResourceGenerator
		{


			/// <summary>
			/// Writes the whole shape from index zero of both buffers and returns the bounding box
			/// as bbc1 (left, bottom) and bbc2 (right, top) with z 0. The caller must size both
			/// buffers for every patch emitted below, since all writes go through raw pointers. y
			/// grows upward, so the shape hangs down from offset_y.
			/// </summary>
			static unsafe void FillVertexAndIndexBuffer(VertexPNBT* vertices, uint* indices, RoundedRectanglePS paramSet, out Vector3 bbc1, out Vector3 bbc2)
			{
				// offset_x is the left edge relative to the anchor; Width 10 centered gives -5, so
				// x spans -5..5. An alignment value outside the switch leaves it at 0.
				float offset_x = 0f;
				switch (paramSet.hAlign)
				{
					case VAlignmentX.Left:
						offset_x = 0f;
						break;
					case VAlignmentX.Center:
						offset_x = -paramSet.Width * 0.5f;
						break;
					case VAlignmentX.Right:
						offset_x = -paramSet.Width;
						break;
				}

				// offset_y is the top edge and the shape extends downward from it, so Height 4
				// centered gives 2 and y spans 2..-2.
				float offset_y = 0f;
				switch (paramSet.vAlign)
				{
					case VAlignmentY.Top:
						offset_y = 0f;
						break;
					case VAlignmentY.Center:
						offset_y = paramSet.Height * 0.5f;
						break;
					case VAlignmentY.Bottom:
						offset_y = paramSet.Height;
						break;
				}

				// Rounded size
				float ROUNDEDNESS = Math.Min(paramSet.RoundedSize, Math.Min(paramSet.Width * 0.5f, paramSet.Height * 0.5f));

				// ROUNDEDNESS above is clamped to half the smaller side so opposite corners cannot
				// overlap: RoundedSize 3 on a 10 by 4 rectangle gives min(3, 5, 2) = 2.
				float H = paramSet.Height;
				float W = paramSet.Width;
				// Center and Outer grow the outline by RoundedSize on every side and move its
				// top-left out by the same amount; Center then allows a radius of up to twice
				// RoundedSize, Outer only RoundedSize. A 10 by 4 rectangle with RoundedSize 1
				// becomes 12 by 6 with radius min(2, 6, 3) = 2 for Center, or 1 for Outer.
				if (paramSet.RoundedAlignment == RoundedAlignmentTypes.Center)
				{
					offset_x = offset_x - paramSet.RoundedSize;
					offset_y = offset_y + paramSet.RoundedSize;
					H = paramSet.Height + paramSet.RoundedSize * 2f;
					W = paramSet.Width + paramSet.RoundedSize * 2f;
					ROUNDEDNESS = Math.Min(paramSet.RoundedSize * 2f, Math.Min(W * 0.5f, H * 0.5f));
				}
				else if (paramSet.RoundedAlignment == RoundedAlignmentTypes.Outer)
				{
					offset_x = offset_x - paramSet.RoundedSize;
					offset_y = offset_y + paramSet.RoundedSize;
					H = paramSet.Height + paramSet.RoundedSize * 2f;
					W = paramSet.Width + paramSet.RoundedSize * 2f;
					ROUNDEDNESS = Math.Min(paramSet.RoundedSize, Math.Min(W * 0.5f, H * 0.5f));
				}

				// Return bounding box points
				bbc1.X = offset_x;
				// The box is computed after any Center or Outer growth, so it covers the enlarged
				// outline; both out values are set before the early returns below, as C# requires
				// of out parameters.
				bbc1.Y = -H + offset_y;
				bbc1.Z = 0f;

				bbc2.X = W + offset_x;
				bbc2.Y = offset_y;
				bbc2.Z = 0f;

				// Texturing field				
				// Position of first pixel (X, Y), width of texture (W) and height of texture (H)
				Vector2 TEX_OFFSET = new Vector2(offset_x, offset_y);
				// Default texture frame: origin at the top-left of the box, U axis across the full
				// width and V axis down the full height, so CreateRectangle's projection maps the
				// box to 0..1; the bottom-right point gets (W·W/W², H·H/H²) = (1, 1).
				Vector2 TEX_W = new Vector2(W, 0f);
				Vector2 TEX_H = new Vector2(0f, -H);
				Vector2 TEX_UV = new Vector2(0f, 0f);

				// Counters for faces and vertices
				ushort vi = 0; ushort fi = 0;

				// Return nothing unless Width and Height are positive
				if (W <= 0 || H <= 0) { return; }

				// If there is no rounded size, create a single rectangle instead
				if (paramSet.RoundedSize <= 0f)
				{
					// Return nothing if SubsetFilled is false
					if (!paramSet.SubsetFilled) { return; }

					// In Wrap mode the plain rectangle gets zero-length texture axes, which
					// CreateRectangle turns into coordinate (0, 0) plus TEX_UV, also zero, for
					// every vertex.
					Vector2 TEX_W2 = ((paramSet.Texturable == TextureModeRR.Wrap) ? new Vector2(0f, 0f) :  TEX_W);
					Vector2 TEX_H2 = ((paramSet.Texturable == TextureModeRR.Wrap) ? new Vector2(0f, 0f) :  TEX_H);

					// Create single Rectangle instead of the full rounded corner structure
					CreateRectangle(vertices, ref vi, indices, ref fi, TEX_OFFSET, W, -H, TEX_OFFSET, TEX_W2, TEX_H2, TEX_UV, paramSet.TessLevelX, paramSet.TessLevelY, paramSet.Texturable);
					return;
				}

				// The shape is built from four corners, four border passages and the inner area.
				// Inner width and height without the corners, and the inner boundaries
				float w = W - (2 * ROUNDEDNESS);					float h = H - (2 * ROUNDEDNESS);
				// offset_left_x, offset_right_x, offset_top_y and offset_bottom_y mark the inner
				// corner points where the corner patches meet the strips; W 20, H 10 and radius 3
				// give w 14 and h 4.
				float offset_left_x = offset_x + ROUNDEDNESS;		float offset_right_x = offset_left_x + w;
				float offset_top_y = offset_y - ROUNDEDNESS;		float offset_bottom_y = offset_top_y - h;

				// Tessellation density per unit length
				float tess_density = 0f;
				// The finer of the two requested densities in subdivisions per unit length:
				// TessLevelX 10 over W 20 is 0.5 and TessLevelY 4 over H 10 is 0.4, so 0.5 wins.
				// It stays 0 when both levels are 0.
				if (paramSet.TessLevelX > 0 && W > 0f)
					tess_density = paramSet.TessLevelX / W;
				// The corner count below is each corner's radial split and also the cross split of
				// the strips; outside Wrap it is floor(radius × density), so floor(3 × 0.5) = 1.
				// The strip counts scale each axis level by the inner share, so ceil(14/20 × 10) =
				// 7 along the top and bottom.
				if (paramSet.TessLevelY > 0 && H > 0f)
					tess_density = Math.Max(tess_density, paramSet.TessLevelY / H);

				// Subdivisions of the corners: TessLevelRoundness for Wrap, otherwise derived from the tessellation density
				int rounded_corner_subdivisions = (paramSet.Texturable == TextureModeRR.Wrap) ? paramSet.TessLevelRoundness : (int) Math.Max(0, Math.Floor(ROUNDEDNESS * tess_density));

				// Tesselation stretched by width of horizontal passage
				int horizontal_passage_subdivisions = (int) Math.Max(0, Math.Ceiling( (W - 2f * ROUNDEDNESS)/W * paramSet.TessLevelX ));

				// Tesselation stretched by height of vertical passage
				int vertical_passage_subdivisions = (int) Math.Max(0, Math.Ceiling( (H - 2f * ROUNDEDNESS)/H * paramSet.TessLevelY ));

				// Running texture offset along the border for Wrap mode
				float tex_offset_horizontal_corner = 0f;

				// Length of single rounded corner
				float LROUNDED = (float) (0.5 * Math.PI * ROUNDEDNESS); 
				
				// Length of full rounded corners
				float LCORNERS = 2f*w + 2f*h + 4f*LROUNDED;

				// Common texture fields
				Vector2 UV_TLC_START = new Vector2(offset_left_x, offset_top_y);
				// The top-left corner spans from its inner point to the left (-R, 0) and up (0,
				// R); CreateRoundedCorner sweeps from the first axis to the second, so its arc
				// runs from the left edge to the top edge, the start of the clockwise walk Wrap
				// follows.
				Vector2 TEX_W_TLC = new Vector2(-ROUNDEDNESS, 0);
				Vector2 TEX_H_TLC = new Vector2(0, ROUNDEDNESS);
				Vector2 UV_TLC = ((paramSet.Texturable == TextureModeRR.Wrap) ? UV_TLC_START : TEX_OFFSET);
				// In Wrap mode the vector passed as U axis is as long as the corner's share of the
				// outline, LROUNDED/LCORNERS, since LCORNERS = 2w + 2h + 4·LROUNDED is the outer
				// outline length; with w 14, h 4 and radius 3 that is 4.71/54.85 ≈ 0.086 per
				// corner. Other modes reuse the box frame.
				Vector2 TEX_H_TLC2 = ((paramSet.Texturable == TextureModeRR.Wrap) ? new Vector2( LROUNDED/LCORNERS, 0f )  : TEX_W);
				Vector2 TEX_W_TLC2 = ((paramSet.Texturable == TextureModeRR.Wrap) ? new Vector2( 0f, ROUNDEDNESS ) : TEX_H);
				Vector2 TEX_UV_TLC = ((paramSet.Texturable == TextureModeRR.Wrap) ? new Vector2(tex_offset_horizontal_corner, 0) : TEX_UV);
				// Stretch2x2 and Stretch4x4 shrink the frame so the R by R corner square covers
				// 0..0.5 or 0..0.25 of the texture from the box's top-left, a nine-slice layout
				// where each corner takes a fixed share of the image whatever the overall size.
				if (paramSet.Texturable == TextureModeRR.Stretch2x2)
				{
					TEX_H_TLC2.X = ROUNDEDNESS*2;
					TEX_W_TLC2.Y = -ROUNDEDNESS*2;
				}
				else if (paramSet.Texturable == TextureModeRR.Stretch4x4)
				{
					TEX_H_TLC2.X = ROUNDEDNESS*4;
					TEX_W_TLC2.Y = -ROUNDEDNESS*4;
				}

				// Top left corner
				if (paramSet.RoundedTopLeft)
				{
					// Radial rings come from rounded_corner_subdivisions and angular steps from
					// TessLevelRoundness.
					CreateRoundedCorner(vertices, ref vi, indices, ref fi, UV_TLC_START, TEX_W_TLC, TEX_H_TLC, UV_TLC, TEX_H_TLC2, TEX_W_TLC2, TEX_UV_TLC, rounded_corner_subdivisions, paramSet.TessLevelRoundness, paramSet.Texturable);
				}
				else
				{
					// Without rounding, Wrap still needs a patch whose outer edge walks the same u
					// span as a rounded corner so the strips on both sides join; other modes fill
					// the R by R square with a plain grid of rounded_corner_subdivisions in both
					// directions.
					if (paramSet.Texturable == TextureModeRR.Wrap)	// Sharp corner keeps the wrapped texture running along the border
					   { CreateSharpCorner(vertices, ref vi, indices, ref fi, UV_TLC_START, TEX_W_TLC, TEX_H_TLC, UV_TLC, TEX_H_TLC2, TEX_W_TLC2, TEX_UV_TLC.X, rounded_corner_subdivisions, paramSet.TessLevelRoundness, paramSet.Texturable); }
					else { CreateRectangle(vertices, ref vi, indices, ref fi, UV_TLC_START, -ROUNDEDNESS, ROUNDEDNESS, UV_TLC, TEX_H_TLC2, TEX_W_TLC2, TEX_UV_TLC, rounded_corner_subdivisions, rounded_corner_subdivisions, paramSet.Texturable); }
				}

				// Advance the wrapped texture offset past the corner
				tex_offset_horizontal_corner += LROUNDED / LCORNERS;

				// Horizontal passage
				if (w > 0f)
				{
					// In Wrap mode the U axis has length LCORNERS from the inner left point, so u
					// climbs by w/LCORNERS across the strip, and the V axis (0, R) gives v 0 on
					// the inner edge and 1 on the outer edge, as in the corners.
					Vector2 UV_H_PASSAGE_START = new Vector2(offset_left_x, offset_top_y);
					Vector2 UV_H_PASSAGE = (paramSet.Texturable == TextureModeRR.Wrap) ? UV_H_PASSAGE_START : TEX_OFFSET;

					Vector2 TEX_W_H_PASSAGE = ((paramSet.Texturable == TextureModeRR.Wrap) ? new Vector2(LCORNERS, 0)  : TEX_W);
					Vector2 TEX_H_H_PASSAGE = ((paramSet.Texturable == TextureModeRR.Wrap) ? new Vector2( 0, ROUNDEDNESS ) : TEX_H);
					Vector2 TEX_UV_H_PASSAGE = ((paramSet.Texturable == TextureModeRR.Wrap) ? new Vector2(tex_offset_horizontal_corner, 0) : TEX_UV);
					// Stretch2x2 gives the strip a zero-length U axis, so every vertex gets u 0.5
					// and the middle texture column stretches along the strip; Stretch4x4 maps x
					// through 2w from the inner left line plus 0.25, so u spans 0.25..0.75.
					if (paramSet.Texturable == TextureModeRR.Stretch2x2)
					{
						UV_H_PASSAGE.X = ROUNDEDNESS;
						TEX_W_H_PASSAGE.X = 0;
						TEX_H_H_PASSAGE.Y = -ROUNDEDNESS*2;
						TEX_UV_H_PASSAGE.X = 0.5f;
					}
					else if (paramSet.Texturable == TextureModeRR.Stretch4x4)
					{
						UV_H_PASSAGE.X = offset_left_x;
						TEX_W_H_PASSAGE.X = 2f * w;
						TEX_H_H_PASSAGE.Y = -ROUNDEDNESS*4;
						TEX_UV_H_PASSAGE.X = 1f/4f;
					}

					// The strip's cross split equals the corner's radial split, so the vertices
					// along their shared edge sit at the same positions.
					CreateRectangle(vertices, ref vi, indices, ref fi, UV_H_PASSAGE_START, w, ROUNDEDNESS, UV_H_PASSAGE, TEX_W_H_PASSAGE, TEX_H_H_PASSAGE, TEX_UV_H_PASSAGE, horizontal_passage_subdivisions, rounded_corner_subdivisions, paramSet.Texturable);

					// Adjust start position with passage width
					tex_offset_horizontal_corner += w / LCORNERS;
				}

				// Top right corner
				
				Vector2 UV_TRC_START = new Vector2(offset_right_x, offset_top_y);
				
				// Passed top first, then right, so this corner's arc runs from the top edge to the
				// right edge, continuing the clockwise walk.
				Vector2 TEX_H_TRC = new Vector2(0, ROUNDEDNESS);
				Vector2 TEX_W_TRC = new Vector2(ROUNDEDNESS, 0);
				// The running Wrap offset is read here, after the top strip added its share, so
				// the order of these blocks decides the u layout around the border.
				Vector2 TEX_UV_TRC = ((paramSet.Texturable == TextureModeRR.Wrap) ? new Vector2(tex_offset_horizontal_corner, 0) : TEX_UV);
				Vector2 UV_TRC = ((paramSet.Texturable == TextureModeRR.Wrap) ? UV_TRC_START : TEX_OFFSET);
				Vector2 TEX_H_TRC2 = ((paramSet.Texturable == TextureModeRR.Wrap) ? new Vector2( LROUNDED/LCORNERS, 0f )  : TEX_W);
				Vector2 TEX_W_TRC2 = ((paramSet.Texturable == TextureModeRR.Wrap) ? new Vector2( ROUNDEDNESS, 0 ) : TEX_H);

				// The corner's frame starts at the inner right line with u offset 0.75 (0.5 for
				// Stretch2x2), so u spans 0.75..1 and v 0..0.25 from the box top in Stretch4x4.
				if (paramSet.Texturable == TextureModeRR.Stretch2x2)
				{
					UV_TRC.X = offset_right_x;
					TEX_UV_TRC.X = 0.5f;
					TEX_H_TRC2.X = ROUNDEDNESS*2;
					TEX_W_TRC2.Y = -ROUNDEDNESS*2;
				}
				else if (paramSet.Texturable == TextureModeRR.Stretch4x4)
				{
					UV_TRC.X = offset_right_x;
					TEX_UV_TRC.X = 0.75f;
					TEX_H_TRC2.X = ROUNDEDNESS*4;
					TEX_W_TRC2.Y = -ROUNDEDNESS*4;
				}

				if (paramSet.RoundedTopRight)
				{
					CreateRoundedCorner(vertices, ref vi, indices, ref fi, UV_TRC_START, TEX_H_TRC, TEX_W_TRC, UV_TRC, TEX_H_TRC2, TEX_W_TRC2, TEX_UV_TRC, rounded_corner_subdivisions, paramSet.TessLevelRoundness, paramSet.Texturable);
				}
				else
				{
					if (paramSet.Texturable == TextureModeRR.Wrap)	// Sharp corner keeps the wrapped texture running along the border
					   { CreateSharpCorner(vertices, ref vi, indices, ref fi, UV_TRC_START, TEX_H_TRC, TEX_W_TRC, UV_TRC, TEX_H_TRC2, TEX_W_TRC2, TEX_UV_TRC.X, rounded_corner_subdivisions, paramSet.TessLevelRoundness, paramSet.Texturable); }
					else { CreateRectangle(vertices, ref vi, indices, ref fi, UV_TRC_START, ROUNDEDNESS, ROUNDEDNESS, UV_TRC, TEX_H_TRC2, TEX_W_TRC2, TEX_UV_TRC, rounded_corner_subdivisions, rounded_corner_subdivisions, paramSet.Texturable); }
				}

				// tex_offset_horizontal_corner adjustment for vertical passage
				tex_offset_horizontal_corner += LROUNDED / LCORNERS;

				// Vertical passage right
				if (h > 0f)
				{
					Vector2 UV_VP_START = new Vector2(offset_right_x, offset_top_y);
					Vector2 UV_VP = (paramSet.Texturable == TextureModeRR.Wrap) ? UV_VP_START : TEX_OFFSET;
					// Wrap: the U axis (0, -LCORNERS) makes u grow downward by h/LCORNERS, and the
					// V axis (R, 0) measures outward from the inner right line.
					Vector2 TEX_H_VP = (paramSet.Texturable == TextureModeRR.Wrap) ? new Vector2( 0f, -LCORNERS ) : TEX_W;
					Vector2 TEX_W_VP = ((paramSet.Texturable == TextureModeRR.Wrap) ? new Vector2( ROUNDEDNESS, 0 ) : TEX_H);
					Vector2 TEX_UV_VP = (paramSet.Texturable == TextureModeRR.Wrap) ? new Vector2(tex_offset_horizontal_corner, 0) : TEX_UV;
					
					// Stretch2x2 zeroes the V axis so v stays 0.5 down the strip while u spans
					// 0.5..1; Stretch4x4 maps y through 2h from the inner top line plus 0.25,
					// giving v 0.25..0.75 and u 0.75..1.
					if (paramSet.Texturable == TextureModeRR.Stretch2x2)
					{
						UV_VP.X = offset_right_x;
						TEX_H_VP.X = ROUNDEDNESS*2;
						TEX_W_VP.Y = 0;
						TEX_UV_VP.X = 0.5f;
						TEX_UV_VP.Y = 0.5f;
					}
					else if (paramSet.Texturable == TextureModeRR.Stretch4x4)
					{
						UV_VP.X = offset_right_x;
						UV_VP.Y = offset_top_y;
						TEX_H_VP.X = ROUNDEDNESS*4;
						TEX_W_VP.Y = -2f * h;
						TEX_UV_VP.X = 0.75f;
						TEX_UV_VP.Y = 1f/4f;
					}
				
					
					// Negative height builds the strip downward from the inner top-right point
					// over the full inner height.
					CreateRectangle(vertices, ref vi, indices, ref fi, UV_VP_START, ROUNDEDNESS, -h, UV_VP, TEX_H_VP, TEX_W_VP, TEX_UV_VP, rounded_corner_subdivisions, vertical_passage_subdivisions, paramSet.Texturable);

					// Adjust start position with width height
					tex_offset_horizontal_corner += h / LCORNERS;
				}

				// Bottom right corner
				
				Vector2 UV_BRC_START = new Vector2(offset_right_x, offset_bottom_y);

				// Passed right first, then down, so the arc runs from the right edge to the bottom
				// edge.
				Vector2 TEX_W_BRC = new Vector2(ROUNDEDNESS, 0);
				Vector2 TEX_H_BRC = new Vector2(0, -ROUNDEDNESS);
				Vector2 TEX_UV_BRC = ((paramSet.Texturable == TextureModeRR.Wrap) ? new Vector2(tex_offset_horizontal_corner, 0) : TEX_UV);
				Vector2 UV_BRC = ((paramSet.Texturable == TextureModeRR.Wrap) ? new Vector2(offset_left_x, offset_top_y) : TEX_OFFSET);
				Vector2 TEX_H_BRC2 = ((paramSet.Texturable == TextureModeRR.Wrap) ? new Vector2( LROUNDED/LCORNERS, 0f )  : TEX_W);
				Vector2 TEX_W_BRC2 = ((paramSet.Texturable == TextureModeRR.Wrap) ? new Vector2( 0f, ROUNDEDNESS ) : TEX_H);


				// The frame starts at the inner bottom-right point with both offsets 0.75 (0.5 for
				// Stretch2x2), so Stretch4x4 maps the corner to 0.75..1 in u and v.
				if (paramSet.Texturable == TextureModeRR.Stretch2x2)
				{
					UV_BRC.X = offset_right_x;
					UV_BRC.Y = offset_bottom_y;
					TEX_UV_BRC.X = 0.5f;
					TEX_UV_BRC.Y = 0.5f;
					TEX_H_BRC2.X = ROUNDEDNESS*2;
					TEX_W_BRC2.Y = -ROUNDEDNESS*2;
				}
				else if (paramSet.Texturable == TextureModeRR.Stretch4x4)
				{
					UV_BRC.X = offset_right_x;
					UV_BRC.Y = offset_bottom_y;
					TEX_UV_BRC.X = 0.75f;
					TEX_UV_BRC.Y = 0.75f;
					TEX_H_BRC2.X = ROUNDEDNESS*4;
					TEX_W_BRC2.Y = -ROUNDEDNESS*4;
				}

				if (paramSet.RoundedBottomRight)
				{
					CreateRoundedCorner(vertices, ref vi, indices, ref fi, UV_BRC_START, TEX_W_BRC, TEX_H_BRC, UV_BRC, TEX_H_BRC2, TEX_W_BRC2, TEX_UV_BRC, rounded_corner_subdivisions, paramSet.TessLevelRoundness, paramSet.Texturable);
				}
				else
				{
					if (paramSet.Texturable == TextureModeRR.Wrap)	// Sharp corner keeps the wrapped texture running along the border
					   { CreateSharpCorner(vertices, ref vi, indices, ref fi, UV_BRC_START, TEX_W_BRC, TEX_H_BRC, UV_BRC, TEX_H_BRC2, TEX_W_BRC2, TEX_UV_BRC.X, rounded_corner_subdivisions, paramSet.TessLevelRoundness, paramSet.Texturable); }
					else { CreateRectangle(vertices, ref vi, indices, ref fi, UV_BRC_START, ROUNDEDNESS, -ROUNDEDNESS, UV_BRC, TEX_H_BRC2, TEX_W_BRC2, TEX_UV_BRC, rounded_corner_subdivisions, rounded_corner_subdivisions, paramSet.Texturable); }
				}

				// Advance the wrapped texture offset past the corner
				tex_offset_horizontal_corner += LROUNDED / LCORNERS;

				// Horizontal passage
				if (w > 0f)
				{
					Vector2 UV_HP_START = new Vector2(offset_left_x, offset_bottom_y);
					// Wrap measures from the inner right end with U axis (-LCORNERS, 0), so u
					// keeps growing as the walk moves left along the bottom, and V (0, -R) grows
					// outward, downward.
					Vector2 UV_HP = (paramSet.Texturable == TextureModeRR.Wrap) ? new Vector2(offset_right_x, offset_bottom_y) : TEX_OFFSET;
					Vector2 TEX_W_HP = (paramSet.Texturable == TextureModeRR.Wrap) ? new Vector2( -LCORNERS, 0 ) : TEX_W;
					Vector2 TEX_H_HP = ((paramSet.Texturable == TextureModeRR.Wrap) ? new Vector2( 0, -ROUNDEDNESS ) : TEX_H);
					Vector2 TEX_UV_HP = (paramSet.Texturable == TextureModeRR.Wrap) ? new Vector2(tex_offset_horizontal_corner, 0) : TEX_UV;
					
					// Stretch2x2 pins u to 0.5 with v 0.5..1 from the inner bottom line;
					// Stretch4x4 gives u 0.25..0.75 and v 0.75..1.
					if (paramSet.Texturable == TextureModeRR.Stretch2x2)
					{
						UV_HP.X = offset_left_x;
						UV_HP.Y = offset_bottom_y;
						TEX_W_HP.X = 0;
						TEX_H_HP.Y = -ROUNDEDNESS*2;
						TEX_UV_HP.X = 0.5f;
						TEX_UV_HP.Y = 0.5f;
					}
					else if (paramSet.Texturable == TextureModeRR.Stretch4x4)
					{
						UV_HP.X = offset_left_x;
						UV_HP.Y = offset_bottom_y;
						TEX_W_HP.X = 2f * w;
						TEX_H_HP.Y = -ROUNDEDNESS*4;
						TEX_UV_HP.X = 1f/4f;
						TEX_UV_HP.Y = 3f/4f;
					}
					

					CreateRectangle(vertices, ref vi, indices, ref fi, UV_HP_START, w, -ROUNDEDNESS, UV_HP, TEX_W_HP, TEX_H_HP, TEX_UV_HP, horizontal_passage_subdivisions, rounded_corner_subdivisions, paramSet.Texturable);

					// Adjust start position with passage width
					tex_offset_horizontal_corner += w / LCORNERS;
				}

				// Bottom left corner
				
				Vector2 UV_BLC_START = new Vector2(offset_left_x, offset_bottom_y);

				// Passed down first, then left, so the arc runs from the bottom edge to the left
				// edge, where the top-left corner's arc began.
				Vector2 TEX_W_BLC = new Vector2(0, -ROUNDEDNESS);
				Vector2 TEX_H_BLC = new Vector2(-ROUNDEDNESS, 0);
				Vector2 TEX_UV_BLC = ((paramSet.Texturable == TextureModeRR.Wrap) ? new Vector2(tex_offset_horizontal_corner, 0) : TEX_UV);
				Vector2 UV_BLC = ((paramSet.Texturable == TextureModeRR.Wrap) ? new Vector2(offset_left_x, offset_top_y) : TEX_OFFSET);

				Vector2 TEX_H_BLC2 = ((paramSet.Texturable == TextureModeRR.Wrap) ? new Vector2( LROUNDED/LCORNERS, 0f )  : TEX_W);
				Vector2 TEX_W_BLC2 = ((paramSet.Texturable == TextureModeRR.Wrap) ? new Vector2( 0f, ROUNDEDNESS ) : TEX_H);

				// Both Stretch modes keep u measured from the box's left edge, 0..0.5 or 0..0.25,
				// and move v to start at the inner bottom line with offset 0.5 or 0.75.
				if (paramSet.Texturable == TextureModeRR.Stretch2x2)
				{
					UV_BLC.Y = offset_bottom_y;
					TEX_H_BLC2.X = ROUNDEDNESS*2;
					TEX_W_BLC2.Y = -ROUNDEDNESS*2;
					TEX_UV_BLC.Y = 0.5f;
				}
				else if (paramSet.Texturable == TextureModeRR.Stretch4x4)
				{
					UV_BLC.Y = offset_bottom_y;
					TEX_H_BLC2.X = ROUNDEDNESS*4;
					TEX_W_BLC2.Y = -ROUNDEDNESS*4;
					TEX_UV_BLC.Y = 0.75f;
				}


				if (paramSet.RoundedBottomLeft)
				{
					CreateRoundedCorner(vertices, ref vi, indices, ref fi, UV_BLC_START, TEX_W_BLC, TEX_H_BLC, UV_BLC, TEX_H_BLC2, TEX_W_BLC2, TEX_UV_BLC, rounded_corner_subdivisions, paramSet.TessLevelRoundness, paramSet.Texturable);
				}
				else
				{
					if (paramSet.Texturable == TextureModeRR.Wrap)	// Sharp corner keeps the wrapped texture running along the border
					   { CreateSharpCorner(vertices, ref vi, indices, ref fi, UV_BLC_START, TEX_W_BLC, TEX_H_BLC, UV_BLC, TEX_H_BLC2, TEX_W_BLC2, TEX_UV_BLC.X, rounded_corner_subdivisions, paramSet.TessLevelRoundness, paramSet.Texturable); }
					else { CreateRectangle(vertices, ref vi, indices, ref fi, UV_BLC_START, -ROUNDEDNESS, -ROUNDEDNESS, UV_BLC, TEX_H_BLC2, TEX_W_BLC2, TEX_UV_BLC, rounded_corner_subdivisions, rounded_corner_subdivisions, paramSet.Texturable); }
				}

				// Advance the wrapped texture offset past the corner
				tex_offset_horizontal_corner += LROUNDED / LCORNERS;

				// Vertical passage left
				if (h > 0f)
				{
					// Wrap measures from the inner bottom-left point with U axis (0, LCORNERS), so
					// u rises going up and reaches 1 at the top-left corner, closing the loop.
					Vector2 UV_H_START_LEFT_PASSAGE = new Vector2(offset_left_x, offset_top_y);
					Vector2 UV_H_LEFT_PASSAGE = (paramSet.Texturable == TextureModeRR.Wrap) ? new Vector2(offset_left_x, offset_bottom_y) : TEX_OFFSET;
					Vector2 TEX_H_LEFT_PASSAGE = (paramSet.Texturable == TextureModeRR.Wrap) ? new Vector2(0, LCORNERS) : TEX_W;
					Vector2 TEX_W_LEFT_PASSAGE = (paramSet.Texturable == TextureModeRR.Wrap) ? new Vector2(-ROUNDEDNESS, 0) : TEX_H;
					Vector2 TEX_UV_LEFT_PASSAGE = (paramSet.Texturable == TextureModeRR.Wrap) ? new Vector2(tex_offset_horizontal_corner, 0) : TEX_UV;
					
					// Stretch2x2 pins v to 0.5 with u 0..0.5; Stretch4x4 gives u 0..0.25 and v
					// 0.25..0.75 measured from the inner top line.
					if (paramSet.Texturable == TextureModeRR.Stretch2x2)
					{
						UV_H_LEFT_PASSAGE.Y = offset_bottom_y;
						TEX_H_LEFT_PASSAGE.X = ROUNDEDNESS*2;
						TEX_W_LEFT_PASSAGE.Y = 0;
						TEX_UV_LEFT_PASSAGE.Y = 0.5f;
					}
					else if (paramSet.Texturable == TextureModeRR.Stretch4x4)
					{
						UV_H_LEFT_PASSAGE.Y = offset_top_y;
						TEX_H_LEFT_PASSAGE.X = ROUNDEDNESS*4;
						TEX_W_LEFT_PASSAGE.Y = -2f * h;
						TEX_UV_LEFT_PASSAGE.Y = 0.25f;
					}
					

					CreateRectangle(vertices, ref vi, indices, ref fi, UV_H_START_LEFT_PASSAGE, -ROUNDEDNESS, -h, UV_H_LEFT_PASSAGE, TEX_H_LEFT_PASSAGE, TEX_W_LEFT_PASSAGE, TEX_UV_LEFT_PASSAGE, rounded_corner_subdivisions, vertical_passage_subdivisions, paramSet.Texturable);

					// Adjust start position with passage height
					tex_offset_horizontal_corner += h / LCORNERS;
				}

				// Inner area (Subset Filled)
				if (paramSet.SubsetFilled && w > 0f && h > 0f)
				{
					// Skipped when the radius reaches half a side, since w or h is then 0. Wrap
					// gives zero axes, so the inner area takes the single coordinate (0, 0);
					// Stretch2x2 pins it to (0.5, 0.5); Stretch4x4 maps it to the middle
					// 0.25..0.75 square; other modes keep the box frame so it lines up with the
					// patches around it.
					Vector2 UV_A_OFFSET = ((paramSet.Texturable == TextureModeRR.Wrap) ? new Vector2(0, 0) : TEX_OFFSET);
					Vector2 UV_A_WAA = ((paramSet.Texturable == TextureModeRR.Wrap) ? new Vector2(0, 0) : TEX_W);
					Vector2 UV_A_HAA = ((paramSet.Texturable == TextureModeRR.Wrap) ? new Vector2(0, 0) : TEX_H);
					Vector2 UV_A_UV = TEX_UV;

					if (paramSet.Texturable == TextureModeRR.Stretch2x2)
					{
						UV_A_WAA.X = 0f;
						UV_A_HAA.Y = 0f;
						UV_A_UV.X = 0.5f;
						UV_A_UV.Y = 0.5f;
					}
					else if (paramSet.Texturable == TextureModeRR.Stretch4x4)
					{
						UV_A_OFFSET.X = offset_left_x;
						UV_A_OFFSET.Y = offset_top_y;
						UV_A_WAA.X = 2f * w;
						UV_A_HAA.Y = -2f * h;
						UV_A_UV.X = 0.25f;
						UV_A_UV.Y = 1f/4f;
					}

					// Using the strip subdivision counts makes the inner grid's edge vertices
					// match the long sides of the four strips.
					CreateRectangle(vertices, ref vi, indices, ref fi, new Vector2(offset_left_x, offset_top_y), w, -h, UV_A_OFFSET, UV_A_WAA, UV_A_HAA, UV_A_UV, horizontal_passage_subdivisions, vertical_passage_subdivisions, paramSet.Texturable);
				}
			}

			/// <summary>
			/// Simple rectangle, vertices must point to the first vertex of the buffer
			/// </summary>
			static unsafe void CreateRectangle(VertexPNBT* vertices, ref ushort vertexIndex, uint* indices, ref ushort faceIndex, 
				Vector2 origin, float width, float height, Vector2 texOrigin, Vector2 texAxisU, Vector2 texAxisV, Vector2 texOffset,
				int tessLevelX, int tessLevelY, TextureModeRR texturable)
			{

				// Temporary constants
				int vxBase = vertexIndex;
				// Vertices go column by column, tessLevelX + 2 columns of tessLevelY + 2 rows, so
				// vertex (x, y) sits at vxBase + x·(tessLevelY + 2) + y; levels 1 and 1 give 9
				// vertices and 8 triangles.
				float texAxisUlen = texAxisU.Length();
				float texAxisVlen = texAxisV.Length();

				// Create vertices
				for (int x = 0; x < tessLevelX + 2; x++)
				{
					// width and height may be negative, which mirrors the grid left or down from
					// origin.
					float nx = (float)x / (float)(tessLevelX + 1);
					for (int y = 0; y < tessLevelY + 2; y++)
					{
						Vector2 vertex = new Vector2(origin.X + width * nx, origin.Y + height * (float)y / (float)(tessLevelY + 1));
						// Each coordinate is the vertex offset from texOrigin projected on the
						// axis and divided by the axis length squared, so texOrigin + axis maps to
						// 1; a zero-length axis yields only the offset.
						float v = ((texAxisUlen == 0f) ? 0f : (Vector2.Dot(vertex - texOrigin, texAxisU) / (texAxisUlen * texAxisUlen))) + texOffset.X;
						float t = ((texAxisVlen == 0f) ? 0f : (Vector2.Dot(vertex - texOrigin, texAxisV) / (texAxisVlen * texAxisVlen))) + texOffset.Y;
						// vertexIndex and faceIndex are ushort, so one mesh must stay below 65536
						// vertices and triangles or the counters wrap to 0.
						vertices[vertexIndex].Set(vertex.X, vertex.Y, 0, 0, 0, -1, v, t, 0, 0, 0, 1);
						vertexIndex++;
					}
				}

				// Indices pattern for a single subdivisional square, winding depends on the sign of the area
				bool positiveArea = (height * width > 0);
				// Quad pattern: 0 and 1 are rows y and y + 1 of column x, and 2 + tessLevelY and 3
				// + tessLevelY are the same rows of column x + 1.
				ushort[] INDEX_SUBSET = {0, (ushort) (2 + tessLevelY), 1, 1, (ushort) (2 + tessLevelY), (ushort) (3 + tessLevelY)};
				ushort[] INDEX_NEG_SUBSET = {1, (ushort) (3 + tessLevelY), 0, 0, (ushort) (3 + tessLevelY), (ushort) (2 + tessLevelY)};
				// A negative area mirrors the grid, which reverses the turn of each triangle;
				// picking the other pattern then keeps the winding the same in the plane, so every
				// patch faces the same way.
				ushort[] INDEX_SUB = (positiveArea) ? INDEX_NEG_SUBSET : INDEX_SUBSET;

				// Start at vertexIndex
				int ibase = vxBase;

				// Create faces
				for (int x = 0; x < tessLevelX + 1; x++)
				{
					for (int y = 0; y < tessLevelY + 1; y++)
					{
						// 3 indices per face
						int fb = 3 * faceIndex;

						// Insert global base into Indices pattern
						indices[fb] = (uint) (INDEX_SUB[0] + ibase);
						// faceIndex counts triangles, so one quad writes six indices at
						// 3·faceIndex and then advances it by 2.
						indices[fb+1] = (uint) (INDEX_SUB[1] + ibase);
						indices[fb+2] = (uint) (INDEX_SUB[2] + ibase);
						indices[fb+3] = (uint) (INDEX_SUB[3] + ibase);
						indices[fb+4] = (uint) (INDEX_SUB[4] + ibase);
						indices[fb+5] = (uint) (INDEX_SUB[5] + ibase);

						// 2 faces per inputted index (eg. a square with two triangles)
						faceIndex += 2;

						// Next tessellation square
						ibase++;
					}
					// Skip the last vertex of the column
					ibase++;
				}
			}

			/// <summary>
			/// Rounded corner, vertices must point to the first vertex of the buffer
			/// </summary>
			static unsafe void CreateRoundedCorner(VertexPNBT* vertices, ref ushort vertexIndex, uint* indices, ref ushort faceIndex,
				Vector2 origin, Vector2 axisX, Vector2 axisY, Vector2 texOrigin, Vector2 texAxisU, Vector2 texAxisV, Vector2 texOffset,
				int tessLevelX, int tessLevelY, TextureModeRR texturable)
			{

				// Temporary constants
				int vxBase = vertexIndex;
				// x walks radially from origin (nx 0) to the arc (nx 1), y walks the angle from
				// axisX to axisY in tessLevelY + 1 equal steps of a quarter turn; levels 1 and 2
				// give 3 columns of 4 rows, 12 vertices, the first column all at origin.
				float texAxisUlen = texAxisU.Length();
				float texAxisVlen = texAxisV.Length();

				for (int x = 0; x < tessLevelX + 2; x++)
				{
					float nx = (float)x / (float)(tessLevelX + 1);
					for (int y = 0; y < tessLevelY + 2; y++)
					{
						float alpha = ((float)Math.PI * 0.5f) * ((float)y / (float)(tessLevelY + 1));
						float sin = (float)Math.Sin(alpha);
						float cos = (float)Math.Cos(alpha);

						// Avoid floating point imprecision with lower tessellation levels
						if (y == tessLevelY + 1) { sin = 1; cos = 0; }

						// Axes of equal length at right angles, as every call here passes, give a
						// true quarter circle; the exact last row makes the arc end on the
						// adjoining strip's edge.
						Vector2 vertex = origin + (axisX * cos + axisY * sin) * nx;
					
						// Wrap takes coordinates from the row and column fractions: u advances
						// evenly with the angle over texAxisU's length from texOffset.X, and v is
						// the radial fraction, 0 at the inner point and 1 on the arc.
						if (texturable == TextureModeRR.Wrap)
						{
							float texV = (float)y / (float)(tessLevelY + 1) * texAxisUlen + texOffset.X;
							float texT = nx + texOffset.Y;
							vertices[vertexIndex].Set(vertex.X, vertex.Y, 0, 0, 0, -1, texV, texT, 0, 0, 0, 1);
						}
						else
						{
							// Texture position projected onto the texture axes
							float v = ((texAxisUlen == 0f) ? 0f : (Vector2.Dot(vertex - texOrigin, texAxisU) / (texAxisUlen * texAxisUlen))) + texOffset.X;
							float t = ((texAxisVlen == 0f) ? 0f : (Vector2.Dot(vertex - texOrigin, texAxisV) / (texAxisVlen * texAxisVlen))) + texOffset.Y;
							vertices[vertexIndex].Set(vertex.X, vertex.Y, 0, 0, 0, -1, v, t, 0, 0, 0, 1);
						}

						// Advance vertexIndex by 1;
						vertexIndex++;
					}
				}

				// Create faces
				ushort[] INDEX_SUB = {0, (ushort) (2 + tessLevelY), 1, 1, (ushort) (2 + tessLevelY), (ushort) (3 + tessLevelY)};

				// First column collapses into the origin, so it is made of single triangles
				int ibase = vxBase;
				// Each triangle joins one first-column vertex, all at origin, to two neighbours in
				// column 1, giving a fan of tessLevelY + 1 triangles instead of degenerate quads.
				for (int y = 0; y < tessLevelY + 1; y++) {
					// 3 indices per face
					int fb = 3 * faceIndex;

					indices[fb] = (uint) (ibase);
					indices[fb + 1] = (uint) (ibase + tessLevelY + 2);
					indices[fb + 2] = (uint) (ibase + tessLevelY + 3);

					// 1 face per index y
					faceIndex += 1;
					ibase += 1;
				}
				
				// Skip the last vertex of the first column
				ibase++;
				
				// Create all other faces
				for (int x = 1; x < tessLevelX + 1; x++)
				{
					// Remaining columns are quads as in CreateRectangle, always with the same
					// pattern; levels 1 and 2 give 3 fan plus 6 quad triangles, 9 in all.
					for (int y = 0; y < tessLevelY + 1; y++)
					{
						// 3 indices per face
						int fb = 3 * faceIndex;

						// Insert global base into Indices pattern
						indices[fb]   = (uint) (INDEX_SUB[0] + ibase);
						indices[fb+1] = (uint) (INDEX_SUB[1] + ibase);
						indices[fb+2] = (uint) (INDEX_SUB[2] + ibase);
						indices[fb+3] = (uint) (INDEX_SUB[3] + ibase);
						indices[fb+4] = (uint) (INDEX_SUB[4] + ibase);
						indices[fb+5] = (uint) (INDEX_SUB[5] + ibase);

						// 2 faces per inputted index (y)
						faceIndex += 2;
						ibase++;
					}
					// Skip the last vertex of the column
					ibase++;
				}
			}
			
			/// <summary>
			/// Sharp corner, vertices must point to the first vertex of the buffer
			/// </summary>
			static unsafe void CreateSharpCorner(VertexPNBT* vertices, ref ushort vertexIndex, uint* indices, ref ushort faceIndex,
				Vector2 origin, Vector2 axisX, Vector2 axisY, Vector2 texOrigin, Vector2 texAxisU, Vector2 texAxisV, float texOffsetU,
				int tessLevelX, int tessLevelY, TextureModeRR texturable)
			{
				// Temporary constants
				int vxBase = vertexIndex;

				// Forces the row level odd so a middle row lands exactly on the square's outer
				// corner: 4 becomes 5, 3 stays 3. Vertex and triangle counts follow this adjusted
				// level, not the value passed in.
				tessLevelY = tessLevelY / 2* 2 + 1;
				// Level 5 gives 3: rows 0..2 slide along the axisX side, row 3 is the corner, and
				// rows 4..6 slide along the axisY side back to axisY.
				int horizontal_tessLevel = (tessLevelY + 1) / 2;
				float texAxisUlen = texAxisU.Length();
				
				// Step lengths for sliding along each side, one per row.
				Vector2 axisXt = axisX * 1f /(float) horizontal_tessLevel;
				Vector2 axisYt = axisY * 1f /(float) horizontal_tessLevel;

				for (int x = 0; x < tessLevelX + 2; x++)
				{
					float nx = (float)x / (float)(tessLevelX + 1);
					for (int y = 0; y < tessLevelY + 2; y++)
					{
						Vector2 vertex;

						if (y < horizontal_tessLevel) 
						{
							// Rows before the middle run from axisX toward axisX + axisY, all
							// scaled by nx, so inner columns are smaller copies shrinking to
							// origin.
							vertex = origin + (axisX + axisYt * y) * nx;
						}
						else if (y == horizontal_tessLevel)
						{
							vertex = origin + (axisX + axisY) * nx;
						}
						else 
						{
							// Rows after the middle run from the corner toward axisY, reaching it
							// on the last row.
							vertex = origin + (axisY + axisXt * (tessLevelY + 1 - y)) * nx;
						}
					
						// Texture position along the border
						float v = (float)y / (float)(tessLevelY + 1) * texAxisUlen + texOffsetU;
						// As in the rounded corner's Wrap path, u is spread evenly by row over
						// texAxisU's length from texOffsetU, so it ends where the next strip
						// starts, and v is the column fraction.
						float t = nx;
						vertices[vertexIndex].Set(vertex.X, vertex.Y, 0, 0, 0, -1, v, t, 0, 0, 0, 1);
						
						// Advance vertexIndex by 1;
						vertexIndex++;
					}
				}

				// Create faces
				ushort[] INDEX_SUB = {0, (ushort) (2 + tessLevelY), 1, 1, (ushort) (2 + tessLevelY), (ushort) (3 + tessLevelY)};

				// First column collapses into the origin, so it is made of single triangles
				int ibase = vxBase;
				// Same fan as in CreateRoundedCorner, since the first column also collapses into
				// origin.
				for (int y = 0; y < tessLevelY + 1; y++) {
					// 3 indices per face
					int fb = 3 * faceIndex;

					indices[fb] = (uint) (ibase);
					indices[fb + 1] = (uint) (ibase + tessLevelY + 2);
					indices[fb + 2] = (uint) (ibase + tessLevelY + 3);

					// 1 face per index y
					faceIndex += 1;
					ibase += 1;
				}
				
				// Skip the last vertex of the first column
				ibase++;
				
				// Create all other faces
				for (int x = 1; x < tessLevelX + 1; x++)
				{
					// Remaining columns are quads with the same pattern as in CreateRoundedCorner.
					for (int y = 0; y < tessLevelY + 1; y++)
					{
						// 3 indices per face
						int fb = 3 * faceIndex;

						// Insert global base into Indices pattern
						indices[fb]   = (uint) (INDEX_SUB[0] + ibase);
						indices[fb+1] = (uint) (INDEX_SUB[1] + ibase);
						indices[fb+2] = (uint) (INDEX_SUB[2] + ibase);
						indices[fb+3] = (uint) (INDEX_SUB[3] + ibase);
						indices[fb+4] = (uint) (INDEX_SUB[4] + ibase);
						indices[fb+5] = (uint) (INDEX_SUB[5] + ibase);

						// 2 faces per inputted index (y)
						faceIndex += 2;
						ibase++;
					}
					// Skip the last vertex of the column
					ibase++;
				}
			}
		}
		#endregion

		#region CubePS

		public partial struct CubePS : IResourcePSName
		{
			/// <summary>
			/// As a struct, a default CubePS has every size, level and count at zero and every flag
			/// false.
			/// </summary>
			public float Width;
			public float Height;
			public float Depth;
			public float BevelRadiusAbs;

			public VAlignmentX AlignX;
			public VAlignmentY AlignY;
			public VAlignmentZ AlignZ;

			public ushort TessLevelX;
			public ushort TessLevelY;
			public ushort TessLevelZ;
			public ushort TessLevelBevel;
			public ushort TessBevelSphere;

			public TextureMode3D Texturable;

			/// <summary>
			/// Internal members are visible only inside this assembly, so code outside it can set
			/// the public parameters above but not these counts, flat sizes or flags.
			/// </summary>
			internal int NumVerts;
			internal int NumFaces;

			internal int NumVertsCube;
			internal int NumFaceCube;

			internal int NumVertsCyl;
			internal int NumFaceCyl;

			internal int NumVertsSphr;
			internal int NumFaceSphr;

			internal float Width_Flat;
			internal float Height_Flat;
			internal float Depth_Flat;

			internal bool FrontBack;
			internal bool RightLeft;
			internal bool TopBottom;
		}
		#endregion
	}
	#endregion

}
