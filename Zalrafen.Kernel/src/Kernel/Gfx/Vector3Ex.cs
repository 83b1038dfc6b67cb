using SlimDX;


namespace Zalrafen.Kernel.Gfx
{
    /// <summary>
    /// Extension class for SlimDX/D3D Vector3 class
    /// Implements additional functions and members that are not yet supported by SlimDX/D3D.
    /// </summary>
    public static class Vector3Ex
    {
        //** Extensions
        public static readonly Vector3 Empty = new Vector3();
        /// <summary>
        /// The all-ones vector and the unit axis vectors. Empty above is the zero vector.
        /// </summary>
        public static readonly Vector3 One = new Vector3(1.0f, 1.0f, 1.0f);
        public static readonly Vector3 X = new Vector3(1.0f, 0.0f, 0.0f);
        public static readonly Vector3 Y = new Vector3(0.0f, 1.0f, 0.0f);
        public static readonly Vector3 Z = new Vector3(0.0f, 0.0f, 1.0f);
    }
}
