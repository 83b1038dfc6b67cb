using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace Zalrafen.Video
{
	/// <summary>
	/// Media subtypes; each member maps to its DirectShow media subtype GUID through the ID attribute
	/// (MediaType reads them back; a video input's profile config stores the number).
	/// </summary>
	public enum SubType
	{
		[DShowInternal.ID("ffffffff-ffff-ffff-ffff-ffffffffffff")]
		None = 0,
		[DShowInternal.ID("00000000-0000-0000-0000-000000000000")]
		Unknown = 1,
		[DShowInternal.ID("e436eb78-524f-11ce-9f53-0020af0ba770")]
		RGB1 = 2,
		[DShowInternal.ID("e436eb79-524f-11ce-9f53-0020af0ba770")]
		RGB4 = 3,
		[DShowInternal.ID("e436eb7a-524f-11ce-9f53-0020af0ba770")]
		RGB8 = 4,
		[DShowInternal.ID("e436eb7b-524f-11ce-9f53-0020af0ba770")]
		RGB565 = 5,
		[DShowInternal.ID("e436eb7c-524f-11ce-9f53-0020af0ba770")]
		RGB555 = 6,
		[DShowInternal.ID("e436eb7d-524f-11ce-9f53-0020af0ba770")]
		RGB24 = 7,
		[DShowInternal.ID("e436eb7e-524f-11ce-9f53-0020af0ba770")]
		RGB32 = 8,
		[DShowInternal.ID("773c9ac0-3274-11d0-b724-00aa006c1a01")]
		ARGB32 = 9,
		[DShowInternal.ID("32595559-0000-0010-8000-00aa00389b71")]
		YUY2 = 10,
		[DShowInternal.ID("59565955-0000-0010-8000-00aa00389b71")]
		UYVY = 11,
		[DShowInternal.ID("32315659-0000-0010-8000-00aa00389b71")]
		YV12 = 12,
		[DShowInternal.ID("30323449-0000-0010-8000-00aa00389b71")]
		I420 = 13,
		[DShowInternal.ID("56555949-0000-0010-8000-00aa00389b71")]
		IYUV = 14,
		[DShowInternal.ID("3231564e-0000-0010-8000-00aa00389b71")]
		NV12 = 15,
		[DShowInternal.ID("43594448-0000-0010-8000-00aa00389b71")]
		HDYC = 16,
		[DShowInternal.ID("30313276-0000-0010-8000-00aa00389b71")]
		V210 = 17,
		[DShowInternal.ID("47504a4d-0000-0010-8000-00aa00389b71")]
		MJPG = 18,
		[DShowInternal.ID("64737664-0000-0010-8000-00aa00389b71")]
		DVSD = 19,
	}

	/// <summary>
	/// Mirroring of a video input (VideoConfig.Orientation; CaptureGraph flips by it).
	/// </summary>
	[Flags]
	public enum VideoOrientation
	{
		Normal = 0,
		FlipHorizontal = 1,
		FlipVertical = 2,
	}

	/// <summary>
	/// Time formats of a filter graph's seeking; each member maps to its DirectShow TIME_FORMAT GUID.
	/// </summary>
	public enum TimeFormat
	{
		[DShowInternal.ID("00000000-0000-0000-0000-000000000000")]
		None = 0,
		[DShowInternal.ID("7b785570-8c82-11cf-bc0c-00aa00ac74f6")]
		Frame = 1,
		[DShowInternal.ID("7b785571-8c82-11cf-bc0c-00aa00ac74f6")]
		Byte = 2,
		[DShowInternal.ID("7b785572-8c82-11cf-bc0c-00aa00ac74f6")]
		Sample = 3,
		[DShowInternal.ID("7b785573-8c82-11cf-bc0c-00aa00ac74f6")]
		Field = 4,
		[DShowInternal.ID("7b785574-8c82-11cf-bc0c-00aa00ac74f6")]
		Time = 5,
	}

	/// <summary>
	/// A capture pin's stream capabilities, laid out as DirectShow's VIDEO_STREAM_CONFIG_CAPS
	/// (VideoStreamConfigCapsCollection reads them only when the sizes match).
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct VideoStreamConfigCaps
	{
		public Guid Guid;
		public AnalogVideoStandard VideoStandard;
		public Size InputSize;
		public Size MinCroppingSize;
		public Size MaxCroppingSize;
		public Point CropGranularity;
		public Point CropAlign;
		public Size MinOutputSize;
		public Size MaxOutputSize;
		public Point OutputGranularity;
		public Point StretchTaps;
		public Point ShrinkTaps;
		public long MinFrameInterval;
		public long MaxFrameInterval;
		public int MinBitsPerSecond;
		public int MaxBitsPerSecond;

		/// <summary>Slowest frame rate: frame intervals count 100 ns units.</summary>
		public double MinFPS { get { return MaxFrameInterval > 0 ? 1e7 / MaxFrameInterval : 0; } }

		/// <summary>Fastest frame rate.</summary>
		public double MaxFPS { get { return MinFrameInterval > 0 ? 1e7 / MinFrameInterval : 0; } }

		/// <summary>The mode as a capture mode list shows it, e.g. "720x576 25 fps" or "640x480 5-30 fps".</summary>
		public override string ToString()
		{
			double min = Math.Round(MinFPS, 3), max = Math.Round(MaxFPS, 3);
			return string.Format("{0}x{1} {2} fps", InputSize.Width, InputSize.Height, min == max ? min.ToString() : min + "-" + max);
		}
	}

	/// <summary>
	/// One capability of a capture pin: its index in the pin's list, its media type and its caps.
	/// </summary>
	public sealed class VideoStreamConfigCapsCollectionEntry
	{
		readonly int index;
		readonly MediaType mediaType;
		readonly VideoStreamConfigCaps caps;

		internal VideoStreamConfigCapsCollectionEntry(int index, MediaType mediaType, VideoStreamConfigCaps caps)
		{
			this.index = index;
			this.mediaType = mediaType;
			this.caps = caps;
		}

		public int Index { get { return index; } }
		public MediaType MediaType { get { return mediaType; } }
		public VideoStreamConfigCaps VideoConfigCaps { get { return caps; } }
	}

	/// <summary>
	/// Win32 ShowWindow states (PropertyDialog shows a filter's property page with them).
	/// </summary>
	public enum SHOWSTATE : uint
	{
		SW_SHOW = 5,
	}
}
