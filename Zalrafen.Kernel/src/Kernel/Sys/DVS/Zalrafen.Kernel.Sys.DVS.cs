/*
 * Declares the option identifiers, mode words, flag sets and one fixed-layout struct for another
 * video board library. Many values are packed bit fields. A DvsMode word carries raster, color,
 * audio, bit depth and storage in separate masked ranges, and DvsIOMode, DvsOpenType and
 * DvsSyncInput each mix a small code with higher bits. Values are built with | and read back with
 * & and the matching mask or with ==. Several enums hold aliases that share a value, so
 * Enum.ToString can return any of the names. No member runs code or keeps state.
 */
namespace Zalrafen.Kernel.Sys.DVS {
	
	public enum DvsAlphaMixer : int {
		
		Off = 0,
		
		AB = 1,
		
		AB_Premultiplied = 2,
	}
	
	public enum DvsAncComplete : int {
		
		Off = 0,
		
		On = 1,
		
		Streamer = 2,
	}
	
	public enum DvsColorMode : int {
		
		Mono = 0,
		
		RGB_BGR = 1,
		
		YUV422 = 2,
		
		YUV411 = 3,
		
		YUV422A = 4,
		
		RGBA = 5,
		
		YUV422Stereo = 6,
		
		YUV444 = 7,
		
		YUV444A = 8,
		
		YUV420 = 9,
		
		RGBVideo = 10,
		
		RGBAVideo = 11,
		
		YUV2QT = 12,
		
		RGB_RGB = 13,
		
		BGRA = 14,
		
		YUV422_YUYV = 15,
		
		Chroma = 16,
		
		ARGB = 17,
		
		ABGR = 18,
		
		Bayer_RGB = 19,
	}
	
	public enum DvsCurrentTime : int {
		
		Current = 0,
		
		VSyncDisplay = 1,
		
		VSyncRecord = 2,
		
		FrameDisplay = 3,
		
		FrameRecord = 4,
	}
	
	/// <summary>
	/// Mapped carries ObsoleteAttribute, so any reference to it compiles with a warning.
	/// </summary>
	public enum DvsDmaMode : int {
		
		[System.ObsoleteAttribute()]
		Mapped = 0,
		
		AutoDMA = 1,
		
		ManualDMA = 2,
	}
	
	/// <summary>
	/// This enum is not marked [Flags], yet most members are single bits meant for |. None,
	/// Repeat_Once, Video_A and Audio_1 all share zero.
	/// </summary>
	public enum DvsFifoFlags : int {
		
		None = 0,
		
		DontBlock = 1,
		
		VideoOnly = 2,
		
		AudioOnly = 4,
		
		NoDMAAddr = 8,
		
		Flush = 16,
		
		NoDMA = 32,
		
		DMARectangle = 64,
		
		TimedOperation = 128,
		
		PullDown = 256,
		
		VSyncWait = 512,
		
		VSyncWait_RT = 1024,
		
		PhysAddr = 2048,
		
		SetAudioSize = 4096,
		
		ClockedOperation = 8192,
		
		StorageMode = 16384,
		
		StorageNoAutoCenter = 32768,
		
		AudioInterleaved = 65536,
		
		TimecodeValid = 131072,
		
		Field = 262144,
		
		Video_B = 524288,
		
		Repeat_Once = 0,
		
		Repeat_2Times = 1048576,
		
		Repeat_3Times = 2097152,
		
		Repeat_4Times = 3145728,
		
		/// <summary>
		/// The repeat count fills bits 20 and 21: Repeat_2Times is 0x100000, Repeat_3Times 0x200000
		/// and Repeat_4Times 0x300000, the same as this mask. Read it with flags &amp; Repeat_Mask
		/// and compare with ==. For Repeat_3Times | VideoOnly (0x200002) the mask gives 0x200000. A
		/// plain bit test for Repeat_2Times would also match Repeat_4Times.
		/// </summary>
		Repeat_Mask = 3145728,
		
		ANC = 4194304,
		
		/// <summary>
		/// The A channel and the first audio channel are what a buffer carries when Video_B is not
		/// set, so both are zero like Repeat_Once.
		/// </summary>
		Video_A = 0,
		
		Audio_1 = 0,
		
		Key = 8388608,
		
