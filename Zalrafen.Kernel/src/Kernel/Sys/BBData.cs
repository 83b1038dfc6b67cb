/*
 * Holds three world-space points together with a bounding-box type and flags; sequential layout
 * keeps the fields in memory in the order they are declared.
 */
using System;
using System.Runtime.InteropServices;

namespace Zalrafen.Kernel.Sys
{
    /// <summary>
    /// Struct to Hold World Coordinates of arbitrary BB Types.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct BBData
    {
        public SlimDX.Vector3 V1;
        public SlimDX.Vector3 V2;
        public SlimDX.Vector3 V3;
        public AbsBoundingBoxType Type;
        public AbsBBFlags Flags;

        public BBData(SlimDX.Vector3 v1, SlimDX.Vector3 v2, SlimDX.Vector3 v3, AbsBoundingBoxType type, AbsBBFlags flags)
        {
            V1 = v1;
            V2 = v2;
            V3 = v3;
            Type = type;
            Flags = flags;
        }

        /// <summary>
        /// Produces the type followed by the three points separated by " | ", for example "Type: V1
        /// | V2 | V3".
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0}: {1}  |  {2}  |  {3}",Type,V1.ToString(),V2.ToString(),V3.ToString());
        }
    }
}
