using System;
using System.Collections.Generic;

namespace Zalrafen.Kernel
{
    static class ReleaseDates
    {
        /// <summary>
        /// Get highest version available at a certain date
        /// </summary>
        /// <param name="date">Date to test</param>
        /// <returns>Highest version available now</returns>
        internal static Version GetHighestVersionAtDate(DateTime date)
        {
            // Packs the date as a yyyymmdd integer so plain integer comparison orders days
            // correctly, e.g. 2019-09-24 becomes 20190924.
            return GetHighestVersionAtDate(date.Year * 10000 + date.Month * 100 + date.Day);
        }
        /// <summary>
        /// Get highest version available at a certain date
        /// </summary>
        /// <param name="date">Date to test, (format: Year*10000 + Month*100 + Day)</param>
        /// <returns>Highest version available now</returns>
        internal static Version GetHighestVersionAtDate(int date)
        {
            // Zero works as "none found" because every key is a positive yyyymmdd value; a release
            // dated exactly on the given day counts as available.
            int best = 0;
            foreach (int v in Dates.Keys)
                if (v > best && v <= date)
                    best = v;

            // Days before the first release leave best at zero, so null is returned.
            if (best != 0)
                return Dates[best];
            else
                return null;
        }

        /// <summary>
        /// Keys must use the same yyyymmdd encoding as the lookup.
        /// </summary>
        internal static System.Collections.Generic.SortedDictionary<int, Version> Dates =
           new System.Collections.Generic.SortedDictionary<int, Version>()
               {
                   {20180507, new Version(6, 0)},
                   {20180807, new Version(6, 1)},
                   {20181119, new Version(6, 2)},
                   {20190122, new Version(6, 3)},
                   {20190924, new Version(6, 4)},
                   {20200204, new Version(6, 5)},
                   {20200430, new Version(6, 6)},
                   {20200729, new Version(6, 7)},
               };
    }
}