		KeyFill = 16777216,
		
		ByPass = 33554432,
	}
	
	public enum DvsFifoLutType : int {
		
		LUT_1D_RGBA = 0,
		
		LUT_3D = 256,
		
		LUT_1D_RGB = 512,
		
		/// <summary>
		/// A linear ramp in the 1D RGBA layout (four tables of 1024 entries), so it has its type
		/// value.
		/// </summary>
		LUT_1D_GAMMA = 0,
	}
	
	/// <summary>
	/// Error codes of the DVS library that the kernel tests for.
	/// </summary>
	public enum DvsError : int {
		
		DVSERR_AREA_BAD_SETUP = 1,
	}
	
	public enum DvsFifoSanityLevel : int {
		
		Off = 0,
		
		Fatal = 1,
		
		Error = 2,
		
		Warn = 3,
	}
	
	/// <summary>
	/// Only 23 and 25 are named; any other value still casts but prints as its number.
	/// </summary>
	public enum DvsHardwareType : int {
		
		SDStation = 23,
		
		Centaurus = 25,
	}
	
	/// <summary>
	/// None, Relay and GPI2 take 0 to 2, while Manual is 16, a bit outside that range, so Relay |
	/// Manual is 17 and both parts can be read back.
	/// </summary>
	public enum DvsHardwareWatchdog : int {
		
		None = 0,
		
		Relay = 1,
		
		GPI2 = 2,
		
		Manual = 16,
	}
	
	/// <summary>
	/// The low byte (IO_MASK, 0xFF) holds a format code from 0 to 10, and the second byte
	/// (OUTPUT_MASK, 0xFF00) holds OUTPUT_ENABLE (0x8000) plus a code shifted left by 8. For
	/// example, OUTPUT_RGB is 0x8000 | (1 &lt;&lt; 8) = 0x8100, and OUTPUT_YUV422 equals
	/// OUTPUT_ENABLE. RGB | OUTPUT_YUV422A is 0x8301: &amp; IO_MASK gives 1 and &amp; OUTPUT_MASK
	/// gives 0x8300.
	/// </summary>
	[System.FlagsAttribute()]
	public enum DvsIOMode : int {
		
		YUV422 = 0,
		
		RGB = 1,
		
		YUV444 = 2,
		
		YUV422A = 3,
		
		RGBA = 4,
		
		YUV444A = 5,
		
		RGBA_SHIFT2 = 6,
		
		YUV422_12 = 7,
		
		YUV444_12 = 8,
		
		RGB_12 = 9,
		
		YUV422STEREO = 10,
		
		/// <summary>
		/// The low codes are numbers, not bits: YUV444A (5) makes HasFlag(RGB) true because 5 &amp;
		/// 4 is 4. Mask first, then compare with ==.
		/// </summary>
		IO_MASK = 255,
		
		OUTPUT_MASK = 65280,
		
		OUTPUT_YUV422 = 32768,
		
		OUTPUT_RGB = 33024,
		
		OUTPUT_YUV444 = 33280,
		
		OUTPUT_YUV422A = 33536,
		
		OUTPUT_RGBA = 33792,
		
		OUTPUT_YUV444A = 34048,
		
		OUTPUT_RGBA_SHIFT2 = 34304,
		
		OUTPUT_YUV422_12 = 34560,
		
		OUTPUT_YUV444_12 = 34816,
		
		OUTPUT_RGB_12 = 35072,
		
		OUTPUT_YUV422STEREO = 35328,
		
		OUTPUT_ENABLE = 32768,
	}
	
	/// <summary>
	/// Each license is one bit, from 1 up to 0x8000000 (bit 27), so HDTV | Audio is 144 and each
	/// license is tested with &amp;.
	/// </summary>
	[System.FlagsAttribute()]
	public enum DvsLicensed : int {
		
		DiskRecorder = 1,
		
		Clipster = 2,
		
		OEM = 4,
		
		MultiDevice = 8,
		
		Audio = 16,
		
		Hires = 32,
		
		SDTV = 64,
		
		HDTV = 128,
		
		Film2K = 256,
		
		Film2KPLUS = 512,
		
		Film4K = 1024,
		
		CustomRaster = 2048,
		
		HSDL = 4096,
		
		HSDL4K = 8192,
		
