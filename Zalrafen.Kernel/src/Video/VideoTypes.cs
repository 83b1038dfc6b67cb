/*
 * Collects video-side enums and the profile interfaces that look up audio and video devices by
 * index or ordinal. Lookups return device IDs, driver GUIDs, device objects and, for video input,
 * an untyped config object. IProfile_VideoInputConfig exposes input and output size, media
 * subtype, rate, frame time, orientation and deinterlace mode.
 */
using System;
using System.Drawing;

namespace Zalrafen.Video
{
	public enum AVICueMode
	{
		None = 0,
		Manual = 1,
		Automatic = 2,
	}

	/// <summary>
	/// Each standard is one bit, so a set of standards is an OR, e.g. PAL_B|PAL_I = 272; the bits 8
	/// and 64 are not used by any member.
	/// </summary>
	[Flags]
	public enum AnalogVideoStandard : uint
	{
		None = 0u,
		NTSC_M = 1u,
		NTSC_M_J = 2u,
		NTSC_433 = 4u,
		PAL_B = 16u,
		PAL_D = 32u,
		PAL_H = 128u,
		PAL_I = 256u,
		PAL_M = 512u,
		PAL_N = 1024u,
		PAL_60 = 2048u,
		SECAM_B = 4096u,
		SECAM_D = 8192u,
		SECAM_G = 16384u,
		SECAM_H = 32768u,
		SECAM_K = 65536u,
		SECAM_K1 = 131072u,
		SECAM_L = 262144u,
		SECAM_L1 = 524288u,
		PAL_N_COMBO = 1048576u,
		_defmask = 2097079u,
	}

	public enum DatapathPixelFormat
	{
		Unknown = 0,
		RGB555 = 1,
		RGB565 = 2,
		RGB888 = 3,
	}

	/// <summary>
	/// Audio is 0, so default(DeviceInputCategory) is Audio rather than a neutral value.
	/// </summary>
	public enum DeviceInputCategory
	{
		Audio = 0,
		Video = 1,
		VideoOut = 2,
	}

	public interface IProfile_AudioInput
	{
		int GetDeviceID(int index);
		Guid GetDriverGuid(int index);
	}

	public interface IProfile_AudioOutput
	{
		AudioOutputDevice GetAudioOutputDevice(int ordinal);
		Guid GetAudioOutputDeviceDriver(int ordinal);
	}

	public interface IProfile_VideoInput
	{
		/// <summary>
		/// The configuration comes back as object through the out parameter, so callers must test
		/// or cast it before use.
		/// </summary>
		VideoInputDevice GetVideoInputDevice(int ordinal, out object config);
	}

	public interface IProfile_VideoInputConfig
	{
		Size InputSize { get; }
		SubType MediaSubType { get; }
		Size OutputSize { get; }
		double Rate { get; }
		long AvgTimePerFrame { get; }
		VideoOrientation Orientation { get; }
		InterlaceMode Deinterlace { get; }
	}

	public enum InterlaceMode
	{
		None = 0,
		Even = 1,
		Odd = 2,
	}

	/// <summary>
	/// The integer values are plain ordinals, and the GUID string attached to each member is a
	/// separate key, so casting a member to int gives its position, not its GUID.
	/// </summary>
	public enum MajorType
	{
		[DShowInternal.ID("ffffffff-ffff-ffff-ffff-ffffffffffff")]
		None = 0,
		[DShowInternal.ID("00000000-0000-0000-0000-000000000000")]
		Unknown = 1,
		[DShowInternal.ID("73646976-0000-0010-8000-00AA00389B71")]
		Video = 2,
		[DShowInternal.ID("73647561-0000-0010-8000-00AA00389B71")]
		Audio = 3,
		[DShowInternal.ID("73747874-0000-0010-8000-00AA00389B71")]
		Text = 4,
		[DShowInternal.ID("7364696D-0000-0010-8000-00AA00389B71")]
		Midi = 5,
		[DShowInternal.ID("e436eb83-524f-11ce-9f53-0020af0ba770")]
		Stream = 6,
		[DShowInternal.ID("73766169-0000-0010-8000-00AA00389B71")]
		Interleaved = 7,
		[DShowInternal.ID("656c6966-0000-0010-8000-00AA00389B71")]
		File = 8,
		[DShowInternal.ID("73636d64-0000-0010-8000-00AA00389B71")]
		ScriptCommand = 9,
		[DShowInternal.ID("670AEA80-3A82-11d0-B79B-00AA003767A7")]
		AUXLine21Data = 10,
		[DShowInternal.ID("F72A76E1-EB0A-11D0-ACE4-0000C0CC16BA")]
		VBI = 11,
		[DShowInternal.ID("0482DEE3-7817-11cf-8a03-00aa006ecb65")]
		Timecode = 12,
		[DShowInternal.ID("74726c6d-0000-0010-8000-00AA00389B71")]
		LMRT = 13,
		[DShowInternal.ID("74726c6d-0000-0010-8000-00AA00389B71")]
		URL_STREAM = 14,
		[DShowInternal.ID("e436eb82-524f-11ce-9f53-0020af0ba770")]
		MPEG1SystemStream = 15,
	}

	public enum PinCategory
	{
		Unknown = 0,
		Capture = 1,
		Preview = 2,
		AnalogVideoIn = 3,
		VBI = 4,
		VideoPort = 5,
		NABTS = 6,
		EDS = 7,
		Teletext = 8,
		CC = 9,
		Still = 10,
		Timecode = 11,
		VideoPort_VBI = 12,
	}

	/// <summary>
	/// Input is 0, so an unset PinDirection reads as Input.
	/// </summary>
	public enum PinDirection
	{
		Input = 0,
		Output = 1,
	}
}
