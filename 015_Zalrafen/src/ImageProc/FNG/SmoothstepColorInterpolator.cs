/*
 * Blends two colors channel by channel along an S-shaped curve, easing in and out near both ends.
 */
using System.Drawing;

namespace Zalrafen.ImageProc.FNG
{
	public class SmoothstepColorInterpolator : IColorInterpolator
	{
		public Color Interpolate( Color from, Color to, float t )
		{
			int fromAlpha = from.A;
			int toAlpha = to.A;
			int fromR = from.R;
			int toR = to.R;
			int fromG = from.G;
			int toG = to.G;
			int fromB = from.B;
			int toB = to.B;
			// Weight is 3t² − 2t³: t = 0.5 stays 0.5, and t = 0.25 gives 0.15625, so black to
			// white yields 39 per channel.
			float fWeight = t * t * (3 - 2 * t);
			return Color.FromArgb(
				(int)(fromAlpha + fWeight * (toAlpha - fromAlpha)),
				(int)(fromR + fWeight * (toR - fromR)),
				(int)(fromG + fWeight * (toG - fromG)),
				(int)(fromB + fWeight * (toB - fromB)) );
		}
	}
}
