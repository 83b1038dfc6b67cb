/*
 * An icon-rendering contract with paired setup and restore calls on a renderer and an alpha value,
 * plus material preview shapes tagged with icon keys.
 */
using System.ComponentModel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;

namespace Zalrafen.Kernel.Tools
{
    public interface IAbsIconRendering
    {
        float AlphaValue { get; }
        void SetupIconRendering(VRenderer renderer);
        void RestoreIconRendering(VRenderer renderer);
    }

    /// <summary>
    /// Stored as a byte: Sphere is 0, Quad is 1 and Torus is 2.
    /// </summary>
    public enum MaterialIconType : byte
    {
        [ClassIcon("NodeIcons.Geometry.Sphere")]
        [Description("Sphere")]
        Sphere = 0,
        [ClassIcon("NodeIcons.Geometry.OverlayRectangle")]
        [Description("Quad")]
        Quad = 1,
        [ClassIcon("NodeIcons.Geometry.Torus")]
        [Description("Torus")]
        Torus = 2,
    }
}
