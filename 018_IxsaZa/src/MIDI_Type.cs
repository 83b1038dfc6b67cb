/*
 * Enumerates two MIDI kinds, starting at 1, so 0 names neither.
 */
using IxsaZa;

namespace IxsaZa
{
	public enum MIDI_Type
	{
		Port = 1,
		Synth = 2,
	}

}
