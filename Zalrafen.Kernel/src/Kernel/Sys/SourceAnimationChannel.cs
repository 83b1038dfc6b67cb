/*
 * Holds one animated property: a target naming what is driven, plus a list of spline keys, each
 * with a position, a value, left and right tangents and an interpolation mode.
 */
using System.Collections.Generic;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Animation;

namespace Zalrafen.Kernel.Sys
{
    public class SourceAnimationChannel
    {
        /// <summary>
        /// Picks the scale, rotate or translate axis, or the camera field of view or shift, that
        /// the keys drive.
        /// </summary>
        public enum BindTarget
        {
            ScaleX,
            ScaleY,
            ScaleZ,
            RotateX,
            RotateY,
            RotateZ,
            TranslateX,
            TranslateY,
            TranslateZ,
            CamFovX,
            CamShiftX,
            CamShiftY,
        }

        public BindTarget Target;
        public List<Key> Keys;

        public struct Key
        {
            public SplineInterpolationMode Interpolation;
            public float Pos;
            public float TanLT;
            public float TanLV;
            public float TanRT;
            public float TanRV;
            public float Value;
        }
    }
}
