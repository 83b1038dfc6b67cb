using SlimDX;


namespace Zalrafen.Kernel.Gfx
{
    /// <summary>
    /// Extension class for SlimDX/D3D Matrix class
    /// Implements additional functions and members that are not yet supported by SlimDX/D3D.
    /// </summary>
    public static class MatrixEx
    {
        //** Extension
        public static readonly Matrix Identity = Matrix.Identity;
        /// <summary>
        /// An all-zero matrix, unlike Identity.
        /// </summary>
        public static readonly Matrix Empty = new Matrix();
    }
}
