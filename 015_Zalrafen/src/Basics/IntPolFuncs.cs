namespace Zalrafen.Basics
{
	/// <summary>
	/// Interpolation functions.
	/// </summary>
	public enum IntPolFuncs
	{
		/// <summary>
		/// First interpolation function.
		/// </summary>
		Function_1 = 1,
		/// <summary>
		/// Second interpolation function.
		/// </summary>
		Function_2 = 2
	}
}
