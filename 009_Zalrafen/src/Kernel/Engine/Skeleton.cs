namespace Zalrafen.Kernel.Engine
{
    public partial struct vRectangleF { }
}
namespace Zalrafen.Kernel.Engine.Particles { internal static class _Ns { } }
namespace Zalrafen.Kernel.Engine.Rendering { internal static class _Ns { } }
namespace Zalrafen.Kernel.Engine.App { internal static class _Ns { } }
namespace Zalrafen.Kernel.Engine.VThreading { internal static class _Ns { } }
namespace Zalrafen.Kernel.Engine.Std { internal static class _Ns { } }
namespace Zalrafen.Kernel.Engine.ShPixel { internal static class _Ns { } }
namespace Zalrafen.Kernel.Engine.Layout { internal static class _Ns { } }
namespace Zalrafen.Kernel.Engine.Interfaces { internal static class _Ns { } }
namespace Zalrafen.Kernel.Engine.InitSupport { internal static class _Ns { } }
namespace Zalrafen.Kernel.Engine.Helper { internal static class _Ns { } }
