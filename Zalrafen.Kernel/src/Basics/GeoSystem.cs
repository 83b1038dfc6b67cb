/*
 * Converts a longitude/latitude pair into a transform matrix. The pair is offset, optionally
 * Mercator-projected into units where 180 degrees equals 1, shifted by the origin and scaled into
 * the translation row. When a scale mode is given, per-axis scale factors are also set so that
 * degrees or meters map into the same units.
 */
using System;

namespace Zalrafen.Basics
{
    public class GeoSystem
    {
        public enum ConvertScale
        { 
            None,
            Degrees,
            Meters,
        }


        public enum Projection { None, Mercator }

        public Projection projection;
        public double OriginX;
        public double OriginY;
        public double OffsetX;
        public double OffsetY;
        public double ScaleX = 1;
        public double ScaleY = 1;

        /// <summary>
        /// The translation goes in row l and the scale on the diagonal; for example, lon 90 with no
        /// projection gives x = 0.5 before the origin and scale are applied.
        /// </summary>
        public Kernel.Engine.Matrix44A Convert(double lon, double lat, ConvertScale scale)
        {
            lon += OffsetX;
            lat += OffsetY;

            // The offset latitude is kept in degrees because the Mercator branch overwrites lat
            // with radians, and the meters scale still needs degrees.
            var oLat = lat;

            double x = 0, y = 0;

            switch (projection)
            {
                case Projection.None:
                    x = (lon / 180);
                    y = (lat / 180);
                    break;
                case Projection.Mercator:
                    x = (lon / 180);
                    lat = lat / 180 * Math.PI;
                    // This is the Mercator y, divided by π so it matches x; at latitude 0 this is
                    // ln(1)/π = 0.
                    y = (Math.Log((Math.Sin(lat) + 1) / Math.Cos(lat)) / Math.PI);
                    break;
            }

            var ret = Kernel.Engine.Matrix44A.Identity;

            ret.l.x = (float)((x - OriginX) * ScaleX);
            ret.l.y = (float)((y - OriginY) * ScaleY);

            if (scale != ConvertScale.None)
            {
                // For degrees, one unit is 1/180, the same as the projection's divisor.
                double scaleFac = 1.0 / 180; /* Degrees */
                if (scale == ConvertScale.Meters)
                {
                    double latlen = 111321.5430;
                    // For meters, a meter is divided into degrees using the length of one degree
                    // times the cosine of the latitude; at latitude 0 that is 1/(180·111321.543).
                    scaleFac /= latlen * Math.Cos(oLat / 180 * Math.PI);
                }

                ret.i.x = (float)(scaleFac * ScaleX);
                ret.j.y = (float)(scaleFac * ScaleY);

                // z has no axis of its own, so it uses the mean of both axis scales.
                ret.k.z = (float)(scaleFac * ((ScaleX + ScaleY) / 2.0));
            }

            return ret;
        }
    }
}
