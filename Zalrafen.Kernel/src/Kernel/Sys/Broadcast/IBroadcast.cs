/*
 * Defines three value types for video output formats: a standard with name, category, frame size
 * and frame format; a frame rate held as an integer count over 1000 or 1001; and a pixel aspect
 * ratio. Each offers predefined static instances, compares all its fields through Equals and the
 * == and != operators, and hashes by name, which stays consistent because equal values share a
 * name. Each writes a version-1 layout field by field, and Deserialize must read the same fields
 * in the same order.
 */
using System;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Native;
using System.Runtime.Serialization;
using System.Management;
using System.Drawing;

namespace Zalrafen.Kernel.Sys.Broadcast
{
    public struct VideoStandard : IVSerializable
    {
        public static readonly VideoStandard SD_PAL = new VideoStandard("PAL", VideoCategory.SD, new Size(720, 576), VideoFrameFormat.InterlacedEven);
        public static readonly VideoStandard SD_NTSC = new VideoStandard("NTSC", VideoCategory.SD, new Size(720, 486), VideoFrameFormat.InterlacedOdd);
        public static readonly VideoStandard HD_720p = new VideoStandard("HD 720p", VideoCategory.HD, new Size(1280, 720), VideoFrameFormat.Progressive);
        public static readonly VideoStandard HD_1080i = new VideoStandard("HD 1080i", VideoCategory.HD, new Size(1920, 1080), VideoFrameFormat.InterlacedEven);
        public static readonly VideoStandard HD_1080p = new VideoStandard("HD 1080p", VideoCategory.HD, new Size(1920, 1080), VideoFrameFormat.Progressive);

        string name;
        VideoCategory category;
        Size frameSize;
        VideoFrameFormat frameFormat;

        public string Name { get { return name; } }
        public VideoCategory Category { get { return category; } }
        public Size FrameSize { get { return frameSize; } }
        public VideoFrameFormat FrameFormat { get { return frameFormat; } }

        internal VideoStandard(string name, VideoCategory category, Size frameSize, VideoFrameFormat frameFormat)
        {
            this.name = name;
            this.category = category;
            this.frameSize = frameSize;
            this.frameFormat = frameFormat;
        }

        public override string ToString()
        {
            return name;
        }

        /// <summary>
        /// A default VideoStandard has a null name and hashes to 0.
        /// </summary>
        public override int GetHashCode()
        {
            if (name == null) return 0;
            return name.GetHashCode();
        }

        /// <summary>
        /// All four fields must match, so a standard read from a stream equals a predefined one
        /// only if its name, size and both enums all came back identical.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!(obj is VideoStandard)) return false;
            var vs = (VideoStandard)obj;
            if (name != vs.name) return false;
            if (category != vs.category) return false;
            if (frameSize != vs.frameSize) return false;
            if (frameFormat != vs.frameFormat) return false;
            return true;
        }

