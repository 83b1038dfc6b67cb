using System.Linq;

namespace Zalrafen.Kernel.Input
{
	/// <summary>The HID game controllers of the machine, in device-ordinal order.</summary>
	public static class HIDInputDevice
	{
		/// <summary>Names of the connected gamepads.</summary>
		public static string[] GamepadNames => Zalrafen.Kernel.Sys.MachineHardware.GetLocalHardware(false, false).Gamepads.Select(g => g.Name).ToArray();
	}
}
