/*
 * Produces a float that moves between Min and Max over a repeating or triggered cycle. When the
 * Constant group changes, ValidateComponent2 copies the bound inputs into double fields and resets
 * the timing state if Mode changed. It then calls GenerateValue for the ValueGenerator group.
 * GenerateValue turns time into a cycle fraction tc and a cycle count according to the mode, then
 * shapes tc with the chosen function into the output. It reports BGroup.A when the output changes
 * and queues OnRepeat when the count changes. Nudge and Reset drive the OneShot and Infinite modes
 * through the shared oneShot state.
 */
using System;
using System.ComponentModel;

using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Gfx;

namespace Zalrafen.Basics
{
    [Serializable()]
    [ClassIcon("Icons.Mover.png", "Zalrafen.Nodes.Design")]
    [Sort(10)]
    [VToolBoxItem("Mover", "Mover*", "Icons.Mover.png", "Zalrafen.Nodes.Design")]
    [Category("Animation")]
    public class Mover : VComponent, IValueGenerator
    {
        /// <summary>
        /// Queued each time GenerateValue sees the cycle count differ from the previous one.
        /// </summary>
        private VStaticEvent _OnRepeat;
        /// <summary>
        /// Nudge and Reset are tied, by the method-name strings given in the constructor, to
        /// OneShotInvoke and ResetInvoke.
        /// </summary>
        private VStaticMethod _Nudge;
        private VStaticMethod _Reset;

        private VInt32 _Mode;
        private VSingle _Duration;
        private VSingle _Offset;

        private VInt32 _Function;
        private VBoolean _Swing;
        private VSingle _Min;
        private VSingle _Max;

        private VSingle _Value;

        [Category("Control")]
        private void OneShotInvoke(object sender, EventArgs e)
        {
            // Ignored until a Constant validation has set mode, and in Absolute or Relative mode a
            // nudge has no effect. State 0 asks the next GenerateValue to restart the cycle from
            // zero, and invalidating ValueGenerator makes that run happen.
            if (valuesOk)
            {
                if (mode == MoverMode.OneShot || mode == MoverMode.Infinite)
                {
                    oneShot = 0;
                    Invalidate(BGroup.ValueGenerator);
                }
            }
        }

        [Category("Control")]
        private void ResetInvoke(object sender, EventArgs e)
        {
            if (valuesOk)
            {
                if (mode == MoverMode.OneShot || mode == MoverMode.Infinite)
                {
                    // State -1 makes GenerateValue hold the output at tc 0 until the next nudge.
                    // The cycle count stays the same, so no OnRepeat fires.
                    oneShot = -1;
                    Invalidate(BGroup.ValueGenerator);
                }
            }
        }

        public Mover(VSite site, string name)
            : base(site, name)
        {
            // Every input joins both Constant and ValueGenerator, so a single edit re-caches the
            // fields and regenerates the value in the same validation.
            _Mode = new VInt32(BGroup.Constant | BGroup.ValueGenerator, this, (int)MoverMode.Absolute);
            _Duration = new VSingle(BGroup.Constant | BGroup.ValueGenerator, this, 1.0f);
            _Offset = new VSingle(BGroup.Constant | BGroup.ValueGenerator, this, 0);
            
            _Swing = new VBoolean(BGroup.Constant | BGroup.ValueGenerator, this, true);
            _Function = new VInt32(BGroup.Constant | BGroup.ValueGenerator, this, (int)MoveFunction.Linear);
            _Min = new VSingle(BGroup.Constant | BGroup.ValueGenerator, this, -1.0f);
            _Max = new VSingle(BGroup.Constant | BGroup.ValueGenerator, this, 1.0f);

            _Value = new VSingle(BGroup.A, this, (float)0);

            _OnRepeat = new VStaticEvent(BGroup.Events, this, "OnRepeat", "Events", "Occurs if after one period");
            _Nudge = new VStaticMethod(BGroup.ValueGenerator, this, "Nudge", "OneShotInvoke");
            _Reset = new VStaticMethod(BGroup.ValueGenerator, this, "Reset", "ResetInvoke");

            _Min.Favored = true;
            _Max.Favored = true;

            // Mixing the clock ticks with the hash code means movers created in the same tick
            // usually draw different random sequences.
            rdm = new Random((int)DateTime.Now.Ticks ^ this.GetHashCode());
        }

