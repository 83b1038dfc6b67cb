/*
 * Wraps the native GLU polygon tesselator through P/Invoke and turns contours of 2D or 3D points
 * into a flat array of triangle vertex indices. The constructor creates the native tesselator,
 * sets its properties and registers managed callbacks. GLU then calls OnBegin, OnVertex, OnCombine
 * and OnError while gluEndPolygon runs. Callers run BeginPolygon, then AddVertex for each point
 * with NextContour between contours, then EndPolygon, which returns what OnVertex collected in the
 * shared indices list. ProcessPolygons drives that sequence for a VPolygon, and after Dispose the
 * polygon methods throw ObjectDisposedException.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Zalrafen.Kernel.Gfx.Tesselation
{
    [Localizable(false)]
	public class Tesselator : IDisposable
	{
		internal object Tag;

        /// <summary>
        /// Managed signatures for the GLU *_DATA callbacks; the trailing int takes the per-polygon
        /// data argument GLU adds to the data variants, which none of the handlers here reads.
        /// </summary>
        delegate void BeginHandler(PolygonType type, int polygonId);
        delegate void VertexHandler(uint vertexId, int polygonId);
        delegate void EdgeFlagHandler(bool flag, int polygonId);
        delegate void EndHandler(int polygonId);
        delegate void TessErrorHandler(TessError error, int polygonId);
        /// <summary>
        /// Receives the merged point's three coordinates and the data and weight of the four source
        /// vertices, and must return the data for the new vertex through newVertexID.
        /// </summary>
        unsafe delegate void CombineHandler(double* coords, uint* vertexIDs, float* weight, out uint newVertexID, int polygonId);

        #region dll imports
		/// <summary>
		/// GLU library on Windows; every import below uses the Winapi convention it expects.
		/// </summary>
		const string GLUDLL = "glu32";

		[DllImport(GLUDLL, EntryPoint = "gluNewTess", CallingConvention = CallingConvention.Winapi)]
		static extern IntPtr gluNewTess();
        
        #region destructor
		[DllImport(GLUDLL, EntryPoint = "gluDeleteTess", CallingConvention = CallingConvention.Winapi)]
		static extern IntPtr gluDeleteTess(IntPtr gluTesselator);
        #endregion

        #region SetTesselatorProperty
		/// <summary>
		/// Values are the GLU enumerants handed straight to the native calls, so they must not be
		/// renumbered.
		/// </summary>
		enum GLU_TESS : int
		{
			MESH = 100112,
			WINDING_RULE = 100140,
			BOUNDARY_ONLY = 100141,
			TOLERANCE = 100142,

			BEGIN = 100100,
			VERTEX = 100101,
			END = 100102,
			ERROR = 100103,
			EDGE_FLAG = 100104,
			COMBINE = 100105,
			BEGIN_DATA = 100106,
			VERTEX_DATA = 100107,
			END_DATA = 100108,
			ERROR_DATA = 100109,
			EDGE_FLAG_DATA = 100110,
			COMBINE_DATA = 100111,

			/// <summary>
			/// Error codes GLU reports through the error callback.
			/// </summary>
			ERROR1 = 100151,
			ERROR2 = 100152,
			ERROR3 = 100153,
			ERROR4 = 100154,
			ERROR5 = 100155,
			ERROR6 = 100156,
			ERROR7 = 100157,
			ERROR8 = 100158,
		}

		[DllImport(GLUDLL, EntryPoint = "gluTessProperty", CallingConvention = CallingConvention.Winapi)]
		static extern IntPtr gluTessProperty(IntPtr gluTesselator, GLU_TESS which, double value);
        #endregion

        #region PolygonOperations

        /// <summary>
        /// Values follow the GL primitive modes, from 0 for points to 9 for polygon, so the order
        /// must stay as is.
        /// </summary>
        enum PolygonType : int
		{
			Points = 0,
			Lines,
			LineLoop,
			LineStrip,
			Triangles,
			TriangleStrip,
			TriangleFan,
			Quads,
			QuadString,
			Polygon
		}

		[DllImport(GLUDLL, EntryPoint = "gluBeginPolygon", CallingConvention = CallingConvention.Winapi)]
		static extern IntPtr gluBeginPolygon(IntPtr gluTesselator);

		[DllImport(GLUDLL, EntryPoint = "gluNextContour", CallingConvention = CallingConvention.Winapi)]
		static extern IntPtr gluNextContour(IntPtr gluTesselator, ContourType contourType);

		/// <summary>
		/// The vertex index travels in GLU's per-vertex data argument, which GLU hands back
		/// unchanged to OnVertex and, for merged points, to OnCombine.
		/// </summary>
		[DllImport(GLUDLL, EntryPoint = "gluTessVertex", CallingConvention = CallingConvention.Winapi), System.Security.SuppressUnmanagedCodeSecurity()]
        static extern IntPtr gluTessVertex(IntPtr gluTesselator, ref VTX coords, uint vertexID);
		/// <summary>
		/// Sequential layout of three doubles, matching the coordinate array gluTessVertex reads.
		/// </summary>
		struct VTX
		{
			public double X;
			public double Y;
			public double Z;

			public VTX(double x, double y)
			{
				X = x;
				Y = y;
				Z = 0;
			}

			public VTX(double x, double y, double z)
			{
				X = x;
				Y = y;
				Z = z;
			}
		}

		[DllImport(GLUDLL, EntryPoint = "gluTessNormal", CallingConvention = CallingConvention.Winapi)]
		static extern IntPtr gluTessNormal(IntPtr gluTesselator, double x, double y, double z);

		[DllImport(GLUDLL, EntryPoint = "gluEndPolygon", CallingConvention = CallingConvention.Winapi)]
		static extern IntPtr gluEndPolygon(IntPtr gluTesselator);
        #endregion

        #region TessCallbacks
		[DllImport(GLUDLL, EntryPoint = "gluTessCallback", CallingConvention = CallingConvention.Winapi)]
		static extern IntPtr gluTessCallback(IntPtr gluTesselator, GLU_TESS which, [MarshalAs(UnmanagedType.FunctionPtr)] BeginHandler cb);
		[DllImport(GLUDLL, EntryPoint = "gluTessCallback", CallingConvention = CallingConvention.Winapi)]
		static extern IntPtr gluTessCallback(IntPtr gluTesselator, GLU_TESS which, [MarshalAs(UnmanagedType.FunctionPtr)] EdgeFlagHandler cb);
		[DllImport(GLUDLL, EntryPoint = "gluTessCallback", CallingConvention = CallingConvention.Winapi)]
		static extern IntPtr gluTessCallback(IntPtr gluTesselator, GLU_TESS which, [MarshalAs(UnmanagedType.FunctionPtr)] VertexHandler cb);
		[DllImport(GLUDLL, EntryPoint = "gluTessCallback", CallingConvention = CallingConvention.Winapi)]
		static extern IntPtr gluTessCallback(IntPtr gluTesselator, GLU_TESS which, [MarshalAs(UnmanagedType.FunctionPtr)] EndHandler cb);
		[DllImport(GLUDLL, EntryPoint = "gluTessCallback", CallingConvention = CallingConvention.Winapi)]
		static extern IntPtr gluTessCallback(IntPtr gluTesselator, GLU_TESS which, [MarshalAs(UnmanagedType.FunctionPtr)] TessErrorHandler cb);
		[DllImport(GLUDLL, EntryPoint = "gluTessCallback", CallingConvention = CallingConvention.Winapi)]
		static extern IntPtr gluTessCallback(IntPtr gluTesselator, GLU_TESS which, [MarshalAs(UnmanagedType.FunctionPtr)] CombineHandler cb);
        #endregion

        #endregion

        /// <summary>
        /// Fires, if a tesselation error occur
        /// </summary>
        public event ErrorHandler Error;
        
        /// <summary>
        /// Creates a new tesselator. By default, the winding rule is set to its Odd setting.
        /// </summary>
        /// <param name="createVertex">A method to create new vertices. Required, if vertices need to be combined.</param>
        public Tesselator(CreateVertexHandler createVertex)
            : this(createVertex, WindingRule.Odd, false, 0)
        {
        }

        /// <summary>
        /// Creates a new tesselator. By default, the winding rule is set to its Odd setting.
        /// </summary>
        /// <param name="createVertex">A method to create new vertices. Required, if vertices need to be combined.</param>
        /// <param name="windingRule">The winding rule.</param>
        public Tesselator(CreateVertexHandler createVertex, WindingRule windingRule)
            : this(createVertex, windingRule, false, 0)
        {
        }

        /// <summary>
        /// Creates a new tesselator. By default, the winding rule is set to its Odd setting.
        /// Boundary only tessselations are not suppored.
        /// </summary>
        /// <param name="createVertex">A method to create new vertices. Required, if vertices need to be combined.</param>
        /// <param name="windingRule">The winding rule.</param>
        public Tesselator(CreateVertexHandler createVertex, WindingRule windingRule, bool boundaryOnly)
            : this(createVertex, windingRule, boundaryOnly, 0)
        {
        }

        /// <summary>
        /// Holds every callback delegate for as long as the native tesselator exists, so the
        /// garbage collector cannot reclaim a delegate whose function pointer GLU may still call.
        /// </summary>
        List<Delegate> delegates = new List<Delegate>();
		/// <summary>
		/// Filled by OnVertex during gluEndPolygon and emptied by BeginPolygon, so it only ever
		/// holds the current polygon's output.
		/// </summary>
		List<uint> indices = new List<uint>();

        [Localizable(false)]
        public unsafe Tesselator(CreateVertexHandler createVertex, WindingRule windingRule, bool boundaryOnly, double mergingTolerance)
        {
            // Because of this check, the BOUNDARY_ONLY property below is always set to 0.
            if (boundaryOnly)
                throw new NotImplementedException("Tesselation can't handle boundaryOnly tesselations yet");

			this.createVertex = createVertex;

			gluTesselator = gluNewTess();

			// set properties
			gluTessProperty(this.gluTesselator, GLU_TESS.WINDING_RULE, (int)windingRule);
			gluTessProperty(gluTesselator, GLU_TESS.BOUNDARY_ONLY, boundaryOnly ? 1 : 0);
			// GLU merges vertices closer than this distance; 0 merges only coinciding ones.
			gluTessProperty(gluTesselator, GLU_TESS.TOLERANCE, mergingTolerance);

			// define callbacks
			BeginHandler beginHandler = new BeginHandler(this.OnBegin);
			gluTessCallback(gluTesselator, GLU_TESS.BEGIN_DATA, beginHandler);
			delegates.Add(beginHandler);

			VertexHandler vertexHandler = new VertexHandler(this.OnVertex);
			gluTessCallback(gluTesselator, GLU_TESS.VERTEX_DATA, vertexHandler);
			delegates.Add(vertexHandler);

			// Registering an edge flag callback, even one that does nothing, makes GLU emit
			// separate triangles instead of fans or strips, which OnBegin relies on.
			EdgeFlagHandler edgeFlagHandler = new EdgeFlagHandler(this.OnEdge);
			gluTessCallback(gluTesselator, GLU_TESS.EDGE_FLAG_DATA, edgeFlagHandler);
			delegates.Add(edgeFlagHandler);

            
			TessErrorHandler errorHandler = new TessErrorHandler(this.OnError);
			gluTessCallback(gluTesselator, GLU_TESS.ERROR_DATA, errorHandler);
			delegates.Add(errorHandler);

			CombineHandler combineHandler = new CombineHandler(this.OnCombine);
			gluTessCallback(gluTesselator, GLU_TESS.COMBINE_DATA, combineHandler);
			delegates.Add(combineHandler);
		}

		/// <summary>
		/// Rejects any primitive other than separate triangles, so every three consecutive entries
		/// in indices form one triangle.
		/// </summary>
		void OnBegin(PolygonType type, int polygonId)
		{
			if (type != PolygonType.Triangles)
				throw new InvalidOperationException("Tesselation can handle Triangles only");
		}

		/// <summary>
		/// Appends the index passed to AddVertex, or the one OnCombine returned for a merged point.
		/// </summary>
		void OnVertex(uint vertexId, int polygonId)
		{
			indices.Add(vertexId);
		}

		/// <summary>
		/// Called where contours intersect or vertices merge; asks createVertex for a new vertex at
		/// coords, weighted from the four source vertices. For example, two edges crossing at their
		/// midpoints give weights of 0.25 for each of the four endpoints. The returned ID is later
		/// delivered to OnVertex like any other index.
		/// </summary>
		unsafe void OnCombine(double* coords, uint* vertexIDs, float* weight, out uint newVertexID, int polygonId)
		{
			if (createVertex == null)
				throw new InvalidOperationException("Need CreateVertexHandler");

			VertexWeight[] weights = new VertexWeight[4];
			weights[0] = new VertexWeight(*vertexIDs++, *weight++);
			weights[1] = new VertexWeight(*vertexIDs++, *weight++);
			weights[2] = new VertexWeight(*vertexIDs++, *weight++);
			weights[3] = new VertexWeight(*vertexIDs++, *weight++);

			newVertexID = this.createVertex(this, coords[0], coords[1], coords[2], weights);
		}

		/// <summary>
		/// Left empty on purpose; its registration alone decides the output primitive type.
		/// </summary>
		void OnEdge(bool isEdge, int polygonId)
		{
		}

		/// <summary>
		/// Forwards the GLU error code to subscribers of Error; without any, errors are dropped.
		/// </summary>
		void OnError(TessError error, int polygonId)
		{
			if (Error != null)
				Error(this, error);
		}

        /// <summary>
        /// gluBeginPolygon also starts the first contour, so NextContour is only needed before the
        /// second and later ones.
        /// </summary>
        public void BeginPolygon()
        {
            if(disposed)
                throw new ObjectDisposedException("Tesselation");
            indices.Clear();
            gluBeginPolygon(this.gluTesselator);
        }
		
        /// <summary>
        /// The native tesselation and all callbacks run inside gluEndPolygon, so indices is
        /// complete only after it returns.
        /// </summary>
        public uint[] EndPolygon()
		{
            if (disposed)
                throw new ObjectDisposedException("Tesselation");

            gluEndPolygon(this.gluTesselator);

            return indices.ToArray();
		}

		public void NextContour()
		{
			NextContour(ContourType.Unknown);
		}

		/// <summary>
		/// The contour type is passed to GLU as given.
		/// </summary>
		public void NextContour(ContourType contourType)
		{
            if (disposed)
                throw new ObjectDisposedException("Tesselation");

            gluNextContour(this.gluTesselator, contourType);
		}

		/// <summary>
		/// Z is set to 0, so the point lies in the XY plane.
		/// </summary>
		public void AddVertex(uint vertexIndex, double x, double y)
		{
            if (disposed)
                throw new ObjectDisposedException("Tesselation");

            VTX vtx = new VTX(x, y);

			gluTessVertex(this.gluTesselator, ref vtx, vertexIndex);
		}

        public void AddVertex(uint vertexIndex, double x, double y, double z)
        {
            if (disposed)
                throw new ObjectDisposedException("Tesselation");

            VTX vtx = new VTX(x, y, z);

            gluTessVertex(this.gluTesselator, ref vtx, vertexIndex);
        }

		/// <summary>
		/// Returns null for a null polygon without touching the tesselator. Each entry of
		/// FlatTreeList becomes one contour tagged CW or CCW by its winding, and its indices point
		/// into polygon.Vertices, of which only X and Y are used. The result is handed to
		/// gluTessFixer before the same array is returned.
		/// </summary>
		public uint[] ProcessPolygons(Zalrafen.Fonts.VPolygon polygon)
        {
			if (polygon == null) return null;
            BeginPolygon();
            bool first = true;

			foreach(var poly in polygon.FlatTreeList)
            {
                if (!first)
                {
                    if (poly.CWWinding)
                        NextContour(ContourType.CW);
                    else
                        NextContour(ContourType.CCW);
                }
                
				for(int l = poly.Indices.Length, j = 0; j < l ; j++)
                {
					var id = poly.Indices[j];
					
					var vertex = polygon.Vertices[id];
					AddVertex((uint)id, vertex.X, vertex.Y);
				}
				first = false;
			}

            var indices = EndPolygon();
            new gluTessFixer(indices, polygon.Vertices);
            return indices;
        }

        #region IDisposable Members

        ~Tesselator()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);

            GC.SuppressFinalize(this);
        }

        bool disposed = false;
        /// <summary>
        /// Marks the object disposed before releasing anything, deletes the native tesselator at
        /// most once because the handle is zeroed afterwards, and only then drops the callback
        /// delegates.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            this.disposed = true;
            if (this.gluTesselator != (System.IntPtr)0)
                gluDeleteTess(this.gluTesselator);

            this.gluTesselator = (System.IntPtr)0;
            this.delegates.Clear();
        }
        #endregion

        System.IntPtr gluTesselator;
		/// <summary>
		/// May be null; OnCombine then throws as soon as GLU needs to merge vertices.
		/// </summary>
		CreateVertexHandler createVertex;
    }
}