		Bits12 = 16384,
		
		Processing = 32768,
		
		Mixer = 65536,
		
		Evaluation = 131072,
		
		ZoomAndPan = 262144,
		
		ColorCorrector = 524288,
		
		HDTVKeyChannel = 1048576,
		
		HDTVDualLink = 2097152,
		
		SDTVKeyChannel = 4194304,
		
		SDTVDualLink = 8388608,
		
		AutoConforming = 16777216,
		
		ColorManagement = 33554432,
		
		SGI = 67108864,
		
		Play_2K_1080 = 134217728,
	}
	
	[System.FlagsAttribute()]
	public enum DvsLicensedOperatingSystem : int {
		
		Windows = 1,
		
		Linux = 2,
		
		IRIX = 4,
		
		MacOS = 8,
		
		Solaris = 16,
	}
	
	public enum DvsMixerEdge : int {
		
		Hard = 0,
		
		Ramp = 1,
		
		Soft = 2,
		
		Steps = 3,
	}
	
	public enum DvsMixerInput : int {
		
		DontChange = 0,
		
		Black = 1,
		
		Video = 2,
		
		Input = 3,
		
		Colorbar = 4,
	}
	
	public enum DvsMixerMode : int {
		
		DISABLE = 0,
		
		BottomLeft = 1,
		
		Bottom2ToP = 2,
		
		BottomRight = 3,
		
		Left2Right = 4,
		
		Center = 5,
		
		Right2Left = 6,
		
		TopLeft = 7,
		
		Top2Bottom = 8,
		
		TopRight = 9,
		
		Blend = 10,
		
		Alpha = 11,
		
		CurtainH = 12,
		
		CurtainV = 13,
		
		CurtainHOpen = 14,
		
		CurtainVOpen = 15,
		
		LineSH = 16,
		
		LineSV = 17,
		
		Fade = 18,
		
		StripeSH = 19,
		
		StripeSV = 20,
		
		StripeSHSwap = 21,
		
		StripeSVSwap = 22,
		
		TimerStop = 23,
		
		ToBlack = 24,
		
		ZoomAndPan = 25,
		
		FrameNumber = 26,
		
		CropMarks = 27,
		
		Rect = 28,
		
		Overlay = 29,
		
		Timecode = 30,
		
		Cross = 31,
		
		AWipe = 32,
		
		KeyWipe = 33,
		
		KeyWipeB = 34,
	}
	
	/// <summary>
	/// The underlying type is uint because STORAGE_BOTTOM2TOP is 0x80000000, above int.MaxValue.
	/// The fields are: raster code in bits 0 to 11, FLAG_ bits 12 to 15, color in 16 to 20, audio
	/// channels in 21 to 23, bit depth in NBIT_MASK, audio bits at 26, ACTIVE at 28 and storage at
	/// 30 and 31. For example, SMPTE274_25P | COLOR_RGBA | NBIT_10BDPX is 0x301002D, and &amp;
	/// COLOR_MASK returns 0x10000.
	/// </summary>
	[System.FlagsAttribute()]
	public enum DvsMode : uint {
		
		PAL = 0,
		
		NTSC = 1,
		
		PALHR = 2,
		
		NTSCHR = 3,
		
		PALFF = 4,
		
		NTSCFF = 5,
		
		PAL608 = 6,
		
		HD360 = 10,
		
		SMPTE293_59P = 11,
		
		PAL_24I = 12,
		
		TEST = 13,
		
		PAL100P = 16,
		
		PAL50I = 17,
		
		/// <summary>
		/// PAL50 shares 17 with PAL50I, and PPAL100 shares 16 with PAL100P.
		/// </summary>
		PAL50 = 17,
		
		NTSC60 = 20,
		
		PPAL = 18,
		
		PNTSC = 19,
		
		PPAL100 = 16,
		
		PNTSC120 = 21,
		
		PALHR50 = 22,
		
		NTSCHR60 = 23,
		
		PPALHR = 24,
		
		PNTSCHR = 25,
		
		PPALHR100 = 26,
		
		PNTSCHR120 = 27,
		
		SMPTE274_25sF = 29,
		
		SMPTE274_29sF = 30,
		
		SMPTE274_30sF = 31,
		
		EUREKA = 32,
		