        public override VSourceType SourceType { get { return VSourceType.Component; } }
        protected override BGroup InputGroups { get { return BGroup.Constant | BGroup.ValueGenerator; } }


        #region Enums
        /// <summary>
        /// No member has the value 0, so the zero-initialized mode field differs from every mode.
        /// The first Constant validation therefore always runs the mode-change branch.
        /// </summary>
        public enum MoverMode
        {
            Absolute = 1,
            Relative = 2,
            OneShot = 3,
            Infinite = 4,
        };


        /// <summary>
        /// Only Linear, Sine and Cosine depend on Swing; Alternate and Random ignore it.
        /// </summary>
        public enum MoveFunction
        {
            Linear,
            Sine,
            Cosine,
            Alternate,
            Random,
        };
        #endregion // Enums

        [VBindable]
        [Category("Speed")]
        [DefaultValue(MoverMode.Absolute)]
        public MoverMode Mode
        {
            get { return (MoverMode)_Mode.Value; }
            set { _Mode.SetValue((int)value); }
        }

        [VBindable]
        [MinMax(0.0f)]
        [DefaultValue(1.0f)]
        [Category("Speed")]
        public float Duration
        {
            get { return _Duration.Value; }
            set { _Duration.SetValue(value); }
        }

        [VBindable]
        [Category("Speed")]
        [DefaultValue(0.0f)]
        public float Offset
        {
            get { return _Offset.Value; }
            set { _Offset.SetValue(value); }
        }


        [VBindable]
        [DefaultValue(MoveFunction.Linear)]
        [Category("Range")]
        [Sort(10)]
        public MoveFunction Function
        {
            get { return (MoveFunction)_Function.Value; }
            set { _Function.SetValue((int)value); }
        }
        
        [VBindable]
        [Category("Range")]
        [Sort(15)]
        [DefaultValue(true)]
        public bool Swing
        {
            get { return _Swing.Value; }
            set { _Swing.SetValue(value); }
        }

        [VBindable]
        [DefaultValue(-1.0f)]
        [Category("Range")]
        [Sort(20)]
        public float Min
        {
            get { return _Min.Value; }
            set { _Min.SetValue(value); }
        }

        [Category("Range")]
        [DefaultValue(1.0f)]
        [VBindable]
        [Sort(30)]
        public float Max
        {
            get { return _Max.Value; }
            set { _Max.SetValue(value); }
        }



        [VBindable(VBindableSupport.Get)]
        [Category("Value")]
        public float Value
        {
            get { return _Value.Value; }
        }


        protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Serialize(serializer, context);

            // Version 2 adds the Reset method after Nudge, and Deserialize reads the objects back
            // in exactly this order.
            serializer.WriteVersion(2);

            serializer.Write(_Mode);
            serializer.Write(_Duration);
            serializer.Write(_Offset);
            
            serializer.Write(_Swing);
            serializer.Write(_Function);
            serializer.Write(_Min);
            serializer.Write(_Max);

            serializer.Write(_Value);

            serializer.Write(_OnRepeat);
            serializer.Write(_Nudge);
            serializer.Write(_Reset);
        }

        protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            short version = deserializer.ReadVersion(2);

            _Mode = (VInt32)deserializer.ReadObject();
            _Duration = (VSingle)deserializer.ReadObject();
            _Offset = (VSingle)deserializer.ReadObject();

            _Swing = (VBoolean)deserializer.ReadObject();
            _Function = (VInt32)deserializer.ReadObject();
            _Min = (VSingle)deserializer.ReadObject();
            _Max = (VSingle)deserializer.ReadObject();
            _Value = (VSingle)deserializer.ReadObject();

            _OnRepeat = (VStaticEvent)deserializer.ReadObject();
            _Nudge = (VStaticMethod)deserializer.ReadObject();

            // Version 1 streams end after Nudge, so _Reset stays null here and OnDeserialization
            // creates it.
            if (version >= 2)
                _Reset = (VStaticMethod)deserializer.ReadObject();

