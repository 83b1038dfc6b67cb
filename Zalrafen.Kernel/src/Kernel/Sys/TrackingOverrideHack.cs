/*
 * Copies a tracking override field by field into the video pipe's own override struct and hands it
 * to the video pipe of the local machine. The flags combine per-axis flips of position and
 * rotation, a handedness flip, zoom and distortion overrides and use of the nodal point. The float
 * fields carry the numbers those flags refer to.
 */
using System;
using System.Windows.Forms;

using Zalrafen.Remoting2.Scheduling;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Animation;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Host;
using Zalrafen.Kernel.IO;
using Zalrafen.Remoting2;

namespace Zalrafen.Kernel.Sys
{
    public class TrackingOverrideHack
    {
        /// <summary>
        /// Bits combine, for example FlipPosX | FlipRotZ is 33; the value 128 is not assigned.
        /// </summary>
        [Flags]
        public enum TrackingOverrideFlags : int
        {
            None = 0,

            FlipPosX = 1,
            FlipPosY = 2,
            FlipPosZ = 4,

            FlipRotX = 8,
            FlipRotY = 16,
            FlipRotZ = 32,

            FlipHandedness = 64,

            OverrideZoom = 256,
            OverrideDistort = 512,

            ApplyNodalPoint = 1024,
        };

        public struct TrackingOverride
        {
            public TrackingOverrideFlags Flags;
            public float NodalPoint;
            public float ZoomX;
            public float ZoomY;
            public float SensorSizeX;
            public float SensorSizeY;
            public float K1;
            public float K2;
            public float CenterShiftX;
            public float CenterShiftY;
        };

        public static void OverrideTracking(ref TrackingOverride s)
        {
            Zalrafen.Video.VideoPipe.TrackingOverride vs;
            vs = new Zalrafen.Video.VideoPipe.TrackingOverride();

            vs.Flags = s.Flags;
            vs.NodalPoint = s.NodalPoint;
            vs.ZoomX = s.ZoomX;
            vs.ZoomY = s.ZoomY;
            vs.SensorSizeX = s.SensorSizeX;
            vs.SensorSizeY = s.SensorSizeY;
            vs.K1 = s.K1;
            vs.K2 = s.K2;
            vs.CenterShiftX = s.CenterShiftX;
            vs.CenterShiftY = s.CenterShiftY;
            
            // The copy is passed by ref, so any change the pipe makes lands in vs and is not
            // copied back into s.
            MachineManager.LocalInternal.VideoPipe.OverrideTracking(ref vs);
        }
    }

}
