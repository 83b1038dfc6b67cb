using System.Collections;

using Zalrafen.Kernel.CModel;

namespace Zalrafen.Kernel.CModel
{
	/// <summary>
	/// The hardware sets of a profile (IxsaZa's VProfile holds one set of each; TransportV has none).
	/// </summary>
	public enum HardwareSetType
	{
		VideoIn,
		TransportV,
		AudioIn,
		AudioOut,
		MidiIn,
		MidiOut,
		Gamepad,
		SerialIO,
		Tracking,
	}
}

namespace Zalrafen.Kernel.Sys
{
	/// <summary>
	/// A hardware profile as ActiveProfile holds it (implemented by IxsaZa's VProfile).
	/// </summary>
	public interface IProfile
	{
		IProfile_HardwareSet this[HardwareSetType t] { get; }
	}

	/// <summary>
	/// One hardware set of a profile: its entries by index, and enumerable (implemented by IxsaZa's HardwareSet).
	/// </summary>
	public interface IProfile_HardwareSet : IEnumerable
	{
		object this[int index] { get; }
	}
}
