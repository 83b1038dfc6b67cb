/*
 * Declares the plain fields and numeric codes for one video board's settings and results: an audio
 * group with its control block and four channel slots, channel, stream and keyer identifiers,
 * video standards, packings and error codes. No member has methods or state. Each enum fixes its
 * own values, so callers store and compare these numbers rather than declaration positions.
 */
namespace Zalrafen.Kernel.Sys.DELTACAST {
	
	/// <summary>
	/// Holds one group's control block, its GroupCtrlValid flag and four channel slots. The private
	/// fields res1 to res4 are zero in a default instance, since no member here writes them.
	/// </summary>
	public struct AudioGroup {
		
		public bool GroupCtrlValid;
		
		public AudioGroupControl GroupCtrl;
		
		public AudioChannel AudioChannels_0;
		
		public AudioChannel AudioChannels_1;
		
		public AudioChannel AudioChannels_2;
		
		public AudioChannel AudioChannels_3;
		
		private int res1;
		
		private int res2;
		
		private int res3;
		
		private int res4;
	}
	
	/// <summary>
	/// Apart from ActiveChannels, every setting is a _0/_1 pair of fields. Each Delay12 and Delay34
	/// value sits beside a bool with the same suffix.
	/// </summary>
	public struct AudioGroupControl {
		
		public int ActiveChannels;
		
		public int AudioFrame_0;
		
		public int AudioFrame_1;
		
		public AudioSamplingRate SamplingRate_0;
		
		public AudioSamplingRate SamplingRate_1;
		
		public bool Asynchronous_0;
		
		public bool Asynchronous_1;
		
		public bool Delay12Valid_0;
		
		public bool Delay12Valid_1;
		
		public int Delay12_0;
		
		public int Delay12_1;
		
		public bool Delay34Valid_0;
		
		public bool Delay34Valid_1;
		
		public int Delay34_0;
		
		public int Delay34_1;
	}
	
	public enum AudioMode : int {
		
		Off = 0,
		
		Mono = 1,
		
		Stereo = 2,
	}
	
	/// <summary>
	/// These are codes, not rates: (int)ASR_48000 is 0 and (int)ASR_44100 is 1. A rate in Hz must
	/// therefore be mapped, not cast.
	/// </summary>
	public enum AudioSamplingRate : int {
		
		ASR_48000 = 0,
		
		ASR_44100 = 1,
		
		ASR_32000 = 2,
		
		ASR_FreeRun = 3,
	}
	
	public enum BoardType : int {
		
		HD = 0,
		
		HDKEY = 1,
		
		SD = 2,
		
		SDKEY = 3,
		
		DVI = 4,
		
		CODEC = 5,
	}
	
	/// <summary>
	/// Each RX and TX channel owns one bit, so RX0 | TX0 is 17, and (value &amp; Channel.TX0) != 0
	/// tests for TX0. KeyerInput and StreamType number the same names differently: KeyerInput.RX1
	/// is 1 while Channel.RX1 is 2, so values don't cast between these enums.
	/// </summary>
	[System.FlagsAttribute()]
	public enum Channel : int {
		
		RX0 = 1,
		
		RX1 = 2,
		
		RX2 = 4,
		
		RX3 = 8,
		
		TX0 = 16,
		
		TX1 = 32,
		
		TX2 = 64,
		
		TX3 = 128,
	}
	
	public enum ChannelType : int {
		
		Disabled = 0,
		
		SDI_SD = 1,
		
		SDI_HD = 2,
		
		SDI_3G = 3,
		
		DVI = 4,
		
		ASI = 5,
	}
	
	public enum DviEEDID_Preset : int {
		
		Empty = 0,
		
		DVI_A = 1,
		
		DVI_D = 2,
		
		HDMI = 3,
		
		DVI_D_DUAL = 4,
	}
	
	public enum DviMode : int {
		
		DVI_D = 0,
		
		DVI_A = 1,
		
		HDMI = 2,
		
		YCrCb = 3,
	}
	
	public enum DviStandard : int {
		
		CVT = 0,
		
		CVTRB = 1,
		
		DMT = 2,
		
		SMPTE = 3,
		
		GTF = 4,
	}
	
	public enum DviStreamProcMode : int {
		
		Default = 268435456,
	}
	
	/// <summary>
	/// NOCODE (-1) sits below every real code, NOERROR is 0 and every failure is positive. In the
	/// alias block each name equals a member above it, so Enum.ToString may return either name;
	/// compare values, not strings. TIMEOUT, FAILSAFE, RXPROPERTY and NOCODE have no alias.
	/// </summary>
	public enum ErrorCode : int {
		
