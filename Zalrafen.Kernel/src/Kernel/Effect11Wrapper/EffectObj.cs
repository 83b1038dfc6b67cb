namespace Zalrafen.Kernel.Effect11Wrapper
{
    /// <summary>
    /// The native effect object of Zalrafen.Pure.dll; the managed side only holds pointers to it.
    /// </summary>
    public struct EffectObj
    {
    }
}
