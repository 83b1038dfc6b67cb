/*
 * Sealed class with no fields or members beyond a public parameterless constructor.
 */
using Zalrafen.Kernel.MetaData;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Gfx;

namespace Zalrafen.Kernel.CModel
{
    public sealed class PropertyGroupOptionBreak
    {
        public PropertyGroupOptionBreak()
        {
        }
    }
}
