/*
 * Times named phases of one frame and draws them as a coloured bar whose full width equals one
 * frame time at the given fps, with a slowly decaying red marker at the longest recent frame. Each
 * frame calls Start, then StartMark once per phase, then End, and Render reads the timestamps
 * those calls recorded.
 */
using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Animation;
using Microsoft.DirectX;
using System.Drawing;
using Microsoft.DirectX.Direct3D;

namespace Zalrafen.Kernel.Tools
{
    public class PerfMeter
    {
        /// <summary>
        /// This cap also counts the closing mark added by End. Calls to StartMark beyond it are
        /// silently dropped.
        /// </summary>
        const int MAX = 20;

        VRenderer renderer = null;

        ulong started = 0;
        int pos = 0;
        string[] names = null;
        ulong[] times = null;
        Color[] colors = null;

        public PerfMeter()
        {
            this.names = new string[MAX];
            this.times = new ulong[MAX];
            this.colors = new Color[MAX];
        }

        public void Start()
        {
            started = PerformanceTimerHard.Now;
            pos = 0;
        }

        /// <summary>
        /// The stored time is where this phase begins. The phase ends at the next mark's time, so
        /// its colour paints the segment up to that later mark.
        /// </summary>
        public void StartMark(string name, Color color)
        {
            if (pos < MAX)
            {
                this.names[pos] = name;
                this.times[pos] = PerformanceTimerHard.Now;
                this.colors[pos] = color;
                pos++;
            }
        }

        /// <summary>
        /// This appends a null-named closing mark, so the last phase gets an end time. The total
        /// from Start to the last stored mark then raises the peak if it is larger. If MAX was
        /// already reached, no mark is added and the last existing mark is used instead.
        /// </summary>
        public void End()
        {
            StartMark(null, Color.Empty);

            double overAll = PerformanceTimerHard.GetElapsed(started, times[pos - 1]);
            if (overAll > lastOverAll)
                lastOverAll = overAll;
        }

        /// <summary>
        /// This is the peak total frame duration, in the same units as frameTime. Render clamps it
        /// and lowers it each call.
        /// </summary>
        double lastOverAll = 0;
        Vector2[] points = new Vector2[2];

        public void Render(VDevice vDevice, Line line, int vpWidth, float fps)
        {
            if (pos == 0)
                return;

            // For example, at 50 fps and vpWidth 720, frameTime is 0.02 and scale is 36000, so a
            // full frame spans exactly 720 pixels.
            float frameTime = 1.0f / fps;
            float scale = vpWidth / frameTime;

            // The clamp keeps the peak marker inside the bar.
            if (lastOverAll > frameTime)
                lastOverAll = frameTime;

            line.Width = 1;
            line.Begin();

            // Two thin black lines at y 7 and 13 frame the full-width bar, with the gray
            // background drawn between them at y 10.
            points[0].X = 0; points[0].Y = 7;
            points[1].X = frameTime * scale; points[1].Y = 7; line.Draw(points, Color.Black);

            points[0].Y = 13;
            points[1].Y = 13; line.Draw(points, Color.Black);
            line.End();

            line.Width = 6;
            line.Begin();

            points[0].Y = 10;
            points[1].Y = 10; line.Draw(points, Color.Gray);

            // Segments are chained, so each starts at the previous end and the first starts at x
            // 0. Segment 0 covers Start up to the first mark and is black. Segment i uses the
            // colour of mark i-1.
            points[1].X = 0; points[1].Y = 10;
            for (int i = 0; i < pos; i++)
            {
                points[0] = points[1];
                ulong t2 = times[i];
                points[1].X = scale * (float)PerformanceTimerHard.GetElapsed(started, t2);

                line.Draw(points, i == 0 ? Color.Black : this.colors[i - 1]);
            }

            line.End();

            line.Width = 2;
            line.Begin();

            points[0].X = (float)lastOverAll * scale; points[0].Y = 7;
            points[1].X = (float)lastOverAll * scale; points[1].Y = 13; line.Draw(points, Color.Red);
            line.End();

            // The peak decays by 2*frameTime/fps per call. At 50 fps that is 0.0008, so a
            // full-frame peak reaches zero after 25 renders.
            lastOverAll -= frameTime / fps * 2;
            if (lastOverAll < 0)
                lastOverAll = 0;
        }


    }
}
