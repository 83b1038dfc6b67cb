using SlimDX;

namespace Zalrafen.Kernel.Gfx
{
    /// <summary>
    /// Extension class for SlimDX/D3D Vector4 class
    /// </summary>
    public static class Vector4Ex
    {
        //**Extension
        public static readonly Vector4 Empty = new Vector4();
    }
}
