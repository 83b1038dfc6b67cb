/*
 * Represents a signed time interval as one count of ticks, 10,000,000 per second, with accessors
 * that split it into calendar-style parts or express it as fractional totals. Constructors build
 * the tick count from component values after range checks that keep the result within a long.
 * Formatting walks a custom pattern character by character, grouping runs of one letter with Count
 * and zero-padding numbers through a method looked up by reflection in the static constructor.
 * Equality, hashing, comparison and the == and != operators act on the tick count alone.
 */
using System;
using System.Reflection;

namespace Zalrafen.Kernel {
    public struct VTimeSpan : IComparable, IFormattable {
        // Ticks per unit
        const long _base = 10000000;     // 1e7
        /// <summary>
        /// Derived tick sizes: one minute is 600,000,000 ticks, one hour 36,000,000,000, one day
        /// 864,000,000,000.
        /// </summary>
        const long minute = _base * 60;
        const long hour   = minute * 60;
        const long day    = hour * 24;

        // Zero
        public static readonly VTimeSpan Zero = new VTimeSpan();

        /// <summary>
        /// The only state; every accessor, comparison and format result is computed from it.
        /// </summary>
        private long _ticks;

        #region Public Accessors

        public long Ticks { get { return _ticks; } }

        /// <summary>
        /// Integer division truncates toward zero, so for -1.5 days Days is -1 and Hours is -12,
        /// since % keeps the sign of the dividend.
        /// </summary>
        public int Days {
            get {
                return (int)(_ticks / day);
            }
        }

        public int Hours {
            get {
                return (int)((_ticks / hour) % 24);
            }
        }

        public int Milliseconds {
            get {
                return (int)((_ticks / (_base/1000)) % 1000);
            }
        }

        public int Minutes {
            get {
                return (int)((_ticks / minute) % 60);
            }
        }

        public int Seconds {
            get {
                return (int)((_ticks / _base) % 60);
            }
        }

        public double TotalDays {
            get {
                return ((double)_ticks) / day;
            }
        }

        public double TotalHours {
            get {
                return ((double)_ticks) / hour;
            }
        }

        /// <summary>
        /// The result is clamped to plus or minus 922337203685477, the largest whole number of
        /// milliseconds whose ticks fit in a long.
        /// </summary>
        public double TotalMilliseconds {
            get {
                double result = ((double)_ticks) / (_base/1000);
                if (result > 922337203685477) {
                    return 922337203685477;
                } else if (result < -922337203685477) {
                    return -922337203685477;
                }
                return result;
            }
        }

        public double TotalMinutes {
            get {
                return ((double)_ticks) / minute;
            }
        }

        public double TotalSeconds {
            get {
                return ((double)_ticks) / _base;
            }
        }
        #endregion

        #region Constructor
        public VTimeSpan(long ticks) {
            _ticks = ticks;
        }
        public VTimeSpan(int hours, int minutes, int seconds) {
            _ticks = TimeToTicks(hours, minutes, seconds);
        }

        public VTimeSpan(int days, int hours, int minutes, int seconds)
            : this(days, hours, minutes, seconds, 0) {
        }

        /// <summary>
        /// The sum is built in decimal and holds total milliseconds: 1 day, 2 h, 3 m, 4 s, 5 ms
        /// gives 93,784,005 ms, then 937,840,050,000 ticks after multiplying by 10,000 ticks per
        /// millisecond.
        /// </summary>
        public VTimeSpan(int days, int hours, int minutes, int seconds, int milliseconds) {
            decimal totalSeconds = (((((((decimal)days * 3600)
                                                   * 24)
                                                  + (hours * 3600))
                                                 + (minutes * 60))
                                                + seconds)
                                             * 1000)
                                   + milliseconds;
            // The bound times 10,000 stays below long.MaxValue, so the later multiplication cannot
            // overflow the tick count.
            if ((totalSeconds > new decimal(922337203685477L))
                || (totalSeconds < new decimal(-922337203685477L))) {
                throw new ArgumentOutOfRangeException();
            }
            _ticks = ((long)totalSeconds) * 10000L;
        }

        /// <summary>
        /// The bound on seconds times 10,000,000 stays below long.MaxValue, so the returned tick
        /// count fits in a long.
        /// </summary>
        static long TimeToTicks(int hour, int minute, int second) {
            long totalSeconds = ((hour * 3600) + (minute * 60)) + second;
            if ((totalSeconds > 922337203685L) || (totalSeconds < -922337203685L)) {
                throw new ArgumentOutOfRangeException();
            }
            return (totalSeconds * 10000000);
        }

        #endregion

