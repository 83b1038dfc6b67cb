using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using Zalrafen.Kernel.Engine;

namespace Zalrafen.Kernel.Gfx
{
	public partial class SplinePath
	{
		/// <summary>
		/// The figures of an SVG element's path as spline segments: the path is moved by <paramref name="matrix"/>,
		/// each point placed by <paramref name="xf"/>; lines keep zero tangents, cubic Bezier runs become Hermite
		/// tangents (3 times the control arm; the left one negated, as the spline stores it). Every point gets the
		/// colour, the stroke width as size and the up vector.
		/// </summary>
		static IEnumerable<Segment> SegmentsFromGraphicsPath(GraphicsPath path, System.Drawing.Drawing2D.Matrix matrix, Func<PointF, Vector3> xf, Vector4 color, float strokeWidth, Vector3 up)
		{
			var result = new List<Segment>();
			using (var p = (GraphicsPath)path.Clone())
			{
				p.Transform(matrix);
				if (p.PointCount == 0) return result;
				PointF[] pts = p.PathPoints;
				byte[] types = p.PathTypes;

				var figure = new List<Point>();
				bool closed = false;
				for (int i = 0; i < pts.Length; i++)
				{
					var kind = (PathPointType)(types[i] & (byte)PathPointType.PathTypeMask);
					if (kind == PathPointType.Start && figure.Count > 0)
					{
						result.Add(new Segment { points = figure.ToArray(), isClosed = closed });
						figure = new List<Point>();
						closed = false;
					}

					if (kind == PathPointType.Bezier3 && i + 2 < pts.Length && figure.Count > 0)
					{
						Vector3 c1 = xf(pts[i]), c2 = xf(pts[i + 1]), end = xf(pts[i + 2]);
						Point last = figure[figure.Count - 1];
						last.pos.x.tanR = 3 * (c1.x - last.pos.x.value);
						last.pos.y.tanR = 3 * (c1.y - last.pos.y.value);
						last.pos.z.tanR = 3 * (c1.z - last.pos.z.value);
						figure[figure.Count - 1] = last;

						Point next = MakePoint(end, color, strokeWidth, up);
						next.pos.x.tanL = 3 * (c2.x - end.x);
						next.pos.y.tanL = 3 * (c2.y - end.y);
						next.pos.z.tanL = 3 * (c2.z - end.z);
						figure.Add(next);
						i += 2;
						if ((types[i] & (byte)PathPointType.CloseSubpath) != 0) closed = true;
						continue;
					}

					figure.Add(MakePoint(xf(pts[i]), color, strokeWidth, up));
					if ((types[i] & (byte)PathPointType.CloseSubpath) != 0) closed = true;
				}
				if (figure.Count > 0) result.Add(new Segment { points = figure.ToArray(), isClosed = closed });
			}
			return result;
		}

		static Point MakePoint(Vector3 pos, Vector4 color, float size, Vector3 up)
		{
			return new Point
			{
				pos = new Vector3WithTangents(pos),
				up = new Vector3WithTangents(up),
				color = new Vector4WithTangents(color),
				size = new ValueWithTangents(size),
			};
		}
	}
}
