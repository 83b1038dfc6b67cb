namespace Zalrafen.Kernel.Sys
{
	/// <summary>Math constants in the single precision the render matrices use.</summary>
	public static class MathValue
	{
		public const float PI = (float)System.Math.PI;
	}
}
