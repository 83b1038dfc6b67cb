using System;

namespace Zalrafen.Kernel
{
    /// <summary>
    /// Node of a progress tree. Only the root holds a visualisation; children forward messages
    /// through their parent chain and, once complete, count as one step of their parent.
    /// </summary>
    public sealed class ProgressItem : IDisposable, IProgressWorker
    {
        ProgressType type;
        string name;
        int count;
        int max;
        double bound;
        double absBound;
        double oldPercent;
        bool parentIncreased;

        IProgressVisualisation visualisation;
        ProgressItem parent;

        /// <summary>
        /// Was this progress tree cancelled?
        /// </summary>
        public bool Cancelled
        {
            get
            {
                // A child takes the answer from its root; an item with neither visualisation nor
                // parent returns false.
                if (this.visualisation == null) return this.parent != null && this.parent.Cancelled;
                return visualisation.Cancelled;
            }
        }

        /// <summary>
        /// Type of this progress item, for instance used to find out if it 
        /// needs an own progress bar or is integrated in the parent one.
        /// </summary>
        public ProgressType Type { get { return type; } }

        /// <summary>
        /// Name of this action, for instance displayed with own progress bar.
        /// Unfortunately somewhat biased towards file operations.
        /// </summary>
        public string Name { get { return name; } }

        /// <summary>
        /// Current progress count. To indicate progress set this variable.
        /// </summary>
        /// <see cref="Max"/>
        public int Count
        {
            get { return count; }
            set { count = value; }
        }

        /// <summary>
        /// Maximum of this progress item. See Count.
        /// </summary>
        public int Max
        {
            get { return max; }
            set
            {
                // Assigning the current value always passes, so only a change to a value below 1
                // is rejected. This lets the constructor keep the field's starting 0.
                if (max != value && value < 1)
                    throw new ArgumentException("max must be greater than zero", "max");

                max = value;
            }
        }

        /// <summary>
        /// The absolute bound this item is scaled to.
        /// 1 means the item fills 100 percent of the parents space,
        /// 0.5 only 50 etc.
        /// 
        /// This bound is scaled to parent that maybe also has a bound,
        /// and so on up to the root item.
        /// </summary>
        public double Bound { get { return absBound; } }

        /// <summary>
        /// Progress of this item, relative to parent item and bound.
        /// The root item returns the absolute progress of the tree 
        /// (only if IProgressVisualisation classes update this value!).
        /// </summary>
        public double Percent
        {
            get
            {
                // Worked example: a root with initialBound 0.4 and max 10 gives 0.4 at count 10.
                // After SetNewBound(1.0, 5), oldPercent is 0.4 and bound is 0.6, so count 5 gives
                // 1.0. Overshoot is capped at 1.
                var result = (count / (double)max) * bound + oldPercent;
                if (result > 1d)
                    result = 1d;
                return result;
            }
        }

        /// <summary>
        /// Messages climb to the root. The completion step runs after the message is shown, so the
        /// last message reaches the visualisation before Done or the parent's increase.
        /// </summary>
        void OnProgress(string message)
        {
            // we are root item and use async display
            if (this.visualisation != null)
                this.visualisation.Progress(this, (message == null) ? "" : message);
            // or not root and only up the chain
            else
                this.parent.OnProgress(message);

            // do cleanup if this item is at the end of its progress
            if (count >= max)
            {
                // A root reports Done on every message at or past max, not only the first.
                if (this.visualisation != null)
                    this.visualisation.Done(this);
                else if (!parentIncreased)
                {
                    // Guarded so that a finished child advances its parent exactly once, however
                    // many messages follow.
                    parentIncreased = true;
                    this.parent.Increase(message);
                }
            }
        }

        /// <summary>
        /// The IProgressVisualisation if this item is the ProgressTree root.
        /// </summary>
        public IProgressVisualisation Visualisation { get { return visualisation; } }

        /// <summary>
        /// The parent of this item.
        /// </summary>
        public ProgressItem Parent { get { return parent; } }

        /// <summary>
        /// Create new progress item as ROOT.
        /// IMPORTANT: You have to dispose this item when done with it!
        /// </summary>
        /// <param name="name">Action Name, eg Loading Files</param>
        /// <param name="type">New request type</param>
        /// <param name="max">Initial maximum count</param>
        public ProgressItem(string name, ProgressType type, int max)
            : this(name, type, max, 1, null, GlobalProgress.SINGLETON)
        {
        }

        /// <summary>
        /// Create new progress item as ROOT.
        /// IMPORTANT: You have to dispose this item when done with it!
        /// </summary>
        /// <param name="name">Action Name, eg Loading Files</param>
        /// <param name="type">New request type</param>
        /// <param name="max">Initial maximum count</param>
        public ProgressItem(string name, ProgressType type, int max, IProgressVisualisation visualisation)
            : this(name, type, max, 1, null, visualisation)
        {
        }

