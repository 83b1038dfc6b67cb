/*
 * Holds a camera's field of view and shift values plus the channels animating them.
 */
using System.Collections.Generic;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Animation;

namespace Zalrafen.Kernel.Sys
{
    public class SourceCamera
    {
        public float FovX;
        public float ShiftX;
        public float ShiftY;

        public List<SourceAnimationChannel> Channels;
    }
}