		SMPTE240_30I = 33,
		
		SMPTE274_30I = 34,
		
		SMPTE296_60P = 35,
		
		SMPTE240_29I = 36,
		
		SMPTE274_29I = 37,
		
		SMPTE296_59P = 38,
		
		SMPTE295_25I = 39,
		
		SMPTE274_25I = 40,
		
		SMPTE274_24sF = 41,
		
		SMPTE274_23sF = 42,
		
		SMPTE274_24P = 43,
		
		SMPTE274_23P = 44,
		
		SMPTE274_25P = 45,
		
		SMPTE274_29P = 46,
		
		SMPTE274_30P = 47,
		
		SMPTE296_72P = 49,
		
		SMPTE296_71P = 50,
		
		SMPTE296_72P_89MHZ = 51,
		
		SMPTE296_71P_89MHZ = 52,
		
		SMPTE274_23I = 53,
		
		SMPTE274_24I = 54,
		
		SMPTE274_47P = 55,
		
		SMPTE274_48P = 56,
		
		SMPTE274_59P = 57,
		
		SMPTE274_60P = 58,
		
		SMPTE274_71P = 59,
		
		SMPTE274_72P = 60,
		
		SMPTE274_2560_24P = 61,
		
		/// <summary>
		/// Every member above 4096 is the code of a neighbouring rate plus FLAG_DROPFRAME (0x1000).
		/// For example, SMPTE274_2560_23P is 61 + 4096 = 4157, the value of SMPTE274_2560_24P with
		/// the flag added. So &amp; 0xFFF recovers the base raster code, and &amp; FLAG_DROPFRAME
		/// tells the two apart.
		/// </summary>
		SMPTE274_2560_23P = 4157,
		
		SMPTE296_24P_30MHZ = 62,
		
		SMPTE296_24P = 63,
		
		SMPTE296_23P = 4159,
		
		FILM2K_1556_12P = 64,
		
		FILM2K_1556_6P = 65,
		
		FILM2K_1556_3P = 66,
		
		FILM2K_1536_24P = 69,
		
		FILM2K_1536_24sF = 70,
		
		FILM2K_1536_48P = 71,
		
		FILM2K_1556_24P = 72,
		
		FILM2K_1556_24sF = 73,
		
		FILM2K_1556_48P = 74,
		
		SGI_1280x1024_NTSC = 79,
		
		SGI_1280x1024_59P = 80,
		
		SGI_1280x2048_29I = 81,
		
		FILM2K_1556_14sF = 82,
		
		FILM2K_1556_15sF = 83,
		
		VESA_1024x768_30I = 84,
		
		VESA_1024x768_29I = 4180,
		
		VESA_1280x1024_30I = 85,
		
		VESA_1280x1024_29I = 4181,
		
		VESA_1600x1200_30I = 86,
		
		VESA_1600x1200_29I = 4182,
		
		VESA_640x480_60P = 87,
		
		VESA_640x480_59P = 4183,
		
		VESA_800x600_60P = 88,
		
		VESA_800x600_59P = 4184,
		
		VESA_1024x768_60P = 89,
		
		VESA_1024x768_59P = 4185,
		
		VESA_1280x1024_60P = 90,
		
		VESA_1280x1024_59P = 4186,
		
		VESA_1600x1200_60P = 91,
		
		VESA_1600x1200_59P = 4187,
		
		VESA_640x480_72P = 92,
		
		VESA_640x480_71P = 4188,
		
		VESA_800x600_72P = 93,
		
		VESA_800x600_71P = 4189,
		
		VESA_1024x768_72P = 94,
		
		VESA_1024x768_71P = 4190,
		
		VESA_1280x1024_72P = 95,
		
		VESA_1280x1024_71P = 4191,
		
		VESA_1600x1200_72P = 96,
		
		VESA_1600x1200_71P = 4192,
		
		STREAMER = 97,
		
		STREAMERDF = 98,
		
		STREAMERSD = 99,
		
		SMPTE296_25P = 100,
		
		SMPTE296_29P = 4197,
		
		SMPTE296_30P = 101,
		
		SMPTE296_50P = 102,
		
		FILM2K_1556_29sF = 4199,
		
		FILM2K_1556_30sF = 103,
		
		FILM2K_1556_36sF = 104,
		
