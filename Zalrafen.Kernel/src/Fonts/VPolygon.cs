using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using SlimDX;
using Zalrafen.Kernel.Gfx.Tesselation;

namespace Zalrafen.Fonts
{
	/// <summary>
	/// Class holds a 2D polygon (the outline of a glyph).
	/// </summary>
	[Localizable(false)]
	public class VPolygon
	{
		#region RAD
		/// <summary>
		/// Conversion (2*PI/360) for degree to rad-conversion.
		/// </summary>
		private static float RAD = 0.017453292f;
		#endregion RAD

		#region Polygon

		#region Variables
		/// <summary>
		/// Sharp angle threshold for shrinking a 2D polygon.
		/// </summary>
		private float shrinkAngleThresh = 0f;
		/// <summary>
		/// Cosine threshold for shrinking a 2D polygon.
		/// </summary>
		private float shrinkCosThresh = 0f;
		/// <summary>
		/// Sharp angle threshold for extruding a 2D polygon.
		/// </summary>
		private float extrudeAngleThresh = 0f;
		/// <summary>
		/// Cosine threshold for extruding a 2D polygon.
		/// </summary>
		private float extrudeCosThresh = 0f;
		/// <summary>
		/// The minimum value of all the vertices (X and Y).
		/// </summary>
		private Vector2 bbMin = new Vector2();
		/// <summary>
		/// The maximum value of all the vertices (X and Y).
		/// </summary>
		private Vector2 bbMax = new Vector2();
		/// <summary>
		/// Did we already calculate the bounding box?
		/// </summary>
		private bool bbValid = false;

		/// <summary>
		/// List with all outer polygons.
		/// </summary>
		private List<VPolygonTree> trees = null;
		/// <summary>
		/// List with all inner (holes in) and outer polygons.
		/// </summary>
		private List<VPolygonTree> treeList = null;

		/// <summary>
		/// List holds all vertices.
		/// </summary>
		private List<Vector2> vertices = null;
		/// <summary>
		/// List holds the normalized vectors of the vertices (used for shrinking the polygon).
		/// </summary>
		private List<Vector2> bevelNormals = null;
		/// <summary>
		/// List holds the scaling of the normals (depends on the angle between the two edges of each vertex).
		/// </summary>
		private List<float> normalScale = null;
		/// <summary>
		/// List holds the convexity of each vertex.
		/// </summary>
		private List<float> convexity = null;
		/// <summary>
		/// List holds the indices of all vertices that belong to hard edges (normals for extruding the polygon).  
		/// </summary>
		private List<int> sharpExtrEdgeIndices = null;
		/// <summary>
		/// Dictionary holds normals of each sharp edge.
		/// </summary> 
		private Dictionary<int, EdgeNormalVectors> sharpEdgeNormals = null;
		/// <summary>
		/// ID of the polygon (used internally).
		/// </summary>
		private int id = 0;
		#endregion Variables

		#region Properties
		/// <summary>
		/// Gets all outer polygons in a list.
		/// </summary>
		public List<VPolygonTree> Trees
		{
			get { return trees; }
		}
		/// <summary>
		/// Gets all outer and inner polgons in a list.
		/// </summary>
		public List<VPolygonTree> FlatTreeList
		{
			get { return treeList; }
		}

		/// <summary>
		/// Gets the list containing all the vertices.
		/// </summary>
		public List<Vector2> Vertices
		{
			get { return vertices; }
		}
		/// <summary>
		/// Gets the list with the normalized vectors of the vertices.
		/// </summary>
		public List<Vector2> BevelNormals
		{
			get { return bevelNormals; }
		}
		/// <summary>
		/// Gets the list holding the scaling of the normals (depends on the angle between the two edges of each vertex).
		/// </summary>
		public List<float> NormalScale
		{
			get { return normalScale; }
		}
		/// <summary>
		/// Gets the list holding the convexity of each vertex.
		/// </summary>
		public List<float> Convexity
		{
			get { return convexity; }
		}
		/// <summary>
		/// Gets the number of all vertices.
		/// </summary>
		public int VertexCount
		{
			get
			{
				if(vertices == null)
					return 0;
				return vertices.Count;
				
			}
		}
		/// <summary>
		/// Gets the number of all sharp edges.
		/// </summary>
		public int SharpEdgesForExtrusion
		{
			get { return sharpExtrEdgeIndices.Count; }
		}
		/// <summary>
		/// Gets the list holding the indices of all vertices that belong to hard edges (normals for extruding the polygon). 
		/// </summary>
		public List<int> SharpExtrEdgeIndices
		{
			get { return sharpExtrEdgeIndices; }
		}
		/// <summary>
		/// Gets the dictionary holding the normals of each sharp edge.
		/// </summary> 
		public Dictionary<int, EdgeNormalVectors> SharpEdgeNormals
		{
			get { return sharpEdgeNormals; }
		}
		/// <summary>
		/// Gets the ID of the polygon.
		/// </summary>
		public int ID
		{
			get { return id; }
		}
		#endregion Properties

		#region Constructor
		/// <summary>
		/// Constructor taking the angles that determine sharp edges and the ID of the polygon.
		/// </summary>
		/// <param name="shrinkEdgeThresh">Sharp angle threshold for shrinking a 2D polygon.</param>
		/// <param name="extrudeEdgeThresh">Sharp angle threshold for extruding a 2D polygon.</param>
		/// <param name="id">ID of the polygon.</param>
		public VPolygon(int id, float shrinkEdgeThresh, float extrudeEdgeThresh)
		{
			this.id = id;
			this.trees = new List<VPolygonTree>();
			this.treeList = new List<VPolygonTree>();
			this.vertices = new List<Vector2>();
			this.bevelNormals = new List<Vector2>();
			this.normalScale = new List<float>();
			this.convexity = new List<float>();
			sharpExtrEdgeIndices = new List<int>();
			sharpEdgeNormals = new Dictionary<int, EdgeNormalVectors>();

			this.shrinkAngleThresh = shrinkEdgeThresh;
			// The thresholds are given in degrees and stored as cosines so that
			// GenerateBevelNormals can compare them directly with a dot product. For example, 30
			// degrees gives a cosine of about 0.866, and 90 degrees gives 0.
			this.shrinkCosThresh = (float)Math.Cos(shrinkAngleThresh * RAD);
			this.extrudeAngleThresh = extrudeEdgeThresh;
			this.extrudeCosThresh = (float)Math.Cos(extrudeAngleThresh * RAD);
		}
		#endregion Constructor

