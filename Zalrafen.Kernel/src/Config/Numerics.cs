/*
 * Single-precision pi, twice pi and half pi, folded at compile time.
 */
namespace Zalrafen.Kernel
{
	/// <summary>Float constants of angles.</summary>
	public static class Numerics
	{
		public const float Pi = 3.14159265358979f;
		public const float TwoPi = 2 * Pi;
		public const float HalfPi = Pi / 2;
	}
}
