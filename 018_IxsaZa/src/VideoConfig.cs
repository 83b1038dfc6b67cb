/*
 * Mutable, serializable and cloneable settings for one video input: input size and media subtype,
 * output size, frame rate, average time per frame, orientation and deinterlace mode. Serialize
 * writes all seven values in a fixed order under version 3, with sizes split into width and height
 * and the other typed values cast to int. ToString gives a short summary of sizes, subtype and
 * rate.
 */
using System;
using Zalrafen.Kernel.IO;
using System.Drawing;
using Zalrafen.Video;
using System.Runtime.Serialization;

namespace IxsaZa
{

	public class VideoConfig : IVSerializable, IProfile_VideoInputConfig, ICloneable
	{
		private Size					inputSize;
		private SubType				mediaSubType;
		private Size					outputSize;
		private double				rate;
		private long				avgTimePerFrame;
		private VideoOrientation		orientation;
		private InterlaceMode deinterlace;

		/// <summary>
		/// Stores every value as given, with no range or consistency checks.
		/// </summary>
		public VideoConfig(Size inputSize, SubType mediaSubType, Size outputSize, double rate, long avgTimePerFrame, VideoOrientation orientation, Zalrafen.Video.InterlaceMode deinterlace)
		{
			this.inputSize = inputSize;
			this.mediaSubType = mediaSubType;
			this.outputSize = outputSize;
			this.rate = rate;
			this.avgTimePerFrame = avgTimePerFrame;
			this.orientation = orientation;
			this.deinterlace = deinterlace;
		}
		
		public void Serialize(ISerializer serializer, StreamingContext context)
		{
			// The field order after this version tag defines the stored layout, so reordering or
			// inserting fields changes the format.
			serializer.WriteVersion((byte) 3);
			serializer.Write(inputSize.Width);
			serializer.Write(inputSize.Height);
			serializer.Write((int)mediaSubType);
			serializer.Write(outputSize.Width);
			serializer.Write(outputSize.Height);
			serializer.Write(rate);
			serializer.Write(avgTimePerFrame);
			serializer.Write((int) orientation);
			serializer.Write((int)deinterlace);
		}

		public Size InputSize
		{
			get
			{
				return inputSize;
			}
			set
			{
				inputSize = value;
			}
		}

		public SubType MediaSubType
		{
			get
			{
				return mediaSubType;
			}
			set
			{
				mediaSubType = value;
			}
		}

		public Size OutputSize
		{
			get
			{
				return outputSize;
			}
			set
			{
				outputSize = value;
			}
		}

		public double Rate
		{
			get
			{
				return rate;
			}
			set
			{
				rate = value;
			}
		}

		public long AvgTimePerFrame
		{
			get
			{
				return avgTimePerFrame;
			}
			set
			{
				avgTimePerFrame = value;
			}
		}

		public VideoOrientation Orientation
		{
			get
			{
				return orientation;
			}
			set
			{
				orientation = value;
			}
		}

		public InterlaceMode Deinterlace
		{
			get
			{
				return deinterlace;
			}
			set
			{
				deinterlace = value;
			}
		}

		public override string ToString()
		{
			// For a 720x576 input and output at 25, this gives "720x576 {subtype} ->
			// 720x576@25fps". Time per frame, orientation and deinterlace are left out.
			return string.Format("{0}x{1} {2} -> {3}x{4}@{5}fps", inputSize.Width, inputSize.Height, mediaSubType, outputSize.Width, 
				outputSize.Height, rate);
		}

		public object Clone()
		{
			// Size is a value type, so the clone's sizes do not change along with the source's.
			return new VideoConfig(inputSize, mediaSubType, outputSize, rate, avgTimePerFrame, orientation, deinterlace);
		}
	}

}