		#region Methods/Functions
		/// <summary>
		/// Returns the amount of memory needed by this polygon.
		/// </summary>
		public uint GetMemoryUsage()
		{
			uint sizeVector = (uint)Marshal.SizeOf(typeof(Vector2));

			uint size = (uint)vertices.Count * sizeVector; // All vertices
			size += (uint)vertices.Count * sizeVector; // All bevel normals
			size += (uint)vertices.Count * sizeof(float); // All normal scaling values
			// This adds a fixed 8 bytes per vertex on top of the vertex, normal and scale storage.
			size += (uint)vertices.Count * 8;

			return size;
		}

		/// <summary>
		/// Adds an outer polygon to the polyon object and returns the polygon tree containing the added polygon.
		/// </summary>
		/// <param name="vertices">Set of Vector2 vertices defining the polygon.</param>
		/// <param name="cwWinding">True for clockwise winding, false for counterclockwise.</param>
		/// <returns>The polygon tree containing the added polygon. Null if supplied vertices are empty.</returns>
		public VPolygonTree AddOuterPolygon(Vector2[] vertices, bool cwWinding)
		{
			if(vertices == null)
			{
				return null;
			}
			if(vertices.Length == 0)
			{
				return null;
			}
			int N = vertices.Length;
			// New rings are appended after all existing vertices. The tree records this offset and
			// the count, and every later loop relies on each ring occupying the contiguous range
			// offset to offset + count - 1.
			int offs = this.vertices.Count;
			int[] indecies = new int[N];
			for(int i = 0; i < N; i++)
			{
				indecies[i] = offs + i;
			}
			VPolygonTree tree = new VPolygonTree(indecies, offs, N, cwWinding);
			this.trees.Add(tree);
			this.treeList.Add(tree);
			this.vertices.AddRange(vertices);

			// Adding an outer ring can enlarge the extent, so any cached bounding box is marked
			// stale.
			bbValid = false;

			return tree;
		}
		/// <summary>
		/// Adds an outer polygon to the polyon object and returns the polygon tree containing the added polygon.
		/// </summary>
		/// <param name="points">Array of System.Drawing.Point defining the polygon.</param>
		/// <param name="yOffs">Additional y-axis offset.</param>
		/// <returns>The polygon tree containing the added polygon. Null if supplied points are empty.</returns>
		public VPolygonTree AddOuterPolygon(Point[] points, int yOffs)
		{
			if(points == null)
			{
				return null;
			}
			int N = points.Length;
			Vector2[] verts = new Vector2[N];
			for(int i = 0; i < N; i++)
			{
				// Y is mirrored around yOffs, which turns downward-growing screen coordinates into
				// upward-growing ones. For example, Y = 5 with yOffs = 20 becomes 15. Rings added
				// this way are flagged as clockwise.
				verts[i] = new Vector2(points[i].X, yOffs - points[i].Y);
			}
			return AddOuterPolygon(verts, true);
		}

		/// <summary>
		/// Adds an inner polygon to the corresponding outer polygon (holes in large outer polygons) to the polyon object and returns the polygon tree containing the added polygon.
		/// </summary>
		/// <param name="parent">Polygon tree of the parent outer polygon.</param>
		/// <param name="vertices">Set of Vector2 vertices defining the polygon.</param>
		/// <param name="cwWinding">True for clockwise winding, false for counterclockwise.</param>
		/// <returns>The polygon tree containing the added polygon. Null if supplied vertices are empty.</returns>
		public VPolygonTree AddInnerPolygon(VPolygonTree parent, Vector2[] vertices, bool cwWinding)
		{
			if(vertices == null)
			{
				return null;
			}
			if(vertices.Length == 0)
			{
				return null;
			}
			int N = vertices.Length;
			int offs = this.vertices.Count;
			int[] indecies = new int[N];
			for(int i = 0; i < N; i++)
			{
				indecies[i] = offs + i;
			}

			VPolygonTree poly = new VPolygonTree(indecies, offs, N, cwWinding);
			parent.AddChildren(poly);
			this.treeList.Add(poly);
			this.vertices.AddRange(vertices);
			return poly;
		}
		/// <summary>
		/// Adds an inner polygon to the corresponding outer polygon (holes in large outer polygons) to the polyon object and returns the polygon tree containing the added polygon.
		/// </summary>
		/// <param name="parent">Polygon tree of the parent outer polygon.</param>
		/// <param name="points">Array of System.Drawing.Point defining the polygon.</param>
		/// <param name="yOffs">Additional y-axis offset.</param>
		/// <returns>The polygon tree containing the added polygon. Null if supplied points are empty.</returns>
		public VPolygonTree AddInnerPolygon(VPolygonTree parent, Point[] points, int yOffs)
		{
			if(points == null)
			{
				return null;
			}
			int N = points.Length;
			Vector2[] verts = new Vector2[N];
			for(int i = 0; i < N; i++)
			{
				verts[i] = new Vector2(points[i].X, yOffs - points[i].Y);
			}
			return AddInnerPolygon(parent, verts, true);
		}

		/// <summary>
		/// Class callback function needed by the tesselator.
		/// </summary>
		/// <param name="tesselator">The derived data type of the Tesselator.</param>
		/// <param name="x">The X coordinate.</param>
		/// <param name="y">The Y coordinate.</param>
		/// <param name="z">The Z coordinate.</param>
		/// <param name="weights">Vertices weights (can be ignored in most cases).</param>
		/// <returns>Index into the vertex stream where this vertex has been stored (needed in the tesselator).</returns>
		public uint CreateVertex(Tesselator tesselator, double x, double y, double z, VertexWeight[] weights)
		{
			// The z coordinate and the weights are dropped. The returned value is the new vertex's
			// index in the vertex list.
			Vector2 vert = new Vector2((float)x, (float)y);
			vertices.Add(vert);
			return (uint)(vertices.Count - 1);
		}

