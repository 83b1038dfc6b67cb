/*
 * Wraps DirectShow media type structures for managed callers. MediaType keeps the raw
 * AM_MEDIA_TYPE and decodes its major type, subtype and format GUIDs into enums through DS.VEnum.
 * For VideoInfo and VideoInfo2 formats it also copies the bitmap header and frame duration out of
 * the format block. MediaTypeCollection asks a pin for its media type enumerator, reads entries
 * one at a time into MediaType objects and keeps them as a fixed array that serves the ICollection
 * members.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;

using Mtf = Zalrafen.Video.MediaType.MTFormat;
using DS = Zalrafen.Video.DShowInternal;

namespace Zalrafen.Video
{
	public sealed class MediaType
	{
		DS.AM_MEDIA_TYPE mt;

		MajorType majorType;
		SubType subType;

		DS.BITMAPINFOHEADER bmiHeader;

		long avgTimePerFrame;

		internal DS.AM_MEDIA_TYPE MEDIA_TYPE { get { return mt; } }

		public bool FixedSizeSamples {
			get { return mt.bFixedSizeSamples; }
		}
		public bool TemporalCompression {
			get { return mt.bTemporalCompression; }
		}
		public uint SampleSize {
			get { return mt.lSampleSize; }
		}
		public Video.MajorType MajorType {
			get { return majorType; }
		}
		public Video.SubType SubType {
			get { return subType; }
		}
		public long AvgTimePerFrame {
			get { return avgTimePerFrame; }
		}
		public int Width {
			get { return bmiHeader.biWidth; }
		}
		public int Height {
			get { return bmiHeader.biHeight; }
		}
		public int Planes {
			get { return bmiHeader.biPlanes; }
		}
		public int BitCount {
			get { return bmiHeader.biBitCount; }
		}

		internal MediaType(DS.AM_MEDIA_TYPE mt)
		{
			this.mt = mt;
			// FromID maps a GUID to the enum member whose DS.ID attribute matches it.
			this.majorType = (MajorType)DS.VEnum.FromID(this.mt.majortype, typeof(MajorType));
			this.subType = (SubType)DS.VEnum.FromID(this.mt.subtype, typeof(SubType));

			// Any other format leaves bmiHeader at its default and avgTimePerFrame at 0, so Width,
			// Height, Planes and BitCount then read 0.
			switch ((Mtf)DS.VEnum.FromID(this.mt.formattype, typeof(Mtf)))
			{
				case Mtf.VideoInfo:
				{
					DS.VIDEOINFOHEADER vih = new Zalrafen.Video.DShowInternal.VIDEOINFOHEADER();
					
					// Turn off annoying default constructor warning
					vih.bmiHeader = new DS.BITMAPINFOHEADER();
                    
					
					// This overload fills the existing vih object in place from the unmanaged
					// format block.
					Marshal.PtrToStructure(mt.pbFormat, vih);

					// DirectShow REFERENCE_TIME units of 100 ns; for example, 400000 is 0.04 s, or
					// 25 frames per second.
					avgTimePerFrame = vih.AvgTimePerFrame;
					bmiHeader = vih.bmiHeader;
					break;
				}
				case Mtf.VideoInfo2:
				{
					DS.VIDEOINFOHEADER2 vih2 = new Zalrafen.Video.DShowInternal.VIDEOINFOHEADER2();
					
					// Turn off annoying default constructor warning
					vih2.bmiHeader = new DS.BITMAPINFOHEADER();

					Marshal.PtrToStructure(mt.pbFormat, vih2);

					avgTimePerFrame = vih2.AvgTimePerFrame;
					bmiHeader = vih2.bmiHeader;
					break;
				}
			}
		}

		public override string ToString()
		{
			return string.Format("{0} {1} ( {2} x {3} x {4} )",
				majorType, subType, Width, Height, BitCount);
		}


		
		/// <summary>
		/// Format-type GUIDs, which FromID matches through the DS.ID attributes;
		/// SampleTextureGrabber also uses Unknown when it builds the media type it requests.
		/// </summary>
		internal enum MTFormat
		{
			[DS.ID("00000000-0000-0000-0000-000000000000")] Unknown = 0,
			[DS.ID("0F6417D6-C318-11D0-A43F-00A0C9223196")] None,
			[DS.ID("05589f80-c356-11ce-bf01-00aa0055595a")] VideoInfo,
			[DS.ID("F72A76A0-EB0A-11d0-ACE4-0000C0CC16BA")] VideoInfo2,
			[DS.ID("05589f81-c356-11ce-bf01-00aa0055595a")] WaveFormatEx,
			[DS.ID("05589f82-c356-11ce-bf01-00aa0055595a")] MPEGVideo,
			[DS.ID("05589f83-c356-11ce-bf01-00aa0055595a")] MPEGStreams,
			[DS.ID("05589f84-c356-11ce-bf01-00aa0055595a")] DvInfo,
		}

	}

	/// <summary>
	/// A snapshot of a pin's media types taken at construction time; it does not follow later
	/// changes on the pin.
	/// </summary>
	public sealed class MediaTypeCollection : ICollection
	{
		Pin pin;

		MediaType[] mediaTypes;
		public Pin Pin { get { return pin; } }

		internal MediaTypeCollection(Pin pin)
		{
			this.pin = pin;

			ArrayList list = new ArrayList();
			try
			{
				DS.IEnumMediaTypes mt;
				this.pin.IPin.EnumMediaTypes(out mt);
				while(true)
				{
					IntPtr ami;
					int n;

					// Fetches one entry per call, and n reports how many were returned, so 0 marks
					// the end of the list.
					mt.Next(1, out ami, out n);

					if (n == 0)
					{
						break;
					}

					// The structure is copied into managed memory and ami is freed; its format
					// block stays, since the copy's pbFormat still points at it.
					object amMediaType = Marshal.PtrToStructure(ami, typeof(DS.AM_MEDIA_TYPE));
					list.Add( new MediaType((DS.AM_MEDIA_TYPE)amMediaType) );
					Marshal.FreeCoTaskMem(ami);
				}
			}
			catch {}


			this.mediaTypes = (MediaType[])list.ToArray(typeof(MediaType));

		}

		#region ICollection Members

		public bool IsSynchronized
		{
			get { return false; }
		}


		public int Count
		{
			get { return mediaTypes.Length; }
		}


		public void CopyTo(System.Array array, int index)
		{
			// Copies MediaType references into the caller's array, starting at index.
			mediaTypes.CopyTo(array, index);
		}


		public object SyncRoot
		{
			// Returns the collection itself, as a lock object for callers.
			get { return this; }
		}

		#endregion

		#region IEnumerable Members

		public System.Collections.IEnumerator GetEnumerator()
		{
			return mediaTypes.GetEnumerator();
		}

		#endregion

		public override string ToString()
		{
			return string.Format("{0} Media Types", this.Count);
		}
	}
}
