/*
 * Value types behind the motion state: TransformationData holds one set of per-channel transform
 * values with identity and zero tests, and TransformationCacheEntry pairs such a set with its
 * renderer time for the velocity cache. Both are structs, so assignments copy them and single
 * fields can be passed by ref.
 */
using SlimDX;
using Zalrafen.Kernel.Input;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;

namespace Zalrafen.Basics
{
    public partial class GestureObjectTransformable
    {
        #region Member Structures

        /// <summary>
        /// One cache sample: the renderer time it was taken at and the effective transform at that
        /// time.
        /// </summary>
        private struct TransformationCacheEntry
        {
            public double frame;
            public TransformationData data;

            public TransformationCacheEntry(double frame, TransformationData data)
            {
                this.frame = frame;
                this.data = data;
            }
        }

        /// <summary>
        /// Positions, Euler angles in degrees, a quaternion and a uniform scale; identity means
        /// zero offsets and angles, scale 1 and identity quaternion. Held in fields, its methods
        /// change that field in place.
        /// </summary>
        protected struct TransformationData
        {
            public float XPos;
            public float YPos;
            public float ZPos;
            /// <summary>
            /// Extra translation parts that the Final getters and FlushTransformation add to the
            /// position.
            /// </summary>
            public float XPosRot;
            public float YPosRot;
            public float ZPosRot;
            public float XRot;
            public float YRot;
            public float ZRot;
            public Quaternion QRot;
            public Vector3 TransfOffset;
            public float ScaleAll;
            /// <summary>
            /// Cached flag rather than computed on read; SetToIdentity and CheckForIdentity set it.
            /// </summary>
            public bool IsIdentity;

            public void SetToIdentity()
            {
                XPos = YPos = ZPos = 0;
                XPosRot = YPosRot = ZPosRot = 0;
                XRot = YRot = ZRot = 0;
                ScaleAll = 1;
                QRot = Quaternion.Identity;
                TransfOffset = Vector3.Zero;
                IsIdentity = true;
            }

            public void CheckForIdentity()
            {
                this.IsIdentity = (this.XPos == 0 && this.YPos == 0 && this.ZPos == 0 && this.XPosRot == 0 && this.YPosRot == 0 && this.ZPosRot == 0 && this.XRot == 0 && this.YRot == 0 && this.ZRot == 0 && this.ScaleAll == 1 && this.QRot.IsIdentity) ? true : false;
            }

            /// <summary>
            /// Zero test for deltas: scale must be 0 rather than 1, and the quaternion must equal
            /// identity.
            /// </summary>
            internal bool IsZero()
            {
                return ((this.XPos == 0)
                        &&
                        (this.YPos == 0)
                        &&
                        (this.ZPos == 0)
                        &&
                        (this.XPosRot == 0)
                        &&
                        (this.YPosRot == 0)
                        &&
                        (this.ZPosRot == 0)
                        &&
                        (this.XRot == 0)
                        &&
                        (this.YRot == 0)
                        &&
                        (this.ZRot == 0)
                        &&
                        (this.ScaleAll == 0)
                        &&
                        (this.QRot == Quaternion.Identity));
            }

            /// <summary>
            /// Degrees per radian (180/π); dividing degrees by it gives radians.
            /// </summary>
            public static float RAD = 57.29578f;
        }
        #endregion
    }
}