        /// <summary>
        /// Create new progress item as ROOT.
        /// IMPORTANT: You have to dispose this item when done with it!
        /// </summary>
        /// <param name="name">Action Name, eg Loading Files</param>
        /// <param name="type">New request type</param>
        /// <param name="max">Initial maximum count</param>
        /// <param name="initialBound">Initial bound scaling for children items</param>
        public ProgressItem(string name, ProgressType type, int max, double initialBound, IProgressVisualisation visualisation)
            : this(name, type, max, initialBound, null, visualisation)
        {
        }

        /// <summary>
        /// Create new progress item as child of the supplied parent.
        /// </summary>
        /// <param name="name">Action Name, eg Loading Files</param>
        /// <param name="type">New request type</param>
        /// <param name="max">Initial maximum count</param>
        /// <param name="parent">Parent progress item</param>
        public ProgressItem(string name, ProgressType type, int max, ProgressItem parent)
            : this(name, type, max, 1, parent, null)
        {
        }

       
        private ProgressItem(string name, ProgressType type, int max, 
                             double initialBound, ProgressItem parent, 
                             IProgressVisualisation visualisation)
        {
            this.name = name;
            this.type = type;
            // Assigned through the Max setter, so the range check above applies here.
            this.Max = max;
            this.bound = initialBound;
            this.absBound = initialBound;
            this.oldPercent = 0;
            this.parent = parent;
            this.visualisation = visualisation;

            // A root needs a visualisation and a child needs a parent; passing both is rejected.
            if (parent != null && visualisation != null)
                throw new ArgumentException("no visualisation or no parent specified", "visualisation, parent");
        }

        /// <summary>
        /// Closes and cleans up this progress item.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Message notifier.
        /// Progress state is not updated.
        /// </summary>
        public void Message(string message)
        {
            OnProgress(message);
        }

        /// <summary>
        /// Message notifier with string.Format.
        /// Progress state is not updated.
        /// </summary>
        public void Message(string format, params object[] args)
        {
            OnProgress(string.Format(format, args));
        }

        /// <summary>
        /// Finishes this item.
        /// To be used for a forced cleanup.
        /// </summary>
        public void Finish()
        {
            // Jumping to max makes OnProgress run its completion step.
            count = max;
            Message(" ");
        }

        /// <summary>
        /// Increase progress one count and notify visualisation.
        /// </summary>
        public void Increase()
        {
            count++;
        }

        /// <summary>
        /// Increase progress one count and notify visualisation.
        /// </summary>
        public void Increase(string message)
        {
            count++;
            Message(message);
        }

        /// <summary>
        /// Increase progress one count and notify visualisation with string.Format text.
        /// </summary>
        public void Increase(string format, params object[] args)
        {
            count++;
            Message(format, args);
        }

        /// <summary>
        /// Increase progress some counts and notify visualisation with string.Format text.
        /// </summary>
        public void Increase(int increase, string format, params object[] args)
        {
            // increase is not checked; a negative value lowers the count, and Percent caps any
            // overshoot at 1.
            count += increase;
            Message(format, args);
        }

        #region IProgressWorker: a worker's percentages set Count as that share of Max

        bool IProgressWorker.CancellationPending { get { return Cancelled; } }

        void IProgressWorker.ReportProgress(int percentProgress, object detail)
        {
            // Multiplied in long so percent times max cannot overflow int before the division. For
            // example, 50 percent of max 7 gives 3, truncated.
            count = (int)((long)percentProgress * max / 100);
            Message(detail == null ? null : detail.ToString());
        }

        void IProgressWorker.ReportProgress(int percentProgress) { ((IProgressWorker)this).ReportProgress(percentProgress, null); }

        /// <summary>
        /// The count stays as it is; only the text is passed on.
        /// </summary>
        void IProgressWorker.ReportProgress(object detail) { Message(detail == null ? null : detail.ToString()); }

        /// <summary>
        /// The footer text is sent as an ordinary message.
        /// </summary>
        void IProgressWorker.SetFooter(string footerText) { Message(footerText); }

        #endregion

        /// <summary>
        /// Starts a new segment. Progress so far is frozen in oldPercent, the segment spans
        /// newBound minus the old absolute bound, and counting restarts at 0 of newMax. newBound
        /// may not fall below the current absolute bound.
        /// </summary>
        public void SetNewBound(double newBound, int newMax)
        {
            if (newBound < absBound)
                throw new ArgumentException("new bound can´t be below existing bound", "newBound");

            if (newMax < 1)
                throw new ArgumentException("new max value must be greater than zero", "newMax");

            if (Percent < bound)
                throw new InvalidOperationException("can´t set new bound because old bound is not reached yet!");

            oldPercent = Percent;

            bound = newBound - absBound;
            absBound = newBound;
            max = newMax;
            count = 0;
        }

        /// <summary>
        /// Indicates the hierarchy and position of this item.
        /// </summary>
        public override string ToString()
        {
            // Ancestors come first, root leftmost, e.g. "Load (2/5), Files (1/3)".
            string s = "";
            if (parent != null)
                s = parent.ToString() + ", ";

            s += string.Format("{0} ({1}/{2})", name, count, max);
            
            return s;
        }
    }
}
