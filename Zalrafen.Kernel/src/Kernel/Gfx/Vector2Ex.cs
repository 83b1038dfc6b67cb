using SlimDX;


namespace Zalrafen.Kernel.Gfx
{
    /// <summary>
    /// Extension class for SlimDX/D3D Vector2 class
    /// Implements additional functions and members that are not yet supported by SlimDX/D3D.
    /// </summary>
    public static class Vector2Ex
    {
        //**Extension
        public static readonly Vector2 Empty = new Vector2();
    }
}
