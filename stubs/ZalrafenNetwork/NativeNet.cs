// Stand-in for the native networking library (Zalrafen.Native.Net), which the kernel's log loads
// at start-up so that its HTTP client works: there is no native part here, loading is a no-op.
namespace Zalrafen.Native
{
    public static class Net
    {
        /// <summary>Makes sure the library is loaded.</summary>
        public static void Reference() { }
    }
}
