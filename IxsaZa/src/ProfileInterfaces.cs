using System;

namespace Zalrafen.Kernel.Sys
{
	/// <summary>
	/// A profile's gamepad entry (IxsaZa's Gamepad_Entry): the DirectInput device it stands for.
	/// </summary>
	public interface IProfile_Gamepad
	{
		Guid GetDeviceGuid();
	}

	/// <summary>
	/// A profile's serial port entry (IxsaZa's Serial_Entry): the port name it stands for.
	/// </summary>
	public interface IProfile_Serial
	{
		string GetDeviceName();
	}

	/// <summary>
	/// A profile's tracking entry (IxsaZa's Tracking_Entry).
	/// </summary>
	public interface IProfile_Tracking
	{
	}
}
