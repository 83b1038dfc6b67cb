using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace Zalrafen.DeviceIO.MIDI
{
	/// <summary>
	/// MIDI In ProgramChange event handler
	/// </summary>
	public delegate void ProgramChangeHandler(MidiIn midiIn, int channel, int timeStamp, int program);
}