		NOCODE = -1,
		
		NOERROR = 0,
		
		FATALERROR = 1,
		
		OPERATIONFAILED = 2,
		
		NOTENOUGHRESOURCE = 3,
		
		NOTIMPLEMENTED = 4,
		
		NOTFOUND = 5,
		
		BADARG = 6,
		
		INVALIDPOINTER = 7,
		
		INVALIDHANDLE = 8,
		
		INVALIDPROPERTY = 9,
		
		INVALIDSTREAM = 10,
		
		RESOURCELOCKED = 11,
		
		BOARDNOTPRESENT = 12,
		
		INCOHERENTBOARDSTATE = 13,
		
		INCOHERENTDRIVERSTATE = 14,
		
		INCOHERENTLIBSTATE = 15,
		
		SETUPLOCKED = 16,
		
		CHANNELUSED = 17,
		
		STREAMUSED = 18,
		
		READONLYPROPERTY = 19,
		
		OFFLINEPROPERTY = 20,
		
		TXPROPERTY = 21,
		
		TIMEOUT = 22,
		
		STREAMNOTRUNNING = 23,
		
		BADINPUTSIGNAL = 24,
		
		BADREFERENCESIGNAL = 25,
		
		FRAMELOCKED = 26,
		
		FRAMEUNLOCKED = 27,
		
		INCOMPATIBLESYSTEM = 28,
		
		ANCLINEISEMPTY = 29,
		
		ANCLINEISFULL = 30,
		
		BUFFERTOOSMALL = 31,
		
		BADANC = 32,
		
		BADCONFIG = 33,
		
		FIRMWAREMISMATCH = 34,
		
		LIBRARYMISMATCH = 35,
		
		FAILSAFE = 36,
		
		RXPROPERTY = 37,

		// The names of the VideoMaster HD SDK for the same codes.
		VHDERR_NOERROR = NOERROR,
		FATAL_ERR = FATALERROR,
		ERROR = OPERATIONFAILED,
		NO_MORE_RSRC = NOTENOUGHRESOURCE,
		NOT_IMPLEMENTED = NOTIMPLEMENTED,
		NOT_FOUND = NOTFOUND,
		BAD_PARAMETER = BADARG,
		BAD_POINTER = INVALIDPOINTER,
		BAD_HANDLE = INVALIDHANDLE,
		BAD_INDEX = INVALIDPROPERTY,
		BAD_STREAM = INVALIDSTREAM,
		RSRC_LOCKED = RESOURCELOCKED,
		BRD_ERROR = BOARDNOTPRESENT,
		BRD_INCOHERENCE = INCOHERENTBOARDSTATE,
		DRV_INCOHERENCE = INCOHERENTDRIVERSTATE,
		LIB_INCOHERENCE = INCOHERENTLIBSTATE,
		CONFIG_LOCKED = SETUPLOCKED,
		ALREADY_USED_CHN = CHANNELUSED,
		ALREADY_USED_STRM = STREAMUSED,
		RDONLY_PROPERTY = READONLYPROPERTY,
		OFFLINEONLY_PROPERTY = OFFLINEPROPERTY,
		TX_PROPERTY = TXPROPERTY,
		NOT_RUNNING_STREAM = STREAMNOTRUNNING,
		SIGNAL_ERR = BADINPUTSIGNAL,
		GENLOCK_ERR = BADREFERENCESIGNAL,
		ALREADY_LOCK = FRAMELOCKED,
		ALREADY_UNLOCK = FRAMEUNLOCKED,
		MASTER_CLOCK_OPENED_ERROR = INCOMPATIBLESYSTEM,
		ANC_LINE_EMPTY = ANCLINEISEMPTY,
		ANC_LINE_FULL = ANCLINEISFULL,
		BUFFER_TOO_SMALL = BUFFERTOOSMALL,
		NO_VALID_ANC = BADANC,
		INVALID_CONFIG = BADCONFIG,
		BAD_FIRMWARE = FIRMWAREMISMATCH,
		BAD_LIBVHD_VERSION = LIBRARYMISMATCH,
	}
	
	/// <summary>
	/// Input3 and Input4 are 4 and 5 because BlackBurst takes 3, so the input number isn't the
	/// value.
	/// </summary>
	public enum GenlockSource : int {
		
		Local = 0,
		
		Input1 = 1,
		
		Input2 = 2,
		
		BlackBurst = 3,
		
