/*
 * Defines integer codes for memory locations, field polarity, scan modes, colours, still modes,
 * surface formats, I/O channels, line widths and signal kinds. Seven of the nine enums reserve 0
 * for Invalid, so an unset value reads as Invalid.
 */
using System;

namespace Zalrafen.Kernel.Sys.Matrox
{
	public enum MemoryLocation
	{
		Invalid = 0,
		Host = 1,
		GraphicIn = 2,
		GraphicOut = 3,
		Graphic = 4,
		IOBoard = 5,
		User = 6,
		HostForGPU = 7,
		GraphicDXIn = 8,
		GraphicDXOut = 9,
		GraphicDX = 10,
	}

	/// <summary>
	/// FirstAndSecondField and Unknown share values with InterlacedFieldsInAFrame and Invalid, so
	/// either name yields the same value, and ToString on such a value may print either name.
	/// </summary>
	public enum Polarity
	{
		Invalid = 0,
		FirstField = 1,
		SecondField = 2,
		InterlacedFieldsInAFrame = 3,
		ProgressiveFrame = 4,
		BackToBackFieldsInAFrame = 5,
		/// <summary>Both fields held in one frame buffer.</summary>
		FirstAndSecondField = InterlacedFieldsInAFrame,
		/// <summary>No field asked for.</summary>
		Unknown = Invalid,
	}

	public enum ScanMode
	{
		Invalid = 0,
		FirstFieldTop = 1,
		SecondFieldTop = 2,
		Progressive = 3,
		ProgressiveSegmented = 4,
	}

	/// <summary>
	/// Numbering starts at 1, so default(StdColor) is 0, which matches no named colour; StillMode
	/// behaves the same way.
	/// </summary>
	public enum StdColor
	{
		Black = 1,
		SuperBlack = 2,
		White = 3,
		Red = 4,
		Green = 5,
		Blue = 6,
	}

	public enum StillMode
	{
		Field = 1,
		Frame = 2,
	}

	public enum SurfaceFormat
	{
		Invalid = 0,
		ARGBGraphic = 1,
		RGBGraphic = 2,
		ARGBVideo = 3,
		RGBVideo = 4,
		YUYV422 = 5,
		YUAYVA4224 = 6,
		A = 7,
		DepthStencil = 8,
		DuDv = 9,
		DuDvL = 10,
		DvCam_411 = 11,
		DvCam_420 = 12,
		DvCPro_411 = 13,
		Dv50_422 = 14,
		D12_1080_3to2_422 = 15,
		D12_1080_4to3_422 = 16,
		D12_720_4to3_422_Fr1 = 17,
		D12_720_4to3_422_Fr2 = 18,
		MpegIBPMainProfileMainLevel_420 = 19,
		MpegIBPMainProfileHighLevel_420 = 20,
		MpegIBP422ProfileMainLevel_422 = 21,
		MpegIBP422ProfileHighLevel_422 = 22,
		MpegIFrameMainProfileMainLevel_420 = 23,
		MpegIFrameMainProfileHighLevel_420 = 24,
		MpegIFrame422ProfileMainLevel_422 = 25,
		MpegIFrame422ProfileHighLevel_422 = 26,
		MpegD10_422 = 27,
		RLE = 28,
		EffectPatternData = 29,
		MJpegBaseline_422 = 30,
		MJpegLossless_422 = 31,
		HDOffline = 32,
		AYUV4444 = 33,
		DigiserverVBI = 34,
		MpegIFrame422ProfileMainLevel_WithAlpha = 35,
		MpegIFrame422ProfileHighLevel_WithAlpha = 36,
		AlphaLuminance = 37,
		BGRAGraphic = 38,
		FlexAVClip = 39,
		D12_720p50_4to3_422_Fr1 = 40,
		D12_720p50_4to3_422_Fr2 = 41,
	}

	/// <summary>
	/// Each value is a single bit, so channels can be OR'd, e.g. A|C = 5, but without a Flags
	/// attribute such a combination prints as its number.
	/// </summary>
	public enum VideoIOChannel
	{
		Invalid = 0,
		A = 1,
		B = 2,
		C = 4,
		D = 8,
	}

	public enum VideoLineWidth
	{
		Invalid = 0,
		Width_720 = 1,
		Width_710_702 = 2,
	}

	/// <summary>
	/// Each signal kind is one bit: Composite|SDI is 9, and Invalid (0) means no bit is set.
	/// </summary>
	[Flags]
	public enum VideoSignal
	{
		Invalid = 0,
		Composite = 1,
		Component = 2,
		SVideo = 4,
		SDI = 8,
		SDTI = 16,
	}
}
