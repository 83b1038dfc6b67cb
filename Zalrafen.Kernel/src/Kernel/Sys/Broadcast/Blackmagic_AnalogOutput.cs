using System;

namespace Zalrafen.Kernel.Sys.Broadcast
{
	/// <summary>
	/// The analog output of a Blackmagic board: the connector in the low four bits (Mask), and the
	/// 7.5 IRE setup and SMPTE levels as flags above them.
	/// </summary>
	[Flags]
	public enum Blackmagic_AnalogOutput
	{
		Composite = 1,
		SVideo = 2,
		Component = 3,
		BNC1_Composite = Composite,
		Mask = 0x0f,
		Is75 = 0x10,
		SMPTE = 0x20,
	}
}
