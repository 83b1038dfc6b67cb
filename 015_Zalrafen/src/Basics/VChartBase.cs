using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Microsoft.DirectX.Direct3D;
using Microsoft.DirectX;
using System.ComponentModel;
using Zalrafen.Kernel.IO;


namespace Zalrafen.Basics
{
	[Category("Geometry"), Sort(75)]
	[VToolBoxItem("Chart", "Chart", "Icons.Chart.png", "Zalrafen.Nodes.Design"), ClassIcon("Icons.Chart.png", "Zalrafen.Nodes.Design")]
	[EditorBrowsable(EditorBrowsableState.Advanced)]
	public abstract class VChartBase : VMeshBase
	{
		public enum ValueVisibility
		{
			All = 0,
			Positive = 1,
			Negative = 2
		}

		public VChartBase(VSite site, string name)
			: base(site, name)
		{
		}

		/// <summary>
		/// Calculate last x/y-value and their position using values from values[] and vis(ibility) to calculate a best match of the valid last pos
		/// </summary>
		protected virtual void CalculateLastXY(float[] values, float sizeX, float scaleY, float visX, ValueVisibility visY, out float lastValueX, out float lastValueY, out float lastPosX, out float lastPosY)
		{
			// Init default to zero
			lastValueX = 0;
			lastValueY = 0;
			lastPosX = 0;
			lastPosY = 0;

			// Calc data
			lastValueX = visX / 100f;
			// For example, with visX 60 and sizeX 4, lastPosX is 0.6 * 4 = 2.4.
			lastPosX = lastValueX * sizeX;

			// Quick v=100% check
			if (visX == 100)
			{
				// Simple the last is allways the last
				lastValueY = values[values.Length - 1];
			}
			// Calc interpolated lastPosX
			else
			{
				// Example: five values and sizeX 4 give a step of 1. With visX 60, visiblePosX is
				// 2.4 and itemIndex is (int)2.4 = 2.
				float objectPosStep = sizeX / (float)(values.Length - 1);
				float visiblePosX = sizeX * visX / 100f;
				int itemIndex = (int)((visX / 100f) * (values.Length - 1));

				// When the visible end falls strictly between two samples, the value is
				// interpolated linearly from values[itemIndex] to values[itemIndex + 1]. In the
				// example this is 40% of the way from values[2] to values[3].
				if (((float)itemIndex) * objectPosStep < visiblePosX)
				{
					// Interpolated data

					// Data needed
					float itemPosX = ((float)itemIndex) * objectPosStep;
					float endPosX = (visX / 100f) * sizeX;
					float itemValue_1 = values[itemIndex + 0];
					float itemValue_2 = values[itemIndex + 1];

					// Calc lastValueY
					lastValueY = ((((itemValue_2) - itemValue_1) / objectPosStep) * (endPosX - itemPosX)) + itemValue_1;
				}
				else
				{
					// No interpolation needed
					lastValueY = values[itemIndex];
				}
			}

			// Calc lastPosY
			lastPosY = lastValueY * scaleY;
		}

		/// <summary>
		/// Calculate minimum and maximum positions of the visible values.
		/// </summary>
		protected virtual void CalculateMinMaxXY(float[] values, float sizeX, float scaleY, float visX, ValueVisibility visY, out float minPosX, out float minPosY, out float maxPosX, out float maxPosY)
		{
			minPosX = 0;
			minPosY = 0;
			maxPosX = 0;
			maxPosY = 0;

			// Input data
			float objectPosStep = sizeX / (float)(values.Length - 1);
			float visiblePosX = sizeX * visX / 100f;
			int itemIndex = (int)((visX / 100f) * (values.Length - 1));

			// Find maxY
			float maxPos = float.MinValue;
			int maxPosID = 0;
			float minPos = float.MaxValue;
			int minPosID = 0;
			int endNum = itemIndex + 1;
			for (int i = 0; i < endNum; ++i)
			{
				float val = values[i];
				// Update maximum and location if local maximum
				if (val >= maxPos)
				{
					maxPos = val;
					maxPosID = i;
				}

				// Update minimum and location if local minimum
				if (val <= minPos)
				{
					minPos = val;
					minPosID = i;
				}
			}
			
			// Quick v=100% check
			if (visX == 100)
			{
				minPosX = objectPosStep * minPosID;
				minPosY = minPos * scaleY;
				maxPosX = objectPosStep * maxPosID;
				maxPosY = maxPos * scaleY;
			} // Interpolated data
			else
			{
				// Find lastValueY
				// Data needed for interpolation
				float lastValueY = 0;
				// Check if the end pos is between this value and the one after it
				if (((float)itemIndex) * objectPosStep < visiblePosX)
				{
					// Data needed
					float itemPosX = ((float)itemIndex) * objectPosStep;
					float endPosX = (visX / 100f) * sizeX;
					float itemValue_1 = values[itemIndex + 0];
					float itemValue_2 = values[itemIndex + 1];

					// Find lastValueY
					lastValueY = ((((itemValue_2) - itemValue_1) / objectPosStep) * (endPosX - itemPosX)) + itemValue_1;
				}
				else
				{
					// No interpolation needed
					lastValueY = values[itemIndex];
				}

				// Calc data
				minPosX = objectPosStep * (float)minPosID;
				minPosY = minPos * scaleY;
				maxPosX = objectPosStep * (float)maxPosID;
				maxPosY = maxPos * scaleY;

				// Check if last local max or min
				if (lastValueY >= maxPos)
				{
					maxPosX = visiblePosX;
					maxPosY = lastValueY * scaleY;
				}

				// Check if last local max or min
				if (lastValueY <= minPos)
				{
					minPosX = visiblePosX;
					minPosY = lastValueY * scaleY;
				}
			}
		}
	}
}