		FILM2K_1080_23sF = 4201,
		
		FILM2K_1080_24sF = 105,
		
		FILM2K_1080_23P = 4202,
		
		FILM2K_1080_24P = 106,
		
		FILM2K_1556_19sF = 4203,
		
		FILM2K_1556_20sF = 107,
		
		r1980x1152_25I = 108,
		
		SMPTE274_50P = 109,
		
		FILM4K_2160_24sF = 110,
		
		FILM4K_2160_24P = 111,
		
		r3840x2400_24sF = 112,
		
		r3840x2400_24P = 113,
		
		FILM4K_3112_24sF = 114,
		
		FILM4K_3112_24P = 115,
		
		FILM4K_3112_5sF = 116,
		
		r3840x2400_12P = 117,
		
		ARRI_1920x1080_47P = 4214,
		
		ARRI_1920x1080_48P = 118,
		
		ARRI_1920x1080_50P = 119,
		
		ARRI_1920x1080_59P = 4216,
		
		ARRI_1920x1080_60P = 120,
		
		SMPTE296_100P = 121,
		
		SMPTE296_119P = 4218,
		
		SMPTE296_120P = 122,
		
		r1920x1200_24P = 123,
		
		r1920x1200_60P = 124,
		
		WXGA_1366x768_50P = 125,
		
		WXGA_1366x768_59P = 4222,
		
		WXGA_1366x768_60P = 126,
		
		WXGA_1366x768_90P = 127,
		
		WXGA_1366x768_120P = 128,
		
		r1400x1050_60P = 129,
		
		/// <summary>
		/// MAX is one past the highest named raster (129). CUSTOM, at 4095, is the largest value
		/// the 12-bit raster field can hold.
		/// </summary>
		MAX = 130,
		
		CUSTOM = 4095,
		
		FLAG_DROPFRAME = 4096,
		
		FLAG_PACKED = 16384,
		
		FLAG_RASTERINDEX = 32768,
		
		/// <summary>
		/// COLOR_MASK is 0x1F0000, and the color codes step by 0x10000 from 0 to COLOR_BAYER_RGB at
		/// 0x140000. A word with no color bits reads as COLOR_YUV422, which COLOR_YUV422_UYVY also
		/// equals.
		/// </summary>
		COLOR_MASK = 2031616,
		
		COLOR_YUV422 = 0,
		
		COLOR_YUV422_UYVY = 0,
		
		COLOR_RGBA = 65536,
		
		COLOR_LUMA = 131072,
		
		COLOR_CHROMA = 196608,
		
		COLOR_RGB_BGR = 262144,
		
		COLOR_YUV422A = 327680,
		
		COLOR_YUV444 = 393216,
		
		COLOR_YUV444A = 458752,
		
		COLOR_YUV2QT = 655360,
		
		COLOR_RGB_RGB = 720896,
		
		COLOR_BGRA = 786432,
		
		COLOR_YUV422_YUYV = 851968,
		
		COLOR_ARGB = 917504,
		
		COLOR_ABGR = 983040,
		
		COLOR_ALPHA = 1048576,
		
		COLOR_ALPHA_422A = 1114112,
		
		COLOR_ALPHA_444A = 1179648,
		
		COLOR_ALPHA_A444 = 1245184,
		
		COLOR_BAYER_RGB = 1310720,
		
		/// <summary>
		/// AUDIO_MASK is 0xE00000, but the channel counts aren't ordered by value: 6CHANNEL is
		/// 0x200000 and 8CHANNEL 0x600000, both below 1CHANNEL at 0x400000. Compare the masked
		/// value with ==, not &lt; or &gt;.
		/// </summary>
		AUDIO_MASK = 14680064,
		
		AUDIO_NOAUDIO = 0,
		
		AUDIO_1CHANNEL = 4194304,
		
		AUDIO_2CHANNEL = 8388608,
		
		AUDIO_4CHANNEL = 12582912,
		
		AUDIO_6CHANNEL = 2097152,
		
		AUDIO_8CHANNEL = 6291456,
		
		/// <summary>
		/// NBIT_MASK, 0x2B000000, spans bits 24, 25, 27 and 29. NBIT_10B and NBIT_10BRALE are both
		/// 0x2000000, NBIT_10BDPX and NBIT_10BLABE are both 0x3000000, and NBIT_8B is 0.
		/// </summary>
		NBIT_MASK = 721420288,
		
