/*
 * Carries progress for an event: a current count, a total, an optional message and a cancel flag
 * that a handler can set. The constructor clamps current to at least 0 and total to at least
 * current. The advance and update methods never move current past total, so Done turns true once
 * the two meet. Each mutator returns the same instance, so one object can be changed and raised
 * repeatedly.
 */
namespace Zalrafen.Designer.Shared
{
    using System;

    public class VProgressEventArgs : EventArgs
    {
        private bool cancel;
        private int current;
        private string message;
        private int total;

        /// <summary>
        /// This gives zero of zero, so Done is true straight away.
        /// </summary>
        public VProgressEventArgs() : this(0, 0, null)
        {
        }

        public VProgressEventArgs(int current, int total) : this(current, total, null)
        {
        }

        public VProgressEventArgs(int current, int total, string message)
        {
            if (current < 0)
            {
                current = 0;
            }
            // Example: arguments (5, 3) give current 5 and total 5. Arguments (-2, 4) give current
            // 0 and total 4.
            if (total < current)
            {
                total = current;
            }
            this.current = current;
            this.total = total;
            this.message = message;
        }

        /// <summary>
        /// Zero or negative amounts are ignored, so this method never lowers the total.
        /// </summary>
        public void AddTotal(int increaseTotal)
        {
            if (increaseTotal > 0)
            {
                this.total += increaseTotal;
            }
        }

        public VProgressEventArgs Advance()
        {
            // Once current equals the total it stays there, so extra calls change nothing.
            if (this.current < this.total)
            {
                this.current++;
            }
            return this;
        }

        public VProgressEventArgs Advance(string message)
        {
            if (this.current < this.total)
            {
                this.current++;
            }
            // The message is replaced even when the count is already at the total.
            this.message = message;
            return this;
        }

        public VProgressEventArgs Complete()
        {
            this.current = this.total;
            return this;
        }

        /// <summary>
        /// Only the upper end is capped. A negative value is stored as given, unlike in the
        /// constructor.
        /// </summary>
        public VProgressEventArgs Update(int current)
        {
            if (current > this.total)
            {
                current = this.total;
            }
            this.current = current;
            return this;
        }

        public VProgressEventArgs Update(int current, string message)
        {
            if (current > this.total)
            {
                current = this.total;
            }
            this.current = current;
            this.message = message;
            return this;
        }

        /// <summary>
        /// Nothing in this class reads the flag; whoever raised the event must check it after
        /// handlers return.
        /// </summary>
        public bool Cancel
        {
            get
            {
                return this.cancel;
            }
            set
            {
                this.cancel = value;
            }
        }

        public int Current
        {
            get
            {
                return this.current;
            }
        }

        /// <summary>
        /// This tests for equality, so Done stays false while current is below total, including a
        /// negative current set through Update.
        /// </summary>
        public bool Done
        {
            get
            {
                return (this.current == this.total);
            }
        }

        public string Message
        {
            get
            {
                return this.message;
            }
        }

        public int Total
        {
            get
            {
                return this.total;
            }
        }
    }
}
