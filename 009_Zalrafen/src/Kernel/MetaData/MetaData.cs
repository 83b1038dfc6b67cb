using System.Reflection.Emit;

namespace Zalrafen.Kernel.MetaData
{
}
