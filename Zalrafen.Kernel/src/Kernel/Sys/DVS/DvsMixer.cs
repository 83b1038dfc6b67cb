using System;
using System.Runtime.InteropServices;


namespace Zalrafen.Kernel.Sys.DVS
{
    /// <summary>
    /// Wrapper for all DVS mixer methods
    /// </summary>
    public abstract class DvsMixer
    {
        nint sv;
        DvsMixerInfo mInfo;

        /// <summary>
        /// Current Mixer Mode
        /// </summary>
        public DvsMixerMode Mode
        {
            get { return mInfo.Mode; }
        }

        /// <summary>
        /// Current Position
        /// </summary>
        public int Position
        {
            get { return mInfo.Position; }
        }

        /// <summary>
        /// Start Position
        /// </summary>
        public int Start
        {
            get { return mInfo.Start; }
        }

        /// <summary>
        /// End Position
        /// </summary>
        public int End
        {
            get { return mInfo.End; }
        }

        /// <summary>
        /// Number of Frames
        /// </summary>
        public int Frames
        {
            get { return mInfo.nFrames; }
        }

        /// <summary>
        /// Portforwarding current PortA
        /// </summary>
        public int PortA
        {
            get { return mInfo.PortA; }
        }

        /// <summary>
        /// Portforwarding current PortB
        /// </summary>
        public int PortB
        {
            get { return mInfo.PortB; }
        }

        /// <summary>
        /// Portforwarding current PortC
        /// </summary>
        public int PortC
        {
            get { return mInfo.PortC; }
        }

        /// <summary>
        /// Current zoom flags
        /// </summary>
        public DvsZoomFlags ZoomFlags
        {
            get { return mInfo.ZoomFlags; }
        }

        /// <summary>
        /// Current X Zoom
        /// </summary>
        public int XZoom
        {
            get { return mInfo.XZoom; }
        }

        /// <summary>
        /// Current Y Zoom
        /// </summary>
        public int YZoom
        {
            get { return mInfo.YZoom; }
        }

        /// <summary>
        /// Current X Pan
        /// </summary>
        public int XPan
        {
            get { return mInfo.XPanning; }
        }

        /// <summary>
        /// Current Y Pan
        /// </summary>
        public int Ypan
        {
            get { return mInfo.YPanning; }
        }

        /// <summary>
        /// Create new instance (internal)
        /// </summary>
        /// <param name="sv">Pointer to sv object</param>
        public DvsMixer(nint sv)
        {
            // The status is read at construction, so the properties hold values as soon as the
            // object exists.
            this.sv = sv;
            UpdateMixerStatus();
        }

        /// <summary>
        /// Update current mixer information
        /// </summary>
        private void UpdateMixerStatus()
        {
            // _size is set to the marshalled size of this layout before every read, so the native
            // call is told how large the structure it fills is.
            mInfo._size = Marshal.SizeOf(typeof(DvsMixerInfo));
            DvsException.ApiCall(
                sv_mixer_status(sv, ref mInfo), "sv_mixer_status failed");
        }

        /// <summary>
        /// Select the source of a channel
        /// </summary>
        /// <param name="portA">A-Channel input</param>
        /// <param name="portB">B-Channel input</param>
        /// <param name="portC">not used</param>
        public void SetInput(int portA, int portB, int portC)
        {
            // The refresh in finally runs even when ApiCall throws, so the cached values follow
            // the device after a failed call while the exception still propagates.
            try
            {
                DvsException.ApiCall(
                    sv_mixer_input(sv, portA, portB, portC, 0),
                    "sv_mixer_input failed");
            }
            finally
            {
                UpdateMixerStatus();
            }
        }

        /// <summary>
        /// Set the Mixer process
        /// </summary>
        /// <param name="mode">Mixer Mode</param>
        /// <param name="param">Mode Parameter</param>
        /// <param name="start">A-Channel starting frame</param>
        /// <param name="end">B-Channel Ending frame</param>
        /// <param name="nframes">Number of frames</param>
        public void SetMode(
            DvsMixerMode mode, int param, int start, int end, int nframes)
        {
            // Same pattern as SetInput: the status is refreshed whether or not the mode change
            // succeeds.
            try
            {
                DvsException.ApiCall(
                    sv_mixer_mode(sv, mode, param, start, end, nframes, 0),
                    "sv_mixer_mode failed");
            }
            finally
            {
                UpdateMixerStatus();
            }
        }

