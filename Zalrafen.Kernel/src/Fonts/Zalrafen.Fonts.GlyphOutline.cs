/*
 * Turns WPF glyph outlines into data for font building. GetGlyphPolygons and the first
 * GetGlyphPolygon flatten each figure twice, wrap it in a Contour, and let Contour.CreateVPolygon
 * nest the contours into an outer/inner VPolygon tree. The second GetGlyphPolygon instead emits
 * raw line and cubic points with the segment flags of NativeFontGen.SegmentEnum, scaled to a final
 * size. Winding comes from the shoelace sum in IsCWWinding, and nesting comes from integer
 * bounding boxes sorted by area. Failures inside the WPF calls are logged through VLog rather than
 * rethrown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Sys;
using static Zalrafen.Kernel.Tools.PerfMon;
using SlimDX;

namespace Zalrafen.Fonts
{
  /// <summary>
  /// Provides platform independent access to Glphy outlines.
  /// </summary>
  public class GlyphOutline
  {

    /// <summary>
    /// Gets outlines of a giph.
		/// </summary>
    /// <param name="glyphTypeface">Glyph typeface to use</param>
    /// <param name="glyphIndex">The index of the glyph to extract</param>
    /// <param name="flatness">Curve flattening criterium.</param>
    /// <returns>VPolygon with all the contours of the glyph.</returns>
    public static VPolygon GetGlyphPolygon(System.Windows.Media.GlyphTypeface glyphTypeface, ushort glyphIndex, double glyphRenderSize, double glyphFinalSize, double flatness, float shrinkEdgeThresh, float extrudeEdgeThresh, bool alignToZero)
    {
			// Returns null instead of throwing when there is no typeface or the index is above
			// GlyphCount.
			if (glyphTypeface == null || glyphIndex < 0 || glyphIndex > glyphTypeface.GlyphCount)
				return null;
			
			VPolygon polygon = null;


      // Any exception is logged and the method returns whatever polygon was built, which is null
      // unless the failure happened after CreateVPolygon.
      try
      {
        // load glyph outline from WPF
        Geometry glyphGeometry = glyphTypeface.GetGlyphOutline(glyphIndex, glyphRenderSize, 0);
        // get the flattened path geometry
				PathGeometry flattenedGeometry = glyphGeometry.GetFlattenedPathGeometry(flatness, ToleranceType.Absolute);
        // and its figures
        PathFigureCollection flattenedFigures = flattenedGeometry.Figures;

				// A second flattening with a fixed absolute tolerance of 20. Both flattenings are
				// indexed with the same figureIndex, so they must yield the same figures in the
				// same order.
				PathGeometry flattenedGeometryHD = glyphGeometry.GetFlattenedPathGeometry(20, ToleranceType.Absolute);
				PathFigureCollection flattenedFiguresHD = flattenedGeometryHD.Figures;

        PathFigure figure = null;
        PolyLineSegment segment = null;

        int tempCount = flattenedFigures.Count;
				List<Contour> sortedContours = new List<Contour>(tempCount);

        // Process each figure
        for (int figureIndex = 0; figureIndex < tempCount; figureIndex++)
        {
				  // points is filled from the tolerance-20 flattening and hdPoints from the
				  // caller's flatness.
				  List<SlimDX.Vector2> points = new List<SlimDX.Vector2>(16);
          List<SlimDX.Vector2> hdPoints = new List<SlimDX.Vector2>(16);

					figure = flattenedFiguresHD[figureIndex];
          PathSegmentCollection segments = figure.Segments;
          int segmentCount = segments.Count;
          bool ccWinding = false;

					for (int i = 0; i < segmentCount; i++)
					{
						// The cast holds because flattened geometry consists of polyline segments.
						// Any other segment type throws and lands in the catch below.
						segment = (PolyLineSegment)segments[i];
						PointCollection points2 = segment.Points;
						foreach (Point point in points2)
						{
							// Y is negated to turn WPF's downward y axis into an upward one.
							points.Add(new SlimDX.Vector2((float)point.X, -(float)point.Y));
						}
					}

          // Winding is judged on the tolerance-20 outline.
          ccWinding = IsCWWinding(points.ToArray());
					// The constructor computes the bounding box from these tolerance-20 points.
					Contour contour = new Contour(ccWinding, points.ToArray());

          figure = flattenedFigures[figureIndex];
          segments = figure.Segments;
          segmentCount = segments.Count;


          // Process every segment
          for (int i = 0; i < segmentCount; i++)
          {
            segment = (PolyLineSegment)segments[i];
            PointCollection points2 = segment.Points;
            foreach (Point point in points2)
            {
              hdPoints.Add(new SlimDX.Vector2((float)point.X, -(float)point.Y));
            }
          }

          // The vectors are replaced by the caller-flatness points, but the box and winding are
          // not recomputed. Nesting therefore uses the tolerance-20 outline while the polygon
          // stores the caller-flatness one.
          contour.Vectors = hdPoints.ToArray();
					sortedContours.Add(contour);
				}

				polygon = Contour.CreateVPolygon(sortedContours.ToArray(), glyphIndex, shrinkEdgeThresh, extrudeEdgeThresh);
				if (polygon != null)
				{
					// The box comes from the unflipped WPF geometry at glyphRenderSize, not from
					// the negated points.
					polygon.SetBoundingBox((float)(glyphGeometry.Bounds.X),
																	(float)(glyphGeometry.Bounds.Y),
																	(float)(glyphGeometry.Bounds.Width),
																	(float)(glyphGeometry.Bounds.Height));
					if (alignToZero)
						polygon.MoveMinXToZero();
				}
			}
      catch (Exception e)
      {
				String message = String.Format("Acquiring Glyph outlines from WPF failed: {0}", e.Message);
				VLog.Error("Fonts", message, VPopup.Never); 
      }
			return polygon;
		}


		/// <summary>
		/// Gets the sharp edged glyph polygons for a GlyphTypeface and an array of glyph indices.
		/// </summary>
		/// <param name="glyphTypeface">GlyphTypeface to use </param>
		/// <param name="unicodeIndices">Indices of the glyph to extract</param>
		/// <param name="flatness">Flatness threshold for outline vectors</param>
		/// <returns>SortedList of VPolygons</returns>
		public static SortedList<ushort, VPolygon> GetGlyphPolygons(System.Windows.Media.GlyphTypeface glyphTypeface, ushort[] unicodeIndices, double flatness, float shrinkEdgeThresh, float extrudeEdgeThresh, bool alignToZero, VRenderer renderer)
		{
			// Unlike the single-glyph overload, bad arguments throw here.
			if (unicodeIndices == null || unicodeIndices.Length == 0)
				throw new ArgumentException("No glyph indices specified!");


			if (glyphTypeface == null)
				throw new NullReferenceException("GlyphTypeface is null!");

			ushort glyphIndex = 0;

			try
			{
        int tempCount = unicodeIndices.Length;
				// Keys are glyph indices, not the character codes passed in.
				SortedList<ushort, VPolygon> glyphPolygons = new SortedList<ushort, VPolygon>(tempCount);
				bool ownProgress = false;

				// An existing progress item is extended by the glyph count. Otherwise this method
				// creates its own progress item and removes it again at the end.
				if (renderer != null && renderer.Progress != null)
				{
					renderer.Progress.Max += tempCount;
				}
				else if (renderer != null)
				{
					renderer.Progress = new ProgressItem("Extracting Glyph polygons", Zalrafen.Kernel.ProgressType.Percentage, tempCount);
					ownProgress = true;
				}

				// Step between progress updates: 1500 glyphs use 50, 5000 use 100 and 20000 use
				// 200. Exactly 2000 or exactly 10000 keep 50.
				int increasment = 50;
				if (tempCount > 2000 && tempCount < 10000)
				{
					increasment = 100;
				}
				else if (tempCount > 10000)
				{
					increasment = 200;
				}

				for (int glyphIndices = 0; glyphIndices < tempCount; glyphIndices++)
				{
					VPolygon glyphPolygon = null;
					
					try
					{
						// Characters without a glyph are skipped with no entry, and continue also
						// skips that iteration's progress check.
						if(!glyphTypeface.CharacterToGlyphMap.TryGetValue(unicodeIndices[glyphIndices], out glyphIndex))
							continue;
						
						// Several characters can map to one glyph; only the first is extracted.
						if (glyphPolygons.ContainsKey(glyphIndex))
							continue;

						// load glyph outline from WPF
						Geometry glyphGeometry = glyphTypeface.GetGlyphOutline(glyphIndex, 512, 0);

						// get the flattened path geometry
						PathGeometry flattenedGeometry = glyphGeometry.GetFlattenedPathGeometry(flatness, ToleranceType.Absolute);
						// and its figures
						PathFigureCollection flattenedFigures = flattenedGeometry.Figures;

						// Same two-pass flattening as the single-glyph overload: winding and boxes
						// come from tolerance 20, vectors from the caller's flatness.
						PathGeometry flattenedGeometryHD = glyphGeometry.GetFlattenedPathGeometry(20, ToleranceType.Absolute);
						PathFigureCollection flattenedFiguresHD = flattenedGeometryHD.Figures;

						PathFigure figure = null;
						PolyLineSegment segment = null;

						int figureCount = flattenedFigures.Count;
						List<Contour> sortedContours = new List<Contour>(figureCount);

						// Process each figure
						for (int figureIndex = 0; figureIndex < figureCount; figureIndex++)
						{
							List<SlimDX.Vector2> points = new List<SlimDX.Vector2>(16);
							List<SlimDX.Vector2> hdPoints = new List<SlimDX.Vector2>(16);

							figure = flattenedFiguresHD[figureIndex];
							PathSegmentCollection segments = figure.Segments;
							int segmentCount = segments.Count;
							bool ccWinding = false;

							for (int i = 0; i < segmentCount; i++)
							{
								segment = (PolyLineSegment)segments[i];
								PointCollection points2 = segment.Points;
								foreach (Point point in points2)
								{
									points.Add(new SlimDX.Vector2((float)point.X, -(float)point.Y));
								}
							}

							ccWinding = IsCWWinding(points.ToArray());
							Contour contour = new Contour(ccWinding, points.ToArray());

							figure = flattenedFigures[figureIndex];
							segments = figure.Segments;
							segmentCount = segments.Count;

							// Process every segment
							for (int i = 0; i < segmentCount; i++)
							{
								segment = (PolyLineSegment)segments[i];
								PointCollection points2 = segment.Points;
								foreach (Point point in points2)
								{
									hdPoints.Add(new SlimDX.Vector2((float)point.X, -(float)point.Y));
								}
							}

							contour.Vectors = hdPoints.ToArray();
							sortedContours.Add(contour);
						}

						// Contours are nested under an id equal to the glyph index.
						glyphPolygon = Contour.CreateVPolygon(sortedContours.ToArray(), glyphIndex, shrinkEdgeThresh, extrudeEdgeThresh);
						if (glyphPolygon != null)
						{
							glyphPolygon.SetBoundingBox((float)(glyphGeometry.Bounds.X),
																	(float)(glyphGeometry.Bounds.Y),
																	(float)(glyphGeometry.Bounds.Width),
																	(float)(glyphGeometry.Bounds.Height));
							if (alignToZero)
								glyphPolygon.MoveMinXToZero();
							
						}
					}
					catch (Exception e)
					{
						// A per-glyph failure is only logged, and the loop continues with
						// glyphPolygon still null.
						string message = string.Format("Acquiring Glyph polygon from WPF failed: {0}", e.Message);
						VLog.Error("Fonts", message, VPopup.Never);
					}
          
					// A failed glyph is stored as a null entry under the current glyphIndex. An
					// Add on an existing key throws ArgumentException, which the outer catch turns
					// into a null result.
					glyphPolygons.Add(glyphIndex, glyphPolygon);

					if (renderer != null && renderer.Progress != null)
					{
						if((glyphIndices + 1) % increasment == 0) //optimierung, da intensive String generierung
							renderer.Progress.Increase(increasment, "Glyphs #{0}/{1}", new object[] { (glyphIndices + 1), tempCount }); 
					}
				}

				// A shared progress item receives the remainder of the steps. For example, 130
				// glyphs with step 50 tick at 50 and 100, and the last 30 are added here.
				if (renderer != null && renderer.Progress != null)
				{//da / mit integer
					if (ownProgress)
					{
						renderer.Progress.Finish();
						renderer.Progress = null;
					}
					else
					{
						renderer.Progress.Increase(tempCount % increasment, "Glyphs #{0}/{1}", new object[] { tempCount, tempCount });
					}
				}

				return glyphPolygons;
			}
			catch (Exception e)
			{
				String message = String.Format("Acquiring Glyph polygons from WPF failed: {0}", e.Message);
				VLog.Error("Fonts", message, VPopup.Never);
				// Any exception escaping the per-glyph handler discards all glyphs and yields
				// null.
				return null;
			}
		}

    /// <summary>
    /// Gets outlines of a giph in normal or high resolution.
    /// </summary>
    /// <param name="glyphTypeface">Glyph typeface to use</param>
    /// <param name="glyphIndex">The index of the glyph to extract</param>
    /// <param name="vertices">Array with point coordinates</param>
    /// <param name="segments">Array with point segments</param>
    /// <returns>Success</returns>
    public static bool GetGlyphPolygon(System.Windows.Media.GlyphTypeface glyphTypeface, ushort glyphIndex, double glyphRenderSize, double glyphFinalSize, VRenderer renderer,  out float[] vertices, out int[] segments)
    {
      // This variant throws on a null typeface before entering the try.
      if (glyphTypeface == null)
        throw new NullReferenceException("GlyphTypeface is null!");

      List<double> positions = new List<double>();
      List<int> vSegments = new List<int>();
      Rect bounds;
      try
      {
        // load glyph outline from WPF
        Geometry glyphGeometry = glyphTypeface.GetGlyphOutline(glyphIndex, glyphRenderSize, 0);
        bounds = glyphGeometry.Bounds;
        // No flattening happens here, so Bezier segments stay curves.
        PathGeometry pathGeometry = PathGeometry.CreateFromGeometry(glyphGeometry);
        // and its figures
        PathFigureCollection pathFigures = pathGeometry.Figures;

        // Process each figure
        for (int figureIndex = 0, figureCount = pathFigures.Count; figureIndex < figureCount; figureIndex++)
        {
          PathFigure figure = pathFigures[figureIndex];
          PathSegmentCollection figureSegments = figure.Segments;
          int segmentCount = figureSegments.Count;
          // The start point is not emitted at the beginning; it is only appended at the end when
          // the figure does not already end there.
          Point startPoint = figure.StartPoint;

          for (int i = 0; i < segmentCount; i++)
          {
            PathSegment segment = figureSegments[i];
            if (segment is PolyBezierSegment)
            {
              PolyBezierSegment bezier = segment as PolyBezierSegment;
              PointCollection points = bezier.Points;
              int vFlag = 0;
              foreach (Point p in points)
              {
                positions.Add(p.X);
                positions.Add(p.Y);
                // One flag is written per cubic, not per point. Six points p0..p5 give flags at p0
                // and p3, so two entries with value 1.
                if (vFlag++ % 3 == 0)
                  vSegments.Add(1);
              }
            }
            else if (segment is BezierSegment)
            {
              BezierSegment bezier = segment as BezierSegment;
              positions.Add(bezier.Point1.X); positions.Add(bezier.Point1.Y);
              positions.Add(bezier.Point2.X); positions.Add(bezier.Point2.Y);
              positions.Add(bezier.Point3.X); positions.Add(bezier.Point3.Y);
              // A single cubic contributes three points but only one flag.
              vSegments.Add(1);
            }
            else if (segment is PolyLineSegment)
            {
              PolyLineSegment pline = segment as PolyLineSegment;
              PointCollection points = pline.Points;
               foreach (Point p in points) {
                positions.Add(p.X);
                positions.Add(p.Y);
                // Each line point gets its own flag 0.
                vSegments.Add(0);
              }
            }
            else if (segment is LineSegment)
            {
              LineSegment line = segment as LineSegment;
              positions.Add(line.Point.X); positions.Add(line.Point.Y);
              vSegments.Add(0);
            }
          }
          double currentX = positions[positions.Count - 2];
          double currentY = positions[positions.Count - 1];
          // Exact double comparison: the start point is appended unless the last point matches it
          // exactly.
          if (currentX != startPoint.X || currentY != startPoint.Y)
          {
            positions.Add(startPoint.X); positions.Add(startPoint.Y);
            vSegments.Add(0);
          }
          // The close bit goes on the last flag of each figure; curve flags stay set alongside it.
          vSegments[vSegments.Count - 1] |= 2 /* Closed Bit*/;
        }
      }
      catch (Exception e)
      {
        String message = String.Format("Retrieving Glyph contour from WPF failed: {0}", e.Message);
        VLog.Error("GlyphOutline", message, VPopup.Never);
        // On failure both outputs are null and the result is false.
        vertices = null;
        segments = null;
        return false;
      }

      int vertexCount = (positions.Count);
      // Scale from render size to final size. With render 512 and final 64, the factor is 0.125,
      // so x 300 with bounds.Left 44 becomes (300 − 44) × 0.125 = 32.
      double flatFactor = glyphFinalSize / glyphRenderSize;
      vertices = new float[vertexCount];

      // Only x is shifted to start at zero. Y is neither shifted nor negated, so it stays in WPF's
      // downward orientation.
      for(int i = 0; i < vertexCount; i += 2)
        positions[i] = positions[i] - bounds.Left;

      for (int i = 0; i < vertexCount; i++)
        vertices[i] = (float)(positions[i] * flatFactor);

      segments = vSegments.ToArray();

      return true;
    }


    /// <summary>
    /// Shoelace sum of the closed polygon. Square (0,0),(1,0),(1,1),(0,1) sums to 2, which is
    /// counterclockwise in y-up coordinates, so the result is false.
    /// </summary>
    public static bool IsCWWinding(SlimDX.Vector2[] vectors)
    {
      if (vectors == null || vectors.Length == 0)
        return false;

      // close the polygon 
      int maxIndex = vectors.Length - 1;

      float sum = 0;

      for (int i = 0; i < maxIndex; i++)
      {
        sum += (vectors[i].X * vectors[i + 1].Y - vectors[i + 1].X * vectors[i].Y);
      }
      sum += (vectors[maxIndex].X * vectors[0].Y - vectors[0].X * vectors[maxIndex].Y);

      // A zero sum, for a degenerate or empty-area outline, counts as clockwise, while an empty or
      // null array returns false.
      if (sum > 0)
      {
        return false;
      }
      return true;

    }

    /// <summary>
    /// Same test as the Vector2 overload, in double precision.
    /// </summary>
    public static bool IsCWWinding(Point[] vectors)
    {
      if (vectors == null || vectors.Length == 0)
        return false;

      // close the polygon 
      int maxIndex = vectors.Length - 1;

      double sum = 0;

      for (int i = 0; i < maxIndex; i++)
      {
        sum += (vectors[i].X * vectors[i + 1].Y - vectors[i + 1].X * vectors[i].Y);
      }
      sum += (vectors[maxIndex].X * vectors[0].Y - vectors[0].X * vectors[maxIndex].Y);

      if (sum > 0)
      {
        return false;
      }
      return true;

    }
    
    /// <summary>
    /// One closed outline with its winding, an integer bounding box and a parent link used while
    /// nesting.
    /// </summary>
    internal class Contour
    {
      // Constructor for new Contours in the sorting algorithm
      internal Contour(bool cwWind, SlimDX.Vector2[] vectors)
      {
        ClockwiseWinding = cwWind;
        Vectors = vectors;
        CalculateBoundingBox();
      }

      private void CalculateBoundingBox()
      {
        if (Vectors == null || Vectors.Length == 0)
        {
          return;
        }
        int tempCount = Vectors.Length;
        // Coordinates are truncated to int, so the box is approximate.
        int minX = (int)Vectors[0].X, minY = (int)Vectors[0].Y, maxX = minX, maxY = minY;

        for (int i = 1; i < tempCount; i++)
        {
          // Just ints for faster comparing, no real BB needed.
          int x = (int)Vectors[i].X, y = (int)Vectors[i].Y;

          // The else is safe because min and max start equal to the first point.
          if (x > maxX)
            maxX = x;
          else if (x < minX)
            minX = x;

          if (y > maxY)
            maxY = y;
          else if (y < minY)
            minY = y;
        }
        StartX = minX;
        StartY = minY;
        Width = maxX - minX;
        Height = maxY - minY;
				// Area of the box. It is zero when the contour is flat in either direction after
				// truncation.
				BBSize = Width * Height;
      }

			internal bool ClockwiseWinding;
			internal int StartX, StartY, Width, Height;
			internal SlimDX.Vector2[] Vectors;
			private int BBSize;
			/// <summary>
			/// Set by CreateVPolygon to the nearest larger contour that encloses this one with
			/// opposite winding.
			/// </summary>
			private Contour parent = null;

      internal BoundingBoxRelation BoundingBoxIsRelatedTo(Contour contour)
      {
				// Zero-area boxes relate to nothing, so such contours never get or become parents
				// and end up as outer polygons.
				if (contour == null || this.BBSize == 0 || contour.BBSize == 0)
					return BoundingBoxRelation.Undefined;

        // Superset is tested first, so two identical boxes count as Superset.
        if (StartX <= contour.StartX && StartY <= contour.StartY
                && StartX + Width >= contour.StartX + contour.Width
                && StartY + Height >= contour.StartY + contour.Height)
          return BoundingBoxRelation.Superset;
        else if(StartX >= contour.StartX && StartY >= contour.StartY
                && StartX + Width <= contour.StartX + contour.Width
                && StartY + Height <= contour.StartY + contour.Height)
          return BoundingBoxRelation.Subset;
        else if (StartX + Width <= contour.StartX || StartY + Height <= contour.StartY
                || StartX >= contour.StartX + contour.Width || StartY >= contour.StartY + contour.Height)
          return BoundingBoxRelation.Disjoint;
        else
          return BoundingBoxRelation.Intersected;

      }

      /// <summary>
      /// Nests contours by box containment and alternating winding, then writes them to a VPolygon.
      /// Outer contours are clockwise, and each level below flips the winding.
      /// </summary>
      internal static VPolygon CreateVPolygon(Contour[] contours, int id, float shrinkEdgeThresh, float extrudeEdgeThresh)
      {
				if (contours == null || contours.Length == 0)
					return null;

        VPolygon polygon = new VPolygon(id, shrinkEdgeThresh, extrudeEdgeThresh);

        int figureCount = contours.Length;

        int[] tempSizes = new int[figureCount];
				for (int i = 0; i < figureCount; i++)
				{
					tempSizes[i] = contours[i].BBSize;
				}
				// Sorting by area reorders contours in step with the keys, so parents always sit
				// at higher indices than their children.
				Array.Sort(tempSizes, contours);

        // Sort the contour in a parent children tree
				for (int i = 0; i < figureCount; i++)
				{
					Contour smallerContour = contours[i];
					// Only larger contours are searched, and the first enclosing one with opposite
					// winding becomes the parent.
					for (int j = i + 1; j < figureCount; j++)
					{
						BoundingBoxRelation relation = contours[j].BoundingBoxIsRelatedTo(smallerContour);
						if (relation == BoundingBoxRelation.Superset &&
								smallerContour.ClockwiseWinding != contours[j].ClockwiseWinding)
						{ // Include only in contours running in different winding order

							smallerContour.parent = contours[j];
							break;
						}
						else if (relation == (BoundingBoxRelation.Subset))
						{
							// Throws when a larger-or-equal contour lies inside a smaller one.
							throw new Exception("Logical Error. A BB cant be subset of another BB if the first has a bigger size!");
						}
					}
				}

        // Walking from largest to smallest, each parentless contour starts a new outer polygon.
        for (int i = figureCount - 1; i >= 0; i--)
        {
					if (contours[i].parent == null)
					{ // Outermost polygon has no parent
						Contour parentContour = contours[i];
						if (!parentContour.ClockwiseWinding)
						{ // OuterMostParent has to go CW
							// The flag is updated by hand because FlipPointOrder reverses only the
							// points.
							parentContour.FlipPointOrder();
							parentContour.ClockwiseWinding = true;
						}

						VPolygonTree parentTree = polygon.AddOuterPolygon(parentContour.Vectors, parentContour.ClockwiseWinding);

						// Children can only sit below index i, since parents always rank higher.
						for (int j = i - 1; j >= 0; j--)
						{ // Add children in various layers
							if (contours[j].parent == parentContour)
							{
								// Ensure same order of vectors in vertices (?)
								if (parentContour.ClockwiseWinding == contours[j].ClockwiseWinding)
								{
									contours[j].FlipPointOrder();
									contours[j].ClockwiseWinding = !(parentContour.ClockwiseWinding);
								}

								VPolygonTree currentTree = polygon.AddInnerPolygon(parentTree, contours[j].Vectors, contours[j].ClockwiseWinding);
								// Recurses to attach this child's own children, searching only the
								// smaller contours.
								AddToVPolygon(polygon, currentTree, contours[j], contours, j - 1);
							}
						}

					}
				}
        return polygon;
      }

      /// <summary>
      /// Depth-first walk that adds every contour whose parent is parentContour under parentTree,
      /// flipping its winding opposite to the parent first.
      /// </summary>
      private static void AddToVPolygon(VPolygon polygon, VPolygonTree parentTree, Contour parentContour, Contour[] contours, int startIndex)
      {
        for (int i = startIndex; i >= 0; i--)
        {
          if (contours[i].parent == parentContour)
          {
						// Ensure same order of vectors in vertices (?)
						if (parentContour.ClockwiseWinding == contours[i].ClockwiseWinding)
						{
							contours[i].FlipPointOrder();
							contours[i].ClockwiseWinding = !(parentContour.ClockwiseWinding);
						}

						VPolygonTree currentTree = polygon.AddInnerPolygon(parentTree, contours[i].Vectors, contours[i].ClockwiseWinding);
            AddToVPolygon(polygon, currentTree, contours[i], contours, i-1);
          }
        }
      }

      /// <summary>
      /// Reverses the points into a new array; fewer than two points are left unchanged.
      /// </summary>
      private void FlipPointOrder()
      {
        if (Vectors == null || Vectors.Length < 2)
        {
          return;
        }
        int tempCount = Vectors.Length;
        SlimDX.Vector2[] reverseVectors = new SlimDX.Vector2[tempCount];
        int vectorIndex = 0;
        for (int i = tempCount - 1; i >= 0; i--)
          reverseVectors[vectorIndex++] = Vectors[i];

        Vectors = reverseVectors;
      }
    }
  }
}
