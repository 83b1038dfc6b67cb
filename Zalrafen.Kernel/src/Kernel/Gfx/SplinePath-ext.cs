/*
 * Builds cubic Hermite splines from per-channel values and tangents, and evaluates, transforms,
 * subdivides, measures and packs them for the engine. ValueWithTangents holds the scalar math, the
 * vector structs and Point apply it channel by channel, and Segment chains Points into spans. When
 * closed, the last point links back to the first. Every span reads a.tanR as the outgoing tangent
 * and b.tanL as the negated incoming tangent, so EvalFull and the subdividers write tangents with
 * that sign. Segment caches arc-length samples in non-serialized fields on first use, while the
 * JSON resolver and the no-op SVG renderer serve FromJSON, ToJSON and FromSVG.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.IO;
using Svg;
using System.Drawing;
using System.Drawing.Drawing2D;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

using v3 = Zalrafen.Kernel.Engine.Vector3;


namespace Zalrafen.Kernel.Gfx
{
    public partial class SplinePath : IVSerializable
    {
        /// <summary>
        /// One scalar channel at a key: a value plus left and right tangents. A span from a to b
        /// uses only a.value, a.tanR, b.tanL and b.value.
        /// </summary>
        public struct ValueWithTangents
        {
            public double value;
            /// <summary>
            /// Stored negated: Eval weights it by t²−t³, the negative of the usual Hermite
            /// end-tangent basis, so a tanL of −m means an arrival slope of m.
            /// </summary>
            public double tanL;
            public double tanR;

            /// <summary>
            /// Starts with flat tangents, so a span between two such values eases in and out with
            /// zero slope at both ends.
            /// </summary>
            public ValueWithTangents(double v)
            {
                this.value = v;
                this.tanL = 0;
                this.tanR = 0;
            }

            public override string ToString()
            {
                return string.Format("{0}<-{1}->{2}", this.tanL, this.value, this.tanR);
            }

            /// <summary>
            /// Cubic Hermite blend over t in [0,1]: t=0 gives a.value and t=1 gives b.value.
            /// Example: a=0, b=1, all tangents 0, t=0.5 gives (1−0.75+0.25)·0 + (0.75−0.25)·1 =
            /// 0.5.
            /// </summary>
            public static double Eval(in ValueWithTangents a, in ValueWithTangents b, double t)
            {
                var t2 = t * t;
                var t3 = t2 * t;

                return
                       (1.000 - 3.000 * t2 + 2.000 * t3) * a.value +
                       (1.000 * t - 2.000 * t2 + 1.000 * t3) * a.tanR +
                       (1.000 * t2 - 1.000 * t3) * b.tanL +
                       (3.000 * t2 - 2.000 * t3) * b.value;
            }

            /// <summary>
            /// Exact derivative of Eval with respect to t, term by term. At t=0 it equals a.tanR
            /// and at t=1 it equals −b.tanL.
            /// </summary>
            public static double EvalDerivative(in ValueWithTangents a, in ValueWithTangents b, double t)
            {
                var t2 = t * t;

                return
                       (-6.000 * t + 6.000 * t2) * a.value +
                       (1.000 - 4.000 * t + 3.000 * t2) * a.tanR +
                       (2.000 * t - 3.000 * t2) * b.tanL +
                       (6.000 * t - 6.000 * t2) * b.value;
            }

            /// <summary>
            /// Turns a point inside the span into a new key that keeps the curve's slope. The
            /// derivative goes to tanR as is and to tanL negated, matching the stored sign. The
            /// tangents are in the span's own t units, so callers that split a span rescale them
            /// with ScaleTangents.
            /// </summary>
            public static ValueWithTangents EvalFull(in ValueWithTangents a, in ValueWithTangents b, double t)
            {
                var v = Eval(a, b, t);
                var d = EvalDerivative(a, b, t);

                return new ValueWithTangents { value = v, tanR = d, tanL = -d };
            }

            public double Eval(in ValueWithTangents b, double t)
            {
                return Eval(this, b, t);
            }

            public double EvalDerivative(in ValueWithTangents b, double t)
            {
                return EvalDerivative(this, b, t);
            }

            public ValueWithTangents EvalFull(in ValueWithTangents b, double t)
            {
                return EvalFull(this, b, t);
            }

            /// <summary>
            /// Multiplies only the tangents. Subdivision uses a factor of 0.5 because halving a
            /// span's parameter range halves dv/dt.
            /// </summary>
            public ValueWithTangents ScaleTangents(double l, double r)
            {
                return new ValueWithTangents {
                    value = this.value,
                    tanL = this.tanL * l,
                    tanR = this.tanR * r
                };
            }

            /// <summary>
            /// Writes the span from this to b as four floats (value, tanR, b.tanL, b.value) and
            /// advances ptr past them. The caller must leave room for four floats.
            /// </summary>
            internal unsafe void ToEngine(ref float* ptr, in ValueWithTangents b)
            {
                *ptr++ = (float)this.value;
                *ptr++ = (float)this.tanR;
                *ptr++ = (float)b.tanL;
                *ptr++ = (float)b.value;
            }
        };

        /// <summary>
        /// Three independent scalar channels: every operation applies the scalar version to x, y
        /// and z with the same b and t.
        /// </summary>
        public struct Vector3WithTangents
        {
            public ValueWithTangents x;
            public ValueWithTangents y;
            public ValueWithTangents z;

            public Vector3WithTangents(Vector3 value)
            {
                x = new ValueWithTangents(value.x);
                y = new ValueWithTangents(value.y);
                z = new ValueWithTangents(value.z);
            }

            public override string ToString()
            {
                return string.Format("x: {0}, y: {1}, z: {2}",
                    this.x, this.y, this.z);
            }

            public static Vector3 Eval(in Vector3WithTangents a, in Vector3WithTangents b, double t)
            {
                return
                    new Vector3(
                        (float)a.x.Eval(b.x, t),
                        (float)a.y.Eval(b.y, t),
                        (float)a.z.Eval(b.z, t));
            }

            public static Vector3 EvalDerivative(in Vector3WithTangents a, in Vector3WithTangents b, double t)
            {
                return
                    new Vector3(
                        (float)a.x.EvalDerivative(b.x, t),
                        (float)a.y.EvalDerivative(b.y, t),
                        (float)a.z.EvalDerivative(b.z, t));
            }

            public Vector3 Eval(in Vector3WithTangents b, double t)
            {
                return Eval(this, b, t);
            }

            public static Vector3WithTangents EvalFull(in Vector3WithTangents a, in Vector3WithTangents b, double t)
            {
                return new Vector3WithTangents {
                    x = a.x.EvalFull(b.x, t),
                    y = a.y.EvalFull(b.y, t),
                    z = a.z.EvalFull(b.z, t),
                };
            }

            public Vector3WithTangents EvalFull(in Vector3WithTangents b, double t)
            {
                return EvalFull(this, b, t);
            }

            public Vector3 EvalDerivative(in Vector3WithTangents b, double t)
            {
                return EvalDerivative(this, b, t);
            }

            public Vector3WithTangents ScaleTangents(double l, double r)
            {
                return new Vector3WithTangents {
                    x = this.x.ScaleTangents(l, r),
                    y = this.y.ScaleTangents(l, r),
                    z = this.z.ScaleTangents(l, r),
                };
            }

            /// <summary>
            /// Views of the stored doubles narrowed to float. Being get-only, they stay out of JSON
            /// written with WritablePropertiesOnlyResolver.
            /// </summary>
            public Vector3 Value { get { return new Vector3((float)x.value, (float)y.value, (float)z.value); } }
            public Vector3 TanL { get { return new Vector3((float)x.tanL, (float)y.tanL, (float)z.tanL); } }
            public Vector3 TanR { get { return new Vector3((float)x.tanR, (float)y.tanR, (float)z.tanR); } }

            /// <summary>
            /// Applies the matrix to row vectors (x' = x·M11 + y·M21 + z·M31 + M41), so the fourth
            /// row is the translation. Tangents are directions and never get the translation. The
            /// value gets it only when translate is true, which Point.Transform uses for pos and
            /// not for up.
            /// </summary>
            public Vector3WithTangents Transform(in SlimDX.Matrix matrix, bool translate)
            {
                return new Vector3WithTangents {
                    x = new ValueWithTangents {
                        value = (matrix.M11 * x.value) + (matrix.M21 * y.value) + (matrix.M31 * z.value) + (translate ? matrix.M41 : 0),
                        tanL = (matrix.M11 * x.tanL) + (matrix.M21 * y.tanL) + (matrix.M31 * z.tanL),
                        tanR = (matrix.M11 * x.tanR) + (matrix.M21 * y.tanR) + (matrix.M31 * z.tanR)
                    },
                    y = new ValueWithTangents {
                        value = (matrix.M12 * x.value) + (matrix.M22 * y.value) + (matrix.M32 * z.value) + (translate ? matrix.M42 : 0),
                        tanL = (matrix.M12 * x.tanL) + (matrix.M22 * y.tanL) + (matrix.M32 * z.tanL),
                        tanR = (matrix.M12 * x.tanR) + (matrix.M22 * y.tanR) + (matrix.M32 * z.tanR)
                    },
                    z = new ValueWithTangents {
                        value = (matrix.M13 * x.value) + (matrix.M23 * y.value) + (matrix.M33 * z.value) + (translate ? matrix.M43 : 0),
                        tanL = (matrix.M13 * x.tanL) + (matrix.M23 * y.tanL) + (matrix.M33 * z.tanL),
                        tanR = (matrix.M13 * x.tanR) + (matrix.M23 * y.tanR) + (matrix.M33 * z.tanR)
                    }
                };
            }

            /// <summary>
            /// Emits the x, y and z blocks of four floats each, twelve in total.
            /// </summary>
            internal unsafe void ToEngine(ref float* ptr, in Vector3WithTangents b)
            {
                this.x.ToEngine(ref ptr, b.x);
                this.y.ToEngine(ref ptr, b.y);
                this.z.ToEngine(ref ptr, b.z);
            }
        }

        /// <summary>
        /// Four scalar channels, used for Point.color, with the same per-channel rules as
        /// Vector3WithTangents.
        /// </summary>
        public struct Vector4WithTangents
        {
            public ValueWithTangents x;
            public ValueWithTangents y;
            public ValueWithTangents z;
            public ValueWithTangents w;

            public Vector4WithTangents(Vector4 value)
            {
                x = new ValueWithTangents(value.x);
                y = new ValueWithTangents(value.y);
                z = new ValueWithTangents(value.z);
                w = new ValueWithTangents(value.w);
            }

            public override string ToString()
            {
                return string.Format("x: {0}, y: {1}, z: {2}, w: {3}",
                    this.x, this.y, this.z, this.w);
            }

            public static Vector4 Eval(in Vector4WithTangents a, in Vector4WithTangents b, double t)
            {
                return
                    new Vector4(
                        (float)a.x.Eval(b.x, t),
                        (float)a.y.Eval(b.y, t),
                        (float)a.z.Eval(b.z, t),
                        (float)a.w.Eval(b.w, t));
            }

            public Vector4 Eval(in Vector4WithTangents b, double t)
            {
                return Eval(this, b, t);
            }

            public static Vector4WithTangents EvalFull(in Vector4WithTangents a, in Vector4WithTangents b, double t)
            {
                return new Vector4WithTangents {
                    x = a.x.EvalFull(b.x, t),
                    y = a.y.EvalFull(b.y, t),
                    z = a.z.EvalFull(b.z, t),
                    w = a.w.EvalFull(b.w, t),
                };
            }

            public Vector4WithTangents EvalFull(in Vector4WithTangents b, double t)
            {
                return EvalFull(this, b, t);
            }

            public Vector4WithTangents ScaleTangents(double l, double r)
            {
                return new Vector4WithTangents {
                    x = this.x.ScaleTangents(l, r),
                    y = this.y.ScaleTangents(l, r),
                    z = this.z.ScaleTangents(l, r),
                    w = this.w.ScaleTangents(l, r),
                };
            }

            /// <summary>
            /// Sixteen floats: the x, y, z and w blocks of four each.
            /// </summary>
            internal unsafe void ToEngine(ref float* ptr, in Vector4WithTangents b)
            {
                this.x.ToEngine(ref ptr, b.x);
                this.y.ToEngine(ref ptr, b.y);
                this.z.ToEngine(ref ptr, b.z);
                this.w.ToEngine(ref ptr, b.w);
            }
        }

        public partial struct Point : IVSerializable
        {
            /// <summary>
            /// Channels of one key: position, up direction, colour and size. ToEngine packs them as
            /// 12 + 12 + 16 + 4 = 44 floats per span, the value of Segment.sslength.
            /// </summary>
            public Vector3WithTangents pos;
            public Vector3WithTangents up;
            public Vector4WithTangents color;
            public ValueWithTangents size;

            public override string ToString()
            {
                return string.Format("Point @ {0}", pos);
            }

            /// <summary>
            /// Samples every channel of the span at t. forward is the raw position derivative, so
            /// its length is the speed in t units. up is normalised after interpolation because
            /// blending two unit vectors can shorten them.
            /// </summary>
            public static EvalResult Eval(in Point a, in Point b, double t)
            {
                var r = new EvalResult();

                var position = a.pos.Eval(b.pos, t);
                r.position = new Vector41(ref position);
                var forward = a.pos.EvalDerivative(b.pos, t);
                r.forward = new Vector40(ref forward);
                var up = a.up.Eval(b.up, t).Normalize();
                r.up = new Vector40(ref up);
                r.color = a.color.Eval(b.color, t);
                r.size = a.size.Eval(b.size, t);
                return r;
            }

            public EvalResult Eval(in Point b, double t)
            {
                return Eval(this, b, t);
            }

            /// <summary>
            /// Moves pos with the translation and rotates up without it; colour and size are copied
            /// unchanged.
            /// </summary>
            public Point Transform(in SlimDX.Matrix matrix)
            {
                return new Point {
                    pos = pos.Transform(matrix, true),
                    up = up.Transform(matrix, false),
                    color = color,
                    size = size,
                };
            }

            /// <summary>
            /// Builds a new key at t that keeps the curve's value and slope in the span's original
            /// t units. The subdividers then halve its tangents.
            /// </summary>
            public static Point EvalPoint(in Point a, in Point b, double t)
            {
                return new Point {
                    pos = a.pos.EvalFull(b.pos, t),
                    up = a.up.EvalFull(b.up, t),
                    color = a.color.EvalFull(b.color, t),
                    size = a.size.EvalFull(b.size, t),
                };
            }

            /// <summary>The Bezier control points of the span's position (tanL is the negated derivative at b).</summary>
            internal static void BezierControls(in Point a, in Point b, out double[] p0, out double[] p1, out double[] p2, out double[] p3)
            {
                p0 = new[] { a.pos.x.value, a.pos.y.value, a.pos.z.value };
                p3 = new[] { b.pos.x.value, b.pos.y.value, b.pos.z.value };
                // Hermite-to-Bezier mapping: the inner controls sit a third of a tangent from the
                // ends. Because tanL is stored negated, adding it moves p2 back along the arrival
                // direction. Example: a at 0 with tanR 3 and b at 3 with tanL −3 give controls 0,
                // 1, 2, 3.
                p1 = new[] { p0[0] + a.pos.x.tanR / 3, p0[1] + a.pos.y.tanR / 3, p0[2] + a.pos.z.tanR / 3 };
                p2 = new[] { p3[0] + b.pos.x.tanL / 3, p3[1] + b.pos.y.tanL / 3, p3[2] + b.pos.z.tanL / 3 };
            }

            /// <summary>An upper bound of the span's length: the length of its Bezier control polygon.</summary>
            public static double SegmentLengthUpperBound(in Point a, in Point b)
            {
                BezierControls(a, b, out double[] p0, out double[] p1, out double[] p2, out double[] p3);
                // A Bezier curve lies inside the convex hull of its controls, so it cannot be
                // longer than this polygon. The bound is exact for a straight, evenly parametrised
                // span such as 0, 1, 2, 3 (length 3).
                return Dist(p0, p1) + Dist(p1, p2) + Dist(p2, p3);
            }

            static double Dist(double[] a, double[] b)
            {
                double dx = a[0] - b[0], dy = a[1] - b[1], dz = a[2] - b[2];
                return Math.Sqrt(dx * dx + dy * dy + dz * dz);
            }

            public Point ScaleTangents(double l, double r)
            {
                return new Point {
                    pos = this.pos.ScaleTangents(l, r),
                    up = this.up.ScaleTangents(l, r),
                    color = this.color.ScaleTangents(l, r),
                    size = this.size.ScaleTangents(l, r),
                };
            }

            /// <summary>
            /// Writes 44 floats: the pos, up, colour and size blocks, each channel as a.value,
            /// a.tanR, b.tanL, b.value.
            /// </summary>
            internal unsafe void ToEngine(ref float* ptr, in Point b)
            {
                this.pos.ToEngine(ref ptr, b.pos);
                this.up.ToEngine(ref ptr, b.up);
                this.color.ToEngine(ref ptr, b.color);
                this.size.ToEngine(ref ptr, b.size);
            }

            void IVSerializable.Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
            {
                // Version 1 layout is pos, up, colour, size; Deserialize must read in this same
                // order.
                serializer.WriteVersion(1);

                serializer.WriteStruct(pos);
                serializer.WriteStruct(up);
                serializer.WriteStruct(color);
                serializer.WriteStruct(size);
            }

            void IVSerializable.Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
            {
                deserializer.ReadVersion(1);

                pos = deserializer.ReadStruct<Vector3WithTangents>();
                up = deserializer.ReadStruct<Vector3WithTangents>();
                color = deserializer.ReadStruct<Vector4WithTangents>();
                size = deserializer.ReadStruct<ValueWithTangents>();
            }
        }

        public partial struct Segment : IVSerializable
        {
            /// <summary>
            /// Keys in order. A closed segment adds one more span, from the last key back to the
            /// first.
            /// </summary>
            public Point[] points;
            public bool isClosed;

            /// <summary>
            /// Sum of the per-span arc lengths, valid only once arcInfos2 is built. Neither field
            /// is serialized, so a deserialized or newly built Segment recomputes both.
            /// </summary>
            [NonSerialized]
            private float totalLength;

            /// <summary>
            /// For each span, 31 cumulative length samples at t = 0, 1/30, …, 1. The last entry is
            /// that span's length.
            /// </summary>
            [NonSerialized] // velocity data
            private List<List<double>> arcInfos2;

            /// <summary>
            /// Floats per span in the engine buffer, matching the 44 that Point.ToEngine writes.
            /// </summary>
            private const int sslength = 44;

            public bool IsEmpty { get { return points == null || points.Length == 0; } }

            /// <summary>
            /// Maps t in [0,1] across all spans evenly by parameter, not by length. Example: an
            /// open segment of 4 keys has 3 spans, so t=0.5 becomes 1.5, which is span 1 at local
            /// 0.5.
            /// </summary>
            public EvalResult Eval(double t)
            {
                // [0 - 1]

                t = Math.Max(0, Math.Min(1, t));

                // For an open segment, t=1 would land on span index Length−1, which has no next
                // key. The index is therefore stepped back and the local parameter becomes 1: with
                // 4 keys, t=1 → 3 → span 2 at local 1. A closed segment wraps instead: t=1 gives
                // index Length, which modulo Length is key 0 at local 0.
                var lastPoint = !isClosed && t >= 0.999999; // split last point
                t *= (points.Length - (isClosed ? 0 : 1));

                int i = (int)t;
                if (lastPoint && i >= points.Length - 1) i--;
                return points[i % points.Length].Eval(points[(i + 1) % points.Length], t - i);
            }

            /// <summary>
            /// Number of spans: one per key when closed, one fewer when open, and zero when empty.
            /// </summary>
            internal int SubSegments { get { return IsEmpty ? 0 : (points.Length - (isClosed ? 0 : 1)); } }
            internal int EngineDataLen { get { return sslength * SubSegments; } }

            /// <summary>
            /// Writes SubSegments spans of 44 floats each. The modulo lets a closed segment's last
            /// span end at key 0.
            /// </summary>
            internal unsafe void ToEngine(ref float* ptr)
            {
                for (int i = 0; i < SubSegments; i++)
                {
                    points[i].ToEngine(ref ptr, points[(i + 1) % points.Length]);
                }
            }

            /// <summary>
            /// Reparametrises by arc length using the cached samples. t is scaled to a distance and
            /// the span holding it is found. The distance is then turned back into a local
            /// parameter by linear interpolation between the 30 sample steps.
            /// </summary>
            public EvalResult EvalWithConstVelocity(double t)
            {
                if (this.arcInfos2 == null) CalcVelocityData();

                t = t * this.totalLength;

                int seg = 0;
                // Walks the spans, subtracting each span's length until the distance fits. The
                // last span takes whatever remains, even past its end.
                for (; seg < this.arcInfos2.Count - 1; seg++)
                {
                    int count = this.arcInfos2[seg].Count;
                    var maxel = this.arcInfos2[seg][count - 1];
                    if (t <= maxel) break;
                    t -= maxel;
                }

                var arcInfos = this.arcInfos2[seg];

                int a = arcInfos.Count;
                double dm = a - 1;

                double u = t;
                // Finds the sample interval [cur, nxt] that contains the distance. The last
                // interval is also used when the distance exceeds the final sample, which
                // extrapolates u beyond 1. If no interval matches, as with a negative distance, u
                // keeps the raw distance.
                for (int i = 0; i < a - 1; i++)
                {
                    var cur = arcInfos[i];
                    var nxt = arcInfos[i + 1];

                    if (t < cur)
                        continue;

                    if (t > nxt)
                        if (i != a - 2)
                            continue;

                    // Example: a straight span of length 3 has samples every 0.1. A distance of
                    // 1.55 falls halfway through interval 15, so u = (15 + 0.5)/30 ≈ 0.5167.
                    u = (i + (t - cur) / (nxt - cur)) / dm;
                    break;
                }

                // seg counts spans, so it picks the same keys as Eval; for a closed segment the
                // last span wraps to key 0.
                return points[seg % points.Length]
                    .Eval(points[(seg + 1) % points.Length], u);
            }

            /// <summary>
            /// The result carries no cached velocity data; it is rebuilt on first use.
            /// </summary>
            public Segment Transform(SlimDX.Matrix matrix)
            {
                return new Segment {
                    isClosed = isClosed,
                    points =
                        points
                        .Select(p => p.Transform(matrix))
                        .ToArray()
                };
            }

            /// <summary>
            /// Splits spans in place until each span's control-polygon length is at most
            /// maxSegmentLen. A non-positive limit or an empty segment returns this unchanged. The
            /// shape is kept because every split inserts the exact midpoint with matching slopes.
            /// </summary>
            public Segment Subdivide(float maxSegmentLen)
            {
                if (maxSegmentLen <= 0)
                {
                    return this;
                }

                if (IsEmpty)
                {
                    return this;
                }

                var pts = new List<Point>(points);
                int i = 0;

                // The bound is re-read each pass because inserts grow pts. For a closed segment
                // the last span wraps with j = 0.
                while (i < pts.Count - (this.isClosed ? 0 : 1))
                {
                    var j = (i + 1) % pts.Count;

                    var pa = pts[i];
                    var pb = pts[j];

                    // can we do anything here
                    var ub = Point.SegmentLengthUpperBound(pa, pb);
                    if (ub > maxSegmentLen)
                    {
                        // pa and pb were read before these writes, so EvalPoint below still sees
                        // the unscaled tangents of the original span. Each half covers half the
                        // parameter range, hence the 0.5 factors on the tangents touching the
                        // split.
                        pts[i] = pa.ScaleTangents(1, 0.5);
                        pts[j] = pb.ScaleTangents(0.5, 1);

                        pts.Insert(i + 1,
                            Point.EvalPoint(pa, pb, 0.5)
                            .ScaleTangents(0.5, 0.5));
                    }
                    else
                    {
                        // Only an accepted span advances i. After a split, i stays put so the new
                        // first half is checked again. Example: for a straight, evenly
                        // parametrised span with bound 10 and limit 4, the halves of 5 split again
                        // into quarters of 2.5 before i moves on.
                        i++;
                    }
                }

                return new Segment { isClosed = this.isClosed, points = pts.ToArray() };
            }

            /// <summary>
            /// Splits like Subdivide, but only while either inner Bezier control lies farther than
            /// maxErr from the chord. The limit is compared squared to avoid square roots. Segments
            /// with fewer than two keys are returned unchanged.
            /// </summary>
            public Segment SubdivideAdaptive(double maxErr)
            {
                if (IsEmpty || points.Length < 2)
                {
                    return this;
                }

                var pts = new List<Point>(points);

                var e = new ErrorLimit { MaxErrSq = maxErr * maxErr };

                int i = 0;
                while (i < pts.Count - (this.isClosed ? 0 : 1))
                {
                    var j = (i + 1) % pts.Count;

                    var pa = pts[i];
                    var pb = pts[j];

                    if (ExceedsError(ref pa, ref pb, ref e))
                    {
                        pts[i] = pa.ScaleTangents(1, 0.5);
                        pts[j] = pb.ScaleTangents(0.5, 1);

                        pts.Insert(i + 1,
                            Point.EvalPoint(pa, pb, 0.5)
                            .ScaleTangents(0.5, 0.5));
                    }
                    else
                    {
                        i++;
                    }
                }

                return new Segment { isClosed = this.isClosed, points = pts.ToArray() };
            }

            /// <summary>
            /// Splits spans until the key count reaches tocount, or tocount + 1 for an open
            /// segment. Each pass goes left to right and splits every original span once, since i
            /// += 2 skips the midpoint and the second half. It stops mid-pass at the target, so
            /// extra keys land near the start. Example: open with 3 keys and tocount 4 gives target
            /// 5: span 0 splits (4 keys), then old span 1 splits (5 keys).
            /// </summary>
            public Segment SubdivideTo(int tocount)
            {
                if (IsEmpty)
                {
                    return this;
                }

                if (!isClosed && points.Length < 2)
                {
                    return this;
                }

                if (!isClosed) ++tocount;

                var pts = new List<Point>(points);

                while (pts.Count < tocount)
                {
                    int i = 0;
                    while (pts.Count < tocount && i < pts.Count - (this.isClosed ? 0 : 1))
                    {
                        var j = (i + 1) % pts.Count;

                        var pa = pts[i];
                        var pb = pts[j];

                        pts[i] = pa.ScaleTangents(1, 0.5);
                        pts[j] = pb.ScaleTangents(0.5, 1);

                        pts.Insert(i + 1,
                            Point.EvalPoint(pa, pb, 0.5)
                            .ScaleTangents(0.5, 0.5));

                        i += 2;
                    }
                }

                return new Segment { isClosed = this.isClosed, points = pts.ToArray() };
            }

            /// <summary>
            /// Builds the arc-length cache once; later calls return at once. Each span's length is
            /// a left Riemann sum of |dpos/dt| over 30 equal steps, stored cumulatively and already
            /// multiplied by the step 1/30. Example: a straight span from x=0 to x=3 with tanR 3
            /// and tanL −3 has constant speed 3, giving samples 0, 0.1, …, 3. Because Segment is a
            /// struct, the cache persists only when this runs on a variable such as an array
            /// element, not on a copy.
            /// </summary>
            public void CalcVelocityData()
            {
                if (this.arcInfos2 != null) return;

                this.arcInfos2 = new List<List<double>>(points.Length);
                this.totalLength = 0.0f;

                for (int i = 0; i < points.Length; i++)
                {
                    // figure out where we stop for curves
                    int ni = (i + 1) % points.Length;
                    // An open segment stops before the span from the last key back to the first.
                    if (ni == 0 && !isClosed) break;

                    var p0 = points[i].pos;
                    var p1 = points[ni].pos;

                    int steps = 30;
                    float arcLength = 0.0f;
                    int a = steps + 1;

                    var list = new List<double>(a);
                    this.arcInfos2.Add(list);

                    for (int ai = 0; ai <= steps; ai++)
                    {
                        // Each sample is recorded before the speed at ai is added, so entry ai
                        // sums the speeds at steps 0 … ai−1. The speed added at ai = 30 is never
                        // stored.
                        list.Add(arcLength / steps);

                        float deriv = p0.EvalDerivative(p1, ((float)ai / steps)).Length();

                        arcLength += deriv;
                    }

                    this.totalLength += (float)list[list.Count - 1];
                }
            }

            /// <summary>
            /// Replaces every key's up with one constant direction: the k axis of a plane fitted to
            /// the unit tangent directions of all keys. The up tangents of the result are zero.
            /// </summary>
            public Segment FixUpVectors()
            {
                if (IsEmpty)
                {
                    return this;
                }

                try
                {
                    // use fitted plane to calculate the Up vector of the points
                    var pointsForFit = new List<v3>();
                    // Both tangents are turned to point along travel (tanL is negated back) and
                    // normalised, so long tangents do not outweigh short ones. Zero tangents are
                    // skipped because they have no direction.
                    foreach (var p in points)
                    {
                        // Check for 0 in the direction of the tangents with computing power in mind
                        if (p.pos.TanL.LengthSquared > 0) pointsForFit.Add((-p.pos.TanL).Normalize());
                        if (p.pos.TanR.LengthSquared > 0) pointsForFit.Add((p.pos.TanR).Normalize());
                    }

                    var covmat = Misc.MakeCovarianceMatrix(pointsForFit);

                    var center = default(Vector3);
                    var eigenmat = default(Matrix33);
                    Misc.FitPlaneToCovarianceMatrix(ref covmat, ref center, ref eigenmat);

                    var up = eigenmat.k;

                    // A NaN axis falls back to +Y, which has z = 0 and so is not flipped below.
                    if (float.IsNaN(up.x) || float.IsNaN(up.y) || float.IsNaN(up.z)) up = new Vector3(0f, 1f, 0f);
                    // Keeps z ≤ 0, the same side as the (0, 0, −1) up passed in FromSVG.
                    if (up.z > 0) up = -up; // always face camera

                    return new Segment {
                        isClosed = isClosed,
                        points = points
                            .Select(p => new Point { pos = p.pos, color = p.color, size = p.size, up = new Vector3WithTangents(up) })
                            .ToArray()
                    };
                }
                catch { /* ignore any exception in the function that will not change anything */ }

                // Any exception thrown above, for example by the plane fit, leaves the segment as
                // it was.
                return this;
            }

            /// <summary>
            /// Fills near-zero position tangents (squared length below 1e-5) from the neighbouring
            /// span's slope. The ends of an open segment are left alone where no neighbour exists.
            /// Neighbours are read from the original points, so one fix does not feed the next.
            /// </summary>
            public Segment FixZeroTangents()
            {
                if (IsEmpty)
                {
                    return this;
                }

                try
                {
                    int c = points.Length;
                    var r = new Segment { isClosed = isClosed, points = new Point[c] };

                    for (int i = 0; i < c; i++)
                    {
                        var p = points[i];

                        if (isClosed || i > 0)
                        {
                            if (p.pos.TanL.LengthSquared < 1e-5f)
                            {
                                var pm = points[(i - 1 + c) % c];
                                // Sampled just inside the span because at t = 1 the derivative
                                // equals the zero tangent being replaced. The result points along
                                // the curve but can be short: about 6·0.999·0.001 ≈ 0.006 for a
                                // unit straight span with all tangents zero. It is negated to
                                // match the tanL sign.
                                var t = Point.Eval(pm, p, 1 - 1e-3);
                                p.pos.x.tanL = -t.forward.x;
                                p.pos.y.tanL = -t.forward.y;
                                p.pos.z.tanL = -t.forward.z;
                            }
                        }

                        if (isClosed || i < (c - 1))
                        {
                            if (p.pos.TanR.LengthSquared < 1e-5f)
                            {
                                var pp = points[(i + 1) % c];
                                // Same idea at the start of the outgoing span, stored as is in
                                // tanR.
                                var t = Point.Eval(p, pp, 1e-3);
                                p.pos.x.tanR = t.forward.x;
                                p.pos.y.tanR = t.forward.y;
                                p.pos.z.tanR = t.forward.z;
                            }
                        }

                        // p is a copy of the key, so the edits above land only in the new array.
                        r.points[i] = p;
                    }

                    return r;
                }
                catch { /* ignore any exception in the function that will not change anything */ }

                return this;
            }

            public override string ToString()
            {
                if (IsEmpty) return "empty";
                return string.Format("{0} points", points.Length) + (isClosed ? ", closed" : "");
            }

            /// <summary>
            /// Reads points and then isClosed, the order Serialize writes them.
            /// </summary>
            void IVSerializable.Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
            {
                deserializer.ReadVersion(1);

                points = (Point[])deserializer.ReadObject();
                isClosed = deserializer.ReadBoolean();
            }

            void IVSerializable.Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
            {
                serializer.WriteVersion(1);

                serializer.Write(points);
                serializer.Write(isClosed);
            }

            /// <summary>
            /// Fills the cache lazily; on a copy of the Segment the cache is filled in that copy
            /// only.
            /// </summary>
            internal float Length
            {
                get
                {
                    if (this.arcInfos2 == null)
                    {
                        CalcVelocityData();
                    }
                    return this.totalLength;
                }
            }

            /// <summary>
            /// Carries the squared tolerance so ExceedsError can compare squared distances.
            /// </summary>
            internal struct ErrorLimit
            {
                public double MaxErrSq;
            }

            /// <summary>
            /// Whether the span from a to b bends further from its chord than the limit allows: the
            /// span's Bezier control points (a + tanR / 3, b + tanL / 3) are measured against the chord.
            /// </summary>
            static bool ExceedsError(ref Point a, ref Point b, ref ErrorLimit e)
            {
                Point.BezierControls(a, b, out double[] p0, out double[] p1, out double[] p2, out double[] p3);
                return DistSqToLine(p1, p0, p3) > e.MaxErrSq || DistSqToLine(p2, p0, p3) > e.MaxErrSq;
            }

            /// <summary>
            /// Squared distance from p to the line segment a–b: the projection is clamped to [0,1],
            /// and a zero-length chord measures to a. Example: a=(0,0,0), b=(2,0,0), p=(1,1,0)
            /// gives t=0.5 and a result of 1.
            /// </summary>
            static double DistSqToLine(double[] p, double[] a, double[] b)
            {
                double[] ab = { b[0] - a[0], b[1] - a[1], b[2] - a[2] };
                double[] ap = { p[0] - a[0], p[1] - a[1], p[2] - a[2] };
                double len2 = ab[0] * ab[0] + ab[1] * ab[1] + ab[2] * ab[2];
                double t = len2 > 0 ? Math.Max(0, Math.Min(1, (ap[0] * ab[0] + ap[1] * ab[1] + ap[2] * ab[2]) / len2)) : 0;
                double dx = ap[0] - ab[0] * t, dy = ap[1] - ab[1] * t, dz = ap[2] - ab[2] * t;
                return dx * dx + dy * dy + dz * dz;
            }
        }

        /// <summary>
        /// Json.NET resolver that drops properties with no setter, so get-only views such as
        /// IsEmpty, SegmentCount and Value/TanL/TanR are neither written nor expected. Public
        /// fields still go through.
        /// </summary>
        private class WritablePropertiesOnlyResolver : DefaultContractResolver
        {
            protected override IList<JsonProperty> CreateProperties(Type type,
                MemberSerialization memberSerialization)
            {
                var props = base.CreateProperties(type, memberSerialization);
                return props.Where(p => p.Writable).ToList();
            }
        }

        /// <summary>
        /// Renderer that draws nothing. FromSVG passes it to Path so elements can build their
        /// geometry, and it answers bound and clip queries with the whole document.
        /// </summary>
        private class FakeSvgRenderer : ISvgRenderer, IDisposable
        {
            private readonly SvgDocument doc;

            public FakeSvgRenderer(SvgDocument doc)
            {
                this.doc = doc;
            }

            /// <summary>
            /// Reports points per inch as the vertical DPI, so device values match the devToMeters
            /// conversion in FromSVG.
            /// </summary>
            public float DpiY => SvgDocument.PointsPerInch;

            public CompositingMode CompositingMode { get; set; }
            public SmoothingMode SmoothingMode { get; set; }
            public System.Drawing.Drawing2D.Matrix Transform { get; set; }

            public void Dispose()
            {
            }

            public void DrawImage(Image image, RectangleF destRect, RectangleF srcRect, GraphicsUnit graphicsUnit)
            {
            }

            public void DrawImage(Image image, RectangleF destRect, RectangleF srcRect, GraphicsUnit graphicsUnit, float opacity)
            {
            }

            public void DrawImageUnscaled(Image image, System.Drawing.Point location)
            {
            }

            public void DrawPath(Pen pen, GraphicsPath path)
            {
            }

            public void FillPath(Brush brush, GraphicsPath path)
            {
            }

            public ISvgBoundable GetBoundable()
            {
                return doc;
            }

            public Region GetClip()
            {
                return new Region(doc.Bounds);
            }

            public ISvgBoundable PopBoundable()
            {
                return doc;
            }

            public void RotateTransform(float fAngle, System.Drawing.Drawing2D.MatrixOrder order = System.Drawing.Drawing2D.MatrixOrder.Append)
            {
            }

            public void ScaleTransform(float sx, float sy, System.Drawing.Drawing2D.MatrixOrder order = System.Drawing.Drawing2D.MatrixOrder.Append)
            {
            }

            public void SetBoundable(ISvgBoundable boundable)
            {
            }

            public void SetClip(Region region, CombineMode combineMode = CombineMode.Replace)
            {
            }

            public void TranslateTransform(float dx, float dy, System.Drawing.Drawing2D.MatrixOrder order = System.Drawing.Drawing2D.MatrixOrder.Append)
            {
            }
        }

        /// <summary>
        /// One sample of a span as returned by Point.Eval: position, unnormalised forward, unit up,
        /// colour and size.
        /// </summary>
        public struct EvalResult
        {
            public Vector41 position;
            public Vector40 forward;
            public Vector40 up;
            public Vector4 color;
            public double size;
        }
    }
}
