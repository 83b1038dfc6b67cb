/*
 * Implements a designer node that counts integers inside a configurable range. Validating group A
 * copies the property values into runtime fields. The Forward, Backward and Reset methods, and
 * autorun during group Z validation, then move the value using those copies. Every change goes
 * through Add or Sub, which orient the step toward RangeEnd, then Sum, which wraps or clamps, then
 * SetValue, which clamps again, raises StartReached or EndReached and invalidates group Z.
 * ValidateComponent2 adds group z to its result whenever the value differs from the previous pass,
 * and the methods use stale bounds until group A has been validated.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;

using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Designer.Shared;

namespace Zalrafen.Basics
{
    [MetaData()]
    public class LogicCounter : VComponent, IValueGenerator, IManagedCategories
    {
        #region Constructor

        public LogicCounter(VSite site, string name)
            : base(site, name)
        {
            // _Value lives in group z, which ValidateComponent2 adds to its result when the count
            // changes; the settings use A | Z, the same groups InputGroups declares.
            _Value = new VInt32(BGroup.z, this, 0);
            _RangeStart = new VInt32(BGroup.A | BGroup.Z, this, 0);
            _RangeEnd = new VInt32(BGroup.A | BGroup.Z, this, 9);
            _Step = new VInt32(BGroup.A | BGroup.Z, this, 1);
            // With these defaults the counter covers 0..9 inclusive, steps by 1 and clamps instead
            // of wrapping.
            _RangeEndExcl = new VBoolean(BGroup.A | BGroup.Z, this, false);
            _RangeLoop = new VBoolean(BGroup.A | BGroup.Z, this, false);

            _Interval = new VInt32(BGroup.A | BGroup.Z, this, 1);
            _Progress = new VInt32(BGroup.A | BGroup.Z, this, (int)ProgressMode.FrameBased);
            _UseEventArguments = new VBoolean(BGroup.A, this, false);

            // Each method wrapper pairs a display name with the private handler it runs, so
            // Forward runs Method_Increase.
            _Increase = new VStaticMethod(BGroup.Z, this, "Forward", "Method_Increase");
            _Decrease = new VStaticMethod(BGroup.Z, this, "Backward", "Method_Decrease");
            _Reset = new VStaticMethod(BGroup.Z, this, "Reset", "Method_Reset");
            _Autorun = new VStaticMethod(BGroup.Z, this, "Autorun", "Method_Autorun");
            _StartReached = new VStaticEvent(BGroup.z, this, "StartReached", "Events", Kernel.MetaData.Nodes.LogicCounter_Event_StartReached_Tooltip, "*");
            _EndReached = new VStaticEvent(BGroup.z, this, "EndReached", "Events", Kernel.MetaData.Nodes.LogicCounter_Event_EndReached_Tooltip, "*");
            _Overrun = new VStaticEvent(BGroup.z, this, "Overrun", "Events", Kernel.MetaData.Nodes.LogicCounter_Event_Overrun_Tooltip, "*");
            _Underrun = new VStaticEvent(BGroup.z, this, "Underrun", "Events", Kernel.MetaData.Nodes.LogicCounter_Event_Underrun_Tooltip, "*");

        }
        #endregion

        #region IValueGenerator Members

        /// <summary>
        /// FrameBased advances after a number of validation round trips, while TimeBased multiplies
        /// the step by how far the renderer's cluster frame counter has moved.
        /// </summary>
        public enum ProgressMode
        {
            FrameBased,
            TimeBased
        }

        /// <summary>
        /// Read-only and bindable only as a source; it changes only through the counter methods and
        /// autorun.
        /// </summary>
        [VCategoryAttribute("Value")]
        [VBindable(VBindableSupport.Source)]
        public int Value { get { return _Value.Value; } }

        #endregion

        #region Properties

        
        [VCategoryAttribute("Range"), DefaultValue(0)]
        [Sort(1, 0)]
        [VBindable]
        public int RangeStart { get { return _RangeStart.Value; } set { _RangeStart.SetValue(value); } }


        [VCategoryAttribute("Range"), DefaultValue(9)]
        [Sort(2, 0)]
        [VBindable]
        public int RangeEnd { get { return _RangeEnd.Value; } set { _RangeEnd.SetValue(value); } }

        /// <summary>
        /// ValidateComponent2 also raises the cached step to at least 1, so a bound value of 0 or
        /// less behaves as 1.
        /// </summary>
        [VCategoryAttribute("Range"), DefaultValue(1)]
        [Sort(2, 0)]
        [VBindable]
        [MinMax(1)]
        public int Step { get { return _Step.Value; } set { _Step.SetValue(value); } }

        [VCategoryAttribute("Autorun"), DefaultValue(1)]
        [Sort(1, 0)]
        [VBindable]
        [MinMax(1)]
        public int Interval { get { return _Interval.Value; } set { _Interval.SetValue(value); } }

        /// <summary>
        /// When set, the end moves one place toward the start: 0..9 becomes 0..8, and 9..0 becomes
        /// 9..1.
        /// </summary>
        [VCategoryAttribute("Range"), DefaultValue(false)]
        [Sort(4, 0)]
        [VBindable]
        public bool RangeEndExcl { get { return _RangeEndExcl.Value; } set { _RangeEndExcl.SetValue(value); } }

        /// <summary>
        /// When set, going past either bound wraps around and raises Overrun or Underrun instead of
        /// clamping.
        /// </summary>
        [VCategoryAttribute("Range"), DefaultValue(false)]
        [Sort(5, 0)]
        public bool RangeLoop { get { return _RangeLoop.Value; } set { _RangeLoop.SetValue(value); } }



        #endregion

        #region Serialization

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            // Deserialize reads the same version and the same field order, so the two lists must
            // be changed together.
            serializer.WriteVersion(5);

            serializer.Write(_Value);
            serializer.Write(_RangeStart);
            serializer.Write(_RangeEnd);
            serializer.Write(_RangeLoop);
            serializer.Write(_Reset);
            serializer.Write(_Increase);
            serializer.Write(_Decrease);
            serializer.Write(_StartReached);
            serializer.Write(_EndReached);
            serializer.Write(_Overrun);
            serializer.Write(_Underrun);
            serializer.Write(_RangeEndExcl);
            serializer.Write(_Step);
            serializer.Write(_Autorun);
            serializer.Write(_Interval);
            serializer.Write(_Progress);
            serializer.Write(_UseEventArguments);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(5);

            // Each object is cast to the type expected at its position, so a stream in a different
            // order fails to cast or fills same-typed fields with the wrong values.
            _Value = (VInt32)deserializer.ReadObject();
            _RangeStart = (VInt32)deserializer.ReadObject();
            _RangeEnd = (VInt32)deserializer.ReadObject();
            _RangeLoop = (VBoolean)deserializer.ReadObject();
            _Reset = (VStaticMethod)deserializer.ReadObject();
            _Increase = (VStaticMethod)deserializer.ReadObject();
            _Decrease = (VStaticMethod)deserializer.ReadObject();
            _StartReached = (VStaticEvent)deserializer.ReadObject();
            _EndReached = (VStaticEvent)deserializer.ReadObject();
            _Overrun = (VStaticEvent)deserializer.ReadObject();
            _Underrun = (VStaticEvent)deserializer.ReadObject();
            _RangeEndExcl = (VBoolean)deserializer.ReadObject();
            _Step = (VInt32)deserializer.ReadObject();
            _Autorun = (VStaticMethod)deserializer.ReadObject();
            _Interval = (VInt32)deserializer.ReadObject();
            _Progress = (VInt32)deserializer.ReadObject();
            _UseEventArguments = (VBoolean)deserializer.ReadObject();
        }
        #endregion

        #region Read/Write Members

        protected VInt32 _Value, _RangeStart, _RangeEnd, _Step, _Interval;
        protected VBoolean _RangeEndExcl, _RangeLoop;
        private VStaticMethod _Reset, _Autorun, _Increase, _Decrease;
        private VStaticEvent _StartReached, _EndReached, _Overrun, _Underrun;
        protected VInt32 _Progress;
        protected VBoolean _UseEventArguments;


        #endregion
        #region Runtime Members

        /// <summary>
        /// Runtime copies are not serialized; group A validation refreshes them, and the counter
        /// methods read only these copies.
        /// </summary>
        bool loop;
        int start, end, step, interval, min, max;
        bool endSmallerStart, useEventArgs, running;
        /// <summary>
        /// lastValue starts at int.MinValue so the first validation normally reports group z, and
        /// intervalDec counts down the passes left before the next autorun step.
        /// </summary>
        int lastValue = int.MinValue, intervalDec;
        /// <summary>
        /// Compared with renderer.RoundTrip so autorun advances at most once per round trip, even
        /// when group Z is validated several times.
        /// </summary>
        uint lastRoundTrip;
        /// <summary>
        /// ulong.MaxValue marks that the frame counter has not been sampled since Autorun started.
        /// </summary>
        UInt64 lastFrameCount;

        #endregion

        protected override BGroup InputGroups
        {
            get { return BGroup.A | BGroup.Z; }
        }

        #region Methods
        [VCategoryAttribute("Count")]
        [ManagedIcon("AppIcons.Misc.Reset")]
        private void Method_Reset(object sender, EventArgs e)
        {
            // Reset always stops autorun. With UseEventArguments, an Int32 argument replaces start
            // and is clamped into [min, max]: range 0..9 with argument 15 gives 9.
            running = false;

            if (useEventArgs)
            {
                int val = start;
                if (e is VEventArgsInt32)
                    val = ((VEventArgsInt32)e).Arg;

                if (val > max)
                    val = max;
                else if (val < min)
                    val = min;

                SetValue(val);
            }
            else
                SetValue(start);

        }

        [VCategoryAttribute("Autorun")]
        [ManagedIcon("AppIcons.AnimationEditor.ArrowRight")]
        private void Method_Autorun(object sender, EventArgs e)
        {
            // Autorun begins from Reset's result, waits a full interval before its first step and
            // makes TimeBased mode resample the frame counter.
            Method_Reset(sender, e);

            running = true;
            intervalDec = Math.Max(interval, 1);
            lastFrameCount = ulong.MaxValue;
        }

        [VCategoryAttribute("Count")]
        [ManagedIcon("AppIcons.CustomModelEditor.Add")]
        private void Method_Increase(object sender, EventArgs e)
        {
            // With UseEventArguments an Int32 argument replaces step and is not raised to 1, so a
            // negative argument moves the counter backward; any other argument falls back to step.
            if (useEventArgs)
            {
                int val = step;
                if (e is VEventArgsInt32)
                    val = ((VEventArgsInt32)e).Arg;
                Add(val);
            }
            else
                Add(step);
        }
        [VCategoryAttribute("Count")]
        [ManagedIcon("AppIcons.CustomModelEditor.Remove")]
        private void Method_Decrease(object sender, EventArgs e)
        {
            if (useEventArgs)
            {
                // Same rules as Method_Increase, applied through Sub.
                int val = step;
                if (e is VEventArgsInt32)
                    val = ((VEventArgsInt32)e).Arg;

                Sub(val);
            }
            else
                Sub(step);
        }

        #endregion

        [VCategoryAttribute("Autorun")]
        [DefaultValue(ProgressMode.FrameBased)]
        [Sort(2, 0)]
        public ProgressMode Progress
        {
            // Stored as an int in _Progress so it can be serialized and bound like the other
            // values.
            get { return (ProgressMode)_Progress.Value; }
            set { _Progress.SetValue((int)value); }
        }

        [VCategoryAttribute("Count"), DefaultValue(false)]
        public bool UseEventArguments
        {
            get { return _UseEventArguments.Value; }
            set { _UseEventArguments.SetValue(value); }
        }

        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.A) != 0)
            {
                // Group A: cache the settings, orient the range and recompute the bounds that
                // every later step uses.
                loop = _RangeLoop.Value;
                start = _RangeStart.Value;
                end = _RangeEnd.Value;
                step = Math.Max(_Step.Value, 1);
                useEventArgs = _UseEventArguments.Value;

                // A reversed range flips the sign in Add and Sub, so Forward always moves from
                // start toward end.
                if (end < start)
                {
                    endSmallerStart = true;
                }
                else
                {
                    endSmallerStart = false;
                }

                interval = Math.Max(_Interval.Value, 1);

                // Exclusion moves the end toward the start, and min and max are then taken from
                // the adjusted end.
                if (_RangeEndExcl.Value)
                {
                    if (!endSmallerStart)
                        end--;
                    else
                        end++;
                }
                min = Math.Min(start, end);
                max = Math.Max(start, end);
                // Re-applies the current value so it is clamped into any new bounds; this can
                // raise StartReached or EndReached.
                SetValue(_Value.Value);
            }

            if ((groups & BGroup.Z) != 0)
            {
                if (running && lastRoundTrip != renderer.RoundTrip)
                {
                    if (_Progress.Value == (int)ProgressMode.FrameBased)
                    {
                        // With interval 3 a step happens on every third new round trip. If the
                        // value does not change, a non-looping counter is pinned at its end and
                        // autorun stops.
                        if (--intervalDec <= 0)
                        {
                            intervalDec = Math.Max(interval, 1);
                            int oldVal = _Value.Value;
                            Add(step);
                            if (oldVal == _Value.Value)
                                running = false;
                        }
                    }
                    else
                    {
                        UInt64 frameCounter = renderer.ClusterFrameCounter;
                        // The first pass after Autorun only records the counter, so no frames are
                        // counted from before the start.
                        if (lastFrameCount.Equals(ulong.MaxValue)) lastFrameCount = frameCounter;

                        // With step 2 and the counter moving from 100 to 103, Add(6) is applied.
                        // Because lastFrameCount is updated on every pass, the multiplier counts
                        // frames since the previous pass.
                        if (--intervalDec <= 0 && frameCounter > lastFrameCount)
                        {
                            intervalDec = Math.Max(interval, 1);
                            int oldVal = _Value.Value;
                            Add(step * (int)(frameCounter - lastFrameCount));
                            if (oldVal == _Value.Value)
                                running = false;
                        }

                        lastFrameCount = frameCounter;
                    }
                }

                lastRoundTrip = renderer.RoundTrip;
            }

            // Reports group z only when the value changed since the last validation, whatever
            // caused the change.
            if (lastValue != _Value.Value)
            {
                lastValue = _Value.Value;
                groups |= BGroup.z;
            }

            return groups;
        }


        private void Add(int arg)
        {
            // With start 9 and end 0, Add(1) becomes Sum(-1), moving toward the end.
            if (endSmallerStart) arg = -arg;
            Sum(arg);
        }

        private void Sub(int arg)
        {
            if (endSmallerStart) arg = -arg;
            Sum(-arg);
        }


        private void Sum(int arg)
        {
            int val = _Value.Value;

            int n_val = val + arg;
            // Values inside [min, max] are stored directly; only out-of-range results wrap or
            // clamp.
            if (min <= n_val && n_val <= max)
            {
                SetValue(n_val);
            }
            else
            {
                if (loop)
                {
                    // diff is the count of values in the range. For 0..9, 8 + 3 = 11 wraps to 11 -
                    // 10 = 1.
                    int diff = max - min + 1;
                    if (n_val < min)
                    {
                        while (n_val < min) n_val += diff;
                        // Falling below min passes the start of an ascending range but the end of
                        // a descending one, so the event choice depends on direction.
                        if (!endSmallerStart)
                            _Underrun.EnqueueFire(EventArgs.Empty);
                        else
                            _Overrun.EnqueueFire(EventArgs.Empty);
                    }
                    else
                    {
                        while (n_val > max) n_val -= diff;
                        if (endSmallerStart)
                            _Underrun.EnqueueFire(EventArgs.Empty);
                        else
                            _Overrun.EnqueueFire(EventArgs.Empty);
                    }

                    SetValue(n_val);
                }
                else
                {
                    // Without looping, SetValue clamps to the bound and neither Overrun nor
                    // Underrun is raised.
                    SetValue(n_val);
                }
            }
        }

        private void SetValue(int value)
        {
            // A final clamp, so Reset, Sum and the re-apply in ValidateComponent2 all keep the
            // value within [min, max].
            if (value < min) value = min;
            else if (value > max) value = max;

            // Events fire only when _Value.SetValue returns true. The checks use the adjusted end,
            // and both events fire when start equals end.
            if (_Value.SetValue(value))
            {
                if (value == start)
                    _StartReached.EnqueueFire(EventArgs.Empty);
                if (value == end)
                    _EndReached.EnqueueFire(EventArgs.Empty);

                // Marks group Z invalid, so the Z block of ValidateComponent2 runs again and can
                // report the change through group z.
                Invalidate(BGroup.Z);
            }
        }

        public bool CanSort
        {
            get { return true; }
        }

        [Localizable(false)]
        static string[] COLLAPSED = { "Autorun" };
        /// <summary>
        /// The editor starts with the Autorun category collapsed; the same static array is returned
        /// on every call.
        /// </summary>
        public string[] GetDefaultCollapsed()
        {
            return COLLAPSED;
        }

        [Localizable(false)]
        static string[] SORTED = { "Count", "Range", "Autorun" };
        /// <summary>
        /// Orders the property categories as Count, Range, then Autorun; the same static array is
        /// returned on every call.
        /// </summary>
        public string[] GetSortedCats()
        {
            return SORTED;
        }

    }
}
