/*
 * Computes chart geometry for a series of evenly spaced samples that is only partly revealed,
 * where a percentage from 0 to 100 sets how much of the x extent is shown. Sample i sits at x = i
 * * sizeX / (n - 1) and y = value * scaleY. CalculateLastXY finds the point at the visible right
 * edge by interpolating between the two samples around it. CalculateMinMaxXY finds the extremes of
 * the visible part, counting that edge point, and CalculateVisibilityXArray turns the percentage
 * into per-sample weights.
 */
using Zalrafen.Kernel.Tools;
using Zalrafen.Kernel.CModel;

namespace Zalrafen.Basics
{
    [Zalrafen.Kernel.MetaDataAttribute()]
    public abstract class VChartBase : VMeshBase
    {
        public VChartBase(VSite site, string name) : base(site, name) { }

        /// <summary>
        /// Outputs the revealed fraction as lastValueX and the series value at the visible edge.
        /// For example, five values with sizeX 100 and visX 60 give dx 25 and eX 2; sample 2 lies
        /// at 50, left of the edge at 60, so lastValueY = v2 + 0.4 * (v3 - v2).
        /// </summary>
        protected virtual void CalculateLastXY(float[] values, float sizeX, float scaleY, float visX, ValueVisibility visY,
            out float lastValueX, out float lastValueY, out float lastPosX, out float lastPosY)
        {
            lastValueX = 0;
            lastValueY = 0;
            lastPosX = 0;
            lastPosY = 0;

            if (values == null || values.Length == 0)
                return;

            lastValueX = visX / 100f;
            lastPosX = lastValueX * sizeX;
            // At full visibility the edge is the last sample, so no interpolation is done and eX +
            // 1 is never read.
            if (visX == 100f)
            {

                lastValueY = values[values.Length - 1];
            }
            else
            {
                float dx = sizeX / (values.Length - 1);
                float visWidth = sizeX * visX / 100f;
                // Truncation makes eX the last sample index at or left of the edge.
                int eX = (int)((visX / 100f) * (values.Length - 1));
                if (eX * dx < visWidth)
                {
                    float dist = eX * dx;
                    float visRight = (visX / 100f) * sizeX;
                    float prevValue = values[eX];
                    float currValue = values[eX + 1];
                    lastValueY = (currValue - prevValue) / dx * (visRight - dist) + prevValue;
                }
                else
                {
                    lastValueY = values[eX];
                }
            }
            lastPosY = lastValueY * scaleY;
        }


        /// <summary>
        /// Outputs zeros for null or empty input; otherwise both extremes are searched only within
        /// the revealed part.
        /// </summary>
        protected virtual void CalculateMinMaxXY(float[] values, float sizeX, float scaleY, float visX, ValueVisibility visY,
            out float minPosX, out float minPosY, out float maxPosX, out float maxPosY)
        {
            minPosX = 0;
            minPosY = 0;
            maxPosX = 0;
            maxPosY = 0;

            if(values == null || values.Length  == 0)
                return ;

            // A single sample gets spacing 0, so every x position collapses to 0.
            float dx = values.Length > 1 ? sizeX / (values.Length - 1) : 0f;
            float visWidth = sizeX * visX / 100;
            int eX = (int)((visX / 100) * (values.Length - 1));

            float minValue = float.MaxValue;
            int indexMinValue = 0;
            float maxValue = float.MinValue;
            int indexMaxValue = 0;
            // Ties go to the later index because the comparisons use >= and <=.
            for (int i = 0, peX = eX + 1; i < peX; i++)
            {
                float currValue = values[i];
                if (currValue >= maxValue)
                {
                    maxValue = currValue;
                    indexMaxValue = i;
                }
                if (currValue <= minValue)
                {
                    minValue = currValue;
                    indexMinValue = i;
                }
            }
            if (visX == 100f)
            {
                minPosX = dx * indexMinValue;
                minPosY = minValue * scaleY;
                maxPosX = dx * indexMaxValue;
                maxPosY = maxValue * scaleY;
                return;
            }

            float lastValueY = 0;
            // The eX + 1 bound keeps the interpolation inside the array, falling back to sample eX
            // otherwise.
            if (eX + 1 < values.Length && eX * dx < visWidth)
            {
                float dist = eX * dx;
                float visRight = (visX / 100) * sizeX;
                float prevValue = values[eX];
                float currValue = values[eX + 1];
                lastValueY = (currValue - prevValue) / dx * (visRight - dist) + prevValue;
            }
            else
            {
                lastValueY = values[eX];
            }

            minPosX = dx * indexMinValue;
            minPosY = minValue * scaleY;
            maxPosX = dx * indexMaxValue;
            maxPosY = maxValue * scaleY;

            // An edge value that meets or passes an extreme replaces it, placed at the edge x,
            // visWidth.
            if (lastValueY >= maxValue)
            {
                maxPosX = visWidth;
                maxPosY = lastValueY * scaleY;
            }
            if (lastValueY <= minValue)
            {
                minPosX = visWidth;
                minPosY = lastValueY * scaleY;
            }
        }

        public enum ValueVisibility
        {
            All = 0,
            Positive = 1,
            Negative = 2,
        }

        /// <summary>
        /// Builds weights of 1 for fully revealed keys, a fraction for the one being revealed, and
        /// 0 for the rest; returns null for a non-positive count. For example, five keys at 60 give
        /// a segment of 25, three full keys and 0.4, so the result is [1, 1, 1, 0.4, 0].
        /// </summary>
        protected static float[] CalculateVisibilityXArray(float visibilityX, int numberOfKeyValues)
        {
            if (numberOfKeyValues <= 0)
                return null;

            float[] value = new float[numberOfKeyValues];

            visibilityX = VMath.ClipToBounds(visibilityX, 0, 100);
            if (visibilityX == 0)
                return value;

            if (visibilityX == 100)
            {
                for (int i = 0; i < numberOfKeyValues; i++)
                    value[i] = 1;
                return value;
            }

            if (numberOfKeyValues == 1)
            {
                value[0] = visibilityX / 100.0f;
                return value;
            }

            float keyValueSegment = 100.0f / (numberOfKeyValues - 1);

            int countVisibleKeyValues = (int)(visibilityX / keyValueSegment) + 1;
            float lastVisibilityPercent = (visibilityX - (keyValueSegment * (countVisibleKeyValues - 1))) / keyValueSegment;

            for (int i = 0; i < countVisibleKeyValues; i++)
                value[i] = 1;
            // At exactly a segment boundary the fraction is 0, and past the last key there is no
            // slot to fill.
            if (countVisibleKeyValues < value.Length && lastVisibilityPercent >= 0)
                value[countVisibleKeyValues] = lastVisibilityPercent;

            return value;
        }
    }
}
