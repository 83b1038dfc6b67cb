// The engine's parameter members whose types other parts of the kernel define (the shader and state
// variants, the shadow type, the play patch of a recording): kept apart so the engine's other files
// build without them.
using Zalrafen.Basics;
using Zalrafen.Kernel.Native;
using Zalrafen.Kernel.Sys;

namespace Zalrafen.Kernel.Engine
{
    public partial struct RecordingReplayExtra
    {
        /// <summary>The shader and render state variant the replay draws with, and the shadow it renders.</summary>
        public ShaderVariant Shader;
        public StateVariant State;
        public ShadowHandle Shadow;
        public ExtraFlags Flags;
    }

    public partial struct ShadowPara
    {
        public ShadowType Type;
    }

    public partial struct LightPara
    {
        public ShadowType ShadowType;
    }

    public partial class RecordingHandleWrapper
    {
        /// <summary>Replays the recording into the patch's new targets (instead of the ones it was recorded with).</summary>
        public void Play(ref RecordingPlayPatch patch, ref RecordingReplay replay)
        {
            NativeRenderer.Draw((uint)patch.NewColorTarget);
            EngineApi.RecordReplay2(ref replay);
        }
    }
}