        /// <summary>
        /// Any argument that is not a boxed VTimeSpan, null included, throws instead of sorting
        /// first.
        /// </summary>
        public int CompareTo(object obj) {
            if (!(obj is VTimeSpan)) {
                throw new ArgumentException();
            }
            VTimeSpan span = (VTimeSpan)obj;
            return _ticks.CompareTo(span._ticks);
        }

        public override string ToString() {
            return this.ToString(null, null);
        }

        public string ToString(string format) {
            return ToString(format, null);
        }

        public string ToString(string format, IFormatProvider formatProvider) {
            if (format == null)
                format = "hh:mm:ss.f";

            // For negative spans, days and the within-day remainder are negated after the '-' is
            // written, so every printed part is positive.
            int days = (int)(_ticks / day);
            long rem = _ticks % day;

            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            if (_ticks < 0) {
                sb.Append('-');
                days = -days;
                rem = -rem;
            }

            // rem is under one day, so hours is 0 to 23 and 'H' and 'h' print the same value; the
            // default pattern has no 'd', so whole days are not shown.
            int hours      = (int)(rem / hour);
            int tminutes   = (int)(rem / minute);
            int minutes    = tminutes % 60;
            int tseconds   = (int)(rem / _base);
            int seconds    = tseconds % 60;
            // Holds the sub-second part in ticks, 0 to 9,999,999, which the 'f' case scales down.
            int milliseconds = (int)(rem % _base);

            for (int i = 0; i < format.Length; i++) {
                char c = format[i];
                switch (c) {
                    case 'd':
                        sb.Append(IntToString(days, Count(format, ref i, c)));
                        break;
                    case 'H':
                        sb.Append(IntToString(hours, Count(format, ref i, c)));
                        break;
                    case 'h':
                        sb.Append(IntToString(hours % 24, Count(format, ref i, c)));
                        break;
                    case 'M':
                        sb.Append(IntToString(tminutes, Count(format, ref i, c)));
                        break;
                    case 'm':
                        sb.Append(IntToString(minutes, Count(format, ref i, c)));
                        break;
                    case 'S':
                        sb.Append(IntToString(tseconds, Count(format, ref i, c)));
                        break;
                    case 's':
                        sb.Append(IntToString(seconds, Count(format, ref i, c)));
                        break;
                    // cnt letters keep cnt leading digits of the seven-digit sub-second ticks:
                    // "ff" divides by div[5] = 100,000, so 1,234,567 ticks prints "12"; more than
                    // seven letters print all seven.
                    case 'f':
                        int cnt = Count(format, ref i, c);
                        if (cnt > 7) {
                            sb.Append(IntToString(milliseconds, 7));
                        } else {
                            sb.Append(IntToString(milliseconds / div[7 - cnt], cnt));
                        }
                        break;
                    default:
                        sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Called with format[i] equal to chr, so count is at least 1; i ends on the last character
        /// of the run so the caller's i++ moves to the next one.
        /// </summary>
        private static int Count(string format, ref int i, char chr) {
            int count = 0;
            while (i < format.Length && format[i] == chr) {
                count++;
                i++;
            }
            i--;
            return count;
        }

        static readonly int[] div = new int[] { 1, 10, 100, 1000, 10000, 100000, 1000000 };
        static readonly MethodInfo _IntToString;
        /// <summary>
        /// The lookup runs once when the type is initialized, and every formatting call depends on
        /// it.
        /// </summary>
        static VTimeSpan() {
            var type = typeof(System.TimeSpan).Assembly.GetType("System.ParseNumbers");
            _IntToString = type.GetMethod("IntToString", BindingFlags.Static | BindingFlags.Public);
        }

        static string IntToString(int n, int digits) {
            // Passes n, base 10, digits as the width and '0' as the padding character.
            return (string)_IntToString.Invoke(null, new object[] { n, 10, digits, '0', 0 });
        }

        #region Overrides

        public override int GetHashCode() {
            // Folds the 64-bit tick count into 32 bits by XOR of its low and high halves, so equal
            // spans hash alike.
            return (int)(_ticks) ^ (int)(_ticks >> 32);
        }

        public override bool Equals(object value) {
            if (value is VTimeSpan) {
                VTimeSpan ts = (VTimeSpan)value;
                return (_ticks == ts._ticks);
            }
            return false;
        }

        #endregion

        #region Operator Overloads

        public static bool operator == (VTimeSpan t1, VTimeSpan t2) {
            return (t1._ticks == t2._ticks);
        }

        public static bool operator != (VTimeSpan t1, VTimeSpan t2) {
            return (t1._ticks != t2._ticks);
        }
        #endregion
    }
}
