/*
 * Collects per-frame timings and other measures into named groups and draws them as a heads-up
 * overlay of coloured horizontal bars with text. Callers register groups with AddSet. Each frame
 * they then record values either directly with AddValue or by bracketing work with StartTimer and
 * StopTimer, where ContinueTimer adds further spans to the same value. They may call CumulateValue
 * to feed the averages, and finally call RenderAll. RenderAll batches the bars into an HLine,
 * draws labels through the info font, and once per second refreshes an average-and-FPS string. A
 * negative Active turns the recording, reset and render methods into no-ops.
 */
using System;
using System.Collections.Generic;
using System.Text;
using SlimDX.Direct3D9;
using SlimDX;
using System.Drawing;
using Zalrafen.Kernel.Animation;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Sys.Broadcast;
using Zalrafen.License;

namespace Zalrafen.Kernel.Tools
{
    public class PerforMeter
    {
        /// <summary>
        /// Only used to label text: the enum name is appended after each number, so None prints as
        /// "None".
        /// </summary>
        public enum PerfUnit
        {
            None = 0,
            ms = 1,
            Mb = 2,
            Gb = 3,
        }

        /// <summary>
        /// One bar of the overlay: a named group of measurements whose sum is compared to
        /// ReferenceValue, with the reference spanning ReferenceLength pixels.
        /// </summary>
        public class PerfSet
        {
            public static float BackLineWidth = 10.4f;
            private static float PerfLineWidth = 7.2f;

            private static Color BackLineColor = Color.FromArgb(55, 55, 55);
            private static Color BackLineColor2 = Color.Red;
            /// <summary>
            /// Clearing the top bit caps alpha at 127, so the opaque grey 0xFF373737 becomes
            /// 0x7F373737 and is drawn half transparent; BLC2 applies the same to red for the
            /// overflow part of a bar.
            /// </summary>
            public static int BLC = BackLineColor.ToArgb() & 0x7FFFFFFF;
            public static int BLC2 = BackLineColor2.ToArgb() & 0x7FFFFFFF;

            /// <summary>
            /// One named measurement: Value is the latest sample, Cumulated and the private count
            /// gather samples until ResetCumulation turns them into Average, and Continued makes
            /// the next AddValues add instead of replace.
            /// </summary>
            public class MeasuringSet
            {
                public double Value;
                public double Cumulated;
                public double Average;
                public Color Color;
                public bool Continued;

                private int cumulations;

                public MeasuringSet(double value, Color color)
                {
                    this.Value = value;
                    this.Color = color;
                    this.Cumulated = 0;
                    this.Average = 0;
                    this.Continued = false;
                    this.cumulations = 0;
                }

                /// <summary>
                /// Adds whatever Value was last recorded, so each call counts it again even if no
                /// new sample arrived.
                /// </summary>
                public void Cumulate()
                {
                    Cumulated += Value;
                    cumulations += 1;
                }

                public void ResetCumulation()
                {
                    // With no samples since the last reset the previous Average stays; samples 4,
                    // 5 and 6 give Cumulated 15 over 3 and Average 5.
                    if (cumulations > 0)
                        Average = Cumulated / cumulations;
                    Cumulated = 0;
                    cumulations = 0;
                }

                public void Reset()
                {
                    Value = 0;
                    Cumulated = 0;
                    Average = 0;
                    Color = Color.Empty;
                    Continued = false;
                    cumulations = 0;
                }
            }

            /// <summary>
            /// Reset sets this back to zero; otherwise it is only read through Index.
            /// </summary>
            private int valueIndex;
            /// <summary>
            /// Only sizes the dictionary and is reported by Count; more names than this can still
            /// be added.
            /// </summary>
            private int counters;
            private String setName;
            private PerfUnit perfUnit;
            private double referenceValue;
            private double referenceScaling;
            private double scalFactor;

            /// <summary>
            /// Keyed by measurement name; entries are created on first AddValues and never removed.
            /// </summary>
            private Dictionary<String, MeasuringSet> measuringSets;

