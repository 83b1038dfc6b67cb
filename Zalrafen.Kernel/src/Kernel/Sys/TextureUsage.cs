namespace Zalrafen.Kernel.Sys
{
    public enum TextureMixMode
    {
        /// <summary>
        /// NONE is -1 so that 0 can stand for NORMAL blending.
        /// </summary>
        NONE = -1,
        NORMAL = 0,
        ADD = 1,
        SUBSTRACT = 2,
        MULTIPLY = 3,
    }

    public enum TextureUsage
    {
        NONE = 0,
        /// <summary>The usage of a texture that no imported material tags: none in particular.</summary>
        Standard = NONE,
        DIFFUSE = 1,
        EMISSIVE = 2,
        SPECULAR = 3,
        DIFFUSION = 4,
        SPECULAR_MASK = 5,
        NORMAL = 6,
        DISPLACEMENT = 7,
        TRANSPARENCY = 8,
        /// <summary>
        /// MAX is one past the last usage, so it can size arrays indexed by TextureUsage.
        /// </summary>
        MAX = 9,
    }
}
