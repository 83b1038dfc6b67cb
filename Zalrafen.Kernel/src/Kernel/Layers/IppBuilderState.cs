/*
 * Mutable holder pairing a current engine state with two internal UV flags.
 */
namespace Zalrafen.Kernel.Layers
{
    public class IppBuilderState
    {
        internal Zalrafen.Kernel.Engine.IppState Current;
        internal bool UvMode;
        internal bool UvDiscontinuity;
    }
}
