using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace Zalrafen.DeviceIO.MIDI
{
	/// <summary>
	/// MIDI In PolyphonicAftertouch event handler
	/// </summary>
	public delegate void PolyphonicAftertouchHandler(MidiIn midiIn, int channel, int timeStamp, int note, int pressure);
}
