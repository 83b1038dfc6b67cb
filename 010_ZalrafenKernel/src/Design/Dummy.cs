namespace Zalrafen.Kernel.Design
{
    /// <summary>
    /// This class just serves the purpose of
    /// exposing namespace documentation.
    /// </summary>
    public sealed class Dummy
    {
        /// <summary>
        /// Private constructor, so the class is never instantiated.
        /// </summary>
        private Dummy()
        { }
    }
}
