// Stand-in for managed DirectX's Line: accepts its calls and keeps its settings; draws nothing.
using System;

namespace Microsoft.DirectX.Direct3D
{
    /// <summary>Screen-space line drawing: accepts its calls and keeps its settings; draws nothing.</summary>
    public class Line : IDisposable
    {
        public Device Device { get; }
        public float Width { get; set; } = 1;
        public void Begin() { }
        public void Draw(Vector2[] vertexList, System.Drawing.Color color) { }
        public void End() { }
        public void Dispose() { }
    }
}
