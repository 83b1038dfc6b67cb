/*
 * Holds a time as a whole tick count over a per-second scale, with Time giving seconds as a
 * double. The constructors turn a zero scale into 1000000 and reject negative scales. Operators
 * work on raw ticks when both scales match; otherwise they convert to seconds and rebuild the
 * result at the left operand's scale, rounding to the nearest tick.
 */
using System;

namespace Zalrafen.Video.QuickTime
{
    public struct QTTime : IFormattable
    {
        private Int64       value;
        private Int32       scale;
        private IntPtr      timeBase;

        /// <summary>
        /// default skips the constructors, so this is the only shown way to get scale 0; its Time
        /// is NaN.
        /// </summary>
        public static readonly QTTime Empty = default(QTTime);
        /// <summary>
        /// The constructor gives this scale 1000000, so it is not IsEmpty.
        /// </summary>
        public static readonly QTTime Zero = new QTTime(0);

        public Int64 TimeValue { get { return this.value; } }
        public Int32 TimeScale { get { return scale; } }
        public Double Time { get { return scale == 0 ? double.NaN : (double)this.value / scale; } }
        public Boolean IsEmpty { get { return value == 0 && scale == 0; } }

        public QTTime(Int64 value)
            : this(value, 0)
        { }

        public QTTime(Double value)
            : this(value, 1000000)
        { }

        /// <summary>
        /// The seconds are scaled and rounded to ticks, e.g. 1.5 at scale 600 gives 900/600. A zero
        /// scale multiplies by 1000000, matching the scale the chained constructor then picks.
        /// </summary>
        public QTTime(Double value, Int32 scale)
            : this((Int64)Math.Round(value * (scale == 0 ? 1000000 : scale)), scale)
        { }

        public QTTime(Int64 value, Int32 scale)
        {
            // Zero falls back to a million ticks per second.
            if (scale == 0)
                scale = 1000000;
            else if (scale < 0)
                throw new ArgumentException("negative time scale not allowed", "scale");
            this.value = value;
            this.scale = scale;
            this.timeBase = IntPtr.Zero;
        }

        /// <summary>
        /// The conversion goes through double seconds and rounds, e.g. 900/600 to scale 1000 gives
        /// 1500/1000; ticks finer than the new scale are lost.
        /// </summary>
        public QTTime ChangeScale(Int32 newScale)
        {
            if (scale == newScale)
                return this;

            return new QTTime(Time, newScale);
        }

        public override string ToString()
        {
            return ToString(null, null);
        }

        public String ToString(String format, IFormatProvider formatProvider)
        {
            // Without this check the default branch would pass NaN to TimeSpan.FromSeconds, which
            // throws.
            if (IsEmpty)
                return "<Empty>";

            // A null or unknown format falls through to the TimeSpan form.
            switch (format)
            {
                case "f":
                    return string.Format(formatProvider, "{0}/{1} ({2:0.000})", this.value, this.scale, Time);
                case "s":
                    return string.Format(formatProvider, "{0:0.000}", Time);
                default:
                    return string.Format(formatProvider, "{0}", TimeSpan.FromSeconds(Time));
            }
        }

        public override bool Equals(object obj)
        {
            if (!(obj is QTTime))
                return false;

            return this == (QTTime)obj;
        }

        /// <summary>
        /// Hashing seconds keeps equal times with different scales, such as 1/2 and 500000/1000000,
        /// in the same bucket.
        /// </summary>
        public override int GetHashCode()
        {
            return Time.GetHashCode();
        }

        #region Operators

        /// <summary>
        /// The number is added as ticks in the left operand's scale, not as seconds.
        /// </summary>
        public static QTTime operator +(QTTime l, Int64 value)
        {
            return new QTTime(l.value + value, l.scale);
        }

        public static QTTime operator +(QTTime l, Double seconds)
        {
            return new QTTime(l.Time + seconds, l.scale);
        }

        /// <summary>
        /// With mixed scales the result is rounded to the left scale, e.g. 1/2 + 1/3 at scale 2
        /// gives round(1.667) = 2, so 2/2.
        /// </summary>
        public static QTTime operator +(QTTime l, QTTime r)
        {
            if (l.scale == r.scale)
                return new QTTime(l.value + r.value, l.scale);
            else
                return new QTTime(l.Time + r.Time, l.scale);
        }

        public static QTTime operator -(QTTime l, Int64 value)
        {
            return new QTTime(l.value - value, l.scale);
        }

        public static QTTime operator -(QTTime l, Double seconds)
        {
            return new QTTime(l.Time - seconds, l.scale);
        }

        public static QTTime operator -(QTTime l, QTTime r)
        {
            if (l.scale == r.scale)
                return new QTTime(l.value - r.value, l.scale);
            else
                return new QTTime(l.Time - r.Time, l.scale);
        }

        /// <summary>
        /// A fractional rate goes through seconds and is rounded back to ticks.
        /// </summary>
        public static QTTime operator *(QTTime l, Double rate)
        {
            return new QTTime(l.Time * rate, l.scale);
        }

        public static QTTime operator *(QTTime l, Int32 rate)
        {
            return new QTTime(l.value * rate, l.scale);
        }

        public static QTTime operator *(QTTime l, Int64 rate)
        {
            return new QTTime(l.value * rate, l.scale);
        }

        /// <summary>
        /// Mixed scales compare seconds; each comparison with Empty is false because its Time is
        /// NaN.
        /// </summary>
        public static Boolean operator <(QTTime l, QTTime r)
        {
            if (l.scale == r.scale)
                return l.value < r.value;
            else
                return l.Time < r.Time;
        }

        public static Boolean operator <=(QTTime l, QTTime r)
        {
            if (l.scale == r.scale)
                return l.value <= r.value;
            else
                return l.Time <= r.Time;
        }

        public static Boolean operator >=(QTTime l, QTTime r)
        {
            if (l.scale == r.scale)
                return l.value >= r.value;
            else
                return l.Time >= r.Time;
        }

        public static Boolean operator >(QTTime l, QTTime r)
        {
            if (l.scale == r.scale)
                return l.value > r.value;
            else
                return l.Time > r.Time;
        }

        /// <summary>
        /// Across scales this compares doubles, so Empty never equals a time with a nonzero scale,
        /// not even Zero.
        /// </summary>
        public static Boolean operator ==(QTTime l, QTTime r)
        {
            if (l.scale == r.scale)
                return l.value == r.value;
            else
                return l.Time == r.Time;
        }

        public static Boolean operator !=(QTTime l, QTTime r)
        {
            if (l.scale == r.scale)
                return l.value != r.value;
            else
                return l.Time != r.Time;
        }

        #endregion

    }
}