        /// <summary>
        /// Both operators go through Equals(object), which boxes the right-hand value.
        /// </summary>
        public static bool operator ==(VideoStandard left, VideoStandard right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(VideoStandard left, VideoStandard right)
        {
            return !left.Equals(right);
        }

        void IVSerializable.Serialize(ISerializer serializer, StreamingContext context)
        {
            serializer.WriteVersion(1);
            serializer.Write(name);
            // Category and frame format are written as int, so the enums' numeric values define
            // the stored form.
            serializer.Write((int)category);
            serializer.Write(frameSize.Width);
            serializer.Write(frameSize.Height);
            serializer.Write((int)frameFormat);
        }

        void IVSerializable.Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            deserializer.ReadVersion(1);
            name = deserializer.ReadString();
            category = (VideoCategory)deserializer.ReadInt32();
            // Width is read before height, matching the write order, because C# evaluates
            // arguments left to right.
            frameSize = new Size(deserializer.ReadInt32(), deserializer.ReadInt32());
            frameFormat = (VideoFrameFormat)deserializer.ReadInt32();

        }
    }


    public struct VideoRate : IVSerializable
    {
        /// <summary>
        /// Rate counts frames per 1000 seconds, or per 1001 seconds when clock1001 is set, so
        /// R_29_97 is 30000/1001 ≈ 29.97 fps while R_30_00 is 30000/1000 = 30.
        /// </summary>
        public static readonly VideoRate R_23_98 = new VideoRate("23.98", 24000, true);
        public static readonly VideoRate R_24_00 = new VideoRate("24.00", 24000, false);
        public static readonly VideoRate R_25_00 = new VideoRate("25.00", 25000, false);

        public static readonly VideoRate R_29_97 = new VideoRate("29.97", 30000, true);
        public static readonly VideoRate R_30_00 = new VideoRate("30.00", 30000, false);

        public static readonly VideoRate R_47_95 = new VideoRate("47.95", 48000, true);
        public static readonly VideoRate R_48_00 = new VideoRate("48.00", 48000, false);

        public static readonly VideoRate R_50_00 = new VideoRate("50.00", 50000, false);

        public static readonly VideoRate R_59_94 = new VideoRate("59.94", 60000, true);
        public static readonly VideoRate R_60_00 = new VideoRate("60.00", 60000, false);

        string name;
        int rate;
        bool clock1001;

        public string Name { get { return name; } }
        public int Rate { get { return rate; } }
        public bool Clock1001 { get { return clock1001; } }
        public int Divisor { get { return clock1001 ? 1001 : 1000; } }

        public double FPS
        {
            // For R_25_00 this is 25000/1000 = 25.0; for R_59_94 it is 60000/1001 ≈ 59.94.
            get { return rate / (double)Divisor; }
        }
        public double FrameDuration
        {
            // At 25 fps this gives 0.04 s; a default VideoRate has rate 0, so FPS is 0.0 and this
            // double division yields positive infinity rather than throwing.
            get { return 1.0 / FPS; }
        }


        internal VideoRate(string name, int rate, bool clock1001)
        {
            this.name = name;
            this.rate = rate;
            this.clock1001 = clock1001;
        }

        public override string ToString()
        {
            return name;
        }

        public override int GetHashCode()
        {
            if (name == null) return 0;
            return name.GetHashCode();
        }

        /// <summary>
        /// R_24_00 and R_23_98 share rate 24000 and differ in clock1001 and name.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!(obj is VideoRate)) return false;
            var vs = (VideoRate)obj;
            if (name != vs.name) return false;
            if (rate != vs.rate) return false;
            if (clock1001 != vs.clock1001) return false;
            return true;
        }

        public static bool operator ==(VideoRate left, VideoRate right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(VideoRate left, VideoRate right)
        {
            return !left.Equals(right);
        }

        void IVSerializable.Serialize(ISerializer serializer, StreamingContext context)
        {
            serializer.WriteVersion(1);
            serializer.Write(name);
            serializer.Write(rate);
            serializer.Write(clock1001);
        }

        void IVSerializable.Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            deserializer.ReadVersion(1);
            name = deserializer.ReadString();
            rate = deserializer.ReadInt32();
            clock1001 = deserializer.ReadBoolean();
        }
    }




    public struct PixelAspect : IVSerializable
    {
        /// <summary>
        /// SD_16_9 stores 4/3 as a float, about 1.3333334.
        /// </summary>
        public static readonly PixelAspect SQUARE = new PixelAspect("sqare", 1.0f);
        public static readonly PixelAspect SD_16_9 = new PixelAspect("16:9", 4.0f / 3.0f);

        string name;
        float aspect;

        public string Name { get { return name; } }
        public float Aspect { get { return aspect; } }

        /// <summary>
        /// Unlike the other two structs, this constructor is public, so callers can build aspects
        /// not listed here.
        /// </summary>
        public PixelAspect(string name, float aspect)
        {
            this.name = name;
            this.aspect = aspect;
        }

        public override string ToString()
        {
            return name;
        }

        public override int GetHashCode()
        {
            // A null name falls back to the aspect's hash; equal values still hash alike, since
            // Equals requires both name and aspect to match.
            if (name == null) return aspect.GetHashCode();
            return name.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            if (!(obj is PixelAspect)) return false;
            var pa = (PixelAspect)obj;
            if (name != pa.name) return false;
            // The float comparison is exact, so an aspect of 1.33f under the name "16:9" does not
            // equal SD_16_9.
            if (aspect != pa.aspect) return false;
            return true;
        }

        public static bool operator ==(PixelAspect left, PixelAspect right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(PixelAspect left, PixelAspect right)
        {
            return !left.Equals(right);
        }

        void IVSerializable.Serialize(ISerializer serializer, StreamingContext context)
        {
            serializer.WriteVersion(1);
            serializer.Write(name);
            serializer.Write(aspect);
        }

        void IVSerializable.Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            deserializer.ReadVersion(1);
            name = deserializer.ReadString();
            aspect = deserializer.ReadSingle();
        }
    }
}
