/*
 * Wraps a DirectShow AM_MEDIA_TYPE and exposes its values as managed properties. The constructor
 * turns the major type, subtype and format GUIDs into enum values through VEnum.FromID. For the
 * two video-info formats it also reads the format block that pbFormat points at, keeping the
 * average frame time and the bitmap header. For any other format, AvgTimePerFrame stays 0 and the
 * size properties come from an unassigned bmiHeader.
 */
namespace Zalrafen.Video
{
	#region Using

	using System;
	using System.Runtime.InteropServices;

	#endregion

	public sealed class MediaType
	{
		private DShowInternal.AM_MEDIA_TYPE mt;
		private SubType subType;
		private MajorType majorType;
		private DShowInternal.BITMAPINFOHEADER bmiHeader;
		private long avgTimePerFrame;

		#region Internal

		internal DShowInternal.AM_MEDIA_TYPE MEDIA_TYPE { get { return (this.mt); } }

		#endregion

		#region Enum MTFormat

		/// <summary>
		/// Each member's ID attribute holds the format GUID that VEnum.FromID matches against
		/// mt.formattype.
		/// </summary>
		internal enum MTFormat
		{
			[DShowInternal.ID ("00000000-0000-0000-0000-000000000000")]		Unknown = 0,
			[DShowInternal.ID ("0F6417D6-C318-11D0-A43F-00A0C9223196")]		None,
			[DShowInternal.ID ("05589f80-c356-11ce-bf01-00aa0055595a")]		VideoInfo,
			[DShowInternal.ID ("F72A76A0-EB0A-11d0-ACE4-0000C0CC16BA")]		VideoInfo2,
			[DShowInternal.ID ("05589f81-c356-11ce-bf01-00aa0055595a")]		WaveFormatEx,
			[DShowInternal.ID ("05589f82-c356-11ce-bf01-00aa0055595a")]		MPEGVideo,
			[DShowInternal.ID ("05589f83-c356-11ce-bf01-00aa0055595a")]		MPEGStreams,
			[DShowInternal.ID ("05589f84-c356-11ce-bf01-00aa0055595a")]		DvInfo
		}
		#endregion

		public bool FixedSizeSamples { get { return (this.mt.bFixedSizeSamples); } }
		public bool TemporalCompression { get { return (this.mt.bTemporalCompression); } }
		public uint SampleSize { get { return (this.mt.lSampleSize); } }
		public MajorType MajorType { get { return (this.majorType); } }
		public SubType SubType { get { return (this.subType); } }
		public long AvgTimePerFrame { get { return (this.avgTimePerFrame); } }
		public int Width { get { return (this.bmiHeader.biWidth); } }
		public int Height { get { return (this.bmiHeader.biHeight); } }
		public int Planes { get { return (this.bmiHeader.biPlanes); } }
		public int BitCount { get { return (this.bmiHeader.biBitCount); } }

		/// <summary>
		/// The struct is kept whole, so FixedSizeSamples, TemporalCompression and SampleSize read
		/// it directly, while the other values are worked out once here.
		/// </summary>
		internal MediaType (DShowInternal.AM_MEDIA_TYPE mt)
		{
			this.mt = mt;

			this.majorType = (MajorType) DShowInternal.VEnum.FromID (this.mt.majortype, typeof (MajorType));
			this.subType = (SubType) DShowInternal.VEnum.FromID (this.mt.subtype, typeof (SubType));

			MediaType.MTFormat type =
				(MediaType.MTFormat) DShowInternal.VEnum.FromID (this.mt.formattype, typeof (MediaType.MTFormat));

			switch (type)
			{
					// VideoInfo
				case MediaType.MTFormat.VideoInfo:
				{
					DShowInternal.VIDEOINFOHEADER vih =
						new DShowInternal.VIDEOINFOHEADER ();
					// This PtrToStructure overload fills an existing object, so vih must be a
					// class instance created first, and pbFormat must point at a block laid out as
					// that header.
					Marshal.PtrToStructure (mt.pbFormat, vih);

					this.avgTimePerFrame = vih.AvgTimePerFrame;
					this.bmiHeader = vih.bmiHeader;
					break;
				}

					// VideoInfo2
				case MediaType.MTFormat.VideoInfo2:
				{
					DShowInternal.VIDEOINFOHEADER2 vih2 = new DShowInternal.VIDEOINFOHEADER2 ();
					Marshal.PtrToStructure (mt.pbFormat, vih2);

					this.avgTimePerFrame = vih2.AvgTimePerFrame;
					this.bmiHeader = vih2.bmiHeader;
					break;
				}
			}
		}

		/// <summary>
		/// Width 640, Height 480 and BitCount 24 give the major and subtype names followed by "(
		/// 640 x 480 x 24 )".
		/// </summary>
		public override string ToString ()
		{
			return (string.Format ("{0} {1} ( {2} x {3} x {4} )", this.majorType.ToString (),
				this.subType.ToString (), this.Width, this.Height, this.BitCount));
		}
	}
}
