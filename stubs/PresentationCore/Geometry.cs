// Stand-in for WPF's System.Windows.Media geometry classes (PresentationCore): Geometry, PathGeometry, figures and
// segments, Transform/TranslateTransform. Bounds and flattening are computed for real; drawing goes through System.Drawing.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Drawing.Drawing2D;
using DMatrix = System.Drawing.Drawing2D.Matrix;

namespace System.Windows.Media
{
    public enum ToleranceType { Absolute, Relative }

    public class PointCollection : Collection<Point>
    {
        public PointCollection() { }
        public PointCollection(IEnumerable<Point> points) { foreach (var p in points) Add(p); }
    }

    public abstract class PathSegment
    {
        internal abstract void AddTo(List<Point> flat, ref Point current, double tolerance);
        internal abstract void AddTo(GraphicsPath path, ref Point current);
        protected static System.Drawing.PointF F(Point p) { return new System.Drawing.PointF((float)p.X, (float)p.Y); }

        /// <summary>Adds a cubic curve as lines, halving it until its control points lie within the tolerance of its chord.</summary>
        internal static void Flatten(List<Point> flat, Point p0, Point p1, Point p2, Point p3, double tolerance, int depth)
        {
            double dx = p3.X - p0.X, dy = p3.Y - p0.Y, len = Math.Sqrt(dx * dx + dy * dy);
            double d1 = len > 1e-12 ? Math.Abs((p1.X - p0.X) * dy - (p1.Y - p0.Y) * dx) / len : (p1 - p0).Length;
            double d2 = len > 1e-12 ? Math.Abs((p2.X - p0.X) * dy - (p2.Y - p0.Y) * dx) / len : (p2 - p0).Length;
            if (depth >= 16 || Math.Max(d1, d2) <= tolerance) { flat.Add(p3); return; }
            Point a = Mid(p0, p1), b = Mid(p1, p2), c = Mid(p2, p3), ab = Mid(a, b), bc = Mid(b, c), m = Mid(ab, bc);
            Flatten(flat, p0, a, ab, m, tolerance, depth + 1);
            Flatten(flat, m, bc, c, p3, tolerance, depth + 1);
        }
        static Point Mid(Point a, Point b) { return new Point((a.X + b.X) / 2, (a.Y + b.Y) / 2); }
    }

    public class LineSegment : PathSegment
    {
        /// <summary>
        /// The isStroked argument is ignored in this stub, whereas WPF's LineSegment keeps it as
        /// its IsStroked property; here every segment is treated as stroked.
        /// </summary>
        public LineSegment(Point point, bool isStroked) { Point = point; }
        public Point Point { get; set; }
        internal override void AddTo(List<Point> flat, ref Point current, double tolerance) { flat.Add(Point); current = Point; }
        internal override void AddTo(GraphicsPath path, ref Point current) { path.AddLine(F(current), F(Point)); current = Point; }
    }

    public class PolyLineSegment : PathSegment
    {
        public PolyLineSegment() { Points = new PointCollection(); }
        /// <summary>
        /// As with LineSegment, isStroked is dropped here, unlike WPF, which stores it on the
        /// segment's IsStroked property.
        /// </summary>
        public PolyLineSegment(IEnumerable<Point> points, bool isStroked) { Points = new PointCollection(points); }
        public PointCollection Points { get; set; }
        internal override void AddTo(List<Point> flat, ref Point current, double tolerance)
        {
            flat.AddRange(Points);
            if (Points.Count > 0) current = Points[Points.Count - 1];
        }
        internal override void AddTo(GraphicsPath path, ref Point current)
        {
            foreach (var p in Points) { path.AddLine(F(current), F(p)); current = p; }
        }
    }

