// Stand-in for managed DirectX's own forms of the math calls the code names (Vector2.Add, Matrix.Zero), computed for
// real, and its DirectXException.
using System;

namespace Microsoft.DirectX
{
    public partial struct Vector2
    {
        public void Add(Vector2 v) { this = this + v; }
    }

    public partial struct Matrix
    {
        public static Matrix Zero => new Matrix();
    }

    public class DirectXException : Exception
    {
        public DirectXException(string message) : base(message) { }
    }
}
