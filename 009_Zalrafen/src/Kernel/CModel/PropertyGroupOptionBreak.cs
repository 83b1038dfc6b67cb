using Zalrafen.Kernel.MetaData;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Structs;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Networking;

namespace Zalrafen.Kernel.CModel
{
    /// <summary>
    /// Holds no data; only its type is meaningful.
    /// </summary>
    public sealed class PropertyGroupOptionBreak
    {
        public PropertyGroupOptionBreak()
        {
        }
    }
}
