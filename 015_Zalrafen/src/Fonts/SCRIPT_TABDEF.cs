using System;

namespace Zalrafen.Fonts
{
    /// <summary>
    /// Tab stop definition
    /// </summary>
    public struct SCRIPT_TABDEF
    {
        /// <summary>
        /// pTabStops is a raw pointer whose memory must stay valid while it is in use.
        /// </summary>
        public int TabStops;
        public int Scale;
        public IntPtr pTabStops;
        public int TabOrigin;
    }
}
