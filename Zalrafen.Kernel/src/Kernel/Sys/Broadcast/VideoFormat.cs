/*
 * Describes a broadcast video format by standard, rate, pixel aspect, time code type and raw frame
 * size, with predefined SD and HD instances grouped into arrays per family. Two formats are equal
 * only when all five fields match, and the hash sums the five field hashes, so equal formats hash
 * alike. Serialization writes version 1 and then the fields in a fixed order that Deserialize
 * reads back, adjusting one stored raw width as it goes.
 */
using System;

using Zalrafen.Kernel.IO;

namespace Zalrafen.Kernel.Sys.Broadcast
{
  public struct VideoFormat : IVSerializable
  {
    /// <summary>
    /// The raw sizes are stored as given and take part in equality, so a format with the same
    /// standard and rate but another raw size compares unequal.
    /// </summary>
    public static readonly VideoFormat PAL         =new VideoFormat(VideoStandard.SD_PAL, VideoRate.R_50_00, PixelAspect.SQUARE, Zalrafen.DeviceIO.VTimeCodeType.TC_25_00, new System.Drawing.Size(864, 625));
    public static readonly VideoFormat PAL_16_9    =new VideoFormat(VideoStandard.SD_PAL, VideoRate.R_50_00, PixelAspect.SD_16_9, Zalrafen.DeviceIO.VTimeCodeType.TC_25_00, new System.Drawing.Size(864, 625));
    public static readonly VideoFormat NTSC        =new VideoFormat(VideoStandard.SD_NTSC, VideoRate.R_59_94, PixelAspect.SQUARE, Zalrafen.DeviceIO.VTimeCodeType.TC_29_97df, new System.Drawing.Size(858, 525));
    public static readonly VideoFormat NTSC_16_9   =new VideoFormat(VideoStandard.SD_NTSC, VideoRate.R_59_94, PixelAspect.SD_16_9, Zalrafen.DeviceIO.VTimeCodeType.TC_29_97df, new System.Drawing.Size(858, 525));

    /// <summary>
    /// The 50 Hz entry uses a wider raw line than the 59.94 and 60 Hz ones (1980 against 1650), so
    /// equality tells them apart by size as well as rate.
    /// </summary>
    public static readonly VideoFormat HD720p_50_00=new VideoFormat(VideoStandard.HD_720p, VideoRate.R_50_00, PixelAspect.SQUARE, Zalrafen.DeviceIO.VTimeCodeType.TC_25_00, new System.Drawing.Size(1980, 750));
    public static readonly VideoFormat HD720p_59_94=new VideoFormat(VideoStandard.HD_720p, VideoRate.R_59_94, PixelAspect.SQUARE, Zalrafen.DeviceIO.VTimeCodeType.TC_29_97df, new System.Drawing.Size(1650, 750));
    public static readonly VideoFormat HD720p_60_00=new VideoFormat(VideoStandard.HD_720p, VideoRate.R_60_00, PixelAspect.SQUARE, Zalrafen.DeviceIO.VTimeCodeType.TC_30_00, new System.Drawing.Size(1650, 750));

    public static readonly VideoFormat HD1080i_50_00 =new VideoFormat(VideoStandard.HD_1080i, VideoRate.R_50_00, PixelAspect.SQUARE, Zalrafen.DeviceIO.VTimeCodeType.TC_25_00, new System.Drawing.Size(2640, 1125));
    public static readonly VideoFormat HD1080i_59_94 =new VideoFormat(VideoStandard.HD_1080i, VideoRate.R_59_94, PixelAspect.SQUARE, Zalrafen.DeviceIO.VTimeCodeType.TC_29_97df, new System.Drawing.Size(2200, 1125));
    public static readonly VideoFormat HD1080i_60_00 =new VideoFormat(VideoStandard.HD_1080i, VideoRate.R_60_00, PixelAspect.SQUARE, Zalrafen.DeviceIO.VTimeCodeType.TC_30_00, new System.Drawing.Size(2200, 1125));

    public static readonly VideoFormat HD1080p_25_00 =new VideoFormat(VideoStandard.HD_1080p, VideoRate.R_25_00, PixelAspect.SQUARE, Zalrafen.DeviceIO.VTimeCodeType.TC_25_00, new System.Drawing.Size(2640, 1125));
    public static readonly VideoFormat HD1080p_29_97 =new VideoFormat(VideoStandard.HD_1080p, VideoRate.R_29_97, PixelAspect.SQUARE, Zalrafen.DeviceIO.VTimeCodeType.TC_29_97df, new System.Drawing.Size(2200, 1125));
    public static readonly VideoFormat HD1080p_30_00 =new VideoFormat(VideoStandard.HD_1080p, VideoRate.R_30_00, PixelAspect.SQUARE, Zalrafen.DeviceIO.VTimeCodeType.TC_30_00, new System.Drawing.Size(2200, 1125));

