/*
 * Declares the two MIDI kinds, port and synth, numbered from 1.
 */
namespace IxsaZa
{
	public enum MIDI_Type { Port=1, Synth=2}
}
