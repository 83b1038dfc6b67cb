/*
 * OOBB holds a box as eight corner points plus its extents along X, Y and Z. The min/max
 * constructor builds an axis-aligned box with exact extents. The corner constructor stores raw
 * extents with a matrix, and those extents are scaled by the matrix's row lengths the first time
 * XDim, YDim or ZDim is read. Transform moves one corner as a point and the three edges from it as
 * directions, then rebuilds the other corners, while TransformReference moves every corner as a
 * point. The axis-alignment result is computed on demand and cached in a nullable that both
 * transform methods reset; neither transform changes the stored extents.
 */
using System;
using System.Windows;

using SlimDX;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Sys;
using Vector3 = SlimDX.Vector3;

namespace Zalrafen.Kernel.Sys
{
    internal struct OOBB
    {
        /// <summary>
        /// Absolute tolerance for treating an edge component as zero in the alignment test.
        /// </summary>
        private const float floatComparisonEpsilon = 0.0001f;
        /// <summary>
        /// Default value: all corners at zero and an all-zero matrix, so its extents read as 0.
        /// </summary>
        internal static OOBB Empty;

        /// <summary>
        /// Read only by CalculateSize to scale the stored extents; identity for boxes built from
        /// min and max.
        /// </summary>
        private SlimDX.Matrix transformation;
        #region IsFromMatrix

        private bool isFromMatrix;

        internal bool FromMatrix
        {
            get { return isFromMatrix; }
            private set { isFromMatrix = value; }
        }

        #endregion IsFromMatrix

        #region IsAxisAligned

        /// <summary>
        /// Null means not yet computed.
        /// </summary>
        private bool? isAxisAligned;

        internal bool IsAxisAligned
        {
            get
            {
                if (!isAxisAligned.HasValue)
                {
                    CheckAxisAlignment();

                    return isAxisAligned.Value;
                }
                else
                    return isAxisAligned.Value;
            }
        }

        #endregion IsAxisAligned

        #region Width

        /// <summary>
        /// True once xDim, yDim and zDim are final; false while they still need scaling by
        /// transformation.
        /// </summary>
        private bool hasValidSize;
        private float xDim;

        internal float XDim
        {
            get
            {
                if (!hasValidSize)
                    CalculateSize();

                return xDim;
            }
        }

        private float yDim;

        internal float YDim
        {
            get
            {
                if (!hasValidSize)
                    CalculateSize();

                return yDim;
            }
        }

        private float zDim;

        internal float ZDim
        {
            get
            {
                if (!hasValidSize)
                    CalculateSize();

                return zDim;
            }
        }

        #endregion Width

        #region 8 Points

        /// <summary>
        /// From the min/max constructor: F/R is min/max Z, B/T is min/max Y, L/R is min/max X.
        /// </summary>
        private Vector3 ftl;

        internal Vector3 FTL
        {
            get { return ftl; }
            private set { ftl = value; }
        }

        private Vector3 ftr;

        internal Vector3 FTR
        {
            get { return ftr; }
            private set { ftr = value; }
        }

        private Vector3 fbl;

        internal Vector3 FBL
        {
            get { return fbl; }
            private set { fbl = value; }
        }

        private Vector3 fbr;

        internal Vector3 FBR
        {
            get { return fbr; }
            private set { fbr = value; }
        }

        private Vector3 rtl;

        internal Vector3 RTL
        {
            get { return rtl; }
            private set { rtl = value; }
        }

        private Vector3 rtr;

        internal Vector3 RTR
        {
            get { return rtr; }
            private set { rtr = value; }
        }

        private Vector3 rbl;

        internal Vector3 RBL
        {
            get { return rbl; }
            private set { rbl = value; }
        }

        private Vector3 rbr;

        internal Vector3 RBR
        {
            get { return rbr; }
            private set { rbr = value; }
        }

        #endregion 8 Points

        internal OOBB(Vector3 min, Vector3 max, bool fromMatrix)
        {
            // Extents are max minus min per axis, e.g. min (0,0,0), max (2,4,6) gives 2, 4, 6,
            // already final.
            xDim = (max.X - min.X);
            yDim = (max.Y - min.Y);
            zDim = (max.Z - min.Z);

            fbl = min;
            fbr = new Vector3(max.X, min.Y, min.Z);
            ftl = new Vector3(min.X, max.Y, min.Z);
            rbl = new Vector3(min.X, min.Y, max.Z);

            rtl = new Vector3(min.X, max.Y, max.Z);
            rbr = new Vector3(max.X, min.Y, max.Z);
            ftr = new Vector3(max.X, max.Y, min.Z);
            rtr = max;

            isAxisAligned = null;
            transformation = SlimDX.Matrix.Identity;
            hasValidSize = true;
            FromMatrix = fromMatrix;
        }

        internal OOBB(Vector3 ftl, Vector3 ftr, Vector3 fbl, Vector3 fbr, Vector3 rtl, Vector3 rtr, Vector3 rbl, Vector3 rbr, float width, float height, float depth, SlimDX.Matrix transformation, bool fromMatrix)
        {
            // Extents are stored unscaled here; hasValidSize false defers scaling by
            // transformation to CalculateSize.
            this.xDim = width;
            this.yDim = height;
            this.zDim = depth;
            this.fbl = fbl;
            this.fbr = fbr;
            this.ftl = ftl;
            this.rbl = rbl;
            this.rtl = rtl;
            this.rbr = rbr;
            this.ftr = ftr;
            this.rtr = rtr;
            isAxisAligned = null;
            this.transformation = transformation;
            hasValidSize = false;
            this.FromMatrix = fromMatrix;
        }

