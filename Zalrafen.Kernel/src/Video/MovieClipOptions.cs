using static Zalrafen.Video.ClipEngine;
using Zalrafen.Kernel.IO;
using System.Runtime.Serialization;

namespace Zalrafen.Video
{
    /// <summary>
    /// Used to start clips in Advanced mode an additional multiple options.
    /// Mode, BufferCount, DeInterlaceMode, DisableThreading, ColorRange and ColorSpace.
    /// </summary>
    public struct MovieClipOptions : IVSerializable
    {
        /// <summary>
        /// MovieClip buffer mode.
        /// </summary>
        public MovieClipBufferMode Mode;

        /// <summary>
        /// Full clip buffer count.
        /// </summary>
        public int BufferCount;

        /// <summary>
        /// De-Interlace mode
        /// </summary>
        public DeInterlaceMode DeInterlaceMode;
        /// <summary>
        /// Color range.
        /// </summary>
        public OverrideColorRange ColorRange;
        /// <summary>
        /// Color space.
        /// </summary>
        public AVColorSpace ColorSpace;
        /// <summary>
        /// Disable threading of Zalrafen FFDecoder.
        /// </summary>
        public bool DisableThreading;
        /// <summary>
        /// If True, FFDecoder will not load metadata of clip. True by default.
        /// </summary>
        public bool DoNotLoadMetaData;
        /// <summary>
        /// Disable internal compensation: don't repeat last or skip frames if clip can't decode fast enough. Ignored if BufferMode is Repeatable or Player.
        /// </summary>
        public bool DisableCompensation;
        /// <summary>
        /// Will mark the clip as single frame and ignore the duration if true (like in live mode): Basically explicitly means every Open is a single frame clip. Default is false
        /// (Using the single-frame mode with this flag set to true does the same as using live instead!)
        /// </summary>
        public bool IgnoreDuration;
        /// <summary>
        /// Enable DeClick processing of NDI-audio sources
        /// </summary>
        public bool DeClick;

        /// <summary>
        /// The comparison checks this field, but Serialize and Deserialize leave it out.
        /// </summary>
        internal NullTextureImage NullTexture;

        /// <summary>
        /// Set default.
        /// </summary>
        public static readonly MovieClipOptions Default = new MovieClipOptions(MovieClipBufferMode.Normal, 10);

        /// <summary>
        /// Set default frames.
        /// </summary>
        public static readonly MovieClipOptions DefaultFrames = new MovieClipOptions(MovieClipBufferMode.ReversePlay, 10);
        
        /// <summary>
        /// Construct using a MovieClipBufferMode and a buffer count.
        /// </summary>
        /// <param name="mode"></param>
        /// <param name="buffer"></param>
        public MovieClipOptions(MovieClipBufferMode mode, int buffer)
        {
            this.Mode = mode;
            this.BufferCount = buffer;
            this.DeInterlaceMode = DeInterlaceMode.Off;
            this.ColorRange = OverrideColorRange.Off;
            this.ColorSpace = AVColorSpace.UnknownOrAuto;
            this.DisableThreading = false;
            // The constructor turns DoNotLoadMetaData and DisableCompensation on, while
            // default(MovieClipOptions) leaves every flag false.
            this.DoNotLoadMetaData = true; // Performance-Optimization
            this.DisableCompensation = true; // Performance-Optimization
            this.IgnoreDuration = false;
            this.DeClick = true;
            this.NullTexture = NullTextureImage.Black;
        }

        #region Serialization

        /// <summary>
        /// Zalrafen Serialization.
        /// </summary>
        /// <param name="serializer"></param>
        /// <param name="context"></param>
        public void Serialize(ISerializer serializer, StreamingContext context)
        {
            // The layout is fixed: 58 padding bytes with 2 written sit between the fields before
            // and after. Deserialize relies on this to find DoNotLoadMetaData.
            serializer.WriteVersion(5);
            serializer.Write((int)this.Mode);
            serializer.Write(this.BufferCount);
            serializer.Write((int)this.DeInterlaceMode);
            serializer.Write((int)this.ColorRange);
            serializer.Write((int)this.ColorSpace);
            serializer.Write(this.DisableThreading);
            serializer.Write(this.DisableCompensation);
            serializer.Write(this.IgnoreDuration);
            // Adding a field inside the padding must keep the total at 58 bytes, or later fields
            // shift.
            serializer.WritePadding(2, 58);
            serializer.Write(this.DoNotLoadMetaData);
            serializer.Write(this.DeClick);
            serializer.Write((int)this.NullTexture);
        }

        /// <summary>
        /// Zalrafen Deserialization.
        /// </summary>
        /// <param name="deserializer"></param>
        /// <param name="context"></param>
        public void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            byte version = deserializer.ReadVersion(5);
            this.Mode = (MovieClipBufferMode)deserializer.ReadInt32();
            this.BufferCount = deserializer.ReadInt32();
            this.DeInterlaceMode = (DeInterlaceMode)deserializer.ReadInt32();
            this.ColorRange = (OverrideColorRange)deserializer.ReadInt32();
            this.ColorSpace = (AVColorSpace)deserializer.ReadInt32();
            this.DisableThreading = deserializer.ReadBoolean();
            this.DisableCompensation = deserializer.ReadBoolean();

            // IgnoreDuration exists only from version 5; older data defaults it to false.
            if (version >= 5)
                this.IgnoreDuration = deserializer.ReadBoolean();
            else
                this.IgnoreDuration = false;

            // The number of padding bytes used tells whether DoNotLoadMetaData was saved. Fewer
            // than 2 means older data, and the default of true is kept.
            var skip = deserializer.SkipPadding(58);
            this.DoNotLoadMetaData = deserializer.ReadBoolean();

            // Backward-Compatibility: Use the default if option was not saved (For older projects or clips...)
            if (skip < 2)
                this.DoNotLoadMetaData = true;

            this.DeClick = deserializer.ReadBoolean();

            this.NullTexture = (NullTextureImage)deserializer.ReadInt32();
        }
        #endregion

        /// <summary>
        /// Compare two MovieClipOptions
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        public static bool IsEqual(ref MovieClipOptions a, ref MovieClipOptions b)
        {
            if (a.Mode != b.Mode)
                return false;

            if (a.BufferCount != b.BufferCount)
                return false;

            if (a.DeInterlaceMode != b.DeInterlaceMode)
                return false;

            if (a.ColorRange != b.ColorRange)
                return false;

            if (a.ColorSpace != b.ColorSpace)
                return false;

            if (a.DisableThreading != b.DisableThreading)
                return false;

            if (a.DisableCompensation != b.DisableCompensation)
                return false;

            if (a.IgnoreDuration != b.IgnoreDuration)
                return false;

            if (a.DeClick != b.DeClick)
                return false;

            if (a.NullTexture != b.NullTexture)
                return false;

            if (a.DoNotLoadMetaData != b.DoNotLoadMetaData)
                return false;

            return true;
        }
    }
}