		NBIT_8B = 0,
		
		NBIT_10BDVS = 16777216,
		
		NBIT_10B = 33554432,
		
		NBIT_10BRALE = 33554432,
		
		NBIT_10BDPX = 50331648,
		
		NBIT_10BLABE = 50331648,
		
		NBIT_12B = 134217728,
		
		NBIT_16BLE = 150994944,
		
		NBIT_16BBE = 167772160,
		
		NBIT_10BLALE = 184549376,
		
		NBIT_10BRABE = 536870912,
		
		NBIT_12BDPX = 553648128,
		
		/// <summary>
		/// This mask and ACTIVE_MASK are each a single bit (26 and 28), so a word without that bit
		/// reads as AUDIOBITS_32 or ACTIVE_VIDEO.
		/// </summary>
		AUDIOBITS_MASK = 67108864,
		
		AUDIOBITS_32 = 0,
		
		AUDIOBITS_16 = 67108864,
		
		ACTIVE_MASK = 268435456,
		
		ACTIVE_VIDEO = 0,
		
		ACTIVE_STREAMER = 268435456,
		
		STORAGE_FRAME = 1073741824,
		
		STORAGE_BOTTOM2TOP = 2147483648,
	}
	
	public enum DvsMultiChannel : int {
		
		Off = 0,
		
		On = 1,
		
		Default = 2,
		
		Input = 3,
		
		Output = 4,
	}
	
	public enum DvsOpenProgram : int {
		
		None = 0,
		
		Default = 1,
		
		SVProgram = 2,
		
		TestProgram = 3,
		
		DemoProgram = 4,
		
		VServer = 5,
		
		Kernel = 6,
		
		Multimedia = 7,
		
		OpenML = 8,
		
		Quicktime = 9,
		
		DVSOEMX = 10,
		
		Clipster = 11,
		
		DVSConf = 12,
		
		Application = 16777216,
	}
	
	/// <summary>
	/// Output (3) is VOutput | AOutput and Input (12) is VInput | AInput. RS422A and Master share
	/// 16, and RS422B and Slave share 32. MaskDefault covers the low byte and MaskMultiple
	/// (0xFF0000) covers Capture, WaitForClose and Query. Valid is 0x107FFFF, which is bits 0 to 18
	/// plus bit 24.
	/// </summary>
	[System.FlagsAttribute()]
	public enum DvsOpenType : int {
		
		Default = 0,
		
		VOutput = 1,
		
		AOutput = 2,
		
		Output = 3,
		
		VInput = 4,
		
		AInput = 8,
		
		Input = 12,
		
		RS422A = 16,
		
		Master = 16,
		
		RS422B = 32,
		
		Slave = 32,
		
		RS422C = 64,
		
		RS422D = 128,
		
		MaskOnce = 65535,
		
		MaskDefault = 255,
		
		Capture = 65536,
		
		WaitForClose = 131072,
		
		Query = 262144,
		
		MaskMultiple = 16711680,
		
		Mask = 16777215,
		
		Valid = 17301503,
	}
	
	/// <summary>
	/// Identifiers are sparse, from 0 to 196 with gaps, so they can't index an array.
	/// </summary>
	public enum DvsOption : int {
		
		NOP = 0,
		
		REPEAT = 2,
		
		HDELAY = 3,
		
		LOOPMODE = 6,
		
		SPEED = 7,
		
		SLOWMOTION = 8,
		
		SPEEDBASE = 10,
		
		FASTMODE = 14,
		
		OVERLAY_MODE = 15,
		
		IOMODE = 23,
		
		ANALOG = 25,
		
		GPI = 28,
		
		INPUTPORT = 31,
		
		AUDIOFREQ = 32,
		
		AUDIOBITS = 33,
		
		VDELAY = 38,
		
		AUDIOMUTE = 41,
		
		AUDIOINPUT = 48,
		
		LTCOFFSET = 54,
		
		LTCFLAGS = 55,
		
		AUDIOCHANNELS = 63,
		
		SYNCMODE = 64,
		
		WORDCLOCK = 65,
		
		SYNCOUT = 66,
		
