namespace Zalrafen.Kernel.Tools
{
	/// <summary>
	/// Numbering from 0 makes FullPerFrameUpdate the default value.
	/// </summary>
	public enum StatisticsDisplayMode
	{
		FullPerFrameUpdate = 0,
		FullPerSecondUpdate = 1,
		/// <summary>
		/// The member name is spelled this way; renaming it breaks code and any stored text that
		/// refers to it.
		/// </summary>
		MinimalPerSecondUdate = 2,
		/// <summary>No statistics are shown (the Designer's default).</summary>
		Off = 3,
	}
}