    public class BezierSegment : PathSegment
    {
        /// <summary>
        /// isStroked is not kept by this stub, while WPF's BezierSegment exposes it as IsStroked.
        /// </summary>
        public BezierSegment(Point point1, Point point2, Point point3, bool isStroked) { Point1 = point1; Point2 = point2; Point3 = point3; }
        public Point Point1 { get; set; }
        public Point Point2 { get; set; }
        public Point Point3 { get; set; }
        internal override void AddTo(List<Point> flat, ref Point current, double tolerance)
        {
            Flatten(flat, current, Point1, Point2, Point3, tolerance, 0); current = Point3;
        }
        internal override void AddTo(GraphicsPath path, ref Point current)
        {
            path.AddBezier(F(current), F(Point1), F(Point2), F(Point3)); current = Point3;
        }
    }

    /// <summary>Cubic curves, three points each.</summary>
    public class PolyBezierSegment : PathSegment
    {
        public PolyBezierSegment() { Points = new PointCollection(); }
        /// <summary>
        /// isStroked is ignored here; WPF's PolyBezierSegment stores it as IsStroked.
        /// </summary>
        public PolyBezierSegment(IEnumerable<Point> points, bool isStroked) { Points = new PointCollection(points); }
        public PointCollection Points { get; set; }
        internal override void AddTo(List<Point> flat, ref Point current, double tolerance)
        {
            for (int i = 0; i + 2 < Points.Count; i += 3) { Flatten(flat, current, Points[i], Points[i + 1], Points[i + 2], tolerance, 0); current = Points[i + 2]; }
        }
        internal override void AddTo(GraphicsPath path, ref Point current)
        {
            for (int i = 0; i + 2 < Points.Count; i += 3) { path.AddBezier(F(current), F(Points[i]), F(Points[i + 1]), F(Points[i + 2])); current = Points[i + 2]; }
        }
    }

    public class PathSegmentCollection : Collection<PathSegment> { }

    public class PathFigure
    {
        public PathFigure() { Segments = new PathSegmentCollection(); IsFilled = true; }
        public Point StartPoint { get; set; }
        public PathSegmentCollection Segments { get; set; }
        public bool IsClosed { get; set; }
        public bool IsFilled { get; set; }

        /// <summary>A copy moved by (dx, dy).</summary>
        internal PathFigure Offset(double dx, double dy)
        {
            Func<Point, Point> m = p => new Point(p.X + dx, p.Y + dy);
            var f = new PathFigure { StartPoint = m(StartPoint), IsClosed = IsClosed, IsFilled = IsFilled };
            foreach (var s in Segments)
            {
                if (s is PolyLineSegment) f.Segments.Add(new PolyLineSegment(((PolyLineSegment)s).Points.Select(m), true));
                else if (s is PolyBezierSegment) f.Segments.Add(new PolyBezierSegment(((PolyBezierSegment)s).Points.Select(m), true));
                else if (s is LineSegment) f.Segments.Add(new LineSegment(m(((LineSegment)s).Point), true));
                else { var b = (BezierSegment)s; f.Segments.Add(new BezierSegment(m(b.Point1), m(b.Point2), m(b.Point3), true)); }
            }
            return f;
        }
    }

    public class PathFigureCollection : Collection<PathFigure> { }

    public abstract class Geometry
    {
        internal abstract PathFigureCollection GetFigures();

        /// <summary>Tight box of the outline (curves flattened finely).</summary>
        public Rect Bounds
        {
            get
            {
                double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
                foreach (var f in GetFlattenedPathGeometry(0.01, ToleranceType.Absolute).Figures)
                {
                    var pts = new List<Point> { f.StartPoint };
                    foreach (PolyLineSegment s in f.Segments) pts.AddRange(s.Points);
                    foreach (var p in pts) { x0 = Math.Min(x0, p.X); y0 = Math.Min(y0, p.Y); x1 = Math.Max(x1, p.X); y1 = Math.Max(y1, p.Y); }
                }
                return x0 > x1 ? Rect.Empty : new Rect(x0, y0, x1 - x0, y1 - y0);
            }
        }

        /// <summary>True when the geometry has no figures with any area or length.</summary>
        public bool IsEmpty() { return Bounds.IsEmpty; }