            // The random generator is not stored in the stream, so a fresh seed is drawn on every
            // load.
            rdm = new Random((int)DateTime.Now.Ticks ^ this.GetHashCode());
        }

        protected override void OnDeserialization(object sender)
        {
            base.OnDeserialization(sender);

            // Loaded inputs are reassigned to Constant and ValueGenerator whatever groups were
            // stored with them, which matches the constructor.
            _Mode.SetBGroup(BGroup.Constant | BGroup.ValueGenerator);
            _Duration.SetBGroup(BGroup.Constant | BGroup.ValueGenerator);
            _Offset.SetBGroup(BGroup.Constant | BGroup.ValueGenerator);

            _Swing.SetBGroup(BGroup.Constant | BGroup.ValueGenerator);
            _Function.SetBGroup(BGroup.Constant | BGroup.ValueGenerator);
            _Min.SetBGroup(BGroup.Constant | BGroup.ValueGenerator);
            _Max.SetBGroup(BGroup.Constant | BGroup.ValueGenerator);

            if (_Reset == null)
                _Reset = new VStaticMethod(BGroup.ValueGenerator, this, "Reset", "ResetInvoke");


            _Nudge.Name = "Nudge";
        }


        #region IValueGenerator Members

        private double duration;
        private double offset;
        private double min;
        private double max;
        private double range;
        private bool swing;
        private MoveFunction func;

        /// <summary>
        /// Cached copy of Mode; comparing it with the bound value is how mode changes are detected.
        /// </summary>
        private MoverMode mode;

        private bool valuesOk;


        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.Constant) != 0)
            {
                duration = _Duration.Value;
                offset = _Offset.Value;
                min = _Min.Value;
                max = _Max.Value;
                range = max - min;
                swing = _Swing.Value;
                func = (MoveFunction)_Function.Value;

                // On a mode change the relative clock restarts and oneShot becomes 2. OneShot and
                // Infinite therefore start idle, holding the end of a cycle, until nudged.
                MoverMode newMode = (MoverMode)_Mode.Value;
                if (mode != newMode)
                {
                    lastTime = VRenderer.RendererUpTime;
                    relTime = 0;
                    mode = newMode;
                    oneShot = 2;
                }

                valuesOk = true;
            }

            if ((groups & BGroup.ValueGenerator) != 0)
                GenerateValue(renderer, ref groups);

            return groups;
        }

        /// <summary>
        /// Cycle count from the previous GenerateValue; OnRepeat fires when the new count differs
        /// from it.
        /// </summary>
        private double lastPeriod = 0;

        /// <summary>
        /// Uptime at the end of the previous GenerateValue call. Relative mode and running one-shot
        /// cycles add the time elapsed since then.
        /// </summary>
        private double lastTime;
        private double relTime;

        private System.Random rdm = null;
        /// <summary>
        /// While set, the next Random evaluation draws a new lastValue, which then holds for the
        /// rest of the cycle.
        /// </summary>
        private bool newRdmValue = false;
        private double lastValue = 0;

        /// <summary>
        /// One-shot state: -1 is reset and holding at the start, 0 is a restart request, 1 is
        /// running, and 2 is finished and holding at the end.
        /// </summary>
        private int oneShot;

        public void GenerateValue(Zalrafen.Kernel.Gfx.VRenderer renderer, ref BGroup groups)
        {
            if (valuesOk)
            {
                // When duration is zero or negative nothing below runs, so Value and the OnRepeat
                // state stay unchanged.
                double outv = min;

                if (duration > 0.0)
                {
                    double period = 0;
                    double tc = 0;
                    switch (mode)
                    {
                        case MoverMode.Absolute:
                            double t = VRenderer.RendererUpTime;

                            t += offset;
                            // Worked case: duration 2, uptime 7 and offset 0.5 give t 7.5, so
                            // period is 3 and tc is 0.75.
                            double tsection = t % duration;

                            period = Math.Floor(t / duration);

                            tc = tsection / duration;

                            break;

                        case MoverMode.Relative:
                            // Relative time advances by the elapsed time divided by duration, so
                            // editing Duration changes the speed while the accumulated phase
                            // carries on. Example: with duration 2, half a second elapsed adds
                            // 0.25.
                            relTime += (VRenderer.RendererUpTime - lastTime) / duration;

                            period = Math.Floor(relTime);

                            tc = relTime - period;

                            break;

                        case MoverMode.OneShot:
                        case MoverMode.Infinite:
                            if (oneShot == -1)
                            {
                                relTime = 0;
                                tc = 0;
                                period = lastPeriod;
                                break;
                            }

                            if (oneShot == 0)
                            {
                                relTime = 0;
                                // Setting lastTime to now makes the first running frame measure
                                // from the nudge. lastPerc -1 together with newRdmValue makes
                                // Random draw a fresh value for the new cycle.
                                lastTime = VRenderer.RendererUpTime;
                                oneShot = 1;
                                newRdmValue = true;
                                lastPerc = -1;
                            }

                            if (oneShot == 1)
                            {
                                relTime += (VRenderer.RendererUpTime - lastTime) / duration;
                                if (relTime >= 1)
                                {
                                    // OneShot stops at tc 1 and counts one more cycle, which fires
                                    // OnRepeat once.
                                    if (mode == MoverMode.OneShot)
                                    {
                                        oneShot = 2;
                                        tc = 1;
                                        period = lastPeriod + 1;
                                    }
                                    else if (mode == MoverMode.Infinite)
                                    {
                                        // Infinite keeps the overshoot: a relTime of 1.1 becomes
                                        // 0.1 and the cycle restarts from there. A fresh random
                                        // value is drawn for the new cycle.
                                        relTime--;
                                        tc = relTime;
                                        period = lastPeriod + 1;

                                        lastTime = VRenderer.RendererUpTime;
                                        oneShot = 1;

                                        newRdmValue = true;
                                        lastPerc = -1;
                                    }
                                }
                                else
                                {
                                    tc = relTime;
                                    period = lastPeriod;
                                }
                            }
                            else
                            {
                                // Reached in state 2, so a finished one-shot holds at tc 1 and
                                // fires no further OnRepeat.
                                period = lastPeriod;
                                tc = 1;
                            }

                            break;
                    }


                    switch (func)
                    {
                        // Worked case with min -1 and max 1 (range 2). With swing, tc 0.25 gives
                        // (1 - 0.5) * 2 - 1 = 0, reaching max at tc 0.5 and returning to min at 1.
                        // Without swing, tc 0.25 gives -0.5.
                        case MoveFunction.Linear:
                            if (swing)
                                outv = (1 - System.Math.Abs(tc - 0.5f) * 2) * (double)range + min;
                            else
                                outv = (double)tc * range + min;
                            break;

                        case MoveFunction.Sine:
                            // Swing sine starts at the midpoint, peaks at max at tc 0.25 and
                            // bottoms out at min at tc 0.75. Without swing it rises from min to
                            // max at tc 0.5 and falls back.
                            if (swing)
                                outv = (System.Math.Sin(System.Math.PI * 2.0 * (double)tc) + 1) / 2 * range + min;
                            else
                                outv = System.Math.Sin(System.Math.PI * (double)tc) * range + min;
                            break;

                        case MoveFunction.Cosine:
                            // Both cosine forms start at max. The swing form reaches min at tc 0.5
                            // and returns, while the other reaches min only at tc 1.
                            if (swing)
                                outv = (System.Math.Cos(Math.PI * 2.0 * tc) + 1) / 2.0 * range + min;
                            else
                                outv = (System.Math.Cos(Math.PI * (double)tc) + 1) / 2 * range + min;
                            break;

                        case MoveFunction.Alternate:
                            // The first half of the cycle gives min and the second half gives max.
                            if (tc < 0.5f)
                                outv = min;
                            else
                                outv = max;
                            break;

                        case MoveFunction.Random:
                            // A new value is drawn uniformly between the smaller and the larger of
                            // Min and Max, so swapped bounds give the same range. A wrap is
                            // detected when tc drops below the previous frame's tc, which flags a
                            // draw on the next evaluation.
                            if (newRdmValue)
                            {
                                double start = min;

                                if (max < min)
                                    start = max;

                                lastValue = rdm.NextDouble() * System.Math.Abs(max - min) + start;
                                newRdmValue = false;
                            }
                            else
                            {
                                if (tc < lastPerc)
                                    newRdmValue = true;
                                lastPerc = tc;
                            }
                            outv = (double)lastValue;
                            break;
                    }

                    // The value is cast to float before SetValue, and SetValue's change result
                    // decides whether BGroup.A is reported.
                    if (_Value.SetValue((float)outv))
                        groups |= BGroup.A;

                    if (period != lastPeriod)
                    {
                        lastPeriod = period;

                        _OnRepeat.EnqueueFire(EventArgs.Empty);
                    }
                }
            }

            // Runs even when nothing was generated, so the next Relative or running one-shot step
            // measures only the time since this call.
            lastTime = VRenderer.RendererUpTime;
        }


        /// <summary>
        /// Previous tc seen by the Random function. The value -1 set on a restart ensures no wrap
        /// is detected on the first frame.
        /// </summary>
        private double lastPerc;

        #endregion
    }

}
