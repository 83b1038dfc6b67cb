using SlimDX;

namespace Zalrafen.Kernel.Gfx
{
    /// <summary>
    /// Extension class for SlimDX/D3D Quaternion class
    /// Implements additional functions and members that are not yet supported by SlimDX/D3D.
    /// </summary>
    public static class QuaternionEx
    {
        //**Extension
        public static readonly Quaternion Empty = new Quaternion();
    }
}
