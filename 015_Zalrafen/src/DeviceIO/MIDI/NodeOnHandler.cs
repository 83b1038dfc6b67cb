using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace Zalrafen.DeviceIO.MIDI
{
	/// <summary>
	/// MIDI In NoteOn event handler
	/// </summary>
	public delegate void NoteOnHandler(MidiIn midiIn, int channel, int timeStamp, int note, int velocity);
}
