using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace Zalrafen.DeviceIO.MIDI
{
	/// <summary>
	/// MIDI In NoteOff event handler
	/// </summary>
	public delegate void NoteOffHandler(MidiIn midiIn, int channel, int timeStamp, int note, int velocity);
}
