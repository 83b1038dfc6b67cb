namespace Zalrafen.Kernel.Sys
{
	/// <summary>
	/// The import of version 4 scenes, which the machine shuts down when it exits. This build holds
	/// no version 4 importer, so no import is ever running and there is nothing to stop.
	/// </summary>
	public static class V4Import
	{
		public static void Shutdown()
		{
		}
	}
}
