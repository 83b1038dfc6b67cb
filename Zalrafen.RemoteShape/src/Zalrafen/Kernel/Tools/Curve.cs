using System;
using System.Drawing;

namespace Zalrafen.Kernel.Tools
{
	internal class Curve
	{
		PointF[] pts = new PointF[4];
		/// <summary>
		/// Maps a unit point into a drawing rectangle with Y flipped, so 1 is at the top: (0.5,
		/// 0.25) with x=10, y=20, sx=sy=100 gives (60, 95).
		/// </summary>
		public PointF Scale(float pX, float pY, float x, float y, float sx, float sy)
		{
			return new PointF(pX*sx+x, (1-pY)*sy+y);
		}
		public void GetScaledPoints(PointF[] toArray, float x, float y, float sx, float sy)
		{
			// Fills at most four points, and nothing when the array is null.
			int min = toArray != null ? Math.Min(4, toArray.Length) : 0;
			for(int i = 0; i < min; ++i)
			{
				toArray[i].X = pts[i].X * sx + x;
				toArray[i].Y = (1-pts[i].Y) * sy + y;
			}
		}
		public PointF GetPoint(int index)
		{
			return pts [index];
		}
		public void SetPoint(int index, float x, float y)
		{
			// Both coordinates are clamped to [0, 1]. The end points keep X fixed at 0 and 1 so
			// that the X range covers every position.
			if (x < 0.0f)
				x = 0.0f;
			else if (x > 1.0f)
				x = 1.0f;
			if (y < 0.0f)
				y = 0.0f;
			else if (y > 1.0f)
				y = 1.0f;

			// Adjust point x to be in a valid range
			if (index == 0)
				x = 0.0f;
			if (index == 3)
				x = 1.0f;
			pts [index].X = x;
			pts [index].Y = y;
		}
		public Curve() : this(0.0f, 1.0f)
		{ }
		/// <summary>
		/// Inner control points sit at X 0.2 and 0.8 and at the same fractions between b and e,
		/// which gives a straight line from b to e.
		/// </summary>
		public Curve(float b, float e) :
			this(b, 0.2f, (e - b)*0.2f + b, 0.8f, (e - b)*0.8f + b, e)
		{ }
		public Curve(float b, float x1, float y1, float x2, float y2, float e)
		{
			pts = new PointF[4];
			pts [0].X = 0;
			pts [0].Y = b;
			pts [1].X = x1;
			pts [1].Y = y1;
			pts [2].X = x2;
			pts [2].Y = y2;
			pts [3].X = 1;
			pts [3].Y = e;
		}

		struct DVector
		{
			public double X;
			public double Y;
			public DVector(PointF p)
			{
				X = p.X;
				Y = p.Y;
			}
		}

