/*
 * Marks the compositing node as exempt from optimization, giving rendering as the reason.
 */
using Zalrafen.Kernel.CModel;

namespace Zalrafen.Basics
{
    public partial class CompositeVio : IDoNotOptimize
    {
        public OptimzationBanReason GetReason()
        {
            return OptimzationBanReason.Rendering;
        }
    }
}
