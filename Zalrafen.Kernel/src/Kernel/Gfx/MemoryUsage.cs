using System.ComponentModel;

namespace Zalrafen.Kernel.Gfx
{
    /// <summary>
    /// Byte size with flags for estimated and unknown values.
    /// </summary>
    public struct MemoryUsage
    {
        /// <summary>
        /// Size of memory in bytes.
        /// </summary>
        public long Size;
        
        /// <summary>
        /// Property to indicate whether the Size value is an assumption not an exact value.
        /// </summary>
        public bool Assumption;

        /// <summary>
        /// Indicating that the size of the memory should not count in any of the calculations.
        /// </summary>
        public bool Unknown;

        /// <summary>
        /// Indicates whether the size of the memory should not count in any of the calculations.
        /// </summary>
        public static MemoryUsage None
        {
            get
            {
                return new MemoryUsage();
            }
        }

        /// <summary>
        /// Indicates whether the size of the memory is not known and should not count in any of the calculations.
        /// </summary>
        public static MemoryUsage DontKnow
        {
            get
            {
                // Size 0 with both Unknown and Assumption set.
                return new MemoryUsage(true);
            }
        }
        
        private MemoryUsage(bool unknown)
        {
            this.Size = 0;
            this.Assumption = true;
            this.Unknown = true;
        }    

        public MemoryUsage(long size)
            : this(size, false)
        {
        }

        public MemoryUsage(long size, bool assumption)
        {
            this.Size = size;
            this.Assumption = assumption;
            this.Unknown = false;
        }

        /// <summary>
        /// Assumption carries over if either side has it. Unknown is not carried; the result always
        /// has Unknown false.
        /// </summary>
        public static MemoryUsage operator +(MemoryUsage L, MemoryUsage R)
        {
            return new MemoryUsage(L.Size + R.Size, L.Assumption || R.Assumption);
        }

        public static MemoryUsage operator -(MemoryUsage L, MemoryUsage R)
        {
            return new MemoryUsage(L.Size - R.Size, L.Assumption || R.Assumption);
        }

        /// <summary>
        /// A uint converts to an exact, non-assumed size.
        /// </summary>
        public static implicit operator MemoryUsage(uint operand)
        {
            return new MemoryUsage(operand);
        }

        public static explicit operator long(MemoryUsage operand)
        {
            return operand.Size;
        }

        [Localizable(false)]
        public override string ToString()
        {
            // Estimates get a "~" prefix, e.g. "~2 Kb".
            if (!this.Assumption)
            {
                return this.GetFormattedSize();
            }
            return string.Format("~{0}", GetFormattedSize());
        }

        [Localizable(false)]
        public string GetFormattedSize()
        {
            // Negative sizes also end here, e.g. "-5 bytes".
            if (Size < 1024)
            {
                return string.Format("{0} bytes", Size);
            }

            // Rounds to the nearest Kb: 1535 bytes gives 1 Kb, 1536 gives 2 Kb. Megabytes are
            // taken from the rounded Kb: 5000000 bytes gives 4883 Kb, shown as "4.8 Mb".
            long kb = (Size + 512) / 1024;
            if (kb < 1024)
            {
                return string.Format("{0} Kb", kb);
            }

            // MB
            return string.Format("{0:0.0} Mb", (kb / 1024.0f));
        }
    }
}
