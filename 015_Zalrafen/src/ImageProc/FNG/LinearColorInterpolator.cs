/*
 * Blends two colors channel by channel, alpha included, moving each a fraction t from the first
 * toward the second.
 */
using System.Drawing;

namespace Zalrafen.ImageProc.FNG
{
	public class LinearColorInterpolator : IColorInterpolator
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
			// Casting truncates: halfway from 0 to 255 gives 127.
			return Color.FromArgb(
				(int)(fromAlpha + t * (toAlpha - fromAlpha)),
				(int)(fromR + t * (toR - fromR)),
				(int)(fromG + t * (toG - fromG)),
				(int)(fromB + t * (toB - fromB)) );
		}
	}
}
