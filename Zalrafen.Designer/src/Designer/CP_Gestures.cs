/*
 * Edits the gesture section as one settings page. Five number boxes and two check boxes mirror its
 * tap times, movement threshold, smoothing weight, interpolation delay and intersection options.
 * Activate keeps the CFG_Gestures object and fills the controls, Deactivate writes them back into
 * the same object and returns it, and Reset restores defaults and fills the controls again. The
 * static helpers AddNumber and InRange are also used by the logo page, to build its number boxes
 * and to load values into them without leaving the boxes' ranges.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Zalrafen.Kernel;
using static Zalrafen.Kernel.Sys.ProjectConfig;

namespace Zalrafen.Designer
{
    /// <summary>
    /// Config page for touch interaction (CFG_Gestures): the tap times and movement threshold that the gesture
    /// nodes read, the input smoothing of the multi-touch device and how touches pick the gestures they hit.
    /// </summary>
    [Description("How touches become taps and gestures in the project's scenes")]
    public class CP_Gestures : UserControl, IConfigEditor
    {
        private NumericUpDown nudSingleTap;
        private NumericUpDown nudTapAndHold;
        private NumericUpDown nudThreshold;
        private NumericUpDown nudSmoothing;
        private NumericUpDown nudDelay;
        private CheckBox cbBeneath;
        private CheckBox cbHighLayerFirst;
        private CFG_Gestures gestures;

        public CP_Gestures()
        {
            // Each call adds a label and a number box at the given y, in rows 28 pixels apart. The
            // minimum of every box stays at the NumericUpDown default of 0.
            this.nudSingleTap = AddNumber(this, "Single tap (seconds)", 8, 60, 2);
            this.nudTapAndHold = AddNumber(this, "Tap and hold (seconds)", 36, 60, 2);
            this.nudThreshold = AddNumber(this, "Movement threshold (pixels)", 64, 1000, 1);
            this.nudSmoothing = AddNumber(this, "Input smoothing (0-0.99)", 92, 0.99m, 2);
            this.nudDelay = AddNumber(this, "Interpolation delay (frames)", 120, 100, 1);
            this.cbBeneath = new CheckBox { Location = new Point(8, 152), Size = new Size(256, 24), Name = "cbBeneath", Text = "Intersect only beneath gestures" };
            this.cbHighLayerFirst = new CheckBox { Location = new Point(8, 180), Size = new Size(256, 24), Name = "cbHighLayerFirst", Text = "Intersect the higher layers first" };
            this.Controls.AddRange(new Control[] { this.cbBeneath, this.cbHighLayerFirst });
            this.Name = "CP_Gestures";
            this.Size = new Size(272, 248);
        }

        /// <summary>A labelled number box at line <paramref name="y"/> of a page, from 0 to <paramref name="max"/>.</summary>
        internal static NumericUpDown AddNumber(Control page, string text, int y, decimal max, int decimals)
        {
            // Boxes without decimals step by 1 and all others by 0.1. For example, decimals 2 and
            // max 0.99 give a box from 0.00 to 0.99 that steps by 0.1.
            var number = new NumericUpDown { Location = new Point(184, y), Size = new Size(80, 20), Maximum = max, DecimalPlaces = decimals, Increment = decimals == 0 ? 1 : 0.1m };
            page.Controls.Add(new Label { Location = new Point(8, y), Size = new Size(176, 20), Text = text, TextAlign = ContentAlignment.MiddleLeft });
            page.Controls.Add(number);
            return number;
        }

        public void Activate(object data)
        {
            if (!(data is CFG_Gestures))
                throw new ArgumentException("No Config Data");
            gestures = (CFG_Gestures)data;
            UpdateAll();
        }

        public void Reset()
        {
            if (gestures != null)
            {
                gestures.Reset();
                UpdateAll();
            }
        }

        public object Deactivate()
        {
            // Each decimal value is converted to float, so a value with two decimals, such as
            // 0.35, is stored as the nearest float.
            gestures.SingleTapDuration = (float)nudSingleTap.Value;
            gestures.TapAndHoldDuration = (float)nudTapAndHold.Value;
            gestures.MovementThresholdInPixels = (float)nudThreshold.Value;
            gestures.InputSmoothingWeight = (float)nudSmoothing.Value;
            gestures.InputInterpolationDelay = (float)nudDelay.Value;
            gestures.IntersectOnlyBeneathGestures = cbBeneath.Checked;
            gestures.IntersectHighLevelLayerFirst = cbHighLayerFirst.Checked;
            return gestures;
        }

        /// <summary>The value as the number box can hold it: within its minimum and maximum.</summary>
        internal static decimal InRange(NumericUpDown number, float value)
        {
            // Setting Value outside Minimum..Maximum throws, so stored values are clamped first.
            // For example, a threshold of 1500 in a box whose maximum is 1000 shows as 1000, and
            // Deactivate would then write 1000 back.
            return Math.Max(number.Minimum, Math.Min(number.Maximum, (decimal)value));
        }

        private void UpdateAll()
        {
            // Each stored value is clamped into its box's range before it is shown.
            nudSingleTap.Value = InRange(nudSingleTap, gestures.SingleTapDuration);
            nudTapAndHold.Value = InRange(nudTapAndHold, gestures.TapAndHoldDuration);
            nudThreshold.Value = InRange(nudThreshold, gestures.MovementThresholdInPixels);
            nudSmoothing.Value = InRange(nudSmoothing, gestures.InputSmoothingWeight);
            nudDelay.Value = InRange(nudDelay, gestures.InputInterpolationDelay);
            cbBeneath.Checked = gestures.IntersectOnlyBeneathGestures;
            cbHighLayerFirst.Checked = gestures.IntersectHighLevelLayerFirst;
        }
    }
}
