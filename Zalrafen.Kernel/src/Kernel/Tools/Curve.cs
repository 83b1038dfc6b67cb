/*
 * Models a cubic Bézier curve on the unit square with its end points pinned to x = 0 and x = 1,
 * and evaluates it as a function of x. GetValueAt solves the cubic in x for the curve parameter t,
 * then computes y at that t. The scaling helpers map the unit points into a drawing rectangle with
 * y flipped, and SetPoint keeps edits inside the unit square.
 */
namespace Zalrafen.Kernel.Tools {
	using System;
	using System.Drawing;
	using System.Linq;

	internal class Curve {
		private PointF[] pts = new PointF[4];

		public Curve() : this(0, 1) { }
		/// <summary>
		/// Places control points at x 0.2 and 0.8, with y 20% and 80% of the way from b to e. For b
		/// = 2 and e = 4 they are (0.2, 2.4) and (0.8, 3.6), which gives a straight line. The
		/// parameterless form gives the diagonal from (0,0) to (1,1).
		/// </summary>
		public Curve(float b, float e) : this(b, 0.2f, (e - b) * 0.2f + b, 0.8f, (e - b) * 0.8f + b, e) { }
	
		public Curve(float b, float x1, float y1, float x2, float y2, float e) {
			pts = new PointF[4];

			pts[0].X = 0;
			pts[0].Y = b;
			pts[1].X = x1;
			pts[1].Y = y1;
			pts[2].X = x2;
			pts[2].Y = y2;
			pts[3].X = 1;
			pts[3].Y = e;
		}

		public double GetValueAt(double position) {
			// Positions outside the unit range return the end values directly.
			if (position <= 0) return pts[0].Y;
			if (position >= 1) return pts[3].Y;

			double t = 0;
			double t1 = 0;
			double t2 = 0;
			double t3 = 0;
			double x = 0;

			DVector p0 = new DVector(pts[0]);
			DVector p1 = new DVector(pts[1]);
			DVector p2 = new DVector(pts[2]);
			DVector p3 = new DVector(pts[3]);
			// Coefficients of x(t) − position = a·t³ + b·t² + c·t + d. For the default curve, a =
			// −0.8, b = 1.2 and c = 0.6.
			double a = -p0.X + 3 * p1.X - 3 * p2.X + p3.X;
			double b = 3 * p0.X - 6 * p1.X + 3 * p2.X;
			double c = -3 * p0.X + 3 * p1.X;
			double d = p0.X - position;

			if (a == 0) {
				if (b == 0) {
					t = -d / c;
				} else {
					// LGS
					double p = c / (2 * b);
					// Dividing by b gives t² + (c/b)·t + d/b = 0. p is half the linear
					// coefficient, so the roots are −p ± √(p² − q).
					double q = d / b;
					// Find roots with pq formula:
					t1 = -p  + Math.Sqrt(p*p - q);
					t2 = -p  - Math.Sqrt(p*p - q);

					// The first root inside [0, 1] is used; if neither root is, t keeps its start
					// value 0.
					if (t1 >= 0 && t1 <= 1) t = t1;
					else if (t2 >= 0 && t2 <= 1) t = t2;
				}
			} else {
				// Substituting t = z − b/(3a) gives the depressed cubic z³ + p·z + q = 0. final is
				// its discriminant (p/3)³ + (q/2)²: negative means three real roots, positive
				// means one, zero means a repeated root.
				double p = (3*a*c - b*b) / (3*a*a);
				double q = 2*b*b*b/(27*a*a*a) - (b*c)/(3*a*a) + d/a;
	
				double final = Math.Pow(p/3, 3) + Math.Pow(q/2, 2);

				double phi = 0;

				if (final<0) {
					// 3 x
					phi = Math.Acos( -q / (2 * (Math.Sqrt( -Math.Pow(p/3, 3)))) ) /3;
					// Trigonometric form for three real roots. The candidates are tried in order
					// and the first one within [0, 1] is taken.
					double s = Math.Sqrt(-p/3);
			
					t1 = 2 * s * Math.Cos(phi) - b / (3 * a);
					if (t1 >= 0 && t1 <= 1) t = t1;
					else {
						t2 = 2 * s * Math.Cos(phi + (2 * Math.PI) / 3) - b / (3 * a);
						if (t2 >= 0 && t2 <= 1) t = t2;
						else {
							t3 = 2 * s * Math.Cos(phi + (4 * Math.PI) / 3) - b / (3 * a);
							if (t3 >= 0 && t3 <= 1) t = t3;
						}
					}
				} else if (final>0) {
					// 1 x
					var sqrtQ = Math.Sqrt(final);
					var zMinusX = -q/2 + sqrtQ;
					var mzMinusX = -q/2 - sqrtQ;
					var posY = 0.0;
					var negY = 0.0;

					// Cardano's cube roots are computed as exp(ln|x| / 3) with the sign put back,
					// because the logarithm of a negative number is not real.
					if (zMinusX > 0) posY = Math.Exp(Math.Log(zMinusX, Math.E)/3);
					else posY = -Math.Exp(Math.Log(-zMinusX, Math.E)/3);
					if (mzMinusX > 0) negY = Math.Exp(Math.Log(mzMinusX, Math.E)/3);
					else negY = -Math.Exp(Math.Log(-mzMinusX, Math.E)/3);

					t = (posY + negY) - b/(3*a);
				} else if (final == 0) {
					// 2 x
					if (p == 0 && q == 0) {
						// 1 x
						t = -b/(3*a);
					} else {
						// 2 x
						if (q > 0) {
							t1 = - Math.Exp(Math.Log(4*q, Math.E)/3) - b/(3*a);
							t2 = Math.Exp(Math.Log(q/2, Math.E)/3) - b/(3*a);
						} else {
							t1 = Math.Exp(Math.Log(-4*q, Math.E)/3) - b/(3*a);
							t2 = Math.Exp(Math.Log(-q/2, Math.E)/3) - b/(3*a);
						}

						// As in the other branches, the first candidate within [0, 1] is used.
						if (t1 >= 0 && t1 <= 1) t = t1;
						else if (t2 >= 0 && t2 <= 1) t = t2;
					}
				}
			}

			// Evaluates y at t in Bernstein form: (1−t)³·y0 + 3(1−t)²t·y1 + 3(1−t)t²·y2 + t³·y3.
			double mt = (1 - t);
			return p0.Y*mt*mt*mt + p1.Y*mt*mt*3*t + p2.Y*mt*3*t*t + p3.Y*t*t*t;
		}