		/// <summary>
		/// Gets the number of vertices after extrusion.
		/// </summary>
		/// <param name="bevelSteps">Specifies if the chamfer faces should result from one inclined face (bevelSteps = 0) or several steps (bevelSteps = 0,1,2,3...).</param>
		/// <param name="noFrontFace">True for no front face, false for a front face.</param>
		/// <param name="noFrontBevel">True for no front bevel, false for a front bevel.</param>
		/// <param name="noHull">True for no hull faces, false for hull faces.</param>
		/// <param name="noBackFace">True for no back face, false for a back face.</param>
		/// <param name="noBackBevel">True for no back bevel, false for a back bevel.</param>
		/// <returns>The number of resulting vertices after the extrusion is applied in the render pipeline.</returns>
		public int GetVertexNumberAfterExtrusion(int bevelSteps, bool noFrontFace, bool noFrontBevel, bool noHull, bool noBackFace, bool noBackBevel)
		{
			if(vertices == null)
			{
				return 0;
			}
			// A negative step count is treated as 0, which means a single inclined bevel face with
			// no extra vertices.
			if(bevelSteps < 0)
			{
				bevelSteps = 0;
			}
			int N = vertices.Count;
			int vertexCount = 0;
			if(noFrontFace == false)
				vertexCount += N;
			if(noHull == false)
				vertexCount += 2 * (N + sharpExtrEdgeIndices.Count);
			if(noBackFace == false)
				vertexCount += N;
			if(noFrontBevel == false)
				vertexCount += N * bevelSteps;
			if(noBackBevel == false)
				vertexCount += N * bevelSteps;
			return vertexCount;
		}

		/// <summary>
		/// Return a new instance of this polygon object with shrinked vertices.
		/// </summary>
		/// <param name="shrinkRadius">Amount the vertices will be moved towards their corresponding normals.</param>
		/// <param name="fixSelfintersections">Wether or not to fix self intersections in the polygon.</param>
		/// <returns>A VPolygon with shrinked vertices.</returns>
		public VPolygon GetShrinkedPolygon(float shrinkRadius, bool fixSelfintersections)
		{
			// The shrunk copy indexes bevelNormals and normalScale by vertex, so
			// GenerateBevelNormals must have run and both lists must be as long as the vertex
			// list.
			VPolygon tmp = Clone();
			int N = tmp.vertices.Count;
			for(int i = 0; i < N; i++)
			{
				tmp.vertices[i] = tmp.vertices[i] + tmp.bevelNormals[i] * tmp.normalScale[i] * shrinkRadius;
			}
			if(fixSelfintersections)
			{
				tmp.FixSelfintersection(false);
			}
			return tmp;
		}
		/// <summary>
		/// Returns an array of shrinked vertices.
		/// </summary>
		/// <param name="shrinkRadius">Amount the vertices will be moved towards their corresponding normals.</param>
		/// <param name="fixSelfintersections">Wether or not to fix self intersections in the polygon (not used).</param>
		/// <returns>Array of VPolygon vertices.</returns>
		public Vector2[] GetShrinkedVertices(float shrinkRadius, bool fixSelfintersections)
		{
			int N = vertices.Count;
			Vector2[] shrinkedVertices = new Vector2[N];
			for(int i = 0; i < N; i++)
			{
				shrinkedVertices[i] = vertices[i] + bevelNormals[i] * normalScale[i] * shrinkRadius;
			}
			return shrinkedVertices;
		}

		/// <summary>
		/// Gets the bounding box that contains the whole VPolygon object.
		/// </summary>
		/// <param name="min">Start of the bounding box.</param>
		/// <param name="max">End of the bounding box.</param>
		/// <returns>True if operation was performed, false otherwise.</returns>
		public bool GetBoundingBox(out Vector2 min, out Vector2 max)
		{
			min = new Vector2();
			max = new Vector2();
			// Without at least one outer ring and one vertex there is no extent, and min and max
			// are returned as zero vectors.
			if(trees == null || trees.Count == 0 || vertices == null || vertices.Count == 0)
			{
				return false;
			}
			if(bbValid)
			{
				min = bbMin;
				max = bbMax;
				return true;
			}
			// Seeding from the first vertex lets the loop use else-if, because a value cannot be
			// both below the minimum and above the maximum. Only the index ranges of outer rings
			// are scanned.
			float minX = vertices[0].X;
			float minY = vertices[0].Y;
			float maxX = vertices[0].X;
			float maxY = vertices[0].Y;
			int N = trees.Count;
			float val;
			for(int i = 0; i < N; i++)
			{
				VPolygonTree poly = trees[i];
				int offset = poly.PointIndexOffset;
				int end = offset + poly.PointCount;
				for(int j = offset; j < end; j++)
				{
					val = vertices[j].X;
					if(val < minX)
					{
						minX = val;
					}
					else if(val > maxX)
					{
						maxX = val;
					}
					val = vertices[j].Y;
					if(val < minY)
					{
						minY = val;
					}
					else if(val > maxY)
					{
						maxY = val;
					}
				}
			}
			min = new Vector2(minX, minY);
			max = new Vector2(maxX, maxY);
			bbMin = min;
			bbMax = max;
			bbValid = true;
			return true;
		}
		/// <summary>
		/// Setter for the bounding box.
		/// </summary>
		/// <param name="minX">Minimum X.</param>
		/// <param name="minY">Minimum Y.</param>
		/// <param name="width">Width of the bounding box.</param>
		/// <param name="height">Height of the bounding box.</param>
		public void SetBoundingBox(float minX, float minY, float width, float height)
		{
			// A negative width or height leaves the cached box unchanged.
			if(width < 0)
			{
				return;
			}
			if(height < 0)
			{
				return;
			}
			bbMin = new Vector2(minX, minY);
			bbMax = new Vector2(minX + width, minY + height);
			bbValid = true;
		}

