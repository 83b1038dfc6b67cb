namespace Zalrafen.Kernel.Engine
{
    public partial struct vRectangleF { }
    public partial struct VertexPNBT { }
    public partial struct VertexPT { }
    public partial struct VertexPC { }
    public partial struct VertexPNBCT { }
    public partial struct VertexPN { }
    public partial class GfxState { }
    public partial class IppState { }
    public partial struct LightPara { }
    public partial struct CreateTexturePara { }
    public partial struct CreateTextureExPara { }
    public partial struct GeometryPara { }
    public partial struct SamplerPara { }
    public partial struct TexturePara { }
    public partial struct TargetPara { }
    public partial struct MultiDrawPara { }
    public partial struct MultiDrawBatch { }
    public partial struct ExtraShaderPara { }
    public partial struct LegacyTexturePara { }
    public partial struct StencilPara { }
    public partial struct GeometrySubset { }
    public partial struct TextureHandle { }
    public partial struct GeometryHandle { }
    public partial struct ShadowHandle { }
    public partial struct MaterialPara { }
    public partial struct FogPara { }
    public partial struct ThickLinePara { }
    public partial struct WebMapPara { }
    public partial struct CustomShaderPara { }
    public partial struct AnimRigEvalPara { }
    public partial struct sAnimRigSlice { }
    public partial struct DeviceCaps { }
    public partial class RecordingHandleWrapper { }
    public partial class RecordingReplay { }
    public static partial class EngineApi { }
    public partial class IppEngine { }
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
