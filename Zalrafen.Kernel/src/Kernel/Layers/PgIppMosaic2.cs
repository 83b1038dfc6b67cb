/*
 * Defines a mosaic variant that inherits all values, serialization and the amount check from
 * PgIppMosaic and overrides only how the matrix is built. Here the scale is a reciprocal fraction
 * applied to the display rectangle size, instead of a cell count within the cluster.
 */
using System;
using System.ComponentModel;
using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.CModel;

////////////////////////////////////////////////////////////

namespace Zalrafen.Kernel.Layers
{
    [MetaData]
    public class PgIppMosaic2 : PgIppMosaic
    {
        #region StaticName


        public override string StaticName { get { return DN; } }
        public override string DisplayName { get { return String.Empty; } }

        #endregion

        #region Construction

        public PgIppMosaic2(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset)
        {
        }

        #endregion

        protected override void CreateIPPInternal(IppBuilder ippBuilder, LayoutEngine layout, Action prepare)
        {
            Matrix44A m = Matrix44A.Identity;

            float blend = _Amount.Value / 100.0f;
            if (blend < 0.0)
                blend = 0.0f;
            if (blend > 1.0)
                blend = 1.0f;

            // Calc scale factor
            float scaleX = 1f / (_ScaleX.Value * blend);
            float scaleY = 1f / (_ScaleY.Value * blend);
            if (ScaleUnit == ScaleUnitEnum.InPercent)
            {
                // Percent relates the fraction to the cluster: 0.0625 with clusterSizeX 512 gives
                // about 0.0122.
                scaleX = 100.0f * scaleX / layout.clusterSizeX;
                scaleY = 100.0f * scaleY / layout.clusterSizeY;
                if (scaleX > 1f)
                    scaleX = 1f;
                if (scaleY > 1)
                    scaleY = 1f;
            }

            // Do not allow scale factors above one
            if (scaleX > 1f)
                scaleX = 1f;
            if (scaleY > 1f)
                scaleY = 1f;

            // Calc rotation sin/cos
            float rot = _Rotation.Value / 180.0f * (float)Math.PI;

            // Calc matrix to get a mosaic pattern relative to Cluster
            m.i.x = (float)Math.Cos(rot) * scaleX * layout.displayRect.SizeX;
            m.i.y = (float)Math.Sin(rot) * scaleY * layout.displayRect.SizeX;
            m.j.x = -(float)Math.Sin(rot) * scaleX * layout.displayRect.SizeY;
            m.j.y = (float)Math.Cos(rot) * scaleY * layout.displayRect.SizeY;

            // Same centering, offset, margin and identity steps as PgIppMosaic.
            m.l.x = -(m.i.x + m.j.x) * 0.5f + _OffsetX.Value - 0.5f;
            m.l.y = -(m.i.y + m.j.y) * 0.5f + _OffsetY.Value - 0.5f;

            // Apply layout margin
            Matrix44A matrixMargin = new Matrix44A(ref layout.margin);
            m = Matrix44A.Mul(ref m, ref matrixMargin);
            


            // Create mosaic unless it's identity
            if (!m.Equals(Matrix44A.Identity))
            {
                ippBuilder.NewHead(IppSampleMode.ClusterRepeat, false, false);
                ippBuilder.Current.HeadMosaic(ref m);
            }
        }
    }
}