		/// <summary>
		/// Moves the vertices of the polygon horizontally.
		/// </summary>
		/// <param name="xOffset">Horizontal offset value.</param>
		public void MovePolygonHorizontal(float xOffset)
		{
			if(vertices == null)
			{
				return;
			}
			int N = vertices.Count;
			Vector2 val;
			for(int i = 0; i < N; i++)
			{
				val = vertices[i];
				val.X += xOffset;
				vertices[i] = val;
			}
			bbMin.X += xOffset;
			bbMax.X += xOffset;
		}
		/// <summary>
		/// Moves the polygons horizontally so that the minimum X in the bounding box is zero.
		/// </summary>
		public void MoveMinXToZero()
		{
			Vector2 min; Vector2 max;
			GetBoundingBox(out min, out max);
			// The vertices are shifted by the negated minimum X, so the leftmost point lands on X
			// = 0, and the cached box is moved by the same amount.
			float xOffs = -min.X;
			Vector2 val;
			int N = vertices.Count;
			for(int i = 0; i < N; i++)
			{
				val = vertices[i];
				val.X += xOffs;
				this.vertices[i] = val;
			}
			bbMin.X = 0;
			bbMax.X += xOffs;
		}

		/// <summary>
		/// Calculate normals and other needed values.
		/// </summary>
		/// <param name="forceRecalculation">True to recalculate the normal values, even if they already exist.</param>
		public void GenerateBevelNormals(bool forceRecalculation)
		{
			if(vertices == null)
			{
				return;
			}
			// Existing results are kept unless a recalculation is forced.
			if((bevelNormals != null && bevelNormals.Count > 0) && !forceRecalculation)
			{
				return;
			}
			bevelNormals.Clear();
			normalScale.Clear();
			convexity.Clear();
			sharpExtrEdgeIndices.Clear();
			sharpEdgeNormals.Clear();

			// The bevelNormals, normalScale and convexity lists are filled in treeList order, one
			// entry per vertex. This matches vertex order only because every ring occupies a
			// contiguous index range.
			foreach(VPolygonTree node in treeList)
			{
				Vector2 normPrev, normNext;
				Vector2 n;
				float cross;
				float dot;
				Vector2 normal;
				int next;
				int prev;
				int start = node.PointIndexOffset;
				int end = start + node.PointCount;
				for(int i = start; i < end; i++)
				{
					// Neighbours wrap around within each ring, so the first vertex uses the ring's
					// last vertex as its predecessor, and the last vertex uses the first as its
					// successor.
					prev = i - 1;
					if(prev < start)
					{
						prev = end - 1;
					}
					next = i + 1;
					if(next == end)
					{
						next = start;
					}
					normPrev = vertices[i] - vertices[prev];
					normNext = vertices[next] - vertices[i];
					normPrev.Normalize();
					normNext.Normalize();
					// This is the z component of the 2D cross product. Its sign tells a left turn
					// from a right turn, and it is stored for every vertex as the convexity value.
					cross = normPrev.X * normNext.Y - normPrev.Y * normNext.X;
					convexity.Add(cross);
					// cw winding convex if crossNormals y is smaller than zero, otherwise convex if crossNormals y is larger than zero
					dot = (normPrev.X * normNext.X + normPrev.Y * normNext.Y);

					// normal calculation
					n = normNext - normPrev;
					// The difference of the two unit directions is zero only when both edges point
					// the same way, which means the vertex lies on a straight line and the
					// bisector is undefined.
					if(n.X != 0 || n.Y != 0)
					{
						n.Normalize();
						// The bisector of the two directions points to the inside or outside of
						// the turn depending on which way the turn goes. Flipping it when the
						// cross product is not positive keeps every normal on the same side of the
						// outline.
						if(cross <= 0)
						{
							n.X = -n.X;
							n.Y = -n.Y;
						}
					}
					else
					{
						// For a collinear vertex, this uses the left-hand perpendicular of the
						// incoming edge.
						n.X = -normPrev.Y;
						n.Y = normPrev.X;
					}

					// keep only sharp indices and their normal
					if(dot <= extrudeCosThresh)
					{
						sharpExtrEdgeIndices.Add(i);
						// Both edge perpendiculars are stored, keyed by the vertex index, so
						// extrusion can give the two faces that meet at a sharp vertex separate
						// normals.
						EdgeNormalVectors edgeNormals = new EdgeNormalVectors(new Vector2(-normPrev.Y, normPrev.X), new Vector2(-normNext.Y, normNext.X));
						sharpEdgeNormals.Add(i, edgeNormals);
					}

					// update normal scaling value
					if(dot > shrinkCosThresh)
					{
						normalScale.Add(1.0f);
					}
					else
					{
						// The scale grows as the corner gets sharper, so a shrunk vertex moves
						// further out along its normal. A 90 degree turn (dot 0) gives 1.41, and a
						// full reversal (dot -1) gives 2.82.
						normalScale.Add(1.41f * (1 - dot));
					}

					bevelNormals.Add(n);
				}
			}
		}

		/// <summary>
		/// Fixes the self-intersections in a polygon so that it contains no self-intersections.
		/// In case of self-intersections the polygon is changed in a way so that the intersections areas are reduced.
		/// </summary>
		/// <param name="makePolySimple">Not used.</param>
		internal void FixSelfintersection(bool makePolySimple)
		{
			if(vertices == null || vertices.Count == 0)
			{
				return;
			}
			List<LineSegmentPoint> intersections = GetIntersectionsSimple();
			if(intersections != null && intersections.Count > 0)
			{
			}
		}

