using System;
using System.ComponentModel;

namespace Zalrafen.Designer
{
	partial class AnimationEditControl
	{
		// Grid lines stay at least this many pixels apart.
		const int MinTimeGridPixels = 4;
		const int MinYGridPixels = 8;

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public DisplayRange YRange
		{
			get { return yRange; }
			set
			{
				// Like TimeRange: invalid ranges are ignored, the slice keeps its own view range.
				if (value.Valid == false) return;

				yRange = value;
				if (sliceDT != null) sliceDT.yRange = value;

				UpdateYScale();
				Invalidate();
			}
		}

		private double GetYForMouse(int y)
		{
			// Values grow upwards from the diagram's bottom edge.
			return yRange.Start + ((diagramArea.Bottom - y) * yRangePerPixel);
		}

		/// <summary>
		/// Time per pixel and the time grid: the step is the time grid times 1, 2, 5, 10, 20, ...,
		/// the first that keeps lines MinTimeGridPixels apart; line index n lies at n * step, so
		/// index 0 is time 0.
		/// </summary>
		private void UpdateTimeScale()
		{
			timeRangePerPixel = timeRange.Range / Math.Max(1, diagramArea.Width);
			validTimeGrid = timeGrid > 0 && timeRangePerPixel > 0;
			if (!validTimeGrid) return;

			timeGridStep = NiceStep(timeGrid, timeRangePerPixel * MinTimeGridPixels);
			timeGridFirstIndex = (int)Math.Ceiling(timeRange.Start / timeGridStep);
			timeGridFirst = timeGridFirstIndex * timeGridStep;
		}

		/// <summary>
		/// Value per pixel and the value grid, as for time, on steps of 1, 2 or 5 times a power of
		/// ten; index 0 is the value 0.
		/// </summary>
		private void UpdateYScale()
		{
			yRangePerPixel = yRange.Range / Math.Max(1, diagramArea.Height);
			validYGrid = yRangePerPixel > 0;
			if (!validYGrid) return;

			double minStep = yRangePerPixel * MinYGridPixels;
			yGridStep = NiceStep(Math.Pow(10, Math.Floor(Math.Log10(minStep))), minStep);
			yGridFirstIndex = (int)Math.Ceiling(yRange.Start / yGridStep);
			yGridFirst = yGridFirstIndex * yGridStep;
		}

		/// <summary>The first of unit * 1, 2, 5, 10, 20, 50, ... that is at least minStep.</summary>
		private static double NiceStep(double unit, double minStep)
		{
			double[] factors = { 1, 2, 5 };
			for (double decade = unit; ; decade *= 10)
				foreach (double f in factors)
					if (decade * f >= minStep) return decade * f;
		}
	}
}