            public String SetName { get { return setName; } }
            public PerfUnit PerformanceUnit { get { return perfUnit; } }
            public double ReferenceValue { get { return referenceValue; } set { referenceValue = value; } }
            public double ReferenceScaling { get { return referenceScaling; } set { referenceScaling = value; } }
            public double ScalingFactor { get { return scalFactor; } set { scalFactor = value; } }
            public int Count { get { return counters; } }
            public int Index { get { return valueIndex; } }
            /// <summary>
            /// Creates a set with a reference value of 1 and no set unit
            /// </summary>
            public PerfSet(String setName, int counter) : this(setName, 1, counter, PerfUnit.None) { }

            /// <param name="referenceValue">Any value. If set to 16.6 then each bar will describe the percentage that is taken in the context of 1/60th of a second.</param>
            public PerfSet(String setName, double referenceValue, int counters, PerfUnit perfUnit)
            {
                this.valueIndex = 0;
                this.counters = counters;
                this.setName = setName;
                this.referenceValue = referenceValue;
                this.referenceScaling = 1.0;
                this.perfUnit = perfUnit;
				this.scalFactor = 1.0;

                measuringSets = new Dictionary<string, MeasuringSet>(counters);
            }

            /// <summary>
            /// An existing entry is overwritten with the new value and colour unless it was marked
            /// continued; then the value is added, the existing colour kept, and the mark cleared,
            /// so one addition follows each MarkAsContinued. Always returns true.
            /// </summary>
            public bool AddValues(String name, double value, Color color)
            {
                MeasuringSet set;
                if (measuringSets.TryGetValue(name, out set))
                {
                    if (!set.Continued)
                    {
                        set.Value = value;
                        set.Color = color;
                    }
                    else // accumulate values
                    {
                        set.Value += value;
                        set.Continued = false;
                    }
                }
                else
                {
                    measuringSets.Add(name, new MeasuringSet(value, color));
                }
                return true;
            }

