namespace Zalrafen.Kernel
{
	/// <summary>The company and product names the kernel puts into its messages and reports.</summary>
	public static class Names
	{
		public const string CompanyName = "Zalrafen";
		/// <summary>The design application.</summary>
		public const string ProductDS = "Zalrafen Designer";
		/// <summary>The runtime (play-out) application.</summary>
		public const string ProductRT = "Zalrafen Presenter";
	}
}