        internal void Transform(SlimDX.Matrix transform)
        {
            // An identity matrix changes nothing, so the cached alignment result is kept.
            if (transform.IsIdentity)
                return;

            isAxisAligned = null;

            // The three edges leaving fbl along the box's width, height and depth.
            Vector3 dimFbl_Fbr = fbr - fbl;
            Vector3 dimFbl_Ftl = ftl - fbl;
            Vector3 dimFbl_Rbl = rbl - fbl;

            Vector3 transFbl_Fbr;
            // TransformNormal ignores translation, so edges turn and scale but do not move.
            Vector3.TransformNormal(ref dimFbl_Fbr, ref transform, out transFbl_Fbr);

            Vector3 transFbl_Ftl;
            Vector3.TransformNormal(ref dimFbl_Ftl, ref transform, out transFbl_Ftl);

            Vector3 transFbl_Rbl;
            Vector3.TransformNormal(ref dimFbl_Rbl, ref transform, out transFbl_Rbl);

            Vector3 tmp = fbl;
            // Only this corner takes the translation; the others follow from it through the
            // transformed edges.
            fbl = SlimDX.Vector3.TransformCoordinate(tmp, transform);
            fbr = fbl + transFbl_Fbr;
            ftl = fbl + transFbl_Ftl;
            rbl = fbl + transFbl_Rbl;

            // Each remaining corner is a sum of edges, so opposite edges stay parallel whatever
            // the matrix.
            rtl = ftl + transFbl_Rbl;
            rbr = fbr + transFbl_Rbl;
            ftr = fbr + transFbl_Ftl;
            rtr = ftr + transFbl_Rbl;
        }

        // Transforms positions instead of just dimensions.
        internal void TransformReference(SlimDX.Matrix transform)
        {
            if (transform.IsIdentity)
                return;

            isAxisAligned = null;

            // Each corner is transformed on its own, including the divide by w, so a projective
            // matrix can leave edges non-parallel.
            fbl = Vector3.TransformCoordinate(fbl, transform);
            fbr = Vector3.TransformCoordinate(fbr, transform);
            ftl = Vector3.TransformCoordinate(ftl, transform);
            rbl = Vector3.TransformCoordinate(rbl, transform);
            rtl = Vector3.TransformCoordinate(rtl, transform);
            rbr = Vector3.TransformCoordinate(rbr, transform);
            ftr = Vector3.TransformCoordinate(ftr, transform);
            rtr = Vector3.TransformCoordinate(rtr, transform);
        }

        private void CheckAxisAlignment()
        {
            Vector3 dimFbl_Fbr = fbr - fbl;
            Vector3 dimFbl_Ftl = ftl - fbl;
            Vector3 dimFbl_Rbl = rbl - fbl;

            // An edge counts as axis-parallel when at least two of its components are within
            // epsilon of zero, e.g. (3, 0.00005, 0) passes and (3, 1, 0) fails; all three edges
            // must pass.
            if (((Math.Abs(dimFbl_Fbr.X) < floatComparisonEpsilon &&
                Math.Abs(dimFbl_Fbr.Y) < floatComparisonEpsilon) ||

                (Math.Abs(dimFbl_Fbr.X) < floatComparisonEpsilon &&
                Math.Abs(dimFbl_Fbr.Z) < floatComparisonEpsilon) ||

                (Math.Abs(dimFbl_Fbr.Y) < floatComparisonEpsilon &&
                Math.Abs(dimFbl_Fbr.Z) < floatComparisonEpsilon)))
            {
                if (((Math.Abs(dimFbl_Ftl.X) < floatComparisonEpsilon &&
                    Math.Abs(dimFbl_Ftl.Y) < floatComparisonEpsilon) ||

                    (Math.Abs(dimFbl_Ftl.X) < floatComparisonEpsilon &&
                    Math.Abs(dimFbl_Ftl.Z) < floatComparisonEpsilon) ||

                    (Math.Abs(dimFbl_Ftl.Y) < floatComparisonEpsilon &&
                    Math.Abs(dimFbl_Ftl.Z) < floatComparisonEpsilon)))
                {
                    if (((Math.Abs(dimFbl_Rbl.X) < floatComparisonEpsilon &&
                        Math.Abs(dimFbl_Rbl.Y) < floatComparisonEpsilon) ||

                        (Math.Abs(dimFbl_Rbl.X) < floatComparisonEpsilon &&
                        Math.Abs(dimFbl_Rbl.Z) < floatComparisonEpsilon) ||

                        (Math.Abs(dimFbl_Rbl.Y) < floatComparisonEpsilon &&
                        Math.Abs(dimFbl_Rbl.Z) < floatComparisonEpsilon)))
                    {
                        isAxisAligned = true;
                        return;
                    }
                }
            }

            // Reached when any of the three edges fails.
            isAxisAligned = false;
        }

        private void CalculateSize()
        {
            if (!hasValidSize)
                if (!transformation.IsIdentity)
                {
                    // Each row's length is the scale along that local axis, e.g. row (0,2,0) gives
                    // scaleX 2, turning xDim 3 into 6.
                    float scaleX = new Vector3(transformation.M11, transformation.M12, transformation.M13).Length();
                    float scaleY = new Vector3(transformation.M21, transformation.M22, transformation.M23).Length();
                    float scaleZ = new Vector3(transformation.M31, transformation.M32, transformation.M33).Length();

                    xDim = xDim * scaleX;
                    yDim = yDim * scaleY;
                    zDim = zDim * scaleZ;
                }

            // Set even for an identity matrix, so the extents are scaled at most once.
            hasValidSize = true;
        }
    }
}
