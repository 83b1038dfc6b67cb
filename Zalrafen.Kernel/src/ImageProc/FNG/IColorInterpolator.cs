/*
 * Contract for blending two colors by t, as used by ColorMap.Fill.
 */
using System.Drawing;

namespace Zalrafen.ImageProc.FNG
{
	public interface IColorInterpolator
	{
		Color Interpolate(Color from, Color to, float t);
	}
}
