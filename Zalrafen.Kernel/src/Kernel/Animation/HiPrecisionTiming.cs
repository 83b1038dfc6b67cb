/*
 * Paces a loop to a fixed cycle length. StartTimer records a high-resolution timestamp.
 * SleepTimeDifference then waits out whatever is left of the cycle budget, using 1 ms sleeps while
 * far from the deadline and short yields near it. The winmm imports expose
 * timeBeginPeriod/timeEndPeriod, which set the system timer resolution that Thread.Sleep
 * granularity depends on.
 */
using System.Runtime.InteropServices;

namespace Zalrafen.Kernel.Animation
{
    public class HiPrecisionTiming
    {
        [DllImport("winmm.dll", EntryPoint = "timeBeginPeriod")]
        public static extern uint TimeBeginPeriod(uint milliseconds);

        [DllImport("winmm.dll", EntryPoint = "timeEndPeriod")]
        public static extern uint TimeEndPeriod(uint milliseconds);

        /// <summary>
        /// Set only by StartTimer and never reset by SleepTimeDifference, so each budget is counted
        /// from the latest StartTimer call.
        /// </summary>
        private ulong counter;
        private bool started = false;

        public HiPrecisionTiming()
        {
        }

        public void StartTimer()
        {
            this.counter = PerformanceTimerHard.Now;
            this.started = true;
        }

        /// <summary>
        /// Returns true only after actually waiting. Returns false if StartTimer was never called
        /// or if the time already passed meets or exceeds timePerCycle. Elapsed readings are
        /// multiplied by 1000, so timePerCycle is in thousandths of GetElapsed's unit.
        /// </summary>
        public bool SleepTimeDifference(double timePerCycle)
        {
            if (this.started)
            {
                double timePassed = PerformanceTimerHard.GetElapsed(counter) * 1000;

                double timeToSleep = timePerCycle - timePassed;

                bool quitSleeping = false;

                if (timeToSleep > 0.0d)
                {
                    ulong measureTime = PerformanceTimerHard.Now;
                    do
                    {
                        timeToSleep -= PerformanceTimerHard.GetElapsed(measureTime) * 1000;
                        measureTime = PerformanceTimerHard.Now;
                        if (timeToSleep <= 0.0)
                        {
                            quitSleeping = true;
                        }
                        if (quitSleeping == false)
                        {
                            // With more than 2 units left it sleeps 1 ms per pass; within 2 it
                            // yields ten times with Sleep(0) to avoid overshooting. E.g. budget
                            // 16.7 with 10 passed: it sleeps until about 2 remain, then yields
                            // until the remainder reaches 0.
                            if (timeToSleep > 2)
                            {
                                System.Threading.Thread.Sleep(1);
                            }
                            else
                            {
                                for (int i = 0; i < 10; i++)
                                {
                                    System.Threading.Thread.Sleep(0);
                                }
                            }
                        }
                    }
                    while (quitSleeping == false);
                    return true;
                }
                else
                {
                    return false;
                }
            }
            // Not started
            return false;
        }
    }
}
