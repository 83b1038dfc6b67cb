// What a recording replay changes in the scene it plays again (RecordingReplayExtra's Shader, State and Flags),
// as the light, mirror, effect and root nodes set them for the engine.
using System;

namespace Zalrafen.Kernel.Engine
{
    /// <summary>The shader set a replay draws with.</summary>
    public enum ShaderVariant
    {
        /// <summary>The shaders the recording holds.</summary>
        Unmodified = 0,
        /// <summary>The engine's default shaders.</summary>
        Default = 1,
        /// <summary>No pixel shading: depth only.</summary>
        None = 2,
        /// <summary>Depth into a 2D shadow map.</summary>
        Shadow = 3,
        /// <summary>Distance into a shadow cube map.</summary>
        ShadowCube = 4,
    }

    /// <summary>The render states a replay sets; Cubemap is added to another state.</summary>
    [Flags]
    public enum StateVariant
    {
        Unmodified = 0,
        Default = 1 << 0,
        Shadow = 1 << 1,
        Cubemap = 1 << 2,
    }

    /// <summary>Switches of a replay.</summary>
    [Flags]
    public enum ExtraFlags
    {
        None = 0,
        /// <summary>The mirror matrix is applied.</summary>
        Enabled = 1 << 0,
        /// <summary>The mirror matrix is applied to every object, not to the mirrored group only.</summary>
        MirrorAll = 1 << 1,
        /// <summary>Triangles are drawn with the other winding.</summary>
        FlipFaceOrder = 1 << 2,
        /// <summary>Back faces are culled instead of front faces and the other way round.</summary>
        InvertCulling = 1 << 3,
        /// <summary>The mirror matrix is applied as the application's own transform.</summary>
        EnableAppTransform = 1 << 4,
        CustomNodeState1 = 1 << 5,
        /// <summary>Output coordinates are two-dimensional (shadow map space).</summary>
        Vec2D = 1 << 6,
        ShadowMap = 1 << 7,
        CubicMap = 1 << 8,
    }
}