		SYNCOUTDELAY = 67,
		
		VIDEOMODE = 68,
		
		AUTOPULLDOWN = 69,
		
		GAMMA = 71,
		
		GAMMA_RED = 72,
		
		GAMMA_GREEN = 73,
		
		GAMMA_BLUE = 74,
		
		SYNCOUTVDELAY = 75,
		
		VITCLINE = 92,
		
		GPIIN = 94,
		
		GPIOUT = 95,
		
		OUTPUTPORT = 96,
		
		VTRMASTER_EDITLAG = 97,
		
		VTRMASTER_FLAGS = 98,
		
		VTRMASTER_POSTROLL = 99,
		
		VTRMASTER_PREROLL = 100,
		
		VTRMASTER_TCTYPE = 101,
		
		VTRMASTER_TOLERANCE = 102,
		
		MULTIDEVICE = 105,
		
		INPUTFILTER = 108,
		
		OUTPUTFILTER = 109,
		
		VITCREADERLINE = 110,
		
		ANCREADER = 114,
		
		ANCGENERATOR = 115,
		
		ANCUSER_DID = 116,
		
		ANCUSER_SDID = 117,
		
		ANCUSER_LINENR = 118,
		
		ANCUSER_FLAGS = 119,
		
		WATCHDOG_TIMEOUT = 125,
		
		WATCHDOG_ACTION = 126,
		
		PROXY_VIDEOMODE = 127,
		
		PROXY_ASPECTRATIO = 128,
		
		PROXY_SYNCMODE = 129,
		
		AUDIOANALOGOUT = 130,
		
		DROPMODE = 131,
		
		TRACE = 134,
		
		PROXY_TIMECODE = 136,
		
		OUTPUTDVI = 137,
		
		PROXY_OPTIONS = 138,
		
		AUDIOMAXAIV = 139,
		
		LTCFILTER = 140,
		
		PROXY_OUTPUT = 141,
		
		LTCDROPFRAME = 142,
		
		DISABLESWITCHINGLINE = 143,
		
		RS422A_PINOUT = 144,
		
		RS422B_PINOUT = 145,
		
		RS422C_PINOUT = 146,
		
		RS422D_PINOUT = 147,
		
		FIELD_DOMINANCE = 148,
		
		ANALOGOUTPUT = 149,
		
		ZEROLSB = 150,
		
		LTC_TC = 151,
		
		LTC_UB = 152,
		
		VITC_TC = 153,
		
		VITC_UB = 154,
		
		VTR_TC = 155,
		
		VTR_UB = 156,
		
		VTR_INFO = 157,
		
		VTR_INFO2 = 158,
		
		VTR_INFO3 = 159,
		
		DVITC_TC = 160,
		
		DVITC_UB = 161,
		
		FILM_TC = 162,
		
		FILM_UB = 163,
		
		PROD_TC = 164,
		
		PROD_UB = 165,
		
		DLTC_TC = 166,
		
		DLTC_UB = 167,
		
		AFILM_TC = 168,
		
		AFILM_UB = 169,
		
		APROD_TC = 170,
		
		APROD_UB = 171,
		
		TICK = 172,
		
		LTCDELAY = 173,
		
		DVI_VIDEOMODE = 174,
		
		DVI_RASTERID = 175,
		
		FLUSH_TIMECODE = 176,
		
		FORCERASTERDETECT = 177,
		
		ANCCOMPLETE = 178,
		
		VITCSOURCE = 179,
		
		DVI_OUTPUT = 180,
		
		HWWATCHDOG_TIMEOUT = 181,
		
		HWWATCHDOG_ACTION = 182,
		
		HWWATCHDOG_TRIGGER = 183,
		
		MULTICHANNEL = 184,
		
		MULTICHANNEL_LOCK = 185,
		
		HWWATCHDOG_REFRESH = 186,
		
		DETECTION_TOLERANCE = 187,
		
		ASSIGN_LTC = 188,
		
		ASSIGN_VTR = 189,
		
		LINKENCRYPT = 190,
		
		WATERMARK = 191,
		
		DEBUGINDEX = 192,
		
		DETECTION_NO4K = 193,
		
		ALPHAMIXER = 194,
		
		ALPHAGAIN = 195,
		