        /// <summary>
        /// Set Zoom and Pan parameters
        /// </summary>
        /// <param name="xZoom">X Zoom</param>
        /// <param name="yZoom">Y Zoom</param>
        /// <param name="xPan">X Pan</param>
        /// <param name="yPan">Y Pan</param>
        /// <param name="flags">Flags</param>
        public void SetZoom(
            int xZoom, int yZoom, int xPan, int yPan, DvsZoomFlags flags)
        {
            // Same pattern: the status is refreshed whether or not the zoom change succeeds.
            try
            {
                DvsException.ApiCall(
                    sv_zoom(sv, xZoom, yZoom, xPan, yPan, flags),
                    "sv_zoom failed");
            }
            finally
            {
                UpdateMixerStatus();
            }
        }

        /// <summary>
        /// Internal structure from sv_mixer_status
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct DvsMixerInfo
        {
            public int _size;

            public DvsMixerMode Mode;
            public int ModeParam;
            public int Position;
            public int Start;
            public int End;
            public int nFrames;

            public DvsMixerEdge Edge;
            public int EdgeParam;
            public int EdgeWidth;

            public int PortA;
            public int PortB;
            public int PortC;

            public int XZoom;
            public int YZoom;
            public int XPanning;
            public int YPanning;
            public DvsZoomFlags ZoomFlags;
        }


        #region dllimport
        /// <summary>
        /// Get information about current mixer parameters
        /// </summary>
        /// <param name="sv">sv_handle to sv object</param>
        /// <param name="mInfo">Reference to a variable for update</param>
        /// <returns>status,<0 on error</returns>
        [DllImport("dvsoem.dll", EntryPoint = "sv_mixer_status")]
        private static extern int sv_mixer_status(
            nint sv, ref DvsMixerInfo mInfo);

        /// <summary>
        /// Sets the source of A and B channel
        /// </summary>
        /// <param name="sv">sv_handle to sv object</param>
        /// <param name="porta">A-Channel input to use [0-7]</param>
        /// <param name="portb">B-Channel input to use [0-7]</param>
        /// <param name="portc">not used</param>
        /// <param name="spare">not used</param>
        /// <returns>status, <0 on error</returns>
        [DllImport("dvsoem.dll", EntryPoint = "sv_mixer_input")]
        private static extern int sv_mixer_input(
            nint sv, int porta, int portb, int portc, int spare);


        /// <summary>
        /// Set the mixer mode
        /// </summary>
        /// <param name="sv">sv_handle to sv object</param>
        /// <param name="mode">Mixer mode</param>
        /// <param name="param">mode parameter</param>
        /// <param name="Start">starting frame of A-channel</param>
        /// <param name="End">starting frame of B-channel</param>
        /// <param name="nframes">number of frames</param>
        /// <param name="spare">not used</param>
        /// <returns>status, <0 on error</returns>
        [DllImport("dvsoem.dll", EntryPoint = "sv_mixer_mode")]
        private static extern int sv_mixer_mode(
            nint sv, DvsMixerMode mode, int param,
            int start, int end, int nframes, int spare);

        /// <summary>
        /// Sets the zoom and pan parameters
        /// </summary>
        /// <param name="sv">sv_handle to sv object</param>
        /// <param name="xzoom">X Zoom</param>
        /// <param name="yzoom">Y Zoom</param>
        /// <param name="xpanning">X Pan</param>
        /// <param name="ypanning">Y Pan</param>
        /// <param name="flags">Flags</param>
        /// <returns>status, <0 on error</returns>
        [DllImport("dvsoem.dll", EntryPoint = "sv_zoom")]
        private static extern int sv_zoom(
            nint sv, int xzoom, int yzoom,
            int xpanning, int ypanning, DvsZoomFlags flags);
        #endregion
    }
}
