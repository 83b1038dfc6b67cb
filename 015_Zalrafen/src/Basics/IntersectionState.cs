using System;

namespace Zalrafen.Basics
{
    /// <summary>
    /// Intersection State of two lines
    /// </summary>
    [Flags]
    public enum IntersectionState
    {
        /// <summary>
        /// initial/no value
        /// </summary>
        None = 0,
        /// <summary>
        /// at least one line is empty
        /// </summary>
        NotIntersecting  = 1,
        /// <summary>
        /// the lines are partially overlapping
        /// </summary>
        Intersecting     = 2,
        /// <summary>
        /// the two lines are parallel
        /// </summary>
        Parallel         = 4,
        /// <summary>
        /// the two lines are identical
        /// </summary>
        Congruent        = 8,
        /// <summary>
        /// the two lines are linearly independent
        /// </summary>
        Skew             = 16
    }
}
