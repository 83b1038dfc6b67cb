using System;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Gfx;
using StreamInfo = Zalrafen.Kernel.IO.VBinaryFormatter.StreamInfo;

namespace Zalrafen.Kernel.CModel
{
    static class VBINUpgrade
    {
        private static readonly Version THIS_VERSION = typeof(VBINUpgrade).Assembly.GetName().Version;

        // REMEMBER: Nop as default //

        internal static System.IO.Stream Upgrade(StreamInfo streamInfo, System.IO.Stream inStream)
        {
            // Always null: nothing is upgraded here, whatever version streamInfo reports.
            return null;
        }
    }
}