		/// <summary>
		/// Finds the t at which the curve's X equals position, then returns Y(t). Positions outside
		/// (0, 1) return the end values.
		/// </summary>
		public double GetValueAt(double position)
		{
			if (position <= 0)
				return pts [0].Y;
			if (position >= 1)
				return pts [3].Y;
			double t = 0;
			double possolution1 = 0;
			double possolution2 = 0;
			double possolution3 = 0;
			double tmp1 = 0;

			DVector P0 = new DVector(pts [0]);
			DVector P1 = new DVector(pts [1]);
			DVector P2 = new DVector(pts [2]);
			DVector P3 = new DVector(pts [3]);

			// The cubic bezier function for these points
			// Bezier X(t) = Xa(1-t)^3 + Xb3t(1-t)^2 + Xc3t^2(1-t) + Xdt^3

			// Find the solutions for Bezier X(t) = X
			double x3 = -P0.X + 3 * P1.X - 3 * P2.X + P3.X;
			double x2 = 3 * P0.X - 6 * P1.X + 3 * P2.X;
			double x1 = -3 * P0.X + 3 * P1.X;
			double x0 = P0.X - position;

			// If the third order coefficient is 0, the equation becomes a quadratic so solve using quadratic formula
			if (x3 == 0)
			{
				// if the second order coefficient is 0 it becomes linear
				if (x2 == 0)
				{
					// solutions are then X = -X0/X1
					t = -x0 / x1;
				}
				else
				{
					// divide x0, x1 and x2 by x2, and halve x1
					double x1d = x1 / (2 * x2);
					double x0d = x0 / x2;
					// With x1 halved and x1 and x0 divided by x2, the roots are -x1d ± sqrt(x1d² - x0d), which
					// matches the power form t² + 2·x1d·t + x0d.
					possolution1 = -x1d + Math.Sqrt(x1d * x1d - x0d);
					possolution2 = -x1d - Math.Sqrt(x1d * x1d - x0d);
					// We want a value between 0 and 1 so check which solutions fit that
					if (0 <= possolution1 && possolution1 <= 1)
					{
						t = possolution1;
					}
					else if (0 <= possolution2 && possolution2 <= 1)
					{
						t = possolution2;
					}
				}
			}
			// Otherwise solve using Cardano's method
			else
			{
				// Divide all coefficients by x3
				double xd0 = (3 * x3 * x1 - x2 * x2) / (3 * x3 * x3);
				double xd1 = 2 * x2 * x2 * x2 / (27 * x3 * x3 * x3) - x2 * x1 / (3 * x3 * x3) + x0 / x3;
				double D = Math.Pow((xd0 / 3), 3) + Math.Pow((xd1 / 2), 2);

				// If D is less than 0 there are three real solutions
				if (D < 0)
				{
					// Trigonometric form: the three real roots are the same angle shifted by 120°
					// and 240°, and the first one in [0, 1] is taken.
					double r = Math.Acos(-xd1 / (2 * Math.Sqrt(-Math.Pow(xd0 / 3, 3)))) / 3;
					tmp1 = Math.Sqrt(-xd0 / 3);
					possolution1 = 2 * tmp1 * Math.Cos(r) - x2 / (3 * x3);
					if (0 <= possolution1 && possolution1 <= 1)
					{
						t = possolution1;
					}
					else
					{
						possolution2 = 2 * tmp1 * Math.Cos(r + (2 * Math.PI / 3)) - x2 / (3 * x3);
						if (0 <= possolution2 && possolution2 <= 1)
						{
							t = possolution2;
						}
						else
						{
							possolution3 = 2 * tmp1 * Math.Cos(r + (4 * Math.PI / 3)) - x2 / (3 * x3);
							if (0 <= possolution3 && possolution3 <= 1)
							{
								t = possolution3;
							}
						}
					}
				}
				// If D is greater than 0 there are two or more imaginary solutions
				else if (D > 0)
				{
					double Dsqrt = Math.Sqrt(D);
					double u = -xd1 / 2 + Dsqrt;
					double v = -xd1 / 2 - Dsqrt;
					double V = 0;
					double U = 0;

					if (u > 0)
					{
						// Real cube root written as exp(log/3), with the sign handled by hand
						// because log is undefined for negatives.
						U = Math.Exp(Math.Log(u, Math.E) / 3);
					}
					else
					{
						U = -Math.Exp(Math.Log(-u, Math.E) / 3);
					}
					if (v > 0)
					{
						V = Math.Exp(Math.Log(v, Math.E) / 3);
					}
					else
					{
						V = -Math.Exp(Math.Log(-v, Math.E) / 3);
					}

					t = U + V - x2 / (3 * x3);
				}
				// If D is equal to 0 there are two or three real solutions
				else if (D == 0)
				{
					if (xd0 == 0 && xd1 == 0)
					{
						t = -x2 / (3 * x3);
					}
					else
					{
						if (xd1 > 0)
						{
							possolution1 = -Math.Exp(Math.Log(4 * xd1, Math.E) / 3) - x2 / (3 * x3);
							possolution2 = Math.Exp(Math.Log(xd1 / 2, Math.E) / 3) - x2 / (3 * x3);
						}
						else
						{
							possolution1 = Math.Exp(Math.Log(-4 * xd1, Math.E) / 3) - x2 / (3 * x3);
							possolution2 = Math.Exp(Math.Log(-xd1 / 2, Math.E) / 3) - x2 / (3 * x3);
						}
						// We want a value between 0 and 1
						if (0 <= possolution1 && possolution1 <= 1)
						{
							t = possolution1;
						}
						else if (0 <= possolution2 && possolution2 <= 1)
						{
							t = possolution2;
						}
					}
				}
			}

			// If no root lands in [0, 1], t stays 0 and the start value is returned.
			double minus = 1 - t;

			// Using the cubic bezier function calculate Y(t)
			return P0.Y * minus * minus * minus + P1.Y * minus * minus * 3 * t + P2.Y * minus * 3 * t * t + P3.Y * t * t * t;
		}
	}
}