    /// <summary>
    /// Static fields initialize in textual order, so these arrays must stay below the instances
    /// they list; placed above them, the arrays would hold default values.
    /// </summary>
    public static readonly VideoFormat[] SD = new VideoFormat[]{PAL, PAL_16_9, NTSC, NTSC_16_9};
    public static readonly VideoFormat[] HD720p  = new VideoFormat[]{HD720p_50_00, HD720p_59_94, HD720p_60_00};
    public static readonly VideoFormat[] HD1080i = new VideoFormat[]{HD1080i_50_00, HD1080i_59_94, HD1080i_60_00};
    public static readonly VideoFormat[] HD1080p = new VideoFormat[]{HD1080p_25_00, HD1080p_29_97, HD1080p_30_00};

    private VideoStandard standard;

    public VideoStandard Standard
    {
      get { return standard; }
    }

    private VideoRate rate;
    public VideoRate Rate
    {
      get { return rate; }
    }

    private PixelAspect pixelAspect;
    public PixelAspect PixelAspect
    {
      get { return pixelAspect; }
    }

    Zalrafen.DeviceIO.VTimeCodeType timeCodeType;
    public Zalrafen.DeviceIO.VTimeCodeType TimeCodeType
    {
      get { return timeCodeType; }
    }

    System.Drawing.Size rawFrameSize;
    public System.Drawing.Size RawFrameSize
    {
      get { return rawFrameSize; }
    }

    public double FullFrameDuration
    {
        get
        {
            // Any frame format other than Progressive doubles the rate's FrameDuration to give one
            // full frame.
            switch (Standard.FrameFormat)
            {
                case VideoFrameFormat.Progressive:
                    return Rate.FrameDuration;
                default:
                    return Rate.FrameDuration * 2;
            }
        }
    }

    public VideoFormat(VideoStandard standard, VideoRate rate, PixelAspect pixelAspect, Zalrafen.DeviceIO.VTimeCodeType timeCodeType, System.Drawing.Size rawFrameSize)
    {
      this.standard=standard;
      this.rate=rate;
      this.pixelAspect=pixelAspect;
      this.timeCodeType=timeCodeType;
      this.rawFrameSize=rawFrameSize;
    }

    public override string ToString()
    {
      // SD text leaves out the rate. Both families add the pixel aspect only when it is not
      // SQUARE, so PAL prints just its standard, while PAL_16_9 prints its standard and its
      // aspect.
      if(standard==VideoStandard.SD_PAL || standard==VideoStandard.SD_NTSC)
      {
        if(pixelAspect==PixelAspect.SQUARE)
          return string.Format("{0}", standard);
        else
          return string.Format("{0} {1}", standard, pixelAspect);
      }
      else
      {
        if(pixelAspect==PixelAspect.SQUARE)
          return string.Format("{0} {1}", standard, rate);
        else
          return string.Format("{0} {1} {2}", standard, rate, pixelAspect);
      }
    }

    public override int GetHashCode()
    {
      // Summing keeps the hash consistent with Equals; different formats can collide, and Equals
      // then tells them apart.
      return standard.GetHashCode() + rate.GetHashCode() + pixelAspect.GetHashCode() + timeCodeType.GetHashCode() + rawFrameSize.GetHashCode();
    }

    public override bool Equals(object obj)
    {
      if(!(obj is VideoFormat))
        return false;
      VideoFormat other=(VideoFormat)obj;
      // HD720p_59_94 and HD720p_60_00 share standard, aspect and size but differ in rate and time
      // code type, so they compare unequal.
      return standard==other.standard && rate==other.rate && pixelAspect==other.pixelAspect && timeCodeType==other.timeCodeType && rawFrameSize==other.rawFrameSize;
    }

    public static bool operator == (VideoFormat left, VideoFormat right)
    {
      return left.Equals(right);
    }

    public static bool operator != (VideoFormat left, VideoFormat right)
    {
      return !left.Equals(right);
    }

    #region IVSerializable Members

    void IVSerializable.Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
    {
      // Standard, rate and aspect go through the general Write and come back through ReadObject,
      // while time code type and the two size parts are plain integers. Changing this order would
      // break reading data already stored as version 1.
      serializer.WriteVersion(1);
      serializer.Write(standard);
      serializer.Write(rate);
      serializer.Write(pixelAspect);
      serializer.Write((int)timeCodeType);
      serializer.Write(rawFrameSize.Width);
      serializer.Write(rawFrameSize.Height);
    }

    /// <summary>
    /// Because VideoFormat is a struct, calling this through IVSerializable fills the boxed copy
    /// the call was made on, so the caller must read the value back out of that box.
    /// </summary>
    void IVSerializable.Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
    {
      deserializer.ReadVersion(1);
      standard=(VideoStandard)deserializer.ReadObject();
      rate=(VideoRate)deserializer.ReadObject();
      pixelAspect=(PixelAspect)deserializer.ReadObject();
      timeCodeType=(Zalrafen.DeviceIO.VTimeCodeType)deserializer.ReadInt32();
      // C# evaluates arguments left to right, so width is read before height, matching the order
      // Serialize wrote them.
      rawFrameSize=new System.Drawing.Size(deserializer.ReadInt32(), deserializer.ReadInt32());
      // 720p at 59.94 or 60 Hz stored with the former raw width 1950 reads as its standard 1650.
      if(standard==VideoStandard.HD_720p && rawFrameSize.Width==1950)
        rawFrameSize.Width=1650;
    }

    #endregion
  }
}
