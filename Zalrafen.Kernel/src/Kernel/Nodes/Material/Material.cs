/*
 * Declares the material types that nodes share: a value struct of per-component functions and
 * opacity factors, two flag enums whose attributes group their members for the property editor,
 * and interfaces that expose textures, UV mappings, flipbooks and material definitions. A material
 * definition is reached through IMaterialDefinitionProvider. It offers Setup and Restore, which
 * both take the renderer, device, render context and node. Alpha value and alpha flags each appear
 * twice, as a settable property and as a read-only validated one. The lighting model is set
 * through a generic preset method.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Tools;

namespace Zalrafen.Kernel.Nodes.Material
{
  /// <summary>
  /// Because this is a struct, reading it from a property returns a copy, so changing a field of
  /// that copy leaves the stored value unchanged. The fields form an overall set (CfColor, CfAlpha,
  /// Opacity) and a per-channel set (CfR to CfA with OpR to OpA).
  /// </summary>
  public struct ComponentFunctions
  {
  public ComponentFunction CfColor;
  public ComponentFunction CfAlpha;
  public float Opacity;

  public ComponentFunction CfR;
  public ComponentFunction CfG;
  public ComponentFunction CfB;
  public ComponentFunction CfA;
  public float OpR;
  public float OpG;
  public float OpB;
  public float OpA;

  public float Rotation;

  public bool SeparateComponents;
  public bool UseOpacity;
  }

  /// <summary>
  /// Each flag forms its own editor group, so all three can be set together. None is hidden.
  /// </summary>
  [Flags]
  public enum AlphaFlagsEnum
  {
    [Browsable(false)]
    None = 0,

    [GroupFlags(1 << 0, false, DisplayName = "Relative to base alpha")]
    Relative = 1 << 0,

    [GroupFlags(1 << 1, false, DisplayName = "Block on full transparency")]
    Blocking = 1 << 1,

    [GroupFlags(1 << 2, false, DisplayName = "Improve transparency")]
    ImproveTransparency = 1 << 2,

    /// <summary>The older name of ImproveTransparency (a mesh's "IT" flag).</summary>
    [Browsable(false)]
    Transparent = ImproveTransparency,
  }

  /// <summary>
  /// There are three nibble groups, and each holds one number rather than bits: filter 0x00F (1-5),
  /// mapping 0x0F0 (0x10-0x90) and animation filter 0xF00. Mask before comparing. For example,
  /// TriLinear | Mirror = 0x83 gives filter 0x83 &amp; 0x00F = 3 and mapping 0x80.
  /// </summary>
  [Flags]
  [GroupName(0x00f, "Filter")]
  [GroupName(0x0f0, "Mapping")]
  [GroupName(0xf00, "Animation Filter")]
  public enum SimpleSamplerType
  {
    [GroupFlags(0x00f, true, DisplayName = "Point Filter")]
    Point = 1,

    [GroupFlags(0x00f, true, DisplayName = "Bi-Linear Filter")]
    BiLinear = 2,

    [GroupFlags(0x00f, true, DisplayName = "Tri-Linear Filter")]
    TriLinear = 3,

    [GroupFlags(0x00f, true, DisplayName = "Anisotropic Filter")]
    Anisotropic = 4,

    [GroupFlags(0x00f, true, DisplayName = "Point Filter, No Mipmaps")]
    PointNoMipMap = 5,

    [GroupFlags(0x0f0, true, DisplayName = "Black Border")]
    BorderBlack = 0x10,

    [GroupFlags(0x0f0, true, DisplayName = "White Border")]
    BorderWhite = 0x20,

    [GroupFlags(0x0f0, true, DisplayName = "Transparent Border")]
    BorderTransparent = 0x30,

    [GroupFlags(0x0f0, true, DisplayName = "Wrap")]
    Wrap = 0x40,

    /// <summary>
    /// Clamp (0x50) shares bits with BorderBlack (0x10) and Wrap (0x40), so HasFlag cannot tell
    /// mapping modes apart.
    /// </summary>
    [GroupFlags(0x0f0, true, DisplayName = "Clamp")]
    Clamp = 0x50,

    [GroupFlags(0x0f0, true, DisplayName = "Wrap U, Clamp V")]
    WrapU_ClampV = 0x60,

    [GroupFlags(0x0f0, true, DisplayName = "Clamp U, Wrap V")]
    ClampU_WrapV = 0x70,

    [GroupFlags(0x0f0, true, DisplayName = "Mirror")]
    Mirror = 0x80,

    [GroupFlags(0x0f0, true, DisplayName = "Mirror Once")]
    MirrorOnce = 0x90,

    /// <summary>
    /// This is the only entry in the animation filter group, so masking a value with 0xF00 gives
    /// either 0 or 0x100. For example, Clamp | AnimFilterLinear = 0x150 masks to 0x100.
    /// </summary>
    [GroupFlags(0xf00, false, DisplayName = "Linear")]
    AnimFilterLinear = 0x100,
  }

  public interface IExposeToSolidLayer
  {
    void ExposeToSolidLayer();
  }

  public interface IFlipbookControl : ISwitchableControllerInterface, IControllerInterface
  {
    string DisplayName { get; }
    FlipbookPara FlipbookPara { get; }
  }

  public interface IInternalTexture
  {
    /// <summary>
    /// TextureCount, GetTexture, InvalidateResource and GetIcon all work with an int index, and
    /// TextureChanged passes an int to its handlers.
    /// </summary>
    int TextureCount { get; }

    VTexture GetTexture(int index);
    void InvalidateResource(int index);
    System.Drawing.Image GetIcon(VRenderer renderer, int index);
    IList<string> GetTextureNames();

    event Action<int> TextureChanged;
  }

  public interface IMapping : ISwitchableControllerInterface, IControllerInterface
  {
    /// <summary>
    /// This is nullable, so a mapping may supply no matrix, and a caller reads Value only after
    /// checking HasValue.
    /// </summary>
    SlimDX.Matrix? Transformation { get; }
    TexUvSource UvSource { get; set; }
  }

  public interface IMaterialDefinition : IDynamicIcon
  {
    MaterialIconType IconType { get; set; }

    bool AlphaEnabled { get; }
    float AlphaValue { get; set; }
    float AlphaValueValidated { get; }
    AlphaFlagsEnum AlphaFlags { get; set; }
    AlphaFlagsEnum AlphaFlagsValidated { get; }

    PgLightingModel LightingModel { get; }
    /// <summary>
    /// Both parameters are optional, so calling SetPresetLightingModel&lt;T&gt;() alone passes
    /// preset null and setNull false. T must derive from PgLightingModel, and the result comes back
    /// typed as T.
    /// </summary>
    T SetPresetLightingModel<T>(PropertyGroupPreset preset = null, bool setNull = false) where T : PgLightingModel;

    IGroupPropertyList<PgMaterialElement> M { get; }

    void Setup(VRenderer renderer, VDevice device, VRenderContext context, AbsNodeBase absNode);
    void Restore(VRenderer renderer, VDevice device, VRenderContext context, AbsNodeBase absNode);

    PgMaterialDefinition GetMaterialDefinition();
  }

  public interface IMaterialDefinitionProvider : ISwitchableControllerInterface, IControllerInterface
  {
    IMaterialDefinition MaterialDefinition { get; }
  }
}