		ALPHAOFFSET = 196,
	}
	
	public enum DvsOutputPort : int {
		
		Default = 0,
		
		Swapped = 1,
		
		Mirror = 2,
	}
	
	/// <summary>
	/// The first five fields follow the Windows OVERLAPPED layout, and 32 private uint fields come
	/// after them. All fields are private and there is no constructor, so code outside can only
	/// create a zeroed instance.
	/// </summary>
	public struct DvsOverlapped {
		
		private System.IntPtr Internal;
		
		private System.IntPtr InternalHigh;
		
		private uint Offset;
		
		private uint OffsetHigh;
		
		private System.IntPtr Event;
		
		private uint _temp00;
		
		private uint _temp01;
		
		private uint _temp02;
		
		private uint _temp03;
		
		private uint _temp04;
		
		private uint _temp05;
		
		private uint _temp06;
		
		private uint _temp07;
		
		private uint _temp08;
		
		private uint _temp09;
		
		private uint _temp10;
		
		private uint _temp11;
		
		private uint _temp12;
		
		private uint _temp13;
		
		private uint _temp14;
		
		private uint _temp15;
		
		private uint _temp16;
		
		private uint _temp17;
		
		private uint _temp18;
		
		private uint _temp19;
		
		private uint _temp20;
		
		private uint _temp21;
		
		private uint _temp22;
		
		private uint _temp23;
		
		private uint _temp24;
		
		private uint _temp25;
		
		private uint _temp26;
		
		private uint _temp27;
		
		private uint _temp28;
		
		private uint _temp29;
		
		private uint _temp30;
		
		private uint _temp31;
	}
	
	/// <summary>
	/// Each preset part is one bit, so Video | Audio12 | Audio34 is 7. The audio pairs run from 2
	/// to 2048, with Key, Timecode and Second_Video at 8, 16 and 32.
	/// </summary>
	[System.FlagsAttribute()]
	public enum DvsPreset : int {
		
		Video = 1,
		
		Audio12 = 2,
		
		Audio34 = 4,
		
		Key = 8,
		
		Timecode = 16,
		
		Second_Video = 32,
		
		Audio56 = 64,
		
		Audio78 = 128,
		
		Audio9A = 256,
		
		AudioBC = 512,
		
		AudioDE = 1024,
		
		AudioFG = 2048,
	}
	
	/// <summary>
	/// Some values are a base code plus a high bit: BiLevelSDTV (1048583) is BiLevel 7 plus
	/// 0x100000, and the HVTTL inputs are 9 plus 0, 0x10000, 0x20000 or 0x30000. So &amp; 0xFFFF
	/// yields the base code.
	/// </summary>
	public enum DvsSyncInput : int {
		
		Internal = 0,
		
		External = 1,
		
		BiLevel = 7,
		
		TriLevel = 8,
		
		BiLevelSDTV = 1048583,
		
		TriLevelSDTV = 1048584,
		
		HVTTL_HFVF = 9,
		
		HVTTL_HRVF = 65545,
		
		HVTTL_HFVR = 131081,
		
		HVTTL_HRVR = 196617,
	}
	
	/// <summary>
	/// The HVTTL outputs are plain codes 3, 7, 8 and 9, without DvsSyncInput's high bits, so values
	/// don't carry between the two enums.
	/// </summary>
	public enum DvsSyncOutput : int {
		
		Off = 0,
		
		BiLevel = 1,
		
		TriLevel = 2,
		
		HVTTL_HFVF = 3,
		
		UserDef = 4,
		
		Current = 5,
		
		Default = 6,
		
		HVTTL_HRVF = 7,
		
		HVTTL_HFVR = 8,
		
		HVTTL_HRVR = 9,
		
		Automatic = 10,
	}
	
	public enum DvsWatchdogAction : int {
		
		None = 0,
		
		Bypass = 1,
		
		Black = 2,
		
		ColorBar = 3,
	}
	
	/// <summary>
	/// Each option is one bit, so Progressive | Bilinear is 17.
	/// </summary>
	[System.FlagsAttribute()]
	public enum DvsZoomFlags : int {
		
		Progressive = 1,
		
		Interlaced = 2,
		
		FixedFloat = 4,
		
		PixelRepetition = 8,
		
		Bilinear = 16,
	}
}
