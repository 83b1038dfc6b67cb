using System;

namespace Zalrafen.DeviceIO.DMX
{
	/// <summary>
	/// Validation Flags
	/// </summary>
	/// <remarks>
	/// Can be used with the <see cref="VDMXCardBase.SetValidation()"/> also.
	/// </remarks>
	/// <seealso cref="VDMXCardBase.SetValidation"/>
	[Flags]
	internal enum Validation
	{
		/// <summary>
		/// <para>This flag is set in <see cref="VDMXCardBase.SetValidation"/> when the card
		/// is acting as a production card(transmitting data).</para>
		/// </summary>
		Send			= 0x00000001,
		/// <summary>
		/// <para>This flag is set in <see cref="VDMXCardBase.SetValidation"/> when the card
		/// is acting as a receiver (in self capture mode).</para>
		/// </summary>
		Capture			= 0x00000002,
	}
}
