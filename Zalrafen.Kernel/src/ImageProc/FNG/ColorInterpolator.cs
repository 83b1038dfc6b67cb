/*
 * Three ways to blend two colors by a parameter t: hold the start color, blend each ARGB channel
 * in a straight line, or blend along a smoothstep curve that eases in and out. Each blended
 * channel is truncated to int before Color.FromArgb.
 */
using System.Drawing;

namespace Zalrafen.ImageProc.FNG
{
	public class ConstantColorInterpolator : IColorInterpolator
	{
		#region IColorInterpolator Members

		public Color Interpolate(Color from, Color to, float t)
		{
			return from;
		}

		#endregion
	}

	public class LinearColorInterpolator : IColorInterpolator
	{
		#region IColorInterpolator Members

		public Color Interpolate(Color from, Color to, float t)
		{
			var fa = from.A;
			var ta = to.A;
			var fr = from.R;
			var tr = to.R;
			var fg = from.G;
			var tg = to.G;
			var fb = from.B;
			var tb = to.B;

			// Each channel moves the fraction t of the way from its start to its end value. For
			// example, R from 0 to 200 at t = 0.25 gives 50.
			return Color.FromArgb(
				(int)(fa + t * (ta - fa)),
				(int)(fr + t * (tr - fr)),
				(int)(fg + t * (tg - fg)),
				(int)(fb + t * (tb - fb))
				);
		}

		#endregion
	}

	public class SmoothstepColorInterpolator : IColorInterpolator
	{
		#region IColorInterpolator Members

		public Color Interpolate(Color from, Color to, float t)
		{
			var fa = from.A;
			var ta = to.A;
			var fr = from.R;
			var tr = to.R;
			var fg = from.G;
			var tg = to.G;
			var fb = from.B;
			var tb = to.B;

			// Smoothstep reshapes t so that t = 0.5 stays 0.5 but t = 0.25 becomes 0.15625. The
			// blend therefore changes slowly near both ends and fastest in the middle.
			var t0 = t * t * (3 - 2 * t);

			return Color.FromArgb(
				(int)(fa + t0 * (ta - fa)),
				(int)(fr + t0 * (tr - fr)),
				(int)(fg + t0 * (tg - fg)),
				(int)(fb + t0 * (tb - fb))
				);
		}

		#endregion
	}
}
