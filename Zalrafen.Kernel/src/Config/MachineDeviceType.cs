namespace Zalrafen.Config
{
	/// <summary>
	/// The kinds of devices a machine's pipes map (MachineManager.GetDeviceNames and
	/// GetMappedOrdinal) and a member's VProfileAttribute asks for. The nodes' older names share
	/// the number of the list they pick from; Legacy and Pipe are flags a node adds to say where
	/// its device number comes from.
	/// </summary>
	[System.Flags]
	public enum MachineDeviceType
	{
		None = 0,
		VideoOut = 1,
		VideoIn = 2,
		Gamepad = 3,
		Midi = 4,
		MidiOut = 5,
		SerialPort = 6,
		AudioOut = 7,
		AudioIn = 8,
		AudioOutBoard = 9,
		AudioDelayGroup = 10,

		Legacy = 0x100,
		Pipe = 0x200,

		Channel = VideoOut,
		VIDEOPIPE = VideoIn,
		MidiInputD = Midi,
		MidiOutputD = MidiOut,
		SerialCom = SerialPort,
		Audio = AudioOut,
		DirectSound = AudioOut,
		SoundBoard = AudioOut,
		WaveOut = AudioOut,
		AudioCapture = AudioIn,
		LineIn = AudioIn,
	}
}