        /// <summary>
        /// Each figure as one polyline. A closed figure's polyline ends on its start point. A relative tolerance is a
        /// fraction of the larger side of the bounds.
        /// </summary>
        public PathGeometry GetFlattenedPathGeometry(double tolerance, ToleranceType type)
        {
            if (type == ToleranceType.Relative)
            {
                var b = GetFlattenedPathGeometry(0.01, ToleranceType.Absolute).Bounds;
                tolerance *= b.IsEmpty ? 1 : Math.Max(b.Width, b.Height);
            }
            tolerance = Math.Max(tolerance, 1e-6);
            var result = new PathGeometry();
            foreach (var f in GetFigures())
            {
                var flat = new List<Point>();
                var current = f.StartPoint;
                foreach (var s in f.Segments) s.AddTo(flat, ref current, tolerance);
                if (f.IsClosed && (flat.Count == 0 || flat[flat.Count - 1] != f.StartPoint)) flat.Add(f.StartPoint);
                var nf = new PathFigure { StartPoint = f.StartPoint, IsClosed = f.IsClosed, IsFilled = f.IsFilled };
                nf.Segments.Add(new PolyLineSegment(flat, true));
                result.Figures.Add(nf);
            }
            return result;
        }

        /// <summary>The outline as a System.Drawing path (for drawing).</summary>
        internal GraphicsPath ToGdiPath()
        {
            var path = new GraphicsPath(FillMode.Winding);
            foreach (var f in GetFigures())
            {
                path.StartFigure();
                var current = f.StartPoint;
                foreach (var s in f.Segments) s.AddTo(path, ref current);
                if (f.Segments.Count == 0) path.AddLine((float)current.X, (float)current.Y, (float)current.X, (float)current.Y);
                if (f.IsClosed) path.CloseFigure();
            }
            return path;
        }
    }

    public class PathGeometry : Geometry
    {
        public PathGeometry() { Figures = new PathFigureCollection(); }
        public PathFigureCollection Figures { get; set; }
        internal override PathFigureCollection GetFigures() { return Figures; }

        public static PathGeometry CreateFromGeometry(Geometry geometry)
        {
            var result = new PathGeometry();
            // A null geometry yields an empty PathGeometry in this stub, unlike WPF, where
            // CreateFromGeometry returns null for a null argument.
            if (geometry != null) foreach (var f in geometry.GetFigures()) result.Figures.Add(f);
            return result;
        }

        /// <summary>Figures of a System.Drawing path: runs of lines become PolyLineSegments, runs of curves PolyBezierSegments.</summary>
        internal static PathGeometry FromGdiPath(GraphicsPath path)
        {
            var result = new PathGeometry();
            if (path.PointCount == 0) return result;
            var pts = path.PathPoints; var types = path.PathTypes;
            PathFigure fig = null; PathSegment seg = null;
            for (int i = 0; i < pts.Length; i++)
            {
                var p = new Point(pts[i].X, pts[i].Y);
                int kind = types[i] & (int)PathPointType.PathTypeMask;
                if (kind == (int)PathPointType.Start || fig == null)
                {
                    fig = new PathFigure { StartPoint = p };
                    result.Figures.Add(fig); seg = null;
                }
                else if (kind == (int)PathPointType.Line)
                {
                    if (!(seg is PolyLineSegment)) { seg = new PolyLineSegment(); fig.Segments.Add(seg); }
                    ((PolyLineSegment)seg).Points.Add(p);
                }
                else
                {
                    if (!(seg is PolyBezierSegment)) { seg = new PolyBezierSegment(); fig.Segments.Add(seg); }
                    ((PolyBezierSegment)seg).Points.Add(p);
                }
                if ((types[i] & (int)PathPointType.CloseSubpath) != 0) { fig.IsClosed = true; fig = null; }
            }
            return result;
        }
    }

    public abstract class Transform
    {
        internal abstract DMatrix GdiMatrix();
    }

    public class TranslateTransform : Transform
    {
        public TranslateTransform(double offsetX, double offsetY) { X = offsetX; Y = offsetY; }
        public double X { get; set; }
        public double Y { get; set; }
        internal override DMatrix GdiMatrix() { var m = new DMatrix(); m.Translate((float)X, (float)Y); return m; }
    }
}
