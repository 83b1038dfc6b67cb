using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace Zalrafen.DeviceIO.MIDI
{
	/// <summary>
	/// MIDI In Raw event handler
	/// </summary>
	public delegate void RawHandler(MidiIn midiIn, int channel, int timeStamp, int msg, int v1, int v2, int v3);
}
