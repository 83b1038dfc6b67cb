// Stand-in for the live video output devices (Zalrafen.Kernel.LiveVideo): the outputs a machine
// can feed its program to. There is no such device: every output reports itself not connected.
using System.Drawing;

namespace Zalrafen.Kernel.LiveVideo
{
    public static class LiveVideoOutputHandler
    {
        public struct OutputState
        {
            public bool IsConnected;
            public string Format;
            public Size Size;
            public bool HasAlpha;
        }

        /// <summary>The state of an output of the named device.</summary>
        public static OutputState GetState(string deviceName, int output) => new OutputState { IsConnected = false, Format = "", Size = Size.Empty };
    }
}
