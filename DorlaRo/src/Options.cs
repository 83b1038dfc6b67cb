/*
 * Plain public-field holder: unset fields start as null or false, and AutoUpdateData starts true.
 */
using System.Windows.Forms;

namespace DorlaRo
{
    class Options
    {
        public string VprFile;
        public string DataFile;
        public bool Statistics;
        public bool ShowDropFrame;
        public bool AutoUpdateData = true;
        public string DirectorDefault = "default";
    }
}