		Input3 = 4,
		
		Input4 = 5,
	}
	
	/// <summary>
	/// Locked is 0, so HasFlag(Locked) is true for every value. Test Locked with ==; NoReference |
	/// Unlocked is 3.
	/// </summary>
	[System.FlagsAttribute()]
	public enum GenlockStatus : int {
		
		Locked = 0,
		
		NoReference = 1,
		
		Unlocked = 2,
	}
	
	public enum KeyerBlendingType : int {
		
		Multiplicative = 0,
		
		Additive = 1,
	}
	
	public enum KeyerInput : int {
		
		RX0 = 0,
		
		RX1 = 1,
		
		TX0 = 2,
		
		TX1 = 3,
	}
	
	public enum KeyerOutput : int {
		
		Test = 0,
		
		RX0 = 1,
		
		RX1 = 2,
		
		TX0_Fill = 3,
		
		TX1_Fill = 4,
		
		TX0_Key = 5,
		
		Keyer = 6,
		
		TX0_4444_Key = 7,
	}
	
	public enum OutputMode : int {
		
		Stream = 0,
		
		Test = 1,
		
		None = 2,
	}
	
	/// <summary>
	/// Ok is 0 and each fault owns one bit, so several faults can be reported at once: Unlocked |
	/// BadData is 10. Test Ok with ==, because HasFlag(Ok) is true for any value.
	/// </summary>
	[System.FlagsAttribute()]
	public enum RxStatus : int {
		
		Ok = 0,
		
		Overrun = 1,
		
		Unlocked = 2,
		
		BadVideoStandard = 4,
		
		BadData = 8,
		
		Misaligned = 16,
	}
	
	/// <summary>
	/// Four consecutive values from 0x02000000 to 0x02000003, clear of DviStreamProcMode.Default at
	/// 0x10000000.
	/// </summary>
	public enum SdiStreamProcMode : int {
		
		RAW = 33554432,
		
		Joined = 33554433,
		
		DisjoinedVideo = 33554434,
		
		DisjoinedANC = 33554435,
	}
	
	/// <summary>
	/// Values aren't in declaration order: RX2 is 9, TX0 is 2 and TX3 is 12. So (StreamType)2 is
	/// TX0, not RX2, and the values 5 and 8 have no name.
	/// </summary>
	public enum StreamType : int {
		
		RX0 = 0,
		
		RX1 = 1,
		
		RX2 = 9,
		
		RX3 = 10,
		
		TX0 = 2,
		
		TX1 = 3,
		
		TX2 = 11,
		
		TX3 = 12,
		
		RX0_Modify_TX0 = 6,
		
		RX1_Modify_TX1 = 7,
		
		RX0_HW_Process_TX0 = 13,
		
		RX1_HW_Process_TX1 = 14,
		
		/// <summary>
		/// Fill and key together as one AV208 output stream (SD external key).
		/// </summary>
		AV_TX0 = 4,
	}
	
	public enum TransferScheme : int {
		
		Unconstrained = 0,
		
		Slaved = 1,
		
		FrameAccurate = 2,
	}
	
	/// <summary>
	/// Underrun is the only member, so a value of 0 has no name and prints as "0".
	/// </summary>
	[System.FlagsAttribute()]
	public enum TxStatus : int {
		
		Underrun = 1,
	}
	
	/// <summary>
	/// Each A-prefixed packing is one more than its plain form (V208 is 0, AV208 is 1), so each
	/// pair differs only in the lowest bit.
	/// </summary>
	public enum VideoPacking : int {
		
		V208 = 0,
		
		AV208 = 1,
		
		V210 = 2,
		
		AV210 = 3,
		
		V408 = 4,
		
		AV408 = 5,
		
		V410 = 6,
		
		AV410 = 7,
		
		C408 = 8,
		
		AC408 = 9,
	}
	
	/// <summary>
	/// Unknown is -1, away from the standards 0 to 8. A default-initialised field reads 0, which is
	/// S274M_1080p_25Hz, not Unknown.
	/// </summary>
	public enum VideoStandard : int {
		
		Unknown = -1,
		
		S274M_1080p_25Hz = 0,
		
		S274M_1080p_30Hz = 1,
		
		S274M_1080i_50Hz = 2,
		
		S274M_1080i_60Hz = 3,
		
		S296M_720p_50Hz = 4,
		
		S296M_720p_60Hz = 5,
		
		S259M_PAL = 6,
		
		S259M_NTSC = 7,
		
		S274M_1080p_24Hz = 8,
	}
}