            /// <summary>
            /// Returns false when the name has no entry yet; the continuation then has no effect
            /// and the next AddValues simply creates the entry.
            /// </summary>
            public bool MarkAsContinued(String name)
            {
                MeasuringSet set;
                if (measuringSets.TryGetValue(name, out set))
                {
                    set.Continued = true;
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Only rewinds the index; recorded values, colours and averages stay until
            /// overwritten.
            /// </summary>
            public void Reset()
            {
                valueIndex = 0;
            }
            public void CumulateValues()
            {
                foreach (KeyValuePair<String, MeasuringSet> set in measuringSets)
                {
                    set.Value.Cumulate();
                }
            }
            public void ResetCumulation()
            {
                foreach (KeyValuePair<String, MeasuringSet> set in measuringSets)
                {
                    set.Value.ResetCumulation();
                }
            }

            /// <param name="useAverage">if true the average of the last measuring period is used</param>
            /// <param name="sum">summed value</param>
            public bool DoesValueSumExceedReference(bool useAverage, out double sum)
            {
                sum = 0;
                if (!useAverage)
                {
                    foreach (KeyValuePair<String, MeasuringSet> set in measuringSets)
                    {
                        sum += set.Value.Value;
                    }
                }
                else
                {
                    foreach (KeyValuePair<String, MeasuringSet> set in measuringSets)
                    {
                        sum += set.Value.Average;
                    }
                }
                // The test is strict, so a sum equal to the reference does not count as exceeded.
                // The sum is returned either way, which is how RenderAll gets totals for its
                // labels.
                if (sum > referenceValue)
                    return true;
                return false;
            }

            public override string ToString()
            {
                String ret = "";
                foreach (KeyValuePair<String, MeasuringSet> set in measuringSets)
                {
                    // Gives e.g. "V: 1.6ms C: 5.1ms " from the latest values, with a trailing
                    // space.
                    ret += String.Format("{0}: {1:0.0}{2} ", set.Key, set.Value.Value, perfUnit.ToString());
                }
                return ret;
            }

            public String ToString(bool average)
            {
                String ret = "";
                foreach (KeyValuePair<String, MeasuringSet> set in measuringSets)
                {
                    // Formats each entry's Average rather than its latest Value; RenderAll shows
                    // this string, refreshed once per second.
                    ret += String.Format("{0}: {1:0.0}{2} ", set.Key, set.Value.Average, perfUnit.ToString());
                }
                return ret;
            }

            /// <summary>
            /// Divisor applied to the bar when the sum overshoots; being a power of two, it moves
            /// the reference mark to a half, a quarter and so on of the bar.
            /// </summary>
            float exceedScaling = 1f;
            /// <summary>
            /// Seconds an enlarged scale is held before it may shrink, so the bar does not rescale
            /// every frame when the sum hovers around the reference.
            /// </summary>
            double refreshRate = 2.0;

            /// <summary>
            /// Timestamp of the last scale increase, i.e. the start of the hold period.
            /// </summary>
            ulong refreshNow;

            /// <summary>
            /// Draws the background strip, then each entry as a segment laid end to end from xPos,
            /// each as long as its share of the reference.
            /// </summary>
            internal void Render(HLine line, float xPos, float yPos, bool useAverage)
            {
                float barWidth = PerforMeter.ReferenceLength;

                double val;
                bool exceeded = DoesValueSumExceedReference(useAverage, out val);

                double elapsedTime = PerformanceTimerHard.GetElapsed(refreshNow);

                // Without overshoot the full-width grey background returns only once the hold has
                // run out; inside the hold the previous scale and its red part are kept.
                if (!exceeded && elapsedTime > refreshRate)
                {
                    line.AddLine(new HLine.HLineParams(xPos, yPos, barWidth, BackLineWidth, BLC ));
                    exceedScaling = 1;
                }
                else
                {
                    if (exceeded)
                    {
                        // Example: sum 25 against reference 16.6 is a ratio of about 1.51 and
                        // gives scale 2. The grey part is then 120 of 240 pixels, the rest is red,
                        // and the 25 total fills about 181 pixels.
                        float newScal = GetNextDual((float)(val / referenceValue));
                        // A larger scale is taken at once and restarts the hold; a smaller one is
                        // accepted only after the hold expires.
                        if (newScal > exceedScaling)
                        {
                            exceedScaling = newScal;
                            refreshNow = PerformanceTimerHard.Now;
                        }
                        else if (elapsedTime > refreshRate)
                        {
                            exceedScaling = newScal;
                        }
                    }
                    // Grey marks the reference span, red the overflow room beyond it.
                    line.AddLine(new HLine.HLineParams(xPos, yPos, barWidth / exceedScaling, BackLineWidth, BLC));
                    line.AddLine(new HLine.HLineParams(xPos + barWidth / exceedScaling, yPos, barWidth - barWidth / exceedScaling, BackLineWidth, BLC2));
                    // Values are measured against the shortened span, so a sum up to the scale
                    // factor times the reference still fits in the full bar.
                    barWidth = barWidth / exceedScaling;
                }

                float xVal = xPos;
                foreach (KeyValuePair<String, MeasuringSet> set in measuringSets)
                {
                    float length = 0;
                    if (!useAverage)
                    {
                        length = barWidth * (float)(set.Value.Value / referenceValue);
                    }
                    else
                    {
                        length = barWidth * (float)(set.Value.Average / referenceValue);
                    }
                    // Drawn thinner than the background line so the strip shows around the
                    // segments.
                    line.AddLine(new HLine.HLineParams(xVal, yPos, length, PerfLineWidth, set.Value.Color.ToArgb()));
                    xVal += length;
                }
            }

            /// <summary>
            /// Returns the smallest power of two strictly above number, and at least 1: 0.5 gives
            /// 1, 1.5 gives 2, exactly 2 gives 4. Infinity, from a zero reference, gives 1.
            /// </summary>
            private float GetNextDual(float number)
            {
                if (float.IsInfinity(number))
                    return 1;
                int count = 1;
                for (; count <= number; count <<= 1) { }
                return count;
            }
        }

		public bool SetupMode = false;

		public double ApplicationStart;
		public double LastFrameStart;
		public double LastFpsUpdate;

		/// <summary>
		/// Pixel length of a bar's reference span; it also positions the text panel to the right of
		/// the bars.
		/// </summary>
		public static readonly float ReferenceLength = 240;
		private static float BaseXOffset = 16;
		private static float BaseYOffset = -16;
		private static float PerfSetYOffset = 15;
		private static float TextYOffset = 9;
		/// <summary>
		/// 2 * 15 + 10.4 + 7 = 47.4 pixels.
		/// </summary>
		private static float BgHeight = 2 * PerfSetYOffset + PerfSet.BackLineWidth + 7;
		private static float BgWidth = 184;
		private static Color4 textColor = new Color4(Color.White);
		private static Color4 lockedCluster = new Color4(Color.Lime);

		/// <summary>
		/// Only AddSet fills this and timerStarts, always together, so every name in timerStarts
		/// has a PerfSet; StopTimer and ContinueTimer rely on that when indexing this dictionary
		/// directly.
		/// </summary>
		private Dictionary<String, PerfSet> performanceSets;
        /// <summary>
        /// Per set, the timestamp at which each value's timer was started; entries are removed only
        /// by Reset.
        /// </summary>
        private Dictionary<String, Dictionary<String, ulong>> timerStarts;

        /// <summary>
        /// Time of the last once-per-second text refresh in RenderAll.
        /// </summary>
        private ulong lastUpdate;
        /// <summary>
        /// roundTrip seen at that refresh; the difference to the current one gives the frame count.
        /// </summary>
        private uint lastRoundTrip;
        private StringBuilder stringBuild = new StringBuilder();
        private String performString = "";

        /// <summary>
        /// Negative disables recording, resets and rendering; DemoON sets it to -1 and DemoOFF back
        /// to 0.
        /// </summary>
        public int Active;

        public PerforMeter(int setNumber)
        {
            this.performanceSets = new Dictionary<string, PerfSet>(setNumber);
            this.timerStarts = new Dictionary<string, Dictionary<string, ulong>>(setNumber);
            Active = 0;
        }

        /// <summary>
        /// Ignores null or unnamed sets; if the name exists already, the existing set and its
        /// timers are kept and the new set is dropped.
        /// </summary>
        public void AddSet(PerfSet perfSet)
        {
            if (perfSet == null) return;
            if (String.IsNullOrEmpty(perfSet.SetName)) return;

            if (!performanceSets.ContainsKey(perfSet.SetName))
                performanceSets.Add(perfSet.SetName, perfSet);
            if (!timerStarts.ContainsKey(perfSet.SetName))
                timerStarts.Add(perfSet.SetName, new Dictionary<string, ulong>());
        }

        /// <summary>
        /// Unlike the other overload, an empty name is accepted here.
        /// </summary>
        public void AddSet(string setName, double referenceValue, int counters, PerfUnit perfUnit)
        {
            if (setName == null) return;
			if (!performanceSets.ContainsKey(setName))
                performanceSets.Add(setName, new PerfSet(setName, referenceValue, counters, perfUnit));
            if (!timerStarts.ContainsKey(setName))
                timerStarts.Add(setName, new Dictionary<string, ulong>());
        }

        /// <summary>
        /// Clearing the start times is what lets StartTimer accept the same value names again.
        /// </summary>
        public void Reset()
        {
            if (Active < 0) return;

            foreach (KeyValuePair<String, PerfSet> set in performanceSets)
            {
				set.Value.Reset();
            }
            foreach (KeyValuePair<String, Dictionary<String, ulong>> set in timerStarts)
            {
                set.Value.Clear();
            }
        }

        public bool AddValue(String setName, String valueName, double value, Color color)
        {
            if (Active < 0) return false;

            PerfSet set;
            if (performanceSets.TryGetValue(setName, out set))
            {
                return set.AddValues(valueName, value, color);
            }
            return false;
        }

		/// <summary>
		/// Refuses a value already started since the last Reset, so repeated starts keep the first
		/// timestamp. Exceptions, such as from a null name, are swallowed and reported as false.
		/// </summary>
		public bool StartTimer(String setName, String valueName)
		{
			if (Active < 0) return false;

			try
			{
				Dictionary<String, ulong> set;
				if (timerStarts.TryGetValue(setName, out set))
				{
					if (set.ContainsKey(valueName))
						return false;
					set.Add(valueName, PerformanceTimerHard.Now);					
					return true;
				}
			}
			catch { }
            return false;
		}

        /// <summary>
        /// Leaves the start time in place, so a second StopTimer measures again from the same start
        /// rather than failing.
        /// </summary>
        public bool StopTimer(String setName, String valueName, Color color)
        {
            if (Active < 0) return false;

            Dictionary<String, ulong> set;
            ulong start;
            if (timerStarts.TryGetValue(setName, out set))
            {
                if (set.TryGetValue(valueName, out start))
                {
                    // Elapsed time is in seconds, as the FPS division in RenderAll also assumes;
                    // it is scaled here to milliseconds.
                    double value = PerformanceTimerHard.GetElapsed(start) * 1000;
                    performanceSets[setName].AddValues(valueName, value, color);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Lets one value sum separated spans: start, stop after 2 ms, continue, then stop 3 ms
        /// later gives 5 ms. Without a prior start it behaves like StartTimer.
        /// </summary>
        public bool ContinueTimer(String setName, String valueName)
        {
            if (Active < 0) return false;

            Dictionary<String, ulong> set;

            if (timerStarts.TryGetValue(setName, out set))
            {
                if (!set.ContainsKey(valueName)) return StartTimer(setName, valueName);
                // The mark makes the next StopTimer add to the stored value; restarting the clock
                // keeps the gap between spans out of the total.
                performanceSets[setName].MarkAsContinued(valueName);
                set[valueName] = PerformanceTimerHard.Now;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Each call adds one sample per entry. For the PERFORM set, RenderAll's once-per-second
        /// refresh divides by the number of calls made since the previous refresh.
        /// </summary>
        public bool CumulateValue(String setName)
        {
            if (Active < 0) return false;

            PerfSet set = null;
            if (performanceSets.TryGetValue(setName, out set))
            {
                set.CumulateValues();
                return true;
            }
            return false;
        }
        
        public void ResetCumulation(String setName)
        {
            if (Active < 0) return;

            PerfSet set = null;
            if (performanceSets.TryGetValue(setName, out set))
            {
                set.ResetCumulation();
                return;
            }
        }
        /// <summary>
        /// Some dummy values to demonstrate whats possible
        /// </summary>
        public void DemoON()
        {
            AddValue(VRenderer.SysMem, "GPUSwap", 91.5, Color.Coral);
            AddValue(VRenderer.SysMem, "CPU", 1014, Color.LightGray);
            AddValue(VRenderer.GPUMem, "Swap", 91.5, Color.Coral);
            AddValue(VRenderer.GPUMem, "Fix", 32, Color.Yellow);

            AddValue(VRenderer.PERFORM, "V", 1.6, Color.DarkTurquoise);
            AddValue(VRenderer.PERFORM, "C", 5.1, Color.Magenta);
            AddValue(VRenderer.PERFORM, "H", 4.1, Color.BlueViolet);
            AddValue(VRenderer.PERFORM, "R", 7.1, Color.Yellow);

            // Freezes the sample values: with Active at -1 later recording calls are ignored, and
            // RenderAll also returns early until DemoOFF.
            Active = -1;
        }
        /// <summary>
        /// Has to be performed at the end of a Performance Session.
        /// </summary>
        public void DemoOFF()
        {
            Active = 0;
        }

		/// <summary>
		/// Renders all performance measure and their timing.
		/// 
		/// It uses the HeadUpDisplay to draw and requires an HLine and a Info Font instance.
		/// </summary>
		public void RenderAll(VRenderer renderer, uint roundTrip, HLine line, VInfoFont infoFont, HeadUpDisplay HUD, StatisticsDisplayMode statsMode, bool consoleOnlyOutput)
        {
            // A missing helper skips the whole call, including the once-per-second text refresh.
            if (Active < 0 || HUD == null || line == null || infoFont == null || renderer == null)
                return;

            float offsetX = 0;
			float offsetY = 0;

			bool isSyncedFrame = false;
			ulong clusterFrameNumber = 0;
			ushort clusterLockID = 0;
			ushort clusterID = 0;
			ushort groupID = 0;

			if (renderer.ClusterClock.IsClusterClockNetwork)
			{
				isSyncedFrame = true;
				// Keeps the last seven digits, matching the seven-digit field in the ID text drawn
				// below.
				clusterFrameNumber = renderer.ClusterFrameCounter % 10000000; // hack to truncate of field prefix
				clusterLockID = renderer.ClusterClockTakenFromID;
				clusterID = renderer.ClusterClock.SystemID;
				groupID = renderer.ClusterClock.GroupID;
			}

			if (LicInfo.BroadcastFeatures)
			{
				// With broadcast features the overlay is inset by a tenth of the viewport, e.g.
				// 192 and 108 pixels on 1920 by 1080.
				Viewport vp = renderer.Device.RealRenderViewport;
                offsetX = vp.Width / 10;
				offsetY = vp.Height / 10;
            }

            // Running vertical offset: each set shifts the next row by PerfSetYOffset.
            float incOffsetY = offsetY;

			// Setup and the Restore at the end bracket all drawing, with no early return in
			// between.
			HUD.Setup(renderer.Device);
            if (!consoleOnlyOutput)
            {
                line.ResetLines();

                if (isSyncedFrame)
                {
					// Background box for the cluster ID text drawn at the same x further down in
					// this method.
					line.AddLine(new HLine.HLineParams(BaseXOffset + offsetX + 500.5f, -offsetY + BaseYOffset - 0.5f, 178, PerfSet.BackLineWidth + 2f, PerfSet.BLC));
                }

                if (statsMode != StatisticsDisplayMode.MinimalPerSecondUdate)
                {
                    stringBuild.Remove(0, stringBuild.Length);
                    // The full per-second mode shows averages; any other non-minimal mode shows
                    // the latest values.
                    bool useAverage = (statsMode == StatisticsDisplayMode.FullPerSecondUpdate);
                    foreach (KeyValuePair<String, PerfSet> set in performanceSets)
                    {
                        set.Value.Render(line, BaseXOffset + offsetX, BaseYOffset - incOffsetY, useAverage);
						incOffsetY += PerfSetYOffset;
                    }
					// Background panel for the per-set labels, to the right of the bars.
					line.AddLine(new HLine.HLineParams(BaseXOffset + offsetX + ReferenceLength + 10f, (-BgHeight/2f) - offsetY + BaseYOffset + PerfSet.BackLineWidth/2f, BgWidth, BgHeight, PerfSet.BLC));
					// Strip under the last bar on which the performance string is drawn.
					line.AddLine(new HLine.HLineParams(BaseXOffset + offsetX, -incOffsetY + BaseYOffset - 4, ReferenceLength + BgWidth + 10, PerfSet.BackLineWidth + 2f, PerfSet.BLC));

					if (LicInfo.BroadcastFeatures)
					{
						float size = PerfSet.BackLineWidth + 2;
						float xPos = BaseXOffset + offsetX;
						float yPos = -incOffsetY + BaseYOffset - 4 - size - 8;
						// One square per broadcast input 0 to 7: half-transparent white when
						// stopped, red without signal, green when running. Unavailable inputs
						// leave no gap; other states leave an empty slot.
						for (int i = 0; i < 8; ++i)
						{
							NoneDirectShowVideoInputStatus status = BroadcastManager.GetInputStatus(i);

							if (status == NoneDirectShowVideoInputStatus.NotAvailable)
								continue;

							if (status == NoneDirectShowVideoInputStatus.Stopped)
								line.AddLine(new HLine.HLineParams(xPos, yPos, size, size, 0x7FFFFFFF));
							else if (status == NoneDirectShowVideoInputStatus.NoSignal)
								line.AddLine(new HLine.HLineParams(xPos, yPos, size, size, unchecked((int)0xFFFF0000)));
							else if (status == NoneDirectShowVideoInputStatus.Running)
								line.AddLine(new HLine.HLineParams(xPos, yPos, size, size, unchecked((int)0xFF00FF00)));

							xPos += size + 8;
						}
                    }

					// Flushes the batched lines before any label is drawn, so the backgrounds are
					// submitted ahead of the text placed on them.
					line.DrawLines(renderer);

					// Rewinds the offset so each label lines up with its bar.
					incOffsetY = offsetY;
                    foreach (KeyValuePair<String, PerfSet> set in performanceSets)
                    {
                        double summedVal;
                        set.Value.DoesValueSumExceedReference(useAverage, out summedVal);
                        // A set named X with sum 5.2, reference 16.6 and unit ms gives
                        // "X:05.2/16.6 ms"; the sum always shows at least two integer digits.
                        stringBuild.AppendFormat("{0}:{1:00.0}/{2:0.0} {3}", set.Value.SetName, summedVal, set.Value.ReferenceValue, set.Value.PerformanceUnit.ToString());
						infoFont.DrawInfo(renderer, stringBuild.ToString(), BaseXOffset + offsetX + ReferenceLength + 12, -incOffsetY - TextYOffset, textColor);
                        stringBuild.Remove(0, stringBuild.Length);
						incOffsetY += PerfSetYOffset;
                    }
                }
			    else if (statsMode == StatisticsDisplayMode.MinimalPerSecondUdate)
                {
					line.AddLine(new HLine.HLineParams(BaseXOffset + offsetX, -incOffsetY + BaseYOffset - 4, ReferenceLength + 10 + BgWidth, PerfSet.BackLineWidth + 2, PerfSet.BLC));
					line.DrawLines(renderer);
                }
            }

			// The text refresh runs at most once per second, and only while RenderAll keeps being
			// called.
			double timeSinceLastUpdate = PerformanceTimerHard.GetElapsed(lastUpdate);
			if (timeSinceLastUpdate > 1.0)
			{
				lastUpdate = PerformanceTimerHard.Now;
				PerfSet perfSet;
				if (performanceSets.TryGetValue(VRenderer.PERFORM, out perfSet))
				{
					// Takes the PERFORM set's averages and starts a new averaging period for it;
					// other sets keep cumulating until ResetCumulation is called for them.
					performString = perfSet.ToString(true);
					perfSet.ResetCumulation();
				}

				// Unsigned subtraction still gives the right count after roundTrip wraps around;
				// 120 frames over 1.02 seconds shows FPS 117.6.
				uint frames = roundTrip - lastRoundTrip;
				lastRoundTrip = roundTrip;
				if (frames > 0)
				{
					performString += String.Format("   FPS: {0:0.0}", (float)Math.Round(frames / timeSinceLastUpdate, 1));
				}
				if (consoleOnlyOutput)
					Console.WriteLine(performString);
			}

            if (!consoleOnlyOutput && performString != null)
            {
				// In full mode incOffsetY now lies below the last set row, and in minimal mode it
				// equals offsetY, so the string lands on the strip drawn earlier.
				infoFont.DrawInfo(renderer, performString, BaseXOffset + offsetX, -incOffsetY - TextYOffset - 3.5f, textColor);

				if (isSyncedFrame)
				{
					// Group 1, system 2, frame 1234 and clock taken from system 1 print "ID 01.02:
					// 0001234-01" in lime; the text is white only when this system supplies the
					// clock.
					infoFont.DrawInfo(renderer, String.Format("ID {0:00}.{1:00}: {2:0000000}-{3:00}", groupID, clusterID, clusterFrameNumber, clusterLockID), BaseXOffset + offsetX + 500.5f, -offsetY - TextYOffset - 0.5f, clusterLockID == clusterID ? textColor : lockedCluster);
				}
			}

			HUD.Restore(renderer.Device);
		}
	}
}