		/// <summary>
		/// Calculates all intersections of edges in this polygon and
		/// returns the points where the intersections take place in a List.
		/// </summary>
		/// <returns> List of all intersection points.</returns>
		List<LineSegmentPoint> GetIntersections()
		{
			VSortedSet<LineSegmentPoint> lineSegmentPointQueue = new VSortedSet<LineSegmentPoint>();
			int index = 0;
			foreach(VPolygonTree node in treeList)
			{
				int start = node.PointIndexOffset;
				// end is the index of the ring's last vertex. The loop builds the edges between
				// consecutive vertices, and the closing edge from end back to start is added after
				// the loop.
				int end = node.PointIndexOffset + node.PointCount - 1;
				LineSegment segment = null;
				for(int i = start; i < end; i++)
				{
					// index advances twice per edge, so every endpoint event gets its own ID. The
					// event comparer uses that ID as the final tie-breaker.
					segment = new LineSegment(node, vertices[i], i, index++, vertices[i + 1], i + 1, index++);
					lineSegmentPointQueue.Add(segment.StartPoint);
					lineSegmentPointQueue.Add(segment.EndPoint);
					
				}
				segment = new LineSegment(node, vertices[end], end, index++, vertices[start], start, index++);
				lineSegmentPointQueue.Add(segment.StartPoint);
				lineSegmentPointQueue.Add(segment.EndPoint);
			}

			SweepLineList sweepLine = new SweepLineList();
			List<LineSegmentPoint> intersections = new List<LineSegmentPoint>();

			while(lineSegmentPointQueue.Count > 0)
			{
				// Events come out in ascending X, then Y, then vertex index, with start events
				// before end events at equal positions.
				LineSegmentPoint linePoint = lineSegmentPointQueue.RemoveFirst();
				if(linePoint.IsStartPoint)
				{
					int newIndex = sweepLine.Add(linePoint.Segment);
					// Only segments that are direct neighbours in sweep order are tested for
					// crossings when a segment enters.
					if(newIndex > 0)
					{
						LineSegment other = sweepLine[newIndex - 1];
						Vector2 inter;
						if(other.GetIntersection(linePoint.Segment, out inter))
						{
							LineSegmentPoint intersect = new LineSegmentPoint(linePoint.Segment, other, inter, false, -1, -1);
							lineSegmentPointQueue.Add(intersect);
						}
					}
					if(newIndex < sweepLine.Count - 1)
					{
						LineSegment other = sweepLine[newIndex + 1];
						Vector2 inter;
						if(other.GetIntersection(linePoint.Segment, out inter))
						{
							LineSegmentPoint intersect = new LineSegmentPoint(linePoint.Segment, other, inter, false, -1, -1);
							lineSegmentPointQueue.Add(intersect);
						}
					}
				}
				else
				{
					// An event with no second segment is an endpoint. Any other event is a
					// crossing found earlier.
					if(linePoint.Intersects == null)
					{
						int removedIndex = sweepLine.Remove(linePoint.Segment);
						LineSegment segrem1 = null;
						LineSegment segrem2 = null;
						if(removedIndex - 1 >= 0)
						{
							segrem1 = sweepLine[removedIndex - 1];
						}
						if(removedIndex < sweepLine.Count)
						{
							segrem2 = sweepLine[removedIndex];
						}
						Vector2 inter;
						if(segrem1 != null && segrem2 != null)
						{
							if(segrem1.GetIntersection(segrem2, out inter))
							{
								LineSegmentPoint intersect = new LineSegmentPoint(segrem1, segrem2, inter, false, -1, -1);
								// A crossing is queued only if it is not already queued and lies
								// after the current event, so events never move backwards.
								if(!lineSegmentPointQueue.Contains(intersect) && intersect.CompareTo(linePoint) > 0)
								{
									lineSegmentPointQueue.Add(intersect);
								}
							}
						}
					}
					else
					{
						intersections.Add(linePoint);
						LineSegment seg1 = linePoint.Segment;
						LineSegment seg2 = linePoint.Intersects;
						int seg1Index = sweepLine.IndexOf(seg1);
						int seg2Index = sweepLine.IndexOf(seg2);
						// At a crossing the two segments exchange their order on the sweep line,
						// and the new outer neighbours are then tested.
						LineSegment tmp = sweepLine[seg1Index];
						sweepLine[seg1Index] = sweepLine[seg2Index];
						sweepLine[seg2Index] = tmp;

						int min;
						int max;
						if(seg1Index < seg2Index)
						{
							min = seg1Index;
							max = seg2Index;
						}
						else
						{
							min = seg2Index;
							max = seg1Index;
						}

						if(min > 0)
						{
							LineSegment other = sweepLine[min - 1];
							Vector2 inter;
							if(other.GetIntersection(sweepLine[min], out inter))
							{
								LineSegmentPoint intersect = new LineSegmentPoint(sweepLine[min], other, inter, false, -1, -1);
								if(!lineSegmentPointQueue.Contains(intersect) && intersect.CompareTo(linePoint) > 0)
								{
									lineSegmentPointQueue.Add(intersect);
								}
							}
						}
						if(max < sweepLine.Count - 1)
						{
							LineSegment other = sweepLine[max + 1];
							Vector2 inter;
							if(other.GetIntersection(sweepLine[max], out inter))
							{
								LineSegmentPoint intersect = new LineSegmentPoint(sweepLine[max], other, inter, false, -1, -1);
								if(!lineSegmentPointQueue.Contains(intersect) && intersect.CompareTo(linePoint) > 0)
								{
									lineSegmentPointQueue.Add(intersect);
								}
							}
						}
					}
				}
			}
			return intersections;
		}

		/// <summary>
		/// Calculates all intersections of edges in this polygon and
		/// returns the points where the intersections take place in a List.
		/// This function does not handle messy polygons that include many
		/// edge intersection points. The simple algorithm is faster.
		/// </summary>
		/// <returns>List of all intersection points.</returns>
		List<LineSegmentPoint> GetIntersectionsSimple()
		{
			VSortedSet<LineSegmentPoint> lineSegmentPointQueue = new VSortedSet<LineSegmentPoint>();
			int index = 0;
			foreach(VPolygonTree node in treeList)
			{
				int start = node.PointIndexOffset;
				int end = node.PointIndexOffset + node.PointCount - 1;
				LineSegment segment = null;
				for(int i = start; i < end; i++)
				{
					segment = new LineSegment(node, vertices[i], i, index++, vertices[i + 1], i + 1, index++);
					lineSegmentPointQueue.Add(segment.StartPoint);
					lineSegmentPointQueue.Add(segment.EndPoint);

				}
				segment = new LineSegment(node, vertices[end], end, index++, vertices[start], start, index++);
				lineSegmentPointQueue.Add(segment.StartPoint);
				lineSegmentPointQueue.Add(segment.EndPoint);
			}

			List<LineSegmentPoint> intersections = new List<LineSegmentPoint>();
			VSortedSet<LineSegment> sweepLine = new VSortedSet<LineSegment>();

			while(lineSegmentPointQueue.Count > 0)
			{
				LineSegmentPoint linePoint = lineSegmentPointQueue.RemoveFirst();
				if(linePoint.IsStartPoint)
				{
					LineSegment newSegment = linePoint.Segment;
					// The simple variant tests each entering segment against every active segment.
					// It does not reorder segments at crossings, and it records intersections as
					// soon as they are found.
					foreach(var lineSegment in sweepLine)
					{
						Vector2 inter;
						if(newSegment.GetIntersection(lineSegment, out inter))
						{
							LineSegmentPoint intersect = new LineSegmentPoint(newSegment, lineSegment, inter, false, -1, -1);
							intersections.Add(intersect);
						}
					}

					sweepLine.Add(newSegment);
				}
				else
				{
					sweepLine.Remove(linePoint.Segment);
				}
			}
			return intersections;
		}

