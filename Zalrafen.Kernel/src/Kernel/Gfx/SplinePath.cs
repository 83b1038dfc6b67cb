/*
 * Holds a spline path as an array of Segments and forwards evaluation, transforms and subdivision
 * to them, returning new paths rather than changing this one. It also packs the path into a flat
 * float buffer for the engine, cached after the first build. The path can be read and written in a
 * versioned binary form and a JSON envelope, and read from SVG drawings. FromSVG walks the SVG
 * tree, converts each visible shape's geometry to meters with Y flipped, and finishes with
 * FixZeroTangents. The PathState helpers accumulate keys into Segments one at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.IO;
using Svg;
using System.Drawing;
using System.Reflection;
using System.IO;
using Newtonsoft.Json;
using System.ComponentModel;


namespace Zalrafen.Kernel.Gfx
{
    public partial class SplinePath : IVSerializable
    {
        public Segment[] segments;
        /// <summary>
        /// Float buffer built by GetEngineData and reused on every later call. The derived paths
        /// returned below do not carry it over.
        /// </summary>
        private float[] engineData;
        /// <summary>
        /// Namespace string that FromJSON requires as the value of the leading "@" property and
        /// that ToJSON writes there.
        /// </summary>
        private const string JsonNS = "http://zalrafen.com/SplinePath/1.0";

        public bool IsEmpty { get { return segments == null || segments.Length == 0; } }
        public int SegmentCount { get { return IsEmpty ? 0 : segments.Length; } }

        public EvalResult Eval(int seg, double t)
        {
            if (IsEmpty) throw new InvalidOperationException("Path is empty");
            if (seg < 0 || seg >= segments.Length) throw new ArgumentOutOfRangeException(nameof(seg));

            return segments[seg].Eval(t);
        }

        public EvalResult EvalWithConstVelocity(int seg, double t)
        {
            if (IsEmpty) throw new InvalidOperationException("Path is empty");
            if (seg < 0 || seg >= segments.Length) throw new ArgumentOutOfRangeException(nameof(seg));

            return segments[seg].EvalWithConstVelocity(t);
        }

        /// <summary>
        /// Spreads t over the whole path by arc length. t is scaled to a distance over the summed
        /// segment lengths and the segment holding it is found. The remainder is then normalised by
        /// that segment's length. Example: with lengths 2 and 6, t=0.5 gives distance 4; segment 0
        /// is passed (4 ≥ 2), leaving 2, and segment 1 gets 2/6 ≈ 0.333.
        /// </summary>
        public EvalResult EvalWithConstVelocity(double t)
        {
            if (IsEmpty) throw new InvalidOperationException("Path is empty");

            t = Math.Max(0, Math.Min(1, t));

            float velsum = 0;
            // seg is a copy, so Length fills the cache only in that copy. Calling CalcVelocityData
            // first stores the caches in the array and avoids recomputing them here.
            foreach (var seg in segments) velsum += seg.Length;

            t *= velsum;

            float velseg = 0;
            int iseg = 0;

            for (; iseg < segments.Length; iseg++)
            {
                velseg = segments[iseg].Length;
                // The last segment takes any remainder, so rounding cannot run past the end.
                if (t < velseg || iseg == segments.Length - 1) break;
                t -= velseg;
            }

            return segments[iseg].EvalWithConstVelocity(t / velseg);
        }

        public SplinePath Transform(SlimDX.Matrix matrix)
        {
            // An identity matrix returns this same instance rather than a copy.
            if (matrix.IsIdentity) return this;

            return new SplinePath {
                segments =
                    segments
                    .Select(s => s.Transform(matrix))
                    .ToArray(),
            };
        }

        public SplinePath Subdivide(float maxSegmentLen)
        {
            return new SplinePath {
                segments =
                    segments
                    .Select(s => s.Subdivide(maxSegmentLen))
                    .ToArray(),
            };
        }

        public SplinePath SubdivideAdaptive(double maxErr)
        {
            return new SplinePath {
                segments =
                    segments
                    .Select(s => s.SubdivideAdaptive(maxErr))
                    .ToArray(),
            };
        }

        // Subdivide to same count (just to avoid visual artifacts)
        public SplinePath SubdivideToEqualCount()
        {
            return new SplinePath {
                segments =
                    segments
                    .Select(s => s.SubdivideTo(segments.Max(ss => ss.points.Length)))
                    .ToArray()
            };
        }

        public SplinePath FixUpVectors()
        {
            return new SplinePath {
                segments =
                    segments
                    .Select(s => s.FixUpVectors())
                    .ToArray()
            };
        }

        public SplinePath FixZeroTangents()
        {
            return new SplinePath {
                segments =
                    segments
                    .Select(s => s.FixZeroTangents())
                    .ToArray()
            };
        }

        /// <summary>
        /// Returns the segments from first to last inclusive, given in either order. A negative
        /// first becomes 0, a last past the end just takes fewer, and a first past the end gives
        /// none. Example: (3, 1) gives segments 1, 2 and 3. The Segment structs are copied but
        /// share their points arrays.
        /// </summary>
        public SplinePath SelectSegments(int first, int last)
        {
            if (last < first) Misc.Swap(ref first, ref last);
            if (first < 0) first = 0;

            var r = new SplinePath();
            r.segments = first < segments.Length ? segments.Skip(first).Take(last - first + 1).ToArray() : new Segment[0];
            return r;
        }

        /// <summary>
        /// Runs on the array elements themselves, so the caches persist for later
        /// EvalWithConstVelocity and Length calls.
        /// </summary>
        public void CalcVelocityData()
        {
            for (int i = 0; i < segments.Length; i++)
            {
                segments[i].CalcVelocityData();
            }
        }

        /// <summary>
        /// Buffer layout: span count, a closed flag taken from the first chosen segment, then 44
        /// floats per span. Example: one open segment with 3 keys has 2 spans, giving 2 + 88 = 90
        /// floats that start with 2, 0. The second return value is true only when this call built
        /// the buffer.
        /// </summary>
        public (float[], bool) GetEngineData(int usesegment = -1)
        {
            bool freeArray;

            // Once built, the cached buffer is returned for any usesegment, even one different
            // from the first call's.
            if (engineData != null)
            {
                freeArray = false;
            }
            else if (IsEmpty)
            {
                // An empty path gets a two-float header of zeros: no spans, not closed.
                engineData = new float[2];
                freeArray = true;
            }
            else
            {
                // A usesegment of −1 selects all segments; any other value is used as an index
                // into segments.
                var segs = (usesegment == -1) ? segments : new[] { segments[usesegment] };

                engineData = new float[2 + segs.Sum(s => s.EngineDataLen)];
                unsafe
                {
                    fixed (float* ed = engineData)
                    {
                        var ptr = ed;

                        *ptr++ = segs.Sum(s => s.SubSegments);
                        *ptr++ = segs[0].isClosed ? 1 : 0;

                        foreach (var p in segs) p.ToEngine(ref ptr);
                    }
                }
                freeArray = true;
            }
            return (engineData, freeArray);
        }

        public override string ToString()
        {
            if (IsEmpty) return "empty";
            return string.Format("{0} segments, {1} points", segments.Length, segments.Sum(s => s.points.Length));
        }

        void IVSerializable.Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            // Version 2 stores a Segment array. Anything older holds a single segment's points and
            // isClosed flag directly, which are read here into a one-segment path.
            var version = deserializer.ReadVersion(2);
            if (version >= 2)
            {
                segments = (Segment[])deserializer.ReadObject();
            }
            else
            {
                // old format
                segments = new Segment[1];
                segments[0] = new Segment
                {
                    points = (Point[])deserializer.ReadObject(),
                    isClosed = deserializer.ReadBoolean(),
                };
            }
        }

        void IVSerializable.Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            serializer.WriteVersion(2);

            serializer.Write(segments);
        }

        /// <summary>
        /// Accepts only this exact token order: an object whose first property is "@" with JsonNS,
        /// then "Path" with the path itself, then the end of the object. Anything else throws
        /// JsonSerializationException. Disposing the reader closes the passed stream.
        /// </summary>
        public static SplinePath FromJSON(Stream stream)
        {
            SplinePath r = null;

            JsonSerializer json = new JsonSerializer
            {
                NullValueHandling = NullValueHandling.Ignore,
                Formatting = Formatting.Indented,
                DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate,
                ContractResolver = new WritablePropertiesOnlyResolver()
            };

            using (var sr = new StreamReader(stream))
            using (JsonReader reader = new JsonTextReader(sr))
            {
                reader.Read();
                if (reader.TokenType != JsonToken.StartObject) throw new JsonSerializationException("object expected");

                reader.Read();
                if (reader.TokenType != JsonToken.PropertyName || (string)reader.Value != "@") throw new JsonSerializationException("'@' expected");

                reader.Read();
                if (reader.TokenType != JsonToken.String || (string)reader.Value != JsonNS) throw new JsonSerializationException("Wrong NS declaration, must be " + JsonNS);

                reader.Read();
                if (reader.TokenType != JsonToken.PropertyName || (string)reader.Value != "Path") throw new JsonSerializationException("'Path' expected");

                // Moves onto the value's first token so Deserialize reads the whole path object.
                reader.Read();
                r = json.Deserialize<SplinePath>(reader);

                reader.Read();
                if (reader.TokenType != JsonToken.EndObject) throw new JsonSerializationException("object end expected");
            }

            return r;
        }

        /// <summary>
        /// Writes the envelope that FromJSON expects. Disposing the writer flushes and closes the
        /// passed stream.
        /// </summary>
        [Localizable(false)]
        public void ToJSON(Stream stream)
        {
            JsonSerializer json = new JsonSerializer
            {
                NullValueHandling = NullValueHandling.Ignore,
                Formatting = Formatting.Indented,
                DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate,
                ContractResolver = new WritablePropertiesOnlyResolver()
            };

            using (var sw = new StreamWriter(stream))
            using (JsonWriter writer = new JsonTextWriter(sw))
            {
                writer.WriteStartObject();

                writer.WritePropertyName("@");
                writer.WriteValue(JsonNS);

                writer.WritePropertyName("Path");
                json.Serialize(writer, this);

                writer.WriteEndObject();
            }
        }

        /// <summary>
        /// Converts SVG shapes to segments in meters. User units are scaled to the document's
        /// physical size and offset so the viewBox's aspect-ratio anchor becomes the origin. Y is
        /// negated because SVG's Y axis points down.
        /// </summary>
        public static SplinePath FromSVG(Stream stream)
        {
            var doc = SvgDocument.Open<SvgDocument>(stream);
            var segs = new List<Segment>();

            // Pivot
            float pivotX = 0;
            float scaleX = 1;
            float pivotY = 0;
            float scaleY = 1;

            // Meters per device unit, with device units counted at points per inch.
            var devToMeters = 0.0254f / SvgDocument.PointsPerInch;
            if (doc.ViewBox.Width > 0 && doc.ViewBox.Height > 0)
            {
                var docWidthMeters = doc.Width.ToDeviceValue(null, UnitRenderingType.Horizontal, doc) * devToMeters;
                var docHeightMeters = doc.Height.ToDeviceValue(null, UnitRenderingType.Vertical, doc) * devToMeters;

                // Example: a 100×50 viewBox on a document whose size resolves to 0.1 m × 0.05 m
                // gives 0.001 m per user unit on both axes.
                scaleX = docWidthMeters / doc.ViewBox.Width;
                scaleY = docHeightMeters / doc.ViewBox.Height;

                switch (doc.AspectRatio.Align)
                {
                    case SvgPreserveAspectRatio.xMinYMin: pivotX = 0; pivotY = 0; break;
                    case SvgPreserveAspectRatio.xMidYMin: pivotX = 0.5f; pivotY = 0; break;
                    case SvgPreserveAspectRatio.xMaxYMin: pivotX = 1; pivotY = 0; break;

                    case SvgPreserveAspectRatio.xMinYMid: pivotX = 0; pivotY = 0.5f; break;
                    case SvgPreserveAspectRatio.xMidYMid:
                    // Alignments not listed here, including none, fall to the centre through
                    // default.
                    default: pivotX = 0.5f; pivotY = 0.5f; break;
                    case SvgPreserveAspectRatio.xMaxYMid: pivotX = 1; pivotY = 0.5f; break;

                    case SvgPreserveAspectRatio.xMinYMax: pivotX = 0; pivotY = 1; break;
                    case SvgPreserveAspectRatio.xMidYMax: pivotX = 0.5f; pivotY = 1; break;
                    case SvgPreserveAspectRatio.xMaxYMax: pivotX = 1; pivotY = 1; break;
                }

                // Turns the fraction into viewBox coordinates. With xMidYMid and viewBox 0 0 100
                // 50 the pivot is (50, 25), so user point (100, 0) maps to (0.05, 0.025) m after
                // the Y flip.
                pivotX = doc.ViewBox.MinX + pivotX * doc.ViewBox.Width;
                pivotY = doc.ViewBox.MinY + pivotY * doc.ViewBox.Height;
            }
            else
            {
                // Without a usable viewBox, coordinates are taken as device units and the origin
                // stays at 0, 0.
                scaleX = scaleY = devToMeters;
            }

            scaleY = -scaleY;

            // Read by reflection because the property is not public. Elements for which it is
            // false are skipped.
            var renderableP = typeof(SvgVisualElement).GetProperty("Renderable", BindingFlags.NonPublic | BindingFlags.Instance);

            var renderer = new FakeSvgRenderer(doc);

            Func<PointF, Vector3> Xf = p => new Vector3((p.X - pivotX) * scaleX, (p.Y - pivotY) * scaleY, 0);

            // Depth-first walk carrying the accumulated transform. The matrix is cloned before
            // being multiplied so the changes do not leak to siblings or the parent.
            void recurse(SvgElement elem, System.Drawing.Drawing2D.Matrix matrix)
            {
                if (elem.Transforms != null && elem.Transforms.Count > 0)
                {
                    matrix = matrix.Clone();

                    foreach (var t in elem.Transforms)
                    {
                        matrix.Multiply(t.Matrix);
                    }
                }

                if (elem is SvgVisualElement vElem && vElem.Visible && (bool)renderableP.GetValue(vElem) && vElem.Display != "none")
                {
                    var path = vElem.Path(renderer);
                    if (path != null)
                    {
                        // The stroke width becomes the keys' size, converted to meters like the
                        // document size.
                        var strokeWidth = vElem.StrokeWidth.ToDeviceValue(null, UnitRenderingType.Other, doc) * devToMeters;

                        segs.AddRange(SegmentsFromGraphicsPath(
                            path,
                            matrix,
                            Xf,
                            new Vector4(1, 1, 1, 1),
                            strokeWidth,
                            new Vector3(0, 0, -1)));
                    }
                }

                foreach (var child in elem.Children)
                {
                    recurse(child, matrix);
                }
            }

            recurse(doc, new System.Drawing.Drawing2D.Matrix());

            // AddPoint creates keys with zero tangents; FixZeroTangents fills any that are still
            // near zero from neighbouring spans.
            return new SplinePath { segments = segs.ToArray() }.FixZeroTangents();
        }

        /// <summary>
        /// Builder state passed by ref: curPoint is the key still pending, points holds the keys of
        /// the open segment, and segs holds the finished segments. color, width and up stamp every
        /// new key.
        /// </summary>
        private struct PathState
        {
            public Point? curPoint;
            public List<Point> points;
            public Vector4 color;
            public float width;
            public Vector3 up;
            public List<Segment> segs;
            public bool closed;
        };

        /// <summary>
        /// Commits the pending key, if there is one.
        /// </summary>
        private static void EndCurPoint(ref PathState z)
        {
            if (z.curPoint == null) return;
            z.points.Add(z.curPoint.Value);
            z.curPoint = null;
        }

        /// <summary>
        /// Commits the previous pending key and starts a new one with zero tangents and the current
        /// colour, width and up.
        /// </summary>
        private static void AddPoint(Vector3 point, ref PathState z)
        {
            EndCurPoint(ref z);
            z.curPoint =
                new Point {
                    pos = new Vector3WithTangents(point),
                    color = new Vector4WithTangents(z.color),
                    size = new ValueWithTangents(z.width),
                    up = new Vector3WithTangents(z.up),
                };
        }

        /// <summary>
        /// Closes the current segment: commits the pending key, emits a Segment only if it has
        /// keys, and resets closed, so an empty run leaves no segment. ToArray copies the keys, so
        /// clearing the list for reuse does not touch the stored segment.
        /// </summary>
        private static void EndPathSegment(ref PathState z)
        {
            EndCurPoint(ref z);

            if (z.points.Count > 0)
            {
                z.segs.Add(new Segment { points = z.points.ToArray(), isClosed = z.closed});
                z.points.Clear();
            }
            z.closed = false;
        }
    }
}
