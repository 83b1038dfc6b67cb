/*
 * Describes a spline as segments, each a list of points with position and left and right tangents,
 * plus a flag marking closed segments.
 */
using System;
using System.Collections.Generic;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Animation;

namespace Zalrafen.Kernel.Sys
{
    public class SourceSpline
    {
        public List<Segment> segments;

        public enum Flags
        {
            Closed = 1
        }

        public struct Point
        {
            public Vector3 pos;
            public Vector3 tanLeft;
            public Vector3 tanRight;
        }

        public struct Segment
        {
            public Flags flags;
            public List<Point> points;
        }
    }
}
