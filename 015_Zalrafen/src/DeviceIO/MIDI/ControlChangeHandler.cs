using System;

namespace Zalrafen.DeviceIO.MIDI
{
	/// <summary>
	/// MIDI In ChannelAftertouch event handler
	/// </summary>
	public delegate void ChannelAftertouchHandler(MidiIn midiIn, int channel, int timeStamp, int pressure);

	/// <summary>
	/// MIDI In ControlChange event handler
	/// </summary>
	public delegate void ControlChangeHandler(MidiIn midiIn, int channel, int timeStamp, int controller, int data);

	/// <summary>
	/// Midi error codes
	/// </summary>
	public enum MidiError
	{ 
		/// <summary>
		/// Values 0 to 21 and 64 to 71 leave a gap, so codes in between have no name.
		/// </summary>
		None = 0,
		Error = 1,
		BadDeviceID = 2,
		NotEnabled = 3,
		Allocated = 4,
		InvalHandle = 5,
		NoDriver = 6,
		NoMem = 7,
		NotSupported = 8,
		BadErrNum = 9,
		InvalFlag = 10,
		InvalParam = 11,
		HandleBusy = 12,
		InvalidAlias = 13,
		BadDB = 14,
		KeyNotFound = 15,
		ReadError = 16,
		WriteError = 17,
		DeleteError = 18,
		ValNotFound = 19,
		NoDriverCB = 20,
		MoreData = 21,
		Unprepared = 64,
		StillPlaying = 65,
		NoMap = 66,
		NotReady = 67,
		NoDevice = 68,
		InvalidSetup = 69,
		BadOpenMode = 70,
		DontContinue = 71
	}

	/// <summary>
	/// Midi support modes
	/// </summary>
	[Flags]
	public enum MidiSupport
	{ 
		/// <summary>
		/// Midi driver supports nothing
		/// </summary>
		None = 0, 
		/// <summary>
		/// Midi setting volume is supported
		/// </summary>
		Volume	= 1, 
		/// <summary>
		/// Midi driver supports L/R channel volumne adjustments (stereo)
		/// </summary>
		LRVolume	= 2,
		/// <summary>
		/// Midi driver supports caching
		/// </summary>
		Cache	= 4,
		/// <summary>
		/// Midi driver supports streaming
		/// </summary>
		Stream	= 8 }

	/// <summary>
	/// MIDI Device Technology
	/// </summary>
	public enum MidiTechnology : short
	{
		/// <summary>
		/// Underlying type is short, so values must fit in 16 bits.
		/// </summary>
		MIDIPort	= 1,	
		Synth		= 2,	
		SqSynth		= 3,	
		FMSynth		= 4,	
		Mapper		= 5,	
		WaveTable	= 6,
		SWSynth		= 7	
	}
}
