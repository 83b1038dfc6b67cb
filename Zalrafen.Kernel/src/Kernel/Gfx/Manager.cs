/*
 * Keeps one process-wide Direct3D object, created on first access and created again after it has
 * been disposed; Dispose releases it and clears the reference.
 */
namespace Zalrafen.Kernel.Gfx
{
    using SlimDX.Direct3D9;
    using System.Runtime.CompilerServices;

    public static class Manager
    {
        private static Direct3D direct3D;

        public static Direct3D Direct3D
        {
            get
            {
                if ((null == direct3D) || direct3D.Disposed)
                {
                    direct3D = new Direct3D();
                }
                return direct3D;
            }
        }

        internal static void Dispose()
        {
            if ((null != direct3D) && !direct3D.Disposed)
            {
                direct3D.Dispose();
            }
            // The reference is cleared even when the object was already disposed, so the next
            // getter call builds a fresh instance.
            direct3D = null;
        }
    }
}
