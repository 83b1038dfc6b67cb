namespace Zalrafen.Kernel.CModel
{
	/// <summary>
	/// The run mode flag of VCommonRemoting (the rest of the class is in VCommonRemoting.cs).
	/// </summary>
	public sealed partial class VCommonRemoting
	{
		/// <summary>
		/// True when the player runs presentations (set at its start-up); the project scheme then
		/// lists runtime scenes (*.vrs) instead of design scenes (*.vzs).
		/// </summary>
		public static bool Runtime;
	}
}