		/// <summary>
		/// Shrinks the intersection regions by moving/changing the intersecting polygon segments.
		/// </summary>
		/// <param name="intersections">Points of intersections.</param>
		void ShrinkIntersectionRegion(List<LineSegmentPoint> intersections)
		{
			if(intersections == null || intersections.Count == 0)
			{
				return;
			}
			foreach(LineSegmentPoint intPoint in intersections)
			{
				LineSegment segment1 = intPoint.Segment;
				LineSegment segment2 = intPoint.Intersects;
				VPolygonTree polygon1 = segment1.polygon;
				VPolygonTree polygon2 = segment2.polygon;
				// Only crossings between two edges of the same ring are changed.
				if(polygon1 == polygon2) // we only handle self-intersections!
				{
					int start = polygon1.PointIndexOffset;
					int end = start + polygon1.PointCount - 1;
					int segment1Index;
					int segment1EndIndex;
					if(segment1.StartPoint.Index < segment1.EndPoint.Index)
					{
						segment1Index = segment1.StartPoint.Index;
						segment1EndIndex = segment1.EndPoint.Index;
					}
					else
					{
						segment1Index = segment1.EndPoint.Index;
						segment1EndIndex = segment1.StartPoint.Index;
					}
					// The closing edge joins the last vertex to the first. Swapping its indices
					// treats it as running from the last vertex around to the first.
					if(segment1Index == start && segment1EndIndex == end)
					{
						int tmp = segment1Index;
						segment1Index = segment1EndIndex;
						segment1EndIndex = tmp;
					}

					int segment2Index;
					int segment2EndIndex;
					if(segment2.StartPoint.Index < segment2.EndPoint.Index)
					{
						segment2Index = segment2.StartPoint.Index;
						segment2EndIndex = segment2.EndPoint.Index;
					}
					else
					{
						segment2Index = segment2.EndPoint.Index;
						segment2EndIndex = segment2.StartPoint.Index;
					}
					if(segment2Index == start && segment2EndIndex == end)
					{
						int tmp = segment2Index;
						segment2Index = segment2EndIndex;
						segment2EndIndex = tmp;
					}

					int tmpSegIndex;
					int tmpSegEndIndex;
					// After this swap, segment1 is the edge that comes earlier in the ring.
					if(segment1Index > segment2Index)
					{
						tmpSegIndex = segment1Index;
						segment1Index = segment2Index;
						segment2Index = tmpSegIndex;

						tmpSegEndIndex = segment1EndIndex;
						segment1EndIndex = segment2EndIndex;
						segment2EndIndex = tmpSegEndIndex;

						LineSegment tmpSegment = segment1;
						segment1 = segment2;
						segment2 = tmpSegment;
					}

					// The crossing splits the ring into two loops: the stretch around the start
					// and end of the range, and the stretch between the two edges. The smaller
					// loop is collapsed onto the crossing point.
					int intersectionToEndPointsCount = (end - segment2EndIndex) + 1;
					int intersectionToStartPointsCount = (segment1Index - start) + 1;
					if(intersectionToStartPointsCount + intersectionToEndPointsCount < segment2Index - segment1EndIndex + 1)
					{
						for(int i = start; i <= segment1Index; i++)
						{
							vertices[i] = intPoint.Point;
						}

						for(int i = segment2EndIndex; i <= end; i++)
						{
							vertices[i] = intPoint.Point;
						}
					}
					else
					{
						Vector2 straigthLine1 = vertices[segment1Index] - intPoint.Point;
						Vector2 straigthLine2 = vertices[segment2EndIndex] - intPoint.Point;
						// The divisor is the number of vertices in the inner loop plus 2.
						straigthLine1 *= 1f / (segment2Index - segment1EndIndex + 2f);
						straigthLine2 *= 1f / (segment2Index - segment1EndIndex + 2f);

						float pointDistance = 0; // no address, because doesnt make good results in 3d
						if(segment2Index - segment1EndIndex <= 6)
						{
							for(int i = segment1EndIndex; i <= segment2Index; i++)
							{
								vertices[i] = intPoint.Point + pointDistance * straigthLine2;
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Checks for clockwise winding of a new created polygon.
		/// </summary>
		/// <param name="polyTree">Tree containing the actual polygon.</param>
		/// <param name="start">Start of the actual polygon.</param>
		/// <param name="end">End of the actual polygon.</param>
		/// <param name="intersection">The intersection point.</param>
		/// <returns>True if polygon has clockwise winding, false otherwise.</returns>
		bool IsCWWinding(VPolygonTree polyTree, int start, int end, Vector2 intersection)
		{
			float area = 0;
			int offset = polyTree.PointIndexOffset;
			int end_polygon = offset + polyTree.PointCount - 1;
			// This is a shoelace sum over the closed loop intersection, start through end, back to
			// intersection. A positive signed area means counterclockwise in Y-up coordinates.
			area += intersection.X * vertices[start].Y - vertices[start].X * intersection.Y;
			if(start < end)
			{
				for(int i = start; i < end; i++)
				{
					area += vertices[i].X * vertices[i + 1].Y - vertices[i + 1].X * vertices[i].Y;
				}
			}
			else
			{
				for(int i = start; i < end_polygon; i++)
				{
					area += vertices[i].X * vertices[i + 1].Y - vertices[i + 1].X * vertices[i].Y;
				}
				area += vertices[end_polygon].X * vertices[offset].Y - vertices[offset].X * vertices[end_polygon].Y;
				for(int i = offset; i < end; i++)
				{
					area += vertices[i].X * vertices[i + 1].Y - vertices[i + 1].X * vertices[i].Y;
				}
			}
			area += vertices[end].X * intersection.Y - intersection.X * vertices[end].Y;
			if(area > 0)
			{
				return false;
			}
			else
			{
				return true;
			}
		}

		/// <summary>
		/// Method clears the polygon list.
		/// </summary>
		public void Clear()
		{
			trees.Clear();
			treeList.Clear();
			vertices.Clear();
			bevelNormals.Clear();
			convexity.Clear();
			sharpExtrEdgeIndices.Clear();
			normalScale.Clear();
			sharpEdgeNormals.Clear();
		}

		/// <summary>
		/// Creates a deep copy of the VPolygon object.
		/// </summary>
		public VPolygon Clone()
		{
			VPolygon copy = new VPolygon(this.id, this.shrinkAngleThresh, this.extrudeAngleThresh);
			copy.bevelNormals.AddRange(bevelNormals);
			copy.convexity.AddRange(convexity);
			copy.normalScale.AddRange(normalScale);
			copy.sharpExtrEdgeIndices.AddRange(this.sharpExtrEdgeIndices);
			copy.sharpEdgeNormals = new Dictionary<int, EdgeNormalVectors>(this.sharpEdgeNormals);
			// The copy's treeList holds the same VPolygonTree instances as the original, while its
			// trees list holds clones.
			copy.treeList.AddRange(treeList);
			copy.vertices.AddRange(vertices);
			foreach(VPolygonTree t in trees)
			{
				copy.trees.Add(t.Clone());
			}
			return copy;
		}

		#endregion Methods/Functions
		#endregion Polygon

		#region Helper classes
		/// <summary>
		/// A point that is an edge point of a line segment and that
		/// can have further relations to other line segments.
		/// </summary>
		internal class LineSegmentPoint : IComparable<LineSegmentPoint>
		{
			internal LineSegment Segment;
			internal LineSegment Intersects;
			internal Vector2 Point;
			internal bool IsStartPoint;
			internal int Index;
			internal int ID;

			internal LineSegmentPoint()
			{
				this.Segment = null;
				this.Intersects = null;
				this.IsStartPoint = false;
				this.Index = -1;
				this.ID = -1;
			}

			internal LineSegmentPoint(LineSegment segm, LineSegment intersect, Vector2 point, bool startPoint, int pointIndex, int id)
			{
				this.Segment = segm;
				this.Intersects = intersect;
				this.Point = point;
				this.IsStartPoint = startPoint;
				this.Index = pointIndex;
				this.ID = id;
			}

			#region IComparable Members

			public int CompareTo(LineSegmentPoint other)
			{
				if(other == null)
				{
					// A non-null point always sorts after null.
					return 1;
				}
				if(Point.X < other.Point.X)
				{
					return -1;
				}
				if(Point.X > other.Point.X)
				{
					return 1;
				}
				// X is the same.
				if(Point.Y < other.Point.Y)
				{
					return -1;
				}
				if(Point.Y > other.Point.Y)
				{
					return 1;
				}
				// Both Point.X and Point.Y are the same.
				if(Index < other.Index)
				{
					return -1;
				}
				if(Index > other.Index)
				{
					return 1;
				}
				// Index is the same but the other properties differ.
				// Giving start point precedence on end points.
				if(IsStartPoint && !other.IsStartPoint)
				{
					return -1;
				}
				if(!IsStartPoint && other.IsStartPoint)
				{
					return 1;
				}
				// IsStartPoint is also the same. Only the ID property can be used to
				// to distinguish between the objects.
				if(ID < other.ID)
				{
					return -1;
				}
				if(ID > other.ID)
				{
					return 1;
				}
				return 0;
			}

			#endregion

			public override string ToString()
			{
				return string.Format("X: {0} Y: {1} {2} Index: {3} ID: {4}", Point.X, Point.Y, IsStartPoint ? "Start" : "End", Index, ID);
			}
		}

		/// <summary>
		/// Represents one polygon edge.
		/// </summary>
		internal class LineSegment : IComparable<LineSegment>
		{
			internal LineSegmentPoint StartPoint;
			internal LineSegmentPoint EndPoint;
			internal VPolygonTree polygon;

			internal LineSegment(VPolygonTree polygon, Vector2 point1, int index1, int id1, Vector2 point2, int index2, int id2)
			{
				this.polygon = polygon;
				LineSegmentPoint seg1 = new LineSegmentPoint();
				seg1.Point = point1;
				seg1.Segment = this;
				seg1.Index = index1;
				LineSegmentPoint seg2 = new LineSegmentPoint();
				seg2.Point = point2;
				seg2.Segment = this;
				seg2.Index = index2;
				// The start point is the one with the smaller X, and with equal X the one with the
				// smaller Y. This way the sweep meets every segment at its start first.
				if(seg1.Point.X < seg2.Point.X)
				{
					this.StartPoint = seg1; seg1.IsStartPoint = true;
					this.EndPoint = seg2;
				}
				else if(seg1.Point.X > seg2.Point.X)
				{
					this.StartPoint = seg2; seg2.IsStartPoint = true;
					this.EndPoint = seg1;
				}
				else
				{
					if(seg1.Point.Y < seg2.Point.Y)
					{
						this.StartPoint = seg1; seg1.IsStartPoint = true;
						this.EndPoint = seg2;
					}
					else
					{
						this.StartPoint = seg2; seg2.IsStartPoint = true;
						this.EndPoint = seg1;
					}
				}
				this.StartPoint.ID = id1;
				this.EndPoint.ID = id2;
			}

			/// <summary>
			/// Calculates the intersection of two polygon edges, not allowing end points as intersection.
			/// </summary>
			/// <param name="other">The other polygon edge.</param>
			/// <param name="intersection">Returns the point of intersection with X and Y values, if the two edges intersect, otherwise undefined X and Y values.</param>
			/// <returns>True if the edges intersect, false otherwise.</returns>
			public bool GetIntersection(LineSegment other, out Vector2 intersection)
			{
				intersection = new Vector2();
				// Edges that share an endpoint are never reported as crossing, so neighbouring
				// edges of a ring do not count.
				if((this.EndPoint.Point == other.StartPoint.Point ||
					this.StartPoint.Point == other.EndPoint.Point ||
					this.StartPoint.Point == other.StartPoint.Point ||
					this.EndPoint.Point == other.EndPoint.Point))
				{
					return false;
				}
				else
				{

					float denominator = ((other.EndPoint.Point.Y - other.StartPoint.Point.Y) * (this.EndPoint.Point.X - this.StartPoint.Point.X) - (other.EndPoint.Point.X - other.StartPoint.Point.X) * (this.EndPoint.Point.Y - this.StartPoint.Point.Y));
					// Parallel and collinear edges report no intersection, even when they overlap.
					if(denominator == 0f) // we have parallel lines
					{
						return false;
					}
					else
					{
						float paramHelper = (((other.EndPoint.Point.X - other.StartPoint.Point.X) * (this.StartPoint.Point.Y - other.StartPoint.Point.Y) - (other.EndPoint.Point.Y - other.StartPoint.Point.Y) * (this.StartPoint.Point.X - other.StartPoint.Point.X)) / denominator);
						// The strict bounds exclude touching at an endpoint. Only interior
						// crossings of both edges count.
						if(0 < paramHelper && paramHelper < 1)
						{
							float otherParamHelper = (((this.EndPoint.Point.X - this.StartPoint.Point.X) * (this.StartPoint.Point.Y - other.StartPoint.Point.Y) - (this.EndPoint.Point.Y - this.StartPoint.Point.Y) * (this.StartPoint.Point.X - other.StartPoint.Point.X)) / denominator);
							if(0 < otherParamHelper && otherParamHelper < 1)
							{
								intersection.X = this.StartPoint.Point.X + paramHelper * (this.EndPoint.Point.X - this.StartPoint.Point.X);
								intersection.Y = this.StartPoint.Point.Y + paramHelper * (this.EndPoint.Point.Y - this.StartPoint.Point.Y);
								return true;
							}
						}
						else
						{
							return false;
						}
					}
				}
				return false;
			}

			#region IComparable Members

			public int CompareTo(LineSegment other)
			{
				if(other == null)
				{
					return 1;
				}
				// Segments are ordered by start Y, then start X, then end Y. Segments with
				// identical start points and end Y compare equal.
				if(StartPoint.Point.Y < other.StartPoint.Point.Y)
				{
					return -1;
				}
				if(StartPoint.Point.Y > other.StartPoint.Point.Y)
				{
					return 1;
				}
				if(StartPoint.Point.X < other.StartPoint.Point.X)
				{
					return -1;
				}
				if(StartPoint.Point.X > other.StartPoint.Point.X)
				{
					return 1;
				}
				if(EndPoint.Point.Y < other.EndPoint.Point.Y)
				{
					return -1;
				}
				if(EndPoint.Point.Y > other.EndPoint.Point.Y)
				{
					return 1;
				}
				return 0;
			}

			#endregion
		}

		/// <summary>
		/// Dynamic list that orders new added segments by comparison to the other segments in the list.
		/// </summary>
		internal class SweepLineList
		{
			private List<LineSegment> segments;

			internal SweepLineList()
			{
				this.segments = new List<LineSegment>(8);
			}

			/// <summary>
			/// Gets the number of segments in the sweepline list.
			/// </summary>
			public int Count
			{
				get { return segments.Count; }
			}

			/// <summary>
			/// Gets/Sets the a value at a specific index of the sweepline list.
			/// </summary>
			/// <param name="index">Index of the LineSegment.</param>
			/// <returns>The LineSegment at the specific index.</returns>
			public LineSegment this[int index]
			{
				get
				{
					if(index >= 0 && index < segments.Count)
					{
						return segments[index];
					}
					throw new IndexOutOfRangeException("Specified index in SweepLineList does not exist!");
				}
				set
				{
					if(index >= 0 && index < segments.Count)
					{
						segments[index] = value;
					}
					else
					{
						throw new IndexOutOfRangeException("Specified index in SweepLineList does not exist!");
					}
				}
			}

			/// <summary>
			/// Adds a new line segment to the sweepline list that is ordered by 
			/// comparison to the other segments in the list.
			/// </summary>
			/// <param name="segment">LineSegment that gets added to the list.</param>
			/// <returns>The index of the added LineSegment.</returns>
			public int Add(LineSegment segment)
			{
				if(segment == null)
				{
					return -1;
				}
				int count = segments.Count;
				int insertPoint = -1;
				for(int i = 0; i < count; i++)
				{
					// A result below 1 means less than or equal. The new segment goes before the
					// first segment it does not exceed, so among equal segments the newest comes
					// first.
					if(segment.CompareTo(segments[i]) < 1)
					{
						insertPoint = i;
						break;
					}
				}
				if(insertPoint == -1)
				{
					insertPoint = segments.Count;
				}
				segments.Insert(insertPoint, segment);
				return insertPoint;
			}

			/// <summary>
			/// Removes the specified line segment from the sweepline list.
			/// </summary>
			/// <param name="segment">LineSegment that gets removed.</param>
			/// <returns>The index of the removed LineSegment.</returns>
			public int Remove(LineSegment segment)
			{
				// This returns -1 and leaves the list unchanged when the segment is not present.
				int index = segments.IndexOf(segment);
				if(index >= 0)
				{
					segments.RemoveAt(index);
				}
				return index;
			}

			/// <summary>
			/// Finds the specified line segments in the sweepline list and returns its index.
			/// </summary>
			/// <param name="segment">The LineSegment to look for.</param>
			/// <returns>The index of the desired LineSegment.</returns>
			public int IndexOf(LineSegment segment)
			{
				return segments.IndexOf(segment);
			}
		}
		#endregion Helper classes

	}
}
