// Names under Zalrafen.Kernel.Engine that kernel files import or alias but take nothing from: the
// namespaces below (Particles, Rendering, App, ...) and the aliases Engine.Matrix, Engine.Vertex and
// Engine.vRectangleF. Each namespace holds one internal marker so that its using directive resolves.
// Engine.Matrix is a namespace, not a type: a type of that name would clash with SlimDX.Matrix in every
// file that imports both SlimDX and Zalrafen.Kernel.Engine and writes Matrix.
namespace Zalrafen.Kernel.Engine
{
    /// <summary>A float rectangle by position and size, like System.Drawing.RectangleF.</summary>
    public struct vRectangleF
    {
        public float X, Y, Width, Height;

        public vRectangleF(float x, float y, float width, float height) { X = x; Y = y; Width = width; Height = height; }

        public float Right { get { return X + Width; } }
        public float Bottom { get { return Y + Height; } }
    }

    /// <summary>A plain vertex: a position.</summary>
    public struct Vertex
    {
        public float x, y, z;
    }
}

namespace Zalrafen.Kernel.Engine.Matrix { internal static class Marker { } }
namespace Zalrafen.Kernel.Engine.Particles { internal static class Marker { } }
namespace Zalrafen.Kernel.Engine.Rendering { internal static class Marker { } }
namespace Zalrafen.Kernel.Engine.App { internal static class Marker { } }
namespace Zalrafen.Kernel.Engine.VThreading { internal static class Marker { } }
namespace Zalrafen.Kernel.Engine.Std { internal static class Marker { } }
namespace Zalrafen.Kernel.Engine.ShPixel { internal static class Marker { } }
namespace Zalrafen.Kernel.Engine.Layout { internal static class Marker { } }
namespace Zalrafen.Kernel.Engine.Interfaces { internal static class Marker { } }
namespace Zalrafen.Kernel.Engine.InitSupport { internal static class Marker { } }
namespace Zalrafen.Kernel.Engine.Helper { internal static class Marker { } }