		private struct DVector {
			public double X;
			public double Y;

			public DVector(PointF p) {
				this.X = p.X;
				this.Y = p.Y;
			}
		}


		public static PointF Scale(float pX, float pY, float x, float y, float sx, float sy) {
			// Maps a unit-square point into the rectangle at (x, y) of size sx × sy with y
			// flipped, so pY = 0 lands on the bottom edge. For example, pY = 0, y = 10 and sy =
			// 100 give 110.
			return new PointF(pX * sx + x, (1 - pY) * sy + y);
		}

		public void GetScaledPoints(PointF[] toArray, float x, float y, float sx, float sy) {
			// Fills at most four entries, and no more than the array holds. A null array gets
			// nothing written.
			int cnt = toArray==null ? 0 : Math.Min(4, toArray.Length);
			for (int i=0; i<cnt; ++i) {
				toArray[i].X = pts[i].X * sx + x;
				toArray[i].Y = (1 - pts[i].Y) * sy + y;
			}
		}

		public PointF GetPoint(int index) {
			// The index must be 0 to 3; any other value makes the array access throw.
			return pts[index];
		}

		public void SetPoint(int index, float x, float y) {
			// Clamps both coordinates to [0, 1] and keeps the end points at x 0 and 1. For
			// example, SetPoint(3, 0.5, 1.2) stores (1, 1).
			if (x < 0) x = 0;
			else if (x > 1) x = 1;

			if (y < 0) y = 0;
			else if (y > 1) y = 1;

			if (index == 0) x = 0;
			if (index == 3) x = 1;

			this.pts[index].X = x;
			this.pts[index].Y = y;
		}
	}
}
