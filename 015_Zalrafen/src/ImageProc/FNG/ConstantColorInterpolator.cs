/*
 * Returns the first color whatever t is, giving hard bands.
 */
using System.Drawing;

namespace Zalrafen.ImageProc.FNG
{
	public class ConstantColorInterpolator : IColorInterpolator
	{
		
		public Color Interpolate( Color from, Color to, float t )
		{
			return from;
		}
	}
}
