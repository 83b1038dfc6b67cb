namespace Zalrafen.Designer
{
	/// <summary>The Designer's message texts, grouped by the page that shows them.</summary>
	internal static class Strings
	{
		/// <summary>Load &amp; Save options page: the compatibility version check.</summary>
		internal static class CP_CompatibilityCheck
		{
			internal const string POP = "Compatibility Check";
			internal const string POP_MINVERSION = "The oldest version scenes can be saved for is 2.5.12; the compatibility version was raised to it.";
		}
	}
}
