/*
 * Defines the value of a graph controller keyframe: a stop, play or pause mode plus an offset. The
 * constructor clamps the offset so it is never negative. The struct serializes its mode as an
 * integer followed by the offset, and can cycle the mode for editing. For display it formats
 * itself as the offset alone, or as a localized mode name with the offset.
 */
namespace Zalrafen.Kernel.Animation
{
    using System;
    using System.Runtime.Serialization;
    using Zalrafen.Kernel.IO;
    using Resources = SR;

    /// <summary>
    /// Describes the KeyFrame Types for <see cref="GraphController"/>.
    /// </summary>
    public enum GCKFType
    {
        /// <summary>
        /// The graph is stopped and its value reset to 0 (OFFSET is ignored)
        /// </summary>
        Stop,

        /// <summary>
        /// The graph is playing until it stops or the next 
        /// key frame is reached.
        /// </summary>
        Play,

        /// <summary>
        /// The graph is at the specified OFFSET position at this key frame.
        /// </summary>
        Pause,
    }

    /// <summary>
    /// KeyFrame value for <see cref="GraphControllerChannel"/>
    /// </summary>
    public struct GCKFValue : IVSerializable, IFormattable
    {
        public GCKFType Type;
        public float Offset;

        public GCKFValue(GCKFType Type, float Offset)
        {
            this.Type = Type;
            // Negative offsets are clamped, so -2 becomes 0.
            this.Offset = (Offset < 0 ? 0 : Offset);
        }

        public override string ToString()
        {
            return ((IFormattable)this).ToString(null, null);
        }

        /// <summary>
        /// Shared stop value at offset 0.
        /// </summary>
        public static readonly GCKFValue STOP = new GCKFValue(GCKFType.Stop, 0.0f);

        /// <summary>
        /// Cycles Stop to Play, Play to Pause, and Pause to Stop, keeping the offset. The argument
        /// is a struct copy, so the caller's variable is unchanged.
        /// </summary>
        public static GCKFValue CycleValue(GCKFValue value)
        {
            switch (value.Type)
            {
                case GCKFType.Stop: value.Type = GCKFType.Play; break;
                case GCKFType.Play: value.Type = GCKFType.Pause; break;
                case GCKFType.Pause: value.Type = GCKFType.Stop; break;
            }
            return value;
        }

        #region IVSerializable Members

        /// <summary>
        /// Version 2 layout: the mode as Int32, then the offset as Single; Deserialize reads them
        /// in the same order.
        /// </summary>
        public void Serialize(ISerializer serializer, StreamingContext context)
        {
            serializer.WriteVersion(2);
            serializer.Write((int)this.Type);
            serializer.Write(this.Offset);
        }

        public void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            deserializer.ReadVersion(2);
            this.Type = (GCKFType)deserializer.ReadInt32();
            this.Offset = deserializer.ReadSingle();
        }

        [System.ComponentModel.Localizable(false)]
        string IFormattable.ToString(string format, IFormatProvider formatProvider)
        {
            // Format "t" gives the offset with two decimals for Play and Pause (1.5 becomes
            // "1.50") and a localized text for Stop. Other formats put the localized mode name
            // before the offset.
            if (format == "t")
            {
                switch (this.Type)
                {
                    case GCKFType.Play:
                        return string.Format(formatProvider,"{0:0.00}", Offset);

                    case GCKFType.Pause:
                        return string.Format(formatProvider,"{0:0.00}", Offset);

                    case GCKFType.Stop:
                        return Resources.ANIM_GraphControl_Stop;

                    default:
                        return "<?>";

                }
            }
            else
            {
                switch (this.Type)
                {
                    case GCKFType.Play:
                        return string.Format(formatProvider,"{0} {1:0.00}",
                            Resources.ANIM_GraphControl_Play,
                            Offset);

                    case GCKFType.Pause:
                        return string.Format(formatProvider, "{0} {1:0.00}",
                            Resources.ANIM_GraphControl_Pause,
                            Offset);

                    case GCKFType.Stop:
                        return Resources.ANIM_GraphControl_Stop;

                    default:
                        return "<?>";

                }
            }
        }
        #endregion
    }
}
